/*
 * The card art editor screen. It builds a three-column uGUI layout: a card list with colour
 * filters, a preview you can drag and zoom, and a column of controls. It tracks the selected card
 * in cur and sends every setting change through Changed, which can save settings, refreshes labels
 * and re-renders the preview with Assets3D.RenderPreview. Drags and eraser strokes only set flags;
 * Update throttles re-rendering and saves drag settings once the left button is released. The busy
 * flag makes the file picker, PNG save, GIF and batch jobs return early while another of them
 * runs. Init must run first, because Build creates the widgets that Select and Changed write to.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    /// <summary>カード作成画面：イラスト・名前・フレーバーを入れて「完成したカード画像」を作る。
    /// 保存した cards\&lt;番号&gt;.png はそのままゲーム全画面で使われる。「保存」を押すまで
    /// ゲームのカード表示は変わらない（プレビューだけ）。消しゴムで不要な輪郭を消せる。</summary>
    public class CardMaker : MonoBehaviour
    {
        private App app;
        /// <summary>
        /// The selected card; most members use it without a null check, so Select must have run
        /// first.
        /// </summary>
        private CardDef cur;
        /// <summary>
        /// Illustration texture owned by this component, destroyed on reload and in OnDestroy; null
        /// when the card has none, and then placeholder is used instead.
        /// </summary>
        private Texture2D illust;
        /// <summary>
        /// Obtained from CardArt.Placeholder and handed back through CardArt.ReleasePlaceholder
        /// rather than destroyed here.
        /// </summary>
        private Texture2D placeholder;
        private RectTransform listContent, previewHolder, filterRow;
        private Text titleText, statusText, zoomText, flavorBtnText, eraserText;
        /// <summary>
        /// Replaced on every render; the previous texture is destroyed first.
        /// </summary>
        private Texture2D previewTex;
        private RawImage previewImg;
        /// <summary>
        /// eraser decides whether a drag on the preview moves the art or paints the mask;
        /// previewDirty asks Update for a throttled re-render.
        /// </summary>
        private bool eraser, previewDirty;
        /// <summary>
        /// Time.time of the last render, compared against 0.12 s in Update.
        /// </summary>
        private float lastRender;
        /// <summary>
        /// Brush radius in pixels of the 630-wide card preview, stepped by 4 and kept within 4..80.
        /// </summary>
        private int brush = 18;
        /// <summary>
        /// Computed once when the preview image is created, and used to turn drag pixels into
        /// offset units.
        /// </summary>
        private float previewScale = 0.8f;
        private InputField illusField;
        /// <summary>
        /// null shows every card; otherwise only cards whose Civs contain this colour are listed.
        /// </summary>
        private Civ? colorFilter;
        private bool busy;
        private readonly List<Color32[]> eraseUndo = new List<Color32[]>();  // 消しゴム履歴
        private bool painted;          // この操作でまだ未記録なら true（最初の1回を記録）
        private bool dragDirty;        // ドラッグで動かした設定を未保存
        private bool testNoSave;       // 自動テスト中はマスクを保存しない
        private GameObject saveAsk;    // 保存方法を聞くダイアログ
        /// <summary>
        /// 4.8 s / 48 frames = 0.1 s per frame, which matches the 10 cs delay, so one GIF loop
        /// plays one light cycle at real speed.
        /// </summary>
        public const float GifCycle = 4.8f;     // 完成形GIF：光が一巡する時間
        public const int GifFrames = 48;        // 完成形GIF：光側のコマ数
        public const int GifDelayCs = 10;       // 完成形GIF：1コマ＝10cs≒10fps
        public static string LastGifPath;       // 保存したGIFの場所（自動テストの完了シグナル用）
        private static readonly Color BG = new Color(0.09f, 0.08f, 0.13f);

        /// <summary>
        /// Calls Build before Select, because Select fills illusField and Changed writes to labels
        /// that Build creates.
        /// </summary>
        public void Init(App app, int cardId = 0)
        {
            this.app = app;
            CardArt.EnsureDirs();
            Build();
            // A cardId of 0, or an id not in CardDB, falls back to the first card in
            // CardCreator.Sorted order.
            Select(cardId != 0 && CardDB.All.TryGetValue(cardId, out var cd) ? cd : CardCreator.Sorted(CardDB.All.Values).First());
        }

        /// <summary>
        /// Frees the textures this component owns; the placeholder goes back through CardArt
        /// instead of Destroy.
        /// </summary>
        void OnDestroy()
        {
            if (illust != null) Destroy(illust);
            CardArt.ReleasePlaceholder(placeholder);
            if (previewTex != null) Destroy(previewTex);
        }

        // ---------- レイアウト ----------
        void Build()
        {
            var root = (RectTransform)transform;
            root.gameObject.AddComponent<Image>().color = BG;

            // 左：カード一覧
            var left = U.Panel(root, new Color(0.13f, 0.13f, 0.19f), "left");
            // Horizontal split: list 0–22 %, preview 22–60 %, controls 60–100 % of the width.
            U.Anchor(left.rectTransform, 0, 0, 0.22f, 1, 4);
            filterRow = U.Rect("filters", left.transform);
            // The filter buttons take the top 6 % of the left panel, and the scroll list fills the
            // rest.
            U.Anchor(filterRow, 0, 0.94f, 1, 1, 4);
            U.HL(filterRow.gameObject, 4, 2, TextAnchor.MiddleCenter);
            var listScroll = U.Scroll(left.transform, true, out listContent, new Color(0f, 0f, 0f, 0.2f));
            U.Anchor(listScroll.GetComponent<RectTransform>(), 0, 0, 1, 0.94f, 4);
            U.VL(listContent.gameObject, 3, 4);
            BuildFilters();

            // 中央：プレビュー
            var mid = U.Rect("mid", root);
            U.Anchor(mid, 0.22f, 0, 0.6f, 1, 4);
            var hint = U.Label(mid, "ドラッグでイラストの位置・ホイールで拡大縮小（消しゴムの時：左ドラッグで枠を消す・右ドラッグで戻す）",
                16, new Color(0.7f, 0.7f, 0.8f), TextAnchor.MiddleCenter);
            U.Anchor(hint.rectTransform, 0, 0, 1, 0.04f);
            previewHolder = U.Rect("preview", mid);
            U.Anchor(previewHolder, 0, 0.04f, 1, 1, 0);

            // 右：操作
            var right = U.Panel(root, new Color(0.14f, 0.15f, 0.21f), "right");
            U.Anchor(right.rectTransform, 0.6f, 0, 1, 1, 4);
            var col = U.Rect("col", right.transform);
            U.Stretch(col, 16, 16, 16, 16);
            U.VL(col.gameObject, 10, 4);

            titleText = U.Label(col, "", 26, new Color(1f, 0.92f, 0.65f), TextAnchor.MiddleLeft, true, 14);
            U.LE(titleText.gameObject, pref: 70);

            Section(col, "イラスト");
            var r1 = Row(col);
            U.Btn(r1, "イラストを選ぶ…", PickIllust, new Color(0.2f, 0.42f, 0.3f), 18, 220, 50);
            U.Btn(r1, "イラストを外す", () => { CardArt.RemoveIllust(cur.Id); ReloadIllust(); Status("イラストを外しました（自動背景になります）"); }, new Color(0.4f, 0.25f, 0.25f), 18, 200, 50);
            U.Btn(r1, "illustフォルダ", () => CardArt.OpenFolder(CardArt.IllustDir), null, 16, 170, 50);
            var r2 = Row(col);
            U.Btn(r2, "縮小 −", () => Zoom(-0.1f), null, 18, 120, 46);
            zoomText = U.Label(r2, "", 20, Color.white, TextAnchor.MiddleCenter);
            U.Fixed(zoomText.rectTransform, 140, 46);
            U.LE(zoomText.gameObject, 140, 46);
            U.Btn(r2, "拡大 ＋", () => Zoom(0.1f), null, 18, 120, 46);
            // Puts zoom back to 1 and the offset at the centre, then saves and re-renders through
            // Changed(true).
            U.Btn(r2, "位置リセット", () => { var s = S; s.Zoom = 1f; s.Ox = 0f; s.Oy = 0f; Changed(true); }, null, 16, 150, 46);

            Section(col, "消しゴム（枠を消す）");
            var r4 = Row(col);
            // Flips between drag mode and eraser mode; the label text is rebuilt by
            // UpdateEraserText.
            eraserText = U.Btn(r4, "", () => { eraser = !eraser; UpdateEraserText(); }, new Color(0.45f, 0.3f, 0.55f), 18, 200, 46).GetComponentInChildren<Text>();
            // Brush steps down by 4 with a floor of 4, e.g. 18 → 14 → 10 → 6 → 4 → 4.
            U.Btn(r4, "小 −", () => { brush = Mathf.Max(4, brush - 4); UpdateEraserText(); }, null, 18, 90, 46);
            U.Btn(r4, "大 ＋", () => { brush = Mathf.Min(80, brush + 4); UpdateEraserText(); }, null, 18, 90, 46);
            var r5 = Row(col);
            U.Btn(r5, "１つ戻る", UndoErase, new Color(0.3f, 0.35f, 0.5f), 18, 160, 46);
            // PushUndo runs before clearing, so "１つ戻る" can bring the erased mask back.
            U.Btn(r5, "消した所を全部戻す", () => { PushUndo(); CardArt.ClearErase(cur.Id); Assets3D.Invalidate(cur.Id); Changed(false); Status("消した所を全部戻しました"); }, new Color(0.4f, 0.25f, 0.25f), 16, 200, 46);
            UpdateEraserText();

            Section(col, "テキスト");
            var r6 = Row(col);
            var il = U.Label(r6, "イラストレーター名", 18, Color.white, TextAnchor.MiddleLeft, false);
            U.Fixed(il.rectTransform, 190, 46);
            U.LE(il.gameObject, 190, 46);
            illusField = MakeInput(r6, 330);
            // Saves the name only when editing ends, not on every keystroke.
            illusField.onEndEdit.AddListener(v => { S.Illustrator = v; Changed(true); });
            var rF = Row(col);
            flavorBtnText = U.Btn(rF, "", () => { S.Flavor = !S.Flavor; Changed(true); }, null, 18, 260, 46).GetComponentInChildren<Text>();
            // Copies this card's illustrator name to every card in CardDB and saves the settings
            // once after the loop.
            U.Btn(rF, "名前を全カードに適用", () => { foreach (var c in CardDB.All.Values) CardArt.Settings(c.Id).Illustrator = S.Illustrator; CardArt.SaveSettings(); Status("イラストレーター名を全カードに設定しました"); }, null, 16, 250, 46);

            Section(col, "保存");
            var rs = Row(col);
            U.Btn(rs, "この画像を保存", AskSave, new Color(0.6f, 0.4f, 0.12f), 20, 250, 56);
            // Removes only the saved card image; the illustration and the settings stay.
            U.Btn(rs, "保存画像を削除", () => { CardArt.DeleteCardImage(cur.Id); RefreshList(); Status("カード画像を削除しました（ゲームでは文字表示に戻ります）"); }, new Color(0.4f, 0.25f, 0.25f), 17, 200, 56);
            var rb = Row(col);
            U.Btn(rb, "未作成のカードを一括保存", () => StartCoroutine(Batch(false)), new Color(0.25f, 0.35f, 0.55f), 17, 290, 52);
            U.Btn(rb, "全カードを一括保存（上書き）", () => StartCoroutine(Batch(true)), new Color(0.35f, 0.3f, 0.5f), 17, 300, 52);

            var r9 = Row(col);
            U.Btn(r9, "cardsフォルダを開く", () => CardArt.OpenFolder(CardArt.CardsDir), null, 16, 220, 46);
            // Passes the current card id, or 0 when nothing is selected.
            U.Btn(r9, "カード追加へ", () => app.ShowCardCreator(cur != null ? cur.Id : 0), new Color(0.55f, 0.3f, 0.5f), 18, 180, 46);
            U.Btn(r9, "戻る", () => app.ShowDebug(), null, 18, 140, 46);

            statusText = U.Label(col, "", 17, new Color(0.7f, 1f, 0.75f), TextAnchor.UpperLeft, true, 11);
            U.LE(statusText.gameObject, pref: 60);
            U.LE(U.Label(col, "・保存先：cards\\<番号>.png　→ 対戦・デッキ編集で画像表示されます\n" +
                "・illust\\<番号>.png（.jpg）に置いた画像はイラストとして自動で使われます\n" +
                "・イラストがないカードは色ごとの模様で自動生成されます\n" +
                "・スキャンした実物の画像を使う場合は cards フォルダに直接置いてください",
                15, new Color(0.75f, 0.78f, 0.85f), TextAnchor.UpperLeft, true, 10).gameObject, pref: 110);
        }

        /// <summary>
        /// Looks up the settings for cur.Id on every access, so it always follows the current
        /// selection; cur must not be null.
        /// </summary>
        ArtSettings S => CardArt.Settings(cur.Id);

        public int CurId => cur == null ? 0 : cur.Id;

        void Section(Transform col, string s)
        {
            U.LE(U.Label(col, "■ " + s, 19, new Color(1f, 0.85f, 0.5f), TextAnchor.LowerLeft).gameObject, pref: 34);
        }

        /// <summary>
        /// One horizontal row of controls with a preferred height of 58.
        /// </summary>
        RectTransform Row(Transform col)
        {
            var r = U.Rect("row", col);
            U.LE(r.gameObject, pref: 58);
            U.HL(r.gameObject, 8, 2, TextAnchor.MiddleLeft);
            return r;
        }

        // 白地の1行入力欄
        InputField MakeInput(Transform parent, float w)
        {
            var bg = U.Panel(parent, Color.white, "input");
            U.Fixed(bg.rectTransform, w, 46);
            U.LE(bg.gameObject, w, 46);
            var t = U.Label(bg.transform, "", 20, CardView.Dark, TextAnchor.MiddleLeft, false);
            U.Stretch(t.rectTransform, 8, 2, 8, 2);
            // Rich text is off so that names containing angle brackets appear as typed.
            t.supportRichText = false;
            var f = bg.gameObject.AddComponent<InputField>();
            f.textComponent = t;
            return f;
        }

        // ---------- カード一覧 ----------
        void BuildFilters()
        {
            U.Clear(filterRow);
            FBtn("全", colorFilter == null, () => colorFilter = null);
            foreach (var c in new[] { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature })
            {
                var cc = c;
                FBtn(Names.Civ(c), colorFilter == c, () => colorFilter = cc, CardView.Header(c));
            }
        }

        void FBtn(string s, bool on, System.Action a, Color? col = null)
        {
            // Order of steps: change the filter, rebuild the filter row to move the highlight,
            // then rebuild the list with the new filter.
            var b = U.Btn(filterRow, s, () => { a(); BuildFilters(); RefreshList(); },
                          on ? new Color(0.75f, 0.55f, 0.15f) : col ?? new Color(0.25f, 0.28f, 0.38f), 16, 62, 42);
            if (on) U.Outline(b.gameObject, Color.white, 2f);
        }

        /// <summary>
        /// Rebuilds the whole list from CardDB on each call; it runs after selecting, filtering,
        /// picking art, saving and deleting, so the marks stay current.
        /// </summary>
        void RefreshList()
        {
            U.Clear(listContent);
            foreach (var d in CardCreator.Sorted(CardDB.All.Values))
            {
                // Uses Civs rather than Civ, so a card with several colours shows under each of
                // its colours.
                if (colorFilter != null && !d.Civs.Contains((Civ)colorFilter)) continue;
                bool made = CardArt.HasCardImage(d.Id);
                bool hasIllust = CardArt.IllustPath(d.Id) != null;
                // The selected row is gold and skips FrameSplit; other rows take the card's frame
                // colour.
                var sel = d == cur ? new Color(0.95f, 0.8f, 0.4f) : CardView.Frame(d.Civ);
                var row = U.Panel(listContent, sel, "row");
                U.LE(row.gameObject, pref: 36);
                if (d != cur) CardView.FrameSplit(row, d);
                // Filled green dot = a saved card image exists, hollow grey = none; a blue 絵 marks
                // an illustration file, otherwise a full-width space keeps the names aligned.
                var mark = (made ? "<color=#108020>●</color>" : "<color=#999999>○</color>") +
                           (hasIllust ? "<color=#2050c0>絵</color>" : "　");
                var lb = U.FillLabel(row.transform, mark + " " + CardArt.CardNo(d) + " " + d.Name,
                                     15, CardView.Dark, TextAnchor.MiddleLeft, pad: 4, raycast: true);
                // 左クリックでそのカードを選ぶ
                Hover.On(row.gameObject).OnLeft = () => Select(d);
            }
        }

        // ---------- カード選択 ----------
        void Select(CardDef d)
        {
            if (cur != d) eraseUndo.Clear();
            cur = d;
            ReloadIllust();
            illusField.text = S.Illustrator;
            RefreshList();
            // Clears the status line unless the card already has a saved image.
            Status(CardArt.HasCardImage(d.Id) ? "このカードは画像保存済みです" : "");
        }

        /// <summary>
        /// Frees the old illustration and placeholder before loading. A load error is shown in the
        /// status line and leaves illust null, so the placeholder is used.
        /// </summary>
        void ReloadIllust()
        {
            if (illust != null) Destroy(illust);
            CardArt.ReleasePlaceholder(placeholder);
            illust = null;
            placeholder = null;
            try { illust = CardArt.LoadIllust(cur.Id); }
            catch (System.Exception e) { Status("イラストを読み込めませんでした：" + e.Message); }
            if (illust == null) placeholder = CardArt.Placeholder(cur);
            // Re-renders without saving, since the stored settings did not change.
            Changed(false);
        }

        void Zoom(float d)
        {
            // Clamped to 0.3–5, e.g. 0.3 − 0.1 stays 0.3 and 5 + 0.1 stays 5.
            S.Zoom = Mathf.Clamp(S.Zoom + d, 0.3f, 5f);
            Changed();
        }

        /// <summary>
        /// The central refresh: save is false when only displayed state changed. It updates the
        /// title, zoom and flavour labels, calls Assets3D.Invalidate for the card, then renders.
        /// </summary>
        void Changed(bool save = true)
        {
            if (save) CardArt.SaveSettings();
            titleText.text = "No." + CardArt.CardNo(cur) + "　" + cur.Name;
            zoomText.text = string.Format("×{0:0.0}", S.Zoom);
            flavorBtnText.text = S.Flavor ? "フレーバー：表示" : "フレーバー：非表示";
            Assets3D.Invalidate(cur.Id);
            RenderPreview();
        }

        void UpdateEraserText() { if (eraserText != null) eraserText.text = eraser ? string.Format("消しゴム：使う（{0}）", brush) : "消しゴム：使わない"; }

        // ---------- プレビュー ----------
        void RenderPreview()
        {
            lastRender = Time.time;
            previewDirty = false;
            if (previewTex != null) Destroy(previewTex);
            // Assets3D でプレビュー画像を作る
            previewTex = Assets3D.RenderPreview(cur, S, illust);
            if (previewImg == null)
            {
                U.Clear(previewHolder);
                var go = U.Rect("cardart", previewHolder);
                go.sizeDelta = new Vector2(630, 880);
                previewImg = go.gameObject.AddComponent<RawImage>();
                previewImg.raycastTarget = true;
                // If layout has not given the holder a size yet (10 or less), 1000×700 is assumed;
                // e.g. 1000×700 gives min(980/880, 680/630) ≈ 1.079.
                float holderH = previewHolder.rect.height > 10 ? previewHolder.rect.height : 1000;
                float holderW = previewHolder.rect.width > 10 ? previewHolder.rect.width : 700;
                previewScale = Mathf.Min((holderH - 20) / 880f, (holderW - 20) / 630f);
                go.localScale = Vector3.one * previewScale;
                go.anchorMin = go.anchorMax = new Vector2(0.5f, 0.5f);
                go.anchoredPosition = Vector2.zero;
                var d = go.gameObject.AddComponent<Dragger>();
                d.OnDragDelta = delta =>
                {
                    // In eraser mode the drag belongs to OnPaint, and a card with neither an
                    // illustration nor a Portrait has nothing to move.
                    if (eraser) return;
                    if (illust == null && cur.Portrait == null) return;
                    // Screen pixels per offset unit: the on-screen card width, times the zoom when
                    // an illustration is loaded. E.g. scale 1 and zoom 1 give 630, so a 63 px drag
                    // changes the offset by 63 × 2.2 / 630 = 0.22, within ±1.
                    float ppu = (illust != null ? 630 * previewScale * Mathf.Max(0.3f, S.Zoom) : 630 * previewScale);
                    S.Ox = Mathf.Clamp(S.Ox - delta.x * 2.2f / ppu, -1, 1);
                    S.Oy = Mathf.Clamp(S.Oy - delta.y * 2.2f / ppu, -1, 1);
                    dragDirty = true;   // 保存はドラッグが終わってから1回だけ（毎フレーム保存すると重くなる）
                    previewDirty = true;
                };
                d.OnPaint = (pos, restore) => { if (eraser) Paint(pos, restore); };
                // Saves the mask once per stroke, and only if Paint actually touched it during
                // that stroke.
                d.OnPaintEnd = () => { if (eraser && painted) { painted = false; CardArt.SaveErase(cur.Id); Assets3D.Invalidate(cur.Id); RenderPreview(); } };
                // Each wheel event is one ±0.1 zoom step, whatever its magnitude.
                d.OnWheel = v => Zoom(v > 0 ? 0.1f : -0.1f);
            }
            previewImg.texture = previewTex;
            // 輝き（フォイル）のマテリアルを付ける
            previewImg.material = Assets3D.FoilUI(cur);
        }

        /// <summary>
        /// Snapshots the whole mask; a null entry means no mask existed yet. When 50 entries are
        /// reached, the oldest one is dropped.
        /// </summary>
        void PushUndo()
        {
            var m = CardArt.EraseMask(cur.Id, false);
            eraseUndo.Add(m != null ? m.GetPixels32() : null);      // null＝消した所はまだ無い
            if (eraseUndo.Count > 50) eraseUndo.RemoveAt(0);        // 履歴は50段まで
        }

        /// <summary>
        /// Pops the newest snapshot. A null snapshot returns the card to having no mask; otherwise
        /// the pixels are written back into a mask obtained with create = true. Files are not
        /// touched while testNoSave is set.
        /// </summary>
        void UndoErase()
        {
            if (eraseUndo.Count == 0) { Status("これ以上戻れません"); return; }
            var snap = eraseUndo[eraseUndo.Count - 1];
            eraseUndo.RemoveAt(eraseUndo.Count - 1);
            if (snap == null)
            {
                // まっさらな状態に戻す（testNoSave中はファイルを触らない）
                if (testNoSave) CardArt.ForgetErase(cur.Id); else CardArt.ClearErase(cur.Id);
            }
            else
            {
                var m = CardArt.EraseMask(cur.Id, true);
                m.SetPixels32(snap); m.Apply();
                if (!testNoSave) CardArt.SaveErase(cur.Id);
            }
            Assets3D.Invalidate(cur.Id);
            RenderPreview();
            Status("１つ戻しました");
        }

        /// <summary>スクリーン座標のブラシを1回あてる。restore=true は右クリック（消しゴムを戻す）。</summary>
        void Paint(Vector2 screen, bool restore)
        {
            // Converts the screen point into the preview's local space; clicks outside the rect
            // are ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(previewImg.rectTransform, screen, null, out var lp)) return;
            // Treats the rect centre as the origin, so lp = (−315, 0) maps to u = 0, v = 0.5.
            var u = lp.x / 630f + 0.5f;
            var v = lp.y / 880f + 0.5f;
            if (u < 0 || u > 1 || v < 0 || v > 1) return;
            // ドラッグ中の最初の1回だけ履歴に記録する
            if (!painted) PushUndo();
            var m = CardArt.EraseMask(cur.Id, true);
            int mw = m.width, mh = m.height;
            // Scales the brush from preview pixels to mask pixels, e.g. a 315-wide mask with brush
            // 18 gives r = 9.
            float r = brush * mw / 630f;
            int cx = Mathf.RoundToInt(u * mw), cy = Mathf.RoundToInt(v * mh);
            // The extra pixel makes the scan box cover a fractional radius and its soft edge.
            int rr = Mathf.CeilToInt(r) + 1;
            for (int y = Mathf.Max(0, cy - rr); y <= Mathf.Min(mh - 1, cy + rr); y++)
                for (int x = Mathf.Max(0, cx - rr); x <= Mathf.Min(mw - 1, cx + rr); x++)
                {
                    float dist = Mathf.Sqrt((x - cx) * (float)(x - cx) + (y - cy) * (float)(y - cy));
                    // Gives a one-pixel soft rim: at r = 9 a pixel at distance 8.5 gets k = 0.5,
                    // and pixels farther than r are skipped.
                    float k = Mathf.Clamp01(r - dist);
                    if (k <= 0) continue;
                    float old = m.GetPixel(x, y).r;
                    // Erasing takes the max and restoring takes the min with 1 − k, so going over
                    // the same spot again never undoes the stroke's own effect.
                    float val = restore ? Mathf.Min(old, 1 - k) : Mathf.Max(old, k);
                    m.SetPixel(x, y, new Color(val, val, val, 1));
                }
            m.Apply();
            painted = true;
            previewDirty = true;   // プレビューは再描画するが、保存はドラッグの終わりに1回だけ
        }

        void Update()
        {
            // ドラッグで動かした位置・拡大は、ドラッグが終わった所で保存する（あいだは軽量プレビューだけ）
            if (dragDirty && !Input.GetMouseButton(0))
            {
                dragDirty = false;
                CardArt.SaveSettings();
                Assets3D.Invalidate(cur.Id);
            }
            // While previewDirty is set, renders at most once per 0.12 s; the flag stays set until
            // a render runs, so the last change is still drawn.
            if (previewDirty && Time.time - lastRender > 0.12f) RenderPreview();
        }

        /// <summary>自動テスト用：プレビューの左端を消しゴムで1本なぞる</summary>
        public void TestErase()
        {
            eraser = true;
            var pr = previewImg.rectTransform;
            for (float k = 0; k <= 1f; k += 0.02f)
            {
                var lp = new Vector2(Mathf.Lerp(-0.48f, -0.3f, k) * 630, Mathf.Lerp(0.1f, -0.2f, k) * 880);
                Paint(RectTransformUtility.WorldToScreenPoint(null, pr.TransformPoint(lp)), restore: false);
            }
            painted = false;
            Assets3D.Invalidate(cur.Id);
            RenderPreview();
        }

        /// <summary>
        /// testNoSave is set only for the length of this one UndoErase call.
        /// </summary>
        public void TestUndo()
        {
            testNoSave = true;
            UndoErase();
            testNoSave = false;
        }

        public void TestSelect(CardDef d) { Select(d); }

        // ---------- イラスト ----------
        async void PickIllust()
        {
            if (busy) return;
            busy = true;
            Status("ファイル選択ダイアログを開いています…");
            string path = await CardArt.PickFileAsync();
            busy = false;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Status(CardArt.PickCancelText); return; }
            try
            {
                CardArt.ImportIllust(cur.Id, path);
                var s = S; s.Zoom = 1f; s.Ox = 0f; s.Oy = 0f;
                ReloadIllust();
                CardArt.SaveSettings();
                RefreshList();
                Status(string.Format("イラストを読み込みました：{0}\n（illust\\{1}{2} にコピーしました）", Path.GetFileName(path), cur.Id, Path.GetExtension(path)));
            }
            catch (System.Exception e) { Status("読み込みに失敗しました：" + e.Message); }
        }

        // ---------- 保存（画像のほか GIF アニメも作れる） ----------
        void AskSave()
        {
            if (busy || cur == null) return;
            if (saveAsk != null) Destroy(saveAsk);
            var blk = U.Panel(transform, new Color(0, 0, 0, 0.55f), "saveAsk");
            U.Stretch(blk.rectTransform, 0, 0, 0, 0);
            blk.transform.SetAsLastSibling();
            saveAsk = blk.gameObject;
            var box = U.Panel(blk.transform, new Color(0.12f, 0.16f, 0.26f, 0.98f), "box");
            box.rectTransform.sizeDelta = new Vector2(760, 400);
            U.Outline(box.gameObject, new Color(0.5f, 0.75f, 1), 3);
            U.VL(box.gameObject, 12, 22, TextAnchor.UpperCenter, false);
            var msg = U.Label(box.transform, "保存のしかたを選んでください", 26, Color.white, TextAnchor.MiddleCenter, false);
            U.LE(msg.gameObject, 700, 50); U.Fixed(msg.rectTransform, 700, 50);
            U.Btn(box.transform, "画像（PNG）：ゲームで使うカード画像", () => { Destroy(saveAsk); SaveCurrent(); }, new Color(0.6f, 0.4f, 0.12f), 20, 700, 64);
            U.Btn(box.transform, "GIFアニメーション：カードの光り方つき", () => { Destroy(saveAsk); StartCoroutine(SaveGif()); }, new Color(0.45f, 0.3f, 0.65f), 20, 700, 64);
            var g1 = U.Label(box.transform, string.Format("GIF は card_gif\\{0}.gif に保存します（ゲームのカード画像は変えません）", cur.Id), 16, new Color(0.75f, 0.85f, 1), TextAnchor.MiddleCenter, false);
            U.LE(g1.gameObject, 700, 34); U.Fixed(g1.rectTransform, 700, 34);
            U.Btn(box.transform, "やめる", () => Destroy(saveAsk), new Color(0.35f, 0.38f, 0.45f), 18, 300, 50);
        }

        /// <summary>
        /// Points to the auto-test folder only when AutoTest is on and AutoTestDir is set;
        /// otherwise it is under CardArt.BaseDir.
        /// </summary>
        public static string GifDir
        {
            get
            {
                // 自動テスト中はテスト用フォルダに書く
                string root = App.I != null && App.I.AutoTest && App.I.AutoTestDir != null ? App.I.AutoTestDir : CardArt.BaseDir;
                return Path.Combine(root, "card_gif");
            }
        }

        /// <summary>完成形（画像＋金属光）をアニメ化して card_gif\＜番号＞.gif に保存する（ゲームのカード画像は変えない）</summary>
        System.Collections.IEnumerator SaveGif()
        {
            if (busy) yield break;
            busy = true;
            Status("GIFアニメを作っています…");
            // Waits one frame so the status text is drawn before the heavy work.
            yield return null;
            string path = null;
            System.Exception err = null;
            Texture2D bake = null;
            Material mat = null;
            RenderTexture rt = null;
            try
            {
                Directory.CreateDirectory(GifDir);
                bake = Assets3D.RenderPreview(cur, S, illust);   // プレビューと同じ見た目を1枚起こす
                mat = Assets3D.FoilUI(cur);                      // 光のマテリアル（無ければ null＝光らないGIF）
                // With _FoilTimeOn at 1 the material is driven by _FoilTime set below; the finally
                // block puts it back to 0.
                if (mat != null) mat.SetFloat("_FoilTimeOn", 1f);
                int w = bake.width, h = bake.height;
                rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
                var frames = new List<Color32[]>();
                var tmp = new Texture2D(w, h, TextureFormat.RGBA32, false);
                int n = mat != null ? GifFrames : 1;   // 光らないカードは画像1枚
                for (int i = 0; i < n; i++)
                {
                    // Frame time = 4.8 × i / 48, so frames fall at 0.0, 0.1 … 4.7 s and the loop
                    // wraps to frame 0 without a repeated frame.
                    if (mat != null) mat.SetFloat("_FoilTime", GifCycle * i / n);
                    var prev = RenderTexture.active;
                    // ReadPixels reads from the active RenderTexture, so rt is made active and the
                    // previous one is restored afterwards.
                    RenderTexture.active = rt;
                    GL.Clear(true, true, new Color(0, 0, 0, 0));
                    if (mat != null) Graphics.Blit(bake, rt, mat);
                    else Graphics.Blit(bake, rt);
                    tmp.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                    tmp.Apply(false);
                    RenderTexture.active = prev;
                    // テクスチャの並びは下→上、GIF は上→下なので行を入れ替える
                    var pix = tmp.GetPixels32();
                    var flip = new Color32[pix.Length];
                    // Destination row y takes source row h − 1 − y, e.g. with h = 880 the top GIF
                    // row comes from texture row 879.
                    for (int y = 0; y < h; y++) System.Array.Copy(pix, (h - 1 - y) * w, flip, y * w, w);
                    frames.Add(flip);
                    if (i == 0 && App.I != null && App.I.AutoTest)   // 自動テスト用：目視確認のため PNG でも残す
                        File.WriteAllBytes(Path.Combine(GifDir, cur.Id + "_frame0.png"), tmp.EncodeToPNG());
                }
                Object.Destroy(tmp);
                Directory.CreateDirectory(GifDir);
                path = Path.Combine(GifDir, cur.Id + ".gif");
                // A single frame gets delay 0, which makes a still GIF.
                GifWriter.Write(path, frames, w, h, n > 1 ? GifDelayCs : 0);
                // Set only after a successful write; tests watch it as the completion signal.
                LastGifPath = path;
            }
            catch (System.Exception e) { err = e; Debug.LogWarning(e); }
            finally
            {
                if (rt != null) { rt.Release(); Object.Destroy(rt); }
                if (mat != null) mat.SetFloat("_FoilTimeOn", 0f);
                if (bake != null) Destroy(bake);
                busy = false;
            }
            if (err != null) Status("GIFの保存に失敗しました：" + err.Message);
            else Status("GIFアニメを保存しました：card_gif\\" + cur.Id + ".gif（" + ((new FileInfo(path).Length) / 1024) + "KB）");
        }

        /// <summary>自動テスト用：指定カードをGIF保存する（カード画像は触らない）</summary>
        public System.Collections.IEnumerator SaveGifForTest(int id)
        {
            var c = CardDB.Get(id);
            if (c == null) yield break;
            cur = c;
            illust = CardArt.LoadIllust(id);
            yield return SaveGif();
        }

        /// <summary>
        /// Writes cards/&lt;id&gt;.png, then deletes any .jpg or .jpeg with the same id.
        /// </summary>
        void SaveCurrent()
        {
            if (busy) return;
            try
            {
                string path = System.IO.Path.Combine(CardArt.CardsDir, cur.Id + ".png");
                CardArt.Render(cur, S, illust, path);
                RemoveJpg(cur.Id);
                RefreshList();
                Status(string.Format("保存しました：cards\\{0}{1}", cur.Id, ".sbi"));
            }
            catch (System.Exception e) { Status("保存に失敗しました：" + e.Message); }
        }

        static void RemoveJpg(int id)
        {
            foreach (var ext in new[] { ".jpg", ".jpeg" })
            {
                string p = System.IO.Path.Combine(CardArt.CardsDir, id + ext);
                if (System.IO.File.Exists(p)) File.Delete(p);
            }
        }

        /// <summary>
        /// Works on an id-sorted copy of the cards and renders one card per frame. Illustration
        /// load errors are swallowed, so art stays null. The first render error clears busy,
        /// reports the card number and stops the batch.
        /// </summary>
        System.Collections.IEnumerator Batch(bool overwrite)
        {
            if (busy) yield break;
            busy = true;
            int n = 0;
            foreach (var d in CardDB.All.Values.OrderBy(x => x.Id).ToList())
            {
                if (!overwrite && CardArt.HasCardImage(d.Id)) continue;
                Texture2D art = null;
                try { art = CardArt.LoadIllust(d.Id); } catch { }
                var s = CardArt.Settings(d.Id);
                string err = null;
                try
                {
                    CardArt.Render(d, s, art, System.IO.Path.Combine(CardArt.CardsDir, d.Id + ".png"));
                    RemoveJpg(d.Id);
                }
                catch (System.Exception e) { err = e.Message; }
                finally
                {
                    // Each card's illustration is destroyed right after its render, so only one is
                    // held at a time.
                    if (art != null) Destroy(art);
                }
                if (err != null)
                {
                    busy = false;
                    RefreshList();
                    Status(string.Format("一括保存に失敗しました（No.{0:000}）：{1}", d.Id, err));
                    yield break;
                }
                // n counts only cards that rendered without error.
                Status(string.Format("一括保存中… {0}枚（No.{1:000}）", ++n, d.Id));
                yield return null;  // 1枚ごとに画面を更新
            }
            busy = false;
            RefreshList();
            Status(string.Format("一括保存が完了しました（{0}枚）", n));
        }

        /// <summary>
        /// The null check covers calls made before Build has created the label.
        /// </summary>
        void Status(string s) { if (statusText != null) statusText.text = s; }

        /// <summary>
        /// Test entry point: re-renders every card, overwriting existing images.
        /// </summary>
        public System.Collections.IEnumerator BatchForTest() { return Batch(true); }
    }
}
