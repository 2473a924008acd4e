/*
 * Drives one tutorial match along a fixed list of steps, with Pos as the shared cursor that the
 * human-side check, the scripted CPU agent and the talk loop all advance. Talk steps, those with a
 * null Act, are shown by Before, which blocks the game thread on g.Sync until CloseTalk clears
 * TalkOpen, unless AutoTalk skips the wait. Human answers go through Check, which advances Pos on
 * a match, returns a hint on a mismatch, and records Error when the step cannot be done at all.
 * Once Error is set the director is Free, and scripted answers fall back to the AI agent. Simulate
 * plays a whole match without a player and reports where the script fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melranex
{
    // チュートリアル：1戦を台本どおりに進める
    public class TutorialDirector
    {
        /// <summary>
        /// The script being played; Pos indexes its Steps.
        /// </summary>
        public readonly TutorialScript S;

        // いま進めている台本のステップ
        public int Pos;
        /// <summary>
        /// Cleared by CloseTalk and polled by the wait loop in Before, which may run on different
        /// threads, hence volatile.
        /// </summary>
        public volatile bool TalkOpen;   // メッセージ表示中
        public bool AutoTalk;            // シミュレータ用：会話を見せず進める
        public Action<string> TalkLog;   // 会話のログ出力
        public string Error;             // 台本とのずれ（出たらAIに任せる）
        public Player Human;

        /// <summary>
        /// Nothing here resets Error, so once set the director stays Free for the rest of the
        /// match.
        /// </summary>
        public bool Free => Error != null;
        public bool Done => Pos >= S.Steps.Count;
        TutStep Cur => Pos < S.Steps.Count ? S.Steps[Pos] : null;
        // 会話は「次へ」を押すまで止まる
        public TutStep Talk => TalkOpen ? Cur : null;
        // 人間の手番で「おぼえた通り」に操作できる段階か
        public TutStep Expected => !Free && Cur?.Act != null && !Cur.Cpu ? Cur : null;

        public TutorialDirector(TutorialScript s) => S = s;

        /// <summary>
        /// Keeps only the first reason, so the report names where the script first went off track.
        /// </summary>
        public void Desync(string why)
        {
            if (Error == null) Error = why;
        }

        public void Before(Game g) => Before(g, false);

        // 人間の手番になったときや「次へ」を押したときに流す。
        // onlyAtBlock＝差し戻しに結びついたセリフだけ進める。
        public void Before(Game g, bool onlyAtBlock)
        {
            // Consumes consecutive talk steps up to the next action step, but stops at talk meant
            // for a later turn: a talk with Turn 3 waits while g.Turn is 2.
            while (!Free && Cur != null && Cur.Act == null)
            {
                // 差し戻しだけのとき：この局面に結びついたセリフだけを見せる
                if (onlyAtBlock && !Cur.AtBlock) return;
                if (Cur.Turn > g.Turn) return;
                // Newlines are stripped so each talk logs on one line.
                TalkLog?.Invoke($"[ターン{g.Turn}・{g.Active?.Name}] {Cur.Text.Replace("\n", "")}");
                if (!AutoTalk)
                {
                    TalkOpen = true;
                    // The wait below uses Monitor.Wait, so the caller must already hold g.Sync;
                    // the 100 ms timeout lets an abort be noticed even without a pulse.
                    g.Version++;
                    // 「次へ」が押されるまで待つ——それまでCPUのターンも始めない
                    while (TalkOpen)
                    {
                        if (g.Aborted) throw new GameAbortException();
                        g.WaitAt = "TutTalk";
                        System.Threading.Monitor.Wait(g.Sync, 100);
                    }
                }
                // Advances past the talk whether it was shown or skipped.
                Pos++; g.Version++;
            }
        }

        public void CloseTalk(Game g)
        {
            // Clearing the flag before PulseAll lets the woken loop see false and leave; PulseAll,
            // like Wait, needs g.Sync held by the caller.
            TalkOpen = false;
            System.Threading.Monitor.PulseAll(g.Sync);
        }

        // ------------------------------------------------------------- 番人

        static bool Is(Card c, int id) => c != null && (id == 0 || c.Def.Id == id);
        /// <summary>
        /// A play matches when the card id (0 means any card) and the from-master-zone flag both
        /// match, and the target matches when one is required.
        /// </summary>
        static bool PlayIs(GameAction a, TutStep e) => a.Kind == ActionKind.Play
            && Is(a.Card, e.Card) && a.Card.InMasterZone == e.Master
            && (e.Target == 0 || TargetIs(a.Target, e.Target));
        /// <summary>
        /// Target id 0 accepts anything, a negative id means a player, and a positive id means a
        /// card with that definition id.
        /// </summary>
        static bool TargetIs(object t, int id)
            => id == 0 ? true : id < 0 ? t is Player : t is Card c && c.Def.Id == id;

        // 要求に答えて届いた答えが、いま待っているステップに合うか。
        // 合わなければ、それを知らせる文言を返す。
        public string Check(Request r, Response x)
        {
            // Returns null both for a match and for every case that hands control away; only a
            // mismatch on a step that is possible here returns text for the player.
            if (Free || r == null) return null;
            var e = Cur;
            // 台本が尽きているのに答えが返ってきた
            if (e == null) return null;
            // An answer arriving while the current step is talk or a CPU step means the game and
            // the script have diverged.
            if (e.Act == null || e.Cpu)
            { Desync($"人の番になったが、台本は「{(e.Act == null ? "会話" : "CPU:" + e.Act)}」"); return null; }

            // When the request offers no way to perform the step, retrying cannot help, so the
            // director gives up rather than repeating a hint.
            if (!Satisfiable(r, e))
            { Desync($"「{e.Act} {e.Card}」ができない場面（{r.Kind} {r.Tag}）"); return null; }

            // Pos moves only on a match; on a mismatch the step stays current and its hint, or a
            // default line, is returned.
            if (Matches(r, x, e)) { Pos++; return null; }
            return e.Hint ?? "アリスの説明どおりにやってみましょう";
        }

        // この要求なら台本の操作ができるか
        static bool Satisfiable(Request r, TutStep e) => e.Act switch
        {
            "charge" => r.Kind == ReqKind.Main && r.Actions.Any(a => a.Kind == ActionKind.Charge && Is(a.Card, e.Card)),
            "play" => r.Kind == ReqKind.Main && r.Actions.Any(a => PlayIs(a, e)),
            "attack" => r.Kind == ReqKind.Main && r.Actions.Any(a =>
                a.Kind == ActionKind.Attack && Is(a.Card, e.Card) && TargetIs(a.Target, e.Target)),
            "pass" => r.Kind == ReqKind.Main,
            "block" => r.Kind == ReqKind.Block && r.Candidates.Any(o => Is(o as Card, e.Card)),
            "noblock" => r.Kind == ReqKind.Block,
            "pick" => r.Kind == ReqKind.Choose && (e.Card == 0 || r.Candidates.Any(o => Is(o as Card, e.Card))),
            "yes" or "no" => r.Kind == ReqKind.YesNo,
            _ => false,
        };

        /// <summary>
        /// Judges the actual response: pass accepts a null action, noblock a null or empty pick
        /// list, and pick any pick when the step's card is 0.
        /// </summary>
        static bool Matches(Request r, Response x, TutStep e)
        {
            var act = x.Action;
            switch (e.Act)
            {
                case "charge": return act != null && act.Kind == ActionKind.Charge && Is(act.Card, e.Card);
                case "play": return act != null && PlayIs(act, e);
                case "attack":
                    return act != null && act.Kind == ActionKind.Attack && Is(act.Card, e.Card)
                        && TargetIs(act.Target, e.Target);
                case "pass": return act == null || act.Kind == ActionKind.Pass;
                case "block": return x.Picks != null && x.Picks.Any(o => Is(o as Card, e.Card));
                case "noblock": return x.Picks == null || x.Picks.Count == 0;
                case "pick": return x.Picks != null && x.Picks.Count > 0
                        && (e.Card == 0 || x.Picks.Any(o => Is(o as Card, e.Card)));
                case "yes": return x.Yes;
                case "no": return !x.Yes;
            }
            return false;
        }

        // 台本どおりの答え（できなかったらAIに任せる）
        public Response Answer(Game g, Request r)
        {
            // Falls back to the AI when there is no human action step or the request cannot fulfil
            // it, so a scripted reply is still produced after a desync.
            var e = Expected;
            if (e == null || !Satisfiable(r, e)) return ai.Decide(g, r);
            switch (e.Act)
            {
                // First finds a match because Satisfiable has just confirmed one exists.
                case "play": return new Response { Action = r.Actions.First(a => PlayIs(a, e)) };
                case "charge":
                case "attack":
                    // Charge and attack share one lookup; the target filter applies only when the
                    // step sets Target.
                    var kind = e.Act == "charge" ? ActionKind.Charge : ActionKind.Attack;
                    return new Response
                    {
                        Action = r.Actions.First(a => a.Kind == kind && Is(a.Card, e.Card)
                            && (e.Target == 0 || TargetIs(a.Target, e.Target)))
                    };
                case "pass": return new Response { Action = GameAction.Pass };
                case "block":
                // Block and pick answer with the first candidate matching the step's card, or the
                // first candidate at all when the card is 0.
                case "pick": return new Response { Picks = new List<object> { r.Candidates.First(o => e.Card == 0 || Is(o as Card, e.Card)) } };
                case "noblock": return new Response();
                case "yes": return new Response { Yes = true };
                // Only "no" reaches here, since Satisfiable rejects any other act.
                default: return new Response { Yes = false };
            }
        }

        // 台本どおりに答える人間側のエージェント
        public IAgent Pilot => new PilotAgent(this);

        // 1戦ぶんのゲーム（CPUのAIも台本に合わせる）
        public Game NewGame(string myName, IAgent human, IAgent cpuOuter, string cpuName)
        {
            // Starting player, decks, master ids and shield counts come from the script, so the
            // match opens in the position the steps were written for; masters are used when either
            // side has a non-zero id, and a supplied CPU agent replaces the scripted one.
            var g = new Game(myName, human, S.MyDeck, cpuName, cpuOuter ?? Cpu, S.CpuDeck, 1, false) { ForceFirst = S.First, UseMasters = S.Masters[0] != 0 || S.Masters[1] != 0 };
            g.MasterIds[0] = S.Masters[0]; g.MasterIds[1] = S.Masters[1];
            g.StartShields[0] = S.Shields[0]; g.StartShields[1] = S.Shields[1];
            // After a block only talk flagged AtBlock is replayed, while a talk point replays any
            // talk that is due.
            g.OnBlocked = gg => Before(gg, true);
            g.OnTalkPoint = gg =>
            {
                Before(gg);
            };
            Human = g.Players[0];
            return g;
        }

        // 1戦を最後まで流し、台本どおりに進んだかを返す（進まなければ理由）
        public static string Simulate(TutorialScript s, Action<string> log = null, Action<Game> made = null)
        {
            // AutoTalk lets talk steps log and advance without waiting for anyone to close them.
            var d = new TutorialDirector(s) { AutoTalk = true, TalkLog = log };
            // Any names reported by Missing end the check before a game is built.
            var miss = s.Missing();
            if (miss.Count > 0) return "無いカード：" + string.Join(",", miss);
            Game g = null;
            var sim = new SimHuman(d);
            g = d.NewGame("魔理沙", sim, null, "アリス");
            g.OnLog = log;
            made?.Invoke(g);
            // An exception inside the match becomes the result text instead of propagating.
            try { g.Run(); }
            catch (Exception e) { return "エラー：" + e; }
            // A desync is reported first, then unfinished steps, then the win condition.
            if (d.Error != null) return $"台本とずれた（{d.Pos}歩目）：{d.Error}";
            if (!d.Done) return $"台本が残った（{d.Pos}/{s.Steps.Count}歩目：{s.Steps[d.Pos].Act ?? s.Steps[d.Pos].Text}）";
            // A win is required only when the script ends on an attack step.
            if (s.Steps.Last().Act == "attack" && g.Winner != g.Players[0])
                return "魔理沙が勝たなかった";
            return null;
        }

        // ------------------------------------------------------------ 配役CPU

        class PilotAgent : IAgent
        {
            readonly TutorialDirector d;
            public PilotAgent(TutorialDirector d) => this.d = d;
            public Response Decide(Game g, Request r) => d.Answer(g, r);
        }

        // CPU（アリス）のエージェント：CPUの番のステップは台本どおりに答え、
        // それ以外はAIに任せる。
        class CpuAgent : IAgent
        {
            readonly TutorialDirector d;
            public CpuAgent(TutorialDirector d) => this.d = d;

            public Response Decide(Game g, Request r)
            {
                // Runs due talk first, so dialogue placed before a CPU move appears before it.
                d.Before(g);
                // After a desync or the end of the script the CPU plays as the plain AI.
                if (d.Free || d.Done) return d.ai.Decide(g, r);
                var e = d.Cur;
                // When the current step belongs to the human, the CPU still answers, passing,
                // declining or deferring to the AI without moving Pos.
                bool cpu = e != null && e.Cpu;   // 今の番人はアリス
                switch (r.Kind)
                {
                    case ReqKind.Main:
                        if (cpu && (e.Act == "charge" || e.Act == "play" || e.Act == "attack"))
                        {
                            var kind = e.Act == "charge" ? ActionKind.Charge : e.Act == "play" ? ActionKind.Play : ActionKind.Attack;
                            // Play steps use PlayIs so the master-zone and target rules apply;
                            // charge and attack match by kind, card and optional target.
                            var act = r.Actions.FirstOrDefault(x => e.Act == "play"
                                ? PlayIs(x, e)
                                : x.Kind == kind && Is(x.Card, e.Card) && (e.Target == 0 || TargetIs(x.Target, e.Target)));
                            // When the scripted move is not offered, the CPU falls through to a
                            // pass and Pos stays on that step.
                            if (act != null)
                            {
                                d.Pos++;
                                return new Response { Action = act };
                            }
                        }
                        // A scripted pass is consumed; any other Main request simply passes.
                        if (cpu && e.Act == "pass") d.Pos++;
                        return new Response { Action = GameAction.Pass };
                    case ReqKind.Block:
                        if (cpu && e.Act == "block")
                        {
                            var c = r.Candidates.FirstOrDefault(o => Is(o as Card, e.Card));
                            if (c != null) { d.Pos++; return new Response { Picks = new List<object> { c } }; }
                        }
                        // A scripted no-block is consumed; otherwise the empty response declines
                        // to block.
                        if (cpu && e.Act == "noblock") d.Pos++;
                        return new Response();
                    case ReqKind.Choose:
                        if (cpu && e.Act == "pick")
                        {
                            if (r.Candidates.FirstOrDefault(o => Is(o as Card, e.Card)) is { } c)
                            { d.Pos++; return new Response { Picks = new List<object> { c } }; }
                        }
                        // Choices the script does not cover go to the AI, whereas unscripted
                        // yes/no questions are declined.
                        return d.ai.Decide(g, r);
                    case ReqKind.YesNo:
                        if (cpu && (e.Act == "yes" || e.Act == "no"))
                        {
                            d.Pos++;
                            return new Response { Yes = e.Act == "yes" };
                        }
                        // 台本にない質問には「いいえ」
                        return new Response { Yes = false };
                    default: return d.ai.Decide(g, r);
                }
            }
        }

        /// <summary>
        /// シミュレータ用の人間側：台本の答えをそのまま返す（本番UIの代わり）。
        /// </summary>
        class SimHuman : IAgent
        {
            readonly TutorialDirector d;
            public SimHuman(TutorialDirector d) => this.d = d;
            /// <summary>
            /// Trivial requests are answered before Before and Check, so they never consume or test
            /// a step: with no legal action it passes, and a forced single-candidate choice that is
            /// not a reveal, not cancelable and needs at least one pick takes that candidate.
            /// </summary>
            public Response Decide(Game g, Request r)
            {
                // できる手がなければパス、候補が1枚だけの必須の選択はそれを選ぶ
                if (r.Kind == ReqKind.Main && r.Actions.Count == 0) return new Response { Action = GameAction.Pass };
                if (r.Kind == ReqKind.Choose && r.Tag != "reveal" && !r.Cancelable && r.Candidates.Count == 1 && r.Min >= 1)
                    return new Response { Picks = new List<object> { r.Candidates[0] } };
                d.Before(g);
                var x = d.Answer(g, r);
                // Check runs on the scripted answer itself; a refusal means the script contradicts
                // its own check and is recorded as a desync.
                var why = d.Check(r, x);
                if (why != null) d.Desync("台本の答えが受け付けられない：" + why);
                return x;
            }
        }

        /// <summary>
        /// Fallback AI shared by Answer and the scripted CPU.
        /// </summary>
        readonly AiAgent ai = new AiAgent(7);
        IAgent cpu;
        /// <summary>
        /// Created on first use and reused, so every NewGame call without a CPU agent gets the same
        /// scripted agent.
        /// </summary>
        public IAgent Cpu => cpu ??= new CpuAgent(this);
    }
}
