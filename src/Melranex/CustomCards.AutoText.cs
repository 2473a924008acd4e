/*
 * Turns the settings of custom card auto abilities into Japanese rule text and checks their
 * conditions and per-count multipliers during play; it also stores and removes custom cards in
 * CardDB, renumbers them, saves them as JSON and switches a card's mask at random. Text is built
 * by AutoText → PieceText, which joins CondText, PerText, EffectText (on top of EffectTextCore)
 * and TurnLimitText, with nouns made by FieldNoun, CondNoun and Filt. At runtime, CondOk checks
 * the turn limit and then either BattleVsOk or CondOkCore. StaticCondOk and StaticPer share the
 * staticCondDepth counter, so a static check started inside another static check returns false or
 * 0 instead of recursing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melranex
{
    public static partial class CustomCards
    {
        /// <summary>
        /// Numbers every custom card whose Custom.No is not exactly six characters long (null
        /// counts as empty) and returns how many AssignNo calls returned true. ToList takes a
        /// snapshot first, so assignments made during the loop cannot disturb the query being
        /// enumerated.
        /// </summary>
        public static int MigrateNumbers()
        {
            int n = 0;
            // id ascending order (deterministic).
            foreach (CardDef d in All.Where(x => (x.Custom.No ?? "").Length != 6).OrderBy(x => x.Id).ToList())
                if (AssignNo(d, false)) n++;
            return n;
        }

        /// <summary>
        /// Overwrites the file at path with a JSON list built by running ToJson on every card in
        /// All.
        /// </summary>
        public static void Save(string path) => File.WriteAllText(path, Json.Write(All.Select(d => (object)ToJson(d)).ToList()));

        /// <summary>
        /// Refresh runs before the card is stored, so CardDB.All holds the refreshed object under
        /// its id, replacing any earlier entry; Scripts.Forget then runs for that id.
        /// </summary>
        public static void Put(CardDef d)
        {
            Refresh(d);
            CardDB.All[d.Id] = d;
            Scripts.Forget(d.Id);
        }

        // Built-in cards (no Custom) stay in the DB.
        public static void Remove(int id)
        {
            // Scripts.Forget runs even when nothing was removed, including for built-in ids.
            if (CardDB.All.TryGetValue(id, out CardDef d) && d.Custom != null) CardDB.All.Remove(id);
            Scripts.Forget(id);
        }

        /// <summary>
        /// An unknown key falls back to the first entry instead of null, so callers can read fields
        /// directly; this needs the list to be non-empty.
        /// </summary>
        public static AutoEventInfo AutoEvent(string k) => AutoEvents.FirstOrDefault(e => e.Key == k) ?? AutoEvents[0];
        /// <summary>
        /// Because CounterWord prints CounterOf(name).Name, an unknown counter name is shown and
        /// counted as the first counter kind.
        /// </summary>
        public static CounterKind CounterOf(string name) => CounterKinds.FirstOrDefault(k => k.Name == name) ?? CounterKinds[0];

        // Effective only when name is set and min > 0
        public static string CounterWord(string name, int min)
            => string.IsNullOrEmpty(name) || min <= 0 ? "" : CounterOf(name).Name + "カウンターが" + min + "個以上乗っている";
        /// <summary>
        /// Passes when the condition is unused (empty name or min of zero or less); otherwise the
        /// card needs at least min counters, so min 2 with 1 counter fails.
        /// </summary>
        public static bool CounterOk(string name, int min, Card c)
            => string.IsNullOrEmpty(name) || min <= 0 || c.CounterCount(CounterOf(name).Name) >= min;

        /// <summary>
        /// F builds field-target effects whose default owner is the opponent, with AI weight 1.5; Z
        /// below builds zone-target effects with a fixed card type, owner "me" and weight 1.3.
        /// </summary>
        static AutoEffectInfo F(string key, string label, string group, string verb, bool harmful, string defOwner = "opp", double ai = 1.5)
            => new AutoEffectInfo { Key = key, Label = label, Group = group, Target = "field", Verb = verb, Harmful = harmful, DefOwner = defOwner, Ai = ai };
        static AutoEffectInfo Z(string key, string label, string group, string zone, string type, double ai = 1.3)
            => new AutoEffectInfo { Key = key, Label = label, Group = group, Target = "zone", Zone = zone, FixedType = type, DefOwner = "me", Ai = ai };
        public static AutoEffectInfo AutoEffect(string k) => AutoEffects.FirstOrDefault(e => e.Key == k) ?? AutoEffects[0];

        /// <summary>
        /// Each keyword is quoted and joined with "か"; the suffix picks the "has" or "does not
        /// have" wording from not.
        /// </summary>
        public static string KwWord(string kw, bool not)
        {
            var ks = RaceList(kw);
            if (ks.Count == 0) return "";
            return string.Join("か", ks.Select(k => "「" + k + "」")) + (not ? "を持たない" : "を持つ");
        }

        // ---- Implementation, 文言出力 ----

        // The state filter of the unit to be selected
        public static string Filt(int pm, int cm, string civ, bool civNot, string race, bool raceNot,
                                   string kw = "", bool kwNot = false)
        {
            // Output order is the keyword phrase, then civilization, race, power cap and cost cap
            // joined by "で", ending in "の" only if any part exists. cm of -1 means cost up to the
            // current maximum 霊力, and other values of zero or below add nothing; pm 3000 with cm 0
            // gives "パワー3000以下の".
            string kwWord = KwWord(kw, kwNot);
            var parts = new List<string>();
            if (CivList(civ).Count > 0) parts.Add(CivNames(civ) + "色" + (civNot ? "以外" : ""));
            if (RaceList(race).Count > 0) parts.Add(string.Join("か", RaceList(race)) + (raceNot ? "以外" : ""));
            if (pm > 0) parts.Add("パワー" + pm + "以下");
            if (cm > 0) parts.Add("コスト" + cm + "以下");
            else if (cm == -1) parts.Add("コストが最大霊力以下");
            return kwWord + (parts.Count == 0 ? "" : string.Join("で", parts) + "の");
        }

        /// <summary>
        /// Any owner other than "me" or "opp" gives no owner word here, while PlayerWord below
        /// turns it into both players.
        /// </summary>
        static string OwnerWord(string o) => o == "me" ? "自分の" : o == "opp" ? "相手の" : "";
        static string PlayerWord(string o) => o == "me" ? "自分" : o == "opp" ? "相手" : "両方のプレイヤー";

        public static string TimingText(AutoAbility a)
        {
            // Phase events only name whose turn it is, and the game-start event uses its text
            // alone; otherwise the subject is this card ("self"), the player's own cards ("mine")
            // or, for any other value, the opponent's cards. Only that last form goes through
            // Terms.Fix.
            AutoEventInfo ev = AutoEvent(a.Event);
            if (ev.Phase) return (a.Who == "opp" ? "相手の" : "自分の") + ev.Text;
            if (a.Event == "gameStartMaster") return ev.Text;
            string who = a.Who == "self"
                ? "このブレイカー"
                : (a.Who == "mine" ? "自分の" : "相手の") + SameNameWord(a.WNotSameName) + TapWord(a.WTap)
                  + Filt(a.WPowerMax, a.WCostMax, a.WCiv, a.WCivNot, a.WRace, a.WRaceNot, a.WKw, a.WKwNot) + "ブレイカー";
            return Terms.Fix(who + "が" + ev.Text);
        }

        /// <summary>
        /// The counter phrase always comes first. With no owner and no filter the noun is
        /// "場のブレイカー", but "場の" is dropped when a counter phrase is present.
        /// </summary>
        static string FieldNoun(Sel s)
        {
            if (s.Itself) return "自身";
            string filt = ExWord(s.ExSelf, s.ExCost, s.ExName, s.NameHas) + SameNameWord(s.NotSameName) + TapWord(s.Tap)
                        + Filt(s.PowerMax, s.CostMax, s.Civ, s.CivNot, s.Race, s.RaceNot, s.Kw, s.KwNot);
            string owner = OwnerWord(s.Owner);
            string counter = CounterWord(s.Counter, s.CounterMin);
            return counter + (owner == "" && filt == ""
                ? (counter == "" ? "場のブレイカー" : "ブレイカー")
                : owner + filt + "ブレイカー");
        }

        /// <summary>
        /// "creature" and "spell" get their own nouns; any other type, including null, becomes the
        /// generic card noun.
        /// </summary>
        static string TypeWord(string t) => t == "creature" ? "ブレイカー" : t == "spell" ? "アクション" : "カード";

        /// <summary>
        /// Writes the mask intro line, then one bullet per Masks entry with its name and what it
        /// grants.
        /// </summary>
        public static string MaskText
            => "ランダムにお面が変わり、そのお面によって以下の効果を得る。\n"
               + string.Join("\n", Masks.Select(m => "・" + m.Item1 + "：" + m.Item2));

        /// <summary>
        /// Only these three masks map to a kind; any other mask returns null.
        /// </summary>
        public static string MaskKind(string mask)
        {
            switch (mask)
            {
                case "翁": return "speed";
                case "姥": return "slayer";
                case "火男": return "blocker";
                default: return null;
            }
        }

        public static string MaskGain(string mask) => Masks.FirstOrDefault(m => m.Item1 == mask).Item2 ?? "";

        static void ChangeMask(Ctx x)
        {
            Game g = x.G;
            Card c = x.Src;
            // With no source or a source off the battlefield, only a log line is written and the
            // mask stays the same.
            if (c == null || !c.InBattle)
            {
                g.Log(x.Src?.DisplayName + " は場にいないので、お面は変わらない");
                return;
            }
            // The current mask is left out, so the new mask always differs from the old one.
            var choices = Masks.Where(m => m.Item1 != c.Mask).ToList();
            var next = choices[g.Rng.Next(choices.Count)];
            string prev = c.Mask;
            c.Mask = next.Item1;
            // When there was no previous mask, the "from X" part of the log line is left out.
            g.Log(c.DisplayName + " のお面が" + (string.IsNullOrEmpty(prev) ? "" : prev + "から") + "「" + next.Item1 + "」に変わった：" + next.Item2 + "を得る");
            g.Emit(new GameEvent
            {
                Kind = Ev.Activate,
                C = c,
                P = c.Owner,
                Text = "お面「" + next.Item1 + "」：" + next.Item2 + "を得た",
            });
        }

        /// <summary>
        /// For delayed abilities, DelayedWords goes after the "choose" step instead of before the
        /// whole sentence, so the choice happens now and the effect happens later. In the power,
        /// grant and rush group the text is spliced only if the core text starts with the expected
        /// head; if not, it falls through to the generic strip-and-prefix path at the end.
        /// </summary>
        public static string EffectText(AutoAbility a)
        {
            string t = EffectTextCore(a);
            if (!a.Delayed || string.IsNullOrEmpty(t)) return t;
            AutoEffectInfo e = AutoEffect(a.Effect);
            Sel s = a.Sel;
            if (e.Target == "field" && s.Mode == "choose")
            {
                string noun = FieldNoun(s);
                if (e.Key == "powerUp" || e.Key == "powerDown" || e.Key == "grant" || e.Key == "rushAttack")
                {
                    string head = noun + "を" + s.Count + "体まで選ぶ。このターン、";
                    if (t.StartsWith(head))
                        return noun + "を" + s.Count + "体まで選ぶ。" + DelayedWords + t.Substring(head.Length);
                }
                else if (e.Key == "hypnoAttack")
                {
                    return noun + "を" + s.Count + "体選び、" + DelayedWords + "そのブレイカーで相手プレイヤーを攻撃する。（攻撃する時の効果も、あなたが使える）";
                }
                else
                {
                    // freeze and timestop carry a turn count from X, so X 2 gives "2ターン" before
                    // the verb.
                    string verb = e.Key == "freeze" || e.Key == "timestop" ? a.X + "ターン" + e.Verb : e.Verb;
                    // "まで" (up to) is left out when the effect is harmful and aimed at the
                    // opponent, so exactly Count cards must be chosen; otherwise the choice is up
                    // to Count.
                    return noun + "を" + s.Count + "体" + (e.Harmful && s.Owner == "opp" ? "" : "まで") + "選び、" + DelayedWords + "そのブレイカーを" + verb + "。";
                }
            }
            // A leading "このターン、" is removed so that DelayedWords takes its place instead of
            // standing next to it.
            if (t.StartsWith("このターン、")) t = t.Substring("このターン、".Length);
            return DelayedWords + t;
        }

        /// <summary>
        /// Has three branches: field-target effects, zone-target effects and plain keyed effects.
        /// Any unknown key returns an empty string, which EffectText passes through as it is.
        /// </summary>
        static string EffectTextCore(AutoAbility a)
        {
            AutoEffectInfo e = AutoEffect(a.Effect);
            Sel s = a.Sel;
            if (e.Target == "field")
            {
                string it = s.Mode == "self" ? "このブレイカー" : "そのブレイカー";
                string noun = FieldNoun(s);
                if (e.Key == "powerUp" || e.Key == "powerDown" || e.Key == "grant" || e.Key == "rushAttack")
                {
                    // body fills one sentence template per effect with a subject, so the all,
                    // choose and single modes below can share it.
                    Func<string, string> body = t =>
                        e.Key == "grant" ? StaticEffect(a.StaticKind).Text(t, a.StaticN)
                        : e.Key == "rushAttack" ? t + "は「速攻」を得て、「攻撃できない」場合でもアタックできる。"
                        : t + "のパワーを" + (e.Key == "powerUp" ? "+" : "-") + a.X + "する。";
                    switch (s.Mode)
                    {
                        case "all": return "このターン、" + body(noun + "すべて");
                        case "choose": return noun + "を" + s.Count + "体まで選ぶ。このターン、" + body("そのブレイカー");
                        // Any mode other than "all" or "choose" refers to "it", which is this card
                        // in "self" mode and "that card" otherwise.
                        default: return "このターン、" + body(it);
                    }
                }
                if (e.Key == "hypnoAttack")
                {
                    switch (s.Mode)
                    {
                        case "all": return noun + "すべてで、1体ずつ相手プレイヤーを攻撃する。（攻撃する時の効果も、あなたが使える）";
                        case "choose": return noun + "を" + s.Count + "体選び、そのブレイカーで相手プレイヤーを攻撃する。（攻撃する時の効果も、あなたが使える）";
                        default: return it + "で相手プレイヤーを攻撃する。（攻撃する時の効果も、あなたが使える）";
                    }
                }
                string verb = e.Key == "freeze" || e.Key == "timestop" ? a.X + "ターン" + e.Verb : e.Verb;
                switch (s.Mode)
                {
                    case "all": return noun + "をすべて" + verb + "。";
                    case "choose": return noun + "を" + s.Count + "体" + (e.Harmful && s.Owner == "opp" ? "" : "まで") + "選び、" + verb + "。";
                    default: return it + "を" + verb + "。";
                }
            }
            if (e.Target == "zone")
            {
                // A fixed type set by Z overrides the selection's type. For spells, Filt gets 0
                // and "" so power and race filters are not printed.
                string type = e.FixedType ?? s.Type;
                string what = ExWord(false, s.ExCost, s.ExName, s.NameHas) + SameNameWord(s.NotSameName)
                            + Filt(type == "spell" ? 0 : s.PowerMax, s.CostMax, s.Civ, s.CivNot, type == "spell" ? "" : s.Race, s.RaceNot, s.Kw, s.KwNot)
                            + TypeWord(type);
                // Only effects on the deck add the shuffle sentence.
                string shuffle = e.Zone == "deck" ? "その後、山札をシャッフルする。" : "";
                switch (e.Key)
                {
                    case "graveToHand": return "自分の墓地から" + what + "を" + s.Count + "枚まで選び、手札に戻す。";
                    case "graveSummon": return "自分の墓地から" + what + "を" + s.Count + "体まで選び、場に出す。";
                    case "graveCast": return "自分の墓地から" + what + "を" + s.Count + "枚まで選び、コストを支払わずに使う。";
                    case "oppGravePlay": return "相手の墓地から" + what + "を" + s.Count + "枚まで選び、コストを支払わずにプレイする。";
                    case "handSummon": return "自分の手札から" + what + "を" + s.Count + "体まで選び、場に出す。";
                    case "handCast": return "自分の手札から" + what + "を" + s.Count + "枚まで選び、コストを支払わずに使う。";
                    case "deckSummon": return "自分の山札を見て、" + what + "を" + s.Count + "体まで選び、場に出す。" + shuffle;
                    case "deckCast": return "自分の山札を見て、" + what + "を" + s.Count + "枚まで選び、コストを支払わずに使う。" + shuffle;
                    case "deckTopSummon":
                        // A count above 1 says "up to N"; any count of 1 or less prints exactly
                        // one creature.
                        return "自分の山札を上から" + a.X + "枚見て、その中から" + what + "を" + (s.Count > 1 ? s.Count + "体まで" : "1体")
                               + "場に出してよい。残りは山札の下にランダムな順番で置く。";
                    case "searchHand": return "自分の山札を見て、" + what + "を" + s.Count + "枚まで選んで相手に見せ、手札に加える。" + shuffle;
                    case "randomHand": return "自分の山札からランダムに" + what + "を" + s.Count + "枚、相手に見せて手札に加える。" + shuffle;
                    case "searchMana": return "自分の山札を見て、" + what + "を" + s.Count + "枚まで選び、霊力ゾーンに置く。" + shuffle;
                    case "manaSummon": return "自分の霊力ゾーンから" + what + "を" + s.Count + "体まで選び、場に出す。";
                    case "manaCast": return "自分の霊力ゾーンから" + what + "を" + s.Count + "枚まで選び、コストを支払わずに使う。";
                    case "manaToGrave":
                        // "both" is worded as the opponent's 霊力ゾーン.
                        return OwnerWord(s.Owner == "both" ? "opp" : s.Owner) + "霊力ゾーンから" + what + "を" + s.Count + "枚選び、持ち主の墓地に置く。";
                    case "manaToShield": return "自分の霊力ゾーンの" + what + "を" + s.Count + "枚選び、シールドにする。";
                    case "handToShield":
                        // what equals the bare card noun only when every filter phrase is empty
                        // and the type is not creature or spell; then the shorter wording is used.
                        return what == "カード"
                            ? "自分の手札を" + s.Count + "枚、シールドにする。"
                            : "自分の手札の" + what + "を" + s.Count + "枚選び、シールドにする。";
                    default: return "";
                }
            }
            switch (e.Key)
            {
                case "peekHand": return "相手の手札をすべて見る。";
                case "peekDiscard": return "相手の手札を見て、その中から" + a.X + "枚を選んで捨てさせる。";
                // "me" discards its own cards at random, "both" makes both players do so, and any
                // other value makes the opponent discard cards chosen without looking.
                case "discard":
                    if (a.Player == "me") return "自分の手札をランダムに" + a.X + "枚捨てる。";
                    if (a.Player == "both") return "お互いのプレイヤーは、自分の手札をランダムに" + a.X + "枚捨てる。";
                    return "相手の手札を見ないで" + a.X + "枚選び、捨てさせる。";
                case "chooseDiscard":
                    if (a.Player == "me") return "自分の手札を" + a.X + "枚選び、捨てる。";
                    if (a.Player == "both") return "お互いのプレイヤーは、自分の手札を" + a.X + "枚選び、捨てる。";
                    return "相手は自分の手札を" + a.X + "枚選び、捨てる。";
                // "both" is worded as the player's own deck here.
                case "mill": return PlayerWord(a.Player == "both" ? "me" : a.Player) + "の山札の上から" + a.X + "枚を墓地に置く。";
                case "draw": return "カードを" + a.X + "枚引く。";
                case "sacrifice": return "自分のブレイカーを" + a.X + "体選び、破壊しなければならない。";
                case "ramp": return "自分の山札の上から" + a.X + "枚を霊力ゾーンに置く。";
                case "spellLock":
                    // Only the cost, civilization and keyword filters apply; power and race are
                    // fixed at 0 and "".
                    return "このターン、" + PlayerWord(a.Player) + "は" + Filt(0, s.CostMax, s.Civ, s.CivNot, "", false, s.Kw, s.KwNot) + "アクションを使うことができない。";
                case "extraTurn": return "このターンの後に、自分は追加のターンを" + a.X + "回得る。";
                case "setClock": return "あなたの現在時刻はPM11:00になる。";
                case "advanceClock": return "あなたの時間がPM11:00以降なら、時を進める。";
                case "winGame": return "あなたはゲームに勝利する。";
                case "cancelBattle": return "そのバトルをなかった事にする（休息状態にはなる）。";
                case "addCounter": return "このカードに" + CounterOf(a.Counter).Name + "カウンターを" + a.X + "つ置く。";
                case "mask": return MaskText;
                case "topDeckToShield": return "自分の山札を上から" + a.X + "枚シールドにする。";
                default: return "";
            }
        }

        /// <summary>
        /// Spells, and abilities whose event is "spell", get no timing prefix.
        /// </summary>
        public static string AutoText(AutoAbility a, bool spell)
        {
            string t = PieceText(a);
            return spell || a.Event == "spell" ? t : TimingText(a) + "、" + t;
        }

        static string PerOwnerWord(string o) => o == "opp" ? "相手の" : o == "both" ? "お互いの" : "あなたの";

        /// <summary>
        /// A null Sel is treated as all of the player's own cards, and perX below 1 counts as 1,
        /// matching how PerTimes divides.
        /// </summary>
        public static string PerText(string per, int perX, Sel s)
        {
            if (string.IsNullOrEmpty(per)) return "";
            s = s ?? new Sel { Mode = "all", Owner = "me" };
            string owner = PerOwnerWord(s.Owner);
            int n = Math.Max(1, perX);
            switch (per)
            {
                case "mana": return owner + OrbFilter(s) + "霊玉の枚数" + n + "枚につき、";
                case "field": return owner + "場の" + CondNoun(s) + n + "枚につき、";
                case "hand": return owner + "手札" + n + "枚につき、";
                case "grave":
                    return owner + "墓地の" + Filt(s.PowerMax, s.CostMax, s.Civ, s.CivNot, s.Race, s.RaceNot, s.Kw, s.KwNot) + TypeWord(s.Type) + n + "枚につき、";
                case "random": return "乱数" + n + "につき、";
                default: return "";
            }
        }

        /// <summary>
        /// With no per setting, or no player, the result is 1, so the effect runs once. "random"
        /// gives a uniform 1..perX. Otherwise matching cards are counted over the chosen owners and
        /// divided with integer division: per "hand" with perX 2 and 5 cards gives 2.
        /// </summary>
        public static int PerTimes(Game g, Player me, Card src, string per, int perX, Sel s)
        {
            if (string.IsNullOrEmpty(per) || me == null) return 1;
            if (per == "random") return g.Rng.Next(1, Math.Max(1, perX) + 1);
            s = s ?? new Sel { Mode = "all", Owner = "me" };
            Player opp = g.Players.FirstOrDefault(p => !ReferenceEquals(p, me));
            // A missing opponent is left in the array as null and skipped by the Where below.
            Player[] players = s.Owner == "opp" ? new[] { opp } : s.Owner == "both" ? new[] { me, opp } : new[] { me };
            int n = 0;
            foreach (Player p in players.Where(q => q != null))
            {
                switch (per)
                {
                    case "mana": n += OrbCount(p, s); break;
                    case "hand": n += p.Hand.Count; break;
                    case "grave": n += p.Grave.Count(c => CardOk(s, s.Type, c, src)); break;
                    case "field":
                        // The copy's owner is set to "both" because the player loop already
                        // decides whose cards are counted.
                        Sel any = s.Clone(); any.Owner = "both";
                        // With no source card, each candidate is passed as its own source.
                        n += p.Battle.Count(c => c.InBattle && FieldOk(g, any, src ?? c, c));
                        break;
                }
            }
            return n / Math.Max(1, perX);
        }

        public static int StaticPer(Game g, StaticAbility a, Card src)
        {
            // Returns 0 while another static check is running; the shared depth counter stops
            // conditions from evaluating each other without end.
            if (src == null || src.Owner == null || staticCondDepth > 0) return 0;
            // Static abilities do not roll: "random" always counts as 1.
            if (a.Per == "random") return 1;
            staticCondDepth++;
            // finally lowers the depth counter even if PerTimes throws, so later static checks are
            // not blocked.
            try { return PerTimes(g, src.Owner, src, a.Per, a.PerX, a.PerSel); }
            finally { staticCondDepth--; }
        }

        /// <summary>
        /// Mana cards that are in the master zone are not counted as orbs.
        /// </summary>
        public static List<Card> Orbs(Player p) => p.Mana.Where(m => !m.InMasterZone).ToList();

        /// <summary>
        /// No power filter applies to orbs, and KwOk gets true as its last argument here.
        /// </summary>
        static bool OrbOk(Sel s, Card m)
            => TapOk(s.Tap, m) && CostOk(s.CostMax, m.Def, m.Owner) && CivOk(s.Civ, s.CivNot, m.Def)
               && RaceOk(s.Race, s.RaceNot, m.Def) && KwOk(s.Kw, s.KwNot, m, true);

        public static int OrbCount(Player p, Sel s) => Orbs(p).Count(m => OrbOk(s, m));

        static string OrbFilter(Sel s) => TapWord(s.Tap) + Filt(0, s.CostMax, s.Civ, s.CivNot, s.Race, s.RaceNot, s.Kw, s.KwNot);

        static string CondNoun(Sel s)
            => s.Itself ? "自身"
               : ExWord(s.ExSelf, s.ExCost, s.ExName, s.NameHas) + SameNameWord(s.NotSameName) + TapWord(s.Tap)
                 + Filt(s.PowerMax, s.CostMax, s.Civ, s.CivNot, s.Race, s.RaceNot, s.Kw, s.KwNot) + "ブレイカー";

        public static string CondText(AutoAbility a) => CondTextCore(a.Cond, a.CondX, a.CondSel);

        /// <summary>
        /// Any unknown or empty condition gives no prefix.
        /// </summary>
        public static string CondTextCore(string cond, int condX, Sel condSel)
        {
            switch (cond)
            {
                case "second": return "あなたが後攻なら、";
                case "mineHas": return "あなたの場に" + CondNoun(condSel) + "がいるなら、";
                case "oppHas": return "相手の場に" + CondNoun(condSel) + "がいるなら、";
                case "shieldLE": return "あなたのシールドが" + condX + "枚以下なら、";
                case "graveGE": return "あなたの墓地が" + condX + "枚以上なら、";
                case "manaGE": return "あなたの霊力が" + condX + "枚以上なら、";
                case "dawn": return "あなたの時刻がAM5:00なら、";
                case "manaAll":
                    // The trailing "の" is trimmed so the filter reads as a predicate; an empty
                    // filter changes the wording to "at least one orb", which matches CondOkCore
                    // requiring a non-empty orb list.
                    string f = OrbFilter(condSel).TrimEnd('の');
                    return f == "" ? "あなたの霊玉が1枚以上あるなら、" : "あなたの霊玉が全て" + f + "なら、";
                case "perMana": return "あなたの" + OrbFilter(condSel) + "霊玉1枚につき、";
                case "prevDone": return "そうしたら、";
                case "battleVs": return "バトル相手が" + CondNoun(condSel) + "なら、";
                default: return "";
            }
        }

        /// <summary>
        /// Order is condition, per-count, optional cost clause, effect, then turn limit. The
        /// opponent rewrite runs before the cost clause is added, so the cost wording is never
        /// rewritten.
        /// </summary>
        public static string PieceText(AutoAbility a)
        {
            string t = EffectText(a);
            if (a.ForOpp && CanForOpp(AutoEffect(a.Effect))) t = ForOppText(t);
            if (a.Costs.Count > 0) t = CostsText(a) + "もよい。そうしたら、" + t;
            return CondText(a) + PerText(a.Per, a.PerX, a.PerSel) + t + TurnLimitText(a.TurnLimit);
        }

        /// <summary>
        /// Every zone effect can be aimed at the opponent except the two that already name the
        /// opponent or an owner; among the others, only the listed keys can.
        /// </summary>
        public static bool CanForOpp(AutoEffectInfo e)
        {
            if (e.Target == "zone") return e.Key != "oppGravePlay" && e.Key != "manaToGrave";
            switch (e.Key)
            {
                case "draw":
                case "ramp":
                case "topDeckToShield":
                case "sacrifice":
                case "extraTurn":
                case "setClock":
                case "advanceClock":
                case "winGame":
                    return true;
                default:
                    return false;
            }
        }

        public static string ForOppText(string t)
        {
            // Both prefixes are four characters long, so Substring(4) removes exactly the prefix.
            if (t.StartsWith("あなたの")) return "相手の" + t.Substring(4);
            if (t.StartsWith("あなたは")) return "相手は" + t.Substring(4);
            // Every "自分は" in the text is replaced, not only the first one.
            if (t.Contains("自分は追加のターン")) return t.Replace("自分は", "相手は");
            return "相手は" + t;
        }

        public static string TurnLimitText(int n) => n <= 0 ? "" : "この効果は1ターンに" + n + "回まで発動できる。";

        /// <summary>
        /// The turn limit is checked first. battleVs needs the Ctx target, so it is checked apart
        /// from CondOkCore, which takes no context.
        /// </summary>
        public static bool CondOk(Ctx x, AutoAbility a)
        {
            if (!TurnLimitOk(x, a)) return false;
            if (a.Cond == "battleVs") return BattleVsOk(x, a.CondSel);
            return CondOkCore(x.G, x.Me, x.Src, a.Cond, a.CondX, a.CondSel);
        }
        static bool BattleVsOk(Ctx x, Sel condSel)
        {
            Game g = x.G;
            // The card in battle is the target if that is a Card, otherwise the source; its battle
            // opponent is the other side of the current battle.
            Card b = x.Target as Card ?? x.Src;
            Card opp = ReferenceEquals(b, g.BattleAttacker) ? g.BattleDefender
                     : ReferenceEquals(b, g.BattleDefender) ? g.BattleAttacker : null;
            if (opp == null || x.Src == null) return false;
            // The copy gets Owner "both" and Itself off, so the condition tests the enemy card and
            // not the source.
            Sel s = condSel.Clone(); s.Owner = "both"; s.Itself = false;
            return FieldOk(g, s, x.Src, opp);
        }
        /// <summary>
        /// Passes when there is no limit or no source card.
        /// </summary>
        static bool TurnLimitOk(Ctx x, AutoAbility a)
            => a.TurnLimit <= 0 || x.Src == null || x.Src.AutoUsesThisTurn(a, x.G.Turn) < a.TurnLimit;

        public static bool StaticCondOk(Game g, StaticAbility a, Card src)
        {
            // prevDone only affects the wording, so as a static condition it always passes.
            if (string.IsNullOrEmpty(a.Cond) || a.Cond == "prevDone") return true;
            if (src == null || src.Owner == null) return false;
            // A nested static check fails instead of recursing; see StaticPer.
            if (staticCondDepth > 0) return false;
            staticCondDepth++;
            try { return CondOkCore(g, src.Owner, src, a.Cond, a.CondX, a.CondSel); }
            finally { staticCondDepth--; }
        }

        public static bool CondOkCore(Game g, Player me, Card src0,
                                       string cond, int condX, Sel condSel)
        {
            switch (cond)
            {
                case "second":
                    // True when me is not the player at the FirstPlayer index, meaning this player
                    // went second.
                    return g.Players[g.FirstPlayer] != me;
                case "mineHas": case "oppHas":
                    Sel s = condSel.Clone(); s.Owner = cond == "mineHas" ? "me" : "opp";
                    // Without a source, the player's first battle card is used as the reference,
                    // which can be null if the field is empty.
                    Card src = src0 ?? me.Battle.FirstOrDefault();
                    return g.AllBattle.Any(c => FieldOk(g, s, src, c));
                case "shieldLE": return me.Shields.Count <= condX;
                case "graveGE":  return me.Grave.Count >= condX;
                // Counts all of Mana, including master zone cards, unlike the orb conditions.
                case "manaGE":   return me.Mana.Count >= condX;
                case "dawn":     return me.Clock >= 360; // AM5:00
                case "manaAll":
                    var orbs = Orbs(me);
                    // An empty orb list fails, so "all orbs match" never passes when there are no
                    // orbs.
                    return orbs.Count > 0 && orbs.All(o => OrbOk(condSel, o));
                case "perMana":
                    return OrbCount(me, condSel) > 0;
                // Unknown conditions pass, and so does battleVs when it reaches this point through
                // StaticCondOk.
                default: return true;
            }
        }
    }
}
