/*
 * Keeps this object at a card's position each frame, and destroys itself once the card is gone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public class FollowCardObj : MonoBehaviour
    {
        public CardObj O;
        void LateUpdate()
        {
            if (O == null || O.Root == null) { Destroy(gameObject); return; }
            transform.position = O.T.position;
        }
    }
}
