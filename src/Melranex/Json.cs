/*
 * A small JSON reader and writer over plain .NET objects. Parse walks the string with one shared
 * index and builds Dictionary<string, object> for objects, List<object> for arrays, and string,
 * bool, null or double for the other values. Write maps those shapes back, also accepts int and
 * any IEnumerable, and writes other values with ToString. The colon and closing brackets are
 * stepped over by position, not matched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Melranex
{
    public static class Json
    {
        public static object Parse(string s)
        {
            int i = 0;
            // The index is passed by reference through every helper, so each one consumes exactly
            // its own text; anything after the first value is ignored.
            return ParseValue(s, ref i);
        }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object ParseValue(string s, ref int i)
        {
            Ws(s, ref i);
            // An empty or all-whitespace input makes this read fail with IndexOutOfRangeException.
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
                // An empty object returns here, so the loop below runs only when a key is present.
                if (s[i] == '}') { i++; return d; }
                for (; ; )
                {
                    Ws(s, ref i);
                    string k = ParseString(s, ref i);
                    // The single character after the key, expected to be the colon, is skipped.
                    Ws(s, ref i); i++;
                    // A repeated key overwrites its earlier value.
                    d[k] = ParseValue(s, ref i);
                    Ws(s, ref i);
                    // Any character other than a comma ends the object, and the step after the
                    // loop moves past it as the closing brace.
                    if (s[i] != ',') break;
                    i++;
                }
                i++; // }
                return d;
            }
            if (c == '[')
            {
                var l = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                // Arrays follow the same comma rule as objects.
                for (; ; ) { l.Add(ParseValue(s, ref i)); Ws(s, ref i); if (s[i] != ',') break; i++; }
                i++;
                return l;
            }
            if (c == '"') return ParseString(s, ref i);
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
        }
        static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (s[i] != '"')
            {
                if (s[i] == '\\')
                {
                    i++;
                    switch (s[i])
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                        // Escapes such as \" and \\ append the escaped character itself.
                        default: sb.Append(s[i]); break;
                    }
                    i++;
                }
                else sb.Append(s[i++]);
            }
            // Steps past the closing quote.
            i++;
            return sb.ToString();
        }

        public static string Write(object o)
        {
            var sb = new StringBuilder();
            WriteValue(sb, o);
            return sb.ToString();
        }
        static void WriteValue(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string s)
            {
                sb.Append('"');
                foreach (char c in s)
                {
                    if (c == '"') sb.Append("\\\"");
                    else if (c == '\\') sb.Append("\\\\");
                    else if (c == '\n') sb.Append("\\n");
                    else if (c == '\r') sb.Append("\\r");
                    else if (c == '\t') sb.Append("\\t");
                    else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
                return;
            }
            if (o is bool b) { sb.Append(b ? "true" : "false"); return; }
            // An int written here is parsed back as a double.
            if (o is int i) { sb.Append(i); return; }
            if (o is double d) { sb.Append(d.ToString(CultureInfo.InvariantCulture)); return; }
            // This check must come before IEnumerable, because a dictionary is also enumerable and
            // would otherwise be written as an array of pairs.
            if (o is IDictionary<string, object> dict)
            {
                sb.Append('{');
                bool first = true;
                foreach (var kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, kv.Key); sb.Append(':'); WriteValue(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            // Strings are matched earlier, which matters because string is also IEnumerable and
            // would otherwise be written as an array.
            if (o is IEnumerable e)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in e) { if (!first) sb.Append(','); first = false; WriteValue(sb, x); }
                sb.Append(']');
                return;
            }
            // Any other type, such as long or an enum, is written as its ToString text without
            // quotes.
            sb.Append(o.ToString());
        }
    }
}
