using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // A beam of cover sweeping corner to corner while the lobby fades in (title -> menu handoff).
    public class MDWipe : MonoBehaviour
    {
        private CanvasGroup cg;
        private RectTransform band;
        private float t;

        public void Init(CanvasGroup c, RectTransform b) { cg = c; band = b; }
        void Update()
        {
            // t reaches 1 after 0.45 s of unscaled time.
            t += Time.unscaledDeltaTime / 0.45f;
            if (band != null) band.anchoredPosition = new Vector2(Mathf.Lerp(-1600f, 1600f, t), Mathf.Lerp(-500f, 500f, t));
            // Cover stays fully opaque until t = 0.2 (about 0.09 s), then fades to 0 by t = 1.
            if (cg != null) cg.alpha = 1f - Mathf.Clamp01((t - 0.2f) / 0.8f);
            // Re-raised every frame so siblings added during the wipe never draw over it.
            transform.SetAsLastSibling();
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
