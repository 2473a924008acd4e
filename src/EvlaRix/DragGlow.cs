/*
 * Builds and animates the glow shown under a card while it is held. Create lazily makes shared
 * sprites from Assets3D textures. It then builds a container anchored at the parent's bottom
 * centre, holding a halo, an upward beam and an outlined frame, and attaches this component.
 * Update pulses the halo and beam together from a single sine wave. LineSprite is a separately
 * cached gradient sprite for thin lines.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// ドラッグ中のシグナル。カードの下から光が噴き出る光柱の円、
    /// 少しキラキラしながら揺れる外部ラインで「持ってる」ことを知らせる
    /// </summary>
    public class DragGlow : MonoBehaviour
    {
        /// <summary>
        /// These sprites are static, so they are built once and shared by every instance.
        /// </summary>
        static Sprite soft, beam, lineSp;
        private UnityEngine.UI.Image halo, column, frame;

        /// <summary>線用のスプライト（縦方向の中央ほど濃いグラデーション）</summary>
        public static Sprite LineSprite
        {
            get
            {
                if (lineSp != null) return lineSp;
                int w = 8, h = 32;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // f is 1 at the vertical centre and near 0 at the top and bottom rows. For
                        // h=32, row 16 gives 1 - 0.5/16 ≈ 0.97 and row 0 gives 1 - 15.5/16 ≈ 0.03.
                        // Squaring and scaling by 1.3 then clamping sharpens the falloff and
                        // saturates the middle.
                        float f = 1f - Mathf.Abs(y + 0.5f - h / 2f) / (h / 2f);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(f * f * 1.3f)));
                    }
                tex.Apply();
                // The pivot is at the left-middle, so the line stretches out from its start point.
                lineSp = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0f, 0.5f));
                return lineSp;
            }
        }

        public static UnityEngine.GameObject Create(RectTransform parent, Vector2 pos, float rot, Vector2 size)
        {
            if (soft == null)
                soft = Sprite.Create(Assets3D.Soft,
                    new Rect(0, 0, Assets3D.Soft.width, Assets3D.Soft.height), new Vector2(0.5f, 0.5f));
            if (beam == null)
                beam = Sprite.Create(Assets3D.Pillar,
                    new Rect(0, 0, Assets3D.Pillar.width, Assets3D.Pillar.height), new Vector2(0.5f, 0f));
            var row = U.Rect("dragGlow", parent);
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 0f);
            row.pivot = new Vector2(0.5f, 0f);
            row.anchoredPosition = pos;
            // pos, rot and size go on the container, so halo, beam and frame all move and rotate
            // together.
            row.localRotation = Quaternion.Euler(0, 0, rot);
            row.sizeDelta = size;

            var g = row.gameObject.AddComponent<DragGlow>();
            // 光輪
            g.halo = U.Panel(row, new Color(1f, 0.85f, 0.35f, 0.8f), "halo");
            g.halo.sprite = soft;
            g.halo.raycastTarget = false;
            g.halo.rectTransform.anchorMin = g.halo.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            g.halo.rectTransform.sizeDelta = size * 1.9f;
            // 光柱
            g.column = U.Panel(row, new Color(1f, 0.95f, 0.6f, 0.7f), "beam");
            g.column.sprite = beam;
            g.column.raycastTarget = false;
            // The beam's base sits at 20% of the container height and rises 2.2 times the card's
            // height.
            g.column.rectTransform.anchorMin = g.column.rectTransform.anchorMax = new Vector2(0.5f, 0.2f);
            g.column.rectTransform.pivot = new Vector2(0.5f, 0f);
            g.column.rectTransform.sizeDelta = new Vector2(size.x * 0.9f, size.y * 2.2f);
            // カード形の外アウトライン
            g.frame = U.Panel(row, new Color(1f, 0.9f, 0.5f, 0.15f), "frame");
            g.frame.raycastTarget = false;
            U.Stretch(g.frame.rectTransform, 0, 0, 0, 0);
            U.Outline(g.frame.gameObject, new Color(1f, 0.9f, 0.4f, 0.9f), 3f);

            // With blocksRaycasts off, the glow and its children never take pointer events.
            var c = row.gameObject.AddComponent<CanvasGroup>();
            c.blocksRaycasts = false;
            return row.gameObject;
        }

        void Update()
        {
            float t = Time.time;
            // pulse cycles 0..1 about every 1.05 s (6 rad/s). Halo alpha runs 0.45–0.85 and scale
            // 0.95–1.05; beam alpha runs 0.35–0.7 and height 0.85–1.05. The frame stays fixed.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 6f);
            halo.color = new Color(1f, 0.85f, 0.35f, 0.45f + 0.4f * pulse);
            halo.rectTransform.localScale = Vector3.one * (0.95f + 0.1f * pulse);
            column.color = new Color(1f, 0.95f, 0.6f, 0.35f + 0.35f * pulse);
            column.rectTransform.localScale = new Vector3(1f, 0.85f + 0.2f * pulse, 1f);
        }
    }
}
