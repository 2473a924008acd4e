/*
 * Runs nested coroutines by hand on an explicit stack. A yielded IEnumerator is pushed and entered
 * at once, and a finished one is popped so its parent resumes in the same call. Any other yielded
 * value ends the current step. RunAll repeats steps until the stack empties and never waits on
 * what was yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace EvlaRix
{
    /// <summary>
    /// IEnumerator のステップ実行機。
    /// </summary>
    public static class Staged
    {
        public static bool Diag;
        public static Stack<IEnumerator> Start(IEnumerator e) {
            var st = new Stack<IEnumerator>();
            st.Push(e);
            return st;
        }

        public static bool Step(Stack<IEnumerator> st) {
            while (st.Count > 0) {
                var it = st.Peek();
                bool more;
                var ns = Diag ? Where(it) : null;
                int g1 = Diag ? GC.CollectionCount(0) : 0;
                var sw = Diag ? System.Diagnostics.Stopwatch.StartNew() : null;
                try { more = it.MoveNext(); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning(ex); st.Clear(); return false; }
                // With Diag on, each MoveNext taking over 10 ms is appended as location:ms, marked
                // (gc) when a gen-0 collection happened during it.
                if (sw != null && sw.Elapsed.TotalMilliseconds > 10) DiagLong += $"{ns}:{sw.Elapsed.TotalMilliseconds:F0}{(GC.CollectionCount(0) != g1 ? "(gc)" : "")} ";
                if (!more) { st.Pop(); continue; }
                if (it.Current is IEnumerator child) { st.Push(child); continue; }
                return true; // このフレームの段は済んだ。待つので抜ける
            }
            return false; // 全段完了
        }

        static string Where(IEnumerator e) {               // いま止んでいる場所
            var t = e.GetType();
            var f = t.GetField("<>1__state", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Combined with the state field this gives, for example, Run#3, or just the name when
            // no such field exists.
            var name = t.Name; int i = name.IndexOf('<'), j = name.IndexOf('>');   // 合成型名 <Run>d__6 → Run
            if (i >= 0 && j > i) name = name.Substring(i + 1, j - i - 1);
            return f != null ? $"{name}#{f.GetValue(e)}" : name;
        }

        public static string DiagLong = "";
        public static bool InRunAll;

        public static void RunAll(IEnumerator e) {
            // The previous flag is restored afterwards, so a nested RunAll does not clear the
            // outer one's flag.
            bool prev = InRunAll; InRunAll = true;
            try {
                var st = Start(e);
                while (Step(st)) { }
            } finally { InRunAll = prev; }
        }
    }
}
