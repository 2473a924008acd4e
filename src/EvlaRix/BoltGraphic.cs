/*
 * Builds and draws lightning strikes as a UI mesh. Make creates a Strike whose trunk is a jagged
 * line from a to b, with branches leaving the trunk and, half the time, a twig leaving each
 * branch. OnPopulateMesh rebuilds the whole mesh from Strikes and skips any strike that has faded
 * to 0.01 or less. Each bolt is drawn as three strips of falling width over one shared texture
 * that is bright along its centre. Brightness is read at rebuild time from Time.unscaledTime, so a
 * fade only shows while Refresh keeps marking the mesh dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// 稲妻の描画。枝分かれした折れ線を、中心が明るい帯で3重に描く。
    public class BoltGraphic : MaskableGraphic
    {
        public class Bolt
        {
            /// <summary>
            /// Polyline points, in the graphic's local space.
            /// </summary>
            public List<Vector2> Pts = new List<Vector2>();
            public float Width = 4f;
            /// <summary>
            /// Half-width scales from 1 at the first point to 1 − 0.75×Taper at the last: Taper 1
            /// ends at a quarter width, 0.2 ends at 0.85.
            /// </summary>
            public float Taper;
        }

        public class Strike
        {
            /// <summary>
            /// Born is the unscaled time at creation and Life is the fade length in seconds; Seed
            /// makes each strike flicker on its own pattern.
            /// </summary>
            public float Born, Life;
            public Color Col;
            public int Seed;
            public List<Bolt> Bolts = new List<Bolt>();
        }

        /// <summary>
        /// OnPopulateMesh reads this list; nothing here removes expired strikes, which simply add
        /// no vertices.
        /// </summary>
        public readonly List<Strike> Strikes = new List<Strike>();

        /// <summary>
        /// Both caches are static, so all instances share one texture and one material.
        /// </summary>
        private static Texture2D lineTex;
        private static Material addMat;

        /// 縦方向にガウス状の濃さを持つ帯用テクスチャ。
        private static Texture2D LineTex
        {
            get
            {
                if (lineTex != null) return lineTex;
                // Only the vertical axis varies, because AddStrip fixes U at 0.5; Clamp keeps the
                // faint edge rows from wrapping into the bright centre.
                lineTex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[4 * 64];
                for (int y = 0; y < 64; y++)
                {
                    // Maps row centres to −1..1: row 0 gives t ≈ −0.984 and alpha ≈ 0.008, while
                    // the middle rows give alpha close to 1.
                    float t = (y + 0.5f) / 64f * 2f - 1f;
                    float alpha = Mathf.Exp(-t * t * 5f);
                    for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color(1f, 1f, 1f, alpha);
                }
                lineTex.SetPixels(px);
                lineTex.Apply();
                return lineTex;
            }
        }

        /// <summary>
        /// AddStrip puts V=0 on one edge of a strip and V=1 on the other, so this texture fades
        /// each strip out toward both edges.
        /// </summary>
        public override Texture mainTexture => LineTex;

        /// 加算合成マテリアル。シェーダが無ければ null。
        public static Material AddMat
        {
            get
            {
                // A missing shader leaves addMat null, so Resources.Load runs again on every
                // access until it succeeds.
                if (addMat != null) return addMat;
                var shader = Resources.Load<Shader>("Shaders/UIAdditive");
                addMat = shader != null ? new Material(shader) : null;
                return addMat;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Lightning is purely visual and must not catch pointer events meant for UI beneath
            // it.
            raycastTarget = false;
            // Without the additive shader the graphic keeps its default material.
            if (AddMat != null) material = AddMat;
        }

        /// 経過時間に応じた明るさ（ちらつき付きで減衰）。寿命外は 0。
        public static float Brightness(Strike s, float now)
        {
            // Outside 0..Life the strike contributes nothing.
            float age = now - s.Born;
            if (age < 0f || age > s.Life) return 0f;
            float t = age / s.Life;
            // The flicker value changes every 30 ms; frame 0 is always full strength, so each
            // strike starts with a bright flash.
            int frame = (int)(age / 0.03f);
            float h = Hash(s.Seed * 31 + frame);
            float flicker = frame == 0 ? 1f : h < 0.25f ? 0.25f : 0.7f + 0.3f * h;
            // Example: Life 0.5, age 0.15 gives t = 0.3, frame 5 and envelope 0.7^0.6 ≈ 0.81; with
            // h = 0.5 the flicker is 0.85, so brightness ≈ 0.69.
            return flicker * Mathf.Pow(1f - t, 0.6f);
        }

        private static float Hash(int n)
        {
            n = (n << 13) ^ n;
            // Relies on int multiplication wrapping; masking the sign bit and dividing by 2^31
            // puts the result in [0, 1).
            return ((n * (n * n * 15731 + 789221) + 1376312589) & int.MaxValue) / 2147483648f;
        }

        /// <summary>
        /// Brightness is worked out during the rebuild, so a strike animates only while this is
        /// called every frame.
        /// </summary>
        public void Refresh() => SetVerticesDirty();

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float now = Time.unscaledTime;
            foreach (var s in Strikes)
            {
                float b = Brightness(s, now);
                if (b <= 0.01f) continue;
                Color glow = s.Col;
                // Middle layer colour: 55% of the way from the strike colour to white.
                Color mid = Color.Lerp(s.Col, Color.white, 0.55f);
                foreach (var bolt in s.Bolts)
                {
                    // Three layers per bolt, each widest to narrowest: a glow 13× Width at alpha
                    // 0.32b, a band 3× at 0.6b, and a white core 1.1× at up to full alpha. Width 4
                    // gives 52, 12 and 4.4.
                    AddStrip(vh, bolt, bolt.Width * 13f, new Color(glow.r, glow.g, glow.b, 0.32f * b));
                    AddStrip(vh, bolt, bolt.Width * 3f, new Color(mid.r, mid.g, mid.b, 0.6f * b));
                    AddStrip(vh, bolt, bolt.Width * 1.1f, new Color(1f, 1f, 1f, Mathf.Min(1f, 1.3f * b)));
                }
            }
        }

        /// <summary>
        /// Appends two vertices per point, one on each side, and joins neighbouring pairs into
        /// quads. A bolt with fewer than two points adds nothing.
        /// </summary>
        private static void AddStrip(VertexHelper vh, Bolt bolt, float w, Color c)
        {
            var pts = bolt.Pts;
            int n = pts.Count;
            if (n < 2) return;
            // The VertexHelper builds up every strip of every strike, so indices must be offset
            // from the vertices already added.
            int start = vh.currentVertCount;
            Color32 col = c;
            for (int i = 0; i < n; i++)
            {
                // Direction runs from the previous point to the next, with one-sided ends. This
                // bends each joint smoothly; two equal points give a zero direction and zero width
                // there.
                Vector2 dir = (pts[System.Math.Min(i + 1, n - 1)] - pts[System.Math.Max(i - 1, 0)]).normalized;
                Vector2 normal = new Vector2(-dir.y, dir.x);
                float half = w * 0.5f * Mathf.Lerp(1f, 0.25f, bolt.Taper * i / (n - 1f));
                vh.AddVert(pts[i] + normal * half, col, new Vector4(0.5f, 0f));
                vh.AddVert(pts[i] - normal * half, col, new Vector4(0.5f, 1f));
                if (i > 0)
                {
                    // k and k+1 are the previous pair and k+2 and k+3 the current pair. For i = 1,
                    // k = start, and the two triangles cover the first quad.
                    int k = start + 2 * i - 2;
                    vh.AddTriangle(k, k + 1, k + 3);
                    vh.AddTriangle(k, k + 3, k + 2);
                }
            }
        }

        /// a から b への稲妻を1本作る。幹から branches 本の枝、枝から半々の確率で小枝を出す。
        public static Strike Make(Vector2 a, Vector2 b, float width, Color col, System.Random rnd, float life, int branches = 4)
        {
            // Seed is drawn from rnd, so the same rnd state gives the same shape and the same
            // flicker.
            var s = new Strike { Born = Time.unscaledTime, Life = life, Col = col, Seed = rnd.Next(100000) };
            var trunk = new Bolt { Width = width, Taper = 0.2f };
            // Depth 7 always gives the trunk 129 points; branches get 33 and twigs 17.
            Displace(trunk.Pts, a, b, 0.2f, 7, rnd);
            s.Bolts.Add(trunk);
            float len = (b - a).magnitude;
            for (int i = 0; i < branches; i++)
            {
                // Branch roots fall on trunk indices 6..104. This keeps them off the first points
                // and the last two dozen, and keeps at + 4 inside the trunk.
                int at = 6 + rnd.Next(System.Math.Max(1, trunk.Pts.Count - 30));
                Vector2 from = trunk.Pts[at];
                // Aims toward the point four steps ahead, which smooths out the jitter of a single
                // segment.
                Vector2 dir = (trunk.Pts[System.Math.Min(at + 4, trunk.Pts.Count - 1)] - from).normalized;
                // Turns the branch 18° to 56° to either side of the trunk direction.
                float ang = (rnd.NextDouble() < 0.5 ? -1 : 1) * (18f + (float)rnd.NextDouble() * 38f) * Mathf.Deg2Rad;
                Vector2 bdir = new Vector2(dir.x * Mathf.Cos(ang) - dir.y * Mathf.Sin(ang), dir.x * Mathf.Sin(ang) + dir.y * Mathf.Cos(ang));
                // A branch is 12% to 40% as long as the whole strike.
                Vector2 to = from + bdir * len * (0.12f + (float)rnd.NextDouble() * 0.28f);
                var branch = new Bolt { Width = width * 0.55f, Taper = 1f };
                Displace(branch.Pts, from, to, 0.22f, 5, rnd);
                s.Bolts.Add(branch);
                if (rnd.NextDouble() < 0.5)
                {
                    // A twig starts at the middle point of its branch (index 16 of 33). It ends 8%
                    // of the strike length to one side and 6% further along the branch.
                    Vector2 mid = branch.Pts[branch.Pts.Count / 2];
                    Vector2 end = mid + new Vector2(-bdir.y, bdir.x) * (rnd.NextDouble() < 0.5 ? -1f : 1f) * len * 0.08f + bdir * len * 0.06f;
                    var twig = new Bolt { Width = width * 0.35f, Taper = 1f };
                    Displace(twig.Pts, mid, end, 0.25f, 4, rnd);
                    s.Bolts.Add(twig);
                }
            }
            return s;
        }

        /// 中点変位法で a〜b の折れ線を作り pts に足す。
        private static void Displace(List<Vector2> pts, Vector2 a, Vector2 b, float rough, int depth, System.Random rnd)
        {
            var line = new List<Vector2> { a, b };
            // Example: length 100 and rough 0.2 allow ±20 on the first pass and ±10.4 on the
            // second, since amp shrinks by 0.52 each pass.
            float amp = (b - a).magnitude * rough;
            for (int d = 0; d < depth; d++)
            {
                var next = new List<Vector2>(line.Count * 2);
                for (int i = 0; i < line.Count - 1; i++)
                {
                    Vector2 p = line[i];
                    Vector2 q = line[i + 1];
                    Vector2 seg = q - p;
                    Vector2 normal = new Vector2(-seg.y, seg.x).normalized;
                    Vector2 m = (p + q) * 0.5f + normal * (float)(rnd.NextDouble() * 2d - 1d) * amp;
                    next.Add(p);
                    next.Add(m);
                }
                next.Add(line[line.Count - 1]);
                line = next;
                amp *= 0.52f;
            }
            pts.AddRange(line);
        }
    }
}
