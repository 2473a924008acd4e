// Stand-in of Unity: the player's side of the engine. StandIn loads the game (its [RuntimeInitializeOnLoadMethod]
// methods), runs frames, and carries out the typed commands that stand in for mouse and keyboard
// (screen, click, rclick, drag, type, key, wait, quit). stubs/Player and the tests drive the game through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class StandIn
    {
        /// <summary>Game time the player runs after each command, so the screen catches up.</summary>
        public static float SettleSeconds = 0.5f;

        static InputField lastInput;

        /// <summary>True once Application.Quit has taken effect (OnApplicationQuit has run).</summary>
        public static bool HasQuit => Engine.quitDone;

        /// <summary>Creates the persistent folder, then calls every static [RuntimeInitializeOnLoadMethod] method of the assembly.</summary>
        public static void Load(Assembly game)
        {
            // As the engine does before the game starts: the persistent folder exists.
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            foreach (var type in game.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null || m.GetParameters().Length != 0) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
        }

        /// <summary>Runs n frames (each 1/60 s of game time).</summary>
        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !Engine.quitDone; i++) Engine.Frame();
        }

        /// <summary>Runs frames for that much game time (unscaled).</summary>
        public static void RunSeconds(float seconds)
        {
            float end = Time.unscaledTime + seconds - 1e-4f;
            while (Time.unscaledTime < end && !Engine.quitDone) Engine.Frame();
        }

        /// <summary>Quits as Application.Quit does (OnApplicationQuit runs).</summary>
        public static void Quit()
        {
            Engine.quitRequested = true;
            Engine.QuitNow();
        }

        /// <summary>Destroys every object and clears input and the loop, for a fresh start in the same process.</summary>
        public static void Reset()
        {
            Engine.Reset();
            CommandPointer.Clear();
            lastInput = null;
            Physics.clicked = null;
        }

        /// <summary>Carries out one typed command line and returns what it prints (empty when nothing).</summary>
        public static string Command(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return "";
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string output;
            switch (cmd)
            {
                case "screen": return Screen();
                case "click": output = Click(arg, 0); break;
                case "rclick": output = Click(arg, 1); break;
                case "drag": output = Drag(arg); break;
                case "type": output = TypeText(arg); break;
                case "key":
                    if (!Enum.TryParse(arg, true, out KeyCode k) || k == KeyCode.None) return "unknown key: " + arg + " (keys: " + string.Join(", ", Enum.GetNames(typeof(KeyCode)).Where(n => n != "None")) + ")";
                    Input.QueueKey(k);
                    output = "";
                    break;
                case "wait":
                    if (!float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) || s < 0) return "wait needs seconds, e.g. wait 2";
                    RunSeconds(s);
                    return "";
                case "quit": Quit(); return "";
                default: return "unknown command: " + cmd + " (screen, click LABEL, rclick LABEL, click #NAME, drag FROM TO, type TEXT, key NAME, wait SECONDS, quit)";
            }
            RunSeconds(SettleSeconds);
            return output;
        }

        // ---- what is on screen ----

        static readonly Regex tags = new Regex("<[^<>]*>");

        /// <summary>What a Text shows: rich-text tags dropped.</summary>
        static string Shown(Text t) => t.supportRichText ? tags.Replace(t.text, "") : t.text;

        /// <summary>Alpha of the canvas groups above (0 when one hides it).</summary>
        static float GroupAlpha(Transform t)
        {
            float a = 1f;
            for (var p = t; p != null; p = p.parentT)
                foreach (var c in p.gameObject.comps)
                    if (c is CanvasGroup g && g.enabled) a *= g.alpha;
            return a;
        }

        static bool Visible(Graphic g) => g != null && g.enabled && g.gameObject.activeInHierarchy && g.color.a > 0.01f && GroupAlpha(g.transform) > 0.01f;

        static bool UnderCanvas(Transform t) => t.gameObject.GetComponentInParent<Canvas>() != null;

        static string Screen()
        {
            var sb = new StringBuilder();
            var done = new HashSet<Text>();
            foreach (var root in Engine.roots.ToArray())
                Engine.Walk(root, 0, (t, depth) =>
                {
                    var go = t.gameObject;
                    if (!go.activeInHierarchy || !UnderCanvas(t)) return;
                    string pad = new string(' ', depth * 2);
                    var input = go.GetComponent<InputField>();
                    if (input != null && input.enabled)
                    {
                        string ph = input.placeholder is Text pt ? Shown(pt) : "";
                        sb.Append(pad).Append('<').Append(input.text.Length > 0 ? input.text.Replace("\n", " / ") : ph.Length > 0 ? "(" + ph + ")" : "").Append('>').Append('\n');
                        foreach (var x in go.GetComponentsInChildren<Text>(true)) done.Add(x);
                        return;
                    }
                    var slider = go.GetComponent<Slider>();
                    if (slider != null && slider.enabled)
                    {
                        sb.Append(pad).Append("<slider ").Append(slider.value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(">\n");
                        return;
                    }
                    var button = go.GetComponent<Button>();
                    if (button != null && button.enabled && GroupAlpha(t) > 0.01f)
                    {
                        var labels = go.GetComponentsInChildren<Text>().Where(x => Visible(x) && !done.Contains(x) && Shown(x).Trim().Length > 0).ToList();
                        foreach (var x in labels) done.Add(x);
                        string label = string.Join(" ", labels.Select(x => Shown(x).Replace("\n", " ").Trim()));
                        if (label.Length == 0) label = "#" + go.name;
                        sb.Append(pad).Append('[').Append(label).Append(']').Append(button.IsInteractable() ? "" : " (disabled)").Append('\n');
                        return;
                    }
                    var text = go.GetComponent<Text>();
                    if (text != null && !done.Contains(text) && Visible(text))
                    {
                        foreach (var l in Shown(text).Split('\n'))
                            if (l.Trim().Length > 0) sb.Append(pad).Append(l.Trim()).Append('\n');
                    }
                });
            return sb.ToString().TrimEnd('\n');
        }

        // ---- finding what a command names ----

        static string Flat(string s) => s.Replace("\r", "").Replace("\n", "");

        /// <summary>
        /// The active raycast-target UI object whose own or child text is the label (exact first, else containing it),
        /// the topmost (last in hierarchy order among canvases) that no later full-screen raycast target covers;
        /// or by GameObject name for "#NAME". covered names what hides the label when only hidden ones match.
        /// </summary>
        static GameObject Find(string label, out bool ui, out string covered)
        {
            ui = true;
            covered = null;
            // "LABEL @N": the N-th of the objects showing LABEL, in the order `screen` lists them (0: the topmost).
            int nth = 0;
            var at = Regex.Match(label, @"^(.*\S)\s+@(\d+)$");
            if (at.Success) { label = at.Groups[1].Value; nth = int.Parse(at.Groups[2].Value); }
            var targets = EventSystem.RaycastTargets();
            // Topmost last: by the canvas's sorting order, then hierarchy order.
            targets.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.index.CompareTo(b.index));
            var full = new List<(int at, Graphic g)>();
            for (int i = 0; i < targets.Count; i++)
            {
                var r = EventSystem.ScreenRect(targets[i].g.rectTransform);
                if (r.xMin <= 1 && r.yMin <= 1 && r.xMax >= UnityEngine.Screen.width - 1 && r.yMax >= UnityEngine.Screen.height - 1) full.Add((i, targets[i].g));
            }
            // The topmost match that no later full-screen target (other than its own parents) covers.
            GameObject Pick(Func<GameObject, bool> match, out string cover)
            {
                cover = null;
                var hits = new List<GameObject>();
                for (int i = targets.Count - 1; i >= 0; i--)
                {
                    var go = targets[i].g.gameObject;
                    if (!match(go)) continue;
                    var over = full.LastOrDefault(f => f.at > i && !go.transform.IsChildOf(f.g.transform)).g;
                    if (over == null) { if (nth == 0) return go; hits.Insert(0, go); continue; }
                    cover = cover ?? over.gameObject.name;
                }
                // Panels that match only through a matching child are left out of the count.
                hits = hits.Where(h => !hits.Any(o => o != h && o.transform.IsChildOf(h.transform))).ToList();
                return nth > 0 && nth <= hits.Count ? hits[nth - 1] : null;
            }
            if (label.StartsWith("#"))
            {
                string n = label.Substring(1);
                var hit = Pick(g => g.name == n, out covered);
                if (hit != null || covered != null) return hit;
                // A UI object by name that takes no raycast itself (its children do), else any object by name.
                GameObject any = null;
                foreach (var o in Object.FindObjectsOfType<Transform>())
                    if (o.gameObject.name == n) any = o.gameObject;
                if (any != null) ui = UnderCanvas(any.transform) && any.transform is RectTransform;
                return any;
            }
            bool Has(GameObject g, Func<string, bool> match)
            {
                foreach (var t in g.GetComponentsInChildren<Text>())
                    if (Visible(t) && match(Flat(Shown(t)).Trim())) return true;
                var f = g.GetComponentInParent<InputField>();
                return f != null && f.gameObject == g && match(Flat(f.text));
            }
            var exact = Pick(g => Has(g, s => s == label || s == Flat(label)), out covered);
            if (exact != null) return exact;
            var part = Pick(g => Has(g, s => s.Contains(label)), out var coveredPart);
            covered = covered ?? coveredPart;
            return part;
        }

        static Vector2 ScreenPoint(GameObject go, bool ui)
        {
            if (ui && go.transform is RectTransform rt) return EventSystem.ScreenRect(rt).center;
            Camera cam = null;
            foreach (var c in Object.FindObjectsOfType<Camera>())
                if (c.enabled && c.targetTexture == null && (cam == null || c.depth >= cam.depth)) cam = c;
            return cam != null ? (Vector2)cam.WorldToScreenPoint(go.transform.position) : new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);
        }

        static string NotFound(string label, string covered) => covered != null
            ? "\"" + label + "\" is covered by " + covered + " and can't be clicked now"
            : "nothing to click named \"" + label + "\" (try: screen)";

        static string Click(string label, int button)
        {
            if (label.Length == 0) return "click needs a label, e.g. click OK, or click #ObjectName";
            var go = Find(label, out bool ui, out var covered);
            if (go == null) return NotFound(label, covered);
            Physics.clicked = go;
            var field = go.GetComponentInParent<InputField>();
            if (field != null) lastInput = field;
            CommandPointer.Click(go, ScreenPoint(go, ui), ui, button);
            return "";
        }

        /// <summary>"drag FROM TO": each side a label or #NAME; a label with spaces is put in quotes.</summary>
        static string Drag(string arg)
        {
            var parts = Regex.Matches(arg, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (parts.Count != 2) return "drag needs two labels: drag FROM TO (quote a label with spaces)";
            var from = Find(parts[0], out bool uiFrom, out var c1);
            if (from == null) return NotFound(parts[0], c1);
            var to = Find(parts[1], out bool uiTo, out var c2);
            if (to == null) return NotFound(parts[1], c2);
            Physics.clicked = from;
            CommandPointer.Drag(from, ScreenPoint(from, uiFrom), uiFrom, to, ScreenPoint(to, uiTo), uiTo, 10);
            return "";
        }

        static string TypeText(string text)
        {
            if (lastInput == null || !lastInput.gameObject.activeInHierarchy) return "no input field: click one first";
            lastInput.Type(text);
            return "";
        }
    }
}
