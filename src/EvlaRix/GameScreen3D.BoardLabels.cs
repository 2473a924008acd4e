/*
 * Keeps the screen-space overlays of the 3D board in step with the game: power and counter labels
 * under breakers, praying labels, numbered selection marks, per-player clocks and the play-master
 * button. Each Update or Build method is meant to run repeatedly. It creates UI lazily, destroys
 * entries for cards that have left, and rebuilds a label only when a text signature of its
 * contents changes. Positions come from projecting a board point through the board camera into the
 * overlay and passing it to SetLabel with whether the point lies in front of the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // 盤面のラベル（パワー・カウンター・祈祷中・選択の印・時刻）と、マスターをプレイするボタン
    public partial class GameScreen3D : MonoBehaviour
    {
        // 選択の印を最後に作った時の並び（同じなら作り直さない）
        string selMarkSig = "";

        /// <summary>四隅飾りを付ける名札と、その金色</summary>
        sealed partial class CornerDeco
        {
            public RectTransform plate;
            public Color gold;
        }

        /// <summary>召喚したターンで、まだ攻撃できないブレイカーか（ゲームの判定そのまま）</summary>
        bool Praying(Card c) => g != null && c != null && g.Praying(c);

        /// <summary>このマスターが対戦の始めに夜をもたらすか（開始時に時刻をPM11:00にする能力）</summary>
        static bool BringsNight(int masterId)
        {
            // Id 0 (no creature to be master) and unknown ids bring no night.
            return CardDB.All.TryGetValue(masterId, out var d) && d.Custom != null
                && d.Custom.Autos.Any(a => a.Event == "gameStartMaster" && a.Effect == "setClock");
        }

        /// <summary>霊力の円盤の並びを元素の順にそろえる（使えないマスターは末尾）</summary>
        void SortOrbs(Player p)
        {
            // Players without a recorded order are left as they are.
            if (!orbOrder.TryGetValue(p, out var order)) return;
            // masterOk is read once here, so every entry is keyed against the same answer.
            var key = new OrbOrder { p = p, masterOk = MasterUsable(p) };
            // OrderBy is stable, so cards with the same key keep the order they came in.
            var sorted = order.Select((m, i) => (m, i)).OrderBy(key.KeyOfEntry).Select(x => x.m).ToList();
            // The list is cleared and refilled in place, so orbOrder keeps the same list object
            // and anyone holding it sees the new order.
            order.Clear();
            order.AddRange(sorted);
        }

        /// <summary>マスターゾーンのカードをプレイする（マスターをプレイ ボタン）</summary>
        void PlayMaster(Card c)
        {
            var r = shownReq;
            // A click with no shown request, or outside the main step, does nothing.
            if (c == null || r == null || !IsMainStep(r)) return;
            // Only Play actions for this exact card count; its other action kinds are ignored.
            var plays = r.Actions.Where(a => a.Card == c && a.Kind == ActionKind.Play).ToList();
            if (plays.Count == 0) return;
            // An EX master with several bases is played without one, so the game asks for the
            // base next, as a dragged EX from the hand does.
            var act = plays.Count == 1 ? plays[0] : new GameAction { Kind = ActionKind.Play, Card = c, Label = "ラストワード" };
            SFX.Play("decide", 0.8f, 1f);
            human.Answer(new Response { Action = act });
        }

        /// <summary>今のメインステップでプレイできる自分のマスター（無ければ null）</summary>
        Card PlayableMaster()
        {
            var r = shownReq;
            if (r == null || !IsMainStep(r) || r.Player != me) return null;
            // Only the first playable card in this player's own master zone is returned, and only
            // when the shown request belongs to this player.
            return r.Actions.FirstOrDefault(a => a.Kind == ActionKind.Play && a.Card != null && a.Card.InMasterZone && a.Card.Owner == me)?.Card;
        }

        // マスターの右横に「マスターをプレイ」ボタンを出す（プレイできる時だけ）
        void UpdateMasterButton()
        {
            var m = PlayableMaster();
            bool show = m != null && !popupOpen && !gameOverShown && !modalHidden;
            // The button is made the first time it is needed and afterwards only shown or hidden
            // here, never destroyed.
            if (masterBtn == null)
            {
                if (!show) return;
                // The click looks up the playable master again instead of keeping m, so it acts on
                // whatever request is shown at that moment.
                masterBtn = LBtn(center, "マスターをプレイ", () => PlayMaster(PlayableMaster()), 3, 20, 200f, 56f);
                masterBtn.name = "masterBtn";
                var br = (RectTransform)masterBtn.transform;
                br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
                // Centre anchors with a left-middle pivot make the anchored position the button's
                // left edge.
                br.pivot = new Vector2(0f, 0.5f);
            }
            if (masterBtn.gameObject.activeSelf != show) masterBtn.gameObject.SetActive(show);
            if (!show) return;
            // The button's left edge sits just right of the master card.
            Vector3 sp = board.Cam.WorldToScreenPoint(board.MasterPos(me) + new Vector3(Board3D.CardSize.x * 0.75f, 0f, 0f));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(center, sp, null, out Vector2 lp);
            // sp.z > 0 tells SetLabel whether the point lies in front of the camera.
            SetLabel(masterBtn.transform, sp.z > 0f, lp);
        }

        // 時刻（夜の時計）を名札のそばに出す。時計が動いていないプレイヤーは出さない
        void UpdateClocks()
        {
            // Nothing runs until a game and the centre overlay exist.
            if (g == null || center == null) return;
            foreach (var p in g.Players)
            {
                // A negative Clock means no clock is running for that player.
                bool on = p.Clock >= 0;
                clockLabels.TryGetValue(p, out var t);
                // Labels are made only for players whose clock has started; when a clock stops,
                // the existing label is only hidden.
                if (t == null)
                {
                    if (!on) continue;
                    bool mine = p == me;
                    var plate = mine ? myPlate : oppPlate;
                    t = U.Label(center, "", 24, new Color(1f, 0.95f, 0.75f), mine ? TextAnchor.LowerLeft : TextAnchor.UpperRight, false, 8);
                    t.name = mine ? "myClock" : "oppClock";
                    t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    var r = t.rectTransform;
                    // Same corner as the plate: ours sits on top of it, the opponent's hangs below.
                    r.anchorMin = r.anchorMax = r.pivot = plate.anchorMin;
                    r.sizeDelta = new Vector2(300f, 40f);
                    // Example: a plate 80 high at scale 0.5 gives ph = 40, so our clock sits 44
                    // above the plate's anchored point and the opponent's 44 below it.
                    float ph = plate.sizeDelta.y * plate.localScale.y;
                    r.anchoredPosition = plate.anchoredPosition + new Vector2(0f, mine ? ph + 4f : -ph - 4f);
                    U.Outline(t.gameObject, new Color(0.15f, 0.05f, 0.3f, 0.95f), 2f);
                    clockLabels[p] = t;
                }
                if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
                if (!on) continue;
                var s = "<size=17>現在時刻</size> " + p.ClockText;
                if (t.text != s) t.text = s;
            }
        }

        // 盤面で選んでいるカードの印（複数選ぶ時は順番の数字つき）。位置は毎フレーム合わせる
        void UpdateSelMarks()
        {
            var r = shownReq;
            // Marks show only for a Choose request handled on the board; any other state gives an
            // empty list, which clears all marks.
            var want = r != null && r.Kind == ReqKind.Choose && !NeedsModal(r) ? sel.OfType<Card>().ToList() : new List<Card>();
            // The signature is the Uids in selection order, so reordering the picks also rebuilds
            // the marks with new numbers.
            var sig = string.Join(",", want.Select(c => c.Uid));
            if (sig != selMarkSig)
            {
                selMarkSig = sig;
                // All old marks are destroyed and rebuilt together, because each number depends on
                // the whole list.
                foreach (var m in selMarks.Values) if (m != null) Destroy(m.gameObject);
                selMarks.Clear();
                for (int i = 0; i < want.Count; i++)
                {
                    var m = U.Rect("selMark", labelLayer);
                    m.anchorMin = m.anchorMax = m.pivot = new Vector2(0.5f, 0.5f);
                    m.sizeDelta = new Vector2(44f, 44f);
                    // A single pick shows a bare check; the order number starts from two picks.
                    CheckBadge(m, want.Count > 1 ? i + 1 : 0);
                    selMarks[want[i]] = m;
                }
            }
            // Positions are set on every call, whether or not the marks were rebuilt.
            foreach (var kv in selMarks)
            {
                if (kv.Value == null) continue;
                var obj = board.Obj(kv.Key);
                // A card whose board object is gone or dying keeps its mark, but the mark is
                // hidden.
                if (obj == null || obj.Dying) { kv.Value.gameObject.SetActive(false); continue; }
                Vector3 sp = board.Cam.WorldToScreenPoint(board.FocusPoint(kv.Key));
                RectTransformUtility.ScreenPointToLocalPointInRectangle(labelLayer, sp, null, out Vector2 lp);
                SetLabel(kv.Value, sp.z > 0f, lp);
            }
        }

        // バトルゾーンのブレイカーの下に、パワーと置かれたカウンターのラベル
        void BuildLabels()
        {
            // Only non-staged breakers on either side get labels.
            var live = new HashSet<Card>(me.Battle.Concat(cpu.Battle).Where(c => !c.Staged && c.Def.IsCreature));
            // Stale keys are copied to a list first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (var c in labels.Keys.Where(k => !live.Contains(k)).ToList())
            {
                if (labels[c] != null) Destroy(labels[c].gameObject);
                labels.Remove(c);
                // counterSig is dropped along with the label, so a card that comes back is built
                // fresh.
                counterSig.Remove(c);
            }
            foreach (var c in live)
            {
                int pw = g.Power(c, c.Attacking);
                // Zero counters are dropped and the rest are sorted by name, so the same counters
                // always give the same signature.
                var counters = c.Counters.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key).ToList();
                // Example: power 5000 with counters A=2 and B=1 gives "5000|A=2,B=1".
                var sig = pw + "|" + string.Join(",", counters.Select(kv => kv.Key + "=" + kv.Value));
                labels.TryGetValue(c, out var rt);
                // An existing label whose signature has not changed is left untouched.
                if (rt != null && counterSig.TryGetValue(c, out var old) && old == sig) continue;
                counterSig[c] = sig;
                if (rt == null)
                {
                    rt = U.Rect("label", labelLayer);
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    // The top pivot hangs the label just below the card's front edge.
                    rt.pivot = new Vector2(0.5f, 1f);
                    U.HL(rt.gameObject, 4, 0, TextAnchor.UpperCenter);
                    labels[c] = rt;
                }
                U.Clear(rt);
                // Width grows by one 56-wide cell per kind of counter.
                rt.sizeDelta = new Vector2(96f + counters.Count * 60f, 30f);
                // Example: two counter kinds give a label width of 96 + 2 * 60 = 216.
                var pill = U.Panel(rt, new Color(0.03f, 0.05f, 0.12f, 0.82f), "power");
                pill.sprite = DeckEditor.RoundSprite; pill.type = Image.Type.Sliced;
                pill.raycastTarget = false;
                U.LE(pill.gameObject, 92f, 28f);
                // Raised power reads green, lowered red, as the hand card's badge does.
                var pc = pw > c.Def.Power ? new Color(0.45f, 1f, 0.45f) : pw < c.Def.Power ? new Color(1f, 0.45f, 0.45f) : Color.white;
                var pt = U.FillLabel(pill.transform, pw.ToString(), 20, pc, TextAnchor.MiddleCenter, 1f, false);
                pt.fontStyle = FontStyle.Bold;
                foreach (var kv in counters)
                {
                    var cell = U.Panel(rt, new Color(0.25f, 0.12f, 0.02f, 0.85f), "counter");
                    cell.sprite = DeckEditor.RoundSprite; cell.type = Image.Type.Sliced;
                    cell.raycastTarget = false;
                    U.LE(cell.gameObject, 56f, 28f);
                    // A null icon switches the cell to the letter fallback below.
                    var icon = CounterIcon(kv.Key);
                    if (icon != null)
                    {
                        var ri = MD.Raw(cell.transform, icon, Color.white, "icon");
                        ri.raycastTarget = false;
                        var ir = ri.rectTransform;
                        ir.anchorMin = ir.anchorMax = new Vector2(0f, 0.5f); ir.pivot = new Vector2(0f, 0.5f);
                        ir.sizeDelta = new Vector2(24f, 24f); ir.anchoredPosition = new Vector2(3f, 0f);
                    }
                    // Without an icon the first letter of the counter's name stands in for it.
                    var txt = icon != null ? "×" + kv.Value : kv.Key.Substring(0, 1) + "×" + kv.Value;
                    var ct = U.Label(cell.transform, txt, 16, new Color(1f, 0.9f, 0.6f), TextAnchor.MiddleRight, false, 8);
                    U.Stretch(ct.rectTransform, 2f, 0f, 4f, 0f);
                }
            }
        }

        /// <summary>カウンターの絵（CustomCards.CounterKinds の Icon を Icons から読む。無ければ null）</summary>
        static Texture2D CounterIcon(string name)
        {
            // Counter kinds are matched by Name; an unknown name, or a kind without an Icon, gives
            // null.
            var kind = CustomCards.CounterKinds.FirstOrDefault(k => k.Name == name);
            if (kind == null || string.IsNullOrEmpty(kind.Icon)) return null;
            // A failed load is cached as null too, so a missing icon is looked up only once.
            if (!counterIcons.TryGetValue(kind.Icon, out var t)) counterIcons[kind.Icon] = t = Resources.Load<Texture2D>("Icons/" + kind.Icon);
            return t;
        }

        // 出したターンのブレイカーに「少女祈祷中…」のラベル
        void BuildPrayers()
        {
            var praying = new HashSet<Card>(me.Battle.Concat(cpu.Battle).Where(c => !c.Staged && Praying(c)));
            // Labels of cards no longer praying are destroyed, with the keys copied first so the
            // dictionary can change inside the loop.
            foreach (var c in prayLabels.Keys.Where(k => !praying.Contains(k)).ToList())
            {
                if (prayLabels[c] != null) Destroy(prayLabels[c].gameObject);
                prayLabels.Remove(c);
            }
            foreach (var c in praying)
                if (!prayLabels.TryGetValue(c, out var rt) || rt == null) prayLabels[c] = PrayerLabel.Create(labelLayer);
        }
    }
}
