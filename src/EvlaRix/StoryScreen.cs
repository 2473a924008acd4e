/*
 * Runs one story chapter as a Unity UI screen made of dialogue, character portraits, rewards and
 * duels. Init builds the whole canvas once, rebuilds the look of every step before the start
 * index, and then hands control to Next. Next walks ch.Steps from idx: it applies background,
 * portrait and music steps at once, and it stops on a line of dialogue, a reward, a fade, a duel
 * or the end. Clicks, Space/Return and auto mode all go through Advance, which calls Next again
 * only when waiting is set and no fade or log is open. A duel leaves this screen, and its win/loss
 * callback reopens the chapter through app.ShowStoryPlayer with the step after the duel and the
 * result, which Applies then uses to choose "win" or "lose" steps. Each frame, Update animates the
 * portraits, picture, banner and petals from the per-slot timing arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    // ノベルパート。立ち絵・名前枠付きの会話を進め、
    // 途中で対戦（デュエル）に入り、勝敗に応じて続きが出る。
    public partial class StoryScreen : MonoBehaviour
    {
        /// <summary>
        /// Maps a step's Pos string to a slot index in the same order as slotX: 0 is left, 1 is
        /// right and 2 is center. Any other value, including null, falls back to 0.
        /// </summary>
        static int SlotOf(string pos)
        {
            if (pos == "right") return 1;
            if (pos == "center") return 2;
            return 0; // left
        }

        App app;
        StoryChapter ch;
        /// <summary>
        /// Index of the next step Next will process. Each case increments it before acting, so
        /// during a duel it already points past the duel step.
        /// </summary>
        int idx;
        /// <summary>
        /// Null when the chapter was opened normally, and true or false when a duel reopened it.
        /// Applies reads it for win/lose steps, and Build greys out the quit button when it is
        /// true.
        /// </summary>
        bool? result;
        Action onExit;

        RectTransform root;
        RawImage bg;
        /// <summary>
        /// Per-slot arrays indexed 0..2. Arrange permutes all of them together, so any new per-slot
        /// array must also be added to that permutation.
        /// </summary>
        readonly RawImage[] chara = new RawImage[3];
        readonly string[] charaId = new string[3];
        readonly int[] charaExpr = new int[3];
        readonly string[] motion = { "", "", "" };
        /// <summary>
        /// The -10 start gives MotionAt a large elapsed time, so every slot begins in its rest
        /// pose.
        /// </summary>
        readonly float[] motionAt = { -10f, -10f, -10f };

        /// <summary>
        /// Motions and MotionNames are parallel: the same index gives a motion key and its label,
        /// ten entries each, with the empty key meaning no motion.
        /// </summary>
        public static readonly string[] Motions = { "", "jump", "jump2", "shake", "tremble", "nod", "shrink", "near", "sway", "spin" };
        public static readonly string[] MotionNames = { "なし", "跳ねる", "2回跳ねる", "震える（横にぶれる）", "ぶるぶる（小刻み）", "うなずく", "がくっ（しょんぼり）", "迫る（ずいっ）", "ゆれる（ゆらゆら）", "くるっと回る" };
        /// <summary>
        /// Current horizontal anchor of each slot. Update eases it toward a target, and Arrange
        /// swaps it along with the images.
        /// </summary>
        readonly float[] slotX = { 0.25f, 0.75f, 0.5f };
        /// <summary>
        /// Slot of the current speaker, or -1 for narration and reward messages. Update dims every
        /// other slot to 0.6 and enlarges only this one.
        /// </summary>
        int speaker = -1;
        /// <summary>
        /// Time the place banner was triggered. Update shows the banner for 2.6 s after it, so -10
        /// keeps it hidden at start.
        /// </summary>
        float bannerAt = -10f;

        const int Slots = 3; // left, right, center
        /// <summary>
        /// Per-slot scale that Update eases toward 1.03 for the speaker and 1 for the others.
        /// </summary>
        readonly float[] baseScale = { 1f, 1f, 1f };
        Text nameText, bodyText, endText, placeText, bannerText;
        Image nameBox;
        RectTransform placeRT, bannerRT;
        GameObject menuPanel;
        RectTransform arrow, petals;
        GameObject endPanel;
        /// <summary>
        /// waiting means a click should move on. ended is set by the end step, after which Advance
        /// calls onExit instead of Next. auto is toggled from the menu.
        /// </summary>
        bool waiting, ended, auto;
        /// <summary>
        /// Set when a money step switched rewards on in this screen, so the end step then gives no
        /// first-clear bonus.
        /// </summary>
        bool startedRewardsHere;
        /// <summary>
        /// Time the current text appeared. AdvanceCore ignores input within 0.12 s of it, and auto
        /// mode measures its delay from it.
        /// </summary>
        float shownAt;
        /// <summary>
        /// Each petal keeps its RectTransform, a velocity in pixels per second, a spin in degrees
        /// per second and a phase for its sideways sway.
        /// </summary>
        readonly List<(RectTransform rt, Vector2 vel, float spin, float ph)> petalList = new List<(RectTransform, Vector2, float, float)>();
        Button autoBtn;

        // 既読のチャプターは始めに「飛ばしますか？」。
        static string skipChapter; // 起動中にスキップを選んだチャプター
        bool skipMode; // 会話を飛ばして進めている
        // DEBUG: ストーリー確認用。初回でも飛ばすか聞く
        public static bool ForceAskSkip;

        /// <summary>
        /// Non-null only while the skip question is shown. Asking, TestAnswerSkip and the
        /// mouse-wheel check in Update read it.
        /// </summary>
        RectTransform askPanel;
        RawImage speakerLine;
        RectTransform pic;
        RawImage picImg;
        /// <summary>
        /// Time the picture was shown. Update drives its pop-in and sway from it, and -10 means no
        /// entrance is pending.
        /// </summary>
        float picAt = -10f;
        /// <summary>
        /// Key of the picture on screen, or null after HidePic.
        /// </summary>
        public string PicShown { get; private set; }

        // 会話のログ。スクロールで前のセリフや色を見られる
        readonly List<(string who, Color col, string text)> log = new List<(string, Color, string)>();
        /// <summary>
        /// Non-null while the log overlay exists. AdvanceCore and the keyboard handling in Update
        /// both check it.
        /// </summary>
        GameObject logPanel;
        RectTransform gotCard; // もらったカードの絵
        static readonly Color Ink = new Color(0.12f, 0.2f, 0.3f);
        /// <summary>
        /// True during FadeCo. It blocks AdvanceCore and keeps the mouse wheel from opening the
        /// log.
        /// </summary>
        bool fading;

        /// <summary>
        /// Returns a copy, so callers cannot change the slot state by writing into the array.
        /// </summary>
        public string[] CharaShown => (string[])charaId.Clone();

        /// <summary>
        /// Starting a motion only records its key and start time, and Update reads both each frame.
        /// A slot of -1 from a failed Array.IndexOf, or an empty key, is ignored.
        /// </summary>
        void Motion(int slot, string m)
        {
            if (slot < 0 || slot >= Slots || string.IsNullOrEmpty(m)) return;
            motion[slot] = m;
            motionAt[slot] = Time.time;
        }

        // 動きの値：ずらす位置・大きさ・傾き
        static (Vector2 off, float scale, float tilt) MotionAt(string m, float t)
        {
            // Given a motion key and the seconds t since it started, returns a pixel offset, a
            // scale factor and a tilt in degrees. Each case returns the rest values once its time
            // is over, so a finished motion never needs clearing. Unknown keys, including the
            // empty one, also return rest values.
            switch (m)
            {
                case "jump":
                    {
                        // jump is one arc lasting 0.4 s. For example, t = 0.2 gives p = 0.5 and
                        // sin(π/2)·60, so the portrait is 60 px up at the peak.
                        float p = t / 0.4f;
                        return (p < 1f ? new Vector2(0f, Mathf.Sin(p * Mathf.PI) * 60f) : Vector2.zero, 1f, 0f);
                    }
                case "jump2":
                    {
                        // p runs from 0 to 2 over 0.64 s, and the absolute sine turns that into
                        // two 46 px hops.
                        float p = t / 0.32f;
                        return (p < 2f ? new Vector2(0f, Mathf.Abs(Mathf.Sin(p * Mathf.PI)) * 46f) : Vector2.zero, 1f, 0f);
                    }
                case "shake":
                    {
                        float p = t / 0.5f;
                        // Fast horizontal wobble whose 22 px amplitude shrinks linearly to zero
                        // over 0.5 s. It uses t directly as the phase, so the frequency is fixed.
                        return (p < 1f ? new Vector2(Mathf.Sin(t * 60f) * 22f * (1f - p), 0f) : Vector2.zero, 1f, 0f);
                    }
                case "tremble":
                    // Small two-axis jitter of 5 px and 3 px for 1.2 s, with no decay.
                    return (t / 1.2f < 1f ? new Vector2(Mathf.Sin(t * 90f) * 5f, Mathf.Sin(t * 73f) * 3f) : Vector2.zero, 1f, 0f);
                case "nod":
                    {
                        float p = t / 0.5f;
                        // One downward dip of 28 px lasting 0.5 s.
                        return (p < 1f ? new Vector2(0f, -Mathf.Sin(p * Mathf.PI) * 28f) : Vector2.zero, 1f, 0f);
                    }
                case "shrink":
                    {
                        // k eases in over 0.25 s, holds until 1.2 s, then eases out by 1.6 s. At
                        // full strength the portrait is 40 px lower and scaled to 0.96. For
                        // example, t = 0.8 gives pIn 1 and pOut 0, so k is 1.
                        float pIn = Mathf.Clamp01(t / 0.25f);
                        float pOut = Mathf.Clamp01((t - 1.2f) / 0.4f);
                        float k = pIn * (1f - pOut);
                        return (new Vector2(0f, -40f * k), 1f - 0.04f * k, 0f);
                    }
                case "near":
                    {
                        float pIn = Mathf.Clamp01(t / 0.2f);
                        float pOut = Mathf.Clamp01((t - 1f) / 0.4f);
                        // The first factor is an ease-out on pIn. For example, t = 0.1 gives pIn
                        // 0.5 and k = 0.75, so the portrait is 22.5 px lower and scaled to 1.1125.
                        // It holds until 1.0 s and is gone at 1.4 s.
                        float k = (1f - (1f - pIn) * (1f - pIn)) * (1f - pOut);
                        return (new Vector2(0f, -30f * k), 1f + 0.15f * k, 0f);
                    }
                case "sway":
                    {
                        float p = t / 2.4f;
                        // Tilt only, at up to 4 degrees, decaying to zero over 2.4 s.
                        return (Vector2.zero, 1f, p < 1f ? Mathf.Sin(t * 5f) * 4f * (1f - p) : 0f);
                    }
                case "spin":
                    {
                        // Supplies only a 30 px hop over 0.45 s, after which p clamps at 1 and
                        // sin(π) returns it to rest. The turn itself comes from Update flipping
                        // the x scale with a cosine.
                        float p = Mathf.Clamp01(t / 0.45f);
                        return (new Vector2(0f, Mathf.Sin(p * Mathf.PI) * 30f), 1f, 0f);
                    }
                default:
                    return (Vector2.zero, 1f, 0f);
            }
        }

        /// <summary>
        /// Build must run before Replay, because Replay writes into the background, the place label
        /// and the slots that Build creates. The log is then rebuilt from the "say" steps before
        /// start, counting only those without an If condition.
        /// </summary>
        public void Init(App app, StoryChapter ch, int start, bool? result, Action onExit)
        {
            this.app = app;
            this.ch = ch;
            idx = start;
            this.result = result;
            this.onExit = onExit;
            root = (RectTransform)transform;
            Build();
            Replay(start);
            // ログは、ここまでに出たセリフからやり直す
            for (int a = 0; a < start && a < ch.Steps.Count; a++)
                if (ch.Steps[a].Type == "say" && string.IsNullOrEmpty(ch.Steps[a].If))
                    AddLog(ch.Steps[a].Who, ch.Steps[a].Text);
            // Opening at step 0 with no duel result counts as a fresh start and forgets the skip
            // choice. Reopenings after a duel keep it, so skipMode on the next line survives
            // duels.
            if (start == 0 && result == null) skipChapter = null; // 最初から開いたらスキップの選択を忘れる
            skipMode = skipChapter == ch.Id;
            // The question appears only on a fresh start of a chapter that StoryData reports as
            // cleared and only outside automatic testing, or always when ForceAskSkip is set.
            // Returning here leaves the first call to Next or Skip to the answer.
            if (start == 0 && result == null && ((StoryData.Cleared(ch) && !app.AutoTest) || ForceAskSkip))
            {
                AskSkip();
                return;
            }
            Next();
        }

        // もう一度見るチャプター。初めに「飛ばしますか？」と聞く
        void AskSkip()
        {
            // 質問の後ろに、最初の背景だけ出しておく
            var firstBg = ch.Steps.FirstOrDefault(x => x.Type == "bg" && Applies(x));
            // Applied instantly, so the place label updates but no banner plays behind the
            // question.
            if (firstBg != null) Apply(firstBg, true);
            // The name tag is hidden so no stale name shows before the first line.
            nameBox.gameObject.SetActive(false);
            var back = U.Panel(root, new Color(0, 0, 0, 0.55f), "askSkip");
            U.Stretch(back.rectTransform);
            askPanel = back.rectTransform;
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f, 0.98f), "box");
            box.sprite = DeckEditor.RoundSprite; box.type = Image.Type.Sliced;
            var brt = box.rectTransform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0.5f);
            brt.sizeDelta = new Vector2(860f, 400f);
            U.Outline(box.gameObject, new Color(0.35f, 0.65f, 0.9f));
            var msg = U.Label(box.transform,
                "「" + ch.Title + "」はクリア済みです。\nデュエル以外をスキップしますか？\n<size=24>（会話は飛ばします。カード・デッキ・お金をもらう場面とデュエルは出ます）</size>",
                34, Ink, TextAnchor.MiddleCenter, false, 8);
            msg.font = DeckEditor.FontDB;
            msg.supportRichText = true;
            var mrt = msg.rectTransform;
            mrt.anchorMin = new Vector2(0f, 0.38f); mrt.anchorMax = new Vector2(1f, 1f);
            mrt.offsetMin = new Vector2(30f, 0f); mrt.offsetMax = new Vector2(-30f, -20f);

            var row = U.Rect("row", box.transform);
            row.anchorMin = new Vector2(0f, 0f); row.anchorMax = new Vector2(1f, 0.38f);
            row.offsetMin = row.offsetMax = Vector2.zero;
            U.HL(row.gameObject, 30f, 0, TextAnchor.MiddleCenter);
            // The local handler stores the answer in the static skipChapter, removes the panel and
            // clears askPanel before Skip or Next runs. This matters because the Update wheel
            // check and Asking look at askPanel.
            void Choose(bool yes)
            {
                SFX.Play("decide", 0.7f);
                skipChapter = yes ? ch.Id : null;
                skipMode = yes;
                Destroy(back.gameObject);
                askPanel = null;
                if (yes) Skip(); else Next();
            }
            DeckEditor.SkyBtn(row, "スキップする", () => Choose(true), 330f, 80f, 30,
                new Color(0.3f, 0.62f, 0.98f));
            DeckEditor.SkyBtn(row, "最初から見る", () => Choose(false), 330f, 80f, 30,
                new Color(0.62f, 0.66f, 0.75f));
        }

        // 自動テスト用：確認の返事
        public bool Asking => askPanel != null;
        /// <summary>
        /// Same effect as the buttons' handler, without the sound. It does nothing when no question
        /// is open.
        /// </summary>
        public void TestAnswerSkip(bool yes)
        {
            if (askPanel == null) return;
            skipChapter = yes ? ch.Id : null;
            skipMode = yes;
            Destroy(askPanel.gameObject);
            askPanel = null;
            if (yes) Skip(); else Next();
        }

        /// <summary>
        /// Creates the whole hierarchy once. Sibling order is drawing order, so the order of
        /// creation here sets what covers what: background, petals, portraits, shades, place label,
        /// banner, text box, name tag, full-screen click catcher, menu button, menu panel and end
        /// panel.
        /// </summary>
        void Build()
        {
            // 背景
            bg = MD.Raw(root, StoryBg.Get("shrine"), Color.white, "bg");
            U.Stretch(bg.rectTransform);
            petals = U.Rect("petals", root);
            U.Stretch(petals);
            petals.gameObject.SetActive(false);
            MenuDeco.Sparkles(root, 26, new Color(1f, 0.98f, 0.88f), 5, false);

            // 立ち絵の置き場。左・中・右の三つだけ
            var order = new[] { 2, 0, 1 }; // 後ろから順に重ねる（中央→左→右）
            foreach (int i in order)
            {
                // Portraits start fully transparent with no texture, and Update raises alpha
                // toward 1 once a slot has an id.
                var c = MD.Raw(root, null, new Color(1, 1, 1, 0),
                    i == 1 ? "right" : i == 0 ? "left" : "center");
                var p = new Vector2(slotX[i], 0f);
                c.rectTransform.anchorMin = c.rectTransform.anchorMax = p;
                c.rectTransform.pivot = new Vector2(0.5f, 0f);
                // The same 150 px base height that Update re-adds under each motion offset every
                // frame.
                c.rectTransform.anchoredPosition = new Vector2(0f, 150f);
                chara[i] = c;
            }
            // 足元の影
            var shade = MD.Raw(root, MD.VGrad, new Color(0.03f, 0.06f, 0.16f, 0.5f), "lowShade");
            // A uvRect height of -1 mirrors the gradient texture vertically.
            shade.uvRect = new Rect(0f, 1f, 1f, -1f);
            U.Anchor(shade.rectTransform, 0f, 0f, 1f, 0.42f);
            var shade2 = MD.Raw(root, MD.VGrad,
                new Color(0.03f, 0.06f, 0.16f, 0.32f), "topShade");
            U.Anchor(shade2.rectTransform, 0f, 0.8f, 1f, 1f);

            // 場所の表示。左上に常にある札
            var place = U.Panel(root, new Color(1f, 1f, 1f, 0.94f), "place");
            place.raycastTarget = false;
            place.sprite = DeckEditor.RoundSprite; place.type = Image.Type.Sliced;
            placeRT = place.rectTransform;
            placeRT.anchorMin = placeRT.anchorMax = new Vector2(0f, 1f);
            placeRT.pivot = new Vector2(0f, 1f);
            placeRT.sizeDelta = new Vector2(560f, 64f);
            placeRT.anchoredPosition = new Vector2(24f, -24f);
            U.Outline(place.gameObject, new Color(0.3f, 0.58f, 0.88f), 2.5f);
            place.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0.08f, 0.2f, 0.35f);
            var stripe = U.Panel(place.transform, new Color(0.86f, 0.66f, 0.22f), "stripe");
            stripe.raycastTarget = false;
            var srt = stripe.rectTransform;
            srt.anchorMin = new Vector2(0f, 0.18f);
            srt.anchorMax = new Vector2(0f, 0.82f);
            srt.pivot = new Vector2(0f, 0.5f);
            srt.sizeDelta = new Vector2(7f, 0f);
            srt.anchoredPosition = new Vector2(14f, 0f);
            placeText = U.FillLabel(place.transform, "", 32, Ink, TextAnchor.MiddleLeft);
            U.Stretch(placeText.rectTransform, 34f, 0f, 18f, 0f);
            placeText.font = CardArt.Mincho;
            placeText.fontStyle = FontStyle.Bold;
            // 地名の札にも縁の和風飾り
            MD.WaRound(place.transform, 4f, 0.85f, new Color(0.2f, 0.55f, 0.9f, 0.12f), new Vector2(560f, 64f));

            // 場所が変わるときの大きな知らせ
            var banner = U.Panel(root, new Color(0.04f, 0.1f, 0.2f, 0.6f), "banner");
            banner.raycastTarget = false;
            bannerRT = banner.rectTransform;
            U.Anchor(bannerRT, 0f, 0.55f, 1f, 0.7f);
            bannerText = U.FillLabel(banner.transform, "", 68, Color.white, TextAnchor.MiddleCenter);
            bannerText.font = CardArt.Mincho;
            bannerText.fontStyle = FontStyle.Bold;
            MD.WaLine(banner.transform, true, 3f, 0.95f);
            MD.WaLine(banner.transform, false, 3f, 0.95f);
            MD.WaPattern(banner.transform, new Color(1f, 1f, 1f, 0.08f), new Vector2(1920f, 162f));
            U.Outline(bannerText.gameObject, new Color(0.1f, 0.3f, 0.6f));
            banner.gameObject.SetActive(false);

            // 会話の窓
            var panel = U.Panel(root, new Color(1f, 1f, 1f, 0.95f), "textbox");
            panel.raycastTarget = false;
            panel.sprite = DeckEditor.RoundSprite; panel.type = Image.Type.Sliced;
            var prt = panel.rectTransform;
            prt.anchorMin = new Vector2(0.06f, 0f);
            prt.anchorMax = new Vector2(0.94f, 0f);
            prt.pivot = new Vector2(0.5f, 0f);
            prt.sizeDelta = new Vector2(0f, 236f);
            prt.anchoredPosition = new Vector2(0f, 26f);
            U.Outline(panel.gameObject, new Color(0.3f, 0.58f, 0.88f));
            var panelShadow = panel.gameObject.AddComponent<Shadow>();
            panelShadow.effectColor = new Color(0f, 0.06f, 0.18f, 0.45f);
            panelShadow.effectDistance = new Vector2(0f, -10f);
            // 上に柔らかい影を入れて手前感を足す
            var panelShade = MD.Raw(panel.transform, MD.VGrad,
                new Color(0.62f, 0.84f, 1f, 0.3f), "shade");
            U.Stretch(panelShade.rectTransform, 4f, 4f, 4f, 4f);
            panelShade.uvRect = new Rect(0f, 1f, 1f, -1f);
            panelShade.raycastTarget = false;
            var gloss = U.Panel(panel.transform, new Color(1f, 1f, 1f, 0.9f), "gloss");
            gloss.raycastTarget = false;
            var grt = gloss.rectTransform;
            grt.anchorMin = new Vector2(0f, 1f); grt.anchorMax = new Vector2(1f, 1f);
            grt.pivot = new Vector2(0.5f, 1f);
            grt.sizeDelta = new Vector2(-40f, 2f);
            grt.anchoredPosition = new Vector2(0f, -5f);

            // 話者の色の線。誰が話しているかを、目で追う前に分からせる
            speakerLine = MD.Raw(panel.transform, MD.Streak,
                new Color(0.3f, 0.58f, 0.88f, 0.9f), "speakerLine");
            var slt = speakerLine.rectTransform;
            slt.anchorMin = new Vector2(0f, 1f);
            slt.anchorMax = new Vector2(0.7f, 1f);
            slt.pivot = new Vector2(0.5f, 0.5f);
            slt.sizeDelta = new Vector2(0f, 8f);
            slt.anchoredPosition = new Vector2(0f, -36f);
            speakerLine.enabled = false;
            MD.WaPattern(panel.transform, new Color(0.2f, 0.5f, 0.9f, 0.1f),
                new Vector2(1690f, 236f), 0.9f).rectTransform.offsetMin = new Vector2(12, 12);
            // 開くときに下から跳ねて出る
            MenuDeco.Enter(panel, 0.05f, 0.97f, 0.3f);
            // 印：金の内枠と四隅の陰陽玉
            var gold = new Color(0.86f, 0.66f, 0.22f);
            var inner = U.Panel(panel.transform, new Color(0,0,0,0), "inner");
            inner.sprite = DeckEditor.RingSprite; inner.type = Image.Type.Sliced; inner.raycastTarget = false;
            inner.color = new Color(gold.r,gold.g,gold.b,0.75f);
            U.Stretch(inner.rectTransform, 10f, 10f, 10f, 10f);
            foreach (var c in new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(0,1), new Vector2(1,1) })
            {
                var star = MD.Raw(panel.transform, MD.YinYang(new Color(0.85f,0.3f,0.35f)), Color.white, "corner");
                star.raycastTarget = false;
                var srt2 = star.rectTransform;
                srt2.anchorMin = srt2.anchorMax = c; srt2.sizeDelta = new Vector2(30,30);
                srt2.anchoredPosition = new Vector2(c.x<0.5f?10:-10, c.y<0.5f?10:-10);
                foreach (var (w,h) in new[]{(60f,3f),(3f,46f)})
                {
                    var cn = U.Panel(panel.transform, gold, "deco");
                    cn.raycastTarget = false;
                    var cr = cn.rectTransform; cr.anchorMin = cr.anchorMax = c; cr.pivot = c;
                    cr.sizeDelta = new Vector2(w,h);
                    cr.anchoredPosition = (new Vector2(c.x<0.5f?28:-28, c.y<0.5f?8:-8) * (w>h?1:0))
                        + (new Vector2(c.x<0.5f?8:-8, c.y<0.5f?28:-28) * (w>h?0:1));
                }
            }
            // 横の金の帯
            var frame = MD.Raw(panel.transform, MD.HGrad, new Color(gold.r,gold.g,gold.b,0.35f), "band");
            frame.raycastTarget = false;
            var frt = frame.rectTransform;
            frt.anchorMin = new Vector2(0.18f,0); frt.anchorMax = new Vector2(0.82f,0);
            frt.sizeDelta = new Vector2(0,3f); frt.anchoredPosition = new Vector2(0,18f);

            // 本文
            bodyText = U.Label(panel.transform, "", 40, Ink, TextAnchor.UpperLeft, false, 8);
            U.Stretch(bodyText.rectTransform, 56f, 46f, 64f, 24f);
            bodyText.lineSpacing = 1.12f;
            bodyText.font = DeckEditor.FontM;

            // 名前の札。会話の窓の左上に載せる
            nameBox = U.Panel(root, new Color(0.85f, 0.2f, 0.25f), "name");
            nameBox.raycastTarget = false;
            nameBox.sprite = DeckEditor.RoundSprite;
            nameBox.type = Image.Type.Sliced;
            var nrt = nameBox.rectTransform;
            nrt.anchorMin = nrt.anchorMax = new Vector2(0.06f, 0f);
            nrt.pivot = new Vector2(0f, 0.5f);
            nrt.anchoredPosition = new Vector2(30f, 262f);
            nrt.sizeDelta = new Vector2(440f, 62f);
            U.Outline(nameBox.gameObject, Color.white);
            var nShadow = nameBox.gameObject.AddComponent<Shadow>();
            nShadow.effectColor = new Color(0f, 0.06f, 0.18f, 0.4f);
            nShadow.effectDistance = new Vector2(0f, -6f);
            // 名前の札に上から光を足して、額に板を載せたように見せる
            var nHL = MD.Raw(nameBox.transform, MD.VGrad,
                new Color(1f, 1f, 1f, 0.34f), "hi");
            U.Stretch(nHL.rectTransform, 4f, 3f, 4f, 28f);
            var nLoF = MD.Raw(nameBox.transform, MD.VGrad,
                new Color(0f, 0f, 0.1f, 0.18f), "lo");
            nLoF.uvRect = new Rect(0f, 1f, 1f, -1f);
            U.Stretch(nLoF.rectTransform, 4f, 30f, 4f, 4f);
            // 角の金のひし形
            foreach (float ax in new[] { 0f, 1f })
            {
                var tri = U.Panel(nameBox.transform, new Color(1f, 0.85f, 0.4f), "diamond");
                tri.raycastTarget = false;
                var trt = tri.rectTransform;
                trt.anchorMin = trt.anchorMax = new Vector2(ax, 0.5f);
                trt.sizeDelta = new Vector2(12f, 12f);
                trt.localRotation = Quaternion.Euler(0, 0, 45f);
                trt.anchoredPosition = new Vector2(ax < 0.5f ? 20 : -20, 0);
            }
            nameText = U.FillLabel(nameBox.transform, "", 34, Color.white, TextAnchor.MiddleCenter, 4f, true);
            nameText.font = CardArt.Mincho;
            nameText.fontStyle = FontStyle.Bold;
            MD.WaRound(nameBox.transform, 4f, 0.9f, new Color(1f, 1f, 1f, 0.12f), new Vector2(440f, 62f));
            nameText.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0.1f, 0.45f);

            // 進める合図。小さく点滅
            arrow = U.Label(panel.transform, "▼", 30, new Color(0.3f, 0.6f, 0.9f), TextAnchor.MiddleCenter, false, 8).rectTransform;
            arrow.anchorMin = arrow.anchorMax = new Vector2(1f, 0f);
            arrow.sizeDelta = new Vector2(50f, 50f);
            arrow.anchoredPosition = new Vector2(-46f, 40f);

            // 画面全体が送り手
            var hit = U.Panel(root, new Color(0, 0, 0, 0.001f), "hit");
            U.Stretch(hit.rectTransform);
            var hb = hit.gameObject.AddComponent<Button>();
            hb.transition = Selectable.Transition.None;
            hb.onClick.AddListener(Advance);

            // メニューの起動
            var menuBtn = U.Panel(root, new Color(1f, 1f, 1f, 0.95f), "menuBtn");
            menuBtn.sprite = CardArt.Circle;
            var mrt = menuBtn.rectTransform;
            mrt.anchorMin = mrt.anchorMax = new Vector2(1f, 1f);
            mrt.pivot = new Vector2(1f, 1f);
            mrt.sizeDelta = new Vector2(104f, 104f);
            mrt.anchoredPosition = new Vector2(-22f, -18f);
            var mring = U.Panel(menuBtn.transform,
                new Color(0.2f, 0.55f, 0.92f), "in");
            mring.sprite = CardArt.Circle; mring.raycastTarget = false;
            U.Stretch(mring.rectTransform, 6, 6, 6, 6);
            for (int b = 0; b < 3; b++)
            {
                var bar = U.Panel(mring.transform, Color.white, "bar");
                bar.raycastTarget = false;
                bar.sprite = DeckEditor.RoundSprite; bar.type = Image.Type.Sliced;
                var brt2 = bar.rectTransform;
                brt2.anchorMin = brt2.anchorMax = new Vector2(0.5f, 0.5f);
                brt2.sizeDelta = new Vector2(46f, 9f);
                brt2.anchoredPosition = new Vector2(0f, 24f - b * 14f);
            }
            var mlbl = U.Label(mring.transform, "MENU", 16, Color.white, TextAnchor.MiddleCenter, false, 8);
            mlbl.fontStyle = FontStyle.Bold;
            mlbl.raycastTarget = false;
            mlbl.rectTransform.anchorMin = mlbl.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            mlbl.rectTransform.sizeDelta = new Vector2(80, 22);
            mlbl.rectTransform.anchoredPosition = new Vector2(0, -24);

            var mb = menuBtn.gameObject.AddComponent<Button>();
            mb.onClick.AddListener(() =>
            {
                SFX.Play("decide", 0.6f);
                // The toggle also brings the panel and then the button to the front, so they sit
                // above panels created later, such as the end screen.
                menuPanel.SetActive(!menuPanel.activeSelf);
                menuPanel.transform.SetAsLastSibling();
                menuBtn.transform.SetAsLastSibling();
            });

            // メニューの中身
            var mp = U.Panel(root, new Color(0.97f, 0.99f, 1f, 0.97f), "menuPanel");
            mp.sprite = DeckEditor.RoundSprite; mp.type = Image.Type.Sliced;
            var prt2 = mp.rectTransform;
            prt2.anchorMin = prt2.anchorMax = new Vector2(1f, 1f);
            prt2.pivot = new Vector2(1f, 1f);
            prt2.sizeDelta = new Vector2(280f, 322f);
            prt2.anchoredPosition = new Vector2(-22f, -134f);
            U.Outline(mp.gameObject, new Color(0.3f, 0.58f, 0.88f), 2.5f);
            var col = U.Rect("col", mp.transform);
            U.Stretch(col, 14f, 14f, 14f, 14f);
            U.VL(col.gameObject, 10f, 0, TextAnchor.UpperCenter, false);
            autoBtn = DeckEditor.SkyBtn(col, "オート", () =>
            {
                // Only flips the flag and the label, and Update does the timed advancing while it
                // is set.
                auto = !auto; U.SetBtnText(autoBtn, auto ? "オート中" : "オート");
            }, 250f, 62f, 24);
            DeckEditor.SkyBtn(col, "ログ", () => { menuPanel.SetActive(false); OpenLog(); }, 250f, 62f, 24);
            DeckEditor.SkyBtn(col, "スキップ", () => { menuPanel.SetActive(false); Skip(); }, 250f, 62f, 24);
            // After a won duel, quitting is shown greyed out and not interactable. Otherwise it
            // calls onExit directly.
            if (result == true)
            {
                var bExit = DeckEditor.SkyBtn(col, "やめる", null, 250f, 62f, 24, new Color(0.7f, 0.72f, 0.76f));
                bExit.interactable = false;
                var t = bExit.GetComponentInChildren<Text>();
                if (t != null) t.color = new Color(1, 1, 1, 0.55f);
            }
            else
                DeckEditor.SkyBtn(col, "やめる", () => onExit?.Invoke(), 250f, 62f, 24,
                    new Color(0.95f, 0.45f, 0.5f));
            menuPanel = mp.gameObject;
            menuPanel.SetActive(false);

            // 終わりの合図
            endPanel = U.Panel(root, new Color(0, 0, 0, 0.55f), "end").gameObject;
            U.Stretch((RectTransform)endPanel.transform);
            endText = U.FillLabel(endPanel.transform, "", 72, Color.white, TextAnchor.MiddleCenter);
            endText.font = DeckEditor.FontDB;
            U.Outline(endText.gameObject, new Color(0.1f, 0.3f, 0.6f));
            var eb = endPanel.AddComponent<Button>();
            eb.transition = Selectable.Transition.None;
            eb.onClick.AddListener(Advance);
            endPanel.SetActive(false);

            // 花びら
            for (int i = 0; i < 46; i++)
            {
                var pet = U.Panel(petals, new Color(1f, 0.78f, 0.86f, 0.9f), "petal");
                pet.sprite = CardArt.Circle; pet.raycastTarget = false;
                var prt3 = pet.rectTransform;
                prt3.anchorMin = prt3.anchorMax = Vector2.zero; prt3.sizeDelta = new Vector2(16, 10);
                prt3.anchoredPosition = new Vector2(UnityEngine.Random.Range(0f, 1920f), UnityEngine.Random.Range(0f, 1080f));
                petalList.Add((prt3, new Vector2(UnityEngine.Random.Range(30f, 90f), -UnityEngine.Random.Range(50f, 110f)),
                    UnityEngine.Random.Range(-120f, 120f), UnityEngine.Random.value * 6.28f));
            }
        }

        /// <summary>
        /// Steps without If always apply. "win" and "lose" apply only with the matching duel
        /// result, so on a fresh open (result null) both are skipped. "trial" always applies, and
        /// "full" or any other value never does.
        /// </summary>
        bool Applies(StoryStep s)
        {
            if (!string.IsNullOrEmpty(s.If))
            {
                if (s.If == "win" && result == true) { }
                else if (s.If == "lose" && result == false) { }
                else if (s.If == "trial") { } // お試し版で出す
                else if (s.If == "full") return false; // 製品版だけの話
                else return false;
            }
            return true;
        }

        // 再開したときは、ここまでの見た目を作り直す
        void Replay(int start)
        {
            // Only bg, show, hide and bgm steps are rebuilt, and always instantly, so no banner,
            // motion, picture or sound effect fires for steps already passed.
            for (int i = 0; i < start && i < ch.Steps.Count; i++)
            {
                var s = ch.Steps[i];
                if (!Applies(s)) continue;
                if (s.Type == "bg" || s.Type == "show" || s.Type == "hide" || s.Type == "bgm") Apply(s, true);
                // Clearing only the ids lets Update fade those images out, and later show or say
                // steps fill the slots again.
                if (s.Type == "duel")
                    for (int j = 0; j < 3; j++) charaId[j] = null; // デュエルの後は立ち絵を出し直す
            }
        }

        // 背景・立ち絵・音楽の変化。順番に実行するステップの中で起きる
        void Apply(StoryStep s, bool instant)
        {
            // instant is true when rebuilding or skipping, and false for steps met in normal play
            // through Next's default case.
            switch (s.Type)
            {
                case "bg":
                    // A background change also stops the petals and rewrites the place label. The
                    // large banner runs only in normal play.
                    StoryBg.Cover(bg, StoryBg.Get(s.Value));
                    petals.gameObject.SetActive(false);
                    placeText.text = "◆ " + StoryData.PlaceName(s);
                    if (!instant)
                    {
                        bannerText.text = StoryData.PlaceName(s);
                        bannerAt = Time.time;
                    }
                    break;
                case "show":
                    SetChara(SlotOf(s.Pos), s.Who, s.Expr);
                    // The slot is looked up by id after SetChara, because Arrange may have moved
                    // the character away from the requested slot.
                    if (!instant) Motion(Array.IndexOf(charaId, s.Who), s.Motion);
                    break;
                case "hide":
                    // An empty Who clears every slot, and otherwise only slots holding that id are
                    // cleared.
                    for (int c = 0; c < Slots; c++)
                    {
                        if (string.IsNullOrEmpty(s.Who) || charaId[c] == s.Who)
                            charaId[c] = null;
                    }
                    break; // 見た目は Update で消えていく
                case "bgm":
                    // An empty value falls back to the "story" track, and 1.2 is passed to
                    // BGM.I.Play with every track.
                    BGM.I.Play(string.IsNullOrEmpty(s.Value) ? "story" : s.Value, 1.2f);
                    break;
                case "pic":
                    // Rebuilding, skip mode and an empty value all close the picture, so only live
                    // play opens one.
                    if (instant || skipMode || string.IsNullOrEmpty(s.Value)) HidePic();
                    else ShowPic(s.Value);
                    break;
                case "se":
                    if (!instant && !skipMode)
                        StorySe.Play(s.Value, s.Expr > 0 ? s.Expr / 100f : 1f);
                    break;
            }
            // Runs after the switch, so a live background change also closes any picture.
            if (s.Type == "bg" && !instant) HidePic();
        }

        // 一枚絵を大きく見せる。背景が変わるとき・デュエル・暗転・終わりで閉じる
        void ShowPic(string key)
        {
            // A key with no texture closes the picture instead of showing an empty frame.
            var tex = StoryData.PicTexture(key);
            if (tex == null) { HidePic(); return; }
            // Created lazily once. Its sibling index is set just above whatever image is in
            // chara[1] at that moment, and it is reused afterwards.
            if (pic == null)
            {
                pic = U.Rect("pic", root);
                pic.anchorMin = pic.anchorMax = new Vector2(0.5f, 0.6f);
                pic.SetSiblingIndex(chara[1].transform.GetSiblingIndex() + 1);
                // 光背で場面に馴染ませる
                var halo = MD.Raw(pic, MD.Radial, new Color(1f, 0.96f, 0.78f, 0.75f), "halo");
                halo.raycastTarget = false;
                halo.rectTransform.sizeDelta = new Vector2(820f, 820f);
                picImg = MD.Raw(pic, tex, Color.white, "img");
                picImg.raycastTarget = false;
            }
            picImg.texture = tex;
            // Fits the texture inside 560×540 and keeps its aspect. For example, 1120×720 gives
            // min(0.5, 0.75) = 0.5, so it is drawn at 560×360.
            float ratio = Mathf.Min(560f / tex.width, 540f / tex.height);
            picImg.rectTransform.sizeDelta = new Vector2(tex.width * ratio, tex.height * ratio);
            pic.gameObject.SetActive(true);
            PicShown = key;
            // Resetting picAt restarts the pop-in that Update draws.
            picAt = Time.time;
            SFX.Play("shuffle", 0.8f);
        }

        void HidePic()
        {
            if (pic != null) pic.gameObject.SetActive(false);
            PicShown = null;
        }

        // 立ち絵を置く。同じ人物がほかの所にいれば、そちらは空ける
        void SetChara(int slot, string id, int expr)
        {
            // Empty ids are ignored, so a show step without Who changes nothing.
            if (string.IsNullOrEmpty(id)) return;
            // A character can hold only one slot, so any other slot with the same id is emptied.
            for (int i = 0; i < Slots; i++)
                if (i != slot && charaId[i] == id) charaId[i] = null;
            charaId[slot] = id;
            charaExpr[slot] = expr;
            var info = Avatars.Get(id);
            // If Avatars has no entry for the id, the slot still records it but keeps its old
            // texture. The expression is clamped to 0..4 before it is cast to Expr.
            if (info != null)
            {
                var (tex, uv) = Avatars.Face(id, Avatars.Index(info, (Expr)Mathf.Clamp(expr, 0, 4)));
                var img = chara[slot];
                img.texture = tex;
                img.uvRect = uv;
                img.rectTransform.sizeDelta = Avatars.Size(tex, uv, 820f);
            }
            // Runs after every placement, so a third arrival can reorder the row at once.
            Arrange();
        }

        // 三人並ぶとき、"031" を左、"002" を中央に置き直す
        void Arrange()
        {
            // Acts only when all three slots are filled and both "031" and "002" are on screen. It
            // returns early when they already sit left and center.
            if (charaId.Count(x => x != null) != 3) return;
            int a = Array.IndexOf(charaId, "031");
            int b = Array.IndexOf(charaId, "002");
            if (a < 0 || b < 0 || (a == 0 && b == 2)) return;
            // Slot indexes sum to 3, so the third index is what remains. New slot i receives old
            // slot perm[i]. For example, with "031" in center (a = 2) and "002" on the left (b =
            // 0), other is 1 and perm is {2, 1, 0}: the old center becomes the new left, right
            // stays, and the old left becomes the new center.
            int other = 3 - a - b;
            var perm = new[] { a, other, b };

            void Permute<T>(T[] arr)
            {
                var old = (T[])arr.Clone();
                for (int i = 0; i < Slots; i++) arr[i] = old[perm[i]];
            }

            Permute(chara);
            Permute(charaId);
            Permute(charaExpr);
            Permute(motion);
            Permute(motionAt);
            Permute(baseScale);
            // slotX is permuted too, so each image keeps its current x and Update then slides it
            // to its new target instead of jumping.
            Permute(slotX);
            // The speaker index follows its character: its new slot is the position of the old
            // slot within perm.
            if (speaker >= 0) speaker = Array.IndexOf(perm, speaker);
            // 中央の絵をいちばん後ろへ
            int back = Mathf.Min(chara[0].transform.GetSiblingIndex(),
                Mathf.Min(chara[1].transform.GetSiblingIndex(), chara[2].transform.GetSiblingIndex()));
            chara[2].transform.SetSiblingIndex(back);
        }

        public int LogCount => log.Count;
        public bool LogOpen => logPanel != null;

        void AddLog(string who, string text)
        {
            // Blank lines are never logged. Narration is stored with an empty name and grey, and
            // speakers with their display name and StoryData's name color.
            if (string.IsNullOrWhiteSpace(text)) return;
            bool nar = string.IsNullOrEmpty(who);
            log.Add((nar ? "" : Avatars.DisplayName(who), nar ? Color.gray : StoryData.NameColor(who), text));
        }

        /// <summary>
        /// Builds a fresh overlay from the whole log each time it opens, and does nothing if one is
        /// already open. Clicking either the backdrop or the scroll area closes it.
        /// </summary>
        public void OpenLog()
        {
            if (logPanel != null) return;
            menuPanel.SetActive(false);
            var panel = U.Panel(root, new Color(0.02f, 0.05f, 0.12f, 0.82f), "log");
            U.Stretch(panel.rectTransform);
            logPanel = panel.gameObject;
            var closeBtn = panel.gameObject.AddComponent<Button>();
            closeBtn.transition = Selectable.Transition.None;
            closeBtn.onClick.AddListener(CloseLog);

            var title = U.Label(panel.transform, "ログ　<size=22>（ホイールで前のセリフへ・画面をクリックで閉じる）</size>",
                34, Color.white, TextAnchor.MiddleLeft, false);
            title.font = DeckEditor.FontDB;
            title.supportRichText = true;
            title.raycastTarget = false;
            U.Anchor(title.rectTransform, 0.1f, 0.9f, 0.9f, 0.97f);
            var scroll = U.Scroll(panel.transform, true, out var box,
                new Color(1f, 1f, 1f, 0.06f));
            U.Anchor(scroll.GetComponent<RectTransform>(), 0.1f, 0.05f, 0.9f, 0.89f);
            scroll.scrollSensitivity = 40f;
            var scrollBtn = scroll.gameObject.AddComponent<Button>();
            scrollBtn.transition = Selectable.Transition.None;
            scrollBtn.onClick.AddListener(CloseLog);
            DeckEditor.AddScrollbar(scroll);
            var lv = U.VL(box.gameObject, 18f, 16, TextAnchor.UpperLeft, true);
            lv.childControlHeight = true;
            lv.childForceExpandHeight = false;
            if (log.Count == 0)
                U.Label(box, "（まだセリフがありません）", 26, new Color(1, 1, 1, 0.7f),
                    TextAnchor.MiddleLeft, false).raycastTarget = false;

            foreach (var (who, col, text) in log)
            {
                // The speaker color is lightened 35% toward white so names stay readable on the
                // dark overlay.
                string tint = ColorUtility.ToHtmlStringRGB(Color.Lerp(col, Color.white, 0.35f));
                string spk = who == "" ? "" : $"<b><color=#{tint}>{who}</color></b>\n";
                var lbl = U.Label(box, spk + text, 28,
                    who == "" ? new Color(0.85f, 0.9f, 1f) : Color.white,
                    TextAnchor.UpperLeft, false);
                lbl.font = DeckEditor.FontM;
                lbl.supportRichText = true;
                lbl.raycastTarget = false;
                lbl.resizeTextForBestFit = false; // 行送りをそろえるため、固定サイズ
                lbl.fontSize = 28;
                lbl.horizontalOverflow = HorizontalWrapMode.Wrap;
                lbl.verticalOverflow = VerticalWrapMode.Overflow;
                lbl.lineSpacing = 1.1f;
                // 地の文は、話者の名前なしでも見分けが付くように
                if (who == "") lbl.fontStyle = FontStyle.Italic;
            }

            // Forcing a layout pass lets the bottom position take effect now. LogToBottom sets it
            // again one frame later, after the labels have their final heights.
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 0f; // 開けば最新（一番下）が見える
            StartCoroutine(LogToBottom(scroll));
            panel.transform.SetAsLastSibling();
            SFX.Play("cursor", 0.6f);
        }

        IEnumerator LogToBottom(ScrollRect sr)
        {
            yield return null; // 次のフレームまで。開いた直後はまだ伸びきっていない
            if (sr != null) sr.verticalNormalizedPosition = 0f;
        }
        public void CloseLog()
        {
            if (logPanel == null) return;
            Destroy(logPanel); logPanel = null;
            shownAt = Time.time; // ログを閉じた直後の一クリックが、次のセリフまで飛ばさないように待つ
            SFX.Play("cancel", 0.5f);
        }

        // もらうカードを絵で見せる。カードのマテリアル付きなので、
        // きらきらカードはきらきらのまま見える
        void ShowGotCard(CardDef def)
        {
            // Replaces any card already shown, and Next destroys it as soon as the story moves on.
            if (gotCard != null) Destroy(gotCard.gameObject);
            gotCard = U.Rect("gotCard", root);
            gotCard.anchorMin = gotCard.anchorMax = new Vector2(0.5f, 0.6f);
            gotCard.sizeDelta = new Vector2(380f, 530f);
            var halo = MD.Raw(gotCard, MD.Radial, new Color(1f, 0.95f, 0.7f, 0.8f), "halo");
            halo.raycastTarget = false;
            halo.rectTransform.sizeDelta = new Vector2(900f, 900f);
            var cardImg = MD.Raw(gotCard, Assets3D.CardFace(def), Color.white, "card");
            cardImg.material = Assets3D.FoilUI(def);
            cardImg.raycastTarget = false;
            cardImg.rectTransform.sizeDelta = new Vector2(380f, 530f);
            gotCard.gameObject.AddComponent<MDFloat>();
        }

        // 暗転したまま止めておく時間
        public static float FadeHold(string v) => v == "long" ? 2.2f : v == "short" ? 0.5f : 1.2f;

        /// <summary>
        /// Only that one chapter id has its own duel track. Every other id gives null, which is
        /// written into GameScreen3D.StoryDuelBgm anyway.
        /// </summary>
        static string DuelBgmOf(string chapterId)
            => chapterId == "ch8_alice" ? "alicehonki" : null;
        // デュエルで流す曲のキー（外から見る用）
        public static string DuelBgmKey(string chapterId) => DuelBgmOf(chapterId);

        void StartDuel(StoryStep s)
        {
            // A level from the step's Ai field wins. When that gives 0, the opponent deck's level
            // is used, capped at 5, or 3 when there is no deck or its level is below 1.
            int ai = StoryStep.AiLevel(s.Ai);
            if (ai == 0)
            {
                var od = StoryData.Deck(s.OppDeck, s.Opp);
                ai = od != null && od.AiLevel >= 1 ? Mathf.Min(od.AiLevel, 5) : 3;
            }
            // PvMode overrides everything and forces level 1.
            if (app.PvMode) ai = 1; // PV撮影のときは一番弱いAI
            App.NextCpuStyle = AiStyle.ForLevel(ai);
            StoryMissions.CurrentChapter = ch.Id;
            GameScreen3D.StoryDuelBgm = DuelBgmOf(ch.Id);
            // When Value names a tutorial script, its own decks and script replace the story
            // decks. If cards are missing, a notice is shown and waiting is set. idx already
            // points past this duel, so the next click continues the story without it.
            var tut = TutorialScript.Get(s.Value);
            if (tut != null)
            {
                var missing = tut.Missing();
                if (missing.Count > 0)
                {
                    bodyText.text = "（チュートリアルで使うカードがありません：" + string.Join(",", missing) + "）";
                    waiting = true;
                    return;
                }
                // idx already points after the duel step, so the reopened screen resumes there
                // with the result. The chapter and exit callback are copied to locals so the
                // callback does not read this screen's fields.
                int next = idx;
                var chapter = ch; var exit = onExit;
                DuelWipe(s, () => app.StartGame(
                    new DeckList { Name = tut.Name, Cards = tut.MyDeck.ToList() },
                    new DeckList { Name = tut.Name, Cards = tut.CpuDeck.ToList() },
                    string.IsNullOrEmpty(s.Who) ? "002" : s.Who, s.Opp,
                    won => { if (won) App.UnlockFreeDuel(s.Opp); app.ShowStoryPlayer(chapter, next, won, exit); }, tut));
                return;
            }
            // "@player" means the player picks one of their saved decks first, and ChooseDeck
            // starts the duel itself.
            if (s.MyDeck == "@player") { ChooseDeck(s); return; }
            var my = StoryData.Deck(s.MyDeck);
            var opp = StoryData.Deck(s.OppDeck, s.Opp);
            if (my == null || opp == null)
            {
                bodyText.text = "（ストーリー用のデッキがありません。デバッグモードで作ってください）";
                waiting = true;
                return;
            }
            {
                int next = idx;
                var chapter = ch; var exit = onExit;
                // The player avatar defaults to "001" here and to "002" on the tutorial and
                // chosen-deck paths. A win unlocks free duels against this opponent before the
                // chapter reopens.
                DuelWipe(s, () => app.StartGame(my, opp, string.IsNullOrEmpty(s.Who) ? "001" : s.Who, s.Opp,
                    won => { if (won) App.UnlockFreeDuel(s.Opp); app.ShowStoryPlayer(chapter, next, won, exit); }));
            }
        }

        // デュエルに入る演出。左右から黒い板が閉じ、DUEL の文字が出て暗くなる
        struct DWipe { public RectTransform ov; public Color accent; }

        /// <summary>
        /// Runs the wipe as a coroutine and calls go only after it finishes.
        /// </summary>
        void DuelWipe(StoryStep s, Action go) => StartCoroutine(DuelWipeCo(s, go));

        /// <summary>
        /// Three timed phases follow: 0.32 s of closing panels, 0.75 s of flash and title, and 0.25
        /// s of darkening, and then go starts the duel. The overlay is never destroyed here, and
        /// its transparent block panel keeps clicks from reaching the story while it plays.
        /// </summary>
        IEnumerator DuelWipeCo(StoryStep s, Action go)
        {
            var w = new DWipe();
            w.ov = U.Rect("duelWipe", root);
            U.Stretch(w.ov);
            w.ov.SetAsLastSibling();
            U.Stretch(U.Panel(w.ov, new Color(0, 0, 0, 0), "block").rectTransform); // 演出中のクリックを止める
            w.accent = StoryData.NameColor(s.Opp);
            var left = WipeHalf(true, w);
            var right = WipeHalf(false, w);
            SFX.Play("whoosh", 1f, 0.8f);

            // 左右から閉じる
            float t0 = Time.time;
            while (Time.time - t0 < 0.32f)
            {
                float p = (Time.time - t0) / 0.32f;
                // Smoothstep easing. At p = 0.5, e = 0.5, so each panel is 700 px from the center.
                float e = p * p * (3f - 2f * p);
                left.anchoredPosition = new Vector2(Mathf.Lerp(-1400f, 0f, e), 0f);
                right.anchoredPosition = new Vector2(Mathf.Lerp(1400f, 0f, e), 0f);
                yield return null;
            }
            left.anchoredPosition = right.anchoredPosition = Vector2.zero;
            SFX.Play("land_high", 0.9f);
            SFX.Play("shatter", 0.5f, 1.4f);

            var flash = U.Panel(w.ov, new Color(1f, 1f, 1f, 0.85f), "flash");
            flash.raycastTarget = false;
            U.Stretch(flash.rectTransform);
            var seam = MD.Raw(w.ov, MD.Radial, new Color(1f, 1f, 1f, 1f), "seam");
            seam.raycastTarget = false;
            seam.rectTransform.sizeDelta = new Vector2(90f, 2400f);
            seam.rectTransform.localRotation = Quaternion.Euler(0, 0, -16f);
            var duel = U.Label(w.ov, "DUEL", 200, Color.white, TextAnchor.MiddleCenter, false, 8);
            duel.raycastTarget = false;
            duel.font = DeckEditor.FontDB;
            duel.fontStyle = FontStyle.BoldAndItalic;
            duel.rectTransform.sizeDelta = new Vector2(1400f, 280f);
            duel.rectTransform.anchoredPosition = new Vector2(0f, 40f);
            var outline = duel.gameObject.AddComponent<RoundOutline>();
            outline.effectColor = w.accent;
            outline.effectDistance = new Vector2(6f, -6f);
            var vs = U.Label(w.ov, "VS　" + Avatars.DisplayName(s.Opp), 54, new Color(1f, 0.95f, 0.85f), TextAnchor.MiddleCenter, false, 8);
            vs.raycastTarget = false;
            vs.font = DeckEditor.FontDB;
            vs.rectTransform.sizeDelta = new Vector2(1400f, 90f);
            vs.rectTransform.anchoredPosition = new Vector2(0f, -130f);
            vs.gameObject.AddComponent<Shadow>().effectColor = new Color(w.accent.r, w.accent.g, w.accent.b, 0.9f);
            var line = U.Panel(w.ov, w.accent, "line");
            line.raycastTarget = false;
            line.rectTransform.sizeDelta = new Vector2(0f, 6f);
            line.rectTransform.anchoredPosition = new Vector2(0f, -80f);

            // 割れて文字が出る
            t0 = Time.time;
            // The screenshot is taken only during automatic testing and only when the saved
            // wipeShot flag is not 1, once, as p passes 0.4.
            bool shot = !app.AutoTest || SavePrefs.GetInt("wipeShot", 0) == 1;
            while (Time.time - t0 < 0.75f)
            {
                float p = (Time.time - t0) / 0.75f;
                if (!shot && p > 0.4f)
                {
                    shot = true;
                    ScreenCapture.CaptureScreenshot(Path.Combine(app.AutoTestDir, "04f_duel_wipe.png"));
                }
                // The white flash is gone after the first 20% of the phase (0.15 s). The seam
                // fades out by 50% while widening to 490 px.
                float fl = Mathf.Max(0f, 1f - p * 5f);
                flash.color = new Color(1f, 1f, 1f, 0.85f * fl);
                seam.color = new Color(1f, 1f, 1f, Mathf.Max(0f, 1f - p * 2f));
                seam.rectTransform.sizeDelta = new Vector2(90f + 400f * p, 2400f);
                float pIn = Mathf.Clamp01(p / 0.18f);
                // Ease-out scale from 2.4 down to 1 over the first 18%, with alpha rising over the
                // same span.
                duel.rectTransform.localScale = Vector3.one * Mathf.Lerp(2.4f, 1f, 1f - (1f - pIn) * (1f - pIn));
                duel.color = new Color(1f, 1f, 1f, pIn);
                // The VS line starts at 12% and slides in from 300 px to the right over the next
                // 20%.
                float pVs = Mathf.Clamp01((p - 0.12f) / 0.2f);
                vs.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(300f, 0f, 1f - (1f - pVs) * (1f - pVs)), -130f);
                vs.color = new Color(1f, 0.95f, 0.85f, pVs);
                line.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(0f, 900f, 1f - Mathf.Pow(1f - Mathf.Clamp01(p / 0.3f), 3f)), 6f);
                // The screen shake starts at 14 px and drops to zero by 25% of the phase.
                // Afterwards the position is reset to zero.
                float shake = 14f * Mathf.Max(0f, 1f - p * 4f);
                w.ov.anchoredPosition = new Vector2(UnityEngine.Random.Range(-shake, shake), UnityEngine.Random.Range(-shake, shake));
                yield return null;
            }
            w.ov.anchoredPosition = Vector2.zero;

            // 暗くして舞台へ
            var dark = U.Panel(w.ov, new Color(0, 0, 0, 0), "dark");
            dark.raycastTarget = false;
            U.Stretch(dark.rectTransform);
            t0 = Time.time;
            while (Time.time - t0 < 0.25f)
            {
                float p = (Time.time - t0) / 0.25f;
                dark.color = new Color(0f, 0f, 0f, p);
                duel.rectTransform.localScale = Vector3.one * (1f + 0.15f * p);
                yield return null;
            }
            go();
        }

        // 演出の片側の板。縁に白い線と相手の色の光を付ける
        static RectTransform WipeHalf(bool left, DWipe w)
        {
            // For the left panel, side is 1, so the pivot is on its right edge and the panel
            // extends leftward from the center. It is the mirror case for the right panel. Both
            // are tilted 16 degrees, and their edge and glow sit on the inner side that meets the
            // seam.
            float side = left ? 1f : 0f;
            var half = U.Panel(w.ov, new Color(0.04f, 0.03f, 0.07f, 1f), left ? "left" : "right");
            half.raycastTarget = false;
            var rt = half.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(side, 0.5f);
            rt.sizeDelta = new Vector2(1500f, 1900f);
            rt.localRotation = Quaternion.Euler(0, 0, -16f);
            var edge = U.Panel(half.transform, Color.white, "edge");
            edge.raycastTarget = false;
            var ert = edge.rectTransform;
            ert.anchorMin = new Vector2(side, 0f);
            ert.anchorMax = new Vector2(side, 1f);
            ert.pivot = new Vector2(side, 0.5f);
            ert.sizeDelta = new Vector2(10f, 0f);
            var glow = MD.Raw(half.transform, MD.HGrad, new Color(w.accent.r, w.accent.g, w.accent.b, 0.9f), "glow");
            glow.raycastTarget = false;
            var glt = glow.rectTransform;
            glt.anchorMin = new Vector2(side, 0f);
            glt.anchorMax = new Vector2(side, 1f);
            glt.pivot = new Vector2(side, 0.5f);
            glt.sizeDelta = new Vector2(120f, 0f);
            // The left glow is mirrored so that its gradient faces the seam like the right one.
            if (left) glt.localScale = new Vector3(-1f, 1f, 1f);
            return rt;
        }

        // 使うデッキを選ばせてからデュエルに入る
        void ChooseDeck(StoryStep s)
        {
            // Only decks whose Validate returns null are offered. If none pass, the "tutorial1"
            // gift deck is offered in their place.
            var opp = StoryData.Deck(s.OppDeck, s.Opp);
            var mine = app.Saved.Where(d => d.Validate() == null).ToList();
            if (mine.Count == 0)
            {
                // 使えるデッキが無ければ、チュートリアルの景品デッキを出す
                var tut = TutorialScript.Get("tutorial1");
                mine.Add(new DeckList { Name = tut.GiftName, Cards = tut.GiftDeck.ToList(), Master = tut.GiftMaster });
            }
            int next = idx;
            var chapter = ch; var exit = onExit;
            // Name of the deck used last time. It is saved on every choice and listed first with a
            // marker and gold color.
            string last = SavePrefs.GetString("storyDeck", "");

            void Go(DeckList d)
            {
                // Any exception from saving the name is ignored, so the duel still starts.
                try { SavePrefs.SetString("storyDeck", d.Name); SavePrefs.Save(); } catch { }
                DuelWipe(s, () => app.StartGame(d, opp,
                    string.IsNullOrEmpty(s.Who) ? "002" : s.Who, s.Opp,
                    won => { if (won) App.UnlockFreeDuel(s.Opp); app.ShowStoryPlayer(chapter, next, won, exit); }));
            }

            // 自動テスト：前回のデッキが無ければ一覧の先頭で始める（手で触らない）
            if (app.AutoTest) { Go(mine.FirstOrDefault(d => d.Name == last) ?? mine[0]); return; }

            var back = U.Panel(root, new Color(0, 0, 0, 0.55f), "chooseDeck");
            U.Stretch(back.rectTransform);
            var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f, 0.98f), "box");
            U.Anchor(box.rectTransform, 0.28f, 0.12f, 0.72f, 0.88f);
            U.Outline(box.gameObject, new Color(0.35f, 0.65f, 0.9f));
            var msg = U.Label(box.transform, "使うデッキを選んでください\n<size=22>相手：" + Avatars.DisplayName(s.Opp) + "</size>", 32, Ink, TextAnchor.MiddleCenter, false, 8);
            msg.font = DeckEditor.FontDB;
            U.Anchor(msg.rectTransform, 0f, 0.84f, 1f, 1f, 8f);
            var listScroll = U.Scroll(box.transform, true, out var list, new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Anchor(listScroll.GetComponent<RectTransform>(), 0.04f, 0.14f, 0.96f, 0.84f);
            U.VL(list.gameObject, 8f, 10, TextAnchor.UpperCenter, false);

            // Ordering by the boolean descending puts the last-used deck (true) first and keeps
            // the rest in order.
            foreach (var d in mine.OrderByDescending(x => x.Name == last))
            {
                var db = MD.Button(list,
                    (d.Name == last ? "▶ " : "") + d.Name + (d.HasIllegal ? "　違法" : ""),
                    () => { Destroy(back.gameObject); Go(d); }, 640f, 72f, 26,
                    d.Name == last ? MD.Gold : new Color(0.35f, 0.65f, 0.95f));
                if (d.HasIllegal) DeckEditor.MarkIllegal(db);
            }
            var rt = MD.Button(box.transform, "やめる", () =>
            {
                Destroy(back.gameObject);
                // next - 1 is the duel step itself, so the next click runs it again through Next
                // and reopens this chooser.
                idx = next - 1;
                bodyText.text = "（デュエルをやめました。クリックすると、もう一度デッキを選べます）";
                waiting = true;
                shownAt = Time.time;
            }, 240f, 60f, 22, new Color(1f, 0.6f, 0.6f));
            var rtc = rt.GetComponent<RectTransform>();
            rtc.anchorMin = rtc.anchorMax = new Vector2(0.5f, 0.02f);
            rtc.pivot = new Vector2(0.5f, 0f);
        }

        /// <summary>
        /// Button and key input counts as a user advance.
        /// </summary>
        void Advance() => Advance(true);

        // user=false は自動送り。セリフの音を鳴らすかどうかだけが変わる
        void Advance(bool user) { byUser = user; try { AdvanceCore(); } finally { byUser = false; } }

        void AdvanceCore()
        {
            // Input is ignored during fades, while nothing waits for a click, while the log is
            // open, or within 0.12 s of new text.
            if (fading || !waiting || logPanel != null
                || Time.time - shownAt < 0.12f) return;
            // Once the end screen is up, the next accepted input leaves the chapter.
            if (ended) { onExit?.Invoke(); return; }
            Next();
        }

        void Skip()
        {
            // Moves idx forward and applies every applicable non-dialogue step instantly, until it
            // reaches an applicable duel, end, gift, money, card or retry step. Next then handles
            // that step. If none remain, Next finds no steps and calls onExit. Skip does not set
            // skipMode, so dialogue after that stop plays normally unless skip mode was chosen.
            if (ended) return;
            // 会話を飛ばし、デュエルや報酬の場面まで進める
            for (; idx < ch.Steps.Count; idx++)
            {
                var s = ch.Steps[idx];
                if (Applies(s) && (s.Type == "duel" || s.Type == "end" || s.Type == "gift" || s.Type == "money" || s.Type == "card" || s.Type == "retry")) break;
                if (Applies(s) && s.Type != "say") Apply(s, true);
            }
            Next();
        }

        // --------------------- 進行 ---------------------

        bool byUser; // いま処理中のクリックが人のものか（自動送りは false）

        // フェードを挟んで画面を戻す
        IEnumerator FadeCo(StoryStep s)
        {
            // The cover is a raycast target on top of everything, so clicks during the fade hit it
            // instead of the click catcher.
            fading = true;
            waiting = false;
            // 指定があれば、ひと言を白字で乗せる
            var cover = U.Panel(root, new Color(0, 0, 0, 0), "fade");
            U.Stretch(cover.rectTransform);
            cover.raycastTarget = true;
            cover.transform.SetAsLastSibling();
            Text fadeText = null;
            if (!string.IsNullOrWhiteSpace(s.Text))
            {
                fadeText = U.Label(cover.transform, s.Text, 46, new Color(1, 1, 1, 0), TextAnchor.MiddleCenter, false, 8);
                fadeText.font = DeckEditor.FontDB;
                U.Stretch(fadeText.rectTransform, 80f, 0f, 80f, 0f);
                fadeText.raycastTarget = false;
            }
            // Show, declared below, darkens the cover over 0.6 s and fades the optional text in
            // alongside it.
            Color Scr(float a) => new Color(0, 0, 0, a);
            float t = 0;
            while (t < 0.6f) // 暗く
            {
                Show(t / 0.6f);
                yield return null; t += Time.deltaTime;
            }
            Show(1f);

            nameBox.gameObject.SetActive(false);
            bodyText.text = "";
            HidePic();

            // For example, Value "long" with text gives 2.2 + 0.6 = 2.8 s held in full black.
            float t2 = 0, hold = FadeHold(s.Value) + (fadeText != null ? 0.6f : 0f); // 文がある側で見せる分、続く表示は長めに
            while (t2 < hold) { yield return null; t2 += Time.deltaTime; }
            if (fadeText != null)
            {
                for (float fOut = 0; fOut < 0.4f; fOut += Time.deltaTime)
                {
                    fadeText.color = new Color(1, 1, 1, 1f - fOut / 0.4f);
                    yield return null;
                }
            }
            // 暗いうちに次の場面を用意する
            fading = false;
            // Next runs while the screen is fully black, so the new background and portraits are
            // already in place when it clears.
            Next();
            fading = true; // 明るくする間も、クリックを受けない
            // The cover is cleared over 0.6 s and then removed.
            for (t2 = 0; t2 < 0.6f; t2 += Time.deltaTime) { cover.color = Scr(1f - t2 / 0.6f); yield return null; }
            Destroy(cover.gameObject);
            fading = false;

            void Show(float a)
            {
                cover.color = Scr(a);
                // Text alpha is clamp(1.4a - 0.4): it stays 0 until the cover is about 29% dark
                // and reaches 1 at full black. For example, a = 0.5 gives 0.3.
                if (fadeText != null) fadeText.color = new Color(1, 1, 1, Mathf.Clamp01(a * 1.4f - 0.4f));
            }
        }

        /// <summary>
        /// Each case either returns and waits (dialogue, reward, fade, duel, end) or breaks to go
        /// on with the next step. Running out of steps calls onExit. Any gotCard left from the
        /// previous step is removed first.
        /// </summary>
        void Next()
        {
            waiting = false;
            if (gotCard != null) { Destroy(gotCard.gameObject); gotCard = null; }
            while (idx < ch.Steps.Count)
            {
                var s = ch.Steps[idx];
                if (!Applies(s)) { idx++; continue; }
                switch (s.Type)
                {
                    case "say":
                        if (skipMode) { idx++; break; } // もう一度見るときは、会話は飛ばす
                        if (!string.IsNullOrEmpty(s.Who))
                        {
                            int slot = Array.IndexOf(charaId, s.Who);
                            // A new speaker takes the right slot if free, then left, then center,
                            // and otherwise replaces whoever is on the right.
                            if (slot < 0) // 画面にまだいない登場人物は、空いている所に置く
                                slot = charaId[1] == null ? 1 : charaId[0] == null ? 0
                                    : charaId[2] == null ? 2 : 1;
                            SetChara(slot, s.Who, s.Expr);
                            // Looked up again because Arrange, run inside SetChara, may have moved
                            // this character.
                            slot = Array.IndexOf(charaId, s.Who);
                            speaker = slot;
                            Motion(slot, s.Motion); // 話すときの動き
                        }
                        else speaker = -1;
                        bool nar = string.IsNullOrEmpty(s.Who);
                        nameBox.gameObject.SetActive(!nar);
                        if (!nar) { nameText.text = Avatars.DisplayName(s.Who); nameBox.color = StoryData.NameColor(s.Who); }
                        if (speakerLine != null)
                        {
                            var c = nar ? new Color(0.3f, 0.58f, 0.88f) : StoryData.NameColor(s.Who);
                            speakerLine.color = new Color(c.r, c.g, c.b, 0.9f);
                        }
                        bodyText.text = s.Text;
                        AddLog(s.Who, s.Text);
                        // 地の文は斜体で出す
                        bodyText.fontStyle = nar ? FontStyle.Italic : FontStyle.Normal;
                        shownAt = Time.time;
                        waiting = true;
                        if (byUser) SFX.Play("text", 0.6f); // クリックで次のセリフへ進んだときだけ鳴らす（自動送りでは鳴らさない）
                        idx++;
                        return;
                    case "duel":
                        idx++;
                        HidePic();
                        StartDuel(s);
                        return; // ここでシーンが切り替わる

                    case "fade":
                        idx++;
                        // In skip mode a fade is passed over and the loop continues.
                        if (skipMode) break;
                        StartCoroutine(FadeCo(s));
                        return;

                    case "gift":
                        idx++;
                        // Gift gives the deck and its cards. The message stays bold until a later
                        // line resets the style.
                        Gift(s);
                        speaker = -1;
                        nameBox.gameObject.SetActive(false);
                        bodyText.text = string.IsNullOrEmpty(s.Text) ? "デッキを手に入れた！" : s.Text;
                        AddLog("", bodyText.text);
                        bodyText.fontStyle = FontStyle.Bold;
                        shownAt = Time.time;
                        waiting = true;
                        SFX.Play("gift", 0.9f);
                        return;

                    case "card":
                        {
                            int stepIx = idx;
                            idx++;
                            // A non-numeric value or an unknown card id skips the step silently.
                            if (!int.TryParse(s.Value, out var id) || !CardDB.All.TryGetValue(id, out var def)) break;
                            // Expr is the card count, never below 1.
                            int n = Math.Max(1, s.Expr);
                            // The key combines chapter, step index and card id with amount 0. Once
                            // it is recorded, this step is skipped with no message on later
                            // replays.
                            if (!Collection.PayOnce($"storycard_{ch.Id}_{stepIx}_{id}", 0)) break; // もらった印で、見直しても1回だけ
                            // Automatic testing still records the key but adds no card to the
                            // collection.
                            if (!app.AutoTest) Collection.AddCard(id, n);
                            speaker = -1;
                            nameBox.gameObject.SetActive(false);
                            bodyText.text = string.IsNullOrEmpty(s.Text)
                                ? "「" + def.Name + "」" + (n > 1 ? "を" + n + "枚" : "を") + "手に入れた！"
                                : s.Text;
                            AddLog("", bodyText.text);
                            bodyText.fontStyle = FontStyle.Bold;
                            ShowGotCard(def);
                            shownAt = Time.time;
                            waiting = true;
                            SFX.Play("gift", 0.9f);
                            return;
                        }

                    case "money":
                        {
                            int stepIx = idx;
                            idx++;
                            // A failed parse leaves yen at 0.
                            int.TryParse(s.Value, out int yen);
                            // The key is chapter plus step index, so moving a money step to
                            // another index gives it a new key.
                            if (!Collection.PayOnce($"story_{ch.Id}_{stepIx}", yen)) break; // 受け取りの印。見直しても1回だけ
                            // Expr 1 marks the step that switches rewards on, and it does so only
                            // when they are still off.
                            if (s.Expr == 1 && !Collection.RewardsOn)
                            {
                                // ここからお金の報酬を有効にする
                                Collection.StartRewards();
                                startedRewardsHere = true;
                            }
                            speaker = -1;
                            nameBox.gameObject.SetActive(false);
                            // The screen adds the current balance with thousands separators, but
                            // the log stores only the message.
                            bodyText.text = (string.IsNullOrEmpty(s.Text) ? $"{yen}円を手に入れた！" : s.Text)
                                + $"\n<size=26>（所持金 {Collection.Money:#,0}円）</size>";
                            AddLog("", string.IsNullOrEmpty(s.Text) ? $"{yen}円を手に入れた！" : s.Text);
                            bodyText.fontStyle = FontStyle.Bold;
                            shownAt = Time.time;
                            waiting = true;
                            SFX.Play("money", 0.9f);
                            return;
                        }

                    case "retry":
                        {
                            // 直前のデュエルをやり直す
                            int i = ch.Steps.FindLastIndex(idx, x => x.Type == "duel");
                            idx++;
                            if (i < 0) break;
                            idx = i + 1;
                            StartDuel(ch.Steps[i]);
                            return;
                        }

                    case "end":
                        idx++;
                        HidePic();
                        endText.text = string.IsNullOrEmpty(s.Text) ? "おわり" : s.Text;
                        // The 500 bonus needs a chapter not yet cleared, rewards on, rewards not
                        // switched on in this screen, and a successful PayOnce. SetCleared runs
                        // afterwards, so this check still sees the old state.
                        if (!StoryData.Cleared(ch) && Collection.RewardsOn && !startedRewardsHere
                            && Collection.PayOnce("clear_" + ch.Id, 500))
                            endText.text += $"\n\n<size=34>初回クリアボーナス　＋{500}円</size>";
                        endPanel.SetActive(true); endPanel.transform.SetAsLastSibling();
                        ended = true; waiting = true; shownAt = Time.time;
                        StoryData.SetCleared(ch);
                        SFX.Play("koto", 0.9f);
                        return;

                    default:
                        Apply(s, false);
                        idx++;
                        break; // 見た目の変化は続けて実行する
                }
            }
            // Reached only when no step stopped the loop before the end of the list.
            onExit?.Invoke();
        }

        void Gift(StoryStep s)
        {
            GiftDeck(app, s.Value);
        }

        // 台本（TutorialScript）のもらえるデッキを、カードごと持たせて保存したデッキに加える（同じ名前のデッキがあれば足さない）
        public static void GiftDeck(App app, string tutorialId)
        {
            // An unknown id does nothing. The cards are given on every call, but the deck is added
            // and saved only if no saved deck has that name.
            var tut = TutorialScript.Get(tutorialId);
            if (tut == null) return;
            Collection.Give(tut.GiftDeck);
            if (app.Saved.Any(d => d.Name == tut.GiftName)) return;
            app.Saved.Add(new DeckList { Name = tut.GiftName, Cards = tut.GiftDeck.ToList(), Master = tut.GiftMaster });
            app.SaveDecks();
        }

        /// <summary>
        /// Runs every frame: input, then portrait layout and motion, the picture, the advance
        /// arrow, the place label and banner, and the petals.
        /// </summary>
        void Update()
        {
            // ホイールで前の会話を見返す
            if (logPanel == null && Input.mouseScrollDelta.y > 0.01f && !fading && askPanel == null && !ended) OpenLog();
            if (logPanel != null)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) CloseLog();
            }
            else
            {
                if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)) Advance();
                // Auto delay is 1.6 s plus 0.06 s per character of the shown text. For example, 20
                // characters wait 2.8 s. Reward messages advance the same way.
                if (auto && waiting && !ended && Time.time - shownAt > 1.6f + bodyText.text.Length * 0.06f) Advance(false); // 自動送り
            }
            // 中央に誰かいるときは、左右の立ち絵を外へ寄せる
            bool crouch = charaId[2] != null;
            for (int i = 0; i < Slots; i++)
            {
                var c = chara[i];
                float target = i == 2 ? 0.5f : i == 0 ? (crouch ? 0.18f : 0.25f)
                                                      : (crouch ? 0.82f : 0.75f);
                // Anchors move 0.6 per second, so going from 0.25 to 0.18 takes about 0.12 s.
                slotX[i] = Mathf.MoveTowards(slotX[i], target, Time.deltaTime * 0.6f);
                var p = new Vector2(slotX[i], 0f);
                c.rectTransform.anchorMin = c.rectTransform.anchorMax = p;
                bool vis = charaId[i] != null;
                // Alpha changes 5 per second, so an empty slot fades out in 0.2 s.
                float a = Mathf.MoveTowards(c.color.a, vis ? 1f : 0f, Time.deltaTime * 5f);
                float tone = speaker < 0 || speaker == i ? 1f : 0.6f;
                // The red channel stores the current tone, so non-speakers ease to 0.6 and the
                // speaker back to 1. Blue is kept 0.04 higher for a cool tint.
                float shade = Mathf.MoveTowards(c.color.r, tone, Time.deltaTime * 4f);
                c.color = new Color(shade, shade, Mathf.Min(1f, shade + 0.04f), a);
                // 話すときは一人だけ少し大きくする（台の高さ感）
                float want = speaker == i ? 1.03f : 1f;
                baseScale[i] = Mathf.MoveTowards(baseScale[i], want, Time.deltaTime * 0.6f);
                var (mOff, mScale, mTilt) = MotionAt(motion[i], Time.time - motionAt[i]);
                // During a spin, the x scale follows cos over one full turn, going 1 → -1 → 1,
                // which draws the portrait turning around.
                float mSpin = motion[i] == "spin" && Time.time - motionAt[i] < 0.45f
                    ? Mathf.Cos(Mathf.Clamp01((Time.time - motionAt[i]) / 0.45f) * Mathf.PI * 2f) : 1f;
                c.rectTransform.localScale = new Vector3(
                    baseScale[i] * mScale * mSpin, baseScale[i] * mScale, 1f);
                c.rectTransform.localRotation = Quaternion.Euler(0, 0, mTilt);
                c.rectTransform.anchoredPosition = new Vector2(0f, 150f) + mOff;
            }
            // 絵は、舞い込むように大きくして出る
            if (pic != null && pic.gameObject.activeSelf)
            {
                float age = Time.time - picAt;
                float p = Mathf.Clamp01(age / 0.35f);
                // Ease-out-back curve: 0 at p = 0 and 1 at p = 1, with an overshoot between. For
                // example, p = 0.7 gives about 1.08, a scale of about 1.036.
                float ease = 1f + 2.70158f * Mathf.Pow(p - 1f, 3f) + 1.70158f * Mathf.Pow(p - 1f, 2f);
                pic.localScale = Vector3.one * Mathf.LerpUnclamped(0.55f, 1f, ease);
                pic.anchoredPosition = new Vector2(0f, Mathf.Sin(age * 1.6f) * 8f);
                pic.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(age * 1.1f) * 1.5f);
                // The picture fades in over 0.15 s while its scale settles.
                picImg.color = new Color(1, 1, 1, Mathf.Clamp01(age / 0.15f));
            }
            // The arrow blinks on for 0.65 s of every second while waiting, and never after the
            // end.
            arrow.gameObject.SetActive(waiting && !ended && Mathf.Repeat(Time.time, 1f) < 0.65f);
            // The place label stays hidden until a background step gives it text.
            placeRT.gameObject.SetActive(!string.IsNullOrEmpty(placeText.text));
            // 場所の知らせ（開いて、少しして消える）
            float bagO = Time.time - bannerAt;
            bool showBanner = bagO < 2.6f;
            bannerRT.gameObject.SetActive(showBanner);
            if (showBanner)
            {
                // Fades in over 0.4 s and out over the last 0.6 s of the 2.6 s. For example, at
                // 0.2 s and at 2.3 s the alpha is 0.5.
                float a = Mathf.Clamp01(bagO / 0.4f) * Mathf.Clamp01((2.6f - bagO) / 0.6f);
                bannerRT.GetComponent<Image>().color = new Color(0.04f, 0.1f, 0.2f, 0.6f * a);
                bannerText.color = new Color(1, 1, 1, a);
            }
            // 花びら
            if (petals.gameObject.activeSelf)
            {
                for (int i = 0; i < petalList.Count; i++)
                {
                    var (rt, vel, spin, ph) = petalList[i];
                    // Each petal moves by its velocity plus a ±40 px/s sideways sine sway at its
                    // own phase.
                    var p = rt.anchoredPosition + (vel + new Vector2(Mathf.Sin(Time.time * 1.3f + ph) * 40f, 0)) * Time.deltaTime;
                    // A petal below -20 respawns at y 1100 with a new random x, and one past 1940
                    // on the right wraps to -20.
                    if (p.y < -20f) p = new Vector2(UnityEngine.Random.Range(-200f, 1700f), 1100f);
                    if (p.x > 1940f) p.x = -20f;
                    rt.anchoredPosition = p;
                    rt.localRotation = Quaternion.Euler(0, 0, Time.time * spin + ph * 50f);
                }
            }
        }

        // 自動テスト用
        public int StepIndex => idx;
        /// <summary>
        /// True once the end step has run.
        /// </summary>
        public bool Ended => ended;
        // いま出ている本文
        public string ShownText => bodyText != null ? bodyText.text : "";
        /// <summary>
        /// Test hooks go through the same paths as player input, so the same guards apply.
        /// </summary>
        public void TestAdvance() => Advance();
        public void TestSkip() => Skip();
        /// <summary>
        /// Opens the menu and brings it to the front without the toggle sound.
        /// </summary>
        public void TestMenu() { menuPanel.SetActive(true); menuPanel.transform.SetAsLastSibling(); }
    }
}
