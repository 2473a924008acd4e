/*
 * Records the screen for a short video. At the end of each frame it reads the screen as RGB bytes
 * and writes them to the standard input of an ffmpeg process encoding H.264, while PvAudio writes
 * the matching sound cue log. Begin sets Time.captureFramerate so that game time advances exactly
 * 1/Fps per captured frame, however slowly frames are really produced, and it registers the
 * sources already sounding. End stops capture, closes the log and the pipe, waits for ffmpeg and
 * returns a summary line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace EvlaRix
{
    /// <summary>
    /// 動作確認パネルの「撮る」：サイト用の短い動画を作る。
    /// 一度だけ速く動かして撮り、ffmpegで60fpsの動画にまとめる。
    /// 音は「いつ・どの音を・どれだけの大きさで」を台本に残し、絵といっしょにまとめる。
    /// </summary>
    public class PvRecorder : MonoBehaviour
    {
        public int Fps = 60;
        public static string Ffmpeg = "ffmpeg";

        private Process ff;
        private Stream vin;
        private Texture2D tex;
        private byte[] vbuf;
        private string tmpVideo;
        private int w, h;
        private float realStart;
        private Coroutine loop;

        public bool Recording { get; private set; }
        public int Frames { get; private set; }

        public void Begin(string path)
        {
            if (Recording) End();
            // Sizes are rounded down to even values, which yuv420p output requires, e.g. 1366×767
            // → 1366×766.
            w = Screen.width & ~1; h = Screen.height & ~1;
            // The texture is reused when the size has not changed.
            if (tex == null || tex.width != w || tex.height != h)
                tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            // The video goes to path + ".video.mp4" and the cue log to path + ".audio.txt".
            tmpVideo = path + ".video.mp4";
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // ffmpeg reads raw rgb24 frames of w×h at Fps from stdin; vflip is needed because
            // ReadPixels rows start at the bottom. Quotes in the output path are escaped.
            var psi = new ProcessStartInfo(Ffmpeg,
                $"-y -loglevel error -f rawvideo -pix_fmt rgb24 -s {w}x{h} -r {Fps} -i - " +
                $"-vf vflip -c:v libx264 -preset fast -crf 14 -pix_fmt yuv420p \"{tmpVideo.Replace("\"", "\\\"")}\"")
            { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
            ff = Process.Start(psi);
            vin = ff.StandardInput.BaseStream;

            // The log is opened before the loop below, so PvAudio.On is already true for those
            // Start calls.
            PvAudio.Begin(path + ".audio.txt", Fps);
            double nowD = AudioSettings.dspTime;
            foreach (var s in FindObjectsOfType<AudioSource>())
            {
                if (!s.isPlaying || s.clip == null) continue;
                // Example: a body scheduled 3.2 s ahead is logged with delay 3.2 and offset 0; an
                // intro already playing at 5.0 s is logged with delay 0 and offset 5.0.
                if (PvAudio.Scheduled.TryGetValue(s, out double sched) && sched > nowD)
                    // まだ鳴り始めの手前（前奏の後でループへ渡るとき）：残りを待たせる
                    PvAudio.Start(s, s.clip, null, (float)(sched - nowD), 0f, s.loop);
                else
                    // 鳴ってる途中だったもの：今の再生位置から
                    PvAudio.Start(s, s.clip, null, 0f, s.time, s.loop);
            }

            // From here each frame advances game time by 1/Fps, e.g. 1/60 s, even if the frame
            // takes longer in real time.
            Time.captureFramerate = Fps;
            Frames = 0;
            // Real time is kept separately to report how long capturing took.
            realStart = Time.realtimeSinceStartup;
            Recording = true;
            loop = StartCoroutine(Loop());
        }

        private IEnumerator Loop()
        {
            // The end of the frame comes after rendering, so ReadPixels sees the finished image.
            var eof = new WaitForEndOfFrame();
            while (Recording)
            {
                yield return eof;
                if (!Recording) break;
                // A failed capture is logged, and the loop continues with the next frame.
                try { Capture(); }
                catch (Exception e) { Debug.LogWarning("PV: " + e); }
            }
        }

        private void Capture()
        {
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            var data = tex.GetRawTextureData<byte>();       // CPU側に上がっている生データ（GPUから読み直さない）
            // The buffer is reused and reallocated only when the size changes.
            if (vbuf == null || vbuf.Length != data.Length) vbuf = new byte[data.Length];
            data.CopyTo(vbuf);
            vin.Write(vbuf, 0, vbuf.Length);
            // Tick is logged under this image's frame number; then Frame moves on, so sounds
            // started during the next frame get the next number. For example, the first capture
            // logs frame 0 and leaves Frame at 1.
            PvAudio.Frame = Frames;
            PvAudio.Tick();
            Frames++;
            PvAudio.Frame = Frames;
        }

        /// <summary>撮影を終えて止める。ここまでにかかった時間（撮る側の処理速度）を書き留めて返す。</summary>
        public string End()
        {
            // Returns null when not recording.
            if (!Recording) return null;
            Recording = false;
            if (loop != null) { StopCoroutine(loop); loop = null; }
            PvAudio.End();
            // Game time goes back to following real time.
            Time.captureFramerate = 0;
            float realDur = Time.realtimeSinceStartup - realStart;
            // Closing stdin tells ffmpeg the input has ended, so WaitForExit returns once the file
            // is finished.
            try { vin.Flush(); vin.Close(); } catch (Exception e) { Debug.LogWarning(e); }
            ff.WaitForExit();
            // A missing output file gives -1, which the KB figure shows as 0 after integer
            // division.
            long sz = File.Exists(tmpVideo) ? new FileInfo(tmpVideo).Length : -1;
            // The duration is frames divided by Fps, e.g. 300 frames at 60 → 5.0 s.
            return $"{Path.GetFileName(tmpVideo)}：{Frames}コマ（{(float)Frames / Fps:0.0}秒）" +
                   $"・撮るのにかかった時間 {realDur:0}秒・{sz / 1024}KB";
        }
    }
}
