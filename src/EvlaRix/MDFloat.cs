using UnityEngine;

namespace EvlaRix
{
    // The displayed name badge "floats": a slow sine bob around its starting position.
    public class MDFloat : MonoBehaviour
    {
        private Vector2 basePos; private bool init;
        void Start() { if (GetComponent<Canvas>() == null) DeckEditor.OwnCanvas(gameObject); } // the floating plate paints above the shaded backdrop: its own overlay
        void Update()
        {
            var tr = (RectTransform)transform;
            // The base is captured on the first Update; later outside moves are overwritten.
            if (!init) { basePos = tr.anchoredPosition; init = true; }
            // Bobs ±10 px every 2π / 0.9 ≈ 7 s, on scaled time.
            tr.anchoredPosition = basePos + new Vector2(0, Mathf.Sin(Time.time * 0.9f) * 10f);
        }
    }
}
