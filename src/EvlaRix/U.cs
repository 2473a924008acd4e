/*
 * Builds uGUI objects in code with static helpers that all start from Rect, which makes a named
 * RectTransform under a parent. Panel and Label add an Image or a Text to such a rect, and Btn and
 * Scroll combine them with the sizing helpers (Fixed, Stretch, LE) into larger widgets. HL, VL and
 * Grid add layout groups whose children are sized from LayoutElement values set through LE. The
 * only shared state is the pair of fonts. Any helper that reaches the Font or Legacy getter
 * creates them on first use, so InitFont never has to be called first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// uGUI の部品を組み立てる道具。どの画面もこれで作る。
    /// Label / Panel / FillLabel / Clear は Transform に、Stretch は RectTransform に
    /// 拡張メソッドとしても呼べる。
    /// </summary>
    public static class U
    {
        /// <summary>
        /// Both fonts are filled only by InitFont. Both getters test only font, so a null legacy is
        /// returned as null and does not make InitFont run again.
        /// </summary>
        static UnityEngine.Font font, legacy;

        /// <summary>既定の文字（OS の日本語フォントから作る）。InitFont より前に読まれたらその場で作る。</summary>
        public static UnityEngine.Font Font { get { if (font == null) InitFont(); return font; } }

        /// <summary>
        /// Unity 内蔵のフォント。画面外でカード絵を描くとき、U.Font の文字をこれに差し替える
        /// （無ければ差し替えない）。
        /// </summary>
        public static UnityEngine.Font Legacy { get { if (font == null) InitFont(); return legacy; } }

        /// <summary>
        /// Calling this again replaces both fields with new Font objects. Text components that were
        /// already built keep the font they were given.
        /// </summary>
        public static void InitFont()
        {
            // Unity uses the first of these fonts installed on the OS.
            font = UnityEngine.Font.CreateDynamicFontFromOSFont(
                new[] { "Meiryo UI", "Meiryo", "Yu Gothic UI", "Yu Gothic", "MS Gothic", "Noto Sans CJK JP", "Noto Sans JP", "Arial" }, 32);
            legacy = Resources.GetBuiltinResource<UnityEngine.Font>("LegacyRuntime.ttf");
        }

        /// <summary>名前つきの空の RectTransform を parent の下に作る。</summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            // Passing typeof(RectTransform) makes the object's transform a RectTransform, which is
            // what lets the next line's cast succeed.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // With worldPositionStays false, the new rect keeps its default local values under the
            // parent rather than its world position.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>単色の Image。クリックを受ける（飾りは呼び出し側で raycastTarget を切る）。</summary>
        public static Image Panel(this Transform parent, Color color, string name)
        {
            // Rect's defaults are left as they are, so the panel's size and place are set
            // afterwards by the caller, for example with Fixed, Stretch or Anchor.
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = true;
            return img;
        }

        /// <summary>
        /// 文字。fit なら枠に収まるまで size から pad まで縮める（pad が縮める下限の文字の大きさ）。
        /// クリックは受けない。
        /// </summary>
        public static Text Label(this Transform parent, string text, int size, Color color,
            TextAnchor align = TextAnchor.MiddleCenter, bool fit = false, int pad = 8)
        {
            var t = Rect("label", parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.supportRichText = true;
            // A label laid over a Panel or Btn therefore never blocks clicks meant for the Image
            // under it.
            t.raycastTarget = false;
            if (fit)
            {
                // Best fit lets Unity pick a size between resizeTextMinSize and resizeTextMaxSize.
                // For example, Btn passes size 20 and pad 10, so its text shrinks from 20 down to
                // no smaller than 10.
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = pad;
                t.resizeTextMaxSize = size;
            }
            return t;
        }

        /// <summary>揃えを anchor の名で渡す呼び方（GameScreen3D.Modals.cs）。</summary>
        public static Text Label(this Transform parent, string text, int size, Color color, TextAnchor anchor)
        {
            return Label(parent, text, size, color, anchor, false, 8);
        }

        /// <summary>parent いっぱいに（縁を pad あけて）広げた文字。raycast でクリックを受ける。</summary>
        public static Text FillLabel(this Transform parent, string text, int size, Color color,
            TextAnchor align = TextAnchor.MiddleCenter, float pad = 0, bool raycast = false)
        {
            // The label is built without best fit. The same pad is then applied on all four sides,
            // and the raycast choice (false by default) replaces the false that Label set.
            var t = Label(parent, text, size, color, align);
            Stretch(t.rectTransform, pad, pad, pad, pad);
            t.raycastTarget = raycast;
            return t;
        }

        /// <summary>
        /// 押せる四角。色の板に文字を重ね、大きさは w×h（LayoutElement にも入れる）。
        /// 文字は子の Text にあるので、GetComponentInChildren&lt;Text&gt; で引ける。
        /// </summary>
        public static Button Btn(Transform parent, string text, Action onClick, Color? color = null,
            int size = 20, float w = 160, float h = 46)
        {
            // Panel leaves raycastTarget on, and that Image is what lets the Button on the same
            // object receive clicks. The label on top does not take them.
            var img = Panel(parent, color ?? new Color(0.3f, 0.45f, 0.7f), "btn");
            // Fixed gives the size when the parent has no layout group. LE gives the same size
            // when a layout group controls the children and ignores the rect's own size, which is
            // why both are set.
            Fixed(img.rectTransform, w, h);
            LE(img.gameObject, w, h);
            // The text is inset 4 on the left and right and 2 on the top and bottom of the button.
            // Inside that space it shrinks from size down to 10.
            var t = Label(img.transform, text, size, Color.white, TextAnchor.MiddleCenter, true, 10);
            Stretch(t.rectTransform, 4, 2, 4, 2);
            var b = img.gameObject.AddComponent<Button>();
            // The Action is wrapped in a lambda to fit the UnityAction listener. A null onClick
            // gives a button that has no listener at all.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            return b;
        }

        public static void SetBtnText(Button b, string text)
        {
            // This returns the first Text found on the button or below it. That is the label Btn
            // added as the first child, unless another Text was placed ahead of it.
            b.GetComponentInChildren<Text>().text = text;
        }

        /// <summary>親の割合 (x0, y0)-(x1, y1) に置き、内側へ pad あける。</summary>
        public static void Anchor(RectTransform rt, float x0, float y0, float x1, float y1, float pad = 0)
        {
            // Example: Anchor(rt, 0, 0, 0.5f, 1, 10) fills the left half of the parent with a
            // 10-unit gap on every side.
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.offsetMin = new Vector2(pad, pad);
            rt.offsetMax = new Vector2(-pad, -pad);
        }

        /// <summary>親いっぱいに広げる。余白は 左・上・右・下 の順。</summary>
        public static void Stretch(this RectTransform rt, float left = 0, float top = 0, float right = 0, float bottom = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // offsetMin is the bottom-left corner and offsetMax is the top-right, so right and top
            // are negated to move inward. Stretch(4, 2, 4, 2) leaves 4 at the left and right and 2
            // at the top and bottom.
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>親の中央に w×h の大きさで置く。</summary>
        public static void Fixed(RectTransform rt, float w, float h)
        {
            // With both anchors at the same point, sizeDelta is the real size. anchoredPosition is
            // not touched, so a fresh rect from Rect sits at the centre.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// レイアウト上の大きさ。負の値は変えない。高さは height・h・pref のどの名でも渡せる。
        /// minH は最小の高さ、flex は横に伸びる割合。
        /// </summary>
        public static LayoutElement LE(GameObject go, float width = -1, float height = -1, float minH = -1,
            float flex = -1, float h = -1, float pref = -1)
        {
            // An existing LayoutElement is reused, so repeated calls merge their values instead of
            // adding a second component.
            var le = go.GetComponent<LayoutElement>();
            if (le == null) le = go.AddComponent<LayoutElement>();
            // pref beats h, and h beats height. For example, height 30 with h 40 gives 40, and
            // adding pref 50 gives 50.
            if (h >= 0) height = h;
            if (pref >= 0) height = pref;
            // Any negative value leaves that field unchanged, while 0 is written. Calling LE(go)
            // with no values only makes sure the component exists.
            if (width >= 0) le.preferredWidth = width;
            if (height >= 0) le.preferredHeight = height;
            if (minH >= 0) le.minHeight = minH;
            if (flex >= 0) le.flexibleWidth = flex;
            return le;
        }

        /// <summary>部品（U.Label の Text など）をそのまま渡す呼び方。</summary>
        public static LayoutElement LE(Component c, float width = -1, float height = -1) => LE(c.gameObject, width, height);

        /// <summary>横に並べる。子の大きさは LayoutElement の値に従い、余りには広げない。</summary>
        public static HorizontalLayoutGroup HL(GameObject go, float spacing = 0, int pad = 0, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var hl = go.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = spacing;
            hl.padding = new RectOffset(pad, pad, pad, pad);
            hl.childAlignment = align;
            // Children take their preferred sizes, from LayoutElement or their own content, and
            // are never stretched to fill spare room.
            hl.childControlWidth = true; hl.childControlHeight = true;
            hl.childForceExpandWidth = false; hl.childForceExpandHeight = false;
            return hl;
        }

        /// <summary>揃えを childAlignment の名で渡す呼び方（CardCreator+Statics.cs）。</summary>
        public static HorizontalLayoutGroup HL(GameObject go, float spacing, TextAnchor childAlignment)
        {
            return HL(go, spacing, 0, childAlignment);
        }

        /// <summary>縦に並べる。control なら子の大きさを LayoutElement の値で決める。</summary>
        public static VerticalLayoutGroup VL(GameObject go, float spacing = 0, int pad = 0,
            TextAnchor align = TextAnchor.UpperLeft, bool control = true)
        {
            var vl = go.AddComponent<VerticalLayoutGroup>();
            vl.spacing = spacing;
            vl.padding = new RectOffset(pad, pad, pad, pad);
            vl.childAlignment = align;
            // When control is false, the group only positions the children and keeps the sizes
            // already set on them, for example by Fixed.
            vl.childControlWidth = control; vl.childControlHeight = control;
            vl.childForceExpandWidth = false; vl.childForceExpandHeight = false;
            return vl;
        }

        /// <summary>升目に並べる。cols が 1 以上なら列の数を決める。</summary>
        public static GridLayoutGroup Grid(GameObject go, Vector2 cell, Vector2 spacing, int cols = 0)
        {
            var g = go.AddComponent<GridLayoutGroup>();
            g.cellSize = cell;
            g.spacing = spacing;
            // A cols value of 0 or less keeps the grid's default constraint, which fits as many
            // columns as the width allows.
            if (cols > 0)
            {
                g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                g.constraintCount = cols;
            }
            return g;
        }

        /// <summary>
        /// 巻き物。bg 色の板が parent いっぱいに広がり、その中の viewport が切り抜き、
        /// content（上端に付き、中身の高さに伸びる）を out で返す。
        /// </summary>
        public static ScrollRect Scroll(Transform parent, bool vertical, out RectTransform content, Color bg)
        {
            // The Panel takes raycasts, so drags that start on empty background still reach the
            // ScrollRect.
            var img = Panel(parent, bg, "scroll");
            Stretch(img.rectTransform, 0, 0, 0, 0);
            var sr = img.gameObject.AddComponent<ScrollRect>();
            sr.horizontal = !vertical;
            sr.vertical = vertical;
            var vp = Rect("viewport", img.transform);
            Stretch(vp, 0, 0, 0, 0);
            // RectMask2D hides whatever part of content falls outside the viewport.
            vp.gameObject.AddComponent<RectMask2D>();
            content = Rect("content", vp);
            // Content is pinned to the top edge and stretched across the width. With the pivot at
            // the top and sizeDelta zero, its width equals the viewport's and it grows downward.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;
            // The fitter takes the content's preferred size along the scrolling axis. That size
            // comes from a layout group the caller adds to content, such as VL.
            var fit = content.gameObject.AddComponent<ContentSizeFitter>();
            if (vertical) fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            else fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.viewport = vp;
            sr.content = content;
            return sr;
        }

        /// <summary>子をすべて消す（Destroy なので、消えるのはこのフレームの終わり）。</summary>
        public static void Clear(this Transform t)
        {
            // Destroy is deferred, so the old children still count in childCount and GetChild
            // until the frame ends. New children added right after this call sit alongside them
            // until then.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>
        /// 丸い縁取り（RoundOutline）。すでに付いていればそれを使い直すので、毎フレーム呼んでもよい。
        /// </summary>
        public static RoundOutline Outline(GameObject go, Color color, float width = 2)
        {
            var o = go.GetComponent<RoundOutline>();
            if (o == null) o = go.AddComponent<RoundOutline>();
            o.effectColor = color;
            // The distance is written as (width, -width), the same form OutlineClassic uses.
            o.effectDistance = new Vector2(width, -width);
            return o;
        }

        /// <summary>Unity の四方向の縁取り（UI.Outline）を足す。画面外で描くカード絵の文字に使う。</summary>
        public static UnityEngine.UI.Outline OutlineClassic(GameObject go, Color color, float width)
        {
            // This always adds a new component, unlike Outline. Calling it twice on the same
            // object leaves two outlines.
            var o = go.AddComponent<UnityEngine.UI.Outline>();
            o.effectColor = color;
            o.effectDistance = new Vector2(width, -width);
            return o;
        }
    }
}
