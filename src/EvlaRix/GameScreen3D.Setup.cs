/*
 * Sets up and drives a match screen. Init and InitNet store the decks, avatar choices and one-shot
 * effect-check flags, then run the InitSteps coroutine. That coroutine builds the layout, yields a
 * frame and runs StartGameSteps. StartGameSteps builds a Game with tutorial, network or CPU
 * agents, adds the board, effects, avatars and speech bubbles across several frames, and finally
 * starts or holds a background thread that runs the game under g.Sync. AvatarEvent turns game
 * events into avatar expressions. The effect-check panel and the clock button lock g.Sync before
 * touching the game state that the thread also uses. LBtn and CheckBadge are shared UI helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melranex;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>
        /// Statistics are counted for every event, and a CountStats failure is swallowed so the
        /// reactions below still run. An Intro event starts IntroTalk and skips the switch
        /// entirely.
        /// </summary>
        public void AvatarEvent(GameEvent e)
        {
            try { CountStats(e); } catch { }
            // Events that arrive before StartGameSteps has created both avatars are only counted;
            // no talk or expression is shown.
            if (myAv == null || cpuAv == null) return;
            TalkEvent(e); // キャラ性格つきの一言
            if (e.Kind == Ev.Intro) { StartCoroutine(IntroTalk()); return; } // 火蓋が切れた瞬間に名乗る
            switch (e.Kind)
            {
                case Ev.TurnStart: Av(e.P).Show(Expr.Fight, 0.9f, true, false, false); break;
                case Ev.Play: Av(e.P).Show(Expr.Fight, 1.0f, false, false, false); break;
                case Ev.MasterSupply: StartCoroutine(TurnOrb(e)); break;
                case Ev.ManaRecover: StartRecover(e); break;
                case Ev.Attack: Av(e.P).Show(Expr.Fight, 1.6f, true, false, false); break;
                case Ev.Strike:
                    // Only strikes of 7000 or more with a known card make that card's owner show
                    // Fight; a 6000 strike shows nothing.
                    if (e.N >= 7000 && e.C != null) Av(e.C.Owner).Show(Expr.Fight, 1.6f, true, false, false);
                    break;
                case Ev.DmgPlayer:
                    // Two or more damage, or a "direct" hit, gives the bigger Shock reaction for
                    // 2.2s instead of Hurt for 1.6s.
                    bool big = e.N >= 2 || e.Text == "direct";
                    Av(e.P).Show(big ? Expr.Shock : Expr.Hurt, big ? 2.2f : 1.6f, false, true, true);
                    // The damaged player's opponent always cheers for 1.5s, whether the hit was
                    // big or small.
                    Av(g.Opp(e.P)).Show(Expr.Joy, 1.5f, true, false, false); break;
                case Ev.Trigger:
                    Av(e.P).Show(Expr.Joy, 1.4f, true, false, false);
                    // A trigger is good news for e.P and bad news for the other side, so the two
                    // avatars show opposite faces.
                    Av(g.Opp(e.P)).Show(Expr.Shock, 1.4f, false, true, false); break;
                // The owner is hurt and the opponent cheers only for a single destroy (Text not
                // "multi") of a card still in battle, and only when the destroying player is null
                // or is not the owner.
                case Ev.Destroy:
                    // 自分のユニットが自分の破壊効果で倒れたときに「おのれ」などと叫ばない
                    // ユニットの破壊は相手の効果**だけ**で起きるのではない
                    // バトルでユニット同士が潰し合っても、勝手に発動する破壊効果でも相打ちでも起きる
                    if (e.C != null && e.C.InBattle && e.Text != "multi" && (e.P == null || e.P != e.C.Owner))
                    { Av(e.C.Owner).Show(Expr.Hurt, 1.3f, false, true, false); Av(g.Opp(e.C.Owner)).Show(Expr.Joy, 1.1f, true, false, false); }
                    break;
            }
        }
        /// <summary>
        /// Null until StartGameSteps assigns g.
        /// </summary>
        public Game G => g;

        /// <summary>
        /// Exposes the private talk colours so other classes can draw boxes that match the speech
        /// style.
        /// </summary>
        public static Color TalkBoxColor => LightBox;
        public static Color TalkEdgeColor => EdgeCol;

        // kind: 0=見出しの青 / 1=撤退の赤 / 2=無色 / 3=先へ進むの橙 / 4=できるの緑。PlayUI の CreateButton と同じ色
        public static Button LBtn(Transform parent, string label, Action act, int kind, int size, float w, float h)
        {
            // Any kind outside 0–4 gets the same pale fill as kind 2. However, only kinds 2 and 4
            // get dark text below, so for example kind 7 gets a pale fill with a shadowed label.
            Color c = kind == 4 ? new Color(0.62f, 0.9f, 0.58f) : kind == 3 ? new Color(1f, 0.70f, 0.20f)
                    : kind == 1 ? new Color(0.92f, 0.42f, 0.48f) : kind == 0 ? new Color(0.25f, 0.62f, 0.95f)
                    : new Color(0.78f, 0.9f, 0.98f);
            // Both gradient strips are made children of the button and moved to first sibling, so
            // they draw on top of the button image but beneath its label.
            var b = U.Btn(parent, label, act, c, size, w, h);
            var im = b.GetComponent<Image>();
            im.sprite = DeckEditor.RoundSprite; im.type = Image.Type.Sliced;
            var lo = MD.Raw(b.transform, MD.VGrad, new Color(0, 0.10f, 0.25f, 0.16f), "lo");
            lo.uvRect = new Rect(0, 1, 1, -1); // 表示側: +uyが画面下へ出る
            U.Stretch(lo.rectTransform, 4, h * 0.5f, 4, 4); lo.transform.SetAsFirstSibling();
            var hi = MD.Raw(b.transform, MD.VGrad, new Color(1, 1, 1, 0.34f), "hi");
            U.Stretch(hi.rectTransform, 4, 3, 4, h * 0.45f); hi.transform.SetAsFirstSibling();
            b.gameObject.AddComponent<MDHover>().Accent = Color.white; // 押せる合図だけ添える
            // 内側の細枠は、ボタンの色を濃紺へ寄せた色にする
            U.Outline(b.gameObject, Color.Lerp(c, Ink, SpotGap), 1.5f);
            // 文字: 無色と緑には濃い文字色、塗りには影
            var t = b.GetComponentInChildren<Text>();
            // Light fills (kinds 2 and 4) use dark text for contrast; every other kind keeps its
            // label colour and gains a half-transparent Ink shadow.
            if (kind == 2 || kind == 4) { t.color = kind == 4 ? new Color(0.1f, 0.3f, 0.1f) : Ink; }
            else t.gameObject.AddComponent<Shadow>().effectColor = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
            return b;
        }

        /// <summary>
        /// The badge is a 44px circle pinned to the card's top-right corner and pushed 6px outward.
        /// raycastTarget is off so it never takes clicks meant for the card. Order 1 shows "✓" and
        /// order 3 shows "✓3".
        /// </summary>
        static void CheckBadge(Transform card, int order)
        {
            // 確定マーク — 円 + 白の輪郭、順番が2つ以上あるときだけ数字を足す
            var badge = U.Panel(card, new Color(0.15f, 0.75f, 0.30f), "check");
            badge.sprite = CardArt.Circle; badge.raycastTarget = false;
            var r = badge.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(1, 1); r.pivot = new Vector2(1, 1);
            r.sizeDelta = new Vector2(44, 44); r.anchoredPosition = new Vector2(6, 6);
            U.Outline(badge.gameObject, Color.white, 2.5f);
            U.FillLabel(badge.transform, order > 1 ? $"✓{order}" : "✓", 22, Color.white, TextAnchor.MiddleCenter, 0, true);
        }

        // 通信対戦
        public void InitNet(App app, NetMatch m)
        {
            // Seats are 0 and 1, so the opponent is 1 - MySeat; for MySeat 1, seat 0's deck and
            // avatar become the CPU-side arguments.
            net = m;
            int opp = 1 - m.MySeat;
            Init(app, m.Decks[m.MySeat], m.Decks[opp], m.Avatars[m.MySeat], m.Avatars[opp]);
        }

        /// <summary>
        /// Runs the whole staged setup itself through Staged.RunAll, unlike the InitSteps overload,
        /// which hands the steps back to its caller.
        /// </summary>
        public void Init(App app, DeckList mine, DeckList cpuD, string myAv = null, string cpuAv = null, Action<bool> onStoryEnd = null, TutorialScript tutorial = null)
        {
            this.app = app;
            myDeck = mine; cpuDeck = cpuD;
            tutScript = tutorial;
            ForceMyAv = myAv; ForceCpuAv = cpuAv;
            OnStoryEnd = onStoryEnd;
            // FxCheckNext and FxCheckModeNext are static one-shot requests; they are read here and
            // reset, so only this match runs in effect-check mode. fxMode stays "normal" unless
            // the check was requested.
            fxCheck = FxCheckNext; FxCheckNext = false;
            fxMode = fxCheck ? FxCheckModeNext : "normal"; FxCheckModeNext = "normal";
            // 効果音。オン/オフは App の設定に従う
            SFX.Init(app.gameObject);
            SFX.Enabled = app.SoundOn;
            // 画面を先に描かせてからスレッドを始める
            Staged.RunAll(InitSteps());
        }

        // 部品を作る → 1コマ空けて盤面 → そのコマでスレッド開始。
        // 描画の時間を 1フレーム目（部品だけ）と 2フレーム目（盤面）で前半・後半へ分ける
        public IEnumerator InitSteps(App app, DeckList mine, DeckList cpuD, string myAv = null, string cpuAv = null, Action<bool> onStoryEnd = null, TutorialScript tutorial = null)
        {
            // Performs the same field setup as Init but returns the step enumerator without
            // running it, so the caller decides how the frames are driven.
            this.app = app;
            myDeck = mine; cpuDeck = cpuD;
            tutScript = tutorial;
            ForceMyAv = myAv; ForceCpuAv = cpuAv;
            OnStoryEnd = onStoryEnd;
            fxCheck = FxCheckNext; FxCheckNext = false;
            fxMode = fxCheck ? FxCheckModeNext : "normal"; FxCheckModeNext = "normal";
            SFX.Init(app.gameObject);
            SFX.Enabled = app.SoundOn;
            return InitSteps();
        }

        /// <summary>
        /// screenReady stays false for the whole sequence. The yield between BuildLayout and
        /// StartGameSteps lets the bare layout draw one frame before the heavier board setup.
        /// </summary>
        IEnumerator InitSteps()
        {
            // 始める前に画面を作る
            screenReady = false;
            // Clears the timing text that Lap appends to, so each setup reports only its own
            // steps.
            InitSw.Restart(); InitDiag = ""; UpdDiag = "";
            BuildLayout();
            Lap("画面の部品");
            yield return null;
            yield return StartGameSteps();
            Lap("ここまで");
            screenReady = true;
        }

        /// <summary>
        /// Appends "label Nms / " and restarts the stopwatch, so each entry measures only the time
        /// since the previous Lap; for example "画面の部品 12ms / ".
        /// </summary>
        static void Lap(string what)
        {
            InitDiag += $"{what} {InitSw.ElapsedMilliseconds}ms / ";
            InitSw.Restart();
        }

        IEnumerator StartGameSteps()
        {
            // The local player is always a HumanAgent; only the opponent's agent depends on the
            // mode.
            human = new HumanAgent();
            // The CPU AI uses seed + 1 and the autopilot uses seed + 2 (plus MySeat online), so
            // the two never share a random stream.
            int seed = Environment.TickCount;
            if (tutScript != null)
            {
                tut = new TutorialDirector(tutScript);
                // The CPU's delay is 120ms in auto-test outside PvMode; otherwise it is Speed ×
                // 1.3 clamped to 250–1200, so Speed 500 gives 650 and Speed 100 (130) is raised to
                // 250.
                g = tut.NewGame("あなた", human, new DelayAgent(tut.Cpu, () => app.AutoTest && !app.PvMode ? 120 : Mathf.Clamp((int)(app.Speed * 1.3f), 250, 1200)), "CPU");
                human.Tut = tut;
                // Rejections are queued on pendingActions rather than calling TutReject directly.
                human.OnReject += msg => pendingActions.Enqueue(() => TutReject(msg));
                human.G = g;
                if (app.AutoTest) human.AutoPilot = tut.Pilot;
            }
            else if (net != null)
            {
                // Opponent moves arrive through NetRecvAgent. Local answers go through
                // NetSendAgent wrapping the human, which is given the same receiver.
                netRecv = new NetRecvAgent(net.Session, net);
                IAgent myA = new NetSendAgent(human, net.Session) { Recv = netRecv };
                IAgent oppA = netRecv;
                // 作り直した対戦: 記録した応答を流し終えたら演出と間合いを戻す
                if (net.Resume != null)
                {
                    var rs = net.Resume;
                    bool done = false;
                    // Both ResumeAgents share this callback; the done flag lets only the first
                    // caller restore the animation, pacing and attack pause and bump Version.
                    Action readyToGo = () =>
                    {
                        if (done) return; done = true; // 一度だけ
                        if (fx != null) g.Anim = fx.Duration;
                        g.PaceMs = PaceFor(); g.AttackPhasePauseMs = 500;
                        g.Version++;
                    };
                    myA = new ResumeAgent(myA, rs, readyToGo);
                    oppA = new ResumeAgent(oppA, rs, readyToGo);
                }
                // Player 0 always takes seat 0's name and deck, and the local agent is placed at
                // MySeat. The game uses net.Seed rather than the local tick count.
                g = new Game(net.Names[0], net.MySeat == 0 ? myA : oppA, net.Decks[0].Cards,
                             net.Names[1], net.MySeat == 1 ? myA : oppA, net.Decks[1].Cards, net.Seed, true);
                g.MasterIds[0] = net.Decks[0].Master; g.MasterIds[1] = net.Decks[1].Master;
                g.Players[0].ChooseMana = net.ChooseMana[0];
                g.Players[1].ChooseMana = net.ChooseMana[1];
                human.G = g;
                if (app.AutoTest) human.AutoPilot = new AiAgent(seed + 2 + net.MySeat);
            }
            else
            {
                // The CPU style is NextCpuStyle when set. Otherwise it comes from ForLevel with
                // AiLevel capped at 5 and 3 used for levels below 1, so AiLevel 7 gives 5 and 0
                // gives 3; AiType is then applied.
                g = new Game("あなた", human, myDeck.Cards, "CPU", new DelayAgent(new AiAgent(seed + 1, AiStyle.WithType(App.NextCpuStyle ?? AiStyle.ForLevel(cpuDeck.AiLevel >= 1 ? Mathf.Min(cpuDeck.AiLevel, 5) : 3), cpuDeck.AiType)), () =>
                { return app.AutoTest && !app.PvMode ? 120 : Mathf.Clamp((int)(app.Speed * 1.3f), 250, 1200); }), cpuDeck.Cards, seed, true);
                App.NextCpuStyle = null; // この対戦の指定を使い切る
                g.MasterIds[0] = myDeck.Master; g.MasterIds[1] = cpuDeck.Master;
                if (app.AutoTest && !app.PvMode)
                {
                    // In auto-test the first Evolution card in the deck becomes the master;
                    // FirstOrDefault yields 0 when there is none, leaving the deck's master in
                    // place.
                    int evo = myDeck.Cards.FirstOrDefault(id => CardDB.Get(id).Type == CardType.Evolution);
                    if (evo != 0) g.MasterIds[0] = evo;
                }
                // Only player 0's mana choice is set here.
                g.Players[0].ChooseMana = app.ChooseMana || (app.AutoTest && !app.PvMode);
                human.G = g;
                if (app.AutoTest && !fxCheck) human.AutoPilot = new AiAgent(seed + 2);
                // The cut-in check starts both players with no shields.
                if (fxCheck && fxMode == "cutin") { g.StartShields[0] = 0; g.StartShields[1] = 0; }
            }
            Lap("ゲーム");
            // Online, "me" is the player at MySeat; offline it is always player 0.
            me = net != null ? g.Players[net.MySeat] : g.Players[0];
            cpu = g.Opp(me);
            yield return null; // 2フレーム目: 盤面・演出・キャラと一口ずつ

            if (net != null) me.Name = "あなた";
            board = gameObject.AddComponent<Board3D>();
            board.ShowUnits = app.ShowUnits;
            // ゲーム画面が右側にあるので、ゲームUIが重なる右下（マナ列）から盤面を避ける
            board.AvoidScreen = p => ManaRect(p);
            // The board is given the right 80% of the screen, starting at x = 0.20.
            yield return board.InitSteps(me, cpu, new Rect(0.20f, 0, 0.80f, 1f));
            Lap("盤面");
            board.IsPraying = Praying;
            yield return null;
            BuildPool(); Lap("墓地ボタン");
            // 特殊状態はカードの外枠で示す
            board.IsHypno = (c) => g != null && g.HypnoCard == c;
            board.IsCharisma = (c) => g != null && g.CharismaActive(c);
            // 永夜抄: 自分か相手のマスターが夜をもたらすなら、最初から夜の盤面にする
            nightGame = new[] { (myDeck.Cards, g.MasterIds[0]), (cpuDeck.Cards, g.MasterIds[1]) }.Any(x => BringsNight(DeckList.PickMaster(x.Cards, x.Item2)));
            if (nightGame) { board.DayTarget = 0; board.Day = 0; } // 最初から夜の盤面

            // FX3D is added only after the board exists, because Init takes the board.
            fx = gameObject.AddComponent<FX3D>();
            fx.Init(this, board, fxLayer);
            Lap("演出");
            yield return null;
            fx.Enabled = app.AnimOn;
            fx.Speed = SpeedFactor();
            // g.Anim receives fx.Duration itself, not a value computed now.
            g.Anim = fx.Duration; BGM.Enabled = app.BgmOn; g.PaceMs = PaceFor();
            g.AttackPhasePauseMs = 500; // 攻撃の間の一呼吸
            // 作り直した対戦（印はゲームが消すので、覚えておいて後で見る）
            bool resuming = net?.Resume != null && net.Resume.Count > 0;
            // When resuming, animation, pacing and the attack pause are switched off so recorded
            // answers replay at once; readyToGo restores them afterwards.
            if (resuming) { g.Anim = null; g.PaceMs = 0; g.AttackPhasePauseMs = 0; }

            # region アバター
            Avatars.Load();
            // 選んだキャラ。「auto」はデッキから選ぶ。使えないキャラのままにしない
            string myId = string.IsNullOrEmpty(app.MyAvatar) || app.MyAvatar == "auto" ? Avatars.ForDeck(myDeck) : app.MyAvatar;
            if (Array.IndexOf(Avatars.Selectable, myId) < 0 || !App.CharaUsable(myId))
                myId = Avatars.Selectable[0];
            if (!string.IsNullOrEmpty(ForceMyAv)) myId = ForceMyAv;
            string[] others = Avatars.Selectable.Where(x => x != myId).ToArray();
            // Without a forced id, the CPU picks at random from Selectable minus the player's own
            // avatar, so the two never match.
            string cpuId = !string.IsNullOrEmpty(ForceCpuAv) ? ForceCpuAv : others[UnityEngine.Random.Range(0, others.Length)];
            myAv = AvatarView.Create(center, myId, new Vector2(0, 0), new Vector2(312, 325), new Color(0.3f, 0.55f, 1f), false);
            ((RectTransform)myAv.transform).anchoredPosition = new Vector2(10, 240);
            // 自分のプレートと同じ重なり順へ置く
            myAv.transform.SetSiblingIndex(myPlate.GetSiblingIndex());
            yield return null; // 2フレーム目: キャラの構築を分ける
            cpuAv = AvatarView.Create(center, cpuId, new Vector2(1, 1), new Vector2(312, 325), new Color(1f, 0.35f, 0.4f), false);
            ((RectTransform)cpuAv.transform).anchoredPosition = new Vector2(0, -38); cpuAv.WaistUp = true; cpuAv.Refresh();
            // 相手のキャラは画面の上端を見上げない高さにしたい。幅に合わせて上へ上げた分を戻す
            var r = (RectTransform)cpuAv.transform; r.anchoredPosition = new Vector2(0, -362 + r.sizeDelta.y + 2);
            cpuAv.transform.SetSiblingIndex(labelLayer.GetSiblingIndex() + 1);
            // 情報バナーの層はキャラより奥へ
            if (bannerLayer == null) { bannerLayer = U.Rect("banners", center); U.Stretch(bannerLayer, 0, 0, 0, 0); }
            // The banner layer takes the lower of the two avatar indices so it draws beneath both.
            // The phase background and badge then move to the banner's index.
            bannerLayer.SetSiblingIndex(Mathf.Min(myAv.transform.GetSiblingIndex(), cpuAv.transform.GetSiblingIndex()));
            if (phaseBg != null) phaseBg.transform.SetSiblingIndex(bannerLayer.GetSiblingIndex());
            if (phaseBadge != null) phaseBadge.transform.SetSiblingIndex(bannerLayer.GetSiblingIndex());
            myAvId = myId; cpuAvId = cpuId;
            # endregion
            Lap("キャラ");
            // 相手キャラの特別設定（夜・専用曲）
            var spc = CharaSpecial.Get(cpuAvId);
            // The CPU character's night effect forces a night board even when neither master
            // brings night.
            if (spc.Effect == "night") { nightGame = true; board.DayTarget = 0; board.Day = 0; }
            string duel = OnStoryEnd != null ? StoryDuelBgm : null;
            // Story matches, recognised by a set OnStoryEnd, prefer StoryDuelBgm when it is
            // non-empty; otherwise the character's own track plays.
            BGM.I.PlayBattle(!string.IsNullOrEmpty(duel) ? duel : spc.Bgm);
            // Online, a non-blank received name is kept; otherwise the CPU is named after its
            // avatar.
            cpu.Name = net != null && !string.IsNullOrWhiteSpace(net.Names[cpu.Index]) ? net.Names[cpu.Index] : Avatars.DisplayName(cpuId);
            myBubble = SpeechBubble.Create(bubbleLayer, new Vector2(0, 0), new Vector2(345, 276), 380, true);
            myBubble.Horizontal = true; myBubble.TailUp = true; myBubble.MaxWidth = 360; myBubble.NoWrap = true;
            cpuBubble = SpeechBubble.Create(bubbleLayer, new Vector2(1, 1), new Vector2(-325, -196), 330, false);
            cpuBubble.Horizontal = true; cpuBubble.MaxWidth = 360; cpuBubble.NoWrap = true;
            if (myAv != null) myAv.Bubble = myBubble;
            if (cpuAv != null) cpuAv.Bubble = cpuBubble;
            pinchSaid.Clear();
            g.IntroDone = resuming; // 作り直したゲームでは最初の演目（名乗り）を鳴らさない
            if (resuming) Toast("対戦のずれを直しました");
            // ゲーム進行中の例外は模擬戦闘を回しているスレッドで起きるので、Update へ渡して表示する
            var rg = g;
            // rg pins this game even if g is later replaced. GameAbortException ends the thread
            // quietly. Any other exception is stored in threadError and logged, and the game is
            // marked over with Version bumped.
            thread = new Thread(() => { lock (rg.Sync) { try { rg.Run(); } catch (GameAbortException) { } catch (Exception e) { threadError = e.ToString(); Debug.LogError("game thread: " + e); rg.Over = true; rg.Version++; } } });
            thread.IsBackground = true;
            // With HoldStart the thread is only created here and parked in heldThread.
            if (HoldStart) heldThread = thread; // 中身の初期化が終わったら始める（Update）
            else thread.Start();
        }
        // 演出確認の種類（normal / night / cutin）
        public string FxMode => fxMode;

        /// <summary>
        /// Builds the panel once, and only in effect-check mode while the human has a pending
        /// main-step request. fxPanelBuilt is set before building so later frames return early.
        /// </summary>
        void FxCheckUpdate()
        {
            if (!fxCheck || fxPanelBuilt || g == null || human.Pending == null) return;
            var req = human.Pending;
            if (!IsMainStep(req)) return; // メイン第1以外は通常どおり
            fxPanelBuilt = true;
            lock (g.Sync)
            {
                // Both field edits and the night mana fill run under g.Sync.
                FillField(me, 3); FillField(cpu, 3); // 状態を見る演出のテストでカードを欠かさない
                if (fxMode == "night")
                {
                    // 永夜抄: マスター以外のマナを9枚までそろえる
                    var ms = me.Mana.Count(x => !x.InMasterZone);
                    // Example: 4 non-master mana cards move 5 more from the deck. A non-creature
                    // from the deck's end is preferred, then any last card, and the loop stops if
                    // the deck is empty.
                    for (int i = ms; i < 9; i++)
                    {
                        var c = me.Deck.LastOrDefault(x => !x.Def.IsCreature) ?? me.Deck.LastOrDefault();
                        if (c == null) break;
                        g.MoveTo(c, Zone.Mana);
                    }
                    // ManaUsed is reset so all the added mana can be spent at once.
                    me.ManaUsed = 0;
                }
                g.Version++; // 盤面を描き直す印
            }
            // 操作パネルを左端に出す
            var panel = U.Panel(rootRT, new Color(0.04f, 0.08f, 0.16f, 0.92f), "fxCheck");
            var pr = panel.rectTransform; pr.anchorMin = new Vector2(0, 0.08f); pr.anchorMax = new Vector2(0.20f, 0.98f);
            pr.offsetMin = new Vector2(6, 0); pr.offsetMax = new Vector2(-6, 0);
            U.Outline(panel.gameObject, MD.Cyan, 2f);
            var col = U.Rect("col", panel.transform); U.Stretch(col, 8, 8, 8, 8);
            U.VL(col.gameObject, 6f, 0, TextAnchor.UpperCenter, false);
            string modeLabel = fxMode == "night" ? "永夜抄" : fxMode == "cutin" ? "カットイン" : "通常";
            var title = U.Label(col, $"演出確認（{modeLabel}）：押すと流れます", 17, Color.white, TextAnchor.MiddleCenter, false, 8);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            // 日本語は語の切れ目がないので折り返さない。枠に収めて1行で読ませる
            U.LE(title.gameObject, 300, 30); U.Fixed(title.rectTransform, 300, 30);
            if (fxMode == "night")
            {
                U.Btn(col, FxClockLabel, AdvanceClockCheck, new Color(0.45f, 0.3f, 0.75f), 15, 300, 48);
            }
            var grid = U.Rect("grid", col);
            // Cells are 146 wide with 6 spacing, so two columns fit exactly in the 300 width (146
            // × 2 + 6 = 298).
            U.LE(grid.gameObject, 300, 700); U.Fixed(grid, 300, 700); // 候補が並んでも重ならないだけの高さ
            var gl = U.Grid(grid.gameObject, new Vector2(146, 48), new Vector2(6, 6), 0);
            gl.childAlignment = TextAnchor.UpperCenter;

            // Each button is also recorded in fxGridBtns.
            void B(string l, Action a) => fxGridBtns.Add(U.Btn(grid, l, a, MD.Blue, 13, 136, 42).GetComponent<Button>());

            if (fxMode == "cutin")
            {
                // 上級カットイン演出のボタン
                CutInButtons(B);
            }
            else
            {
                // 効果ごとの演出
                B("召喚（自分）", () => FxSummon(me, null));
                B("召喚（相手）", () => FxSummon(cpu, null));
                B("破壊", () => StartDbgPick("破壊"));
                B("スキマ送り", () => StartDbgPick("スキマ送り"));
                B("手札に戻る", () => StartDbgPick("手札に戻る"));
                B("グレイズ", () => StartDbgPick("グレイズ"));
                B("EXを重ねる（相手）", () => StackEx(cpu));
                B("EXを重ねる（自分）", () => StackEx(me));
                B("シールドブレイク（相手）", () => ShieldToHand(cpu));
                B("シールドブレイク（自分）", () => ShieldToHand(me));
                B("氷結／解凍", () => FxStatus(cpu, "freeze", "フリーズした", "解けた"));
                B("時間停止／解除", () => FxStatus(cpu, "timestop", "時間が止まった", "時間停止が解除された"));
                B("カリスマ", () => FxSummon(me, d => d.Has("カリスマ")));
                B("霊力チャージ", () => FxCharge(me));
                B("シャッフル（自分）", () => fx.TestPlay(new GameEvent { Kind = Ev.Shuffle, P = me }));
                B("シャッフル（相手）", () => fx.TestPlay(new GameEvent { Kind = Ev.Shuffle, P = cpu }));
                B("効果発動", () =>
                {
                    // The player's picked card is used first, then a creature from TestCard; with
                    // neither, no event plays.
                    Card c = Pick(me) ?? TestCard(me, d => d.IsCreature);
                    if (c != null) fx.TestPlay(new GameEvent { Kind = Ev.Activate, C = c, P = me, Text = "効果を発動した" });
                });
                B("カードを引く", () => FxDraw(me));
                B("催眠（相手を操る）", () => Hypno(cpu));
                B("催眠（自分が操られる）", () => Hypno(me));
                // Refills both fields and clears Frozen on every battle card through Edit.
                B("場を並べ直す", () => Edit(() =>
                {
                    FillField(me, 3); FillField(cpu, 3);
                    foreach (Card c in g.AllBattle) c.Frozen = "";
                }));
            }
            panel.transform.SetAsLastSibling(); // 場面の最前面
        }

        /// <summary>
        /// Reads the clock under g.Sync. A negative clock means night time has not started and 360
        /// or more means AM5:00 has been reached, so both cases only show a toast. Otherwise the
        /// advance is sent as a Debug answer to the pending main-step request. When clock + 30
        /// reaches 360 (for example from 330), a follow-up toast is shown 1.6s later.
        /// </summary>
        void AdvanceClockCheck()
        {
            int clock; lock (g.Sync) clock = me.Clock;
            if (clock < 0) { Toast("あなたの時間がPM11:00以降ではないので、時は進みません"); return; }
            if (clock >= 360) { Toast("もう AM5:00 です。マスターの輝夜を召喚すると、夜が明けて勝ちます"); return; }
            var req = human.Pending;
            if (req == null || !IsMainStep(req)) { Toast("メインフェイズの時に押してください"); return; }
            human.Answer(new Response { Debug = gg => gg.AdvanceClock(me, "演出確認") });
            if (clock + 30 >= 360)
                StartCoroutine(Later(1.6f, () => Toast("AM5:00 になりました。マスターの輝夜を召喚すると、夜が明けて勝ちます")));
        }
    }
}
