using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using EvlaRix;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class FX3D : MonoBehaviour
    {
        // Radial speed-lines burst (cutin flash): 150 angular cells, about half
        // of them dropped by hash; each remaining one is a sine-shaped wedge
        // that starts at its own inner radius and fades out near the rim.
        static Texture2D RadialLinesTex => radialLinesTex != null ? radialLinesTex
            : radialLinesTex = MakeFxTex(512, 512, (x, y) =>
        {
            float dx = (x - 0.5f) * 2f, dy = (y - 0.5f) * 2f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            float ang = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 0.5f; // [0,1)
            const float rays = 150f;
            float cell = Mathf.Floor(ang * rays);
            float t = ang * rays - cell;
            if (Hash1(cell) < 0.5f) return 0f;

            // The sine is zero at both cell borders, so neighbouring wedges never touch. Each cell
            // spans 2.4°.
            float w = Mathf.Pow(Mathf.Sin(t * Mathf.PI), 1.5f);
            float outer = 0.32f + 0.3f * Hash1(cell + 31.7f); // per-ray inner start
            // The lines end between r = 0.86 and 0.98, so the corners beyond that stay empty.
            float tip = 1f - Mathf.SmoothStep(0f, 1f, (r - 0.86f) / 0.12f);
            return w * Mathf.SmoothStep(0f, 1f, (r - outer) / 0.3f) * tip
                * (0.55f + 0.45f * Hash1(cell + 7.3f));
        });

        // Soft outer fade for the screen flashes.
        static Texture2D VignetteTex => vignetteTex != null ? vignetteTex
            : vignetteTex = MakeFxTex(128, 128, (x, y) =>
        {
            float dx = (x - 0.5f) * 2f, dy = (y - 0.5f) * 2f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            // This is zero out to r = 0.55. At an edge midpoint (r = 1) it is about 0.48, and it
            // only reaches 1 at r = 1.35, so the corners are the darkest part.
            return Mathf.Pow(Mathf.SmoothStep(0f, 1f, (r - 0.55f) / 0.8f), 1.4f);
        });

        // Distance from the nearest wall of a hex tiling (in cell units): two
        // row-phases so the tiling covers the whole plane.
        static float HexEdge(float px, float py)
        {
            const float s3 = 1.7320508f;
            // There are two lattices offset by (0.5, √3/2). The nearest centre of either one gives
            // the point's own hex cell.
            float qx = Mathf.Repeat(px, 1f) - 0.5f, qy = Mathf.Repeat(py, s3) - s3 * 0.5f;
            float rx = Mathf.Repeat(px - 0.5f, 1f) - 0.5f, ry = Mathf.Repeat(py - s3 * 0.5f, s3) - s3 * 0.5f;
            if (rx * rx + ry * ry < qx * qx + qy * qy) { qx = rx; qy = ry; }
            // Folding into one quadrant lets a single pair of plane tests cover all six walls.
            qx = Mathf.Abs(qx); qy = Mathf.Abs(qy);
            // distance to the three wall pairs of a pointy-top hex
            return 0.5f - Mathf.Max(qx, qx * 0.5f + qy * 0.8660254f);
        }

        // Holographic hex barrier ring: faint honeycomb with bright cell edges,
        // brightening toward the rim, plus a glowing band just inside the edge.
        static Texture2D BarrierTex => barrierTex != null ? barrierTex
            : barrierTex = MakeFxTex(256, 256, (x, y) =>
        {
            float dx = (x - 0.5f) * 2f, dy = (y - 0.5f) * 2f;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d >= 1f) return 0f;

            // This is 1 on a cell wall and 0 once 0.07 cell units away. The 4.2 scale puts roughly
            // 8 cells across the disc.
            float hE = 1f - Mathf.SmoothStep(0f, 1f, HexEdge(dx * 4.2f, dy * 4.2f) / 0.07f);
            // This antialiases the disc silhouette over its outer 0.06 of radius.
            float rim = Mathf.SmoothStep(0f, 1f, (1f - d) / 0.06f);
            float glow = Mathf.Exp(-Mathf.Pow((d - 0.93f) / 0.035f, 2f)); // glowing rim band
            // The cube makes the honeycomb 0.3 as bright at the centre as at the rim. The 0.1 term
            // keeps a faint fill inside the cells.
            return rim * ((hE * 0.85f + 0.1f) * (0.3f + 0.7f * d * d * d) + glow);
        });

        // Effect quad under the effect root, drawn with the on-top additive
        // material so it stays visible over the board.
        GameObject TopQuad(Vector3 pos, Quaternion rot, Texture tex, Color c)
        {
            // The quad starts at zero scale. Every caller here sets localScale inside its tween,
            // so it stays invisible until the first frame.
            var go = Fx.Quad(fxRoot, pos, rot, Vector3.zero, tex, c, true);
            go.GetComponent<MeshRenderer>().sharedMaterial = Assets3D.AddOnTop(tex);
            Fx.Tint(go, c);
            return go;
        }

        // 3D energy slash: a glowing streak with a white core that shoots out
        // along the given angle and then fades
        IEnumerator Slash(Vector3 pos, Color c, float len, float angle,
                                 float dur = 0.28f, float delay = 0f)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            var rot = FaceCam * Quaternion.Euler(0, 0, angle);
            var glow = TopQuad(pos, rot, MD.Streak, c);
            var core = TopQuad(pos, rot, MD.Streak, Color.white);
            yield return Tween(dur, k =>
            {
                // The streak reaches full length at k ≈ 0.29, just before the fade starts at k =
                // 0.3.
                float grow = EaseOut(Mathf.Min(1f, k * 3.5f)); // fast slash out
                float fade = k < 0.3f ? 1f : 1f - (k - 0.3f) / 0.7f;
                // The thickness is capped at 0.45 for slashes longer than 4.5. A length of 2 gives
                // 0.2.
                float halfW = Mathf.Min(len, 4.5f) * 0.1f;    // streak thickness
                glow.transform.localScale = new Vector3(len * grow, halfW * (1f - k * 0.7f), 1f);
                // The core is 92% of the glow's length and 30% of its thickness, and it thins to
                // nothing by the end.
                core.transform.localScale = new Vector3(len * grow * 0.92f, halfW * 0.3f * (1f - k), 1f);
                Fx.Tint(glow, new Color(c.r, c.g, c.b, fade * 0.75f));
                Fx.Tint(core, new Color(1, 1, 1, fade));
            });
            Destroy(glow);
            Destroy(core);
        }

        void Sparks(Vector3 pos, Color c, int n, float speed, float gravity = 1.5f, bool up = false,
                           float life = 0.45f)
        {
            var ring = Fx.Particles(fxRoot, pos, c, Assets3D.Soft, n, life, 0.16f, speed,
                false, 0, null, 0.15f, gravity, Color.white, true, 0.5f, up);
            // sparks stretch along their velocity
            var r = ring.GetComponent<ParticleSystemRenderer>();
            // velocityScale and lengthScale only take effect in Stretch render mode.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.07f;
            r.lengthScale = 1.5f;
        }

        IEnumerator Wisp(Vector3 from, Vector3 to, Color c, float dur, float arc = 1f, float size = 0.5f)
        {
            var trail = Fx.Particles(fxRoot, from, c, Assets3D.Soft, 0, 0.4f, size, 0.15f, true,
                140f, null, 0.05f, 0f, Color.Lerp(c, Color.white, 0.6f), true, 0.5f, false);
            var head = TopQuad(from, FaceCam, Assets3D.Soft, Color.Lerp(c, Color.white, 0.5f));
            yield return Tween(dur, k =>
            {
                // The arc offset is zero at both ends, so the wisp starts and lands exactly on
                // from and to, and peaks at height arc halfway.
                Vector3 p = Vector3.Lerp(from, to, EaseInOut(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * arc;
                trail.transform.position = p;
                head.transform.position = p;
                head.transform.rotation = FaceCam;
                // The head pulses between 85% and 100% of its size, about 4.8 times per flight
                // whatever dur is.
                float pulse = size * 2.2f * (0.85f + 0.15f * Mathf.Sin(k * 30f));
                head.transform.localScale = new Vector3(pulse, pulse, 1f);
            });
            trail.Stop();
            // The trail is stopped and destroyed a second later, not at once, so the particles it
            // already emitted can finish fading instead of vanishing with the head.
            Destroy(trail.gameObject, 1f);
            Destroy(head);
        }

        IEnumerator Barrier(Vector3 pos, Color c, float size, float dur)
        {
            var ring = TopQuad(pos, FaceCam, BarrierTex, c);
            var glow = TopQuad(pos, FaceCam, Assets3D.Soft, c);
            yield return Tween(dur, k =>
            {
                // The ring pops from 0.5 to 1.12 in the first 18% of the tween, then settles back
                // to 1 by k = 0.33.
                float s = k < 0.18f ? Mathf.Lerp(0.5f, 1.12f, EaseOut(k / 0.18f)) // formation pop
                    : Mathf.Lerp(1.12f, 1f, Mathf.Min(1f, (k - 0.18f) / 0.15f));
                // Alpha fades in over the first 10% and holds until 60%, then fades linearly to
                // zero.
                float a = k < 0.1f ? k / 0.1f : (k > 0.6f ? 1f - (k - 0.6f) / 0.4f : 1f);
                ring.transform.rotation = glow.transform.rotation = FaceCam;
                ring.transform.localScale = new Vector3(size * s, size * s, 1f);
                glow.transform.localScale = new Vector3(size * s * 1.5f, size * s * 1.5f, 1f);
                Fx.Tint(ring, new Color(c.r, c.g, c.b, a * (0.8f + 0.2f * Mathf.Sin(k * 45f)))); // shimmer
                // The extra (1 - k) factor makes the glow fade earlier than the ring.
                Fx.Tint(glow, new Color(c.r, c.g, c.b, 0.35f * a * (1f - k)));
            });
            Destroy(ring);
            Destroy(glow);
        }

        // Full-screen burst: a UI node sized to the board camera's pixel rect
        // (in canvas-scaled units) so the 2D texture covers the 3D view.
        void ScreenFx(Texture tex, Color c, float dur, bool zoom)
        {
            var root = NewNode("screenFx");
            root.localPosition = ViewCenter();
            var pr = board.Cam.pixelRect;
            var s = ui.lossyScale;
            // pixelRect is in screen pixels; dividing by the canvas lossyScale converts it to
            // canvas units. For example, a 1920 px wide viewport on a canvas scaled by 2 gives a
            // 960-unit wide node.
            root.sizeDelta = new Vector2(pr.width / s.x, pr.height / s.y); // viewport center doesn't always match canvas center
            root.gameObject.AddComponent<RectMask2D>(); // clip to the camera viewport
            // The image starts fully transparent so nothing shows before the first tween frame.
            var img = MD.Raw(root, tex, new Color(c.r, c.g, c.b, 0), "img");
            img.raycastTarget = false;
            // This is a reference comparison; it works because RadialLinesTex is cached and always
            // returns the same instance once built.
            if (tex == RadialLinesTex)
            {
                // square larger than the screen so the lines reach every edge
                float d = Mathf.Max(root.sizeDelta.x, root.sizeDelta.y) * 1.25f;
                img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                img.rectTransform.sizeDelta = new Vector2(d, d);
            }
            else U.Stretch(img.rectTransform, 0f, 0f, 0f, 0f);
            // the node may be cleared mid-tween, so check before touching it
            StartCoroutine(Tween(dur, k =>
            {
                if (root == null || img == null) return;
                // Alpha ramps up over the first 15% and then falls linearly to zero at the end,
                // scaled by c.a.
                img.color = new Color(c.r, c.g, c.b, c.a * (k < 0.15f ? k / 0.15f : 1f - (k - 0.15f) / 0.85f));
                // The zoom shrinks the image from 1.3 to 1.08.
                if (zoom) img.rectTransform.localScale = Vector3.one * (1.3f - 0.22f * EaseOut(k));
                // The node is removed only on the callback where k reaches 1.
                if (k >= 1f) Destroy(root.gameObject);
            }));
        }

        void ScreenLines(Color c, float dur)
        {
            ScreenFx(RadialLinesTex, c, dur, true);
        }

        void Vignette(Color c, float dur)
        {
            ScreenFx(VignetteTex, c, dur, false);
        }

        // sparkles rising off the pile + a thin bright ring around it
        void DeckGlint(Player p)
        {
            var pos = board.DeckPos(p);
            var c = SideCol(p);
            Fx.Particles(fxRoot, pos, Color.Lerp(c, Color.white, 0.6f),
                Assets3D.Star, 10, 0.5f, 0.2f, 1.8f, false, 0f, null, 0.25f, -0.3f, null, true, 0.5f, true);
            StartCoroutine(Shock(pos, Color.Lerp(c, Color.white, 0.5f), 1.6f, 0.3f, true, null));
        }

        // impact decoration on top of an already-open cutin, played by its own
        // coroutine; skipped when the cutin or its card is already gone
        void CutInDeco(RectTransform root, RawImage card, Color col, float inT, bool strong, bool punch)
        {
            if (root == null || card == null) return;
            StartCoroutine(CutInDecoCo(root, card, col, inT, strong, punch));
        }

        // rotating radial lines, a shock ring expanding behind the card,
        // streaks rushing across the band and twinkling stars along its edges
        IEnumerator LineCutInDeco(RectTransform stage, RectTransform band, float side, Color col, float total)
        {
            var light = Color.Lerp(col, Color.white, 0.6f);
            var radial = RawUI(stage, RadialLinesTex, new Vector2(4600, 4600), new Color(1, 1, 1, 0));
            radial.transform.SetSiblingIndex(1);
            var ring = RawUI(stage, Assets3D.Shock, new Vector2(700, 700), new Color(1, 1, 1, 0));
            ring.transform.SetSiblingIndex(2);
            // The ring is pushed 120 units toward the side opposite to side.
            ring.rectTransform.anchoredPosition = new Vector2(side * -120f, 0f);
            var winds = new List<(RawImage img, float y, float sp, float off)>();
            for (int i = 0; i < 16; i++)
            {
                var img = RawUI(band, MD.Streak, new Vector2(UnityEngine.Random.Range(260f, 640f),
                    UnityEngine.Random.Range(4f, 10f)), new Color(1, 1, 1, 0));
                winds.Add((img, UnityEngine.Random.Range(-190f, 190f), UnityEngine.Random.Range(2200f, 4200f),
                    UnityEngine.Random.value));
            }
            var glints = new List<(RawImage img, float x0, float y0, float off)>();
            for (int i = 0; i < 14; i++)
            {
                float sz = UnityEngine.Random.Range(26f, 54f);
                var img = RawUI(band, Assets3D.Star, new Vector2(sz, sz), new Color(1, 1, 1, 0));
                // The stars alternate between the top and bottom edges of the band, at y = ±208.
                glints.Add((img, UnityEngine.Random.Range(-900f, 900f), (i % 2 == 0 ? 1f : -1f) * 208f,
                    UnityEngine.Random.value));
            }
            // Unscaled time keeps the decoration running at the same pace when Time.timeScale is
            // changed.
            float t0 = Time.unscaledTime;
            // The loop ends early once the stage or band is destroyed, so nothing is written to a
            // dead object.
            while (stage != null && band != null)
            {
                float t = Time.unscaledTime - t0;
                if (t >= total) break;
                // This fades in over the first 0.2 s and fades out over the last 0.25 s.
                float a = Mathf.Clamp01(t / 0.2f) * Mathf.Clamp01((total - t) / 0.25f);
                radial.color = new Color(light.r, light.g, light.b, 0.32f * a
                    * (0.8f + 0.2f * Mathf.Sin(t * 14f)));
                radial.rectTransform.localRotation = Quaternion.Euler(0, 0, t * 10f);
                // The ring stays hidden for 0.25 s, then expands over 0.4 s.
                float rk = Mathf.Clamp01((t - 0.25f) / 0.4f); // expanding shock ring
                ring.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2.6f, EaseOut(rk));
                ring.color = new Color(1, 1, 1, t < 0.25f ? 0f : 0.8f * (1f - rk));
                foreach (var (img, y, sp, off) in winds)
                {
                    // Each streak wraps across a 3600-unit span centred on 0, moving against side.
                    // At 2200–4200 units/s, one lap takes 0.86–1.6 s.
                    float x = -side * (Mathf.Repeat(off * 3600f + sp * t, 3600f) - 1800f);
                    img.rectTransform.anchoredPosition = new Vector2(x, y);
                    img.color = new Color(1, 1, 1, 0.5f * a);
                }
                foreach (var (img, x0, y0, off) in glints)
                {
                    // Clamping the sine keeps each star dark for half of its 0.625 s cycle, and
                    // the cube sharpens the flash.
                    float twk = Mathf.Pow(Mathf.Clamp01(Mathf.Sin((t * 1.6f + off) * Mathf.PI * 2f)), 3f);
                    img.rectTransform.anchoredPosition = new Vector2(x0, y0);
                    img.color = new Color(1f, 0.95f, 0.75f, twk * a);
                    img.rectTransform.localRotation = Quaternion.Euler(0, 0, t * 90f + off * 360f);
                }
                yield return null;
            }
        }

        void EnsureAmbient()
        {
            // This can be called repeatedly. It creates the layer only when none exists and
            // everything it needs is present.
            if (ambient != null || fxRoot == null || board == null || board.Cam == null) return;
            // always-on arena atmosphere: faint bluish motes drifting across
            // the whole play field, a constant layer under real effects
            ambient = Fx.Particles(fxRoot, new Vector3(0f, 1.3f, 0f),
                new Color(1, 1, 1, 0.55f), Assets3D.Soft, 0, 7f, 0.15f, 0.12f,
                true, 5f, new Vector3(15, 2.2f, 10), 0.2f,
                -0.015f, new Color(0.7f, 0.9f, 1f, 0.65f), true, 0.5f, false);
        }

        List<(RawImage img, float y, float size)> BannerGlints(Transform band, int n)
        {
            var list = new List<(RawImage img, float y, float size)>();
            for (int i = 0; i < n; i++)
            {
                var img = MD.Raw(band, Assets3D.Star, new Color(1, 1, 1, 0), "glint");
                img.raycastTarget = false;
                img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(UnityEngine.Random.value,
                    UnityEngine.Random.value < 0.5f ? 0f : 1f);
                float sz = UnityEngine.Random.Range(26f, 56f);
                img.rectTransform.sizeDelta = new Vector2(sz, sz);
                img.rectTransform.anchoredPosition = UnityEngine.Vector2.zero;
                // The tuple field named y holds a random phase in [0,1]; TwinkleGlints reads it as
                // its phase offset, not as a position.
                list.Add((img, UnityEngine.Random.value, sz));
            }
            return list;
        }

        static void TwinkleGlints(List<(RawImage img, float y, float size)> glints, float k)
        {
            foreach (var (img, off, size) in glints)
            {
                if (img == null) continue;
                // Each glint is lit for half of every 1/2.2 of k, with a cubed peak.
                float tw = Mathf.Pow(Mathf.Clamp01(Mathf.Sin((k * 2.2f + off) * Mathf.PI * 2f)), 3f);
                img.color = new Color(1f, 1f, 1f, tw);
                // A glint shrinks to 60% of its size while dark.
                img.rectTransform.sizeDelta = UnityEngine.Vector2.one * size * (0.6f + 0.4f * tw);
                img.rectTransform.localRotation = Quaternion.Euler(0, 0, k * 90f + off * 360f);
            }
        }

        // cheap value noise in [0,1] for the CPU on-demand textures
        static float Noise2(float x, float y)
        {
            float H(float px, float py) => Hash1(px * 57.3f + py * 131.7f);
            float ix = Mathf.Floor(x), iy = Mathf.Floor(y);
            float fx = x - ix, fy = y - iy;
            // The 3f² − 2f³ fade has zero slope at lattice points, which hides the grid creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(H(ix, iy), H(ix + 1, iy), fx),
                              Mathf.Lerp(H(ix, iy + 1), H(ix + 1, iy + 1), fx), fy);
        }

        static Texture2D MakeColorTex(int w, int h, Func<float, float, Color> f)
        {
            // Clamp wrapping stops the opposite edge from bleeding into the borders.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            tex.SetPixels(px);
            // Apply uploads the pixels and rebuilds the mip chain that the trilinear filter
            // samples.
            tex.Apply();
            return tex;
        }

        // a watch face: shaded metal bezel, dark navy face ring, near-white
        // dial with minute and hour ticks and a faint inner ring
        static Texture2D WatchTex => watchTex != null ? watchTex
            : watchTex = MakeColorTex(512, 512, (x, y) =>
        {
            float dx = x * 2f - 1f, dy = y * 2f - 1f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            float ang = Mathf.Atan2(dy, dx);
            if (r >= 1f) return new Color(0, 0, 0, 0);

            Color c;
            if (r > 0.885f) // shaded bezel
            {
                float t = 0.6f + 0.3f * Mathf.Sin(ang * 2f + 0.8f) + 0.1f * Mathf.Sin(ang * 7f);
                c = Color.Lerp(new Color(0.5f, 0.56f, 0.68f), Color.white, Mathf.Clamp01(t));
                // The bezel brightness runs from 0.75 at its edges up to 1 in its middle.
                c *= 0.75f + 0.25f * Mathf.Sin((r - 0.885f) / 0.115f * Mathf.PI);
            }
            else if (r > 0.86f) c = new Color(0.08f, 0.14f, 0.32f); // face ring
            else // dial: near-white, slightly bluer toward the edge
            {
                float radN = r / 0.86f;
                c = Color.Lerp(new Color(0.98f, 0.99f, 1f), new Color(0.8f, 0.87f, 0.97f), radN);
                // minute and hour ticks on the dial
                float minArc = Mathf.Abs(Mathf.Repeat(ang / (Mathf.PI * 2f) * 60f + 0.5f, 1f) - 0.5f) / 60f * Mathf.PI * 2f * r;
                float arc = Mathf.Abs(Mathf.Repeat(ang / (Mathf.PI * 2f) * 12f + 0.5f, 1f) - 0.5f) / 12f * Mathf.PI * 2f * r;
                if (r > 0.79f && r < 0.84f && minArc < 0.006f || r > 0.75f && r < 0.84f && arc < 0.013f)
                    c = new Color(0.08f, 0.14f, 0.32f);
                // faint inner ring
                if (Mathf.Abs(r - 0.5f) < 0.004f) c = Color.Lerp(c, new Color(0.3f, 0.45f, 0.75f), 0.6f);
            }
            // This antialiases the outer edge over the last 0.012 of radius.
            c.a = Mathf.SmoothStep(0f, 1f, (1f - r) / 0.012f);
            return c;
        });

        // the gear sigil: a toothed wheel, three spoke pairs and a hub ring,
        // white and either fully opaque or fully clear
        static Texture2D GearTex => gearTex != null ? gearTex
            : gearTex = MakeColorTex(256, 256, (x, y) =>
        {
            float dx = x * 2f - 1f, dy = y * 2f - 1f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            float ang = Mathf.Atan2(dy, dx);
            // There are 20 teeth, each covering half of its angular period.
            bool tooth = Mathf.Repeat(ang / (Mathf.PI * 2f) * 20f, 1f) < 0.5f;
            bool wheel = r > 0.6f && r < 0.8f + 0.15f * (tooth ? 1f : 0f) // toothed rim
                || r < 0.6f && r > 0.16f && Mathf.Abs(Mathf.Sin(ang * 3f)) < 0.13f // spoke arms
                || r < 0.22f && r > 0.09f; // hub ring
            return new Color(1f, 1f, 1f, wheel ? 1f : 0f);
        });

        // a sword: tapered steel blade with a shaded edge, a guard bar, and a
        // wrapped grip
        static Texture2D KnifeTex => knifeTex != null ? knifeTex
            : knifeTex = MakeColorTex(48, 192, (x, y) =>
        {
            float dx = x * 2f - 1f; // -1..1 across
            if (y > 0.42f) // blade: wide at the guard, long gentle taper to a soft tip
            {
                // The half-width goes from 0.42 at the guard to 0 at the tip. At y = 0.71 it is
                // about 0.28.
                float hw = 0.42f * (1f - Mathf.Pow((y - 0.42f) / 0.58f, 1.6f));
                float side = Mathf.Abs(dx);
                if (side > hw) return new Color(0, 0, 0, 0);
                Color c = dx < 0 ? new Color(0.97f, 0.98f, 1f) // sunlit side
                                 : new Color(0.62f, 0.70f, 0.84f);
                // Near the tip, where the half-width drops below 0.07, the whole blade takes the
                // shadow colour.
                if (side > hw - 0.07f) c = new Color(0.35f, 0.42f, 0.60f); // shadowed edge
                return new Color(c.r, c.g, c.b, 1f);
            }
            if (y > 0.37f) // guard bar (tsuba)
            {
                if (Mathf.Abs(dx) >= 0.85f) return new Color(0, 0, 0, 0);
                return new Color(0.85f, 0.88f, 0.95f, 1f);
            }
            if (y > 0.04f && Mathf.Abs(dx) < 0.34f) // grip wraps
            {
                // There are 26 bands per unit of height with a light quarter each, which gives
                // about 8–9 wraps on the grip.
                bool lightBand = Mathf.Repeat(y * 26f, 1f) < 0.25f;
                return lightBand ? new Color(0.5f, 0.6f, 0.85f, 1f) : new Color(0.07f, 0.10f, 0.28f, 1f);
            }
            return new Color(0, 0, 0, 0);
        });

        // a moon: pale cream disc with blotchy noise marks, crisp silhouette
        static Texture2D MoonTex => moonTex != null ? moonTex
            : moonTex = MakeColorTex(256, 256, (x, y) =>
        {
            float dx = x * 2f - 1f, dy = y * 2f - 1f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            if (r >= 1f) return new Color(0, 0, 0, 0);
            // Two octaves at frequencies 5 and 11 are weighted 0.6 and 0.4. The offset
            // decorrelates them.
            float blob = Noise2(x * 5f + 2f, y * 5f + 7f) * 0.6f + Noise2(x * 11f, y * 11f) * 0.4f;
            var c = Color.Lerp(new Color(1f, 0.98f, 0.84f), new Color(0.86f, 0.82f, 0.62f),
                Mathf.SmoothStep(0f, 1f, (blob - 0.5f) / 0.25f) * 0.7f);
            c = Color.Lerp(c, new Color(1f, 0.95f, 0.70f), r * r * 0.4f); // warmer rim
            c.a = Mathf.SmoothStep(0f, 1f, (1f - r) / 0.02f);
            return c;
        });
    }
}
