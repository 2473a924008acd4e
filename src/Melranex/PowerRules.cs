/*
 * Estimates a card's suggested power from a table of tunable numbers. Get reads an override from V
 * and otherwise falls back to Default, which picks a rule from the key's prefix. Compute starts
 * from the cost, colour and type base, lists a price for each keyword, flag, static and auto
 * ability, subtracts the total, then rounds and clamps. Sections enumerates every key the editor
 * shows. Load builds a fresh table from a JSON file into Current, and Save writes back the
 * effective value of each listed key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Melranex
{
    public class PowerRules
    {
        /// <summary>
        /// Set by Load; while it is null Save writes nothing.
        /// </summary>
        public static string FilePath;

        /// <summary>
        /// Holds only overridden values; a key that is absent here still has a value through
        /// Default.
        /// </summary>
        public readonly Dictionary<string, double> V = new Dictionary<string, double>();

        public double Get(string key)
        {
            return V.TryGetValue(key, out double x) ? x : Default(key);
        }

        public void Set(string key, double v)
        {
            V[key] = v;
        }

        private static Item I(string key, string label, bool mult = false)
        {
            return new Item { Key = key, Label = label, Mult = mult };
        }
        /// <summary>
        /// Keys are "prefix.id", matching the prefixes Default switches on; Mult marks items that
        /// are multipliers rather than power amounts.
        /// </summary>
        public static List<Section> Sections()
        {
            var s = new List<Section>();
            var a = new Section { Title = "基本：コストごとの基準パワー", Note = "何も能力がない時のパワー" };
            for (int c = 1; c <= 15; c++) a.Items.Add(I("base." + c, "コスト" + c));
            s.Add(a);
            var b = new Section { Title = "補正", Note = "色・種類ごとに基準パワーに足す。丸めの単位と最低パワーもここ" };
            foreach (Civ c in Enum.GetValues(typeof(Civ))) b.Items.Add(I("civ." + c, Names.Civ(c) + "色"));
            b.Items.Add(I("type.Evolution", "EXブレイカー"));
            b.Items.Add(I("round", "丸めの単位"));
            b.Items.Add(I("min", "最低パワー"));
            s.Add(b);
            var k = new Section { Title = "キーワード能力の値段", Note = "このぶんパワーが下がる" };
            foreach (var w in CustomCards.KeywordList) k.Items.Add(I("kw." + w, w));
            k.Items.Add(I("pa.per1000", "パワーアタッカー（+1000ごと）"));
            s.Add(k);
            var st = new Section { Title = "永続能力の値段", Note = "このブレイカー自身に付いた時。X の付く能力は X=1単位（パワーは1000）あたり" };
            foreach (var w in CustomCards.StaticEffects) st.Items.Add(I("static." + w.Key, w.Label));
            st.Items.Add(I("staticMul.myAll", "×自分ブレイカー全部", true));
            st.Items.Add(I("staticMul.oppAll", "×相手ブレイカー全部（引く）", true));
            st.Items.Add(I("staticMul.filter", "×条件付き", true));
            st.Items.Add(I("staticMul.per", "×倍率（〜X枚につき）", true));
            s.Add(st);
            var d = new Section { Title = "自動能力の効果の値段", Note = "X の付く効果は X=1単位（パワーは1000）あたり。相手に効く／自分に効くで符号が変わる" };
            // Grouping by key lists each auto effect once even if AutoEffects holds several
            // entries with the same key.
            foreach (var w in CustomCards.AutoEffects.GroupBy(e => e.Key).Select(g => g.First()))
                d.Items.Add(I("auto." + w.Key, w.Label));
            d.Items.Add(I("auto.allMul", "×「すべて」", true));
            d.Items.Add(I("auto.filter", "×条件付き", true));
            d.Items.Add(I("auto.perMul", "×倍率（〜X枚につき）", true));
            s.Add(d);
            var ev = new Section { Title = "自動能力のタイミング（倍率）", Note = "効果の値段に掛ける" };
            foreach (var w in CustomCards.AutoEvents) ev.Items.Add(I("event." + w.Key, w.Label, true));
            ev.Items.Add(I("who.self", "このブレイカーが", true));
            ev.Items.Add(I("who.mine", "自分のブレイカーが", true));
            ev.Items.Add(I("who.opp", "相手のブレイカーが", true));
            s.Add(ev);
            var f = new Section { Title = "自動能力のコスト（値引き）", Note = "X=1あたり。効果の値段から引く" };
            foreach (var (key, label) in CustomCards.CostKinds) f.Items.Add(I("cost." + key, label));
            s.Add(f);
            return s;
        }

        /// <summary>
        /// Rounds to the nearest hundred with halves going to the even hundred: 1250 gives 1200,
        /// 1350 gives 1400.
        /// </summary>
        private static double R500(double v) { return Math.Round(v / 100) * 100; }

        /// <summary>
        /// Splits the key at its first dot; the id is the rest, or empty when there is no dot, and
        /// an unknown prefix yields 0.
        /// </summary>
        public static double Default(string key)
        {
            int dot = key.IndexOf('.');
            string pre = dot < 0 ? key : key.Substring(0, dot), id = dot < 0 ? "" : key.Substring(dot + 1);
            switch (pre)
            {
                // Cost 3 gives 4000; an id that is not a number makes int.Parse throw.
                case "base": return 1000 + 1000 * int.Parse(id);
                case "civ": return 0;
                case "type": return id == "Evolution" ? 2000 : 0;
                case "round": return 500;
                case "min": return 500;
                case "kw": return KwDefault.TryGetValue(id, out double p) ? p : 1000;
                case "pa": return 500;
                // An unknown flag has no Ai and prices at 0.
                case "flag": return R500((CustomCards.Flag(id)?.Ai ?? 0) * 1000);
                case "static":
                    {
                        var d0 = CustomCards.StaticEffects.FirstOrDefault(x => x.Key == id);
                        // The power effect's weight is scaled by a further 1000 because
                        // StaticPrice measures its N in thousands of power.
                        return d0 == null ? 0 : R500(d0.Ai * (d0.Key == "power" ? 1000 : 1) * 1000);
                    }
                case "staticMul":
                    // Any id other than filter or per falls through to 1.5, which covers both
                    // myAll and oppAll.
                    return id == "filter" ? 0.6 : id == "per" ? 2 : 1.5;
                case "auto":
                    if (id == "allMul") return 2;
                    if (id == "filter") return 0.7;
                    if (id == "perMul") return 2;
                    var d1 = CustomCards.AutoEffects.FirstOrDefault(x => x.Key == id);
                    // Power up and power down are priced at half their weight.
                    return d1 == null ? 0 : R500(d1.Ai * 1000 * (id == "powerUp" || id == "powerDown" ? 0.5 : 1));
                case "event":
                    switch (id)
                    {
                        case "enter": return 1;
                        case "spell": return 1;
                        case "destroyed": return 0.6;
                        case "attack": return 0.8;
                        case "mainStart": case "attackStart": case "endStart": return 1.2;
                        default: return 0.6;
                    }
                case "who": return id == "self" ? 1 : id == "mine" ? 1.2 : 0.7;
                case "cost":
                    switch (id)
                    {
                        case "mana": return 300; case "destroy": return 1500; case "discard": return 800;
                        default: return 100;
                    }
                default: return 0;
            }
        }

        // 付けた上限枚数・種類・クリーチャー指定のある条件が付いているか
        private static bool Filtered(int pm, int cm, string civ, string race)
        {
            return pm > 0 || cm != 0 || CustomCards.CivList(civ).Count > 0 || CustomCards.RaceList(race).Count > 0;
        }

        public Result Compute(CardDef d)
        {
            var r = new Result();
            var cs = d.Custom;
            // Clamping keeps the base key within base.1 to base.15, the range Sections lists.
            int cost = Math.Max(1, Math.Min(15, d.Cost));
            // A two-colour card takes the average of both colour adjustments.
            double civ = d.IsMulti ? (Get("civ." + d.Civ) + Get("civ." + d.Civ2.Value)) / 2 : Get("civ." + d.Civ);
            r.Base = Get("base." + cost) + civ + (d.Type == CardType.Evolution ? Get("type.Evolution") : 0);
            foreach (var k in d.Keywords)
                if (CustomCards.KeywordList.Contains(k)) r.Lines.Add((k, Get("kw." + k)));
            if (cs != null && cs.PowerAttacker > 0)
                r.Lines.Add(($"パワーアタッカー+{cs.PowerAttacker}", Get("pa.per1000") * cs.PowerAttacker / 1000));
            if (cs != null)
            {
                foreach (var fl in cs.Flags)
                {
                    var fi = CustomCards.Flag(fl);
                    if (fi != null) r.Lines.Add((fi.Label, Get("flag." + fl)));
                }
                foreach (var s in cs.Statics) r.Lines.Add(("永続：" + CustomCards.StaticText(s), StaticPrice(s)));
                foreach (var a in cs.Autos) r.Lines.Add(("自動：" + CustomCards.AutoText(a, false), AutoPrice(a)));
                // Abilities take the effect's own Bonus times 1000 and ignore the table.
                foreach (var ab in cs.Abilities) r.Lines.Add((CustomCards.Effect(ab.Effect).Label, CustomCards.Effect(ab.Effect).Bonus * 1000));
            }
            // Line amounts are subtracted, so a positive price lowers power and a negative one
            // raises it.
            double pw = r.Base - r.Lines.Sum(x => x.Amount);
            double unit = Math.Max(1, Get("round"));
            // Unit is at least 1 so a zero or negative round setting cannot divide by zero; e.g.
            // 6000 minus 1250 is 4750, 4750/500 is 9.5, which rounds to even 10, giving 5000.
            pw = Math.Round(pw / unit) * unit;
            // The result is kept between the min setting and 30000.
            r.Power = (int)Math.Max(Get("min"), Math.Min(30000, pw));
            return r;
        }

        private double StaticPrice(StaticAbility a)
        {
            var info = CustomCards.StaticEffect(a.Effect);
            // Effects without N count once; the power effect counts N in thousands, so N 2000
            // gives 2.
            double n = info.HasN ? (info.Key == "power" ? a.N / 1000d : a.N) : 1;
            double price = Get("static." + info.Key) * n;
            bool filtered = Filtered(a.PowerMax, a.CostMax, a.Civ, a.Race);
            if (info.ForPlayer)
            {
                bool cheaper = info.Key == "costDown" || info.Key == "summonCostDown";
                // "both" scales to 0.2. A cost reduction costs power when it helps me and gains
                // power when it helps the opponent. Any other player effect is the reverse.
                double sign = a.Player == "both" ? 0.2 : (a.Player == "me") == cheaper ? 1 : -1;
                return price * sign * (filtered ? Get("staticMul.filter") : 1);
            }
            // Self adds 1, all mine adds myAll and all opponent's subtracts oppAll; with defaults,
            // Self plus MyAll gives 2.5 and OppAll alone gives -1.5.
            double mul = (a.Self ? 1 : 0) + (a.MyAll ? Get("staticMul.myAll") : 0) - (a.OppAll ? Get("staticMul.oppAll") : 0);
            if (a.AnyAll && filtered) mul *= Get("staticMul.filter");
            // PerX of 0 or less counts as 1; with the default 2 and PerX 2 the factor is 1.
            if (!string.IsNullOrEmpty(a.Per)) mul *= Get("staticMul.per") / Math.Max(1, a.PerX);
            return price * mul;
        }

        private double AutoPrice(AutoAbility a)
        {
            var info = CustomCards.AutoEffect(a.Effect);
            // X for power effects is taken in thousands, as in StaticPrice.
            double x = !info.HasX ? 1 : info.Key == "powerUp" || info.Key == "powerDown" ? a.X / 1000d : a.X;
            double price = Get("auto." + info.Key) * x;
            var sel = a.Sel;
            if (info.Target == "field" || info.Target == "zone")
            {
                // A choose selection multiplies by its count, treating 0 as 1.
                if (sel.Mode == "all") price *= Get("auto.allMul");
                else if (sel.Mode == "choose") price *= Math.Max(1, sel.Count);
                if (Filtered(sel.PowerMax, sel.CostMax, sel.Civ, sel.Race)) price *= Get("auto.filter");
            }
            if (info.Target == "field")
            {
                // A harmful effect counts as good only against the opponent's cards, a helpful one
                // only on mine or on the card itself; both sides cut the price to 30%, and a bad
                // aim negates it.
                bool good = info.Harmful ? sel.Owner == "opp" : sel.Owner == "me" || sel.Mode == "self" || sel.Mode == "subject";
                if (sel.Owner == "both") price *= 0.3;
                else if (!good) price = -price;
            }
            // Player opp keeps the price, me negates it, any other value zeroes it.
            if (info.HasPlayer) price *= a.Player == "opp" ? 1 : a.Player == "me" ? -1 : 0;
            // A missing event prices as enter. Example: base 1000, all ×2 gives 2000, then attack
            // 0.8 with who.self 1 gives 1600.
            price *= Get("event." + (string.IsNullOrEmpty(a.Event) ? "enter" : a.Event)) * Get("who." + a.Who);
            // The trigger filter discounts only when the trigger watches cards other than this
            // one.
            if (Filtered(a.WPowerMax, a.WCostMax, a.WCiv, a.WRace) && a.Who != "self") price *= Get("auto.filter");
            if (!string.IsNullOrEmpty(a.Per)) price *= Get("auto.perMul") / Math.Max(1, a.PerX);
            // Each cost subtracts its kind's value times X; one mana at default 300 turns 1600
            // into 1300.
            price -= a.Costs.Sum(c => Get("cost." + c.Kind) * c.X);
            return price;
        }

        public class Result
        {
            public int Power;
            public double Base;
            // 基準と、引いた・足した内訳
            public List<(string What, double Amount)> Lines = new List<(string, double)>();

            public string Text()
            {
                var sb = new StringBuilder();
                sb.Append($"基準 {Base:0}");
                foreach (var (what, amt) in Lines)
                    if (Math.Abs(amt) >= 1) sb.Append(amt >= 0 ? $"\n－{amt:0}  {what}" : $"\n＋{-amt:0}  {what}");
                sb.Append($"\n＝ {Power}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Any read or parse error is swallowed, leaving defaults, and Current is replaced even
        /// then; only numeric values are kept, and the older keyword spellings are renamed to the
        /// ones KwDefault uses.
        /// </summary>
        public static void Load(string path)
        {
            FilePath = path;
            var r = new PowerRules();
            try
            {
                if (path != null && File.Exists(path))
                    if (Json.Parse(File.ReadAllText(path)) is Dictionary<string, object> d)
                        foreach (var kv in d)
                            if (kv.Value is double v)
                                r.V[kv.Key.Replace("二連撃", "２Hitブレイク").Replace("三連撃", "３Hitブレイク")] = v;
            }
            catch (Exception) { }
            Current = r;
        }

        /// <summary>
        /// Writes every key in Sections, defaults included, so override keys not listed there are
        /// not saved.
        /// </summary>
        public void Save()
        {
            if (FilePath == null) return;
            var d = new Dictionary<string, object>();
            foreach (var s in Sections())
                foreach (var it in s.Items) d[it.Key] = Get(it.Key);
            File.WriteAllText(FilePath, Json.Write(d));
        }

        // ---- セクション（編集画面の見出し） ----
        public static PowerRules Current = new PowerRules();
        public class Item { public string Key, Label; public bool Mult; }
        public class Section { public string Title, Note; public List<Item> Items = new List<Item>(); }
        /// <summary>
        /// Keywords missing here default to 1000 through Default.
        /// </summary>
        private static readonly Dictionary<string, double> KwDefault = new Dictionary<string, double>
        {
            ["防御結界"] = 1000, ["速攻"] = 1000, ["カリスマ"] = 500, ["２Hitブレイク"] = 2000,
            ["３Hitブレイク"] = 4000, ["死への誘い"] = 1500, ["強襲"] = 1000, ["食らいボム"] = 1000, ["グレイズ"] = 1000
        };
    }
}
