/*
 * Builds a debug screen that reads the results of the CPU tuning run from a folder next to the
 * game and shows them in four tabs: a Markdown report, a per-weight sensitivity chart, a per-deck
 * win-rate table and the live weight values. Each tab switch clears the shared scroll content and
 * redraws it from the files, so no parsed data is kept between switches. The report, deck and
 * weight tabs all feed rows into the same table builder, which sizes columns from their text
 * length. A separate bootstrap makes sure an App object exists once a scene has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public class AiTuneViewer : MonoBehaviour
    {
        /// <summary>
        /// Kept so the top bar's back action can return to the debug screen.
        /// </summary>
        App app;
        RectTransform root;
        /// <summary>
        /// Shared container that every tab clears and refills, laid out vertically by the layout
        /// group added in Init.
        /// </summary>
        RectTransform content;
        ScrollRect scroll;
        /// <summary>
        /// Folder holding the tuning output, or null when neither candidate path exists; each tab
        /// then shows the missing-file message.
        /// </summary>
        string dir;
        /// <summary>
        /// Index of the selected tab, read by BuildTabs to colour that button.
        /// </summary>
        int tab;
        static readonly string[] Tabs = { "レポート", "重みを動かした時の勝率", "デッキごと", "いまの重み" };
        static readonly Color Ink = new Color(0.12f, 0.20f, 0.3f);
        static readonly Color Edge = new Color(0.35f, 0.60f, 0.85f);
        static readonly Color Head = new Color(0.15f, 0.35f, 0.6f);

        /// <summary>
        /// Checks the game folder first, then its parent, and returns the full path of the first
        /// folder that exists, or null if neither does.
        /// </summary>
        public static string Dir()
        {
            foreach (var c in new[] { Path.Combine(Plat.GameDir, "CPU調整"), Path.Combine(Plat.GameDir, "..", "CPU調整") })
            {
                if (Directory.Exists(c)) return Path.GetFullPath(c);
            }
            return null;
        }

        public void Init(App app)
        {
            this.app = app;
            root = (RectTransform)transform;
            // The background catches raycasts so clicks do not fall through to screens behind this
            // one, while the veil above it lets them pass.
            var bg = MD.Raw(root, StoryBg.Get("sky"), Color.white, "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0);
            bg.raycastTarget = true;
            var veil = U.Panel(root, new Color(0.9f, 0.97f, 1f, 0.6f), "veil");
            U.Stretch(veil.rectTransform, 0, 0, 0, 0);
            veil.raycastTarget = false;
            MD.TopBar(root, "CPUのプレイング調整（デバッグ）", () => app.ShowDebug());
            // Must be resolved before Show(0), because BuildTabs prints this path or the not-found
            // note.
            dir = Dir();

            var panel = U.Panel(root, new Color(1f, 1f, 1f, 0.92f), "panel");
            U.Anchor(panel.rectTransform, 0.04f, 0.02f, 0.96f, 0.84f);
            U.Outline(panel.gameObject, Edge);
            scroll = U.Scroll(panel.transform, true, out content, new Color(1f, 1f, 1f, 0));
            U.Anchor(scroll.GetComponent<RectTransform>(), 0, 0, 1, 1, 8);
            U.VL(content.gameObject, 6, 20, TextAnchor.UpperLeft);
            DeckEditor.AddScrollbar(scroll);
            Show(0);
        }

        void BuildTabs()
        {
            // Destroy only takes effect at the end of the frame, so the old bar is hidden first to
            // keep it from drawing alongside the new one.
            var old = ((RectTransform)transform).Find("tabs");
            if (old != null) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            RectTransform bar = U.Rect("tabs", (RectTransform)transform);
            U.Anchor(bar, 0.04f, 0.85f, 0.96f, 0.905f);
            U.HL(bar.gameObject, 8, 2, TextAnchor.MiddleLeft);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Copies the loop index so each button's closure gets its own tab number instead
                // of the final value of i.
                int k = i;
                U.Btn(bar, Tabs[i], () => Show(k), tab == i ? new Color(1, 0.65f, 0.2f) : new Color(0.3f, 0.5f, 0.75f), 19, i == 1 ? 280 : 180);
            }
            // Label sits in the same horizontal bar after the buttons, showing which folder the
            // data came from.
            var note = U.Label(bar, dir == null ? "　CPU調整フォルダが見つかりません" : "　" + dir, 14, new Color(Ink.r, Ink.g, Ink.b, 0.6f), TextAnchor.MiddleLeft);
            note.rectTransform.sizeDelta = new Vector2(600, 46);
        }

        public void Show(int k)
        {
            tab = k;
            BuildTabs();
            U.Clear(content);
            switch (k)
            {
                case 0: Report(); break;
                case 1: Sens(); break;
                case 2: Decks(); break;
                default: Weights(); break;
            }
            // Forces layout so the new content height is known before scrolling back to the top;
            // otherwise the reset would apply to the old content size.
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 1f;
        }

        static string[] Lines(string path)
        {
            // Returns null for a missing file, which each caller turns into the missing-file
            // message.
            if (!File.Exists(path)) return null;
            // Drops carriage returns and a leading byte-order mark so lines split cleanly on LF
            // and the first header or row matches its prefix.
            return File.ReadAllText(path).Replace("\r", "").TrimStart('\uFEFF').Split('\n');
        }

        static double D(string s)
        {
            // Parses with the invariant culture so "0.5" reads the same on any locale, and yields
            // 0 for empty or malformed text.
            double v;
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        Text Para(string s, int size = 19, Color? c = null, bool bold = false)
        {
            var t = U.Label(content, s, size, c ?? Ink, TextAnchor.UpperLeft);
            if (bold) t.font = DeckEditor.FontDB;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.lineSpacing = 1.15f;
            // Lets the label's height follow its wrapped text so the vertical layout gives long
            // paragraphs enough room.
            t.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return t;
        }

        void Missing(string file)
        {
            Para("「" + file + "」が見つかりません。tools\\EngineTest で調整（aitune）を実行すると、CPU調整フォルダにできます。", 20);
        }

        /// <summary>
        /// Turns a small Markdown subset into rich text: bold to b tags, backtick spans to coloured
        /// text, and links to their label only.
        /// </summary>
        static string Inline(string s)
        {
            s = Regex.Replace(s, @"\*\*(.+?)\*\*", "<b>$1</b>");
            s = Regex.Replace(s, @"`(.+?)`", "<color=#7a3fb0>$1</color>");
            s = Regex.Replace(s, @"\[(.+?)\]\((.+?)\)", "$1");
            return s;
        }

        void Report()
        {
            var lines = dir == null ? null : Lines(Path.Combine(dir, "プレイングレポート.md"));
            if (lines == null) { Missing("プレイングレポート.md"); return; }
            var table = new List<string[]>();
            // Consecutive pipe rows are collected and emitted as one table as soon as a non-table
            // line or the end of the file is reached.
            void FlushTable()
            {
                if (table.Count == 0) return;
                Table(table);
                table.Clear();
            }
            foreach (var raw0 in lines)
            {
                var raw = raw0.TrimEnd();
                if (raw.StartsWith("|"))
                {
                    var cells = raw.Trim('|').Split('|').Select(c => Inline(c.Trim())).ToArray();
                    // The separator row (cells like "---" or ":-:") is dropped so it does not show
                    // as a data row.
                    if (!cells.All(c => Regex.IsMatch(c, @"^:?-+:?$"))) table.Add(cells);
                    continue;
                }
                FlushTable();
                // A blank line becomes a 6-pixel spacer instead of an empty label.
                if (raw.Length == 0) { U.LE(U.Rect("sp", content).gameObject, -1, 6); continue; }
                if (raw.StartsWith("# "))
                {
                    Para(Inline(raw.Substring(2)), 30, Head, true);
                    continue;
                }
                if (raw.StartsWith("## "))
                {
                    U.LE(U.Rect("sp", content).gameObject, -1, 10);
                    Para("■ " + Inline(raw.Substring(3)), 24, Head, true);
                    continue;
                }
                if (raw.StartsWith("### "))
                {
                    Para(Inline(raw.Substring(4)), 21, new Color(0.55f, 0.30f, 0.05f), true);
                    continue;
                }
                if (raw.StartsWith("> "))
                {
                    Para(Inline(raw.Substring(2)), 17, new Color(0.45f, 0.45f, 0.5f));
                    continue;
                }
                if (Regex.IsMatch(raw, @"^\s*- "))
                {
                    // Counts leading spaces to nest bullets: for example, 4 spaces gives 4/2+1 = 3
                    // full-width spaces before the bullet.
                    var ind = raw.Length - raw.TrimStart().Length;
                    Para(new string('　', ind / 2 + 1) + "・" + Inline(raw.TrimStart().Substring(2)), 18);
                    continue;
                }
                // A numbered item such as "2. text" is shown as "2．text" with a full-width period;
                // any other line is plain text.
                Para(Inline(Regex.Replace(raw, @"^(\d+)\. ", "$1．")), 18);
            }
            FlushTable();
        }

        /// <summary>表を罫線付きの表として置く。列幅は中身の長さに合わせる。</summary>
        void Table(List<string[]> rows)
        {
            int cols = rows.Max(r => r.Length);
            // Width is the longest visible text per column after stripping rich-text tags, with at
            // least 4. For example, widths 10, 4 and 6 share the 1560-pixel total as 780, 312 and
            // 468.
            var width = Enumerable.Range(0, cols).Select(c => Math.Max(4, rows.Max(r => c < r.Length ? Regex.Replace(r[c], @"<.*?>", "").Length : 0))).ToArray();
            var total = 1560f;
            float sum = width.Sum();
            for (int ri = 0; ri < rows.Count; ri++)
            {
                // The first row is the header with a blue tint and the bold font; after it, even
                // rows get a faint tint and odd rows stay white.
                var row = U.Panel(content, ri == 0 ? new Color(0.85f, 0.92f, 1f) : ri % 2 == 0 ? new Color(0.96f, 0.98f, 1f) : Color.white, "trow");
                row.raycastTarget = false;
                var hl = U.HL(row.gameObject, 0, 0, TextAnchor.UpperLeft);
                hl.childControlHeight = true;
                hl.childForceExpandHeight = true;
                row.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                for (int c = 0; c < cols; c++)
                {
                    var t = U.Label(row.transform, c < rows[ri].Length ? rows[ri][c] : "", 16, Ink, TextAnchor.UpperLeft);
                    if (ri == 0) t.font = DeckEditor.FontDB;
                    t.verticalOverflow = VerticalWrapMode.Overflow;
                    float w = total * width[c] / sum;
                    U.LE(t.gameObject, w).minWidth = w;
                    t.rectTransform.sizeDelta = new Vector2(w, 30);
                }
                U.Outline(row.gameObject, new Color(Edge.r, Edge.g, Edge.b, 0.35f), 1f);
            }
        }

        void Sens()
        {
            var lines = dir == null ? null : Lines(Path.Combine(dir, "感度.tsv"));
            if (lines == null) { Missing("感度.tsv"); return; }
            Para("重みを1つだけ大きく動かした時、調整したCPUに何%勝てるか。50%より低いほど、その値から動かすと損（＝大事な重み）。棒の長さが勝率、赤い線が50%です。", 18);
            var rows = new Dictionary<string, List<(double h, double r)>>();
            var now = new Dictionary<string, string>();
            // Skips the header line. Each row needs at least four tab fields: weight name, current
            // value, tried value and win rate.
            foreach (var raw in lines.Skip(1))
            {
                var f = raw.Split('\t');
                if (f.Length < 4) continue;
                List<(double, double)> lst;
                if (!rows.TryGetValue(f[0], out lst)) rows[f[0]] = lst = new List<(double, double)>();
                lst.Add((D(f[2]), D(f[3])));
                // When a weight has several rows, the current value from the last one is the one
                // shown.
                now[f[0]] = f[1];
            }
            // Weights are ordered by their lowest win rate, so the ones that lose most when moved
            // come first.
            foreach (var kv in rows.OrderBy(kv => kv.Value.Min(x => x.r)))
            {
                var blk = U.Rect("sens", content);
                U.LE(blk.gameObject, -1, 64);
                Place(U.Label(blk, "<b>" + kv.Key + "</b>\n<size=14>" + Explain(kv.Key) + "（今 " + now[kv.Key] + "）</size>", 17, Ink, TextAnchor.MiddleLeft).rectTransform, 0, 0, 560, 64);
                // Columns start 570 pixels in, past the 560-wide name label, and each tried value
                // takes a 190-pixel column.
                float y = 570, colw = 190f;
                foreach (var it in kv.Value.OrderBy(x => x.h))
                {
                    double h = it.h, r = it.r;
                    var rule = U.Panel(blk, new Color(0.88f, 0.92f, 0.97f), "back");
                    rule.raycastTarget = false;
                    Place(rule.rectTransform, y, 30, colw - 10, 22);
                    // The bar is the win rate times the 180-pixel track, kept at least 2% wide so
                    // a zero rate still shows.
                    var barw = (float)Math.Max(0.02, r) * (colw - 10);
                    // Green from 49% up, orange from 45%, red below that.
                    var bar = U.Panel(blk, r >= 0.49 ? new Color(0.45f, 0.70f, 0.50f) : r >= 0.45 ? new Color(0.95f, 0.65f, 0.25f) : new Color(0.85f, 0.35f, 0.35f), "bar");
                    bar.raycastTarget = false;
                    Place(bar.rectTransform, y, 30, barw, 22);
                    var half = U.Panel(blk, new Color(0.85f, 0.2f, 0.2f, 0.8f), "half");
                    half.raycastTarget = false;
                    // A 2-pixel red marker at the middle of the track marks 50%.
                    Place(half.rectTransform, y + (colw - 10) * 0.5f - 1, 26, 2, 30);
                    Place(U.Label(blk, string.Format("{0} → <b>{1:F0}%</b>", h, r * 100), 15, Ink, TextAnchor.LowerLeft).rectTransform, y, 2, colw, 26);
                    y += colw;
                }
                var line = U.Panel(content, new Color(Edge.r, Edge.g, Edge.b, 0.25f), "line");
                U.LE(line.gameObject, -1, 1);
                line.raycastTarget = false;
            }
        }

        /// <summary>
        /// Positions from the top-left of the parent, with y growing downward, which is why it is
        /// negated.
        /// </summary>
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// Gives the description for a weight name, used by both the sensitivity and weight tabs;
        /// unknown names get an empty string.
        /// </summary>
        static string Explain(string k)
        {
            switch (k)
            {
                case "ChargeUntil": return "霊力がこの枚数になるまでは毎ターンチャージ";
                case "ChargeHand": return "それ以降は、手札がこの枚数以上の時だけチャージ";
                case "ChargeNewCiv": return "まだ無い色のカードをチャージしたい度合い";
                case "ChargeTooHeavy": return "当分出せない重いカードをチャージしたい度合い";
                case "ChargeDup": return "同じカードが2枚以上ある時にチャージしたい度合い";
                case "ChargeKeepValue": return "強いカードを残す度合い";
                case "ChargeKeepPlayable": return "次のターンに出せるブレイカーを残す度合い";
                case "ChargeKeepBomb": return "食らいボムを残す度合い";
                case "ChargePerCost": return "コストが高いほどチャージしたい（＋）";
                case "PlayThreshold": return "この価値より低い行動はしない";
                case "PlayCost": return "コスト1あたりの加点（＋なら重いカードを先に）";
                case "CreatureBonus": return "ブレイカーを出す時の加点";
                case "EvoBaseLoss": return "ラストワードで元のブレイカーが重なる損";
                case "BombTapLoss": return "スペカ宣言でブレイカーが休息状態になる損";
                case "AttackThreshold": return "この価値より低い攻撃はしない";
                case "FaceBase": return "プレイヤーを攻撃する価値";
                case "FacePerBreak": return "ブレイクするシールド1枚あたりの価値";
                case "FaceIntoBlocker": return "勝てる防御結界が待っている時の減点";
                case "GuardShields": return "シールドがこれ以下なら防御結界持ちは攻撃しない";
                case "GuardLoss": return "そのときの減点";
                case "KillBonus": return "バトルで相手を倒せる時の加点";
                case "HoldBack": return "やられそうな時、攻撃せずに残すブレイカーの数";
                case "BlockMargin": return "シールドが（ブレイク数＋これ）以下なら負けても止める";
                case "ChumpValue": return "これより価値の高いブレイカーが狙われたら安いブレイカーで守る";
                case "MayDrawDeck": return "山札がこれより多ければ「引いてもよい」を使う";
                case "UsePlan": return "出す組み合わせを計画する（1＝使う）";
                case "PlanCharge": return "チャージも計画に合わせる（1＝使う）";
                case "LethalBreaks": return "とどめをブレイク数で計算する（1＝使う）";
                default: return "";
            }
        }

        void Decks()
        {
            var lines = dir == null ? null : Lines(Path.Combine(dir, "デッキごと.tsv"));
            if (lines == null) { Missing("デッキごと.tsv"); return; }
            Para("同じ相手・同じ条件で、そのデッキを前のCPUが使った時と、調整したCPUが使った時の勝率。", 18);
            var rows = new List<string[]> { new[] { "デッキ", "前のCPU", "調整したCPU", "差" } };
            foreach (var raw in lines.Skip(1))
            {
                var f = raw.Split('\t');
                // Rows need deck name, old rate, tuned rate and difference.
                if (f.Length < 4) continue;
                var d = D(f[3]);
                // The difference shows a sign, so 0.034 gives "+3%". It is green from +0.02, red
                // from -0.02 and grey in between.
                rows.Add(new[] { f[0], string.Format("{0:F0}%", D(f[1]) * 100), string.Format("{0:F0}%", D(f[2]) * 100), string.Format("<color={0}><b>{1:+0;-0;0}%</b></color>", d >= 0.02 ? "#1f8a3a" : d <= -0.02 ? "#c03030" : "#606870", d * 100) });
            }
            Table(rows);
        }

        void Weights()
        {
            Para("いまゲームの CPU が使っている重み（Engine/AI.cs の AiStyle）。調整で変わった所は色付き。", 18);
            var s = Melranex.AiStyle.Default;
            var old = Melranex.AiStyle.Legacy;
            var rows = new List<string[]> { new[] { "重み", "意味", "調整前", "いま" } };
            foreach (var k in Melranex.AiStyle.Keys)
            {
                // A weight counts as changed only if the two values differ by more than 1e-9, so
                // rounding noise is not highlighted.
                var ch = Math.Abs(s.Get(k) - old.Get(k)) > 1e-9;
                rows.Add(new[] { k, Explain(k), old.Get(k).ToString(System.Globalization.CultureInfo.InvariantCulture), ch ? "<color=#c05a00><b>" + s.Get(k).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</b></color>" : s.Get(k).ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
            Table(rows);
        }
    }

    public static class Boot
    {
        /// <summary>
        /// Runs once after the first scene loads and creates an App object only if the scene does
        /// not already have one, so the game starts from any scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Init()
        {
            if (UnityEngine.Object.FindObjectOfType<EvlaRix.App>() != null) return;
            var g = new GameObject("App");
            g.AddComponent<EvlaRix.App>();
        }
    }
}
