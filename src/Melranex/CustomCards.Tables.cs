/*
 * Static tables describing everything a custom card can be built from: keyword names with reminder
 * notes, rarity and finish codes, trigger lead-ins, one-shot effects, static flags, static
 * abilities, auto-trigger events and effects, and option tuples for conditions, multipliers, costs
 * and removal keys. Each one-shot effect pairs a sentence template with two delegates. Run
 * performs the effect for a context x and chosen number n, and Ai returns a score for the current
 * game state. Every table is a static readonly field filled by its initializer in declaration
 * order, and later fields such as HiddenFlags read earlier ones. The fields are readonly
 * references, but the lists, arrays and dictionaries they hold can still be changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    /// <summary>カード作成で使う能力・効果の一覧と説明文。</summary>
    public static partial class CustomCards
    {
        /// <summary>
        /// Nine keyword names in display order. Each of them also appears as a key in KeywordNote,
        /// so looking up a note for any name from this array finds an entry. The dictionary lists
        /// the same names in a different order, so take display order from this array and not from
        /// enumerating the dictionary.
        /// </summary>
        public static readonly string[] KeywordList = new[]
            { "防御結界", "速攻", "カリスマ", "２Hitブレイク", "３Hitブレイク", "死への誘い", "強襲", "食らいボム", "グレイズ" };

        /// <summary>
        /// Reminder text for each keyword, already wrapped in full-width parentheses so it can
        /// follow the keyword name directly. The keys match KeywordList one for one. A name outside
        /// that list has no entry, and the indexer throws KeyNotFoundException for it, so use
        /// TryGetValue when a name may come from elsewhere.
        /// </summary>
        public static readonly Dictionary<string, string> KeywordNote = new()
        {
            ["防御結界"] = "（相手のブレイカーの攻撃を、このカードを休息状態にする事で、このカードへの攻撃に変更する）",
            ["速攻"] = "（このブレイカーは祈祷中にならず、登場ターンから攻撃できる）",
            ["カリスマ"] = "（登場時、次の自分ターン開始時まで、このブレイカーは効果の対象にならない）",
            ["強襲"] = "（バトルに勝った時、相手のシールドを１枚ブレイクできる）",
            ["２Hitブレイク"] = "（シールドをブレイクする際、２枚ブレイクする）",
            ["３Hitブレイク"] = "（シールドをブレイクする際、３枚ブレイクする）",
            ["死への誘い"] = "（バトルの後、バトル相手を破壊する）",
            ["食らいボム"] = "（シールドから手札に加わった時、コストを払わずプレイできる）",
            ["グレイズ"] = "（このブレイカーが破壊される場合、代わりに手札に戻す）",
        };

        /// <summary>状態異常の説明文。</summary>
        public static readonly (string Name, string Note)[] ActionNotes =
        {
            ("スキマ送り", "（スキマ送りにされたブレイカーはこのゲームでは使えなくなる）"),
            ("フリーズ", "（フリーズしたブレイカーは常に休息状態になり、フリーズが解除されない限り活動状態にできない）"),
            ("時間停止", "（時間停止したブレイカーはアタックもブロックもできない）"),
        };
        /// <summary>
        /// Six rarity codes. This array and Finishes hold the same codes at indexes 1 to 4 (R, SR,
        /// SSR, BR). They differ at index 0, and index 5 exists only here, so an index from one
        /// array must not be used in the other without checking.
        /// </summary>
        public static readonly string[] Rarities = { "C", "R", "SR", "SSR", "BR", "PR" };
        /// <summary>
        /// Finish codes form their own list of five entries. C and PR do not appear in it, so a
        /// rarity value cannot be assumed to be a valid finish.
        /// </summary>
        public static readonly string[] Finishes = { "", "R", "SR", "SSR", "BR" };

        /// <summary>
        /// Trigger kinds for one-shot effects. Prefix is the sentence opening placed before an
        /// effect's Text. Every non-empty Prefix ends in the Japanese comma, so the effect sentence
        /// can be joined straight on. The Key values enter, attack, destroyed, endturn and spell
        /// are the identifiers stored on a card, and Label is the text shown for choosing.
        /// </summary>
        public static readonly List<TriggerInfo> Triggers = new()
        {
            new TriggerInfo { Key = "enter", Label = "出た時", Prefix = "このブレイカーの登場時、" },
            new TriggerInfo { Key = "attack", Label = "攻撃する時", Prefix = "このブレイカーが攻撃する時、" },
            new TriggerInfo { Key = "destroyed", Label = "破壊された時", Prefix = "このブレイカーが破壊された時、" },
            new TriggerInfo { Key = "endturn", Label = "ターンの終わり", Prefix = "自分のターンの終わりに、" },
            new TriggerInfo { Key = "spell", Label = "アクション", Prefix = "" },
        };

        /// <summary>
        /// One-shot effect catalogue. When HasN is set, Text contains {N}, and the same chosen n is
        /// passed to Run and Ai. Def, Min, Max and Step describe the range offered for n. An Ai
        /// result below zero marks the effect as unhelpful in the current state. Grouping comes
        /// from the Group field, not from the section comments: discard sits under the 霊力 comment
        /// but declares Group 手札.
        /// </summary>
        public static readonly List<EffectInfo> Effects = new()
        {
            // ---- 手札 ----
            new EffectInfo
            {
                // Draw lets the player take up to n cards. Ai scores 1.2 per card only while the
                // deck holds more than n + 4 cards and gives -3 otherwise. With n = 2, a deck of 7
                // scores 2.4 because 7 > 6, while a deck of 6 scores -3.
                Key = "draw", Group = "手札", Label = "カードを引く",
                Text = "カードを{N}枚まで引いてもよい。", HasN = true, Def = 1, Max = 5,
                Run = (x, n) => Scripts.Draw(x, n, false, n),
                Ai = (x, n) => x.Me.Deck.Count > n + 4 ? n * 1.2 : -3,
                Bonus = 0.8,
            },
            new EffectInfo
            {
                Key = "searchCreature", Group = "手札", Label = "山札からブレイカーを手札へ",
                Text = "自分の山札を見る。その中からブレイカーを1枚選んで相手に見せ、手札に加えてもよい。その後、山札をシャッフルする。",
                Run = (x, n) => Scripts.SearchToHand(x, c => c.Def.IsCreature, "ブレイカー"),
                Ai = (x, n) => 2.2, Bonus = 1.5,
            },
            new EffectInfo
            {
                Key = "searchSpell", Group = "手札", Label = "山札からアクションを手札へ",
                Text = "自分の山札を見る。その中からアクションを1枚選んで相手に見せ、手札に加えてもよい。その後、山札をシャッフルする。",
                Run = (x, n) => Scripts.SearchToHand(x, c => c.Def.Type == CardType.Spell, "アクション"),
                Ai = (x, n) => 2.2, Bonus = 1.5,
            },
            new EffectInfo
            {
                Key = "graveCreature", Group = "手札", Label = "墓地のブレイカーを手札へ",
                Text = "自分の墓地からブレイカーを{N}体まで選び、手札に戻す。", HasN = true, Max = 3,
                Run = (x, n) => Scripts.GraveToHand(x, c => c.Def.IsCreature, n, true, "ブレイカー"),
                Ai = (x, n) => x.Me.Grave.Any(c => c.Def.IsCreature) ? 1.5 * Math.Min(n, x.Me.Grave.Count(c => c.Def.IsCreature)) : -1,
                Bonus = 1.0,
            },
            new EffectInfo
            {
                Key = "graveSpell", Group = "手札", Label = "墓地のアクションを手札へ",
                Text = "自分の墓地からアクションを{N}枚まで選び、手札に戻す。", HasN = true, Max = 3,
                Run = (x, n) => Scripts.GraveToHand(x, c => c.Def.Type == CardType.Spell, n, true, "アクション"),
                Ai = (x, n) => x.Me.Grave.Any(c => c.Def.Type == CardType.Spell) ? 1.3 : -1,
                Bonus = 0.8,
            },

            // ---- 霊力 ----
            new EffectInfo
            {
                Key = "ramp", Group = "霊力", Label = "山札の上を霊力へ",
                Text = "自分の山札の上から{N}枚を、霊力ゾーンに置く。", HasN = true, Max = 3,
                Run = (x, n) => x.G.TopDeckToMana(x.Me, n),
                Ai = (x, n) => x.Me.Mana.Count < 8 && x.Me.Deck.Count > n + 4 ? 1.2 * n : 0, Bonus = 1.0,
            },
            new EffectInfo
            {
                Key = "graveToMana", Group = "霊力", Label = "墓地のカードを霊力へ",
                Text = "自分の墓地のカードを{N}枚まで選び、霊力ゾーンに置く。", HasN = true, Max = 3,
                Run = (x, n) =>
                {
                    // Pick offers the cards in x.Me.Grave with a minimum of 0 and a maximum of n,
                    // so the player may choose none. The string graveToMana is passed as Pick's
                    // last argument. Ai clamps its estimate the same way: with n = 3 and two cards
                    // in the grave it scores min(3, 2) × 1.0 = 2.0, and an empty grave scores -1.
                    foreach (var c in Scripts.Pick(x, $"霊力ゾーンに置く墓地のカードを{n}枚まで選んでください", x.Me.Grave, 0, n, "graveToMana"))
                    {
                        // Each chosen card is moved to the mana zone one at a time, and that card
                        // is logged right after its own move.
                        x.G.MoveTo(c, Zone.Mana);
                        // The log line uses the card definition's Name, not a display name, so
                        // copies of the same card read alike.
                        x.G.Log($"{c.Def.Name} を墓地から霊力へ");
                    }
                },
                Ai = (x, n) => x.Me.Grave.Count > 0 ? Math.Min(n, x.Me.Grave.Count) * 1.0 : -1, Bonus = 0.8,
            },
            new EffectInfo
            {
                Key = "oppMana", Group = "霊力", Label = "相手の霊力を墓地へ",
                Text = "相手の霊力ゾーンからカードを{N}枚選び、持ち主の墓地に置く。", HasN = true, Max = 3,
                Run = (x, n) =>
                {
                    // The guard skips the call when the opponent's mana zone is empty. The count
                    // is clamped to the cards present, so n = 3 against two mana cards asks
                    // ManaToGrave for 2. x.Me is passed as the third argument. Ai uses the same
                    // clamp, 1.4 × min(n, count), giving 2.8 in that example and -1 when the zone
                    // is empty.
                    if (x.Opp.Mana.Count > 0) x.G.ManaToGrave(x.Opp, Math.Min(n, x.Opp.Mana.Count), x.Me);
                },
                Ai = (x, n) => x.Opp.Mana.Count > 0 ? 1.4 * Math.Min(n, x.Opp.Mana.Count) : -1, Bonus = 1.2,
            },
            new EffectInfo
            {
                Key = "addShield", Group = "霊力", Label = "シールドを増やす",
                Text = "自分の山札の上から{N}枚を、裏向きのまま新しいシールドとして加える。", HasN = true, Max = 3,
                Run = (x, n) =>
                {
                    // k counts the moves actually made, which can be fewer than n, so the log and
                    // event report the real number.
                    int k = 0;
                    // Before each move the deck must hold more than one card, so this loop never
                    // starts a move from a one-card deck. The card moved is whatever sits at
                    // Deck[0] at that moment. With n = 3 and a deck of one card, nothing moves and
                    // k stays 0.
                    for (int i = 0; i < n && x.Me.Deck.Count > 1; i++) { x.G.MoveTo(x.Me.Deck[0], Zone.Shield); k++; }
                    // When no card was moved, nothing is logged and no shield event is emitted.
                    if (k > 0)
                    {
                        // The message reports k rather than n, so a request for 3 that moved only
                        // 1 card logs 1.
                        x.G.Log($"{x.Me.Name} のシールドが{k}枚増えた");
                        // A shield event of kind Ev.Shield, carrying the player and the count k,
                        // with Text set to "set". Any listener for this event therefore receives
                        // the same number the log shows.
                        x.G.Emit(new GameEvent { Kind = Ev.Shield, P = x.Me, N = k, Text = "set" });
                    }
                },
                Ai = (x, n) => x.Me.Deck.Count > n + 4 ? 1.6 * n : -1, Bonus = 1.5,
            },
            new EffectInfo
            {
                Key = "discard", Group = "手札", Label = "相手の手札を捨てさせる",
                Text = "相手の手札を見ないで{N}枚選び、捨てさせる。", HasN = true, Max = 3,
                Run = (x, n) => x.G.RandomDiscard(x.Opp, n),
                Ai = (x, n) => x.Opp.Hand.Count > 0 ? 1.4 * Math.Min(n, x.Opp.Hand.Count) : -1, Bonus = 1.0,
            },

            // ---- 除去 ----
            new EffectInfo
            {
                Key = "destroyPower", Group = "除去", Label = "相手のパワー○以下を1体破壊",
                Text = "相手のパワー{N}以下のブレイカーを1体選び、破壊する。", HasN = true, Def = 3000, Min = 1000, Max = 12000, Step = 1000,
                Run = (x, n) => Scripts.DestroyOpp(x, c => Pw(x, c) <= n),
                Ai = (x, n) => Scripts.OppBest(x, c => Pw(x, c) <= n), Bonus = 1.5,
            },
            new EffectInfo
            {
                Key = "destroy", Group = "除去", Label = "相手のブレイカーを1体破壊",
                Text = "相手のブレイカーを1体選び、破壊する。",
                Run = (x, n) => Scripts.DestroyOpp(x, _ => true),
                Ai = (x, n) => Scripts.OppBest(x, _ => true), Bonus = 2.5,
            },
            new EffectInfo
            {
                Key = "destroyTapped", Group = "除去", Label = "相手の休息状態のブレイカーを1体破壊",
                Text = "相手の休息状態のブレイカーを1体選び、破壊する。",
                Run = (x, n) => Scripts.DestroyOpp(x, c => c.Tapped),
                Ai = (x, n) => Scripts.OppBest(x, c => c.Tapped), Bonus = 1.2,
            },
            new EffectInfo
            {
                Key = "destroyBlocker", Group = "除去", Label = "相手の防御結界を1体破壊",
                Text = "相手の「防御結界」を持つブレイカーを1体選び、破壊する。",
                Run = (x, n) => Scripts.DestroyOpp(x, Scripts.IsBlocker),
                Ai = (x, n) => Scripts.OppBest(x, Scripts.IsBlocker), Bonus = 1.0,
            },
            new EffectInfo
            {
                Key = "destroyAllOpp", Group = "除去", Label = "相手のパワー○以下をすべて破壊",
                Text = "相手のパワー{N}以下のブレイカーをすべて破壊する。", HasN = true, Def = 2000, Min = 1000, Max = 12000, Step = 1000,
                Run = (x, n) => x.G.DestroyMany(OppC(x).Where(c => Pw(x, c) <= n).ToList(), x),
                Ai = (x, n) => OppC(x).Where(c => Pw(x, c) <= n).Sum(c => V(x, c)) - 1, Bonus = 2.0,
            },
            new EffectInfo
            {
                Key = "destroyAll", Group = "除去", Label = "パワー○以下をすべて破壊（自分も）",
                Text = "パワー{N}以下のブレイカーをすべて破壊する。", HasN = true, Def = 2000, Min = 1000, Max = 12000, Step = 1000,
                Run = (x, n) => x.G.DestroyMany(x.G.AllBattle.ToList().Where(c => Pw(x, c) <= n).ToList(), x),
                Ai = (x, n) => OppC(x).Where(c => Pw(x, c) <= n).Sum(c => V(x, c)) - MyC(x).Where(c => Pw(x, c) <= n).Sum(c => V(x, c)) - 1, Bonus = 0.5,
            },
            new EffectInfo
            {
                Key = "toMana", Group = "除去", Label = "相手のブレイカーを霊力へ",
                Text = "相手のブレイカーを1体選び、持ち主の霊力ゾーンに置く。",
                Run = (x, n) =>
                {
                    // Choosing exactly one card is required (minimum and maximum both 1) from the
                    // opponent's battle cards, passing the tag destroyOpp to Pick, and each chosen
                    // card goes through x.G.ToMana. Ai reuses the unrestricted OppBest score and
                    // subtracts 0.5, so this entry ranks 0.5 below the plain destroy entry's Ai
                    // for the same board.
                    foreach (var c in Scripts.Pick(x, "霊力ゾーンに送る相手のブレイカーを選んでください", OppC(x), 1, 1, "destroyOpp"))
                        x.G.ToMana(c);
                },
                Ai = (x, n) => Scripts.OppBest(x, _ => true) - 0.5, Bonus = 2.0,
            },
            new EffectInfo
            {
                Key = "bounceOpp", Group = "除去", Label = "相手のブレイカーを手札へ",
                Text = "相手のブレイカーを{N}体まで選び、持ち主の手札に戻す。", HasN = true, Max = 3,
                Run = (x, n) => Scripts.BounceUpTo(x, n, false, OppC(x)),
                Ai = (x, n) => AiValue.BounceValue(x, n), Bonus = 1.2,
            },
            new EffectInfo
            {
                Key = "tapOpp", Group = "除去", Label = "相手のブレイカーを休息状態に",
                Text = "相手のブレイカーを{N}体まで選び、休息状態にする。", HasN = true, Max = 3,
                Run = (x, n) => Scripts.TapOpp(x, n, false),
                Ai = (x, n) => AiValue.TapValue(x, n), Bonus = 0.6,
            },
            new EffectInfo
            {
                Key = "tapAllOpp", Group = "除去", Label = "相手のブレイカーをすべて休息状態に",
                Text = "相手のブレイカーをすべて休息状態にする。",
                Run = (x, n) => { foreach (var c in OppC(x)) x.G.Tap(c); },
                Ai = (x, n) => OppC(x).Count(c => !c.Tapped) * 2.5 - 1, Bonus = 1.2,
            },

            // ---- 強化 ----
            new EffectInfo
            {
                Key = "buffOne", Group = "強化", Label = "自分の1体をパワーアップ",
                Text = "自分のブレイカーを1体選ぶ。このターン、そのブレイカーのパワーは+{N}される。", HasN = true, Def = 2000, Min = 1000, Max = 9000, Step = 1000,
                Run = (x, n) => { foreach (var c in Scripts.Pick(x, "パワーアップする自分のブレイカーを選んでください", MyC(x), 1, 1, "buffOwn")) AddMod(c, n); },
                Ai = (x, n) => AiValue.AttackSpellValue(x, 1), Bonus = 0.5,
            },
            new EffectInfo
            {
                Key = "buffAll", Group = "強化", Label = "自分の全員をパワーアップ",
                Text = "このターン、自分のブレイカーすべてのパワーは+{N}される。", HasN = true, Def = 1000, Min = 1000, Max = 5000, Step = 1000,
                Run = (x, n) => { foreach (var c in MyC(x)) AddMod(c, n); },
                Ai = (x, n) => AiValue.AttackSpellValue(x, 3) - 0.5, Bonus = 0.8,
            },
            new EffectInfo
            {
                Key = "unblockable", Group = "強化", Label = "自分の1体をブロックされなくする",
                Text = "自分のブレイカーを1体選ぶ。このターン、そのブレイカーは防御結界に阻まれない。",
                Run = (x, n) => { foreach (var c in Scripts.Pick(x, "ブロックされなくするブレイカーを選んでください", MyC(x), 1, 1, "buffOwn")) AddMod(c, 0, "Unblockable"); },
                Ai = (x, n) => AiValue.AttackSpellValue(x, 1), Bonus = 0.5,
            },
            new EffectInfo
            {
                Key = "wbreaker", Group = "強化", Label = "自分の1体に２Hitブレイク",
                Text = "自分のブレイカーを1体選ぶ。このターン、そのブレイカーは「２Hitブレイク」を得る。",
                Run = (x, n) => { foreach (var c in Scripts.Pick(x, "２Hitブレイクにするブレイカーを選んでください", MyC(x), 1, 1, "buffOwn")) AddMod(c, 0, "Wbreaker"); },
                Ai = (x, n) => AiValue.AttackSpellValue(x, 1), Bonus = 0.5,
            },
            new EffectInfo
            {
                Key = "untapAll", Group = "強化", Label = "自分のブレイカーをすべて活動状態に",
                Text = "自分のブレイカーをすべて活動状態にする。",
                Run = (x, n) =>
                {
                    // Tapped is cleared directly on every card from MyC(x) inside this loop. Ai
                    // counts only tapped cards whose Frozen is not "freeze". Three tapped cards
                    // with one frozen therefore score 2 × 0.8 - 0.5 = 1.1, and no tapped cards
                    // score -0.5.
                    foreach (var c in MyC(x)) c.Tapped = false;
                    // One log line covers the whole group, and it is written even when none of the
                    // cards was tapped.
                    x.G.Log(x.Me.Name + " のブレイカーをすべて活動状態に");
                },
                Ai = (x, n) => MyC(x).Count(c => c.Tapped && c.Frozen != "freeze") * 0.8 - 0.5, Bonus = 1.0,
            },
            new EffectInfo
            {
                Key = "untapSelf", Group = "強化", Label = "このブレイカーを活動状態に",
                Text = "このブレイカーを活動状態にする。",
                Run = (x, n) =>
                {
                    // The source card must exist, be in battle and be tapped. If any check fails,
                    // the effect does nothing and logs nothing. The null test comes first, so the
                    // property reads that follow never run on a null Src. Ai is a constant 0 for
                    // this entry.
                    if (x.Src != null && x.Src.InBattle && x.Src.Tapped)
                    {
                        // The source is untapped by setting the property directly, matching
                        // untapAll.
                        x.Src.Tapped = false;
                        // The log uses DisplayName, unlike graveToMana's log, which uses Def.Name.
                        x.G.Log(x.Src.DisplayName + " を活動状態に");
                    }
                },
                Ai = (x, n) => 0, Bonus = 1.0,
            },
        };

        public static readonly List<FlagInfo> FlagList = new()
        {
            new FlagInfo
            {
                // Flags a card can carry. Apply writes one setting onto the object it receives.
                // Most entries set a bool. unblockable stores a delegate that always returns true,
                // and toHand and toMana both assign DestroyReplace, returning Hand or Mana.
                // Applying both leaves whichever ran last. Ai is given on some entries only: -1
                // marks a drawback and positive values mark a benefit.
                Key = "cantAttack", Label = "攻撃できない", Text = "このブレイカーは攻撃できない。",
                Apply = s => s.CantAttack = true, Ai = -1,
            },
            new FlagInfo
            {
                Key = "cantAttackPlayer", Label = "プレイヤーを攻撃できない",
                Text = "このブレイカーは、相手プレイヤーを攻撃できない。",
                Apply = s => s.CantAttackPlayer = true,
            },
            new FlagInfo
            {
                Key = "unblockable", Label = "防御結界に阻まれない", Text = "このブレイカーは防御結界に阻まれない。",
                Apply = s => s.Unblockable = (g, c) => true,
            },
            new FlagInfo
            {
                Key = "mustAttack", Label = "毎ターン攻撃する", Text = "このブレイカーは、可能であれば毎ターン攻撃する。",
                Apply = s => s.MustAttack = true,
            },
            new FlagInfo
            {
                Key = "attackUntapped", Label = "活動状態のブレイカーも攻撃できる",
                Text = "このブレイカーは、活動状態のブレイカーを攻撃できる。",
                Apply = s => s.AttackUntapped = true, Ai = 1,
            },
            new FlagInfo
            {
                Key = "untapAfterBlock", Label = "ブロック後に活動状態になる",
                Text = "このブレイカーは、ブロックした後、活動状態になる。",
                Apply = s => s.UntapAfterBlock = true, Ai = 0.5,
            },
            new FlagInfo
            {
                Key = "destroyAfterBattle", Label = "バトルの後に破壊される",
                Text = "このブレイカーがバトルする時、バトルの後、このブレイカーを破壊する。",
                Apply = s => s.DestroyAfterBattle = true, Ai = -1,
            },
            new FlagInfo
            {
                Key = "destroyAfterAttackPlayer", Label = "プレイヤー攻撃の後に破壊される",
                Text = "このブレイカーが相手プレイヤーを攻撃する時、攻撃の後、このブレイカーを破壊する。",
                Apply = s => s.DestroyAfterAttackPlayer = true, Ai = -1,
            },
            new FlagInfo
            {
                Key = "toHand", Label = "破壊されたら手札に戻る",
                Text = "このブレイカーが破壊される時、墓地に置くかわりに手札に戻す。",
                Apply = s => s.DestroyReplace = (g, c) => Zone.Hand, Ai = 1.5,
            },
            new FlagInfo
            {
                Key = "toMana", Label = "破壊されたら霊力に置く",
                Text = "このブレイカーが破壊される時、墓地に置くかわりに霊力ゾーンに置く。",
                Apply = s => s.DestroyReplace = (g, c) => Zone.Mana, Ai = 1.0,
            },
        };

        /// <summary>
        /// Keys of every FlagList entry, copied once when the type initializes. This field must
        /// stay below FlagList: static initializers run in textual order, and above it FlagList
        /// would still be null, so Select would throw and fail type initialization. FlagList is a
        /// mutable List, so items added later do not appear here.
        /// </summary>
        public static readonly string[] HiddenFlags = FlagList.Select(f => f.Key).ToArray();

        /// <summary>
        /// Continuous abilities. Text(t, n) builds the rule sentence from a subject phrase t and
        /// the number n. The power entry prints a plus sign for zero or positive n, so 1000 gives
        /// +1000 and -2000 keeps its own minus. The break entry switches wording on sign, so n = -1
        /// reads as one fewer shield. Some Text lambdas compare t against fixed phrases to choose
        /// their wording. Entries with ForPlayer set build their sentence with PText(p, f, a)
        /// instead, and their Text returns an empty string. In costDown, a.N = 2 prints 2 少なく plus
        /// the not-below-1 sentence, a.N = -1 prints 1 多く without it, and a.N = 0 prints 0 少なく with
        /// no floor sentence. summonCostDown shows the player word 自分 as あなた.
        /// </summary>
        public static readonly List<StaticEffectInfo> StaticEffects = new()
        {
            new StaticEffectInfo
            {
                // Range -9000 to 9000 in steps of 1000 with a default of 1000, so a negative n
                // lowers power. Text takes its sign from n, not from the label.
                Key = "power", Label = "パワーを±X", HasN = true, Def = 1000, Min = -9000, Max = 9000, Step = 1000,
                Ai = 0.0008, Text = (t, n) => $"{t}のパワーは{(n >= 0 ? "+" : "")}{n}される。",
            },
            new StaticEffectInfo
            {
                Key = "break", Label = "ブレイク数を±X", HasN = true, Def = 1, Min = -2, Max = 3, Step = 1,
                Ai = 1.2, Text = (t, n) => n >= 0 ? $"{t}は、シールドをさらに{n}枚ブレイクする。" : $"{t}がブレイクするシールドは{-n}枚少なくなる。",
            },
            new StaticEffectInfo { Key = "blocker", Label = "「防御結界」付与", Ai = 1.0, Text = (t, n) => $"{t}は「防御結界」を得る。" },
            new StaticEffectInfo { Key = "slayer", Label = "「死への誘い」付与", Ai = 1.2, Text = (t, n) => $"{t}は「死への誘い」を得る。" },
            new StaticEffectInfo { Key = "speed", Label = "「速攻」付与", Ai = 1.0, Text = (t, n) => $"{t}は「速攻」を得る。（出たターンから攻撃できる）" },
            new StaticEffectInfo { Key = "attackUntapped", Label = "活動状態のブレイカーをアタックできる", Ai = 0.8, Text = (t, n) => $"{t}は、活動状態のブレイカーを攻撃できる。" },
            new StaticEffectInfo { Key = "cantAttackPlayer", Label = "プレイヤーにアタックできない", Ai = -0.6, Text = (t, n) => $"{t}は、相手プレイヤーを攻撃できない。" },
            new StaticEffectInfo { Key = "unblockable", Label = "防御結界に阻まれない", Ai = 1.2, Text = (t, n) => $"{t}は防御結界に阻まれない。" },
            new StaticEffectInfo { Key = "cantBeAttacked", Label = "アタックされない", Ai = 0.8, Text = (t, n) => $"{t}は攻撃されない。" },
            new StaticEffectInfo { Key = "untargetable", Label = "効果の対象にならない", Ai = 1.0, Text = (t, n) => $"{t}は効果の対象にならない。" },
            new StaticEffectInfo { Key = "regen", Label = "X回、破壊されても再生する", HasN = true, Def = 1, Min = 1, Max = 9, Step = 1, Ai = 1.5, Text = (t, n) => $"{t}は、{n}回まで破壊されても再生する。（破壊されても場に残る）" },
            new StaticEffectInfo { Key = "winAll", Label = "すべてのバトルに勝つ", Ai = 2.5, Text = (t, n) => $"{t}は、すべてのバトルに勝つ。" },
            new StaticEffectInfo { Key = "subDestroy", Label = "Fが破壊される際、代わりにこのブレイカーを破壊できる", Ai = 0.7, Text = (t, n) => $"{SubTarget(t)}が破壊される際、代わりにこのブレイカーを破壊できる。（一緒に破壊される時にも使える）" },
            new StaticEffectInfo { Key = "ignoreNoAttack", Label = "このカードへの攻撃できない効果を全て無視する", Ai = 0.6, Text = (t, n) => t == "このブレイカー" ? "このブレイカーへの攻撃できない効果を全て無視する。" : $"{t}は、攻撃できない効果を全て無視する。" },

            new StaticEffectInfo { Key = "breakToGrave", Label = "ブレイクしたシールドを墓地に置く", Ai = 1.3, Text = (t, n) => $"{t}がシールドをブレイクする際、そのシールドを墓地に置く。" },
            new StaticEffectInfo { Key = "powerUpDouble", Label = "カード効果によるパワー上昇の効果は２倍になる", Ai = 1.0, Text = (t, n) => (t == "場にあるブレイカーすべて" ? "" : $"{t}の、") + "カード効果によるパワー上昇の効果は２倍になる。（この能力が場にある限り、パワー上昇の数値を２倍にする。この能力は重複し、２つあると４倍になる）" },
            new StaticEffectInfo { Key = "cantAttack", Label = "攻撃できない", Ai = -1, Text = (t, n) => $"{t}は攻撃できない。" },
            new StaticEffectInfo { Key = "mustAttack", Label = "可能であれば毎ターン攻撃する", Ai = 0, Text = (t, n) => $"{t}は、可能であれば毎ターン攻撃する。" },
            new StaticEffectInfo { Key = "untapAfterBlock", Label = "ブロック後に活動状態になる", Ai = 0.5, Text = (t, n) => $"{t}は、ブロックした後、活動状態になる。" },
            new StaticEffectInfo { Key = "destroyAfterBattle", Label = "バトルの後に破壊される", Ai = -1, Text = (t, n) => $"{t}がバトルする時、バトルの後、" + (t == "このキャラ" ? "このキャラ" : "そのキャラ") + "を破壊する。" },
            new StaticEffectInfo { Key = "destroyAfterAttackPlayer", Label = "プレイヤー攻撃の後に破壊される", Ai = -1, Text = (t, n) => $"{t}が相手プレイヤーを攻撃する時、攻撃の後、" + (t == "このキャラ" ? "このキャラ" : "そのキャラ") + "を破壊する。" },
            new StaticEffectInfo { Key = "toHand", Label = "破壊されたら手札に戻る", Ai = 1.5, Text = (t, n) => $"{t}が破壊される時、墓地に置くかわりに手札に戻す。" },
            new StaticEffectInfo { Key = "toMana", Label = "破壊されたら霊力に置く", Ai = 1.0, Text = (t, n) => $"{t}が破壊される時、墓地に置くかわりに霊力ゾーンに置く。" },

            // プレイヤーに付く制限（「Fを召喚できない」など。対象＝プレイヤー）
            new StaticEffectInfo
            {
                Key = "noSummon", Label = "F（ブレイカー）を召喚できない", ForPlayer = true, Ai = 1.6,
                PText = (p, f, a) => $"{p}は、{f}ブレイカーを召喚できない。",
                Text = (t, n) => "",
            },
            new StaticEffectInfo
            {
                Key = "noSpell", Label = "F（アクション）を使う事はできない", ForPlayer = true, Ai = 1.4,
                PText = (p, f, a) => $"{p}は、{f}アクションを使う事はできない。",
                Text = (t, n) => "",
            },
            new StaticEffectInfo
            {
                Key = "noAttack", Label = "F（ブレイカー）で攻撃できない", ForPlayer = true, Ai = 1.8,
                PText = (p, f, a) => $"{p}は、{f}ブレイカーで攻撃できない。",
                Text = (t, n) => "",
            },
            new StaticEffectInfo
            {
                Key = "noEnter", Label = "F（ブレイカー）を場に出せない", ForPlayer = true, Ai = 1.7,
                PText = (p, f, a) => $"{p}は、{f}ブレイカーを場に出せない。",
                Text = (t, n) => "",
            },
            new StaticEffectInfo
            {
                Key = "noPlay", Label = "Fをプレイできない", ForPlayer = true, Ai = 1.8,
                PText = (p, f, a) => $"{p}は、{f}{FTypeWord(a.FType)}をプレイできない。",
                Text = (t, n) => "",
            },
            new StaticEffectInfo
            {
                Key = "costDown", Label = "FをプレイするコストをX少なく", ForPlayer = true, HasN = true, Def = 1, Min = -5, Max = 5, Step = 1, Ai = 0.9,
                PText = (p, f, a) => $"{p}が{f}{FTypeWord(a.FType)}をプレイするコストは{Math.Abs(a.N)}{(a.N >= 0 ? "少なく" : "多く")}なる。" + (a.N > 0 ? "ただし、コストは1より少なくならない。" : ""),
                Text = (t, n) => "",
            },
            new StaticEffectInfo
            {
                Key = "summonCostDown", Label = "召喚するFのコストをX少なく", ForPlayer = true, HasN = true, Def = 1, Min = -5, Max = 5, Step = 1, Ai = 0.9,
                PText = (p, f, a) => $"{(p == "自分" ? "あなた" : p)}の召喚する{f}ブレイカーのコストを{Math.Abs(a.N)}{(a.N >= 0 ? "少なく" : "多く")}する。",
                Text = (t, n) => "",
            },
        };

        /// <summary>ゲーム中のカウンター（置くもの。フラッグ等とは別）。名前→アイコン</summary>
        public static readonly List<CounterKind> CounterKinds = new()
        {
            new CounterKind { Name = "飛倉の破片", Icon = "ufo" },
        };

        /// <summary>対象になるプレイヤー</summary>
        public static readonly string[] PlayerTargets = { "me", "opp", "both" };

        /// <summary>
        /// Events that can start an auto ability. Text is the condition phrase used in the card
        /// sentence. Phase is set only on the three phase-start entries (mainStart, attackStart,
        /// endStart), which separates turn-phase timings from events that happen to a card.
        /// </summary>
        public static readonly List<AutoEventInfo> AutoEvents = new()
        {
            new AutoEventInfo { Key = "enter", Label = "場に出た", Text = "場に出た時" },
            new AutoEventInfo { Key = "destroyed", Label = "破壊された", Text = "破壊された時" },
            new AutoEventInfo { Key = "attack", Label = "攻撃した", Text = "攻撃する時" },
            new AutoEventInfo { Key = "battle", Label = "バトルを行った", Text = "バトルする時" },
            new AutoEventInfo { Key = "winBattle", Label = "バトルに勝利した", Text = "バトルに勝った時" },
            new AutoEventInfo { Key = "evoBase", Label = "ラストワード元になった", Text = "ラストワード元になった時" },
            new AutoEventInfo { Key = "mainStart", Label = "メインフェイズ開始時", Text = "メインフェイズのはじめに", Phase = true },
            new AutoEventInfo { Key = "attackStart", Label = "アタックフェイズ開始時", Text = "アタックフェイズのはじめに", Phase = true },
            new AutoEventInfo { Key = "endStart", Label = "エンドフェイズ開始時", Text = "エンドフェイズのはじめに", Phase = true },
            new AutoEventInfo { Key = "gameStartMaster", Label = "ゲーム開始時（マスターなら）", Text = "ゲーム開始時、このカードがマスターなら" },
            new AutoEventInfo { Key = "spellDeclare", Label = "スペカ詠唱した", Text = "スペカ詠唱したなら" },
        };

        /// <summary>
        /// Auto ability effects, built partly with object initializers and partly with calls to F
        /// and Z using positional arguments. Keys are not unique here: destroy appears under both 黒
        /// and 赤, and powerUp under both 基本 and 白. Building a dictionary keyed on Key, for example
        /// with ToDictionary, would therefore throw. As with Effects, Group rather than the section
        /// comment decides placement: exile lists 特殊行動 under the 緑 comment, and manaSummon lists 緑
        /// under the 特殊行動 comment. Harmful is set on powerDown, hypnoAttack, freeze and timestop.
        /// Every key in RemovalKeys names at least one entry in this list.
        /// </summary>
        public static readonly List<AutoEffectInfo> AutoEffects = new()
        {
            // ---- 基本（自分のターン） ----
            new AutoEffectInfo { Key = "powerUp", Label = "このターン、パワーを＋", Group = "基本", Target = "field", DefOwner = "me", HasX = true, XDef = 2000, XMin = 1000, XMax = 9000, XStep = 1000, Ai = 0.6 },
            new AutoEffectInfo { Key = "grant", Label = "このターン、永続能力を得る", Group = "基本", Target = "field", DefOwner = "me", HasStatic = true, Ai = 0.7 },
            new AutoEffectInfo { Key = "rushAttack", Label = "このターン、Fは速攻を得て、「攻撃できない」場合でもアタックできる", Group = "基本", Target = "field", DefOwner = "me", Ai = 0.8 },

            // ---- 黒 ----
            F("destroy", "場のFを破壊する", "黒", "破壊する", true, "opp", 2.5),
            new AutoEffectInfo { Key = "discard", Label = "手札をランダムにX枚捨てさせる", Group = "黒", HasX = true, XMax = 3, HasPlayer = true, Ai = 1.2 },
            new AutoEffectInfo { Key = "peekHand", Label = "相手の手札を全て見る", Group = "黒", Ai = 0.3 },
            new AutoEffectInfo { Key = "peekDiscard", Label = "相手の手札を見て、X枚選んで捨てさせる", Group = "黒", HasX = true, XDef = 1, XMin = 1, XMax = 3, Ai = 1.6 },
            new AutoEffectInfo { Key = "chooseDiscard", Label = "手札をX枚、そのプレイヤーが選んで捨てる", Group = "黒", HasX = true, XMax = 3, HasPlayer = true, Ai = 1.0 },
            Z("graveToHand", "墓地からFを手札に戻す", "黒", "grave", null, 1.3),
            Z("graveSummon", "墓地からF（ブレイカー）を出す", "黒", "grave", "creature", 2.5),
            Z("graveCast", "墓地からF（アクション）をタダで使う", "黒", "grave", "spell", 2.0),
            Z("oppGravePlay", "相手の墓地からFをコストを払わずプレイする", "黒", "grave", null, 2.2),
            new AutoEffectInfo { Key = "mill", Label = "山札を上からX枚墓地に置く", Group = "黒", HasX = true, XMax = 5, HasPlayer = true, DefOwner = "me", Ai = 0.2 },
            new AutoEffectInfo { Key = "sacrifice", Label = "自分のブレイカーをX体破壊しなければならない", Group = "黒", HasX = true, XDef = 1, XMin = 1, XMax = 3, Ai = -1.5 },
            new AutoEffectInfo { Key = "powerDown", Label = "このターン、パワーを－", Group = "黒", Target = "field", Harmful = true, HasX = true, XDef = 2000, XMin = 1000, XMax = 9000, XStep = 1000, Ai = 0.8 },

            // ---- 青 ----
            new AutoEffectInfo { Key = "draw", Label = "X枚引く", Group = "青", HasX = true, XMax = 5, Ai = 1.2 },
            F("bounce", "Fを手札に戻す", "青", "持ち主の手札に戻す", true, "opp", 1.5),
            F("deckTop", "場のFを山札の上に置く", "青", "持ち主の山札の上に置く", true, "opp", 1.8),
            F("deckBottom", "場のFを山札の下に置く", "青", "持ち主の山札の下に置く", true, "opp", 1.9),
            Z("handSummon", "手札からF（ブレイカー）を出す", "青", "hand", "creature", 2.0),
            Z("handCast", "手札からF（アクション）をタダで使う", "青", "hand", "spell", 1.8),
            Z("handToShield", "自分の手札のFをシールドにする", "青", "hand", null, 0.6),

            // ---- 白 ----
            F("tap", "場のFを休息状態にする", "白", "休息状態にする", true, "opp", 0.6),
            F("untap", "場のFを活動状態にする", "白", "活動状態にする", false, "me", 0.6),
            F("toShield", "場のFをシールドに置く", "白", "持ち主のシールドに裏向きで加える", true, "opp", 2.0),
            Z("deckSummon", "山札からF（ブレイカー）を出す", "白", "deck", "creature", 2.5),
            Z("deckCast", "山札からF（アクション）をタダで使う", "白", "deck", "spell", 2.0),
            new AutoEffectInfo { Key = "topDeckToShield", Label = "山札を上からX枚シールドにする", Group = "白", HasX = true, XDef = 1, XMin = 1, XMax = 3, Ai = 1.6 },
            new AutoEffectInfo { Key = "deckTopSummon", Label = "山札を上からX枚見て、F（ブレイカー）を出してよい（残りは山札の下）", Group = "白", Target = "zone", Zone = "deck", FixedType = "creature", DefOwner = "me", HasX = true, XDef = 3, XMin = 1, XMax = 10, Ai = 1.8 },
            new AutoEffectInfo { Key = "powerUp", Label = "このターン、パワーを＋", Group = "白", Target = "field", DefOwner = "me", HasX = true, XDef = 2000, XMin = 1000, XMax = 9000, XStep = 1000, Ai = 0.6 },
            new AutoEffectInfo { Key = "spellLock", Label = "このターン、F（アクション）を使えない", Group = "白", HasPlayer = true, Ai = 0.4 },

            // ---- 緑 ----
            new AutoEffectInfo { Key = "ramp", Label = "山札を上からX枚霊力ゾーンに置く", Group = "緑", HasX = true, XMax = 3, Ai = 1.0 },
            Z("searchHand", "山札を見て、Fを手札に加える", "緑", "deck", null, 1.5),
            Z("randomHand", "山札からランダムにFを手札に加える", "緑", "deck", null, 1.2),
            Z("searchMana", "山札を見て、Fを霊力ゾーンに置く", "緑", "deck", null, 1.0),
            F("toMana", "場のFを霊力ゾーンに置く", "緑", "持ち主の霊力ゾーンに置く", true, "opp", 2.0),
            F("exile", "場のFをスキマ送りにする", "特殊行動", "スキマ送りにする", true, "opp", 2.7),

            // ---- 特殊行動（状態異常を与える） ----
            new AutoEffectInfo { Key = "hypnoAttack", Label = "相手のFを催眠し、そのブレイカーで相手を攻撃する", Group = "特殊行動", Target = "field", Verb = "催眠する", Harmful = true, DefOwner = "opp", Ai = 1.6 },
            new AutoEffectInfo { Key = "freeze", Label = "場のFをXターンフリーズする", Group = "特殊行動", Target = "field", Verb = "フリーズする", Harmful = true, DefOwner = "opp", Ai = 0.9, HasX = true, XDef = 1, XMin = 1, XMax = 9 },
            new AutoEffectInfo { Key = "timestop", Label = "場のFをXターン時間停止する", Group = "特殊行動", Target = "field", Verb = "時間停止する", Harmful = true, DefOwner = "opp", Ai = 0.9, HasX = true, XDef = 1, XMin = 1, XMax = 9 },
            Z("manaSummon", "霊力ゾーンからF（ブレイカー）を出す", "緑", "mana", "creature", 2.0),
            Z("manaCast", "霊力ゾーンからF（アクション）を使う", "緑", "mana", "spell", 1.5),
            Z("manaToShield", "自分の霊力ゾーンのFをシールドにする", "緑", "mana", null, 0.8),

            // ---- 赤 ----
            F("destroy", "場のFを破壊する", "赤", "破壊する", true, "opp", 2.5),
            new AutoEffectInfo { Key = "manaToGrave", Label = "霊力ゾーンのFを墓地に置く", Group = "赤", Target = "zone", Zone = "mana", OwnerChoice = true, DefOwner = "opp", Ai = 1.4 },
            new AutoEffectInfo { Key = "extraTurn", Label = "追加のXターンを得る", Group = "特殊行動", HasX = true, XMax = 2, Ai = 4.0 },
            new AutoEffectInfo { Key = "setClock", Label = "現在時刻はPM11:00になる", Group = "特殊行動", Ai = 0.3 },
            new AutoEffectInfo { Key = "advanceClock", Label = "あなたの時間がPM11:00以降なら、時を進める", Group = "特殊行動", Ai = 0.3 },
            new AutoEffectInfo { Key = "winGame", Label = "ゲームに勝利する", Group = "特殊行動", Ai = 50.0 },
            new AutoEffectInfo { Key = "cancelBattle", Label = "そのバトルをなかった事にする", Group = "特殊行動", Ai = 0.8 },
            new AutoEffectInfo { Key = "mask", Label = "ランダムにお面が変わり、お面の効果を得る（翁・般若・姥・火男）", Group = "特殊行動", Ai = 1.0 },
            new AutoEffectInfo { Key = "addCounter", Label = "このカードにカウンターをX個置く", Group = "特殊行動", HasX = true, XDef = 1, XMin = 1, XMax = 9, Ai = 0.4 },
        };

        /// <summary>お面ランダム効果。名前 → 付く効果の説明</summary>
        public static readonly (string Name, string What)[] Masks =
        {
            ("翁", "「速攻」"),
            ("般若", "「パワーアタッカー＋6000」"),
            ("姥", "「死への誘い」"),
            ("火男", "「防御結界」"),
        };

        /// <summary>条件の種類。後ろのフラグで「Xの入力欄があるか」「プレイヤー指定が要るか」が決まる</summary>
        public static readonly (string Key, string Label, bool HasX, bool HasPlayer)[] CondKinds =
        {
            ("", "条件なし", false, false),
            ("second", "あなたが後攻なら", false, false),
            ("mineHas", "あなたの場にFがいるなら", false, true),
            ("oppHas", "相手の場にFがいるなら", false, true),
            ("shieldLE", "あなたのシールドがX枚以下なら", true, false),
            ("graveGE", "あなたの墓地がX枚以上なら", true, false),
            ("manaGE", "あなたの霊力がX枚以上なら", true, false),
            ("dawn", "あなたの時刻がAM5:00なら", false, false),
            ("manaAll", "あなたの霊玉が全てFなら", false, true),
            ("perMana", "あなたのFの霊玉1枚につき、", false, true),
            ("prevDone", "前の能力が処理できたなら（そうしたら、）", false, false),
            ("battleVs", "バトル相手がFなら", false, true),
        };

        /// <summary>倍率の種類</summary>
        public static readonly (string Key, string Label)[] PerKinds =
        {
            ("", "倍率なし"),
            ("mana", "F霊玉の枚数X枚につき、"),
            ("field", "場のFX枚につき、"),
            ("hand", "手札X枚につき、"),
            ("grave", "墓地のFX枚につき、"),
            ("random", "乱数Xにつき、（1〜Xのどれか）"),
        };

        /// <summary>起動のコストの種類</summary>
        public static readonly (string Key, string Label)[] CostKinds =
        {
            ("mana", "F霊力を使う"),
            ("destroy", "Fを破壊する"),
            ("destroyField", "場のFを破壊する"),
            ("destroySelf", "このブレイカーを破壊する"),
            ("discard", "手札のFをX枚捨てる"),
            ("mill", "山札を上からX枚墓地に置く"),
        };

        /// <summary>除去系の効果</summary>
        public static readonly HashSet<string> RemovalKeys = new()
        {
            "destroy", "bounce", "toMana", "toShield", "deckTop", "deckBottom", "exile",
        };
    }
}
