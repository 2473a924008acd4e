/*
 * Builds the two graveyard buttons beside the player name plates, draws a tombstone texture once
 * and caches it, records pending mana recovery and an in-flight master conversion under one lock,
 * and orders the mana orbs shown on the board. BuildPool's buttons open ShowZone with the grave of
 * whichever player the button resolves to at click time. It then gives the board callbacks that
 * return the screen positions of the pool and of each grave. PlateMana keeps a per-player order
 * list in orbOrder across calls, so orbs keep their arrival order from one refresh to the next.
 */
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;
using static EvlaRix.UIKit;

namespace EvlaRix;

/// <summary>対戦画面。</summary>
public partial class GameScreen3D : MonoBehaviour
{
	void BuildPool()
	{
		// 墓地ボタンをそれぞれの名札に添えて置く
		Button GraveBtn(string name, RectTransform plate, bool mine, System.Func<Player> who)
		{
			// The handler calls who() on every click instead of holding a Player, so it always
			// reads the current value of me or cpu; the caption is left empty because the
			// tombstone picture is added below.
			Button b = LBtn(center, "", () =>
			{
				Player x = who();
				ShowZone((x == me ? "自分の" : "相手の") + "墓地", x.Grave.ToList());
			}, 2, 20, 250f, 46f);
			RectTransform r = b.GetComponent<RectTransform>();
			r.anchorMin = r.anchorMax = plate.anchorMin;
			// Our button pivots at its bottom-left and sits 8 units above its anchor. The
			// opponent's button pivots at its top-right and hangs below the plate by the plate's
			// scaled height plus 4. For example, height 60 at scale 0.8 gives ph 48, so the
			// button's top ends 52 below the plate's position.
			r.pivot = mine ? new Vector2(0, 0) : new Vector2(1, 1);
			float ph = plate.sizeDelta.y * plate.localScale.y;
			r.anchoredPosition = mine
				? new Vector2(plate.anchoredPosition.x, 8)
				: new Vector2(plate.anchoredPosition.x, plate.anchoredPosition.y - ph - 4f);
			Color gc = mine ? new Color(0.09f, 0.20f, 0.44f, 0.96f) : new Color(0.44f, 0.09f, 0.17f, 0.96f);
			Image gbg = b.GetComponent<Image>();
			gbg.color = gc;
			// With no sprite and Simple type, the button becomes a flat fill of gc.
			gbg.sprite = null;
			gbg.type = Image.Type.Simple;
			foreach (var o in b.GetComponents<Outline>()) o.effectColor = new Color(MD.WaGold.r, MD.WaGold.g, MD.WaGold.b, 0.95f);
			// ボタンの陰影を弱めて、和柄の枠と地紋を敷く
			var ghiLo = b.transform.Find("lo"); if (ghiLo) ghiLo.GetComponent<RawImage>().color = new Color(0, 0, 0, 0.30f);
			var ghiHi = b.transform.Find("hi"); if (ghiHi) ghiHi.GetComponent<RawImage>().color = new Color(1, 1, 1, 0.16f);
			// Moving the frame to sibling index 0 makes it draw behind the label and the other
			// children.
			MD.WaFrame(b.transform, 4, 0.95f, 7).SetSiblingIndex(0);
			MD.WaPattern(b.transform, new Color(1, 1, 1, 0.10f), new Vector2(250f, 46f), SpotGap);
			Text bt = b.GetComponentInChildren<Text>();
			bt.color = new Color(1f, 0.97f, 0.88f);
			bt.font = CardArt.Mincho; bt.fontStyle = FontStyle.Bold; bt.fontSize = 22;
			var sh = bt.GetComponent<Shadow>();
			// A Shadow is added only when the label has none, so one that already exists is
			// reused.
			if (sh == null) sh = bt.gameObject.AddComponent<Shadow>();
			sh.effectColor = new Color(0, 0, 0, 0.70f);
			// 墓石の絵は飾り。クリックは下のボタンへ通す
			RawImage tomb = MD.Raw(b.transform, TombTex, new Color(1f, 0.95f, 0.8f), "tomb");
			tomb.raycastTarget = false;
			RectTransform tr = tomb.rectTransform;
			// The picture is anchored at the left middle, 16 units in, at 30×36, which keeps the
			// 60:72 shape of TombTex.
			tr.anchorMin = tr.anchorMax = new Vector2(0, 0.5f);
			tr.pivot = new Vector2(0, 0.5f);
			tr.sizeDelta = new Vector2(30, 36);
			tr.anchoredPosition = new Vector2(16, 0);
			b.name = name;
			return b;
		}
		graveMe = GraveBtn("graveMe", myPlate, true, () => me);
		graveOpp = GraveBtn("graveOpp", oppPlate, false, () => cpu);
		board.PoolScreen = AvatarCenter;
		// Any player other than me maps to the opponent's button.
		board.GraveScreen = p => ScreenCenter(p == me ? (RectTransform)graveMe.transform : (RectTransform)graveOpp.transform);
	}

