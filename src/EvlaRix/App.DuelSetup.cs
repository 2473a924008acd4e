/*
 * Builds several App menu screens: the tutorial-skip confirmation, the entry to the story player,
 * the two duel-setup side panels, and the rules and credits pages. It also starts games, either
 * local or networked. It decides which characters can be used in free duels by combining saved win
 * flags, cleared story chapters and fixed unlock tables. The last played chapter, the player's
 * avatar and free-duel wins are stored through SavePrefs. In each side panel, one closure variable
 * holds the current character and is shared by three lambdas: refresh redraws the portrait,
 * buildList redraws the deck list, and step moves through the choices and calls them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Melranex;

namespace EvlaRix {
    public partial class App : MonoBehaviour {
        // チュートリアルに入る時の「ビジュアルノベルごとスキップ」確認パネル
        void AskSkipTutorial(RectTransform root, System.Action yes) {
            // The flag is set as soon as the panel opens, so it stays true whichever button the
            // player presses.
            SkipTutorialAsked = true;
            var back = U.Panel(root, new Color(0, 0, 0, .55f), "askSkipTutorial");
            U.Stretch(back.rectTransform, 0, 0, 0, 0);
            // The overlay is kept in skipTutorialPanel; each button destroys this overlay object.
            skipTutorialPanel = back.gameObject;
            var box = U.Panel(back.transform, new Color(.96f, .99f, 1f, 0.98f), "box");
            box.sprite = DeckEditor.RoundSprite;
            box.type = Image.Type.Sliced;
            var br = box.rectTransform;
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f); br.sizeDelta = new Vector2(980, 400);
            U.Outline(box.gameObject, new Color(0.35f, 0.65f, 0.9f), 3);
            var msg = U.Label(box.transform, "１話はチュートリアルになります。\nチュートリアルをスキップしてしまいますがよろしいですか？\n<size=22>（第1話でもらう「魔理沙の初期デッキ」は、このままもらえます。第1話はあとからでも遊べます）</size>",
                32, DeckEditor.Ink, TextAnchor.MiddleCenter, false, 8);
            msg.font = DeckEditor.FontDB; msg.supportRichText = true;
            U.Anchor(msg.rectTransform, 0, 0.36f, 1, 1, 0);
            msg.rectTransform.offsetMin = new Vector2(30, 0); msg.rectTransform.offsetMax = new Vector2(-30, -20);
            var row = U.Rect("row", box.transform);
            U.Anchor(row, 0, 0, 1, 0.36f, 0);
            U.HL(row.gameObject, 30, 0, TextAnchor.MiddleCenter);
            // The overlay is destroyed before yes runs, so the callback starts with the dialog
            // already gone. "No" only removes the overlay.
            DeckEditor.SkyBtn(row, "はい（第2話を始める）", () => { Destroy(back.gameObject); yes(); }, 360, 80, 28, new Color(1f, 0.7f, 0.2f));
            DeckEditor.SkyBtn(row, "いいえ", () => { Destroy(back.gameObject); }, 260, 80, 28, new Color(0.62f, 0.66f, 0.75f));
        }

        public void ShowStory() { ShowStory(true); }

        public void ShowStoryPlayer(StoryChapter ch, int start, bool? result, System.Action onExit) {
            var play = NewScreen("storyPlay", true);
            // The chapter id is saved under "story_last" only outside AutoTest and for a non-null
            // chapter; LastStoryChapter reads it back to resume.
            if (!AutoTest && ch != null) {
                SavePrefs.SetString("story_last", ch.Id);
                SavePrefs.Save();
            }
            // When onExit is null, the parameterless ShowStory overload becomes the exit action,
            // so leaving the player returns to the story screen.
            play.gameObject.AddComponent<StoryScreen>().Init(this, ch, start, result, onExit ?? ShowStory);
        }
        // 再開（続きから）に使う、最後に遊んだ章（起動のたびStoryDataを読み直し、内容が直っていれば反映される）
        public static StoryChapter LastStoryChapter() {
            var id = SavePrefs.GetString("story_last", "");
            // An empty saved id means nothing was played yet, so null is returned without loading
            // StoryData.
            if (id == "") return null;
            StoryData.Load(false);
            // Also null when the saved id no longer matches any chapter.
            return StoryData.Chapters.FirstOrDefault(c => c.Id == id);
        }
        // 章の最初の bg（章の風景）。無ければ null
        public static string ChapterBg(StoryChapter ch) {
            if (ch == null) return null;
            // The first bg step with a non-empty value wins; bg steps with an empty value are
            // skipped.
            var s = ch.Steps.FirstOrDefault(x => x.Type == "bg" && !string.IsNullOrEmpty(x.Value));
            return s == null ? null : s.Value;
        }

        void DuelTileCards(Transform tile) {
            try {
                // Creatures with a portrait are preferred; if there are none, any creature is
                // used; if there are no creatures at all, the loop below draws nothing.
                var creas = CardDB.All.Values.Where(d => d.IsCreature && !string.IsNullOrEmpty(d.Portrait)).ToList();
                if (creas.Count == 0) creas = CardDB.All.Values.Where(d => d.IsCreature).ToList();
                // The seed is the day of the year, so the same cards appear all day; picks are
                // drawn with replacement and can repeat.
                var rnd = new System.Random(DateTime.Now.DayOfYear);
                for (int i = 0; i < 3 && creas.Count > 0; i++) {
                    var c = creas[rnd.Next(creas.Count)];
                    var fr = MD.Raw(tile, Assets3D.CardFace(c), Color.white, "card");
                    fr.material = Assets3D.FoilUI(c);
                    var r = fr.rectTransform;
                    r.anchorMin = r.anchorMax = new Vector2(1f, 0.5f); r.pivot = new Vector2(.5f, .5f);
                    r.sizeDelta = new Vector2(172, 240);
                    // Anchored to the right edge, the three cards fan out: i=0 at x -300, y -18,
                    // rotated 12°; i=1 at x -208, y -4, upright; i=2 at x -116, y -18, rotated
                    // -12°.
                    r.anchoredPosition = new Vector2(-300 + i * 92, -18 + (i == 1 ? 14 : 0));
                    r.localRotation = Quaternion.Euler(0, 0, 12 - i * 12);
                    U.Outline(fr.gameObject, new Color(0, 0, 0, .7f), 2);
                    // Each new card is inserted at index 2 and pushes earlier cards after it, so
                    // the first (leftmost) card ends up drawn on top.
                    fr.transform.SetSiblingIndex(2); // タイトルの後・アイコンの前
                }
            } catch (Exception e) { Debug.LogWarning(e); }
        }

        /// <summary>
        /// The texture is loaded on first access and cached in logoTex; a null result is retried on
        /// the next access.
        /// </summary>
        public static Texture2D LogoTex { get { return logoTex != null ? logoTex : (logoTex = CardArt.LoadBgImage("logo.png", true)); } }

        /// <summary>
        /// Returns a new list, so callers can reorder or filter it without touching Saved.
        /// </summary>
        public List<DeckList> AllDecks() { return Saved.ToList(); }

        // フリー対戦でそのキャラクターが使えるか（勝った相手は記録済み）
        public static bool FreeDuelOpen(string av) {
            StoryData.Load(false);
            // A character counts as won when its "freeduel_" flag is 1. The check always runs with
            // trial set to true.
            return OpenRule(av, true, a => SavePrefs.GetInt("freeduel_" + a, 0) == 1, StoryData.Chapters, StoryData.Cleared);
        }

        // 解放の判定。trial の時は体験版で閉じるキャラクターと体験版用の解放条件も見る
        public static bool OpenRule(string av, bool trial, Func<string, bool> won, List<StoryChapter> chapters, Func<StoryChapter, bool> cleared) {
            // The rules are checked in a fixed order, and the first one that decides returns. An
            // empty name is open; a trial-locked name is closed; an OpenOnlyAfter entry decides by
            // its chapter alone; then the start list, a recorded win, the unlock tables, and
            // finally any cleared chapter that has a duel against that character.
            if (string.IsNullOrEmpty(av)) return true;
            if (trial && TrialLocked.Contains(av)) return false;
            foreach (var (k, chapter) in OpenOnlyAfter) {
                // For a name listed in OpenOnlyAfter, the result is settled here even when false,
                // so a recorded win or the later tables cannot open it.
                if (k == av) return chapters.Any(c => c.Id == chapter && cleared(c));
            }
            if (FreeDuelStart.Contains(av)) return true;
            if (won(av)) return true;
            // In trial mode the trial-only unlock pairs are added to the normal ones. Each pair is
            // (chapter id, character).
            IEnumerable<(string, string)> unlocks = trial ? UnlockAfterClear.Concat(UnlockAfterClearTrial) : UnlockAfterClear;
            foreach (var (chapter, opp) in unlocks) {
                if (opp == av && chapters.Any(c => c.Id == chapter && cleared(c))) return true;
            }
            // クリアした章で対戦した相手も使える
            return chapters.Any(c => cleared(c) && c.Steps.Any(s => s.Type == "duel" && s.Opp == av));
        }

        /// <summary>
        /// "002" is always usable, without going through the unlock rules.
        /// </summary>
        public static bool CharaUsable(string av) { return av == "002" || FreeDuelOpen(av); }

        public static void UnlockFreeDuel(string av) {
            // The flag is written only for a non-empty name that the rules do not already open, so
            // save data is not touched on repeat wins.
            if (string.IsNullOrEmpty(av) || FreeDuelOpen(av)) return;
            SavePrefs.SetInt("freeduel_" + av, 1);
            SavePrefs.Save();
        }

        // 和風のヘッダ。明朝の太字に、左端へ金の菱を打つ
        public static void WaHead(Image head, Text title) {
            title.font = CardArt.Mincho; title.fontStyle = FontStyle.Bold;
            MD.WaRound(head.transform, 3f, 0.9f, new Color(1, 1, 1, .13f), new Vector2(900, 54), 0, 0.6f);
            // The gem is a 14×14 square turned 45° into a diamond, centred vertically 24 px from
            // the header's left edge.
            var gem = U.Panel(head.transform, Color.Lerp(MD.WaGold, Color.white, .45f), "gem");
            gem.raycastTarget = false;
            var gr = gem.rectTransform;
            gr.anchorMin = gr.anchorMax = new Vector2(0, .5f);
            gr.pivot = new Vector2(.5f, .5f);
            gr.sizeDelta = new Vector2(14, 14);
            gr.anchoredPosition = new Vector2(24, 0);
            gr.localRotation = Quaternion.Euler(0, 0, 45);
        }

        // 左(CPU) / 右(自分) のパネル。キャラクター順送りと右にデッキ一覧
        void SidePanel(RectTransform root, bool cpu, float x0, float y0, float x1, float y1, List<DeckList> decks) {
            Avatars.Load();
            // 左パネルは【対戦相手】、右パネルは【あなた】（肩書きのバッジ）
            var p = DeckEditor.GlassPanel(root, cpu ? "cpuPanel" : "myPanel");
            U.Anchor(p.rectTransform, x0, y0, x1, y1, 6);
            var headCol = cpu ? new Color(0.95f, 0.35f, 0.45f) : DeckEditor.SkyDeep;
            var head = U.Panel(p.transform, headCol, "head");
            head.sprite = DeckEditor.RoundSprite; head.type = Image.Type.Sliced;
            head.raycastTarget = false;
            var hr = head.rectTransform;
            hr.anchorMin = new Vector2(0, 1); hr.anchorMax = new Vector2(1, 1); hr.pivot = new Vector2(.5f, 1);
            hr.sizeDelta = new Vector2(-16, 50); hr.anchoredPosition = new Vector2(0, -8);
            var headTxt = U.Label(head.transform, cpu ? "対戦相手" : "あなた", 28, Color.white, TextAnchor.MiddleLeft, false, 8);
            U.Stretch(headTxt.rectTransform, 44, 0, 0, 0);
            headTxt.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, .4f);
            WaHead(head, headTxt);

            // 選べるキャラクター: 左は「CPUにデッキがあるもの」だけ、右は使えるもの
            var choices = cpu ? Avatars.Opponents.Where(a => decks.Any(d => Avatars.OfDeck(d) == a)).ToList()
                              : Avatars.Selectable.Where(CharaUsable).ToList();
            // "random" is always first on the CPU side, so that list is never empty.
            if (cpu) choices = new List<string> { "random" }.Concat(choices).ToList();
            var cur = cpu ? CpuAvatar : MyAvatar;
            // A saved character that is no longer offered falls back to the first choice, which is
            // "random" for the CPU. The fallback is written back to the shared field.
            if (!choices.Contains(cur)) cur = choices[0];
            if (cpu) CpuAvatar = cur; else MyAvatar = cur;

            // アバター
            var framed = U.Panel(p.transform, new Color(1, 1, 1, .55f), "chara");
            framed.sprite = DeckEditor.RoundSprite; framed.type = Image.Type.Sliced;
            framed.raycastTarget = false;
            U.Anchor(framed.rectTransform, 0f, 0, 0.38f, 1, 0);
            framed.rectTransform.offsetMin = new Vector2(14, 14);
            framed.rectTransform.offsetMax = new Vector2(0, -66);
            U.Outline(framed.gameObject, DeckEditor.Edge, 1.5f);
            MD.WaRound(framed.transform, 4f, 0.85f, new Color(0.20f, 0.55f, 0.90f, 0.12f), new Vector2(420, 420), -1, 0.8f); // 和風の渦
            var holder = U.Rect("img", framed.transform);
            U.Stretch(holder, 8, 8, 8, 72); holder.gameObject.AddComponent<RectMask2D>();
            var name = U.Label(framed.transform, "", 22, DeckEditor.Ink, TextAnchor.MiddleCenter, true, 10);
            name.font = DeckEditor.FontDB;
            name.rectTransform.anchorMin = new Vector2(0, 0); name.rectTransform.anchorMax = new Vector2(1, 0);
            name.rectTransform.pivot = new Vector2(.5f, 0);
            name.rectTransform.sizeDelta = new Vector2(-120, 60);
            name.rectTransform.anchoredPosition = new Vector2(0, 6);

            // デッキ一覧
            var sr = U.Scroll(p.transform, true, out var content, new Color(1, 1, 1, .35f));
            var srr = sr.GetComponent<RectTransform>();
            U.Anchor(srr, 0.38f, 0, 1, 1, 0);
            srr.offsetMin = new Vector2(12, 14); srr.offsetMax = new Vector2(-14, -66);
            U.VL(content.gameObject, 6, 8, TextAnchor.UpperCenter, true);
            DeckEditor.AddScrollbar(sr);
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The variable is declared null first so the lambda can call itself after a row is
            // clicked.
            Action buildList = null;
            buildList = () => {
                U.Clear(content);
                // With "random" chosen, only an explanation label is shown and no decks are
                // listed.
                if (cpu && cur == "random") {
                    var none = U.Label(content, "キャラクターとデッキを\nおまかせで選びます\n<size=18>（CPUのレベルはデッキしだい）</size>", 22, DeckEditor.InkSub, TextAnchor.MiddleCenter, false, 8);
                    none.font = DeckEditor.FontDB;
                    U.LE(none.gameObject, 400, 120);
                    return;
                }
                // CPU decks are filtered to the current character, and selCpu is reset to 0 when
                // it falls outside the filtered list. The player side always lists every deck.
                var ds = cpu ? decks.Where(d => Avatars.OfDeck(d) == cur).ToList() : decks;
                if (cpu) { if (selCpu < 0 || selCpu >= ds.Count) selCpu = 0; }
                for (int i = 0; i < ds.Count; i++) {
                    int idx = i;
                    var d = ds[i];
                    var prob = d.Validate();
                    // CPU rows show the deck name and its level name. Player rows show the name, a
                    // custom marker for non-preset decks, the card count and an illegal tag. Both
                    // show ⚠ when Validate returns non-null.
                    var btn = DeckRow(content, cpu
                        ? d.Name + "　<color=#c0302a>" + LevelName(FreeDuelLevel(d)) + "</color>" + (prob != null ? " ⚠" : "")
                        : string.Format("{0}{1}　{2}枚{3}{4}", d.Name, d.Preset ? "" : "（自作）", d.Cards.Count,
                            prob != null ? " ⚠" : "", d.HasIllegal ? "　<color=#ff6a78>違法</color>" : ""),
                        () => { if (cpu) selCpu = idx; else selMine = idx; buildList(); }, (cpu ? selCpu : selMine) == i);
                    if (d.HasIllegal) DeckEditor.MarkIllegal(btn);
                }
            };

            Action refresh = () => {
                // The portrait area is cleared and filled again on every character change.
                U.Clear(holder); // 子を作り直す
                if (cur == "random") {
                    name.text = "おまかせ";
                    var qq = U.Label(holder, "？", 120, DeckEditor.InkSub, TextAnchor.MiddleCenter, false, 8);
                    qq.font = DeckEditor.FontDB; U.Stretch(qq.rectTransform, 0, 0, 0, 0);
                    return;
                }
                name.text = Avatars.DisplayName(cur);
                var info = Avatars.Get(cur);
                if (info == null) return;
                var fac = Avatars.Face(info.Id, 0);
                var tex = fac.Item1;
                var rr = fac.Item2;
                // 立ち絵（0）の上半分だけを切り出す
                var cutRect = new Rect(rr.x, rr.y + rr.height * .5f, rr.width, rr.height * .5f);
                var ri = U.Rect("face", holder).gameObject.AddComponent<RawImage>();
                ri.texture = tex; ri.uvRect = cutRect; ri.raycastTarget = false;
                ri.rectTransform.anchorMin = new Vector2(.5f, 0); ri.rectTransform.anchorMax = new Vector2(.5f, 1);
                ri.rectTransform.sizeDelta = Vector2.zero;
                var bfit = ri.gameObject.AddComponent<AspectRatioFitter>();
                bfit.aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;
                // The ratio is the cut's pixel width over its pixel height. For example, a
                // 1024×2048 texture with a cut of width 1 and height 0.5 gives 1024/1024 = 1.
                bfit.aspectRatio = cutRect.width * tex.width / (cutRect.height * tex.height);
            };
            Action<int> step = d => {
                var ix = choices.IndexOf(cur); if (ix < 0) ix = 0;
                // Adding choices.Count keeps the index non-negative before the modulo. With 4
                // choices at index 0 and d = -1, (0 - 1 + 4) % 4 = 3, so the choice wraps to the
                // end.
                ix = (ix + d + choices.Count) % choices.Count;
                cur = choices[ix];
                // A CPU change resets the deck selection to 0 and rebuilds the list, because that
                // list depends on the character. A player change is saved under "avatar", and the
                // player's deck list is left as it is.
                if (cpu) { CpuAvatar = cur; selCpu = 0; buildList(); }
                else { MyAvatar = cur; SavePrefs.SetString("avatar", MyAvatar); }
                refresh(); };

            // 入れ替え矢印（「へぇー、こんなキャラがいるんだー」の切替え）
            var ar = DeckEditor.SkyBtn(framed.transform, "◀", () => step(-1), 52, 52, 24, null, "cursor").GetComponent<RectTransform>();
            ar.anchorMin = ar.anchorMax = new Vector2(0, 0); ar.pivot = new Vector2(0, 0); ar.anchoredPosition = new Vector2(8, 10);
            var ar2 = DeckEditor.SkyBtn(framed.transform, "▶", () => step(+1), 52, 52, 24, null, "cursor").GetComponent<RectTransform>();
            ar2.anchorMin = ar2.anchorMax = new Vector2(1, 0); ar2.pivot = new Vector2(1, 0); ar2.anchoredPosition = new Vector2(-8, 10);
            // Both panels have the same arrows, so each is named for a typed "click #cpuNext".
            ar.name = cpu ? "cpuPrev" : "myPrev"; ar2.name = cpu ? "cpuNext" : "myNext";
            // Draws the first state; before this, the portrait and the list are empty.
            refresh(); buildList();
        }

        // デッキ一覧の1行
        Button DeckRow(RectTransform parent, string label, Action act, bool on) {
            // The selected row gets a ▶ prefix and an orange colour; other rows keep the default
            // button colour.
            var b = DeckEditor.SkyBtn(parent, (on ? "▶ " : "") + label, act, 560, 54, 21, on ? new Color(1f, 0.70f, 0.20f) : default(Color?), "cursor");
            var t = b.GetComponentInChildren<Text>();
            t.alignment = TextAnchor.MiddleLeft;
            t.rectTransform.offsetMin = new Vector2(20, 2);
            return b;
        }

        /// <summary>
        /// A Speed above 450 shows as slow; 450 or lower shows as normal.
        /// </summary>
        public string SpeedName() { return Speed > 450 ? "ゆっくり" : "普通"; }

        // アドバイスのエディタ（オプション→アドバイスの編集）
        public void ShowAdviceEditor(int start = 0) {
            var root = NewScreen("adviceEditor", true);
            root.gameObject.AddComponent<AdviceEditor>().Init(this, start);
        }

        public void ShowVersus() {
            var root = NewScreen("versus", true);
            root.gameObject.AddComponent<VersusLobby>().Init(this);
        }

        // 対戦の部屋から（GameScreen3D を InitNet で始める）
        public void StartNetGame(NetMatch m) {
            var gameRoot = NewScreen("game", true);
            gameRoot.gameObject.AddComponent<GameScreen3D>().InitNet(this, m);
        }

        // ゲームを始める（工程は StartGameLoading のコルーチンで行う）
        public void StartGame(DeckList mine, DeckList cpu, string myAv = null, string cpuAv = null, System.Action<bool> onStoryEnd = null, TutorialScript tutorial = null) {
            // Returns at once; the loading steps run over frames inside the coroutine.
            StartCoroutine(StartGameLoading(mine, cpu, myAv, cpuAv, onStoryEnd, tutorial));
        }

        public void ShowRules() {
            var root = NewScreen("rules", true);
            DeckEditor.Background(root);
            DeckEditor.TopBand(root, "ルール説明", ShowOptions);
            var p = DeckEditor.GlassPanel(root, "rules");
            U.Anchor(p.rectTransform, 0.12f, 0.04f, 0.88f, 0.90f, 0);
            var sr = U.Scroll(p.transform, true, out var content, new Color(1, 1, 1, 0));
            U.Stretch(sr.GetComponent<RectTransform>(), 30, 20, 30, 20);
            DeckEditor.AddScrollbar(sr);
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            U.VL(content.gameObject, 0, 10, TextAnchor.UpperLeft, true);
            // The title is enlarged from size 32 to 36. Bold runs that begin with ■ become size-28
            // blue headings, and the ■ text is kept through group 1.
            var rt = RulesText.Replace("<size=32><b>ルール説明</b></size>", "<size=36><b>ルール説明</b></size>");
            rt = System.Text.RegularExpressions.Regex.Replace(rt, @"<b>(■[^<]*)</b>",
                m => "<size=28><b><color=#0f4c8a>" + m.Groups[1].Value + "</color></b></size>");
            var body = U.Label(content, rt, 22, DeckEditor.Ink, TextAnchor.UpperLeft, false, 8);
            body.font = DeckEditor.FontM;
            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        // スタッフロールのページ。StreamingAssets の credits.txt を読んで出す
        public void ShowCredits() {
            var root = NewScreen("credits", true);
            DeckEditor.Background(root);
            DeckEditor.TopBand(root, "クレジット", ShowOptions);
            var p = DeckEditor.GlassPanel(root, "credits");
            U.Anchor(p.rectTransform, 0.12f, 0.04f, 0.88f, 0.90f, 0);
            var sr = U.Scroll(p.transform, true, out var content, new Color(1, 1, 1, 0));
            U.Stretch(sr.GetComponent<RectTransform>(), 30, 20, 30, 20);
            DeckEditor.AddScrollbar(sr);
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            U.VL(content.gameObject, 0, 10, TextAnchor.UpperLeft, true);
            string raw;
            // Any read error, not only a missing file, shows the placeholder line instead of the
            // credits.
            try { raw = File.ReadAllText(Path.Combine(Plat.StreamingDir, "credits.txt")); }
            catch (Exception) { raw = "（credits.txt が見つかりません）"; }
            // ■の見出しを太く青で、http(s) の URL をリンク色に
            var credSb = new StringBuilder("<size=36><b>スペルカードブレイカーズ</b></size>\n\n");
            foreach (var l in raw.Replace("\r", "").Split('\n')) {
                // Angle brackets become full-width characters so that text in credits.txt cannot
                // act as rich-text tags. This must happen before the colour tags are added.
                var esc = l.Replace("<", "＜").Replace(">", "＞");
                // A URL runs up to the next whitespace and is only coloured, not made clickable.
                esc = System.Text.RegularExpressions.Regex.Replace(esc, @"https?://\S+",
                    mm => "<color=#1f6fc0>" + mm.Value + "</color>");
                // Lines starting with ■ get a blank line before them and heading styling. Each
                // line, styled or not, ends with a newline.
                credSb.Append(esc.StartsWith("■") ? "\n<size=28><b><color=#0f4c8a>" + esc + "</color></b></size>" : esc).Append('\n');
            }
            var body = U.Label(content, credSb.ToString(), 22, DeckEditor.Ink, TextAnchor.UpperLeft, false, 8);
            body.font = DeckEditor.FontM;
            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// The deck save path is worked out on each access from "decks.json".
        /// </summary>
        string DeckPath => SaveData.PathOf("decks.json");
    }
}
