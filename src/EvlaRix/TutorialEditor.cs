/*
 * Runs a debug editor for scripted tutorial dialogue and for the battle speech-bubble lines. Init
 * builds three columns: a tutorial list, the flow of turn breaks, operations and talk lines, and
 * an edit panel. Load reads the original script, a base flow built from it, and the editable flow.
 * Rebuild clamps the selection and redraws all three columns. Each edit changes the rows of items
 * in place and then goes through Commit or the chg closure in BuildEdit: both clear AtBlock flags
 * that no longer sit right after a block, save the whole list at once and clear stale. Scene texts
 * come from walking outward from a row to the nearest operation or turn break, and the public Test
 * methods drive the same paths as the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    /// <summary>チュートリアルのセリフを編集する画面（デバッグ用）。
    /// 対戦の流れに沿って説明文を書き換える。
    /// 編集するとすぐ tutorial_text.json に保存される。</summary>
    public class TutorialEditor : MonoBehaviour
    {
        /// <summary>
        /// Ink is the shared dark text colour and Edge the outline colour for columns and input
        /// boxes.
        /// </summary>
        static readonly Color Ink = new Color(0.12f, 0.20f, 0.30f, 1f);
        static readonly Color Edge = new Color(0.35f, 0.60f, 0.85f, 1f);
        /// <summary>チュートリアルの名前</summary>
        static readonly string[] TutNames = { "第1話：アリスのチュートリアル" };
        /// <summary>話す人の選び方（031=アリス、002=魔理沙）</summary>
        static readonly string[] Speakers = { "031", "002" };
        /// <summary>
        /// Kept parallel to Speakers by index, because the speaker checkboxes zip the two arrays
        /// together.
        /// </summary>
        static readonly string[] SpeakerNames = { "アリス", "魔理沙" };

        /// <summary>対戦中の吹き出しの場面</summary>
        static readonly (string key, string name)[] BubbleKeys =
        {
            ("start", "対戦の始め"), ("turn", "自分のターンの始め"), ("summon", "ブレイカーを召喚した"),
            ("summonSelf", "自分（アリス）のカードを召喚した"), ("spell", "アクションを使った"), ("attack", "攻撃した"),
            ("bigattack", "大きなパワーで攻撃した"), ("damage", "シールドをブレイクされた"),
            ("bigdamage", "シールドを2枚以上ブレイクされた"), ("hit", "相手のシールドをブレイクした"),
            ("killOpp", "相手のブレイカーを破壊した"), ("lostMine", "自分のブレイカーが破壊された"),
            ("counterMe", "相手が食らいボムを使った"), ("counterOpp", "自分が食らいボムを使った"),
            ("heal", "ひと息ついた"), ("pinch", "自分のシールドが残り1枚以下"),
            ("oppPinch", "相手のシールドが残り1枚以下"), ("win", "勝った"), ("lose", "負けた"),
        };

        /// <summary>
        /// Used to return to the debug screen from the top bar and to start and return from a test
        /// play.
        /// </summary>
        App app;
        RectTransform root, leftList, midList, editPanel;
        int tIdx;    // 選んでいるチュートリアル
        /// <summary>
        /// Indexes items, turn-break rows included, so it can point at any kind of row; Rebuild
        /// clamps it into range.
        /// </summary>
        int sel;     // 選んでいる行（真ん中の欄の順番）
        /// <summary>
        /// When true, the middle and right columns edit bubble lines per event, and the left column
        /// drops its help text and buttons.
        /// </summary>
        bool bubbleMode;
        /// <summary>
        /// Must be one of the keys in BubbleKeys, because BuildEdit looks it up with First, which
        /// throws when nothing matches.
        /// </summary>
        string bubbleKey = "start";

        /// <summary>
        /// Status line in the top-right corner; Saved and the refusal messages of Move, Duplicate,
        /// Delete and TestPlay overwrite it.
        /// </summary>
        Text msg;

        /// <summary>元の台本</summary>
        TutorialScript orig;
        /// <summary>いま編集している流れ</summary>
        List<TutItem> items;
        /// <summary>比べるための、元の台本から作った基になる流れ</summary>
        List<TutItem> baseItems;
        /// <summary>台本を入れ替えた後で、保存してある並びが合わなくなっているか</summary>
        bool stale;
        /// <summary>「全部元に戻す」を、もう1回押して確かめているか</summary>
        bool resetArmed;
        /// <summary>真ん中の欄のスクロール（選んだ所まで移すのに使う）</summary>
        ScrollRect midScroll;
        /// <summary>組み立て直しのたびに作り直す、選んでいる行</summary>
        RectTransform selRow;

        //==== 初期化 ====

        /// <param name="step">開く行（-1 で一番上）</param>
        public void Init(App app, int tutorial = 0, int step = 0)
        {
            this.app = app;
            tIdx = tutorial;
            sel = step;
            // Loaded before any column is built, since Summary and the edit panel later read
            // StoryData.ExprNames.
            StoryData.Load();

            root = (RectTransform)transform;
            var bg = MD.Raw(root, StoryBg.Get("sky"), Color.white, "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            // The background takes raycasts so clicks on empty space stop here, while the veil
            // above it lets them pass through.
            bg.raycastTarget = true;
            var veil = U.Panel(root, new Color(0.9f, 0.97f, 1f, 0.6f), "veil");
            U.Stretch(veil.rectTransform, 0, 0, 0, 0);
            veil.raycastTarget = false;

            MD.TopBar(root, "チュートリアルのセリフ編集（デバッグ）", () => app.ShowDebug());
            msg = U.Label(root, "変更はすぐに保存されます（tutorial_text.json）", 20, Ink, TextAnchor.MiddleRight);
            msg.rectTransform.anchorMin = msg.rectTransform.anchorMax = new Vector2(1, 1);
            msg.rectTransform.pivot = new Vector2(1, 1);
            msg.rectTransform.sizeDelta = new Vector2(1000, 40);
            // Pinned by its top-right corner, 30 px in from the right edge and 96 px down, so it
            // sits under the top bar.
            msg.rectTransform.anchoredPosition = new Vector2(-30, -96);

            // The left and right columns' scroll rects are thrown away into _sr; only the middle
            // one is kept, for ShowSel.
            ScrollRect _sr;
            // The columns span 0.01–0.20, 0.21–0.60 and 0.61–0.99 of the width, which leaves a
            // 0.01 gap between them.
            leftList  = Column(0.010f, 0.200f, "チュートリアル", out _sr);
            midList   = Column(0.210f, 0.600f, "流れ（クリックで選ぶ）", out midScroll);
            editPanel = Column(0.610f, 0.990f, "選んだ所の中身", out _sr);

            // Load has to come before Rebuild, because Rebuild and every Build method read items
            // and baseItems.
            Load();
            Rebuild();
        }

        /// <summary>
        /// Builds a white panel from 2% to 86% of the height. The title takes the top 6%, and a
        /// vertical scroll area with a 6 px vertical layout fills the rest. It returns the scroll
        /// content, so callers add rows straight into it, and hands the ScrollRect back through sr.
        /// </summary>
        RectTransform Column(float x0, float x1, string title, out ScrollRect sr)
        {
            var p = U.Panel(root, new Color(1f, 1f, 1f, 0.9f), "col");
            U.Anchor(p.rectTransform, x0, 0.02f, x1, 0.86f);
            U.Outline(p.gameObject, Edge);

            var t = U.Label(p.transform, title, 24, Ink, TextAnchor.MiddleLeft, false, 8);
            t.font = DeckEditor.FontDB;
            U.Anchor(t.rectTransform, 0, 0.94f, 1, 1, 0);
            t.rectTransform.offsetMin = new Vector2(16, 0);

            RectTransform content;
            sr = U.Scroll(p.transform, vertical: true, out content, new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Anchor(sr.GetComponent<RectTransform>(), 0, 0, 1, 0.94f, 8);
            U.VL(content.gameObject, 6f, 8);
            DeckEditor.AddScrollbar(sr);
            return content;
        }

        //==== 台本の読み込み・保存 ====

        string Id => TutorialScript.Ids[Mathf.Clamp(tIdx, 0, TutorialScript.Ids.Length - 1)];

        /// <summary>
        /// Replaces all three lists from storage, so a tutorial switch or a reset always starts
        /// from what was last saved. TutorialTexts.Items reports through stale whether the saved
        /// flow was set aside.
        /// </summary>
        void Load()
        {
            orig = TutorialScript.Original(Id);
            baseItems = TutItem.From(orig);
            items = TutorialTexts.Items(orig, out stale);
        }

        void Rebuild()
        {
            // Example: with 5 items and sel = 7, sel becomes 4. With no items it becomes 0, and
            // BuildEdit then returns early on its own Count check.
            sel = Mathf.Clamp(sel, 0, Mathf.Max(0, items.Count - 1));
            BuildLeft();
            BuildMid();
            BuildEdit();
        }

        /// <summary>
        /// Falls back to a default message when what is null, and appends the current time as
        /// HH:mm:ss so repeated saves look different.
        /// </summary>
        void Saved(string what = null) => msg.text = (what ?? "保存しました") + $"（{DateTime.Now:HH:mm:ss}）";

        void Commit(string what = null)
        {
            // 介入だけなら区切りを元に戻す
            for (int i = 0; i < items.Count; i++)
                if (items[i].Kind == "talk" && items[i].S.AtBlock && !AfterBlock(i)) items[i].S.AtBlock = false;
            // The whole flow is saved at once, not just the changed row, so TutorialTexts always
            // holds a complete ordering.
            TutorialTexts.SaveItems(orig, items);
            // After a save the stored flow matches the current script again, so the stale warning
            // no longer applies.
            stale = false;
            Saved(what);
        }

        //==== 部品 ====

        /// <summary>欄に縦に並べるボタン</summary>
        Button Btn(Transform p, string s, Action a, float h = 46, Color? col = null, int size = 20)
        {
            // U.Btn gets a width of 300, but the layout element's height is what decides the
            // button's height in the vertical column.
            var b = U.Btn(p, s, a, col ?? new Color(0.25f, 0.60f, 0.92f), size, 300, h);
            U.LE(b.gameObject, height: h);
            b.GetComponentInChildren<Text>().font = DeckEditor.FontM;
            return b;
        }

        /// 横一列にボタンを並べる。並んだボタンは同じ幅にする
        void Buttons(Transform p, params (string s, Action a, Color col)[] btns)
        {
            // Each call adds one 48 px row; with childForceExpandWidth, five buttons share the
            // column width equally.
            var row = U.Rect("row", p);
            U.LE(row.gameObject, height: 48f);
            var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 6f;
            hl.childControlWidth = true;
            hl.childForceExpandWidth = true;   // 並んだボタンは同じ幅にする
            hl.childControlHeight = true;
            foreach (var x in btns)
                U.Btn(row, x.s, x.a, x.col, 18, 100f, 46f)
                    .GetComponentInChildren<Text>().font = DeckEditor.FontM;
        }

        //==== 左欄：チュートリアル ====

        void BuildLeft()
        {
            // The whole list is cleared and redrawn on every call, so each row's colour and the ▶
            // marker always show the current tIdx and bubbleMode.
            U.Clear(leftList);
            for (int i = 0; i < TutorialScript.Ids.Length; i++)
            {
                // k copies the loop index so that each click lambda captures its own tutorial, not
                // the final value of i.
                int k = i;
                bool on = !bubbleMode && i == tIdx;
                // Tutorials past the end of TutNames show their raw id instead of a display name.
                Btn(leftList, (on ? "▶ " : "") + (i < TutNames.Length ? TutNames[i] : TutorialScript.Ids[i]), () =>
                {
                    bubbleMode = false;
                    // Switching tutorial also resets the selection to the first row and reloads
                    // from storage.
                    tIdx = k; sel = 0; Load(); Rebuild();
                }, 56, on ? new Color(1f, 0.65f, 0.2f) : new Color(0.3f, 0.6f, 0.9f), 18);
            }
            Btn(leftList, (bubbleMode ? "▶ " : "") + "対戦中の吹き出し（アリス）", () =>
            {
                bubbleMode = true; Rebuild();
            }, 56, bubbleMode ? new Color(1f, 0.65f, 0.2f) : new Color(0.45f, 0.5f, 0.85f), 18);
            // In bubble mode the help text, stale warning, test-play and reset buttons are left
            // out, since none of them applies to bubble lines.
            if (bubbleMode) return;

            var help = U.Label(leftList, "セリフは、足す・消す・複製・↑↓で動かすができます。\n" +
                "操作（<color=#c05a00>▶</color>・CPU）と、ターンの区切りは動かせません。\n" +
                "セリフは、すぐ上の操作が終わった時に出ます（行の下の灰色の字が、出る場面です）。",
                16, Ink, TextAnchor.MiddleLeft, false, 8);
            help.supportRichText = true;
            help.resizeTextForBestFit = false; help.fontSize = 16;
            help.horizontalOverflow = HorizontalWrapMode.Wrap;
            U.LE(help.gameObject, height: 190);

            // Shown only while the saved flow is not in use; the first Commit or chg clears stale
            // and removes the warning.
            if (stale)
            {
                var w = U.Label(leftList, "<color=#c02020>台本の流れが変わったため、前に編集したセリフは使われていません。\n（ここから編集すると、上書きされます）</color>",
                    16, Ink, TextAnchor.MiddleLeft, false, 8);
                w.supportRichText = true;
                U.LE(w.gameObject, height: 80);
            }
            Btn(leftList, "このチュートリアルをテストプレイ", TestPlay, 56, new Color(0.95f, 0.6f, 0.2f));

            // 元に戻す。取り消せないので、もう1回押してから
            Btn(leftList, resetArmed ? "もう一度押すと、全部元に戻します" : "全部元に戻す", () =>
            {
                // Two presses are needed. The first only arms the button and redraws this column
                // to change its label; the second does the reset. Select disarms it again when a
                // row is clicked.
                if (!resetArmed) { resetArmed = true; BuildLeft(); return; }
                resetArmed = false;
                // The stored edits are cleared first, and then Load rereads items, so the screen
                // shows the original script.
                TutorialTexts.ResetAll(Id);
                Load();
                Saved("全部元に戻しました");
                Rebuild();
            }, 50, new Color(0.9f, 0.4f, 0.45f), 18);
        }

        //==== 中央欄：流れ ====

        /// <summary>10001 などの番号から、カードの名前を</summary>
        static string CardName(int id)
            => (id <= 0 || !CardDB.All.TryGetValue(id, out var c)) ? (id < 0 ? "プレイヤー" : "")
                : c.Name;
        /// <summary>カードが呪文か</summary>
        static bool IsSpell(int id) => id > 0 && CardDB.All.TryGetValue(id, out var c) && c.Type == CardType.Spell;
        /// <summary>
        /// Unknown action names are returned unchanged, so new actions still show something
        /// readable.
        /// </summary>
        static string ActName(string a) => a switch
        {
            "charge" => "チャージ", "play" => "プレイ", "attack" => "攻撃", "pass" => "次へ進む",
            "block" => "ブロック", "noblock" => "ブロックしない", "pick" => "選ぶ",
            "yes" => "はい／使う", "no" => "いいえ", _ => a
        };

        /// <summary>その行が、何ターン目の行か</summary>
        int TurnAt(int i)
        {
            // Walks up to the nearest turn-break row. Rows above the first break get turn 0, which
            // TurnTitle shows as before the match starts.
            for (int k = i; k >= 0; k--) if (items[k].Kind == "turn") return items[k].Turn;
            return 0;
        }
        /// <summary>そのターンをしている人の名前</summary>
        string Owner(int turn) => turn <= 0 ? "" : ((turn % 2 == 1) != (orig.First == 0) ? "アリス" : "魔理沙");

        /// <summary>その行がある区切り（ターンの始め・対戦の始め）の名前</summary>
        string TurnTitle(int turn) => turn > 0 ? $"{turn}ターン目：{Owner(turn)}のターン" : "対戦が始まる前";

        /// <summary>直前の操作（間に区切りがあったら、それは無い）</summary>
        TutItem PrevOp(int i)
        {
            // Stops at a turn break, so an operation from the previous turn never counts. Null
            // means the row sits at the start of its turn.
            for (int k = i - 1; k >= 0; k--)
            {
                if (items[k].Kind == "turn") return null;
                if (items[k].Kind == "op") return items[k];
            }
            return null;
        }
        /// <summary>次の操作（間に区切りがあったら、それは無い）</summary>
        TutItem NextOp(int i)
        {
            // Mirror of PrevOp going down. Null means no operation follows within this turn, which
            // Scene shows as the end of the turn.
            for (int k = i + 1; k < items.Count; k++)
            {
                if (items[k].Kind == "turn") return null;
                if (items[k].Kind == "op") return items[k];
            }
            return null;
        }

        /// <summary>直前の操作がブロックし終わっていて、まだバトルしていないか</summary>
        bool AfterBlock(int i)
        {
            // Goes back over talk rows flagged AtBlock and returns false at the first talk row
            // that is not flagged. The first non-talk row decides: true only if it is a block
            // operation. Example: for [block op, talk(AtBlock), talk], row 2 gives true; if row 1
            // were not flagged it would give false.
            for (int k = i - 1; k >= 0; k--)
            {
                if (items[k].Kind == "talk") { if (!items[k].S.AtBlock) return false; continue; }
                return items[k].Kind == "op" && items[k].S.Act == "block";
            }
            return false;
        }

        /// <summary>
        /// Cpu steps belong to Alice and player steps to Marisa, the same pairing StartGame uses in
        /// TestPlay.
        /// </summary>
        string Who(TutStep s) => s.Cpu ? "アリスが" : "魔理沙が";

        /// <summary>その行の操作が終わった後・バトルが終わった後、を言う</summary>
        string AfterOp(TutItem op, int i, bool atBlock)
        {
            // Builds the "after this operation" text from the step's action, card and target,
            // using the card names from CardDB.
            var s = op.S;
            string card = CardName(s.Card);
            switch (s.Act)
            {
                case "charge": return $"{Who(s)}「{card}」をチャージした後";
                case "play":
                    if (s.Master) return $"{Who(s)}マスター「{card}」を出した後";
                    // With a positive target, a spell card is described as declared onto the
                    // target, and any other card as stacked onto it.
                    if (s.Target > 0) return $"{Who(s)}「{card}」を「{CardName(s.Target)}」に{(IsSpell(s.Card) ? "スペカ宣言して使った" : "重ねて出した")}後";
                    return $"{Who(s)}「{card}」を{(IsSpell(s.Card) ? "使った" : "出した")}後";
                case "attack":
                    {   // すぐ後にブロック／選ぶ／はい・いいえの判断が続くなら、まだ攻撃の途中
                        // Looks at the next operation in the same turn to tell whether the attack
                        // is still in progress.
                        var nx = NextOp(i);
                        // Example: attack followed by block gives "in the middle of the attack";
                        // attack followed by pass gives "finished attacking".
                        bool mid = nx != null && nx.S.Act is "block" or "noblock" or "pick" or "yes" or "no";
                        return $"{Who(s)}「{card}」で攻撃{(mid ? "した後（攻撃の途中）" : "し終わった後")}";
                    }
                case "block":
                    // ブロックした直後は、バトルの前なのでどちらもある
                    return atBlock ? $"「{card}」がブロックした直後・バトルの前" : $"「{card}」がブロックして、バトルが終わった後";
                case "noblock": return "ブロックしなかった後";
                case "pick": return $"{Who(s)}{(s.Card != 0 ? $"「{card}」を" : "")}選んだ後";
                case "yes": return $"{Who(s)}「使う／はい」を押した後";
                case "no": return $"{Who(s)}「使わない／いいえ」を押した後";
                default:
                    if (s.Act == "pass")
                    {
                        // 攻撃してからなら「ターン終了」、していないなら「アタックへ」
                        bool attacked = false;
                        // Scans back from the operation's own index, found with IndexOf, to the
                        // turn break. One earlier attack in the turn makes the pass mean ending
                        // the turn.
                        for (int k = items.IndexOf(op) - 1; k >= 0 && items[k].Kind != "turn"; k--)
                            if (items[k].Kind == "op" && items[k].S.Act == "attack") { attacked = true; break; }
                        return attacked ? "「ターン終了」を押した後" : "「アタックへ」を押した後（アタックフェイズの始め）";
                    }
                    // Any other action falls back to its display name plus "after".
                    return $"{ActName(s.Act)}の後";
            }
        }

        /// <summary>その行の操作の前、を言う</summary>
        string BeforeOp(TutItem op)
        {
            // Describes the moment before the next operation; Scene uses it for the "next is"
            // line.
            var s = op.S;
            string card = CardName(s.Card);
            switch (s.Act)
            {
                case "charge": return $"{Who(s)}「{card}」をチャージする前";
                case "play": return s.Master ? $"{Who(s)}マスターを出す前" : $"{Who(s)}「{card}」を{(IsSpell(s.Card) ? "使う" : "出す")}前";
                case "attack": return $"{Who(s)}「{card}」で攻撃する前";
                case "block": return $"「{card}」がブロックする前";
                case "pick": return $"{Who(s)}選ぶ前";
                case "yes": case "no": return $"{Who(s)}答える前";
                case "pass": return s.Cpu ? "アリスが進む前" : "魔理沙がボタンを押す前";
                default: return $"{ActName(s.Act)}の前";
            }
        }

        /// <summary>その行が出る場面</summary>
        string Scene(int i)
        {
            // Turn-break and operation rows get a fixed one-line text. Talk rows get three lines:
            // the turn, what just happened, and what comes next.
            var it = items[i];
            int turn = TurnAt(i);
            if (it.Kind == "turn")
                return $"{TurnTitle(turn)}の始まり。この下に足したセリフは、ターンの始め（カードを引いた後）に出ます。";
            if (it.Kind == "op")
                return $"{TurnTitle(turn)}：{(it.S.Cpu ? "CPU（アリス）がする操作" : "魔理沙（プレイヤー）にしてもらう操作")}";
            if (turn <= 0)
                return "対戦が始まる前（カードが配られた後、最初のターンの前に、盤面を案内する所）";

            // Both searches stop at turn breaks, so when and next always stay inside the current
            // turn.
            var op = PrevOp(i); var nx = NextOp(i);
            string when = op == null
                ? (turn == 1 ? "ターンの始め" : "ターンの始め（カードを引いた後）")
                : AfterOp(op, i, it.S.AtBlock && AfterBlock(i));
            string next = nx != null ? BeforeOp(nx) : "このターンの終わり";
            return $"{TurnTitle(turn)}\n{when}\n→ 次は {next}";
        }

        /// <summary>行の下に出す、短い「出る場面」</summary>
        string ShortScene(int i)
        {
            // A short form of Scene for the grey text under a row: no turn title and no next step.
            if (TurnAt(i) <= 0) return "対戦が始まる前";
            var op = PrevOp(i);
            return op != null ? AfterOp(op, i, items[i].S.AtBlock && AfterBlock(i)) : "ターンの始め";
        }

        /// <summary>この行と同じ役の行（元の台本の並びから作ったもの）</summary>
        TutItem BaseOf(TutItem it)
        {
            // Talk rows are matched by their original index, so new and duplicated lines, whose
            // Orig is below 0, have no base. Operations are matched by Op, their role, rather than
            // by position.
            if (it.Kind != "op") return it.Orig < 0 ? null
                : baseItems.FirstOrDefault(b => b.Kind == "talk" && b.Orig == it.Orig);
            // 操作は「どの役の操作か」で見る（ブロックに答える所とブロックしない所、など）
            return baseItems.FirstOrDefault(b => b.Kind == "op" && b.Op == it.Op);
        }

        /// <summary>行に付ける印。元の台本に無ければ[追加]、元と違えば[変更]</summary>
        string Mark(TutItem it)
        {
            // Turn breaks never get a mark.
            if (it.Kind == "turn") return "";
            var b = BaseOf(it);
            if (it.Kind == "talk" && b == null) return "<color=#1a8a3a>[追加]</color>";
            if (b == null) return "";     // 元に戻せる所が無い
            bool changed = it.Kind == "op"
                ? (it.S.Hint ?? "") != (b.S.Hint ?? "")
                : !TutorialTexts.SameTalk(it.S, b.S);
            return changed ? "<color=#d05a00>[変更]</color>" : "";
        }

        string Summary(int i)
        {
            // Newlines become spaces, and anything longer than 26 characters is cut to 26 with an
            // ellipsis; null becomes empty.
            string Cut(string t) { t = (t ?? "").Replace("\n", " "); return t.Length <= 26 ? t : t.Substring(0, 26) + "…"; }
            var it = items[i]; var s = it.S;
            if (it.Kind == "talk")
            {
                // Any speaker id other than "002" is shown as Alice.
                string who = s.Who == "002" ? "魔理沙" : "アリス";
                // The expression index is clamped to 0–4 before indexing ExprNames, so an
                // out-of-range Expr still shows a name.
                return $"{Mark(it)}<b>{who}</b>（{StoryData.ExprNames[Mathf.Clamp(s.Expr, 0, 4)]}）：{Cut(s.Text)}";
            }
            // Example: a play of card 10001 onto another card shows as the action name, then the
            // card name, an arrow and the target name.
            string act = ActName(s.Act) + (s.Card != 0 ? " " + CardName(s.Card) : "") + (s.Target != 0 ? " → " + CardName(s.Target) : "");
            // CPU steps are grey and carry no mark, since they cannot be edited.
            if (s.Cpu) return $"<color=#7a8a99>CPU：{act}</color>";
            return $"{Mark(it)}<color=#c05a00><b>▶ 操作（{act}）</b></color>：{Cut(s.Hint)}";
        }

        /// <summary>
        /// In bubble mode it lists one row per BubbleKeys entry; otherwise it lists the flow
        /// followed by the edit buttons.
        /// </summary>
        void BuildMid()
        {
            U.Clear(midList);
            if (bubbleMode)
            {
                foreach (var (key, name) in BubbleKeys)
                {
                    string k = key;
                    // A non-null Bubble means a saved override exists for that key, so the row is
                    // marked as changed.
                    bool chg = Melranex.TutorialTexts.Bubble(key) != null;
                    Row(midList, (chg ? "<color=#d05a00>[変更]</color>" : "") + $"<b>{name}</b>：" +
                        string.Join(" ／ ", Lines(key)).Replace("\n", " "),
                        null, key == bubbleKey, () => { bubbleKey = k; BuildMid(); BuildEdit(); });
                }
                return;
            }
            // 1ターン目より前の区切りの印も出す
            Band(midList, $"―― {TurnTitle(0)} ――", false, null);
            // selRow is set again only if the selected row gets drawn; otherwise no scroll
            // happens.
            selRow = null;

            // n counts only talk and operation rows, so the numbering skips turn breaks.
            int n = 0;
            for (int i = 0; i < items.Count; i++)
            {
                int k = i; var it = items[i];
                if (it.Kind == "turn")
                {
                    var band = Band(midList, $"―― {TurnTitle(it.Turn)} ――", i == sel, () => Select(k));
                    if (i == sel) selRow = band;
                    continue;
                }
                n++;
                // 続くセリフは、先頭の行（出る場面）にまとめる
                string sub = null;
                // Only the first talk line of a run, or a line whose AtBlock flag differs from the
                // line above, gets the scene sub-line. Example: two talk lines after an attack
                // share one sub-line.
                if (it.Kind == "talk" && (i == 0 || items[i - 1].Kind != "talk" ||
                    items[i - 1].S.AtBlock != it.S.AtBlock))
                    sub = "└ " + ShortScene(i);
                var row = Row(midList, $"{n}. " + Summary(i), sub, i == sel, () => Select(k));
                if (i == sel) selRow = row;
            }
            // Coroutines can only start on an active component, so the scroll is skipped while the
            // editor is hidden.
            if (selRow != null && isActiveAndEnabled) StartCoroutine(ShowSel(selRow));

            Buttons(midList,
                ("＋ 下にセリフ", () => Insert(), new Color(0.35f, 0.75f, 0.45f)),
                ("↑", () => Move(-1), new Color(0.4f, 0.55f, 0.75f)),
                ("↓", () => Move(1), new Color(0.4f, 0.55f, 0.75f)),
                ("複製", () => Duplicate(), new Color(0.45f, 0.6f, 0.8f)),
                ("削除", () => Delete(), new Color(0.9f, 0.4f, 0.45f))
            );
        }

        /// <summary>
        /// Clicking a row also disarms the reset button, but the left column keeps its old label
        /// until it is next rebuilt.
        /// </summary>
        void Select(int k)
        {
            sel = k; resetArmed = false;
            // 左の欄は作り直さず、真ん中と右の欄だけ作り直す
            BuildMid();
            BuildEdit();
        }

        /// <summary>選んだ行が見えるまで、真ん中の欄をスクロールする</summary>
        System.Collections.IEnumerator ShowSel(RectTransform row)
        {
            // Waits one frame so that the freshly built rows have been through layout.
            yield return null;   // 組み立て直した次のフレームの、形が決まった後に
            if (row == null || midScroll == null) yield break;
            // 形は次のフレームまで確定しない（新しい行は高さが決まる前の 0 から）
            Canvas.ForceUpdateCanvases();
            // Uses the viewport's height if there is one, and otherwise the scroll rect's own
            // height.
            var vp = midScroll.viewport != null ? midScroll.viewport : (RectTransform)midScroll.transform;
            float view = vp.rect.height;
            float contentH = midList.rect.height;
            if (contentH <= view) yield break;   // 全部入る時はずらさない

            // The content is laid out downward from the top, so the row's top edge sits at minus y
            // minus the part of its height above the pivot. Example: y = -300, height 44, pivot
            // 0.5 gives 278.
            float rowTop = -row.anchoredPosition.y - row.rect.height * (1f - row.pivot.y);
            // A normalized position of 1 is the top, so this turns the position into a pixel
            // offset from the top of the content.
            float scroll = (1f - midScroll.verticalNormalizedPosition) * (contentH - view);
            // Nothing happens if the row is already fully inside the view.
            if (rowTop >= scroll && rowTop + row.rect.height <= scroll + view) yield break;

            // Places the row about 35% down the view. Example: rowTop 1000, view 400, content 2000
            // gives want 860 and position 1 − 860/1600 = 0.4625.
            float want = Mathf.Clamp(rowTop - view * 0.35f, 0f, contentH - view);
            midScroll.verticalNormalizedPosition = 1f - want / (contentH - view);
        }

        /// <summary>ターンの始めにセリフを足す場所の印。名前は「対戦が始まる前」と区別できるように</summary>
        /// <returns>タップできる場所（印を付けている行）</returns>
        RectTransform Band(Transform parent, string label, bool on, Action act)
        {
            // A null action is replaced with an empty one, so the band stays a plain button.
            var b = U.Btn(parent, label, act ?? (() => { }),
                on ? new Color(1f, 0.86f, 0.55f) : new Color(0.78f, 0.74f, 0.95f, 0.95f), 18, 600f, 36f);
            U.LE(b.gameObject, height: 36f);
            var t = b.GetComponentInChildren<Text>();
            t.color = new Color(0.25f, 0.15f, 0.45f);
            t.font = DeckEditor.FontDB;
            t.resizeTextForBestFit = false; t.fontSize = 18;
            t.alignment = TextAnchor.MiddleCenter;
            return (RectTransform)b.transform;
        }

        /// <summary>行。sub はあれば下の段につく</summary>
        RectTransform Row(Transform parent, string label, string sub, bool on, Action act)
        {
            // Rows with a sub-line are 64 px tall instead of 44, which leaves room for a second
            // line of text.
            float h = sub != null ? 64f : 44f;
            var b = U.Btn(parent, label, act,
                on ? new Color(1f, 0.86f, 0.55f) : new Color(1f, 1f, 1f, 0.95f), 18, 600f, h);
            U.LE(b.gameObject, height: h);
            var t = b.GetComponentInChildren<Text>();
            t.color = Ink;
            t.alignment = TextAnchor.MiddleLeft;
            t.font = DeckEditor.FontM; t.resizeTextForBestFit = false;
            t.fontSize = 18;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.rectTransform.offsetMin = new Vector2(12, 2);
            if (sub != null)
            {
                // Lifts the main label's bottom edge by 22 px so the grey sub-line fits underneath
                // it.
                t.rectTransform.offsetMin = new Vector2(12, 22);
                var s = U.Label(b.transform, sub, 15, new Color(0.42f, 0.50f, 0.58f), TextAnchor.LowerLeft, false, 8);
                s.font = DeckEditor.FontM; s.raycastTarget = false;
                s.horizontalOverflow = HorizontalWrapMode.Overflow;
                U.Stretch(s.rectTransform, 22, 4, 8, 4);
            }
            // 説明の字が長いので、はみ出した分は切る（ボタンの外に出さない）
            b.gameObject.AddComponent<RectMask2D>();
            U.Outline(b.gameObject, on ? new Color(1f, 0.6f, 0.1f) : new Color(0.6f, 0.75f, 0.9f), on ? 2.5f : 1f);
            return (RectTransform)b.transform;
        }

        //==== 行の編集 ====

        /// <summary>選んでいる行がセリフか（動かす・複製・削除はセリフだけの編集）</summary>
        bool SelTalk => sel >= 0 && sel < items.Count && items[sel].Kind == "talk";

        /// <summary>選んだ行の次にセリフを足す</summary>
        void Insert()
        {
            // With an empty list there is no current row, and the new line defaults to speaker
            // "031".
            var cur = items.Count > 0 ? items[Mathf.Clamp(sel, 0, items.Count - 1)] : null;
            var s = new TutStep
            {
                Who = cur != null && cur.Kind == "talk" ? cur.S.Who : "031",
                Expr = 0, Text = "（ここにセリフ）"
            };
            // 介入の途中に足したら、介入のセリフにする
            if (cur != null && cur.Kind == "talk" && cur.S.AtBlock) s.AtBlock = true;
            // Inserts right below the selected row, at index 0 when the list is empty, and selects
            // the new line.
            int at = items.Count == 0 ? 0 : sel + 1;
            items.Insert(at, new TutItem { Kind = "talk", S = s });
            sel = at;
            Commit("セリフを足しました"); Rebuild();
        }

        void Move(int d)
        {
            // Only talk rows can be moved. Operations and turn breaks keep their order, so
            // dialogue moves around them.
            if (!SelTalk) { msg.text = "動かせるのはセリフだけです（操作とターンの区切りは動かせません）"; return; }
            int to = sel + d;
            if (to < 0 || to >= items.Count) return;
            // Swaps with the neighbour whatever its kind, so a talk line crosses an operation or
            // turn break one step at a time.
            var t = items[sel]; items[sel] = items[to]; items[to] = t;
            sel = to;
            Commit("動かしました"); Rebuild();
        }

        void Duplicate()
        {
            if (!SelTalk) { msg.text = "複製できるのはセリフだけです"; return; }
            // Clone copies the row, and resetting Orig makes Mark show the copy as added and gives
            // it no original to revert to.
            var c = items[sel].Clone();
            c.Orig = -1;   // 複製は元の台本に無いセリフ
            items.Insert(sel + 1, c);
            sel++;
            Commit("複製しました"); Rebuild();
        }

        void Delete()
        {
            if (!SelTalk) { msg.text = "消せるのはセリフだけです（操作とターンの区切りは消せません）"; return; }
            items.RemoveAt(sel);
            // The selection moves up one row, stopping at 0, so it stays near the deleted spot.
            sel = Mathf.Max(0, sel - 1);
            Commit("消しました"); Rebuild();
        }

        //==== 右欄：選んだ行の中身 ====

        /// <summary>吹き出しの行（無ければ、吹き出しで使われているもの）</summary>
        List<string> Lines(string key) =>
            TutorialTexts.Bubble(key) ?? Dialogue.Lines("031_tut", key).ToList();

        /// <summary>1つ選ぶボタン（押すたびに次の選択肢へ移る）</summary>
        void Cycle(string caption, string[] values, string[] names, string now, Action<string> set)
        {
            // A value not found in the list falls back to index 0; each press saves the next value
            // and wraps from the last back to the first. Example: with 3 values at index 2, the
            // next value is values[0].
            int i = Mathf.Max(0, Array.IndexOf(values, now));
            Btn(editPanel, $"{caption}：<b>{names[i]}</b>　▶", () => set(values[(i + 1) % values.Length]),
                50, new Color(0.3f, 0.55f, 0.85f));
        }

        /// <summary>チェックボックスを並べる。何個でも選べる</summary>
        void Checks(string caption, List<(string v, string name)> opts, Func<string, bool> on, Action<string> click,
            int cols)
        {
            // Rich text is enabled so captions can carry colour tags, as the focus caption does.
            var note = U.Label(editPanel, caption, 18, Ink, TextAnchor.MiddleLeft, false, 8);
            note.supportRichText = true;
            // 2段の字が長くても、次の段に重ならないように、改行の数で高さを取る
            U.LE(note.gameObject, height: 28f + 24f * caption.Count(ch => ch == '\n'));

            // Lays options out in rows of cols buttons each.
            for (int r = 0; r < opts.Count; r += cols)
            {
                var row = U.Rect("checkRow", editPanel);
                U.LE(row.gameObject, height: 42f);
                var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
                hl.spacing = 6f;
                hl.childControlWidth = true; hl.childForceExpandWidth = true;
                hl.childControlHeight = true; hl.childForceExpandHeight = true;

                for (int c = r; c < r + cols; c++)
                {
                    // Empty spacers fill a short last row, so its buttons stay the same width as
                    // those in full rows.
                    if (c >= opts.Count)
                    {
                        var pad = U.Rect("space", row);
                        U.LE(pad.gameObject, width: 100f, height: 40f);
                        continue;
                    }
                    var (v, name) = opts[c];
                    // Each button's state is read once at build time; clicks change the data, and
                    // the caller rebuilds the panel to refresh the look.
                    bool isOn = on(v);
                    var b = U.Btn(row, (isOn ? "■ " : "□ ") + name, () => click(v),
                        isOn ? new Color(1f, 0.65f, 0.2f) : new Color(0.95f, 0.97f, 1f), 17, 100f, 40f);
                    U.LE(b.gameObject, width: 100f, height: 40f);
                    var t = b.GetComponentInChildren<Text>();
                    t.font = DeckEditor.FontM; t.alignment = TextAnchor.MiddleLeft;
                    t.color = isOn ? Color.white : Ink;
                    t.fontStyle = isOn ? FontStyle.Bold : FontStyle.Normal;
                    // Best fit between 11 and 17 pt keeps longer option names inside the 40 px
                    // buttons.
                    t.resizeTextForBestFit = true; t.resizeTextMinSize = 11; t.resizeTextMaxSize = 17;
                    t.horizontalOverflow = HorizontalWrapMode.Wrap;
                    t.rectTransform.offsetMin = new Vector2(10, 2);
                    t.rectTransform.offsetMax = new Vector2(-6, -2);
                    U.Outline(b.gameObject, isOn ? new Color(0.85f, 0.45f, 0.05f) : new Color(0.6f, 0.75f, 0.9f), isOn ? 2f : 1f);
                }
            }
        }

        /// <summary>光らせる所（| で区切って並べたもの）を分ける</summary>
        static List<string> FocusParts(string f)
            => string.IsNullOrEmpty(f) ? new List<string>() : f.Split('|').Where(x => x.Length > 0).Distinct().ToList();

        /// <summary>光らせる所の選択肢。台本で使われているカードの名前も出す</summary>
        List<(string v, string name)> FocusOptions(string now)
        {
            // Starts from the fixed focus targets, minus the "none" entry, since an empty
            // selection already means none.
            var opts = FocusBase.Where(x => x.v != "").ToList();
            foreach (var x in baseItems.Where(x => x.Kind == "op" && x.S.Card > 0))
            {
                // A CPU card is offered as the opponent's field card and a player card as the
                // player's own; target cards are always offered as the player's own.
                string v = (x.S.Cpu ? "oppCard:" : "card:") + x.S.Card;
                if (!opts.Any(o => o.v == v)) opts.Add((v, (x.S.Cpu ? "相手の場の「" : "自分の「") + CardName(x.S.Card) + "」"));
                if (x.S.Target > 0)
                {
                    string tv = "card:" + x.S.Target;
                    if (!opts.Any(o => o.v == tv)) opts.Add((tv, "自分の「" + CardName(x.S.Target) + "」"));
                }
            }
            // いま入っているのが選択肢に無い時（書き間違えもここに出る）も出す
            foreach (var f in baseItems.Where(x => x.Kind == "talk").SelectMany(x => FocusParts(x.S.Focus)).Concat(FocusParts(now)))
                if (!opts.Any(o => o.v == f)) opts.Add((f, FocusLabel(f)));
            // This also includes focus values already used anywhere in the base flow or in the
            // current value, so unknown or mistyped entries can still be unticked.
            return opts;
        }

        /// <summary>
        /// Turns a stored focus value into a readable label, falling back to the raw string.
        /// </summary>
        static string FocusLabel(string f)
        {
            if (string.IsNullOrEmpty(f)) return "なし";
            // Combined values are labelled part by part and joined with ＋, each part going through
            // this same method.
            if (f.Contains("|")) return string.Join("＋", FocusParts(f).Select(FocusLabel));
            var b = FocusBase.FirstOrDefault(x => x.v == f);
            // A failed FirstOrDefault gives the default tuple, whose v is null, which is how a
            // missing match is detected.
            if (b.v != null) return b.name;
            // Substring skips the "card:" prefix, 5 characters long; the next line skips
            // "oppCard:", which is 8.
            if (f.StartsWith("card:") && int.TryParse(f.Substring(5), out int id)) return "自分の「" + CardName(id) + "」";
            if (f.StartsWith("oppCard:") && int.TryParse(f.Substring(8), out int id2)) return "相手の場の「" + CardName(id2) + "」";
            return f;
        }

        /// <summary>光らせる所の基になる選択肢</summary>
        static readonly (string v, string name)[] FocusBase =
        {
            ("", "なし"), ("myShield", "自分のシールド"), ("oppShield", "相手のシールド"),
            ("myField", "自分の場"), ("oppField", "相手の場"), ("myMaster", "自分のマスター"), ("oppMaster", "相手のマスター"),
            ("deck", "山札"), ("hand", "手札"), ("pool", "霊力の枠"),
            ("chara", "自分のキャラ（チャージする所）"), ("mainBtn", "右下のボタン"), ("graves", "お互いの墓地"),
        };

        /// <summary>出る場面（どのターンの、どの操作の後か）</summary>
        void SceneBox(int i)
        {
            // A fixed 116 px box showing Scene for the selected row, with up to three lines of
            // text.
            var box = U.Panel(editPanel, new Color(0.93f, 0.90f, 1f, 1f), "scene");
            U.LE(box.gameObject, height: 116f);
            U.Outline(box.gameObject, new Color(0.6f, 0.5f, 0.9f), 1.5f);
            var t = U.Label(box.transform, "<b>出る場面</b>\n" + Scene(i), 19, new Color(0.25f, 0.15f, 0.45f),
                TextAnchor.UpperLeft, false, 8);
            t.supportRichText = true; t.font = DeckEditor.FontM;
            t.resizeTextForBestFit = false; t.fontSize = 19;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            U.Stretch(t.rectTransform, 10, 6, 10, 6);
        }

        /// <summary>
        /// Clears the right column and rebuilds it for the current mode and the kind of the
        /// selected row.
        /// </summary>
        void BuildEdit()
        {
            U.Clear(editPanel);
            if (bubbleMode)
            {
                // Throws if bubbleKey is not in BubbleKeys, so only keys from that table should be
                // assigned to it.
                var (_, curName) = BubbleKeys.First(b => b.key == bubbleKey);
                U.LE(U.Label(editPanel, $"「{curName}」の時のセリフ。1行に1つずつ書きます（その中からランダムに1つ出ます）。",
                    18, Ink, TextAnchor.MiddleLeft, false, 8).gameObject, height: 56f);
                // 1行に1つずつ書く（前後の空白は取り、空の行は捨てる）
                var box = Field(editPanel, string.Join("\n", Lines(bubbleKey)), 300f, true);
                box.onEndEdit.AddListener(v =>
                {
                    // Example: " a \n\n b " becomes the list [a, b].
                    var list = v.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    // This local list shadows the orig field; here it holds the default bubble
                    // lines for the key.
                    var orig = Dialogue.Lines("031_tut", bubbleKey).ToList();
                    // 元のままなら上書きしない（台本の変更に置いていかれないように）
                    TutorialTexts.SetBubble(bubbleKey, list.SequenceEqual(orig) ? null : list);
                    Saved(); BuildMid();
                });
                Btn(editPanel, "元のセリフに戻す", () =>
                {
                    TutorialTexts.SetBubble(bubbleKey, null); Saved("元に戻しました");
                    BuildMid(); BuildEdit();
                }, 50, new Color(0.9f, 0.4f, 0.45f));
                return;
            }

            // An empty flow leaves the panel blank.
            if (items.Count == 0) return;
            // s and it are captured by the closures below; edits change that TutStep in place and
            // then save.
            var s = items[sel].S;
            var it = items[sel];
            SceneBox(sel);

            // 変えたらすぐ保存して、真ん中の欄を作り直す
            Action chg = () =>
            {
                // Same clean-up and save as Commit, but it keeps the default message and redraws
                // only the middle column.
                for (int i = 0; i < items.Count; i++)
                    if (items[i].Kind == "talk" && items[i].S.AtBlock && !AfterBlock(i)) items[i].S.AtBlock = false;
                TutorialTexts.SaveItems(orig, items);
                stale = false;
                Saved();
                BuildMid();
            };

            if (it.Kind == "turn")
            {
                U.LE(U.Label(editPanel, "ターンの区切りです。動かしたり消したりはできません。\n「＋ 下にセリフ」で、このターンの始めに出すセリフを足せます。",
                    18, Ink, TextAnchor.MiddleLeft, false, 8).gameObject, height: 80f);
                return;
            }
            if (it.Kind == "talk")
            {
                // Behaves like a radio group: clicking the speaker already chosen changes nothing
                // and does not save.
                Checks("話す人", Speakers.Zip(SpeakerNames, (v, n) => (v, n)).ToList(),
                    v => s.Who == v, v => { if (s.Who != v) { s.Who = v; chg(); BuildEdit(); } }, 2);
                // The values are expression indexes as strings, parsed back to int when clicked;
                // the five columns fit the whole row.
                Checks("表情", Enumerable.Range(0, StoryData.ExprNames.Length).Select(i => (i.ToString(), StoryData.ExprNames[i])).ToList(),
                    v => s.Expr.ToString() == v, v => { if (s.Expr.ToString() != v) { s.Expr = int.Parse(v); chg(); BuildEdit(); } }, 5);
                U.LE(U.Label(editPanel, "セリフ（改行もそのまま出ます）", 18, Ink, TextAnchor.MiddleLeft, false, 8).gameObject, height: 28f);
                var box = Field(editPanel, s.Text, 170f, true);
                // Saves only when editing ends, not on each keystroke.
                box.onEndEdit.AddListener(v => { s.Text = v; chg(); });

                // 何を光らせるか。
                // 何個でも選べる（2つ合わせて説明する時のため）。直したらすぐ反映する
                var opts = FocusOptions(s.Focus);
                var parts = FocusParts(s.Focus);
                Checks("光る所（チェックした所だけ明るくします。いくつでも選べます）" +
                    $"\n<color=#7a5a20>いま：{FocusLabel(s.Focus)}</color>",
                    opts, v => parts.Contains(v), v =>
                    {
                        if (parts.Contains(v)) parts.Remove(v); else parts.Add(v);
                        // 選択肢と同じ順（盤面を先に）にそろえておく
                        var order = opts.Select(o => o.v).ToList();
                        // Example: ticking "hand" and then "myShield" saves "myShield|hand",
                        // because the parts follow the option order. No ticks saves null.
                        s.Focus = parts.Count == 0 ? null : string.Join("|", parts.OrderBy(p => order.IndexOf(p)));
                        chg(); BuildEdit();
                    }, 2);
                if (parts.Count > 0)
                    Btn(editPanel, "光る所のチェックを全部外す（光らせない）", () => { s.Focus = null; chg(); BuildEdit(); },
                        42f, new Color(0.62f, 0.66f, 0.75f), 17);

                // 介入（ブロックした直後・バトルの前）かどうか（ブロックの直後のセリフだけ）
                if (AfterBlock(sel))
                    Btn(editPanel, "出す時：" + (s.AtBlock ? "<b>ブロックした直後・バトルの前</b>" : "<b>バトルが終わった後</b>") + "　▶",
                        () => { s.AtBlock = !s.AtBlock;
                            // 続くセリフの行の印も、外して一緒に動かす（ずらしたままにすると、直後のセリフが出なくなる）
                            if (!s.AtBlock)
                                for (int k = sel + 1; k < items.Count && items[k].Kind == "talk"; k++) items[k].S.AtBlock = false;
                            // After the toggle, chg clears the flag on talk lines no longer right
                            // after a block, saves, and the panel is rebuilt so the label flips.
                            chg(); BuildEdit(); },
                        50, new Color(0.55f, 0.45f, 0.85f));

                // 立ち絵のプレビュー
                var prev = U.Rect("preview", editPanel);
                U.LE(prev.gameObject, height: 200f);
                // With no avatar for the speaker, the 200 px preview area stays empty.
                var av = Avatars.Get(s.Who);
                if (av != null)
                {
                    var (tex, rect) = Avatars.Face(s.Who, Avatars.Index(av, (Expr)Mathf.Clamp(s.Expr, 0, 4)));
                    var fr = MD.Raw(prev, tex, Color.white, "face");
                    // Shows only the top 55% of the face region, since UV y counts upward from
                    // rect.y.
                    fr.uvRect = new Rect(rect.x, rect.y + rect.height * 0.45f, rect.width, rect.height * 0.55f);
                    var rt = fr.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    // Keeps the crop's aspect ratio at 200 px height. Example: a 0.2 × 0.4 region
                    // of a 1024 × 1024 texture gives 200·0.2/0.22 ≈ 182 px wide; Max(1f, …) avoids
                    // dividing by zero.
                    rt.sizeDelta = new Vector2(200 * rect.width * tex.width / Mathf.Max(1f, rect.height * 0.55f * tex.height), 200);
                }

                // 元に戻す
                var b0 = BaseOf(it);
                if (b0 != null && !TutorialTexts.SameTalk(s, b0.S))
                    Btn(editPanel, "元のセリフに戻す", () =>
                    {
                        // Clone keeps later edits from changing the base row.
                        it.S = b0.S.Clone();
                        // Saved runs after chg so the revert message replaces the default save
                        // text.
                        chg(); BuildEdit(); Saved("元に戻しました");
                    }, 50, new Color(0.9f, 0.4f, 0.45f));
                return;
            }

            // 操作
            if (s.Cpu)
            {
                // CPU steps show only a note; nothing on them can be edited.
                U.LE(U.Label(editPanel, "CPU（アリス）の操作です。ここは変えられません。\nこの前後にセリフを足して、何をしたのかを説明できます。",
                    18, Ink, TextAnchor.MiddleLeft, false, 8).gameObject, height: 70f);
                return;
            }
            var note = U.Label(editPanel, $"魔理沙にしてほしい操作：<b>{ActName(s.Act)}{(s.Card != 0 ? " " + CardName(s.Card) : "")}</b>\n" +
                "操作を待つ間、画面の上に出す案内の文（「アリス：」の後に出ます）", 18, Ink, TextAnchor.MiddleLeft, false, 8);
            note.supportRichText = true;
            U.LE(note.gameObject, height: 70f);
            // Only the hint of a player operation can be edited; its action and card stay fixed.
            var hb = Field(editPanel, s.Hint, 150f, true);
            hb.onEndEdit.AddListener(v => { s.Hint = v; chg(); });
            U.LE(U.Label(editPanel, "違う操作をした時も、この文を出します。", 16, Ink, TextAnchor.MiddleLeft, false, 8).gameObject, height: 28f);

            var b1 = BaseOf(it);
            if (b1 != null)
            {
                // Null and empty hints count as equal, so clearing the box does not show a revert
                // button.
                if ((s.Hint ?? "") != (b1.S.Hint ?? ""))
                    Btn(editPanel, "元の文に戻す", () => { s.Hint = b1.S.Hint; chg(); BuildEdit(); Saved("元に戻しました"); }, 50, new Color(0.9f, 0.4f, 0.45f));
            }
        }

        /// <summary>文を書く入れ物（入力できる箱）</summary>
        InputField Field(Transform parent, string value, float h, bool multi)
        {
            // A panel with an InputField on it, using a label as its text component, and no
            // placeholder.
            var box = U.Panel(parent, new Color(1f, 1f, 1f, 0.98f), "input");
            U.LE(box.gameObject, height: h);
            U.Outline(box.gameObject, Edge, 1.5f);

            var text = U.Label(box.transform, "", 22, Ink, multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, false, 8);
            text.font = DeckEditor.FontM;
            // Rich text is off, so tags typed into the box show as literal text.
            text.supportRichText = false;
            U.Stretch(text.rectTransform, 10, 6, 10, 6);

            var ip = box.gameObject.AddComponent<InputField>();
            ip.textComponent = text;
            // Multi-line boxes insert a newline on Enter instead of ending the edit.
            ip.lineType = multi ? InputField.LineType.MultiLineNewline : InputField.LineType.SingleLine;
            // A null value shows an empty box.
            ip.text = value ?? "";
            return ip;
        }

        //==== テストプレイ ====

        /// <summary>いまの台本（書いたばかりのセリフも含めて）で遊ぶ。終わったらこの画面に戻る</summary>
        void TestPlay()
        {
            // Uses TutorialScript.Get rather than Original for the game's script.
            var t = TutorialScript.Get(Id);
            var ng = t.Missing();
            // If any card is missing, no game starts and the missing ids are listed in the status
            // line.
            if (ng.Count > 0) { msg.text = "チュートリアルで使うカードがありません：" + string.Join(",", ng); return; }
            // Copies of the tutorial index and the selected row for the return callback, which
            // reopens the editor at the same place.
            int ti = tIdx, st = sel;
            // The player plays as "002" with the script's own deck and the CPU as "031"; ending
            // the game calls the callback.
            app.StartGame(
                new DeckList { Name = t.Name, Cards = t.MyDeck.ToList() },
                new DeckList { Name = t.Name, Cards = t.CpuDeck.ToList() },
                "002", "031",
                _ => app.ShowTutorialEditor(ti, st),
                tutorial: t);
        }

        //================ テスト用 ================

        /// <summary>指定した行を開いて描き直す（テスト用）</summary>
        public void TestSelect(int tutorial, int step)
        {
            // Same path as clicking a tutorial in the left column, but with any starting row.
            bubbleMode = false;
            tIdx = tutorial; sel = step;
            Load(); Rebuild();
        }
        /// <summary>
        /// Switches to bubble mode without changing the tutorial or the selected row.
        /// </summary>
        public void TestBubbles() { bubbleMode = true; Rebuild(); }

        /// <summary>editPanel にあるチェックボタンを、表示している文からクリックする（テスト用）</summary>
        public bool TestClickCheck(string name)
        {
            // Finds a checkbox by its exact label, with either the ticked or the unticked box
            // prefix, and clicks the first match.
            foreach (var b in editPanel.GetComponentsInChildren<Button>())
            {
                var t = b.GetComponentInChildren<Text>();
                if (t != null) { if (t.text == "□ " + name || t.text == "■ " + name) { b.onClick.Invoke(); return true; } }
            }
            return false;
        }


        /// <summary>選んでいる行の話す人</summary>
        public string SelWho => items == null || sel < 0 || sel >= items.Count ? null : items[sel].S.Who;
        /// <summary>選んでいる行の光る所</summary>
        public string SelFocus => items == null || sel < 0 || sel >= items.Count ? null : items[sel].S.Focus;
        /// <summary>いま編集している流れの長さ</summary>
        public int Count => items.Count;

        /// <summary>文がある行の位置（その文を含むセリフ）</summary>
        public int IndexOfText(string part) => items.FindIndex(x => x.Kind == "talk" && (x.S.Text ?? "").Contains(part));
        /// <summary>操作の行の位置</summary>
        public int IndexOfOp(string act, int card) => items.FindIndex(x => x.Kind == "op" && x.S.Act == act && x.S.Card == card);
        /// <summary>その行が出る場面の文章</summary>
        public string SceneOf(int i) => Scene(i);

        /// <summary>セリフを足す・文を書く・動かす・消す（画面からと同じ道）</summary>
        public void TestInsert(int after, string text) { sel = after; Insert(); items[sel].S.Text = text; Commit(); Rebuild(); }
        /// <summary>
        /// Goes through Move, so a row that is not a talk line is refused and the index stays
        /// unchanged.
        /// </summary>
        public void TestMove(int i, int d) { sel = i; Move(d); }
        /// <summary>
        /// Goes through Delete, so only talk lines can be removed.
        /// </summary>
        public void TestDelete(int i) { sel = i; Delete(); }
        /// <summary>
        /// Clears stored edits and reloads without touching bubbleMode or the selected row; Rebuild
        /// clamps the row.
        /// </summary>
        public void TestReset() { TutorialTexts.ResetAll(Id); Load(); Rebuild(); }
    }
}
