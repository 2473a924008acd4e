/*
 * Builds player-made card definitions and turns their settings into card text and game checks.
 * NewDef and Clone both finish by calling Refresh, which changes a CardDef and its CustomSpec in
 * place. Refresh first makes the settings fit the card type, then rebuilds the keyword list, then
 * writes the text lines, and last works out the automatic power. A StaticAbility's filter fields
 * are read twice: FilterText, ExWord and TapWord turn them into wording, and Matches tests them
 * against a card through ExOk, TapOk, CostOk, CivOk, RaceOk and KwOk. StaticAi gives each static
 * ability a signed score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Melranex
{
    /// <summary>
    /// プレイヤーが作る「オリジナルカード」の定義とカード文面の生成。
    /// </summary>
    public static partial class CustomCards
    {
        /// <summary>
        /// Lowest ID for custom cards; NextId never returns anything below it, even when no custom
        /// card exists yet.
        /// </summary>
        public const int FirstId = 1001;

        /// <summary>
        /// Refresh puts this line first in the card text whenever NoManaGain is true for the card.
        /// </summary>
        public const string NoManaGainText = "霊力ゾーンに置かれたターンに霊力を生み出さない。";

        /// <summary>
        /// Sentinel for CostMax: CostOk then compares the card's cost with the player's current
        /// Mana count instead of a fixed number.
        /// </summary>
        public const int CostUpToMana = -1;

        public const string DelayedWords = "このターンのエンドフェイズ開始時、";
        public const int HannyaPowerAttacker = 6000;
        /// <summary>
        /// With [ThreadStatic], each thread has its own copy of these fields, and each copy starts
        /// at its default value (0, null or false) on every thread.
        /// </summary>
        [ThreadStatic]
        private static int staticCondDepth;
        [ThreadStatic]
        private static List<Card> presetTargets;
        [ThreadStatic]
        public static bool AiNoWaste;

        /// <summary>
        /// The lookup works on the trimmed line, but the original untrimmed line is returned with
        /// the note added. The checks run in order: a fixed note table, then the numeric
        /// durable-spell pattern, then the power-attacker pattern (either plus sign), then the bomb
        /// form. For example, "パワーアタッカー+3000" captures "3000" and gets the power note with ＋3000.
        /// </summary>
        public static string KeywordLine(string line)
        {
            string k = line.Trim();
            if (KeywordNote.TryGetValue(k, out var note)) return line + note;
            var m = Regex.Match(k, @"^耐久スペル\s*(\d+)$");
            if (m.Success)
                return line + "（解決したら場に残る。自分のターンの終わりで数えて、" + m.Groups[1].Value + "ターン経つと墓地に置かれる。ブレイカーではないので、バトルに参加せず、ブレイカーへの効果も受けない）";
            var p = Regex.Match(k, @"^パワーアタッカー\s*[+＋]\s*(\d+)$");
            if (p.Success)
                return line + "（攻撃している間、パワーを＋" + p.Groups[1].Value + "）";
            // Substring cuts only the prefix, so the quoted name keeps its 「」 brackets in the
            // appended note.
            if (k.StartsWith(BombPrefix + "「") && k.EndsWith("」"))
                return line + "（自分の場の" + k.Substring(BombPrefix.Length) + "を休息状態にしたら、タダで使える）";
            return line;
        }

        public static bool IsIllegal(CardDef d) => d?.Custom != null && d.Custom.Illegal;

        /// <summary>
        /// A null definition shows as "C". A PR card shows its finish only when the finish is
        /// non-empty and appears in Finishes; every other case goes through FixRarity.
        /// </summary>
        public static string LookRarity(CardDef d)
        {
            if (d == null) return "C";
            if (d.Rarity == "PR" && d.Custom != null && Finishes.Contains(d.Custom.Finish) && d.Custom.Finish != "")
                return d.Custom.Finish;
            return FixRarity(d.Rarity);
        }

        /// <summary>
        /// True only for multi-colour cards. A missing Custom counts as ManaGainOk being false, so
        /// such cards also produce no mana.
        /// </summary>
        public static bool NoManaGain(CardDef d) => d != null && d.IsMulti && !(d.Custom?.ManaGainOk ?? false);

        /// <summary>
        /// Maps old spellings: "UC" or "U" become "C", and "VR" becomes "SR". Anything not in
        /// Rarities falls back to "C".
        /// </summary>
        public static string FixRarity(string r)
        {
            if (r == "UC" || r == "U") return "C";
            if (r == "VR") return "SR";
            return Rarities.Contains(r) ? r : "C";
        }

        /// <summary>
        /// An unknown key returns the first Triggers entry rather than null; Effect and
        /// StaticEffect fall back the same way. Flag can return null.
        /// </summary>
        public static TriggerInfo Trigger(string k) => Triggers.FirstOrDefault(t => t.Key == k) ?? Triggers[0];

        /// <summary>
        /// ToList takes a copy, so callers can change Battle while they iterate over the result.
        /// </summary>
        private static IEnumerable<Card> OppC(Ctx x) => x.Opp.Battle.ToList();
        private static IEnumerable<Card> MyC(Ctx x) => x.Me.Battle.ToList();

        static int Pw(Ctx x, Card c) => x.G.Power(c, false);
        static double V(Ctx x, Card c) => AiValue.Of(x.G, c);
        /// <summary>
        /// Does nothing for a null card or a card that is not in battle, so modifiers are never
        /// attached off the field.
        /// </summary>
        static void AddMod(Card c, int power = 0, string flag = null)
        { if (c != null && c.InBattle) c.Mods.Add(new Mod { Power = power, Flag = flag }); }

        public static EffectInfo Effect(string k) => Effects.FirstOrDefault(e => e.Key == k) ?? Effects[0];
        public static FlagInfo Flag(string k) => FlagList.FirstOrDefault(f => f.Key == k);

        /// <summary>
        /// Rewrites a static target phrase for use inside other text. For example,
        /// "このブレイカーと、自分のブレイカーすべて" loses its leading part, then "ブレイカーすべて" becomes "ブレイカー" and "自分の"
        /// becomes "あなたの", giving "あなたのブレイカー".
        /// </summary>
        static string SubTarget(string t)
        {
            t = t.Replace("このブレイカーと、", "");
            if (t == "このブレイカー") return "あなたのブレイカー";
            return t.Replace("ブレイカーすべて", "ブレイカー").Replace("自分の", "あなたの").Replace("場にある", "");
        }

        /// <summary>
        /// Any value other than "me" or "opp", including null, means both players.
        /// </summary>
        public static string PlayerTargetWord(string p) => p == "me" ? "自分" : p == "opp" ? "相手" : "お互いのプレイヤー";

        public static string FTypeWord(string t) => t == "creature" ? "ブレイカー" : t == "spell" ? "アクション" : "カード";
        /// <summary>
        /// "noSpell" always targets spells. "costDown" and "noPlay" use FType, defaulting to "any".
        /// Every other effect targets creatures.
        /// </summary>
        static string FTypeOf(StaticAbility a) => a.Effect == "noSpell" ? "spell"
            : a.Effect == "costDown" || a.Effect == "noPlay" ? (a.FType ?? "any")
            : "creature";

        public static StaticEffectInfo StaticEffect(string k) => StaticEffects.FirstOrDefault(e => e.Key == k) ?? StaticEffects[0];

        /// <summary>
        /// Joins the qualifiers in a fixed order and returns an empty string when none is set. An
        /// exCost of 0 or less adds nothing.
        /// </summary>
        public static string ExWord(bool exSelf, int exCost, string exName, string nameHas = null)
        {
            string ex = "";
            if (!string.IsNullOrWhiteSpace(nameHas)) ex += $"カード名に「{nameHas.Trim()}」と名のつく";
            if (exSelf) ex += "このブレイカー以外の";
            if (exCost > 0)   ex += $"コスト{exCost}以外の";
            if (!string.IsNullOrWhiteSpace(exName)) ex += $"「{exName.Trim()}」以外の";
            return ex;
        }
        /// <summary>
        /// Mirrors ExWord. nameHas must match, while self, cost and exName are exclusions. c must
        /// not be null, because c.Def is read.
        /// </summary>
        public static bool ExOk(bool exSelf, int exCost, string exName, Card src, Card c, string nameHas = null)
        {
            if (!string.IsNullOrWhiteSpace(nameHas) && !Game.NameMatches(c.Def, nameHas)) return false;
            if (exSelf && c == src) return false;
            if (exCost > 0 && c.Def.Cost == exCost) return false;
            if (!string.IsNullOrWhiteSpace(exName) && Game.NameMatches(c.Def, exName)) return false;
            return true;
        }
        public static string SameNameWord(bool on) => !on ? "" : "このカードと同名ではない";
        public static bool SameName(Card src, Card c) => src != null && c != null && src.Def.Name == c.Def.Name;
        public static string TapWord(string t) => t == "tapped" ? "休息状態の" : t == "untapped" ? "活動状態の" : t == "timestop" ? "時間停止状態の" : t == "canAttackPlayer" ? "相手プレイヤーに攻撃可能な" : "";
        /// <summary>
        /// An empty or unknown tap state accepts every card. "timestop" also requires the card to
        /// be in battle.
        /// </summary>
        public static bool TapOk(string t, Card c) => t == "tapped" ? c.Tapped : t == "untapped" ? !c.Tapped
            : t == "timestop" ? c.InBattle && c.Frozen == "timestop" : t == "canAttackPlayer" ? c.Owner?.Game?.CanAttackPlayerNow(c) == true : true;
        /// <summary>
        /// A positive costMax is an inclusive upper limit, so costMax 4 rejects a cost-5 card.
        /// CostUpToMana with no player passes. Zero and other negatives set no limit.
        /// </summary>
        public static bool CostOk(int costMax, CardDef d, Player me)
        {
            if (costMax > 0)  return d.Cost <= costMax; // 数 以下(=以内)
            if (costMax == CostUpToMana) // 自分のマナの枚数まで
                return me == null || d.Cost <= me.Mana.Count;
            return true;
        }
        /// <summary>
        /// Splits on commas, trims, and drops blanks and duplicates; null gives an empty list.
        /// </summary>
        public static List<string> CivList(string s) => (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        /// <summary>
        /// Races are split on both the full-width and the ASCII slash.
        /// </summary>
        public static List<string> RaceList(string s) => (s ?? "").Split(new[] { '／', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        /// <summary>
        /// An empty list passes whatever `not` says; otherwise `not` inverts the result. With list
        /// "Fire" and not=true, a Fire card fails.
        /// </summary>
        public static bool CivOk(string list, bool not, Civ c)
        {
            var L = CivList(list); if (L.Count == 0) return true;
            bool has = L.Contains(c.ToString());
            return not ? !has : has;
        }
        public static bool CivOk(string list, bool not, CardDef d)
        {
            var L = CivList(list); if (L.Count == 0) return true;
            // A multi-colour card counts as listed if any one of its colours is in the list.
            bool has = d.Civs.Any(c => L.Contains(c.ToString()));
            return not ? !has : has;
        }
        /// <summary>
        /// printed checks only the keywords on the definition; otherwise HasKw checks the card's
        /// current state. A null card passes.
        /// </summary>
        public static bool KwOk(string list, bool not, Card c, bool printed = false)
        {
            var L = RaceList(list); if (L.Count == 0 || c == null) return true;
            bool has = L.Any(k => printed ? c.Def.Has(k) : c.HasKw(k));
            return not ? !has : has;
        }
        public static bool RaceOk(string list, bool not, CardDef d)
        {
            var L = RaceList(list); if (L.Count == 0) return true;
            bool has = L.Any(d.HasRace);
            return not ? !has : has;
        }
        /// <summary>
        /// Colour names that don't parse as Civ are kept exactly as written.
        /// </summary>
        static string CivNames(string list) => string.Join("色か",
            CivList(list).Select(x => Enum.TryParse<Civ>(x, out var v) ? Names.Civ(v) : x));
        /// <summary>
        /// Itself with MyAll and no OppAll collapses to the source alone. Self adds the source by
        /// name only if MyAll doesn't already cover it, or if a filter narrows MyAll so the source
        /// might drop out. With no part at all, the default is the source.
        /// </summary>
        public static string TargetText(StaticAbility a)
        {
            if (a.Itself && a.MyAll && !a.OppAll) return "このブレイカー";
            var parts = new List<string>();
            string f = FilterText(a);
            if (a.Self) { if (!a.MyAll || f != "") parts.Add("このブレイカー"); }
            if (a.MyAll && a.OppAll) parts.Add($"場にある{f}ブレイカーすべて");
            else if (a.MyAll) parts.Add($"自分の{f}ブレイカーすべて");
            else if (a.OppAll) parts.Add($"相手の{f}ブレイカーすべて");
            return parts.Count > 0 ? string.Join("と、", parts) : "このブレイカー";
        }
        /// <summary>
        /// Spell-type filters pass a power of 0 and an empty race to Filt, so spells never show
        /// power or race limits. Player effects leave out the tap word.
        /// </summary>
        static string FilterText(StaticAbility a) => ExWord(a.ExSelf, a.ExCost, a.ExName, a.NameHas) + SameNameWord(a.NotSameName)
            + (a.IsPlayer ? "" : TapWord(a.Tap))
            + (FTypeOf(a) == "spell" ? Filt(0, a.CostMax, a.Civ, a.CivNot, "", false, a.Kw, a.KwNot)
               : Filt(a.PowerMax, a.CostMax, a.Civ, a.CivNot, a.Race, a.RaceNot, a.Kw, a.KwNot));
        /// <summary>
        /// Condition and repeat wording go in front. Player effects call PText with a player word
        /// and treat a card-side ability as aimed at the opponent; other effects call Text with the
        /// target phrase and N.
        /// </summary>
        public static string StaticText(StaticAbility a)
        {
            var e = StaticEffect(a.Effect);
            string pre = CondTextCore(a.Cond, a.CondX, a.CondSel) + PerText(a.Per, a.PerX, a.PerSel);
            return e.ForPlayer
                ? pre + e.PText(PlayerTargetWord(a.IsPlayer ? a.Player : "opp"), FilterText(a), a)
                : pre + e.Text(TargetText(a), a.N);
        }
        // --- ゲーム適用側 ---
        static bool Matches(StaticAbility a, Card src, Card t)
        {
            // プレイヤーへの効果
            if (a.IsPlayer)
            {
                // Here t is the card being tested. It is counted as mine or the opponent's by
                // comparing its owner with the source's owner.
                if (t == null || t.Owner == null) return false;
                bool mine = t.Owner == src.Owner;
                if (a.Player != "both" && !(a.Player == "me" && mine) && !(a.Player == "opp" && !mine)) return false;
                string ft = FTypeOf(a);
                bool castOnly = ft == "spell";
                if (ft == "spell" && t.Def.Type != CardType.Spell) return false;
                if (ft == "creature" && !t.Def.IsCreature) return false;
                // With "any", a card that is not a creature is treated like a cast, so the power
                // limit below is skipped for it.
                if (ft == "any" && !t.Def.IsCreature) castOnly = true; // ブレイカー以外はパワーを問わない
                if (!castOnly && a.PowerMax > 0 && t.Def.Power > a.PowerMax) return false;
                if (!CostOk(a.CostMax, t.Def, src.Owner)) return false;
                if (!CivOk(a.Civ, a.CivNot, t.Def)) return false;
                if (!RaceOk(a.Race, a.RaceNot, t.Def)) return false;
                if (!KwOk(a.Kw, a.KwNot, t, printed: true)) return false;
                if (a.NotSameName && SameName(src, t)) return false;
                if (!ExOk(a.ExSelf, a.ExCost, a.ExName, src, t, a.NameHas)) return false;
                return true;
            }
            // The source matches its own Self ability before any filter runs, so tap, cost or
            // colour limits never exclude it.
            if (a.Self && t == src) return true;
            if (a.Itself && t != src) return false;
            bool mineT = t.Owner == src.Owner;
            // A card passes only if it is on a side that MyAll or OppAll selects.
            if (!( a.MyAll && mineT) && !(a.OppAll && !mineT)) return false;
            if (!TapOk(a.Tap, t)) return false;
            // The same-name exclusion never removes the source itself.
            if (a.NotSameName && SameName(src, t) && t != src) return false;
            if (!ExOk(a.ExSelf, a.ExCost, a.ExName, src, t, a.NameHas)) return false;
            if (a.PowerMax > 0 && t.Def.Power > a.PowerMax) return false;
            if (!CostOk(a.CostMax, t.Def, src.Owner)) return false;
            if (!CivOk(a.Civ, a.CivNot, t.Def)) return false;
            if (!RaceOk(a.Race, a.RaceNot, t.Def)) return false;
            if (!KwOk(a.Kw, a.KwNot, t, printed: true)) return false;
            return true;
        }
        /// <summary>
        /// Score is e.Ai, multiplied by N when the effect has a count. Cost reductions score +1 for
        /// me, −1 for the opponent and 0.1 for both. Other player effects score +1 against the
        /// opponent, −1.2 for me and −0.1 for both. Any narrowing filter multiplies by 0.6.
        /// </summary>
        static double StaticAi(StaticAbility a)
        {
            var e = StaticEffect(a.Effect);
            double b = e.Ai * (e.HasN ? a.N : 1);
            bool narrow = a.PowerMax > 0 || a.CostMax > 0 || CivList(a.Civ).Count > 0 || RaceList(a.Race).Count > 0;
            if (e.Key == "costDown" || e.Key == "summonCostDown") return b * (a.Player == "me" ? 1 : a.Player == "opp" ? -1 : 0.1) * (narrow ? 0.6 : 1);
            if (e.ForPlayer) return b * (a.Player == "opp" ? 1.0 : a.Player == "me" ? -1.2 : -0.1) * (narrow ? 0.6 : 1);
            // Card effects: Self adds 1, MyAll adds 1.5 and OppAll subtracts 1.5. For example, Ai
            // 2, N 3 with HasN, MyAll only and a condition gives 6 × 1.5 × 0.6 = 5.4.
            double boost = (a.Self ? 1 : 0) + (a.MyAll ? 1.5 : 0) - (a.OppAll ? 1.5 : 0);
            if (a.AnyAll && (a.PowerMax > 0 || a.CostMax > 0 || CivList(a.Civ).Count > 0 || RaceList(a.Race).Count > 0)) boost *= 0.6;
            if (!string.IsNullOrEmpty(a.Cond)) boost *= 0.6;
            return b * boost;
        }

        /// <summary>
        /// KeywordLine and BombKeyword must share this prefix so the keywords they build and
        /// recognise agree.
        /// </summary>
        public const string BombPrefix = "スペカ宣言－";
        /// <summary>
        /// Trims the name and wraps it in 「」, which is the form KeywordLine expects.
        /// </summary>
        public static string BombKeyword(string name) => BombPrefix + @"「" + name.Trim() + @"」";

        /// <summary>今あるオリジナルカードIDの最大値 + 1。無ければ FirstId。</summary>
        public static int NextId() => Math.Max(FirstId, CardDB.All.Keys.Where(k => k >= FirstId).DefaultIfEmpty(0).Max() + 1);

        /// <summary>
        /// Fills default values and then calls Refresh, so Name, Keywords and Text are already set
        /// on return.
        /// </summary>
        public static CardDef NewDef(int id)
        {
            var d = new CardDef
            {
                Id = id, Set = "OR", Rarity = "C", Civ = Civ.Light, Type = CardType.Creature,
                Cost = 3, Power = 3000, Race = "人里", Portrait = "001",
                Custom = new CustomSpec { Sub = "オリジナル", Main = "新しいカード", AutoPower = true },
            };
            return Refresh(d);
        }

        /// <summary>
        /// Gives the copy new lists and clones each ability, so editing the copy's lists leaves d
        /// as it was. d.Custom must not be null. A null AltCondSel becomes an all/me selection.
        /// </summary>
        public static CardDef Clone(CardDef d)
        {
            var c = new CardDef
            {
                Id = d.Id, Set = d.Set, Rarity = d.Rarity, Civ = d.Civ, Civ2 = d.Civ2, Type = d.Type,
                Cost = d.Cost, Power = d.Power, Race = d.Race, Portrait = d.Portrait,
                Keywords = new List<string>(d.Keywords),
                Custom = new CustomSpec
                {
                    Sub = d.Custom.Sub, Main = d.Custom.Main, No = d.Custom.No,
                    PowerAttacker = d.Custom.PowerAttacker, Flavor = d.Custom.Flavor, EvoKind = d.Custom.EvoKind,
                    EvoValue   = d.Custom.EvoValue,
                    TextMode = d.Custom.TextMode, TextOverride = d.Custom.TextOverride,
                    BombName = d.Custom.BombName, AutoPower = d.Custom.AutoPower,
                    Series = d.Custom.Series, Illegal = d.Custom.Illegal, Endure = d.Custom.Endure,
                    Finish = d.Custom.Finish, ManaGainOk = d.Custom.ManaGainOk,
                    Flags = new List<string>(d.Custom.Flags),
                    Abilities = d.Custom.Abilities.Select(a => a.Clone()).ToList(),
                    Statics = d.Custom.Statics.Select(a => a.Clone()).ToList(),
                    Autos = d.Custom.Autos.Select(a => a.Clone()).ToList(),
                    AltCosts = d.Custom.AltCosts.Select(x => x.Clone()).ToList(),
                    AltCond = d.Custom.AltCond, AltCondX = d.Custom.AltCondX,
                    AltCondSel = (d.Custom.AltCondSel ?? new Sel { Mode = "all", Owner = "me" }).Clone(),
                },
            };
            return Refresh(c);
        }

        /// <summary>
        /// Removes surrounding 「」 or 『』 brackets and whitespace; null gives an empty string.
        /// </summary>
        public static string EvoName(string v) => (v ?? "").Trim().Trim('「', '」', '『', '』').Trim();

        /// <summary>
        /// Changes d and d.Custom in place and returns the same d. The type normalisation below
        /// must run before the text is built, because the text reads the cleaned lists.
        /// </summary>
        public static CardDef Refresh(CardDef d)
        {
            var s = d.Custom;
            bool isSpell = d.Type == CardType.Spell;
            // Only spells can be durable, so every other type gets its count reset.
            if (!isSpell) s.Endure = 0;
            // For example, 7 becomes 5, −2 becomes 0, and 99 (forever) stays 99.
            s.Endure = ClampEndure(s.Endure);
            bool durable = isSpell && s.Endure > 0;
            // 名前 = サブタイトル「登場キャラクター名」
            d.CharName = Ruby.Strip(s.Main);
            d.Name = string.IsNullOrWhiteSpace(s.Sub) ? Ruby.Strip(s.Main) : Ruby.Strip(s.Sub) + "「" + Ruby.Strip(s.Main) + "」";

            // 実効キーワード(順: パワーアタッカー/耐久スペル → 通常 → スペカ宣言)
            var eff = d.Keywords.Where(k => KeywordList.Contains(k) && (!isSpell || k == "食らいボム")).Distinct().OrderBy(k => Array.IndexOf(KeywordList, k)).ToList();
            if (!isSpell && s.PowerAttacker > 0) eff.Insert(0, $"パワーアタッカー+{s.PowerAttacker}");
            // Three-hit break replaces two-hit break, so both never appear together.
            if (eff.Contains("３Hitブレイク")) eff.Remove("２Hitブレイク");
            // A counted durable spell shows its count as the first keyword. The forever case adds
            // StayText instead.
            if (durable && s.Endure != EndureForever) eff.Insert(0, EndureKeyword(s.Endure));
            if (isSpell && !string.IsNullOrWhiteSpace(s.BombName)) eff.Add(BombKeyword(s.BombName));
            d.Keywords = eff;

            // An evolution with no base value defaults to its first race.
            if (d.Type == CardType.Evolution && string.IsNullOrWhiteSpace(s.EvoValue) && d.Races.Count > 0) { s.EvoKind = "race"; s.EvoValue = d.Races[0]; }

            if (durable)
            {
                // Durable spells keep their statics, but the fixed fields for creatures are
                // cleared.
                s.Flags.Clear(); // フラグはブレイカー専用
                s.PowerAttacker = 0; d.Power = 0;
                foreach (var a in s.Abilities) a.Trigger = "spell";
                foreach (var a in s.Autos) { if (a.Event == "spell") a.Event = "enter"; }
            }
            else if (isSpell)
            {
                // Plain spells lose their statics too. Their autos are forced to the spell event,
                // and self or subject selections, which need a card on the field, become choose.
                s.Flags.Clear();
                s.Statics.Clear();
                s.PowerAttacker = 0; d.Power = 0;
                foreach (var a in s.Abilities) a.Trigger = "spell";
                foreach (var a in s.Autos)
                {
                    a.Event = "spell";
                    if (a.Sel.Mode == "self" || a.Sel.Mode == "subject") a.Sel.Mode = "choose";
                }
            }
            else
            {
                // Creature types turn any spell trigger into an enter trigger.
                foreach (var a in s.Abilities) { if (a.Trigger == "spell") a.Trigger = "enter"; }
                foreach (var a in s.Autos) { if (a.Event == "spell") a.Event = "enter"; }
            }
            // フラグ→持続効果(S)へ変換: 旧データを新しい形に乗せる。
            // 変換したフラグはフラグリストから外す: 残すと同じ効果が二重にかかる。
            // 文言とAIも持続効果側だけが持つ。
            {
                foreach (var f in s.Flags.ToList())
                {
                    // A flag becomes a static only when no unconditional Self static with that
                    // effect exists yet; this stops refreshes from stacking copies.
                    if (StaticEffects.Any(e => e.Key == f)
                        && !s.Statics.Any(st => st.Self && !st.AnyAll && st.Effect == f && string.IsNullOrEmpty(st.Cond)))
                        s.Statics.Add(new StaticAbility { Self = true, Effect = f, N = 1 });
                }
                s.Flags.RemoveAll(f => StaticEffects.Any(e => e.Key == f));
                // The battleVs condition stays only on autos that fire on battle; on statics it is
                // always removed.
                foreach (var a in s.Autos.Where(x => x.Cond == "battleVs" && x.Event != "battle").ToList()) a.Cond = "";
                foreach (var a in s.Statics.Where(x => x.Cond == "battleVs").ToList()) a.Cond = "";
                // 回数指定条件 → 繰り返し回数。効果「<X>につき:」に載せ替えて条件は外す。(値が1なら畳まれて表示も昔のまま)
                foreach (var a in s.Autos) if (a.Cond == "perMana") { a.Per = "mana"; a.PerX = 1; a.PerSel = a.CondSel.Clone(); a.PerSel.Owner = "me"; a.Cond = ""; }
                // プレイヤー対象の効果はカードを対象にしない — 未設定なら既定の相手に倒す。
                foreach (var t in s.Statics) { bool fp = StaticEffect(t.Effect).ForPlayer; if (fp && !t.IsPlayer) t.Player = "opp"; if (fp) { t.Self = t.OppAll = t.MyAll = false; } else if (t.IsPlayer) t.Player = ""; }

            }
            // Set after normalisation, so spells always end up false here.
            d.PowerPlus = s.PowerAttacker > 0;

            // Line order: no-mana note, evolution line, stay text, keywords, alternative cost,
            // flags, statics, auto chains, then abilities.
            var lines = new List<string>();
            if (NoManaGain(d)) lines.Add(NoManaGainText);
            if (d.Type == CardType.Evolution && !string.IsNullOrWhiteSpace(s.EvoValue))
                lines.Add(s.EvoKind == "name" ? $"ラストワード－自分の「{EvoName(s.EvoValue)}」1体の上に置く。" : $"ラストワード－自分の{s.EvoValue.Trim()}1体の上に置く。");
            if (durable && s.Endure == EndureForever) lines.Add(StayText);
            lines.AddRange(eff);
            // Clearing before the count check means an evolution never shows an alternative-cost
            // line.
            if (d.Type == CardType.Evolution) s.AltCosts.Clear(); // 進化カードには代替コストを付けない
            if (s.AltCosts.Count > 0)
                lines.Add(CondTextCore(s.AltCond, s.AltCondX, s.AltCondSel ?? new Sel { Mode = "all", Owner = "me" }) + AltCostText(s.AltCosts));
            // Flags with no FlagList entry are skipped without adding text.
            foreach (var fl in s.Flags) { var fi = Flag(fl); if (fi != null) lines.Add(fi.Text); }
            // On durable spells, the wording for creatures is rewritten to refer to the card.
            foreach (var st in s.Statics) lines.Add(durable ? AsSpellText(StaticText(st)) : StaticText(st));
            foreach (var chain in Chains(s.Autos)) lines.Add(durable ? AsSpellText(ChainText(chain, false)) : ChainText(chain, isSpell));
            foreach (var ab in s.Abilities) lines.Add(Trigger(ab.Trigger).Prefix + Effect(ab.Effect).Format(ab.N));
            // A manual override replaces every generated line, with blank lines removed. Flavor
            // text is still appended after it.
            if (s.TextMode && !string.IsNullOrWhiteSpace(s.TextOverride))
                lines = s.TextOverride.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (!string.IsNullOrWhiteSpace(s.Flavor)) lines.Add("<i>" + s.Flavor.Trim() + "</i>");
            // Every line passes through Terms.Fix, the override and flavor lines included.
            d.Text = lines.Select(Terms.Fix).ToList();
            // Automatic power is computed last from the finished definition. It is skipped for
            // spells or when PowerRules.Current is null.
            if (!isSpell && s.AutoPower && PowerRules.Current != null) d.Power = PowerRules.Current.Compute(d).Power;
            return d;
        }

        /// <summary>
        /// The longer phrase is replaced first; otherwise the shorter replacement would break it
        /// apart and it would no longer match.
        /// </summary>
        static string AsSpellText(string t) => (t ?? "").Replace("このブレイカーの登場時", "このカードが場に出た時").Replace("このブレイカー", "このカード");

        /// <summary>手書き文とフレーバーを除き、設定だけから生成したカード文面。</summary>
        public static List<string> SettingsText(CardDef d)
        {
            // Works on a clone, so d keeps its override and flavor.
            var c = Clone(d);
            c.Custom.TextMode = false; c.Custom.Flavor = ""; // 手書き文とフレーバーは使わない
            return Refresh(c).Text.ToList();
        }
	#region スペル用文言

	/// <summary>
	/// ClampEndure keeps counts between 0 and this value. EndureForever is a separate sentinel for
	/// a spell that stays.
	/// </summary>
	public const int EndureMax = 5;
	public const int EndureForever = 99;
	public const string EndurePrefix = "耐久スペル";
	public const string StayText = "このカードは発動後、場に残り続ける。";

	/// <summary>
	/// 99 passes through unchanged; every other value is clamped, so 6 becomes 5.
	/// </summary>
	public static int ClampEndure(int x) => x == EndureForever ? EndureForever : Math.Max(0, Math.Min(EndureMax, x));
	public static string EndureKeyword(int x) => EndurePrefix + " " + x;
	/// <summary>
	/// True for both counted and forever durable spells; a null Custom gives false.
	/// </summary>
	public static bool IsDurable(CardDef d) => d != null && d.Type == CardType.Spell && d.Custom?.Endure > 0;

	#endregion
    }
}
