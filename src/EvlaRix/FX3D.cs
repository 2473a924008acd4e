/*
 * Plays the 3D and UI effects for game events and tells the game how many milliseconds each one
 * needs. Duration runs first for each event: it queues the event, does some bookkeeping on the
 * game screen, and returns a time scaled by Speed. Update later drains that queue on the main
 * thread, starting one coroutine per event through Play. The millisecond table in Duration and the
 * second-based lengths passed to the coroutines in Play describe the same effects. Clear stops
 * every effect and empties the queue, and the helpers at the end build popups, flashes and ground
 * effects from Tween.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>3D演出本体。GameEventを受けて演出し、所要時間を返す。</summary>
    public partial class FX3D : MonoBehaviour
    {
        /// <summary>
        /// These are set only by Init; Duration, Play and the positioning helpers dereference gs
        /// and board, so Init must run before any event arrives.
        /// </summary>
        GameScreen3D gs; Board3D board;
        RectTransform ui; // UI演出用ノードの親
        Transform fxRoot;

        /// <summary>
        /// Keeps the screen, board and UI layer used by every effect, and creates the root that
        /// holds the 3D effect objects.
        /// </summary>
        public void Init(GameScreen3D gs, Board3D board, RectTransform uiLayer)
        {
            this.gs = gs; this.board = board; ui = uiLayer;
            // The root is a new top-level GameObject, not a child of this component, so it would
            // outlive this component unless OnDestroy removed it.
            fxRoot = new GameObject("FX3D").transform;
        }

        /// <summary>
        /// Destroys the separately created effect root, which takes any 3D effects still running
        /// under it.
        /// </summary>
        void OnDestroy()
        {
            if (fxRoot != null) Destroy(fxRoot.gameObject);
        }

        public const int BigPower = 7000;

        string BannerSe;

        // ---- シャッフル演出 ------------------------------------------
        static ShuffleModel shufModel;
        static bool shufTried;
        static Texture2D cardSide;
        public int Busy;
        public float ShuffleUntil;     // これ以下の時刻はシャッフル扱い

        bool openingSe;
        public const float CutInSec = 2.35f;
        GameObject cutIn;
        static Texture2D speedTex;
        public RectTransform MasterCardMine;
        public RectTransform MasterCardTheirs;
        public float PresentUntil;
        const bool AttackTexts = false;
        GameObject dawnFlash;
        static Texture2D raysTex;
        static Texture2D eyeTex;
        static Texture2D glassTex;
        string finishBy;
        static Texture2D ribbonTex;
        static Texture2D waveTex;
        static Texture2D ringTex;
        static Texture2D dropTex;
        public Card ShieldCutCard;
        public const int LineCutInMs = 1800;
        public int LineCutIns;
        public float LineCutInUntil;
        public bool ResultShown;
        static Texture2D darkTex;
        static Texture2D gapVoidTex;
        static Texture2D gapEyeTex;
        static Texture2D gapSwirlTex;
        static Texture2D radialLinesTex;
        static Texture2D vignetteTex;
        static Texture2D barrierTex;
        ParticleSystem ambient;
        static Texture2D watchTex;
        static Texture2D gearTex;
        static Texture2D knifeTex;
        static Texture2D moonTex;
        static Texture2D bambooTex;
        public const int GrazeMs = 1500;
        GameObject declCircle;
        GameObject declGlow;
        GameObject declLine;
        Card declCard;
        float declAt;
        /// <summary>
        /// Used both by Duration, as 1750 ms after rounding, and by Play for the bomb declaration,
        /// so the reported wait and the effect length stay equal.
        /// </summary>
        public const float SpellDeclareSec = 1.75f;
        static Texture2D spiralTex;

        /// <summary>
        /// Returns the wait in milliseconds for one event, or 0 when the event needs no wait. Calls
        /// to gs that reserve cards or counts happen here, before the effect itself runs in Update.
        /// </summary>
        public int Duration(GameEvent e)
        {
            queue.Enqueue(e);   // 演出の生成はメインスレッドに戻す
            // The event is queued before this check, so Update still forwards it to the avatars
            // and marks it shown while effects are off, but the game gets a wait of 0.
            if (!Enabled) return 0; // テスト等でFXを止めてる時は何もさせない
            // Any energy event whose text is not "master" and which names a card asks the screen
            // to hold that card.
            if (e.Kind == Ev.Energy && e.Text != "master" && e.C != null)
                gs.HoldCharge(e.C);
            int ms;
            switch (e.Kind)
            {
                case Ev.Shuffle: ms = 1900; break;
                case Ev.RevealCard: ms = e.Text == "grave" || e.Text == "hand" ? 1500 : 1300; break;
                case Ev.Return: ms = 650; break;
                case Ev.TurnStart: ms = 1250; break;
                case Ev.TurnUntap: ms = 480; break;
                case Ev.MasterSupply:
                    ms = 1650;
                    gs.MasterInFlight(e.P, true);
                    break;
                case Ev.Finish: ms = 1900; break;
                case Ev.ManaRecover: ms = e.N > 0 ? 700 : 450;
                    gs.HoldRecover(e.P, e.N); break;
                case Ev.Phase: ms = e.Text == "夜明け" ? 3800 : 700; break;
                case Ev.Draw:
                    if (e.Text == "opening")
                    {
                        // 山札→手の位置へ飛んでひっくり返る
                        if (e.P == gs.Me && e.C != null) gs.OpeningFly[e.C] = gs.OpeningCount++;
                        else if (e.C != null) board.OppOpening[e.C] = board.OppOpeningCount++;
                        // Opening draws wait only on the draw made by the last player in Players
                        // whose hand holds StartHand minus one cards; every earlier opening draw
                        // returns 0. Cards are numbered in arrival order through the
                        // post-incremented counters, so the first gets 0.
                        ms = e.P == gs.G.Players[gs.G.Players.Length - 1] && e.P.Hand.Count == Rules.StartHand - 1 ? 1000 : 0;
                    }
                    else
                    {
                        // A turn draw by the local player with a card waits 950 ms and pins the
                        // card in HandHold with no expiry; every other draw waits 230 ms.
                        ms = e.Text == "turn" && e.P == gs.Me && e.C != null ? 950 : 230;
                        if (e.Text == "turn" && e.P == gs.Me && e.C != null) gs.HandHold[e.C] = float.MaxValue;
                    }
                    break;
                case Ev.Energy: ms = 190; break;
                case Ev.Play:
                    // Plain summons take 150 ms, bomb declarations SpellDeclareSec, creature cards
                    // 950 ms and other cards 1100 ms. These match the lengths Play passes to
                    // PresentUI.
                    ms = IsPlainSummon(e) ? 150
                        : e.Text == "bomb" ?
                            Mathf.RoundToInt(SpellDeclareSec * 1000)
                            : e.C != null && e.C.Def.IsCreature ? 950 : 1100;
                    // WaitShown is set only for creature cards, and is false when there is no
                    // card.
                    e.WaitShown = e.C != null && e.C.Def.IsCreature;
                    break;
                // Shield events: "set" 450 ms, "grave" 1150 ms. A card owned by the local player
                // takes 1150 ms if its definition has "食らいボム" and 2700 ms otherwise. Any other
                // card takes 1150 ms.
                case Ev.Shield: ms = e.Text == "set" ? 450 : e.Text == "grave" ? 1150 :
                    e.C != null && e.C.Owner == gs.Me ?
                    e.C.Def.Has("食らいボム") ? 1150 : 2700 : 1150;
                    if (e.Text != "set" && e.Text != "grave" && e.C != null && e.C.Owner == gs.Me)
                        gs.HandHold[e.C] = float.MaxValue;
                    break;
                // Only triggers that pass IsOppBombBreaker take time; Play starts a cut-in for
                // those and nothing for the rest.
                case Ev.Trigger: ms = IsOppBombBreaker(e) ? 1500 : 0; break;
                case Ev.Block: ms = 650; break;
                case Ev.Activate: ms = e.Text == "催眠" ? 2000 :
                    e.Text != null && e.Text.StartsWith("none:") ? 1300 :
                    e.Text == "tap" ? 750 : e.Text == "時間が止まった" ? 2800 :
                    e.Text != null && e.Text.Contains("時間停止が解除") ? 1500 : 1150; break;
                case Ev.Enter: ms = e.C != null && Board3D.StrongSummon(e.C) ? 1150 : 950; break;
                case Ev.Attack: ms = 600; break;
                case Ev.Strike: ms = e.Text == "finish" ? 3300 : gs.Tier(e.C) >= 2 ? 1950 : 980; break;
                case Ev.DmgCard: ms = e.Text == "combat" ? 150 : 420; break;
                case Ev.DmgPlayer: ms = e.Text == "direct" ? 4300 : 600; break;
                case Ev.Life: ms = 500; break;
                case Ev.Destroy: ms = e.Text == "multi" ? 230 : 800; break;
                // The "hand" case adds 250 ms when more than one card leaves, so a multi-card
                // return waits 1350 ms.
                case Ev.Leave: ms = e.Text == "gap" ? 1500 : e.Text == "graze" ? GrazeMs : e.Text == "hand" ? 1100 + (e.Cards != null && e.Cards.Count > 1 ? 250 : 0) : 450; break;
                case Ev.Counter: ms = 950; break;
                default: return 0;
            }
            // Every case except default is scaled by Speed: a finishing strike of 3300 ms at Speed
            // 0.5 returns 1650. Default returns 0 before this line.
            return Mathf.RoundToInt(ms * Speed);
        }

        /// <summary>
        /// Each frame this updates the spell declaration display, then starts effects for all
        /// events queued since the last frame.
        /// </summary>
        void Update()
        {
            // FrameEvents lists only this frame's events. Appending stops once the string reaches
            // 80 characters, so one last entry can push it past that.
            FrameEvents = "";
            if (Enabled) EnsureAmbient();
            try { DeclareUpdate(Enabled && gs != null && gs.G != null ? gs.G.DeclaringCard : null); }
            catch (Exception e) { Debug.LogWarning(e); }
            // Each event has its own try blocks, so an exception in the avatar call or in Play
            // logs a warning and the rest of the queue is still processed.
            while (queue.TryDequeue(out var e))
            {
                if (FrameEvents.Length < 80) FrameEvents += e.Kind + (e.Text != null ? ":" + e.Text : "") + ",";
                try { gs.AvatarEvent(e); }
                catch (Exception ex) { Debug.LogWarning(ex); }
                e.Shown = true; // この演出で出したので、次の表示周期で二重に出さない
                if (Enabled)
                {
                    // Play returns null for events with no animation; only non-null enumerators
                    // become coroutines.
                    try { var en = Play(e); if (en != null) StartCoroutine(en); TestShot(e); }
                    catch (Exception ex) { Debug.LogWarning(ex); }
                }
            }
        }

        /// <summary>
        /// Drops all pending and running effects. It is used to reset the display without
        /// destroying this component.
        /// </summary>
        public void Clear()
        {
            Busy = 0;
            // Events still queued are discarded without reaching the avatars or being marked
            // shown.
            while (queue.TryDequeue(out _)) { }
            StopAllCoroutines();
            // Unity's Destroy takes effect at the end of the frame, so destroying children while
            // walking the transform does not change the loop.
            if (fxRoot != null) foreach (Transform c in fxRoot) Destroy(c.gameObject);
            if (ui != null) U.Clear(ui); // UIレイヤーに置いた演出（シャッフル舞い等）
            if (dawnFlash != null) Destroy(dawnFlash);
            if (cutIn != null) Destroy(cutIn);
        }

        /// <summary>
        /// Picks the coroutine for one event. The lengths given here in seconds times Speed match
        /// the milliseconds from Duration, so a change to one needs a change to the other.
        /// </summary>
        IEnumerator Play(GameEvent e)
        {
            float sp = Speed;
            switch (e.Kind)
            {
                case Ev.TurnUntap:
                    SFX.Play("flip", 0.6f, 1);
                    return null;
                case Ev.Finish: return Finisher(e, null, "");
                case Ev.TurnStart:
                    BannerSe = "turn_change";
                    return Banner(e.P == gs.Me ? "あなたのターン" : "相手のターン", $"TURN {e.N}",
                        e.P == gs.Me ? new Color(0.15f, 0.35f, 0.8f) : new Color(0.75f, 0.12f, 0.2f), 1.2f * sp, true);
                case Ev.Phase:
                    if (e.Text == "夜明け") return Dawn(e, sp);
                    // Phase texts starting with "時刻" and longer than three characters go to
                    // NightTime; any other phase becomes a banner.
                    if (e.Text != null && e.Text.StartsWith("時刻") && e.Text.Length > 3)
                        return NightTime(e, 1f * sp);
                    BannerSe = PhaseSe(e);
                    return Banner(e.Text,
                        e.Text == "アタックフェイズ" ? "ATTACK PHASE" : e.Text == "メインフェイズ" ? "MAIN PHASE" : "",
                        e.P == gs.Me ? new Color(0.15f, 0.45f, 0.95f) : new Color(0.9f, 0.2f, 0.3f), 0.68f * sp, false);
                case Ev.Shuffle:
                    if (e.P != null)
                    {
                        // The extra 0.1 s keeps ShuffleUntil a little past the end of the 1.9 s
                        // animation, so checks against it still report a shuffle on the last
                        // frame.
                        ShuffleUntil = Time.time + 1.9f * sp + 0.1f;
                        return ShuffleBody(e.P, 1.9f * sp, true);
                    }
                    return Shuffle(1.9f * sp);
                case Ev.RevealCard:
                    if (e.Text == "grave" || e.Text == "hand") return RevealToGrave(e, 1.45f * sp);
                    return RevealCard(e, 1.25f * sp);
                case Ev.Return: return ReturnToDeck(e, 0.65f * sp);
                case Ev.Draw:
                    return Draw(e, (e.Text == "opening" ? 0.3f : 0.24f) * sp);
                case Ev.Energy:
                    return Energy(e);
                case Ev.Play:
                    // Plays that are not plain summons show the presentation UI for the same
                    // length Duration reported.
                    if (!IsPlainSummon(e)) return PresentUI(e,
                        (e.Text == "bomb" ? SpellDeclareSec : e.C.Def.IsCreature ? 0.95f : 1.1f) * sp);
                    return SummonName(e);
                case Ev.Shield:
                    if (e.Text == "set") return ShieldSet(e, 0.45f * sp);
                    return ShieldBreak(e, 0.52f * sp);
                case Ev.Trigger:
                    if (!IsOppBombBreaker(e)) return null;
                    return ShieldCutIn(e.C, Vector2.zero, true);
                case Ev.Block: return Block(e, 0.65f * sp);
                case Ev.Activate:
                    if (e.Text == "催眠") return Hypno(e, sp);
                    if (e.Text != null && e.Text.StartsWith("none:")) return NoneNotice(e, 1.3f * sp);
                    return Activate(e, (e.Text == "tap" ? 0.75f : 1.15f) * sp);
                case Ev.Enter: return Summon(e);
                case Ev.Attack: return Attack(e, 0.6f * sp);
                case Ev.Strike:
                    if (e.Text == "finish") return FinishStrike(e);
                    // Tier 2 and above use the big strike for 1.7 s; lower tiers use the plain
                    // strike, whose total matches the 980 ms in Duration.
                    int tier = gs.Tier(e.C);
                    if (tier < 2) return Strike(e, 0.76f * sp, 0.62f * sp);
                    return StrikeBig(e, 1.7f * sp, tier);
                case Ev.DmgCard: return DmgCard(e);
                case Ev.DmgPlayer: return DmgPlayer(e);
                case Ev.Life: return Life(e);
                case Ev.Destroy:
                    if (e.Text == "regen") return Regen(e, 1.0f * sp);
                    return Shatter(e, 0.8f * sp);
                case Ev.Leave:
                    if (e.Text == "gap") return Gap(e, 1.5f * sp);
                    if (e.Text == "graze") return Graze(e, sp);
                    if (e.Text == "hand") return BounceToHand(e, sp);
                    return Leave(e, 0.45f * sp);
                case Ev.Counter: return Counter(e, 0.95f * sp);
                default: return null;
            }
        }

        string PhaseSe(GameEvent e)
        {
            // The prefix picks the opponent's sound set: an attack phase on the other player's
            // turn gives "phase_opp_attack". Any phase text not listed gives null.
            string pre = e.P == gs.Me ? "" : "opp_";
            return e.Text == "メインフェイズ" ? "phase_" + pre + "main" :
                e.Text == "アタックフェイズ" ? "phase_" + pre + "attack" :
                e.Text == "エンドフェイズ" ? "phase_" + pre + "end" : null;
        }

        /// <summary>
        /// Blue for the local player and red for everyone else, used to tint effects by side.
        /// </summary>
        Color SideCol(Player p) => p == gs.Me ? new Color(0.25f, 0.6f, 1f) : new Color(1f, 0.32f, 0.4f);

        // ---- ユーティリティ ----
        static float EaseOut(float t) => 1 - (1 - t) * (1 - t) * (1 - t);
        /// <summary>
        /// Easing curves on 0 to 1: EaseOut(0.5) is 0.875, and EaseInOut gives 0.0625 at 0.25 and
        /// 0.9375 at 0.75.
        /// </summary>
        static float EaseIn(float t) => t * t * t;
        static float EaseOutQuad(float t) => 1 - (1 - t) * (1 - t);
        static float EaseInOut(float t) => t < 0.5f ? 4 * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 3) / 2;

        /// <summary>t: 0→1</summary>
        IEnumerator Tween(float dur, Action<float> f)
        {
            // Drives f once per frame with progress k, from elapsed time divided by dur and
            // clamped to 0..1. f always gets a call with k equal to 1 before the tween ends, which
            // callers use to clean up.
            float t0 = Time.time;
            while (true)
            {
                // A duration of zero or less jumps straight to k = 1, so f runs once and the tween
                // ends in the same frame.
                float k = dur <= 0 ? 1 : Mathf.Clamp01((Time.time - t0) / dur);
                f(k);
                if (k >= 1) yield break;
                yield return null;
            }
        }

        /// <summary>カメラを向くビルボード</summary>
        Quaternion FaceCam => Quaternion.LookRotation(board.Cam.transform.forward, board.Cam.transform.up);

        /// <summary>
        /// Turns a world point into a local position in the UI layer, going through screen space
        /// with the board camera.
        /// </summary>
        Vector2 UIPos(Vector3 world)
        {
            Vector3 sp = board.Cam.WorldToScreenPoint(world);
            // Passing null as the camera is the Unity convention for a screen-space overlay
            // canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, sp, null, out var p);
            return p;
        }

        /// <summary>カメラの描画範囲の中心（画面中央）</summary>
        Vector2 ViewCenter()
        {
            // pixelRect is used instead of the full screen, so a camera that draws into part of
            // the window still gives the centre of its own area.
            var r = board.Cam.pixelRect;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, r.center, null, out var p);
            return p;
        }

        /// <summary>1フレーム待ってから、UIノードをバナー用レイヤーへ移す</summary>
        System.Collections.IEnumerator UnderAvatars(RectTransform root)
        {
            yield return null; // 親が決まるのを待つ
            // Passing true keeps the node's world position when it moves under the banner layer.
            if (root != null && gs.BannerLayer != null) root.SetParent(gs.BannerLayer, true);
        }

        // ========== 上段: バー / シャッフル ==========
        /// <summary>UIレイヤーにUI演出用ノードを置く（入力は受けない）</summary>
        RectTransform NewNode(string name)
        {
            // Anchors at the centre of the UI layer, so localPosition values from UIPos and
            // ViewCenter place the node directly.
            var rt = U.Rect(name, ui);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            var cg = rt.gameObject.AddComponent<CanvasGroup>();
            // The CanvasGroup also gives the popups one alpha to fade all their children together.
            cg.blocksRaycasts = cg.interactable = false;
            return rt;
        }

        IEnumerator NoneNotice(GameEvent e, float dur)
        {
            // Drops the five-character "none:" prefix; the rest is the text shown on the band.
            string kind = e.Text.Substring(5);
            SFX.Play("cancel", 0.6f, 1);
            // Extends ShuffleUntil to cover the notice without shortening a shuffle window that
            // ends later.
            ShuffleUntil = Mathf.Max(ShuffleUntil, Time.time + dur);
            Vector2 at = ViewCenter() + new Vector2(0, 40);
            var band = NewNode("noneBand");
            band.localPosition = at;
            band.sizeDelta = new Vector2(820, 86);
            var bg = U.Panel(band, new Color(0.06f, 0.05f, 0.14f, 0f), "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            Color col = e.P != null ? SideCol(e.P) : new Color(0.7f, 0.8f, 1f);
            // 縁は閉じた枠ではなく、上下の帯だけ
            var top = U.Panel(band, new Color(col.r, col.g, col.b, 0f), "top");
            top.rectTransform.anchorMin = new Vector2(0, 1); top.rectTransform.anchorMax = new Vector2(1, 1);
            top.rectTransform.sizeDelta = new Vector2(0, 3); top.rectTransform.anchoredPosition = Vector2.zero;
            var bot = U.Panel(band, new Color(col.r, col.g, col.b, 0f), "bot");
            bot.rectTransform.anchorMin = new Vector2(0, 0); bot.rectTransform.anchorMax = new Vector2(1, 0);
            bot.rectTransform.sizeDelta = new Vector2(0, 3); bot.rectTransform.anchoredPosition = Vector2.zero;
            var t = U.Label(band, kind, 36, Color.white, TextAnchor.MiddleCenter, false, 8);
            U.Stretch(t.rectTransform, 0, 0, 0, 0); t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold;
            U.Outline(t.gameObject, new Color(col.r * 0.4f, col.g * 0.4f, col.b * 0.5f, 0.9f), 2.5f);
            yield return Tween(dur, k =>
            {
                // 縦に開いてフェードイン、最後にフェードアウト
                float a = k < 0.15f ? k / 0.15f : k > 0.8f ? (1f - k) / 0.2f : 1f;
                // Alpha fades in over the first 15% and out over the last 20%; at k = 0.9 it is
                // 0.5. The band grows in height from 0.3 to full scale over the same first 15%.
                band.localScale = new Vector3(1f, Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(k / 0.15f)), 1f);
                if (bg != null) bg.color = new Color(0.06f, 0.05f, 0.14f, 0.8f * a);
                if (top != null) top.color = new Color(col.r, col.g, col.b, a);
                if (bot != null) bot.color = new Color(col.r, col.g, col.b, a);
                if (t != null) t.color = new Color(1, 1, 1, a);
            });
            if (band != null) Destroy(band.gameObject);
        }

        /// <summary>光る縁取り付きのポップアップ文字</summary>
        public Text GlowPopup(string s, Color glow, Vector2 pos, int size, float rise = 60, float dur = 1.2f)
        {
            var rt = NewNode("glowPopup");
            rt.sizeDelta = new Vector2(560, size * 1.8f);
            rt.localPosition = pos;
            // The halo starts fully transparent and gets its alpha only from the tween below.
            var halo = RawUI(rt, MD.Radial,
                new Vector2(616, size * 3.2f), new Color(glow.r, glow.g, glow.b, 0));
            var t = U.FillLabel(rt, s, size, Color.white, TextAnchor.MiddleCenter);
            t.font = DeckEditor.FontDB;
            Color outWhite = Color.Lerp(glow, Color.white, 0.35f);
            // 外側の淡い光
            var halatn = t.gameObject.AddComponent<RoundOutline>();
            halatn.effectColor = new Color(glow.r, glow.g, glow.b, 0.22f);
            halatn.effectDistance = new Vector2(7, 7);
            // 内から光らせる
            Shadow glowShadow = t.gameObject.AddComponent<RoundOutline>();
            glowShadow.effectColor = new Color(glow.r, glow.g, glow.b, 0.45f);
            glowShadow.effectDistance = new Vector2(4, 4);
            // 白寄りの縁取り
            Shadow outline = t.gameObject.AddComponent<RoundOutline>();
            outline.effectColor = new Color(outWhite.r, outWhite.g, outWhite.b, 0.95f);
            outline.effectDistance = new Vector2(2, 2);
            var cg = rt.GetComponent<CanvasGroup>();
            StartCoroutine(Tween(dur, k =>
            {
                if (rt == null) return;
                // Starts at 1.6 times size and settles to normal by 12% of the duration. The text
                // rises by EaseOut of progress.
                float s = k < .12f ? 1.6f - 0.6f * (k / .12f) : 1f;
                rt.localScale = Vector3.one * s;
                rt.localPosition = pos + new Vector2(0, rise * EaseOut(k));
                // Three full sine cycles over the duration, giving a pulse between 0.5 and 1 that
                // drives the halo and outer glow.
                float pulse = 0.75f + 0.25f * Mathf.Sin(k * Mathf.PI * 6);
                halo.color = new Color(glow.r, glow.g, glow.b, 0.55f * pulse);
                halatn.effectColor = new Color(glow.r, glow.g, glow.b, 0.22f * pulse);
                // Fully opaque until 70% of the duration, then fades linearly to zero; at k = 0.85
                // alpha is 0.5.
                cg.alpha = k < .7f ? 1 : 1 - (k - .7f) / .3f;
                if (k >= 1) Destroy(rt.gameObject);
            }));
            return t;
        }

        /// <summary>縮みながら現れて浮き上がり、フェードして消える文字</summary>
        public Text Popup(string s, Color c, Vector2 pos, int size, float rise = 80, float dur = 1.0f)
        {
            var rt = NewNode("popup");
            rt.sizeDelta = new Vector2(400, size * 1.6f);
            rt.localPosition = pos;
            var t = U.FillLabel(rt, s, size, c, TextAnchor.MiddleCenter);
            t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold;
            U.Outline(t.gameObject, new Color(0, 0, 0, 0.95f), 3);
            t.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(4, -4);
            var cg = rt.GetComponent<CanvasGroup>();
            StartCoroutine(Tween(dur, k =>
            {
                if (rt == null) return;
                // Same pattern as GlowPopup but starting at 1.8 times size and with plain outline
                // and shadow, and no glow.
                float s = k < .12f ? 1.8f - 0.8f * (k / .12f) : 1f;
                rt.localScale = Vector3.one * s;
                rt.localPosition = pos + new Vector2(0, rise * EaseOut(k));
                cg.alpha = k < .7f ? 1 : 1 - (k - .7f) / .3f;
                if (k >= 1) Destroy(rt.gameObject);
            }));
            return t;
        }

        /// <summary>
        /// Covers the whole UI layer with colour c and fades its alpha linearly to zero over dur,
        /// then destroys the panel.
        /// </summary>
        void Flash(Color c, float dur)
        {
            var img = U.Panel(ui, c, "flash");
            U.Stretch(img.rectTransform, 0, 0, 0, 0);
            img.raycastTarget = false;
            // Runs as a separate coroutine, so Flash returns at once and callers do not wait for
            // the fade.
            StartCoroutine(Tween(dur, k =>
            {
                if (img != null) { img.color = new Color(c.r, c.g, c.b, c.a * (1 - k)); if (k >= 1) Destroy(img.gameObject); }
            }));
        }

        // ---- 戦場でのジオメトリ演出 ----
        IEnumerator Circle(Vector3 pos, Color c, float size, float dur, float spin = 120f)
        {
            // 3層構成: 回転する魔法陣＋ソフトグロー＋暗めの魔法陣
            var g1 = Fx.Quad(fxRoot, new Vector3(pos.x, 0.03f, pos.z), Quaternion.Euler(90, 0, 0),
                Vector3.zero, Assets3D.MagicCircle, c, true);
            // The three layers sit at slightly different heights above the board, so they draw in
            // a fixed order instead of fighting in depth.
            var g2 = Fx.Quad(fxRoot, new Vector3(pos.x, 0.035f, pos.z), Quaternion.Euler(90, 0, 0),
                Vector3.zero, Assets3D.Soft, new Color(c.r, c.g, c.b, 0.5f), true);
            var deep = Color.Lerp(c, Color.black, 0.15f);
            var g3 = Fx.Quad(fxRoot, new Vector3(pos.x, 0.025f, pos.z), Quaternion.Euler(90, 0, 0),
                Vector3.zero, Assets3D.MagicCircle, deep, false);
            yield return Tween(dur, k =>
            {
                // Growth is 2.2 times faster than the tween, so the circle reaches full size at
                // about 45% of dur and stays there while it spins and fades.
                float s = size * EaseOut(Mathf.Min(1, k * 2.2f));
                g1.transform.localScale = new Vector3(s, s, 1);
                g2.transform.localScale = new Vector3(s * 0.9f, s * 0.9f, 1);
                g1.transform.rotation = Quaternion.Euler(90, spin * k, 0);
                g3.transform.localScale = new Vector3(s, s, 1);
                g3.transform.rotation = g1.transform.rotation;
                float a = k < .7f ? 1 : 1 - (k - .7f) / .3f;
                Fx.Tint(g1, new Color(c.r, c.g, c.b, a));
                Fx.Tint(g2, new Color(c.r, c.g, c.b, 0.45f * a));
                Fx.Tint(g3, new Color(deep.r, deep.g, deep.b, 0.38f * a));
            });
            Destroy(g1); Destroy(g2); Destroy(g3);
        }

        /// <summary>
        /// Shows a vertical beam at pos that shoots up to height h, narrows and fades, then is
        /// destroyed.
        /// </summary>
        IEnumerator Pillar(Vector3 pos, Color c, float h, float dur)
        {
            var quads = new List<GameObject>();
            // Two quads crossed at 45 and 135 degrees, so the beam has width from any viewing
            // angle.
            for (int i = 0; i < 2; i++)
            {
                var q = Fx.Quad(fxRoot, pos, Quaternion.Euler(0, 45 + 90 * i, 0), Vector3.zero,
                    Assets3D.Pillar, c, true);
                quads.Add(q);
            }
            yield return Tween(dur, k =>
            {
                // Height reaches full in the first third of dur, and alpha stays 1 until halfway,
                // then fades linearly.
                float up = EaseOut(Mathf.Min(1, k * 3));
                float a = k < .5f ? 1 : 1 - (k - .5f) / .5f;
                // Width shrinks from 1.4 to 0.56 over the full duration.
                float w = 1.4f * (1 - k * 0.6f);
                foreach (var q in quads)
                {
                    q.transform.localScale = new Vector3(w, h * up, 1);
                    // Moving the quad up by half its current height keeps its lower edge at pos as
                    // it grows.
                    q.transform.position = pos + Vector3.up * h * up / 2;
                    Fx.Tint(q, new Color(c.r, c.g, c.b, a));
                }
            });
            foreach (var q in quads) Destroy(q);
        }
    }
}
