/*
 * Groups, describes, checks and runs a card's automatic abilities, and prices and pays their
 * costs. Chains splits abilities into runs of linked pieces, ChainText renders a run as one
 * sentence, and RunChain executes it through RunAuto. RunAuto checks the condition, has PayCosts
 * confirm and pay through PayCostList, then repeats RunAutoCore. The Ok filters and CostCands
 * decide which cards qualify, and FieldTargets asks the player to pick from them. ScheduleDelayed
 * picks targets now and runs the effect when the end phase starts, handing the targets over
 * through the shared presetTargets field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Card = Melranex.Card;

namespace Melranex
{
    public static partial class CustomCards
    {
        /// <summary>連続して発動する能力（「追加で、その後」）の鎖を作る。</summary>
        public static List<List<AutoAbility>> Chains(IEnumerable<AutoAbility> autos)
        {
            // A linked ability joins the latest chain; an unlinked one starts a new chain, and so
            // does a linked one when no chain exists yet. Input A, B(linked), C, D(linked) gives
            // [[A,B],[C,D]].
            var chains = new List<List<AutoAbility>>();
            foreach (var a in autos)
                if (a.Linked && chains.Count > 0) chains[chains.Count - 1].Add(a);
                else chains.Add(new List<AutoAbility> { a });
            return chains;
        }
        static string Renyou(string s)
        {
            // Text without a final "。" just gets "、". Otherwise the period is dropped and the
            // first matching verb ending in the table becomes its continuative form, e.g.
            // "カードを1枚引く。" becomes "カードを1枚引き、".
            if (!s.EndsWith("。")) return s + "、";
            string b = s.Substring(0, s.Length - 1);
            foreach (var kv in new[] { ("てもよい", "てもよく"), ("する", "し"), ("引く", "引き"), ("置く", "置き"), ("戻す", "戻し"), ("出す", "出し"), ("加える", "加え"), ("捨てる", "捨て"), ("得る", "得"), ("使う", "使い"), ("なる", "なり"), ("進める", "進め"), ("見る", "見て"), ("選ぶ", "選び") })
                if (b.EndsWith(kv.Item1)) return b.Substring(0, b.Length - kv.Item1.Length) + kv.Item2 + "、";
            // If no ending matches, the text is returned unchanged, period included.
            return s;
        }
        public static string ChainText(List<AutoAbility> chain, bool spell)
        {
            // Needs a non-empty chain. Only the first piece carries the trigger text; later pieces
            // use PieceText.
            var sb = new StringBuilder(AutoText(chain[0], spell));
            for (int i = 1; i < chain.Count; i++)
            {
                string prev = sb.ToString();
                // Renyou only rewrites the end of the text built so far. A "prevDone" piece keeps
                // that text as it is, while any other piece turns its last verb into the joining
                // form.
                sb.Clear(); sb.Append(chain[i].Cond == "prevDone" ? prev : Renyou(prev));
                sb.Append(PieceText(chain[i]));
            }
            return sb.ToString();
        }
        /// <summary>鎖のうち、条件を満たせるものが1つでもあるか（「前が実行されたとき」を除く）。</summary>
        public static bool ChainReady(Ctx x, List<AutoAbility> chain) => chain.Any(a => a.Cond != "prevDone" && CondOk(x, a));
        /// <summary>連なった能力を順に実行する（前の部分が行えたときだけ続きを行う）。</summary>
        public static void RunChain(Ctx x, List<AutoAbility> chain)
        {
            bool prevOk = true;
            foreach (var a in chain)
            {
                // prevOk starts true, so a leading "prevDone" piece still runs. A skipped piece
                // also counts as not done, so consecutive "prevDone" pieces are all skipped until
                // a piece without that condition runs. Here "done" means RunAuto made the log
                // grow.
                if (a.Cond == "prevDone" && !prevOk) { prevOk = false; continue; }
                prevOk = RunAuto(x, a);
            }
        }

        // ---------------- 条件付き能力でのコスト ----------------
        static string CostFilt(AutoCost c, bool field)
        {
            // The power bound is passed only for cards on the field; otherwise 0 goes in its
            // place, matching CostCardOk, which checks power only when field is true.
            return Filt(field ? c.PowerMax : 0, c.CostMax, c.Civ, c.CivNot, c.Race, c.RaceNot, c.Kw, c.KwNot);
        }
        static string CostNoun(AutoCost c)
        {
            // Gives the noun for the cost's card type, with カード for any other type.
            switch (c.Type) { case "creature": return "ブレイカー"; case "spell": return "アクション"; default: return "カード"; }
        }
        /// <summary>コストの文言。form は dict＝終止形／ren＝連用形／te＝て形。</summary>
        public static string CostText(AutoCost c, string form = "dict")
        {
            string head;
            string[] v;
            // Each case builds the phrase before the verb and the verb's three forms: dictionary,
            // continuative and te-form. Any unknown Kind falls to the default, which sends cards
            // from the top of the deck to the graveyard.
            switch (c.Kind)
            {
                case "mana":
                    head = "自分の" + (c.Civ != "" ? CivNames(c.Civ) + "色" + (c.CivNot ? "以外の" : "の") : "") + "霊力を" + c.X + "枚";
                    v = new[] { "使う", "使い", "使って" }; break;
                case "destroy":
                    head = "自分の" + TapWord(c.Tap) + CostFilt(c, true) + "ブレイカーを" + c.X + "体";
                    v = new[] { "破壊する", "破壊し", "破壊して" }; break;
                case "destroyField":
                    // Creatures are counted with 体 and get the power filter; other field cards are
                    // counted with 枚.
                    head = "自分の場の" + CounterWord(c.Counter, c.CounterMin) + CostFilt(c, c.Type == "creature") + CostNoun(c) + "を" + c.X + (c.Type == "creature" ? "体" : "枚");
                    v = new[] { "破壊する", "破壊し", "破壊して" }; break;
                case "destroySelf":
                    head = "このブレイカーを";
                    v = new[] { "破壊する", "破壊し", "破壊して" }; break;
                case "discard":
                    head = "自分の手札から" + CostFilt(c, c.Type == "creature") + CostNoun(c) + "を" + c.X + "枚";
                    v = new[] { "捨てる", "捨て", "捨てて" }; break;
                default:
                    head = "自分の山札の上から" + c.X + "枚を墓地に";
                    v = new[] { "置く", "置き", "置いて" }; break;
            }
            // Any form other than "ren" or "te" yields the dictionary form. For example, mana with
            // X 2, no Civ and "te" gives "自分の霊力を2枚使って".
            return head + (form == "ren" ? v[1] : form == "te" ? v[2] : v[0]);
        }
        static string CostsText(AutoAbility a)
        {
            // Every cost but the last uses the continuative form and the last uses the te-form, so
            // the effect text can follow directly. An empty list gives "".
            return string.Join("、", a.Costs.Select((c, i) => CostText(c, i == a.Costs.Count - 1 ? "te" : "ren")));
        }
        static bool CostCardOk(AutoCost c, Card k, bool field)
        {
            // Power is checked only on the field and only when PowerMax is positive. The first
            // failing filter rejects the card.
            if (field && c.PowerMax > 0 && k.Def.Power > c.PowerMax) return false;
            if (!CostOk(c.CostMax, k.Def, k.Owner)) return false;
            if (!CivOk(c.Civ, c.CivNot, k.Def)) return false;
            if (!RaceOk(c.Race, c.RaceNot, k.Def)) return false;
            if (!KwOk(c.Kw, c.KwNot, k)) return false;
            if (c.Type == "creature" && !k.Def.IsCreature) return false;
            if (c.Type == "spell" && k.Def.Type != CardType.Spell) return false;
            if (!CounterOk(c.Counter, c.CounterMin, k)) return false;
            return true;
        }
        static List<Card> CostCands(Ctx x, AutoCost c)
        {
            switch (c.Kind)
            {
                // Mana candidates are filtered only by colour. Destroy uses own battle cards with
                // the power and tap checks. DestroyField adds cards on the spell field and skips
                // the source. Discard skips the source. The default uses the whole deck.
                case "mana": return x.Me.ManaCards.Where(m => CivOk(c.Civ, c.CivNot, m.Def)).ToList();
                case "destroy": return x.Me.Battle.Where(k => CostCardOk(c, k, true) && TapOk(c.Tap, k)).ToList();
                case "destroyField":
                    return x.Me.Battle.Concat(x.Me.Spells.Where(k => k.OnSpellField)).Where(k => k != x.Src && CostCardOk(c, k, k.Def.IsCreature)).ToList();
                case "destroySelf":
                    return x.Src != null && x.Src.InBattle ? new List<Card> { x.Src } : new List<Card>();
                case "discard": return x.Me.Hand.Where(k => k != x.Src && CostCardOk(c, k, c.Type == "creature")).ToList();
                default: return x.Me.Deck.ToList();
            }
        }
        public static bool CanPayCosts(Ctx x, AutoAbility a) => CanPayCostList(x, a.Costs);
        public static bool CanPayCostList(Ctx x, List<AutoCost> costs)
        {
            // An empty list is payable. Mana needs X untapped mana and, unless X is 0, at least
            // one mana card of the required colour, not X of them. Other kinds need X candidates,
            // except destroySelf, which needs one.
            return costs.All(c =>
                c.Kind == "mana" ? x.Me.UntappedMana >= c.X && (c.X == 0 || CostCands(x, c).Count > 0)
                                 : CostCands(x, c).Count >= (c.Kind == "destroySelf" ? 1 : c.X));
        }
        /// <summary>コストを払って効果を使うか確認し、使うなら払う。</summary>
        static bool PayCosts(Ctx x, AutoAbility a)
        {
            // Abilities without costs proceed without asking the player.
            if (a.Costs.Count == 0) return true;
            var g = x.G;
            // Returning false here makes RunAuto stop before any effect runs.
            if (!CanPayCosts(x, a)) { g.Log(x.Src?.DisplayName + " の能力：コストを払えない"); return false; }
            string cs = string.Join("、", a.Costs.Select(c => CostText(c, "dict")));
            // If the player declines, nothing is paid and the ability stops. The prompt lists
            // every cost in the dictionary form.
            if (!g.YesNo(x.Me, "コスト（" + cs + "）を払って、効果を使いますか？\n効果：" + EffectText(a), "autoCost", x.Src)) return false;
            PayCostList(x, a.Costs);
            return true;
        }
        /// <summary>代替コストの文言。</summary>
        public static string AltCostText(List<AutoCost> costs)
        {
            // Null or empty costs give no text. Otherwise every cost but the last is continuative
            // and the last is in dictionary form, followed by "ことでもプレイできる。".
            if (costs == null || costs.Count == 0) return "";
            return "このカードは、" + string.Join("、", costs.Select((c, i) => CostText(c, i == costs.Count - 1 ? "dict" : "ren"))) + "ことでもプレイできる。";
        }
        /// <summary>代替コストの AI 上の重み。</summary>
        public static double AltCostAi(List<AutoCost> costs)
        {
            // Sums a weight per cost: mana 0.3·X, destroy 1.6·X, destroyField 1.2·X, discard
            // 0.8·X, mill 0.1·X, and a flat 1.8 for destroySelf. Mana X 2 plus discard X 1 gives
            // 0.6 + 0.8 = 1.4. Null gives 0.
            return costs == null ? 0 : costs.Sum(c => c.Kind == "mana" ? 0.3 * c.X
                : c.Kind == "destroy" ? 1.6 * c.X
                : c.Kind == "destroyField" ? 1.2 * c.X
                : c.Kind == "destroySelf" ? 1.8
                : c.Kind == "discard" ? 0.8 * c.X
                : 0.1 * c.X);
        }
        public static void PayCostList(Ctx x, List<AutoCost> costs)
        {
            var g = x.G;
            foreach (var c in costs)
            {
                // Candidates are recomputed for each cost in turn, so cards used by an earlier
                // cost in the list are not offered again.
                var cands = CostCands(x, c);
                switch (c.Kind)
                {
                    case "mana":
                        // Mana is paid only by raising ManaUsed; no particular mana card is
                        // chosen.
                        x.Me.ManaUsed += c.X;
                        g.Log(x.Me.Name + " は霊力を" + c.X + "枚使った");
                        break;
                    case "destroy":
                        // Exactly X cards must be picked. The InBattle check runs before each
                        // destroy, because the card may have left the battle zone in the meantime.
                        foreach (Card k in g.Choose(x.Me, "破壊する自分のブレイカーを" + c.X + "体選んでください（コスト）", cands.Cast<object>(), c.X, c.X, "destroyOwn").Cast<Card>().ToList())
                            if (k.InBattle) g.Destroy(k, x);
                        break;
                    case "discard":
                        // Discarded cards go to the graveyard together, and each one is logged and
                        // fires the "discarded" trigger.
                        g.RevealToGrave(x.Me, g.Choose(x.Me, "捨てる手札を" + c.X + "枚選んでください（コスト）", cands.Cast<object>(), c.X, c.X, "discardOwn").Cast<Card>().ToList(), k => { g.Log(x.Me.Name + " は手札の「" + k.DisplayName + "」を捨てた"); g.FireAuto("discarded", k); });
                        break;
                    case "destroyField":
                        foreach (Card k in g.Choose(x.Me, "破壊する自分の場のカードを" + c.X + "枚選んでください（コスト）", cands.Cast<object>(), c.X, c.X, "destroyOwn").Cast<Card>().ToList())
                            if (k.InBattle) g.Destroy(k, x); else if (k.OnSpellField) g.DestroySpellCard(k);
                        break;
                    case "destroySelf":
                        if (x.Src != null && x.Src.InBattle) g.Destroy(x.Src, x);
                        break;
                    default:
                        // Milling can make the player lose if the deck ends up empty; see Mill.
                        Mill(g, x.Me, c.X);
                        break;
                }
            }
        }
        /// <summary>
        /// Uses the same weights as alternative costs.
        /// </summary>
        static double CostAi(AutoAbility a) => AltCostAi(a.Costs);

        /// <summary>場のカードがスコープに合うか</summary>
        static bool FieldOk(Game g, Sel s, Card src, Card c)
        {
            // Owner "me" or "opp" is judged relative to the source's owner; any other value
            // accepts both sides.
            if (s.Owner == "me" && c.Owner != src.Owner) return false;
            if (s.Owner == "opp" && c.Owner == src.Owner) return false;
            if (s.Itself && c != src) return false;
            if (!TapOk(s.Tap, c)) return false;
            if (s.NotSameName && SameName(src, c)) return false;
            if (!ExOk(s.ExSelf, s.ExCost, s.ExName, src, c, s.NameHas)) return false;
            // While staticCondDepth is above zero, the printed power is used; otherwise the
            // current power from the game is used.
            if (s.PowerMax > 0 && (staticCondDepth > 0 ? c.Def.Power : g.Power(c, false)) > s.PowerMax) return false;
            if (!CostOk(s.CostMax, c.Def, src?.Owner)) return false;
            if (!CivOk(s.Civ, s.CivNot, c.Def)) return false;
            if (!RaceOk(s.Race, s.RaceNot, c.Def)) return false;
            if (!KwOk(s.Kw, s.KwNot, c)) return false;
            if (!CounterOk(s.Counter, s.CounterMin, c)) return false;
            return true;
        }
        /// <summary>置き場のカードのフィルタ</summary>
        static bool CardOk(Sel s, string type, Card c, Card src = null)
        {
            // Filters cards in zones such as the hand, deck or graveyard. Itself is enforced only
            // when a source is given.
            if (!CounterOk(s.Counter, s.CounterMin, c)) return false;
            if (s.Itself && src != null && c != src) return false;
            if (s.NotSameName && SameName(src, c)) return false;
            if (!ExOk(s.ExSelf, s.ExCost, s.ExName, src, c, s.NameHas)) return false;
            if (type == "creature" && !c.Def.IsCreature) return false;
            if (type == "spell" && c.Def.Type != CardType.Spell) return false;
            // A power limit rejects every non-creature, and creatures whose printed power is above
            // the limit.
            if (s.PowerMax > 0 && (!c.Def.IsCreature || c.Def.Power > s.PowerMax)) return false;
            if (!CostOk(s.CostMax, c.Def, src?.Owner)) return false;
            if (!CivOk(s.Civ, s.CivNot, c.Def)) return false;
            // Race is not checked when the type asked for is spell.
            if (type != "spell" && !RaceOk(s.Race, s.RaceNot, c.Def)) return false;
            if (!KwOk(s.Kw, s.KwNot, c)) return false;
            return true;
        }
        /// <summary>条件者・行動者が誰かのチェック。</summary>
        static bool WhoOk(Game g, AutoAbility a, Card src, Card subject)
        {
            // For phase events only whose turn it is matters: "opp" needs the opponent to be
            // active, and any other Who needs the source's owner to be active.
            if (AutoEvent(a.Event).Phase) return a.Who == "opp" ? g.Active != src.Owner : g.Active == src.Owner;
            // Any other event needs a subject; without one the check fails.
            if (subject == null) return false;
            if (a.Who == "self") return subject == src;
            if (!subject.Def.IsCreature) return false;
            // "mine" needs the subject to share the source's owner; any other Who needs a
            // different owner.
            if (a.Who == "mine" ? subject.Owner != src.Owner : subject.Owner == src.Owner) return false;
            if (subject.InBattle && !TapOk(a.WTap, subject)) return false;
            // A subject in battle is judged by its current power, one elsewhere by its printed
            // power.
            int pw = subject.InBattle ? g.Power(subject, false) : subject.Def.Power;
            if (a.WPowerMax > 0 && pw > a.WPowerMax) return false;
            if (!CostOk(a.WCostMax, subject.Def, src.Owner)) return false;
            if (!CivOk(a.WCiv, a.WCivNot, subject.Def)) return false;
            if (!RaceOk(a.WRace, a.WRaceNot, subject.Def)) return false;
            if (!KwOk(a.WKw, a.WKwNot, subject)) return false;
            if (a.WNotSameName && SameName(src, subject)) return false;
            return true;
        }

        /// <summary>効果のおもな対象カードを集める</summary>
        static List<Card> FieldTargets(Ctx x, AutoAbility a, AutoEffectInfo e)
        {
            Sel s = a.Sel;
            // "self" and "subject" modes return at most one card and never ask the player.
            if (s.Mode == "self") return x.Src != null && x.Src.InBattle ? new List<Card> { x.Src } : new List<Card>();
            if (s.Mode == "subject") return x.Target is Card c0 && c0.InBattle ? new List<Card> { c0 } : new List<Card>();
            var cs = x.G.AllBattle.Where(c => FieldOk(x.G, s, x.Src, c)).ToList();
            // "all" mode takes every matching battle card without a prompt.
            if (s.Mode == "all") return cs;
            // Gives the choice prompt a hint: harmful effects on own cards give destroyOwn, tap
            // gives tapOpp, bounce gives bounce, other harmful effects give destroyOpp, and
            // helpful effects give buffOwn.
            string kind = e.Harmful ? (s.Owner == "me" ? "destroyOwn" : e.Key == "tap" ? "tapOpp" : e.Key == "bounce" ? "bounce" : "destroyOpp") : "buffOwn";
            // If there are fewer candidates than Count, the player must take all of them. With
            // Count 2 and one candidate, min is 1, max is 2 and the prompt says "2体まで".
            int min = Math.Min(s.Count, cs.Count);
            return Scripts.Pick(x, FieldNoun(s) + "を" + s.Count + "体" + (min == s.Count ? "" : "まで") + "選んでください（" + PickPurpose(a, e) + "）", cs, min, s.Count, kind);
        }
        static string PickPurpose(AutoAbility a, AutoEffectInfo e)
        {
            // Gives the purpose phrase shown in parentheses in the pick prompt.
            switch (e.Key)
            {
                case "powerUp": return "このターン、パワーを+" + a.X + "する";
                case "powerDown": return "このターン、パワーを-" + a.X + "する";
                case "grant": return "このターン、" + StaticEffect(a.StaticKind).Text("そのブレイカー", a.StaticN).TrimEnd('。');
                case "rushAttack": return "このターン、そのブレイカーは「速攻」を得て、「攻撃できない」場合でもアタックできる";
                case "freeze": case "timestop": return a.X + "ターン" + e.Verb;
                // Falls back to the effect's verb, or to its label with F read as ブレイカー.
                default: return e.Verb ?? PlayerWords(e.Label, "ブレイカー");
            }
        }

        /// <summary>プレイヤー用の文言。「F（A）」は A だけにし、残る F は noun に置き換える。</summary>
        public static string PlayerWords(string label, string noun = "カード")
        {
            // Example: "Fを破壊" with noun ブレイカー gives "ブレイカーを破壊". A null label gives "". Every
            // remaining capital F is replaced.
            return Regex.Replace(label ?? "", "F（([^）]+)）", "$1").Replace("F", noun);
        }
        static void Mill(Game g, Player p, int n)
        {
            int m = 0;
            // A negative n takes no cards. Index 0 of Deck is the top.
            var top = p.Deck.Take(Math.Max(0, n)).ToList();
            m = top.Count;
            g.RevealToGrave(p, top);
            if (m > 0) g.Log(p.Name + " の山札の上から" + m + "枚が墓地へ");
            // The player loses whenever the deck is empty afterwards, even when n was 0 and the
            // deck was empty beforehand.
            if (p.Deck.Count == 0) { p.Lost = true; p.LoseReason = "山札が0枚になった"; }
        }
        /// <summary>置き場から選ぶときの呼びかけ。</summary>
        static string ZonePickPrompt(string key, string type, int count)
        {
            // "まで" is added only when more than one card may be picked; 枚 is used for cards and 体
            // for creatures.
            string paType = count > 1 ? count + "枚まで" : "";
            string pcType = count > 1 ? count + "体まで" : "";
            switch (key)
            {
                case "graveToHand": case "searchHand": return "手札に加えるカードを" + paType + "選んでください";
                case "searchMana": return "霊力ゾーンに置くカードを" + paType + "選んでください";
                case "graveSummon": case "handSummon": case "deckSummon": case "manaSummon": return "場に出すブレイカーを" + pcType + "選んでください";
                case "graveCast": case "handCast": case "deckCast": case "manaCast": return "コストを支払わずに使うアクションを" + paType + "選んでください";
                case "oppGravePlay": return "相手の墓地から、コストを支払わずにプレイするカードを" + paType + "選んでください";
                default: return TypeWord(type) + "を" + paType + "選んでください";
            }
        }

        /// <summary>上から N 枚から「ブレイカーを場に出す」</summary>
        static void DeckTopSummon(Ctx x, AutoAbility a, Sel s)
        {
            Game g = x.G;
            Player me = x.Me;
            // At least one card is looked at even when X is 0 or negative.
            var top = me.Deck.Take(Math.Max(1, a.X)).ToList();
            if (top.Count == 0) { g.Log(me.Name + " の山札にカードが無い"); return; }
            g.Log(me.Name + " は山札の上から" + top.Count + "枚を見た");
            // Evolution cards and cards that cannot enter are not offered.
            var cands = top.Where(c => CardOk(s, "creature", c, x.Src) && c.Def.Type != CardType.Evolution && !g.CantEnter(c)).ToList();
            var put = new List<Card>();
            if (cands.Count == 0)
            {
                // With nothing to summon, the whole top is shown to the player before moving on.
                g.Reveal(me, "山札の上から" + top.Count + "枚（場に出せるブレイカーはいません）。見終わったら「確認終了」を押してください", top, x.Src);
                g.NoneFound(me, x.Src, "出せるカードがありませんでした");
            }
            else put = Scripts.Pick(x, "場に出すブレイカーを" + (s.Count > 1 ? s.Count + "体まで" : "") + "選んでください（出さなくてもよい）", cands, 0, s.Count, "search"); // 出さない選択もできる
            // Zone and CantEnter are checked again before each summon.
            foreach (Card k in put) if (k.Zone == Zone.Deck && !g.CantEnter(k)) g.Summon(me, k, null, false);
            // Only looked-at cards still in the deck are kept, so summoned cards drop out here.
            var rest = top.Where(c => c.Zone == Zone.Deck && me.Deck.Contains(c)).ToList();
            foreach (Card k in rest) me.Deck.Remove(k);
            // Add appends to the end of the list, which is the bottom because the top is read from
            // the front.
            foreach (Card k in rest.OrderBy(_ => g.Rng.Next())) me.Deck.Add(k); // 残りは順番をばらして下に置く
            if (rest.Count > 0) g.Log(me.Name + " は残りの" + rest.Count + "枚を山札の下にランダムな順番で置いた");
        }

        /// <summary>1 つの自動能力を実行する。ログに何か出たら true を返す。</summary>
        public static bool RunAuto(Ctx x, AutoAbility a)
        {
            // Order matters: the condition, then the costs, then counting use for the turn limit,
            // so declined or unpayable abilities do not use up the limit.
            if (!CondOk(x, a)) return false;
            if (!PayCosts(x, a)) return false;
            if (a.TurnLimit > 0 && x.Src != null) x.Src.CountAutoUse(a, x.G.Turn);
            // Taken after costs are paid, so logs from paying costs do not count toward the
            // result.
            int before = x.G.LogLines.Count;
            // "perMana" repeats once per OrbCount; otherwise PerTimes decides, and 0 runs no
            // effect at all.
            int times = a.Cond == "perMana" ? OrbCount(x.Me, a.CondSel)
                      : PerTimes(x.G, x.Me, x.Src, a.Per, a.PerX, a.PerSel);
            if (a.Per == "random") x.G.Log(x.Src?.DisplayName + " の能力：乱数（1〜" + Math.Max(1, a.PerX) + "）は " + times + "！ " + times + "回分");
            else if (a.Cond == "perMana" || !string.IsNullOrEmpty(a.Per)) x.G.Log(x.Src?.DisplayName + " の能力：" + times + "回分");
            Ctx it = x;
            if (a.ForOpp && CanForOpp(AutoEffect(a.Effect)))
            {
                // The opponent acts as "Me" with the same source and target; only the repeated
                // core uses this context.
                it = new Ctx(x.G, x.Opp, x.Src) { Target = x.Target };
                x.G.Log(x.Src?.DisplayName + " の能力：" + x.Opp.Name + " が効果を行う");
            }
            for (int n = 0; n < times; n++) RunAutoCore(it, a);
            return x.G.LogLines.Count > before;
        }

        /// <summary>このターンのエンドフェイズ開始時に行う能力。効果の対象がいるなら今選んでおく。</summary>
        static void ScheduleDelayed(Ctx x, AutoAbility a, AutoEffectInfo e)
        {
            var g = x.G;
            // The clone has Delayed cleared, and it is this clone that runs when the end phase
            // starts.
            var later = a.Clone(); later.Delayed = false;
            List<Card> picked = null;
            // Targets are fixed now only for field effects in choose mode.
            if (e.Target == "field" && a.Sel.Mode == "choose")
            {
                picked = FieldTargets(x, a, e).ToList();
                // CommitCastNow is called in both branches, after any choosing and before the
                // waiting message.
                g.CommitCastNow();
                // With no target, nothing is scheduled.
                if (picked.Count == 0) { g.Log(x.Src?.DisplayName + " の能力：選べるブレイカーがいない"); return; }
                g.Log(x.Src?.DisplayName + " の能力：" + string.Join("・", picked.Select(c => c.DisplayName)) + " を選んだ（このターンのエンドフェイズ開始時に効果が出る）");
            }
            else { g.CommitCastNow(); g.Log(x.Src?.DisplayName + " の能力は、このターンのエンドフェイズ開始時に効果が出る"); }
            // The entry is tagged with the current turn.
            g.EndStartDelayed.Add((g.Turn, () =>
            {
                if (picked != null)
                {
                    // Picked cards that have left the battle zone are dropped; if none remain, the
                    // effect is skipped.
                    var alive = picked.Where(c => c.InBattle).ToList();
                    if (alive.Count == 0) { g.Log(x.Src?.DisplayName + " の能力（エンドフェイズ開始時）：選んだブレイカーは、もう場にいない"); return; }
                    presetTargets = alive; // 予約時に選んだ対象を、そのまま使う
                }
                g.Log(x.Src?.DisplayName + " の能力（このターンのエンドフェイズ開始時）");
                // presetTargets is a shared field, and finally clears it even if RunAutoCore
                // throws.
                try { RunAutoCore(x, later); } finally { presetTargets = null; }
            }));
        }
    }
}
