/*
 * Builds a debug screen for editing each character's spoken lines per trigger, and saves every
 * change as soon as it is made. Init lays out three scrolling columns (characters, triggers,
 * editor) and calls Rebuild. The fields chara, key, adding and search hold the current selection.
 * Click handlers change those fields and then rebuild only the columns that depend on them. Keys
 * come in several forms: a plain trigger, "kind:cardId", "kindVs:opponentId", "menuKey:chapterId",
 * or the SpecialKey marker. Edits go straight to DialogueTexts or CharaSpecial, and Saved then
 * stamps the status label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Slider = UnityEngine.UI.Slider;
using Color = UnityEngine.Color;
using Melranex;

namespace EvlaRix
{
    /// <summary>
    /// セリフ編集画面（デバッグ）。キャラごとのきっかけに、言わせるセリフを書き、
    /// 優先度 / テンション強（ぎざぎざ）/ カットイン を付けられる。
    /// 書いたら即 dialogue_lines.json に保存する。
    /// </summary>
    public class DialogueEditor : MonoBehaviour
    {
        static readonly Color Ink = new Color(0.12f, 0.2f, 0.3f);
        static readonly Color Edge = new Color(0.35f, 0.6f, 0.85f);

        // 吹き出しを持つキャラ（メニューの魔理沙もここから選べる）
        static readonly string[] Charas =
        {
            "001", "002", "058", "039", "040", "042", "043", "044", "045",
            "031", "031_tut", "menu_002"
        };

        // メニュー画面の台詞のきっかけ
        public static readonly (string key, string label)[] MenuKeys =
        {
            ("menuEnter", "メニュー画面に入った"),
            ("menuClick", "メニュー画面で魔理沙をクリックした"),
        };

        /// <summary>
        /// Ordinary triggers listed for every non-menu character; their order here is the row order
        /// in the middle column, and their labels are what KeyLabel returns for a plain key.
        /// </summary>
        public static readonly (string key, string label)[] Keys =
        {
            ("start", "対戦の始め"), ("turn", "自分のターンの始め"), ("draw", "ターンの始めにカードを引いた"),
            ("summon", "ブレイカーを召喚した"), ("summonSelf", "自分のカードを召喚した"), ("spell", "アクションを使った"),
            ("attack", "攻撃した"), ("bigattack", "大きなパワーで攻撃した"),
            ("damage", "シールドをブレイクされた"), ("bigdamage", "シールドを2枚以上ブレイクされた"),
            ("directHit", "直接攻撃された"), ("hit", "相手のシールドをブレイクした"),
            ("killOpp", "相手のブレイカーを破壊した"), ("lostMine", "自分のブレイカーが破壊された"),
            ("counterMe", "相手が食らいボムを使った"), ("counterOpp", "自分が食らいボムを使った"),
            ("heal", "ひと息ついた"), ("pinch", "自分のシールドが残り1枚以下"), ("oppPinch", "相手のシールドが残り1枚以下"),
            ("finish", "とどめの決め台詞（ダイレクトアタック）"), ("win", "勝った"), ("lose", "負けた"),
        };

        // 大技の特殊セリフのきっかけ
        static readonly (string kind, string word)[] SpecialKinds =
        {
            ("summonCard", "召喚"), ("attackCard", "アタック"), ("spellCard", "アクション"),
            ("startVs", "対戦の始め"), ("winVs", "勝った"), ("loseVs", "負けた"),
        };

        App app;
        /// <summary>
        /// Each of the three list fields holds the scroll content returned by Column, and
        /// BuildLeft, BuildMid and BuildEdit each clear and refill one of them.
        /// </summary>
        RectTransform root, leftList, midList, editPanel;
        string chara = "002"; // 選んでいるキャラ
        string key = "start"; // 選んでいるきっかけ
        /// <summary>
        /// While this is non-null, BuildEdit shows the picker instead of the editor, and no trigger
        /// row is drawn as selected.
        /// </summary>
        string adding;        // 特殊セリフのドロップダウンを開いている種類
        string search = "";   // カード探し
        Text msg;

        /// <summary>
        /// Contains no colon and matches no entry in Keys, so BuildEdit must test for it before the
        /// ordinary editor runs.
        /// </summary>
        const string SpecialKey = "_special"; // 特殊演出の行を選んでいる印

        /// <summary>
        /// Only the exact id "menu_002" counts as the menu character.
        /// </summary>
        static bool IsMenu(string id) => id == "menu_002";
        // 対戦相手として選べるキャラ（チュートリアル教官とメニューの魔理沙は除く）
        static bool IsDuelChara(string id) => !id.EndsWith("_tut") && !IsMenu(id);
        // チュートリアル教官は特別：相手ごとの掛け合いは「相手が教官の時」のセリフを使う。
        static bool IsTutOpp(string me, string opp) => me == "002" && opp.EndsWith("_tut");

        // メニューの魔理沙（menu_002）は 002 の顔画像を使う
        static string FaceId(string id) => IsMenu(id) ? "002" : id.Replace("_tut", "");
        // "startVs" など、対戦相手別の掛け合いか
        static bool VsKind(string kind) => kind.EndsWith("Vs");

        // キャラの表示名
        static string CharaName(string id)
        {
            // The tutorial id gets its own label, so it is told apart from the ordinary character
            // whose face it shares.
            if (id == "031_tut") return "アリス（チュートリアル）";
            return IsMenu(id) ? "メニュー魔理沙" : Avatars.DisplayName(id);
        }

        /// <summary>
        /// Turns a key into a row title in one of three ways. Menu keys with a chapter suffix are
        /// checked first, because they also contain a colon and would otherwise be read as card
        /// keys. For example, "menuClick:ch1" becomes "【&lt;chapter title&gt;を最後に遊んだ時】" followed by
        /// the menuClick label.
        /// </summary>
        public static string KeyLabel(string k)
        {
            // 〔つながり〕"menuClick:chapterX"：メニューで魔理沙をクリックした直後、そのストーリーの場所を話題にして反応する。
            if (k.Contains(":") && MenuKeys.Any(m => k.StartsWith(m.key + ":")))
            {
                var parts = k.Split(':');
                // The chapter list is loaded before it is searched; an unknown chapter id is shown
                // as the raw id.
                StoryData.Load();
                var ch = StoryData.Chapters.FirstOrDefault(c => c.Id == parts[1]);
                var what = MenuKeys.First(m => m.key == parts[0]).label;
                return "【" + (ch != null ? ch.Title : parts[1]) + "を最後に遊んだ時】" + what;
            }
            if (k.Contains(":")) // 大技の特殊セリフ「済:044」「spellVs:001」
            {
                var parts = k.Split(':');
                // FirstOrDefault on a tuple array yields a tuple whose word is null, so an unknown
                // kind falls back to its raw text.
                var kind = SpecialKinds.FirstOrDefault(x => x.kind == parts[0]).word ?? parts[0];
                // 対戦相手別の掛け合い
                if (VsKind(parts[0])) return "【相手別】" + CharaName(parts[1]) + "が相手の時：" + kind;
                // カードIDだけでなくカード名で出す（「済」「迎」など説明が短いカードは名前で見分けられない）
                int cardId;
                // If the suffix is not a number, cardId stays 0, and the title then reads "No.0"
                // unless the card table has an entry for 0.
                int.TryParse(parts[1], out cardId);
                string name;
                name = Melranex.CardDB.All.TryGetValue(cardId, out var def)
                    ? def.Name
                    : string.Format("No.{0}", cardId);
                // Example: "summonCard:44" gives "【特定】<card name>を召喚した", while "spellCard:…" ends
                // in "で使った".
                return "【特定】" + name + "を" + kind + (parts[0] == "spellCard" ? "で使った" : "した");
            }
            // A plain key is looked up in Keys, then in MenuKeys, and if both miss, the key itself
            // is returned.
            return Keys.FirstOrDefault(x => x.key == k).label ?? MenuKeys.FirstOrDefault(x => x.key == k).label ?? k;
        }

        /// <summary>
        /// Must run before anything else, since every Build method uses root and the column fields
        /// it sets. The full-screen background takes pointer raycasts, while the veil above it lets
        /// them pass through.
        /// </summary>
        public void Init(App app)
        {
            this.app = app;
            root = (RectTransform)transform;
            var bg = MD.Raw(root, StoryBg.Get("sky"), Color.white, "bg");
            U.Stretch(bg.rectTransform);
            bg.raycastTarget = true;
            var veil = U.Panel(root, new Color(0.9f, 0.97f, 1f, 0.6f), "veil");
            U.Stretch(veil.rectTransform);
            veil.raycastTarget = false;
            MD.TopBar(root, "デュエル中のセリフ編集（デバッグ）", () => app.ShowDebug());
            msg = U.Label(root, "変更はすぐに保存されます（dialogue_lines.json）", 20, Ink, TextAnchor.MiddleRight);
            msg.rectTransform.anchorMin = msg.rectTransform.anchorMax = new Vector2(1, 1);
            msg.rectTransform.pivot = new Vector2(1, 1);
            msg.rectTransform.sizeDelta = new Vector2(1000, 40);
            // Anchored to the top-right corner; Saved rewrites this label after every change.
            msg.rectTransform.anchoredPosition = new Vector2(-30, -96);

            // The columns span 1–20 %, 21–60 % and 61–99 % of the screen width, leaving a small
            // gap between them.
            leftList = Column(0.01f, 0.20f, "キャラクター");
            midList = Column(0.21f, 0.60f, "出来事（クリックで選ぶ）");
            editPanel = Column(0.61f, 0.99f, "セリフ");
            Rebuild();
        }

        /// <summary>
        /// Returns the scroll view's content rather than the panel, so rows added to it take part
        /// in scrolling and the vertical layout.
        /// </summary>
        RectTransform Column(float x0, float x1, string title)
        {
            var panel = U.Panel(root, new Color(1, 1, 1, 0.9f), "col");
            U.Anchor(panel.rectTransform, x0, 0.02f, x1, 0.86f);
            U.Outline(panel.gameObject, Edge, 2);
            var tt = U.Label(panel.transform, title, 24, Ink, TextAnchor.MiddleLeft);
            tt.font = DeckEditor.FontDB;
            U.Anchor(tt.rectTransform, 0, 0.94f, 1, 1);
            tt.rectTransform.offsetMin = new Vector2(16, 0);
            var sc = U.Scroll(panel.transform, true, out var content, new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Anchor(sc.GetComponent<RectTransform>(), 0, 0, 1, 0.94f, 8);
            U.VL(content.gameObject, 6);
            DeckEditor.AddScrollbar(sc);
            return content;
        }

        /// <summary>
        /// Used when the character changes. Handlers that change only the key call BuildMid and
        /// BuildEdit instead, because the left list depends only on chara.
        /// </summary>
        void Rebuild()
        {
            BuildLeft();
            BuildMid();
            BuildEdit();
        }

        /// <summary>
        /// Appends the current time, as HH:mm:ss in full-width parentheses, to the given message or
        /// to the default one.
        /// </summary>
        void Saved(string what = null) => msg.text = (what ?? "保存しました") + $"（{DateTime.Now:HH:mm:ss}）";

        // 優先度を変えられるきっかけか
        static bool IsTalkKey(string k) => k == "start" || k == "win" || k == "lose"
            || k.StartsWith("startVs:") || k.StartsWith("winVs:") || k.StartsWith("loseVs:");

        // 今のセリフ（保存済み → ゲームに入っているセリフ）
        static List<string> Lines(string id, string k)
        {
            // Lookup order: saved text; then, for colon keys, the built-in lines straight away;
            // then the tutorial bubble text for "031_tut"; then the finish defaults when there are
            // any; otherwise the built-in lines.
            var texts = DialogueTexts.Get(id, k);
            if (texts != null) return texts;
            if (k.Contains(":")) return Dialogue.Lines(id, k).ToList();
            // チュートリアルの教官：セリフをまだ試していない行でも初期値（ゲームで出るセリフ）を開く
            if (id == "031_tut")
            {
                var b = Melranex.TutorialTexts.Bubble(k);
                if (b != null) return b;
            }
            if (k == "finish")
            {
                var defs = Dialogue.FinishDefaults(id);
                if (defs.Count > 0) return defs;
            }
            return Dialogue.Lines(id, k).ToList();
        }

        // 未設定の時にゲームで使われているセリフ
        static List<string> Defaults(string id, string k)
        {
            // Mirrors Lines without the saved text and without the tutorial branch. Callers
            // compare an edit against this list and use its count to decide whether a row has
            // built-in lines.
            if (k.Contains(":")) return Dialogue.Lines(id, k).ToList();  // 対戦相手別の掛け合い
            if (k == "finish" && Dialogue.FinishDefaults(id).Count > 0) return Dialogue.FinishDefaults(id);
            return Dialogue.Lines(id, k).ToList();
        }

        void BuildLeft()
        {
            // The list is rebuilt from scratch, so the ▶ marker and highlight follow the current
            // chara.
            U.Clear(leftList);
            foreach (var id in Charas)
            {
                var cid = id;
                bool sel = id == chara;
                Row(leftList, (sel ? "▶ " : "") + CharaName(id), sel, () =>
                {
                    chara = cid; adding = null;
                    // Moving to the menu character jumps to its first menu key. Moving to another
                    // character resets a colon key or a menu key to "start", because those keys
                    // may not exist in the new list. A plain key is kept, so the same trigger
                    // stays selected.
                    if (IsMenu(cid)) key = MenuKeys[0].key;
                    else if (key.Contains(":") || MenuKeys.Any(m => m.key == key)) key = "start"; // ふつうの行だけが並ぶキャラではリセット
                    Rebuild();
                });
            }
            U.LE(U.Label(leftList, "1行に1つずつ書くと、その中からランダムに1つ出ます。\n＜改＞と書くと、そこで改行します。\n空にすると、そのセリフは出ません（元に戻すと、ゲームに入っているセリフ）。", 16, Ink), -1, 150);
        }

        void BuildMid()
        {
            U.Clear(midList);
            // The menu character shows only the menu keys and their per-chapter variants, and
            // returns before the special-effect row and the ordinary triggers.
            if (IsMenu(chara))
            {
                foreach (var m in MenuKeys) AddRow(m.key);
                U.LE(U.Label(midList, "── ストーリーで最後に遊んだ話ごと（メニューの背景もその話の場所。空なら上のふつうのセリフ）──", 18, Ink), -1, 36);
                StoryData.Load();
                foreach (var ch in StoryData.Chapters)
                    foreach (var m in MenuKeys) AddRow(m.key + ":" + ch.Id);
                return;
            }
            {
                var sp = CharaSpecial.Get(chara);
                // Counts as selected only when the marker key is set and no picker is open.
                bool selected = key == SpecialKey && adding == null;
                // An effect value with no matching label is shown as the raw value.
                string effectName = CharaSpecial.Effects.FirstOrDefault(x => x.v == sp.Effect).label ?? sp.Effect;
                Row(midList, (CharaSpecial.Edited(chara) ? "<color=#d05a00>[変更]</color>" : "") +
                    "<b>★ 特殊演出（対戦相手の時）</b>：演出 " + effectName + " ／ 専用BGM " + BGM.Name(sp.Bgm),
                    selected, () => { key = SpecialKey; adding = null; BuildMid(); BuildEdit(); });
            }
            // Ordinary triggers come first, then the opponent exchanges, then any other saved
            // special keys. The Where keeps a key already listed by VsKeys from showing twice.
            foreach (var k in Keys) AddRow(k.key);
            var vs = VsKeys(chara);
            if (vs.Count > 0)
            {
                U.LE(U.Label(midList, "── 相手別の掛け合い（始め・勝った・負けた）──", 18, Ink), -1, 36);
                foreach (var k in vs) AddRow(k);
            }
            foreach (var k in DialogueTexts.Specials(chara).Where(k => !vs.Contains(k)))
                AddRow(k);
            // One "add" button per special kind. It is highlighted while its picker is open, and
            // clicking it clears the card search.
            foreach (var (kind, word) in SpecialKinds)
            {
                var kd = kind;
                var b = U.Btn(midList, VsKind(kind) ? "＋ 対戦相手ごとの「" + word + "」のセリフ枠" : "＋ 特定の" + (kind == "spellCard" ? "アクションを使った" : "ブレイカーを" + word + "した") + "時のセリフ枠",
                    () => { adding = kd; search = ""; BuildMid(); BuildEdit(); }, adding == kind ? new Color(1f, 0.65f, 0.2f) : new Color(0.3f, 0.6f, 0.9f), 18, 600, 44);
                U.LE(b.gameObject, -1, 44);
                b.GetComponentInChildren<Text>().font = DeckEditor.FontM;
            }
        }

        void AddRow(string k)
        {
            // Copied so that the click handler selects this row's key.
            var kk = k;
            bool sel = k == key && adding == null;
            var slot = DialogueTexts.GetSlot(chara, k);
            // A slot counts as edited when it has lines or either flag set; a slot with only a
            // priority does not.
            bool edited = slot != null && (slot.Lines.Count > 0 || slot.Tension || slot.CutIn);
            var lines = Lines(chara, k);
            string flags = slot == null ? "" : (slot.Tension ? "<color=#d03030>[強]</color>" : "") + (slot.CutIn ? "<color=#3060d0>[カットイン]</color>" : "");
            // 教官が相手の未設定の行は、通常の相手のセリフを使う
            string tutHint = slot == null && k.EndsWith("_tut")
                ? "<color=#8899aa>（未設定：" + CharaName(k.Split(':')[1].Replace("_tut", "")) + "（通常）のセリフを使う）</color>"
                : "<color=#8899aa>（なし）</color>";
            // The [変更] tag is left off added colon slots that have no built-in lines, since the
            // whole row is new. For an unset "_tut" exchange the hint names the normal opponent;
            // for example, "startVs:031_tut" names "031". Lines are joined with " ／ " and
            // flattened onto one line.
            Row(midList, (edited && (!k.Contains(":") || Defaults(chara, k).Count > 0) ? "<color=#d05a00>[変更]</color>" : "") + flags + "<b>" + KeyLabel(k) + "</b>：" +
                (lines.Count == 0 ? tutHint : string.Join(" ／ ", lines).Replace("\n", " ")), sel, () => { key = kk; adding = null; BuildMid(); BuildEdit(); });
        }

        /// <summary>
        /// The picker takes precedence over the special-effect view, which takes precedence over
        /// the ordinary editor.
        /// </summary>
        void BuildEdit()
        {
            U.Clear(editPanel);
            if (adding != null) { BuildPicker(); return; }
            if (key == SpecialKey) { BuildSpecial(); return; }

            // 選んでいるキャラの画像
            var prev = U.Rect("preview", editPanel); U.LE(prev.gameObject, -1, 170);
            string face = FaceId(chara); // この名前でキャラの画像が見つかる
            if (Avatars.Get(face) != null)
            {
                var (tex, f) = Avatars.Face(face, 0);
                var icon = MD.Raw(prev, tex, Color.white, "face");
                // Shows the upper half of the face rectangle. The width keeps its pixel aspect: a
                // 200×400 px face gives a 200×200 crop, drawn at 170×170. Mathf.Max(1, …) avoids
                // dividing by zero.
                icon.uvRect = new Rect(f.x, f.y + f.height * 0.5f, f.width, f.height * 0.5f);
                var r = icon.rectTransform;
                r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(170f * f.width * tex.width / Mathf.Max(1, f.height * 0.5f * tex.height), 170);
            }
            // True for an exchange whose opponent is the tutorial instructor; it changes the help
            // text and the revert button.
            bool tutVs = key.Contains(":") && key.EndsWith("_tut");
            U.LE(U.Label(editPanel, "<b>" + CharaName(chara) + "</b>：「" + KeyLabel(key) + "」の時のセリフ。\n1行に1つずつ書きます（＜改＞で改行）。" +
                (tutVs ? "\n書いていない間は、" + CharaName(key.Split(':')[1].Replace("_tut", "")) + "（通常）が相手の時のセリフが出ます。" : ""), 18, Ink), -1, tutVs ? 120 : 60);

            // 変更
            var box = Field(editPanel, string.Join("\n", Lines(chara, key)), 220, true);
            // On end of edit, splits the text into lines, trims them and drops blank ones. An
            // empty result becomes the "（なし）" marker for a plain key, for a key with built-in
            // lines, or for an existing "_tut" slot. A result equal to the defaults saves null, so
            // the slot goes back to unset. Example: defaults ["A","B"] and text "A\n\n B " give
            // ["A","B"], so null is saved. An emptied card slot with no defaults also matches and
            // saves null.
            box.onEndEdit.AddListener(v =>
            {
                var cur = v.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                var def = Defaults(chara, key);
                if (cur.Count == 0)
                {
                    // 空にした時は「（なし）」として保存し、そのセリフを言わせない
                    if (!key.Contains(":") || def.Count > 0 || (key.EndsWith("_tut") && DialogueTexts.GetSlot(chara, key) != null))
                        cur = new List<string> { "（なし）" };
                }
                // 元のセリフと全く同じ内容だけは「未設定」に戻し、「変更」を付けない（ゲームで出る通りのまま）。
                // 「（なし）」は「そのセリフは出さない」の意味なので、変更していないとは言わない。
                DialogueTexts.Set(chara, key, cur.SequenceEqual(def) ? null : cur);
                // Only the middle list is rebuilt; the edit panel, including this field, stays as
                // it is.
                Saved();
                BuildMid();
            });

            // 置き方
            var slot = DialogueTexts.GetSlot(chara, key);
            // Read once per build. The toggle handlers pass these captured values, one inverted,
            // and then rebuild so the captures refresh.
            bool ten = slot != null && slot.Tension, cut = slot != null && slot.CutIn;
            var flags = U.Rect("flags", editPanel);
            U.LE(flags.gameObject, -1, IsMenu(chara) ? 0 : 52); U.HL(flags.gameObject, 8);
            // The menu character speaks in a single bubble, so the row is hidden and given zero
            // height.
            flags.gameObject.SetActive(!IsMenu(chara)); // メニューのセリフは吹き出し1つきりなので、置き方の選択は出さない
            U.Btn(flags, "テンション強：" + (ten ? "ON" : "OFF"), () =>
            {
                DialogueTexts.SetFlags(chara, key, !ten, cut); Saved(); BuildMid(); BuildEdit();
            }, ten ? new Color(0.92f, 0.35f, 0.3f) : new Color(0.55f, 0.6f, 0.7f), 20, 260, 50);
            U.Btn(flags, "カットイン：" + (cut ? "ON" : "OFF"), () =>
            {
                DialogueTexts.SetFlags(chara, key, ten, !cut); Saved(); BuildMid(); BuildEdit();
            }, cut ? new Color(0.3f, 0.5f, 0.95f) : new Color(0.55f, 0.6f, 0.7f), 20, 260, 50);

            // 優先度：基本は3。高いセリフが先に出る。
            if (IsTalkKey(key))
            {
                // Shown only for start, win and lose and their Vs variants. With no slot, the
                // built-in priority is shown. The buttons store the shown value plus or minus one,
                // with no bound checked here.
                int pr = slot != null ? slot.Priority : Dialogue.BuiltinPriority(chara, key);
                var prio = U.Rect("prio", editPanel);
                U.LE(prio.gameObject, -1, 52); U.HL(prio.gameObject, 8);
                var pl = U.Label(prio, $"優先度：<b>{pr}</b>（基本 3。高いセリフが先に出ます）", 20, Ink);
                pl.supportRichText = true; pl.horizontalOverflow = HorizontalWrapMode.Overflow;
                U.LE(pl.gameObject, 470, 50).minWidth = 470; pl.rectTransform.sizeDelta = new Vector2(470, 50);
                U.Btn(prio, "－", () => { DialogueTexts.SetPriority(chara, key, pr - 1); Saved(); BuildMid(); BuildEdit(); }, new Color(0.4f, 0.55f, 0.75f), 22, 70, 50);
                U.Btn(prio, "＋", () => { DialogueTexts.SetPriority(chara, key, pr + 1); Saved(); BuildMid(); BuildEdit(); }, new Color(0.4f, 0.55f, 0.75f), 22, 70, 50);
            }
            // 対戦相手別の掛け合いでは、相手の返しと、どちらが先に話すかを出す
            if (key.Contains(":") && VsKind(key.Split(':')[0]))
                TalkPartner(slot != null ? slot.Priority : Dialogue.BuiltinPriority(chara, key));

            // セリフの吹き出しを出して、状態を見られるようにする（メニューの魔理沙は吹き出し1つきりで喋る）
            var bubble = U.Rect("bubblePreview", editPanel);
            U.LE(bubble.gameObject, -1, 150);
            // The preview uses the first line that is not the "（なし）" marker; if there is none, the
            // bubble stays empty.
            var first = Lines(chara, key).FirstOrDefault(x => x != "（なし）");
            if (first != null)
            {
                var sb = SpeechBubble.Create(bubble, new Vector2(0f, 0.5f), new Vector2(40, 0), 380f, true);
                // The jagged style shows when the slot has Tension on, or when previewStrong was
                // set by TestStrong.
                sb.Horizontal = true; sb.MaxWidth = 460; sb.NoWrap = true; sb.Say(first, 99, 9999f, ten || previewStrong);
            }
            U.LE(U.Label(editPanel, IsMenu(chara) ? "メニュー画面の左の魔理沙が、吹き出しで話します。" : "テンション強：吹き出しがぎざぎざになります。\nカットイン：直接攻撃の時と同じカットインで、セリフを大きく出します。", 16, Ink), -1, 52);

            // この行を消す・元に戻す
            bool removable = key.Contains(":") && Defaults(chara, key).Count == 0;
            // All three modes remove the slot and differ only in their message. Deleting an added
            // slot also moves the key to "start", since the removed key would no longer be listed.
            U.LE(U.Btn(editPanel, tutVs ? "通常の相手のセリフに戻す" : removable ? "このセリフ枠を消す" : "元のセリフに戻す", () =>
            {
                if (tutVs) { DialogueTexts.Remove(chara, key); Saved("通常の相手のセリフに戻しました"); }
                else if (removable) { DialogueTexts.Remove(chara, key); key = "start"; Saved("消しました"); }
                else { DialogueTexts.Remove(chara, key); Saved("元に戻しました"); }
                BuildMid(); BuildEdit();
            }, new Color(0.9f, 0.4f, 0.45f), 20, 300, 50).gameObject, -1, 50);
        }

        // 掛け合いの行。対戦相手に見えるセリフが1つでもあれば出す
        static List<string> VsKeys(string id)
        {
            // Considers each opponent with each of the three kinds, and keeps a key if it is
            // saved, has built-in lines, or is a tutorial exchange. Opponents are the duel
            // characters other than this one, plus "031_tut" only when the id is "002". So for
            // "002", the three "…Vs:031_tut" keys are always listed.
            var kinds = new[] { "startVs", "winVs", "loseVs" };
            var set = new HashSet<string>(DialogueTexts.Specials(id));
            var keys = new List<string>();
            // 対戦に出てくる相手キャラ
            var opponents = Charas.Where(c => (IsDuelChara(c) || IsTutOpp(id, c)) && c != id);
            foreach (var opp in opponents)
                foreach (var kind in kinds)
                {
                    var k = kind + ":" + opp;
                    // ゲームに入っているセリフだけでなく、試しに入れて変更中のきっかけも一覧に出す
                    if (set.Contains(k) || Dialogue.Lines(id, k).Length > 0 || IsTutOpp(id, opp)) keys.Add(k);
                }
            return keys;
        }

        // セリフの優先度（未設定ならゲームに入っている値）
        static int Prio(string id, string k)
        {
            // A saved slot's priority wins; otherwise the built-in value is used.
            var s = DialogueTexts.GetSlot(id, k);
            return s != null ? s.Priority : Dialogue.BuiltinPriority(id, k);
        }

        // いま編集している掛け合いについて、その相手が持つ「もう一方の行」と、誰が先に話すかの確認
        void TalkPartner(int pr0)
        {
            // Runs only for Vs keys. Finds the opponent's matching line: winVs pairs with loseVs,
            // and startVs with startVs, keyed by this character without "_tut". Editing
            // "winVs:001" as "002" shows 001's "loseVs:002", or 001's plain "lose" if that has no
            // lines.
            var parts = key.Split(':');
            string opp = parts[1];
            string me = chara.Replace("_tut", ""), okey = (parts[0] == "winVs" ? "loseVs" : parts[0] == "loseVs" ? "winVs" : "startVs") + ":" + me;
            var oLines = Lines(opp, okey);
            if (oLines.Count == 0) oLines = Lines(opp, okey.Split(':')[0].Replace("Vs", "")); // 相手別の行が無ければ通常の返し
            int pr1 = Prio(opp, okey);
            // The higher priority speaks first. On a tie, startVs goes to the player's own
            // character, and win and lose both go to the winning side.
            string first = pr0 != pr1 ? (pr0 > pr1 ? CharaName(chara) : CharaName(opp))
                : parts[0] == "startVs" ? "自分が使っているキャラ" : parts[0] == "winVs" ? CharaName(chara) : CharaName(opp);
            var info = U.Label(editPanel, $"<b>掛け合いの相手</b>：{CharaName(opp)}「{(oLines.Count == 0 ? "（なし）" : oLines[0].Replace("\n", " "))}」\n先に話すのは：<b>{first}</b>（優先度 {pr0} 対 {pr1}）", 17, Ink);
            info.supportRichText = true; U.LE(info.gameObject, -1, 58);
            // Switches to the opponent and its matching key, then runs a full Rebuild, because the
            // highlight in the left list changes.
            U.LE(U.Btn(editPanel, "→ " + CharaName(opp) + "の返しを編集する", () => { chara = opp; key = okey; adding = null; Rebuild(); }, new Color(0.3f, 0.6f, 0.9f), 18, 400, 44).gameObject, -1, 44);
        }

        // 特殊演出：このキャラを対戦相手にした時の演出と専用BGM。
        void BuildSpecial()
        {
            // Effect and BGM are chosen independently: each Set call passes the other current
            // value through unchanged.
            var sp = CharaSpecial.Get(chara);
            var head = U.Label(editPanel, "<b>" + CharaName(chara) + "</b>：特殊演出\nこのキャラを<b>対戦相手</b>にした時だけ効きます（自分が使う時は変わりません）。", 18, Ink);
            head.supportRichText = true; U.LE(head.gameObject, -1, 60);

            U.LE(U.Label(editPanel, "■ 演出", 19, Ink), -1, 32);
            foreach (var (id, name) in CharaSpecial.Effects)
            {
                string kid = id;
                Row(editPanel, (sp.Effect == id ? "● " : "○ ") + name, sp.Effect == id, () => { CharaSpecial.Set(chara, kid, sp.Bgm); Saved(); BuildMid(); BuildEdit(); });
            }
            U.LE(U.Label(editPanel, "■ 専用BGM（対戦の曲が、この曲に変わります）", 19, Ink), -1, 32);
            foreach (var (id, name) in BGM.CharaChoices)
            {
                string kid = id;
                Row(editPanel, (sp.Bgm == id ? "● " : "○ ") + name, sp.Bgm == id, () => { CharaSpecial.Set(chara, sp.Effect, kid); Saved(); BuildMid(); BuildEdit(); });
            }
            // 専用BGMの試聴。止める時はメニューの曲に戻す。
            var listen = U.Rect("listen", editPanel); U.LE(listen.gameObject, -1, 50); U.HL(listen.gameObject, 8);
            // The preview button appears only when a BGM is chosen; the stop button plays "menu"
            // again.
            if (sp.Bgm != "")
                U.Btn(listen, "♪ 専用BGMを試聴", () => { BGM.I.PlayFile(BGM.Tracks[sp.Bgm]); }, new Color(0.3f, 0.6f, 0.9f), 18, 240, 48);
            U.Btn(listen, "■ 試聴を止める", () => { BGM.I.Play("menu", 1.2f, 1f); }, new Color(0.55f, 0.6f, 0.7f), 18, 220, 48);
            // 元に戻す
            U.LE(U.Btn(editPanel, "元の設定に戻す", () => { CharaSpecial.Reset(chara); Saved("元に戻しました"); BuildMid(); BuildEdit(); }, new Color(0.9f, 0.4f, 0.45f), 20, 300, 50).gameObject, -1, 50);
        }

        // --- 確認用に、決まった行を選んだ状態で開く（開いた後はふつうに切り替えてよい） ---
        bool previewStrong;
        /// <summary>
        /// Open the editor on a fixed selection. Every one of them except TestStrong clears
        /// previewStrong, so the jagged preview does not carry over.
        /// </summary>
        public void TestSpecial() { previewStrong = false; chara = "045"; key = SpecialKey; adding = null; Rebuild(); }
        public void TestMenu() { previewStrong = false; chara = "menu_002"; key = MenuKeys[0].key; adding = null; Rebuild(); }
        public void TestKey(string c, string k) { previewStrong = false; chara = c; key = k; adding = null; Rebuild(); }
        public void TestVs() { previewStrong = false; chara = "001"; key = "startVs:002"; adding = null; Rebuild(); }
        public void TestStrong() { previewStrong = true; chara = "044"; key = "attack"; adding = null; Rebuild(); } // テンション強の吹き出しの確認用

        /// <summary>
        /// Vs kinds list duel characters; choosing one forms "kind:opponentId". Card kinds list
        /// non-creatures for spellCard and creatures for the others, filtered by a substring of
        /// Name or CharName, sorted by Id and cut to 60. Either way the new key is registered with
        /// AddSpecial, the picker closes, and the new slot is selected.
        /// </summary>
        void BuildPicker()
        {
            // どのカード / キャラの時に言わせるか
            string word = SpecialKinds.First(x => x.kind == adding).word;
            if (VsKind(adding))
            {
                U.LE(U.Label(editPanel, "どのキャラが相手の時の「" + word + "」のセリフにするか、選んでください。", 18, Ink), -1, 56);
                foreach (var oid in Charas.Where(IsDuelChara))
                {
                    var id = oid;
                    Row(editPanel, CharaName(oid), false, () => { key = adding + ":" + id; DialogueTexts.AddSpecial(chara, key); adding = null; Saved("セリフ枠を足しました"); BuildMid(); BuildEdit(); });
                }
                return;
            }
            bool spell = adding == "spellCard";
            U.LE(U.Label(editPanel, "セリフを付ける" + (spell ? "アクション" : "ブレイカー") + "を選んでください（" + word + "した時）。名前で絞り込めます。", 18, Ink), -1, 56);
            // Starts with the stored search text, so the filter survives the rebuild that each
            // search triggers.
            var f = Field(editPanel, search, 50);
            f.onEndEdit.AddListener(v => { search = v ?? ""; BuildEdit(); });
            var cards = CardDB.All.Values.Where(d => spell ? !d.IsCreature : d.IsCreature)
                .Where(d => search.Length == 0 || (d.Name ?? "").Contains(search) || (d.CharName ?? "").Contains(search))
                .OrderBy(d => d.Id).Take(60).ToList();
            foreach (var def in cards)
            {
                var d = def;
                Row(editPanel, $"No.{def.Id}　{def.Name}", false, () => { key = $"{adding}:{d.Id}"; DialogueTexts.AddSpecial(chara, key); adding = null; Saved("セリフ枠を足しました"); BuildMid(); BuildEdit(); });
            }
            if (cards.Count == 0) U.LE(U.Label(editPanel, "見つかりません", 18, Ink), -1, 40);
        }

        /// <summary>
        /// A selected row gets a warm fill and a thicker outline. Because the label may overflow
        /// sideways, RectMask2D clips it to the button.
        /// </summary>
        void Row(Transform parent, string label, bool on, System.Action act)
        {
            var b = U.Btn(parent, label, act, on ? new Color(1f, 0.86f, 0.55f) : new Color(1f, 1f, 1f, 0.95f), 18, 600, 44);
            U.LE(b.gameObject, -1, 44);
            var t = b.GetComponentInChildren<Text>();
            t.color = Ink; t.alignment = TextAnchor.MiddleLeft; t.font = DeckEditor.FontM; t.resizeTextForBestFit = false; t.fontSize = 18;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.rectTransform.offsetMin = new Vector2(12, 2);
            b.gameObject.AddComponent<RectMask2D>();
            U.Outline(b.gameObject, on ? new Color(1f, 0.6f, 0.1f) : new Color(0.6f, 0.75f, 0.9f), on ? 2.5f : 1f);
        }

        /// <summary>
        /// Rich text is off, so typed tags show as written. A multi-line field keeps newlines,
        /// which the edit handler splits on.
        /// </summary>
        InputField Field(Transform parent, string value, float h, bool multi = false)
        {
            Component box = U.Panel(parent, new Color(1, 1, 1, 0.98f), "input"); U.LE(box.gameObject, -1, h); U.Outline(box.gameObject, Edge, 1.5f);
            var txt = U.Label(box.transform, "", 22, Ink, multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft);
            txt.font = DeckEditor.FontM; txt.supportRichText = false;
            U.Stretch(txt.rectTransform, 10, 6, 10, 6);
            var f = box.gameObject.AddComponent<InputField>();
            f.textComponent = txt; f.lineType = multi ? InputField.LineType.MultiLineNewline : InputField.LineType.SingleLine;
            // Every "（なし）" marker is removed, so a "say nothing" slot opens as an empty box.
            f.text = (value ?? "").Replace("（なし）", ""); // 「（なし）」は空欄として見せる
            return f;
        }
    }
}
