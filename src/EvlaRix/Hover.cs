using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace EvlaRix
{
    /// <summary>
    /// マウスが乗った・離れた・左クリックされたときに呼ぶ。Hover.On(go) で付ける（付いていれば
    /// それを返す）。go かその子にクリックを受ける Graphic が要る。
    /// </summary>
    public class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Action OnEnter, OnExit, OnLeft;

        public static Hover On(GameObject go)
        {
            var h = go.GetComponent<Hover>();
            if (h == null) h = go.AddComponent<Hover>();
            return h;
        }

        public void OnPointerEnter(PointerEventData e) { OnEnter?.Invoke(); }
        public void OnPointerExit(PointerEventData e) { OnExit?.Invoke(); }
        // Right clicks are left to RightClick and the like.
        public void OnPointerClick(PointerEventData e) { if (Plat.IsLeft(e)) OnLeft?.Invoke(); }
    }
}
