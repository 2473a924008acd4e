/*
 * Scrolls a RawImage's UV rectangle sideways so a cloud texture loops endlessly, one full pass
 * every LoopSeconds of unscaled time. Init must run first, because Update does nothing until Init
 * has found the image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// タイトル背景の雲レイヤーを、ランタイムで横方向にループさせるUVスクロールだけの演出。
    /// </summary>
    public class TitleSkyDrift : MonoBehaviour
    {
        /// <summary>雲が1ループ分を渡りきるまでの秒数。</summary>
        public const float LoopSeconds = 800f;

        Rect baseRect;
        RawImage img;
        float t0;

        /// <summary>直近に適用した横方向のUVオフセット（0～1）。</summary>
        public static float LastOffsetX;

        /// <param name="fgUv">雲レイヤーのUV（fgWidth px 幅基準、テクスチャ幅が違っても同じように読める）。</param>
        public void Init(Rect fgUv, int fgWidth)
        {
            img = GetComponent<RawImage>();
            // Rescales x and width from fgWidth-pixel units to this texture: fgWidth 1024 on a
            // 2048-wide texture halves them.
            float scale = img.texture != null && img.texture.width > 0 ? (float)fgWidth / img.texture.width : 1f;
            baseRect = new Rect(fgUv.x * scale, fgUv.y, fgUv.width * scale, fgUv.height);
            // Repeat wrapping lets the offset pass 1 and tile, instead of smearing the edge
            // pixels.
            if (img.texture != null) img.texture.wrapMode = TextureWrapMode.Repeat;
            t0 = Time.unscaledTime;
            Apply(0f);
        }

        void Update()
        {
            if (img == null) return;
            Apply(Time.unscaledTime - t0);
        }

        void Apply(float t)
        {
            // After 400 seconds, u is 0.5.
            float u = Mathf.Repeat(t / LoopSeconds, 1f);
            LastOffsetX = u;
            img.uvRect = new Rect(baseRect.x + u, baseRect.y, baseRect.width, baseRect.height);
        }
    }
}
