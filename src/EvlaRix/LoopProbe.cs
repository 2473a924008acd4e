/*
 * Measures how long Unity's main-loop stages take. Install wraps every top-level phase so that a
 * Mark runs before each child system and at the phase's end, and puts FrameBegin first in the
 * loop. While On is true, Mark stores timestamps. FrameBegin turns them into per-stage times, adds
 * a line to Log for slow frames, and then resets for the next frame. Log only ever grows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.LowLevel;

namespace EvlaRix
{
    /// <summary>
    /// 処理の感触。
    /// メインループに目印を差し込んで、何フレームかかったか、どの工程が長かったかを Log に残す。
    /// On が false のときは記録しない。Install で差し込み、On を切り替えて測る。
    /// </summary>
    public static class LoopProbe
    {
        public static bool On;
        /// <summary>
        /// LogFonts adds font texture rebuild events to Log, and only while On is also true.
        /// </summary>
        public static bool LogFonts;
        public static string Log = "";

        /// <summary>
        /// Each entry is the name of the stage about to run and the stopwatch time in milliseconds.
        /// </summary>
        private static readonly List<(string, double)> marks = new List<(string, double)>(256);
        private static readonly Stopwatch sw = Stopwatch.StartNew();
        private static double frameStart = -1;
        private static bool installed;
        private static int frame, gcSeen;

        public static void Install()
        {
            // The guard stops a second call from wrapping the loop twice or adding a second font
            // handler.
            if (installed) return;
            installed = true;
            Font.textureRebuilt += f => { if (On && LogFonts) Log += $"\n  [font f{frame} {f?.name} {(f != null && f.material != null && f.material.mainTexture != null ? f.material.mainTexture.width + "x" + f.material.mainTexture.height : "")}]"; };
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            var rootSubs = root.subSystemList.ToList();
            for (int s = 0; s < rootSubs.Count; s++)
            {
                PlayerLoopSystem sub = rootSubs[s];
                if (sub.subSystemList == null) continue;
                var list = new List<PlayerLoopSystem>();
                foreach (PlayerLoopSystem child in sub.subSystemList)
                {
                    string name = sub.type?.Name + "." + child.type?.Name;
                    // The mark runs just before the child and carries its name, so the time until
                    // the next mark is counted as that child's time.
                    list.Add(new PlayerLoopSystem { type = typeof(LoopProbe), updateDelegate = () => Mark(name) });
                    list.Add(child);
                }
                string endName = sub.type?.Name + "(end)";
                list.Add(new PlayerLoopSystem { type = typeof(LoopProbe), updateDelegate = () => Mark(endName) });
                sub.subSystemList = list.ToArray();
                rootSubs[s] = sub;
            }
            // Placing FrameBegin at index 0 makes it run before every other stage, so it marks the
            // frame boundary.
            rootSubs.Insert(0, new PlayerLoopSystem { type = typeof(LoopProbe), updateDelegate = FrameBegin });
            root.subSystemList = rootSubs.ToArray();
            PlayerLoop.SetPlayerLoop(root);
        }

        public static void Note(string what) { if (On) Log += $"\n  [note f{frame} {what}]"; }

        private static void Mark(string next)
        {
            if (!On) return;
            marks.Add((next, sw.Elapsed.TotalMilliseconds));
        }

        private static void FrameBegin()
        {
            double now = sw.Elapsed.TotalMilliseconds;
            // Only frames longer than 70 ms are logged. The first frame is skipped because
            // frameStart starts at -1.
            if (On && frameStart >= 0 && now - frameStart > 70 && marks.Count > 0)
            {
                var spans = new List<(string name, double at)>();
                double prev = frameStart;
                string prevName = "(frame start)";
                // Each interval is credited to the mark that opened it. With frameStart 0, marks
                // (A,10) and (B,30), and now 50, the spans are (frame start)=10, A=20 and B=20.
                foreach ((string name, double at) in marks)
                {
                    spans.Add((prevName, at - prev));
                    prev = at;
                    prevName = name;
                }
                spans.Add((prevName, now - prev));
                int gc = System.GC.CollectionCount(0);
                // Only the six longest spans over 8 ms are listed, and gc+ is the number of gen-0
                // collections since the previous frame began.
                Log += $"\n  [loop f{frame} {now - frameStart:F0}ms gc+{gc - gcSeen}] " +
                    string.Join(", ", spans.Where(x => x.at > 8).OrderByDescending(x => x.at).Take(6).Select(x => $"{x.name}={x.at:F0}"));
            }
            // The reset runs every frame whether or not On is set, so turning On on starts from a
            // clean frame.
            marks.Clear();
            gcSeen = System.GC.CollectionCount(0);
            frameStart = now;
            frame++;
        }
    }
}
