/*
 * Holds the duel screen's per-instance state and shared static constants, and adds small helpers:
 * a frame-by-frame wait that an intro skip can cut short, test cards built from the card database
 * and sent to the effects player, a fallback attack line, and screen-space rectangle math for UI
 * elements. The Card and Player keyed dictionaries map game objects to the UI elements or values
 * drawn for them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // 対戦画面。
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>
        /// Both start at -1, which no collection count can equal.
        /// </summary>
        int lastVersion = -1;
        int lastLogCount = -1;
        readonly List<object> sel = new List<object>();
        readonly Dictionary<Player, Text> lifeText = new Dictionary<Player, Text>();
        readonly Dictionary<Player, RectTransform> lifeRT = new Dictionary<Player, RectTransform>();
        readonly Dictionary<Card, RectTransform> labels = new Dictionary<Card, RectTransform>();
        /// <summary>
        /// The concurrent collections here allow adds, removes and reads from more than one thread
        /// without an outer lock.
        /// </summary>
        public readonly ConcurrentDictionary<Card, float> JustShown = new ConcurrentDictionary<Card, float>();
        public readonly ConcurrentDictionary<Card, int> OpeningFly = new ConcurrentDictionary<Card, int>();
        float openingFlyAt = -1f;
        public readonly ConcurrentDictionary<Card, float> HandHold = new ConcurrentDictionary<Card, float>();
        readonly HashSet<Player> pinchSaid = new HashSet<Player>();
        public readonly DuelStats Stats = new DuelStats();
        string fxMode = "normal";
        /// <summary>
        /// Volatile, so a write from another thread is seen at once; -1 is the starting value.
        /// </summary>
        public volatile int TestHoldMs = -1;
        readonly List<Card> dbgSel = new List<Card>();
        readonly ConcurrentQueue<Action> pendingActions = new ConcurrentQueue<Action>();
        /// <summary>
        /// Five slots each, index-aligned with the five entries of PhaseNames and PhaseEn.
        /// </summary>
        readonly Image[] phaseChips = new Image[5];
        readonly Text[] phaseTexts = new Text[5];
        string phaseSubBase = "";
        int curPhaseIdx = -1;
        readonly List<Text> edgeBuf = new List<Text>();
        readonly HashSet<Text> edgeSkip = new HashSet<Text>();
        readonly List<Outline> olBuf = new List<Outline>();
        int stallVer = -1;
        float lastRebuildAt = -10f;
        HashSet<Card> heldCards = new HashSet<Card>();
        readonly Dictionary<RectTransform, string> plateSig = new Dictionary<RectTransform, string>();
        readonly Dictionary<Card, string> counterSig = new Dictionary<Card, string>();
        readonly Dictionary<Card, RectTransform> prayLabels = new Dictionary<Card, RectTransform>();
        readonly Dictionary<Player, Text> clockLabels = new Dictionary<Player, Text>();
        readonly Dictionary<Card, RectTransform> selMarks = new Dictionary<Card, RectTransform>();
        /// <summary>
        /// Each entry is a button's label, action, optional color (null when unset), font size,
        /// width, height and small flag.
        /// </summary>
        readonly List<(string text, Action act, Color? col, int size, float w, float h, bool small)> btnSpecs = new List<(string text, Action act, Color? col, int size, float w, float h, bool small)>();
        readonly List<Text> logRows = new List<Text>();
        int menuClosedFrame = -1;
        readonly Dictionary<Player, List<(int mana, int civ, float t)>> recovers = new Dictionary<Player, List<(int mana, int civ, float t)>>();
        readonly Dictionary<Player, List<Card>> orbOrder = new Dictionary<Player, List<Card>>();
        readonly HashSet<Player> shownMaster = new HashSet<Player>();
        readonly Dictionary<Card, float> heldCharge = new Dictionary<Card, float>();
        int tutShownPos = -1;
        readonly List<Image> spotDark = new List<Image>();
        readonly List<Image> spotEdge = new List<Image>();
        float spotGapAt = -1f;
        List<Rect> spotLast = new List<Rect>();
        readonly HashSet<string> autoShotNames = new HashSet<string>();

        /// <summary>
        /// Color components are RGBA in the 0 to 1 range.
        /// </summary>
        static readonly Color PanelBG = new Color(0.84f, 0.95f, 1f, 0.92f);
        static readonly Color Ink = DeckEditor.Ink;
        static readonly Color EdgeCol = new Color(0.3f, 0.72f, 0.95f, 0.95f);
        static readonly Color LightBox = new Color(0.9f, 0.97f, 1f, 0.97f);
        static readonly Color CandColor = MD.HLYellow;
        static readonly Color SelColor = new Color(0.3f, 1f, 0.4f);
        static readonly Color AttackColor = new Color(1f, 0.18f, 0.12f);
        static readonly Color BlockColor = new Color(0.3f, 0.65f, 1f);
        public static string InitDiag = "";
        /// <summary>
        /// Static, so one stopwatch is shared by every screen instance.
        /// </summary>
        static readonly Stopwatch InitSw = new Stopwatch();
        public static string FxCheckModeNext = "normal";
        /// <summary>
        /// Index i of PhaseNames and PhaseEn names the same phase, for example index 2 is the main
        /// phase in both.
        /// </summary>
        static readonly string[] PhaseNames = { "開始", "ドロー", "メイン", "アタック", "終了" };
        static readonly string[] PhaseEn = { "START PHASE", "DRAW PHASE", "MAIN PHASE", "ATTACK PHASE", "END PHASE" };
        static readonly Civ[] CivTagOrder = { Civ.Darkness, Civ.Water, Civ.Light, Civ.Fire, Civ.Nature };
        static readonly Dictionary<Civ, Texture2D> civTags = new Dictionary<Civ, Texture2D>();
        public static string UpdDiag = "";
        static readonly Dictionary<string, Texture2D> counterIcons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// A fresh object equals only itself, so it works as a marker that no other value can
        /// match.
        /// </summary>
        static readonly object SpellFlowMark = new object();
        static readonly Civ[] OrbCivOrder = { Civ.Darkness, Civ.Water, Civ.Light, Civ.Fire, Civ.Nature };

        // 指定秒数待つ（イントロスキップで打ち切る）
        IEnumerator WaitSkippable(float sec) { float t0 = Time.time; while (Time.time - t0 < sec && !introSkip) yield return null; }

        Card TestCard(Player p, Func<CardDef, bool> f)
        {
            // Takes the highest-cost match; FirstOrDefault gives null when nothing matches.
            var d = CardDB.All.Values.Where(f).OrderByDescending(x => x.Cost).FirstOrDefault();
            if (d == null) { Toast("そのカードがありません"); return null; }
            // The new card belongs to p but is placed in no zone.
            return new Card(d, p) { Zone = Zone.None };
        }

        void TestPlayCard(Player p, Func<CardDef, bool> f, string text)
        {
            var c = TestCard(p, f);
            // A missing card has already been reported by a toast, so nothing is played.
            if (c != null) fx.TestPlay(new GameEvent { Kind = Melranex.Ev.Play, C = c, P = p, Text = text });
        }

        // 攻撃宣言のセリフ
        string AttackShout(Player p)
        {
            // The ?. yields null when PickTalk finds no line, which leads to the fallback below.
            var text = PickTalk(p, "attack", null)?.Text;
            return text ?? (p != me ? "負けないわ！" : "いくぜ！");
        }
        // プレイヤーのアバターの画面上の中心
        Vector2? AvatarCenter(Player p)
        {
            // Any player other than me is treated as the CPU side; a null avatar, or a transform
            // that is not a RectTransform, passes null on.
            var av = (p == me) ? myAv : cpuAv;
            return ScreenCenter(av?.transform as RectTransform);
        }
        internal static Rect? WorldRect(RectTransform rt)
        {
            // A null or inactive element has no rectangle.
            if (rt == null || !rt.gameObject.activeInHierarchy) return null;
            // World corners come as bottom-left, top-left, top-right, bottom-right, so cs[0] and
            // cs[2] are the min and max corners of an unrotated element.
            var cs = new Vector3[4]; rt.GetWorldCorners(cs);
            return Rect.MinMaxRect(cs[0].x, cs[0].y, cs[2].x, cs[2].y);
        }
        internal static Rect? UnionRect(Rect? a, Rect? b)
        {
            // Null acts as an empty rectangle: the union of null and a rectangle is that
            // rectangle.
            if (a == null) return b;
            if (b == null) return a;
            var A = a.Value; var B = b.Value;
            // Example: (0,0)-(2,2) joined with (1,1)-(3,3) gives (0,0)-(3,3).
            return Rect.MinMaxRect(Mathf.Min(A.xMin, B.xMin), Mathf.Min(A.yMin, B.yMin), Mathf.Max(A.xMax, B.xMax), Mathf.Max(A.yMax, B.yMax));
        }
    }
}
