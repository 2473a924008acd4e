/*
 * Coordinates Unity's garbage collector during loading: nested Begin/End calls keep collection
 * manual, and Tick runs a time-sliced incremental collection while loading or while an assist is
 * held.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Scripting;

namespace EvlaRix
{
    public static class LoadingGc
    {
        static int depth, assist;
        public static bool Active { get { return depth > 0; } }
        public static void Begin() {
            // Only the first Begin switches to manual, and only the matching last End re-enables
            // it; extra End calls are ignored.
            if (depth++ == 0) { try { GarbageCollector.GCMode = GarbageCollector.Mode.Manual; } catch { } }
        }
        public static void Tick() {
            // Slices are in nanoseconds: 1.5 ms while loading and 2.5 ms for assist alone.
            if (Active || assist > 0) { try { GarbageCollector.CollectIncremental(Active ? 1500000UL : 2500000UL); } catch { } }
        }
        public static void BeginAssist() { assist++; }
        public static void EndAssist() { if (assist > 0) assist--; }
        public static void End() {
            if (depth <= 0) return;
            if (--depth == 0) { try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; } catch { } }
        }
        public static void Reset() {
            assist = 0;
            // Forcing depth to 1 lets a single End restore normal collection however many Begins
            // were open.
            if (depth > 0) { depth = 1; End(); }
        }
        public static IEnumerator Finish(float limit = 1.5f) {
            float t0 = Time.realtimeSinceStartup;
            while (GarbageCollector.CollectIncremental(3000000) && Time.realtimeSinceStartup - t0 < limit) yield return null;
        }
    }
}
