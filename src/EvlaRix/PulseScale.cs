using UnityEngine;

namespace EvlaRix {
// Gently pulses the object's scale around 1.
public class PulseScale : MonoBehaviour {
    void Update() {
        // The scale swings from 0.96 to 1.04 with a period of about 1.8 s, overwriting any other
        // scale on this object each frame.
        transform.localScale = Vector3.one * (1f + 0.04f * Mathf.Sin(Time.time * 3.5f));
    }
}
}
