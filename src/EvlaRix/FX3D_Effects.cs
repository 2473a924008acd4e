/*
 * Plays a timed full-screen "dawn" cutscene, makes small bullet quads, moves the cards stacked
 * under a top card along with it, and keeps a spinning floor circle under the card being declared.
 * Dawn builds a masked tree of UI images and labels, then updates every layer once per frame from
 * one shared seconds value until the timeline ends, and finally destroys what it built. TakeUnder
 * and FollowTop work as a pair. TakeUnder records each under-card's transform, and FollowTop later
 * reapplies those records relative to the top card's change since a reference pose. DeclareUpdate
 * is meant to be called repeatedly with the current declaring card, and keeps the declaration
 * fields in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix {
  public partial class FX3D : MonoBehaviour {

    /// <summary>
    /// Sets board.DawnRush at the start and board.Day to 1 partway through. sp only stretches real
    /// time: the local timeline s always runs from 0 to 3.7.
    /// </summary>
    IEnumerator Dawn(GameEvent e, float sp) {
      board.DawnRush = true;
      SFX.Play("chime", 0.7f, 1f);
      var gold = new Color(1f, 0.72f, 0.35f);
      var at = ViewCenter();
      // Converts the camera's pixel rectangle into canvas units so the overlay layers are sized to
      // fill the view.
      float vw = board.Cam.pixelRect.width / ui.lossyScale.x;
      float vh = board.Cam.pixelRect.height / ui.lossyScale.y;
      var root = NewNode("dawn");
      root.sizeDelta = new Vector2(vw, vh);
      root.localPosition = at;
      root.gameObject.AddComponent<RectMask2D>();   // 昇る月・退く竹は基準面で隠す
      var night = U.Panel(root, new Color(0.03f, 0.04f, 0.16f, 0f), "night");
      night.raycastTarget = false; U.Stretch(night.rectTransform);
      var horizon = RawUI(root, MD.Radial, new Vector2(vw * 1.9f, vh * 1.5f), new Color(1f, .55f, .25f, 0f));
      horizon.rectTransform.anchoredPosition = new Vector2(0, -vh * 0.62f);
      var stars = new List<(RawImage im, float a)>();
      // Stars are spread across the full width and from 0.1 view heights below centre to 0.5
      // above. The stored float is a random twinkle phase.
      for (int i = 0; i < 46; i++) {
        float s = UnityEngine.Random.Range(10f, 30f);
        var st = RawUI(root, Assets3D.Star, new Vector2(s, s), new Color(1, 1, 1, 0f));
        st.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-vw, vw) * 0.5f, UnityEngine.Random.Range(-.1f, .5f) * vh);
        stars.Add((st, UnityEngine.Random.value));
      }
      var moonGlow = RawUI(root, MD.Radial, new Vector2(1200, 1200), new Color(1f, .97f, .75f, 0f));
      var moon = RawUI(root, MoonTex, new Vector2(560, 560), new Color(1, 1, 1, 0f));
      var dial = RawUI(root, MD.RingTex, new Vector2(760, 760), new Color(1f, .9f, .6f, 0f));
      var hand = U.Panel(root, new Color(1f, .9f, .6f, 0f), "hand");
      hand.raycastTarget = false;
      hand.rectTransform.anchorMin = hand.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
      hand.rectTransform.pivot = new Vector2(0.5f, 0f);
      hand.rectTransform.sizeDelta = new Vector2(5, 372);
      var clock = U.Label(root, "", 60, Color.white, TextAnchor.MiddleCenter);
      clock.font = CardArt.Mincho;
      clock.fontStyle = FontStyle.Bold;
      clock.raycastTarget = false;
      clock.rectTransform.anchorMin = clock.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
      clock.rectTransform.sizeDelta = new Vector2(600, 80);
      U.Outline(clock.gameObject, new Color(0.02f, 0.02f, 0.12f, 0.95f), 3f);
      var bambooL = RawUI(root, BambooTex, new Vector2(vh * 0.55f, vh * 1.1f), new Color(.01f, .03f, .05f, 0f));
      var bambooR = RawUI(root, BambooTex, new Vector2(vh * 0.55f, vh * 1.1f), new Color(.01f, .03f, .05f, 0f));
      // A negative uv width mirrors the texture, so the right stalk faces the left one.
      bambooR.uvRect = new Rect(1, 0, -1, 1);
      var rays = RawUI(root, RaysTex, new Vector2(vw * 1.7f, vw * 1.7f), new Color(1, .9f, .7f, 0f));
      rays.rectTransform.anchoredPosition = new Vector2(0, -vh * 0.5f);
      var title = U.Label(root, "永夜返し\u3000－夜明け－", 40, new Color(1f, .93f, .7f, 0f), TextAnchor.MiddleCenter);
      title.font = CardArt.Mincho;
      title.raycastTarget = false;
      title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
      title.rectTransform.sizeDelta = new Vector2(900, 60);
      title.rectTransform.anchoredPosition = new Vector2(0, vh * 0.5f - 96f);
      U.Outline(title.gameObject, new Color(0.1f, 0.05f, 0.2f, 0.9f), 2.5f);
      var motes = new List<(RawImage im, float x, float sp, float ph)>();
      for (int i = 0; i < 30; i++) {
        float s = UnityEngine.Random.Range(10f, 30f);
        var m = RawUI(root, (i % 2 == 0 ? Assets3D.Star : MD.Radial), new Vector2(s, s), new Color(1f, .92f, .6f, 0f));
        // Each mote stores a base x, a rise speed in view heights per second, and a wrap phase.
        motes.Add((m, UnityEngine.Random.Range(-.5f, .5f) * vw, UnityEngine.Random.Range(.25f, .6f), UnityEngine.Random.value));
      }
      var textRT = U.Rect("dawnText", root);
      textRT.anchorMin = textRT.anchorMax = new Vector2(0.5f, 0.5f);
      textRT.sizeDelta = new Vector2(1200, 180);
      textRT.anchoredPosition = new Vector2(0, -vh * 0.16f);
      var halo = RawUI(textRT, MD.Radial, new Vector2(1300, 420), new Color(gold.r, gold.g, gold.b, 0f));
      var banner = U.FillLabel(textRT, "夜明けだ……！", 96, Color.white, TextAnchor.MiddleCenter);
      banner.font = DeckEditor.FontDB; banner.raycastTarget = false;
      var rimB = Color.Lerp(gold, Color.white, 0.4f);
      var ol = banner.gameObject.AddComponent<RoundOutline>();
      ol.effectColor = new Color(gold.r, gold.g, gold.b, 0.25f); ol.effectDistance = new Vector2(12, 12);
      var ol2 = banner.gameObject.AddComponent<RoundOutline>();
      ol2.effectColor = new Color(gold.r, gold.g, gold.b, 0.5f); ol2.effectDistance = new Vector2(6, 6);
      var ol3 = banner.gameObject.AddComponent<RoundOutline>();
      ol3.effectColor = new Color(rimB.r, rimB.g, rimB.b, 0.95f); ol3.effectDistance = new Vector2(3, 3);
      var tcg = textRT.gameObject.AddComponent<CanvasGroup>();
      tcg.alpha = 0f;
      // The flash is parented to gs.transform rather than the masked root and moved to last
      // sibling, so it draws above the rest of that hierarchy. It is also kept in dawnFlash.
      var flashRT = U.Rect("dawnFlash", gs.transform);
      U.Stretch(flashRT); flashRT.SetAsLastSibling();
      dawnFlash = flashRT.gameObject;
      var fcg = flashRT.gameObject.AddComponent<CanvasGroup>();
      fcg.alpha = 0f; fcg.blocksRaycasts = false; fcg.interactable = false;
      var white = U.Panel(flashRT, Color.white, "white"); U.Stretch(white.rectTransform); white.raycastTarget = false;

      // Real duration is 3.7 × sp. For example, sp = 2 gives 7.4 s, during which s still only
      // reaches 3.7.
      float total = 3.7f * sp;
      float t0 = Time.time;
      bool chimed = false, struck = false;
      var moonAt = new Vector2(0, vh * 0.14f);
      while (true) {
        float u = Mathf.Clamp01((Time.time - t0) / total);
        float s = u * total / sp;                                 // 絶対秒数
        // Night fades in over 0.45 s and cuts to zero at s = 2. That cut falls inside the 1.7–2.1
        // rise of the white flash.
        float on = Mathf.Clamp01(s / 0.45f) * (s < 2f ? 1f : 0f); // 夜へ沈む
        float pre = Mathf.Clamp01((s - 1.5f) / 0.5f);             // 明け始め
        night.color = new Color(Mathf.Lerp(0.03f, 0.35f, pre), Mathf.Lerp(0.04f, 0.3f, pre), Mathf.Lerp(0.16f, 0.45f, pre), 0.82f * on);
        // The squared, clamped sine is zero for half of each roughly 1.1 s cycle. This makes stars
        // wink off rather than dim evenly.
        foreach (var (st, ph) in stars) st.color = new Color(1, 1, 1, on * (1 - pre) * Mathf.Pow(Mathf.Clamp01(Mathf.Sin((s * 0.9f + ph) * Mathf.PI * 2)), 2));
        var pm = EaseOut(Mathf.Clamp01(s / 0.7f));
        // The moon eases up from 0.28 view heights below moonAt to moonAt over 0.7 s. The dial,
        // hand and glow share its position.
        var mp = moonAt + new Vector2(0, -vh * 0.28f * (1f - pm));
        dial.rectTransform.anchoredPosition = hand.rectTransform.anchoredPosition = mp;
        moonGlow.rectTransform.anchoredPosition = moon.rectTransform.anchoredPosition = mp;
        moon.color = new Color(1, 1, 1, on * pm * (1f - 0.85f * pre));
        moonGlow.color = new Color(1f, .97f, .75f, 0.55f * on * pm * (1 - pre));
        // ht runs the clock hand from s = 0.35 to 1.5.
        float ht = Mathf.Clamp01((s - 0.35f) / 1.15f);
        // The clock group fades in between 0.2 and 0.5 and is gone by 1.55, through the last clamp
        // and the (1 − pre) term.
        float hs = on * Mathf.Clamp01((s - 0.2f) / 0.3f) * (1f - pre) * Mathf.Clamp01(1f - (s - 1.4f) / 0.15f);
        dial.color = new Color(1f, .9f, .6f, 0.8f * hs);
        dial.rectTransform.localRotation = Quaternion.Euler(0, 0, -s * 14f);
        hand.color = new Color(1f, .9f, .6f, hs);
        // The angle moves from −120° at ht = 0 to −150° at ht = 1, easing out.
        hand.rectTransform.localRotation = Quaternion.Euler(0, 0, -(120f + 30f * (1f - Mathf.Pow(1f - ht, 2))));
        // Minutes advance in 5-minute steps. For example, ht = 0.5 gives 6 × 5 = 30, shown as "AM
        // 4:30". ht = 1 gives 60, which turns the label gold and makes it pulse as "AM 5:00".
        int rem = Mathf.Min(60, Mathf.FloorToInt(ht * 12f) * 5);
        clock.text = rem >= 60 ? "AM 5:00" : $"AM 4:{rem:00}";
        clock.color = rem >= 60 ? new Color(1f, .85f, .4f, hs) : new Color(1f, 1f, 1f, hs);
        clock.rectTransform.anchoredPosition = mp + new Vector2(0, -330);
        clock.rectTransform.localScale = Vector3.one * (rem >= 60 ? 1.15f + 0.1f * Mathf.Sin(s * 12f) : 1f);
        // struck makes the second chime and shake fire once, when ht first reaches 1 (s ≥ 1.5).
        if (!struck && ht >= 1) { struck = true; SFX.Play("chime", 1f, 1f);
          board.Shake(0.06f, 0.15f); }
        // 竹が退く
        var bu = EaseOut(Mathf.Clamp01(s / 0.5f));
        // The stalks only move on entry, sliding in 0.5 view heights over 0.5 s. bOut fades them
        // out from s = 2.6 to 3.5.
        var bOut = Mathf.Clamp01((s - 2.6f) / 0.9f);
        bambooL.rectTransform.anchoredPosition = new Vector2(-vw * 0.5f + vh * 0.2f - vh * 0.5f * (1f - bu), 0);
        bambooR.rectTransform.anchoredPosition = new Vector2(vw * 0.5f - vh * 0.2f + vh * 0.5f * (1f - bu), 0);
        var bcol = Color.Lerp(new Color(.01f, .03f, .05f), new Color(.3f, .2f, .1f), pre);
        bambooL.color = bambooR.color = new Color(bcol.r, bcol.g, bcol.b, 0.92f * bu * (1 - bOut));
        // 題字
        title.color = new Color(1f, .93f, .7f, Mathf.Clamp01((s - 0.15f) / 0.3f) * (s < 2f ? 1 : Mathf.Clamp01(1f - (s - 2f) / 0.3f)));
        // e2 warms the horizon between 1.2 and 1.9. fade is shared by horizon, rays and motes: it
        // stays at 1 until s = 3, then reaches 0 exactly at the end, 3.7.
        float e2 = Mathf.Clamp01((s - 1.2f) / 0.7f);
        float fade = s < 3f ? 1f : Mathf.Clamp01(1f - (s - 3f) / 0.7f);
        horizon.color = new Color(1f, Mathf.Lerp(0.5f, 0.8f, e2), Mathf.Lerp(0.25f, 0.55f, e2), 0.85f * e2 * fade);
        rays.color = new Color(1f, .9f, .7f, 0.5f * Mathf.Clamp01((s - 1.6f) / 0.5f) * fade);
        rays.rectTransform.localRotation = Quaternion.Euler(0, 0, s * 6f);
        foreach (var (m, x, sp2, ph) in motes) {
          // f wraps from 0 to 1 and maps to a height of ±half the view. The alpha uses sin(f·π),
          // so a mote is invisible at both ends and the wrap cannot be seen. Motes stay hidden
          // before s = 1.8.
          float f = Mathf.Repeat(ph + (s - 1.8f) * sp2, 1f);
          m.rectTransform.anchoredPosition = new Vector2(x + Mathf.Sin(s * 2f + ph * 9f) * 20f, (f - .5f) * vh);
          m.color = new Color(1f, .92f, .6f, (s < 1.8f ? 0 : 0.9f) * Mathf.Sin(f * Mathf.PI) * fade);
        }
        // z counts from the text reveal at 1.55. Over its first 0.4 s the banner fades in and
        // scales from 0.85 to 1. After that it grows 4% per second, and it fades out from 3.2 to
        // 3.6.
        var z = s - 1.55f;
        tcg.alpha = Mathf.Clamp01(z / 0.4f) * (s < 3.2f ? 1f : Mathf.Clamp01(1f - (s - 3.2f) / 0.4f));
        textRT.localScale = Vector3.one * (z < 0.4f ? Mathf.Lerp(0.85f, 1f, EaseOut(Mathf.Clamp01(z / 0.4f))) : 1f + (z - 0.4f) * 0.04f);
        float pulse = 0.75f + 0.25f * Mathf.Sin(s * 7f);
        halo.color = new Color(gold.r, gold.g, gold.b, 0.6f * pulse * tcg.alpha);
        // Only the outermost outline pulses. The inner two keep their set colours.
        ol.effectColor = new Color(gold.r, gold.g, gold.b, 0.25f * pulse);
        // The flash is 0 until 1.7, eases up to full by 2.1, holds until 2.4, then eases out to 0
        // by 3.6.
        fcg.alpha = s < 1.7f ? 0f : s < 2.1f ? EaseIn((s - 1.7f) / 0.4f) : s < 2.4f ? 1f : 1f - EaseOut(Mathf.Clamp01((s - 2.4f) / 1.2f));
        // chimed makes this fire once, while the flash is rising, so the board.Day change is
        // hidden under white.
        if (!chimed && s >= 1.7f) { chimed = true; SFX.Play("heal", 1f, 1f); board.Day = 1f; }
        // The loop breaks only after a frame has been drawn with u = 1, so the final state at s =
        // 3.7, with layers at zero alpha, is applied before teardown.
        if (u >= 1f) break;
        yield return null;
      }
      Destroy(root.gameObject);
      Destroy(flashRT.gameObject);
    }

    /// <summary>
    /// Runs the Graze effect on the given card with a made-up Leave event tagged "graze", at the
    /// current Speed.
    /// </summary>
    public void TestGraze(Card c) { StartCoroutine(Graze(new GameEvent { Kind = Ev.Leave, C = c, Text = "graze" }, this.Speed)); }

    /// <summary>
    /// The outer camera-facing soft quad gets the colour at 0.95 alpha. Its child is a white core
    /// at half size, offset slightly along local z from the outer quad. Returning the outer object
    /// means destroying it also takes the core.
    /// </summary>
    GameObject Bullet(Vector3 pos, Color col, float size) {
      var o = Fx.Quad(fxRoot, pos, FaceCam, Vector3.one * size, Assets3D.Soft, new Color(col.r, col.g, col.b, 0.95f), true);
      var core = Fx.Quad(o.transform, pos, FaceCam, Vector3.one, Assets3D.Soft, Color.white, true);
      core.transform.localPosition = new Vector3(0, 0, -0.01f);
      core.transform.localScale = Vector3.one * 0.5f;
      return o;
    }
    /// <summary>
    /// Loops over a copy of top.Under. When toHand is set, each card gets a 60-second hand
    /// reservation before the view check: HandHold and JustShown for the local player's cards,
    /// board.HandArrive for the others. Cards with no view object are skipped but still keep that
    /// reservation. The rest are marked Dying and snapshotted.
    /// </summary>
    List<UnderFollow> TakeUnder(Card top, bool toHand) {
      var us = new List<UnderFollow>();
      foreach (var q in top.Under.ToList()) {
        if (toHand) {
          if (q.Owner == gs.Me) { gs.HandHold[q] = Time.time + 60f; gs.JustShown[q] = Time.time + 60f; }
          else board.HandArrive[q] = Time.time + 60f;
        }
        var o = board.Obj(q);
        if (o == null || o.T == null) continue;
        o.Dying = true;
        us.Add(new UnderFollow { C = q, O = o, P = o.T.position, S = o.T.localScale, R = o.T.rotation,
          U = (o.UnitHolder != null ? o.UnitHolder.localScale : Vector3.one) });
      }
      return us;
    }
    /// <summary>
    /// p0, r0 and s0 must be the top card's world position, rotation and x scale at the moment
    /// TakeUnder ran. Each follower's snapshot offset is rotated by the top's rotation change and
    /// scaled by its x-scale ratio. For example, if the top shrank from 1 to 0.5, offsets and
    /// scales are halved. A zero s0.x falls back to a ratio of 1. The unit holder's scale ratio is
    /// clamped to at most 1, and FlashRed is cleared on every call.
    /// </summary>
    static void FollowTop(List<UnderFollow> us, CardObj top, Vector3 p0, Quaternion r0, Vector3 s0) {
      if (us == null || top == null || top.T == null) return;
      var dr = top.T.rotation * Quaternion.Inverse(r0);
      var fScale = s0.x != 0 ? top.T.localScale.x / s0.x : 1f;
      foreach (var f in us) {
        if (f.O == null || f.O.T == null) continue;
        f.O.T.position = top.T.position + dr * (f.P - p0) * fScale;
        f.O.T.rotation = dr * f.R;
        f.O.T.localScale = f.S * fScale;
        if (f.O.UnitHolder != null) f.O.UnitHolder.localScale = f.U * Mathf.Clamp01(fScale);
        f.O.FlashRed = 0;
      }
    }

    // ---------- 宣言中カード：3D 魔法陣 ----------

    public Card DeclareShown => declCircle != null ? declCard : null;

    /// <summary>
    /// On a card change, the old quads are destroyed and the card and start time are recorded. For
    /// a non-null card, a line, a glow and a circle quad are created lying flat, with the sound
    /// played once. Passing the same card again only repositions. Passing null clears everything.
    /// </summary>
    void DeclareUpdate(Card c) {
      if (c != declCard) {
        if (declCircle != null) { Destroy(declCircle); Destroy(declGlow); Destroy(declLine);
          declCircle = declGlow = declLine = null; }
        declCard = c;
        declAt = Time.time;
        if (c != null) {
          var baseCol = SideCol(c.Owner);
          declLine = Fx.Quad(fxRoot, Vector3.zero, Quaternion.Euler(90, 0, 0), Vector3.zero, Assets3D.MagicCircle, Color.Lerp(baseCol, Color.black, 0.15f), false);
          declGlow = Fx.Quad(fxRoot, Vector3.zero, Quaternion.Euler(90, 0, 0), Vector3.zero, Assets3D.Soft, new Color(baseCol.r, baseCol.g, baseCol.b, 0.4f), true);
          declCircle = Fx.Quad(fxRoot, Vector3.zero, Quaternion.Euler(90, 0, 0), Vector3.zero, Assets3D.MagicCircle, baseCol, true);
          SFX.Play("activate", 0.5f, 1.2f);
        }
      }
      if (declCircle == null || c == null) return;
      var o = board.Obj(c);
      // Hiding, rather than destroying, keeps the grow-in timer running while the card's object is
      // missing or inactive.
      bool show = o != null && o.Root != null && o.Root.activeInHierarchy;
      declCircle.SetActive(show);
      declGlow.SetActive(show);
      declLine.SetActive(show);
      if (!show) return;
      var p = o.T.position;
      // Projected to the floor. The three layers sit at 0.025, 0.03 and 0.035 above it, so they
      // never share a depth.
      p.y = 0;
      float grow = Time.time - declAt;
      // Scale grows from 0 toward 2.6 over 0.35 s. After that the clamp holds the ease input at 1
      // and only the ±4% breathing remains.
      float sc = 2.6f * EaseOut(Mathf.Clamp01(grow / 0.35f)) * (1f + 0.04f * Mathf.Sin(Time.time * 4f));
      var a = 0.75f + 0.25f * Mathf.Sin(Time.time * 5f);
      var rot = Quaternion.Euler(90f, Time.time * 70f, 0);
      var col = SideCol(c.Owner);
      declLine.transform.position = p + Vector3.up * 0.025f;
      declLine.transform.rotation = rot;
      declLine.transform.localScale = new Vector3(sc, sc, 1);
      declGlow.transform.position = p + Vector3.up * 0.03f;
      declGlow.transform.localScale = new Vector3(sc * 0.95f, sc * 0.95f, 1);
      declCircle.transform.position = p + Vector3.up * 0.035f;
      declCircle.transform.rotation = rot;
      declCircle.transform.localScale = new Vector3(sc, sc, 1);
      // a swings between 0.5 and 1 at 5 rad/s. The colour is reread from SideCol on each call, and
      // the glow and line take fixed fractions of a.
      Fx.Tint(declCircle, new Color(col.r, col.g, col.b, a));
      Fx.Tint(declGlow, new Color(col.r, col.g, col.b, 0.35f * a));
      Fx.Tint(declLine, new Color(col.r * 0.85f, col.g * 0.85f, col.b * 0.85f, 0.4f * a));
    }
  }
}
