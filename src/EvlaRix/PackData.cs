/*
 * Holds the list of packs, each a set of card ids, in static state. The list is loaded once from
 * packs.json in the JSON folder, or in the auto-test folder during auto-tests. If the file is
 * missing, unreadable or empty, four default packs are built by dealing every card in CardDB
 * across them. Save writes the list back, and PackOf maps a card id to its 1-based pack number.
 */
using Melranex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvlaRix
{
    /// <summary>自分のパック（デッキ候補の弾）。ファイルなければ既定の4弾で作る。</summary>
    public static class PackData
    {
        public static readonly List<PackDef> Packs = new();
        public const int ShopSlots = 4;
        private static bool loaded;
        /// <summary>
        /// The auto-test folder is used only when App.I exists, AutoTest is on and AutoTestDir is
        /// set.
        /// </summary>
        private static string Dir => App.I != null && App.I.AutoTest && App.I.AutoTestDir != null ? App.I.AutoTestDir : Plat.JsonDir;
        private static string FilePath => Path.Combine(Dir, "packs.json");

        public static void Load(bool force = false)
        {
            // Passing force clears the list and reads the file again.
            if (loaded && !force) return;
            loaded = true;
            Packs.Clear();
            try
            {
                if (File.Exists(FilePath))
                    foreach (Dictionary<string, object> j in (List<object>)Melranex.Json.Parse(File.ReadAllText(FilePath)))
                        Packs.Add(PackDef.FromJson(j));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("packs.json: " + e);
                // Any partly read list is discarded so the defaults take its place.
                Packs.Clear();
            }
            if (Packs.Count == 0) Defaults();
        }

        /// <summary>既定の4弾。全カードをレアリティ順に4弾へ順番に配る。</summary>
        private static void Defaults()
        {
            string[] names = { "幻想の幕開け", "紅き霧の館", "春を待つ冥界", "永き夜の月" };
            for (int i = 0; i < 4; i++)
                Packs.Add(new PackDef { Id = $"p{i + 1}", Name = $"第{i + 1}弾「{names[i]}」" });
            int n = 0;
            // n carries on across rarities. With six BR cards, n runs 0..5 over packs
            // p1,p2,p3,p4,p1,p2, and the first SSR then goes to p3.
            foreach (string r in new[] { "BR", "SSR", "SR", "R", "C" })   // レアリティ順に4弾へ配る
                foreach (CardDef d in CardDB.All.Values.Where(x => x.Rarity == r).OrderBy(x => x.Id))
                    Packs[n++ % 4].Cards.Add(d.Id);
            foreach (CardDef d in CardDB.All.Values.Where(x => !new[] { "BR", "SSR", "SR", "R", "C" }.Contains(x.Rarity)).OrderBy(x => x.Id))
                Packs[n++ % 4].Cards.Add(d.Id);   // 上記以外のレアリティの札
            // Each pack's ids are sorted after dealing, so ids from different rarities end up
            // interleaved.
            foreach (PackDef p in Packs) p.Cards.Sort();
        }

        /// <summary>
        /// Load never calls this, so default packs stay in memory only until Save runs.
        /// </summary>
        public static void Save()
        {
            try { File.WriteAllText(FilePath, Melranex.Json.Write(Packs.Select(p => (object)p.ToJson()).ToList())); }
            catch (Exception e) { UnityEngine.Debug.LogWarning(e); }
        }

        /// <summary>カードが何弾か（1始まり・無ければ0）。</summary>
        public static int PackOf(int id) => Packs.FindIndex(p => p.Cards.Contains(id)) + 1;
    }
}
