using UnityEngine;

namespace EvlaRix
{
    // A light band that sweeps back and forth across a pack, each pack starting at a random phase.
    // Gives the object its own canvas if it has none.
    public class PackShine : MonoBehaviour
    {
        public RectTransform Shine;
        public float Width;
        private float phase;
        /// <summary>
        /// An offset of up to one full 3-second sweep.
        /// </summary>
        private void Awake() { phase = Random.value * 3f; }
        private void Start()
        {
            if (GetComponent<Canvas>() == null) DeckEditor.OwnCanvas(gameObject);
        }
        private void Update()
        {
            // Runs from -1.2·Width to +1.2·Width over 3 seconds, then restarts at the left.
            if (Shine != null)
                Shine.anchoredPosition = new Vector2(
                    Mathf.Lerp(-Width, Width, Mathf.Repeat((Time.time + phase) / 3f, 1f)) * 1.2f, 0f);
        }
    }

    /// <summary>
    /// Tear-off pack art, as textures: the pack silhouette with zigzag top and bottom edges,
    /// and an overlay carrying the seal bands, the lines along them and the body's shading.
    /// Generated in code.
    /// </summary>
    public static class PackSkin
    {
        public const float TopSeal = 0.07f;     // height of the top seal band
        public const float BottomSeal = 0.05f;  // height of the bottom seal band
        public const float CutFrac = 0.175f;

        private const int W = 360, H = 750;
        private static Texture2D shape, overlay;

        // triangle wave with 44 teeth across the width, for the zigzag edges
        private static float Tooth(float u) { float p = Mathf.Repeat(u * 44f, 1f); return 1f - Mathf.Abs(p * 2f - 1f); }
        // how far the sides are pinched in, deepest just inside each seal band
        private static float Pinch(float v)
        {
            // Peaks at v 0.10, just below the top seal. The second peak at 0.925 is just above the
            // bottom seal at 0.95.
            float top = Mathf.Exp(-Mathf.Pow((v - TopSeal - 0.03f) / 0.035f, 2f));
            float bot = Mathf.Exp(-Mathf.Pow((v - (0.95f - 0.025f)) / 0.03f, 2f));
            return 0.022f * Mathf.Max(top, bot) + 0.006f;
        }

        public static Texture2D Shape
        {
            get
            {
                if (shape != null) return shape;
                shape = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[W * H];
                for (int y = 0; y < H; y++)
                {
                    float v = 1f - (y + .5f) / H; // 0 at the top of the texture, 1 at the bottom
                    for (int x = 0; x < W; x++)
                    {
                        float u = (x + .5f) / W, a = 1f;
                        float border = Mathf.Min(u, 1f - u);
                        if (!(v < TopSeal || v > 1f - BottomSeal))
                            a = Mathf.Clamp01((border - Pinch(v)) * W); // notches pinch the body's sides
                        else a = Mathf.Clamp01(border * W);             // antialiased sides in the seal bands
                        // At most 0.011 × 750 ≈ 8 rows deep, with teeth about 8 pixels wide.
                        float cut = 0.011f * Tooth(u); // zigzag depth at this column
                        if (v < cut || 1f - v < cut) a = 0f; // zigzag top and bottom edges
                        px[y * W + x] = new Color32(255, 255, 255, (byte)(255 * a));
                    }
                }
                shape.SetPixels32(px);
                shape.Apply();
                return shape;
            }
        }

        /// <summary>A sprite of the shape cut to the band between two heights, given as shares of
        /// the texture's height measured from its bottom. Cached per band.</summary>
        public static Sprite ShapeSprite(float y0, float y1)
        {
            // Heights are keyed to three decimals, so bands that differ only past that share one
            // sprite.
            string key = y0.ToString("0.###") + "_" + y1.ToString("0.###");
            // A cached sprite that Unity has destroyed compares equal to null and is rebuilt.
            if (sprites.TryGetValue(key, out var s) && s != null) return s;
            var t = Shape; // a 360x750 sheet
            // Example: y0 0.8 and y1 1.0 cut rows 600 to 750 of the sheet.
            return sprites[key] = Sprite.Create(t, new Rect(0, Mathf.Round(y0 * H), W, Mathf.Round((y1 - y0) * H)),
                new Vector2(.5f, .5f), 100f);
        }

