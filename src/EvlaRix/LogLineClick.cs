/*
 * Lets one log line react to clicks: a left-button click that did not end a drag invokes OnClick,
 * and a null OnClick is ignored.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace EvlaRix
{
    /// <summary>ログ1行のクリック端子。左クリック・タップでハンドラを呼ぶ</summary>
    public class LogLineClick : MonoBehaviour, IPointerClickHandler
    {
        public Action<PointerEventData> OnClick;
        public void OnPointerClick(PointerEventData ev)
        {
            if (ev.button == PointerEventData.InputButton.Left && !ev.dragging) OnClick?.Invoke(ev);
        }
    }
}
