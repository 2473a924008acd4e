/*
 * Helpers for automated test runs. They build custom test card definitions and register them in
 * CardDB, place cards into zones of a Game, and click UI buttons found by their label text. They
 * also write OK/NG lines to per-suite report files, summarise frame times, compare textures, and
 * take screenshot sequences. The static helpers get their game, player and report path from a
 * state struct passed by ref, so the caller must fill that struct first. The nested agents answer
 * game requests in fixed ways and record what they were asked.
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
    public partial class App : MonoBehaviour
    {
        /// <summary>カード定義を作って登録（「確認用」カスタムカード）</summary>
        internal static CardDef MakeFireCard(int id, CardType type, string main, Action<CardDef> setup)
        {
            // Cost 3, Fire and power 3000 are only defaults, because setup runs after them and may
            // overwrite any field. Refresh then runs on the finished definition, and the write
            // into CardDB.All replaces any definition that already has this id.
            var d = CustomCards.NewDef(id);
            d.Type = type;
            d.Cost = 3;
            d.Civ = Civ.Fire;
            d.Power = 3000;
            d.Custom.Sub = "確認用";
            d.Custom.Main = main;
            d.Custom.AutoPower = false;
            setup(d);
            CustomCards.Refresh(d);
            CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Card PlaceManaCard(CardDef d, Player p, Zone z, ref ManaPayState a)
        {
            // The card starts in Zone.None and reaches z through the game's MoveTo rather than by
            // setting Zone directly.
            var c = new Card(d, p) { Zone = Zone.None };
            a.game.MoveTo(c, z);
            return c;
        }

        /// <summary>文明の読み：マルチは「火水」のように2つ続ける</summary>
        internal static string CivLabel(CardDef d)
        {
            // IsMulti is expected to imply that Civ2 has a value; if it has none, Civ2.Value
            // throws. The result is the two civilization names concatenated, first civ first.
            return d.IsMulti ? Names.Civ(d.Civ) + Names.Civ(d.Civ2.Value) : Names.Civ(d.Civ);
        }

        /// <summary>ColorOrder の昇順に並んでいるか</summary>
        internal static bool IsColorOrdered(List<CardDef> l)
        {
            // Equal neighbours count as ordered, and an empty or one-element list returns true.
            // For example, ColorOrder 1,1,3 passes, but 2,1 fails at i = 1.
            for (var i = 1; i < l.Count; i++) if (l[i].ColorOrder < l[i - 1].ColorOrder) return false;
            return true;
        }

        /// <summary>
        /// File.AppendAllText creates result.txt in autoTestDir if it does not exist yet.
        /// </summary>
        void AppendResult(string s) { File.AppendAllText(Path.Combine(autoTestDir, "result.txt"), s + "\n"); }

        bool ClickButton(string l)
        {
            // Only the first Text found under each button is compared, unlike NthButtonWithText,
            // which checks every Text. If several buttons share the label, which one is clicked
            // depends on FindObjectsOfType order.
            var b = FindObjectsOfType<Button>().FirstOrDefault(x => x.GetComponentInChildren<Text>()?.text == l);
            if (b == null) { AppendResult("NO_BUTTON " + l); return false; }
            b.onClick.Invoke();
            return true;
        }

        internal static bool IsCardOwnerEvent(GameEvent ev)
        {
            // True when the event has no card, when its text is exactly "multi", or when its
            // player is the card's owner. An event with a card but a null P is false unless the
            // text is "multi".
            return ev.C == null || ev.Text == "multi" || (ev.P != null && ev.P == ev.C.Owner);
        }

        IEnumerator ShotsAtTimes(string name, float[] at)
        {
            // The entries in at are times measured from the start, so each wait is the gap to the
            // previous entry. For example, {0.5, 1.2} waits 0.5s and then 0.7s, taking shots
            // suffixed a and b. The times are expected in ascending order.
            var prev = 0f;
            for (var i = 0; i < at.Length; i++)
            {
                yield return new WaitForSeconds(at[i] - prev);
                prev = at[i];
                yield return Shot(string.Format("72_{0}_{1}", name, (char)('a' + i)));
            }
        }

        internal static string FrameTimeSummary(List<float> d)
        {
            // Sorting ascending makes Last the maximum. For example, {0.016, 0.040} gives "2コマ
            // 平均28.0ms 最大40ms 34ms超1".
            var s = d.OrderBy(x => x).ToList();
            if (s.Count == 0) return "なし";
            return string.Format("{0}コマ 平均{1:F1}ms 最大{2:F0}ms 34ms超{3}",
                s.Count, s.Average() * 1000f, s.Last() * 1000f, s.Count(x => x > 0.034f));
        }

        internal static List<AudioSource> PlayingAudioSources()
        {
            // Counts only sources that are playing right now and have a clip assigned.
            return FindObjectsOfType<AudioSource>().Where(a => a.isPlaying && a.clip != null).ToList();
        }

        internal static double TextureDiff(Texture2D a, Texture2D b)
        {
            // 999.0 is returned for a missing texture or a size mismatch. Real results stay within
            // the 0–255 range of a single channel.
            if (a == null || b == null || a.width != b.width || a.height != b.height) return 999.0;
            var p = a.GetPixels32(); var q = b.GetPixels32();
            double d = 0;
            // Only every 7th pixel is sampled. The summed absolute RGBA differences are divided by
            // about the number of samples and then by 4 channels. For example, with 14 pixels,
            // samples 0 and 7 each differing by 10 in red give 20 / 2 / 4 = 2.5.
            for (var i = 0; i < p.Length; i += 7)
                d += Math.Abs(p[i].r - q[i].r) + Math.Abs(p[i].g - q[i].g) + Math.Abs(p[i].b - q[i].b) + Math.Abs(p[i].a - q[i].a);
            return d / (p.Length / 7.0) / 4.0;
        }

        internal static string FrameTimeReport(string label, List<float> dts)
        {
            // The percentile index is (int)(Count * 0.95). It stays inside the list for any
            // non-empty list: 100 frames use index 95, and 10 frames use index 9, which is the
            // maximum. The last field lists the 8 longest frames, longest first.
            var s = dts.OrderBy(x => x).ToList();
            if (s.Count == 0) return label + " none";
            return string.Format("{0}: {1}フレーム 平均{2:F2}ms 95%{3:F2}ms 最大{4:F1}ms　34ms超 {5}・50ms超 {6}・100ms超 {7}　長い順 {8}",
                label, s.Count, s.Average() * 1000f, s[(int)(s.Count * 0.95f)] * 1000f, s.Last() * 1000f,
                s.Count(x => x > 0.034f), s.Count(x => x > 0.050f), s.Count(x => x > 0.100f),
                string.Join(",", s.AsEnumerable().Reverse().Take(8).Select(x => (x * 1000f).ToString("F0"))));
        }

        static void RecordRulesCheck(bool c, string label, ref RulesState a)
        {
            // The report line is written before the flag update, so a failing check is still
            // logged.
            System.IO.File.AppendAllText(a.rulesReport, (c ? "OK " : "NG ") + label + "\n");
            // Once any check fails, rulesPassed stays false for the rest of the run.
            a.rulesPassed &= c;
        }

        internal static bool HasNoAbilities(CardDef d)
        {
            // A definition with no Custom part counts as having no abilities.
            return d.Custom == null || (d.Custom.Autos.Count == 0 && d.Custom.Statics.Count == 0);
        }

        static Game NewFullAttackGame(ref RulesState a)
        {
            // Both players get a 40-card deck of copies of a.one. The game is preset to turn 5 in
            // the attack phase with the first player active.
            var g = new Game("A", new AiAgent(1), Enumerable.Repeat(a.one.Id, 40).ToList(),
                              "B", new AiAgent(2), Enumerable.Repeat(a.one.Id, 40).ToList(), 7, false)
                    { Turn = 5, Phase = Phase.Attack };
            g.Active = g.Players[0];
            return g;
        }

        internal static Card PlaceReadyCard(Game fg, Player fp, CardDef fd, Zone fz)
        {
            var c = new Card(fd, fp) { Zone = Zone.None };
            fg.MoveTo(c, fz);
            // SummonTurn is set to a turn before any turn the game can be on, so the card does not
            // count as summoned this turn.
            c.SummonTurn = -5;
            return c;
        }

        static void AddTestShields(Game fg, Player fp, int n, ref RulesState a)
        {
            // Each shield is a copy of a.one placed through PlaceReadyCard. An n of zero or less
            // adds none.
            for (var i = 0; i < n; i++) PlaceReadyCard(fg, fp, a.one, Zone.Shield);
        }

        internal static Request FullAttackRequest(Game fg, Player fp)
        {
            // There is one Attack action per untapped battle-zone card, each aimed at the opposing
            // player. No Pass action is added, so the list is empty when every attacker is tapped.
            return new Request
            {
                Kind = ReqKind.Main,
                Player = fp,
                Actions = fp.Battle.Where(c => !c.Tapped)
                            .Select(c => new GameAction { Kind = ActionKind.Attack, Card = c, Target = fg.Opp(fp) }).ToList(),
            };
        }

        static bool ClickStartButton(string label, ref StartState a)
        {
            // The lookup is the same as in ClickButton, but successful clicks are also logged, as
            // CLICK lines in the start report.
            var b = FindObjectsOfType<Button>().FirstOrDefault(x => x.GetComponentInChildren<Text>()?.text == label);
            File.AppendAllText(a.startReport, (b != null ? "CLICK " : "NO_BUTTON ") + label + "\n");
            if (b == null) return false;
            b.onClick.Invoke();
            return true;
        }

        static bool ClickVersusButton(string label, ref VersusState a)
        {
            // This is the same as ClickStartButton but writes to the versus report.
            var b = FindObjectsOfType<Button>().FirstOrDefault(x => x.GetComponentInChildren<Text>()?.text == label);
            File.AppendAllText(a.versusReport, (b != null ? "CLICK " : "NO_BUTTON ") + label + "\n");
            if (b == null) return false;
            b.onClick.Invoke();
            return true;
        }

        bool ClickDuelButton(string label)
        {
            // This is the same as ClickButton, with the result.txt write done inline.
            var b = FindObjectsOfType<Button>().FirstOrDefault(x => x.GetComponentInChildren<Text>()?.text == label);
            if (b == null) { File.AppendAllText(Path.Combine(autoTestDir, "result.txt"), "NO_BUTTON " + label + "\n"); return false; }
            b.onClick.Invoke();
            return true;
        }

        IEnumerator ShotsAfterWaits(string name, float[] waits)
        {
            for (int i = 0; i < waits.Length; i++)
            {
                // Unlike ShotsAtTimes, each entry is a separate wait. For example, {0.5, 1.2} waits 0.5s
                // and then another 1.2s.
                yield return new WaitForSeconds(waits[i]);
                // Shots here use the 26_ prefix, while ShotsAtTimes uses 72_.
                yield return Shot(string.Format("26_{0}_{1}", name, (char)('a' + i)));
            }
        }

        /// <summary>最初の2フレームを落とし、残りの平均・95%・最大</summary>
        internal static string SteadyFrameStats(string label, List<float> frameTimes)
        {
            // The first two values are dropped in recorded order before sorting. For example, 5
            // values leave 3, and the p95 index (int)(2.85) = 2 is the maximum. Unlike
            // FrameTimeReport, each line ends with a newline.
            var s = frameTimes.Skip(2).OrderBy(x => x).ToList();
            if (s.Count == 0) return label + " none\n";
            return string.Format("{0} frames={1} avg={2:F1}ms p95={3:F1}ms max={4:F1}ms\n",
                label, s.Count, s.Average() * 1000f, s[(int)(s.Count * 0.95f)] * 1000f, s.Last() * 1000f);
        }

        static void RecordDecksCheck(bool ok, string label, ref DecksState a)
        {
            // This only writes the line. Unlike RecordRulesCheck, no pass flag is changed.
            File.AppendAllText(a.decksReport, (ok ? "OK " : "NG ") + label + "\n");
        }

        static void RecordShopCheck(bool ok, string label, ref ShopState a)
        {
            // Shop, save and options checks use the same OK/NG line format, each in its own
            // report, and none of them changes a pass flag.
            File.AppendAllText(a.shopReport, (ok ? "OK " : "NG ") + label + "\n");
        }

        static void RecordSaveCheck(bool ok, string label, ref SaveCheckState a)
        {
            File.AppendAllText(a.saveReport, (ok ? "OK " : "NG ") + label + "\n");
        }

        static void RecordOptionsCheck(bool ok, string label, ref OptionsState a)
        {
            File.AppendAllText(a.optionsReport, (ok ? "OK " : "NG ") + label + "\n");
        }

        /// <summary>同じ文言のボタンのうち上から n 番目</summary>
        internal static Button NthButtonWithText(string label, int nth)
        {
            // Sorting by negative world y puts the highest button first. nth is zero-based, and
            // null is returned when fewer than nth + 1 buttons match. A button matches if any of
            // its Text children equals the label.
            return FindObjectsOfType<Button>()
                   .Where(b => b.GetComponentsInChildren<Text>().Any(t => t.text == label))
                   .OrderBy(b => -b.transform.position.y)
                   .Skip(nth).FirstOrDefault();
        }

        bool IsSpeedButton(Button b)
        {
            // A button matches when any of its Text children equals SpeedName() at the time of the
            // call.
            return b.GetComponentsInChildren<Text>().Any(t => t.text == SpeedName());
        }

        static bool IsAvatarOpen(string av, bool trial, string[] clearedIds, ref StoryState a)
        {
            // The call passes OpenRule a first predicate that rejects everything, and an element
            // predicate that accepts c when c.Id is in clearedIds.
            return OpenRule(av, trial, _ => false, a.chs, c => clearedIds.Contains(c.Id));
        }

        static void RecordStoryCheck(bool ok, string label, ref StoryState a)
        {
            File.AppendAllText(a.storyReport, (ok ? "OK " : "NG ") + label + "\n");
        }

        static Card PlaceAttacker(CardDef d, ref FullAttackState a)
        {
            // Attackers are always owned by a.me and go straight into the battle zone.
            var c = new Card(d, a.me) { Zone = Zone.None };
            a.game.MoveTo(c, Zone.Battle);
            return c;
        }

        internal static int CountCharismaLabels()
        {
            // A label is counted only if it is active in the hierarchy, its text starts with
            // "カリスマ", and its direct parent is named "charisma".
            return FindObjectsOfType<Text>().Count(t => t.text.StartsWith("カリスマ")
                && t.transform.parent != null && t.transform.parent.name == "charisma"
                && t.gameObject.activeInHierarchy);
        }

        internal static Rect WorldCornerRect(RectTransform rt)
        {
            // GetWorldCorners fills the corners bottom-left, top-left, top-right, bottom-right. So
            // c[0] and c[2] are opposite corners, giving the position and size.
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }

        static void RecordCardTextCheck(bool c, string what, ref CardTextState a)
        {
            // The result is appended to a.log rather than a file. Once any check fails, a.ok stays
            // false.
            a.log.AppendLine((c ? "OK " : "NG ") + what);
            if (!c) a.ok = false;
        }

        static void WriteCreatorLog(string s, ref CreatorState a)
        {
            File.AppendAllText(a.outTxt, s + "\n");
        }

        internal static CardDef MakeWaterCard(int id, CardType type, string main, int power, int cost, Action<CardDef> setup)
        {
            // Unlike MakeFireCard, power and cost come from the caller. setup can still override
            // them.
            var d = CustomCards.NewDef(id);
            d.Type = type;
            d.Cost = cost;
            d.Civ = Civ.Water;
            d.Power = power;
            d.Custom.Sub = "確認用";
            d.Custom.Main = main;
            d.Custom.AutoPower = false;
            setup(d);
            CustomCards.Refresh(d);
            CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Card PlaceAiTestCard(CardDef d, Player p, Zone z, ref AiValueState a)
        {
            var c = new Card(d, p) { Zone = Zone.None };
            a.game.MoveTo(c, z);
            // As in PlaceReadyCard, the early SummonTurn keeps the card from counting as summoned
            // this turn.
            c.SummonTurn = -5;
            return c;
        }

        static double EvalAiValue(Card sp, ref AiValueState a)
        {
            // The card's own Ai delegate is evaluated in a fresh Ctx built from the state's game
            // and player, and that score is returned.
            return sp.Script.Ai.Invoke(new Ctx(a.game, a.me, sp));
        }

        static void WriteMakerLog(string s, ref MakerState a)
        {
            File.AppendAllText(a.outTxt, s + "\n");
        }

        internal static CardDef MakeLightCardCost7(int id, CardType type, string main, Action<CardDef> setup)
        {
            var d = CustomCards.NewDef(id);
            d.Type = type;
            // Defaults are cost 7, Light and power 3000, all of which setup may overwrite.
            d.Cost = 7;
            d.Civ = Civ.Light;
            d.Power = 3000;
            d.Custom.Sub = "確認用";
            d.Custom.Main = main;
            d.Custom.AutoPower = false;
            setup(d);
            CustomCards.Refresh(d);
            CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        internal static CardDef MakeCheapCardA(int id, CardType type, Civ civ, string main, Action<CardDef> setup)
        {
            // Defaults are cost 1 and power 2000, with the civilization taken from the caller.
            // MakeCheapCardB builds definitions the same way.
            var d = CustomCards.NewDef(id);
            d.Type = type;
            d.Cost = 1; d.Civ = civ; d.Power = 2000;
            d.Custom.Sub = "確認用";
            d.Custom.Main = main;
            d.Custom.AutoPower = false;
            setup(d);
            CustomCards.Refresh(d);
            CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Card PlaceMyCard(CardDef d, Zone z, ref HandCardState a)
        {
            var c = new Card(d, a.me) { Zone = Zone.None };
            a.game.MoveTo(c, z);
            return c;
        }

        static void WriteRulesLog(string s, ref RulesLogState a)
        {
            File.AppendAllText(a.outTxt, s + "\n");
        }

        internal static CardDef MakeCheapCardB(int id, CardType type, Civ civ, string main, Action<CardDef> setup)
        {
            var d = CustomCards.NewDef(id);
            d.Type = type;
            d.Cost = 1; d.Civ = civ; d.Power = 2000;
            d.Custom.Sub = "確認用";
            d.Custom.Main = main;
            d.Custom.AutoPower = false;
            setup(d);
            CustomCards.Refresh(d);
            CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Card PlaceBarrierCard(CardDef d, Player p, Zone z, ref BarrierState a)
        {
            var c = new Card(d, p) { Zone = Zone.None };
            a.game.MoveTo(c, z);
            return c;
        }

        static Card PlaceGraveCard(CardDef d, Player p, Zone z, ref GraveState a)
        {
            var c = new Card(d, p) { Zone = Zone.None };
            a.game.MoveTo(c, z);
            return c;
        }

        /// <summary>2桁固定の連番</summary>
        static string NextPvNumber(ref PvState a)
        {
            // The post-increment returns the current number and then advances it. The format pads
            // to two digits, so 3 gives "03", while 100 stays "100".
            return (a.no++).ToString("00");
        }

        /// <summary>レアリティの強さ</summary>
        internal static int RarityStrength(CardDef c)
        {
            // A null rarity is treated as empty and scores 0, as does any unlisted value. Matching
            // is exact and case-sensitive.
            switch (c.Rarity ?? "")
            {
                case "BR": return 4;
                case "SSR": return 3;
                case "SR": return 2;
                case "R": return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// A plain holder for option values. It has no behaviour of its own.
        /// </summary>
        class OptSnap
        {
            public int Speed, BgmLevel, SeLevel, ScreenSize, ShieldPick;
            public bool Anim, Units, Sound, Bgm;
        }

        /// <summary>
        /// For yes/no requests it counts the question, keeps the prompt and answers with Yes. For
        /// any other request it passes and picks the first Min candidates, or none when Min is
        /// negative.
        /// </summary>
        class AnswerAgent : IAgent
        {
            public bool Yes;
            public int Asked;
            public string LastPrompt;

            public Response Decide(Game g, Request r)
            {
                if (r.Kind == ReqKind.YesNo)
                {
                    Asked++;
                    LastPrompt = r.Prompt;
                    return new Response { Yes = Yes };
                }
                return new Response { Picks = r.Candidates.Take(Math.Max(0, r.Min)).ToList(), Action = GameAction.Pass };
            }
        }

        class PickFirstAgent : IAgent
        {
            public int LastMax;

            public Response Decide(Game g, Request r)
            {
                if (r.Kind == ReqKind.Choose) LastMax = r.Max;
                // Math.Max(1, Math.Min(r.Max, 1)) is always 1, so at most the first candidate is
                // picked. The answer is always yes, and LastMax records only the Max of Choose
                // requests.
                return new Response { Yes = true, Picks = r.Candidates.Take(Math.Max(1, Math.Min(r.Max, 1))).ToList(), Action = GameAction.Pass };
            }
        }

        class PromptRecorder : IAgent
        {
            /// <summary>
            /// Choose requests with a non-empty prompt are recorded before being forwarded
            /// unchanged to the wrapped agent, whose response is returned as is.
            /// </summary>
            readonly IAgent inner;
            public readonly List<string> Prompts = new List<string>();
            public PromptRecorder(IAgent inner) { this.inner = inner; }
            public Response Decide(Game g, Request r)
            {
                if (r.Kind == ReqKind.Choose && !string.IsNullOrEmpty(r.Prompt)) Prompts.Add(r.Prompt);
                return inner.Decide(g, r);
            }
        }
    }
}
