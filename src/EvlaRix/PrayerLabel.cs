/*
 * Shows an animated "praying" label with a yin-yang icon. Create builds a transparent 170×26 row
 * centred in the parent with its pivot at the top. The icon image sits at the left edge and is
 * created disabled, and outlined text fills the row. Create also records the start time. Update
 * spins the icon, grows the row in and fades it in, then keeps the alpha pulsing.
 */
using UnityEngine;
using UnityEngine.UI;
namespace EvlaRix
{
    /// <summary>
    /// 祈りラベル。小円が回る陰陽玉＋「少女祈祷中…」が現れる。
    /// </summary>
    public class PrayerLabel : MonoBehaviour
    {
        private RectTransform orb, rt;
        private Text text;
        private CanvasGroup cg;
        private float t0, phase;

        /// <summary>
        /// プレビュー枠に重ねる祈りラベル（陰陽玉＋文字）。RectTransform を返す。
        /// </summary>
        public static RectTransform Create(RectTransform parent)
        {
            var img = U.Panel(parent, new Color(0, 0, 0, 0), "pray");
            img.raycastTarget = false;
            var row = img.rectTransform;
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
            row.pivot = new Vector2(0.5f, 1f);
            row.sizeDelta = new Vector2(170, 26);
            var g = img.gameObject.AddComponent<PrayerLabel>();
            g.rt = row;
            var raw = U.Rect("orb", row).gameObject.AddComponent<RawImage>();
            raw.texture = Assets3D.YinYang;
            raw.raycastTarget = false;
            raw.enabled = false;
            g.orb = raw.rectTransform;
            g.orb.anchorMin = g.orb.anchorMax = new Vector2(0f, 0.5f);
            g.orb.sizeDelta = new Vector2(26, 26);
            g.orb.anchoredPosition = new Vector2(17, 0);
            g.text = U.Label(row, "少女祈祷中…", 18, new Color(1f, 0.95f, 0.75f),
                TextAnchor.MiddleCenter, false, 8);
            U.Stretch(g.text.rectTransform, 0, 0, 0, 0);
            U.Outline(g.text.gameObject, new Color(0.3f, 0.1f, 0.35f, 0.95f), 2f);
            g.cg = img.gameObject.AddComponent<CanvasGroup>();
            g.cg.blocksRaycasts = false;
            g.t0 = Time.time;
            // A random phase of 0..3 rad keeps several labels from pulsing in step.
            g.phase = Random.value * 3f;
            return row;
        }

        void Update()
        {
            float a = Time.time - t0;
            orb.localRotation = Quaternion.Euler(0, 0, -Time.time * 220f);
            // The text is rewritten every frame, so any other text set on it is replaced.
            text.text = "少女祈祷中…";
            // Scale grows from 0.4 to 1 over the first 0.25 s; for example, a=0.1 gives 0.64.
            float s = a < 0.25f ? 0.4f + 0.6f * (a / 0.25f) : 1f;
            rt.localScale = Vector3.one * s;
            // The fade-in reaches full at 0.25 s. After that, alpha pulses between 0.25 and 1 at 5
            // rad/s.
            cg.alpha = Mathf.Min(1f, a * 4f) * (0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin(Time.time * 5f + phase)));
        }
    }
}