	/// <summary>墓地ボタンに添える墓石の絵。初回に描いて使い回す。</summary>
	static Texture2D TombTex
	{
		get
		{
			// The texture is stored in the static tombTex, so every button and every screen shares
			// the one built on first access.
			if (tombTex != null) return tombTex;
			Texture2D t = new Texture2D(60, 72, TextureFormat.RGBA32, false);
			t.wrapMode = TextureWrapMode.Clamp;
			Color[] px = new Color[60 * 72];
			Color stone = new Color(0.62f, 0.66f, 0.72f), shade = new Color(0.22f, 0.25f, 0.32f),
				rim = new Color(0.86f, 0.89f, 0.93f);
			for (int y = 0; y < 72; y++)
				for (int x = 0; x < 60; x++)
				{
					// Samples are taken at pixel centres.
					float X = x + 0.5f, Y = y + 0.5f;
					// 墓石＝上が丸い石柱 ＋ 下の台座
					float body;
					// body is a signed distance that is negative inside the shape. Above Y=50 it
					// is a circle of radius 18 centred at (30,50). Below that it is a column 36
					// wide whose bottom edge is at Y=14.
					if (Y > 50f) body = Mathf.Sqrt((X - 30f) * (X - 30f) + (Y - 50f) * (Y - 50f)) - 18f; // 上の丸み
					else body = Mathf.Max(Mathf.Abs(X - 30f) - 18f, 14f - Y);                          // 石柱の胴
					// The base is a box centred at (30,9), spanning X 5–55 and Y 3–15.
					float cross = Mathf.Max(Mathf.Abs(X - 30f) - 25f, Mathf.Abs(Y - 9f) - 6f); // 台座
					// Taking the minimum of the two distances joins the column and the base into
					// one shape.
					float d = Mathf.Min(body, cross);
					Color col = new Color(0, 0, 0, 0);
					if (d < 0.5f)
					{
						// Pixels within 3 units of the edge form the dark outline. Inside the
						// base, the fill is slightly darker than the column.
						bool isShade = d > -3f;
						col = isShade ? shade : (cross < body ? Color.Lerp(stone, shade, 0.25f) : stone);
						// 左上に光の角
						if (!isShade && body < 0 && X < 22 && Y > 22) col = Color.Lerp(col, rim, 0.5f);
						// 石に刻んだ十字
						if (body < -3 && ((Mathf.Abs(X - 30f) < 2.2f && Y > 26 && Y < 56) ||
							(Mathf.Abs(Y - 46f) < 2.2f && Mathf.Abs(X - 30f) < 9)))
							col = shade;
						// Alpha goes from 1 at d ≤ -0.5 to 0 at d = 0.5, which smooths the edge
						// over one pixel; for example, d = 0 gives alpha 0.5.
						col.a = Mathf.Clamp01(0.5f - d);
					}
					// Row 0 of SetPixels is the bottom of the texture, so the rounded top ends up
					// at the top of the picture.
					px[y * 60 + x] = col;
				}
			t.SetPixels(px); t.Apply();
			return tombTex = t;
		}
	}

	// 回収待ちの数と、移動中の魔導変換。別スレッドからも触るので鍵で守る
	readonly object recoverLock = new();
	/// <summary>
	/// Maps each player to the last count passed to HoldRecover.
	/// </summary>
	readonly Dictionary<Player, int> recoverPending = new();
	readonly HashSet<Player> masterFlying = new();

	/// <summary>魔導変換が移動中かどうかを記録する。</summary>
	public void MasterInFlight(Player p, bool on)
	{
		// The set ignores a repeated on, and an off for a player that is not in flight changes
		// nothing.
		lock (recoverLock) { if (on) masterFlying.Add(p); else masterFlying.Remove(p); }
	}

	/// <summary>
	/// Each call overwrites the previous count; counts are not added together.
	/// </summary>
	public void HoldRecover(Player p, int used) { lock (recoverLock) recoverPending[p] = used; }

	/// <summary>盤面に並べる魔力。入った順を保ち、使えない魔導変換は末尾へ回す。</summary>
	System.Collections.Generic.List<Card> PlateMana(Player p, System.Collections.Generic.HashSet<Card> held)
	{
		List<Card> now = p.Mana.Where(m => !held.Contains(m)).ToList();
		// A player's order list is created on the first call and kept for later calls.
		if (!orbOrder.TryGetValue(p, out var order)) orbOrder[p] = order = new();
		// Cards that have left the mana are dropped first and newcomers are then appended, so
		// cards already shown keep their places.
		order.RemoveAll(m => !now.Contains(m));
		foreach (Card m in now) if (!order.Contains(m)) order.Add(m); // 入った順
		List<Card> shown = order.ToList();
		Card torn = shown.FirstOrDefault(m => m.InMasterZone || m == p.MasterCard);
		// Only the returned copy is reordered. The stored order is unchanged, so the card goes
		// back to its place once MasterUsable is true again.
		if (torn != null && !MasterUsable(p)) { shown.Remove(torn); shown.Add(torn); }
		return shown;
	}

	/// <summary>魔力の円盤に貼る絵。多色なら二色の陰陽にする。</summary>
	static Texture2D OrbTex(CardDef d)
	{
		// Multi-civilisation cards read Civ2.Value, so such a card must have Civ2 set.
		if (!d.IsMulti) return MD.YinYang(CardArt.CivColor(d.Civ));
		return MD.YinYang2(CardArt.CivColor(d.Civ), CardArt.CivColor(d.Civ2.Value));
	}
}
