/*
 * Parses ruby markup into text and reading segments, and keeps a static dictionary from words to
 * one reading per character. LoadWords and Learn fill Words, and Guess uses it to give plain text
 * readings by the longest match. Strip and Has are wrappers over Parse, and Kana converts katakana
 * to hiragana.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melranex
{
    // ルビ記法。|字《よみ》 と、直前の漢字列にかかる 字《よみ》 を読む。
    public static class Ruby
    {
        // 語 → 字ごとのよみ。
        public static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>();

        /// <summary>
        /// Adds or overwrites entries without clearing; entries whose reading count differs from
        /// the word length are skipped, and non-string readings become "".
        /// </summary>
        public static void LoadWords(string json)
        {
            var o = (Dictionary<string, object>)Json.Parse(json);
            foreach (var p in (Dictionary<string, object>)o["words"])
                if (p.Value is List<object> a && a.Count == p.Key.Length)
                    Words[p.Key] = a.Select(x => x as string ?? "").ToArray();
        }

        /// <summary>
        /// Covers the CJK Unified Ideographs block and Extension A, plus three marks that act as
        /// part of kanji words.
        /// </summary>
        public static bool IsKanji(char c) =>
            (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || c == '々' || c == '〆' || c == 'ヶ';

        // 戻り値は (字, よみ)。よみが null のときはルビなし。
        public static List<(string Text, string Read)> Parse(string s)
        {
            var runs = new List<(string, string)>();
            if (string.IsNullOrEmpty(s)) return runs;
            var run = new StringBuilder();
            int anchor = -1;       // |字《よみ》 の | の位置（run の中）
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Either width of bar sets the start of the base at the current end of run, and a
                // later bar replaces an earlier one.
                if (ch == '|' || ch == '｜') { anchor = run.Length; continue; }
                if (ch != '《') { run.Append(ch); continue; }
                int end = s.IndexOf('》', i + 1);
                // An opening bracket with no closing one is kept as ordinary text.
                if (end < 0) { run.Append(ch); continue; }
                string read = s.Substring(i + 1, end - i - 1);
                // With no bar, the base extends back over the kanji just before the bracket:
                // "の漢字《かんじ》" gives ("の", null) and ("漢字", "かんじ").
                int from = anchor >= 0 ? anchor : run.Length;
                if (anchor < 0)
                    while (from > 0 && IsKanji(run[from - 1])) from--;
                // If the base would be empty, e.g. a bracket after kana, the reading is dropped
                // and run keeps growing.
                if (from < run.Length)
                {
                    if (from > 0) runs.Add((run.ToString(0, from), null));
                    runs.Add((run.ToString(from, run.Length - from), read));
                    run.Clear();
                }
                anchor = -1;
                i = end;
            }
            // Remaining text becomes a final segment without a reading.
            if (run.Length > 0) runs.Add((run.ToString(), null));
            return runs;
        }

        /// <summary>
        /// A null input gives "", and any other input returns the bases with their readings
        /// removed.
        /// </summary>
        public static string Strip(string s) =>
            string.IsNullOrEmpty(s) ? (s ?? "") : string.Concat(Parse(s).Select(p => p.Text));

        public static bool Has(string s) =>
            !string.IsNullOrEmpty(s) && Parse(s).Any(p => p.Read != null);

        // ルビ付きの文から語のよみを覚える。一字ずつのルビが続けば二字以上の語として、
        // 複数字にかかるルビはその語として残す。
        public static void Learn(string markup)
        {
            // Text without any ruby leaves Words unchanged.
            if (!Has(markup)) return;
            var run = new StringBuilder();
            var reads = new List<string>();
            void Flush()
            {
                // Stores every substring of two or more characters: "西行寺" read as さい, ぎょう, じ
                // stores "西行", "西行寺" and "行寺", but no single characters.
                for (int i = 0; i < run.Length; i++)
                    for (int j = i + 2; j <= run.Length; j++)
                        Words[run.ToString(i, j - i)] = reads.Skip(i).Take(j - i).ToArray();
                run.Clear(); reads.Clear();
            }
            foreach (var (text, read) in Parse(markup))
            {
                // Only single-kanji annotations extend the current run; anything else ends it.
                if (read != null && text.Length == 1 && IsKanji(text[0]))
                { run.Append(text); reads.Add(read); }
                else
                {
                    Flush();
                    // The whole reading goes on the first character and "" on the rest, e.g. "今日"
                    // gives ["きょう", ""], so the array length still matches the word length.
                    if (read != null && text.Length > 1)
                        Words[text] = new[] { read }.Concat(Enumerable.Repeat("", text.Length - 1)).ToArray();
                }
            }
            Flush();
        }

        /// <summary>
        /// Returns one slot per character of plain: null where no word matched, otherwise the
        /// dictionary reading.
        /// </summary>
        public static string[] Guess(string plain)
        {
            var reads = new string[plain.Length];
            int i = 0;
            while (i < plain.Length)
            {
                if (!IsKanji(plain[i])) { i++; continue; }
                int len = 0; string[] hit = null;
                // Tries the longest candidate first, at most 10 characters, so a stored longer
                // word wins over its prefixes.
                for (int n = Math.Min(10, plain.Length - i); n >= 1; n--)
                    if (Words.TryGetValue(plain.Substring(i, n), out string[] a)) { len = n; hit = a; break; }
                if (len == 0) { i++; continue; }
                for (int k = 0; k < len; k++)
                    if (IsKanji(plain[i + k])) reads[i + k] = hit[k] ?? "";
                i += len;
            }
            return reads;
        }

        // カタカナをひらがなにして、ひらがなと長音だけ残す。
        public static string Kana(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch0 in s ?? "")
            {
                // Katakana from ァ to ヶ sit 0x60 above hiragana, so "マリサ" becomes "まりさ"; every
                // other character except the long-vowel mark is dropped.
                char ch = ch0 >= 'ァ' && ch0 <= 'ヶ' ? (char)(ch0 - 0x60) : ch0;
                if ((ch >= 'ぁ' && ch <= 'ゖ') || ch == 'ー') sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
