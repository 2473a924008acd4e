/*
 * Holds the static card data. Rules holds deck and setup numbers, Names turns civilizations and
 * card types into display text, CardDef describes one card, and CardDB maps ids to definitions.
 * Two-civilization cards are ordered and numbered by the fixed PairRank order. That order drives
 * both NormalizeCivs and the hand sort key ColorOrder.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    public static class Rules
    {
        public static int DeckSize = 40;
        public static int MaxCopies = 4;
        public static int StartShields = 5;
        public static int StartHand = 5;
    }

    /// <summary>文明・カード種類の表示名。Fire=赤 / Nature=緑。</summary>
    public static class Names
    {
        public static string Civ(Civ c)
        {
            switch (c)
            {
                case Melranex.Civ.Light: return "白";
                case Melranex.Civ.Water: return "青";
                case Melranex.Civ.Darkness: return "黒";
                case Melranex.Civ.Fire: return "赤";
                // Nature and any value not listed fall to the default branch.
                default: return "緑";
            }
        }
        public static string CivOf(CardDef d)
        {
            // Civ2 is read only when IsMulti holds, and IsMulti requires it to have a value.
            return d.IsMulti ? Civ(d.Civ) + "・" + Civ(d.Civ2.Value) : Civ(d.Civ);
        }
        public static string Type(CardType t)
        {
            switch (t)
            {
                case CardType.Spell: return "アクション";
                case CardType.Evolution: return "EXブレイカー";
                // Every type other than Spell and Evolution gets the default label.
                default: return "ブレイカー";
            }
        }
        /// <summary>半角・全角スペースを除いて比較用に正規化。</summary>
        public static string Norm(string s) { return s.Replace(" ", "").Replace("　", ""); }
    }

    /// <summary>カード定義（データ、読み取り専用）。</summary>
    public class CardDef
    {
        public int Id;
        public string Set;
        public string Name;
        public string CharName;
        public string Rarity;
        public string Race;
        public string Portrait;
        public Civ Civ;
        public Civ? Civ2;
        public CardType Type;
        public int Cost;
        public int Power;
        public bool PowerPlus;
        public List<string> Text = new List<string>();
        public List<string> Keywords = new List<string>();
        public CustomSpec Custom;

        /// <summary>
        /// A second civilization equal to the first counts as single-colour.
        /// </summary>
        public bool IsMulti => Civ2.HasValue && Civ2.Value != Civ;

        /// <summary>多色の 2 文明を解釈する固定順位: 黒＞青＞白＞赤＞緑。</summary>
        public static readonly Civ[] PairRank = { Civ.Darkness, Civ.Water, Civ.Light, Civ.Fire, Civ.Nature };
        /// <summary>2 文明の組を PairRank の順で並べたときの通し番号（0始まり）。</summary>
        public static int PairIndex(Civ a, Civ b)
        {
            int x = System.Array.IndexOf(PairRank, a), y = System.Array.IndexOf(PairRank, b);
            // The two ranks are swapped into ascending order, so the result does not depend on
            // argument order.
            if (x > y) { int t = x; x = y; y = t; }
            // Pairs are counted row by row over the five ranks: (Darkness, Water) is 0, (Darkness,
            // Nature) is 3, (Water, Light) is 4 and (Fire, Nature) is 9.
            int k = 0;
            for (int i = 0; i < PairRank.Length; i++)
                for (int j = i + 1; j < PairRank.Length; j++)
                {
                    if (i == x && j == y) return k;
                    k++;
                }
            // When both civilizations are equal or one is not in PairRank, no pair matches and the
            // result is 10, one past the last pair.
            return k;
        }
        /// <summary>手札表示順: 単色は文明の値、多色は 10 + PairIndex。</summary>
        public int ColorOrder => IsMulti ? 10 + PairIndex(Civ, Civ2.Value) : (int)Civ;

        /// <summary>2 文明を PairRank の順（黒>青>白>赤>緑）に並べ替える。入れ替えたら true。</summary>
        public bool NormalizeCivs()
        {
            if (!IsMulti) return false;
            // Civilizations already in rank order are left unchanged.
            if (System.Array.IndexOf(PairRank, Civ) <= System.Array.IndexOf(PairRank, Civ2.Value))
                return false; // 既に黒>青>白>赤>緑 の順

            Civ tmp = Civ;
            Civ = Civ2.Value;
            Civ2 = tmp;
            return true;
        }
        public IEnumerable<Civ> Civs
        {
            get
            {
                yield return Civ;
                if (IsMulti) yield return Civ2.Value;
            }
        }
        public bool HasCiv(Civ c) { return c == Civ || (IsMulti && Civ2.Value == c); }
        public bool IsCreature => Type != CardType.Spell;
        /// <summary>
        /// The race text is split on full-width or ASCII slashes, trimmed, and blank parts are
        /// dropped. Null gives an empty list, and a new list is built on each call.
        /// </summary>
        public List<string> Races => (Race ?? "")
            .Split(new[] { '／', '/' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
        /// <summary>
        /// The argument is trimmed before comparison; a blank argument gives false.
        /// </summary>
        public bool HasRace(string r) { return !string.IsNullOrWhiteSpace(r) && Races.Contains(r.Trim()); }
        public bool Has(string kw) { return Keywords.Contains(kw); }
        /// <summary>0 = no 耐久.</summary>
        public int Endure => Type == CardType.Spell && Custom != null ? Custom.Endure : 0;
        public int PowerAttacker
        {
            get
            {
                foreach (var k in Keywords)
                    if (k.StartsWith("パワーアタッカー+")) return int.Parse(k.Substring(9));
                return 0;
            }
        }
        /// <summary>
        /// Spells show no power; a PowerPlus card with power 5000 shows "5000+".
        /// </summary>
        public string PowerString => Type == CardType.Spell ? "" : Power + (PowerPlus ? "+" : "");
    }

    /// <summary>カード定義の登録先（Id で引く）。</summary>
    public static class CardDB
    {
        public static readonly Dictionary<int, CardDef> All = new Dictionary<int, CardDef>();
        /// <summary>
        /// An unknown id throws KeyNotFoundException.
        /// </summary>
        public static CardDef Get(int id) { return All[id]; }
    }
}
