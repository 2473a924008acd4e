/*
 * Preloads and caches the frame textures a card needs, builds the BR frame from part images on a
 * background task, defines fixed slot layouts for character, action, multicolour action and
 * evolution frames, and runs a staged card render. WarmFrames fills the static dictionaries that
 * later composition reads, so RenderTexture2DStaged runs it before any composing. The render hands
 * its shared compose state back and forth around each yield, and rounds the corners of BR results
 * using the frame that was actually drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melranex;
using UnityEngine;

namespace EvlaRix {

public static partial class CardArt
{
    // 预先载入这张卡会用到的框；BR 框在后台线程里合成
    public static IEnumerator WarmFrames(CardDef def)
    {
        // A null definition ends the coroutine without yielding anything.
        if (def == null) { yield break; }
        // Rarity is read once; only "BR" cards go past the ordinary frames to build the composite
        // BR frame.
        bool br = CustomCards.LookRarity(def) == "BR";
        // Action and evolution cards load their own frame set here, but control then falls
        // through, so the character frame set below is loaded for every card type as well.
        if (IsAction(def))
        {
            // The last argument is true for action and character frames and false for evolution
            // frames.
            yield return PreloadFrame(actionFrames, def.Civ, string.Format("frame_action_{0}.png", def.Civ), true);
            if (def.IsMulti)
            {
                yield return PreloadFrame(actionFrames, def.Civ2.Value, string.Format("frame_action_{0}.png", def.Civ2.Value), true);
                yield return PreloadMulti(def, "action");
            }
            // The return value of FrameFor is not used here.
            FrameFor(def, ActionFrameTex, "action");
            yield return null;
        }
        else if (def.Type == CardType.Evolution)
        {
            yield return PreloadFrame(exFrames, def.Civ, string.Format("frame_ex_{0}.png", def.Civ), false);
            if (def.IsMulti)
            {
                yield return PreloadFrame(exFrames, def.Civ2.Value, string.Format("frame_ex_{0}.png", def.Civ2.Value), false);
                yield return PreloadMulti(def, "ex");
            }
            FrameFor(def, ExFrameTex, "ex");
            yield return null;
        }
        yield return PreloadFrame(frames, def.Civ, string.Format("frame_{0}.png", def.Civ), true);
        if (def.IsMulti)
        {
            yield return PreloadFrame(frames, def.Civ2.Value, string.Format("frame_{0}.png", def.Civ2.Value), true);
            yield return PreloadMulti(def, "char");
        }
        FrameFor(def, FrameTex, "char");
        yield return null;
        // Non-BR cards stop here.
        if (!br) { yield break; }

        string key = BRKey(def);
        Texture2D cached;
        // A cached non-null BR frame for this key means nothing is left to build.
        if (brFrames.TryGetValue(key, out cached) && cached != null) { yield break; }
        // The multicolour base is chosen only when the card is multicolour and that part loads;
        // otherwise a multicolour card falls back to the single base, single foil and the other
        // second-icon offset.
        bool multi = def.IsMulti && BRPart("br_base_multi.png") != null;
        // A yield follows each part load so the loading is spread across frames.
        yield return null;
        Color[] bas = BRPart(multi ? "br_base_multi.png" : "br_base.png");
        yield return null;
        Color[] disc = BRPart("br_disc.png");
        yield return null;
        // Base and disc are required; the foil source is not checked and may be passed on as null.
        if (bas == null || disc == null) { yield break; }
        Color[] foilSrc = BRPart(multi ? "br_foil_multi.png" : "br_foil.png");
        yield return null;
        Color c1 = CivColor(def.Civ);
        Color c2 = def.IsMulti ? CivColor(def.Civ2.Value) : c1;
        // Icons are (pixels, offset) pairs, and the first civ uses offset 0.
        var icons = new List<(Color[], int)> { (BRPart(string.Format("br_icon_{0}.png", def.Civ)), 0) };
        yield return null;
        if (def.IsMulti)
        {
            // Example: a two-civ card whose br_base_multi.png loads gets its second icon at 106;
            // if that part is missing, the same card uses 112.
            icons.Add((BRPart(string.Format("br_icon_{0}.png", def.Civ2.Value)), multi ? 106 : 112));
            yield return null;
        }
        // Only pixel arrays and colours gathered on the main thread go to the worker, since Unity
        // texture objects cannot be used off the main thread.
        var task = Task.Run(() => BRFrameCompute(def.IsMulti, bas, disc, foilSrc, icons, c1, c2));
        // Polls once per frame instead of blocking the main thread.
        while (!task.IsCompleted) { yield return null; }
        if (task.IsFaulted)
        {
            // A failed compute is logged and stores nothing, so a later call for this key builds
            // it again.
            Debug.LogWarning(task.Exception);
            yield break;
        }
        // Checked again because another coroutine may have stored this key while the task ran; the
        // entry already stored is kept.
        if (brFrames.TryGetValue(key, out cached) && cached != null) { yield break; }
        BRFrameStore(key, task.Result.Item1, task.Result.Item2);
        Texture2D foil;
        // If a foil texture now exists under the same key, it is also saved to the face cache
        // under a "brfoil_" name.
        if (brFoils.TryGetValue(key, out foil) && foil != null)
        {
            FaceCache.SaveNamed("brfoil_" + key, foil);
        }
        yield return null;
    }

    static readonly Dictionary<int, Texture2D> cardTex = new Dictionary<int, Texture2D>();
    static readonly HashSet<int> missing = new HashSet<int>();
    static readonly Dictionary<Civ, Texture2D> backgrounds = new Dictionary<Civ, Texture2D>();
    static readonly Dictionary<Civ, Texture2D> frames = new Dictionary<Civ, Texture2D>();
    static readonly Dictionary<string, Texture2D> multiFrames = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Equal to PW and PH in every layout below.
    /// </summary>
    static float psdW = 960f;
    static float psdH = 1340f;

    /// <summary>
    /// Every rectangle lies in the 960 by 1340 space given by PW and PH; Power is Vector4.zero in
    /// both action layouts but a real rectangle in the character and evolution layouts.
    /// </summary>
    public static readonly FrameLayout CharLayout = new FrameLayout
    {
        PW = 960f, PH = 1340f,
        Art = new Vector4(13f, 26f, 947f, 1310f),
        UpperBottom = 890f,
        Cost = new Vector4(40f, 42f, 182f, 162f),
        Kind = new Vector4(74f, 893f, 262f, 928f),
        Race = new Vector4(636f, 893f, 852f, 928f),
        Name = new Vector4(96f, 940f, 868f, 1000f),
        Body = new Vector4(77f, 1012f, 890f, 1212f),
        Power = new Vector4(190f, 1222f, 528f, 1300f),
        Credit = new Vector4(175f, 1302f, 560f, 1336f),
        Foot = new Vector4(560f, 1302f, 918f, 1336f),
        Flavor = new Vector4(532f, 1214f, 918f, 1300f)
    };

    /// <summary>
    /// Differs from CharLayout only in Kind's left edge (86, not 74), Body's bottom (1206, not
    /// 1212), a dark NameColor and a zero Power.
    /// </summary>
    public static readonly FrameLayout ActionLayout = new FrameLayout
    {
        PW = 960f, PH = 1340f,
        Art = new Vector4(13f, 26f, 947f, 1310f),
        UpperBottom = 890f,
        Cost = new Vector4(40f, 42f, 182f, 162f),
        Kind = new Vector4(86f, 893f, 262f, 928f),
        Race = new Vector4(636f, 893f, 852f, 928f),
        Name = new Vector4(96f, 940f, 868f, 1000f),
        NameColor = new Color(0.06f, 0.06f, 0.07f),
        Body = new Vector4(77f, 1012f, 890f, 1206f),
        Power = Vector4.zero,
        Credit = new Vector4(175f, 1302f, 560f, 1336f),
        Foot = new Vector4(560f, 1302f, 918f, 1336f),
        Flavor = new Vector4(532f, 1214f, 918f, 1300f)
    };

    /// <summary>
    /// Copies ActionLayout's rectangles by value (Vector4 is a struct), so it needs ActionLayout
    /// initialised first, which the field order in this file provides; only NameColor changes, to
    /// white.
    /// </summary>
    public static readonly FrameLayout MultiActionLayout = new FrameLayout
    {
        PW = 960f, PH = 1340f,
        Art = ActionLayout.Art,
        UpperBottom = ActionLayout.UpperBottom,
        Cost = ActionLayout.Cost,
        Kind = ActionLayout.Kind,
        Race = ActionLayout.Race,
        Name = ActionLayout.Name,
        NameColor = Color.white,
        Body = ActionLayout.Body,
        Power = Vector4.zero,
        Credit = ActionLayout.Credit,
        Foot = ActionLayout.Foot,
        Flavor = ActionLayout.Flavor
    };

    /// <summary>
    /// Same as CharLayout except that Kind starts at 55.
    /// </summary>
    public static readonly FrameLayout ExLayout = new FrameLayout
    {
        PW = 960f, PH = 1340f,
        Art = new Vector4(13f, 26f, 947f, 1310f),
        UpperBottom = 890f,
        Cost = new Vector4(40f, 42f, 182f, 162f),
        Kind = new Vector4(55f, 893f, 262f, 928f),
        Race = new Vector4(636f, 893f, 852f, 928f),
        Name = new Vector4(96f, 940f, 868f, 1000f),
        Body = new Vector4(77f, 1012f, 890f, 1212f),
        Power = new Vector4(190f, 1222f, 528f, 1300f),
        Credit = new Vector4(175f, 1302f, 560f, 1336f),
        Foot = new Vector4(560f, 1302f, 918f, 1336f),
        Flavor = new Vector4(532f, 1214f, 918f, 1300f)
    };

    static readonly Dictionary<Civ, Texture2D> exFrames = new Dictionary<Civ, Texture2D>();
    static readonly Dictionary<Civ, bool> actionFrameExists = new Dictionary<Civ, bool>();
    static readonly Dictionary<Civ, Texture2D> actionFrames = new Dictionary<Civ, Texture2D>();
    static readonly Color AutoIcon = new Color(0.82f, 0.33f, 0.12f);
    static readonly Color StaticIcon = new Color(0.12f, 0.38f, 0.82f);
    public static readonly Color PowerKey = new Color(1f, 0.82f, 0.3f);
    public static readonly Dictionary<int, Vector4[]> RubyRects = new Dictionary<int, Vector4[]>();
    static readonly Dictionary<int, Texture2D> brMasks = new Dictionary<int, Texture2D>();
    static readonly Dictionary<string, Texture2D> brFrames = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, Texture2D> brFoils = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, Color[]> brParts = new Dictionary<string, Color[]>();
    static readonly Dictionary<int, Texture2D> eraseMasks = new Dictionary<int, Texture2D>();

    /// <summary>
    /// Layouts that omit them get KindWithRace false and white KindColor and NameColor.
    /// </summary>
    public class FrameLayout
    {
        public float PW;
        public float PH;
        public Vector4 Art;
        public Vector4 Cost;
        public Vector4 Kind;
        public Vector4 Race;
        public Vector4 Name;
        public Vector4 Body;
        public Vector4 Power;
        public Vector4 Credit;
        public Vector4 Foot;
        public Vector4 Flavor;
        public float UpperBottom;
        public bool KindWithRace;
        public Color KindColor = Color.white;
        public Color NameColor = Color.white;
    }

    // 分帧合成：每一步之间把合成状态换回去，别的渲染穿插进来也不会互相干扰
    public static IEnumerator RenderTexture2DStaged(CardDef def, ArtSettings s, Texture2D illust, bool rubyApart, Action<Texture2D> done)
    {
        // Frames are warmed first so the composition steps find them cached.
        yield return WarmFrames(def);
        // A placeholder is made only when no illustration is given, and is released after the
        // render.
        Texture2D ph = illust == null ? Placeholder(def) : null;
        Texture2D frameUsed = null;
        Texture2D result = null;

        IEnumerator Steps(Transform parent, Action<RectTransform> fit)
        {
            ComposeState saved = SaveState();
            // Cleared so frameUsed reports only the frame this composition drew.
            lastFrame = null;
            RubyMode = rubyApart ? 1 : 0;
            IEnumerator inner = ComposeSteps(parent, def, s, illust, ph, fit);
            while (true)
            {
                bool more;
                try
                {
                    // On an exception the outer state is restored before rethrowing, so a failed
                    // render does not leave its state in place.
                    more = inner.MoveNext();
                }
                catch
                {
                    frameUsed = lastFrame;
                    LoadState(saved);
                    throw;
                }
                if (!more) { break; }
                // Per step: capture this render's state, restore the outer one, yield, then
                // re-save the outer state (it may have changed while suspended) and reinstate this
                // render's state before the next step.
                ComposeState mine = SaveState();
                LoadState(saved);
                yield return null;
                saved = SaveState();
                LoadState(mine);
            }
            frameUsed = lastFrame;
            LoadState(saved);
        }

        // RenderUIStagedSteps drives Steps and returns the texture through the callback; result
        // stays null if the callback is never called.
        yield return RenderUIStagedSteps(Steps, W, H, t => result = t);
        ReleasePlaceholder(ph);
        // Corners are rounded only for BR cards with both a result and a drawn frame; the extra
        // yield moves that work to a later frame.
        if (result != null && CustomCards.LookRarity(def) == "BR" && frameUsed != null)
        {
            yield return null;
            RoundCorners(result, frameUsed);
        }
        // done receives null when no texture was produced.
        done(result);
    }
}
}
