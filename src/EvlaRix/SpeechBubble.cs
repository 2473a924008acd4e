using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// キャラクターの吹き出し。Say で台詞を出し、決めた秒数で消える。出ている台詞より優先度の
    /// 低い台詞は、それが消えるまで出さない。
    /// </summary>
    public class SpeechBubble : MonoBehaviour
    {
        public bool Horizontal;       // 幅を台詞に合わせる（MaxWidth まで）。false なら作った幅のまま
        public float MaxWidth = 400f;
        public bool NoWrap;           // 折り返さない（改行だけで行を分ける）
        public bool TailUp;           // しっぽを上に出す（下から話す）

        static readonly Color Ink = new Color(0.12f, 0.2f, 0.3f);
        static readonly Color Edge = new Color(0.35f, 0.5f, 0.7f);
        const int FontSize = 24;
        const float PadX = 18f, PadY = 12f;

        bool mine;
        float width;
        Image body, tail;
        Text text;
        int prio;
        float until;

        /// <summary>
        /// parent の anchor から pos の所に、幅 width で作る（初めは隠れている）。mine なら右へ、
        /// そうでなければ左へ広がり、しっぽはその側の端に付く。
        /// </summary>
        public static SpeechBubble Create(RectTransform parent, Vector2 anchor, Vector2 pos, float width, bool mine = false)
        {
            var rt = U.Rect("speechBubble", parent);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(mine ? 0f : 1f, 0f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(width, 80f);
            var b = rt.gameObject.AddComponent<SpeechBubble>();
            b.mine = mine; b.width = width;
            b.tail = U.Panel(rt, Color.white, "tail");
            b.tail.raycastTarget = false;
            var tr = b.tail.rectTransform;
            tr.sizeDelta = new Vector2(22f, 22f);
            tr.localRotation = Quaternion.Euler(0, 0, 45);
            b.body = U.Panel(rt, Color.white, "body");
            b.body.raycastTarget = false;
            U.Stretch(b.body.rectTransform, 0, 0, 0, 0);
            U.Outline(b.body.gameObject, Edge, 2f);
            b.text = U.Label(rt, "", FontSize, Ink, TextAnchor.MiddleLeft);
            U.Stretch(b.text.rectTransform, PadX, PadY, PadX, PadY);
            rt.gameObject.SetActive(false);
            return b;
        }

        /// <summary>
        /// 台詞 s を secs 秒出す。出ている台詞より prio が低ければ出さない。strong（テンション強）は
        /// 太字で大きめ、地の色を濃くする。
        /// </summary>
        public void Say(string s, int prio, float secs, bool strong)
        {
            if (gameObject.activeSelf && Time.time < until && prio < this.prio) return;
            this.prio = prio;
            until = Time.time + secs;
            s = Dialogue.Tags(s);
            text.text = s;
            text.fontStyle = strong ? FontStyle.Bold : FontStyle.Normal;
            text.fontSize = strong ? FontSize + 4 : FontSize;
            body.color = strong ? new Color(1f, 0.93f, 0.8f) : Color.white;
            tail.color = body.color;
            Layout(s);
            gameObject.SetActive(true);
        }

        public void Hide() { gameObject.SetActive(false); }

        void Update()
        {
            if (Time.time >= until) Hide();
        }

        // Sizes the bubble to the line. A character counts as one font size wide (the lines are
        // mostly full-width Japanese), so no text measuring is needed.
        void Layout(string s)
        {
            var rt = (RectTransform)transform;
            int size = text.fontSize;
            string[] lines = (s ?? "").Split('\n');
            int longest = 1;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            float w = Horizontal ? Mathf.Min(MaxWidth, longest * size + PadX * 2) : width;
            w = Mathf.Max(w, size + PadX * 2);
            text.horizontalOverflow = NoWrap ? HorizontalWrapMode.Overflow : HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // Wrapped lines: each line takes as many rows as its width needs at this bubble width.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((w - PadX * 2) / size));
            int rows = 0;
            foreach (var l in lines) rows += NoWrap ? 1 : Mathf.Max(1, Mathf.CeilToInt(l.Length / (float)perRow));
            rt.sizeDelta = new Vector2(w, rows * size * 1.3f + PadY * 2);
            // The tail sits 30 in from the side the bubble grows from, on the bottom edge or, with
            // TailUp, the top edge.
            var tr = tail.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(mine ? 0f : 1f, TailUp ? 1f : 0f);
            tr.anchoredPosition = new Vector2(mine ? 30f : -30f, 0f);
        }
    }
}
