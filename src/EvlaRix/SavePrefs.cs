/*
 * Key–value settings store kept in settings.json. The dictionary loads lazily on first access, and
 * every change rewrites the whole file immediately. All public accessors lock one shared object,
 * so calls from different threads do not interleave. Integers are stored as double, which is the
 * form GetInt reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;

namespace EvlaRix {
    /// <summary>PlayerPrefs の代わり。保存先フォルダの settings.json に JSON で書く</summary>
    public static class SavePrefs {
        static readonly object sync = new object();
        static Dictionary<string, object> data;

        static string FilePath { get { return SaveData.PathOf("settings.json"); } }

        /// <summary>
        /// A missing, unreadable or non-object file leaves an empty dictionary. That result is
        /// cached, so the file is not read again, and the next write replaces it.
        /// </summary>
        static Dictionary<string, object> D {
            get {
                if (data != null) return data;
                data = new Dictionary<string, object>();
                try {
                    if (File.Exists(FilePath)) {
                        var d = Json.Parse(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                        if (d != null) data = d;
                    }
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("settings.json: " + e.Message); }
                return data;
            }
        }

        public static bool HasKey(string key) { lock (sync) { return D.ContainsKey(key); } }

        public static int GetInt(string key, int def = 0) {
            lock (sync) {
                object v; if (!D.TryGetValue(key, out v)) return def;
                // Doubles are truncated. A string such as "42" is parsed as a fallback, and
                // anything else returns def.
                if (v is double) return (int)(double)v;
                string s = v as string; int n;
                return s != null && int.TryParse(s, out n) ? n : def;
            }
        }

        public static string GetString(string key, string def = "") {
            // A non-string value returns def rather than being converted.
            lock (sync) { object v; return D.TryGetValue(key, out v) && v is string ? (string)v : def; }
        }

        public static void SetInt(string key, int v) { lock (sync) { D[key] = (double)v; Write(); } }
        public static void SetString(string key, string v) { lock (sync) { D[key] = v ?? ""; Write(); } }
        /// <summary>
        /// Writes only when the key actually existed.
        /// </summary>
        public static void DeleteKey(string key) { lock (sync) { if (D.Remove(key)) Write(); } }

        /// <summary>即時に書くので、明示の Flush は不要（PlayerPrefs.Save の代わりの空振り）</summary>
        public static void Save() { }

        static void Write() {
            // During autotest, changes stay in memory only.
            if (SaveData.ReadOnly) return;
            try {
                string tmp = FilePath + ".tmp";
                // Keys are sorted ordinally, so the file content stays stable. Writing to .tmp and
                // then replacing means an interrupted write leaves the previous file intact.
                // File.Replace needs an existing target, hence Move on the first write.
                File.WriteAllText(tmp, Json.Write(D.OrderBy(kv => kv.Key, System.StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value)));
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("settings.json: " + e.Message); }
        }
    }
}
