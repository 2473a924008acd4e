/*
 * Forwards Unity pointer events from this UI object to assignable callbacks, so other code can
 * pan, zoom or paint without handling input itself.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace EvlaRix
{
    public class Dragger : MonoBehaviour, IDragHandler, IScrollHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Action<Vector2> OnDragDelta;
        public Action<float> OnWheel;
        public Action<Vector2, bool> OnPaint;
        public Action OnPaintEnd;
        /// <summary>
        /// Each drag event fires both callbacks; the flag is true only for the right button.
        /// </summary>
        public void OnDrag(PointerEventData e) { OnDragDelta?.Invoke(e.delta); OnPaint?.Invoke(e.position, e.button == PointerEventData.InputButton.Right); }
        public void OnPointerDown(PointerEventData e) { OnPaint?.Invoke(e.position, e.button == PointerEventData.InputButton.Right); }
        public void OnPointerUp(PointerEventData e) { OnPaintEnd?.Invoke(); }
        /// <summary>
        /// Only the vertical scroll component is passed on.
        /// </summary>
        public void OnScroll(PointerEventData e) { OnWheel?.Invoke(e.scrollDelta.y); }
    }
}
