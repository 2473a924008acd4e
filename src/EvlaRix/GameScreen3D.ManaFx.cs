/*
 * Drives the mana and charge effects of the 3D game screen and the screen-space tests used when a
 * card is dropped. Recover entries are queued per player with a start time, and the dirty flag
 * asks for a redraw so orbs can be animated from one count to another; StartRecover, TurnOrb and
 * ChargeShow all feed that queue. TurnOrb flies a spinning orb from the master slot to the avatar,
 * then clears the in-flight state and marks the master as shown, which MasterUsable reads. Cards
 * being charged stay in a time-stamped set until ChargeShow releases them or HeldNow drops them
 * after four seconds. In auto-test mode, some effects schedule screenshots, guarded by a name set
 * so each is requested only once.
 */
namespace EvlaRix
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;
	using Melranex;

	public partial class GameScreen3D : MonoBehaviour
	{
		/// <summary>
		/// The master is usable once it is ready and either not in flight or its flight has already
		/// been shown, so a finished TurnOrb unlocks it even if the flight record remains.
		/// </summary>
		bool MasterUsable(Player p)
		{
			bool f;
			lock (recoverLock) { f = masterFlying.Contains(p); }
			return p.MasterReady && (!f || shownMaster.Contains(p));
		}

		/// <summary>
		/// Each entry keeps the count range and its start time; the per-player list is created on
		/// first use. Callers also pass the pair (-1, 0).
		/// </summary>
		void AddRecover(Player p, int from, int to)
		{
			if (!recovers.TryGetValue(p, out var l)) recovers[p] = l = new();
			l.Add((from, to, Time.time));
			dirty = true;
		}

		void StartRecover(GameEvent e)
		{
			var p = e.P;
			int before;
			var av = p == me ? myAv : cpuAv;
			lock (g.Sync) before = PlateMana(p, HeldNow()).Count; // 演出中はチャージへ向かうカードもマナの山に見えているので、その分を戻すエフェクトの起点から差し引く
			lock (recoverLock) recoverPending.Remove(p);
			lock (g.Sync) SortOrbs(p);
			// The range ends at the pre-event count. For example, before 5 and N 2 gives 3 to 5,
			// while before 1 and N 3 is clamped to 0 to 1.
			if (e.N > 0) AddRecover(p, Mathf.Max(0, before - e.N), before);
			dirty = true;
			if (av != null) av.Aura(p == me ? new Color(.45f, .75f, 1f) : new Color(1f, .5f, .55f));
			if (app.AutoTest && p == me && e.N > 0 && autoShotNames.Add("recover")) StartCoroutine(ShotLater(.25f, "09_orbRevive"));
		}

		IEnumerator TurnOrb(GameEvent e)
		{
			// Only the first of these events (N == 1) queues a recover entry at the end.
			var p = e.P; bool first = e.N == 1;
			if (app.AutoTest && p == me && autoShotNames.Add("turnOrb")) StartCoroutine(ShotLater(1.0f, "09_turnOrb"));
			// Every wait and phase below is scaled by the effect speed, or by 1 when there is no
			// fx.
			float Sp = fx != null ? fx.Speed : 1f;
			yield return new WaitForSeconds(.1f * Sp);
			Card d;
			// Uses the master-zone card from mana, or else the master card while it is a ghost;
			// with no card the flight is skipped, but the state updates after it still run.
			lock (g.Sync) d = p.Mana.FirstOrDefault(c => c.InMasterZone) ?? (p.MasterGhost ? p.MasterCard : null);
			var av = p == me ? myAv : cpuAv;
			if (d != null && av != null && board != null && board.Cam != null)
			{
				Vector2 from = board.Cam.WorldToScreenPoint(board.MasterPos(p) + Vector3.up * .3f);
				Vector2 to = ScreenCenter((RectTransform)av.transform) ?? from;
				RectTransformUtility.ScreenPointToLocalPointInRectangle(center, from, null, out var fp);
				RectTransformUtility.ScreenPointToLocalPointInRectangle(center, to, null, out var tp);
				var col = CardArt.CivColor(d.Def.Civ);
				var root = U.Rect("turnOrb", center);
				root.anchorMin = root.anchorMax = new Vector2(.5f, .5f);
				root.sizeDelta = new Vector2(60, 60);
				root.localPosition = fp;
				var gc = Color.Lerp(col, Color.white, .5f);
				var glow = MD.Raw(root, MD.Radial, new Color(gc.r, gc.g, gc.b, .85f), "glow");
				glow.raycastTarget = false; glow.rectTransform.sizeDelta = new Vector2(170, 170);
				var ball = MD.Raw(root, MD.YinYang(col), Color.white, "ball");
				ball.raycastTarget = false; ball.rectTransform.sizeDelta = new Vector2(62, 62);
				var auraSe = SFX.PlayHandle("aura", .7f, 0f);
				float t0 = Time.time, rise = 1.0f * Sp;
				while (Time.time - t0 < rise)
				{
					float k = (Time.time - t0) / rise;
					// Cubic ease-out: at k = 0.5 this is 0.875, so most of the 150 px rise happens
					// early.
					float ke = 1 - (1 - k) * (1 - k) * (1 - k);
					// Scale reaches 1.1 when k = 0.4, because k * 2.5 is then clamped to 1.
					root.localScale = Vector3.one * Mathf.Lerp(.1f, 1.1f, Mathf.Clamp01(k * 2.5f));
					root.localPosition = fp + new Vector2(0, 150f * ke + Mathf.Sin(k * Mathf.PI * 2) * 3);
					ball.rectTransform.localRotation = Quaternion.Euler(0, 0, Time.time * 360);
					glow.rectTransform.localScale = Vector3.one * (1 + .15f * Mathf.Sin(Time.time * 20) * k);
					yield return null;
				}
				var lp = fp + new Vector2(0, 150f);
				t0 = Time.time;
				// A short swell from 1.1 to 1.22 before the dash.
				while (Time.time - t0 < .16f * Sp)
				{
					root.localScale = Vector3.one * (1.1f + .12f * (Time.time - t0) / (.16f * Sp));
					ball.rectTransform.localRotation = Quaternion.Euler(0, 0, Time.time * 360);
					yield return null;
				}
				t0 = Time.time; float dash = .35f * Sp;
				var prev = lp;
				while (Time.time - t0 < dash)
				{
					float k = (Time.time - t0) / dash;
					// Cubic ease-in, with a sine arc that lifts the path up to 40 px at its
					// midpoint.
					float ke = k * k * k;
					var p2 = Vector2.Lerp(lp, tp, ke) + new Vector2(0, Mathf.Sin(ke * Mathf.PI) * 40);
					root.localPosition = p2;
					root.localScale = new Vector3(Mathf.Lerp(1.22f, .8f, k), Mathf.Lerp(1.22f, .8f, k), 1);
					if ((p2 - prev).sqrMagnitude > 400) // 一定の距離ごとにだけ残像を置く
					{
						var trail = MD.Raw(center, MD.Radial, new Color(gc.r, gc.g, gc.b, .7f), "trail");
						trail.raycastTarget = false;
						trail.rectTransform.anchorMin = trail.rectTransform.anchorMax = new Vector2(.5f, .5f);
						trail.rectTransform.sizeDelta = new Vector2(90, 90);
						trail.rectTransform.localPosition = p2;
						// Inserting at the orb's sibling index puts the trail just before the orb,
						// so it draws behind it. The 400 threshold means one trail per 20 px
						// moved.
						trail.transform.SetSiblingIndex(root.GetSiblingIndex());
						StartCoroutine(FadeOut(trail, .3f));
						prev = p2;
					}
					ball.rectTransform.localRotation = Quaternion.Euler(0, 0, Time.time * 360);
					yield return null;
				}
				Destroy(root.gameObject);
				SFX.FadeOut(auraSe, .35f);
				SFX.Play("charge", .6f, 1f);
				av.Aura(Color.Lerp(col, new Color(1f, .9f, .5f), .35f));
			}
			// Runs whether or not the orb was drawn, so the master always leaves the in-flight
			// state.
			MasterInFlight(p, false);
			shownMaster.Add(p);
			if (first) AddRecover(p, -1, 0);
			dirty = true;
			// Flags a second redraw 1.2 s later.
			yield return new WaitForSeconds(1.2f);
			dirty = true;
		}

		/// <summary>
		/// Fades alpha to zero and shrinks the image to half size; if the image is destroyed
		/// elsewhere, the loop stops and nothing more is touched.
		/// </summary>
		IEnumerator FadeOut(RawImage r, float sec)
		{
			float t0 = Time.time; var c0 = r.color;
			while (r != null && Time.time - t0 < sec)
			{
				float k = (Time.time - t0) / sec;
				r.color = new Color(c0.r, c0.g, c0.b, c0.a * (1 - k));
				r.rectTransform.localScale = Vector3.one * (1 - .5f * k);
				yield return null;
			}
			if (r != null) Destroy(r.gameObject);
		}

		/// <summary>
		/// Screen point of the rect's center, with a null camera as on an overlay canvas; null when
		/// there is no rect.
		/// </summary>
		static Vector2? ScreenCenter(RectTransform rt) => rt == null ? null
			: RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center)) as Vector2?;

		/// <summary>
		/// Union of the avatar and plate screen boxes; a missing or inactive piece is skipped, and
		/// the result is null only when both are.
		/// </summary>
		Rect? ManaRect(Player p)
		{
			static Rect? Of(RectTransform rt)
			{
				if (rt == null || !rt.gameObject.activeInHierarchy) return null;
				var c = new Vector3[4]; rt.GetWorldCorners(c);
				// GetWorldCorners fills bottom-left at index 0 and top-right at index 2.
				return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
			}
			var a = Of(p == me ? (myAv != null ? (RectTransform)myAv.transform : null) : (cpuAv != null ? (RectTransform)cpuAv.transform : null));
			var b = Of(p == me ? myPlate : oppPlate);
			return a == null ? b : b == null ? a : Rect.MinMaxRect(Mathf.Min(a.Value.xMin, b.Value.xMin), Mathf.Min(a.Value.yMin, b.Value.yMin),
				Mathf.Max(a.Value.xMax, b.Value.xMax), Mathf.Max(a.Value.yMax, b.Value.yMax));
		}

		/// <summary>
		/// Rejects drops within 40 px of the mana area, accepts any drop on a card, and otherwise
		/// checks the board's depth band and a width that grows with the cards on the field.
		/// </summary>
		bool FieldDropOK(Vector2 screen, Vector3 tp, Card hit)
		{
			var r = ManaRect(me);
			if (r != null && screen.x > r.Value.xMin - 40 && screen.x < r.Value.xMax + 40
				&& screen.y > r.Value.yMin - 40 && screen.y < r.Value.yMax + 40) return false;
			if (hit != null) return true;
			if (tp.z < -2.25f || tp.z > SpotDark) return false;
			int n = me.Battle.Count + me.Spells.Count + 1;
			// n counts the new card too. With 5 cards already out, n = 6 and w = 5 * 0.675 + 0.9 =
			// 4.275; up to 4 cards keep the 3.4 floor.
			float w = Mathf.Max(3.4f, (n - 1) * 1.35f / 2 + .9f);
			return Mathf.Abs(tp.x) <= w;
		}

		bool OverPool(Vector2 screen) => myAv != null
			&& (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)myAv.transform, screen, null) || NearPlate(screen));

		/// <summary>
		/// The plate counts as hit within a 32 px margin, and never when the point cannot be mapped
		/// into its space.
		/// </summary>
		bool NearPlate(Vector2 screen)
		{
			if (myPlate == null) return false;
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(myPlate, screen, null, out var p)) return false;
			var r = myPlate.rect;
			return p.x > r.xMin - 32 && p.x < r.xMax + 32 && p.y > r.yMin - 32 && p.y < r.yMax + 32;
		}

		public void PoolFlash(Player p, Card c)
		{
			if (c == null) return;
			StartCoroutine(ChargeShow(p, c));
			// 演出が ~0.5 秒で閉じるので、出た最初のフレームとカードが顕れきった頃の二枚へ絞る
			if (app.AutoTest && p == me && autoShotNames.Add("chargeShow"))
			{
				StartCoroutine(ShotLater(.12f, "09_chargeShow"));
				StartCoroutine(ShotLater(.9f, "09_chargeAura"));
			}
		}

		/// <summary>手札から墓地へ行く手を落下地点選びの間まで見届け、解決（Release）で外す</summary>
		public void HoldCharge(Card c) { lock (heldCharge) heldCharge[c] = Time.realtimeSinceStartup; }
		void ReleaseCharge(Card c) { lock (heldCharge) heldCharge.Remove(c); dirty = true; }
		/// <summary>
		/// Drops entries older than 4 s of real time and returns a copy, so callers can use it
		/// outside the lock.
		/// </summary>
		HashSet<Card> HeldNow()
		{
			lock (heldCharge)
			{
				foreach (var c in heldCharge.Where(kv => Time.realtimeSinceStartup - kv.Value > 4f).Select(kv => kv.Key).ToList()) heldCharge.Remove(c); // 相手が応答の印を返さない時も見える山を塞がない
				return new HashSet<Card>(heldCharge.Keys);
			}
		}

		/// <summary>演出の間は入力を受けない</summary>
		void BlockInput(bool on)
		{
			// A counter, so overlapping effects keep the shield up until the last one ends; it
			// never drops below zero.
			blockCount = Mathf.Max(0, blockCount + (on ? 1 : -1));
			if (inputBlock == null)
			{
				// Built on first use as a transparent full-screen raycast target.
				inputBlock = U.Panel(rootRT, new Color(0, 0, 0, 0), "inputBlock");
				U.Stretch(inputBlock.rectTransform, 0, 0, 0, 0);
				inputBlock.raycastTarget = true;
			}
			// Moving it to last sibling keeps it above anything added since.
			inputBlock.transform.SetAsLastSibling();
			inputBlock.gameObject.SetActive(blockCount > 0);
		}

		public RectTransform BannerLayer => bannerLayer;

		/// <summary>
		/// The finally part unblocks input, releases the card and queues a recover entry whether
		/// the body completes or throws; the saber flash only follows a normal finish.
		/// </summary>
		IEnumerator ChargeShow(Player p, Card c)
		{
			bool mine = p == me;
			if (mine) BlockInput(true);
			try { foreach (var o in ChargeShowBody(p, c)) yield return o; }
			finally { if (mine) BlockInput(false); ReleaseCharge(c); AddRecover(p, -1, 0); }
			var a = mine ? myAv : cpuAv;
			if (a != null) a.Saber(Color.Lerp(CardArt.CivColor(c.Def.Civ), new Color(1f, .9f, .5f), .25f), 1.1f);
		}

		IEnumerable<object> ChargeShowBody(Player p, Card c)
		{
			bool mine = p == me;
			var a = mine ? myAv : cpuAv;
			RectTransform avRT = a != null ? (RectTransform)a.transform : null;
			var root = U.Rect("chargeShow", center);
			root.anchorMin = root.anchorMax = mine ? Vector2.zero : Vector2.one; // 自分は左下のアバターから、相手は右上から
			root.pivot = new Vector2(.5f, .5f);
			root.anchoredPosition = mine ? new Vector2(250, 330) : new Vector2(-260, -240);
			float Sz = mine ? 1f : .7f;
			var glowI = MD.Raw(root, Assets3D.Soft, new Color(1f, .9f, .55f, 0), "glow");
			glowI.raycastTarget = false; glowI.rectTransform.sizeDelta = new Vector2(520, 520) * Sz;
			var card = MD.Raw(root, Assets3D.CardFace(c.Def), Color.white, "card");
			card.raycastTarget = false;
			card.material = Assets3D.FoilUI(c.Def);
			card.rectTransform.sizeDelta = new Vector2(250, 349) * Sz;
			var white = MD.Raw(card.transform, Texture2D.whiteTexture, new Color(1, 1, 1, 0), "white");
			U.Stretch(white.rectTransform, 0, 0, 0, 0); white.raycastTarget = false;
			var col = CardArt.CivColor(c.Def.Civ);
			float t0 = Time.time;
			while (Time.time - t0 < .11f)
			{
				float k = (Time.time - t0) / .11f;
				// Quadratic ease-out of the scale from SpotDark to 1 over 0.11 s, while the card
				// fades in.
				root.localScale = Vector3.one * Mathf.Lerp(SpotDark, 1f, 1 - (1 - k) * (1 - k));
				card.color = new Color(1, 1, 1, k);
				yield return null;
			}
			root.localScale = Vector3.one;
			card.color = Color.white;
			t0 = Time.time;
			while (Time.time - t0 < .19f)
			{
				glowI.color = new Color(col.r, col.g, col.b, .35f * (Time.time - t0) / .19f);
				yield return null;
			}
			// かざした所からアバターへ飛ばす
			Vector2 from = root.anchoredPosition;
			Vector2 to = from;
			if (avRT != null)
			{
				// The avatar center is turned into center-local space, then made relative to the
				// root's anchor corner (bottom-left for me, top-right for the opponent) to match
				// anchoredPosition.
				RectTransformUtility.ScreenPointToLocalPointInRectangle(center, ScreenCenter(avRT) ?? Vector2.zero, null, out var ap);
				var cr = center.rect;
				to = ap - new Vector2(mine ? cr.xMin : cr.xMax, mine ? cr.yMin : cr.yMax);
			}
			t0 = Time.time;
			while (Time.time - t0 < .28f)
			{
				float k = (Time.time - t0) / .28f;
				float e = k * k;
				root.localScale = Vector3.one * Mathf.Lerp(1, .05f, e);
				root.anchoredPosition = Vector2.Lerp(from, to, e);
				// The white cover is full by k = 0.625 (1 / 1.6), while the card itself fades over
				// the SpotDark to SpotGap window.
				white.color = new Color(1, 1, 1, Mathf.Clamp01(k * 1.6f));
				card.color = new Color(1, 1, 1, 1 - Mathf.Clamp01((k - SpotDark) / SpotGap));
				glowI.color = new Color(Mathf.Lerp(col.r, 1, k), Mathf.Lerp(col.g, 1, k), Mathf.Lerp(col.b, 1, k),
					Mathf.Lerp(.35f, .9f, k) * (1 - Mathf.Clamp01((k - .8f) / .2f)));
				glowI.rectTransform.localScale = Vector3.one * Mathf.Lerp(1, 3.5f, k);
				yield return null;
			}
			Destroy(root.gameObject);
		}

		/// <summary>決まった秒数の後に1枚撮る</summary>
		IEnumerator ShotLater(float sec, string name)
		{
			yield return new WaitForSeconds(sec);
			// Waiting for the end of the frame lets the capture include that frame's drawing.
			yield return new WaitForEndOfFrame();
			ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(app.AutoTestDir, name + ".png"));
		}

		/// <summary>墓地ボタンの文言</summary>
		void UpdatePool()
		{
			if (me == null) return;
			// The counts are joined to the labels with an ideographic space.
			if (graveMe != null) U.SetBtnText(graveMe, $"自分の墓地\u3000{me.Grave.Count}");
			if (graveOpp != null) U.SetBtnText(graveOpp, $"相手の墓地\u3000{cpu.Grave.Count}");
		}

		/// <summary>
		/// The avatar's Hot flag mirrors poolHot.
		/// </summary>
		void AnimatePool() { if (myAv != null) myAv.Hot = poolHot; }

		/// <summary>初回ガイドの解説者</summary>
		public TutorialDirector Tut => tut;

		bool TutWants(Card c)
		{
			// True only while a tutorial step is shown whose expected action is charge or play on
			// a card with this definition id.
			if (tut == null || shownReq == null) return false;
			var exp = tut.Expected;
			return exp != null && (exp.Act == "charge" || exp.Act == "play") && c.Def.Id == exp.Card;
		}
	}
}
