/*
 * Adds or removes a glowing aura behind a card's UI object. Set creates an oversized RawImage
 * child, places it first so it draws behind the card's other children, and records the colour.
 * Removal destroys both the child and the component. Update builds the highlight material on the
 * first frame that has an image, then refreshes it every frame, and OnDestroy releases it.
 */
using UnityEngine;
using UnityEngine.UI;
namespace EvlaRix
{
    /// <summary>
    /// カードに付く発光オーラ。カードの背面にはみ出す RawImage を置き、
    /// ハイライト用マテリアルで光らせる。Set で付け外しする。
    /// </summary>
    public class CardAura : MonoBehaviour
    {
        private RawImage img;
        private Color col;
        private float phase;
        private Material mat;

        /// <summary>
        /// Calling with on=false when no aura exists does nothing. Calling with on=true on an
        /// existing aura only changes the colour and keeps the same child and phase.
        /// </summary>
        public static void Set(GameObject card, bool on, Color c)
        {
            var aura = card.GetComponent<CardAura>();
            if (!on)
            {
                if (aura != null)
                {
                    if (aura.img != null) Destroy(aura.img.gameObject);
                    Destroy(aura);
                }
                return;
            }
            if (aura == null)
            {
                aura = card.AddComponent<CardAura>();
                var rt = U.Rect("aura", card.transform);
                rt.SetAsFirstSibling();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // The 46-unit overhang on every side is the same 46 used to compute edge in
                // Update.
                rt.offsetMin = new Vector2(-46f, -46f);
                rt.offsetMax = new Vector2(46f, 46f);
                aura.img = rt.gameObject.AddComponent<RawImage>();
                aura.img.raycastTarget = false;
                // Alpha starts at 0, so nothing shows until Update assigns the material and sets
                // the colour to white.
                aura.img.color = new Color(1f, 1f, 1f, 0f);
                aura.phase = Random.value * 6f;
            }
            aura.col = c;
        }

        void Update()
        {
            if (img == null) return;
            var r = img.rectTransform.rect;
            // edge is where the card border sits in the aura's 0..0.5 half-range. For example,
            // width 292 gives 0.5 - 46/292 ≈ 0.34. Max(1) avoids dividing by a zero-size rect
            // before layout.
            var edge = new Vector2(0.5f - 46f / Mathf.Max(1f, r.width), 0.5f - 46f / Mathf.Max(1f, r.height));
            if (mat == null)
            {
                // The first frame only creates the material; per-frame updates with 0.85 start on
                // the next frame.
                mat = MD.NewHighlightUI(col, edge, phase);
                img.material = mat;
                img.color = Color.white;
                return;
            }
            MD.SetHighlightUI(mat, col, edge, phase, 0.85f);
        }

        void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }
    }
}
