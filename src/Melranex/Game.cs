/*
 * Plays a two-player card game on one thread. Run sets up decks, masters, shields and opening
 * hands, then loops TakeTurn through start, draw, main, attack and end phases until CheckLoss
 * throws GameOverException. Every decision passes through Ask to the player's agent and is
 * recorded in History. Summons and spells from hand are staged: the card moves at once, but
 * payment and announcement wait in castCommit until the last cancelable choice, so CastCancelled
 * can restore everything. Emit, Settle, Pace and Wait block on the Sync monitor so a UI can
 * animate, and Monitor.Wait needs the running thread to hold the Sync lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melranex
{
    public partial class Game
    {
        /// <summary>
        /// Indexed by Player.Index, which Opp relies on through 1 - index.
        /// </summary>
        public readonly Player[] Players = new Player[2];
        /// <summary>
        /// Null until the first TakeTurn; FireAuto runs the active player's abilities first.
        /// </summary>
        public Player Active;
        /// <summary>
        /// Counts turns of both players together and stays 0 during Setup. MoveTo and Shuffle check
        /// Turn &gt; 0 to skip the no-mana-gain charge and the shuffle log while setting up.
        /// </summary>
        public int Turn;
        public int FirstPlayer;
        /// <summary>
        /// AttackTargets yields nothing outside Phase.Attack, so attack checks made in other phases
        /// come back empty.
        /// </summary>
        public Phase Phase;
        /// <summary>
        /// Stays null on a draw, where IsDraw is set instead.
        /// </summary>
        public Player Winner;
        public bool IsDraw;
        public bool Over;
        /// <summary>「速攻を持っているかのように攻撃できる」状態。エフェクト側で立て、ターンの終わりに外す。</summary>
        public bool IgnoreAttackLimits;
        /// <summary>いま、どちらかのバトルの途中か。</summary>
        public bool InBattleStep;
        /// <summary>「なかった事にする」が言われた。バトルをぜんぶやり直す。</summary>
        public bool BattleCancelled;
        /// <summary>
        /// When set, a blocker that survives the power comparison is still destroyed, but only when
        /// the active player's attack was blocked. TakeTurn and EndPhase clear it.
        /// </summary>
        public bool BlockersDieAfterBattle;
        public bool InExtraTurn;
        /// <summary>
        /// Pending extra turns per player index; TakeTurn uses one up instead of passing the turn.
        /// </summary>
        public readonly int[] ExtraTurns = new int[2];

        /// <summary>立てるとゲームを中断する。</summary>
        public volatile bool Aborted;
        /// <summary>
        /// Raised on every visible change; Settle waits until the UI's UiVersion reaches it.
        /// </summary>
        public int Version;
        public string LastEvent = "";
        public readonly List<string> LogLines = new List<string>();
        /// <summary>
        /// Monitor object that Wait sleeps on and SkipWait pulses.
        /// </summary>
        public readonly object Sync = new object();

        public Action<string> OnLog;
        public Action<Game> OnBlocked;
        public Action<Game> OnTalkPoint;
        /// <summary>UIが演出をするために立てるフック。返り値はミリ秒</summary>
        public Func<GameEvent, int> Anim;

        /// <summary>最後に作られたUI用スナップショットのVersion</summary>
        public volatile int UiVersion = -1;
        /// <summary>
        /// Setup waits after the Intro event until this is true.
        /// </summary>
        public volatile bool IntroDone = true;
        /// <summary>
        /// Preferred master id per player, handed to DeckList.PickMaster.
        /// </summary>
        public readonly int[] MasterIds = new int[2];
        public bool UseMasters = true;
        /// <summary>先攻（-1ならくじ）</summary>
        public int ForceFirst = -1;
        public readonly int[] StartShields = { Rules.StartShields, Rules.StartShields };
        /// <summary>演出を待っているイベントの種類（-1は待ちなし）。</summary>
        public volatile int WaitingEv = -1;
        /// <summary>進みを止めている処理が、どこで待っているか（デバッグ用）。</summary>
        public volatile string WaitAt = "";
        /// <summary>UIが演出中か。</summary>
        public volatile bool UiBusy;
        /// <summary>Settleで待った時間の内訳。</summary>
        public string SettleTrace = "";
        /// <summary>攻撃できるブレイカーがいないとき、アタックフェイズの始めに空ける間（ミリ秒）。</summary>
        public int AttackPhasePauseMs;
        /// <summary>エンドフェイズの始めに実行する遅延処理（ターン番号つき）</summary>
        public readonly List<(int Turn, Action Run)> EndStartDelayed = new List<(int, Action)>();

        /// <summary>
        /// One entry per Ask, in order; ReplayAgent uses its count as the next index to replay.
        /// </summary>
        public readonly List<Choice> History = new List<Choice>();
        /// <summary>
        /// When false, decks keep the order given, and Setup does not log a shuffle.
        /// </summary>
        private readonly bool shuffled;
        /// <summary>
        /// Seeded in the constructor; Determinize replaces it with a new seed.
        /// </summary>
        public Random Rng { get; private set; }
        /// <summary>動作を一時的に止める</summary>
        long holdUntil;
        /// <summary>Paceで止めておく時刻（テスト用）</summary>
        public long TestStallUntil;
        /// <summary>
        /// Set by BreakShields. At the end of that turn both players' clocks advance, then the flag
        /// resets.
        /// </summary>
        public bool ShieldBrokenThisTurn;
        /// <summary>
        /// The current attack's target, switched to the blocker when one blocks; null between
        /// attacks.
        /// </summary>
        public object AttackTarget;
        /// <summary>
        /// While HypnoCard is set, FireAuto and the assault check treat HypnoBy as the card's
        /// controller.
        /// </summary>
        public Card HypnoCard;
        public Player HypnoBy;
        /// <summary>
        /// Set during a bomb spell declaration until the payer is tapped.
        /// </summary>
        public volatile Card DeclaringCard;
        /// <summary>
        /// castCard is the staged card and castCommit its deferred payment and announcement. Any
        /// Log, Emit or Ask runs the commit first, except a cancelable Choose coming from castCard
        /// itself.
        /// </summary>
        Card castCard;
        Action castCommit;
        public Card BattleAttacker, BattleDefender;                    // バトル中の２枚
        /// <summary>霊力２倍の計算中に、もう一度倍にしないための深さ。</summary>
        [ThreadStatic] static int powerDoubleDepth;

        bool configSaved;
        private int[] initClock = { -1, -1 };
        private bool[] initChooseMana = new bool[2];
        /// <summary>
        /// False while the opening shields are laid, so only shields added later get AddedShield.
        /// </summary>
        bool shieldsReady;
        /// <summary>
        /// masterLeaving lets MoveTo take this one master card out of the mana zone. masterPaidOwn
        /// makes that move refund one ManaUsed.
        /// </summary>
        Card masterLeaving;
        bool masterPaidOwn;
        /// <summary>
        /// Tells Destroy to mark its event as part of a group destruction.
        /// </summary>
        bool destroyMulti;
        /// <summary>
        /// Kept so MakeSim can rebuild the game from the same start.
        /// </summary>
        string[] initNames;
        List<int>[] initDecks;
        private int initSeed;

        /// <summary>
        /// Build runs for player 0 before player 1, so the same seed always gives both decks the
        /// same order.
        /// </summary>
        public Game(string n0, IAgent a0, List<int> d0, string n1, IAgent a1, List<int> d1, int seed, bool shuffle = true)
        {
            Rng = new Random(seed);
            shuffled = shuffle;
            initNames = new[] { n0, n1 };
            // Copies, so later changes to the caller's lists do not reach MakeSim.
            initDecks = new[] { new List<int>(d0), new List<int>(d1) };
            initSeed = seed;
            Players[0] = new Player(0, n0) { Agent = a0 };
            Players[1] = new Player(1, n1) { Agent = a1 };
            Players[0].Game = this;
            Players[1].Game = this;
            Build(Players[0], d0);
            Build(Players[1], d1);
        }
        /// <summary>
        /// Each id becomes a card from CardDB in the Deck zone, and the deck is shuffled with Rng
        /// when shuffled is set.
        /// </summary>
        void Build(Player p, List<int> ids)
        {
            foreach (var id in ids)
                p.Deck.Add(new Card(CardDB.Get(id), p) { Zone = Zone.Deck });
            if (shuffled) Shuffle(p.Deck);
        }

        /// <summary>
        /// Fisher–Yates over Rng. A log line and event follow only when the list is a player's deck
        /// and play has begun (Turn &gt; 0), so the shuffles in Build are silent.
        /// </summary>
        public void Shuffle(List<Card> l)
        {
            for (int i = l.Count - 1; i > 0; i--)
            {
                var j = Rng.Next(i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
            // The owner is found by comparing list references with each player's Deck.
            var owner = Players?.FirstOrDefault(pl => pl != null && pl.Deck == l);
            if (owner != null && Turn > 0)
            {
                Log(owner.Name + " は山札をシャッフルした");
                Emit(new GameEvent { Kind = Ev.Shuffle, P = owner });
            }
        }
        public Player Opp(Player p) => Players[1 - p.Index];

        /// <summary>
        /// Commits any staged play first, so the play's announcement comes before effect logs.
        /// </summary>
        public void Log(string s)
        {
            if (castCommit != null) CommitCast();
            LogLines.Add(s);
            LastEvent = s;
            Version++;
            OnLog?.Invoke(s);
        }

        /// <summary>
        /// FireAuto does nothing once nesting passes 12 levels.
        /// </summary>
        int autoDepth; // 能力から能力が出るときの深さ

        /// <summary>
        /// 画面に今の局面を見せる。Anim が設定されていれば、その演出が返す「待つミリ秒」だけ戻ってこない。
        /// </summary>
        public void Emit(GameEvent e)
        {
            if (castCommit != null) CommitCast();
            if (Anim == null) return;
            Version++;
            int wait = Anim(e);
            if (wait > 0)
            {
                // WaitingEv lets SkipWait cut this wait short only for this event kind; finally
                // clears it even on abort.
                WaitingEv = (int)e.Kind;
                try { Wait(wait); } finally { WaitingEv = -1; }
            }
            if (e.WaitShown)
            {
                // Measured from this moment: up to 300 ms for the UI to mark the event shown, then
                // until any HoldFor time has passed.
                var deadline = DateTime.UtcNow;
                while (!e.Shown && (DateTime.UtcNow - deadline).TotalMilliseconds < 300) Wait(10);
                while (DateTime.UtcNow.Ticks < Interlocked.Read(ref holdUntil)) Wait(20);
            }
        }
        /// <summary>演出の表示を、もう少し見せたいときに使う。</summary>
        public void HoldFor(int ms) => Interlocked.Exchange(ref holdUntil, DateTime.UtcNow.AddMilliseconds(ms).Ticks);
        /// <summary>演出待ちを飛ばす。WaitingEv と同じイベントの演出だけを飛ばす。</summary>
        public void SkipWait(Ev kind)
        {
            // PulseAll wakes the Wait inside Emit early, and only when that wait is for the given
            // event kind.
            lock (Sync) { if (WaitingEv == (int)kind) Monitor.PulseAll(Sync); }
        }
        /// <summary>用意してある実体があれば、今すぐ反映する。</summary>
        public void CommitCastNow() { if (castCommit != null) CommitCast(); }
        /// <summary>動きを止めている時間を取り消す。</summary>
        public void ClearHold()
        {
            // Cancels both HoldFor time and the test stall in Pace.
            Interlocked.Exchange(ref holdUntil, 0);
            Interlocked.Exchange(ref TestStallUntil, 0);
        }
        /// <summary>
        /// ロックを持ったまま待ち、ほかの処理に渡す。使った場所が分かるようにする。
        /// </summary>
        void Wait(int ms, [System.Runtime.CompilerServices.CallerMemberName] string at = "",
                  [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // Aborted is checked before and after waiting. Monitor.Wait gives up Sync while
            // sleeping and takes it back before returning, and WaitAt records the caller's name
            // and line.
            if (Aborted) throw new GameAbortException();
            WaitAt = at + ":" + line;
            Monitor.Wait(Sync, ms);
            if (Aborted) throw new GameAbortException();
        }
        /// <summary>
        /// 今まで書いた動きが全部出るまで待つ。
        /// </summary>
        void Settle()
        {
            // Bumps Version and gives the UI 120 ms to notice, then polls every 40 ms until
            // UiVersion reaches it and UiBusy is off, for at most 6000 ms. Elapsed milliseconds
            // are appended to SettleTrace.
            if (Anim == null) return;
            Version++;
            var want = Version;
            var t0 = DateTime.Now;
            Wait(120); // 気づくまでの余裕
            while ((UiVersion < want || UiBusy) && (DateTime.Now - t0).TotalMilliseconds < 6000) Wait(40);
            SettleTrace += (int)(DateTime.Now - t0).TotalMilliseconds + " ";
        }
        public int PaceMs;
        /// <summary>
        /// Waits PaceMs times factor, then, while a test stall is set, keeps waiting in 50 ms
        /// steps.
        /// </summary>
        public void Pace(int factor = 1)
        {
            Version++;
            if (Aborted) throw new GameAbortException();
            if (PaceMs > 0) Wait(PaceMs * factor);
            while (DateTime.UtcNow.Ticks < Interlocked.Read(ref TestStallUntil))
                Wait(50);
        }

        Response Ask(Player p, Request r)
        {
            if (Aborted) throw new GameAbortException();
            // A cancelable Choose from the staged card itself leaves the staging open so its owner
            // can still back out; any other question commits it.
            if (castCommit != null && !(r.Kind == ReqKind.Choose && r.Cancelable && r.Source == castCard))
                CommitCast();
            r.Player = p;
            Version++;
            // A null answer becomes a default Response, so callers never see null.
            var resp = p.Agent.Decide(this, r) ?? new Response();
            if (Aborted) throw new GameAbortException();
            // Recording after Decide keeps History.Count equal to the number of answered requests.
            RecordChoice(p, r, resp);
            Version++;
            return resp;
        }

        public void Reveal(Player viewer, string prompt, IEnumerable<Card> cards, Card src = null)
        {
            // An empty list returns without asking, so nothing is recorded. Otherwise a Choose
            // with Max 0 tagged "reveal" shows the cards, and its answer is ignored.
            var l = cards.Cast<object>().ToList();
            if (l.Count == 0) return;
            Ask(viewer, new Request { Kind = ReqKind.Choose, Prompt = prompt, Candidates = l, Min = 0, Max = 0, Tag = "reveal", Source = src });
        }

        /// <summary>選択。min..max。戻り値null = キャンセル</summary>
        public List<object> Choose(Player p, string prompt, IEnumerable<object> cands, int min, int max, string tag, Card src = null, bool hidden = false, bool cancelable = false)
        {
            // When a source card is given, except when picking an evolution base, battle cards
            // that are untargetable are removed.
            var l = cands.ToList();
            if (src != null && tag != "evoBase")
                l = l.Where(o => !(o is Card c && c.InBattle && Untargetable(c, src))).ToList();
            // Returns an empty list, not null, without asking or recording.
            if (l.Count == 0 || max <= 0) return new List<object>();
            min = Math.Min(min, l.Count);
            // A search among deck cards is never cancelable by the staged card's owner.
            var deckSearch = tag == "search" && l.All(o => o is Card c && c.Zone == Zone.Deck);
            // 出している途中の札の持ち主が選ぶときだけ、取り消せる。
            var userCancel = castCommit != null && src != null && src == castCard && p == src.Owner
                             && !deckSearch;
            var resp = Ask(p, new Request { Kind = ReqKind.Choose, Prompt = prompt, Candidates = l, Min = min, Max = max, Tag = tag, Source = src, Hidden = hidden, Cancelable = userCancel || cancelable });
            // CastCancelled is caught in StageSummon or CastSpell, which undo the staged play.
            if (userCancel && resp.Cancel) throw new CastCancelled();
            // Null is returned only to callers that asked for cancelable.
            if (cancelable && resp.Cancel) return null;
            // After the owner's first non-cancel answer the staged play commits, so later choices
            // can no longer undo it.
            if (userCancel) CommitCast();
            // Picks are limited to offered items, without duplicates, up to max.
            var sel = (resp.Picks ?? new List<object>()).Where(l.Contains).Distinct().Take(max).ToList();
            // Too few picks are replaced by the first min candidates. Example: min 2, candidates
            // A, B, C and pick C gives A and B.
            if (sel.Count < min) sel = l.Take(min).ToList();
            return sel;
        }

        public bool YesNo(Player p, string prompt, string tag, Card src = null)
            => Ask(p, new Request { Kind = ReqKind.YesNo, Prompt = prompt, Tag = tag, Source = src }).Yes;

        /// <summary>
        /// ゲームを最後まで動かす
        /// </summary>
        public void Run()
        {
            // Saves the starting config before anything changes it.
            SaveConfig();
            try
            {
                Setup();
                while (true) TakeTurn();
            }
            catch (GameOverException) { }
            Over = true;
            Version++;
        }

        void Setup()
        {
            // ForceFirst 0 or 1 fixes the first player; -1 draws lots with Rng.
            FirstPlayer = ForceFirst >= 0 ? ForceFirst : Rng.Next(2);
            Log("先攻：" + Players[FirstPlayer].Name);
            if (shuffled) Log("デッキをシャッフルした");
            Emit(new GameEvent { Kind = Ev.Shuffle });
            Settle();

            // マスターを決める
            if (UseMasters)
            {
                foreach (var p in Players)
                {
                    // PickMaster gets the deck's ids and the preferred id. If no deck card has the
                    // returned id, that player has no master.
                    var mid = DeckList.PickMaster(p.Deck.Select(c => c.Def.Id), MasterIds[p.Index]);
                    var c = p.Deck.FirstOrDefault(x => x.Def.Id == mid);
                    if (c != null)
                    {
                        // Moved before IsMaster is set, so MoveTo's master rules do not apply to
                        // this move.
                        MoveTo(c, Zone.Mana);
                        c.IsMaster = true;
                        p.MasterReady = false;
                        p.MasterCard = c;
                        p.MasterGhost = false;
                        Log(p.Name + " のマスターは " + c.Def.Name);
                        Emit(new GameEvent { Kind = Ev.Energy, P = p, C = c, Text = "master" });
                    }
                }
            }
            Settle();

            foreach (var p in Players)
            {
                // Shields come off the top of the deck, one at a time, stopping early if the deck
                // runs out.
                for (int i = 0; i < StartShields[p.Index] && p.Deck.Count > 0; i++)
                    MoveTo(p.Deck[0], Zone.Shield);
                Emit(new GameEvent { Kind = Ev.Shield, P = p, N = StartShields[p.Index], Text = "set" });
            }

            shieldsReady = true;
            Settle();
            // Draws alternate between players, one card each per round, Rules.StartHand rounds.
            for (int i = 0; i < Rules.StartHand; i++)
                foreach (var p in Players)
                {
                    Emit(new GameEvent { Kind = Ev.Draw, P = p, C = p.Deck[0], Text = "opening" });
                    MoveTo(p.Deck[0], Zone.Hand);
                }
            Settle();

            Emit(new GameEvent { Kind = Ev.Intro });
            // Waits on Sync directly in 100 ms steps, still checking Aborted.
            while (!IntroDone) { if (Aborted) throw new GameAbortException(); WaitAt = "Intro"; Monitor.Wait(Sync, 100); }

            // The first player's master zone cards fire gameStartMaster before the second
            // player's.
            foreach (var p in new[] { Players[FirstPlayer], Players[1 - FirstPlayer] })
                foreach (var tc in p.Mana.Where(c => c.InMasterZone).ToList())
                    FireAuto("gameStartMaster", tc);
        }

        internal void TakeTurn()
        {
            Turn++;
            // Turn 1 goes to FirstPlayer. Later turns either repeat Active for an extra turn or
            // pass to the opponent.
            if (Turn == 1) { Active = Players[FirstPlayer]; InExtraTurn = false; }
            else if (ExtraTurns[Active.Index] > 0)                        // 追加ターンは相手ターンの前に
            {
                // Example: with ExtraTurns[0] at 1 when player 0 ends a turn, player 0 goes again
                // and the count drops to 0; the turn after that passes to player 1.
                ExtraTurns[Active.Index]--;
                InExtraTurn = true;
                Log(Active.Name + " の追加ターン！");
            }
            else { Active = Opp(Active); InExtraTurn = false; }

            IgnoreAttackLimits = false; BlockersDieAfterBattle = false;
            var p = Active;
            // OwnTurns rises here; CharismaActive compares CharismaUntil against it.
            p.OwnTurns++;
            p.ChargedThisTurn = false;
            Log(string.Format("―― ターン{0}：{1} ――", Turn, p.Name));

            // スタートフェイズ
            Phase = Phase.Start;
            Emit(new GameEvent { Kind = Ev.TurnStart, P = p, N = Turn });
            // Every battle card is untapped, but the untap event plays only if some card was
            // tapped and not frozen with "freeze".
            bool wasTapped = p.Battle.Any(c => c.Tapped && c.Frozen != "freeze");
            foreach (var c in p.Battle) c.Tapped = false;
            if (wasTapped) Emit(new GameEvent { Kind = Ev.TurnUntap, P = p });
            // The master still in the master zone or, once it has been played out, the MasterCard
            // itself.
            var ms = p.Mana.FirstOrDefault(c => c.InMasterZone) ?? (p.MasterGhost ? p.MasterCard : null);
            // The supply event plays only when some mana is spent; N is 1 the first time the
            // master becomes ready. MasterReady is set either way.
            if (ms != null && p.UntappedMana < p.ManaMax)
            {
                bool fresh = !p.MasterReady;
                p.MasterReady = true;
                Emit(new GameEvent { Kind = Ev.MasterSupply, P = p, C = ms, N = fresh ? 1 : 0 });
            }
            else if (ms != null) p.MasterReady = true;
            // Example: 5 used with a maximum of 3 shows 3 recovered; ManaUsed goes back to 0
            // regardless.
            int recover = Math.Min(p.ManaUsed, p.ManaMax);
            p.ManaUsed = 0;
            if (recover > 0) Emit(new GameEvent { Kind = Ev.ManaRecover, P = p, N = recover });

            // ドローフェイズ（先攻1ターン目は引かない）
            Phase = Phase.Draw;
            // Turn counts both players, so only the first player's first turn skips the draw.
            if (Turn > 1) Draw(p, 1, "turn");

            // メインフェイズ
            Phase = Phase.Main;
            Emit(new GameEvent { Kind = Ev.Phase, P = p, Text = "メインフェイズ" });
            FireAuto("mainStart", null);
            MainPhase(p);

            // アタックフェイズ
            Phase = Phase.Attack;
            Emit(new GameEvent { Kind = Ev.Phase, P = p, Text = "アタックフェイズ" });
            // The pause is made only when no battle card can attack.
            if (AttackPhasePauseMs > 0 && !p.Battle.Any(c => CanAttackAny(c))) { Version++; Wait(AttackPhasePauseMs); }
            FireAuto("attackStart", null);
            AttackPhase(p);
            OnTalkPoint?.Invoke(this);

            // エンドフェイズ
            Phase = Phase.End;
            EndPhase(p);
            CountSpells(p);
            if (ShieldBrokenThisTurn)
                foreach (var pp in Players) AdvanceClock(pp, "シールドがブレイクされたターンの終わり");
            ShieldBrokenThisTurn = false;
        }

        public void AdvanceClock(Player p, string why)
        {
            // A negative Clock is off, and 360 is the top. Example: 330 becomes 360, and then no
            // further steps follow.
            if (p.Clock < 0 || p.Clock >= 360) return;
            p.Clock = Math.Min(360, p.Clock + 30);
            Log(p.Name + " の時が進んだ：" + p.ClockText + "（" + why + "）");
            Emit(new GameEvent { Kind = Ev.Phase, P = p, Text = "時刻 " + p.ClockText });
        }

        void MainPhase(Player p)
        {
            // At most 200 actions per main phase; a pass ends it earlier.
            for (int guard = 0; guard < 200; guard++)
            {
                var acts = MainActions(p);
                var r = Ask(p, new Request { Kind = ReqKind.Main, Actions = acts, Prompt = "メインフェイズ：霊力チャージ・召喚・アクション", PassLabel = "アタックへ" });
                // A debug answer runs its hook, checks for a loss and asks again without ending
                // the phase.
                if (r.Debug != null) { r.Debug(this); CheckLoss(); Version++; continue; }
                var a = r.Action ?? GameAction.Pass;
                if (a.Kind == ActionKind.Pass) return;
                if (a.Kind == ActionKind.Charge) Charge(p, a.Card);
                else if (a.Kind == ActionKind.Play && a.Target == AltCostMark) PlayAlt(p, a.Card);
                else if (a.Kind == ActionKind.Play) Play(p, a.Card, a.Target as Card);
            }
        }

        /// <summary>
        /// The order (charges, master plays, bomb spells, normal plays, alternative costs) has to
        /// stay the same, because recorded choices are indices into this list.
        /// </summary>
        public List<GameAction> MainActions(Player p)
        {
            var l = new List<GameAction>();
            // Each hand card may be charged, but only while no charge has been made this turn.
            if (!p.ChargedThisTurn)
                foreach (var c in p.Hand) l.Add(new GameAction { Kind = ActionKind.Charge, Card = c, Label = "霊力にチャージ（" + Names.CivOf(c.Def) + "）" });
            // Master zone creatures count only if payable and not locked; an evolution gets one
            // action per possible base.
            foreach (var c in p.Mana.Where(m => m.InMasterZone && m.Def.IsCreature).ToList())
                if (CanPay(p, c) && !SummonLocked(c))
                {
                    if (c.Def.Type == CardType.Evolution)
                        foreach (var b in EvoBases(p, c)) l.Add(new GameAction { Kind = ActionKind.Play, Card = c, Target = b, Label = "マスターをプレイ：ラストワード（" + b.DisplayName + "の上に）" });
                    else l.Add(new GameAction { Kind = ActionKind.Play, Card = c, Label = "マスターをプレイ" });
                }
            foreach (var c in p.Hand)
            {
                // A spell with a bomb name gets one free action per matching untapped battle card.
                if (c.Def.Type == CardType.Spell && !SpellLocked(p, c))
                    foreach (var b in BombPayers(p, c))
                        l.Add(new GameAction { Kind = ActionKind.Play, Card = c, Target = b, Label = "スペカ宣言（" + b.DisplayName + "を休息状態にしてタダで使う）" });
                if (CanPay(p, c) && !SpellLocked(p, c) && !(c.Def.IsCreature && SummonLocked(c)))
                {
                    if (c.Def.Type == CardType.Evolution)
                    {
                        foreach (var b in EvoBases(p, c))
                            l.Add(new GameAction { Kind = ActionKind.Play, Card = c, Target = b, Label = "ラストワード（" + b.DisplayName + "の上に）" });
                    }
                    else l.Add(new GameAction { Kind = ActionKind.Play, Card = c, Label = c.Def.IsCreature ? "召喚" : "アクションを使う" });
                }
            }
            foreach (var c in p.Hand)
                if (AltCostPlayable(p, c)) l.Add(new GameAction { Kind = ActionKind.Play, Card = c, Target = AltCostMark, Label = AltCostLabel(c) });
            return l;
        }

        public static string AltCostLabel(Card c)
        {
            var costs = c.Def.Custom?.AltCosts;
            if (costs == null || costs.Count == 0) return "プレイ";
            // Cost texts are joined with the last one given the "te" form key and earlier ones
            // "ren", then a summon or use suffix is added.
            return string.Join("、", costs.Select((k, i) => CustomCards.CostText(k, i == costs.Count - 1 ? "te" : "ren"))) + (c.Def.IsCreature ? "召喚" : "使う");
        }
        public bool AltCostPlayable(Player p, Card c)
        {
            var costs = c.Def.Custom?.AltCosts;
            // Only non-evolution cards in hand that have a non-empty alternative cost list.
            if (costs == null || costs.Count == 0 || c.Zone != Zone.Hand || c.Def.Type == CardType.Evolution) return false;
            if (SpellLocked(p, c) || (c.Def.IsCreature && SummonLocked(c))) return false;
            var sp = c.Def.Custom;
            if (!string.IsNullOrEmpty(sp.AltCond)
                && !CustomCards.CondOkCore(this, p, c, sp.AltCond, sp.AltCondX, sp.AltCondSel ?? new Sel { Mode = "all", Owner = "me" })) return false;
            return CustomCards.CanPayCostList(new Ctx(this, p, c), costs);
        }
        void PlayAlt(Player p, Card c)
        {
            // Checked again at play time, since the state may have changed since the action list
            // was built.
            if (!AltCostPlayable(p, c)) return;
            var cx = new Ctx(this, p, c);
            Log(p.Name + " は " + c.Def.Name + " を、代わりのコスト（" + string.Join("、", c.Def.Custom.AltCosts.Select(k => CustomCards.CostText(k, "dict"))) + "）でプレイする");
            CustomCards.PayCostList(cx, c.Def.Custom.AltCosts);
            // If paying moved the card out of hand, nothing is played, but a loss is still
            // checked.
            if (c.Zone != Zone.Hand) { CheckLoss(); return; }
            if (c.Def.IsCreature) { if (!CantEnter(c)) Summon(p, c, null, true); }
            else CastSpell(p, c, true);
            CheckLoss();
        }

        public IEnumerable<Card> EvoBases(Player p, Card evo)
        {
            // ラストワード元の条件がカスタム指定ならそれを優先
            var sp = evo.Def.Custom;
            // A custom requirement matches battle cards by character name or a name containing it,
            // or by race; otherwise any shared race qualifies.
            if (sp != null && !string.IsNullOrWhiteSpace(sp.EvoValue))
                return sp.EvoKind == "name"
                    ? p.Battle.Where(b => b.Def.CharName == CustomCards.EvoName(sp.EvoValue) || b.Def.Name.Contains(CustomCards.EvoName(sp.EvoValue)))
                    : p.Battle.Where(b => b.Def.HasRace(sp.EvoValue));
            return p.Battle.Where(b => b.Def.Races.Any(evo.Def.HasRace));
        }
        public static string EvoRequirement(CardDef d)
        {
            var sp = d.Custom;
            if (sp != null && !string.IsNullOrWhiteSpace(sp.EvoValue))
                return sp.EvoKind == "name" ? "「" + CustomCards.EvoName(sp.EvoValue) + "」" : sp.EvoValue;
            return d.Race;
        }

        void AttackPhase(Player p)
        {
            // At most 100 chosen attacks; the loop ends when no attack is left or the player
            // passes.
            for (int guard = 0; guard < 100; guard++)
            {
                var acts = AttackActions(p);
                if (acts.Count == 0) break;
                var r = Ask(p, new Request { Kind = ReqKind.Main, Actions = acts, Prompt = "アタックフェイズ：攻撃するブレイカーと攻撃先を選んでください", PassLabel = "ターン終了" });
                var a = r.Action ?? GameAction.Pass;
                if (a.Kind == ActionKind.Pass) break;
                if (a.Kind == ActionKind.Attack) { DoAttack(p, a.Card, a.Target); OnTalkPoint?.Invoke(this); }
            }
            // 自動攻撃持ちは最後にまとめて
            for (int guard = 0; guard < 20; guard++)
            {
                // DoAttack taps each attacker, so the next pass finds the next card that must
                // still attack.
                var c = p.Battle.FirstOrDefault(x => (x.Script.MustAttack || HasStatic(x, "mustAttack")) && CanAttackAny(x));
                if (c == null) break;
                var ts = AttackTargets(c).ToList();
                // The opponent player is preferred; otherwise the first listed card is attacked.
                var tg = ts.FirstOrDefault(x => x is Player) ?? ts.First();
                Log(c.DisplayName + " は攻撃しなければならない");
                DoAttack(p, c, tg);
            }
        }

        public List<GameAction> AttackActions(Player p)
        {
            var l = new List<GameAction>();
            foreach (var c in p.Battle)
                foreach (var t in AttackTargets(c))
                    l.Add(new GameAction
                    { Kind = ActionKind.Attack, Card = c, Target = t, Label = t is Player ? "プレイヤーを攻撃" : ((Card)t).DisplayName + "を攻撃" });
            return l;
        }

        void EndPhase(Player p)
        {
            FireAuto("endStart", null);
            // Each entry for this turn is removed before it runs, so entries added meanwhile for
            // the same turn also run, up to 100.
            for (int guard = 0; guard < 100; guard++)               // このターンに実行する遅延処理
            {
                var di = EndStartDelayed.FindIndex(x => x.Turn == Turn);
                if (di < 0) break;
                var (_, act) = EndStartDelayed[di];
                EndStartDelayed.RemoveAt(di);
                // Errors other than game over or abort are logged and play goes on.
                try { act(); } catch (GameOverException) { throw; } catch (GameAbortException) { throw; } catch (Exception e) { Log("次元誘発の処理でエラー：" + e.Message); }
                CheckLoss();
            }
            // Entries for later turns stay; entries for past turns are dropped.
            EndStartDelayed.RemoveAll(x => x.Turn < Turn);   // 行かなかったぶんは捨てる
            foreach (var c in p.Battle.ToList())
                if (c.InBattle) c.Script.OnEndOfMyTurn?.Invoke(new Ctx(this, p, c));
            // ターン終了時に切れる効果を戻す
            foreach (var pp in Players)
                foreach (var c in pp.Battle) c.Mods.Clear();
            // 停止
            var timeFreed = new List<Card>();
            // Only the active player's frozen cards count down.
            foreach (var c in p.Battle.Where(c => c.Frozen != "").ToList())
                if (--c.FrozenTurns <= 0)
                {
                    Log(c.DisplayName + " の" + (c.Frozen == "freeze" ? "フリーズ" : "時間停止") + "が解けた");
                    // フリーズは解けても立ち上がらない。時間停止は立ち上がる。
                    bool standUp = c.Frozen == "timestop";
                    // A card freed from "freeze" stays tapped; one freed from "timestop" stands.
                    if (!standUp) c.Tapped = true;
                    c.Frozen = "";
                    if (standUp) timeFreed.Add(c);
                    else Emit(new GameEvent { Kind = Ev.Activate, C = c, Text = "解けた" });
                }
            // All cards freed from timestop share a single event.
            if (timeFreed.Count > 0)
                Emit(new GameEvent
                {
                    Kind = Ev.Activate, C = timeFreed[0], Cards = timeFreed,
                    Text = timeFreed.Count == 1 ? "（" + timeFreed[0].DisplayName + "の）時間停止が解除された" : "時間停止が解除された"
                });
            // Also ends this turn's spell locks.
            IgnoreAttackLimits = false; BlockersDieAfterBattle = false; SpellLocks.Clear();
        }

        // ---------- 基本動作 ----------

        void Charge(Player p, Card c)
        {
            // One charge per turn, from hand only.
            if (p.ChargedThisTurn || c.Zone != Zone.Hand) return;
            p.ChargedThisTurn = true;
            Emit(new GameEvent { Kind = Ev.Energy, P = p, C = c });
            MoveTo(c, Zone.Mana);
            Log(p.Name + " は " + c.Def.Name + " を霊力にチャージ（" + Names.CivOf(c.Def) + "）");
            Pace();
        }

        public int CostOf(Player p, Card c)
        {
            int cost = c.Def.Cost;
            cost -= PlayerStaticSum(c, "costDown");
            if (c.Def.IsCreature) cost -= PlayerStaticSum(c, "summonCostDown");
            // The floor is the smaller of 1 and the printed cost. Example: cost 5 with 6 reduction
            // gives 1; a printed 0 stays 0.
            return Math.Max(Math.Min(1, c.Def.Cost), cost);
        }
        public bool CanPay(Player p, Card c, int? cost = null)
        {
            int need = cost ?? CostOf(p, c);
            // Only the count of untapped mana and the card's civilizations are checked, not which
            // mana is spent.
            if (p.UntappedMana < need) return false;
            return HasCivs(p.ManaCards, c.Def);
        }
        /// <summary>
        /// 霊力の文明で札を出せるかどうか
        /// </summary>
        public static bool HasCivs(IEnumerable<Card> mana, CardDef d)
        {
            // Each civilization of the card must appear on at least one mana card.
            var avail = new HashSet<Civ>(mana.SelectMany(m => m.Def.Civs));
            return d.Civs.All(avail.Contains);
        }
        private bool Pay(Player p, Card c, int n)
        {
            // Never fails: the amount is only added to ManaUsed, with negatives counted as 0.
            p.ManaUsed += Math.Max(0, n);
            return true;
        }
        public IEnumerable<Card> BombPayers(Player p, Card spell)
        {
            var name = spell.Def.Custom?.BombName;
            if (spell.Def.Type != CardType.Spell || string.IsNullOrWhiteSpace(name)) return Enumerable.Empty<Card>();
            // Matching battle cards must be untapped, since paying taps them.
            return p.Battle.Where(b => !b.Tapped && NameMatches(b.Def, name));
        }
        /// <summary>
        /// Removes both half-width and full-width spaces.
        /// </summary>
        static string NoSpace(string s) => (s ?? "").Replace(" ", "").Replace("　", "");
        public static bool NameMatches(CardDef d, string name)
        {
            var n = NoSpace(name);
            // An empty name never matches; otherwise the character name must equal it, or the card
            // name contain it.
            return n.Length > 0 && (NoSpace(d.CharName) == n || NoSpace(d.Name).Contains(n));
        }

        /// <summary>テスト用：プレイや召喚をする。</summary>
        public void TestPlay(Player p, Card c, Card evoBase) => Play(p, c, evoBase);
        /// <summary>テスト用：攻撃先の判定を飛ばして攻撃する。</summary>
        public void TestAttack(Player p, Card att, object target) => DoAttack(p, att, target, forced: true);

        void Play(Player p, Card c, Card evoBase)
        {
            if (c.Zone == Zone.Hand && c.Def.Type == CardType.Spell && evoBase != null)
            {                                                  // 休息にしたブレイカーで「鳴らす」特殊スペカ
                // The payer must still be a valid bomb payer and the spell not locked.
                if (!BombPayers(p, c).Contains(evoBase) || SpellLocked(p, c)) return;
                var payer = evoBase;
                DeclaringCard = payer;
                try
                {
                    // The payer is tapped only when the spell commits; a cancel returns here with
                    // nothing paid.
                    if (!CastSpell(p, c, true, how: "bomb", pay: () =>
                    {
                        DeclaringCard = null;
                        Tap(payer);
                        Log(p.Name + " は " + payer.DisplayName + " を休息状態にして、スペカ宣言！");
                    })) return;
                }
                finally
                {
                    DeclaringCard = null;
                    Version++;
                }
                // spellDeclare fires for the payer, and only if it is still on the battle field.
                if (evoBase.InBattle) FireAuto("spellDeclare", evoBase);
                CheckLoss();
                return;
            }
            // Only cards in hand or in the master zone can be played.
            if (c.Zone != Zone.Hand && !c.InMasterZone) return;
            if (!CanPay(p, c)) return;
            var fromMasterZone = c.InMasterZone;
            if (c.Def.Type == CardType.Evolution)
            {
                var bases = EvoBases(p, c).ToList();
                if (bases.Count == 0) return;
                if (evoBase == null || !bases.Contains(evoBase))
                {
                    // Choosing a base can be cancelled only for a play from hand; a master play
                    // must pick one.
                    var pick = Choose(p, c.Def.Name + " のラストワード元にする場のブレイカーを選んでください",
                        bases.Cast<object>(), 1, 1, "evoBase", src: c, cancelable: !fromMasterZone);
                    if (pick == null || pick.Count == 0) { Version++; return; }   // 選ばなかったら、出す前の状態を残す。
                    evoBase = (Card)pick[0];
                }
            }
            // Evolution from hand is staged, so its entering choices can still undo it.
            if (c.Def.Type == CardType.Evolution && !fromMasterZone && evoBase != null)
            {
                StageSummon(p, c, evoBase);
                CheckLoss();
                return;
            }
            if (!c.Def.IsCreature && !fromMasterZone)
            {
                // The cost is taken now and paid only when the spell commits.
                var castCost = CostOf(p, c);
                CastSpell(p, c, false, pay: () => Pay(p, c, castCost));
                CheckLoss();
                return;
            }
            if (c.Def.Type == CardType.Creature && !fromMasterZone)                    // 手札からの通常の召喚
            {
                StageSummon(p, c); CheckLoss(); return;
            }
            {
                // Reached for master zone plays and hand cards of other types; the cost is paid at
                // once and nothing is staged.
                var cost = CostOf(p, c);
                if (!Pay(p, c, cost)) { Version++; return; }
                if (fromMasterZone)
                {
                    Log(p.Name + " はマスター " + c.Def.Name + " をプレイ！");
                    masterLeaving = c;
                    // The master is being paid for from its own supply; MoveTo refunds one
                    // ManaUsed when it leaves.
                    masterPaidOwn = cost > 0 && p.MasterReady;
                }
                if (c.Def.IsCreature) Summon(p, c, evoBase, fromHand: true);
                else CastSpell(p, c, false);
            }
            CheckLoss();
        }

        /// <summary>
        /// 手札から場に出す。支払いと演出は、取り消しが効かなくなってから反映する。
        /// </summary>
        void StageSummon(Player p, Card c, Card evoBase = null)
        {
            // The cost is taken before the card moves, since moving can change reductions.
            var stageCost = CostOf(p, c);
            int belowAt = -1; List<Card> belowUnder = null;
            if (evoBase != null)
            {
                // The base's place and its under-cards are saved so a cancel can restore them
                // exactly.
                belowAt = p.Battle.IndexOf(evoBase);
                belowUnder = evoBase.Under.ToList();
                // The base leaves the battle list and goes under the new card, but keeps its Zone
                // until the commit.
                p.Battle.Remove(evoBase);
                c.Under.Add(evoBase);
                c.Under.AddRange(evoBase.Under);
                evoBase.Under.Clear();
                MoveTo(c, Zone.Battle);
                c.Tapped = false;
            }
            else MoveTo(c, Zone.Battle);
            // CanAttackPlayerNow refuses staged cards.
            c.Staged = true;
            c.SummonTurn = Turn;
            // Example: OwnTurns 3 gives CharismaUntil 4, and charisma ends when the owner's next
            // turn raises OwnTurns to 4.
            c.CharismaUntil = c.Owner.OwnTurns + 1;
            Version++;
            castCard = c;
            castCommit = () =>
            {
                Pay(p, c, stageCost);
                if (evoBase != null)
                {
                    evoBase.Zone = Zone.None;
                    evoBase.Mods.Clear();
                    evoBase.Attacking = false;
                    evoBase.Frozen = "";
                    evoBase.FrozenTurns = 0;
                }
                Emit(new GameEvent { Kind = Ev.Play, P = p, C = c, Target = evoBase });
                c.Staged = false;
                Log(p.Name + " は " + c.Def.Name + " を" + (evoBase != null ? "ラストワード" : "召喚"));
                Emit(new GameEvent { Kind = Ev.Enter, P = p, C = c });
            };
            try
            {
                // Entering effects run while the card is staged; an owner's cancel in their
                // choices throws CastCancelled.
                c.Script.OnEnter?.Invoke(new Ctx(this, p, c));
                if (c.InBattle) FireAuto("enter", c);
            }
            catch (CastCancelled)
            {
                // Nothing was paid, since the commit never ran. The base goes back to its old
                // place and the card back to hand.
                castCommit = null; castCard = null;
                c.Staged = false;
                c.SummonTurn = -1;
                if (evoBase != null)
                {
                    c.Under.Clear();
                    evoBase.Under.Clear();
                    evoBase.Under.AddRange(belowUnder);
                    p.Battle.Insert(Math.Max(0, Math.Min(belowAt, p.Battle.Count)), evoBase);
                    c.Tapped = false;
                }
                MoveTo(c, Zone.Hand);
                Log(p.Name + " は " + c.Def.Name + " を召喚するのをやめた");
                Version++;
                return;
            }
            // Commits if no later question has done so already.
            CommitCast();
            castCard = null;
            if (evoBase != null && c.Under.Contains(evoBase)) FireAuto("evoBase", evoBase);
            Pace();
        }

        /// <summary>
        /// Puts a card onto the battle field at once, with no staging or cancel, for master plays,
        /// alternative costs and shield triggers.
        /// </summary>
        public void Summon(Player p, Card c, Card evoBase, bool fromHand)
        {
            // The "master" text is read here because MoveTo below clears masterLeaving.
            Emit(new GameEvent { Kind = Ev.Play, P = p, C = c, Target = evoBase, Text = masterLeaving == c ? "master" : null });
            Log(p.Name + " は " + c.Def.Name + " を" + (evoBase != null ? "ラストワード" : "召喚"));
            if (evoBase != null && evoBase.InBattle)
            {
                p.Battle.Remove(evoBase);
                c.Under.Add(evoBase);
                c.Under.AddRange(evoBase.Under);
                evoBase.Under.Clear();
                evoBase.Zone = Zone.None;
                evoBase.Mods.Clear();
                evoBase.Attacking = false;
                evoBase.Frozen = "";
                evoBase.FrozenTurns = 0;
                MoveTo(c, Zone.Battle);
                c.Tapped = false;
            }
            else MoveTo(c, Zone.Battle);
            c.SummonTurn = Turn;
            c.CharismaUntil = c.Owner.OwnTurns + 1;
            Emit(new GameEvent { Kind = Ev.Enter, P = p, C = c });
            c.Script.OnEnter?.Invoke(new Ctx(this, p, c));
            if (c.InBattle) FireAuto("enter", c);
            if (evoBase != null && c.Under.Contains(evoBase)) FireAuto("evoBase", evoBase);
            Pace();
        }

        /// <summary>用意してある実体を今のカードに反映する（重ねて実行しても何もしない）。</summary>
        void CommitCast()
        {
            // The field is cleared before the call, so Log and Emit inside the commit do not run
            // it again.
            var act = castCommit;
            castCommit = null;
            act?.Invoke();
        }
        /// <summary>
        /// スペカを使う。pay にコストを払う動作を渡す。実体は最後の選択が終わってから反映する（取り消しが効く間は札を動かさない）。</summary>
        public bool CastSpell(Player p, Card c, bool free, string how = "trigger", Action pay = null)
        {
            // Only a paid play from hand can be undone; other casts commit at once.
            bool undoable = pay != null && c.Zone == Zone.Hand;
            // Casting is not in any zone list, so the card leaves the hand but appears nowhere
            // until it lands.
            MoveTo(c, Zone.Casting);
            {
                void Commit()
                {
                    pay?.Invoke();
                    Emit(new GameEvent { Kind = Ev.Play, P = p, C = c, Text = free ? how : null });
                    Log(p.Name + " は アクション " + c.Def.Name + " を使った" + (free ? (how == "bomb" ? "（スペカ宣言）" : "（食らいボム）") : ""));
                }
                if (undoable) { castCard = c; castCommit = Commit; }
                else Commit();
            }
            try { c.Script.OnSpell?.Invoke(new Ctx(this, p, c)); }
            catch (CastCancelled)
            {
                castCommit = null; castCard = null;
                MoveTo(c, Zone.Hand);        // コストを払う前なので場にも墓地にも送らない
                Log(p.Name + " は " + c.Def.Name + " を使うのをやめた");
                Version++;
                return false;
            }
            CommitCast();
            castCard = null;
            // If the effect did not move the card, a card with Endure stays on the spell field;
            // otherwise it goes to the grave.
            if (c.Zone == Zone.Casting)
            {
                if (c.Def.Endure > 0) EnterSpellField(p, c);
                else MoveTo(c, Zone.Grave);
            }
            Pace();
            return true;
        }

        void EnterSpellField(Player p, Card c)
        {
            MoveTo(c, Zone.SpellField);
            c.EndureCount = 0;
            // Endure 99 means the spell never expires; CountSpells skips it.
            Log(c.Def.Endure == 99 ? c.Def.Name + " は場に残り続ける"
                : string.Format("{0} は耐久スペルとして場に残る（{1}ターン）", c.Def.Name, c.Def.Endure));
            Version++;
            FireAuto("enter", c);
        }

        public void DestroySpellCard(Card c)
        {
            if (!c.OnSpellField) return;
            Emit(new GameEvent { Kind = Ev.Activate, P = c.Owner, C = c, Text = "破壊された" });
            Log(c.Def.Name + " は破壊された");
            MoveTo(c, Zone.Grave);
            Pace();
        }

        void CountSpells(Player p)
        {
            foreach (var c in p.Spells.ToList())
            {
                if (!c.OnSpellField || c.Def.Endure == 99) continue;
                // Counted at the end of each owner turn. Example: Endure 2 counts 1 at the end of
                // the turn it entered and expires at the end of the owner's next turn.
                c.EndureCount++;
                if (c.EndureCount >= c.Def.Endure)
                {
                    Emit(new GameEvent { Kind = Ev.Activate, P = p, C = c, Text = "耐久スペルが消滅した" });
                    Log(string.Format("{0} は {1}ターン経ったので消滅した", c.Def.Name, c.Def.Endure));
                    MoveTo(c, Zone.Grave);
                    Pace();
                }
            }
        }

        // ---------- 攻撃 ----------

        public bool HasSickness(Card c) => c.SummonTurn == Turn && c.Def.Type != CardType.Evolution && !c.HasKw("速攻");

        public bool Untargetable(Card c, Card src = null)
        {
            // Only cards on the battle field; a static "untargetable" or active charisma protects
            // them.
            if (c == null || !c.InBattle) return false;
            if (HasStatic(c, "untargetable")) return true;
            return CharismaActive(c);
        }

        /// <summary>カリスマの効いている間だけ。出してから、持ち主のターンが一度回ってくるまで。</summary>
        public bool CharismaActive(Card c) => c.HasKw("カリスマ") && c.SummonTurn >= 0 &&
            c.CharismaUntil > 0 && c.Owner.OwnTurns < c.CharismaUntil;
        /// <summary>静的能力で足し算する</summary>
        public int StaticSum(Card c, string kind)
        {
            // Adds the amounts of matching statics from every ability source of both players, plus
            // "st:" mods on the card; On is not checked here.
            if (c == null || !c.InBattle) return 0;
            int n = 0;
            foreach (var pp in Players)                                    // 範囲の固定値
                foreach (var sc in pp.AbilitySources)
                    if (sc.Script.Statics != null)
                        foreach (var s in sc.Script.Statics)
                            if (s.Kind == kind && s.Applies(this, sc, c))
                                n += s.NOf(this, sc);
            foreach (var m in c.Mods) if (m.Flag == "st:" + kind) n += m.Value;            // 固有能力で受け取った静的（恩恵）
            return n;
        }
        /// <summary>
        /// Unlike StaticSum, this requires On, and it also accepts a mask whose kind matches.
        /// </summary>
        public bool HasStatic(Card c, string kind)
        {
            if (c == null || !c.InBattle) return false;
            foreach (var pp in Players)
                foreach (var sc in pp.AbilitySources)
                    if (sc.Script.Statics != null)
                        foreach (var s in sc.Script.Statics)
                            if (s.Kind == kind && s.Applies(this, sc, c) && s.On(this, sc)) return true;
            foreach (var m in c.Mods) if (m.Flag == "st:" + kind) return true;
            if (!string.IsNullOrEmpty(c.Mask) && CustomCards.MaskKind(c.Mask) == kind) return true;
            return false;
        }
        public bool SpellLocked(Player p, Card c)
            => c.Def.Type == CardType.Spell && (SpellLocks.Any(l => l.P == p && l.F(c)) || PlayerLocked(c, "noSpell") || PlayerLocked(c, "noPlay"));
        public bool CantEnter(Card c) => c != null && c.Def.IsCreature && PlayerLocked(c, "noEnter");

        public bool SummonLocked(Card c) => PlayerLocked(c, "noSummon") || CantEnter(c) || PlayerLocked(c, "noPlay");
        /// <summary>
        /// Does not require the card to be in battle, so costs of cards in hand can be reduced.
        /// </summary>
        public int PlayerStaticSum(Card c, string kind)
        {
            int n = 0;
            if (c == null) return 0;
            foreach (var pp in Players)
                foreach (var sc in pp.AbilitySources)
                    if (sc.Script.Statics != null)
                        foreach (var s in sc.Script.Statics)
                            if (s.Kind == kind && s.Applies(this, sc, c)) n += s.NOf(this, sc);
            return n;
        }
        public bool PlayerLocked(Card c, string kind)
        {
            if (c == null) return false;
            foreach (var pp in Players)
                foreach (var sc in pp.AbilitySources)
                    if (sc.Script.Statics != null)
                        foreach (var s in sc.Script.Statics)
                            if (s.Kind == kind && s.Applies(this, sc, c) && s.On(this, sc)) return true;
            return false;
        }

        public void FireAuto(string ev, Card subject)
        {
            if (autoDepth > 12) return;
            var srcs = Players.SelectMany(p => p.AbilitySources).ToList();
            // A card that has left the field is added so that its own SelfOnly abilities, such as
            // on destruction, can still fire.
            if (subject != null && !subject.OnField && !srcs.Contains(subject)) srcs.Add(subject);
            // Matches are gathered first and run afterwards, so abilities that appear during
            // resolution do not fire for this event.
            var pending = new List<(Card s, AutoGrant a)>();
            foreach (var s in srcs)
                if (s.Script.Autos != null)
                    foreach (var a in s.Script.Autos)
                        if (a.Event == ev && (s.OnField || (a.SelfOnly && s == subject)) && a.Match(this, s, subject))
                            pending.Add((s, a));
            if (pending.Count == 0) return;
            autoDepth++;
            try
            {
                // The active player's abilities go first; OrderBy is stable, so other order is
                // kept.
                foreach (var (src, a) in pending.OrderBy(t => t.s.Owner == Active ? 0 : 1))
                {
                    // Checked again, since an earlier ability may have moved the source.
                    if (!src.OnField && !(a.SelfOnly && src == subject)) continue;
                    var who = src == HypnoCard && HypnoBy != null ? HypnoBy : src.Owner;
                    var ctx = new Ctx(this, who, src) { Target = subject };
                    if (a.Ready != null && !a.Ready(ctx)) continue;
                    Emit(new GameEvent { Kind = Ev.Activate, P = who, C = src, Text = a.Label ?? "自動能力" });
                    a.Run(ctx);
                    CheckLoss();
                }
            }
            finally { autoDepth--; }
        }

        public readonly List<(Player P, Func<Card, bool> F)> SpellLocks = new List<(Player, Func<Card, bool>)>(); // 1ターン限り

        /// <summary>召喚して1ターンめのブレイカー</summary>
        public bool Praying(Card c)
            => c.InBattle && c.Def.Type != CardType.Evolution && c.SummonTurn >= 0 &&
               (c.SummonTurn == Turn || (c.SummonTurn == Turn - 1 && Active != c.Owner)) &&
               !c.HasKw("速攻");

        public bool CanAttackAny(Card c) => AttackTargets(c).Any();
        /// <summary>プレイヤーを、今このタイミングで攻撃できるか。</summary>
        public bool CanAttackPlayerNow(Card c)
        {
            if (c == null || !c.InBattle || c.Tapped || c.Staged) return false;
            var sc = c.Script;
            // Ignoring limits skips sickness, locks and freezing, but not tapped or staged cards.
            if (IgnoreAttackLimits || HasStatic(c, "ignoreNoAttack")) return true;
            if (Praying(c) || sc.CantAttack || HasStatic(c, "cantAttack") || PlayerLocked(c, "noAttack")) return false;
            if (c.Frozen != "") return false;
            return !sc.CantAttackPlayer && !HasStatic(c, "cantAttackPlayer");
        }
        /// <summary>
        /// 攻撃の候補。相手プレイヤーか相手のブレイカー
        /// </summary>
        public IEnumerable<object> AttackTargets(Card c)
        {
            // Yields lazily: nothing for tapped cards, the non-active side or outside the attack
            // phase.
            if (!c.InBattle || c.Tapped || c.Owner != Active) yield break;
            if (Phase != Phase.Attack) yield break;
            var sc = c.Script;
            bool ignoreLimit = IgnoreAttackLimits || HasStatic(c, "ignoreNoAttack");
            if (!ignoreLimit)
            {
                if (HasSickness(c) || sc.CantAttack || HasStatic(c, "cantAttack")) yield break;
                if (PlayerLocked(c, "noAttack")) yield break;
            }
            // Of the two kinds of freezing, only "timestop" stops the attack here.
            if (c.Frozen == "timestop" && !HasStatic(c, "ignoreNoAttack")) yield break;
            var opp = Opp(c.Owner);
            bool untappedOk = sc.AttackUntapped || c.HasFlag("AttackUntapped") || HasStatic(c, "attackUntapped");
            if (ignoreLimit || !(sc.CantAttackPlayer || HasStatic(c, "cantAttackPlayer"))) yield return opp;
            foreach (var b in opp.Battle)
                if ((b.Tapped || untappedOk || b.HasFlag("CanBeAttackedUntapped")) && !HasStatic(b, "cantBeAttacked")) yield return b;
        }

        public bool Unblockable(Card a)
        {
            if (a.HasFlag("Unblockable") || HasStatic(a, "unblockable")) return true;
            if (a.Script.Unblockable != null && a.Script.Unblockable(this, a)) return true;
            return false;
        }
        public bool CanBlock(Card blocker, Card attacker)
        {
            // A blocker needs the "防御結界" keyword, must be untapped, and must not be stopped by
            // "timestop".
            if (!blocker.InBattle || blocker.Tapped || !blocker.HasKw("防御結界")) return false;
            if (blocker.Frozen == "timestop") return false;
            if (Unblockable(attacker)) return false;
            if (attacker.Script.CannotBeBlockedBy != null && attacker.Script.CannotBeBlockedBy(this, attacker, blocker)) return false;
            return true;
        }

        /// <summary>催眠：相手のブレイカーに、その持ち主を攻撃させる</summary>
        public void HypnoAttack(Player by, Card c)
        {
            if (!c.InBattle || c.Owner == by) return;
            var owner = c.Owner;
            Log(c.DisplayName + " は催眠にかかった！");
            Emit(new GameEvent { Kind = Ev.Activate, P = by, C = c, Text = "催眠" });
            // Earlier hypnosis values are saved and restored, so nested hypnosis unwinds
            // correctly.
            var prevHyp = HypnoCard; var prevBy = HypnoBy;
            HypnoCard = c; HypnoBy = by;
            try { DoAttack(by, c, owner, forced: true); }
            finally { HypnoCard = prevHyp; HypnoBy = prevBy; if (c.InBattle) Log(c.DisplayName + " の催眠が解けた"); Version++; }
        }

        void DoAttack(Player p, Card att, object target, bool forced = false)
        {
            // An unforced attack must match a target the card can attack now.
            if (!forced && !AttackTargets(att).Contains(target)) return;
            // forced（催眠・破壊時攻撃）も「そのタイミングで攻撃できるブレイカー」からしか始められない。
            if (forced && target is Player fp && !CanAttackPlayerNow(att) && !(att.Script.MustAttack || HasStatic(att, "mustAttack")))
                return;
            var def = Opp(p);
            // Tapped before any ability runs, so attack effects see it as attacking.
            att.Tapped = true;
            att.Attacking = true;
            Log(p.Name + " の " + att.DisplayName + " が " + (target is Player ? def.Name : ((Card)target).DisplayName) + " を攻撃");
            AttackTarget = target;
            Emit(new GameEvent { Kind = Ev.Attack, P = p, C = att, Target = target, Cards = new List<Card> { att } });

            att.Script.OnAttack?.Invoke(new Ctx(this, p, att) { Target = target });
            if (att.InBattle) FireAuto("attack", att);
            CheckLoss();
            // Abilities may remove the attacker or the target; either ends the attack with no
            // battle.
            if (!att.InBattle) { att.Attacking = false; AttackTarget = null; return; }
            if (target is Card tc && !tc.InBattle) { Log("攻撃先がいなくなった"); att.Attacking = false; AttackTarget = null; return; }

            // ブロック
            var blockers = def.Battle.Where(b => CanBlock(b, att)).ToList();
            Card blocker = null;
            if (blockers.Count > 0)
            {
                var r = Ask(def, new Request
                {
                    Kind = ReqKind.Block,
                    Prompt = att.DisplayName + " の攻撃をブロックしますか？",
                    Candidates = blockers.Cast<object>().ToList(),
                    Attacker = att, AttackTarget = target,
                    Min = 0, Max = 1
                });
                // Only a card from the eligible blockers counts.
                blocker = r.Picks.OfType<Card>().FirstOrDefault(blockers.Contains);
            }

            if (blocker != null)
            {
                blocker.Tapped = true;
                AttackTarget = blocker;
                Log(def.Name + " の " + blocker.DisplayName + " がブロック");
                blocker.Fighting = true;
                att.Fighting = true;
                Emit(new GameEvent { Kind = Ev.Block, P = def, C = blocker, Target = att });
                OnBlocked?.Invoke(this);
                Battle(att, blocker, blocked: true);
                if (blocker.InBattle && (blocker.Script.UntapAfterBlock || HasStatic(blocker, "untapAfterBlock")))
                    blocker.Tapped = false;
            }
            else if (target is Card dc)
            {
                Battle(att, dc, blocked: false);
            }
            else
            {
                // With no shields left the defender loses; CheckLoss throws, so the shield
                // breaking below is not reached.
                if (def.Shields.Count == 0)
                {
                    Emit(new GameEvent { Kind = Ev.Finish, P = att.Owner, C = att, Target = def });
                    Emit(new GameEvent { Kind = Ev.Strike, C = att, Target = def, N = Power(att, true), Text = "finish" });
                    Emit(new GameEvent { Kind = Ev.DmgPlayer, P = def, N = 1, Text = "direct" });
                    Log(att.DisplayName + " のダイレクトアタック！");
                    def.Lost = true;
                    def.LoseReason = "ダイレクトアタックを受けた";
                    CheckLoss();
                }
                // The attacking side picks the shields, face down.
                var picks = PickShields(att, def, Breaks(att));
                Emit(new GameEvent { Kind = Ev.Strike, C = att, Target = def, N = Power(att, true) });
                BreakShields(att, def, picks);
                if (att.InBattle && (att.Script.DestroyAfterAttackPlayer || HasStatic(att, "destroyAfterAttackPlayer")))
                {
                    Log(att.DisplayName + " は攻撃の後、破壊される");
                    Destroy(att, null);
                }
            }
            att.Attacking = false;
            AttackTarget = null;
            // Fighting marks end for every battle card.
            foreach (var pp in Players) foreach (var c in pp.Battle) c.Fighting = false;
            CheckLoss();
            Pace();
        }

        /// <summary>
        /// 1回の攻撃でブレイクできるシールドの枚数。
        /// </summary>
        public int Breaks(Card c)
        {
            int n = 1;
            if (c.Def.Has("３Hitブレイク")) n = 3;
            else if (c.Def.Has("２Hitブレイク") || c.HasFlag("Wbreaker")) n = 2;
            else if (c.Script.ExtraW?.Invoke(this, c) == true) n = 2;
            // 3 or 2 hits from card text, then static "break" changes, never below 0.
            return Math.Max(0, n + StaticSum(c, "break"));
        }

        /// <summary>
        /// バトル時の能力を解決してから、パワーを比べて負けたほうを破壊する。
        /// </summary>
        void Battle(Card att, Card def, bool blocked)
        {
            att.Fighting = true;
            def.Fighting = true;
            // Battle abilities can set BattleCancelled while InBattleStep is on; finally clears
            // the step even on errors.
            BattleCancelled = false;
            InBattleStep = true;
            BattleAttacker = att;
            BattleDefender = def;
            try
            {
                FireAuto("battle", att);
                if (def.InBattle) FireAuto("battle", def);
            }
            finally { InBattleStep = false; BattleAttacker = BattleDefender = null; }
            if (BattleCancelled)
            {
                BattleCancelled = false;
                Log("バトルはなかった事になった");
                return;
            }
            if (!att.InBattle || !def.InBattle) { Log("バトルの相手がいなくなった"); return; }

            // Only the attacker's power includes attack bonuses.
            int pa = Power(att, true), pd = Power(def, false);
            Log(string.Format("バトル：{0}（{1}） vs {2}（{3}）", att.DisplayName, pa, def.DisplayName, pd));

            var killed = new List<Card>();
            Emit(new GameEvent { Kind = Ev.Strike, C = att, Target = def, N = pa });
            bool attAll = HasStatic(att, "winAll"), defAll = HasStatic(def, "winAll");
            // "winAll" on one side destroys only the other; on both sides neither is destroyed by
            // power. Otherwise ties destroy both: 5000 against 5000 kills both.
            if (attAll || defAll) { if (attAll && !defAll) killed.Add(def); if (defAll && !attAll) killed.Add(att); }
            else { if (pa >= pd) killed.Add(def); if (pd >= pa) killed.Add(att); }

            foreach (var (me, other) in new[] { (att, def), (def, att) })
            {
                // "死への誘い" destroys the other card even when it won on power.
                if (me.HasKw("死への誘い") && !killed.Contains(other))
                {
                    killed.Add(other);
                    Log(me.DisplayName + " の死への誘い：" + other.DisplayName + " を破壊する");
                    Emit(new GameEvent { Kind = Ev.Activate, C = me, Text = "死への誘い" });
                }
            }
            if (blocked && BlockersDieAfterBattle && Active == att.Owner && !killed.Contains(def)) killed.Add(def);
            // バトルの後に破壊される
            foreach (var c in new[] { att, def })
                if (c.Script.DestroyAfterBattle || HasStatic(c, "destroyAfterBattle")) { if (!killed.Contains(c)) killed.Add(c); }

            // Cards already removed by an earlier destruction in this list are skipped.
            foreach (var c in killed) if (c.InBattle) Destroy(c, null);

            Card winner = null;
            if (attAll || defAll)
            {
                if (attAll && defAll)
                {
                    Log("お互いにバトルに勝った");
                    if (att.InBattle) FireAuto("winBattle", att);
                    if (def.InBattle) FireAuto("winBattle", def);
                }
                else winner = attAll ? att : def;
            }
            else if (pa > pd && att.InBattle && !def.InBattle) winner = att;
            else if (pd > pa && def.InBattle && !att.InBattle) winner = def;
            // パワーが同じなら相打ちで、どちらも勝ってはいない。
            if (winner != null) FireAuto("winBattle", winner);

            if (winner != null && winner.InBattle && winner.HasKw("強襲"))
            {
                // A hypnotized winner's assault is asked of HypnoBy.
                var wp = winner == HypnoCard && HypnoBy != null ? HypnoBy : winner.Owner;
                var od = Opp(wp);
                if (od.Shields.Count > 0 &&
                    YesNo(wp, "強襲！ " + winner.DisplayName + " で" + od.Name + "のシールドを1枚ブレイクしますか？", "assault", winner))
                {
                    Log(winner.DisplayName + " の強襲");
                    BreakShields(winner, od, PickShields(winner, od, 1));
                    CheckLoss();
                }
            }
        }

        List<Card> PickShields(Card att, Player def, int n)
        {
            // Asks for no more shields than there are; zero asks nothing.
            n = Math.Min(n, def.Shields.Count);
            if (n <= 0) return new List<Card>();
            return Choose(Opp(def), $"ブレイクするシールドを{n}枚選んでください", def.Shields.Cast<object>(), n, n, "breakShield", att, hidden: true)
                .Cast<Card>().ToList();
        }

        void BreakShields(Card att, Player def, List<Card> picks)
        {
            // Only picks that are still this player's shields count.
            picks = picks.Where(s => s.Zone == Zone.Shield && s.Owner == def).ToList();
            int n = picks.Count;
            if (n <= 0) return;
            Log($"{def.Name} のシールドを{n}枚ブレイク！");
            ShieldBrokenThisTurn = true;
            Emit(new GameEvent { Kind = Ev.DmgPlayer, P = def, N = n });
            bool brokenToGrave = HasStatic(att, "breakToGrave");
            foreach (var s in picks)
            {
                // An earlier trigger in this loop may already have moved the card.
                if (s.Zone != Zone.Shield) continue;            // 同時効果で消えた
                Emit(new GameEvent { Kind = Ev.Shield, P = def, C = s, N = 1, Text = brokenToGrave ? "grave" : null });
                if (brokenToGrave)
                {
                    MoveTo(s, Zone.Grave);   // 「ブレイクしたシールドを墓地に置く」
                    Log(att.Def.Name + " の能力で、ブレイクしたシールド（" + s.Def.Name + "）は墓地に置かれた");
                }
                else
                {
                    MoveTo(s, Zone.Hand);
                    // "食らいボム" triggers only if the card actually reached the hand.
                    if (s.Zone == Zone.Hand && s.Def.Has("食らいボム"))
                    {
                        if (s.Def.IsCreature)
                        {
                            if (SummonLocked(s)) Log(s.Def.Name + " は召喚できない");
                            else
                            {
                                // An evolution needs a base on the field; null means a plain
                                // creature.
                                var evo = s.Def.Type == CardType.Evolution ? EvoBases(def, s).ToList() : null;
                                if (evo != null && evo.Count == 0) Log(s.Def.Name + " のラストワード元がいない");
                                else if (YesNo(def, "食らいボム！ " + s.Def.Name + " をコストを支払わずに召喚しますか？", "strigger", s))
                                {
                                    Emit(new GameEvent { Kind = Ev.Trigger, P = def, C = s });
                                    Card nb = evo == null ? null : (Card)Choose(def, "ラストワード元にするブレイカーを選んでください",
                                                evo.Cast<object>(), 1, 1, "evoBase", src: s)[0];
                                    Summon(def, s, nb, fromHand: true);
                                }
                            }
                        }
                        else
                        {
                            if (SpellLocked(def, s)) Log(s.Def.Name + " はこのターン使えない");
                            else if (YesNo(def, "食らいボム！ " + s.Def.Name + " をコストを支払わずに使いますか？", "strigger", s))
                            {
                                Emit(new GameEvent { Kind = Ev.Trigger, P = def, C = s });
                                CastSpell(def, s, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 補正を含めたパワー。attacking のときは攻撃時の補正も足す。
        /// </summary>
        public int Power(Card c, bool attacking)
        {
            // Raises and drops are kept apart so that only raises get doubled.
            int up = 0, down = 0;
            void Add(int v) { if (v > 0) up += v; else down += v; }
            foreach (var m in c.Mods) { Add(m.Power); if (attacking) { Add(m.AttackPower); Add(m.PowerAttacker); } }
            if (attacking) Add(c.Def.PowerAttacker);
            if (attacking && c.Mask == "般若") Add(6000);        // 嫉妬の仮面
            if (c.Script.SelfPower != null) Add(c.Script.SelfPower(this, c));
            if (attacking && c.Script.AttackBonus != null) Add(c.Script.AttackBonus(this, c));
            foreach (var pp in Players)
                foreach (var o in pp.Battle)
                    if (o != c && o.Script.OtherPower != null) Add(o.Script.OtherPower(this, o, c));
            Add(StaticSum(c, "power"));
            // 上がった分だけを倍にする。倍にする計算の中では、もう一度倍にしない。
            if (up > 0 && powerDoubleDepth == 0)
            {
                int dbl;
                powerDoubleDepth++;
                try
                {
                    dbl = StaticSum(c, "powerUpDouble");
                }
                finally { powerDoubleDepth--; }
                // Example: 3000 up with one doubling gives 6000, two give 12000; capped at 20
                // shifts and 536870911.
                if (dbl > 0) up = (int)Math.Min(536870911L, (long)up << Math.Min(dbl, 20));
            }
            // Example: base 4000, 3000 doubled to 6000, 2000 down gives 8000; never below 0.
            return Math.Max(0, c.Def.Power + up + down);
        }

        // ---------- 移動・破壊 ----------

        /// <summary>
        /// 札のコントロールを p に移す。元の持ち主の場に戻ったら、預かりを解く。
        /// </summary>
        public void TakeControl(Card c, Player p)
        {
            if (c == null || p == null || c.Owner == p) return;
            // Cards in Casting or None are in no list, so only ownership changes.
            if (c.Zone != Zone.None && c.Zone != Zone.Casting)
            {
                c.Owner.ListOf(c.Zone)?.Remove(c);
                p.ListOf(c.Zone)?.Add(c);
            }
            // TrueOwner keeps the first owner; taking back control by that owner clears it.
            if (c.TrueOwner == null) c.TrueOwner = c.Owner;
            else if (c.TrueOwner == p) c.TrueOwner = null; // もともとの持ち主の場に戻った
            c.Owner = p;
            Version++;
        }

        static bool KeepsControl(Zone z) =>
            z == Zone.Battle || z == Zone.SpellField || z == Zone.Casting;

        public void MoveTo(Card c, Zone z, bool bottom = false)
        {
            // Cards marked by NoManaGain spend one of their true owner's mana on arrival after
            // setup; masters are exempt.
            if (z == Zone.Mana && c.Zone != Zone.Mana && Turn > 0 && !c.IsMaster
                && CustomCards.NoManaGain(c.Def))
            {
                var of = c.TrueOwner ?? c.Owner;
                of.ManaUsed += 1;
            }
            // A master in the master zone refuses any move out of mana unless it is the one being
            // played.
            if (c.InMasterZone && z != Zone.Mana && c != masterLeaving)
            {
                Log(c.Def.Name + " はマスターなので霊力ゾーンを離れない");
                return;
            }
            if (c == masterLeaving)
            {
                masterLeaving = null;
                c.IsMaster = false;
                c.FromMaster = true;
                if (c.Owner.MasterCard == c) c.Owner.MasterGhost = true;
                // Refunds the one mana charged when the master paid for itself.
                if (masterPaidOwn) { c.Owner.ManaUsed = Math.Max(0, c.Owner.ManaUsed - 1); masterPaidOwn = false; }
            }
            var from = c.Zone;
            // Casting and None are in no list, so there is nothing to remove.
            if (from != Zone.None && from != Zone.Casting) c.Owner.ListOf(from)?.Remove(c);
            if (from == Zone.SpellField) c.EndureCount = 0;
            // 置かれているゾーンを外れた札のカウンターは消える。
            if ((from == Zone.SpellField || from == Zone.Battle) && (from != z))
            { c.Counters.Clear(); c.AutoUses.Clear(); }
            c.AddedShield = z == Zone.Shield && shieldsReady;
            if (from == Zone.Battle)
            {
                c.Mods.Clear();
                c.Attacking = false;
                c.Frozen = "";
                c.FrozenTurns = 0;
                c.RegenUsed = 0;
                c.Mask = "";            // 仮面は、場を離れたら外れる
                // Cards under it go to the same place, except that a move to the deck sends them
                // to the grave.
                foreach (var s in c.Under.ToList())
                {
                    s.Zone = Zone.None;
                    // 下にあった札の行き先。山札へ行くときは墓地に置く。
                    Zone landing = z == Zone.Deck ? Zone.Grave : z;
                    if (s.TrueOwner != null && !KeepsControl(landing)) { s.Owner = s.TrueOwner; s.TrueOwner = null; }
                    s.Zone = landing;
                    s.Frozen = "";
                    s.FrozenTurns = 0;
                    s.Mods.Clear();
                    s.Mask = "";
                    if (landing == Zone.Deck) s.Owner.Deck.Insert(0, s);
                    else s.Owner.ListOf(landing).Add(s);
                    s.Tapped = false;
                }
                c.Under.Clear();
            }
            // Leaving battle, spell field or casting returns control to the true owner.
            if (c.TrueOwner != null && !KeepsControl(z)) { c.Owner = c.TrueOwner; c.TrueOwner = null; }
            c.Zone = z;
            c.MoveStamp++;
            // Every move untaps the card and hides it again.
            c.Tapped = false;
            c.Revealed = false;
            if (z == Zone.Casting || z == Zone.None) { Version++; return; }
            var dst = c.Owner.ListOf(z);
            // Deck moves go on top unless bottom is asked.
            if (z == Zone.Deck && !bottom) dst.Insert(0, c);
            else dst.Add(c);
            Version++;
        }

        public void Draw(Player p, int n, string why = null)
        {
            int got = 0;
            for (int i = 0; i < n; i++)
            {
                if (p.Deck.Count == 0) break;
                Emit(new GameEvent { Kind = Ev.Draw, P = p, C = p.Deck[0], Text = why });
                MoveTo(p.Deck[0], Zone.Hand);
                got++;
            }
            if (got > 0) Log(string.Format("{0} はカードを{1}枚引いた", p.Name, got));
            // An empty deck after drawing loses: drawing the last card still loses.
            if (p.Deck.Count == 0)
            {
                p.Lost = true;
                p.LoseReason = "山札が0枚になった";
            }
            CheckLoss();
        }

        public void CheckLoss()
        {
            // Both losing is a draw; one losing makes the other the winner. Either way
            // GameOverException ends Run.
            if (!Players[0].Lost && !Players[1].Lost) return;
            if (Players[0].Lost && Players[1].Lost)
            {
                IsDraw = true;
                Log("引き分け！");
            }
            else
            {
                Winner = Players[0].Lost ? Players[1] : Players[0];
                var loser = Opp(Winner);
                Log(loser.Name + " は" + loser.LoseReason + "。" + Winner.Name + " の勝利！");
            }
            Over = true;
            Emit(new GameEvent { Kind = Ev.Over, P = Winner });
            throw new GameOverException();
        }

        private IEnumerable<Card> Substitutes(Card c)
        {
            // Other cards of the same owner with an active "subDestroy" static, excluding cards
            // already being protected.
            foreach (var s in c.Owner.Battle.ToList())
                if (s != c && s.InBattle && !protecting.Contains(s)
                    && s.Script.Statics?.Any(sg => sg.Kind == "subDestroy" && sg.Applies(this, s, c) && sg.On(this, s)) == true)
                    yield return s;
        }
        /// <summary>
        /// Cards whose destruction is being redirected, so substitution does not loop back on them.
        /// </summary>
        private readonly HashSet<Card> protecting = new HashSet<Card>();

        /// <summary>まとめて破壊する</summary>
        public void DestroyMany(IEnumerable<Card> cards, Ctx src)
        {
            var l = cards.Where(c => c != null && c.InBattle).Distinct().ToList();
            // Every card but the last is marked multi in its destroy event.
            for (int i = 0; i < l.Count; i++) { destroyMulti = i < l.Count - 1; try { Destroy(l[i], src); } finally { destroyMulti = false; } }
        }
        /// <summary>まとめて手札に戻し、持ち主ごとに演出する</summary>
        public void BounceMany(IEnumerable<Card> cards)
        {
            foreach (var grp in cards.Where(c => c != null && c.InBattle).Distinct().GroupBy(c => c.Owner))
            {
                var g = grp.ToList();
                // A single card per owner uses the plain bounce event.
                if (g.Count == 1) { Bounce(g[0]); continue; }
                Emit(new GameEvent { Kind = Ev.Leave, C = g[0], P = grp.Key, Cards = g, Text = "hand" });
                foreach (var c in g)
                    if (c.InBattle) { Log(c.DisplayName + " は手札に戻った"); MoveTo(c, Zone.Hand); }
            }
        }

        public void Destroy(Card c, Ctx src)
        {
            if (!c.InBattle) return;
            // Order: substitute, regeneration, "グレイズ", replacement zone, then the grave.
            if (!protecting.Contains(c))
                foreach (var s in Substitutes(c).ToList())
                {
                    if (!s.InBattle) continue;
                    bool use = Ask(c.Owner, new Request
                    {
                        Kind = ReqKind.YesNo, Prompt = c.DisplayName + " が破壊されます。\n「" + s.DisplayName + "」を代わりに破壊しますか？",
                        Tag = "subDestroy", Source = s, AttackTarget = c
                    }).Yes;
                    if (use)
                    {
                        Log(s.DisplayName + " が " + c.DisplayName + " の代わりに破壊される");
                        Emit(new GameEvent { Kind = Ev.Activate, C = s, Text = c.DisplayName + "の身代わり" });
                        protecting.Add(c);
                        // The protected card stays in the set only while its substitute is
                        // destroyed.
                        try { Destroy(s, src); } finally { protecting.Remove(c); }
                        return;
                    }
                }
            int regen = StaticSum(c, "regen");
            // Example: regen 2 survives two destructions; RegenUsed resets when the card leaves
            // the battle field.
            if (c.RegenUsed < regen)
            {
                c.RegenUsed++;
                Emit(new GameEvent { Kind = Ev.Destroy, C = c, Text = "regen" });
                Log($"{c.DisplayName} は破壊されたが、再生した（あと{regen - c.RegenUsed}回）");
                return;
            }
            // Avoiding destruction this way fires no destroyed abilities.
            if (c.HasKw("グレイズ"))
            {
                Log(c.DisplayName + " はグレイズで破壊を避け、手札に戻る");
                Emit(new GameEvent { Kind = Ev.Leave, C = c, Text = "graze" });
                MoveTo(c, Zone.Hand);
                return;
            }
            Emit(new GameEvent { Kind = Ev.Destroy, C = c, P = src?.Me, Text = destroyMulti ? "multi" : null });
            var sc = c.Script;
            // 「破壊されたとき代わりに置き場を選びます」能力
            var extra = HasStatic(c, "toHand") ? Zone.Hand : HasStatic(c, "toMana") ? Zone.Mana : (Zone?)null;
            if (sc.DestroyReplace != null || extra.HasValue)
            {
                // Static zones win over the script's choice; a null choice falls through to the
                // grave.
                var z = extra ?? sc.DestroyReplace(this, c);
                if (z.HasValue)
                {
                    Log(c.DisplayName + " は破壊され、" + ZoneName(z.Value) + "へ");
                    MoveTo(c, z.Value);
                    AfterLeave(c, destroyed: true);
                    return;
                }
            }
            Log(c.DisplayName + " は破壊された");
            ToGraveFromBattle(c);
            AfterLeave(c, destroyed: true);
        }

        /// <summary>破壊ではなく、場から墓地に置く。</summary>
        public void PutToGrave(Card c)
        {
            // A plain move to the grave fires no destroyed abilities.
            if (!c.InBattle) return;
            Emit(new GameEvent { Kind = Ev.Destroy, C = c });
            Log(c.DisplayName + " は墓地に置かれた");
            ToGraveFromBattle(c);
            AfterLeave(c, destroyed: false);
        }
        void ToGraveFromBattle(Card c)
        {
            var z = c.Script.GraveReplace;
            if (z != null) { MoveTo(c, z.Value); Log(c.DisplayName + " は" + ZoneName(z.Value) + "に置かれた"); }
            else MoveTo(c, Zone.Grave);
        }
        void AfterLeave(Card c, bool destroyed)
        {
            if (destroyed)
            {
                c.Script.OnDestroyed?.Invoke(new Ctx(this, c.Owner, c));
                FireAuto("destroyed", c);
            }
        }
        public static string ZoneName(Zone z) => z switch
        {
            Zone.Grave => "墓地",
            Zone.Deck => "山札",
            Zone.Mana => "霊力ゾーン",
            Zone.Hand => "手札",
            _ => z.ToString()
        };

        public void Exile(Card c)     // スキマ送り
        {
            if (!c.InBattle) return;
            Emit(new GameEvent { Kind = Ev.Leave, C = c, Text = "gap" });
            Log(c.DisplayName + " はスキマ送りにされた");
            MoveTo(c, Zone.Exile);
        }

        public void Bounce(Card c)
        {
            if (!c.InBattle) return;
            Emit(new GameEvent { Kind = Ev.Leave, C = c, Text = "hand" });
            Log(c.DisplayName + " は手札に戻った");
            MoveTo(c, Zone.Hand);
        }
        public void ToDeck(Card c, bool bottom)
        {
            if (!c.InBattle) return;
            Emit(new GameEvent { Kind = Ev.Leave, C = c });
            Log(c.DisplayName + " は" + c.Owner.Name + "の山札の" + (bottom ? "下" : "上") + "に置かれた");
            MoveTo(c, Zone.Deck, bottom);
        }
        public void ToMana(Card c)
        {
            Emit(new GameEvent { Kind = Ev.Energy, P = c.Owner, C = c });
            Log(c.DisplayName + " は" + c.Owner.Name + "の霊力ゾーンへ");
            MoveTo(c, Zone.Mana);
        }

        public void ManaToGrave(Player p, int n, Player chooser)
        {
            // Master zone cards cannot be chosen; the tag tells whether the owner or the opponent
            // is choosing.
            var picks = Choose(chooser, $"墓地に置く{p.Name}の霊力を{n}枚選んでください",
                p.Mana.Where(m => !m.InMasterZone).Cast<object>(),
                n, n, chooser == p ? "ownManaToGrave" : "oppManaToGrave");
            foreach (var m in picks.Cast<Card>())
            {
                MoveTo(m, Zone.Grave);
                Log(p.Name + " の霊力 " + m.Def.Name + " が墓地へ");
            }
        }

        public void RandomDiscard(Player p, int n = 1)
        {
            var cs = p.Hand.ToList();
            var discarded = new List<Card>();
            // Picks without repeats, up to n or the hand size.
            for (int i = 0; i < n && cs.Count > 0; i++)
            {
                var c = cs[Rng.Next(cs.Count)];
                cs.Remove(c);
                discarded.Add(c);
            }
            // 公開してから
            RevealToGrave(p, discarded, c => Log(p.Name + " の手札の " + c.Def.Name + " が捨てられた"));
            Version++;
        }
        /// <summary>
        /// カードを公開してから墓地に置く
        /// </summary>
        public void RevealToGrave(Player p, List<Card> cards, Action<Card> log = null) => RevealMove(p, cards, Zone.Grave, log);
        /// <summary>カードを公開してから手札に加える</summary>
        public void RevealToHand(Player p, List<Card> cards, Action<Card> log = null) => RevealMove(p, cards, Zone.Hand, log);
        void RevealMove(Player p, List<Card> cards, Zone to, Action<Card> log)
        {
            // Shows cards in groups of up to 5: 7 cards give 5, then 2.
            for (int i = 0; i < cards.Count; i += 5)
            {
                var grp = cards.Skip(i).Take(5).ToList();
                Emit(new GameEvent
                {
                    Kind = Ev.RevealCard,
                    P = p, C = grp[0], Cards = grp, Text = to == Zone.Hand ? "hand" : "grave"
                });
                foreach (var c in grp)
                {
                    MoveTo(c, to);
                    log?.Invoke(c);
                }
            }
        }

        public void TopDeckToMana(Player p, int n)
        {
            for (int i = 0; i < n && p.Deck.Count > 0; i++)
            {
                var c = p.Deck[0];
                Emit(new GameEvent { Kind = Ev.Energy, P = p, C = c, Text = "deck" });
                MoveTo(c, Zone.Mana);
                Log(p.Name + " は山札の上の " + c.Def.Name + " を霊力へ");
            }
            // Sets the loss but leaves the ending to the next CheckLoss.
            if (p.Deck.Count == 0)
            {
                p.Lost = true;
                p.LoseReason = "山札が0枚になった";
            }
        }

        public void NoneFound(Player p, Card src, string msg)
        {
            Log(p.Name + "：" + msg);
            Emit(new GameEvent { Kind = Ev.Activate, P = p, C = src, Text = "none:" + msg });
        }

        /// <summary>
        /// 山札を探す共通。候補から1枚選ばせて返し、最後に山札をシャッフルする
        /// </summary>
        public Card SearchDeck(Player p, Func<Card, bool> f, string prompt, Card src = null)
        {
            // One candidate per card id, since copies are the same.
            var cands = p.Deck.Where(f).GroupBy(c => c.Def.Id).Select(g => (object)g.First()).ToList();
            Card found = null;
            if (cands.Count > 0)
                found = Choose(p, prompt, cands, 1, 1, "search").OfType<Card>().FirstOrDefault();
            else
                NoneFound(p, src, prompt.Contains("手札") ? "手札に加えられるカードがありませんでした" : "出せるカードがありませんでした");
            // The deck is shuffled even when nothing was found.
            Shuffle(p.Deck);
            return found;
        }

        public void Tap(Card c)
        {
            if (!c.InBattle || c.Tapped) return;
            // Commits any staged play first, so the tap is shown after its announcement.
            CommitCastNow();
            c.Tapped = true;
            Log(c.DisplayName + " は休息状態になった");
            Emit(new GameEvent { Kind = Ev.Activate, C = c, Text = "tap" });
        }

        public IEnumerable<Card> AllBattle => Players.SelectMany(p => p.Battle);
    }
}
