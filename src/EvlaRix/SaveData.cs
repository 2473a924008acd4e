/*
 * Resolves the save folder under Plat.GameDir and decides once per process whether writing is
 * disabled, caching both results in static fields on first access.
 */
using System;
using System.IO;

namespace EvlaRix {
    /// <summary>セーブの保存先（端末の中だけに残す）</summary>
    public static class SaveData {
        /// <summary>
        /// readOnly holds "1" or "0", so null can mean not yet checked.
        /// </summary>
        static string dir, readOnly;

        /// <summary>保存先フォルダ。無ければ作る</summary>
        public static string Dir {
            get {
                if (dir != null) return dir;
                dir = Path.Combine(Plat.GameDir, "save");
                // In read-only mode the folder is not created, but the path is still returned. A
                // creation failure is only logged, so the returned folder may not exist.
                if (!ReadOnly) {
                    try { Directory.CreateDirectory(dir); } catch (Exception e) { UnityEngine.Debug.LogWarning("save: " + e.Message); }
                }
                return dir;
            }
        }

        /// <summary>ファイル名から保存先のフルパス</summary>
        public static string PathOf(string file) { return Path.Combine(Dir, file); }

        /// <summary>自動テスト（-autotest）中は書き込まない</summary>
        public static bool ReadOnly {
            get {
                // Needs an exact "-autotest" argument; the check runs once and is cached.
                if (readOnly == null) readOnly = Array.IndexOf(Environment.GetCommandLineArgs(), "-autotest") >= 0 ? "1" : "0";
                return readOnly == "1";
            }
        }
    }
}
