/*
 * Builds a popup that edits one automatic ability of the card being made, and redraws the whole
 * popup after every change by calling itself again. Each button handler changes the ability w
 * directly and then calls the captured re action, so every section is redrawn from the new values.
 * Which sections appear depends on the current choices. Spell mode hides the trigger section, and
 * so does a linked ability. The chosen effect's target, X, static, player and opponent flags
 * decide the lower rows. The preview text comes from CustomCards.AutoText, or from ChainText for a
 * linked chain. AllRaces gathers the distinct races of creature card definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Melranex;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;
using Image = UnityEngine.UI.Image;

namespace EvlaRix
{
    public partial class CardCreator : MonoBehaviour
    {
        /// <summary>
        /// Keeps only creature definitions from CardDB.All and flattens their Races lists into one
        /// sequence. It then drops duplicates and sorts with the default string comparer. For
        /// example, creatures with races [A, B] and [B, C] give [A, B, C]. With no creatures the
        /// list is empty.
        /// </summary>
        private static List<string> AllRaces()
        {
            return CardDB.All.Values.Where((CardDef d) =>
            {
                return d.IsCreature;
            })
            .SelectMany((CardDef d) =>
            {
                return d.Races;
            })
            .Distinct<string>().OrderBy((string x) =>
            {
                return x;
            })
            .ToList<string>();
        }
        /// <summary>
        /// w is the ability being edited. idx is its position in cur.Custom.Autos, or negative when
        /// the ability is new. Spell mode applies to spell cards that CustomCards.IsDurable
        /// rejects; it changes the popup title and hides the trigger section and the self and
        /// subject targets.
        /// </summary>
        private void BuildAutoEditor(AutoAbility w, int idx)
        {
            bool spell = cur.Type == CardType.Spell && !CustomCards.IsDurable(cur);
            // Rebuilds the popup with the same w and idx. Every toggle and stepper below changes w
            // first and then calls this, so the visible state and the sections shown always match
            // w.
            Action re = () =>
            {
                this.BuildAutoEditor(w, idx);
            };
            this.Popup((spell ? "アクションの効果" : ((idx >= 0) ? "自動能力を編集" : "自動能力を追加")), 1500f, 960f, out RectTransform body);
            U.VL(body.gameObject, 5f, 12, TextAnchor.UpperLeft, true);
            // Read from w.Event as it stands when the popup is built. After an event toggle sets a
            // new key, re runs, so ei is looked up again on the rebuild.
            AutoEventInfo ei = CustomCards.AutoEvent(w.Event);
            // Counts the abilities that come before this one: idx when editing, or the current
            // list size when adding. For example, adding to a list of 3 gives 3. A value of 0
            // means there is no earlier ability to link to.
            int cnt = ((idx >= 0) ? idx : cur.Custom.Autos.Count);
            // 連結：前の自動能力と同じタイミングで続けて処理する
            if (cnt > 0)
            {
                Heading(body, "　連結");
                RectTransform g0 = Row(body);
                Tog(g0, ((w.Linked ? "☑" : "☐") + " 前の自動能力に連結する（同じタイミングで続けて処理）"), w.Linked, () =>
                {
                    w.Linked = !w.Linked;
                    re();
                }, 620f, null, 18);
            }
            else
            {
                // The first ability has nothing before it, so a leftover Linked flag is cleared
                // here. Otherwise it would hide the trigger section and change the preview.
                w.Linked = false;
            }
            // The who/what trigger section is built only for non-spell abilities that are not
            // linked. A linked ability has no trigger of its own in this editor.
            if (!spell && !w.Linked)
            {
                Heading(body, "① 発動タイミング　A：誰が");
                RectTransform rwh = Row(body);
                if (w.Event == "gameStartMaster")
                {
                    w.Who = "self"; // このしくみは自分専用
                }
                Tog(rwh, "自身が", w.Who == "self", () =>
                {
                    w.Who = "self";
                    re();
                }, 200f, null, 18);
                // For gameStartMaster the mine and opp toggles are not drawn, so the Who value
                // forced just above cannot be changed.
                if (w.Event != "gameStartMaster")
                {
                    Tog(rwh, "あなたのブレイカーが", w.Who == "mine", () =>
                    {
                        w.Who = "mine";
                        re();
                    }, 220f, null, 18);
                    Tog(rwh, "相手のブレイカーが", w.Who == "opp", () =>
                    {
                        w.Who = "opp";
                        re();
                    }, 220f, null, 18);
                }
                // Filters on the triggering breaker make sense only when another breaker triggers
                // the ability. They are also left out for phase events, which have no triggering
                // card.
                if (w.Who != "self" && !ei.Phase)
                {
                    U.LE(U.Label(body, "　フィルター（任意）", 17, new Color(0.85f, 0.85f, 0.9f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 28f);
                    FilterRows(body, re, true, true,
                        () => w.WPowerMax, (int v) => w.WPowerMax = v,
                        () => w.WCostMax, (int v) => w.WCostMax = v,
                        () => w.WCiv, (string v) => w.WCiv = v,
                        () => w.WRace, (string v) => w.WRace = v,
                        () => w.WCivNot, (bool v) => w.WCivNot = v,
                        () => w.WRaceNot, (bool v) => w.WRaceNot = v,
                        () => w.WTap, (string v) => w.WTap = v,
                        () => w.WNotSameName, (bool v) => w.WNotSameName = v,
                        null,
                        KwOf(() => w.WKw, (string v) => w.WKw = v,
                            () => w.WKwNot, (bool v) => w.WKwNot = v));
                }
                // B：何をした
                Heading(body, "　B：何をした");
                RectTransform rev = Row(body, CustomCards.AutoEvents.Count, 5, 250f, 46f);
                foreach (AutoEventInfo ev in CustomCards.AutoEvents)
                {
                    // C# gives each foreach iteration its own ev variable, so each lambda sets the
                    // key of its own event and not the last one in the list.
                    Tog(rev, ev.Label, w.Event == ev.Key, () =>
                    {
                        w.Event = ev.Key;
                        re();
                    }, 250f, null, 16);
                }
                if (ei.Phase)
                {
                    // For phase events, Who decides whose turn the trigger uses: opp means the
                    // opponent's turn, and anything else means your own turn.
                    U.LE(U.Label(body, ((w.Who == "opp") ? "　→ 相手のターンのそのフェイズに発動します" : "　→ 自分のターンのそのフェイズに発動します"), 15, new Color(0.8f, 0.85f, 1f), TextAnchor.MiddleLeft, false, 8).gameObject, -1f, 26f);
                }
                if (w.Event == "gameStartMaster")
                {
                    U.LE(U.Label(body, "　→ ゲーム開始時、このカードがマスター（マスターゾーンにいる）なら発動します", 15, new Color(0.8f, 0.85f, 1f), TextAnchor.MiddleLeft, false, 8).gameObject, -1f, 26f);
                }
            }
            Heading(body, "　発動条件（任意）");
            // The battleVs condition is offered only for the battle event. If the event has
            // changed away from battle, the condition is cleared here, before the list is built,
            // so no hidden choice stays selected.
            if (w.Cond == "battleVs" && w.Event != "battle")
            {
                w.Cond = "";
            }
            // Uses the same rule as the reset above, so battleVs is listed only while the event is
            // battle.
            List<(string Key, string Label, bool HasX, bool HasSel)> conds = CustomCards.CondKinds.Where(delegate ((string Key, string Label, bool HasX, bool HasSel) k)
            {
                return k.Key != "battleVs" || w.Event == "battle";
            }).ToList();
            RectTransform rcd = Row(body, conds.Count, 3, 400f, 46f);
            foreach (var k in conds)
            {
                Tog(rcd, k.Label, w.Cond == k.Key, () =>
                {
                    w.Cond = k.Key;
                    re();
                }, 400f, null, 15);
            }
            (string Key, string Label, bool HasX, bool HasSel) ca = CustomCards.CondKinds.FirstOrDefault(((string Key, string Label, bool HasX, bool HasSel) k) => k.Key == w.Cond);
            if (ca.HasX)
            {
                RectTransform rcx = Row(body);
                Lbl(rcx, "　X", 120f);
                U.Btn(rcx, "－", () =>
                {
                    // CondX stays within 1 to 20. For example, minus at 1 stays at 1, and plus at
                    // 20 stays at 20.
                    w.CondX = Math.Max(1, w.CondX - 1);
                    re();
                }, null, 22, 56f, 44f);
                Lbl(rcx, "<size=26><b>" + w.CondX + "枚</b></size>", 120f, 20, TextAnchor.MiddleCenter);
                U.Btn(rcx, "＋", () =>
                {
                    w.CondX = Math.Min(20, w.CondX + 1);
                    re();
                }, null, 22, 56f, 44f);
            }
            if (ca.HasSel)
            {
                // cs points at w.CondSel, so the getters and setters passed to FilterRows read and
                // write the condition's selection.
                Sel cs = w.CondSel;
                U.LE(U.Label(body, "　F（どのブレイカーか・すべて任意）", 17, new Color(0.85f, 0.85f, 0.9f), TextAnchor.LowerLeft, false, 8).gameObject, -1f, 28f);
                // The ExOf flag passed here is true only when the condition is mineHas and the
                // card is not a spell.
                FilterRows(body, re, true, true,
                    () => cs.PowerMax, (int v) => cs.PowerMax = v,
                    () => cs.CostMax, (int v) => cs.CostMax = v,
                    () => cs.Civ, (string v) => cs.Civ = v,
                    () => cs.Race, (string v) => cs.Race = v,
                    () => cs.CivNot, (bool v) => cs.CivNot = v,
                    () => cs.RaceNot, (bool v) => cs.RaceNot = v,
                    () => cs.Tap, (string v) => cs.Tap = v,
                    () => cs.NotSameName, (bool v) => cs.NotSameName = v,
                    ExOf(cs, w.Cond == "mineHas" && !spell),
                    KwOf(() => cs.Kw, (string v) => cs.Kw = v,
                        () => cs.KwNot, (bool v) => cs.KwNot = v));
            }
            // Creates the counting selection before PerRows receives it, with Mode all and Owner
            // me, so PerRows never gets null.
            if (w.PerSel == null)
            {
                w.PerSel = new Sel
                {
                    Mode = "all",
                    Owner = "me"
                };
            }
            PerRows(body, re, () => w.Per, (v) =>
            {
                w.Per = v;
            }, () => w.PerX, (v) =>
            {
                w.PerX = v;
            }, w.PerSel, "（数えた枚数÷X の回数だけ、効果をくり返す）", true);
            Heading(body, (spell ? "効果（何が起こるか）" : "② 効果（何が起こるか）"));
            // GroupBy keeps groups in the order of their first appearance in AutoEffects, so the
            // group rows follow that list's order.
            foreach (var grp in CustomCards.AutoEffects.GroupBy<AutoEffectInfo, string>((a) => a.Group))
            {
                RectTransform wrap = U.Rect("grp", body);
                int grpn = Enumerable.Count(grp);
                // Gives the wrapper enough height for the four-column grid: each row is a 44 cell
                // plus 6 spacing, or 50. Rows are rounded up. For example, 5 effects give (5+3)/4
                // = 2 rows and a height of 104.
                U.LE(wrap.gameObject, -1f, (grpn + 3) / 4 * 50 + 4);
                Text gl = U.Label(wrap, grp.Key, 18, Color.white, TextAnchor.UpperLeft, false, 8);
                // Pins the group label to the left edge at full height, 90 wide and offset 4 right
                // and 10 down.
                gl.rectTransform.anchorMin = new Vector2(0f, 0f);
                gl.rectTransform.anchorMax = new Vector2(0f, 1f);
                gl.rectTransform.pivot = new Vector2(0f, 1f);
                gl.rectTransform.sizeDelta = new Vector2(90f, 0f);
                gl.rectTransform.anchoredPosition = new Vector2(4f, -10f);
                RectTransform rge = U.Rect("g", wrap);
                rge.anchorMin = Vector2.zero;
                rge.anchorMax = Vector2.one;
                // The grid starts 96 from the left so it clears the 90-wide label and its 4
                // offset.
                rge.offsetMin = new Vector2(96f, 0f);
                rge.offsetMax = Vector2.zero;
                U.Grid(rge.gameObject, new Vector2(330f, 44f), new Vector2(6f, 6f), 4);
                foreach (AutoEffectInfo ef in grp)
                {
                    Tog(rge, ef.Label, w.Effect == ef.Key, () =>
                    {
                        w.Effect = ef.Key;
                        re();
                    }, 330f, GroupColor.TryGetValue(grp.Key, out Color c) ? c : (Color?)null, 15);
                }
            }
            // ef2 describes the chosen effect. Its Target, HasX, HasStatic, HasPlayer and Key
            // values decide which of the following sections are built.
            AutoEffectInfo ef2 = CustomCards.AutoEffect(w.Effect);
            Sel s = w.Sel;
            if (ef2.Target == "field")
            {
                // だれ・どんなブレイカーに
                Heading(body, "　F：どのブレイカーに");
                RectTransform rss = Row(body);
                if (!spell)
                {
                    // Targeting the card itself is offered only outside spell mode.
                    Tog(rss, "自身", s.Mode == "self", () =>
                    {
                        s.Mode = "self";
                        re();
                    }, 130f, null, 18);
                }
                // Follows the same rule as the trigger filters: the subject target exists only for
                // non-spell abilities triggered by another breaker on a non-phase event.
                if (!spell && w.Who != "self" && !ei.Phase)
                {
                    Tog(rss, "そのブレイカー（発動させたブレイカー）", s.Mode == "subject", () =>
                    {
                        s.Mode = "subject";
                        re();
                    }, 290f, null, 18);
                }
                Tog(rss, "選ぶ", s.Mode == "choose", () =>
                {
                    s.Mode = "choose";
                    re();
                }, 130f, null, 18);
                Tog(rss, "すべて", s.Mode == "all", () =>
                {
                    s.Mode = "all";
                    re();
                }, 130f, null, 18);
                // Owner, count, filters and counter rows apply only to choose and all. Self and
                // subject already name one card.
                if (s.Mode == "choose" || s.Mode == "all")
                {
                    RectTransform rso = Row(body);
                    Lbl(rso, "　誰の", 120f);
                    Tog(rso, "自分の", s.Owner == "me", () =>
                    {
                        s.Owner = "me";
                        re();
                    }, 120f, null, 18);
                    Tog(rso, "相手の", s.Owner == "opp", () =>
                    {
                        s.Owner = "opp";
                        re();
                    }, 120f, null, 18);
                    Tog(rso, "両方", s.Owner == "both", () =>
                    {
                        s.Owner = "both";
                        re();
                    }, 120f, null, 18);
                    if (s.Mode == "choose")
                    {
                        Lbl(rso, "　数", 70f);
                        U.Btn(rso, "－", () =>
                        {
                            // The chosen count stays within 1 to 20.
                            s.Count = Math.Max(1, s.Count - 1);
                            re();
                        }, null, 22, 50f, 44f);
                        Lbl(rso, "<b>" + s.Count + "体</b>", 70f, 20, TextAnchor.MiddleCenter);
                        U.Btn(rso, "＋", () =>
                        {
                            s.Count = Math.Min(20, s.Count + 1);
                            re();
                        }, null, 22, 50f, 44f);
                    }
                    FilterRows(body, re, true, true,
                        () => s.PowerMax, (int v) => s.PowerMax = v,
                        () => s.CostMax, (int v) => s.CostMax = v,
                        () => s.Civ, (string v) => s.Civ = v,
                        () => s.Race, (string v) => s.Race = v,
                        () => s.CivNot, (bool v) => s.CivNot = v,
                        () => s.RaceNot, (bool v) => s.RaceNot = v,
                        () => s.Tap, (string v) => s.Tap = v,
                        () => s.NotSameName, (bool v) => s.NotSameName = v,
                        (s.Mode == "self" || s.Mode == "subject") ? null : ExOf(s, !spell && s.Owner != "opp"),
                        KwOf(() => s.Kw, (string v) => s.Kw = v,
                            () => s.KwNot, (bool v) => s.KwNot = v));
                    if (s.Mode != "self" && s.Mode != "subject")
                    {
                        CounterRow(body, re, () => s.Counter, (string v) => s.Counter = v, () => s.CounterMin, (int v) => s.CounterMin = v);
                    }
                }
            }
            else if (ef2.Target == "zone")
            {
                // だれの・どのカードを
                Heading(body, "　F：どのカードを");
                RectTransform rzf = Row(body);
                if (ef2.OwnerChoice)
                {
                    // The opponent toggle shows as active for any Owner other than me, including
                    // both or an unset value. Any value other than me therefore reads as the
                    // opponent here.
                    Tog(rzf, "相手の霊力", s.Owner != "me", () =>
                    {
                        s.Owner = "opp";
                        re();
                    }, 150f, null, 18);
                    Tog(rzf, "自分の霊力", s.Owner == "me", () =>
                    {
                        s.Owner = "me";
                        re();
                    }, 150f, null, 18);
                }
                // Type toggles are hidden when the effect fixes a type, and also for manaToGrave.
                if (ef2.FixedType == null && ef2.Key != "manaToGrave")
                {
                    Tog(rzf, "どれでも", s.Type == "any", () =>
                    {
                        s.Type = "any";
                        re();
                    }, 120f, null, 18);
                    Tog(rzf, "ブレイカー", s.Type == "creature", () =>
                    {
                        s.Type = "creature";
                        re();
                    }, 140f, null, 18);
                    Tog(rzf, "アクション", s.Type == "spell", () =>
                    {
                        s.Type = "spell";
                        re();
                    }, 100f, null, 18);
                }
                Lbl(rzf, "　数", 70f);
                U.Btn(rzf, "－", () =>
                {
                    // The count of zone cards stays within 1 to 20, the same as the count of field
                    // targets.
                    s.Count = Math.Max(1, s.Count - 1);
                    re();
                }, null, 22, 50f, 44f);
                Lbl(rzf, "<b>" + s.Count + "枚</b>", 70f, 20, TextAnchor.MiddleCenter);
                U.Btn(rzf, "＋", () =>
                {
                    s.Count = Math.Min(20, s.Count + 1);
                    re();
                }, null, 22, 50f, 44f);
                {
                    // The effect's fixed type wins over the chosen type. When the result is spell,
                    // both leading flags passed to FilterRows are false.
                    string ft = ef2.FixedType ?? s.Type;
                    FilterRows(body, re, ft != "spell", ft != "spell",
                        () => s.PowerMax, (int v) => s.PowerMax = v,
                        () => s.CostMax, (int v) => s.CostMax = v,
                        () => s.Civ, (string v) => s.Civ = v,
                        () => s.Race, (string v) => s.Race = v,
                        () => s.CivNot, (bool v) => s.CivNot = v,
                        () => s.RaceNot, (bool v) => s.RaceNot = v,
                        () => s.Tap, (string v) => s.Tap = v,
                        () => s.NotSameName, (bool v) => s.NotSameName = v,
                        ExOf(s, false),
                        KwOf(() => s.Kw, (string v) => s.Kw = v,
                            () => s.KwNot, (bool v) => s.KwNot = v));
                }
            }
            if (ef2.HasX)
            {
                RectTransform rxr = Row(body);
                // Picks the unit shown after X from the effect key. Power effects get no unit, and
                // keys not named here get 枚. For example, sacrifice with X = 2 shows 2体.
                string unx = (ef2.Key == "powerUp" || ef2.Key == "powerDown") ? "" : (ef2.Key == "extraTurn" ? "回" : ((ef2.Key == "sacrifice") ? "体" : ((ef2.Key == "freeze" || ef2.Key == "timestop") ? "ターン" : ((ef2.Key == "addCounter") ? "つ" : "枚"))));
                // The row label also depends on the key. Power effects, deckTopSummon and
                // addCounter get their own wording, and every other effect shows X.
                Lbl(rxr, (((ef2.Key == "powerUp" || ef2.Key == "powerDown") ? "　パワー" : ((ef2.Key == "deckTopSummon") ? "　見る枚数" : ((ef2.Key == "addCounter") ? "　置く数" : "　X")))), 120f, 19);
                U.Btn(rxr, "－", () =>
                {
                    // X stays within 1 to 20 for every effect, power changes included.
                    w.X = Math.Max(1, w.X - 1);
                    re();
                }, null, 22, 56f, 44f);
                // powerUp puts + before the value and powerDown puts -. For example, powerDown
                // with X = 3 shows -3.
                Lbl(rxr, "<size=26><b>" + ((ef2.Key == "powerUp") ? "+" : (ef2.Key == "powerDown") ? "-" : "") + w.X + unx + "</b></size>", 140f, 20, TextAnchor.MiddleCenter);
                U.Btn(rxr, "＋", () =>
                {
                    w.X = Math.Min(20, w.X + 1);
                    re();
                }, null, 22, 56f, 44f);
                if (ef2.Key == "powerDown")
                {
                    Lbl(rxr, "（パワーが0以下になったブレイカーは破壊される）", 420f, 14);
                }
                if (ef2.Key == "extraTurn")
                {
                    Lbl(rxr, "（追加ターン中に、さらに追加ターンは得られない）", 420f, 14);
                }
                if (ef2.Key == "deckTopSummon")
                {
                    Lbl(rxr, "（上の「数」は出せる数。出さなくてもよい。残りは山札の下にランダムな順番）", 520f, 14);
                }
            }
            if (ef2.Key == "addCounter")
            {
                Heading(body, "　カウンターの種類（場ではアイコンと数で表示）");
                RectTransform rcu = Row(body);
                foreach (CustomCards.CounterKind k in CustomCards.CounterKinds)
                {
                    // The active toggle is the kind that CounterOf finds for w.Counter, compared
                    // by Name. Clicking a toggle stores that kind's name.
                    Tog(rcu, k.Name + "カウンター", CustomCards.CounterOf(w.Counter).Name == k.Name, () =>
                    {
                        w.Counter = k.Name;
                        re();
                    }, 260f, null, 18);
                }
            }
            if (ef2.HasStatic)
            {
                Heading(body, "　得る永続能力");
                // costOffset is left out of the static abilities this effect can grant.
                List<StaticEffectInfo> st = CustomCards.StaticEffects.Where((e) => e.Key != "costOffset").ToList();
                RectTransform rst = Row(body, st.Count, 3, 400f, 44f);
                foreach (StaticEffectInfo se in st)
                {
                    Tog(rst, se.Label, w.StaticKind == se.Key, () =>
                    {
                        w.StaticKind = se.Key;
                        re();
                    }, 400f, null, 15);
                }
                var sk = CustomCards.StaticEffect(w.StaticKind);
                if (sk.HasN)
                {
                    Action<int> step = (int dn) =>
                    {
                        // Both buttons go through this step, which keeps StaticN within 1 to 9.
                        // For example, plus at 9 stays at 9.
                        w.StaticN = Math.Max(1, Math.Min(9, w.StaticN + dn));
                        re();
                    };
                    RectTransform rsn = Row(body);
                    Lbl(rsn, "　X", 120f);
                    U.Btn(rsn, "－", () =>
                    {
                        step(-1);
                    }, null, 22, 56f, 44f);
                    // Positive values get a leading +, so 2 shows as +2.
                    Lbl(rsn, "<size=26><b>" + (w.StaticN > 0 ? "+" : "") + w.StaticN + "</b></size>", 140f, 20, TextAnchor.MiddleCenter);
                    U.Btn(rsn, "＋", () =>
                    {
                        step(1);
                    }, null, 22, 56f, 44f);
                }
            }
            if (ef2.HasPlayer)
            {
                RectTransform rpl = Row(body);
                // The player row asks whose deck for mill, and who cannot use it for the other
                // player-based effects.
                Lbl(rpl, (ef2.Key == "mill") ? "　誰の山札" : "　誰が使えない", 200f);
                Tog(rpl, "自分", w.Player == "me", () =>
                {
                    w.Player = "me";
                    re();
                }, 110f, null, 18);
                Tog(rpl, "相手", w.Player == "opp", () =>
                {
                    w.Player = "opp";
                    re();
                }, 110f, null, 18);
                Tog(rpl, "両方", w.Player == "both", () =>
                {
                    w.Player = "both";
                    re();
                }, 110f, null, 18);
                if (ef2.Key == "spellLock")
                {
                    // For spellLock the same selection s holds the filter. Both leading flags are
                    // false, and the pairs after the civilization ones are passed as null.
                    FilterRows(body, re, false, false, () => s.PowerMax, (int v) => s.PowerMax = v, () => s.CostMax, (int v) => s.CostMax = v, () => s.Civ, (string v) => s.Civ = v, () => s.Race, (string v) => s.Race = v, () => s.CivNot, (bool v) => s.CivNot = v, null, null, null, null, null, null, null, KwOf(() => s.Kw, (string v) => s.Kw = v, () => s.KwNot, (bool v) => s.KwNot = v));
                }
            }
            // When the effect cannot be given to the opponent, ForOpp is cleared in the else
            // branch, so a choice made under an earlier effect does not carry over.
            if (CustomCards.CanForOpp(ef2))
            {
                Heading(body, "　効果をする人");
                RectTransform rfo = Row(body);
                Tog(rfo, "自分", !w.ForOpp, () =>
                {
                    w.ForOpp = false;
                    re();
                }, 140f, null, 18);
                Tog(rfo, "この効果を相手にさせる", w.ForOpp, () =>
                {
                    w.ForOpp = true;
                    re();
                }, 280f, null, 18);
                Lbl(rfo, "（例：「カードを1枚引く。」→「相手はカードを1枚引く。」）", 420f, 14);
            }
            else
            {
                w.ForOpp = false;
            }
            Heading(body, "　効果を出す時");
            RectTransform rdl = Row(body);
            Tog(rdl, "すぐ", !w.Delayed, () =>
            {
                w.Delayed = false;
                re();
            }, 140f, null, 18);
            // Delayed only changes when the effect applies. The example below the toggles says
            // choices are still made right away.
            Tog(rdl, "次元誘発「『このターンのエンドフェイズ開始時』に適用」", w.Delayed, () =>
            {
                w.Delayed = true;
                re();
            }, 470f, null, 18);
            Lbl(Row(body), "　（例：「ブレイカーを1体選び、このターンのエンドフェイズ開始時、そのブレイカーを破壊する。」選ぶ効果は今選び、効果はエンドフェイズ開始時に出る）", 900f, 14);
            Heading(body, "　回数の制限（任意）：この効果は1ターンにX回まで発動できる");
            RectTransform rlm = Row(body);
            // Zero or less means no limit. Choosing the limited option sets 1 only when no
            // positive limit exists, so an earlier count is kept.
            Tog(rlm, "制限なし", w.TurnLimit <= 0, () =>
            {
                w.TurnLimit = 0;
                re();
            }, 140f, null, 18);
            Tog(rlm, "制限あり", w.TurnLimit > 0, () =>
            {
                if (w.TurnLimit <= 0)
                {
                    w.TurnLimit = 1;
                }
                re();
            }, 140f, null, 18);
            if (w.TurnLimit > 0)
            {
                Action<int> tstep = (int dn) =>
                {
                    // The per-turn limit stays within 1 to 20 while it is active.
                    w.TurnLimit = Math.Max(1, Math.Min(20, w.TurnLimit + dn));
                    re();
                };
                U.Btn(rlm, "－", () =>
                {
                    tstep(-1);
                }, null, 22, 50f, 44f);
                Lbl(rlm, "<b>1ターンに" + w.TurnLimit + "回まで</b>", 220f, 18, TextAnchor.MiddleCenter);
                U.Btn(rlm, "＋", () =>
                {
                    tstep(1);
                }, null, 22, 50f, 44f);
            }
            Heading(body, "　コスト（任意・複数選べます。払うと効果が出ます）");
            // Cost choices are edited straight in w.Costs. The last argument is false in spell
            // mode.
            CostEditor(body, re, w.Costs, !spell);
            // 文のできあがり
            Heading(body, "できあがるテキスト");
            // The single-ability text is used unless the chain lookup below finds a chain that
            // contains w.
            string txt = CustomCards.AutoText(w, spell);
            if (w.Linked && cnt > 0)
            {
                // 連結：前の文と連ねた文ごと（チェーン）
                List<AutoAbility> all = cur.Custom.Autos.Select((AutoAbility x) => x).ToList();
                // Select(...).ToList() makes a new list, so putting w in for the preview leaves
                // cur.Custom.Autos as it is. For example, adding to 2 existing abilities gives a
                // 3-item list with w last.
                if (idx >= 0)
                {
                    all[idx] = w;
                }
                else
                {
                    all.Add(w);
                }
                // CustomCards.Chains splits the list into chains. The one holding w supplies the
                // whole linked text. If no chain holds w, AutoText is kept.
                List<AutoAbility> ch0 = CustomCards.Chains(all).FirstOrDefault((List<AutoAbility> ch) => ch.Contains(w));
                if (ch0 != null)
                {
                    txt = CustomCards.ChainText(ch0, spell);
                }
            }
            U.LE(U.Label(body, txt, 21, Color.white, TextAnchor.MiddleLeft, true, 13).gameObject, -1f, 70f);
            RectTransform rbt = Row(body);
            U.Btn(rbt, (idx >= 0) ? "決定" : "追加する", () =>
            {
                // Confirming replaces the entry at idx, or appends w when the ability is new. The
                // list view is then rebuilt after the popup closes.
                if (idx >= 0)
                {
                    cur.Custom.Autos[idx] = w;
                }
                else
                {
                    cur.Custom.Autos.Add(w);
                }
                ClosePopup();
                BuildAutoList();
            }, new Color(0.6f, 0.4f, 0.12f), 22, 220f, 54f);
            U.Btn(rbt, "キャンセル", delegate ()
            {
                // Cancel only closes the popup and does not add w to the list.
                ClosePopup();
            }, null, 20, 180f, 54f);
        }
    }
}
