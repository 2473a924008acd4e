/*
 * Plays background music from one object that survives scene loads: a key maps through Tracks to a
 * file stem, and each track is an optional intro clip followed by a looping body. Both clips are
 * scheduled on the DSP clock, so the body starts exactly when the intro ends. Loaded clips are
 * cached by file name, and failures are cached too, as null. Play hands off to a coroutine that
 * moves the current deck to old for a fade-out, loads both clips, then builds and fades in a new
 * deck; a request counter lets a later Play or Stop cancel a load in progress. Start times and
 * clip paths are passed to PvAudio for recordings.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace EvlaRix
{
    /// <summary>
    /// 音楽の管理：曲名のキー→ファイル一式（_intro・_loop）の対応と、再生・止める。
    /// 前奏のあと、ループ本体へ切れ目なくつなぐ。
    /// </summary>
    public class BGM : MonoBehaviour
    {
        // 曲のキー→ファイル名（_intro.ogg・_loop.ogg の前の部分）
        public static readonly Dictionary<string, string> Tracks = new Dictionary<string, string>
        {
            {"title","op_title"},{"menu","menu_jazz"},{"shop","maou_ethnic27"},{"story","maou_fantasy14"},{"mystery","Remotest-Liblary"},
            {"battle","ex_magus_night"},{"magus","ex_magus_night"},
            {"septet","Touhou_septet-YouFulca"},{"lockedgirl","Touhou_locked-girl_YouFulca"},
            {"lunadial","Touhou_Luna-dial_YouFulca"},{"climax","Touhou_UNowen-YouFulca"},
            {"sumizome","Touhou_Sumizome-YFintrocut"},{"festival","ex_hyakunensai"},
            {"flan","ex_jocho_fuantei"},{"reimu","kanpyo_eiyasyo"},{"alicehonki","ex_alice_honki"},
        };

        /// <summary>
        /// Selectable tracks with their display labels; the empty key means the default battle
        /// track, and PlayBattle treats it as unset.
        /// </summary>
        public static readonly (string key, string name)[] CharaChoices = new (string key, string name)[]
        {
            ("", "なし（ふつうの対戦の曲：メイガスナイト）"),
            ("flan", "Unknown～情緒不安定が治らないMIX"),
            ("reimu", "永夜の天に紅の巫女（干瓢碁）"),
            ("septet", "亡き王女の為のセプテット"),
            ("lockedgirl", "ラクトガール ～ 少女密室"),
            ("lunadial", "月時計 ～ ルナ・ダイアル"),
            ("climax", "U.N.オーエンは彼女なのか？"),
            ("sumizome", "幽雅に咲かせ、墨染の桜"),
            ("festival", "魔法少女達の百年祭"),
            ("mystery", "眠る記憶の図書館"),
            ("alicehonki", "VS本気アリス"),
        };

        public static string Name(string key)
        {
            // Linear search: Name("flan") returns the matching label, Name("") returns the fixed
            // label for no choice, and Name("battle") is absent from this list, so it falls
            // through and returns "battle".
            foreach (var (k, n) in CharaChoices) if (k == key) return k == "" ? "なし" : n;
            return key;   // 知らない曲はキーそのまま
        }

        /// <summary>対戦の曲の既定（メイガスナイト）</summary>
        public const string DefaultBattle = "ex_magus_night";
        /// <summary>音量（0.125＝1/8）</summary>
        public static float Volume = 0.125f;

        /// 音を鳴らすか（動作確認パネルの「音」）：オフなら曲をミュートする
        private static bool enabled_ = true;
        public static bool Enabled
        {
            get => enabled_;
            set
            {
                // Setting only mutes or unmutes both decks; the sources keep playing, so turning
                // sound back on resumes at the current position rather than restarting.
                enabled_ = value;
                if (inst != null) // 鳴っている曲もミュートで合わせる（曲は止めない）
                    foreach (var dk in new Deck[] { inst.cur, inst.old })
                        if (dk != null) dk.intro.mute = dk.loop.mute = !value;
            }
        }

        /// 再生役（シーンをまたいで残る1個だけ）
        private static BGM inst;
        /// <summary>
        /// Created on first access with DontDestroyOnLoad; Enabled and ApplyVolume read inst
        /// directly and do nothing until something has used I.
        /// </summary>
        public static BGM I
        {
            get
            {
                if (inst == null)
                {
                    var go = new GameObject("BGM");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<BGM>();
                }
                return inst;
            }
        }

        /// <summary>
        /// The deck that is fading in or playing; null after Stop and while PlayCo is loading the
        /// next track.
        /// </summary>
        private Deck cur;
        /// <summary>
        /// The deck fading out. Each hand-off kills the previous old first, so normally only the
        /// current deck and one fading deck hold AudioSources.
        /// </summary>
        private Deck old;

        public string Current => cur?.key;
        public bool Sounding => cur != null && (cur.intro.isPlaying || cur.loop.isPlaying);
        /// 鳴っている位置：前奏・待ち・ループ本体・止まっている
        public string Phase => cur != null && !cur.loop.isPlaying ? (cur.intro.isPlaying ? $"前奏（{cur.intro.time:0.0}秒）" : "待ち") : cur != null ? $"ループ部分（{cur.loop.time:0.0}秒）" : "止まっている";

        /// <summary>
        /// Two sources on the BGM object, plus the last volume set, which FadeOutCo starts from.
        /// </summary>
        private class Deck { public AudioSource intro, loop; public float vol; public string key; }
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Each call adds two new AudioSource components to this object; Kill removes them again
        /// with Destroy.
        /// </summary>
        private Deck NewDeck(string key)
        {
            var d = new Deck { key = key, intro = gameObject.AddComponent<AudioSource>(),
                               loop = gameObject.AddComponent<AudioSource>() };
            // Nothing may sound before PlayScheduled, and only the body loops; the intro plays
            // once.
            d.intro.playOnAwake = d.loop.playOnAwake = false;
            d.loop.loop = true;
            d.intro.mute = d.loop.mute = !enabled_;          // 音オフの状態で曲を鳴らし始めてもミュート効く
            return d;
        }
        /// <summary>
        /// vol is stored so that a fade-out begun in the middle of a fade-in starts from the level
        /// actually reached, not from Volume.
        /// </summary>
        private static void SetVol(Deck d, float v) { if (d == null) return; d.vol = v; d.intro.volume = v; d.loop.volume = v; }
        private static void Kill(Deck d)
        {
            if (d == null) return;
            // The null checks cover sources already destroyed by an earlier Kill of the same deck,
            // as happens when FadeOutCo finishes after its deck was cut.
            if (d.intro != null) { d.intro.Stop(); Destroy(d.intro); }
            if (d.loop != null) { d.loop.Stop(); Destroy(d.loop); }
        }

        /// <summary>
        /// Coroutine that fills clips[file]. Every outcome is cached, including a missing file or a
        /// failed request (stored as null), so a file that failed is not retried later.
        /// </summary>
        private IEnumerator Load(string file)
        {
            if (clips.ContainsKey(file)) yield break;
            var p = System.IO.Path.Combine(Plat.StreamingDir, "bgm", file);
            if (!File.Exists(p))
            {
                // 置き場になければResourcesから
                var ap = Resources.Load<AudioClip>("bgm/" + System.IO.Path.GetFileNameWithoutExtension(file));
                // The Resources path drops the extension, e.g. "bgm/name_loop" for
                // "name_loop.ogg".
                if (ap != null) { clips[file] = ap; yield break; }
                if (!file.EndsWith("_intro.ogg"))          // 前奏は無くてもよいので警告しない
                    Debug.LogWarning($"BGM が見つかりません: {p}");
                clips[file] = null; yield break;
            }
            // The file path is turned into a file URI for UnityWebRequest; with streamAudio set,
            // the clip can start before it is fully decoded.
            var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(p).AbsoluteUri, AudioType.OGGVORBIS);
            if (req.downloadHandler is DownloadHandlerAudioClip h) h.streamAudio = true;   // 読みながら鳴らす
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"BGM: {req.error}");
                clips[file] = null; req.Dispose(); yield break;
            }
            LoopProbe.Note("曲の読み込みが届いた " + file);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The path is recorded in PvAudio.ClipPath so a recording can refer to the ogg file
            // instead of dumping its samples.
            clips[file] = DownloadHandlerAudioClip.GetContent(req);
            if (clips[file] != null) PvAudio.ClipPath[clips[file]] = p;     // 撮るときの音の実体
            // Unlike on the failure path, the request is not disposed; it stays in the static
            // keepAlive table, keyed by file name.
            keepAlive[file] = req;                       // 読み込みの要求を手放さない
            LoopProbe.Note($"曲を作った {sw.ElapsedMilliseconds}ms 長さ{clips[file]?.length:0}秒 {clips[file]?.loadType}");
        }
        private static readonly Dictionary<string, UnityWebRequest> keepAlive = new Dictionary<string, UnityWebRequest>();

        /// <summary>keyを1曲鳴らす（前の曲はフェードアウト）</summary>
        public void Play(string key, float fadeIn = 1.2f, float fadeOut = 1.0f)
        {
            // Null or unknown keys return without touching the current track.
            if (key == null || !Tracks.ContainsKey(key)) return;  // 未知は沈黙
            // Only cur is compared. While a track loads, cur is null, so repeating the call starts
            // a second PlayCo, and the request check makes the first one quit after loading.
            if (cur != null && cur.key == key) return;            // 同じ曲：そのまま
            // ++request gives this call a ticket; any later Play or Stop raises the counter and
            // voids it.
            StartCoroutine(PlayCo(key, fadeIn, fadeOut, ++request));
        }
        private int request;

        private IEnumerator PlayCo(string key, float fadeIn, float fadeOut, int req)
        {
            if (cur != null)
            {
                // Any deck still fading out is cut at once, so only the latest outgoing track
                // fades.
                Kill(old); old = cur; cur = null;
                StartCoroutine(FadeOutCo(old, fadeOut));
            }
            // The file stem is read here, so PlayBattle and PlayFile must set the Tracks entry
            // before calling Play.
            string name = Tracks[key];
            yield return Load(name + "_intro.ogg");
            yield return Load(name + "_loop.ogg");
            if (req != request) yield break;                  // 支度の間に次の「鳴らせ」が来た：引き継がない
            var ci = clips[name + "_intro.ogg"];
            var cl = clips[name + "_loop.ogg"];
            // A missing intro is allowed (ci is null), but without a body nothing plays and cur
            // stays null.
            if (cl == null) yield break;                      // ループが無ければ鳴らさない
            // 鳴っている曲と同じなら、途中をもう一度引き継がない：直前のフェードアウトが終わっていなければ
            // 同じ曲がもう一重に鳴る重なり事故になる
            if (old != null && ((old.loop != null && (old.loop.clip == cl || old.loop.clip == ci))
                || (old.intro != null && (old.intro.clip == cl || (ci != null && old.intro.clip == ci)))))
            {
                // Example: PlayBattle restarts a battle file that is already playing, putting it
                // in old with a 0.5 s fade; because the new deck uses the same clip, the old deck
                // is cut here instead.
                Kill(old); old = null;
            }
            var d = NewDeck(key); cur = d;
            double t0 = AudioSettings.dspTime + 0.1;         // 少し先に予約して前奏→ループを切れ目なくつなぐ
            // start equals the dspTime at scheduling, so t0 - start is the delay given to PvAudio:
            // 0.1 for the intro, and 0.1 plus the intro length for the body.
            double start = t0 - 0.1;
            if (ci != null)
            {
                d.intro.clip = ci; d.intro.PlayScheduled(t0);
                PvAudio.Scheduled[d.intro] = t0;
                if (PvAudio.On) PvAudio.Start(d.intro, ci, null, (float)(t0 - start), 0f, false);
                // The length comes exactly from the sample count: an intro of 352800 samples at
                // 44100 Hz adds 8.0 s, so the body is scheduled 8.1 s from now.
                t0 += ci.samples / (double)ci.frequency;
            }
            d.loop.clip = cl; d.loop.PlayScheduled(t0);   // 本体はループで
            LoopProbe.Note("曲を鳴らし始めた " + key);
            PvAudio.Scheduled[d.loop] = t0;                  // 鳴り出す時刻を残す（撮り始めたときに使う）
            if (PvAudio.On) PvAudio.Start(d.loop, cl, null, (float)(t0 - start), 0f, true);
            Debug.Log($"BGM {key}：{name}（前奏 {(ci != null ? ci.length : 0f):0.0}秒・ループ {cl.length:0.0}秒）");
            // Volume is read every frame, so ApplyVolume during a fade-in takes effect at once.
            SetVol(d, 0);
            float t = Time.unscaledTime;
            // Quarter-sine fade: halfway through fadeIn the level is Volume × sin(π/4) ≈ 0.707 ×
            // Volume, about 0.088 for 0.125. The loop exits early if another Play or Stop replaces
            // cur.
            while (Time.unscaledTime - t < fadeIn && cur == d)
            { SetVol(d, Volume * Mathf.Sin((Time.unscaledTime - t) / fadeIn * Mathf.PI / 2f)); yield return null; }
            if (cur == d) SetVol(d, Volume);
        }

        /// <summary>
        /// Linear fade from the deck's last volume to 0 over t seconds of unscaled time, so it also
        /// runs when the time scale is 0. If the deck is killed meanwhile, its destroyed sources
        /// compare equal to null and the loop ends.
        /// </summary>
        private IEnumerator FadeOutCo(Deck d, float t)
        {
            float t0 = Time.unscaledTime, v = d.vol;
            while (Time.unscaledTime - t0 < t && d.intro != null)
            { SetVol(d, v * (1 - (Time.unscaledTime - t0) / t)); yield return null; }
            // A newer hand-off may already have replaced old, and that deck must be left alone.
            if (old == d) old = null;                         // まだ old ならここで外す
            Kill(d);
        }

        /// 対戦の曲（設定した曲を流す・無ければ DefaultBattle）
        public void PlayBattle(string trackKey = null)
        {
            // Moving the current battle deck to old makes cur null, so the Play call below is not
            // skipped by its same-key check and the battle track restarts with the newly chosen
            // file.
            if (cur != null && (cur.key == "battle" || cur.key == "climax")) // 鳴っている対戦の曲は止める
            { Kill(old); old = cur; cur = null; StartCoroutine(FadeOutCo(old, 0.5f)); }
            bool has = !string.IsNullOrEmpty(trackKey) && Tracks.ContainsKey(trackKey);
            // Example: PlayBattle("flan") points "battle" at the flan file; null, "" or an unknown
            // key restores DefaultBattle.
            Tracks["battle"] = has ? Tracks[trackKey] : DefaultBattle; // 設定した曲が無ければ既定の曲へ
            Play("battle", 1.2f, 1.0f);
        }
        /// <summary>指定のファイル1つ（_intro・_loop の前の名前）を今すぐに。試聴用</summary>
        public void PlayFile(string name)
        {
            // The raw stem becomes the "preview" entry; the same hand-off as in PlayBattle lets
            // the same key start again with a new file.
            Tracks["preview"] = name;
            if (cur != null && cur.key == "preview") { Kill(old); old = cur; cur = null; StartCoroutine(FadeOutCo(old, 0.3f)); }
            Play("preview", 0.3f, 0.5f);
        }
        /// <summary>
        /// Does nothing unless the current key is battle or climax.
        /// </summary>
        public void StopBattle(float fadeTime = 1.2f) { if (cur != null && (cur.key == "battle" || cur.key == "climax")) Stop(fadeTime); } // クライマックスの曲も止める

        /// 音量をすぐ反映する（動作確認パネル）
        public static void ApplyVolume()
        {
            // Only the current deck is set; a deck fading out keeps fading from its own level.
            if (inst == null || inst.cur == null) return;
            SetVol(inst.cur, Volume);
        }

        public void Stop(float fadeTime = 1.0f)
        {
            // The counter is raised before the null check, so a track that is still loading (cur
            // is null) is cancelled too.
            request++;                                         // 支度中の鳴らし始めも引き継がない
            if (cur == null) return;
            Kill(old); old = cur; cur = null;
            StartCoroutine(FadeOutCo(old, fadeTime));
        }
    }
}
