/*
 * Describes a card pack and draws cards from it. FromJson reads each numeric field only when it
 * arrives as a double and truncates it to int, using a per-key default otherwise. Open works on
 * Defs (ids known to CardDB) minus PR cards. It fills PerPack minus one slots by rarity weight,
 * then one rare slot chosen by the BrRate, SsrRate and SrRate rolls with fallbacks. ToJson writes
 * the same keys that FromJson reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;

namespace EvlaRix {
    /// <summary>パック（価格・1パックの枚数・レア率・収録カード）。JSON で読み書きする。
    /// PRプロモはパックから引かない。</summary>
    public partial class PackDef {
        public string Id = "";
        public string Name = "";
        public int Price = 300;
        public int PerPack = 5;
        public int SrRate = 20;
        public int SsrRate = 5;
        /// <summary>ブラックレア（BR）の確率（%）</summary>
        public double BrRate = 5.0;
        public List<int> Cards = new List<int>();
        /// <summary>収録カードの定義（CardDB に無い id は除く）。</summary>
        public List<CardDef> Defs => Cards.Where(CardDB.All.ContainsKey).Select(CardDB.Get).ToList();

        public Dictionary<string, object> ToJson() {
            return new Dictionary<string, object> {
                { "id", Id }, { "name", Name }, { "price", Price }, { "perPack", PerPack },
                { "srRate", SrRate }, { "ssrRate", SsrRate }, { "brRate", BrRate },
                { "cards", Cards.Cast<object>().ToList() },
            };
        }

        public static PackDef FromJson(Dictionary<string, object> d) {
            int GetI(string k, int def) {
                // Only double values count, so a number stored as a string falls back to def. The
                // cast truncates, so 2.9 becomes 2.
                object v; if (d.TryGetValue(k, out v) && v is double) return (int)(double)v;
                return def;
            }
            // A missing key or a non-string value gives null here, and the initializer turns that
            // into "".
            object os; string ss = d.TryGetValue("id", out os) ? (os as string) : "";
            object on; string sn = d.TryGetValue("name", out on) ? (on as string) : "";
            object obr;
            // brRate（ブラックレアの%。旧 brRate10 は10倍値だったので読み替える）
            double br;
            if (d.TryGetValue("brRate", out obr) && obr is double) br = (double)obr;
            else {
                // When brRate is absent, brRate10 is divided by 10, so 50 becomes 5.0. With
                // neither key the rate is 5.0.
                object ob; br = d.TryGetValue("brRate10", out ob) && ob is double ? (double)ob / 10.0 : 5.0;
            }
            object oc; var cs = d.TryGetValue("cards", out oc) ? (oc as List<object>) : null;
            return new PackDef {
                Id = ss ?? "",
                Name = sn ?? "",
                Price = GetI("price", 300),
                PerPack = GetI("perPack", 5),
                SrRate = GetI("srRate", 20),
                SsrRate = GetI("ssrRate", 5),
                BrRate = br,
                Cards = cs != null ? cs.OfType<double>().Select(x => (int)x).ToList() : new List<int>(),
            };
        }

        /// <summary>抽選の重み（BR 1 / SSR 4 / SR 12 / R 50 / その他 100）</summary>
        public static int Weight(string r) {
            // Weights are relative: in a pool of one SR and one R, the SR comes up with
            // probability 12/62.
            switch (r) { case "BR": return 1; case "SSR": return 4; case "SR": return 12; case "R": return 50; default: return 100; }
        }

        /// <summary>このパックを1回（PerPack枚）引く。最後の1枚はレア枠：BR の率に当たれば BR、
        /// 当たらないか BR が無ければ SSR・SR・R を率で選ぶ。該当が無ければ R/SR/SSR から、それも無ければ全体から</summary>
        public List<CardDef> Open(Random rnd) {
            var all = Defs.Where(d => d.Rarity != "PR").ToList(); // プロモはパックから引かない
            List<CardDef> Of(string[] rs) { return all.Where(d => rs.Contains(d.Rarity)).ToList(); }
            CardDef Weighted(List<CardDef> l) {
                // Draws v in [0, W) and subtracts each card's weight until v goes negative. With
                // weights 1 and 4, W=5 and v=3 gives 3-1=2, then 2-4<0, which picks the second
                // card. The list must be non-empty; Open ensures this with its early return and
                // the final fallback to all.
                int W = l.Sum(d => Weight(d.Rarity)), v = rnd.Next(W);
                foreach (var d in l) { v -= Weight(d.Rarity); if (v < 0) return d; }
                return l[l.Count - 1];
            }
            var res = new List<CardDef>();
            // If no non-PR card is known, the result is an empty list, so callers must handle a
            // pack with zero cards.
            if (all.Count == 0) return res;
            // A PerPack of 0 or less counts as 1, leaving only the rare slot. PerPack 5 gives 4
            // weighted slots plus the rare one.
            for (int i = 0; i < Math.Max(1, PerPack) - 1; i++) res.Add(Weighted(all));
            // 最後の1枚（レア枠）
            int r = rnd.Next(100);
            // The BR roll hits when NextDouble()*100 < BrRate, so 5.0 means about 5%. An empty BR
            // pool falls through to the rarity roll using r.
            List<CardDef> pool = rnd.NextDouble() * 100 < BrRate ? Of(new[] { "BR" }) : new List<CardDef>();
            // The thresholds are cumulative: with SsrRate 5 and SrRate 20, r of 0–4 gives SSR,
            // 5–24 gives SR and 25–99 gives R.
            if (pool.Count == 0) pool = r < SsrRate ? Of(new[] { "SSR" }) : r < SsrRate + SrRate ? Of(new[] { "SR" }) : Of(new[] { "R" });
            // If the chosen rarity has no cards, any of R/SR/SSR is drawn by weight. If even that
            // is empty, the whole non-PR list is used.
            if (pool.Count == 0) pool = Of(new[] { "R", "SR", "SSR" });
            if (pool.Count == 0) pool = all;
            var pick = Weighted(pool);
            res.Add(pick);
            return res;
        }
    }
}
