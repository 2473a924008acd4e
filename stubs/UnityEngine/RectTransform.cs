// Stand-in of Unity: RectTransform (anchors, pivot, size and the rect they give inside the parent's rect),
// RectTransformUtility, Canvas, CanvasGroup and RectOffset. A screen-space canvas spans the fixed
// 1920x1080 screen, so world coordinates under it are screen pixels. No layout is computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), aPos, size = new Vector2(100, 100), piv = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 anchoredPosition { get => aPos; set => aPos = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => piv; set => piv = value; }

        public Vector2 offsetMin
        {
            get => aPos - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; size -= d; aPos += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => aPos + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; size += d; aPos += Vector2.Scale(d, piv); }
        }

        internal void CopyFrom(RectTransform o) { aMin = o.aMin; aMax = o.aMax; aPos = o.aPos; size = o.size; piv = o.piv; }

        /// <summary>The screen-space canvas at the top of a UI tree: it spans the screen.</summary>
        Canvas RootCanvas
        {
            get
            {
                if (parentT is RectTransform) return null;
                var c = gameObject.GetComponent<Canvas>();
                return c != null && c.renderMode != RenderMode.WorldSpace ? c : null;
            }
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        void Anchors(out Vector2 refPoint, out Vector2 sz)
        {
            var pr = ParentRect;
            var min = pr.min + Vector2.Scale(aMin, pr.size);
            var max = pr.min + Vector2.Scale(aMax, pr.size);
            refPoint = min + Vector2.Scale(max - min, piv);
            sz = max - min + size;
        }

        public Rect rect
        {
            get
            {
                Vector2 sz;
                var root = RootCanvas;
                if (root != null) sz = new Vector2(Screen.width, Screen.height) / root.scaleFactor;
                else Anchors(out _, out sz);
                return new Rect(-piv.x * sz.x, -piv.y * sz.y, sz.x, sz.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                Anchors(out var rp, out _);
                return new Vector3(rp.x + aPos.x, rp.y + aPos.y, lpos.z);
            }
            set
            {
                if (RootCanvas != null) return;
                Anchors(out var rp, out _);
                aPos = new Vector2(value.x - rp.x, value.y - rp.y);
                lpos.z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get { var root = RootCanvas; if (root != null) { float s = root.scaleFactor; return new Vector3(s, s, s); } return lscale; }
            set => lscale = value;
        }

        void LocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            LocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

    }

    public static class RectTransformUtility
    {
        // Screen-space canvases put world coordinates in screen pixels; with a camera the point is projected.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>
        /// The camera argument is ignored and the answer is always true: the point is just mapped
        /// through the inverse transform, whereas Unity casts the ray through the camera onto the
        /// rect's plane for camera and world-space canvases and returns false when that plane is
        /// missed.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p);
            return rect.rect.Contains(p);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float planeDistance { get; set; } = 100f;
        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get
            {
                var s = gameObject.GetComponent<UI.CanvasScaler>();
                return s != null && s.enabled ? s.Factor() : 1f;
            }
        }

        /// <summary>
        /// Empty in this stub, so no layout or canvas update happens, unlike Unity, which updates
        /// all canvases and runs their pending layout here.
        /// </summary>
        public static void ForceUpdateCanvases() { }

        internal static void SendWillRender()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}
