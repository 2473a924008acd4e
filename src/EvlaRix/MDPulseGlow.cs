using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // Pulses the object's outline: a breathing glow.
    public class MDPulseGlow : MonoBehaviour
    {
        private Outline o;
        void Start()
        {
            o = GetComponent<Outline>();
            // The nested Canvas gets its own GraphicRaycaster so the plate can still receive
            // pointer events.
            if (GetComponent<Canvas>() == null) { gameObject.AddComponent<Canvas>(); gameObject.AddComponent<GraphicRaycaster>(); } // the pulsing plate sits above the shaded backdrop
        }
        void Update()
        {
            if (o == null) return;
            // One breath every 2π / 2.4 ≈ 2.6 s, on scaled time.
            float k = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f); // breathing
            var c = o.effectColor; c.a = 0.3f + 0.6f * k; o.effectColor = c;
            // Alpha swings from 0.3 to 0.9 and the outline distance from 1.5 to 4 px.
            o.effectDistance = Vector2.one * (1.5f + 2.5f * k);
        }
    }
}
