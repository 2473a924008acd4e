/*
 * Debug and test helpers for the 3D match screen: they edit the board directly, play effect
 * events, and drive scripted actions after a delay. Board changes go through Edit, which runs the
 * change under g.Sync, increments g.Version and sets dirty so the screen redraws. Delays use
 * either the Later coroutine on Unity's main thread or background threads that sleep, lock g.Sync
 * to touch the game, then set public Test* flags or values that test code can poll. The card-pick
 * mode runs StartDbgPick, then DbgPickMouse for each click, then ConfirmDbgPick, which collects
 * cards in dbgSel and dispatches by kind to destroy, exile, return-to-hand or graze animations.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Melranex;

namespace EvlaRix
{
    /// <summary>
    /// 3D盤面の試合画面。
    /// </summary>
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>
        /// Creates a new card for me or cpu and moves it into zone z; SummonTurn is set after the
        /// move, so it ends as -5 whatever MoveTo assigns.
        /// </summary>
        public Card TestPut(int id, bool mine, Zone z)
        {
            Card c = null;
            // Edit calls the delegate synchronously, so c is already assigned when it is returned
            // below.
            Edit(delegate
            {
                Player pl = mine ? me : cpu;
                c = new Card(CardDB.Get(id), pl) { Zone = Zone.None };
                g.MoveTo(c, z, false);
                c.SummonTurn = -5;
            });
            return c;
        }
        /// <summary>テスト：場のブレイカーを1体用意し、少し待ってからバウンスする</summary>
        public Card TestRealBounce(Player p)
        {
            Card t;
            // FillField with n = 1 adds a creature only when the battle zone is empty; the last
            // non-staged card is then the bounce target.
            lock (g.Sync)
            {
                FillField(p, 1);
                t = p.Battle.LastOrDefault(c => !c.Staged);
                g.Version++;
            }
            dirty = true;
            // With no target no thread starts; dirty is already set so the refill still redraws.
            if (t == null) return null;
            // The card is returned at once, and the bounce happens about 1.2 s later on a
            // background thread; any exception from Bounce is only logged.
            new Thread(() =>
            {
                Thread.Sleep(1200);
                lock (g.Sync)
                {
                    try { g.Bounce(t); g.Version++; }
                    catch (Exception e) { Debug.LogWarning(e); }
                }
            }) { IsBackground = true }.Start();
            return t;
        }
        /// <summary>
        /// Runs a on the main thread after sec seconds of scaled game time, which lets callers
        /// stagger several actions.
        /// </summary>
        IEnumerator Later(float sec, System.Action a)
        {
            yield return new WaitForSeconds(sec);
            a();
        }

        /// <summary>
        /// Returns the last non-staged battle card of p, or null when there is none.
        /// </summary>
        Card Pick(Player p)
        {
            lock (g.Sync)
                return p.Battle.LastOrDefault(c => !c.Staged);
        }
        /// <summary>
        /// Moves creatures from the deck into battle until p has n battle cards, e.g. 1 card and n
        /// = 3 moves two; it stops early when no creature is left in the deck and does nothing when
        /// the count is already n or more. Callers here hold g.Sync.
        /// </summary>
        void FillField(Player p, int n)
        {
            while (p.Battle.Count < n)
            {
                Card c = p.Deck.FirstOrDefault(x => x.Def.Type == CardType.Creature);
                if (c == null) break;
                g.MoveTo(c, Zone.Battle);
                c.SummonTurn = -1;
            }
        }
        void SummonFromDeck(Player p)
        {
            Card c = p.Deck.FirstOrDefault(x => x.Def.Type == CardType.Creature);
            if (c == null) return;
            // With 6 or more battle cards, the first one goes to the graveyard before the new
            // creature enters.
            if (p.Battle.Count >= 6) g.MoveTo(p.Battle[0], Zone.Grave);
            g.MoveTo(c, Zone.Battle);
            c.SummonTurn = -1;
        }

        // ===== 破壊・スキマ送り・手札に戻る・グレイズ —— カードを指定して実行 =====
        void StartDbgPick(string kind)
        {
            // Any earlier bar and selection are cleared before the new pick starts.
            CancelDbgPick();
            dbgPick = kind;
            dbgSel.Clear();
            // In auto-test mode no UI is built: a preset DbgAutoPick list is used once and then
            // cleared, otherwise cpu's last battle card; nulls are dropped and the pick is
            // confirmed at once.
            if (app != null && app.AutoTest)
            {
                List<Card> a = DbgAutoPick ?? new List<Card> { Pick(cpu) };
                DbgAutoPick = null;
                dbgSel.AddRange(a.Where(c => c != null));
                ConfirmDbgPick();
                return;
            }
            // The bar is 760 by 120, anchored at top-center and 90 units below the top edge, with
            // the prompt in its upper half and the buttons in its lower half.
            dbgBar = U.Rect("dbgPickBar", rootRT);
            dbgBar.anchorMin = dbgBar.anchorMax = new Vector2(0.5f, 1f); dbgBar.pivot = new Vector2(0.5f, 1f);
            dbgBar.sizeDelta = new Vector2(760, 120); dbgBar.anchoredPosition = new Vector2(0, -90);
            var bgI = U.Panel(dbgBar, new Color(0.04f, 0.08f, 0.16f, 0.94f), "bg");
            U.Stretch(bgI.rectTransform, 0, 0, 0, 0);
            U.Outline(bgI.gameObject, MD.Cyan, 2f);
            dbgBarText = U.Label(dbgBar, "", 22, Color.white, TextAnchor.MiddleCenter);
            RectTransform tr = dbgBarText.rectTransform;
            tr.anchorMin = new Vector2(0, 0.5f); tr.anchorMax = new Vector2(1, 1);
            tr.offsetMin = new Vector2(10, 0); tr.offsetMax = new Vector2(-10, -6);
            RectTransform row = U.Rect("row", dbgBar);
            row.anchorMin = new Vector2(0, 0); row.anchorMax = new Vector2(1, 0.5f);
            row.offsetMin = new Vector2(10, 8); row.offsetMax = new Vector2(-10, 0);
            var hl = U.HL(row.gameObject, 16, 0, TextAnchor.MiddleCenter);
            hl.childForceExpandWidth = false; hl.childForceExpandHeight = false;
            U.Btn(row, "決定", delegate
            {
                // Confirming with nothing selected only shows a toast and keeps the pick mode
                // open.
                if (dbgSel.Count == 0) { Toast("場のブレイカーをクリックして選んでください"); return; }
                ConfirmDbgPick();
            }, new Color(0.25f, 0.62f, 0.95f), 18, 200, 44);
            U.Btn(row, "やめる", CancelDbgPick, new Color(0.75f, 0.3f, 0.36f), 18, 200, 44);
            UpdDbgBar();
            dirty = true;
        }
        void UpdDbgBar()
        {
            // Shows the pick kind and how many cards are selected so far.
            if (dbgBarText != null) dbgBarText.text = "「" + dbgPick + "」：場のブレイカーをクリックして選んでください（何体でも）　選んだ数：" + dbgSel.Count;
        }
        void CancelDbgPick()
        {
            // Used both to abort and, from ConfirmDbgPick, to end a pick, so it resets all pick
            // state and removes the bar.
            dbgPick = null;
            dbgSel.Clear();
            if (dbgBar != null) Destroy(dbgBar.gameObject);
            dbgBar = null; dbgBarText = null;
            dirty = true;
        }
        /// <summary>dbgPick が有効な間のマウス処理（true = 操作を横どり済み）</summary>
        bool DbgPickMouse()
        {
            // Returns false only when no pick is active; otherwise every mouse input is consumed,
            // so normal board handling does not also act on it.
            if (dbgPick == null) return false;
            // A right click cancels the whole pick.
            if (Input.GetMouseButtonDown(1)) { CancelDbgPick(); return true; }
            if (!Input.GetMouseButtonDown(0)) return true;
            // Clicks over UI are left to the UI, so the bar's own buttons still work.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return true;
            Vector2 sp = Input.mousePosition;
            if (!board.InCamera(sp)) return true;
            board.Pick(sp, out Card c, out CardRef _, out Vector3 _);
            // Only non-staged cards in battle can be chosen; the check runs under g.Sync because
            // the game thread may move cards.
            bool ok; lock (g.Sync) ok = c != null && c.InBattle && !c.Staged;
            if (!ok) return true;
            // 同じカードをもう一度 = 外す
            if (dbgSel.Contains(c)) dbgSel.Remove(c); else dbgSel.Add(c);
            SFX.Play("tick", 0.6f, 1f);
            UpdDbgBar();
            dirty = true;
            return true;
        }
        void ConfirmDbgPick()
        {
            // Kind and selection are copied first because CancelDbgPick clears both.
            string kind = dbgPick;
            List<Card> list = dbgSel.ToList();
            CancelDbgPick();
            // Cards that left battle since they were clicked are dropped; an unknown kind does
            // nothing.
            list = list.Where(c => c != null && c.InBattle).ToList();
            if (list.Count == 0) return;
            if (kind == "破壊") StartCoroutine(DbgDestroy(list));
            else if (kind == "スキマ送り")
                for (int i = 0; i < list.Count; i++)
                {
                    // Copying to a local gives each delayed lambda its own card. Start times step
                    // by 0.25 s, so the third card (i = 2) begins at 0.5 s, and each moves to
                    // exile 1.2 s after its effect starts.
                    Card c = list[i];
                    StartCoroutine(Later(0.25f * i, () => FxThen(c, k => new GameEvent { Kind = Ev.Leave, C = k, Text = "gap" }, 1.2f, k => g.MoveTo(k, Zone.Exile))));
                }
            else if (kind == "手札に戻る")
                foreach (IGrouping<Player, Card> gp in list.GroupBy(c => c.Owner).ToList())
                {
                    // One Leave event per owner carries all of that owner's cards; this branch
                    // only plays the effect and changes no zone.
                    List<Card> part = gp.ToList();
                    fx.TestPlay(new GameEvent { Kind = Ev.Leave, C = part[0], P = gp.Key, Cards = part, Text = "hand" });
                }
            else if (kind == "グレイズ")
                for (int i = 0; i < list.Count; i++)
                {
                    // Same pattern as the exile branch, with 0.15 s steps, a 1.0 s wait and a move
                    // to the graveyard.
                    Card c = list[i];
                    StartCoroutine(Later(0.15f * i, () => FxThen(c, k => new GameEvent { Kind = Ev.Leave, C = k, P = k.Owner, Text = "graze" }, 1.0f, k => g.MoveTo(k, Zone.Grave))));
                }
        }
        IEnumerator DbgDestroy(List<Card> list)
        {
            // 連続破壊は最後の1枚以外を multi にする
            for (int i = 0; i < list.Count; i++)
            {
                // Cards wait 0.23 s between each other and 0.9 s after the last, so three cards
                // start at 0, 0.23 and 0.46 s and the board changes at about 1.36 s.
                GameEvent ev = new GameEvent { Kind = Ev.Destroy, C = list[i], Text = i < list.Count - 1 ? "multi" : null };
                // An avatar failure is logged so the remaining effects still play.
                try { AvatarEvent(ev); } catch (Exception e) { Debug.LogWarning(e); }
                fx.TestPlay(ev);
                yield return new WaitForSeconds(i < list.Count - 1 ? 0.23f : 0.9f);
            }
            Edit(delegate
            {
                // Only cards still in battle are moved, then both sides are refilled to three
                // battle cards.
                foreach (Card c in list)
                    if (c.InBattle) g.MoveTo(c, Zone.Grave);
                FillField(me, 3); FillField(cpu, 3);
            });
        }
        void StackEx(Player p)  // テスト用：場のブレイカーの上にEXを重ねる（表示確認）
        {
            Edit(delegate
            {
                // The target is the last non-staged battle card that is not already an EX, and the
                // EX is the first Evolution definition in CardDB.
                Card target = p.Battle.LastOrDefault(c => !c.Staged && c.Def.Type != CardType.Evolution);
                CardDef exDef = CardDB.All.Values.FirstOrDefault(x => x.Type == CardType.Evolution);
                if (target == null || exDef == null) { Toast(exDef == null ? "EXのカードがありません" : "場にブレイカーがいません"); return; }
                Card ex = new Card(exDef, p) { Zone = Zone.None };
                // The target leaves Battle by direct list removal rather than MoveTo; it and then
                // its own under-stack go beneath the EX, and its zone, freeze and modifiers are
                // reset.
                p.Battle.Remove(target);
                ex.Under.Add(target);
                ex.Under.AddRange(target.Under);
                target.Under.Clear();
                target.Zone = Zone.None;
                target.Frozen = "";
                target.Mods.Clear();
                g.MoveTo(ex, Zone.Battle);
                ex.SummonTurn = -1;
            });
        }
        /// <summary>
        /// Plays the event for c at once, then after sec seconds runs after(c) inside Edit; a null
        /// card does nothing.
        /// </summary>
        void FxThen(Card c, System.Func<Card, GameEvent> ev, float sec, System.Action<Card> after)
        {
            if (c == null) return;
            fx.TestPlay(ev(c));
            StartCoroutine(Later(sec, () => Edit(() => after(c))));
        }
        void ShieldToHand(Player p)  // テスト用：食らいボムでないシールドを1枚手札に
        {
            Card sh;
            // Only the search holds g.Sync; the shield-break effect plays before the card moves to
            // hand.
            lock (g.Sync) sh = p.Shields.FirstOrDefault(c => !c.Def.Has("食らいボム"));
            if (sh == null) { Toast("シールドがありません"); return; }
            fx.TestShieldBreak(sh);
            Edit(() => g.MoveTo(sh, Zone.Hand));
        }

        /// <summary>
        /// B takes a button label and its action; most labels come in mine and opponent pairs that
        /// differ only in the player.
        /// </summary>
        void CutInButtons(Action<string, Action> B)
        {
            B("アクション（自分）", () => TestPlayCard(me, d => d.Type == CardType.Spell, null));
            B("アクション（相手）", () => TestPlayCard(cpu, d => d.Type == CardType.Spell, null));
            B("EXの召喚（自分）", () => TestPlayCard(me, d => d.Type == CardType.Evolution, null));
            B("EXの召喚（相手）", () => TestPlayCard(cpu, d => d.Type == CardType.Evolution, null));
            B("スペカ宣言（自分）", () => TestPlayCard(me, d => d.Type == CardType.Spell, "bomb"));
            B("スペカ宣言（相手）", () => TestPlayCard(cpu, d => d.Type == CardType.Spell, "bomb"));
            B("食らいボム（自分）", () => TestPlayCard(me, d => d.IsCreature && d.Has("食らいボム"), "trigger"));
            B("食らいボム（相手）", () =>
            {
                Card c = TestCard(cpu, d => d.IsCreature && d.Has("食らいボム"));
                if (c != null) fx.TestPlay(new GameEvent { Kind = Ev.Trigger, C = c, P = cpu });
            });
            B("効果発動（自分）", () =>
            {
                Card c = Pick(me) ?? TestCard(me, d => d.IsCreature);
                if (c != null) fx.TestPlay(new GameEvent { Kind = Ev.Activate, C = c, P = me, Text = "効果を発動した" });
            });
            B("効果発動（相手）", () =>
            {
                Card c = Pick(cpu) ?? TestCard(cpu, d => d.IsCreature);
                if (c != null) fx.TestPlay(new GameEvent { Kind = Ev.Activate, C = c, P = cpu, Text = "効果を発動した" });
            });
            B("セリフ（自分）", () => fx.CutInLine(me, AttackShout(me), true));
            B("セリフ（相手）", () => fx.CutInLine(cpu, AttackShout(cpu), true));
            B("とどめ（自分）", () => fx.TestPlay(new GameEvent { Kind = Ev.Finish, P = me }));
            B("とどめ（相手）", () => fx.TestPlay(new GameEvent { Kind = Ev.Finish, P = cpu }));
            B("場を並べ直す", () => Edit(() =>
            {
                FillField(me, 3); FillField(cpu, 3);
                // Refills both sides to three battle cards and clears Frozen on every battle card.
                foreach (Card c in g.AllBattle) c.Frozen = "";
            }));
        }

        // ===== 催眠（デバッグ）=====
        /// <summary>victim の場で一番強いブレイカーを、相手側の攻撃として victim に向かわせる</summary>
        void Hypno(Player victim)
        {
            // Works only while a main-step request is pending; the debug response answers that
            // request.
            Request req = human.Pending;
            if (req == null || !IsMainStep(req)) { Toast("メインフェイズの時に押してください"); return; }
            Card pick;
            // The attacker is the victim's non-staged battle card with the highest Power.
            lock (g.Sync) pick = victim.Battle.Where(x => !x.Staged).OrderByDescending(x => x.Def.Power).FirstOrDefault();
            if (pick == null) { Toast("場にブレイカーがいません"); return; }
            Player who = g.Opp(victim);
            // The Debug delegate runs later on the game side with the Game passed in, using the
            // captured pick, victim and who.
            human.Answer(new Response
            {
                Debug = delegate (Game gg)
                {
                    // Untapping and unfreezing let the chosen card attack.
                    pick.Tapped = false; pick.Frozen = "";
                    if (victim.Shields.Count == 0)            // ノーガードでも受ける
                    {
                        Card sh = victim.Deck.FirstOrDefault();
                        if (sh != null) gg.MoveTo(sh, Zone.Shield);
                    }
                    gg.HypnoAttack(who, pick);
                }
            });
        }

        /// <summary>盤面を直接書き換えて版を進める</summary>
        void Edit(Action a)
        {
            // The change and the version increment happen together under g.Sync, so a reader
            // holding the lock sees either neither or both.
            lock (g.Sync)
            {
                a();
                g.Version++;
            }
            dirty = true;
        }

        void StopGame()
        {
            if (g == null) return;
            // Aborted is set before the lock attempt; if g.Sync is not free within 500 ms, no
            // pulse is sent.
            g.Aborted = true;
            if (fx != null) fx.Clear();
            if (Monitor.TryEnter(g.Sync, 500))
            {
                // PulseAll wakes every thread waiting in Monitor.Wait on g.Sync.
                Monitor.PulseAll(g.Sync);
                Monitor.Exit(g.Sync);
            }
        }

        void OnDestroy()
        {
            StopGame();
            // ほかに3D盤面が残っていなければ戦闘の音楽を止める
            if (!FindObjectsOfType<GameScreen3D>().Any(s => s != this)) BGM.I.StopBattle(1.2f);
            if (!netRebuilding) net?.Session?.Close(true);  // 作り直しの間はセッションを残す
        }

        /// <summary>速度設定から演出の倍率を決める</summary>
        float SpeedFactor()
        {
            // Speed 150 or less gives 0.6, 151 to 450 gives 1.0, above 450 gives 1.4; e.g. 300
            // gives 1.0.
            return app.Speed > 150 ? (app.Speed > 450 ? 1.4f : 1f) : 0.6f;
        }
        int PaceFor()
        {
            // Integer division halves the speed when animations are on, e.g. 301 gives 150.
            return app.AnimOn ? app.Speed / 2 : app.Speed;
        }
        public void TestOppSummon(int id)
        {
            // TestOppDone is set true after the attempt even when it throws, so a poller does not
            // wait forever.
            TestOppDone = false;
            Edit(delegate
            {
                // cpu gets the card in hand plus 8 copies of it in mana, with ManaUsed reset,
                // before the play 1.5 s later.
                TestOppCard = new Card(CardDB.Get(id), cpu) { Zone = Zone.None };
                g.MoveTo(TestOppCard, Zone.Hand);
                for (int i = 0; i < 8; i++)
                {
                    Card m = new Card(CardDB.Get(id), cpu) { Zone = Zone.None };
                    g.MoveTo(m, Zone.Mana);
                }
                cpu.ManaUsed = 0;
            });
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(1500);
                    lock (g.Sync) { g.TestPlay(cpu, TestOppCard, null); g.Version++; }
                }
                catch (Exception e) { Debug.LogWarning(e); }
                TestOppDone = true;
            }) { IsBackground = true }.Start();
        }

        public int TestShownPower(Card c)
        {
            // Reads the power under g.Sync, passing the card's current Attacking flag.
            lock (g.Sync) return g.Power(c, c.Attacking);
        }
        public void TestStriggerUI(Card c)  // テスト専用：シールドから出た食らいボムの確認画面を出す
        {
            // A null card clears the request and the shield cut card and only marks the screen
            // dirty.
            TestStriggerReq = c == null ? null : new Request
            {
                Kind = ReqKind.YesNo, Tag = "strigger", Player = me, Source = c,
                Prompt = "食らいボム！ " + c.Def.Name + " をコストを支払わずに召喚しますか？"
            };
            if (fx != null) fx.ShieldCutCard = c;
            if (c != null) BuildModal(TestStriggerReq); else dirty = true;
        }

        /// <summary>テスト：確認画面の間は説明がその札に固定されるかを確かめる</summary>
        public bool TestDetailLocked(Card other)
        {
            // Needs TestStriggerReq from an earlier TestStriggerUI call with a card.
            Card src = TestStriggerReq.Source;
            ShowDetail(other, null, false);
            bool before = nameText.text == src.Def.Name;
            ShowDetail(other, null, true);
            bool picked = nameText.text == src.Def.Name;
            // With the modal hidden, showing the other card should switch the name; afterwards the
            // flag is restored and the source card is shown again.
            modalHidden = true;
            ShowDetail(other, null, false);
            bool open = nameText.text == other.Def.Name;
            modalHidden = false;
            ShowDetail(src, null, true);
            // True only when the name stays on the source in both modal checks and shows the other
            // card once the modal is hidden.
            return before && picked && open;
        }

        /// <summary>テスト：相手のブレイカーが自分（またはタップ済みの自分のカード）を攻撃する</summary>
        public void TestAttackBlink(bool onCard)
        {
            TestAtkDone = false;
            TestAtkObj = null;
            Card att = null;
            // The target is the player me unless onCard, in which case it is a tapped card of
            // mine.
            object tgt = me;
            Edit(delegate
            {
                att = new Card(CardDB.Get(1038), cpu) { Zone = Zone.None };
                g.MoveTo(att, Zone.Battle);
                att.SummonTurn = -5;
                if (onCard)
                {
                    Card d = new Card(CardDB.Get(1054), me) { Zone = Zone.None };
                    g.MoveTo(d, Zone.Battle);
                    d.SummonTurn = -5;
                    d.Tapped = true;
                    tgt = d;
                }
            });
            // TestAtkObj lets the test check what was attacked; TestAtkDone is set even when the
            // attack throws.
            TestAtkObj = tgt;
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(900);   // 画面が盤面を描く時間を待つ
                    lock (g.Sync) { g.TestAttack(cpu, att, tgt); g.Version++; }
                }
                catch (Exception e) { Debug.LogWarning(e); }
                TestAtkDone = true;
            }) { IsBackground = true }.Start();
        }

        /// <summary>テスト：HoldFor(1800) の後の Emit がどれだけ待つかを測る</summary>
        public void TestHold()
        {
            // -1 means not measured yet and 0 means the Emit threw.
            TestHoldMs = -1;
            Card c = new Card(CardDB.Get(1038), cpu) { Zone = Zone.None };
            // HoldFor is called on this thread before the measuring thread starts.
            g.HoldFor(1800);
            new Thread(() =>
            {
                try
                {
                    // The time includes waiting for g.Sync as well as Emit itself; the card c is
                    // never placed in a zone.
                    System.Diagnostics.Stopwatch s = System.Diagnostics.Stopwatch.StartNew();
                    lock (g.Sync) g.Emit(new GameEvent { Kind = Ev.Play, P = cpu, C = c });
                    TestHoldMs = (int)s.ElapsedMilliseconds;
                }
                catch (Exception e) { Debug.LogWarning(e); TestHoldMs = 0; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>テスト：EX を進化元の上に召喚する（bouncedFirst なら先に場からバウンスしてから）</summary>
        public void TestLastWord(int baseId, int exId, bool bouncedFirst)
        {
            TestLastWordDone = false;
            Edit(delegate
            {
                TestBase = null;
                // A baseId of 0 leaves TestBase null, so the EX is played with no base card.
                if (baseId != 0)
                {
                    TestBase = new Card(CardDB.Get(baseId), me) { Zone = Zone.None };
                    g.MoveTo(TestBase, Zone.Battle);            // 進化元は場にいる
                    TestBase.SummonTurn = -5;
                }
                TestEx = new Card(CardDB.Get(exId), me) { Zone = Zone.None };
                // The EX starts in battle when bouncedFirst, so the thread can bounce it to hand
                // before playing it; otherwise it starts in hand.
                g.MoveTo(TestEx, bouncedFirst ? Zone.Battle : Zone.Hand);   // bouncedFirst なら場から始める
                TestEx.SummonTurn = -5;
                for (int i = 0; i < 8; i++)
                {
                    Card m = new Card(CardDB.Get(exId), me) { Zone = Zone.None };
                    g.MoveTo(m, Zone.Mana);
                }
                me.ManaUsed = 0;
            });
            new Thread(() =>
            {
                try
                {
                    // With bouncedFirst the play comes about 2.3 s after start, otherwise about
                    // 0.8 s; TestLastWordDone is set either way.
                    if (bouncedFirst)
                    {
                        Thread.Sleep(1500);   // 画面が盤面を描く時間
                        lock (g.Sync) { g.Bounce(TestEx); g.Version++; }
                        Thread.Sleep(800);
                    }
                    else
                        Thread.Sleep(800);
                    lock (g.Sync) { g.TestPlay(me, TestEx, TestBase); g.Version++; }
                }
                catch (Exception e) { Debug.LogWarning(e); }
                TestLastWordDone = true;
            }) { IsBackground = true }.Start();
        }
    }
}