        private static readonly System.Collections.Generic.Dictionary<string, Sprite> sprites =
            new System.Collections.Generic.Dictionary<string, Sprite>();

        public static Texture2D Overlay
        {
            get
            {
                if (overlay != null) return overlay;
                var t = new Texture2D(W, H, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                overlay = t;
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                {
                    float v = 1f - (y + .5f) / H; // 0 at the top of the texture, 1 at the bottom
                    for (int x = 0; x < W; x++)
                    {
                        float u = (x + .5f) / W;
                        float lum = 0f; // light share
                        float emb = 0f; // dark share

                        // ridged seal bands, with bright and dark lines along their inner edges
                        bool sealBand = v < TopSeal || v > 1f - BottomSeal;
                        if (sealBand)
                        {
                            // About 52 ridges across the width, each roughly 7 pixels.
                            float f = Mathf.Sin(u * 360f * 0.9f);
                            lum += 0.10f + Mathf.Max(0f, f) * 0.16f;
                            emb += Mathf.Max(0f, -f) * 0.20f;
                        }
                        float dTop = v - TopSeal;
                        float dBot = (1f - BottomSeal) - v;
                        // Dark lines about 2 rows wide lie on each seal edge. Bright lines sit
                        // about 5 rows further into the body.
                        emb += 0.45f * Mathf.Exp(-Mathf.Pow(dTop / 0.003f, 2f)) + 0.45f * Mathf.Exp(-Mathf.Pow(dBot / 0.003f, 2f));
                        lum += 0.25f * Mathf.Exp(-Mathf.Pow((dTop - 0.007f) / 0.004f, 2f)) + 0.20f * Mathf.Exp(-Mathf.Pow((dBot - 0.007f) / 0.004f, 2f));
                        // Seal shading falls to 1/e about 26 rows from the top seal and 22 rows
                        // from the bottom seal.
                        float tear = (dTop > 0 ? Mathf.Exp(-dTop / 0.035f) : 0f) + (dBot > 0 ? Mathf.Exp(-dBot / 0.03f) : 0f);

                        bool flush = !sealBand;
                        if (flush)
                        {
                            // wavy bolt traces, fading away from the seals
                            float bolt = Mathf.Pow(Mathf.Abs(Mathf.Sin(u * 37f + Mathf.Sin(u * 11f) * 1.7f)), 6f);
                            float bolt2 = Mathf.Pow(Mathf.Abs(Mathf.Sin(u * 37f + 0.35f + Mathf.Sin(u * 11f) * 1.7f)), 6f);
                            emb += bolt * 0.28f * tear;
                            lum += bolt2 * 0.22f * tear;
                            // shading toward the side edges, and a soft highlight in the body
                            float dividerU = Mathf.Min(u, 1f - u);
                            // The side shading reaches 0.13 of the width, about 47 pixels, in from
                            // each edge.
                            emb += Mathf.Pow(Mathf.Clamp01(1f - dividerU / 0.13f), 1.6f) * 0.42f;
                            float rv = (u - 0.38f) / 0.42f, rs = (v - 0.40f) / 0.55f;
                            lum += Mathf.Exp(-(rv * rv + rs * rs) * 2.2f) * 0.13f;
                            // shading along the seals
                            emb += tear * 0.12f;
                        }

                        // Alpha is the summed strength, and grey is the light share of it, so pure
                        // light gives white and pure dark gives black. Example: lum 0.1 and emb
                        // 0.3 give alpha 0.4 and grey 0.25.
                        float a = Mathf.Clamp01(lum + emb);
                        // The a > 0 test keeps the 0/0 case out when neither light nor dark was
                        // added.
                        float e = a > 0f ? lum / (lum + emb) : 0f;
                        px[y * W + x] = new Color(e, e, e, a);
                    }
                }
                overlay.SetPixels(px);
                overlay.Apply();
                return overlay;
            }
        }
    }
}
