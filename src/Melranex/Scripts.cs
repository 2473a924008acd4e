/*
 * Describes how a card behaves in play through CardScript, a bag of optional hooks and flags that
 * the game reads. Scripts.Get returns one script per card id and caches it. Ids whose definition
 * has a Custom part get a script built by CustomCards; all others share CardScript.Empty. The
 * internal helpers wrap Game.Choose and related calls into the common effect steps such as
 * tapping, bouncing, destroying, drawing and searching. Cards in the step are picked through the
 * Ctx's player and source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    // ---- 能力のしかけ ----
    public class CardScript
    {
        public Action<Ctx> OnEnter, OnAttack, OnSpell, OnDestroyed, OnEndOfMyTurn;
        public Func<Game, Card, Zone?> DestroyReplace;      // 破壊される時の行き先（nullなら墓地）
        public Zone? GraveReplace;                          // 普通に墓地に置かれる時の行き先
        public Func<Game, Card, int> SelfPower;             // 条件付きのパワー修飾
        public Func<Game, Card, int> AttackBonus;
        public Func<Game, Card, Card, int> OtherPower;
        public Func<Game, Card, bool> Unblockable, ExtraW;
        public Func<Game, Card, Card, bool> CannotBeBlockedBy;
        public bool CantAttack, CantAttackPlayer;           // プレイヤーを攻撃できない（ブレイカー攻撃はできる）
        public bool MustAttack;                             // 攻撃できるなら攻撃する
        public bool AttackUntapped;                         // 活動中のブレイカーを攻撃できる
        public bool DestroyAfterBattle;
        public bool DestroyAfterAttackPlayer;
        public bool UntapAfterBlock;                        // ブロックした後活動状態になる
        public Func<Ctx, double> Ai;
        public double AiBonus;
        public List<StaticGrant> Statics;
        public List<AutoGrant> Autos;
        /// <summary>
        /// Shared by every id without a custom definition, so changing it would change all of them.
        /// </summary>
        public static readonly CardScript Empty = new CardScript();
    }

    public static class Scripts
    {
        /// <summary>
        /// Forget drops an entry so the next Get rebuilds that card's script from its current
        /// definition.
        /// </summary>
        private static readonly Dictionary<int, CardScript> byId = new Dictionary<int, CardScript>();

        public static void Forget(int id) => byId.Remove(id);
        private static bool built;
        public static CardScript Get(int id)
        {
            if (!built) Build();
            if (byId.TryGetValue(id, out var s)) return s;
            var d = CardDB.Get(id);
            s = d.Custom != null ? CustomCards.BuildScript(d) : CardScript.Empty;
            byId[id] = s;
            return s;
        }

        // ---- 共通部品 ----
        internal static IEnumerable<Card> OppC(Ctx x) => x.Opp.Battle.ToList();
        internal static IEnumerable<Card> MyC(Ctx x) => x.Me.Battle.ToList();
        internal static IEnumerable<Card> AllC(Ctx x) => x.G.AllBattle.ToList();
        /// <summary>
        /// The chooser defaults to the acting player and the answers are cast back to cards.
        /// </summary>
        internal static List<Card> Pick(Ctx x, string prompt, IEnumerable<Card> cands, int min, int max, string tag, Player who = null)
            => x.G.Choose(who ?? x.Me, prompt, cands.Cast<object>(), min, max, tag, x.Src).Cast<Card>().ToList();
        internal static void TapOpp(Ctx x, int max, bool optional)
        {
            // Only untapped opposing cards are offered; unless optional, the minimum equals max.
            foreach (var c in Pick(x, $"休息状態にする相手のブレイカーを{max}体まで選んでください", OppC(x).Where(c => !c.Tapped), optional ? 0 : max, max, "tapOpp")) x.G.Tap(c);
        }
        internal static void BounceUpTo(Ctx x, int max, bool optional, IEnumerable<Card> cands = null)
        {
            // Candidates default to every card in battle; when not optional one pick is required,
            // or none if max is 0.
            x.G.BounceMany(Pick(x, $"手札に戻すブレイカーを{max}体まで選んでください", cands ?? AllC(x), optional ? 0 : Math.Min(max, 1), max, "bounce"));
        }
        internal static void DestroyOpp(Ctx x, Func<Card, bool> f, bool optional = false)
        {
            // Exactly one pick is required unless optional.
            foreach (var c in Pick(x, "破壊する相手のブレイカーを選んでください", OppC(x).Where(f), optional ? 0 : 1, 1, "destroyOpp")) x.G.Destroy(c, x);
        }
        internal static void DestroyOwn(Ctx x, Player who, string prompt, Func<Card, bool> f = null)
        {
            foreach (var c in x.G.Choose(who, prompt, who.Battle.Where(f ?? (_ => true)).Cast<object>(), 1, 1, "destroyOwn", x.Src).Cast<Card>().ToList()) x.G.Destroy(c, x);
        }
        /// <summary>
        /// With max above 0 the player picks a count instead; the option's index is the count, so
        /// max 3 offers four options, and 0 draws nothing.
        /// </summary>
        internal static void Draw(Ctx x, int n, bool may, int max = -1)
        {
            if (max > 0)
            {
                var opts = Enumerable.Range(0, max + 1).Select(i => $"{i}枚引く").Cast<object>().ToList();
                var pick = x.G.Choose(x.Me, $"カードを何枚引きますか？（{max}枚まで）", opts, 1, 1, "drawCount", x.Src);
                int n2 = opts.IndexOf(pick[0]);
                if (n2 > 0) x.G.Draw(x.Me, n2);
                return;
            }
            // Without may, n cards are drawn with no question.
            if (!may || x.G.YesNo(x.Me, $"カードを{n}枚引きますか？", "mayDraw", x.Src)) x.G.Draw(x.Me, n);
        }
        internal static void GraveToHand(Ctx x, Func<Card, bool> f, int max, bool optional, string what = "ブレイカー")
        {
            var pick = Pick(x, max > 1 ? $"手札に加えるカードを{max}枚まで選んでください" : "手札に加えるカードを選んでください", x.Me.Grave.Where(f), optional ? 0 : 1, max, "graveToHand");
            x.G.RevealToHand(x.Me, pick, c => x.G.Log($"{c.Def.Name} を墓地から手札に戻した"));
        }
        internal static void SearchToHand(Ctx x, Func<Card, bool> f, string what)
        {
            var pick = x.G.SearchDeck(x.Me, f, "手札に加えるカードを選んでください", x.Src);
            // A null result means nothing was found and nothing is moved or logged.
            if (pick != null) { x.G.MoveTo(pick, Zone.Hand); x.G.Log($"{x.Me.Name} は山札から {pick.Def.Name} を手札に加えた（公開）"); }
        }
        internal static void Mod(Card c, int power = 0, int atk = 0, string flag = null, int pa = 0)
        { if (c != null && c.InBattle) c.Mods.Add(new Mod { Power = power, AttackPower = atk, Flag = flag, PowerAttacker = pa }); }

        internal static bool IsBlocker(Card c) => c.HasKw("防御結界");

        public static double V(Game g, Card c) => AiValue.Of(g, c);
        /// <summary>
        /// Best AI value among targetable opposing cards passing f; a card with a non-empty Frozen
        /// scores 30% of its value minus 1, and -1 means none qualify.
        /// </summary>
        internal static double OppBest(Ctx x, Func<Card, bool> f) => OppC(x).Where(c => !x.G.Untargetable(c)).Where(f).Select(c => c.Frozen != "" ? V(x.G, c) * 0.3 - 1 : V(x.G, c)).DefaultIfEmpty(-1).Max();

        /// <summary>
        /// Only marks the table as built; Get and Init call it once.
        /// </summary>
        private static void Build()
        {
            built = true;
        }

        public static void Init()
        {
            if (!built) Build();
        }
    }
}
