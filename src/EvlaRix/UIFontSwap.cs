/*
 * Every 0.25 s, scans all Text under this object, including inactive ones. Any that still uses
 * U.Font gets FontDB if bold and FontM otherwise, and bold is removed from its style.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 配下のテキストのうち既定フォント（U.Font）のものを、太字なら太字用・
    /// それ以外は本文用のフォントに差し替え、太字指定を外す。
    /// LateUpdate で 0.25 秒ごとに走査する。
    /// </summary>
    public class UIFontSwap : MonoBehaviour
    {
        float next;
        // 毎回の GetComponentsInChildren の再割当て回避
        readonly List<Text> buf = new List<Text>();
        void LateUpdate()
        {
            // Unscaled time keeps the scan running while timeScale is 0.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            GetComponentsInChildren(true, buf);
            foreach (var t in buf)
            {
                // A converted text no longer uses U.Font, so each one is changed only once.
                if (t.font != U.Font) continue;
                bool bld = t.fontStyle == FontStyle.Bold || t.fontStyle == FontStyle.BoldAndItalic;
                t.font = bld ? DeckEditor.FontDB : DeckEditor.FontM;
                if (t.fontStyle == FontStyle.Bold) t.fontStyle = FontStyle.Normal;
                else if (t.fontStyle == FontStyle.BoldAndItalic) t.fontStyle = FontStyle.Italic;
            }
        }
    }
}
