/*
 * Builds the popup editor for one static ability, editing the passed object in place and
 * rebuilding the whole popup after every button press so the highlighted choices follow the new
 * values. When the ability targets a player, it shows card-type buttons and a card filter.
 * Otherwise it shows a creature filter, a condition with an optional count, and a per-turn limit.
 * In both cases it then lists only the effects whose player flag matches the ability's. The
 * confirm button writes the object into the current card's statics list, replacing entry idx or
 * appending when idx is negative, then closes the popup and reports the change.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class CardCreator : MonoBehaviour
    {
        void BuildStaticEditor(Melranex.StaticAbility w, int idx)
        {
            var body = OpenPopup(idx < 0 ? "能力を追加" : "能力を編集");
            // re reruns this method with the same object and index; every handler ends with it so
            // the rebuilt popup shows the edit.
            Action re = () => BuildStaticEditor(w, idx);
            RectTransform Row()
            {
                var r = U.Rect("row", body);
                U.LE(r.gameObject, -1, 54);
                U.HL(r.gameObject, 6, childAlignment: TextAnchor.MiddleLeft);
                return r;
            }
            void Note(string t) { U.LE(U.Label(body, t, 21, new Color(1f, 0.85f, 0.5f)).gameObject, -1, 36); }
            // Leaving a player target clears Player, and a kept player-only effect is swapped for
            // "power" with N 1000, so the effect still fits a creature target.
            Action toCreature = () =>
            {
                if (w.IsPlayer)
                {
                    w.Player = "";
                    if (CustomCards.StaticEffect(w.Effect).ForPlayer) { w.Effect = "power"; w.N = 1000; }
                }
            };
            // Choosing a player clears all three creature-scope flags, and an effect that does not
            // fit players is replaced by "noSummon".
            BuildWhen(body, () => (w.Player != "", w.Player),
                      who => { w.Player = who; w.Self = w.OppAll = w.MyAll = false; if (!CustomCards.StaticEffect(w.Effect).ForPlayer) w.Effect = "noSummon"; re(); },
                      "その時だれに効く能力です");
            var tr = Row();
            var btn = AddTrigger(tr, w.Self, "自分だけ");
            btn.onClick.AddListener(() => { toCreature(); w.Self = !w.Self; re(); });
            var t2 = Row(); AddTrigger(t2, w.OppAll, "相手の全て").onClick.AddListener(() => { toCreature(); w.OppAll = !w.OppAll; re(); });
            var t3 = Row(); AddTrigger(t3, w.MyAll, "自分の全て").onClick.AddListener(() => { toCreature(); w.MyAll = !w.MyAll; re(); });
            if (w.IsPlayer)
            {
                var fr = Row();
                foreach (var ff in new[] { "any", "creature", "spell" })
                    AddTrigger(fr, w.FType == ff, CustomCards.FTypeWord(ff)).onClick.AddListener(() => { w.FType = ff; re(); });
                BuildFilter(body, () => w.PowerMax, x => w.PowerMax = x, () => w.CostMax, x => w.CostMax = x,
                            () => w.Civ, x => w.Civ = x, () => w.Race, x => w.Race = x, () => w.CivNot, x => w.CivNot = x,
                            () => w.RaceNot, x => w.RaceNot = x,
                            () => w.NotSameName, x => w.NotSameName = x, () => w.Kw, x => w.Kw = x, () => w.KwNot, x => w.KwNot = x,
                            CardKind.Nonspell, true, true, reveal: false, allowCost: false, allowPower: false);
            }
            else
            {
                Note("の文明のクリーチャーの");
                BuildFilter(body, () => w.PowerMax, x => w.PowerMax = x, () => w.CostMax, x => w.CostMax = x,
                            () => w.Civ, x => w.Civ = x, () => w.Race, x => w.Race = x, () => w.CivNot, x => w.CivNot = x,
                            () => w.RaceNot, x => w.RaceNot = x, () => w.Tap, x => w.Tap = x,
                            () => w.NotSameName, x => w.NotSameName = x, () => w.Kw, x => w.Kw = x, () => w.KwNot, x => w.KwNot = x,
                            CardKind.Creature, true, true, reveal: false, allowCost: false, allowPower: false);
                Note("のとき");
                var cr = Row();
                foreach (var kk in CustomCards.CondKinds)
                    AddTrigger(cr, kk.Item1 == (w.Cond ?? ""), kk.Item2).onClick.AddListener(() => { w.Cond = kk.Item1; re(); });
                // The matching condition kind's third item decides whether a count row appears;
                // the count is held between 0 and 40.
                var cond = CustomCards.CondKinds.FirstOrDefault(k => k.Item1 == (w.Cond ?? ""));
                if (cond.Item3)
                {
                    var xr = Row();
                    RMinusPlus(xr, w.CondX, "", () => { w.CondX = Math.Max(0, w.CondX - 1); re(); },
                               () => { w.CondX = Math.Min(40, w.CondX + 1); re(); });
                }
                BuildPerTurn(body, () => w.Per, x => w.Per = x, () => w.PerX, x => w.PerX = x);
            }
            Note("の効果");
            foreach (var ee in Melranex.CustomCards.StaticEffects.Where(e => e.ForPlayer == w.IsPlayer))
                AddTrigger(Row(), w.Effect == ee.Key, ee.Label).onClick.AddListener(() =>
                {
                    w.Effect = ee.Key;
                    // Choosing an effect that carries a number resets N to that effect's default
                    // rather than keeping the old value.
                    if (ee.HasN) w.N = ee.Def;
                    re();
                });
            var se = CustomCards.StaticEffect(w.Effect);
            if (se.HasN)
            {
                var or = Row();
                // Each press moves N by the effect's step and skips zero, then clamps to Min..Max.
                // For example, with N 1000 and step 1000, minus gives 0, which becomes -1000
                // before clamping.
                void Step(int dir) { int v = w.N + dir * se.Step; if (v == 0) v += dir * se.Step; w.N = Math.Max(se.Min, Math.Min(se.Max, v)); re(); }
                RMinusPlus(or, w.N, "", () => Step(-1), () => Step(1));
            }
            // valid is recomputed on each rebuild; the confirm handler returns without saving
            // while the effect's player flag disagrees with the ability's.
            bool valid = se.ForPlayer == w.IsPlayer;
            Bar(body);
            // A negative idx appends w as a new entry, otherwise w replaces the existing entry at
            // idx.
            ActionBtn(body, idx < 0 ? "追加する" : "反映する", () => { if (!valid) return; if (idx >= 0) cur.Custom.Statics[idx] = w; else cur.Custom.Statics.Add(w); ClosePopup(); Changed(true); });
        }
    }
}
