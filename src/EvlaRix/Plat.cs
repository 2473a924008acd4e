using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

namespace EvlaRix
{
    /// <summary>
    /// 動かす先で違う所を1か所に集める。<para/>
    /// 置き場のパス、スマホ（Android）でアプリの中に畳まれた素材の取り出し、ポインタのボタンの見分け。
    /// </summary>
    public static class Plat
    {
        public const bool Mobile =
#if UNITY_ANDROID
            true;
#else
            false;
#endif

        static string streamingDir, gameDir, dataDir;

        /// <summary>畳まれた置き場（データと本体）。</summary>
        public static string StreamingDir => streamingDir ?? (streamingDir = Application.streamingAssetsPath);

        /// <summary>遊ぶ人が素材を入れたり変えたりする置き場（game.exe のとなり。）</summary>
        public static string GameDir => gameDir ?? (gameDir = Path.GetFullPath(Path.Combine(Application.dataPath, "..")));

        /// <summary>走る用の素材の置き場。エディタでは別の所（GameDir/EditorData）。</summary>
        public static string DataDir => dataDir ?? (dataDir =
            Application.isEditor ? Path.Combine(GameDir, "EditorData")
                                 : Path.GetFullPath(Application.dataPath));

        public static string JsonDir => Path.Combine(DataDir, "json");

        const string ManifestName = "android_manifest.txt";
        public const float LongPressSec = 0.45f;   // ダイアログの閉じる長押し（秒）

        // ---------------- 素材の取り出し（Android の）----------------

        static string MarkerPath => Path.Combine(Application.persistentDataPath, "extracted.txt");

        static IEnumerator Fetch(string rel, Action<byte[]> done)
        {
            string u = Path.Combine(Application.streamingAssetsPath, rel).Replace('\\', '/');
            using (var req = UnityWebRequest.Get(u))
            {
                yield return req.SendWebRequest();
                done(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.data : null);
            }
        }

        static string Info(string path)
        {
            var fi = new FileInfo(path);
            return fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// 起動のときに1回。進み方:
        /// <c>progress(0～1, 今取り出しているファイル)</c> を逐次、終わったら <c>onDone(null)</c>、
        /// 失敗したら <c>onDone(そのわけ)</c>。<para/>
        /// 素材の一覧を引いて、前回取り出した一覧と違えば全部取り出し直す。遊ぶ側が変えた
        /// game/ の素材は、上書きする前に控えに残す。印のファイルには1行目に一覧の見出し（取り出せない素材があれば空）、
        /// 2行目からは取り出した素材の明細を残す。
        /// </summary>
        public static IEnumerator Prepare(Action<float, string> progress, Action<string> onDone)
        {
            if (!Mobile)
            {
                // パソコン版では取り出しはいらない
                onDone(null);
                yield break;
            }
            byte[] mb = null;
            yield return Fetch(ManifestName, d => mb = d);
            if (mb == null) { onDone("データの一覧が見つかりません"); yield break; }
            var lines = Encoding.UTF8.GetString(mb).Replace("\r", "")
                                 .Split('\n').Where(l => l.Length > 0).ToList();
            string manifest = lines[0];
            List<string> files = lines.Skip(1).ToList();

            string stored = null;
            var storedInfo = new Dictionary<string, string>();
            try
            {
                if (File.Exists(MarkerPath))
                {
                    var old = File.ReadAllLines(MarkerPath);
                    if (old.Length > 0) stored = old[0];
                    foreach (string l in old.Skip(1))
                    {
                        int tab = l.IndexOf('\t');
                        if (tab > 0) storedInfo[l.Substring(0, tab)] = l.Substring(tab + 1);
                    }
                }
            }
            catch { }

            // 前回と同じ一覧を取り出し済みなら、取り出し直さない
            if (stored == manifest && files.All(f => File.Exists(Path.Combine(Application.persistentDataPath, f)))) { onDone(null); yield break; }

            // 変えた分は控えに残す
            string backupDir = Path.Combine(Application.persistentDataPath, "スマホで変えた分の控え_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            int backed = 0;
            int failed = 0;
            var done = new List<string>();

            for (int i = 0; i < files.Count; i++)
            {
                string rel = files[i];
                progress((float)i / files.Count, rel);
                byte[] data = null;
                yield return Fetch(rel, d => data = d);
                if (data == null) { Debug.LogWarning($"取り出せません: {rel}"); failed++; if (storedInfo.TryGetValue(rel, out var prev)) done.Add(rel + "\t" + prev); continue; }
                string dest = Path.Combine(Application.persistentDataPath, rel);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    if (rel.StartsWith("game/") && File.Exists(dest) && storedInfo.TryGetValue(rel, out var was) && was != Info(dest))
                    {
                        // 前回取り出したときの明細と違うなら、遊ぶ側が変えた分。控えに残す
                        string bk = Path.Combine(backupDir, rel.Substring(5));
                        Directory.CreateDirectory(Path.GetDirectoryName(bk));
                        File.Copy(dest, bk, true); backed++;
                    }
                    // 前回の明細にない素材も、前に取り出した記録があれば控えに残す
                    else if (rel.StartsWith("game/") && File.Exists(dest) && !storedInfo.ContainsKey(rel) && stored != null)
                    {
                        string bk = Path.Combine(backupDir, rel.Substring(5));
                        Directory.CreateDirectory(Path.GetDirectoryName(bk));
                        File.Copy(dest, bk, true); backed++;
                    }
                    File.WriteAllBytes(dest, data);
                    if (rel.StartsWith("game/")) done.Add(rel + "\t" + Info(dest));
                }
                catch (Exception e) { Debug.LogWarning($"取り出せません: {rel} {e.Message}"); failed++; }
                if (i % 8 == 7) yield return null;
            }
            try { File.WriteAllLines(MarkerPath, new[] { failed > 0 ? "" : manifest }.Concat(done)); }
            catch (Exception e) { Debug.LogWarning(e); }
            progress(1f, "");
            if (backed > 0) Debug.Log($"スマホで変えたデータ {backed} 個を控えに残しました: {backupDir}");
            onDone(null);
        }

        // ---------------- ポインタ ----------------
        public static bool IsRight(PointerEventData e) => e.button == PointerEventData.InputButton.Right;
        public static bool IsLeft(PointerEventData e) => e.button == PointerEventData.InputButton.Left && !IsRight(e);
    }
}
