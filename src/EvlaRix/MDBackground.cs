/*
 * Builds and animates a menu backdrop: Start adds 46 small glowing motes as children, each with a
 * random speed and phase, and Update turns the optional Circle, scrolls the Hex texture vertically
 * and moves the motes upward by their anchors. A mote that leaves the top is put back below the
 * bottom at a new random x.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// Shared backdrop for 2D menus: title + MainMenu sit on this drifting deep-space plate (behind panels).
    public class MDBackground : MonoBehaviour
    {
        public RawImage Circle, Hex;
        private RectTransform rt;
        /// <summary>
        /// Speed is in anchor units per second, so a mote takes about 27 to 92 seconds to rise
        /// through the 1.1-unit range.
        /// </summary>
        private readonly List<(RectTransform rt, RawImage img, float speed, float phase)> motes = new List<(RectTransform, RawImage, float, float)>();

        void Start()
        {
            rt = (RectTransform)transform;
            for (int i = 0; i < 46; i++) // space dust drifting upward (radial sprite = no banding)
            {
                var m = MD.Raw(transform, MD.Radial, new Color(0.55f, 0.85f, 1f, 0), "mote");
                float s = Random.Range(6f, 22f);
                m.rectTransform.sizeDelta = new Vector2(s, s);
                m.rectTransform.anchorMin = m.rectTransform.anchorMax = new Vector2(Random.value, Random.value);
                motes.Add((m.rectTransform, m, Random.Range(0.012f, 0.04f), Random.value * 10f));
                m.transform.SetSiblingIndex(4); // above base, below canvas content
            }
        }

        void Update()
        {
            if (Circle) Circle.rectTransform.localRotation = Quaternion.Euler(0, 0, Time.time * 4f);
            if (Hex) { var u = Hex.uvRect; u.y = -Time.time * 0.02f; Hex.uvRect = u; }
            foreach (var m in motes)
            {
                Vector2 a = m.rt.anchorMin; a.y += m.speed * Time.deltaTime; a.x += Mathf.Sin(Time.time * 0.6f + m.phase) * 0.0004f;
                // Wrapping to -0.05 keeps the restart just out of view.
                if (a.y > 1.05f) { a.y = -0.05f; a.x = Random.value; }
                m.rt.anchorMin = m.rt.anchorMax = a;
                float tw = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.7f + m.phase * 3f); // twinkle
                // Clamp01(a.y * 3) hides motes below the bottom and fades them in up to a third of
                // the height; at a.y = 0.1 the alpha is scaled by 0.3.
                m.img.color = new Color(0.55f, 0.85f, 1f, 0.12f + 0.30f * tw * Mathf.Clamp01(a.y * 3f));
            }
        }
    }
}
