/*
 * Drives the card creator through a scripted demo for automated UI tests, leaving screenshots and
 * small text reports in the given folder. The coroutine DemoForTest edits the card being created
 * (cur), changes the shared static list filters, opens the ability editors and other popups, and
 * captures the screen after each step. The filter sets, search text and current series are static,
 * so they are shared by every CardCreator, and the demo puts most of them back before moving on.
 * Each capture waits for the preview or layout to settle first. Each popup is closed before the
 * next step opens another one.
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
    public partial class CardCreator : MonoBehaviour
    {
        private static readonly Color BG = new Color(0.09f, 0.08f, 0.13f);
        private static readonly Color On = new Color(0.78f, 0.56f, 0.15f);
        private static readonly Color Off = new Color(0.25f, 0.28f, 0.38f);

        /// <summary>
        /// Five sort labels for the card list.
        /// </summary>
        private static readonly string[] SortNames =
            { "No順", "レア順", "色順", "コスト順", "種別順" };

        /// <summary>選んでいる弾（0なら全弾）</summary>
        private static int CurSeries = 1;
        /// <summary>
        /// Static like the other filter fields, so the search text and chosen filters stay the same
        /// across CardCreator instances for as long as the process runs.
        /// </summary>
        private static string search = "";
        /// <summary>
        /// Rarity codes the list is narrowed to. The demo adds "R" and "SR" and clears them again.
        /// </summary>
        private static readonly HashSet<string> fRarity = new HashSet<string>();
        private static readonly HashSet<Civ> fCiv = new HashSet<Civ>();
        /// <summary>
        /// Card types kept as ints rather than as the CardType enum.
        /// </summary>
        private static readonly HashSet<int> fType = new HashSet<int>();
        private static readonly HashSet<string> fKw = new HashSet<string>();
        private static readonly HashSet<string> fRace = new HashSet<string>();

        /// <summary>
        /// Colours keyed by group label. Lookups with any other label will throw through the
        /// indexer unless TryGetValue is used.
        /// </summary>
        private static readonly Dictionary<string, Color> GroupColor = new Dictionary<string, Color>
        {
            { "基本", new Color(0.35f, 0.35f, 0.45f) },
            { "黒", new Color(0.3f, 0.22f, 0.38f) },
            { "青", new Color(0.15f, 0.35f, 0.65f) },
            { "白", new Color(0.62f, 0.52f, 0.2f) },
            { "緑", new Color(0.18f, 0.48f, 0.22f) },
            { "赤", new Color(0.62f, 0.18f, 0.12f) },
            { "特殊行動", new Color(0.55f, 0.25f, 0.5f) },
        };

        /// <summary>
        /// Getter and setter delegates in matching pairs, so a control can read and write a value
        /// without knowing where it is stored.
        /// </summary>
        public class ExFilter
        {
            public Func<bool> Self;
            public Action<bool> SetSelf;
            public Func<int> Cost;
            public Action<int> SetCost;
            public Func<string> Name;
            public Action<string> SetName;
            public Func<string> NameHas;
            public Action<string> SetNameHas;
            public Func<bool> Its;
            public Action<bool> SetIts;
        }

        /// <summary>
        /// Getter and setter pairs for a keyword text and its "not" flag, in the same style as
        /// ExFilter.
        /// </summary>
        private class KwFilter
        {
            public Func<string> Get;
            public Action<string> Set;
            public Func<bool> Not;
            public Action<bool> SetNot;
        }

        // ---- 自動テスト（UI_TEST）：カード作りの絵を残す ----
        public IEnumerator DemoForTest(string dir)
        {
            // Builds a sample water card with two keywords and two automatic abilities. The later
            // captures depend on this state.
            cur.Custom.Sub = "七色の人形使い";
            cur.Custom.Main = "アリス・マーガトロイド";
            cur.Civ = Civ.Water; cur.Cost = 5; cur.Power = 4000;
            cur.Race = "魔法使い／人形";
            cur.Portrait = "031";
            cur.Keywords.Add("防御結界");
            cur.Keywords.Add("カリスマ");
            cur.Custom.Autos.Add(new AutoAbility { Who = "self", Event = "enter",
                Effect = "draw", X = 2 });
            cur.Custom.Autos.Add(new AutoAbility { Who = "mine", WRace = "人形",
                Event = "attack", Effect = "bounce",
                Sel = new Sel { Mode = "choose", Owner = "opp", Count = 1, PowerMax = 5000 } });
            // Called once after all the edits above, so the preview reflects the whole card at
            // once.
            Changed(true);
            yield return new WaitForSeconds(0.6f);          // プレビュー起動を待つ
            // Resumes after the frame has rendered, so the capture below shows the updated
            // preview.
            yield return new WaitForEndOfFrame();

            // レアリティを上げたら見た目のレアリティにも正直に出るか（回帰確認）
            cur.Rarity = "SSR";
            cur.Custom.Flavor = "人形たちは、今日も静かに主の帰りを待っている。";
            Changed(true);
            yield return new WaitForSeconds(0.4f);          // プレビュー起動を待つ
            yield return new WaitForEndOfFrame();
            // The capture is taken after the rarity change, so the image shows whether the
            // displayed rarity follows cur.Rarity.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b_creator.png"));

            // A second shot of the same state 1.2 seconds later shows what the preview looks like
            // after it has settled.
            yield return new WaitForSeconds(1.2f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b2_creator_later.png"));
            // One more frame lets the pending screenshot finish before the next step changes the
            // screen.
            yield return null;

            // ---- カード一覧の絞り込みと並び替え ----
            SortMode = 3; BuildSortButtons();
            searchField.text = "てすと";
            fRarity.Add("R"); fRarity.Add("SR");
            RefreshList();
            // Called after RefreshList so the popup shows the filters that were just set.
            BuildFilterPopup();
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b3_filter.png"));
            yield return null;

            ClosePopup();
            // Puts back the search text, rarity filter and sort mode, so the next check starts
            // from an unfiltered list.
            fRarity.Clear(); searchField.text = ""; SortMode = 0; BuildSortButtons();
            RefreshList();

            // 防御結界を持っていてパワーが3000以上、一番多い種族のカードで絞り込む
            fKw.Add("防御結界");
            // Together with the keyword and race filters, this gives three conditions at once.
            fPowerMin = 3000;
            // Finds the most frequent race over all custom cards by flattening every card's Races
            // and counting per race. Example: races A, B, A gives A with a count of 2.
            // OrderByDescending is stable, so on a tie the race met first wins. First throws if no
            // card has any race.
            var race0 = CustomCards.All.SelectMany(x => x.Races)
                .GroupBy(x => x).OrderByDescending(gp => gp.Count()).First().Key;
            fRace.Add(race0);
            RefreshList();
            BuildFilterPopup();
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b4_filter2.png"));
            yield return null;

            ClosePopup();
            // Refreshing after the popup closes shows the filtered list without the popup covering
            // it.
            RefreshList();
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b5_filtered.png"));
            yield return null;
            // Uses Pass, the same predicate the list uses, so the count and names in
            // filter_check.txt can be checked against the filtered capture.
            File.WriteAllText(System.IO.Path.Combine(dir, "filter_check.txt"),
                $"防御結界・パワー3000以上・{race0}：{CustomCards.All.Count(Pass)}枚 " +
                string.Join(" / ", CustomCards.All.Where(Pass).Select(x => x.Name)));
            // Clears the three filters used for this check, so later steps see the full list.
            fKw.Clear(); fRace.Clear(); fPowerMin = 0;
            RefreshList();

            // ---- 弾をカード単位で切り替える（回帰確認） ----
            CardDef demo;
            {
                // Takes at most five cards of rarity "C", fewer if fewer exist. Only these move to
                // series 2, so that tab shows exactly them.
                var moved = CustomCards.All.Where(x => x.Rarity == "C").Take(5).ToList();
                foreach (var x in moved) x.Custom.Series = 2;
                CurSeries = 2; BuildSeriesTabs(); RefreshList();
                yield return new WaitForSeconds(0.3f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b6_series2.png"));
                yield return null;
                // CurSeries 0 selects all series, so this capture should show the moved cards
                // again alongside the rest.
                CurSeries = 0; BuildSeriesTabs(); RefreshList();
                yield return new WaitForSeconds(0.3f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b7_series_all.png"));
                yield return null;

                // NewCard is followed later by Edit(demo, true), so the card being edited is kept
                // here to be reopened.
                demo = cur;
                // Three series exist while a new card is made with CurSeries still 0. The value
                // written below records which series the new card received in that case.
                SetSeriesCount(3);
                BuildSeriesTabs(); NewCard();
                yield return new WaitForSeconds(0.3f);
                File.AppendAllText(System.IO.Path.Combine(dir, "filter_check.txt"),
                    $"\n第2弾：{string.Join(" / ", moved.Select(x => x.Name))} / 新規作成の弾（全弾を選んでいる時は最新）：{cur.Custom.Series}");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05b8_series_form.png"));
                yield return null;

                // Moves the borrowed cards back to series 1, so the demo does not leave them in
                // series 2.
                foreach (var x in moved) x.Custom.Series = 1;
            }
            SetSeriesCount(1);       // タブに残す弾を初期値（第１弾）に戻す
            CurSeries = 1; BuildSeriesTabs(); RefreshList();
            // Reopens the demo card so the later steps edit it again rather than the card made by
            // NewCard.
            Edit(demo, true);

            // ---- 進化カード（回帰確認） ----
            cur.Type = CardType.Evolution;
            cur.Keywords.Add("食らいボム");
            Changed(true);
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05n_ex.png"));
            yield return null;
            cur.Type = CardType.Creature;
            cur.Keywords.Remove("食らいボム");
            Changed(true);

            // Opens the power rules popup for one capture. ClosePopup follows so the next editor
            // opens on a clean screen.
            OpenPowerRules();
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05m_power_rules.png"));
            yield return null;
            ClosePopup();

            // 特殊能力を足す（回帰確認）
            cur.Custom.Statics.Add(new StaticAbility
                { Self = false, MyAll = true, Race = "魔法使い", Effect = "power", N = 1000 });
            cur.Custom.Statics.Add(new StaticAbility { Self = true, Effect = "speed" });
            Changed(true);
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05e_creator_statics.png"));
            yield return null;

            // Each BuildStaticEditor call is given a new ability, so one editor layout can be
            // shown per case. Each is closed before the next one opens.
            BuildStaticEditor(new StaticAbility { Self = true, OppAll = true, PowerMax = 4000,
                Civ = "Fire", Effect = "power", N = -2000 }, -1);
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f_static_editor.png"));
            yield return null;
            ClosePopup();

            // 召喚禁止のような「プレイヤー相手」の効果（回帰確認）
            BuildStaticEditor(new StaticAbility { Self = false, Player = "opp",
                Effect = "noSummon", Civ = "Fire", CostMax = 5 }, -1);
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f2_static_player.png"));
            yield return null;
            ClosePopup();

            // プレイの費用を変える（回帰確認）
            BuildStaticEditor(new StaticAbility { Self = false, Player = "me",
                Effect = "costDown", N = 2, FType = "creature", Race = "魔法使い" }, -1);
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f3_static_cost.png"));
            yield return null;
            ClosePopup();

            // プレイを封じる効果（回帰確認）
            BuildStaticEditor(new StaticAbility { Self = false, Player = "opp",
                Effect = "noPlay", FType = "any", CostMax = 3 }, -1);
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f6_static_noplay.png"));
            yield return null;
            ClosePopup();

            BuildStaticEditor(new StaticAbility { Self = false, MyAll = true, Effect = "power",
                N = 1000, Kw = "防御結界／速攻" }, -1);
            // Two frames let the editor build its layout. ForceUpdateCanvases then makes the
            // content size final before the scroll position is set.
            yield return null;
            yield return null;
            Canvas.ForceUpdateCanvases();
            // In a ScrollRect, 1 is the top and 0 is the bottom. So 0.62 shows the part about 38%
            // of the way down, and the following 0 shows the end of the content.
            popupScroll.verticalNormalizedPosition = 0.62f;
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f7_static_kw.png"));
            Canvas.ForceUpdateCanvases();
            popupScroll.verticalNormalizedPosition = 0f;
            yield return new WaitForSeconds(0.4f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f8_static_kw_text.png"));
            yield return null;
            ClosePopup();

            // パワーの効果：１体あたりの数
            BuildStaticEditor(new StaticAbility { Self = true, Effect = "power", N = 1000,
                Per = "field", PerX = 1, PerSel = new Sel { Mode = "all", Owner = "me", Race = "人形" } }, -1);
            yield return null;
            yield return null;
            Canvas.ForceUpdateCanvases();
            // 「１体につき」の引数まで送ってから撮る
            popupScroll.verticalNormalizedPosition = 0.45f;
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f4_static_per.png"));
            Canvas.ForceUpdateCanvases();
            popupScroll.verticalNormalizedPosition = 0f;
            yield return new WaitForSeconds(0.4f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05f5_static_per_text.png"));
            yield return null;
            ClosePopup();

            // 自動能力の編集欄（回帰確認）
            BuildAutoEditor(new AutoAbility { Who = "opp", WCostMax = 4,
                Event = "destroyed", Effect = "graveSummon",
                Sel = new Sel { Owner = "me", Count = 1, CostMax = 5, Civ = "Water" },
                Costs = new List<AutoCost> { new AutoCost { Kind = "mana", X = 2, Civ = "Water" },
                    new AutoCost { Kind = "discard", X = 1 } } }, -1);
            yield return null;
            yield return null;
            Canvas.ForceUpdateCanvases();
            popupScroll.verticalNormalizedPosition = 0f;
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05g_auto_editor.png"));
            yield return null;

            BuildAutoEditor(new AutoAbility { Linked = true, Cond = "shieldLE", CondX = 2,
                Effect = "mill", X = 2, Player = "me" }, -1);
            yield return null;
            yield return null;
            Canvas.ForceUpdateCanvases();
            // A position of 1 scrolls to the top of the editor for this capture.
            popupScroll.verticalNormalizedPosition = 1f;
            yield return new WaitForSeconds(0.4f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05g2_auto_linked.png"));
            yield return null;

            BuildStaticEditor(new StaticAbility { Self = true,
                Cond = "mineHas", CondSel = new Sel { Mode = "all", Owner = "me", Itself = true },
                Effect = "ignoreNoAttack" }, -1);
            yield return null;
            yield return null;
            Canvas.ForceUpdateCanvases();
            popupScroll.verticalNormalizedPosition = 1f;
            yield return new WaitForSeconds(0.4f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05g3_static_cond.png"));
            yield return null;


            // 対象の除外を相手側でも出す（回帰確認）
            var demoW = new AutoAbility { Who = "opp", WCiv = "Fire,Water", WCivNot = true,
                WRace = "鬼／妖精", Event = "destroyed", Effect = "destroy",
                Sel = new Sel { Owner = "opp", Count = 1, Race = "天狗", RaceNot = true } };
            BuildAutoEditor(demoW, -1);                 // 「対象を選ぶ」
            yield return null;
            yield return null;
            // スクロールを下へ送ってから選び方を替える（位置が保たれるかを確かめる）
            popupScroll.content.anchoredPosition = new Vector2(0, 700);
            yield return null;
            var before = popupScroll.content.anchoredPosition.y;
            demoW.Sel.Mode = "all";
            BuildAutoEditor(demoW, -1);
            yield return new WaitForSeconds(0.3f);
            var after = popupScroll.content.anchoredPosition.y;
            File.AppendAllText(System.IO.Path.Combine(dir, "scroll_check.txt"),
                $"before={before} after={after}\n");
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05h_scroll_kept.png"));
            yield return null;
            ClosePopup();

            // テキスト欄をそのまま直接編集する状態（回帰確認）
            cur.Custom.TextMode = true;
            // Text mode with a hand-written override text. The form is then scrolled down so the
            // text field is in the capture.
            cur.Custom.TextOverride = "防御結界\nこのブレイカーの登場時、相手の光以外のブレイカーを1体選び、スキマ送りにする。\n相手は火のブレイカーを召喚できない。";
            Changed(true);
            yield return new WaitForSeconds(0.5f);
            formScroll.content.anchoredPosition = new Vector2(0, 760);
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05i_textmode.png"));
            yield return null;

            // AI修正（回帰確認）
            cur.Custom.Statics.Clear(); cur.Custom.Autos.Clear(); cur.Keywords.Clear();
            Changed(true);
            ReadByAI();
            // Polls aiBusy once per frame for up to 90 seconds of Time.time. If it takes longer,
            // the demo goes on and logs whatever state the card has then.
            float t0 = Time.time;
            while (aiBusy && Time.time - t0 < 90f) yield return null;   // 結果を待つ
            yield return new WaitForSeconds(0.5f);
            // Writes the status text, the card text of a clone of cur, the keywords, the static
            // count and a summary of each automatic ability.
            File.AppendAllText(System.IO.Path.Combine(dir, "ai_result.txt"),
                statusText.text + "\n" + string.Join("\n", CustomCards.Clone(cur).Text) + "\n"
                + $"keywords={string.Join(",", cur.Keywords)} statics={cur.Custom.Statics.Count}"
                + $" autos={string.Join(";", cur.Custom.Autos.Select(x => x.Event + ":" + x.Effect + ":" + x.Sel.Civ + (x.Sel.CivNot ? "以外" : "")))}\n");
            formScroll.content.anchoredPosition = new Vector2(0, 820);
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05j_ai_result.png"));
            yield return null;

            // Text mode is switched off before the effect picker capture, so the preview is built
            // from the card's fields again.
            cur.Custom.TextMode = false;   // 以降はプレビュー用に戻す
            PickEffect(null);
            yield return new WaitForSeconds(0.4f);              // プレビュー起動を待つ
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05c_creator_effects.png"));
            yield return null;
            ClosePopup();

            // ---- ボム（回帰確認）----
            {
                // Only the type and the bomb name are put back after the capture. The keyword,
                // rarity, race and automatic abilities set here stay on cur.
                var keepType = cur.Type;
                cur.Type = CardType.Spell;
                cur.Custom.BombName = "博麗霊夢";
                cur.Keywords.Add("食らいボム");
                cur.Rarity = "SSR";
                cur.Race = "巫女";
                cur.Custom.Autos.Clear();
                cur.Custom.Autos.Add(new AutoAbility { Who = "self", Event = "spell", Effect = "draw", X = 2 });
                Changed(true);
                yield return new WaitForSeconds(0.5f);
                // ボムの枠まで送ってから撮る
                formScroll.content.anchoredPosition = new Vector2(0, 700);
                yield return new WaitForSeconds(0.3f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05k_bomb.png"));
                yield return null;
                cur.Type = keepType;
                cur.Custom.BombName = "";
                Changed(true);
            }

            // PickPortrait runs as its own coroutine. The demo does not wait for it to finish,
            // only for a fixed 2.5 seconds before capturing.
            StartCoroutine(PickPortrait());
            yield return new WaitForSeconds(2.5f);              // 絵探しの結果を待つ
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "05d_creator_portraits.png"));
            yield return null;
            ClosePopup();
            // Set last, after every scripted edit to cur, so dirty is false when the demo ends.
            dirty = false;
        }

        private int aiShownFor = -1;
    }
}
