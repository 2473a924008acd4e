using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EvlaRix
{
    // Shared menu UX: a card grows its glowing edge and sweeps a light across on hover.
    public class MDHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public RawImage Shine;   // light sweep sliding across the card on hover
        public Image Edge;       // accent bar that grows in from the left edge
        public Color Accent;     // this card's colour
        public float Width;

        /// <summary>
        /// A sweep below 0 means no sweep is running; from 0 to 1 it is the progress of the current
        /// pass.
        /// </summary>
        private bool over, settled; private float k = 0, sweep = -1f;
        public void OnPointerEnter(PointerEventData e) { over = true; sweep = 0f; settled = false; }
        public void OnPointerExit(PointerEventData e) { over = false; settled = false; }

        void Update()
        {
            // Settled only once k has reached its target and no sweep is left; enter and exit
            // clear it again.
            if (settled) return; // hover settled: free, just stays grown
            // At 7 per second a full grow or shrink takes about 0.14 s, and unscaled time keeps it
            // working while paused.
            k = Mathf.MoveTowards(k, over ? 1 : 0, Time.unscaledDeltaTime * 7f);
            settled = (k == (over ? 1 : 0)) && sweep < 0; // keep updating while the sweep runs
            transform.localScale = Vector3.one * (1f + 0.035f * k); // pops a little
            if (Edge)
            {
                // A sizeDelta y of 0 makes the height equal the vertical anchor span.
                Edge.rectTransform.sizeDelta = new Vector2(5 + 5 * k, 0); // grow from 5 to 10
                Edge.color = Color.Lerp(new Color(Accent.r, Accent.g, Accent.b, 0.9f), Color.white, 0.5f * k);
            }
            if (Shine && sweep >= 0) // hover light sweeps across, fading in/out
            {
                sweep += Time.unscaledDeltaTime * 1.8f;
                // 1.8 per second gives a pass of about 0.56 s, from half a width off-left to half
                // a width off-right.
                Shine.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-Width * 0.5f, Width * 1.5f, sweep), 0f);
                Shine.color = new Color(1, 1, 1, 0.35f * Mathf.Sin(Mathf.Clamp01(sweep) * Mathf.PI));
                if (sweep >= 1f) { sweep = -1f; }
            }
        }
    }
}
