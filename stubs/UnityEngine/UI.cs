// Stand-in of Unity's uGUI (UnityEngine.UI): the components keep their values and react to the EventSystem's
// events (Button clicks, InputField text, ScrollRect drag/scroll, a selected Slider's arrow-key steps); nothing
// is drawn and layout groups only keep their settings.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMat;
        Color m_Color = Color.white;
        Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Material defaultMaterial => defaultMat ?? (defaultMat = new Material(Shader.Find("UI/Default")));
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>
        /// Empty in this stub, whereas Unity's marks the vertices dirty and queues a graphic
        /// rebuild, so nothing here regenerates a mesh after a change.
        /// </summary>
        public virtual void SetVerticesDirty() { }

        /// <summary>The quad the engine would draw; game graphics override it (no mesh is drawn here).</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector4(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector4(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector4(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector4(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => sprite != null && sprite.texture != null ? sprite.texture : Texture2D.whiteTexture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture != null ? texture : Texture2D.whiteTexture;
    }

    public class Text : MaskableGraphic
    {
        string m_Text = "";
        TextGenerator gen, genLayout;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public float pixelsPerUnit { get { var c = canvas; return c != null ? c.scaleFactor : 1f; } }
        public TextGenerator cachedTextGeneratorForLayout => genLayout ?? (genLayout = new TextGenerator());
        public override Texture mainTexture => font != null && font.material != null && font.material.mainTexture != null ? font.material.mainTexture : Texture2D.whiteTexture;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents, pivot = rectTransform.pivot, font = font, fontSize = fontSize, fontStyle = fontStyle,
            textAnchor = alignment, lineSpacing = lineSpacing, richText = supportRichText, scaleFactor = pixelsPerUnit,
            color = color, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow,
            resizeTextForBestFit = resizeTextForBestFit, resizeTextMinSize = resizeTextMinSize, resizeTextMaxSize = resizeTextMaxSize,
            generateOutOfBounds = false,
        };

        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0))) / pixelsPerUnit;
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new ColorBlock { highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f), fadeDuration = 0.1f };
        public Graphic targetGraphic { get; set; }

        /// <summary>Interactable, and no canvas group above says otherwise.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // This walk climbs to the root and never looks at ignoreParentGroups, unlike Unity,
            // whose check stops climbing at an enabled CanvasGroup that ignores its parent groups.
            for (var t = transform; t != null; t = t.parentT)
                foreach (var c in t.gameObject.comps)
                    if (c is CanvasGroup g && g.enabled && !g.interactable) return false;
            return true;
        }

        /// <summary>A left press on an interactable one makes it the EventSystem's selected object.</summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) Select();
        }
        /// <summary>
        /// Pointer up, enter and exit do nothing in this stub, and no transition ever tints or
        /// swaps targetGraphic; in Unity these events drive the highlighted and pressed states that
        /// the colors block feeds.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable, IMoveHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        float m_Min, m_Max = 1f, m_Value;
        bool m_Whole;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_Whole; set { m_Whole = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }

        void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, m_Min, m_Max);
            if (m_Whole) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }

        /// <summary>An arrow key while selected: one step (1 with whole numbers, else a tenth of the range).</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            float step = m_Whole ? 1f : (m_Max - m_Min) * 0.1f;
            // Direction is ignored: any move other than Right lowers the value, so Up and Down
            // step it too, and Left lowers it even when the direction is RightToLeft. Unity's
            // Slider steps only along its own axis, honours a reversed direction and leaves other
            // moves to navigation. With a range of 0 to 1 and a value of 0.5, Down gives 0.4 here.
            // fillRect and handleRect are never moved either, unlike Unity.
            Set(m_Value + (eventData.moveDir == MoveDirection.Right ? step : -step), true);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        float m_Value;
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;
        public RectTransform handleRect { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value { get => m_Value; set { var v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>The content's and the view's extent along an axis, in the view's space.</summary>
        void Extents(int axis, out float cMin, out float cSize, out float vMin, out float vSize)
        {
            var vr = View.rect;
            vMin = vr.min[axis]; vSize = vr.size[axis];
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float a = View.InverseTransformPoint(corners[0])[axis], b = View.InverseTransformPoint(corners[2])[axis];
            cMin = Mathf.Min(a, b); cSize = Mathf.Abs(b - a);
        }

        float GetNormalized(int axis)
        {
            if (content == null) return 0;
            Extents(axis, out var cMin, out var cSize, out var vMin, out var vSize);
            if (cSize <= vSize) return vMin > cMin ? 1 : 0;
            return (vMin - cMin) / (cSize - vSize);
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Extents(axis, out var cMin, out var cSize, out var vMin, out var vSize);
            float want = vMin - value * (cSize - vSize);
            var p = content.anchoredPosition;
            p[axis] += want - cMin;
            content.anchoredPosition = p;
            onValueChanged.Invoke(normalizedPosition);
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition { get => new Vector2(GetNormalized(0), GetNormalized(1)); set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); } }

        void MoveBy(Vector2 d)
        {
            if (content == null) return;
            if (!horizontal) d.x = 0;
            if (!vertical) d.y = 0;
            content.anchoredPosition += d;
            onValueChanged.Invoke(normalizedPosition);
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// The raw pointer delta moves the content with no bounds, elasticity or inertia, and
        /// velocity is only stored. Unity's ScrollRect, which is elastic with inertia by default,
        /// keeps the content near the view and lets it glide after a drag.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (IsActive()) MoveBy(eventData.delta); }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { if (IsActive()) MoveBy(new Vector2(-eventData.scrollDelta.x, eventData.scrollDelta.y) * scrollSensitivity * 20f); }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";
        Text m_TextComponent;
        Graphic m_Placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; Show(); } }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string value) => SetText(value, false);

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            Show();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        /// <summary>Shows the text in the text component, and the placeholder while it is empty.</summary>
        void Show()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>Keeps what the content type lets through.</summary>
        internal string Filter(string s)
        {
            if (contentType != ContentType.IntegerNumber && contentType != ContentType.DecimalNumber) return s;
            var sb = new System.Text.StringBuilder();
            bool dot = false;
            foreach (var ch in s)
            {
                if (char.IsDigit(ch) || (ch == '-' && sb.Length == 0)) sb.Append(ch);
                else if (ch == '.' && contentType == ContentType.DecimalNumber && !dot) { dot = true; sb.Append(ch); }
            }
            return sb.ToString();
        }

        /// <summary>What typing does: the new text, onValueChanged, then onEndEdit as the field is left.</summary>
        internal void Type(string s)
        {
            if (!IsInteractable() || readOnly) return;
            isFocused = true;
            SetText(Filter(s), true);
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) isFocused = true; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float Factor()
        {
            // ConstantPhysicalSize returns scaleFactor here, where Unity scales by the screen's
            // DPI. ScaleWithScreenSize always blends width and height, and this stub has no Expand
            // or Shrink screen match modes, which Unity offers.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var r = referenceResolution;
            if (r.x <= 0 || r.y <= 0) return 1f;
            float lw = Mathf.Log(Screen.width / r.x, 2), lh = Mathf.Log(Screen.height / r.y, 2);
            return Mathf.Pow(2, Mathf.Lerp(lw, lh, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutUtility
    {
        /// <summary>A LayoutElement's preferred height, else a Text's, else the rect's own height.</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            // Unity's LayoutUtility takes the larger of the min and the preferred height across
            // all layout elements by priority, Images included, and gives 0 when none reports a
            // value. This stub reads only an enabled LayoutElement's preferredHeight and an
            // enabled Text's, and falls back to the rect's own height.
            float h = -1;
            foreach (var c in rect.gameObject.comps)
            {
                if (c is LayoutElement le && le.enabled && le.preferredHeight >= 0) h = Mathf.Max(h, le.preferredHeight);
                if (c is Text t && t.enabled) h = Mathf.Max(h, t.preferredHeight);
            }
            return h >= 0 ? h : rect.rect.height;
        }
    }

    [RequireComponent(typeof(Graphic))]
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        /// <summary>
        /// Empty, so neither Shadow nor Outline, which inherits it, changes the mesh. In Unity,
        /// Shadow adds one offset copy of the vertices in effectColor and Outline adds four.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            int start = verts.Count;
            verts.AddRange(stream);
            for (int i = 0; i < stream.Count; i++) indices.Add(start + i);
        }
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (var i in indices) stream.Add(verts[i]);
        }
        public void Dispose() { }
    }

    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }

        /// <summary>A slider as the editor builds it: background, fill area with fill, handle area with handle.</summary>
        public static GameObject CreateSlider(Resources resources)
        {
            var root = new GameObject("Slider", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160, 20);
            var bg = Child("Background", root.transform);
            bg.gameObject.AddComponent<Image>().sprite = resources.background;
            bg.anchorMin = new Vector2(0, 0.25f); bg.anchorMax = new Vector2(1, 0.75f); bg.sizeDelta = Vector2.zero;
            var fillArea = Child("Fill Area", root.transform);
            fillArea.anchorMin = new Vector2(0, 0.25f); fillArea.anchorMax = new Vector2(1, 0.75f);
            fillArea.anchoredPosition = new Vector2(-5, 0); fillArea.sizeDelta = new Vector2(-20, 0);
            var fill = Child("Fill", fillArea);
            fill.gameObject.AddComponent<Image>().sprite = resources.standard;
            fill.sizeDelta = new Vector2(10, 0);
            var handleArea = Child("Handle Slide Area", root.transform);
            handleArea.anchorMin = Vector2.zero; handleArea.anchorMax = Vector2.one; handleArea.sizeDelta = new Vector2(-20, 0);
            var handle = Child("Handle", handleArea);
            var handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.sprite = resources.knob;
            handle.sizeDelta = new Vector2(20, 0);
            var slider = root.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImg;
            return root;
        }

        static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }
}
