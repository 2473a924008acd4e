/*
 * Shows in-game visual effects: a ring and stars for a picked mark, a full-screen "master" reveal
 * of up to two cards, a prayer-completion burst, ability-activation cut-ins with a wrapped text
 * box, and attack wisps. Most effects run as coroutines on this component. They build temporary UI
 * nodes or world particles, drive them each frame from elapsed time through easing curves, then
 * destroy them. The shots dictionary is shared so each auto-test screenshot is taken only once per
 * key. MasterCardMine and MasterCardTheirs point at the reveal card holders only while
 * MasterReveal runs, and Activate raises PresentUntil to cover its duration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix {
public partial class FX3D : MonoBehaviour {
    // ---- Mark pick: golden ring + stars ----
    public void MarkPick(Vector3 pos) {
        // Returns before anything is spawned when effects are disabled, so no ring, particles or
        // screenshot happen.
        if (!Enabled) return;
        var col = new Color(1f, 0.82f, 0.35f);
        StartCoroutine(Circle(pos, col, 2.2f, 0.6f, 260));
        // The shots key makes the auto-test capture fire once per run; the 0.25 s delay lets the
        // ring grow before the capture.
        if (App.I != null && App.I.AutoTest && !shots.ContainsKey("MarkPick")) { shots["MarkPick"] = 1; StartCoroutine(ShotAfter(0.25f, "fx3d_MarkPick")); }
        Fx.Particles(fxRoot, pos + Vector3.up * 0.1f, col, Assets3D.Star, 14, 0.5f, 0.18f, 1.6f, false, 0f, null, 0.4f, 0f, null, true, 0.5f, true);
    }

    // ---- Master announce (dramatic: full-screen dim + banner + two cards spring in) ----
    static float[] BoxBlur(float[] a, int w, int h, int r, int passes) {
        // Separable box blur over a w×h row-major grid. The input is cloned, so the caller's array
        // is not changed. Each pass blurs rows into tmp and then columns back into b, averaging
        // 2r+1 samples with weight inv; with r = 2, inv = 1/5.
        var b = (float[])a.Clone(); var tmp = new float[a.Length]; float inv = 1f / (2 * r + 1);
        for (int pass = 0; pass < passes; pass++) {
            // Seeds the running sum for x = 0 with the window −r..r, clamping out-of-range indices
            // to the edge pixel so borders repeat instead of reading the neighbouring row.
            for (int y = 0; y < h; y++) { int o = y * w; float acc = 0; for (int x = -r; x <= r; x++) acc += b[o + Mathf.Clamp(x, 0, w - 1)];
                // Sliding window: after writing x, it adds the sample entering at x+r+1 and drops
                // the one leaving at x−r, both clamped. Each output costs O(1) whatever r is.
                for (int x = 0; x < w; x++) { tmp[o + x] = acc * inv; acc += b[o + Mathf.Min(x + r + 1, w - 1)] - b[o + Mathf.Max(x - r, 0)]; } }
            // Same running-sum scheme down each column, reading the row-blurred tmp so the two 1-D
            // passes combine into a 2-D box.
            for (int x = 0; x < w; x++) { float acc = 0; for (int y = -r; y <= r; y++) acc += tmp[Mathf.Clamp(y, 0, h - 1) * w + x];
                for (int y = 0; y < h; y++) { b[y * w + x] = acc * inv; acc += tmp[Mathf.Min(y + r + 1, h - 1) * w + x] - tmp[Mathf.Max(y - r, 0) * w + x]; } }
        }
        return b;
    }
    /// <summary>
    /// Blocks until the whole reveal finishes, about hold + 0.95 s. A null card is skipped, so one
    /// card can be revealed alone.
    /// </summary>
    public IEnumerator MasterReveal(Card mine, Card theirs, float hold) {
        var gold = new Color(1f, .84f, .42f);
        // The dim panel starts fully transparent and does not take raycasts, so clicks still reach
        // the game while the loop fades it up to 45% black.
        var dim = U.Panel(ui, new Color(0, 0, 0, 0), "masterDim"); U.Stretch(dim.rectTransform, 0, 0, 0, 0); dim.raycastTarget = false;
        var bandRoot = NewNode("masterBand"); bandRoot.sizeDelta = new Vector2(10, 10); bandRoot.localPosition = ViewCenter() + new Vector2(0, 20);
        var band = U.Panel(bandRoot, new Color(0.03f, 0.04f, 0.10f, 0.86f), "band"); band.raycastTarget = false;
        // The band is far wider than the view and tilted −6°, so its ends stay off-screen while
        // the loop scales it vertically.
        var brt = band.rectTransform; brt.sizeDelta = new Vector2(3200, 560); brt.localRotation = Quaternion.Euler(0, 0, -6);
        var lines = MD.Raw(brt, SpeedTex, new Color(1, 1, 1, 0.22f), "lines"); U.Stretch(lines.rectTransform, 0, 0, 0, 0);
        // A uvRect of 3×2 tiles the speed-line texture; the loop scrolls its x offset by 0.8 per
        // second.
        lines.uvRect = new Rect(0, 0, 3, 2);
        U.Stretch(MD.Raw(brt, MD.VGrad, new Color(0.4f, 0.55f, 1f, 0.18f), "sheen").rectTransform, 0, 0, 0, 0);
        // Makes two gold edge lines anchored at the top (ay = 1) and bottom (ay = 0) of the band,
        // each inset 10 units toward the middle.
        foreach (float ay in new[] { 1f, 0f }) { var e = U.Panel(brt, gold, "edge"); e.raycastTarget = false; var ert = e.rectTransform;
            ert.anchorMin = new Vector2(0, ay); ert.anchorMax = new Vector2(1, ay); ert.sizeDelta = new Vector2(0, 3); ert.anchoredPosition = new Vector2(0, ay > 0.5f ? -10 : 10); }

        var roots = new List<RectTransform>();
        var parts = new List<(RectTransform card, RawImage streak, Text cap, RectTransform ribbon, RawImage halo, float side)>();
        // Mine goes at side −1 (330 left of center) and theirs at side +1 (330 right). The side
        // sign later sets slide direction, tilt and which Master field gets the holder.
        foreach (var (card, side) in new[] { (mine, -1f), (theirs, 1f) }) { if (card == null) continue;
            var root = NewNode("master"); root.sizeDelta = new Vector2(10, 10); root.localPosition = ViewCenter() + new Vector2(side * 330f, 20);
            var col = SideCol(card.Owner);

            // magic halo behind the card
            var halo = RawUI(root, Assets3D.MagicCircle, new Vector2(560, 560), new Color(col.r, col.g, col.b, 0));
            var holder = U.Rect("cardHolder", root);
            holder.sizeDelta = new Vector2(290, 405);
            // RectMask2D clips the sweeping streak to the card's 290×405 area.
            holder.gameObject.AddComponent<RectMask2D>();
            RawUI(holder, Assets3D.CardFace(card.Def), new Vector2(290, 405), Color.white).material = Assets3D.FoilUI(card.Def);

            // light streak that sweeps across the card
            var streak = RawUI(holder, MD.Streak, new Vector2(160, 700), new Color(1, 1, 1, 0));
            streak.rectTransform.localRotation = Quaternion.Euler(0, 0, 25);
            var frame = U.Panel(holder, new Color(0, 0, 0, 0), "frame"); U.Stretch(frame.rectTransform, 0, 0, 0, 0); frame.raycastTarget = false; U.Outline(frame.gameObject, gold, 2.5f);

            var cap = U.Label(root, "M A S T E R", 40, gold, TextAnchor.MiddleCenter, false, 8);
            cap.fontStyle = FontStyle.BoldAndItalic;
            cap.raycastTarget = false; cap.horizontalOverflow = HorizontalWrapMode.Overflow; cap.rectTransform.sizeDelta = new Vector2(420, 60); cap.rectTransform.anchoredPosition = new Vector2(0, 248);
            U.Outline(cap.gameObject, new Color(0.25f, 0.1f, 0, 0.9f), 2);

            // name ribbon under the card: grows from zero width
            var ribbon = U.Rect("ribbon", root); ribbon.sizeDelta = new Vector2(380, 44); ribbon.anchoredPosition = new Vector2(0, -238);
            var rbg = U.Panel(ribbon, new Color(0.02f, 0.02f, 0.06f, 0.92f), "bg"); U.Stretch(rbg.rectTransform, 0, 0, 0, 0); rbg.raycastTarget = false;
            U.Outline(rbg.gameObject, new Color(gold.r, gold.g, gold.b, 0.8f), 1.5f);
            var rname = U.FillLabel(ribbon, card.Def.Name, 22, Color.white, TextAnchor.MiddleCenter, 8f, true); rname.raycastTarget = false;

            // parts keeps the per-card pieces the frame loop animates; roots is only for fading
            // and destroying.
            roots.Add(root); parts.Add((holder, streak, cap, ribbon, halo, side));
            if (side < 0) MasterCardMine = holder; else MasterCardTheirs = holder;
            // The spin runs for hold + 1.2 s, longer than the reveal's hold + 0.95 s; it ends once
            // the halo is destroyed, because Spin checks rt for null.
            StartCoroutine(Spin(halo.rectTransform, hold + 1.2f)); // slow continuous spin
        }
        SFX.Play("master");
        // total = 0.55 intro + hold + 0.4 outro. inT eases over the first 0.4 s and outT over the
        // last 0.4 s, so every fade-out below is keyed to outT.
        float t0 = Time.time, total = 0.55f + hold + 0.4f;
        while (Time.time - t0 < total) {
            float e = Time.time - t0;
            float inT = EaseOut(Mathf.Clamp01(e / 0.4f)), outT = EaseIn(Mathf.Clamp01((e - (total - 0.4f)) / 0.4f));
            dim.color = new Color(0, 0, 0, 0.45f * inT * (1 - outT));
            // The band opens from 2% height to full in 0.25 s and collapses back to zero as outT
            // reaches 1.
            brt.localScale = new Vector3(1, Mathf.Lerp(0.02f, 1f, EaseOut(Mathf.Clamp01(e / 0.25f))) * (1 - outT), 1);
            lines.uvRect = new Rect(e * 0.8f, 0, 3, 2);
            foreach (var (holder, streak, cap, ribbon, halo, side) in parts) {
                // Their card starts 0.08 s after mine, so the two do not land in lockstep.
                float dl = side < 0 ? 0 : 0.08f;
                float cs = EaseOut(Mathf.Clamp01((e - dl) / 0.42f));
                // Slides in from 900 units outside its side over 0.42 s. During the outro it moves
                // a further 260 outward as it fades.
                holder.anchoredPosition = new Vector2(side * 900f * (1 - cs) + side * 260f * outT, 0);
                holder.localRotation = Quaternion.Euler(0, 0, side * -10f * (1 - cs));
                holder.localScale = Vector3.one * (Mathf.Lerp(0.85f, 1f, cs) + 0.015f * Mathf.Sin(e * 2f));
                // streak passes twice over the card
                float s1 = (e - dl - 0.45f) / 0.5f, s2 = (e - dl - 1.6f) / 0.6f;
                // sw is −1 outside both windows, which hides the streak. Inside a window, alpha
                // follows sin(sw·π), peaking at 0.55 mid-sweep while the streak moves from −330 to
                // 330.
                float sw = s1 >= 0 && s1 <= 1 ? s1 : s2 >= 0 && s2 <= 1 ? s2 : -1;
                streak.color = new Color(1, 1, 1, sw < 0 ? 0 : 0.55f * Mathf.Sin(sw * Mathf.PI));
                streak.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-330f, 330f, Mathf.Max(0, sw)), 0);
                // cap slides in; ribbon opens with it
                float capA = EaseOut(Mathf.Clamp01((e - dl - 0.3f) / 0.3f));
                cap.color = new Color(gold.r, gold.g, gold.b, capA * (1 - outT));
                cap.rectTransform.anchoredPosition = new Vector2(side * 40 * (1 - capA), 248);
                // The ribbon's x scale follows the caption's fade, so the name bar opens from zero
                // width as the caption appears.
                ribbon.localScale = new Vector3(capA, 1, 1);
                ribbon.GetComponentInChildren<Image>().color = new Color(0.02f, 0.02f, 0.06f, 0.92f * (1 - outT));
                foreach (var txt in ribbon.GetComponentsInChildren<Text>()) txt.color = new Color(1, 1, 1, capA * (1 - outT));
                // halo fades in as the card lands
                var hc = halo.color;
                halo.color = new Color(hc.r, hc.g, hc.b, 0.35f * cs * (1 - outT));
                halo.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, cs);
            }
            // Reads a CanvasGroup from each root, as set up by NewNode, so the whole card group
            // fades as one during the outro.
            foreach (var r in roots) r.GetComponent<CanvasGroup>().alpha = 1 - outT;
            if (App.I != null && App.I.AutoTest && e > 1.2f && !shots.ContainsKey("MasterReveal")) { shots["MasterReveal"] = 1; StartCoroutine(ShotAfter(0f, "fx3d_MasterReveal")); }
            yield return null;
        }
        // Clears the Master holder references as the nodes are destroyed, so no reference to a
        // destroyed holder is kept after the reveal.
        foreach (var r in roots) Object.Destroy(r.gameObject); Object.Destroy(bandRoot.gameObject); MasterCardMine = MasterCardTheirs = null;
        Object.Destroy(dim.gameObject);
    }
    IEnumerator Spin(RectTransform rt, float dur) { float t0 = Time.time;
        // Turns at 40° per second. The rt null check stops it once Unity has destroyed the target.
        while (rt != null && Time.time - t0 < dur) { rt.localRotation = Quaternion.Euler(0, 0, (Time.time - t0) * 40); yield return null; } }
    
    /// <summary>
    /// Does nothing when effects are disabled or the board hides units, since the effect needs the
    /// unit's board object.
    /// </summary>
    public void PrayerDone(Card c) { if (!Enabled || !board.ShowUnits) return; StartCoroutine(PrayerDoneCo(c)); }

    IEnumerator PrayerDoneCo(Card c) {
        // A card with no board object ends the coroutine at once, with no flash or popup.
        var o = board.Obj(c); if (o == null) yield break;
        var p = o.TPos; var col = new Color(1f, .85f, .45f);
        // landing flash + golden pillar to heaven
        StartCoroutine(Pillar(p, new Color(1f, .95f, .75f), 4f, 0.7f));
        StartCoroutine(Circle(p, col, 2.4f, 0.8f, 240));
        Fx.Particles(fxRoot, board.HeadPoint(c), col, Assets3D.Star, 30, 0.9f, 0.22f, 2.2f, false, 0f, null, 0.4f, -0.4f, Color.white, true, 0.5f, false);
        GlowPopup("祈祷完了！", SideCol(c.Owner), UIPos(board.HeadPoint(c)) + new Vector2(0, 30), 40, 60, 1.3f);
        if (App.I != null && App.I.AutoTest && !shots.ContainsKey("PrayerDone")) { shots["PrayerDone"] = 1; StartCoroutine(ShotAfter(0.35f, "fx3d_PrayerDone")); }
        // ascend slightly, settle
        yield return Tween(0.45f, e => {
            // Lifts the unit up to 0.5 units at the midpoint of the 0.45 s tween and back down
            // along a sine arch. It does this only while a unit holder exists.
            if (o.UnitHolder != null) o.UnitOffset = new Vector3(0, Mathf.Sin(e * Mathf.PI) * 0.5f, 0);
        });
        // Resets the offset exactly, since the last tween frame may not land on k = 1.
        o.UnitOffset = Vector3.zero;
    }

    // the card swipes in from its side over a light streak and a magic ring, flashes, then slides out
    IEnumerator ActivateCutIn(GameEvent e, float dur) {
        Card c = e.C; Color baseCol = SideCol(c.Owner), light = Color.Lerp(baseCol, Color.white, 0.55f);
        // The owner decides the side: the local player's card enters from the left and sits lower
        // (y 70), the opponent's from the right (y 110). Activate places its text box using these
        // same offsets.
        bool mine = e.P == gs.Me;
        Vector2 spot = ViewCenter() + new Vector2(mine ? -330 : 330, mine ? 70 : 110);
        var root = NewNode("actcut"); root.sizeDelta = new Vector2(10, 10); root.localPosition = spot;
        var streak = RawUI(root, Assets3D.Soft, new Vector2(1200, 170), new Color(light.r, light.g, light.b, 0));
        var ring = RawUI(root, Assets3D.MagicCircle, new Vector2(420, 420), new Color(1, 1, 1, 0));
        var card = RawUI(root, Assets3D.CardFace(c.Def), new Vector2(220, 307), Color.white);
        card.material = Assets3D.FoilUI(c.Def);
        var flash = RawUI(card.rectTransform, null, new Vector2(220, 307), new Color(light.r, light.g, light.b, 0));
        var cg = root.GetComponent<CanvasGroup>();
        float side = mine ? -1 : 1;
        // Splits dur 22% / 58% / 20% into entry, hold and exit. For dur = 2 s that is 0.44 s, 1.16
        // s and 0.4 s.
        float inT = dur * 0.22f, hold = dur * 0.58f, outT = dur * 0.2f;
        // Places the card 520 units off to its side before the first frame, so it never shows at
        // the center before sliding in.
        card.rectTransform.anchoredPosition = new Vector2(side * 520f, 0);
        CutInDeco(root, card, baseCol, inT, false, false);
        yield return Tween(inT, k => {
            float s = EaseOut(k);
            card.rectTransform.anchoredPosition = new Vector2(side * 520f * (1 - s), 0);
            card.rectTransform.localRotation = Quaternion.Euler(0, 0, side * 14f * (1 - s));
            streak.color = new Color(light.r, light.g, light.b, 0.55f * k);
            streak.rectTransform.localScale = new Vector3(0.3f + 0.7f * s, 1, 1);
            ring.color = new Color(light.r, light.g, light.b, 0.8f * k);
            ring.rectTransform.localScale = Vector3.one * (0.4f + 0.6f * s);
        });
        yield return Tween(hold, k => {
            ring.rectTransform.localRotation = Quaternion.Euler(0, 0, side * 160f * k);
            // The flash fires only in the first quarter of the hold, a sine bump peaking at 0.8
            // alpha, and then stays clear.
            flash.color = new Color(light.r, light.g, light.b, k < 0.25f ? 0.8f * Mathf.Sin(k / 0.25f * Mathf.PI) : 0);
            // A 5% scale pulse over 1.5 sine cycles while held.
            card.rectTransform.localScale = Vector3.one * (1 + 0.05f * Mathf.Sin(k * Mathf.PI * 3));
            streak.color = new Color(light.r, light.g, light.b, 0.55f * (1 - k * 0.5f));
        });
        yield return Tween(outT, k => {
            cg.alpha = 1 - k;
            // Leaves toward the opposite side (−side × 260), crossing the center, while the group
            // fades out.
            card.rectTransform.anchoredPosition = new Vector2(-side * 260f * EaseIn(k), 0);
        });
        Object.Destroy(root.gameObject);
    }

    IEnumerator Activate(GameEvent e, float dur) {
        // Raises PresentUntil to at least the end of this activation without shortening a longer
        // presentation already scheduled.
        PresentUntil = Mathf.Max(PresentUntil, Time.time + dur);
        bool resumed = (e.Text ?? "").Contains("時間停止が解除");
        // The cut-in and its sound are skipped for the tap, freeze, time-stop, thaw and
        // time-resume texts; every other text, including null, gets one.
        bool cutIn = e.Text != "tap" && e.Text != "フリーズした" && e.Text != "時間が止まった" && e.Text != "解けた" && !resumed;
        if (cutIn) SFX.Play("activate");
        var o = board.Obj(e.C); var col = SideCol(e.C.Owner);
        // A card without a board object falls back to board.PresentPos for its world effects.
        Vector3 p = o != null ? o.T.position : board.PresentPos;
        bool freeze = e.Text == "フリーズした";
        if (!freeze) {
            StartCoroutine(Circle(p, col, 2.4f, dur, 240));
            Fx.Particles(fxRoot, p, Color.Lerp(col, Color.white, 0.5f), Assets3D.Star, 30, 0.9f, 0.2f, 2.5f, false, 0f, null, 0.5f, -0.6f, null, true, 0.5f, true);
        }
        if (o != null) o.FlashRed = 0;
        // The pillar, sparks and shock need a board object and are also left out for freeze, tap
        // and thaw.
        if (o != null && !freeze && e.Text != "tap" && e.Text != "解けた") {
            StartCoroutine(Pillar(p, new Color(col.r, col.g, col.b, 0.6f), 3.6f, dur * 0.6f));
            Sparks(p + Vector3.up * 0.15f, Color.Lerp(col, Color.white, 0.5f), 20, 6f, -0.3f, true, 0.6f);
            StartCoroutine(DelayedShock(p, Color.Lerp(col, Color.white, 0.4f), 4f, 0.5f, 0.1f, true));
        }
        if (cutIn) StartCoroutine(ActivateCutIn(e, dur));
        if (freeze) StartCoroutine(FreezeFx(e, p, dur));
        if (e.Text == "時間が止まった") StartCoroutine(TimeStop());
        if (resumed) StartCoroutine(TimeResume());

        // ability text box under the cut-in
        var box = NewNode("abtext"); box.pivot = new Vector2(0.5f, 1f);
        // Pivot is at the top, and y = cut-in height − 153 − 18: 153 is half the 307-tall cut-in
        // card, plus an 18 gap. The box hangs just under the card; for the local player y = 70 −
        // 171 = −101.
        box.localPosition = ViewCenter() + new Vector2(0, (e.P == gs.Me ? 70 : 110) - 153 - 18);
        var bg = U.Panel(box, new Color(0.9f, 0.97f, 1f, 0.95f), "bg"); U.Stretch(bg.rectTransform, 0, 0, 0, 0);
        U.Stretch(MD.Raw(bg.transform, MD.HGrad, new Color(col.r, col.g, col.b, 0.35f), "tint").rectTransform, 0, 0, 0, 0);
        U.Outline(bg.gameObject, new Color(col.r, col.g, col.b), 2.5f);
        // A time-resume text is shown as is. A time-stop hitting more than one card becomes a
        // count line. Otherwise fixedLine stays null and the body is built from the text.
        string fixedLine = resumed ? e.Text : e.Text == "時間が止まった" && e.Cards != null && e.Cards.Count > 1 ? $"{e.Cards.Count}体の時間が止まった" : null;
        string body = fixedLine ?? (e.Text == "tap" ? "休息状態になった" : e.Text ?? "");
        // Only free-form bodies are wrapped at 30 characters and headed by the card name in
        // rich-text colour; fixed lines show as a single row with no name.
        var rows = fixedLine == null ? WrapJa(body, 30) : new List<string> { fixedLine };
        if (fixedLine == null) rows.Insert(0, "<color=#b05a00>" + e.C.Def.Name + "</color>");
        float lineH = 34f;
        // Height grows 34 per row plus 28 padding, so three rows give 28 + 102 = 130.
        box.sizeDelta = new Vector2(900, 28 + lineH * rows.Count);
        var label = U.Label(box, string.Join("\n", rows), 25, DeckEditor.Ink, TextAnchor.MiddleCenter, false, 8);
        label.supportRichText = true; label.lineSpacing = 1.1f;
        label.horizontalOverflow = HorizontalWrapMode.Overflow; label.verticalOverflow = VerticalWrapMode.Overflow;
        U.Stretch(label.rectTransform, 14, 8, 14, 8); label.raycastTarget = false;
        var cg = box.GetComponent<CanvasGroup>();
        yield return Tween(dur, k => {
            // Fades in over the first 12% of dur, holds, and fades out over the last 18%. The
            // vertical scale unfolds over the same first 12%.
            cg.alpha = k < 0.12f ? k / 0.12f : k > 0.82f ? (1 - k) / 0.18f : 1;
            box.localScale = new Vector3(1, k < 0.12f ? k / 0.12f : 1, 1);
        });
        Object.Destroy(box.gameObject);
    }

    // wraps Japanese text at about `per` characters, preferring breaks after punctuation, then after particles
    public static List<string> WrapJa(string s, int per) {
        var result = new List<string>();
        // Carriage returns are dropped and each source line is wrapped on its own. Lines that are
        // empty after trimming add no row, and null input gives an empty list.
        foreach (var raw in (s ?? "").Replace("\r", "").Split('\n')) {
            string rest = raw.Trim();
            while (rest.Length > per) {
                int cut = -1;
                for (int pass = 0; pass < 2 && cut < 0; pass++) {
                    string breakAfter = pass == 0 ? "、。，．！？!?」』）)" : "はがをにでとへもや";
                    // Looks for a break from min(per, length − 1) down to 55% of per, so per = 30
                    // scans indices 30 down to 16. The break goes after a character from the
                    // current set, unless the next character is closing punctuation or a
                    // long-vowel mark that must not start a line.
                    for (int i = Mathf.Min(per, rest.Length - 1); i >= (int)(per * 0.55f); i--)
                        if (breakAfter.IndexOf(rest[i - 1]) >= 0 && "、。！？」』）)ー".IndexOf(rest[i]) < 0) { cut = i; break; }
                }
                // When neither pass finds a break, it cuts hard at per and steps back while the
                // character at the cut is a forbidden line start, stopping at 1.
                if (cut < 0) { cut = per; while (cut > 1 && "、。！？」』）)ー".IndexOf(rest[cut]) >= 0) cut--; }
                // Avoids a tiny orphan: with per = 30 and 32 characters, a cut at 30 would leave
                // 2, so it cuts at (32 + 1) / 2 = 16 and gives two 16-character lines.
                if (rest.Length - cut <= 3 && rest.Length <= per + 3) cut = (rest.Length + 1) / 2;
                result.Add(rest.Substring(0, cut));
                rest = rest.Substring(cut);
            }
            if (rest.Length > 0) result.Add(rest);
        }
        return result;
    }

    IEnumerator Attack(GameEvent e, float dur) {
        SFX.Play("attack");
        // Attackers with no board object are dropped, so the aura, burst and lunge only touch
        // visible units.
        var objs = e.Cards.Select(c => board.Obj(c)).Where(o => o != null).ToList();
        foreach (var o in objs) { int tier = gs.Tier(o.Card); StartAura(o, tier); AttackBurst(o, tier); } // intensity by tier
        // wisp from the attacker to the target, with shock bursts where it lands
        if (objs.Count > 0 && e.Target != null) { var col = SideCol(e.P);
            var from = board.FocusPoint(objs[0].Card);
            // The target may be a card or a player. Any other target falls back to the attacker's
            // own point, and the distance check below then skips the wisp.
            var to = e.Target is Card tc ? board.FocusPoint(tc) : e.Target is Player tp ? board.PlayerPoint(tp) : from;
            // Only draws the wisp if the points are more than 0.1 units apart (squared distance
            // 0.01).
            if ((to - from).sqrMagnitude > 0.01f) {
                StartCoroutine(Wisp(from, to, col, dur * 0.5f, 0.7f, 0.38f));
                // Both shocks wait dur × 0.5, the wisp's travel time, so they burst as it arrives.
                // The second one sits on the ground plane (y = 0) under the target.
                StartCoroutine(DelayedShock(to, Color.Lerp(col, Color.white, 0.4f), 2.6f, 0.35f, dur * 0.5f, false));
                // ground shock under the target
                StartCoroutine(DelayedShock(new Vector3(to.x, 0, to.z), col, 3.2f, 0.45f, dur * 0.5f, true));
            }
        }
        // Every attacker hops up to 0.45 units and tilts −10° at the tween's midpoint along a sine
        // arch.
        yield return Tween(dur, k => { foreach (var o in objs)
                Lunge(o, new Vector3(0, Mathf.Sin(k * Mathf.PI) * 0.45f, 0), -10f * Mathf.Sin(k * Mathf.PI)); });
        // Resets the lunge exactly, since the final tween step may stop short of k = 1.
        foreach (var o in objs) Lunge(o, Vector3.zero, 0);
    }
}}
