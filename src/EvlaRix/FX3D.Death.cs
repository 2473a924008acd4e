// EvlaRix v3 演出レイヤー - 全カードを3D化し、召喚・攻撃・溜め・イベント等の演出を3Dで再構成
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
  public partial class FX3D : MonoBehaviour
  {
    // 食らいボム演出
    IEnumerator Trigger(GameEvent e, float dur)
    {
      // The gold tint is shared by every element. The glow and circle start at alpha 0 and fade in
      // during the first phase, while the card image is opaque from the start.
      Color gold = new Color(1f, 0.85f, 0.2f);
      Flash(new Color(1f, 0.95f, 0.5f, .45f), .35f);
      Vector2 at = ViewCenter() + new Vector2(0, 30);
      RectTransform root = NewNode("trigger");
      root.sizeDelta = new Vector2(10, 10);
      root.localPosition = at;
      RawImage glow = RawUI(root, Assets3D.Soft, new Vector2(760, 760), new Color(gold.r, gold.g, gold.b, 0));
      RawImage circle = RawUI(root, Assets3D.MagicCircle, new Vector2(620, 620), new Color(gold.r, gold.g, gold.b, 0));
      RawImage card = RawUI(root, Assets3D.CardFace(e.C.Def), new Vector2(260, 363), Color.white);
      U.Outline(card.gameObject, gold, 5f);
      Text lt = U.Label(root, "食らいボム！", 88, gold, TextAnchor.MiddleCenter, false, 8);
      lt.font = CardArt.Mincho; lt.fontStyle = FontStyle.Bold; U.Outline(lt.gameObject, new Color(.4f, .1f, 0, .95f), 5f);
      ((RectTransform)lt.transform).sizeDelta = new Vector2(800, 120);
      ((RectTransform)lt.transform).anchoredPosition = new Vector2(0, 250);
      // The final phase fades the card, circle, glow and label at once through this CanvasGroup,
      // so it relies on NewNode having put one on root.
      CanvasGroup cg = root.GetComponent<CanvasGroup>();
      // The three tweens split dur into 30%, 50% and 20%: entrance, hold, fade. With b =
      // EaseOut(k), the card grows from 0.3 to 1 while untwisting from 25 degrees. The label
      // shrinks from 2.2x (1 + 1.2) to 1x.
      yield return Tween(dur * .3f, k =>
      {
        float b = EaseOut(k);
        card.transform.localScale = Vector3.one * Mathf.Lerp(.3f, 1f, b);
        card.transform.localRotation = Quaternion.Euler(0, 0, 25 * (1 - b));
        glow.color = new Color(gold.r, gold.g, gold.b, .7f * k);
        circle.color = new Color(gold.r, gold.g, gold.b, k);
        circle.transform.localScale = Vector3.one * b;
        lt.transform.localScale = Vector3.one * (1f + 1.2f * (1 - b));
      });
      yield return Tween(dur * .5f, k =>
      {
        // Over the hold, the circle turns 120 degrees and the glow pulses ±8% through two full
        // sine cycles (k·π·4).
        circle.transform.localRotation = Quaternion.Euler(0, 0, 120 * k);
        glow.transform.localScale = Vector3.one * (1f + .08f * Mathf.Sin(k * Mathf.PI * 4));
      });
      yield return Tween(dur * .2f, k => cg.alpha = 1 - k);
      // Destroying root also removes the glow, circle, card and label, since all are parented to
      // it.
      Destroy(root.gameObject);
    }

    // ブロック演出
    IEnumerator Block(GameEvent e, float dur)
    {
      SFX.Play("impact", .7f, 1.5f);
      SFX.Play("block", .9f, 1.0f);
      CardObj co = board.Obj(e.C);
      Color blue = new Color(.4f, .75f, 1f);
      // When e.C has no object on the board, every effect centres on the player point of e.P
      // instead.
      Vector3 at = co != null ? board.FocusPoint(e.C) : board.PlayerPoint(e.P);
      StartCoroutine(Circle(new Vector3(at.x, .02f, at.z), blue, 3.2f, dur, 200));
      StartCoroutine(Shock(at, Color.Lerp(blue, Color.white, .5f), 3f, .35f));
      // The barrier is pushed 0.7 units from at toward the target, on the horizontal plane only
      // because d.y is zeroed. For a target 2 units east it sits 0.7 east. A target closer than
      // 0.1 units (sqrMagnitude .01) keeps bp = at, so a near-zero vector is never normalized.
      Vector3 bp = at;
      if (e.Target is Card tg && board.Obj(tg) != null)
      {
        Vector3 d = board.FocusPoint(tg) - at; d.y = 0f;
        if (d.sqrMagnitude > .01f) bp = at + d.normalized * .7f;
      }
      StartCoroutine(Barrier(bp + Vector3.up * .2f, blue, 3.4f, dur * 1.25f));
      Sparks(bp, Color.Lerp(blue, Color.white, .5f), 22, 8f, 1.5f, false, .45f);
      // The ring, shock and barrier coroutines run on their own, so leaving early here does not
      // cut them short.
      if (co == null) yield break;
      // The unit bobs up by sin(kπ)·0.35 and peaks mid-tween. The explicit reset afterwards
      // guarantees the offset ends at zero.
      yield return Tween(dur, k => co.UnitOffset = new Vector3(0, Mathf.Sin(k * Mathf.PI) * .35f, 0));
      co.UnitOffset = Vector3.zero;
    }

    // ライフ回復演出
    IEnumerator Life(GameEvent e)
    {
      SFX.Play("heal", .8f);
      Vector3 at = board.PlayerPoint(e.P);
      Fx.Particles(fxRoot, at + Vector3.down * .5f, new Color(.4f, 1f, .5f), Assets3D.Star, 40, 1.2f,
        .25f, 1.5f, false, 0f, null, 1.2f, -.8f, Color.white);
      Flash(new Color(.3f, 1f, .5f, .15f), .4f);
      // The popup appears only when a screen point exists. That point is converted into ui's local
      // space with a null camera, then offset 90 right and 30 up.
      Vector2? lp = gs.LifePoint(e.P);
      if (lp != null)
      {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(ui, lp.Value, null, out Vector2 local);
        Popup($"+{e.N}", new Color(.4f, 1f, .5f), local + new Vector2(90, 30), 64);
      }
      // Everything above is started without waiting, so this coroutine finishes on its first step.
      yield break;
    }

    // 再生演出
    IEnumerator Regen(GameEvent e, float dur)
    {
      CardObj co = board.Obj(e.C);
      if (co == null) yield break;
      // The side colour returned here is discarded.
      SideCol(e.C.Owner);
      // The timing adds up to dur: 35% of red flash with a jitter of up to 0.08, a shatter burst,
      // a 15% pause, a heal pillar, then 50% fading the red back out.
      yield return Tween(dur * .35f, k => { co.FlashRed = k; co.UnitOffset = Random.insideUnitSphere * .08f * k; });
      SFX.Play("shatter", .8f);
      Vector3 p3 = co.T.position;
      Fx.Particles(fxRoot, p3 + Vector3.up * .4f, new Color(1f, .4f, .3f), Assets3D.Star, 30, .6f, .2f, 3f,
        false, 0f, null, .5f, 1f, null, true, .5f, false);
      yield return new WaitForSeconds(dur * .15f);
      SFX.Play("heal", .9f, 1.1f);
      StartCoroutine(Pillar(p3, new Color(1f, .95f, .75f), 3.5f, dur * .5f));
      Fx.Particles(fxRoot, p3 + Vector3.up * .2f, new Color(.7f, 1f, .7f), Assets3D.Star, 26, .9f, .2f, 1.8f,
        false, 0f, null, .5f, -.5f);
      // The offset is cleared on every frame of the recovery, and FlashRed is forced to 0
      // afterwards as the final value.
      yield return Tween(dur * .5f, k => { co.FlashRed = 1f - k; co.UnitOffset = Vector3.zero; });
      co.FlashRed = 0f;
    }

    // 死亡演出
    IEnumerator Shatter(GameEvent e, float dur)
    {
      CardObj co = board.Obj(e.C);
      if (co == null) yield break;
      co.Dying = true;
      Color col = SideCol(e.C.Owner);
      // The position is captured before the jitter moves the unit, and it later anchors the
      // ground-level effects.
      Vector3 cardPos = co.T.position;
      yield return Tween(dur * .25f, k => { co.FlashRed = k; co.UnitOffset = Random.insideUnitSphere * .06f * k; });
      SFX.Play("destroy", .8f);
      board.Shake(.15f, .25f);
      // The bursts centre on the unit's focus point when a unit holder exists, otherwise on the
      // card position.
      Vector3 at = co.UnitHolder != null ? board.FocusPoint(e.C) : cardPos;
      StartCoroutine(Shock(at, new Color(1f, .5f, .4f), 4f, .4f));
      Fx.Particles(fxRoot, at, new Color(.5f, .2f, .8f), Assets3D.Soft, 40, .9f, .7f, 3.5f,
        false, 0f, null, .4f, 0f, col, true, .5f, false);
      // 火花
      Fx.Particles(fxRoot, at, Color.white, Assets3D.Star, 40, .7f, .25f, 6f, false, 0f, null, .3f, .8f, col, true, .5f, false);
      Sparks(at, Color.Lerp(col, Color.white, .4f), 34, 10f, 1.5f, false, .45f);
      Fx.Particles(fxRoot, at, new Color(.16f, .1f, .22f, .5f), Assets3D.Soft, 14, 1.3f, 1.4f, 1.2f,
        false, 0f, null, .4f, -.3f, null, false, .5f, false);
      // 地面に残るエフェクト
      Fx.Particles(fxRoot, new Vector3(cardPos.x, .1f, cardPos.z), new Color(1f, .6f, .3f), Assets3D.Star, 18,
        1.6f, .15f, 1.1f, false, 0f, null, .6f, -.4f, col);
      StartCoroutine(Shock(new Vector3(cardPos.x, 0f, cardPos.z), Color.Lerp(col, Color.white, .3f), 4.2f,
        .5f, true, new Color(.3f, .1f, .4f, .4f)));
      StartCoroutine(Slash(at, new Color(1f, .55f, .45f), 3.6f, Random.Range(-35f, 35f), .26f));
      // The wisp to the grave runs only for an owned card and lasts at least 0.45 s.
      if (e.C.Owner != null)
        StartCoroutine(Wisp(at, board.GravePos(e.C.Owner), Color.Lerp(col, new Color(.7f, .5f, 1f), .5f),
          Mathf.Max(.45f, dur * .7f), 1.3f, .34f));

      var shards = new List<(Transform t, Vector3 v, Vector3 w)>();
      Texture tex;
      Rect uv;
      float w, h;
      Quaternion rot;
      Vector3 center;
      // With a unit holder, the shards use the portrait art and its UV rect when available,
      // otherwise the full card face. Both w and h are scaled by the holder's x scale. The centre
      // is lifted by h/2 along the holder's rotated up axis.
      if (co.UnitHolder != null)
      {
        Assets3D.UnitArt art = string.IsNullOrEmpty(e.C.Def.Portrait) ? null : Assets3D.Unit(e.C.Def.Portrait);
        tex = art != null ? art.Tex : Assets3D.CardFace(e.C);
        uv = art != null ? art.UV : new Rect(0, 0, 1, 1);
        w = co.UnitW * co.UnitHolder.localScale.x; h = co.UnitH * co.UnitHolder.localScale.x;
        rot = co.UnitHolder.rotation; center = co.UnitHolder.position + rot * new Vector3(0, h / 2, 0);
        // The real unit and its shadow are hidden so that only the shards remain visible.
        co.UnitHolder.gameObject.SetActive(false);
        if (co.Shadow != null) co.Shadow.gameObject.SetActive(false);
      }
      else
      {
        tex = Assets3D.CardFace(e.C);
        uv = new Rect(0, 0, 1, 1);
        w = Board3D.CardSize.x * co.T.localScale.x; h = Board3D.CardSize.y * co.T.localScale.x;
        rot = co.T.rotation; center = co.T.position;
      }
      co.Root.SetActive(false);
      // The grid is 4 by 5, giving 20 shards, and each takes one UV cell. For full UVs, i=1, j=2
      // gives rect (.25, .4, .25, .2) and off (-.125, 0, 0). Velocity pushes outward in proportion
      // to off, adds 2.5 upward and -2 along local z, plus up to 1.5 of randomness. Spin is up to
      // 540 degrees per second.
      int cx = 4, cy = 5;
      for (int j = 0; j < cy; j++) for (int i = 0; i < cx; i++)
        {
          Rect r = new Rect(uv.x + uv.width * i / cx, uv.y + uv.height * j / cy, uv.width / cx, uv.height / cy);
          var piece = Assets3D.QuadObj("shard", fxRoot, Assets3D.UnitMat, r);
          Assets3D.SetTex(piece.GetComponent<MeshRenderer>(), tex, Color.white);
          Vector3 off = new Vector3((i + .5f) / cx - .5f, (j + .5f) / cy - .5f, 0);
          piece.transform.position = center + rot * new Vector3(off.x * w, off.y * h, 0);
          piece.transform.rotation = rot; piece.transform.localScale = new Vector3(w / cx, h / cy, 1);
          Vector3 vel = rot * new Vector3(off.x * 6f, off.y * 4f + 2.5f, -2f) + Random.insideUnitSphere * 1.5f;
          shards.Add((piece.transform, vel, Random.insideUnitSphere * 540f));
        }
      // The shards fly for 0.75·dur + 0.25 s; dur 1 gives 1 s. Gravity is 9 units/s². As p rises,
      // alpha falls to 0 and green and blue drop to 0.5, leaving a red tint.
      float rest = dur * .75f + .25f, t0 = Time.time;
      while (Time.time - t0 < rest)
      {
        float p = (Time.time - t0) / rest, dt = Time.deltaTime;
        for (int i = 0; i < shards.Count; i++)
        {
          // The tuple is a value copy, so the updated velocity must be written back to shards[i]
          // before moving.
          var s = shards[i]; if (s.t == null) continue;
          s.v += Vector3.down * 9f * dt; shards[i] = s;
          s.t.position += s.v * dt; s.t.rotation *= Quaternion.Euler(s.w * dt);
          Assets3D.SetTex(s.t.GetComponent<MeshRenderer>(), null, new Color(1, 1 - p * .5f, 1 - p * .5f, 1 - p));
        }
        yield return null;
      }
      foreach (var s in shards) if (s.t != null) Destroy(s.t.gameObject);
      // The card is removed from the board only after every shard is destroyed.
      board.Remove(e.C);
    }

    // リボンのテクスチャ（手続き生成）
    static Texture2D RibbonTex
    {
      get
      {
        // The texture is built once and cached in the static field. The field is assigned before
        // the pixels are filled.
        if (ribbonTex != null) return ribbonTex;
        Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, true);
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear;
        ribbonTex = t;
        var px = new Color[128 * 128];
        Color red = new Color(.86f, .06f, .14f), dark = new Color(.45f, .01f, .06f), hl = new Color(1f, .45f, .5f);
        // リボン（両側の帯＋両側の輪＋結び目）を距離場で描く
        float Ell(Vector2 x, Vector2 c0, Vector2 y, float ang)
        {
          Vector2 z = x - c0; float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
          z = new Vector2(z.x * c + z.y * s, -z.x * s + z.y * c);
          // Ell rotates z into the ellipse's frame and returns the normalized distance: below 1
          // inside, 1 on the edge. The argument y holds the semi-axes.
          return (z.x * z.x) / (y.x * y.x) + (z.y * z.y) / (y.y * y.y);
        }
        for (int py = 0; py < 128; py++) for (int px_ = 0; px_ < 128; px_++)
          {
            // Each pixel is mapped to [-1, 1] on both axes, so px_ = 127 gives 1. SetPixels fills
            // from the bottom row, so positive y is up.
            Vector2 p = new Vector2(px_ / 127f * 2 - 1, py / 127f * 2 - 1);
            Color c = new Color(0, 0, 0, 0);
            // Each tail runs from the origin to (±0.48, -0.85) and widens from 0.10 to 0.17, with
            // a 0.035 dark rim. Past u = 0.92 a V-notch is cut; at u = 1 its half-width is 0.176.
            foreach (float s in new[] { -1f, 1f })
            {
              Vector2 a = new Vector2(0, 0), b = new Vector2(s * .48f, -.85f);
              Vector2 ab = b - a;
              float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
              float hw = Mathf.Lerp(.10f, .17f, u);
              float d = (p - (a + ab * u)).magnitude;
              if (d < hw && !(u > .92f && Mathf.Abs(p.x - b.x) < (u - .92f) * 2.2f))
                c = d > hw - .035f ? dark : red;
            }
            // The loops are drawn after the tails and overwrite them. The rim beyond 0.82 is dark,
            // the inner ellipse is a darker hole, and the rest brightens toward hl as d0 falls
            // below 0.7.
            foreach (float s in new[] { -1f, 1f })
            {
              float d0 = Ell(p, new Vector2(s * .45f, .16f), new Vector2(.44f, .27f), s * .35f);
              if (d0 < 1f)
              {
                float d1 = Ell(p, new Vector2(s * .47f, .17f), new Vector2(.24f, .11f), s * .35f);
                c = d0 > .82f ? dark : d1 < 1f ? Color.Lerp(dark, red, .35f)
                  : Color.Lerp(red, hl, Mathf.Clamp01(.7f - d0) * .8f);
              }
            }
            // The knot is drawn last so it sits on top, with a dark rim where d2 exceeds 0.7.
            float d2 = Ell(p, new Vector2(0, .08f), new Vector2(.15f, .17f), 0);
            if (d2 < 1f) c = d2 > .7f ? dark : Color.Lerp(red, hl, .25f);
            px[py * 128 + px_] = c;
          }
        // Apply also rebuilds the mipmaps requested in the constructor.
        ribbonTex.SetPixels(px); ribbonTex.Apply();
        return ribbonTex;
      }
    }

    // 退場演出
    IEnumerator Leave(GameEvent e, float dur)
    {
      CardObj co = board.Obj(e.C); if (co == null) yield break;
      SFX.Play("swoosh", .7f, 1.2f);
      co.Dying = true;
      Vector3 p0 = co.T.position;
      Fx.Particles(fxRoot, p0, new Color(.7f, .85f, 1f), Assets3D.Star, 25, .7f, .2f, 2f, false, 0f, null, .5f, -1);
      // The card rises 3 units on EaseIn and shrinks to 20% of its size. A unit holder is lifted
      // by the same amount through UnitOffset.
      yield return Tween(dur, k =>
      {
        co.T.position = p0 + Vector3.up * 3f * EaseIn(k);
        co.T.localScale = Vector3.one * (1f - .8f * k);
        if (co.UnitHolder != null) co.UnitOffset = Vector3.up * 3f * EaseIn(k);
      });
      board.Remove(e.C);
    }

    // 水の Transparent キュー(3000)より後(3600)に描くマテリアル設定
    static GameObject WaterTop(GameObject go)
    {
      // Reading .material gives this renderer its own material instance, so other objects sharing
      // the material keep their queue. A null object passes through unchanged.
      Renderer rr = go != null ? go.GetComponent<Renderer>() : null;
      if (rr != null) rr.material.renderQueue = 3600;
      return go;
    }
    static void WaterTop(ParticleSystem ps)
    {
      ParticleSystemRenderer rr = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
      if (rr != null) rr.material.renderQueue = 3600;
    }

    /// <summary>カード群とその下にあるカードを重複なしで含むリストを返す</summary>
    static List<Card> WithUnder(GameEvent e)
    {
      // Uses e.Cards when it is non-empty, otherwise just e.C. Each card is followed by its Under
      // cards, and nulls and repeats are skipped. A card already added through another card's
      // Under list is not expanded: Cards [A, B] with A.Under [B, C] gives [A, B, C], and B's own
      // Under list is never visited.
      List<Card> cards = e.Cards != null && e.Cards.Count > 0 ? e.Cards.ToList() : new List<Card> { e.C };
      List<Card> all = new List<Card>();
      foreach (Card c in cards)
      {
        if (c == null || all.Contains(c)) continue;
        all.Add(c);
        foreach (Card u in c.Under.ToList()) if (!all.Contains(u)) all.Add(u);
      }
      return all;
    }
  }
}
