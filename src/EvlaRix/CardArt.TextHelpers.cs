/*
 * Formats a card's number for display and decides where wrapped card text may break a line,
 * judging each text unit by its last character.
 */
using System.Collections.Generic;
using Melranex;

namespace EvlaRix
{
    public static partial class CardArt
    {
        /// <summary>カードの№の表記。6桁の番号があればそれ、無ければ番号を3桁以上で（例 7 → "007"）</summary>
        public static string CardNo(CardDef d)
        {
            if (d.Custom != null && (d.Custom.No ?? "").Length == 6) return d.Custom.No;
            return d.Id.ToString("000");
        }

        /// <summary>
        /// units[q] の前で改行してよいか。閉じ括弧・句読点・小書きのかなは行頭に置かず、
        /// 開き括弧と数字は行末に置かない。
        /// </summary>
        static bool CanBreakBefore(List<(string txt, char last, bool breakable)> units, int q)
        {
            // Example: when the previous unit ends in a digit the answer is false whatever
            // follows; q = 0 or q past the end is also false.
            if (q <= 0 || q >= units.Count) return false;
            char prev = units[q - 1].last, next = units[q].last;
            if (KindOfChar(next) == CharKind.Close) return false;
            if (KindOfChar(prev) == CharKind.Open) return false;
            return !IsDigitChar(prev);
        }
    }
}
