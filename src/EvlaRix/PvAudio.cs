/*
 * Writes a tab-separated sound cue log for a recording, one line per event: the frame number, a
 * word (start, stop, vol, one or missing) and its arguments. Begin opens the log and End closes
 * it, first writing stop for every open track; On is true only in between, and OneShot, Start and
 * Tick do nothing while it is false. Each started AudioSource gets a Track with a numeric id.
 * Tick, run once per captured frame, closes tracks whose source is gone or idle and logs volume
 * changes. Clips are referred to by file path when one is known; otherwise their samples are
 * written once as a float WAV.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvlaRix
{
    /// <summary>
    /// サイト用の動画に入れる音の「台本」。
    /// 何の音・いつ・何秒から・どれだけの大きさで・いつ止めるを1行ずつ書き留める。
    /// </summary>
    public static class PvAudio
    {
        /// <summary>
        /// Index of the frame being captured, written at the start of every line; PvRecorder
        /// advances it.
        /// </summary>
        public static int Frame;
        /// <summary>読み込んだ音 → その音のファイル</summary>
        public static readonly Dictionary<AudioClip, string> ClipPath = new Dictionary<AudioClip, string>();
        /// <summary>鳴らす支度を済ませたときの鳴り出す時刻（dspTime）。鳴り出す前の音を書き留めるのに使う</summary>
        public static readonly Dictionary<AudioSource, double> Scheduled = new Dictionary<AudioSource, double>();

        private static StreamWriter w;
        private static readonly List<Track> tracks = new List<Track>();
        /// <summary>
        /// Maps a clip instance id to its dumped WAV path, or to null when dumping failed. Begin
        /// does not clear it, so each clip is dumped at most once per run.
        /// </summary>
        private static readonly Dictionary<int, string> dumped = new Dictionary<int, string>();
        private static string dumpDir;
        private static int nextId;

        public static bool On { get { return w != null; } }

        /// <summary>
        /// End runs first, so calling Begin twice closes the previous log with its stop lines.
        /// </summary>
        public static void Begin(string logPath, int fps)
        {
            End();
            // WAV dumps go into a subfolder beside the log file.
            dumpDir = Path.Combine(Path.GetDirectoryName(logPath), "_音");
            Directory.CreateDirectory(dumpDir);
            w = new StreamWriter(logPath, false, new UTF8Encoding(false));
            tracks.Clear();
            Frame = 0;
            // The first line records the frame rate that all later frame numbers refer to.
            w.WriteLine($"fps\t{fps}");
        }

        public static void End()
        {
            if (w == null) return;
            // 撮影が終わるときに鳴っていた音は終わったことにする
            foreach (var t in tracks) w.WriteLine(string.Format("{0}\tstop\t{1}", Frame, t.Id));
            tracks.Clear();
            w.Close();
            w = null;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark; up to five decimals with no trailing
        /// zeros, e.g. 0.125f → "0.125", 1f → "1".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lookup order: the given path if the file exists, the path BGM recorded for the clip, an
        /// earlier dump attempt, and finally a new dump. A null result makes the caller write a
        /// missing line.
        /// </summary>
        private static string Src(AudioClip c, string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
            if (c == null) return null;
            string p;
            if (ClipPath.TryGetValue(c, out p) && File.Exists(p)) return p;
            int id = c.GetInstanceID();
            string real;
            if (dumped.TryGetValue(id, out real)) return real;        // 一度試していたら書こうとしない
            real = null;
            try
            {
                // WAV（32ビット浮動小数）
                var d = new float[c.samples * c.channels];
                // If GetData fails, nothing is written and null is cached.
                if (c.GetData(d, 0))
                {
                    // Four bytes per float sample, e.g. 441000 frames × 2 channels → 3528000
                    // bytes.
                    int bytes = d.Length * 4;
                    // The instance id is masked to drop the sign bit, and each character not
                    // allowed in file names becomes an underscore, e.g. "a/b" → "a_b".
                    real = System.IO.Path.Combine(dumpDir, $"{id & int.MaxValue}_{string.Join("_", (c.name ?? "clip").Split(System.IO.Path.GetInvalidFileNameChars()))}.wav");
                    using (var wr = new BinaryWriter(File.Create(real)))
                    {
                        // The RIFF size is the data size plus the 36 header bytes after this
                        // field: 4 for WAVE, 8+16 for fmt, and 8 for the data header.
                        wr.Write(Encoding.ASCII.GetBytes("RIFF")); wr.Write(36 + bytes);
                        wr.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); wr.Write(16);
                        wr.Write((short)3);                      // 浮動小数
                        wr.Write((short)c.channels);
                        wr.Write(c.frequency);
                        // Byte rate and block align follow from 4 bytes per sample, e.g. 44100 Hz
                        // stereo → 352800 bytes/s and 8-byte blocks.
                        wr.Write(c.frequency * c.channels * 4);  // バイト/秒
                        wr.Write((short)(c.channels * 4));       // ブロック
                        wr.Write((short)32);
                        wr.Write(Encoding.ASCII.GetBytes("data")); wr.Write(bytes);
                        // バイト列として書き込む（数万サンプルを1個ずつ書かない）
                        var bb = new byte[bytes]; System.Buffer.BlockCopy(d, 0, bb, 0, bytes);
                        wr.Write(bb);
                    }
                }
            }
            catch (System.Exception e) { Debug.LogWarning("PV 音: " + e.Message); real = null; }
            dumped[id] = real;
            return real;
        }

        /// <summary>一度きりの音：どの音を・どの大きさで鳴らしたかを書く</summary>
        public static void OneShot(AudioClip c, string path, float vol)
        {
            if (w == null) return;
            // One-shot sounds get no Track and no stop line; only the frame, volume and file are
            // written.
            var psrc = Src(c, path);
            if (psrc == null) { w.WriteLine($"{Frame}\tmissing\t{c?.name}"); return; }
            w.WriteLine($"{Frame}\tone\t{F(vol)}\t{psrc}");
        }

        /// <summary>
        /// delay is the number of seconds until the clip sounds, and offset is the position in the
        /// clip to start from.
        /// </summary>
        public static void Start(AudioSource s, AudioClip c, string path, float delay, float offset, bool loop)
        {
            if (w == null || s == null) return;
            var psrc = Src(c, path);
            if (psrc == null) { w.WriteLine($"{Frame}\tmissing\t{c?.name}"); return; }
            // nextId is never reset, so track IDs stay unique across takes.
            // A source that is reused for another clip closes its earlier track first.
            for (int i = tracks.Count - 1; i >= 0; i--)
                if (tracks[i].S == s) { w.WriteLine($"{Frame}\tstop\t{tracks[i].Id}"); tracks.RemoveAt(i); }
            // Ids come from ++nextId, so the first track of a run is 1.
            var t = new Track { S = s, Id = ++nextId };
            tracks.Add(t);
            w.WriteLine(string.Format("{0}\tstart\t{1}\t{2}\t{3}\t{4}\t{5}",
                Frame, t.Id, F(delay), F(offset), loop ? 1 : 0, psrc));
            // Calling Tick right away writes the initial volume line, because a new Track's Vol of
            // -1 always differs from the real level.
            Tick();
        }

        public static void Tick()
        {
            if (w == null) return;
            for (int i = tracks.Count - 1; i >= 0; i--)
            {
                var t = tracks[i];
                // A destroyed AudioSource compares equal to null; its track, like that of a source
                // that is no longer playing or waiting to play, is closed with a stop line.
                if (t.S == null || (!t.S.isPlaying && !Scheduled.ContainsKey(t.S))) { w.WriteLine($"{Frame}\tstop\t{t.Id}"); tracks.RemoveAt(i); continue; }
                // Muted or disabled sources are logged as volume 0, so toggling BGM.Enabled shows
                // up as vol lines.
                float v = (t.S.mute || !t.S.enabled) ? 0f : t.S.volume;
                // Changes of 0.0005 or less are not logged; a line is written once the level has
                // moved past that from the last logged value.
                if (Mathf.Abs(v - t.Vol) > 0.0005f)
                {
                    t.Vol = v;
                    w.WriteLine($"{Frame}\tvol\t{t.Id}\t{F(v)}");
                }
            }
        }

        /// <summary>
        /// Vol is the last volume written, -1 until the first vol line.
        /// </summary>
        private class Track
        {
            public AudioSource S;
            public int Id;
            public float Vol = -1;
        }
    }
}
