/*
 * Builds the card creator's edit form and the modal popups laid over it, and drives the local AI
 * reading and the card preview. The small helpers (Section, Row, Lbl, Tog, Input, TextArea) add
 * fixed-height pieces to formContent. Popup clears overlay and builds one dimmed dialog at a time;
 * the name search, ruby, question, trigger and effect pickers all reuse it. All of them edit the
 * shared `cur` card and then call Changed or BuildForm, so the form is rebuilt from the card's
 * current state. Fields such as aiBusy, popupTitle, popupScroll, illust, placeholder and
 * previewTex carry state between calls.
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
    /// <summary>
    /// カード制作（オリジナルカードを作る／作ったカードを編集する）。
    /// </summary>
    public partial class CardCreator : MonoBehaviour
    {
        /// <summary>
        /// For any non-spell type, a power of zero or less becomes 3000 and an empty race gets a
        /// default. A card switched from spell therefore gets usable values. Switching to spell
        /// leaves the old power and race as they are.
        /// </summary>
        void SetType(CardType t)
        {
            cur.Type = t;
            if (t != CardType.Spell && cur.Power <= 0) cur.Power = 3000;
            if (t != CardType.Spell && string.IsNullOrEmpty(cur.Race)) cur.Race = "人里";
            Changed(rebuildForm: true);
        }
        void Section(string s)
        {
            var t = U.Label(this.formContent, "■ " + s, 20, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft);
            U.LE(t.gameObject, -1, 36);
        }
        /// <summary>
        /// Adds one horizontal row, 54 high, to the form. Callers fill it with Lbl, Tog, Input or
        /// button children.
        /// </summary>
        RectTransform Row()
        {
            var r = U.Rect("row", this.formContent);
            U.LE(r.gameObject, -1, 54);
            U.HL(r.gameObject, 6, 2, TextAnchor.MiddleLeft);
            return r;
        }
        /// <summary>
        /// Width and height 46 are set both on the rect and through U.LE, so the row's layout keeps
        /// the label at exactly w.
        /// </summary>
        Text Lbl(Transform parent, string s, float w, int size = 19, TextAnchor a = TextAnchor.MiddleLeft)
        {
            var t = U.Label(parent, s, size, Color.white, a, true, 11);
            U.Fixed(t.rectTransform, w, 46);
            U.LE(t.gameObject, w, 46);
            return t;
        }
        /// <summary>
        /// A selected toggle uses the On color and a white outline. An unselected one uses offCol,
        /// or Off when offCol is null. Callers that pass `default` for the nullable colour get
        /// null, and so Off.
        /// </summary>
        Button Tog(Transform parent, string label, bool on, Action act, float w,
                   Color? offCol = null, int size = 18)
        {
            var b = U.Btn(parent, label, act, on ? On : (offCol ?? Off), size, w, 46);
            if (on) U.Outline(b.gameObject, Color.white);
            return b;
        }
        /// <summary>
        /// Rich text is off on the text component, so tags the user types show as typed. A null
        /// value starts the field empty.
        /// </summary>
        InputField Input(Transform parent, string value, float w)
        {
            var img = U.Panel(parent, Color.white, "input");
            U.Fixed(img.rectTransform, w, 46);
            U.LE(img.gameObject, w, 46);
            var t = U.Label(img.transform, "", 20, CardView.Dark, TextAnchor.MiddleLeft);
            U.Stretch(t.rectTransform, 8, 2, 8, 2); t.supportRichText = false;
            var f = img.gameObject.AddComponent<InputField>();
            f.textComponent = t; f.text = value ?? "";
            return f;
        }
        /// <summary>
        /// Enter inserts a newline instead of ending the edit. Text wraps sideways, and anything
        /// past the box height is cut off, not scrolled.
        /// </summary>
        InputField TextArea(Transform parent, string value, float h)
        {
            var box = U.Panel(parent, Color.white, "textarea");
            U.LE(box.gameObject, -1, h);
            var t = U.Label(box.transform, "", 19, CardView.Dark, TextAnchor.UpperLeft, false);
            U.Stretch(t.rectTransform, 10, 8, 10, 8);
            t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate;
            var f = box.gameObject.AddComponent<InputField>();
            f.textComponent = t; f.lineType = InputField.LineType.MultiLineNewline;
            f.text = value ?? "";
            return f;
        }

        // ---------------- AI（カードの文を読んで、項目を選び直す —— ローカルAI） ----------------
        void AiSuggestBox(CardDef d)
        {
            var lines = CustomCards.SettingsText(d);
            // Height estimate: each line counts as one row plus one more per 40 characters. Lines
            // of 10 and 85 characters give 1 + 3 = 4 rows, so the box is 4*27+22 = 130 high.
            // Mathf.Max keeps at least one row when there are no lines.
            var rows = Mathf.Max(1, lines.Sum(l => 1 + l.Length / 40));
            U.LE(U.Label(formContent, "■ AI提案文章（AIが読み取った設定を、ゲームの文にしたもの）", 17, new Color(0.85f, 0.75f, 1f), TextAnchor.LowerLeft).gameObject, -1, 30);
            var box = U.Panel(formContent, new Color(0.16f, 0.12f, 0.24f), "aiSuggest");
            // An empty list shows a notice in place of the text, and the button below does
            // nothing.
            var body = lines.Count == 0 ? "（読み取れた能力がありません）" : string.Join("\n", lines);
            U.LE(box.gameObject, -1, rows * 27 + 22);
            var t = U.Label(box.transform, body, 18, Color.white, TextAnchor.UpperLeft, false);
            U.Stretch(t.rectTransform, 12, 10, 12, 8);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // ボタンは文の下に並べる
            var r = Row();
            U.Btn(r, "提案文章をカードの文にする",
                () => {
                    if (lines.Count == 0) return;
                    // The lines captured when the box was built become the card text. The rebuild
                    // then regenerates this box from the updated card.
                    cur.Custom.TextOverride = string.Join("\n", lines);
                    Changed(rebuildForm: true);
                    Status("AI提案文章をカードの文にしました");
                }, new Color(0.38f, 0.28f, 0.55f), 17, 300, 46);
            Lbl(r, "書いた文と意味が違う所があれば、下の設定を直してください（提案文章もすぐ変わります）", 620, 14);
        }

        /// <summary>
        /// この端末の中のAIにカードの文を読ませ、読み取った項目をカードに反映する。
        /// </summary>
        void ReadByAI()
        {
            // aiBusy stops a second parse from starting while one runs. It is set before the
            // coroutine starts and cleared first thing in the callback, on both success and error.
            if (aiBusy) return;
            var text = cur.Custom.TextOverride;
            if (string.IsNullOrWhiteSpace(text)) { Status("カードテキストを書いてください"); return; }
            aiBusy = true;
            Status("ローカルAIが読み取っています…（はじめての時は少し時間がかかります）");
            // The form is rebuilt and scrolled to the top when the parse starts, and rebuilt again
            // on every error path.
            BuildForm(resetScroll: true);
            var isSpell = cur.Type == CardType.Spell;
            // The callback gets either a result or an error string. The last argument forwards
            // progress messages from the parser to the status line.
            StartCoroutine(LocalAI.Parse(text, isSpell, (res, err) => {
                aiBusy = false;
                // Errors are shown in red through a rich-text color tag, and the card is left
                // unchanged.
                if (err != null) { Status("<color=#ff8060>" + err + "</color>"); BuildForm(resetScroll: true); return; }
                try
                {
                    // Apply writes the parsed items into cur. Any exception it throws is caught
                    // below and reported instead of breaking the coroutine callback.
                    LocalAI.Apply(cur, res, text);
                    aiShownFor = cur.Id;               // 今の提案を出しているカードの印
                    Changed(rebuildForm: true);
                    // The reported item count is the sum of statics, autos, flags and keywords
                    // after Apply.
                    var count = cur.Custom.Statics.Count + cur.Custom.Autos.Count
                              + cur.Custom.Flags.Count + cur.Keywords.Count;
                    Status("読み取りました（" + count + "項目）。下の設定が合っているか確認してください");
                }
                catch (Exception e)
                {
                    Status("<color=#ff8060>反映できませんでした：" + e.Message + "</color>");
                    BuildForm(resetScroll: true);
                }
            }, msg => Status(msg)));
        }

        /// <summary>取り込んだ絵を読み直し、出来上がりの絵を出し直す。</summary>
        void ReloadIllust()
        {
            // The old texture is destroyed and the placeholder released before loading. Both
            // fields are nulled, so a failed load leaves illust null and RebuildPreview falls back
            // to a placeholder.
            if (illust != null) Destroy(illust);
            CardArt.ReleasePlaceholder(placeholder);
            illust = null; placeholder = null;
            try { illust = CardArt.LoadIllust(cur.Id); }
            catch (Exception e) { Status("画像を読み込めませんでした：" + e.Message); }
            RebuildPreview();
        }

        void RebuildPreview()
        {
            if (cur == null) return;
            // The number is shown only when it is exactly six characters long; otherwise the title
            // says it is decided on save. An orange unsaved mark follows while dirty is set.
            titleText.text = "No." + ((cur.Custom.No ?? "").Length == 6 ? cur.Custom.No : "（保存で決まる）")
                           + "　" + cur.Name + (dirty ? "　<color=#ff9060>（未保存）</color>" : "");

            U.Clear(previewHolder);
            // A placeholder is made only when there is no illustration. The previous one is
            // released first, so repeated rebuilds do not keep old ones.
            if (illust == null)
            {
                CardArt.ReleasePlaceholder(placeholder);
                placeholder = CardArt.Placeholder(cur);
            }
            // Each rebuild renders a new texture. The old one is destroyed first so textures do
            // not pile up.
            if (previewTex != null) Destroy(previewTex);
            previewTex = Assets3D.RenderPreview(cur, CardArt.Settings(cur.Id), illust);
            var obj = U.Rect("cardart", previewHolder);
            obj.sizeDelta = new Vector2(630, 880);
            var img = obj.gameObject.AddComponent<RawImage>();
            img.texture = previewTex; img.raycastTarget = false;
            img.material = Assets3D.FoilUI(cur);
            // 器の大きさに合わせて縮める
            var h = previewHolder.rect.height > 10 ? previewHolder.rect.height : 900f;
            var w = previewHolder.rect.width > 10 ? previewHolder.rect.width : 600f;
            obj.localScale = Vector3.one * Mathf.Min((h - 10) / 880f, (w - 10) / 630f);
            obj.anchorMin = obj.anchorMax = new Vector2(0.5f, 0.5f);
            obj.anchoredPosition = Vector2.zero;
        }

        // ---------------- 入れ物まわり ----------------
        RectTransform Popup(string title, float w, float h, out RectTransform body)
        {
            // The scroll offset is kept only when a popup with the same title is still open, so
            // rebuilding a popup in place keeps its position. Otherwise keep is -1.
            var keep = (popupScroll != null && popupTitle == title && overlay.childCount > 0)
                     ? popupScroll.content.anchoredPosition.y : -1f;
            // Clearing the overlay means only one popup exists at a time. Opening a new one
            // replaces any open popup.
            U.Clear(overlay);
            var dim = U.Panel(overlay, new Color(0, 0, 0, 0.55f), "back");
            U.Stretch(dim.rectTransform);
            Hover.On(dim.gameObject).OnLeft = ClosePopup;
            var box = U.Panel(overlay, new Color(0.12f, 0.11f, 0.19f, 0.98f), "box");
            U.Outline(box.gameObject, new Color(0.9f, 0.78f, 0.4f));
            var boxRt = box.rectTransform;
            boxRt.anchorMin = boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.sizeDelta = new Vector2(w, h);
            var t = U.Label(box.transform, title, 24, new Color(1f, 0.92f, 0.65f), TextAnchor.MiddleLeft, true, 12);
            t.rectTransform.anchorMin = new Vector2(0, 1); t.rectTransform.anchorMax = new Vector2(1, 1);
            t.rectTransform.pivot = new Vector2(0.5f, 1);
            // The title stretches along the top edge but stops 150 px from the right, leaving room
            // for the close button.
            t.rectTransform.offsetMin = new Vector2(16, -60); t.rectTransform.offsetMax = new Vector2(-150, -6);
            var closeBtn = U.Btn(box.transform, "閉じる", ClosePopup, null, 18, 120, 44).GetComponent<RectTransform>();
            closeBtn.anchorMin = closeBtn.anchorMax = new Vector2(1, 1); closeBtn.pivot = new Vector2(1, 1);
            closeBtn.anchoredPosition = new Vector2(-10, -10);
            var scroll = U.Scroll(box.transform, true, out body, new Color(0, 0, 0, 0.2f));
            var s = scroll.GetComponent<RectTransform>();
            s.anchorMin = Vector2.zero; s.anchorMax = Vector2.one;
            // The scroll area fills the box inside a 10 px margin and leaves 66 px at the top for
            // the title and close button.
            s.offsetMin = new Vector2(10, 10); s.offsetMax = new Vector2(-10, -66);
            popupTitle = title; popupScroll = scroll; rowsIn = body;
            // Only a positive offset is restored. A popup that was at the top, offset 0, just
            // opens at the top.
            if (keep > 0) StartCoroutine(RestoreScroll(scroll, keep));
            return boxRt;
        }

        // ---------------- 二つ名を探す ----------------
        void BuildNamePopup(string query)
        {
            var s = this.cur.Custom;
            // With no query, the search starts from the character guessed from the card. Failing
            // that, it uses the main name with ruby marks stripped.
            if (query == null)
            {
                var guess = Characters.Of(this.cur);
                query = guess != null ? guess.Name : Ruby.Strip(s.Main);
            }
            this.nameQuery = query;
            RectTransform body;
            // Every search rebuilds this popup under the same title, so Popup keeps the current
            // scroll position.
            Popup("二つ名を探す", 1100, 760, out body);
            U.VL(body.gameObject, 6, 12, TextAnchor.UpperLeft, true);

            // Same shape as Row, but added to the popup body instead of the form.
            RectTransform BodyRow(float h)
            {
                var r = U.Rect("row", body);
                U.LE(r.gameObject, -1, h);
                U.HL(r.gameObject, 6, 2, TextAnchor.MiddleLeft);
                return r;
            }

            var sr = BodyRow(54);
            Lbl(sr, "キャラクター名", 150);
            InputField inp = Input(sr, query, 360);
            // The button and ending an edit do the same thing. The raw text becomes the card's
            // Sub, and the popup is rebuilt, searching with ruby stripped.
            U.Btn(sr, "探す", () => { var s2 = this.cur.Custom; s2.Sub = inp.text; this.BuildNamePopup(Ruby.Strip(inp.text)); }, new Color(0.35f, 0.6f, 0.9f), 18, 110, 46);
            inp.onEndEdit.AddListener(v => { var s2 = this.cur.Custom; s2.Sub = v; this.BuildNamePopup(Ruby.Strip(v)); });
            Lbl(sr, "漢字・ひらがな・下の名前だけでも探せます", 330, 15);

            // At most six matches are shown.
            var hits = Characters.Search(query).Take(6).ToList();
            if (hits.Count == 0)
            {
                // An empty character list gets a different message from a search that simply found
                // nothing.
                U.LE(U.Label(body, Characters.All.Count == 0 ? "キャラクターの一覧（characters.json）が読めません" : "見つかりませんでした",
                             20, new Color(1f, 0.7f, 0.6f)).gameObject, -1, 40);
                return;
            }
            foreach (var c in hits)
            {
                var c2 = c;
                U.LE(U.Label(body, "<b>" + c.Name + "</b>（" + c.Kana + "）　<size=16><color=#9fc8ff>初出："
                    + Characters.WorkName(c.Work) + "　カードNo " + c.Prefix + "○○</color></size>",
                    22, Color.white).gameObject, -1, 36);
                U.LE(U.Label(body, string.IsNullOrEmpty(c.Ability) ? "　能力：（登録なし）" : "　能力：<color=#ffd890>" + c.Ability + "</color>",
                    18, new Color(0.9f, 0.9f, 1f)).gameObject, -1, 30);
                var tr = BodyRow(52);
                Lbl(tr, "　二つ名", 100, 17);
                if (c.Titles.Count == 0) Lbl(tr, "（登録なし）", 160, 16);
                foreach (var tt in c.Titles)
                {
                    var tt2 = tt;
                    U.Btn(tr, tt, () => {
                        var s3 = this.cur.Custom;
                        s3.Sub = tt2;
                        this.BuildNamePopup(Ruby.Strip(tt2));
                    }, s.Sub == tt ? On : new Color(0.30f, 0.32f, 0.48f), 17, Mathf.Max(150, 30 + tt.Length * 19), 44);
                }
                var ar = BodyRow(52);
                Lbl(ar, "", 100);
                U.Btn(ar, "名前をこのキャラにする（1字ずつルビ）", () => {
                    var s4 = this.cur.Custom;
                    // Sub takes the character's first title, or empty when there is none. The
                    // popup is then rebuilt with a null query, so the search is guessed again from
                    // the updated card.
                    s4.Sub = c2.Titles.FirstOrDefault() ?? "";
                    s4.Main = c2.NameWithRuby;
                    this.BuildNamePopup(null);
                    this.Status("名前を「" + c2.Name + "」にしました。「ルビを振る」で漢字ごとによみを確かめられます");
                }, new Color(0.30f, 0.55f, 0.40f), 16, 330, 42);
                // Opens a web search for the name plus the work name, URL-escaped.
                U.Btn(ar, "ネットで調べる", () => Application.OpenURL("https://www.google.com/search?q=" + Uri.EscapeDataString(c2.Name + " " + Characters.WorkName(c2.Work))), new Color(0.45f, 0.40f, 0.60f), 16, 180, 42);
                U.LE(U.Panel(body, new Color(1f, 1f, 1f, 0.15f), "sep").gameObject, -1, 2);
            }
        }

        // ---------------- ルビ（漢字1字ずつ入力） ----------------
        /// <summary>※ テストからだけ呼ぶ。</summary>
        public void TestNamePopup(string q) { BuildNamePopup(q); }
        /// <summary>
        /// testGuess makes the ruby popup start guessing readings as soon as it is built.
        /// </summary>
        public void TestRubyPopup(bool guess = false) { testGuess = guess; BuildRubyPopup(); }
        public void TestSetName(string sub, string main)
        {
            cur.Custom.Sub = sub; cur.Custom.Main = main;
            Changed(rebuildForm: true);
        }

        /// <summary>今入っている文に合わせて、漢字ごとに読みの入力欄を作る（片方だけ、両方、どちらも無し）。</summary>
        void BuildRubyPopup()
        {
            var s = this.cur.Custom;
            RectTransform body;
            Popup("ルビを振る（漢字1字ずつ）", 1180, 760, out body);
            U.VL(body.gameObject, 6, 12, TextAnchor.UpperLeft, true);

            var note = U.Label(body,
                "漢字の下の欄に、その字のよみを入れてください（空欄の字にはルビを振りません）。\n" +
                "「十六夜」のように何字かで1つのよみの時は、最初の字に「いざよい」と入れて、後の字を空欄にすると、まとめて振ります。",
                16, new Color(0.85f, 0.85f, 0.95f));
            U.LE(note.gameObject, -1, 52);

            var editors = new List<(bool, List<(char, InputField)>)>();
            // Sub is edited first, then Main. A field that is blank once ruby is stripped gets no
            // editor.
            foreach (var (sub, text) in new[] { (true, s.Sub), (false, s.Main) })
            {
                if (string.IsNullOrWhiteSpace(Ruby.Strip(text))) continue;
                var tag = U.Label(body, sub ? "二つ名" : "名前", 20, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft);
                U.LE(tag.gameObject, -1, 30);

                var chars = new List<(char ch, string init)>();
                // Each parsed segment places its reading on the segment's first character and
                // leaves the rest blank. A grouped reading such as ｜十六夜《いざよい》 therefore reopens
                // the way the note describes.
                foreach (var (ruby, rb) in Ruby.Parse(text))
                    for (int i = 0; i < ruby.Length; i++)
                        chars.Add((ruby[i], rb != null && i == 0 ? rb : ""));

                var grid = U.Rect("chars", body);
                const int per = 12;
                // The grid height allows for 12 cells per row at 96 each, plus 4. For 13
                // characters that is 2 rows, so 196.
                U.LE(grid.gameObject, -1, ((chars.Count + per - 1) / per) * 96 + 4);
                U.Grid(grid.gameObject, new Vector2(88, 90), new Vector2(4, 6), 2);

                var cells = new List<(char, InputField)>();
                foreach (var (ch, init) in chars)
                {
                    var cell = U.Rect("cell", grid);
                    var ch2 = U.Label(cell, ch.ToString(), 30, Color.white, TextAnchor.MiddleCenter);
                    ch2.font = DeckEditor.FontDB;
                    ch2.rectTransform.anchorMin = new Vector2(0, 0.5f); ch2.rectTransform.anchorMax = Vector2.one;
                    ch2.rectTransform.offsetMin = ch2.rectTransform.offsetMax = Vector2.zero;
                    InputField inp = null;
                    // Only kanji get an input box. Other characters keep a null field, which the
                    // apply step treats as having no reading.
                    if (Ruby.IsKanji(ch))
                    {
                        var w = U.Panel(cell, Color.white, "input");
                        w.rectTransform.anchorMin = new Vector2(0, 0); w.rectTransform.anchorMax = new Vector2(1, 0.48f);
                        w.rectTransform.offsetMin = w.rectTransform.offsetMax = Vector2.zero;
                        var t = U.Label(w.transform, "", 17, new Color(0.10f, 0.10f, 0.15f), TextAnchor.MiddleCenter);
                        t.supportRichText = false;
                        U.Stretch(t.rectTransform, 3, 2, 3, 2);
                        inp = w.gameObject.AddComponent<InputField>();
                        inp.textComponent = t; inp.text = init;
                    }
                    cells.Add((ch, inp));
                }
                editors.Add((sub, cells));
            }

            var actions = U.Rect("buttons", body);
            U.LE(actions.gameObject, -1, 60);
            U.HL(actions.gameObject, 12, 4, TextAnchor.MiddleLeft);
            Text guessMsg = null;
            CharInfo guess = null;
            // guessMsg and guess are captured as variables and assigned further down, so a click
            // sees their later values.
            U.Btn(actions, "よみを推測する", () => StartCoroutine(GuessReadings(editors, guessMsg, guess)), new Color(0.35f, 0.50f, 0.80f), 18, 210, 52);
            U.Btn(actions, "このルビにする", () => {
                foreach (var (sub, cells) in editors)
                {
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var (ch, inp) = cells[i];
                        // A missing or blank reading leaves the character as plain text.
                        var gloss = inp != null ? inp.text.Trim() : "";
                        if (gloss.Length == 0) { sb.Append(ch); continue; }
                        sb.Append("｜").Append(ch);
                        // Following characters with no reading join the group until a space or the
                        // next reading. For example, 十 with いざよい and blank 六, 夜 gives ｜十六夜《いざよい》.
                        while (i + 1 < cells.Count && cells[i + 1].Item1 != ' '
                               && (cells[i + 1].Item2 == null || cells[i + 1].Item2.text.Trim().Length == 0))
                        { sb.Append(cells[i + 1].Item1); i++; }
                        sb.Append("《").Append(gloss).Append("》");
                    }
                    var v = sb.ToString();
                    // Only fields that got an editor are rewritten. A skipped blank field keeps
                    // its value.
                    if (sub) cur.Custom.Sub = v; else cur.Custom.Main = v;
                }
                BuildForm(resetScroll: true);
                Status("ルビを振りました。上欄の形を確かめてください");
            }, On, 20, 220, 52);
            U.Btn(actions, "ルビを全部外す", () => {
                var s2 = this.cur.Custom;
                // Both the second name and the main name lose all ruby marks, whether or not they
                // had an editor.
                s2.Sub = Ruby.Strip(s2.Sub);
                s2.Main = Ruby.Strip(s2.Main);
                BuildForm(resetScroll: true);
            }, new Color(0.55f, 0.30f, 0.35f), 18, 200, 52);

            guess = Characters.Of(this.cur);
            if (testGuess) { testGuess = false; StartCoroutine(GuessReadings(editors, guessMsg, guess)); }
            guessMsg = U.Label(body, "「よみを推測する」：キャラ名・東方の言葉・これまで振ったルビから当て、わからない所はローカルAIが推測します（空欄だけ埋めます）",
                15, new Color(0.80f, 0.85f, 1f));
            U.LE(guessMsg.gameObject, -1, 30);

            // The shortcut button appears only when the guessed character has a stored ruby form.
            // It replaces the whole main name with that form.
            if (guess != null && !string.IsNullOrEmpty(guess.Ruby))
                U.Btn(actions, "名前を「" + guess.Name + "」のルビにする",
                    () => { cur.Custom.Main = guess.Ruby; BuildForm(resetScroll: true); Status("名前をルビにしました"); },
                    new Color(0.30f, 0.55f, 0.40f), 17, 330, 52);
        }

        /// <summary>
        /// True when the cell has an input box whose trimmed reading is two or more characters
        /// long.
        /// </summary>
        static bool GroupNext(List<(char, InputField)> cells, int i)
            => cells[i].Item2 != null && cells[i].Item2.text.Trim().Length >= 2;

        // ---------------- 入れ物を開け閉めする ----------------
        void ClosePopup()
        {
            U.Clear(overlay);
            // Forgetting the title and scroll means the next Popup does not try to restore a
            // scroll position from a closed dialog.
            popupScroll = null; popupTitle = null;
        }

        IEnumerator RestoreScroll(ScrollRect sr, float y)
        {
            // The clamp is run on two frames in a row. The canvas is forced to update each time so
            // content and viewport sizes are current.
            for (int i = 0; i < 2; i++)
            {
                // The popup may have been replaced or closed, which destroys the ScrollRect,
                // before this frame runs.
                if (sr == null) yield break;
                Canvas.ForceUpdateCanvases();
                var c = sr.content;
                // Scrolling is clamped to what the content allows. With content 1200 and viewport
                // 600, max is 600, so a saved 800 becomes 600. Zeroing the velocity stops leftover
                // inertia from moving it again.
                var max = Mathf.Max(0f, c.rect.height - sr.viewport.rect.height);
                c.anchoredPosition = new Vector2(c.anchoredPosition.x, Mathf.Min(y, max));
                sr.velocity = Vector2.zero;
                yield return null;
            }
        }

        void Ask(string msg, params (string label, Color col, Action act)[] choices)
        {
            RectTransform body;
            Popup(msg, 760, 240, out body);
            U.HL(body.gameObject, 16, 16, TextAnchor.MiddleCenter);
            for (int i = 0; i < choices.Length; i++)
            {
                var c = choices[i];
                // The popup is closed before the action runs, so an action that opens another
                // popup is not undone. Cancel is always added last.
                U.Btn(body, c.label, () => { ClosePopup(); c.act(); }, c.col, 20, 220, 64);
            }
            U.Btn(body, "キャンセル", ClosePopup, null, 20, 160, 64);
        }

        void PickTrigger(CustomAbility a)
        {
            RectTransform body;
            Popup("いつ働く能力にしますか？", 900, 300, out body);
            U.Grid(body.gameObject, new Vector2(200, 64), new Vector2(10, 10), 10);
            // Every trigger except "spell" is offered. The one the ability already uses is drawn
            // as selected.
            foreach (var t in CustomCards.Triggers.Where(t => t.Key != "spell"))
            {
                var t2 = t;
                Tog(body, t.Label, a.Trigger == t.Key, () => {
                    a.Trigger = t2.Key; ClosePopup(); Changed(rebuildForm: true);
                }, 200, default, 20);
            }
        }

        /// <summary>効果を選ぶ。任意の効果を1つ足すのと、入っている効果を選び直すのに使う。</summary>
        void PickEffect(CustomAbility a)
        {
            RectTransform body;
            // A null ability means "add a new one"; otherwise the chosen effect replaces the given
            // ability's effect.
            Popup(a != null ? "効果を選んでください" : "追加する効果を選んでください", 1300, 860, out body);
            U.VL(body.gameObject, 4, 8, TextAnchor.UpperLeft, true);
            foreach (var g in CustomCards.Effects.GroupBy(e => e.Group))
            {
                var h = U.Label(body, "■ " + g.Key, 20, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft);
                U.LE(h.gameObject, -1, 34);
                var r = U.Rect("g", body);
                var cnt = g.Count();
                // Buttons sit three to a row. (cnt+2)/3 rounds up, so 7 effects make 3 rows and a
                // height of 3*66+8 = 206.
                U.LE(r.gameObject, -1, ((cnt + 2) / 3) * 66 + 8);
                U.Grid(r.gameObject, new Vector2(400, 60), new Vector2(8, 6), 2);
                foreach (var e in g)
                {
                    var e2 = e;
                    var bb = Tog(r, e.Label, a != null && a.Effect == e.Key, () => {
                        ClosePopup();
                        if (a == null)
                        {
                            // A new ability's trigger is "spell" on spell cards and "enter"
                            // otherwise. Its number starts at the effect's default.
                            var t0 = cur.Type == CardType.Spell ? "spell" : "enter";
                            cur.Custom.Abilities.Add(new CustomAbility { Trigger = t0, Effect = e2.Key, N = e2.Def });
                        }
                        else { a.Effect = e2.Key; a.N = e2.Def; }
                        Changed(rebuildForm: true);
                    }, 400, default, 17);
                    // Hovering shows the effect's text filled in with its default number.
                    Hover.On(bb.gameObject).OnEnter = () => Status(e2.Format(e2.Def));
                }
            }
        }

        /// <summary>持続の効果を作る／書き換える。</summary>
        void EditStatic(int idx)
        {
            var list = cur.Custom.Statics;
            StaticAbility v;
            // A negative index means a new static ability. Durable cards default to affecting all
            // of their own side; other cards default to affecting themselves, with a power effect
            // of 1000.
            if (idx < 0)
            {
                v = new StaticAbility { Self = !CustomCards.IsDurable(cur), MyAll = CustomCards.IsDurable(cur), Effect = "power", N = 1000 };
            }
            else v = list[idx].Clone();
            BuildStaticEditor(v, idx);
        }
    }
}
