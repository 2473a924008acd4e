/*
 * Builds the card creator's popup editors for static abilities, and the shared rows for "per X"
 * multipliers, costs and counter conditions. BuildStaticEditorFull edits a StaticAbility in place.
 * Every toggle or button changes a field and then calls ReToggle, which rebuilds the whole popup
 * from the same object, so the view always shows the current state. Only the confirm button stores
 * the object in cur.Custom.Statics and calls Changed(true). PerRows, CostEditor and CounterRow
 * take getter/setter delegates and a rebuild callback, so they can edit fields on different
 * objects. ExOf and KwOf bundle those delegates into filter descriptors for FilterRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvlaRix
{
    public partial class CardCreator : MonoBehaviour
    {
        // ========================================================
        // 永続能力の追加・編集
        // ========================================================
        private void BuildStaticEditorFull(Melranex.StaticAbility w, int idx)
        {
            // ReToggle captures the same w and idx, so every handler below re-enters this method
            // with the object being edited. The helpers get the same delegate as re.
            Action re = ReToggle = () => BuildStaticEditorFull(w, idx);
            Popup(idx >= 0 ? "永続能力を編集" : "永続能力を追加", 1300, 900, out var body);
            U.VL(body.gameObject, 6, 12, TextAnchor.UpperLeft, true);

            // ① 対象
            HdrFit("① 対象（ブレイカーは複数選べます）");
            var tg = P1(); Lbl(tg, "ブレイカー", 130, 16, TextAnchor.MiddleLeft);
            // The breaker targets toggle on their own, so several can be chosen together.
            Tog(tg, "自身", w.Self, () => { w.Self = !w.Self; ReToggle(); }, 180, null, 18);
            Tog(tg, "相手ブレイカー全部", w.OppAll, () => { w.OppAll = !w.OppAll; ReToggle(); }, 220, null, 18);
            Tog(tg, "自分ブレイカー全部", w.MyAll, () => { w.MyAll = !w.MyAll; ReToggle(); }, 220, null, 18);
            var tp = P1(); Lbl(tp, "プレイヤー", 130, 16, TextAnchor.MiddleLeft);
            foreach (var pp in Melranex.CustomCards.PlayerTargets)
            {
                var p = pp;
                // Player targets are exclusive. Picking one clears all three breaker toggles, and
                // clicking the one already chosen resets Player to "". Any key other than "me" or
                // "opp" is labelled お互い.
                Tog(tp, p == "me" ? "自分" : p == "opp" ? "相手" : "お互い", w.Player == p, () =>
                {
                    if (w.Player == p) { w.Player = ""; }
                    else { w.Player = p; w.Self = false; w.OppAll = false; w.MyAll = false; }
                    ReToggle();
                }, 180, new Color(0.30f, 0.25f, 0.45f), 18);
            }

            // 対象ごとの絞り込み
            if (w.IsPlayer)
            {
                // プレイヤーにかける効果は、カードの何を対象にするか選ぶ
                if (w.Effect == "costDown" || w.Effect == "noPlay")
                {
                    // The card-type row only appears for costDown and noPlay. A null FType counts
                    // as "any".
                    var tr = P1();
                    Lbl(tr, "　F の種類", 140, 16, TextAnchor.MiddleLeft);
                    foreach (var tt2 in new[] { "any", "creature", "spell" })
                    {
                        var tt = tt2;
                        Tog(tr, Melranex.CustomCards.FTypeWord(tt), (w.FType ?? "any") == tt, () => { w.FType = tt; ReToggle(); }, 150);
                    }
                }
                bool hasFil = w.Effect == "costDown" || w.Effect == "noPlay";
                // && binds tighter than ||, so this is noSpell || (hasFil && FType == "spell").
                // For example, costDown with FType "spell" gives true, and !noType is passed as
                // FilterRows' first flag. That is the same flag PerRows sets false for mana, which
                // has no power row.
                bool noType = w.Effect == "noSpell" || hasFil && w.FType == "spell";
                var hint = noType ? "　F（どのアクションか・すべて任意）" : hasFil && w.FType != "creature" ? "　F（どのカードか・すべて任意。パワー・種族はブレイカーだけに効く）" : "　F（どのブレイカーか・すべて任意）";
                HdrFit(hint);
                // Player effects pass null for the Tap pair, and ExOf(w, false) hides the self and
                // itself options.
                FilterRows(body, re, !noType, true, () => w.PowerMax, v => w.PowerMax = v, () => w.CostMax, v => w.CostMax = v, () => w.Civ, v => w.Civ = v, () => w.Race, v => w.Race = v, () => w.CivNot, v => w.CivNot = v, () => w.RaceNot, v => w.RaceNot = v, null, null, () => w.NotSameName, v => w.NotSameName = v,
                    ExOf(w, false), KwOf(() => w.Kw, v => w.Kw = v, () => w.KwNot, v => w.KwNot = v));
            }
            else if (w.AnyAll)
            {
                HdrFit("　フィルター（「全部」に条件を付ける・すべて任意）");
                // The self-exclusion option is offered only when the "all" target includes the
                // card's own breakers (MyAll).
                FilterRows(body, re, true, true, () => w.PowerMax, v => w.PowerMax = v, () => w.CostMax, v => w.CostMax = v, () => w.Civ, v => w.Civ = v, () => w.Race, v => w.Race = v, () => w.CivNot, v => w.CivNot = v, () => w.RaceNot, v => w.RaceNot = v, () => w.Tap, v => w.Tap = v, () => w.NotSameName, v => w.NotSameName = v,
                    ExOf(w, w.MyAll), KwOf(() => w.Kw, v => w.Kw = v, () => w.KwNot, v => w.KwNot = v));
            }

            // 発動条件
            HdrFit("　発動条件（任意・満たしている間だけ効く）");
            // Drops the prevDone, perMana and battleVs kinds from the static-ability condition
            // list.
            var sCond = Melranex.CustomCards.CondKinds.Where(k => k.Key != "prevDone" && k.Key != "perMana" && k.Key != "battleVs").ToList();
            var cg = U.Rect("conds", body);
            // (Count + 2) / 3 is the number of rows of three, rounded up. For example, 7
            // conditions give 3 rows, so the height is 3 * 52 + 6 = 162.
            U.LE(cg.gameObject, -1f, (sCond.Count + 2) / 3 * 52 + 6);
            U.Grid(cg.gameObject, new Vector2(400, 46), new Vector2(8, 6), 2);
            foreach (var k in sCond)
            {
                // Clicking the active condition again clears it to "".
                Tog(cg, k.Label, (w.Cond ?? "") == k.Key, () => { w.Cond = w.Cond == k.Key ? "" : k.Key;
                    ReToggle();
                }, 400, null, 15);
            }
            var Kc = Melranex.CustomCards.CondKinds.FirstOrDefault(k => k.Key == w.Cond);
            // CondX never drops below 1 but has no upper limit.
            if (Kc.HasX) { var cr = P1(); Lbl(cr, "　X", 120, 19, TextAnchor.MiddleLeft); U.Btn(cr, "－", () => { w.CondX = Math.Max(1, w.CondX - 1); ReToggle(); }, null, 22, 56, 44);
                Lbl(cr, $"<size=26><b>{w.CondX}枚</b></size>", 120, 20); U.Btn(cr, "＋", () => { w.CondX++; ReToggle(); }, null, 22, 56, 44); }
            if (Kc.HasPlayer)
            {
                // ss refers to w.CondSel, so the filter edits below change that selection on the
                // ability.
                var ss = w.CondSel;
                HdrFit("　F（どのブレイカーか・すべて任意）");
                FilterRows(body, re, true, true, () => ss.PowerMax, v => ss.PowerMax = v, () => ss.CostMax, v => ss.CostMax = v, () => ss.Civ, v => ss.Civ = v, () => ss.Race, v => ss.Race = v, () => ss.CivNot, v => ss.CivNot = v, () => ss.RaceNot, v => ss.RaceNot = v, () => ss.Tap, v => ss.Tap = v, () => ss.NotSameName, v => ss.NotSameName = v,
                    ExOf(ss, w.Cond == "mineHas"), KwOf(() => ss.Kw, v => ss.Kw = v, () => ss.KwNot, v => ss.KwNot = v));
            }
            // PerRows writes ps.Owner and other fields without a null check, so a default
            // selection (all, owned by me) is created before the call. It is also re-created after
            // an effect clears it.
            if (w.PerSel == null) w.PerSel = new Melranex.Sel { Mode = "all", Owner = "me" };
            // The multiplier reads and writes CondX, so it shares one X value with the condition's
            // X row. Passing false hides the random and battle multiplier kinds.
            PerRows(body, re, () => w.Per, v => w.Per = v, () => w.CondX, v => w.CondX = v, w.PerSel, "（X の値に掛ける。X の無い効果は1回分以上で効く）", false);

            // 結果の効果
            HdrFit("② 効果"); var pg = U.Rect("effects", body);
            // Keeps every effect except costDown and summonCostDown when an "all" target is
            // chosen.
            var ses = Melranex.CustomCards.StaticEffects.Where(e => !(e.Key == "costDown" || e.Key == "summonCostDown") || !w.AnyAll).ToList();
            U.LE(pg.gameObject, -1f, (ses.Count + 2) / 3 * 58 + 6);
            U.Grid(pg.gameObject, new Vector2(400, 52), new Vector2(8, 6), 2);
            foreach (var e in ses)
            {
                Tog(pg, e.Label, w.Effect == e.Key, () =>
                {
                    // Clicking the current effect clears it. Choosing costDown, noPlay or noSpell
                    // also wipes the multiplier.
                    var pre = w.Effect == e.Key ? "" : e.Key; w.Effect = pre;
                    if (pre == "costDown" || pre == "noPlay" || pre == "noSpell") { w.Per = ""; w.PerSel = null; }   // これらの効果は倍率を持たない
                    ReToggle();
                }, 400, null, 17);
            }

            // 数値
            var se = Melranex.CustomCards.StaticEffect(w.Effect);
            if (se.HasN)
            {
                var nr = P1();
                Lbl(nr, "X の値", 110, 19, TextAnchor.MiddleLeft);
                // N has no bounds in either direction. Negative values reverse the effect, as the
                // hint label explains.
                Action<int> step = d => { w.N += d; ReToggle(); };
                U.Btn(nr, "－", () => step(-1), null, 24, 56, 46);
                // Only positive values get a "+" sign, so 3 shows "+3", 0 shows "0" and -2 shows
                // "-2".
                Lbl(nr, $"<size=28><b>{(w.N > 0 ? "+" : "")}{w.N}</b></size>", 130, 20);
                U.Btn(nr, "＋", () => step(1), null, 24, 56, 46);
                Lbl(nr, se.Key == "power" ? "（マイナスにすると弱くする効果）"
                        : se.Key == "costDown" || se.Key == "summonCostDown" ? "（マイナスにするとコストが多くなる）"
                        : "（マイナスにするとブレイク数が減る）", 360, 14, TextAnchor.MiddleLeft);
            }

            // プレビュー
            HdrFit("できあがるテキスト");
            // At least one target is required: a breaker toggle, an "all" group, or a player.
            bool valid = w.Self || w.AnyAll || w.IsPlayer;
            U.LE(U.Label(body, valid ? Melranex.CustomCards.StaticText(w) : "<color=#ff8060>対象を1つ以上選んでください</color>", 21, Color.white, TextAnchor.MiddleLeft, true, 13).gameObject, -1f, 64);
            var done = P1();
            // Confirm does nothing while no target is chosen. With idx >= 0 it replaces the stored
            // ability at that index; otherwise it appends a new one.
            U.Btn(done, idx >= 0 ? "決定" : "追加する", () => { if (!valid) return; if (idx >= 0) cur.Custom.Statics[idx] = w; else cur.Custom.Statics.Add(w); ClosePopup(); Changed(true); }, new Color(0.60f, 0.40f, 0.12f), 22, 220, 54);
            U.Btn(done, "キャンセル", () => ClosePopup(), null, 20, 180, 54);
        }

        // =========== 自動能力の追加・編集 ===========
        private void EditAuto(int idx)
        {
            // A spell that is not durable defaults new abilities to the "spell" event. Every other
            // card defaults to "enter".
            bool spSpell = cur.Type == Melranex.CardType.Spell && !Melranex.CustomCards.IsDurable(cur);
            Melranex.AutoAbility a;
            if (idx < 0) a = new Melranex.AutoAbility { Who = "self", Event = spSpell ? "spell" : "enter", Effect = "draw", X = 1 };
            else a = cur.Custom.Autos[idx].Clone();
            BuildAutoEditor(a, idx);
        }

        // 選択の「それ以外」の条件（自身・コスト・名前）
        private static ExFilter ExOf(Melranex.Sel s, bool self) => new ExFilter
        {
            Self = self ? (Func<bool>)(() => s.ExSelf) : null,
            SetSelf = v => { s.ExSelf = v; },
            Cost = () => s.ExCost, SetCost = v => { s.ExCost = v; },
            Name = () => s.ExName ?? "", SetName = v => { s.ExName = v; },
            NameHas = () => s.NameHas ?? "", SetNameHas = v => { s.NameHas = v; },
            Its = self ? (Func<bool>)(() => s.Itself) : null,
            SetIts = v => { s.Itself = v; }
        };

        /// <summary>
        /// This mirrors the Sel overload. The Self and Its getters are null unless self is true,
        /// which hides those options, but the setters are always supplied.
        /// </summary>
        private static ExFilter ExOf(Melranex.StaticAbility a, bool self) => new ExFilter
        {
            Self = self ? (Func<bool>)(() => a.ExSelf) : null,
            SetSelf = v => { a.ExSelf = v; },
            Cost = () => a.ExCost, SetCost = v => { a.ExCost = v; },
            Name = () => a.ExName ?? "", SetName = v => { a.ExName = v; },
            NameHas = () => a.NameHas ?? "", SetNameHas = v => { a.NameHas = v; },
            Its = self ? (Func<bool>)(() => a.Itself) : null,
            SetIts = v => { a.Itself = v; }
        };

        // 「〜につき」の倍率の選択
        private void PerRows(UnityEngine.RectTransform body, Action re, Func<string> per, Action<string> setPer, Func<int> px, Action<int> setX, Melranex.Sel ps, string note, bool allowRandom = true)
        {
            U.LE(U.Label(body, "　倍率（任意・「〜X枚につき、」）", 21, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 36);
            // Random and battle multipliers are only listed when allowRandom is true.
            var sPer = Melranex.CustomCards.PerKinds.Where(p => (p.Key != "random" && p.Key != "battle") || allowRandom).ToArray();
            var pg = U.Rect("pers", body);
            U.LE(pg.gameObject, -1f, (sPer.Length + 2) / 3 * 52 + 6);
            U.Grid(pg.gameObject, new Vector2(400, 46), new Vector2(8, 6), 2);
            // This local string shadows the class's cur field. Null counts as no multiplier.
            // Unlike conditions, clicking the active kind sets the same key again rather than
            // clearing it.
            var cur = per() ?? "";
            foreach (var k in sPer)
                Tog(pg, k.Label, cur == k.Key, () => { setPer(k.Key); re(); }, 400, null, 15);
            // With no multiplier chosen, only the kind grid is shown.
            if (cur == "") return;
            var p1 = NP();
            Lbl(p1, "　X", 120, 19, TextAnchor.MiddleLeft);
            U.Btn(p1, "－", () => { setX(Math.Max(1, px() - 1)); re(); }, null, 22, 56, 44);
            // The count display and the minus button both treat X as at least 1, so a stored 0
            // shows as 1.
            Lbl(p1, $"<size=26><b>{Math.Max(1, px())}{(cur == "random" ? "" : "枚")}</b></size>", 120, 20);
            U.Btn(p1, "＋", () => { setX(px() + 1); re(); }, null, 22, 56, 44);
            // Random multipliers stop here, with no owner or filter rows.
            if (cur == "random") { Lbl(p1, $"（使う時に 1〜{Math.Max(1, px())} の乱数を出し、その回数だけ効果をくり返す）", 520, 14, TextAnchor.MiddleLeft); return; }
            Lbl(p1, note, 520, 14, TextAnchor.MiddleLeft);
            var p2 = NP();
            Lbl(p2, "　だれの", 120, 19, TextAnchor.MiddleLeft);
            // A null Owner counts as "me".
            foreach (var (o, nm) in new[] { ("me", "あなたの"), ("opp", "相手の"), ("both", "お互いの") })
                Tog(p2, nm, (ps.Owner ?? "me") == o, () => { ps.Owner = o; re(); }, 150);
            if (cur == "grave")
            {
                var p3 = NP(); Lbl(p3, "　種類", 120, 19, TextAnchor.MiddleLeft);
                foreach (var t in new[] { "any", "creature", "spell" })
                    Tog(p3, Melranex.CustomCards.FTypeWord(t), (ps.Type ?? "any") == t, () => { ps.Type = t; re(); }, 150);
            }
            // Hand multipliers get only the owner row and no filter.
            if (cur == "hand") { return; }
            Hdr(cur == "mana" ? "　F（どの霊玉か・すべて任意）" : cur == "grave" ? "　F（どのカードか・すべて任意）" : "　F（どのブレイカーか・すべて任意）", 17);
            // Mana has no power row, so a dummy getter and setter fill that slot. Every filter
            // uses maximums (PowerMax/CostMax).
            if (cur == "mana")
                FilterRows(body, re, false, true, () => 0, _ => { }, () => ps.CostMax, v => ps.CostMax = v, () => ps.Civ, v => ps.Civ = v, () => ps.Race, v => ps.Race = v, () => ps.CivNot, v => ps.CivNot = v, () => ps.RaceNot, v => ps.RaceNot = v, () => ps.Tap, v => ps.Tap = v, null, null,
                    null, KwOf(() => ps.Kw, v => ps.Kw = v, () => ps.KwNot, v => ps.KwNot = v));
            else if (cur == "grave")
                FilterRows(body, re, ps.Type != "spell", ps.Type != "spell", () => ps.PowerMax, v => ps.PowerMax = v, () => ps.CostMax, v => ps.CostMax = v, () => ps.Civ, v => ps.Civ = v, () => ps.Race, v => ps.Race = v, () => ps.CivNot, v => ps.CivNot = v, () => ps.RaceNot, v => ps.RaceNot = v, null, null, null, null,
                    null, KwOf(() => ps.Kw, v => ps.Kw = v, () => ps.KwNot, v => ps.KwNot = v));
            else
                FilterRows(body, re, true, true, () => ps.PowerMax, v => ps.PowerMax = v, () => ps.CostMax, v => ps.CostMax = v, () => ps.Civ, v => ps.Civ = v, () => ps.Race, v => ps.Race = v, () => ps.CivNot, v => ps.CivNot = v, () => ps.RaceNot, v => ps.RaceNot = v, () => ps.Tap, v => ps.Tap = v, () => ps.NotSameName, v => ps.NotSameName = v,
                    null, KwOf(() => ps.Kw, v => ps.Kw = v, () => ps.KwNot, v => ps.KwNot = v));
        }

        /// <summary>
        /// Bundles keyword getter/setter pairs: the keyword string and its negation flag.
        /// </summary>
        private static KwFilter KwOf(Func<string> g, Action<string> st, Func<bool> n, Action<bool> sn) { return new KwFilter { Get = g, Set = st, Not = n, SetNot = sn }; }

        // コストの編集（allowSelf: 自身の破壊をコストに選べるか）
        private void CostEditor(UnityEngine.RectTransform body, Action re, List<Melranex.AutoCost> costs, bool allowSelf)
        {
            for (int i = 0; i < costs.Count; i++)
            {
                // cidx is copied per iteration, so each remove button deletes its own entry. The
                // rebuild then renumbers the rows.
                var c = costs[i]; int cidx = i;
                var r = NP();
                Lbl(r, "・" + Melranex.CustomCards.CostText(c, "dict"), 520, 16, TextAnchor.MiddleLeft);
                // destroySelf has no count. It is created with X = 0, and other costs never drop
                // below 1.
                if (c.Kind != "destroySelf")
                {
                    U.Btn(r, "－", () => { c.X = Math.Max(1, c.X - 1); re(); }, null, 22, 50, 44);
                    Lbl(r, $"<b>{c.X}</b>", 50, 20); U.Btn(r, "＋", () => { c.X++; re(); }, null, 22, 50, 44);
                }
                U.Btn(r, "×", () => { costs.RemoveAt(cidx); re(); }, new Color(0.45f, 0.22f, 0.22f), 20, 46, 44);
                // 種類（「捨てる」「破壊」だけは選べる）
                if (c.Kind == "discard" || c.Kind == "destroyField")
                {
                    // Only discard and destroyField costs let the user pick the card type. Type
                    // must match "any", "creature" or "spell" exactly to show as selected.
                    var tr = NP(); Lbl(tr, "　　種類", 120, 19, TextAnchor.MiddleLeft);
                    foreach (var t in new[] { "any", "creature", "spell" })
                        Tog(tr, t == "creature" ? "ブレイカー" : t == "spell" ? "アクション" : "カード", c.Type == t, () => { c.Type = t; re(); }, 130, null, 18);
                }
                // Mana costs only edit civilization and its negation. Power, cost and race get
                // dummy getters and setters.
                if (c.Kind == "mana")
                    FilterRows(body, re, false, false, () => 0, _ => { }, () => 0, _ => { }, () => c.Civ, v => c.Civ = v, () => "", _ => { }, () => c.CivNot, v => c.CivNot = v, null, null, null, null, null, null,
                        null, null);
                else if (c.Kind != "mill" && c.Kind != "destroySelf")
                    FilterRows(body, re, c.Kind == "destroy" || c.Type == "creature", true, () => c.PowerMax, v => c.PowerMax = v, () => c.CostMax, v => c.CostMax = v, () => c.Civ, v => c.Civ = v, () => c.Race, v => c.Race = v, () => c.CivNot, v => c.CivNot = v, () => c.RaceNot, v => c.RaceNot = v,
                        c.Kind == "destroy" ? () => c.Tap : (Func<string>)null, v => c.Tap = v,
                        null, null, null,
                        KwOf(() => c.Kw, v => c.Kw = v, () => c.KwNot, v => c.KwNot = v));
                // Counter conditions only apply to destroy and destroyField costs.
                if (c.Kind == "destroy" || c.Kind == "destroyField") CounterRow(body, re, () => c.Counter, v => c.Counter = v, () => c.CounterMin, v => c.CounterMin = v);
            }
            var ar = NP(); Lbl(ar, "コストを追加：", 140, 16, TextAnchor.MiddleLeft);
            foreach (var (kind, klabel) in Melranex.CustomCards.CostKinds)
            {
                var kRef = kind;
                // destroySelf is offered only when allowSelf is true and it is not already in the
                // list, so at most one can be added.
                if (kRef == "destroySelf") { if (!allowSelf) continue; if (costs.Any(x => x.Kind == "destroySelf")) continue; }
                // New costs start with X = 1 (0 for destroySelf) and Type "any".
                U.Btn(ar, klabel, () => { costs.Add(new Melranex.AutoCost { Kind = kRef, X = kRef == "destroySelf" ? 0 : 1, Type = "any" }); re(); }, new Color(0.30f, 0.32f, 0.45f), 15, 200, 44);
            }
        }
        private void CounterRow(RectTransform body, Action re, Func<string> name, Action<string> setName, Func<int> min, Action<int> setMin)
        {
            var r = U.Rect("row", body); U.LE(r.gameObject, -1f, 50); U.HL(r.gameObject, 6f, 2, TextAnchor.MiddleLeft);
            Lbl(r, "　　カウンター", 150, 16, TextAnchor.MiddleLeft);
            // An empty counter name or a minimum of 0 or less both count as "no condition".
            bool noneC = string.IsNullOrEmpty(name()) || min() <= 0;
            // "条件なし" clears both the counter name and the minimum, so the two stay consistent.
            Tog(r, "条件なし", noneC, () => { setName(""); setMin(0); re(); }, 120, null, 18);
            foreach (var ck in Melranex.CustomCards.CounterKinds)
            {
                var k = ck;
                // Picking a counter kind raises the minimum to 1 if it was unset. A kind is
                // highlighted when CounterOf on the stored name resolves to the same Name.
                Tog(r, k.Name, !noneC && Melranex.CustomCards.CounterOf(name()).Name == k.Name, () => { setName(k.Name); if (min() <= 0) setMin(1); re(); }, 160, null, 18);
            }
            if (!noneC)
            {
                // The minimum stays within 1 to 20 through these buttons.
                U.Btn(r, "－", () => { setMin(Math.Max(1, min() - 1)); re(); }, null, 22, 50, 44);
                Lbl(r, $"<b>{min()}個以上</b>", 100, 18);
                U.Btn(r, "＋", () => { setMin(Math.Min(20, min() + 1)); re(); }, null, 22, 50, 44);
            }
        }
    }
}
