/*
 * Unity component that forwards a pointer click to the On callback when Plat.IsRight accepts the
 * event.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace EvlaRix
{
    public class RightClick : MonoBehaviour, IPointerClickHandler
    {
        public System.Action On;

        public void OnPointerClick(PointerEventData e)
        {
            if (Plat.IsRight(e))
            {
                // If no callback is assigned, the click is silently ignored.
                On?.Invoke();
            }
        }
    }
}
