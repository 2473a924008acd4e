/*
 * Plays named sound effects. Init attaches a shared AudioSource and a coroutine host to a given
 * object, then starts a coroutine that merges se_map.txt into Map and loads every .wav in the se
 * folder into files, keyed by file name without extension. Play and PlayHandle resolve a name
 * through Map, then the atk_ rule, then the name itself, and stay silent while the clip is not
 * loaded. Play fires a one-shot on the shared source. PlayHandle instead adds its own AudioSource,
 * which a coroutine destroys once the clip has finished. FadeOut also runs on the same host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace EvlaRix {
    /// <summary>エフェクト音。StreamingAssets/se/*.wav と se_map.txt から読み、OneShot で鳴らす。
    /// マップに無い名前はそのままファイル名として探し、ファイルが無ければ何も鳴らさない</summary>
    public static class SFX {
        /// <summary>
        /// Null until Init. Every play path checks it, so calls made before Init are ignored
        /// silently.
        /// </summary>
        static AudioSource src;
        static Loader loader;
        public static bool Enabled = true;
        public static float Volume = 0.55f;

        /// <summary>共通ボタンの効果音：決定・戻るの2種</summary>
        public static string ButtonSound(string label) {
            // An empty label counts as decide. The words are matched as substrings, so a longer
            // label containing one of them also cancels.
            if (string.IsNullOrEmpty(label)) return "decide";
            if (label == "◀" || label == "×") return "cancel";
            foreach (string k in new[] { "戻る", "キャンセル", "閉じる", "やめる", "いいえ", "中止" })
                if (label.Contains(k)) return "cancel";
            return "decide";
        }

        // 名前 → WAVファイル名（se_map.txt で上書き・追加できる）
        static readonly Dictionary<string, string> Map = new Dictionary<string, string> {
            { "tick", "Assorted_SE01-22" },
            { "decide", "ui_decide" },
            { "cancel", "ui_cancel" },
            { "error", "ui_cancel" },
            { "splash", "se_wave_bounce" },          // 起動
            { "cursor", "ui_cursor" },               // カーソル移動
            { "deck_plus", "Assorted_SE01-19" }, { "deck_minus", "Assorted_SE01-17" }, { "deck_select", "Assorted_SE01-21" },
            { "chime", "Assorted_SE01-27" }, { "heal", "Assorted_SE01-28" },
            { "draw", "spb_flip" }, { "place", "spb_place" }, { "whoosh", "card_flip" }, { "swoosh", "card_flip" }, { "land", "spb_land" }, { "land_high", "spb_land" },
            { "grave", "card_place" }, { "shuffle", "spb_shuffle" }, { "master", "spb_master" }, { "cutin", "spb_cutin" }, { "thunder", "spb_thunder" }, { "crash", "spb_crash" },
            { "cutout", "spb_cutout" }, { "aura", "spb_aura" }, { "summon", "spb_place" }, { "activate", "spb_effect" }, { "declare", "spb_effect" }, { "declare2", "" },
            { "trigger", "lab_magic-attack-holy1" }, { "lastword", "lab_shakin1" }, { "taiko2", "lab_drum-japanese2" }, { "charge", "spb_charge" },
            { "chain", "Assorted_SE01-24" }, { "timestop", "spb_timestop" }, { "warp", "lab_magic-worp1" }, { "freeze", "spb_freeze" }, { "gap", "spb_gap" },
            { "counter", "Assorted_SE01-20" }, { "impact", "Assorted_SE01-11" }, { "damage", "" },
            { "attack", "spb_attack" }, { "direct", "lab_magic-electron4" }, { "destroy", "spb_destroy" }, { "block", "lab_magic-reflection1" }, { "shield_break", "spb_crash" },
            { "shatter", "spb_crash" }, { "banner", "spb_turn" }, { "duel_start", "spb_cutin" }, { "turn_opp", "spb_turn" }, { "turn_change", "spb_turnchange" },
            { "phase_main", "spb_phase" }, { "phase_attack", "spb_phase" }, { "phase_end", "spb_phase" },
            { "phase_opp_main", "spb_phase" }, { "phase_opp_attack", "spb_phase" }, { "phase_opp_end", "spb_phase" },
            { "graze", "Assorted_SE01-22" },   // かすった
            { "graze_out", "Assorted_SE01-27" },   // かすった出し切り
            // 決着演出
            { "finish_charge", "spb_charge" }, { "finish_stop", "lab_shakin1" },
            { "finish_burst", "lab_magic-attack-holy1" }, { "finish_seal", "lab_drum-japanese2" },
            { "win", "lab_levelup1" }, { "lose", "lab_curse-melody1" },
            { "coin", "lab_amount-display1" }, { "money", "lab_item-get1" }, { "rare", "lab_shine4" }, { "gift", "lab_bell1" }, { "koto", "lab_koto-glissando1" },
            { "text", "ui_cursor" },   // 会話送り
        };
        /// <summary>
        /// Filled asynchronously by LoadFiles, so sounds requested while loading is still under way
        /// are not played.
        /// </summary>
        static readonly Dictionary<string, AudioClip> files = new Dictionary<string, AudioClip>();
        // 自動テスト：鳴らした名前の記録
        public static readonly List<string> TestLog = new List<string>();

        static string Dir { get { return Path.Combine(Plat.StreamingDir, "se"); } }

        static IEnumerator LoadFiles() {
            // Without the folder nothing loads, and se_map.txt is not read either.
            if (!Directory.Exists(Dir)) yield break;
            string mapFile = Path.Combine(Dir, "se_map.txt");
            if (File.Exists(mapFile))
                foreach (string ln in File.ReadAllLines(mapFile)) {
                    var p = ln.Split('=');
                    // A line needs exactly one '='. Blank keys and keys starting with # are
                    // skipped. Later lines override earlier ones and the built-in entries; "hit =
                    // spb_hit" maps hit to spb_hit, while "a=b=c" is ignored.
                    if (p.Length == 2 && p[0].Trim().Length > 0 && !p[0].TrimStart().StartsWith("#")) Map[p[0].Trim()] = p[1].Trim();
                }
            foreach (string f in Directory.GetFiles(Dir, "*.wav")) {
                // Each path becomes a file URI, and the requests are awaited one at a time, so
                // loading spans several frames.
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(f).AbsoluteUri, AudioType.WAV)) {
                    yield return req.SendWebRequest();
                    // A failed file is logged and skipped, and the remaining files still load.
                    if (req.result != UnityWebRequest.Result.Success) {
                        Debug.LogWarning("SE: " + f + " " + req.error);
                        continue;
                    }
                    var c = DownloadHandlerAudioClip.GetContent(req);
                    if (c != null) files[Path.GetFileNameWithoutExtension(f)] = c;
                }
            }
            Debug.Log(string.Format("SE {0}個を読み込みました", files.Count));
        }

        public static void Init(GameObject host) {
            // A second Init does nothing, so the components are not added twice.
            if (src != null) return;
            src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            loader = host.AddComponent<Loader>();
            loader.StartCoroutine(LoadFiles());
        }

        // 攻撃の効果音（atk_*）→ ファイル名
        static string AttackFile(string name) {
            // Only names missing from Map reach this. Other names return null and are used
            // directly as file names. atk_x_2 plays spb_hit, while atk_x_1 gets "" and stays
            // silent.
            if (!name.StartsWith("atk_")) return null;
            if (!name.EndsWith("_2")) return "";      // _2 以外は鳴らさない
            return "spb_hit";
        }

        /// <summary>OneShot（呼んだ時に頭から鳴る）</summary>
        public static void Play(string name, float vol = 1f, float pitch = 1f) {
            // The test log is written before the Enabled and load checks, so it records requests
            // even when nothing is heard.
            if (App.I != null && App.I.AutoTest && name != null) TestLog.Add(Time.unscaledTime.ToString("0.00") + " " + name);
            if (!Enabled || src == null || name == null) return;
            string key;
            if (!Map.TryGetValue(name, out key)) key = AttackFile(name) ?? name;
            string file = key;
            AudioClip c;
            if (string.IsNullOrEmpty(file) || !files.TryGetValue(file, out c)) return;
            // ピッチは常に1に戻す
            src.pitch = 1f;
            // The effective volume is the global Volume times vol, so the defaults give 0.55.
            src.PlayOneShot(c, Volume * vol);
            if (PvAudio.On) PvAudio.OneShot(c, Path.Combine(Dir, file + ".wav"), Volume * vol);
        }

        /// <summary>再生中のハンドルを返す（途中から/終わりまで鳴らす用。演出の終端待ちに使う）</summary>
        public static AudioSource PlayHandle(string name, float vol = 1f, float startAt = 0f) {
            if (App.I != null && App.I.AutoTest && name != null) TestLog.Add(Time.unscaledTime.ToString("0.00") + " " + name);
            // Also requires loader, because the cleanup coroutine runs on it.
            if (!Enabled || src == null || name == null || loader == null) return null;
            string key;
            if (!Map.TryGetValue(name, out key)) key = AttackFile(name) ?? name;
            string file = key;
            AudioClip c;
            if (string.IsNullOrEmpty(file) || !files.TryGetValue(file, out c)) return null;
            // A separate source per handle lets the caller stop or fade this sound without
            // touching other sounds.
            var h = src.gameObject.AddComponent<AudioSource>();
            h.playOnAwake = false;
            h.clip = c;
            h.volume = Volume * vol;
            // A startAt outside (0, clip length) is ignored and playback starts from the
            // beginning.
            if (startAt > 0f && startAt < c.length) h.time = startAt;   // Playの前に置く
            h.Play();
            if (PvAudio.On) PvAudio.Start(h, c, Path.Combine(Dir, file + ".wav"), 0f, h.time, false);
            // The lifetime is the remaining length plus 0.2 s; a 3.0 s clip started at 1.0 is
            // destroyed after 2.2 s of real time. Callers holding the handle must expect it to
            // become null.
            loader.StartCoroutine(DestroyAfter(h, c.length - h.time + 0.2f));
            return h;
        }
        /// <summary>再生中を徐々に小さくして止める</summary>
        public static void FadeOut(AudioSource s, float sec) { if (s != null && loader != null) loader.StartCoroutine(FadeCo(s, sec)); }
        /// <summary>
        /// Lowers the volume linearly from its starting value to 0 over sec of unscaled time, then
        /// stops and removes the source. If sec is 0 or less, it stops at once. If the source
        /// disappears midway, the loop just ends.
        /// </summary>
        static IEnumerator FadeCo(AudioSource s, float sec) {
            float v0 = s != null ? s.volume : 0f, t0 = Time.unscaledTime;
            while (s != null && Time.unscaledTime - t0 < sec) {
                s.volume = v0 * (1f - (Time.unscaledTime - t0) / sec);
                yield return null;
            }
            if (s != null) { s.Stop(); UnityEngine.Object.Destroy(s); }
        }
        static IEnumerator DestroyAfter(AudioSource s, float sec) {
            // Real-time waiting keeps the cleanup on schedule regardless of time scale.
            yield return new WaitForSecondsRealtime(sec);
            if (s != null) UnityEngine.Object.Destroy(s);
        }

        /// <summary>
        /// Exists only to host coroutines from this static class.
        /// </summary>
        class Loader : MonoBehaviour { }

        /// <summary>map中の欠けWAV名を返す（監査用）</summary>
        public static List<string> Missing() {
            var l = new List<string>();
            // Any entry whose file is not loaded is listed as name=file, including entries
            // deliberately left empty.
            foreach (var kv in Map) if (!files.ContainsKey(kv.Value)) l.Add(kv.Key + "=" + kv.Value);
            return l;
        }
        public static int Loaded { get { return files.Count; } }
    }
}
