/*
 * Part of the Unity MonoBehaviour behind the 3D duel screen. It holds the screen's UI, animation
 * and test state, and turns game events into character speech, statistics and pick markers. It
 * also computes where hand cards sit in the fanned hand and runs the intro and ending dialogue as
 * coroutines. The duel itself runs on a separate thread: game state such as hands and mana is read
 * under lock(g.Sync), and the intro releases that thread by setting IntroDone and pulsing the same
 * monitor. When HoldStart is used, the thread waits in heldThread until BeginGame starts it.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Threading;
using Melranex; using UnityEngine; using UnityEngine.UI;

namespace EvlaRix
{
    // 3D対戦画面。
    public partial class GameScreen3D : MonoBehaviour
    {
        App app;
        Game g;
        HumanAgent human;
        Player me, cpu;
        Thread thread;
        // モードが必要とする情報がまだ揃っていない間は、対戦スレッドを
        // 動かさずに押さえておく。BeginGame()が解き放つ。
        public bool HoldStart;
        /// <summary>
        /// The game thread kept back while HoldStart applies. BeginGame takes it, clears this field
        /// and starts it.
        /// </summary>
        Thread heldThread;
        string threadError;
        DeckList myDeck, cpuDeck;
        Board3D board;
        FX3D fx;
        RectTransform mainBtn, bubbleLayer, rootRT;
        RectTransform center, handRoot, myPlate, oppPlate, labelLayer, fxLayer, overlay, buttons, toastRT;
        Text detailText, toastText;
        Image menuPanel;
        ScrollRect logScroll;
        RectTransform detailCard, nameFrame, detailScroll, powerRow;
        Text nameText, infoText, powerText, flavorText;
        bool dirty, popupOpen, modalHidden, gameOverShown;
        float toastUntil;
        Request shownReq;
        bool detailPinned;
        Card pressCard;
        CardRef pressPile;   // 長押し詳細の場所
        Vector2 pressPos;
        bool pressing;
        bool unitDragging;
        Vector3 dragWorld;        // 浮かせたカードのワールド座標
        RectTransform dragHint;   // 照らすマスの名前を出す場所
        Text dragHintText;
        Card dragHintTarget;      // 名前を出したカード

        public int OpeningCount;
        // 手札作り直し（RebuildHand）にかかった時間。
        public double HandBuildMs, HandBuildMax;

        AvatarView myAv, cpuAv;
        string myAvId, cpuAvId;
        SpeechBubble myBubble, cpuBubble;
        /// <summary>
        /// The last value of human.PickSeq that CheckPickMark handled. Comparing the two makes each
        /// new pick get a marker only once.
        /// </summary>
        int lastPickSeq;
        // 終局演出が入った後は台詞を出さない。
        bool finishShown;
        /// <summary>
        /// Volatile, so a write made on the UI side is visible to reads on other threads without a
        /// lock.
        /// </summary>
        volatile bool detailFrozen;   // 終局後は盤面をクリックしても詳細を変えない

        // 導入演出の決まり文句。
        bool introRunning, introSkip;
        // 終局セリフ。
        bool endTalkRunning, endTalkSkip;
        Card lastBlocker;

        // 自動試験から渡すアバター（空なら対戦設定や保存からのふだんどおり）
        public string ForceMyAv, ForceCpuAv;
        // 敵キャラ側の後処理（装飾デッキ外し等）。勝敗が確定して最後のセリフを言い終えた時に呼ぶ
        public Action<bool> OnStoryEnd;
        public static string StoryDuelBgm;   // 敵キャラの対戦BGM。空ならメインの対戦BGM
        NetMatch net;                             // 通信対戦のときだけ非null
        NetRecvAgent netRecv;                     // その結線
        bool netProblemShown, netRebuilding;
        // 落ちたのに組み直せなかった。
        bool netBroken;
        int netAskLogged;
        bool screenReady;   // 対戦画面がUIを作り終えているか
        static public bool FxCheckNext;   // 次に開く対戦を演出確認モードにするか。
        bool fxCheck;                     // この対戦が演出確認モードか
        bool fxPanelBuilt;
        public const string FxClockLabel = "あなたの時間がPM11:00以降なら、時を進める";

        public Card TestOppCard;
        public volatile bool TestOppDone;
        public Request TestStriggerReq;
        public object TestAtkObj;
        public volatile bool TestAtkDone;
        public Card TestEx;
        public Card TestBase;
        public volatile bool TestLastWordDone;
        string dbgPick;
        RectTransform dbgBar;
        Text dbgBarText;
        public List<Card> DbgAutoPick;
        Text phaseSub;
        RectTransform phaseBarRT;
        RectTransform hintRT;
        Text hintText;
        bool curPhaseMine;
        Text phaseBadge;
        RawImage phaseBg;
        Vector2? phaseRef;
        float edgeNext;
        RectTransform detailPanel;
        int diagFrames;
        Action DefaultButton;
        float stallSince;
        int stallTries;
        public string LastStallReport;
        bool attackZoneLit;
        Button masterBtn;
        bool nightGame;
        bool btnCollect;
        string lastBtnKey;
        Request lastBtnReq;
        Card lastBtnAtk;
        Card lastBtnBlock;
        object lastBtnTarget;
        RectTransform logContent;
        List<(string, CardDef)> logNames;
        Card lastHover;
        bool overShieldZone;
        bool prayToastShown;
        Card blockPick;
        Card atkCard;
        bool atkTargeting;
        object atkTarget;
        Card pendAtk;
        object pendTarget;
        bool modalWait;
        float poolHot;
        Button graveMe, graveOpp;
        static Texture2D tombTex;
        Image inputBlock;
        int blockCount;
        RectTransform bannerLayer;
        TutorialScript tutScript;
        TutorialDirector tut;
        RectTransform tutTalk, tutHint;
        Text tutName, tutText, tutHintText;
        Image tutNameBox;
        RawImage tutFace;
        bool tutTalkOpen;
        float tutTalkAt;
        string tutShownErr;
        public int TutDetailShown;
        const float SpotHold = 1.15f;
        const float SpotDark = 0.6f;
        const float SpotGap = 0.4f;
        RectTransform spotRoot;
        string spotFocus;
        bool spotTalk;
        float spotAt;
        bool spotFresh;
        public int SpotStarts, SpotKeeps, SpotHoles;
        Request autoReq;
        Response autoPlan;
        int autoStage;
        float autoStart;
        public static int UiFallbacks;
        public static int UiSteps;
        float autoWaitUntil;

        Card atkHover;

        /// <summary>
        /// The field is cleared before Start, so a second call finds null and does nothing. If no
        /// thread was ever held, the call has no effect.
        /// </summary>
        public void BeginGame()
        {
            var t = heldThread;
            heldThread = null;
            if (t != null) { t.Start(); }
        }

        /// <summary>
        /// Polled rather than event driven: it acts only when the human agent's pick counter has
        /// moved. A picked card is marked at its board object's position, and a picked player at
        /// the board's point for that player. A card with no board object, or a pick of any other
        /// type, leaves no mark, but the sequence number still advances.
        /// </summary>
        void CheckPickMark()
        {
            if (human == null || fx == null || human.PickSeq == lastPickSeq) { return; }
            lastPickSeq = human.PickSeq;
            var tgt = human.LastPick;
            Vector3? at = null;
            if (tgt is Card ct) { var o = board.Obj(ct); if (o != null) { at = o.T.position; } }
            else if (tgt is Player pl) { at = board.PlayerPoint(pl); }
            if (at.HasValue) { fx.MarkPick(at.Value); }
        }
        // 特別セリフがあればそれを優先して使う。未登録ならふだんのセリフ。
        Dialogue.Line PickTalk(Player p, string key, string special)
        {
            var av = p == me ? myAvId : cpuAvId;
            // 導入を見せている間は、練習用のセリフがある相手にはそちらを使う
            if (tut != null && Dialogue.Has(av + "_tut")) { av += "_tut"; }
            // For example, special "summonCard:X" with no registered line falls back to the
            // generic "summon" line.
            return (special != null ? Dialogue.PickLine(av, special) : null) ?? Dialogue.PickLine(av, key);
        }

        // 導入を見せている間は、練習用のセリフがある相手にはそちらを使う
        string VsId(string avId) => tut != null && avId != null && Dialogue.Has(avId + "_tut") ? avId + "_tut" : avId;

        /// <summary>
        /// Returns the spoken text, or null when the bubble or the line is missing. A missing
        /// bubble suppresses cut-ins too. Lines with tension raise their priority by one. Held
        /// lines stay for 99999 seconds until something hides them. Otherwise the duration is 2.6 s
        /// plus 0.06 s per character, so a 20-character line lasts 3.8 s.
        /// </summary>
        string SayLine(Player p, Dialogue.Line line, int prio, bool hold = false)
        {
            var b = p == me ? myBubble : cpuBubble;
            if (b == null || line == null) { return null; }
            // カットインの行は能力名の演出を出し、吹き出しは出さない
            if (line.CutIn && fx != null && fx.Enabled) { fx.CutInLine(p, line.Text, line.Tension); }
            else { b.Say(line.Text, line.Tension ? prio + 1 : prio, hold ? 99999f : 2.6f + line.Text.Length * 0.06f, line.Tension); }
            return line.Text;
        }
        /// <summary>
        /// Coroutine that speaks one line for each of two players in turn. Each line is held at
        /// priority 9 and followed by a wait of 1.4 s plus 0.07 s per character: 2.1 s for a
        /// 10-character line. The skip callback is checked before each line and on every frame of
        /// the wait. Because the lines are held, callers hide the bubbles afterwards.
        /// </summary>
        IEnumerator TalkPair(Player a, string ka, string sa, Player b, string kb, string sb,
                             Func<bool> skip = null, Action<Player> onSay = null)
        {
            var aa = PickTalk(a, ka, sa);
            var bb = PickTalk(b, kb, sb);
            // 優先度の高い台詞の方を先に言わせる
            var order = new List<(Player p, Dialogue.Line l)> { (a, aa), (b, bb) };
            // b goes first only when its line exists and either a has none or b's priority is
            // strictly higher. Ties keep a first.
            if (bb != null && (aa == null || bb.Priority > aa.Priority)) { order.Reverse(); }
            foreach (var e in order)
            {
                var p = e.p; var line = e.l;
                // Checked before onSay, so a skipped speaker gets no expression change either.
                if (skip != null && skip()) { break; }
                if (onSay != null) { onSay(p); }
                var said = SayLine(p, line, 9, true);
                // A null line yields nothing from SayLine, so no time is spent waiting for it.
                if (said != null) { var wait = 1.4f + said.Length * 0.07f; var t0 = Time.time; while (Time.time - t0 < wait && (skip == null || !skip())) { yield return null; } }
            }
        }

        /// <summary>
        /// Stops further Talk output, freezes the card detail, and clears both bubbles at once.
        /// </summary>
        public void SilenceForFinish()
        {
            finishShown = true;
            detailFrozen = true;
            myBubble?.Hide();
            cpuBubble?.Hide();
        }

        /// <summary>
        /// The ordinary event line. Unlike SayLine it returns null after the finish, and it uses a
        /// fixed 2.6 s duration. In automatic tests it also schedules a screenshot.
        /// </summary>
        string Talk(Player p, string key, int prio, string special = null)
        {
            if (finishShown) { return null; }
            var av = p == me ? myAvId : cpuAvId;
            if (tut != null && Dialogue.Has(av + "_tut")) { av += "_tut"; }
            var b = p == me ? myBubble : cpuBubble;
            if (b == null) { return null; }
            var line = (special != null ? Dialogue.PickLine(av, special) : null) ?? Dialogue.PickLine(av, key);
            var text = line != null ? line.Text : null;
            if (line != null)
            {
                if (line.CutIn && fx != null && fx.Enabled) { fx.CutInLine(p, text, line.Tension); }
                else { b.Say(text, line.Tension ? prio + 1 : prio, 2.6f, line.Tension); }
            }
            // The screenshot is taken only from turn 2 on. Because of the name set, each side's
            // first qualifying line triggers at most one capture, 0.5 s later.
            if (text != null && app.AutoTest && g != null && g.Turn >= 2)
            {
                var shot = p == me ? "talkMe" : "talkCpu";
                if (!autoShotNames.Contains(shot))
                {
                    autoShotNames.Add(shot);
                    StartCoroutine(ShotLater(0.5f, "09_" + shot));
                }
            }
            return text;
        }

        /// <summary>
        /// Runs in order: a short pause, the paired opening lines, the master card reveal, the duel
        /// start effect, and finally the signal to the game thread. introSkip cuts the waits short.
        /// </summary>
        IEnumerator IntroTalk()
        {
            introRunning = true;
            // In effect-check mode the skip flag starts set, so the opening talk is passed over.
            introSkip = fxCheck;
            dirty = true;
            yield return WaitSkippable(0.3f);
            yield return TalkPair(me, "start", "startVs:" + VsId(cpuAvId), cpu, "start", "startVs:" + VsId(myAvId),
                                  () => introSkip, p => Av(p).Show(Expr.Fight, 2f, true, false, false));
            if (introSkip) { HideTalk(); }
            Card myM, cpuM;
            // Mana belongs to state shared with the game thread, so it is read under the game
            // lock.
            lock (g.Sync)
            {
                myM = me.Mana.FirstOrDefault(c => c.InMasterZone);
                cpuM = cpu.Mana.FirstOrDefault(c => c.InMasterZone);
            }
            // The reveal happens only when at least one side has a card in the master zone and the
            // intro was not skipped.
            if ((myM != null || cpuM != null) && fx != null && !introSkip)
            {
                HideTalk();
                StartCoroutine(fx.MasterReveal(myM, cpuM, 1.4f));
                yield return WaitSkippable(1.1f);
                if (cpuM != null && app.AutoTest) { StartCoroutine(AutoShot("09_master_say")); }
                yield return WaitSkippable(1f);
            }
            HideTalk();
            if (fx != null) { fx.DuelStart(myAvId, cpuAvId); }
            // The wait is longer when effects are enabled: 2.35 s against 1.3 s.
            yield return WaitSkippable(fx != null && fx.Enabled ? 2.35f : 1.3f);
            introRunning = false;
            dirty = true;
            // This is reached whether or not the intro was skipped. PulseAll wakes any thread
            // waiting on g.Sync's monitor so it can see IntroDone.
            lock (g.Sync)
            {
                g.IntroDone = true;
                Monitor.PulseAll(g.Sync);
            }
        }

        void HideTalk()
        {
            myBubble?.Hide();
            cpuBubble?.Hide();
        }

        public void TestSay(bool mine, string line, bool strong)
        {
            var b = mine ? myBubble : cpuBubble;
            if (b != null) { b.Say(line, 99, 4f, strong); }
        }

        /// <summary>
        /// True while any HandCard child reports that it is moving. Children without the component
        /// are ignored.
        /// </summary>
        bool HandMoving()
        {
            foreach (Transform t in handRoot)
            {
                var h = t.GetComponent<HandCard>();
                if (h != null && h.Moving) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Hides the result box while the winner and loser trade lines, then shows it again.
        /// Skipping hides the bubbles early.
        /// </summary>
        IEnumerator EndTalk(GameObject box)
        {
            endTalkRunning = true;
            endTalkSkip = false;
            box.SetActive(false);
            var winner = g.Winner;
            var loser = g.Opp(winner);
            // The vs-keys use the opponent's avatar id, with the tutorial suffix applied through
            // VsId.
            yield return TalkPair(winner, "win", "winVs:" + VsId(AvatarIdOf(loser)), loser, "lose", "loseVs:" + VsId(AvatarIdOf(winner)),
                                  () => endTalkSkip);
            if (endTalkSkip) { HideTalk(); }
            endTalkRunning = false;
            if (box != null) { box.SetActive(true); }
        }

        // 切り札カードの横に出す吹き出し
        SpeechBubble MasterBubble(bool mine = false)
        {
            // Turns a world point into bubbleLayer coordinates measured from the rect's
            // bottom-left corner.
            Vector2 L(Vector3 w) => (Vector2)bubbleLayer.InverseTransformPoint(w) - bubbleLayer.rect.min;
            RectTransform card = fx == null ? null : mine ? fx.MasterCardMine : fx.MasterCardTheirs;
            if (card == null) { return null; }
            var corners = new Vector3[4];
            card.GetWorldCorners(corners);
            // GetWorldCorners fills the array as bottom-left, top-left, top-right, bottom-right,
            // so indexes 0 and 3 are the bottom corners.
            var bl = L(corners[0]);
            var br = L(corners[3]);
            // The own bubble sits 10 units right of the card's bottom-left corner, the opponent's
            // 10 units left of its bottom-right corner, both 44 units lower.
            var at = mine ? new Vector2(bl.x + 10f, bl.y - 44f) : new Vector2(br.x - 10f, br.y - 44f);
            var b = SpeechBubble.Create(bubbleLayer, Vector2.zero, at, 380f, mine);
            b.Horizontal = true;
            b.MaxWidth = 330f;
            Destroy(b.gameObject, 5.5f);
            return b;
        }

        /// <summary>
        /// Talk runs only after the delay, so a line that comes due after SilenceForFinish is
        /// dropped.
        /// </summary>
        IEnumerator TalkLater(Player p, string key, int prio, float delay)
        {
            yield return new WaitForSeconds(delay);
            Talk(p, key, prio);
        }

        /// <summary>
        /// Maps each game event to character lines for one or both players. Higher priority numbers
        /// are used for the more dramatic moments.
        /// </summary>
        void TalkEvent(GameEvent e)
        {
            switch (e.Kind)
            {
                case Ev.TurnStart:
                    Talk(e.P, "turn", 1);
                    break;
                case Ev.Draw:
                    // Only draws tagged "turn" get a line, half a second later.
                    if (e.Text == "turn") { StartCoroutine(TalkLater(e.P, "draw", 1, 0.5f)); }
                    break;
                case Ev.Play:
                    // Plays tagged "trigger" get no line here.
                    if (e.Text == "trigger") { break; }
                    if (e.C.Def.IsCreature)
                    {
                        var cuts = fx != null ? fx.LineCutIns : 0;
                        Talk(e.P, Dialogue.IsSelf(AvatarIdOf(e.P), e.C.Def) ? "summonSelf" : "summon", 2, "summonCard:" + e.C.Def.Id);
                        // A change in the cut-in counter means this line became a cut-in, so 1800
                        // is passed to g.HoldFor to hold the game while it shows.
                        if (fx != null && fx.LineCutIns != cuts) { g.HoldFor(1800); }
                    }
                    else { Talk(e.P, "spell", 2, "spellCard:" + e.C.Def.Id); }
                    break;
                case Ev.Attack:
                    Talk(e.P, "attack", 2, e.C != null ? "attackCard:" + e.C.Def.Id : null);
                    break;
                case Ev.Strike:
                    // Only strikes with N of at least 7000 get a line, and it is spoken by the
                    // attacking card's owner.
                    if (e.N >= 7000 && e.C != null) { Talk(e.C.Owner, "bigattack", 3); }
                    break;
                case Ev.DmgPlayer:
                    // Direct damage skips the victim's line, but the other player still gets a
                    // "hit" line.
                    if (e.Text != "direct") { Talk(e.P, e.N >= 2 ? "bigdamage" : "damage", 3); }
                    Talk(g.Opp(e.P), "hit", 1);
                    // The pinch exchange happens once per player, when one shield or none remains.
                    // The pinched player speaks after 1.8 s and the opponent after 3.2 s.
                    if (e.P.Shields.Count <= 1 && e.Text != "direct" && !pinchSaid.Contains(e.P))
                    {
                        pinchSaid.Add(e.P);
                        StartCoroutine(TalkLater(e.P, "pinch", 4, 1.8f));
                        StartCoroutine(TalkLater(g.Opp(e.P), "oppPinch", 2, 3.2f));
                    }
                    break;
                case Ev.Trigger:
                    Talk(e.P, "counterOpp", 4);
                    Talk(g.Opp(e.P), "counterMe", 3);
                    break;
                case Ev.Destroy:
                    // Requires a creature in battle, not part of a "multi" destruction, and
                    // destroyed by someone other than its owner, or with no player given.
                    if (e.C != null && e.C.InBattle && e.Text != "multi" && (e.P == null || e.P != e.C.Owner))
                    {
                        Talk(e.C.Owner, "lostMine", 2);
                        Talk(g.Opp(e.C.Owner), "killOpp", 2);
                    }
                    break;
            }
        }

        public Board3D Board { get { return board; } }
        public Player Me { get { return me; } }

        // 手札1枚がいる場所（i番目、n枚の扇）
        Vector2 HandLayout(int i, int n, out float rot)
        {
            var step = Mathf.Min(150f * 0.92f, 700f / Mathf.Max(1, n));
            var x = (i - (n - 1) / 2f) * step;
            var y = -Mathf.Pow((i - (n - 1) / 2f) / Mathf.Max(1f, n / 2f), 2f) * 18f + 6f;
            rot = -(i - (n - 1) / 2f) * Mathf.Min(4f, 24f / Mathf.Max(1, n));
            return new Vector2(x, y);
        }

        // 手札と、そのUI表示の状態（診断用）
        public string HandDebug(Card c)
        {
            int ui = 0, uiVis = 0; bool any = false, anyV = false;
            foreach (Transform t in handRoot) { var h = t.GetComponent<HandCard>(); if (h == null) { continue; } ui++; var cg = t.GetComponent<CanvasGroup>(); bool v = cg == null || cg.alpha > 0.5f; if (v) { uiVis++; } if (h.Card == c) { anyV = true; any = v; } }
            // The hand count comes from game state, so it is read under the lock.
            int hand; lock (g.Sync) { hand = me.Hand.Count; }
            return $"hand={hand} ui={ui} visible={uiVis} card_in_ui={anyV} card_visible={any} time={Time.time:0.00}";
        }

        // 今出したカードが収まる場所（手札をもう1枚分広く想定した扇の先端）
        public Vector2? NextHandSlotScreen()
        {
            if (handRoot == null) { return null; }
            var n = me.Hand.Count + 1;
            var p = HandLayout(n - 1, n, out _);
            var r = handRoot.rect;
            // Measured from the horizontal centre and bottom edge of handRoot, plus a fixed 105
            // units upward. The same offset appears in the other slot methods.
            var local = new Vector3(r.xMin + r.width * 0.5f + p.x, r.yMin + p.y + 105f, 0);
            // A null camera converts the point as for a screen-space overlay canvas.
            return RectTransformUtility.WorldToScreenPoint(null, handRoot.TransformPoint(local));
        }

        // 手札の中でのカードの画面位置（HandLayoutから計算する）。手札に無ければ端に足して数える
        public Vector2? HandSlotOf(Card c)
        {
            if (handRoot == null) { return null; }
            int idx, count;
            lock (g.Sync) { idx = me.Hand.IndexOf(c); count = me.Hand.Count; }
            // A card not in hand is placed as an extra card at the right end, as in
            // NextHandSlotScreen.
            if (idx < 0) { count += 1; idx = count - 1; }
            var p = HandLayout(idx, count, out _);
            var r = handRoot.rect;
            var local = new Vector3(r.xMin + r.width * 0.5f + p.x, r.yMin + p.y + 105f, 0);
            return RectTransformUtility.WorldToScreenPoint(null, handRoot.TransformPoint(local));
        }

        public bool PeekingBoard { get { return modalHidden; } }   // モーダルを隠して盤面を見ている間

        public bool StriggerAsking(Card c)
        {
            var p = human.Pending;
            return p != null && p.Kind == ReqKind.YesNo && p.Tag == "strigger" && p.Source == c;
        }

        /// <summary>
        /// Unlike HandSlotOf, this uses the UI card's stored BasePos. It returns null when no
        /// HandCard shows the card.
        /// </summary>
        public Vector2? HandSlotScreen(Card c)
        {
            foreach (Transform t in handRoot)
            {
                var h = t.GetComponent<HandCard>();
                if (h == null || h.Card != c) { continue; }
                var r = handRoot.rect;
                var local = new Vector3(r.xMin + r.width * 0.5f + h.BasePos.x, r.yMin + h.BasePos.y + 105f, 0);
                return RectTransformUtility.WorldToScreenPoint(null, handRoot.TransformPoint(local));
            }
            return null;
        }
        /// <summary>
        /// Clamps g.Breaks to 1–3. A null card, no game, or any exception from Breaks yields 1.
        /// </summary>
        public int Tier(Card c)
        {
            if (c == null || g == null) { return 1; }
            try { return Mathf.Clamp(g.Breaks(c), 1, 3); } catch { return 1; }
        }

        // 指定プレイヤーのアバター
        AvatarView Av(Player p) { return p == me ? myAv : cpuAv; }

        public string AvatarIdOf(Player p) { return p == me ? myAvId : cpuAvId; }

        // 手札が全部飛び散る演出
        public void ShatterHand()
        {
            if (handRoot == null) { return; }
            foreach (Transform t in handRoot)
            {
                var hc = t.GetComponent<HandCard>();
                if (hc == null) { continue; }
                hc.enabled = false;   // 手札ドラッグで復活させない（演出中）
                StartCoroutine(FlyAway((RectTransform)t));
            }
        }
        /// <summary>
        /// Random launch up to 900 units sideways and 700–1300 upward, with a gravity of 2600 per
        /// second squared. Alpha falls linearly over 1.6 s (0.5 at 0.8 s), and the object is
        /// deactivated afterwards.
        /// </summary>
        IEnumerator FlyAway(RectTransform t)
        {
            var v = new Vector2(UnityEngine.Random.Range(-900f, 900f), UnityEngine.Random.Range(700f, 1300f));
            var spin = UnityEngine.Random.Range(-720f, 720f);
            var t0 = Time.time;
            var cg = t.gameObject.GetComponent<CanvasGroup>();
            if (cg == null) cg = t.gameObject.AddComponent<CanvasGroup>();
            while (t != null && Time.time - t0 < 1.6f)
            {
                var dt = Time.deltaTime;
                v += Vector2.down * 2600f * dt;   // 重力
                t.anchoredPosition += v * dt;
                t.Rotate(0, 0, spin * dt);
                cg.alpha = 1f - (Time.time - t0) / 1.6f;
                yield return null;
            }
            if (t != null) { t.gameObject.SetActive(false); }   // 落ち切った後に画面を覆わないように隠す
        }

        public Player Opp { get { return cpu; } }

        /// <summary>
        /// Updates the Stats counters and flags from the viewpoint of the local player.
        /// </summary>
        void CountStats(GameEvent e)
        {
            switch (e.Kind)
            {
                case Ev.TurnStart:
                    if (e.P == me) { Stats.MyTurns++; }
                    // The last blocker is remembered only within one turn.
                    lastBlocker = null;
                    break;
                case Ev.Play:
                    if (e.C == null) { break; }
                    // A card counts as coming from the master zone if either the event tag or the
                    // card's own flag says so. For the opponent only this fact is recorded.
                    var fromMaster = e.Text == "master" || e.C.FromMaster;
                    if (e.P == cpu)
                    {
                        if (fromMaster) { Stats.OppMasterPlayed = true; }
                        break;
                    }
                    if (e.P != me) { break; }
                    if (fromMaster) { Stats.MasterPlayed = true; }
                    if (e.C.Def.IsCreature)
                    {
                        Stats.Summons++;
                        // Creatures costing 7 or more set the big-summon flag.
                        if (e.C.Def.Cost >= 7) { Stats.BigSummon = true; }
                        if (e.C.Def.Type == CardType.Evolution) { Stats.ExSummon = true; }
                    }
                    else
                    {
                        Stats.Spells++;
                        if (e.Text == "bomb") { Stats.DeclaredSpell = true; }
                    }
                    break;
                case Ev.Block:
                    lastBlocker = e.C;
                    break;
                case Ev.Destroy:
                    // Counts any opponent creature destroyed while in battle, whoever destroyed
                    // it.
                    if (e.C != null && e.C.Owner == cpu && e.C.InBattle) { Stats.Kills++; }
                    break;
                case Ev.Trigger:
                    if (e.P == me) { Stats.Bombs++; }
                    else if (e.P == cpu) { Stats.OppBombs++; }
                    break;
                case Ev.Shield:
                    // Shield events tagged "set" are excluded from the broken count.
                    if (e.P == me && e.Text != "set") { Stats.MyShieldsBroken++; }
                    break;
                case Ev.Finish:
                    // From the finish on, card details no longer change, and the finishing
                    // player's avatar holds its fight expression.
                    detailFrozen = true;
                    Av(e.P).Hold(Expr.Fight);
                    if (e.P == me && e.C != null && e.C.Def.Type == CardType.Evolution) { Stats.FinishedByEx = true; }
                    break;
            }
        }
    }
}
