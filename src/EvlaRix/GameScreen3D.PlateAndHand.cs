/*
 * Draws one player's status plate and the local player's 2D hand of cards over the 3D board.
 * BuildPlate turns everything the plate shows into a signature string and rebuilds only when it
 * differs from the one kept in plateSig for that plate. It shows mana as orbs, animating recent
 * recoveries taken from recovers and recoverPending, and stores the counter label in lifeText and
 * lifeRT. BuildHand keeps existing card objects keyed by Card, builds missing ones through
 * CardView.Build, lays them out with held cards kept in their real slot, and destroys children
 * that have left the hand.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    /// <summary>
    /// 3Dボード + ハンド2Dオーバーレイのゲーム画面
    /// </summary>
    public partial class GameScreen3D : MonoBehaviour
    {
        void BuildPlate(RectTransform plate, Player p)
        {
            bool isMe = p == me;
            bool isAct = g.Active == p;
            var held = HeldNow();
            var mana = PlateMana(p, held);   // 自分ちの霊力はプレビュー分も含めて見せる
            int max = mana.Count;
            // Keeps one orb out of the available count when the mana includes a card whose
            // definition id is 200 and MasterUsable(p) is false.
            int masterRes = (mana.Any(c => c.Def.Id == 200) && !MasterUsable(p)) ? 1 : 0;
            // Number of lit orbs. For example, max 6, masterRes 1 and ManaUsed 2 give 3, while
            // ManaUsed 9 clamps to 0.
            int show = Mathf.Clamp(max - masterRes - p.ManaUsed, 0, max);
            int pv;
            // Read under recoverLock, and a missing entry becomes -1, meaning no pending value.
            lock (recoverLock) { if (!recoverPending.TryGetValue(p, out pv)) pv = -1; }
            // A pending value replaces the formula above: max 6 and pv 2 light 4 orbs.
            if (pv >= 0) show = Mathf.Clamp(max - pv, 0, max);
            // The per-player recovery list is created on first use.
            if (!recovers.TryGetValue(p, out var recs))
                recovers[p] = recs = new System.Collections.Generic.List<(int mana, int civ, float t)>();
            // Entries older than 2 seconds are dropped so they stop animating and leave the
            // signature.
            recs.RemoveAll(x => Time.time > x.t + 2f);
            // Civilizations of unspent mana cards only; these decide which civ tags are lit.
            var myCivs = new System.Collections.Generic.HashSet<Civ>(
                p.ManaCards.Where(m => !m.Spent).SelectMany(m => m.Def.Civs));
            // The signature covers every value drawn below, so an unchanged game state costs only
            // this string build.
            var sig = new System.Text.StringBuilder();
            sig.Append(isAct).Append('|').Append(p.Name).Append('|').Append(p.Deck.Count).Append('|')
               .Append(show).Append('|').Append(max).Append('|').Append(p.MasterGhost).Append('|');
            foreach (var c in mana) sig.Append(c.Def.Id).Append(',');
            sig.Append('|');
            foreach (var cv in CivTagOrder) sig.Append(myCivs.Contains(cv) ? '1' : '0');
            foreach (var r in recs) sig.Append('|').Append(r.mana).Append(',').Append(r.civ).Append(',').Append(r.t);
            var sigStr = sig.ToString();
            // The childCount check forces a rebuild if the plate was emptied even though the
            // signature still matches.
            if (plate.childCount > 0 && plateSig.TryGetValue(plate, out var old) && old == sigStr) return;
            plateSig[plate] = sigStr;
            U.Clear(plate);

            // Blue for the local player, red for the opponent; the plate's tints and outlines
            // derive from it.
            Color pc = isMe ? new Color(0.12f, 0.48f, 0.92f) : new Color(0.9f, 0.25f, 0.35f);
            Color gold = new Color(0.86f, 0.64f, 0.18f);

            var bgg = MD.Raw(plate, MD.VGrad, new Color(pc.r, pc.g, pc.b, 0.32f), "grad");
            // A uvRect height of -1 flips the gradient vertically.
            U.Stretch(bgg.rectTransform); bgg.uvRect = new Rect(0, 1, 1, -1);
            var streak = MD.Raw(plate, MD.Streak, new Color(1, 1, 1, 0.55f), "streak");
            streak.rectTransform.anchorMin = new Vector2(0, 0.5f); streak.rectTransform.anchorMax = new Vector2(1, 0.5f);
            streak.rectTransform.sizeDelta = new Vector2(0, 30); streak.rectTransform.localRotation = Quaternion.Euler(0, 0, 12);
            MD.WaPattern(plate, new Color(pc.r, pc.g, pc.b, 0.16f), new Vector2(240, 138), 0.45f);

            // A 34-pixel band pinned to the top edge by its top pivot.
            var band = U.Panel(plate, pc, "nameBand");
            band.raycastTarget = false;
            var br = band.rectTransform;
            br.anchorMin = new Vector2(0, 1); br.anchorMax = new Vector2(1, 1);
            br.pivot = new Vector2(0.5f, 1);
            br.sizeDelta = new Vector2(0, 34); br.anchoredPosition = Vector2.zero;
            U.Stretch(MD.Raw(band.transform, MD.HGrad, new Color(1, 1, 1, 0.25f), "shine").rectTransform);

            // The active player's name gets a ▶ prefix.
            var nl = U.Label(band.transform, (isAct ? "▶ " : "") + p.Name, 20, Color.white,
                TextAnchor.MiddleLeft, true, 12);
            nl.font = DeckEditor.FontDB;
            U.Stretch(nl.rectTransform, 14, 0, 86, 0);
            U.Outline(nl.gameObject, Color.Lerp(pc, Color.black, 0.5f), 1.5f);
            var deckT = U.Label(band.transform, $"<size=14>山札</size> {p.Deck.Count}", 18, Color.white,
                TextAnchor.MiddleRight, false, 8);
            deckT.font = DeckEditor.FontDB;
            U.Stretch(deckT.rectTransform, 8, 0, 12, 0);
            deckT.raycastTarget = false;
            U.Outline(deckT.gameObject, Color.Lerp(pc, Color.black, 0.5f), 1.5f);
            var manaT = U.Label(plate, "霊力", 17, Color.Lerp(pc, Color.black, 0.35f),
                TextAnchor.MiddleLeft, false, 8);
            manaT.font = DeckEditor.FontDB;
            manaT.rectTransform.anchorMin = manaT.rectTransform.anchorMax = new Vector2(0, 0);
            manaT.rectTransform.pivot = new Vector2(0, 0);
            manaT.rectTransform.sizeDelta = new Vector2(60, 30);
            manaT.rectTransform.anchoredPosition = new Vector2(14, 70);
            // ライフ「d/12」右詰め
            var lt = U.Label(plate, $"<color=#{ColorUtility.ToHtmlStringRGB(show > 0 ? Color.Lerp(pc, Color.black, 0.25f) : new Color(0.55f, SpotDark, 0.7f))}>{show}</color>"
                + $"<size=24><color=#7a8ca0> / </color></size><size=27>{max}</size>",
                40, DeckEditor.Ink, TextAnchor.LowerRight, false, 8);
            // Shows "show / max", with show in a muted colour once it reaches 0.
            lt.font = DeckEditor.FontDB;
            // Overflow keeps the counter on one line however wide the numbers get.
            lt.horizontalOverflow = HorizontalWrapMode.Overflow;
            lt.rectTransform.anchorMin = lt.rectTransform.anchorMax = new Vector2(1, 0);
            lt.rectTransform.pivot = new Vector2(1, 0);
            lt.rectTransform.sizeDelta = new Vector2(150, 60);
            lt.rectTransform.anchoredPosition = new Vector2(-14, 60);
            U.Outline(lt.gameObject, Color.white, 2);
            // Overwritten on every rebuild so these maps always point at the label now on screen.
            lifeText[p] = lt;
            lifeRT[p] = lt.rectTransform;
            // Moving the label to x 84 leaves x 10 to 80 free for the civ tag strip below.
            manaT.rectTransform.anchoredPosition = new Vector2(84, 70);

            {
                // A 70×46 strip clipped by RectMask2D; each 12×60 tag is cut to the strip's
                // height.
                var tags = U.Rect("civTags", plate);
                tags.anchorMin = tags.anchorMax = Vector2.zero;
                tags.pivot = Vector2.zero;
                tags.sizeDelta = new Vector2(70, 46);
                tags.anchoredPosition = new Vector2(10, 58);
                tags.gameObject.AddComponent<RectMask2D>();
                // Tags sit 14 px apart, so offsets 0, 14, 28, 42 and 56 fit fully inside the 70 px
                // strip and a sixth would be clipped.
                for (int ti = 0; ti < CivTagOrder.Length; ti++)
                {
                    var civ = CivTagOrder[ti];
                    bool has = myCivs.Contains(civ);
                    // Civilizations without unspent mana get a grey, half-transparent tag.
                    var rimg = MD.Raw(tags, CivTag(civ), has ? Color.white : new Color(0.55f, 0.58f, 0.64f, 0.45f), "civTag");
                    rimg.raycastTarget = false;
                    var ir = rimg.rectTransform;
                    ir.anchorMin = ir.anchorMax = new Vector2(0, 1);
                    ir.pivot = new Vector2(0, 1);
                    ir.sizeDelta = new Vector2(12, 60);
                    ir.anchoredPosition = new Vector2(ti * 14f, 4f);
                }
            }

            // At least 8 columns; cellW never exceeds 23. For max 10: (11)/2 = 5, so 8 columns,
            // cellW 23 and orbSz 20. For max 20: 10 columns, cellW 18.4 and orbSz 16.4.
            int rows = Mathf.Max(8, (max + 1) / 2), cols = rows;
            float cellW = Mathf.Min(23f, 184f / cols), orbSz = Mathf.Min(20f, cellW - 2f);
            for (int i = 0; i < mana.Count; i++)
            {
                // The first `show` orbs are lit and the rest drawn empty.
                bool filled = i < show;
                float? recPop = null;
                foreach (var r in recs)
                {
                    // mana -1 marks just the orb at show-1; otherwise orbs from r.mana up to r.civ
                    // are animated. Entry (2,5,t) with show 6 gives orbs 2, 3 and 4 start times t,
                    // t+0.06 and t+0.12; a later entry overrides an earlier one.
                    int from = r.mana == -1 ? show - 1 : r.mana, to = r.mana == -1 ? show : r.civ;
                    if (filled && i >= from && i < to) { recPop = r.t + (i - from) * 0.06f; }
                }
                // Multi-civ cards blend their two civ colours half and half; empty orbs get a
                // fixed grey-blue.
                Color civCol = filled
                    ? (mana[i].Def.IsMulti
                        ? Color.Lerp(CardArt.CivColor(mana[i].Def.Civ), CardArt.CivColor(mana[i].Def.Civ2.Value), 0.5f)
                        : CardArt.CivColor(mana[i].Def.Civ))
                    : new Color(SpotDark, 0.65f, 0.72f);
                // Recovering orbs start as a dim empty orb and OrbRevive gets the lit texture,
                // colour and start time. The centre pivot plus half-size offset lands it where the
                // bottom-left-pivoted normal orb would be.
                if (recPop != null)
                {
                    var orb = MD.Raw(plate, MD.YinYang(new Color(SpotDark, 0.65f, 0.72f)), new Color(1, 1, 1, 0.45f), "orb");
                    var or = orb.rectTransform;
                    or.anchorMin = or.anchorMax = new Vector2(0, 0); or.pivot = new Vector2(0.5f, 0.5f);
                    or.sizeDelta = new Vector2(orbSz, orbSz);
                    // Grid slot: x = 14 + column × cellW, y = 38 − row × 24, so a second row sits
                    // 24 px lower.
                    or.anchoredPosition = new Vector2(14f + i % cols * cellW + orbSz / 2,
                        38 - i / cols * 24 + orbSz / 2);
                    orb.gameObject.AddComponent<OrbRevive>().Init(orb, OrbTex(mana[i].Def), civCol,
                        recPop.Value, orbSz);
                    continue;
                }
                // Lit orbs use the card's orb texture; empty ones use a yin-yang tinted with
                // civCol at 45% alpha.
                var img = MD.Raw(plate, filled ? OrbTex(mana[i].Def) : MD.YinYang(civCol),
                    new Color(1, 1, 1, filled ? 1f : 0.45f), "orb");
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 0);
                rt.pivot = new Vector2(0f, 0f);
                rt.sizeDelta = new Vector2(orbSz, orbSz);
                rt.anchoredPosition = new Vector2(14f + i % cols * cellW, 38 - i / cols * 24);
                // Lit orbs get a radial glow 1.9 times their size, moved first among the orb's
                // children.
                if (filled)
                {
                    Color g = Color.Lerp(civCol, Color.white, 0.45f);
                    var glow = MD.Raw(img.transform, MD.Radial, new Color(g.r, g.g, g.b, SpotDark), "glow");
                    glow.rectTransform.sizeDelta = new Vector2(orbSz * 1.9f, orbSz * 1.9f);
                    glow.transform.SetAsFirstSibling();
                }
            }

            // An extra dark orb occupies the slot right after the last mana orb; it is not counted
            // in max or show.
            if (p.MasterGhost)
            {
                int gi = mana.Count;
                var orb = MD.Raw(plate, MD.YinYang(new Color(0.12f, 0.1f, 0.14f)),
                    new Color(0.35f, 0.32f, 0.38f, 1f), "orbBlack");
                var or = orb.rectTransform;
                or.anchorMin = or.anchorMax = new Vector2(0, 0); or.pivot = new Vector2(0, 0);
                or.sizeDelta = new Vector2(orbSz, orbSz);
                or.anchoredPosition = new Vector2(14f + gi % cols * cellW, 38 - gi / cols * 24);
            }

            // The offsets push each gold corner 3 px outward from its plate corner.
            var deco = new CornerDeco { plate = plate, gold = gold };
            deco.AddCorner(new Vector2(0, 0), -3, -3); // 左下
            deco.AddCorner(new Vector2(1, 0), 3, -3); // 右下
            deco.AddCorner(new Vector2(0, 1), -3, 3); // 左上
            deco.AddCorner(new Vector2(1, 1), 3, 3); // 右上

            // 下ふちのライン
            var line = U.Panel(plate, new Color(gold.r, gold.g, gold.b, 0.8f), "line");
            line.raycastTarget = false;
            var ilr = line.rectTransform;
            ilr.anchorMin = new Vector2(0.04f, 0); ilr.anchorMax = new Vector2(0.96f, 0);
            ilr.sizeDelta = new Vector2(0, 2); ilr.anchoredPosition = new Vector2(0, 6);

            // The active player's plate gets a 3 px gold outline, others a 2 px faded team colour;
            // the plate must carry an Image.
            U.Outline(plate.GetComponent<Image>().gameObject,
                isAct ? gold : new Color(pc.r, pc.g, pc.b, 0.55f), isAct ? 3 : 2);
        }

        // ---------------- ハンド2D ----------------
        void BuildHand()
        {
            // Existing hand objects keyed by their Card, so surviving cards keep their state
            // instead of being rebuilt.
            var existing = new System.Collections.Generic.Dictionary<Card, HandCard>();
            foreach (Transform ch in handRoot)
            {
                var hc = ch.GetComponent<HandCard>();
                var rr = ch.GetComponent<CardRefUI>();
                if (hc != null && rr != null) existing[rr.Card] = hc;
            }

            int n = me.Hand.Count;
            float w = 150, h = 210;

            var keep = new System.Collections.Generic.HashSet<GameObject>();
            // Held cards are those whose HandHold expiry time lies in the future; the set is also
            // saved in heldCards.
            var heldS = new System.Collections.Generic.HashSet<Card>(me.Hand.Where(c =>
                HandHold.TryGetValue(c, out var t) && Time.time < t));
            heldCards = heldS;
            // vCount counts non-held cards and vi is the next compacted slot among them.
            int vCount = n - heldS.Count, vi = 0;
            for (int i = 0; i < n; i++)
            {
                var c = me.Hand[i];
                HandCard hcCard;
                if (!existing.TryGetValue(c, out hcCard))
                {
                    // Build time goes into the running total HandBuildMs and the worst case
                    // HandBuildMax.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var pv = CardView.Build(handRoot, g, c, null, w, h, true);
                    sw.Stop();
                    HandBuildMs += sw.Elapsed.TotalMilliseconds;
                    HandBuildMax = System.Math.Max(HandBuildMax, sw.Elapsed.TotalMilliseconds);
                    // New cards start at the spawn point, anchored bottom-centre at 0.35 scale.
                    pv.rectTransform.anchorMin = pv.rectTransform.anchorMax = new Vector2(0.5f, 0);
                    pv.rectTransform.pivot = new Vector2(0.5f, 0);
                    pv.rectTransform.anchoredPosition = HandSpawnPoint(c);
                    pv.transform.localScale = Vector3.one * 0.35f;
                    var le0 = pv.GetComponent<LayoutElement>();
                    // ignoreLayout stops any layout group from positioning the card, leaving
                    // placement to BasePos.
                    if (le0 != null) le0.ignoreLayout = true;
                    hcCard = pv.gameObject.AddComponent<HandCard>();
                    hcCard.Card = c;
                    hcCard.Hold = HandHold;
                    pv.gameObject.AddComponent<CardRefUI>().Card = c;
                    Card cc = c;
                    // Hover shows details unless they are pinned, and hover is ignored while
                    // AskingBomb is set.
                    hcCard.OnHover = () => { if (!detailPinned) ShowDetail(cc, null); };
                    hcCard.NoHover = () => AskingBomb != null;
                    hcCard.OnClickL = () => OnCardClick(cc);
                    // Right-click toggles the pin and refreshes details, unless AskingBomb is set.
                    hcCard.OnClickR = () =>
                    {
                        if (AskingBomb != null) return;
                        detailPinned = !detailPinned;
                        ShowDetail(cc, null);
                    };
                    // The drag preview is ended before the drop is handled.
                    hcCard.OnDropAt = (Vector2 pos) => { EndDragPreview(); DropHandCard(cc, pos); };
                    hcCard.OnDragAt = (Vector2 pos) => DragPreview(cc, pos);
                    // Each OpeningFly entry is used once. Cards arriving within 3 s of
                    // openingFlyAt share that start time; otherwise a new one is taken.
                    if (OpeningFly.TryRemove(c, out var from))
                    {
                        if (openingFlyAt < 0 || Time.time - openingFlyAt > 3f) openingFlyAt = Time.time;
                        hcCard.Fly(((RectTransform)pv.transform).anchoredPosition, from, openingFlyAt);
                    }
                }
                // Held cards keep their real index out of n, and others pack into vCount slots.
                // With 5 cards and card 2 held, cards 0, 1, 3 and 4 take slots 0 to 3 of 4, and
                // card 2 keeps slot 2 of 5.
                hcCard.BasePos = heldS.Contains(c) ? HandLayout(i, n, out float rr) : HandLayout(vi++, vCount, out rr);
                hcCard.BaseRot = rr;
                hcCard.name = "hand" + (i + 1);   // 左から hand1, hand2…（打ち込みの click #hand1 で選べる）
                // The JustShown entry is always removed; if it is under 3 s old the card snaps
                // straight to its base pose.
                if (JustShown.TryRemove(c, out float jt) && Time.time - jt < 3f)
                {
                    var rtt = (RectTransform)hcCard.transform;
                    rtt.anchoredPosition = hcCard.BasePos;
                    rtt.localScale = Vector3.one;
                    rtt.localRotation = Quaternion.Euler(0, 0, rr);
                }
                keep.Add(hcCard.gameObject);

                var go = hcCard.gameObject;
                // The cost badge is refreshed on every call.
                CardView.SetCostBadge(go.GetComponent<Image>(), g, c, w, h);
                // Looking up the tag by name keeps the master tag from being added twice.
                if (c.FromMaster && go.transform.Find("masterTag") == null) MasterTagUI(go.transform, w, h);
                // A card counts as playable only for a Main request that is not an attack step and
                // that offers a Play action for this card.
                bool playable = shownReq != null && shownReq.Kind == ReqKind.Main && !IsAttackStep(shownReq) &&
                                shownReq.Actions.Any(x => x.Card == c && x.Kind == ActionKind.Play);
                // A tutorial highlight uses gold and outranks the blue playable aura. Outline
                // priority is tutorial, then selection, then candidate, then a thin default.
                bool hl = TutWants(c);
                CardAura.Set(go, playable || hl, hl ? MD.HLGold : MD.HLBlue);
                if (hl) U.Outline(go, MD.HLGold, 5);
                else if (sel.Contains(c)) U.Outline(go, SelColor, 5);
                else if (IsCand(c)) U.Outline(go, CandColor, 4);
                else U.Outline(go, new Color(0, 0, 0, SpotDark), 1);
                // Sibling order follows hand order so cards to the right draw on top; a card being
                // dragged is left where it is.
                if (!hcCard.Dragging) hcCard.transform.SetSiblingIndex(i);
            }
            // The child list is copied first because children are destroyed while iterating.
            foreach (var ch in handRoot.Cast<Transform>().ToList())
                if (!keep.Contains(ch.gameObject)) Destroy(ch.gameObject);
        }

        /// <summary>
        /// Adds a "マスター" badge 72% of the card wide and 12% high, sitting 16% of the card height
        /// above its bottom edge.
        /// </summary>
        static void MasterTagUI(Transform card, float w, float h)
        {
            var tag = U.Panel(card, new Color(0.62f, 0.38f, 0.02f, 0.95f), "masterTag");
            tag.raycastTarget = false;
            var r = tag.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0);
            r.pivot = new Vector2(0.5f, 0);
            r.sizeDelta = new Vector2(w * 0.72f, h * 0.12f);
            r.anchoredPosition = new Vector2(0, h * 0.16f);
            U.Outline(tag.gameObject, new Color(1.0f, 0.86f, 0.42f), 2);
            var t = U.FillLabel(r, "マスター", 18, new Color(1.0f, 0.96f, 0.78f), TextAnchor.MiddleCenter);
            t.font = DeckEditor.FontDB;
            t.raycastTarget = false;
        }

        /// <summary>
        /// Without a board camera the spawn point falls back to (0,-260). Otherwise it projects the
        /// card's 3D object, or a point 0.2 above the player's deck, into handRoot space and lowers
        /// the result by 60.
        /// </summary>
        Vector2 HandSpawnPoint(Card c)
        {
            if (board == null || board.Cam == null) return new Vector2(0, -260);
            var o = board.Obj(c);
            var wp = o != null ? o.T.position : board.DeckPos(me) + Vector3.up * 0.2f;
            Vector2 sp = board.Cam.WorldToScreenPoint(wp);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(handRoot, sp, null, out var lp);
            return lp - new Vector2(0, 60);
        }
    }
}
