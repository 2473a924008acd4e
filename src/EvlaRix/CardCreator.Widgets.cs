/*
 * Supplies the parts the card editor lays out: headings, rows, button grids, plus-minus steppers,
 * the filter and multiplier panels, the card-list filter and the reading guesser. Helpers without
 * a parent argument add to rowsIn, so rowsIn must already point at the right container when they
 * run. The filter and multiplier panels each keep a draw closure that clears only their own box
 * and rebuilds it from getter and setter delegates. Pass reads static filter fields for each
 * listed card, and GuessReadings is a coroutine that fills only empty reading fields.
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
    // 編集欄の部品（見出し・行・ボタン）と、一覧の絞り込み・よみの推測。
    public partial class CardCreator : MonoBehaviour
    {
        /// <summary>BuildFilter が見出しに出す、F が指すカードの種類。</summary>
        enum CardKind { Creature, Nonspell }

        // 引数のない部品（P1・NP・HdrFit・Hdr）が行を足す先。Popup で入れ物の中、BuildForm で右の欄になる。
        RectTransform rowsIn;

        // 永続能力の編集欄（CardCreator.StaticEditorFull.cs）を、編集中の値で作り直す。
        Action ReToggle;

        // ---------------- 見出し ----------------
        void Heading(RectTransform body, string s)
        {
            // Heading adds to the given body, unlike HdrFit and Hdr, which always add to rowsIn.
            U.LE(U.Label(body, s, 21, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 36f);
        }

        void HdrFit(string s)
        {
            // Fitted: a long heading shrinks to one line instead of spilling.
            U.LE(U.Label(rowsIn, s, 21, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft, true, 12).gameObject, -1f, 36f);
        }

        void Hdr(string s, int size)
        {
            U.LE(U.Label(rowsIn, s, size, new Color(0.85f, 0.85f, 0.9f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 28f);
        }

        // ---------------- 行 ----------------
        RectTransform Row(RectTransform body)
        {
            var r = U.Rect("row", body);
            U.LE(r.gameObject, -1, 54);
            U.HL(r.gameObject, 6, 2, TextAnchor.MiddleLeft);
            return r;
        }

        /// <summary>n 個のボタンを cols 列に並べる升目（w×h のボタン、間は 6）。</summary>
        RectTransform Row(RectTransform body, int n, int cols, float w, float h)
        {
            // cols must be at least 1, because the row count below is an integer division by it
            // and zero would throw.
            var r = U.Rect("grid", body);
            // Rows are rounded up: 11 buttons in 5 columns give 3 rows, so 3 * (46 + 6) + 6 = 162.
            U.LE(r.gameObject, -1f, (n + cols - 1) / cols * (h + 6) + 6);
            U.Grid(r.gameObject, new Vector2(w, h), new Vector2(6, 6), cols);
            return r;
        }

        RectTransform P1()
        {
            var r = U.Rect("row", rowsIn);
            U.LE(r.gameObject, -1, 54);
            U.HL(r.gameObject, 6, 2, TextAnchor.MiddleLeft);
            return r;
        }

        RectTransform NP()
        {
            var r = U.Rect("row", rowsIn);
            // This is P1 with a 50-unit height instead of 54.
            U.LE(r.gameObject, -1, 50);
            U.HL(r.gameObject, 6, 2, TextAnchor.MiddleLeft);
            return r;
        }

        // ---------------- 入れ物・ボタン ----------------
        RectTransform OpenPopup(string title)
        {
            // Every popup opened this way is 1300 by 900, and the returned body is what callers
            // add rows to.
            Popup(title, 1300, 900, out var body);
            U.VL(body.gameObject, 6, 12, TextAnchor.UpperLeft, true);
            return body;
        }

        // 選んだ物に枠が付くボタン。押した時の動きは呼ぶ側が onClick に足す。
        Button AddTrigger(RectTransform row, bool on, string label)
        {
            // 18 points a character with a floor of 120: 5 characters give 120, 10 give 204.
            var b = U.Btn(row, label, null, on ? On : Off, 18, Mathf.Max(120, 24 + label.Length * 18), 46);
            // Besides the On color, the white outline is the only mark of the chosen button; no
            // click handler is attached here.
            if (on) U.Outline(b.gameObject, Color.white);
            return b;
        }

        void RMinusPlus(RectTransform row, int v, string unit, Action minus, Action plus)
        {
            // The stepper does no clamping, so the minus and plus actions must bound the value
            // themselves, as BuildPerTurn does for X.
            U.Btn(row, "－", minus, null, 22, 56, 44);
            Lbl(row, $"<size=26><b>{v}{unit}</b></size>", 140, 20, TextAnchor.MiddleCenter);
            U.Btn(row, "＋", plus, null, 22, 56, 44);
        }

        void Bar(RectTransform body)
        {
            U.LE(U.Panel(body, new Color(1f, 1f, 1f, 0.15f), "sep").gameObject, -1, 2);
        }

        Button ActionBtn(RectTransform body, string label, Action act)
        {
            // Each call adds a new row to body, so two action buttons never share a row.
            return U.Btn(Row(body), label, act, new Color(0.6f, 0.4f, 0.12f), 22, 220, 54);
        }

        // ---------------- 永続能力の編集欄の部品 ----------------
        // 「だれに効くか」：プレイヤーを選ぶ（もう一度押しても、そのプレイヤーのまま）
        void BuildWhen(RectTransform body, Func<(bool on, string who)> get, Action<string> set, string note)
        {
            var r = Row(body);
            Lbl(r, "　" + note, 300, 16);
            // get is read only once, while the row is built, so the highlighted player shows the
            // state at that moment until something rebuilds the row.
            var g = get();
            // Each toggle captures its own p from the foreach, so pressing it sets that player
            // whatever was chosen before.
            foreach (var p in CustomCards.PlayerTargets)
                Tog(r, CustomCards.PlayerTargetWord(p), g.on && g.who == p, () => set(p), 200, new Color(0.30f, 0.25f, 0.45f), 18);
        }

        // F の条件。値を変えたら、この欄だけを作り直す（ポップアップ全体は作り直さない）。
        void BuildFilter(RectTransform body, Func<int> pm, Action<int> spm, Func<int> cm, Action<int> scm,
                         Func<string> cv, Action<string> scv, Func<string> rc, Action<string> src,
                         Func<bool> cn, Action<bool> scn, Func<bool> rn, Action<bool> srn,
                         Func<bool> ns, Action<bool> sns, Func<string> kw, Action<string> skw, Func<bool> kn, Action<bool> skn,
                         CardKind kind, bool power, bool race, bool reveal = true, bool allowCost = true, bool allowPower = true)
        {
            // This overload passes null for the tp and stp pair and forwards everything else
            // unchanged.
            BuildFilter(body, pm, spm, cm, scm, cv, scv, rc, src, cn, scn, rn, srn, null, null, ns, sns, kw, skw, kn, skn,
                        kind, power, race, reveal, allowCost, allowPower);
        }

        // reveal・allowCost・allowPower は呼ぶ側がみな false で渡す。F の欄はいつもコストとパワーの上限を出す。
        void BuildFilter(RectTransform body, Func<int> pm, Action<int> spm, Func<int> cm, Action<int> scm,
                         Func<string> cv, Action<string> scv, Func<string> rc, Action<string> src,
                         Func<bool> cn, Action<bool> scn, Func<bool> rn, Action<bool> srn, Func<string> tp, Action<string> stp,
                         Func<bool> ns, Action<bool> sns, Func<string> kw, Action<string> skw, Func<bool> kn, Action<bool> skn,
                         CardKind kind, bool power, bool race, bool reveal = true, bool allowCost = true, bool allowPower = true)
        {
            // kind only changes the heading text; the rows themselves come from FilterRows.
            U.LE(U.Label(body, kind == CardKind.Creature ? "　F（どのブレイカーか・すべて任意）" : "　F（どのカードか・すべて任意。パワー・種族はブレイカーだけに効く）",
                17, new Color(0.85f, 0.85f, 0.9f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 28f);
            var box = U.Rect("filter", body);
            U.VL(box.gameObject, 6, 0, TextAnchor.UpperLeft, true);
            // draw is declared before it is assigned, so the lambda can pass itself to FilterRows
            // and a row can redraw this box after a change.
            Action draw = null;
            draw = () =>
            {
                U.Clear(box);
                FilterRows(box, draw, power, race, pm, spm, cm, scm, cv, scv, rc, src, cn, scn, rn, srn, tp, stp, ns, sns,
                           null, KwOf(kw, skw, kn, skn));
            };
            draw();
        }

        // 倍率（「〜X枚につき、」）の種類と X。値を変えたら、この欄だけを作り直す。
        void BuildPerTurn(RectTransform body, Func<string> per, Action<string> setPer, Func<int> px, Action<int> setX)
        {
            U.LE(U.Label(body, "　倍率（任意・「〜X枚につき、」）", 21, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 36);
            var box = U.Rect("per", body);
            U.VL(box.gameObject, 6, 0, TextAnchor.UpperLeft, true);
            // "random" and "battle" are left out, as PerRows does for lasting abilities.
            var sPer = CustomCards.PerKinds.Where(p => p.Key != "random" && p.Key != "battle").ToArray();
            Action draw = null;
            draw = () =>
            {
                U.Clear(box);
                var pg = Row(box, sPer.Length, 3, 400, 46);
                // A null kind is treated as "", which means no multiplier is chosen.
                var cur = per() ?? "";
                // Pressing a kind stores its key and redraws, so the X row appears under the grid
                // once a kind is set.
                foreach (var k in sPer)
                    Tog(pg, k.Label, cur == k.Key, () => { setPer(k.Key); draw(); }, 400, null, 15);
                if (cur == "") return;
                var r = Row(box);
                // Example: with px() at 3, minus stores 2; at 1 it stores Math.Max(1, 0) = 1.
                Lbl(r, "　X", 120, 19, TextAnchor.MiddleLeft);
                // X stays at 1 or more, the same as PerRows.
                RMinusPlus(r, Math.Max(1, px()), "枚", () => { setX(Math.Max(1, px() - 1)); draw(); }, () => { setX(px() + 1); draw(); });
            };
            draw();
        }

        // ---------------- 自動能力 ----------------
        // 自動能力の一覧は右の欄の中にあるので、欄ごと出し直す。
        void BuildAutoList()
        {
            // The automatic-ability list sits inside the right pane, so the whole pane is redrawn
            // rather than a single box.
            Changed(true);
        }

        // ---------------- 一覧の絞り込み ----------------
        // 弾・検索語（名前・本文・種族。ひらがなでカタカナも当たる）・絞り込みの条件に全部合うか
        static bool Pass(CardDef d)
        {
            // Each failing test returns false at once, so a card passes only when every active
            // test holds.
            if (!InSeries(d)) return false;
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The query and every field go through the same Kana conversion before the
                // substring test; null fields and text lines count as empty.
                string q = Kana(search.Trim());
                if (!new[] { d.Name, d.Race }.Concat(d.Text).Any(t => Kana(t ?? "").Contains(q))) return false;
            }
            // An empty set turns that test off; rarity is compared after FixRarity.
            if (fRarity.Count > 0 && !fRarity.Contains(CustomCards.FixRarity(d.Rarity))) return false;
            // A card with several civilizations passes when any one of them is selected.
            if (fCiv.Count > 0 && !d.Civs.Any(fCiv.Contains)) return false;
            if (fType.Count > 0 && !fType.Contains(TypeOrder(d))) return false;
            // A bound of 0 means no limit.
            if (fCostMin > 0 && d.Cost < fCostMin || fCostMax > 0 && d.Cost > fCostMax) return false;
            // Power bounds hold only breakers, so actions drop out while one is set.
            if ((fPowerMin > 0 || fPowerMax > 0) && (!d.IsCreature || fPowerMin > 0 && d.Power < fPowerMin || fPowerMax > 0 && d.Power > fPowerMax)) return false;
            // Keywords and races also pass when the card has any one of the selected ones.
            if (fKw.Count > 0 && !fKw.Any(d.Has)) return false;
            if (fRace.Count > 0 && !fRace.Any(d.HasRace)) return false;
            return true;
        }

        // 下限・上限を1段ずらす。0 は「なし」で、それより下へは行かない。
        static int Range(int v, bool up, int step = 1)
        {
            // Example: v = 1 going down gives 0 and v = 0 going down stays 0; going up has no
            // ceiling.
            return up ? v + step : Math.Max(0, v - step);
        }

        // ---------------- よみの推測 ----------------
        // キャラ名・東方の言葉・これまで振ったルビ（Ruby.Words）から当て、残りをローカルAIに聞く。空欄だけ埋める。
        IEnumerator GuessReadings(List<(bool, List<(char, InputField)>)> editors, Text msg, CharInfo guess)
        {
            // The suggested character's ruby is learned first, so Ruby.Guess below can already use
            // it.
            if (guess != null) Ruby.Learn(guess.NameWithRuby);
            int filled = 0, byAi = 0;
            string err = null;
            foreach (var (sub, cells) in editors)
            {
                // plain holds one character per cell, so reads, ai and cells share the index i.
                string plain = new string(cells.Select(c => c.Item1).ToArray());
                string[] reads = Ruby.Guess(plain);
                // Blanks right after a typed reading of two or more kana belong to its group (十
                // いざよい, then 六 and 夜 blank), so they are kept blank.
                bool group = false;
                for (int i = 0; i < cells.Count; i++)
                {
                    var inp = cells[i].Item2;
                    // A character with no input field ends any group and is never filled.
                    if (inp == null) { group = false; continue; }
                    string typed = inp.text.Trim();
                    // A typed reading replaces the guess for its own cell, and GroupNext decides
                    // whether the blanks after it belong to it.
                    if (typed.Length > 0) { reads[i] = typed; group = GroupNext(cells, i); continue; }
                    // "" rather than null marks the cell as covered, so it neither triggers the AI
                    // call nor gets filled.
                    if (group) reads[i] = "";
                }
                bool[] ai = new bool[plain.Length];
                // The AI is asked only when some kanji still has a null reading.
                if (Enumerable.Range(0, plain.Length).Any(i => Ruby.IsKanji(plain[i]) && reads[i] == null))
                {
                    if (msg != null) msg.text = "ローカルAIが" + (sub ? "二つ名" : "名前") + "のよみを推測しています…";
                    // The callback replaces reads and ai outright, while err keeps an earlier
                    // message when a later call reports none.
                    yield return LocalAI.GuessRuby(plain, reads, (r, a, e) => { reads = r; ai = a; err = e ?? err; });
                }
                for (int i = 0; i < cells.Count; i++)
                {
                    var inp = cells[i].Item2;
                    // Only blank inputs with a non-empty reading are written, so nothing the user
                    // typed is overwritten.
                    if (inp == null || inp.text.Trim().Length > 0 || string.IsNullOrEmpty(reads[i])) continue;
                    inp.text = reads[i];
                    filled++;
                    if (ai[i]) byAi++;
                }
            }
            // Example: 4 cells filled, 1 of them by the AI, gives the message with 4 and 1; any
            // error is appended in brackets in both messages.
            if (msg != null)
                msg.text = filled == 0 ? "埋められる空欄はありませんでした" + (err != null ? "（" + err + "）" : "")
                    : string.Format("{0}字のよみを入れました（うちAIの推測 {1}字）。確かめてから「このルビにする」を押してください", filled, byAi)
                      + (err != null ? "（" + err + "）" : "");
        }
    }
}
