/*
 * Part of the App MonoBehaviour that holds player-facing settings and stores the saved deck list
 * as a JSON array at DeckPath. It also has the machinery for command-line test runs. Want and Arg
 * read the process arguments to decide which checks run and with which values. PvStory drives a
 * story chapter and its duel through PvTalk while pvRec records video. The game-over and network
 * callbacks append results under autoTestDir and set autoGameOver, which the waiting loops poll.
 * The remaining static helpers build test games, place cards and register throwaway card
 * definitions directly in CardDB.All.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class App : MonoBehaviour
    {
        // ===== Data =====
        public List<DeckList> Saved = new List<DeckList>();
        public int Speed = 450;
        public bool AutoPassOpp = true;
        public bool AnimOn = true;
        public bool SoundOn = true;
        public bool Use3D = true;
        public bool ShowUnits = true;
        public string MyAvatar = "auto";
        public bool BgmOn = true;
        public int BgmLevel = 5;
        public int SeLevel = 6;
        /// <summary>
        /// Starts at -1, which is outside any valid list index.
        /// </summary>
        int selCpu = -1;
        public int ScreenSizeIndex = 1;

        int storySel = -1;
        public string CpuAvatar = "random";

        public static readonly string[] ShieldPickNames = { "選ぶ", "相手のシールドが増えてないならランダム", "ランダム" };

        static readonly Color BG = new Color(0.09f, 0.08f, 0.13f);

        /// <summary>画面設定用の一覧。第3要素が full=true のときはフルスクリーン。</summary>
        public static readonly (int w, int h, bool full, string label)[] ScreenSizes = {
            (1280, 720, false, "1280×720"),
            (1600, 900, false, "1600×900"),
            (1920, 1080, false, "1920×1080"),
            (2560, 1440, false, "2560×1440"),
            (0, 0, true, "フルスクリーン"),
        };

        public static readonly string[] FreeDuelStart = { "039", "037" };

        /// <summary>
        /// Each entry is (storyId, chapterId); the two unlock tables below use the reverse order
        /// (chapterId, storyId), so check which table you are editing.
        /// </summary>
        static readonly (string storyId, string chapterId)[] OpenOnlyAfter = {
            ("031", "ch8_alice"),
        };

        public static readonly string[] TrialLocked =
        {
            "031",
        };

        static readonly (string chapterId, string storyId)[] UnlockAfterClear =
        {
            ("ex1_flandre", "001"),
        };

        static readonly (string chapterId, string storyId)[] UnlockAfterClearTrial =
        {
            ("ch8_alice", "001"),
            ("ch8_alice", "045"),
        };

        /// <summary>
        /// TraceLoad appends to this as space-separated "what:ms" entries; being static, it keeps
        /// growing across App instances until something resets it.
        /// </summary>
        public static string LoadTrace = "";
        public static string LoadTrace0 = "";

        public static bool PrewarmFaces = true;

        public static string LastPrewarm = "";

        void LoadDecks()
        {
            // Cleared first, so a missing file leaves the list empty. If parsing fails partway,
            // the decks already added stay in the list.
            Saved.Clear();
            try
            {
                if (!File.Exists(DeckPath)) return;
                // The file must be a JSON array of objects; any other shape throws an
                // InvalidCastException, which the catch below only logs.
                foreach (Dictionary<string, object> d in (List<object>)Melranex.Json.Parse(File.ReadAllText(DeckPath)))
                    Saved.Add(DeckList.FromJson(d));
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
            }
        }

        public void SaveDecks()
        {
            // Either flag makes saving a silent no-op, so the in-memory Saved list can diverge
            // from the file.
            if (TestNoDeckSave || SaveData.ReadOnly) return;
            try
            {
                // Overwrites the whole file with every deck in Saved; there is no per-deck update.
                File.WriteAllText(DeckPath, Melranex.Json.Write(Saved.Select(d => (object)d.ToJson()).ToList()));
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
            }
        }

        public CardMaker ShowCardMaker(int cardId = 0)
        {
            // Init runs right after AddComponent so the screen is configured before its first
            // frame; the component is returned so callers such as Regen can drive it.
            var m = NewScreen("cardmaker", true).gameObject.AddComponent<CardMaker>();
            m.Init(this, cardId);
            return m;
        }

        public CardCreator ShowCardCreator(int cardId = 0)
        {
            var c = NewScreen("creator", true).gameObject.AddComponent<CardCreator>();
            c.Init(this, cardId);
            return c;
        }

        public void ShowDeckList(DeckList select = null)
        {
            NewScreen("decklist", true).gameObject.AddComponent<DeckListScreen>().Init(this, select);
        }

        public void ShowDeckEditor(DeckList d)
        {
            NewScreen("editor", true).gameObject.AddComponent<DeckEditor>().Init(this, d, false);
        }

        public void OnAutoTestNetProblem(string why)
        {
            File.AppendAllText(Path.Combine(autoTestDir, "result.txt"), "NETPROBLEM " + why + "\n");
            // Setting autoGameOver also ends PvStory's duel wait, so a network failure ends the
            // recording instead of waiting out the 900 s timeout.
            autoGameOver = true;
        }

        public void OnAutoTestGameOver(Game g)
        {
            string result = Path.Combine(autoTestDir, "result.txt");
            File.AppendAllText(result, string.Format("uiSteps={0} uiFallbacks={1} settle={2}\n",
                GameScreen3D.UiSteps, GameScreen3D.UiFallbacks, g.SettleTrace));
            // A null Winner is written as "draw", followed by every game log line.
            File.AppendAllText(result, string.Format("winner={0} turns={1}\n", g.Winner == null ? "draw" : g.Winner.Name, g.Turn)
                + string.Join("\n", g.LogLines) + "\n");
            autoGameOver = true;
            // The cast to object forces a reference comparison, so pvWon is true only when the
            // winner is the very first Players entry; PvStory reads it to pick the branch after
            // the duel.
            pvWon = g.Winner != null && (object)g.Winner == g.Players[0];
            // WriteAllLines replaces se_log.txt on each game over, while result.txt keeps
            // accumulating.
            File.WriteAllLines(Path.Combine(autoTestDir, "se_log.txt"), SFX.TestLog);
        }

        IEnumerator Shot(string name)
        {
            // Waiting for end of frame makes the capture include the fully rendered frame; the
            // trailing null yield gives one more frame before the caller resumes.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(autoTestDir, name + ".png"));
            yield return null;
        }

        IEnumerator Regen()
        {
            var m = ShowCardMaker(0);
            // One frame lets the new CardMaker finish starting up before the batch runs; the
            // application quits once the batch completes.
            yield return null;
            yield return StartCoroutine(m.BatchForTest());
            Application.Quit();
        }

        static bool Want(string item)
        {
            var args = Environment.GetCommandLineArgs();
            // "-only a,b" overrides every default below: an item runs only if it appears in the
            // trimmed comma list. For example, "-only story, pv" enables "pv" and disables "shop".
            // A trailing "-only" with no value falls through to the defaults.
            int i = Array.IndexOf(args, "-only");
            if (i >= 0 && i + 1 < args.Length)
                return args[i + 1].Split(',').Select(x => x.Trim()).Contains(item);

            // Shop, ticket and story checks are opt-in through their own flags.
            switch (item)
            {
                case "shop":
                case "ticket":
                    return args.Contains("-shop");
                case "story":
                    return args.Contains("-story");
            }

            string[] off =
            {
                "shopbg", "render",
                "pvphost", "pvpjoin", "pvproomhost", "pvproomjoin",
                "advice",
                "rebgm", "kwicon", "bomb", "newcards", "rumia", "orbs", "revealgrave", "shieldlight",
                "bubble", "brmulti", "frames", "endure", "newfx", "storyskip",
                "nodeck", "hina", "logclick", "menumarisa", "credits", "ufo", "altcost", "cpuai", "tut1",
                "storyfade", "tuted", "facetime", "storypic", "storylog", "opendraw", "opendraw_nowarm",
                "titlesky", "storymenu", "bgmnew", "lockse", "storyse", "story3", "duellines", "bounceopp",
                "oppopening", "brshow", "charaopen", "deckopen", "trialcheck", "savecheck", "secureimg",
                "lastword", "aifix", "uifix", "decklist", "shine", "richmenu", "cutin", "storyui", "fxmode",
                "civorder", "rushflav", "wraprule", "graze", "delayed", "altcond", "namehas", "toshield",
                "powdouble", "mask", "freeze2", "frzlabel", "prayer", "wamenu", "grazefx", "watalk",
                "spellfx", "fullattack", "uifix2", "prayerperf", "ch7", "fix1115", "fix1115b", "alicebgm",
                "tutvs", "trialunlock", "newgame", "nomission", "decktut", "declare", "packsay", "urholo",
                "cardgif", "vslogo", "toastlong", "optsave", "savedir", "soak", "stallwatch", "datadir",
                "facecost", "stagedface", "bgmstream", "deckops", "deckshot", "pv",
            };
            // Any item not named in the off list runs by default.
            return !off.Contains(item);
        }

        void PvLog(string s)
        {
            // Each line is prefixed with local time as HH:mm:ss.
            File.AppendAllText(Path.Combine(autoTestDir, "pv_log.txt"), string.Format("{0:HH:mm:ss} {1}\n", DateTime.Now, s));
        }

        static string Arg(string name, string def)
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            // Returns def when the flag is absent or is the last argument with no value after it.
            if (i < 0 || i + 1 >= args.Length) return def;
            return args[i + 1];
        }

        void PvBegin(string name)
        {
            pvRec.Begin(Path.Combine(pvDir, name + ".mp4"));
            PvLog("録画開始 " + name);
        }

        void PvEnd()
        {
            string msg = pvRec.End();
            // End may return null, in which case nothing is logged.
            if (msg != null) PvLog(msg);
        }

        /// <summary>
        /// Records up to three clips: the talk leading to the duel, the duel itself, and the talk
        /// that follows. The third clip uses the branch chosen by pvWon. A missing chapter is
        /// logged and nothing is recorded.
        /// </summary>
        IEnumerator PvStory(string chapterId, string num, string label, bool duel = true)
        {
            var ch = StoryData.Chapters.FirstOrDefault(c => c.Id == chapterId);
            if (ch == null)
            {
                PvLog("話が無い " + chapterId);
                yield break;
            }
            int duelAt = ch.Steps.FindIndex(s => s.Type == "duel");
            ShowStoryPlayer(ch, 0, null, ShowStory);
            PvBegin(num + "_" + label + "_会話");
            // The talk limit is 600 s when a duel follows, otherwise 180 s.
            yield return PvTalk(true, duel ? 600 : 180);
            PvEnd();
            // Stops after the first clip when no duel is wanted or the chapter has no "duel" step.
            if (!duel || duelAt < 0) yield break;

            // If the talk phase timed out before the game screen appeared, skipping the story is
            // what reaches the duel.
            if (FindObjectOfType<GameScreen3D>() == null)
            {
                var story = FindObjectOfType<StoryScreen>();
                if (story != null) story.TestSkip();
            }
            // Reset before waiting, so a flag left over from an earlier game cannot end this wait
            // at once.
            autoGameOver = false;
            PvBegin(num + "_" + label + "_デュエル");
            float t0 = Time.time;
            // Polls every half second for at most 900 s; the extra 7 s afterwards keeps the end of
            // the game in the clip.
            while (!autoGameOver && Time.time - t0 < 900f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(7f);
            PvEnd();
            PvLog(pvWon ? "デュエル：勝った" : "デュエル：負けた");

            // Resumes at the step after the duel with the outcome, so the recording follows the
            // win or loss branch.
            ShowStoryPlayer(ch, duelAt + 1, pvWon, ShowStory);
            PvBegin(num + "_" + label + "_" + (pvWon ? "勝利後" : "敗北後") + "の会話");
            yield return PvTalk(false, 240f);
            yield return new WaitForSeconds(1.5f);
            PvEnd();
        }

        IEnumerator PvTalk(bool stopAtDuel, float maxSec)
        {
            // Gives the story screen time to appear before the first line is timed.
            yield return new WaitForSeconds(1.8f);
            float t0 = Time.time;
            while (Time.time - t0 < maxSec)
            {
                // Looked up again on every line, because the screen can end or be replaced between
                // advances.
                var sp = FindObjectOfType<StoryScreen>();
                if (sp == null || sp.Ended || stopAtDuel && FindObjectOfType<GameScreen3D>() != null) break;
                string shown = sp.ShownText ?? "";
                // Reading time grows with line length and is clamped to 2.2–7 s. A 20-character
                // line waits 1.4 + 1.7 = 3.1 s, a 5-character line (1.825 s) is raised to 2.2 s,
                // and an 80-character line (8.2 s) is capped at 7 s.
                float wait = Mathf.Clamp(1.4f + 0.085f * shown.Length, 2.2f, 7f);
                float w0 = Time.time;
                while (Time.time - w0 < wait)
                {
                    yield return null;
                    if (stopAtDuel && FindObjectOfType<GameScreen3D>() != null) break;
                }
                // When the duel starts, the loop lingers 1 s so the transition is in the clip, and
                // never advances the story further.
                if (stopAtDuel && FindObjectOfType<GameScreen3D>() != null)
                {
                    yield return new WaitForSeconds(1f);
                    break;
                }
                if (sp == null) break;
                sp.TestAdvance();
                yield return null;
            }
        }

        static void BringToFront(Component overlay)
        {
            overlay.transform.SetAsLastSibling();
        }

        static void TraceLoad(string what, ref float prev)
        {
            float now = Time.realtimeSinceStartup;
            // Logs the milliseconds since prev with no decimals and moves prev forward, so
            // consecutive calls measure consecutive segments. With prev 1.0 and now 1.25, it
            // appends "what:250 ".
            LoadTrace += string.Format("{0}:{1:F0} ", what, (now - prev) * 1000f);
            prev = now;
        }

        void StartFirstChapter()
        {
            // Story data is loaded again here; with no chapters it falls back to the title screen.
            StoryData.Load(false);
            var chap = StoryData.Chapters.FirstOrDefault();
            if (chap == null) { ShowTitle(); return; }
            // タイトルから進めたストーリーは会話の終わりにタイトルへ戻す
            ShowStoryPlayer(chap, 0, null, ShowTitle);
        }

        static string ProgressBar(int v)
        {
            // v filled squares followed by 10 − v empty ones, so 3 gives 3 filled and 7 empty. A v
            // outside 0–10 makes a negative count, and the string constructor throws.
            return new string('■', v) + new string('□', 10 - v);
        }

        static string IllegalPrizeLine()
        {
            return "違法デッキの賞金：" + GameRules.RateText(GameRules.IllegalPrizeRate);
        }

        static Melranex.Card PickSampleCard(string rarity, bool spell, Melranex.Player p)
        {
            // Prefers the lowest-id card of the requested kind and rarity that has an
            // illustration. Otherwise it takes any card of that kind, and First throws if none
            // exists.
            var c = Melranex.CardDB.All.Values
                .Where(x => (x.Type == CardType.Spell) == spell
                    && Melranex.CustomCards.LookRarity(x) == rarity && CardArt.IllustPath(x.Id) != null)
                .OrderBy(x => x.Id).FirstOrDefault()
                ?? Melranex.CardDB.All.Values.First(x => (x.Type == CardType.Spell) == spell);
            // The card is created in Zone.None and is not placed in any game zone.
            return new Melranex.Card(c, p) { Zone = Melranex.Zone.None };
        }

        static void Check(bool c, string label, StringBuilder log, ref bool ok)
        {
            log.Append(c ? "OK " : "NG ").Append(label).Append('\n');
            // Once any check fails, ok stays false for the rest of the run.
            ok = ok && c;
        }

        string ReadDeckFile()
        {
            // A missing file reads as an empty string rather than throwing.
            return File.Exists(DeckPath) ? File.ReadAllText(DeckPath) : "";
        }

        /// <summary>文字の Button（子に Text を持つもの）。</summary>
        static Button FindButton(string text)
        {
            // Only buttons active in the hierarchy match, but their Text children are searched
            // even when inactive. Returns null when nothing matches; with several matches, the one
            // returned depends on FindObjectsOfType order.
            return FindObjectsOfType<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy
                && b.GetComponentsInChildren<Text>(true).Any(t => t.text == text));
        }

        static Game NewTestGame(DeckList deck)
        {
            // Both players use the same deck and AI agents.
            var g = new Game("A", new AiAgent(1, null), deck.Cards, "B", new AiAgent(2, null), deck.Cards, 7, true);
            // Turn, phase and active player are set directly so attack scenarios can start without
            // playing earlier turns.
            g.Turn = 5; g.Phase = Phase.Attack;
            g.Active = g.Players[0];
            return g;
        }
        static Melranex.Card PutCard(Game afG, Melranex.Player afP, int afId, Melranex.Zone afZ)
        {
            // Created in Zone.None so MoveTo performs the actual placement. SummonTurn −5 lies
            // well before the test game's turn 5.
            var c = new Melranex.Card(Melranex.CardDB.Get(afId), afP) { Zone = Melranex.Zone.None };
            afG.MoveTo(c, afZ, false); c.SummonTurn = -5;
            return c;
        }
        static void AddShields(Game afG, Melranex.Player afP, int afN)
        {
            // Adds afN copies of card id 1038; zero or a negative count adds nothing.
            for (int i = 0; i < afN; i++) PutCard(afG, afP, 1038, Melranex.Zone.Shield);
        }
        static GameAction AttackAction(Melranex.Card afC, object afT)
        {
            return new GameAction { Kind = ActionKind.Attack, Card = afC, Target = afT };
        }

        static int CountImages(string dir)
        {
            if (!Directory.Exists(dir)) return 0;
            // Searches subfolders too, and matches .png, .jpg and .jpeg case-insensitively; a
            // missing folder counts 0.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Count(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));
        }
        static int CountSbi(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.sbi", SearchOption.AllDirectories).Length : 0;
        }

        static string JoinAvatarNames(IEnumerable<string> ids)
        {
            // Each id goes through Avatars.DisplayName, and the names are joined with "・".
            return string.Join("・", ids.Select(Avatars.DisplayName));
        }

        static void AppendLine(string s, string outTxt)
        {
            File.AppendAllText(outTxt, s + "\n");
        }

        static void CheckToFile(bool c, string label, string outTxt, ref bool allOk)
        {
            // File counterpart of Check: each call opens the file and appends one line.
            AppendLine((c ? "OK " : "NG ") + label, outTxt);
            allOk = allOk && c;
        }

        static Melranex.Card PlaceCard(Melranex.Game game, Melranex.CardDef d, Melranex.Player p, Melranex.Zone z)
        {
            var c = new Melranex.Card(d, p) { Zone = Melranex.Zone.None };
            // Unlike PutCard, leaves SummonTurn at whatever the new Card sets.
            game.MoveTo(c, z, false);
            return c;
        }

        static Melranex.CardDef MakeWaterCreature(int id, string main, System.Action<Melranex.CardDef> setup)
        {
            var d = Melranex.CustomCards.NewDef(id);
            d.Type = Melranex.CardType.Creature;
            d.Cost = 3; d.Civ = Melranex.Civ.Water; d.Power = 3000;
            d.Custom.Sub = "確認用"; d.Custom.Main = main; d.Custom.AutoPower = false;
            // setup runs after the defaults (cost 3, Water, 3000 power) and before Refresh, so it
            // can override any of them. The definition then replaces any existing one at id in
            // CardDB.All, and Assets3D is invalidated for that id.
            setup(d);
            Melranex.CustomCards.Refresh(d);
            Melranex.CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Melranex.CardDef MakeFireCreature(int id, string main, int power, System.Action<Melranex.CardDef> setup)
        {
            var d = Melranex.CustomCards.NewDef(id);
            d.Type = Melranex.CardType.Creature;
            d.Cost = 3; d.Civ = Melranex.Civ.Fire; d.Power = power;
            d.Custom.Sub = "確認用"; d.Custom.Main = main; d.Custom.AutoPower = false;
            setup(d);
            Melranex.CustomCards.Refresh(d);
            Melranex.CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Melranex.CardDef MakeSpell(int id, Melranex.Civ civ, string main, string effect)
        {
            var d = Melranex.CustomCards.NewDef(id);
            d.Type = Melranex.CardType.Spell;
            d.Cost = 2; d.Civ = civ;
            d.Custom.Main = main; d.Custom.AutoPower = false;
            // Adds a single "spell"-event ability that asks the caster to choose one card of any
            // type they own.
            d.Custom.Autos.Add(new Melranex.AutoAbility
            {
                Event = "spell", Effect = effect,
                Sel = new Melranex.Sel { Mode = "choose", Owner = "me", Count = 1, Type = "any" },
            });
            Melranex.CustomCards.Refresh(d);
            Melranex.CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Melranex.CardDef MakeLightCard(int id, Melranex.CardType type, string sub, string main, System.Action<Melranex.CardDef> setup)
        {
            var d = Melranex.CustomCards.NewDef(id);
            d.Type = type;
            d.Cost = 3; d.Civ = Melranex.Civ.Light; d.Power = 3000;
            d.Custom.Sub = sub; d.Custom.Main = main; d.Custom.AutoPower = false;
            setup(d);
            Melranex.CustomCards.Refresh(d);
            Melranex.CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Melranex.CardDef MakeDarknessCard(int id, Melranex.CardType type, string main, System.Action<Melranex.CardDef> setup)
        {
            var d = Melranex.CustomCards.NewDef(id);
            d.Type = type;
            d.Cost = 3; d.Civ = Melranex.Civ.Darkness; d.Power = 3000;
            // Spells get an empty Sub text; other types get the same label the creature builders
            // use.
            d.Custom.Sub = type == Melranex.CardType.Spell ? "" : "確認用"; d.Custom.Main = main; d.Custom.AutoPower = false;
            setup(d);
            Melranex.CustomCards.Refresh(d);
            Melranex.CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }

        static Melranex.CardDef MakeGrazeCreature(int id, string main, int power, bool graze)
        {
            var d = Melranex.CustomCards.NewDef(id);
            d.Type = Melranex.CardType.Creature;
            d.Cost = 3; d.Civ = Melranex.Civ.Water; d.Power = power;
            d.Custom.Sub = "確認用"; d.Custom.Main = main; d.Custom.AutoPower = false;
            // The keyword is added only when graze is true; there is no setup callback, so
            // everything else keeps the defaults.
            if (graze) d.Keywords.Add("グレイズ");
            Melranex.CustomCards.Refresh(d);
            Melranex.CardDB.All[id] = d;
            Assets3D.Invalidate(id);
            return d;
        }
    }
}
