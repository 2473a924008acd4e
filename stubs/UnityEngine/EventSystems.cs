// Stand-in of Unity: UnityEngine.EventSystems. The handler interfaces, PointerEventData, ExecuteEvents, the
// UI raycast and the EventSystem; the pointer actions that the typed commands queue are dispatched here,
// once a frame before the scripts' Update, as the engine's input module would.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    /// <summary>
    /// Only Left and Right exist here; Unity's enum also has Up, Down and None.
    /// </summary>
    public enum MoveDirection { Left, Right }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerEnter { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public int clickCount { get; set; }
        /// <summary>
        /// Always null in this stub; Unity gives the camera of the raycaster that took the press,
        /// which is null only for a screen-space overlay canvas.
        /// </summary>
        public Camera pressEventCamera => null;
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    /// <summary>A move sent to the selected object when an arrow key is pressed.</summary>
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance;
        public int depth;
        public Vector3 worldPosition;
        public Vector2 screenPosition;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag((PointerEventData)e);
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag((PointerEventData)e);
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, e) => h.OnDrop((PointerEventData)e);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, e) => h.OnMove((AxisEventData)e);

        static bool Handles<T>(GameObject go)
        {
            foreach (var c in go.comps)
                if (c is T && !c.destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        /// <summary>Sends the event to every enabled handler on the object; true when there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (var c in target.comps.ToArray())
            {
                if (!(c is T h) || c.destroyed || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                any = true;
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        /// <summary>The first object from root up its parents that handles T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parentT)
                if (Handles<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var h = GetEventHandler<T>(root);
            if (h != null) Execute(h, eventData, functor);
            return h;
        }
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        /// <summary>The object a click selected (a Selectable); arrow keys send it moves.</summary>
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object; Unity's version also sends a deselect event to the previously
        /// selected object and a select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        protected override void OnEnable() { current = this; }
        protected override void OnDisable() { if (current == this) current = null; }

        /// <summary>True while the pointer (moved by the last typed command) is over a UI object.</summary>
        public bool IsPointerOverGameObject() => CommandPointer.overUI;
        /// <summary>
        /// The pointer id is ignored, so both overloads read the same flag that CommandPointer
        /// sets.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => CommandPointer.overUI;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            int depth = 0;
            foreach (var g in Raycast(eventData.position))
                raycastResults.Add(new RaycastResult { gameObject = g.gameObject, depth = depth--, screenPosition = eventData.position, worldPosition = g.transform.position });
        }

        /// <summary>The UI objects under a screen point that take raycasts, topmost first.</summary>
        internal static List<Graphic> Raycast(Vector2 screen)
        {
            var hits = new List<(Graphic g, int order, int index)>();
            foreach (var (g, order, index) in RaycastTargets())
            {
                var r = ScreenRect(g.rectTransform);
                if (r.Contains(screen)) hits.Add((g, order, index));
            }
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : b.index.CompareTo(a.index));
            return hits.ConvertAll(h => h.g);
        }

        /// <summary>Every active graphic that takes raycasts, with its canvas's sorting order and its hierarchy index.</summary>
        internal static List<(Graphic g, int order, int index)> RaycastTargets()
        {
            var list = new List<(Graphic, int, int)>();
            int index = 0;
            foreach (var root in Engine.roots.ToArray())
                Engine.Walk(root, 0, (t, d) =>
                {
                    index++;
                    if (!t.gameObject.activeInHierarchy) return;
                    var g = t.gameObject.GetComponent<Graphic>();
                    if (g == null || !g.enabled || !g.raycastTarget) return;
                    if (!Receives(t, out int order)) return;
                    list.Add((g, order, index));
                });
            return list;
        }

        /// <summary>Whether raycasts reach an object: its canvas has a raycaster and no group blocks them.</summary>
        internal static bool Receives(Transform t, out int order)
        {
            order = 0;
            Canvas canvas = null;
            for (var p = t; p != null; p = p.parentT)
            {
                foreach (var c in p.gameObject.comps)
                {
                    if (c is CanvasGroup cg && !cg.blocksRaycasts && cg.enabled) return false;
                    if (canvas == null && c is Canvas cv && cv.enabled) canvas = cv;
                }
                if (canvas != null && p == canvas.transform)
                {
                    var gr = canvas.GetComponent<GraphicRaycaster>();
                    if (gr == null || !gr.enabled) return false;
                }
            }
            if (canvas == null) return false;
            order = SortOrder(canvas);
            return true;
        }

        internal static int SortOrder(Canvas canvas)
        {
            for (var c = canvas; c != null; c = c.transform.parentT != null ? c.transform.parentT.gameObject.GetComponentInParent<Canvas>() : null)
                if (c.overrideSorting || c.transform.parentT == null || c.transform.parentT.gameObject.GetComponentInParent<Canvas>() == null) return c.sortingOrder;
            return 0;
        }

        internal static Rect ScreenRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float x0 = Mathf.Min(corners[0].x, corners[2].x), x1 = Mathf.Max(corners[0].x, corners[2].x);
            float y0 = Mathf.Min(corners[0].y, corners[2].y), y1 = Mathf.Max(corners[0].y, corners[2].y);
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        internal static void Process()
        {
            CommandPointer.Step();
            // The input module's move: an arrow key pressed this frame goes to the selected object.
            var selected = current != null ? current.currentSelectedGameObject : null;
            if (selected == null || !selected.activeInHierarchy) return;
            // Sends one move for each Left or Right Arrow key press. Unity's StandaloneInputModule
            // reads the horizontal and vertical input axes instead and repeats the move while the
            // input is held.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) ExecuteEvents.Execute(selected, new AxisEventData(current) { moveDir = MoveDirection.Left }, ExecuteEvents.moveHandler);
            if (Input.GetKeyDown(KeyCode.RightArrow)) ExecuteEvents.Execute(selected, new AxisEventData(current) { moveDir = MoveDirection.Right }, ExecuteEvents.moveHandler);
        }
    }

    /// <summary>The pointer that the typed commands move: a queue of steps, one a frame.</summary>
    internal static class CommandPointer
    {
        internal static bool overUI;
        static readonly Queue<Action> steps = new Queue<Action>();
        static readonly List<GameObject> hovered = new List<GameObject>();

        internal static bool Busy => steps.Count > 0;
        internal static void Clear() { steps.Clear(); hovered.Clear(); overUI = false; }

        internal static void Step()
        {
            if (steps.Count > 0) steps.Dequeue()();
        }

        static PointerEventData Data(Vector2 pos, int button) => new PointerEventData(EventSystem.current)
        {
            position = pos, pressPosition = pos, button = (PointerEventData.InputButton)button, eligibleForClick = true, clickCount = 1,
        };

        /// <summary>Enter/exit as the pointer moves onto target (a UI object or null).</summary>
        static void Hover(GameObject target, PointerEventData ev)
        {
            var chain = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parentT) chain.Add(t.gameObject);
            foreach (var h in hovered.ToArray())
                if (!chain.Contains(h)) { hovered.Remove(h); if (h != null) ExecuteEvents.Execute(h, ev, ExecuteEvents.pointerExitHandler); }
            // Enter goes first to the outermost newly hovered object and ends at target. Unity
            // sends it from the target up through its parents, child first.
            for (int i = chain.Count - 1; i >= 0; i--)
                if (!hovered.Contains(chain[i])) { hovered.Add(chain[i]); ExecuteEvents.Execute(chain[i], ev, ExecuteEvents.pointerEnterHandler); }
            ev.pointerEnter = target;
        }

        static void Move(Vector2 pos, GameObject target, bool ui)
        {
            Input.SetMouse(pos);
            overUI = ui && target != null;
        }

        /// <summary>A press on one frame and the release on the next, with the click when both hit the same handler.</summary>
        internal static void Click(GameObject target, Vector2 pos, bool ui, int button)
        {
            PointerEventData ev = null;
            steps.Enqueue(() =>
            {
                Move(pos, target, ui);
                Input.Press(button);
                ev = Data(pos, button);
                // A press deselects; the Selectable pressed (if any) selects itself in its OnPointerDown.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                if (!ui || target == null) return;
                ev.pointerCurrentRaycast = new RaycastResult { gameObject = target, screenPosition = pos };
                Hover(target, ev);
                var press = ExecuteEvents.ExecuteHierarchy(target, ev, ExecuteEvents.pointerDownHandler);
                ev.pointerPress = press ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            });
            steps.Enqueue(() =>
            {
                Input.Release(button);
                if (!ui || target == null) return;
                if (ev.pointerPress != null) ExecuteEvents.Execute(ev.pointerPress, ev, ExecuteEvents.pointerUpHandler);
                // The click goes to target's click handler whatever object took the press. Unity
                // clicks only when that handler is the same object as pointerPress and
                // eligibleForClick is still set.
                var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                if (click != null) ExecuteEvents.Execute(click, ev, ExecuteEvents.pointerClickHandler);
                ev.pointerPress = null;
            });
        }

        /// <summary>Press on from, move over frames, release on to: BeginDrag, Drag, Drop, EndDrag.</summary>
        internal static void Drag(GameObject from, Vector2 a, bool uiFrom, GameObject to, Vector2 b, bool uiTo, int frames)
        {
            PointerEventData ev = null;
            steps.Enqueue(() =>
            {
                Move(a, from, uiFrom);
                Input.Press(0);
                ev = Data(a, 0);
                if (!uiFrom || from == null) return;
                Hover(from, ev);
                ev.pointerPress = ExecuteEvents.ExecuteHierarchy(from, ev, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(from);
                ev.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(from);
            });
            for (int i = 1; i <= frames; i++)
            {
                float k = (float)i / frames;
                steps.Enqueue(() =>
                {
                    var p = Vector2.Lerp(a, b, k);
                    ev.delta = p - ev.position;
                    ev.position = p;
                    Move(p, k >= 1 ? to : from, k >= 1 ? uiTo : uiFrom);
                    if (ev.pointerDrag == null) return;
                    // BeginDrag fires on the first step after the press, however short the move.
                    // Unity waits until the pointer has moved past the event system's pixel drag
                    // threshold.
                    if (!ev.dragging)
                    {
                        ev.dragging = true;
                        ev.eligibleForClick = false;
                        ExecuteEvents.Execute(ev.pointerDrag, ev, ExecuteEvents.beginDragHandler);
                    }
                    ExecuteEvents.Execute(ev.pointerDrag, ev, ExecuteEvents.dragHandler);
                });
            }
            steps.Enqueue(() =>
            {
                Input.Release(0);
                if (uiTo && to != null)
                {
                    ev.pointerCurrentRaycast = new RaycastResult { gameObject = to, screenPosition = b };
                    Hover(to, ev);
                }
                if (ev.pointerPress != null) ExecuteEvents.Execute(ev.pointerPress, ev, ExecuteEvents.pointerUpHandler);
                if (ev.pointerDrag != null && ev.dragging && uiTo && to != null) ExecuteEvents.ExecuteHierarchy(to, ev, ExecuteEvents.dropHandler);
                if (ev.pointerDrag != null && ev.dragging) ExecuteEvents.Execute(ev.pointerDrag, ev, ExecuteEvents.endDragHandler);
                ev.dragging = false;
                ev.pointerDrag = null;
                ev.pointerPress = null;
            });
        }
    }
}
