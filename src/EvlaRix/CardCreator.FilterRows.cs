/*
 * Builds the rows of filter controls for one condition into body: the self and exclusion options,
 * a same-name check, a state choice, power and cost limits, colours, keyword abilities and races.
 * Each control reads its value through a getter delegate, writes through the paired setter and
 * then calls re; labels and check marks are worked out when a row is built. Optional sections
 * appear only when their delegate or filter object is non-null. Colours are stored as one
 * comma-joined string, and keywords and races as strings joined with "／".
 */
using System;
using System.Collections.Generic;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class CardCreator : MonoBehaviour
    {
        //パワー・コスト・色・キーワード・種族の条件群。race=falseなら種族の部は出さない
        private void FilterRows(RectTransform body, Action re,
                                bool power, bool race,
                                Func<int> pm, Action<int> spm, Func<int> cm, Action<int> scm,
                                Func<string> cv, Action<string> scv,
                                Func<string> rc, Action<string> src, Func<bool> cn = null, Action<bool> scn = null,
                                Func<bool> rn = null, Action<bool> srn = null, Func<string> tp = null, Action<string> stp = null,
                                Func<bool> ns = null, Action<bool> sns = null, ExFilter ex = null, KwFilter kw = null)
        {
            // When ex offers Its and it is on, only the self row and a note are drawn, and the
            // early return skips every other condition row.
            if (ex?.Its != null)
            {
                var rt = Row(body);
                Lbl(rt, "　自身", 120); Tog(rt, (ex.Its() ? "☑" : "☐") + " 自身（このブレイカーだけ）", ex.Its(), () => { ex.SetIts(!ex.Its()); re(); }, 300);
                if (ex.Its()) { Lbl(rt, "（F はこのブレイカー自身だけになります）", 420, 14); return; }
            }
            if (ex != null) //F以外の除外条件
            {
                var rt = Row(body); Lbl(rt, "　除外", 120);
                if (ex.Self != null) Tog(rt, (ex.Self() ? "☑" : "☐") + " このブレイカー以外", ex.Self(), () => { ex.SetSelf(!ex.Self()); re(); }, 220);
                // A cost of 0 means no exclusion. Turning the exclusion on starts it at 1, and the
                // buttons keep it between 1 and 9.
                Tog(rt, ex.Cost() > 0 ? $"コスト{ex.Cost()}以外" : "コスト：指定なし", ex.Cost() > 0, () => { ex.SetCost(ex.Cost() > 0 ? 0 : 1); re(); }, 190);
                if (ex.Cost() > 0)
                {
                    U.Btn(rt, "－", () => { ex.SetCost(Math.Max(1, ex.Cost() - 1)); re(); }, null, 22, 50, 44);
                    U.Btn(rt, "＋", () => { ex.SetCost(Math.Min(9, ex.Cost() + 1)); re(); }, null, 22, 50, 44);
                }
                var rt2 = Row(body); Lbl(rt2, "　名前以外", 120);
                // The trimmed name is saved when editing ends, without calling re, so the rows are
                // not redrawn for this edit.
                Input(rt2, ex.Name(), 260).onEndEdit.AddListener(t => ex.SetName(t.Trim()));
                Lbl(rt2, "（この名前を含むカードを除く。例：博麗霊夢。空欄なら指定なし）", 520, 14);
                if (ex.NameHas != null)
                {
                    var rt3 = Row(body); Lbl(rt3, "　名前に含む", 120);
                    Input(rt3, ex.NameHas(), 260).onEndEdit.AddListener(t => ex.SetNameHas(t.Trim()));
                    Lbl(rt3, "（カード名に「この言葉」と名のつくカードだけ。例：霊夢。空欄なら指定なし）", 560, 14);
                }
            }
            if (ns != null)
            {
                var rt = Row(body);
                // Only ns is null-checked, so a caller that passes ns must also pass sns.
                Lbl(rt, "　名前", 120); Tog(rt, (ns() ? "☑" : "☐") + " このカードと同名ではない", ns(), () => { sns(!ns()); re(); }, 330);
            }
            if (tp != null)  //状態
            {
                var rt = Row(body);
                Lbl(rt, "　状態", 120);
                // The empty key stands for no state, and a null stored value counts as empty, so
                // "指定なし" shows as selected.
                foreach (var (kk, nm) in new[] { ("", "指定なし"), ("untapped", "活動状態の"), ("tapped", "休息状態の"), ("timestop", "時間停止状態の") })
                    Tog(rt, nm, (tp() ?? "") == kk, () => { stp(kk); re(); }, 150);
                var rt2 = Row(body);
                Lbl(rt2, "", 120);
                // This option writes the same single state string as the four above, so choosing
                // it clears any of them.
                Tog(rt2, "相手プレイヤーに攻撃可能な", (tp() ?? "") == "canAttackPlayer", () => { stp("canAttackPlayer"); re(); }, 320);
            }
            if (power)
            {
                var rt = Row(body);
                Lbl(rt, "　パワー", 120);
                // Power 0 means no limit, and enabling it starts at 1000. The buttons step by 1000
                // within 1000 to 15000, so "＋" at 15000 leaves it at 15000.
                Tog(rt, pm() > 0 ? $"{pm()}以下" : "条件なし", pm() > 0, () => { spm(pm() > 0 ? 0 : 1000); re(); }, 170);
                if (pm() > 0)
                {
                    U.Btn(rt, "－", () => { spm(Math.Max(1000, pm() - 1000)); re(); }, null, 22, 50, 44);
                    U.Btn(rt, "＋", () => { spm(Math.Min(15000, pm() + 1000)); re(); }, null, 22, 50, 44);
                }
            }

            var rc2 = Row(body);
            Lbl(rc2, "　コスト", 120);
            // Cost 0 means no limit, and enabling it starts at 4, with steps kept in 1 to 99. The
            // value -1 (up to max mana) is not above 0, so this toggle then shows "条件なし", and
            // clicking it sets 4.
            Tog(rc2, cm() > 0 ? $"{cm()}以下" : "条件なし", cm() > 0, () => { scm(cm() > 0 ? 0 : 4); re(); }, 170);
            if (cm() > 0)
            {
                U.Btn(rc2, "－", () => { scm(Math.Max(1, cm() - 1)); re(); }, null, 22, 50, 44);
                U.Btn(rc2, "＋", () => { scm(Math.Min(99, cm() + 1)); re(); }, null, 22, 50, 44);
            }
            var upToMana = cm() == -1;  //上限は最大霊力
            // Checking stores -1 and unchecking stores 4, so this switches away from any numeric
            // limit.
            Tog(rc2, (upToMana ? "☑" : "☐") + " 最大霊力以下", upToMana, () => { upToMana = !upToMana; scm(upToMana ? -1 : 4); re(); }, 190);
            if (upToMana) Lbl(rc2, "（今の最大霊力以下のコストのカード）", 300, 14);

            //色は複数指定できる。キーは Civ の名前
            var rc3 = Row(body);
            Lbl(rc3, "　色（複数可）", 150);
            // cs is parsed from the stored string for this build. The toggles below change this
            // list and write it back joined with commas.
            var cs = CustomCards.CivList(cv());
            Tog(rc3, "指定なし", cs.Count == 0, () => { cs.Clear(); scv(string.Join(",", cs)); re(); }, 110);
            foreach (var c in new[] { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature })
            {
                var cc = c.ToString();
                Tog(rc3, Names.Civ(c), cs.Contains(cc), () =>
                {
                    if (cs.Contains(cc)) cs.Remove(cc); else cs.Add(cc);
                    scv(string.Join(",", cs)); re();
                }, 76, Color.Lerp(CardArt.CivColor(c), Color.black, 0.35f));
            }
            // The "以外" negation is offered only when cn is supplied and at least one colour is
            // chosen.
            if (cn != null && cs.Count > 0) Tog(rc3, (cn() ? "☑" : "☐") + " 以外", cn(), () => { scn(!cn()); re(); }, 110, new Color(0.30f, 0.30f, 0.35f));

            //キーワード能力
            if (kw != null)
            {
                // Keywords are parsed with the same RaceList call used for races and saved joined
                // with "／". Clearing them stores an empty string.
                var ks = CustomCards.RaceList(kw.Get());
                var krow = Row(body);
                Lbl(krow, "　キーワード能力", 170);
                Tog(krow, "指定なし", ks.Count == 0, () => { ks.Clear(); kw.Set(""); re(); }, 110);
                if (ks.Count > 0) Tog(krow, kw.Not() ? "☑ 持たない" : "☐ 持たない（持つ）", kw.Not(), () => { kw.SetNot(!kw.Not()); re(); }, 200, new Color(0.30f, 0.30f, 0.35f));
                // The grid height allows 4 cells per row at 46 px each, plus 6. For example, 10
                // keywords give (10+3)/4 = 3 rows, which is 144 px.
                var grid = U.Rect("kws", body); U.LE(grid.gameObject, -1, (CustomCards.KeywordList.Length + 3) / 4 * 46 + 6); U.Grid(grid.gameObject, new Vector2(200, 40), new Vector2(6, 6), 2);
                foreach (var k in CustomCards.KeywordList)
                    Tog(grid, k, ks.Contains(k), () => { if (ks.Contains(k)) ks.Remove(k); else ks.Add(k); kw.Set(string.Join("／", ks)); re(); }, 200, null, 16);
            }

            // With race false, the race section is skipped entirely.
            if (!race) return;
            var rs = CustomCards.RaceList(rc());
            var rc4 = Row(body);
            Lbl(rc4, "　種族（複数可）", 150);
            Tog(rc4, "指定なし", rs.Count == 0, () => { rs.Clear(); src(""); re(); }, 110);
            foreach (var rr in rs)
            {
                var s = rr;
                // Each chosen race gets a removal button whose width grows with its name, with a
                // floor of 100. A 4-character name gives 24+4×19 = 100.
                U.Btn(rc4, s + "  ×", () => { rs.Remove(s); src(string.Join("／", rs)); re(); }, On, 16, Mathf.Max(100, 24 + s.Length * 19), 44);
            }
            Input(rc4, "", 160).onEndEdit.AddListener(t =>
            {
                // Blank input is ignored, and a trimmed name already in the list is not added
                // twice, though the list is still written back and re is called.
                if (string.IsNullOrWhiteSpace(t)) return;
                if (!rs.Contains(t.Trim())) rs.Add(t.Trim());
                src(string.Join("／", rs)); re();
            });
            if (rn != null && rs.Count > 0) Tog(rc4, (rn() ? "☑" : "☐") + " 以外", rn(), () => { srn(!rn()); re(); }, 110, new Color(0.30f, 0.30f, 0.35f));
            var avail = AllRaces();
            // Races of the current card that are missing from AllRaces are put at the front, so
            // they can always be picked.
            foreach (var rr in cur.Races)
                if (!avail.Contains(rr)) avail.Insert(0, rr);
            // The grid allows 8 cells per row at 40 px each, plus 6. For example, 17 races give
            // (17+7)/8 = 3 rows, which is 126 px.
            var grid3 = U.Rect("races", body); U.LE(grid3.gameObject, -1, (avail.Count + 7) / 8 * 40 + 6); U.Grid(grid3.gameObject, new Vector2(146, 34), new Vector2(4, 4), 2);
            foreach (var rr in avail)
            {
                var s = rr;
                // A star marks races that the current card has.
                Tog(grid3, (cur.HasRace(s) ? "★" : "") + s, rs.Contains(s), () =>
                {
                    if (rs.Contains(s)) rs.Remove(s); else rs.Add(s);
                    src(string.Join("／", rs)); re();
                }, 146, null, 14);
            }
        }

    }
}
