using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace EvlaRix
{
    // Sparkles: one shared mote field across the menu, tinted by Tint.
    // It paints above the backdrop panel on its own canvas.
    public class MenuSparkles : MonoBehaviour
    {
        public int Count = 34;
        public int Bokeh = 7; // big soft blobs drifting slowest
        public Color Tint = Color.white;
        private readonly List<Mote> motes = new List<Mote>();
        /// <summary>
        /// Drift is nonzero only for bokeh, because its range excludes 0; Update relies on this to
        /// tell bokeh from glints and stars.
        /// </summary>
        private struct Mote { public RectTransform Rt; public RawImage Img; public float Speed, Phase, Alpha, Drift; public bool Star; }

        void Start()
        {
            DeckEditor.OwnCanvas(gameObject);
            var rc = GetComponent<GraphicRaycaster>(); // decoration only: clicks must never stall on the raycaster
            if (rc != null) Destroy(rc);

            // far layer: huge soft blobs drifting slowest
            for (int i = 0; i < Bokeh; i++)
            {
                var b = MD.Raw(transform, MD.Radial, new Color(Tint.r, Tint.g, Tint.b, 0), "bokeh");
                float s = Random.Range(160f, 420f);
                b.rectTransform.sizeDelta = new Vector2(s, s);
                b.rectTransform.anchorMin = b.rectTransform.anchorMax = new Vector2(Random.value, Random.value);
                motes.Add(new Mote { Rt = b.rectTransform, Img = b, Speed = Random.Range(0.002f, 0.007f),
                    Phase = Random.value * 10f, Alpha = Random.Range(0.07f, 0.14f), Drift = Random.Range(0.004f, 0.012f) * (Random.value < 0.5f ? 1 : -1) });
            }
            for (int i = 0; i < Count; i++)
            {
                // With the default 34, indices 0, 3 … 33 give 12 stars.
                bool star = (i % 3 == 0); // a third are star sparkles, the rest radial glints
                var m = MD.Raw(transform, star ? Assets3D.Star : MD.Radial, new Color(Tint.r, Tint.g, Tint.b, 0), "mote");
                float s = star ? Random.Range(16f, 34f) : Random.Range(6f, 20f);
                m.rectTransform.sizeDelta = new Vector2(s, s);
                m.rectTransform.anchorMin = m.rectTransform.anchorMax = new Vector2(Random.value, Random.value);
                // stars spin and flare; glints twinkle
                motes.Add(new Mote { Rt = m.rectTransform, Img = m, Speed = Random.Range(0.012f, 0.04f),
                    Phase = Random.value * 10f, Alpha = star ? 0.9f : 0.6f, Star = star });
            }
        }

        void Update()
        {
            // Unscaled time keeps the field moving while the game is paused.
            float dt = Time.unscaledDeltaTime, t = Time.unscaledTime;
            for (int i = 0; i < motes.Count; i++)
            {
                // Mote is a struct copy, but only fields are read; writes go through the Rt and
                // Img references, so nothing has to be stored back.
                var m = motes[i];
                // Skips a mote whose RectTransform has been destroyed.
                if (m.Rt == null) continue;
                Vector2 a = m.Rt.anchorMin;
                a.y += m.Speed * dt;
                a.x += (m.Drift + Mathf.Sin(t * 0.6f + m.Phase) * 0.004f) * dt; // slow horizontal walk
                // The wider 0.08 margin lets bokeh up to 420 px across leave before it wraps.
                if (a.y > 1.08f) { a.y = -0.08f; a.x = Random.value; }
                if (a.x > 1.15f) a.x = -0.15f; else if (a.x < -0.15f) a.x = 1.15f; // wrap so bokeh never empties one corner
                m.Rt.anchorMin = m.Rt.anchorMax = a;
                // Cubing the clamped sine keeps stars dark for half of each cycle and short at the
                // peak: a sine of 0.5 gives 0.125.
                float tw = m.Star
                    ? Mathf.Pow(Mathf.Clamp01(Mathf.Sin(t * 1.3f + m.Phase * 3f)), 3f) // brief flare, mostly dim
                    : (m.Drift != 0 ? 0.7f + 0.3f * Mathf.Sin(t * 0.4f + m.Phase) // big haze: slow breathe
                     : (0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(t * 1.7f + m.Phase * 3f)))); // glint: fairy twinkle
                m.Img.color = new Color(Tint.r, Tint.g, Tint.b, m.Alpha * tw);
                // 20 degrees per second; a phase of up to 10 scatters the start angles over 360
                // degrees.
                if (m.Star) m.Rt.localRotation = Quaternion.Euler(0, 0, t * 20f + m.Phase * 36f);
            }
        }
    }

    // Screen entry: fades in and scales up to full size after a delay, then removes itself.
    public class MenuEnter : MonoBehaviour
    {
        public float Delay;
        public float From = 0.94f;
        public float Dur = 0.3f;

        private CanvasGroup cg;
        private bool made;
        private float t0;

        void Start()
        {
            cg = GetComponent<CanvasGroup>();
            // made records that this component added the group, so only that group is removed at
            // the end.
            if (cg == null) { cg = gameObject.AddComponent<CanvasGroup>(); made = true; }
            // Hidden and shrunk from the first frame, and held there until Delay has passed,
            // because u clamps to 0.
            cg.alpha = 0f; t0 = Time.unscaledTime; transform.localScale = Vector3.one * From;
        }

        void LateUpdate() // after other modules (portrait swaps, hover scales) rebuild this layout
        {
            // Dur must be above 0: it divides the elapsed time after the delay.
            float u = Mathf.Clamp01((Time.unscaledTime - t0 - Delay) / Dur);
            // Cubic ease-out: at u = 0.5 the ease is already 0.875.
            float ease = 1f - (1f - u) * (1f - u) * (1f - u);
            if (cg != null) cg.alpha = ease;
            transform.localScale = Vector3.one * Mathf.Lerp(From, 1f, ease);
            // The last frame applies ease 1, so alpha and scale are left at exactly 1 after
            // removal.
            if (u >= 1f)
            {
                if (made && cg != null) Destroy(cg); // only remove the group this component added
                Destroy(this);
            }
        }
    }

    // Sheen: ONE streak that periodically slides across its rect and rests, no fade between passes
    // (one sweep at a time keeps it a shine, not a glimmer). It scales with the rect.
    public class MenuSheen : MonoBehaviour
    {
        public RawImage Img;
        public float Delay;
        public float Period = 6f, Alpha = 0.3f, WidthRate = 0.3f, Sweep = 0.75f; // slower + dimmer: sweeps, not flashes
        public float Float;   // >0: gentle vertical bob (the logo just floats)

        private float t0; private bool hidden = true; private Vector2 basePos; private bool init;
        /// <summary>
        /// The raycaster is removed only when the sheen does not float.
        /// </summary>
        void Start() { t0 = Time.unscaledTime; if (GetComponent<Canvas>() == null) DeckEditor.OwnCanvas(gameObject); var rc = GetComponent<GraphicRaycaster>(); if (rc != null && Float <= 0f) Destroy(rc); }
        void Update()
        {
            var tr = (RectTransform)transform;
            if (Float > 0f) // bob the plate itself; children ride along, the streak stays locked to it
            {
                // The base is taken once, on the first Update; from then on the bob overwrites any
                // other change to anchoredPosition.
                if (!init) { basePos = tr.anchoredPosition; init = true; }
                tr.anchoredPosition = basePos + new Vector2(0f, Mathf.Sin(Time.unscaledTime * 0.8f) * Float);
            }
            if (Img == null) return;
            float t = Time.unscaledTime - t0 - Delay;
            // Period 6 with Sweep 0.75 gives a 0.75 s pass and 5.25 s of rest. Sweep must not
            // exceed Period, or the pass never finishes.
            float u = t < 0 ? -1f : Mathf.Repeat(t, Period) / Sweep; // 0=off-left .. 1=off-right, then rest
            // hidden makes the transparent colour be written once per rest, not every frame.
            if (u < 0 || u > 1f) { if (!hidden) { Img.color = new Color(1, 1, 1, 0); hidden = true; } return; }
            hidden = false;
            float w = tr.rect.width, h = tr.rect.height;
            // The streak is at least 60 px wide and 2.4 times the rect's height, so the tilted
            // streak still covers the rect vertically.
            Img.rectTransform.sizeDelta = new Vector2(Mathf.Max(60f, w * WidthRate), h * 2.4f);
            // The x range assumes the streak is anchored at left-middle, as Sheen and Logo set it.
            Img.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-w * 0.3f, w * 1.3f, u), 0f);
            Img.color = new Color(1, 1, 1, Alpha * Mathf.Sin(u * Mathf.PI)); // one clean in-and-out
        }
    }

    // Edge runner: a beam travelling along a control's edge line so the line reads as in motion.
    public class MenuEdgeRun : MonoBehaviour
    {
        private float phase;
        void Start()
        {
            phase = Random.value; // each instance starts somewhere else on the line
            DeckEditor.OwnCanvas(gameObject); var rc = GetComponent<GraphicRaycaster>(); if (rc != null) Destroy(rc);
        }
        void Update()
        {
            var tr = (RectTransform)transform;
            // phase in [0,1) starts each instance somewhere else on the 5 s loop.
            float u = Mathf.Repeat(Time.unscaledTime / 5f + phase, 1f); // one pass per 5s
            // Runs from 15% before to 15% past the line, so the beam enters and leaves past its
            // ends.
            float x = Mathf.Lerp(-0.15f, 1.15f, u);
            var p = new Vector2(x, 0.5f);
            tr.anchorMax = tr.anchorMin = p; // as anchors so it tracks the parent's real rect
            tr.anchoredPosition = Vector2.zero;
        }
    }

    // Single entry point for menu decorations and screen entry motion.
    public static class MenuDeco
    {
        // Drifting sparkle field (tint defaults to white).
        // clip: masks to its own rect so sparkles do not spill past the frame.
        public static void Sparkles(Transform parent, int count = 34, Color? color = null, int bokeh = 7, bool clip = false)
        {
            var hold = U.Rect("sparkles", parent);
            // The 5 px inset on each side applies only when clipping.
            U.Stretch(hold, clip ? 5 : 0, clip ? 5 : 0, clip ? 5 : 0, clip ? 5 : 0); // clip insets past vertical layouts' padding
            if (clip)
            {
                hold.gameObject.AddComponent<RectMask2D>();
                // a RectMask2D built inside a layout flow squashes its siblings to its own local width; ignore it
                hold.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            var s = hold.gameObject.AddComponent<MenuSparkles>();
            // A null colour falls back to white.
            s.Count = count; s.Tint = color ?? Color.white; s.Bokeh = bokeh;
        }

        // One-shot screen entry: fade + settle after the given delay.
        public static void Enter(Component c, float delay, float from = 0.94f, float dur = 0.3f)
        {
            if (c == null) return; // targets can already be gone
            var e = c.gameObject.AddComponent<MenuEnter>(); e.Delay = delay; e.From = from; e.Dur = dur;
        }

        // Button light sweep: the MenuSheen engine clipped to a button through a masked holder.
        // delay offsets the first pass (cards stagger so one card shines at a time).
        public static void Sheen(Component button, float delay, float period = 6f)
        {
            if (button == null) return;
            var hold = U.Rect("sheen", button.transform);
            U.Stretch(hold, 3, 3, 3, 3);
            hold.gameObject.AddComponent<LayoutElement>().ignoreLayout = true; // inside a layouted button: riders must not steal a slot or crush siblings
            // The holder is already a child, so childCount is at least 1. With only the holder it
            // takes index 0; otherwise index 1, right after the first existing child.
            hold.SetSiblingIndex(Mathf.Min(1, button.transform.childCount - 1)); // above the button's own artwork, under its label
            hold.gameObject.AddComponent<RectMask2D>();
            var streak = MD.Raw(hold, MD.Streak, new Color(1, 1, 1, 0), "streak");
            // Left-middle anchoring is what MenuSheen's x sweep range assumes.
            streak.rectTransform.anchorMin = new Vector2(0f, 0.5f); streak.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            streak.rectTransform.localRotation = Quaternion.Euler(0, 0, -20);
            var s = hold.gameObject.AddComponent<MenuSheen>();
            s.Img = streak; s.Delay = delay; s.Period = period;
        }

        // Logo shine: a brighter, narrower streak masked to the logo, plus a gentle float.
        public static void Logo(RawImage logo)
        {
            if (logo == null) return;
            // showMaskGraphic keeps the logo itself drawn while it clips the streak.
            logo.gameObject.AddComponent<Mask>().showMaskGraphic = true; // the flash must stay inside the logo frame, not the rect around it
            var streak = MD.Raw(logo.transform, MD.Streak, new Color(1, 1, 1, 0), "shine");
            streak.rectTransform.anchorMin = new Vector2(0f, 0.5f); streak.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            streak.rectTransform.localRotation = Quaternion.Euler(0, 0, -24); // matches the art's incline
            var s = logo.gameObject.AddComponent<MenuSheen>();
            // Alpha 0.75 against the default 0.3 gives the brighter logo flash.
            s.Img = streak; s.Delay = 1.2f; s.Period = 5.5f; s.Alpha = 0.75f;
            s.Float = 6f; s.WidthRate = 0.22f; s.Sweep = 1f; // one full-width pass per loop, long rests between
        }

        // Beam along a control's edge line.
        public static void EdgeRun(Transform line, Color? color = null)
        {
            if (line == null) return;
            var c = color ?? Color.white;
            var beam = MD.Raw(line, MD.Streak, new Color(c.r, c.g, c.b, 0.9f), "run");
            // 320 px long, 11 px thick; MenuEdgeRun then moves it along the line.
            beam.rectTransform.sizeDelta = new Vector2(320f, 11f);
            beam.gameObject.AddComponent<MenuEdgeRun>();
        }

        // Storybook gloss on a panel surface: soft upper glaze + a crisp top rim (overline accent).
        public static void Gloss(Transform panel)
        {
            var glaze = MD.Raw(panel, MD.VGrad, new Color(1f, 1f, 1f, 0.20f), "gloss");
            var g = glaze.rectTransform;
            // The glaze covers the top 40% of the panel.
            g.anchorMin = new Vector2(0f, 0.6f); g.anchorMax = new Vector2(1f, 1f);
            // Inset 5 px at the sides and the top.
            g.offsetMin = new Vector2(5, 0); g.offsetMax = new Vector2(-5, -5);
            var rim = U.Panel(panel, new Color(1f, 1f, 1f, 0.55f), "glossLine");
            rim.raycastTarget = false;
            var l = rim.rectTransform;
            l.anchorMin = new Vector2(0, 1); l.anchorMax = new Vector2(1, 1); l.pivot = new Vector2(0.5f, 1);
            // The rim is 14 px short at each end, 1.5 px tall, and 4 px below the top edge, with
            // the pivot at the top.
            l.sizeDelta = new Vector2(-28, 1.5f); l.anchoredPosition = new Vector2(0, -4);
        }
    }
}
