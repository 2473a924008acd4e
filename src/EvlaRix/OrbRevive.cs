/*
 * Plays a one-shot flip animation on an element's RawImage. Init stores the image, the coloured
 * texture to reveal and the start time t0. It adds a white flash and a tinted glow as children of
 * the image, sized from size, so they scale with it. It then runs Update once so the first frame
 * already matches t0. Update drives everything from elapsed time: the flash rises, the image
 * shrinks to nothing under it, the texture swaps and springs back with overshoot, and the
 * component disables itself with the glow left on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 元素の「目覚め」演出。表面（漆黒）→フラッシュ→裏面（元素色）へ反転し、
    /// グラフィックをふわっと展開＋元素色の光微拡散
    /// </summary>
    public class OrbRevive : MonoBehaviour
    {
        private RawImage img, white, glow;
        private Texture2D colTex;
        private Color col;
        private float t0, size;
        private bool swapped;

        public void Init(RawImage img, Texture2D colTex, Color col, float t0, float size)
        {
            this.img = img;
            this.colTex = colTex;
            this.col = col;
            this.t0 = t0;
            this.size = size;
            // 白フラッシュ
            var white = MD.Raw(img.transform, MD.Radial, new Color(1, 1, 1, 0), "white");
            white.raycastTarget = false;
            white.rectTransform.sizeDelta = new Vector2(size * 1.5f, size * 1.5f);
            this.white = white;
            // 元素色の光微拡散（白寄せした色）
            var lit = Color.Lerp(col, Color.white, 0.45f);
            var glow = MD.Raw(img.transform, MD.Radial, new Color(lit.r, lit.g, lit.b, 0), "glow");
            glow.raycastTarget = false;
            glow.rectTransform.sizeDelta = new Vector2(size * 1.9f, size * 1.9f);
            // As the first child, the glow draws before the white flash among the image's
            // children.
            glow.transform.SetAsFirstSibling();
            this.glow = glow;
            Update();
        }

        private void Update()
        {
            if (img == null) return;
            float a = Time.time - t0;
            var rt = img.rectTransform;
            // A t0 in the future leaves the image at normal scale until the animation starts.
            if (a < 0f) { rt.localScale = Vector3.one; return; }
            if (a < 0.12f)
            {
                // 白フラッシュが立ち上がる
                float k = a / 0.12f;
                img.color = new Color(1, 1, 1, Mathf.Lerp(0.45f, 1f, k));
                white.color = new Color(1, 1, 1, k);
                rt.localScale = Vector3.one * Mathf.Lerp(1f, 1.3f, k);
            }
            else if (a < 0.22f)
            {
                // 白で覆ったまま縮める
                float k = (a - 0.12f) / 0.1f;
                white.color = Color.white;
                rt.localScale = Vector3.one * Mathf.Lerp(1.3f, 0f, k);
            }
            else if (a < 0.45f)
            {
                // 元素色のグラフィックで展開し、白フラッシュを消す
                if (!swapped)
                {
                    swapped = true;
                    img.texture = colTex;
                    img.color = Color.white;
                }
                float k = (a - 0.22f) / 0.23f;
                // k runs 0..1 over 0.23 s. The first 70% scales 0→1.18 and the last 30% settles
                // back to 1. For example, k=0.35 gives 0.59 and k=0.85 gives 1.09.
                float s = k < 0.7f ? Mathf.Lerp(0f, 1.18f, k / 0.7f) : Mathf.Lerp(1.18f, 1f, (k - 0.7f) / 0.3f);
                rt.localScale = Vector3.one * s;
                white.color = new Color(1, 1, 1, 1f - k);
                var lit = Color.Lerp(col, Color.white, 0.45f);
                glow.color = new Color(lit.r, lit.g, lit.b, 0.6f * k);
            }
            else
            {
                // 収束：光微拡散を残して終了
                if (!swapped)
                {
                    swapped = true;
                    img.texture = colTex;
                    img.color = Color.white;
                }
                rt.localScale = Vector3.one;
                white.color = new Color(1, 1, 1, 0);
                var lit = Color.Lerp(col, Color.white, 0.45f);
                glow.color = new Color(lit.r, lit.g, lit.b, 0.6f);
                // Disabling stops further Updates, leaving the glow at 0.6 alpha.
                enabled = false;
            }
        }
    }
}
