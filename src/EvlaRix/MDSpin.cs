using UnityEngine;

namespace EvlaRix
{
    // Spins its object forever (title orbit rings).
    public class MDSpin : MonoBehaviour
    {
        public float Speed = -40f;
        void Start() { if (GetComponent<Canvas>() == null) DeckEditor.OwnCanvas(gameObject); } // above the decorated backdrop panel
        /// <summary>
        /// Scaled Time.time stops it when timeScale is 0; -40 degrees per second is one clockwise
        /// turn every 9 s.
        /// </summary>
        void Update() { transform.localRotation = Quaternion.Euler(0, 0, Time.time * Speed); }
    }
}
