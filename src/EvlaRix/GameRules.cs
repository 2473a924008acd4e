/*
 * Holds one GM-adjustable setting: the share of a card's value paid out when an illegal card is
 * discarded. The value is stored in game_rules.json in the JSON directory. It is read lazily on
 * the first get or set of IllegalPrizeRate and clamped to 0..1. Every set writes the file back, so
 * the file matches memory after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melranex;
using UnityEngine;

namespace EvlaRix
{
    /// <summary>GMが調整できる運用値。いまは違法カード捨てでの獲得率だけ。</summary>
    public static class GameRules
    {
        /// <summary>獲得率の選択肢。1=元値どおり、0=もらえない。</summary>
        public static readonly float[] IllegalRates = { 0f, 0.25f, 0.5f, 0.75f, 1f };
        private static float illegalPrizeRate = 0.25f;
        /// <summary>
        /// This flag is set before the read is tried, so a missing or broken file is tried only
        /// once and 0.25 stays in use.
        /// </summary>
        private static bool loaded;

        private static string FilePath
        {
            get { return Path.Combine(Plat.JsonDir, "game_rules.json"); }
        }

        public static float IllegalPrizeRate
        {
            get { Load(); return illegalPrizeRate; }
            // Load runs first so that a later first-time read cannot overwrite the value just set.
            set { Load(); illegalPrizeRate = Mathf.Clamp01(value); Save(); }
        }

        /// <summary>獲得率の表示（1/4、減らない、もらえない、それ以外は%）。</summary>
        public static string RateText(float r)
        {
            if (r <= 0f) return "もらえない";
            if (r >= 1f) return "減らない";
            switch (r)
            {
                case 0.25f: return "1/4";
                case 0.5f: return "1/2";
                case 0.75f: return "3/4";
                // Rates that are not one of the preset steps fall through to here; 0.3 gives
                // "30%".
                default: return string.Format("{0:0}%", r * 100f);
            }
        }

        /// <summary>捨てたときの獲得額。違法カードでなければ元値どおり。</summary>
        public static int Prize(int yen, bool illegal)
        {
            if (!illegal)
            {
                return yen;
            }
            // The scaled value is floored: 999 yen at 0.25 is 249.75, paid as 249.
            return Mathf.FloorToInt(yen * IllegalPrizeRate);
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    var dict = Json.Parse(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                    object v;
                    // Only a double value is taken; any other type, or a missing key, keeps the
                    // current value.
                    if (dict != null && dict.TryGetValue("illegalPrizeRate", out v) && v is double)
                    {
                        illegalPrizeRate = Mathf.Clamp01((float)(double)v);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("game_rules.json: " + e);
            }
        }

        private static void Save()
        {
            try
            {
                File.WriteAllText(FilePath, Json.Write(new Dictionary<string, object>
                {
                    {"illegalPrizeRate", (double)illegalPrizeRate}
                }));
            }
            catch (Exception e) { Debug.LogWarning(e); }
        }
    }
}
