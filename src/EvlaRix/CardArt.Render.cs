/*
 * Builds card images by assembling Unity UI hierarchies and rendering them offscreen into
 * textures. ComposeFull lays out one standard card, and RenderUI hosts any such builder under a
 * temporary camera and canvas, reads the result into a new mipmapped Texture2D and destroys the
 * temporaries. RenderTexture2D renders a whole card with RubyMode set for the duration, then
 * rounds the corners of "BR" rarity cards when lastFrame is non-null afterwards. BRMaskFor and
 * RubyLayer render extra passes and merge their pixels, with masks cached in brMasks until
 * ForgetBRMask drops them. BRPart, BRFrameFor and BRFrameCompute load 960×1340 frame parts once
 * per file name and composite them per civilization key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix {

	public static partial class CardArt {

		// 標準レイアウトの絵札。イラストが無いときはプレースホルダ(または 3D ポートレート)を使う
		static RectTransform ComposeFull(Transform parent, CardDef def, ArtSettings s, Texture2D illust, Texture2D placeholder) {
			// All positions are fixed units on a W×H root; the art window sits 16 units in from
			// the frame on each side.
			var root = U.Rect("cardart", parent);
			root.sizeDelta = new Vector2(W, H);
			Color civ = CivColor(def.Civ);
			Color ink = new Color(0.06f, 0.05f, 0.08f);
			Color gold = new Color(0.95f, 0.8f, 0.38f);
			bool light = def.Civ == Civ.Light;
			bool spell = def.Type == CardType.Spell;
			P(root, ink, 0, 0, W, H, "border");
			GradP(root, gold, 6, 6, 618, 868);
			P(root, Color.Lerp(gold, Color.white, 0.5f), 12, 12, 606, 2, "p");
			float ax = 16, ay = 16, aw = 598, ah = 848;
			var win = P(root, Color.black, ax, ay, aw, ah, "artwin");
			// Clips the art, glow, portrait, large initial and holo layers to the window.
			win.gameObject.AddComponent<RectMask2D>();
			Texture2D src = illust != null ? illust : placeholder;
			if (src != null) {
				var art = U.Rect("art", win.transform);
				U.Stretch(art);
				var ri = art.gameObject.AddComponent<RawImage>();
				ri.texture = src; ri.raycastTarget = false;
				// Zoom and offsets from the settings apply only to a real illustration; the
				// placeholder is shown centred at zoom 1. The target aspect is 598/848, about
				// 0.705.
				ri.uvRect = CoverUV(src, aw / ah, illust != null ? s.Zoom : 1f, illust != null ? s.Ox : 0f, illust != null ? s.Oy : 0f);
			}
			SplitName(def, out string sub, out string main);
			// The 3D portrait is tried only when there is no illustration and def.Portrait is set;
			// if Assets3D.Unit gives null, the large-initial branch below runs instead.
			Assets3D.UnitArt unit = illust == null && def.Portrait != null ? Assets3D.Unit(def.Portrait) : null;
			if (unit != null) {
				var glow = U.Rect("glow", win.transform).gameObject.AddComponent<RawImage>();
				glow.texture = Assets3D.Soft;
				glow.color = new Color(1f, 0.95f, 0.8f, 0.55f);
				glow.raycastTarget = false;
				var grt = glow.rectTransform;
				grt.anchorMin = grt.anchorMax = new Vector2(0.5f, 0.55f);
				grt.sizeDelta = new Vector2(aw * 1.1f, aw * 1.1f);
				var prt = U.Rect("portrait", win.transform);
				var pi = prt.gameObject.AddComponent<RawImage>();
				pi.texture = unit.Tex; pi.uvRect = unit.UV; pi.raycastTarget = false;
				// The portrait is fitted into 70% of the window height and then raised by 20% of
				// that height.
				LayoutPortrait(prt, s, unit, aw, ah * 0.7f);
				prt.anchoredPosition += new Vector2(0, ah * 0.2f);
			} else if (illust == null) {
				// With neither an illustration nor a portrait, the first character of the main
				// name is drawn at 30% alpha, or "?" when the main name is empty.
				T(win.transform, main.Length > 0 ? main.Substring(0, 1) : "?", 360, new Color(1, 1, 1, 0.3f), 0, 60, aw, ah - 300, TextAnchor.MiddleCenter, Mincho, false, 10).fontStyle = FontStyle.Bold;
			}
			var holo = U.Rect("holo", win.transform).gameObject.AddComponent<RawImage>();
			U.Stretch(holo.rectTransform);
			holo.texture = Holo;
			holo.raycastTarget = false;
			// A UV rect larger than 1×1 samples outside 0..1, so the holo texture's wrap mode
			// decides how it fills the window.
			holo.uvRect = new Rect(0, 0, 1.2f, 1.6f);
			// The name bar grows from 96 to 118 when there is a sub-name, and the main name moves
			// down from ay+14 to ay+42 to make room for it.
			float bar = sub.Length > 0 ? 118 : 96;
			P(root, new Color(0, 0, 0, 0.45f), ax, ay, aw, bar, "namebar");
			P(root, new Color(gold.r, gold.g, gold.b, 0.8f), ax, ay + bar, aw, 2, "nameline");
			if (sub.Length > 0)
				T(root, sub, 24, new Color(1f, 0.92f, 0.7f), ax + 132, ay + 10, aw - 150, 34, TextAnchor.MiddleLeft, Mincho, true, 12);
			// Name text starts at ax+132, clear of the cost ring, which spans 10 to 146.
			var nameText = T(root, NB(main), 50, Color.white, ax + 132, ay + (sub.Length > 0 ? 42 : 14), aw - 150, 70, TextAnchor.MiddleLeft, Mincho, true, 18);
			nameText.fontStyle = FontStyle.Bold;
			U.OutlineClassic(nameText.gameObject, new Color(0, 0, 0, 0.9f), 2);
			P(root, gold, 10, 10, 136, 136, "ring").sprite = Circle;
			var gem = P(root, civ, 19, 19, 118, 118, "gem");
			gem.sprite = Circle;
			// Light-civilization gems get the dark ink colour with a light outline; all other gems
			// get white text with a dark outline.
			var cost = T(gem.transform, def.Cost.ToString(), 76, light ? ink : Color.white, 0, 2, 118, 112, TextAnchor.MiddleCenter, Mincho, false, 10);
			cost.fontStyle = FontStyle.Bold;
			U.OutlineClassic(cost.gameObject, light ? new Color(1, 1, 1, 0.7f) : new Color(0, 0, 0, 0.8f), 3);
			var civText = T(root, Names.CivOf(def), 22, Color.white, 14, 142, 132, 30, TextAnchor.MiddleCenter, U.Font, false, 10);
			civText.fontStyle = FontStyle.Bold;
			U.OutlineClassic(civText.gameObject, new Color(0, 0, 0, 0.9f), 2);
			// At least one line is counted. Height is 46 plus 40 per line, clamped to 120..300: 0
			// or 1 line gives 86, raised to 120; 3 lines give 166; 7 lines give 326, capped at
			// 300.
			int lines = Mathf.Max(1, def.Text.Count);
			float boxH = Mathf.Clamp(46 + lines * 40, 120, 300);
			// The box ends 34 above the bottom for spells, which have no power box, and 104 above
			// it otherwise. The type bar sits 48 above the box, so a creature with 3 lines has its
			// box at H-270 and its type bar at H-318.
			float boxY = H - (spell ? 34 : 104) - boxH;
			float typeY = boxY - 48;
			P(root, new Color(0, 0, 0, 0.6f), ax, typeY, aw, 46, "typebar");
			P(root, new Color(gold.r, gold.g, gold.b, 0.85f), ax, typeY, aw, 2, "typeline");
			string type = spell ? "アクション" : Names.Type(def.Type) + "：" + def.Race;
			T(root, type, 24, new Color(1f, 0.95f, 0.85f), 34, typeY + 3, 430, 40, TextAnchor.MiddleLeft, U.Font, true, 12).fontStyle = FontStyle.Bold;
			T(root, def.Set + " <color=#ffd860>★" + def.Rarity + "</color>", 20, new Color(1, 1, 1, 0.85f), 440, typeY + 3, 160, 40, TextAnchor.MiddleRight, U.Font, true, 10);
			P(root, new Color(0, 0, 0, 0.5f), ax, boxY, aw, boxH, "textbox");
			var body = new List<string>();
			foreach (string l in def.Text) {
				// A line is highlighted when it starts with the part of any keyword before '+'. A
				// keyword "X+2" matches lines beginning with "X". An empty keyword list highlights
				// nothing.
				bool keyword = def.Keywords.Any(k => l.StartsWith(k.Split('+')[0]));
				body.Add(keyword ? "<color=#ffd860><b>" + NB(l) + "</b></color>" : NB(l));
			}
			var bodyText = T(root, string.Join("\n", body), 27, Color.white, 32, boxY + 8, 566, boxH - 14, TextAnchor.UpperLeft, U.Font, true, 12);
			bodyText.lineSpacing = 1.05f;
			U.OutlineClassic(bodyText.gameObject, new Color(0, 0, 0, 0.6f), 1);
			if (!spell) {
				// The power box has a fixed position and is added only for non-spells.
				var box = P(root, gold, ax + 4, 782, 220, 78, "powerbox");
				var pin = P(box.transform, Color.Lerp(civ, Color.black, TextBoxDenser), 3, 3, 214, 72, "pin");
				var power = T(pin.transform, def.PowerString, 54, Color.white, 0, 0, 214, 72, TextAnchor.MiddleCenter, Mincho, false, 10);
				power.fontStyle = FontStyle.Bold;
				U.OutlineClassic(power.gameObject, new Color(0, 0, 0, 0.85f), 3);
			}
			string credit = string.IsNullOrEmpty(s.Illustrator) ? "" : "illus. " + s.Illustrator;
			// The credit and number rows move down to H-32 on spells, where there is no power box.
			T(root, credit, 18, Color.white, spell ? 34 : 250, H - (spell ? 32 : 92), 300, 28, TextAnchor.MiddleLeft, U.Font, true, 10);
			// The id is zero-padded to three digits, so 7 becomes "No.007".
			U.OutlineClassic(T(root, $"No.{def.Id:000}", 18, Color.white, 460, H - (spell ? 32 : 58), 130, 28, TextAnchor.MiddleRight, U.Font, true, 10).gameObject, new Color(0, 0, 0, 0.8f), 1);
			return root;
		}

		// 指定アスペクトの枠を覆う UV 矩形 (拡大率と -1..1 のオフセット付き)
		public static Rect CoverUV(Texture tex, float aspect, float zoom, float ox, float oy) {
			// Crops the longer axis so the texture covers the target aspect. For a 1000×1000
			// texture and aspect 0.705, uw is 0.705 and vh is 1. At zoom 2 these become 0.3525 and
			// 0.5, and ox=1 gives cx=0.82375, so the rect spans u 0.6475..1.0.
			float texAspect = (float)tex.width / tex.height;
			float uw = 1, vh = 1;
			if (texAspect > aspect) uw = aspect / texAspect;
			else vh = texAspect / aspect;
			// Zoom is floored at 0.2. A zoom below 1 makes the rect larger than the texture, and
			// Abs keeps the offset range positive in that case.
			zoom = Mathf.Max(0.2f, zoom);
			uw /= zoom; vh /= zoom;
			float cx = 0.5f + Mathf.Clamp(ox, -1, 1) * Mathf.Abs(1 - uw) / 2;
			float cy = 0.5f + Mathf.Clamp(oy, -1, 1) * Mathf.Abs(1 - vh) / 2;
			return new Rect(cx - uw / 2, cy - vh / 2, uw, vh);
		}

		public static Texture2D RenderUI(Func<Transform, RectTransform> build, int w, int h) {
			var sw = Stopwatch.StartNew();
			// The camera is disabled so it draws only on the explicit Render calls, and its
			// culling mask sees only Layer.
			var cam = new GameObject("artcam").AddComponent<Camera>();
			cam.enabled = false;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = new Color(0, 0, 0, 0);
			cam.cullingMask = 1 << Layer;
			cam.orthographic = true;
			cam.transform.position = new Vector3(10000, 10000, -100);
			var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
			cam.targetTexture = rt;

			var canvasGo = new GameObject("artcanvas");
			var canvas = canvasGo.AddComponent<Canvas>();
			// The ScreenSpaceCamera canvas is placed 10 units in front of the temporary camera and
			// takes its size from the render target.
			canvas.renderMode = RenderMode.ScreenSpaceCamera;
			canvas.worldCamera = cam;
			canvas.planeDistance = 10f;

			var compSw = Stopwatch.StartNew();
			// The builder receives the canvas transform and must return its root RectTransform,
			// which is then centred on the canvas.
			var root = build(canvasGo.transform);
			DiagUiCompose += compSw.Elapsed.TotalMilliseconds;
			// Text using U.Font is switched to U.Legacy before rendering, but only when U.Legacy
			// is non-null.
			foreach (Text t in canvasGo.GetComponentsInChildren<Text>(true))
				if (t.font == U.Font && U.Legacy != null) t.font = U.Legacy;
			root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
			root.anchoredPosition = Vector2.zero;
			// Every descendant must be on Layer, or the camera's culling mask would skip it.
			foreach (Transform tr in canvasGo.GetComponentsInChildren<Transform>(true))
				tr.gameObject.layer = Layer;
			Canvas.ForceUpdateCanvases();
			// DiagUiBuild includes the compose time, because sw has been running since the start
			// of the method.
			DiagUiBuild += sw.Elapsed.TotalMilliseconds;
			sw.Restart();
			// The canvas is drawn twice, with another forced canvas update between the two
			// renders.
			cam.Render();
			Canvas.ForceUpdateCanvases();
			cam.Render();
			DiagUiRender += sw.Elapsed.TotalMilliseconds;
			sw.Restart();
			// ReadPixels reads from RenderTexture.active, so the caller's active target is saved
			// here and restored afterwards.
			RenderTexture old = RenderTexture.active;
			RenderTexture.active = rt;
			var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
			tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
			// Apply(true) builds mipmaps, which the trilinear filtering below uses.
			tex.Apply(true);
			DiagUiRead += sw.Elapsed.TotalMilliseconds;
			tex.filterMode = FilterMode.Trilinear;
			tex.anisoLevel = 4;
			RenderTexture.active = old;
			cam.targetTexture = null;
			UnityEngine.Object.Destroy(rt);
			UnityEngine.Object.DestroyImmediate(canvasGo);
			UnityEngine.Object.Destroy(cam.gameObject);
			// Each call returns a new texture owned by the caller. BRMaskFor and RubyLayer destroy
			// their intermediate textures for this reason.
			return tex;
		}

		public static Texture2D RenderTexture2D(CardDef def, ArtSettings s, Texture2D illust) =>
			RenderTexture2D(def, s, illust, false);

		public static Texture2D RenderTexture2D(CardDef def, ArtSettings s, Texture2D illust, bool rubyApart) {
			// A placeholder is made only when there is no illustration, and it is released after
			// rendering.
			Texture2D ph = illust == null ? Placeholder(def) : null;
			// Clearing lastFrame keeps a frame from an earlier card from driving corner rounding
			// for this one.
			lastFrame = null;
			RubyMode = rubyApart ? 1 : 0;
			Texture2D t;
			// The finally block resets RubyMode even if composition throws.
			try { t = RenderUI(root => Compose(root, def, s, illust, ph), W, H); }
			finally { RubyMode = 0; }

			ReleasePlaceholder(ph);
			if (CustomCards.LookRarity(def) == "BR" && lastFrame != null)
				RoundCorners(t, lastFrame); // BR切抜きの丸みをフレームに追従
			return t;
		}


		// BRカードの切抜きマスクフレーム保存先
		public static string IllustMaskDir {
			// Folder under BaseDir where mask images are looked up by card id.
			get { return Path.Combine(BaseDir, "illust_mask"); }
		}

		public static void ForgetBRMask(int id) {
			// Destroys the cached mask and drops its entry, so the next BRMaskFor call rebuilds
			// it. An id that is not cached is a no-op.
			if (brMasks.TryGetValue(id, out Texture2D t) && t != null) UnityEngine.Object.Destroy(t);
			brMasks.Remove(id);
		}

		// BR名前合成マスクを取得。無ければ生成して返す。
		public static Texture2D BRMaskFor(CardDef def) {
		// Returns null for a null card or any rarity other than "BR".
		if (def == null || CustomCards.LookRarity(def) != "BR") return null;
		if (brMasks.TryGetValue(def.Id, out Texture2D cached) && cached != null) return cached;
			Texture2D cut = null;
			string src = FindImage(IllustMaskDir, def.Id), pngSrc = IllustPath(def.Id);
			// The mask image is used only when both paths are non-null and the mask is not older
			// than the illustration.
			if (src != null && pngSrc != null && File.GetLastWriteTimeUtc(src) >= File.GetLastWriteTimeUtc(pngSrc)) {
				cut = new Texture2D(2, 2); cut.LoadImage(SecureImage.Read(src)); cut.wrapMode = TextureWrapMode.Clamp;
			}
			ArtSettings s = Settings(def.Id);
			// Picks the action layout for actions, ExLayout for evolutions, and CharLayout for
			// everything else.
			var L = (IsAction(def) ? ActionLayoutOf(def) : def.Type == CardType.Evolution ? ExLayout : CharLayout);
			Texture2D cutU = null;
			if (cut != null)
				cutU = RenderUI(cutR => {
					var root = U.Rect("brcut", cutR); root.sizeDelta = new Vector2(W, H);
					U.Stretch(U.Panel(root, Color.black, "bg").rectTransform);
					var ci = U.Rect("cut", root).gameObject.AddComponent<RawImage>(); U.Stretch(ci.rectTransform);
					ci.texture = cut; ci.raycastTarget = false;
					ci.uvRect = CoverUV(cut, (float)W / H, s.Zoom, s.Ox, s.Oy);
					return root;
				}, W, H);
			RubyMode = 1;
			Texture2D nm;
			// psdW and psdH hold the layout's PW and PH while the name is built. They are restored
			// to 960×1340 inside the builder and again in finally.
			try { nm = RenderUI(nmR => { psdW = L.PW; psdH = L.PH;
				var root = U.Rect("brname", nmR); root.sizeDelta = new Vector2(W, H);
				U.Stretch(U.Panel(root, Color.black, "bg").rectTransform);
				float l = FX(L.Name.x), t = FY(L.Name.y), w = FX(L.Name.z) - FX(L.Name.x), h = FY(L.Name.w) - FY(L.Name.y);
				// The ruby name is used when the custom sub-name or main name has ruby; otherwise
				// the plain name is drawn.
				if (def.Custom != null && Ruby.Has(def.Custom.Sub) || def.Custom != null && Ruby.Has(def.Custom.Main))
					RubyName(root, def, l, t, w, h, Color.white);
				else T(root, NB(def.Name), 29, Color.white, l, t, w, h, TextAnchor.MiddleCenter, UdB, true, 11);
				psdW = 960f; psdH = 1340f;
				return root; }, W, H);
			} finally { RubyMode = 0; psdW = 960f; psdH = 1340f; }
			var c1 = cut != null ? cutU.GetPixels() : null; var c2 = nm.GetPixels();
			var m = new Color[c2.Length];
			// Both renders are W×H, so their pixels line up by index. R is the mask image's red,
			// or 0 without one; G is the name render's red; B is 1 only when a mask image exists;
			// alpha is always 1.
			for (int i = 0; i < m.Length; i++) m[i] = new Color(c1 != null ? c1[i].r : 0, c2[i].r, c1 != null ? 1 : 0, 1);
			if (cutU != null) UnityEngine.Object.Destroy(cutU);
			UnityEngine.Object.Destroy(nm); if (cut != null) UnityEngine.Object.Destroy(cut);
			var mask = new Texture2D(W, H, TextureFormat.RGBA32, true);
			mask.wrapMode = TextureWrapMode.Clamp; mask.filterMode = FilterMode.Trilinear; mask.SetPixels(m); mask.Apply(true);
			// Stores the mask under def.Id, replacing any earlier entry.
			return brMasks[def.Id] = mask;
		}

		static void RoundCorners(Texture2D t, Texture2D frame) {
			var c = t.GetPixels(); int W = t.width, H = t.height;
			// Every pixel is made opaque first; only the four 40×40 corner squares can then lose
			// alpha.
			for (int i = 0; i < c.Length; i++) c[i].a = 1;
			for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) {
				// Skips any pixel whose x or y is in the middle range, which leaves only the
				// corner squares.
				if (x >= 40 && x < W - 40 || y >= 40 && y < H - 40) continue;
				// The frame is sampled with normalized coordinates, so it may differ in size from
				// t.
				float av = frame.GetPixelBilinear((x + 0.5f) / W, (y + 0.5f) / H).a;
				if (av >= 0.999f) continue;
				int cx = x < 40 ? 0 : W - 1, cy = y < 40 ? 0 : H - 1; // 近い四隅へ向ける
				float dx = cx - x, dy = cy - y;
				int st = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
				bool clear = false;
				// Walks in st steps from the pixel to its nearest image corner. If any sample on
				// the way has frame alpha above 0.9, the pixel stays opaque. From (5,5), st is 5
				// and the samples run (4,4) through (0,0).
				for (int k = 1; k <= st && !clear; k++) {
					float fx = x + dx * k / st, fy = y + dy * k / st;
					if (frame.GetPixelBilinear((fx + 0.5f) / W, (fy + 0.5f) / H).a > 0.9f) clear = true;
				}
				if (clear) continue;
				// Otherwise the pixel's alpha drops to the frame's alpha at that point.
				var o = c[y * W + x]; o.a = Mathf.Min(o.a, av); c[y * W + x] = o;
			}
			t.SetPixels(c); t.Apply(true);
		}

		public static Texture2D RubyLayer(CardDef def) {
			// Returns null unless the card has custom name data and the sub-name or main name has
			// ruby.
			if (def?.Custom == null || !Ruby.Has(def.Custom.Sub) && !Ruby.Has(def.Custom.Main)) return null;
			var L = IsAction(def) ? ActionLayoutOf(def) : def.Type == CardType.Evolution ? ExLayout : CharLayout;
			bool br = CustomCards.LookRarity(def) == "BR";
			// Renders the ruby name over a solid background, with psdW and psdH switched to the
			// layout's size and restored in finally.
			Texture2D Dav(Color bg) { psdW = L.PW; psdH = L.PH; try { return RenderUI(root => {
				var r = U.Rect("ruby", root); r.sizeDelta = new Vector2(W, H);
				U.Stretch(U.Panel(r, bg, "bg").rectTransform);
				float l = FX(L.Name.x), t = FY(L.Name.y), w = FX(L.Name.z) - FX(L.Name.x), h = FY(L.Name.w) - FY(L.Name.y);
				RubyName(r, def, l, t, w, h, Color.white);
				return r; }, W, H); } finally { psdW = 960; psdH = 1340; } }
			var b = Dav(Color.black); var wh = Dav(Color.white); var cb = b.GetPixels(); var cw = wh.GetPixels(); var o = new Color[cb.Length];
			for (int i = 0; i < cb.Length; i++) {
				// Alpha is taken from the difference between the renders over white and over
				// black. Half-transparent white text reads 0.5 on black and 1 on white, giving
				// a=0.5; dividing the black render by a then restores the colour to 1.
				float a = Mathf.Clamp01(1f - ((cw[i].r - cb[i].r) + (cw[i].g - cb[i].g) + (cw[i].b - cb[i].b)) / 3f);
				// Pixels with alpha at or below 0.004 become fully transparent, which avoids
				// dividing by a near-zero alpha.
				o[i] = a > 0.004f ? new Color(Mathf.Clamp01(cb[i].r / a), Mathf.Clamp01(cb[i].g / a), Mathf.Clamp01(cb[i].b / a), a) : new Color(0, 0, 0, 0); }
			UnityEngine.Object.Destroy(b); UnityEngine.Object.Destroy(wh);
			var layer = new Texture2D(W, H, TextureFormat.RGBA32, true); layer.wrapMode = TextureWrapMode.Clamp; layer.filterMode = FilterMode.Trilinear; layer.anisoLevel = 4; layer.SetPixels(o); layer.Apply(true); return layer;
		}

		static Color[] BRPart(string file) {
			if (brParts.TryGetValue(file, out var c)) return c;
			c = null;
			// BaseDir/frames is searched before the streaming folder, and the first existing file
			// ends the search.
			foreach (string dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") }) {
				string p = Path.Combine(dir, file);
				if (!File.Exists(p)) continue;
				var t = new Texture2D(2, 2, TextureFormat.RGBA32, false); t.LoadImage(File.ReadAllBytes(p));
				// Only an exact 960×1340 image is kept. A wrong size or a missing file caches
				// null, so the file is not looked up again for the life of the cache.
				if (t.width == 960 && t.height == 1340) c = t.GetPixels();
				UnityEngine.Object.Destroy(t); break;
			}
			return brParts[file] = c;
		}

		/// <summary>
		/// Key is the civilization, or "Civ_Civ2" for multi-civilization cards.
		/// </summary>
		static string BRKey(CardDef def) => !def.IsMulti ? def.Civ.ToString() : $"{def.Civ}_{def.Civ2.Value}";

		static Texture2D BRFrameFor(CardDef def) {
			string key = BRKey(def);
			if (brFrames.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
			// The multi base is used only if its file exists; otherwise multi cards fall back to
			// the single base, with the second icon at x offset 112 instead of 106.
			bool multi = def.IsMulti && BRPart("br_base_multi.png") != null;
			var bas = BRPart(multi ? "br_base_multi.png" : "br_base.png"); var disc = BRPart("br_disc.png");
			// Without a base or a disc part no frame is built, and null is returned.
			if (bas == null || disc == null) return null;
			var foilSrc = BRPart(multi ? "br_foil_multi.png" : "br_foil.png");
			Color c1 = CivColor(def.Civ), c2 = def.IsMulti ? CivColor(def.Civ2.Value) : c1;
			var icons = new List<(Color[] img, int x)> { (BRPart($"br_icon_{def.Civ}.png"), 0) };
			if (def.IsMulti) icons.Add((BRPart($"br_icon_{def.Civ2.Value}.png"), multi ? 106 : 112));
			(Color[] comp, Color[] foil) = BRFrameCompute(def.IsMulti, bas, disc, foilSrc, icons, c1, c2);
			return BRFrameStore(key, comp, foil);
		}

		static (Color[] comp, Color[] foil) BRFrameCompute(bool isMulti, Color[] bas,
				Color[] disc, Color[] foilSrc, List<(Color[] img, int x)> icons, Color c1, Color c2) {
			var comp = new Color[960 * 1340]; var foil = new Color[960 * 1340];
			var multiOf = isMulti;
			for (int v = 0; v < 1340; v++) for (int u = 0; u < 960; u++) {
				// GetPixels rows start at the bottom, so y = 1339 - v measures from the top. The
				// yin-yang disc is centred at (108.5, 102.5) with radius 75.5 in those
				// coordinates.
				int i = v * 960 + u; float y = 1339 - v;
				var dt = disc[i];
				Color dc = multiOf ? YinYangCol(u - 108.5f, y - 102.5f, 75.5f, c1, c2) : c1;
				var col = new Color(dc.r, dc.g, dc.b, dt.a);
				var bg = bas[i]; col = Over(col, bg);
				if (foilSrc != null) foil[i] = foilSrc[i];
				foreach (var (img, ix) in icons) {
					if (img == null) continue;
					// An icon is shifted right by ix, so pixel u reads the icon at column u - ix,
					// and columns outside the image are skipped.
					int k = u - ix; if (k < 0 || k >= 960) continue;
					var ic = img[v * 960 + k];
					if (ic.a <= 0.002f) continue;
					col = Over(col, ic);
					float lum = ic.r * 0.3f + ic.g * 0.59f + ic.b * 0.11f;
					// Icon luminance is mapped from 0.6..0.9 to 0..1 and scaled by icon alpha.
					// Luminance 0.75 at full alpha gives 0.5, which replaces the foil pixel only
					// if it is stronger than the alpha already there.
					float av = Mathf.Clamp01((lum - 0.6f) / 0.3f) * ic.a;
					if (av > foil[i].a) foil[i] = new Color(lum, 0, 0, av);
				}
				comp[i] = col;
			}
			return (comp, foil);
		}
	}
}
