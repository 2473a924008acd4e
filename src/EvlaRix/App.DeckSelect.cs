/*
 * Builds the free duel screen and starts a game from it. ShowDeckSelect lays out a panel of CPU
 * decks, taken from story decks whose owner is open for free duel, a panel of the player's decks,
 * and a bottom tile whose start button calls StartFreeDuel. StartFreeDuel checks the player's
 * deck, picks the CPU deck and calls StartGame, or writes the reason into a notice label.
 * StartGameLoading shows a loading overlay, prepares card faces, builds GameScreen3D step by step
 * while its start is held, fades the overlay and only then calls BeginGame. The shared loadSeq
 * counter lets a newer load make an older one stop at its next check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class App : MonoBehaviour
    {
        // フリーデュエル：左で対戦相手（CPU）、右で自分のキャラとデッキを選び、下の「デュエル開始」で始める
        public void ShowDeckSelect()
        {
            var root = NewScreen("deckSelect", true);
            DeckEditor.Background(root);
            DeckEditor.TopBand(root, "フリーデュエル", ShowTitle);
            StoryData.Load(false);
            // 相手のデッキは、持ち主のキャラクターがフリーデュエルで戦えるストーリーのデッキ
            var cpuDecks = StoryData.Decks.Where(d => Avatars.OfDeck(d) != null && FreeDuelOpen(Avatars.OfDeck(d))).ToList();
            var myDecks = AllDecks();
            // An out-of-range selection, for example after a deck was deleted, falls back to the
            // first deck.
            if (selMine < 0 || selMine >= myDecks.Count) selMine = 0;
            SidePanel(root, true, 0.015f, 0.25f, 0.495f, 0.915f, cpuDecks);
            SidePanel(root, false, 0.505f, 0.25f, 0.985f, 0.915f, myDecks);

            // 下の帯：見出し → カードの飾り → 開始ボタン
            var tile = U.Rect("duelTile", root);
            U.Anchor(tile, 0.015f, 0.015f, 0.985f, 0.235f, 6);
            var tileBg = DeckEditor.GlassPanel(tile, "tileBg");
            U.Stretch(tileBg.rectTransform);
            var title = U.Label(tile, "CPU とデュエル\n<size=22>左で相手、右で自分のデッキを選んでください</size>", 40, DeckEditor.Ink, TextAnchor.MiddleLeft, false, 8);
            title.font = CardArt.Mincho; title.fontStyle = FontStyle.Bold;
            U.Anchor(title.rectTransform, 0f, 0f, 0.42f, 1f, 0);
            title.rectTransform.offsetMin = new Vector2(36, 0);
            DuelTileCards(tile);
            // notice is still null when the lambda is created, but the lambda reads the variable
            // at click time, after the assignment below.
            Text notice = null;
            var start = DeckEditor.SkyBtn(tile, "デュエル開始", () => StartFreeDuel(myDecks, cpuDecks, notice), 380, 110, 40, new Color(1f, 0.7f, 0.2f));
            var sr = start.GetComponent<RectTransform>();
            sr.anchorMin = sr.anchorMax = new Vector2(0.56f, 0.56f);
            sr.anchoredPosition = Vector2.zero;
            notice = U.Label(tile, "", 20, new Color(0.75f, 0.15f, 0.12f), TextAnchor.MiddleCenter, true, 12);
            notice.font = DeckEditor.FontDB;
            U.Anchor(notice.rectTransform, 0.36f, 0f, 0.76f, 0.22f, 0);
        }

        // 選んだデッキで始める。自分のデッキが組み方の決まりに合わなければ理由を出して始めない
        void StartFreeDuel(List<DeckList> myDecks, List<DeckList> cpuDecks, Text notice)
        {
            if (myDecks.Count == 0) { notice.text = "デッキがありません。「デッキ構築」でデッキを作ってください"; return; }
            // The index is clamped again, since the deck list may have changed since the screen
            // was built.
            var mine = myDecks[Mathf.Clamp(selMine, 0, myDecks.Count - 1)];
            var prob = mine.Validate();
            if (prob != null) { notice.text = "⚠ " + mine.Name + "：" + prob; return; }
            string cpuAv = CpuAvatar;
            // おまかせは、組み方の決まりに合う相手のデッキから1つ（合うものが無ければ全部から）
            var pool = cpuAv == "random" ? cpuDecks.Where(d => d.Validate() == null).ToList() : cpuDecks.Where(d => Avatars.OfDeck(d) == cpuAv).ToList();
            // If no CPU deck validates, random mode still draws from all of them.
            if (cpuAv == "random" && pool.Count == 0) pool = cpuDecks;
            if (pool.Count == 0) { notice.text = "対戦できる相手がいません"; return; }
            // selCpu indexes into the chosen avatar's own decks, and clamping keeps it inside the
            // pool.
            var cpu = cpuAv == "random" ? pool[UnityEngine.Random.Range(0, pool.Count)] : pool[Mathf.Clamp(selCpu, 0, pool.Count - 1)];
            // Random mode takes the avatar from the deck it drew, so StartGame never receives
            // "random".
            if (cpuAv == "random") cpuAv = Avatars.OfDeck(cpu);
            StartGame(mine, cpu, MyAvatar, cpuAv);
        }

        // 対戦の読み込み：祈祷の幕を出し、カードの絵を先に用意し、対戦画面を組んでから幕を消して始める
        IEnumerator StartGameLoading(DeckList mine, DeckList cpu, string myAv, string cpuAv, Action<bool> onStoryEnd, TutorialScript tutorial)
        {
            // A newer start (e.g. "もう一度" pressed again) makes this one stop at its next check.
            int seq = ++loadSeq;
            // prev marks the end of the last traced stage, so TraceLoad can record each stage's
            // time.
            float t0 = Time.realtimeSinceStartup, prev = t0;
            LoadTrace = "";
            var ov = U.Rect("loading", canvasRoot);
            U.Stretch(ov);
            var (bar, pct) = PrayerLoading.Build(ov, true);
            BringToFront(ov);
            // The bar and the percent text are clamped to 0–1, for example 0.6 shows "60%".
            Action<float> progress = k => { bar.anchorMax = new Vector2(Mathf.Clamp01(k), 1); pct.text = $"{Mathf.RoundToInt(Mathf.Clamp01(k) * 100)}%"; };
            progress(0);
            TraceLoad("幕", ref prev);
            // Two frames pass so the loading view is drawn before the heavy work starts.
            yield return null; yield return null;
            if (seq != loadSeq) { Destroy(ov.gameObject); yield break; }

            // 両方のデッキのカードの絵（対戦中に初めて作ると止まって見える）。前半の半分
            if (PrewarmFaces)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Ids appearing in either deck are taken once, and Ids unknown to CardDB are
                // skipped.
                var defs = mine.Cards.Concat(cpu.Cards).Distinct().Where(id => CardDB.All.ContainsKey(id)).Select(CardDB.Get).ToList();
                int made = 0;
                for (int i = 0; i < defs.Count; i++)
                {
                    var d = defs[i];
                    // Only cards missing a cached face or a ready foil are prepared, so a later
                    // load with all art ready passes through quickly.
                    if (!Assets3D.FaceCached(d.Id) || !Assets3D.FoilReady(d, false))
                    {
                        made++;
                        var job = Staged.Start(Assets3D.PrepareStaged(d, false));
                        // About 8 ms of work per frame, so the loading view keeps moving.
                        var fsw = System.Diagnostics.Stopwatch.StartNew();
                        while (Staged.Step(job))
                            if (fsw.ElapsedMilliseconds >= 8) { yield return null; fsw.Restart(); }
                    }
                    // Faces fill the first half of the bar; with 10 cards, the 4th finished card
                    // gives 0.5·4/10 = 0.2.
                    progress(0.5f * (i + 1) / defs.Count);
                }
                LastPrewarm = $"{made}/{defs.Count}枚 {sw.ElapsedMilliseconds}ms";
                TraceLoad("絵", ref prev);
                yield return null;
                if (seq != loadSeq) { Destroy(ov.gameObject); yield break; }
            }

            // 対戦画面。スレッドは組み終わるまで押さえておき（HoldStart）、幕を消してから BeginGame で始める
            var root = NewScreen("game", true);
            var gs = root.gameObject.AddComponent<GameScreen3D>();
            // The game does not start while the screen is being built; BeginGame below releases
            // it.
            gs.HoldStart = true;
            // The overlay is brought to the front again because the new game screen was just added
            // over it.
            BringToFront(ov);
            var steps = Staged.Start(gs.InitSteps(this, mine, cpu, myAv, cpuAv, onStoryEnd, tutorial));
            int n = 0;
            while (Staged.Step(steps))
            {
                n++;
                TraceLoad("段" + n, ref prev);
                // The step count is not known beforehand, so the bar closes in on the end.
                progress(1f - 0.5f / (1f + n * 0.25f));
                BringToFront(ov);
                yield return null;
                if (seq != loadSeq) { Destroy(ov.gameObject); yield break; }
            }
            TraceLoad("画面", ref prev);
            progress(1);
            LoadTrace += $"計:{(Time.realtimeSinceStartup - t0) * 1000f:F0}";
            // The first load of the session is kept apart, since later loads find the art ready.
            if (LoadTrace0 == "") LoadTrace0 = LoadTrace;
            yield return null;

            // 幕を薄くして消す
            var cg = ov.gameObject.AddComponent<CanvasGroup>();
            float f0 = Time.realtimeSinceStartup;
            // The fade lasts 0.25 s of real time, so it does not depend on Time.timeScale.
            while (Time.realtimeSinceStartup - f0 < 0.25f)
            {
                cg.alpha = 1f - (Time.realtimeSinceStartup - f0) / 0.25f;
                yield return null;
            }
            Destroy(ov.gameObject);
            // A newer load that began during the fade owns the screen, so this one stops without
            // starting the game.
            if (seq != loadSeq) yield break;
            // The screen may have been left during the fade.
            if (gs != null) gs.BeginGame();
        }
    }
}
