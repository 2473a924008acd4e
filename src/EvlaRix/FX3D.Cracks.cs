/*
 * Draws branching cracks spreading out over the floor on one player's half, then removes them
 * later. A recursive generator first builds every segment up front. The segments are sorted by
 * distance from the center and turned into glow and dark quads over about 0.35s, nearest first.
 * Once all are shown, a shatter sound plays, and after 9 unscaled seconds the quads are destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Melranex;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        // ひびが走って砕け散る
        IEnumerator Cracks(Player p, Vector3 center, Color glowCol)
        {
            var rnd = new System.Random();
            // The sign picks the player's half: gs.Me gets negative z, the other player positive.
            float zs = p == gs.Me ? -1 : 1;
            List<(Vector3 a, Vector3 b, float w, int depth)> segs = new List<(Vector3, Vector3, float, int)>();

            // Walks 4 to 7 steps, turning by up to ±0.5 rad and moving about len/steps (0.7 to 1.3
            // times that) per step. Width shrinks by 0.88 each step. At depth 0 or 1, each step
            // has a 40% chance to fork a branch 0.45 as long and 0.6 as wide.
            void grow(Vector3 a, float ang, float len, float w, int depth)
            {
                Vector3 cur = a;
                int steps = 4 + rnd.Next(4);
                for (int i = 0; i < steps; i++)
                {
                    ang += (float)(rnd.NextDouble() * 2 - 1) * 0.5f;
                    float l = len / steps * (0.7f + (float)rnd.NextDouble() * 0.6f);
                    Vector3 nxt = cur + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * l;
                    // Clamps each point to the player's half, between 0.05 and 4.6 from the center
                    // line, and x to ±6.2, so no crack crosses to the other side.
                    nxt.z = Mathf.Clamp(nxt.z, zs < 0 ? -4.6f : 0.05f, zs < 0 ? -0.05f : 4.6f);
                    nxt.x = Mathf.Clamp(nxt.x, -6.2f, 6.2f);
                    segs.Add((cur, nxt, w, depth));
                    if (depth < 2 && rnd.NextDouble() < 0.4)
                        grow(nxt, ang + (rnd.NextDouble() < 0.5 ? -1 : 1) * (0.5f + (float)rnd.NextDouble() * 0.6f), len * 0.45f, w * 0.6f, depth + 1);
                    cur = nxt; w *= 0.88f;
                }
            }

            // The nine roots are spread evenly around 2π, about 40° apart, with up to 0.4 rad of
            // jitter. Each root is 3.5 to 6.5 long and starts at floor height.
            for (int i = 0; i < 9; i++)
                grow(new Vector3(center.x, 0, center.z), (float)i / 9 * Mathf.PI * 2 + (float)rnd.NextDouble() * 0.4f, 3.5f + (float)rnd.NextDouble() * 3.0f, 0.09f, 0);

            List<GameObject> live = new List<GameObject>();
            Color glow = Color.Lerp(glowCol, Color.white, 0.5f);
            // Sorting by start-point distance makes the cracks appear to run outward from the
            // center.
            segs.Sort((x, y) => ((x.a - center).sqrMagnitude).CompareTo((y.a - center).sqrMagnitude));
            int next = 0; float t0 = Time.time;

            while (next < segs.Count)
            {
                // All segments are due after 0.35s regardless of their count; segments shorter
                // than 0.01 are skipped but still counted.
                float want = (Time.time - t0) / 0.35f * segs.Count;
                while (next < segs.Count && next < want)
                {
                    var (a, b, w, depth) = segs[next++];
                    Vector3 d = b - a; float len = d.magnitude; if (len < 0.01f) continue;
                    // The angle is negated because a positive Euler Y rotation turns +x toward -z.
                    // Negating aligns the quad's x axis with the segment direction.
                    float ang = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
                    Vector3 mid = (a + b) / 2;
                    var g = Assets3D.QuadObj("crackGlow", fxRoot, Assets3D.Add(Assets3D.Soft));
                    // The glow sits at 0.026, just under the dark line at 0.03; it is 3x wider and
                    // 10% longer, so it shows as a halo.
                    g.transform.position = mid + Vector3.up * 0.026f; g.transform.rotation = Quaternion.Euler(90, ang, 0);
                    g.transform.localScale = new Vector3(len * 1.1f, w * 3f, 1); Assets3D.SetTex(g.GetComponent<MeshRenderer>(), null, new Color(glow.r, glow.g, glow.b, 0.28f), "_TintColor");
                    var s = Assets3D.QuadObj("crack", fxRoot, Assets3D.UnlitMat);
                    s.transform.position = mid + Vector3.up * 0.03f; s.transform.rotation = Quaternion.Euler(90, ang, 0);
                    s.transform.localScale = new Vector3(len * 1.02f, w, 1); Assets3D.SetTex(s.GetComponent<MeshRenderer>(), DarkTex, null, "_Color");
                    live.Add(g); live.Add(s);
                }
                yield return null;
            }
            // 砕け散る
            SFX.Play("shatter", 0.6f);
            // This wait uses real time, so it is unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(9f);
            foreach (var gg in live) if (gg != null) Destroy(gg);
        }
    }
}
