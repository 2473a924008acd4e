/*
 * Shows a deck-selection screen: a grid of saved-deck tiles on the left, a preview of the selected
 * deck on the right, and buttons to edit, copy or delete it. Init picks the selection and calls
 * Build, which lays out the panels once and then fills them through BuildList and BuildPreview;
 * those two rerun whenever the selection or app.Saved changes. Thumbnails whose image is not ready
 * start as card backs and are queued, and Update swaps in the real textures within a per-frame
 * time budget. Copy and delete edit app.Saved, persist it with SaveDecks, and rebuild both panes.
 * A static lastName carries the selected deck's name from one screen instance to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class DeckListScreen : MonoBehaviour
    {
        /// <summary>
        /// The UI references below are only assigned in Build, so Init must run before any rebuild,
        /// click or test hook touches them.
        /// </summary>
        private App app;
        private RectTransform root, listContent, previewContent, overlayRoot, buttonsRow;
        private Text headText, infoText, msgText;
        private DeckList sel;
        /// <summary>
        /// Maps each deck to its selection ring; refilled by every BuildList and read by
        /// UpdateRings to show exactly the selected deck's ring.
        /// </summary>
        private readonly Dictionary<DeckList, Image> rings = new Dictionary<DeckList, Image>();
        /// <summary>
        /// Thumbnails still waiting for their real texture; Update drains this preview queue before
        /// the list queue, and each rebuild clears its own queue so stale entries are dropped.
        /// </summary>
        private readonly Queue<(RawImage, CardDef)> pendingPreview = new Queue<(RawImage, CardDef)>();
        private readonly Queue<(RawImage, CardDef)> pendingList = new Queue<(RawImage, CardDef)>();
        /// <summary>
        /// True only until the first BuildList finishes, so the staggered entrance animation plays
        /// once; tiles rebuilt after a copy or delete appear without it.
        /// </summary>
        private bool enterTiles = true;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.2f), Orange = new Color(1f, 0.7f, 0.2f), Pink = new Color(0.95f, 0.45f, 0.5f), WarnCol = new Color(0.75f, 0.2f, 0.1f);

        private const float TileW = 212f, TileH = 316f, CardW = 170f, CardH = 237f, PreviewW = 78f, PreviewH = 109f;
        public DeckList Selected => sel;
        /// <summary>
        /// Counts active children of the list grid, which includes the "new deck" tile, so three
        /// saved decks give 4.
        /// </summary>
        public int TileCount => listContent.Cast<Transform>().Count(t => t.gameObject.activeSelf);
        /// <summary>テスト用: デッキをタップ（選択 / 選択中のもう一度で編集へ）</summary>
        public void TestClick(DeckList d) { ClickTile(d); }
        /// <summary>テスト用: コピー</summary>
        public void TestCopy() { CopySelected(); }
        /// <summary>テスト用: 削除モーダルを開く</summary>
        public void TestDelete() { AskDelete(); }

        public void Init(App a, DeckList select)
        {
            app = a;
            // Fallback order: the requested deck if it is still saved, else the first deck whose
            // name matches lastName, else the first saved deck, else null when nothing is saved.
            sel = (select != null && app.Saved.Contains(select)) ? select : (app.Saved.FirstOrDefault(d => d.Name == lastName) ?? app.Saved.FirstOrDefault());
            Build();
        }
        /// <summary>
        /// Static, so it survives across screen instances; BuildPreview rewrites it each time, and
        /// it becomes null when no deck is selected.
        /// </summary>
        private static string lastName;

        void Update()
        {
            // About 12 ms of thumbnail loading per frame; the time is checked before each item, so
            // at least one item is processed per frame and the last one may overrun the budget.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while ((pendingPreview.Count > 0 || pendingList.Count > 0) && sw.ElapsedMilliseconds < 12)
            {
                RawImage ri; CardDef d;
                if (pendingPreview.Count > 0) { (ri, d) = pendingPreview.Dequeue(); }
                else if (pendingList.Count > 0) { (ri, d) = pendingList.Dequeue(); }
                else break;
                // Unity's overloaded equality treats destroyed objects as null, so images removed
                // by a rebuild before their turn are skipped.
                if (ri == null) continue;
                ri.texture = Assets3D.CardThumb(d);
                ri.material = Assets3D.FoilUILite(d);
            }
        }

        private Text Lbl(Transform p, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = false)
        {
            // Labels ignore raycasts so hover and clicks reach the tile underneath; the bold flag
            // only chooses between two fonts.
            var t = U.Label(p, s, size, c, a);
            t.font = bold ? DeckEditor.FontDB : DeckEditor.FontM;
            t.raycastTarget = false;
            return t;
        }
        private Image Glass(float x0, float y0, float x1, float y1, string name)
        {
            var p = U.Panel(root, DeckEditor.PanelCol, name);
            U.Anchor(p.rectTransform, x0, y0, x1, y1, 8);
            U.Outline(p.gameObject, DeckEditor.Edge, 2);
            // The entrance delay grows with root.childCount, so a panel created later starts its
            // animation a little later than earlier ones.
            MenuDeco.Gloss(p.transform); MenuDeco.Enter(p, 0.04f * root.childCount, 0.985f, 0.28f);
            return p;
        }
        /// <summary>一覧のサムネ: 画像があれば即、なければ裏面を出して次フレームで追加読込</summary>
        private RawImage Thumb(RectTransform parent, CardDef def, float w, float h, Queue<(RawImage, CardDef)> queue)
        {
            var ri = U.Rect("card", parent).gameObject.AddComponent<RawImage>();
            ri.rectTransform.sizeDelta = new Vector2(w, h);
            ri.raycastTarget = false;
            // Ready images are applied at once; otherwise the back is shown and the pair is queued
            // for Update.
            if (Assets3D.ThumbReady(def.Id)) { ri.texture = Assets3D.CardThumb(def); ri.material = Assets3D.FoilUILite(def); }
            else { ri.texture = Assets3D.Back; queue.Enqueue((ri, def)); }
            return ri;
        }

        /// <summary>表紙にするカード（マスター、なければ最初に見つかったカード）。見つからなければnull（裏面表示）</summary>
        private static CardDef CoverOf(DeckList d)
        {
            // A Master of 0 means no master is set; ids missing from CardDB are skipped, and null
            // is returned when no card in the deck is known.
            if (d.Master != 0 && CardDB.All.TryGetValue(d.Master, out var m)) return m;
            foreach (var id in d.Cards) if (CardDB.All.TryGetValue(id, out var c)) return c;
            return null;
        }

        private void Build()
        {
            root = (RectTransform)transform;
            DeckEditor.Background(root);
            DeckEditor.TopBand(root, "デッキ編集", app.ShowTitle);

            var list = Glass(0f, 0f, 0.615f, 0.92f, "list");
            // 一覧の見出し帯
            var head = MD.Raw(list.transform, MD.HGrad, new Color(DeckEditor.Sky.r, DeckEditor.Sky.g, DeckEditor.Sky.b, 0.75f), "head");
            // The header band takes the top 7% of the list panel; the scroll area below takes the
            // remaining 93%.
            U.Anchor(head.rectTransform, 0f, 0.93f, 1f, 1f, 0);
            var title = Lbl(list.transform, "編集するデッキを選んでください", 24, DeckEditor.Ink, TextAnchor.MiddleLeft, true);
            U.Anchor(title.rectTransform, 0f, 0.93f, 0.55f, 1f, 0);
            title.rectTransform.offsetMin = new Vector2(20, 0);
            msgText = Lbl(list.transform, "", 18, new Color(0.75f, 0.3f, 0.05f), TextAnchor.MiddleRight, true);
            U.Anchor(msgText.rectTransform, 0.55f, 0.93f, 1f, 1f, 0);
            msgText.rectTransform.offsetMax = new Vector2(-16, 0);

            var sr = U.Scroll(list.transform, true, out listContent, new Color(1, 1, 1, 0.3f));
            // The list content gets its own canvas through DeckEditor.OwnCanvas, as the preview
            // content does further down.
            DeckEditor.OwnCanvas(listContent.gameObject);
            U.Anchor(sr.GetComponent<RectTransform>(), 0f, 0f, 1f, 0.93f, 8);
            DeckEditor.AddScrollbar(sr);
            var grid = U.Grid(listContent.gameObject, new Vector2(TileW, TileH), new Vector2(12, 14), 10);
            grid.childAlignment = TextAnchor.UpperLeft;

            // 右: プレビュー
            var prev = Glass(0.62f, 0f, 1f, 0.92f, "preview");
            var ph = MD.Raw(prev.transform, MD.HGrad, new Color(DeckEditor.Sky.r, DeckEditor.Sky.g, DeckEditor.Sky.b, 0.75f), "head");
            U.Anchor(ph.rectTransform, 0f, 0.91f, 1f, 1f, 0);

            headText = Lbl(prev.transform, "", 28, DeckEditor.Ink, TextAnchor.MiddleLeft, true);
            // Long deck names shrink down to 14 pt instead of overflowing the header.
            headText.resizeTextForBestFit = true; headText.resizeTextMinSize = 14; headText.resizeTextMaxSize = 28;
            U.Anchor(headText.rectTransform, 0f, 0.91f, 1f, 1f, 0);
            headText.rectTransform.offsetMin = new Vector2(20, 0);
            headText.rectTransform.offsetMax = new Vector2(-12, 0);

            infoText = Lbl(prev.transform, "", 19, DeckEditor.InkSub, TextAnchor.MiddleLeft, true);
            U.Anchor(infoText.rectTransform, 0f, 0.815f, 1f, 0.91f, 0);
            infoText.rectTransform.offsetMin = new Vector2(20, 0);
            infoText.rectTransform.offsetMax = new Vector2(-12, 0);
            // Wrapping lets the validation warning on the second line continue onto further lines
            // instead of running off the panel.
            infoText.horizontalOverflow = HorizontalWrapMode.Wrap;

            var pr = U.Scroll(prev.transform, true, out previewContent, new Color(1, 1, 1, 0.3f));
            DeckEditor.OwnCanvas(previewContent.gameObject);
            // The preview grid spans 12.5% to 81.5% of the panel height, between the info text
            // above and the button row below.
            U.Anchor(pr.GetComponent<RectTransform>(), 0f, 0.125f, 1f, 0.815f, 8);
            var pgrid = U.Grid(previewContent.gameObject, new Vector2(PreviewW, PreviewH), new Vector2(6, 8), 8);
            pgrid.childAlignment = TextAnchor.UpperLeft;

            // プレビュー下部のボタン
            buttonsRow = U.Rect("buttons", prev.transform);
            U.Anchor(buttonsRow, 0f, 0f, 1f, 0.125f, 6);
            U.HL(buttonsRow.gameObject, 14f, 4, TextAnchor.MiddleCenter);
            DeckEditor.SkyBtn(buttonsRow, "編集する", OpenSelected, 300, 76f, 28, Orange).gameObject.AddComponent<MDPulseGlow>();
            DeckEditor.SkyBtn(buttonsRow, "コピー", CopySelected, 160, 66f, 22);
            DeckEditor.SkyBtn(buttonsRow, "削除", AskDelete, 140, 66f, 22, Pink);

            // Created after every other panel, so it sits last under root and the delete dialog
            // placed in it draws above the rest of the screen.
            overlayRoot = U.Rect("overlay", root);
            U.Stretch(overlayRoot, 0, 0, 0, 0);

            // BuildPreview toggles buttonsRow, so it must run after the row is created above.
            BuildList();
            BuildPreview();
        }

        private void BuildList()
        {
            // Clears the old tiles, rings and pending list thumbnails together so no entry points
            // at a tile from a previous build.
            U.Clear(listContent);
            rings.Clear();
            pendingList.Clear();
            // Added first so the new-deck tile always fills the first grid cell, followed by one
            // tile per saved deck in list order.
            NewTile();
            foreach (var d in app.Saved) DeckTile(d);
            // Runs after all tiles exist because DeckTile is what fills rings.
            UpdateRings();
            enterTiles = false;
        }

        /// <summary>クリックできるタイルの土台</summary>
        private Image TileBase(string name, out RectTransform rt, Action click)
        {
            var box = U.Panel(listContent, new Color(1, 1, 1, 0.72f), name);
            box.sprite = DeckEditor.RoundSprite; box.type = Image.Type.Sliced;
            rt = box.rectTransform;
            var tr = box.transform;
            var h = Hover.On(box.gameObject);
            h.OnEnter = () => tr.localScale = Vector3.one * 1.03f;
            h.OnExit = () => tr.localScale = Vector3.one;
            h.OnLeft = click;
            // Delay is 0.12 + 0.035 × child count, capped from the 14th child on, so it never
            // exceeds 0.12 + 0.035 × 14 = 0.61.
            if (enterTiles) MenuDeco.Enter(box, 0.12f + 0.035f * Mathf.Min(listContent.childCount, 14), 0.9f, 0.26f);
            return box;
        }

        private void NewTile()
        {
            // Passing null to ShowDeckEditor is how this tile asks for a new deck rather than an
            // existing one.
            var box = TileBase("new", out var tr, () => { SFX.Play("decide", 0.7f); app.ShowDeckEditor(null); });
            box.color = new Color(1f, 0.95f, 0.8f, 0.8f);
            var ring = U.Panel(tr, new Color(Orange.r, Orange.g, Orange.b, 0.9f), "ring");
            ring.raycastTarget = false;
            ring.sprite = DeckEditor.RingSprite; ring.type = Image.Type.Sliced;
            U.Stretch(ring.rectTransform, 0, 0, 0, 0);
            var plus = Lbl(tr, "＋", 96, Orange, TextAnchor.MiddleCenter, true);
            U.Anchor(plus.rectTransform, 0f, 0.3f, 1f, 0.95f, 0);
            U.Outline(plus.gameObject, new Color(0.6f, 0.3f, 0f, 0.9f), 2);
            var t = Lbl(tr, "新しいデッキ", 24, DeckEditor.Ink, TextAnchor.MiddleCenter, true);
            U.Anchor(t.rectTransform, 0f, 0.08f, 1f, 0.3f, 0);
        }

        private void DeckTile(DeckList d)
        {
            var box = TileBase("deck", out var tr, () => ClickTile(d));
            var cover = CoverOf(d);
            RawImage ri;
            // A deck with no known card shows a plain back and is never queued, since there is no
            // card to load.
            if (cover != null) ri = Thumb(tr, cover, CardW, CardH, pendingList);
            else
            {
                ri = U.Rect("card", tr).gameObject.AddComponent<RawImage>();
                ri.rectTransform.sizeDelta = new Vector2(CardW, CardH);
                ri.texture = Assets3D.Back;
                ri.raycastTarget = false;
            }
            var rrt = ri.rectTransform;
            // The cover hangs from the tile's top centre, 8 units below the top edge.
            rrt.anchorMin = rrt.anchorMax = new Vector2(0.5f, 1f); rrt.pivot = new Vector2(0.5f, 1f);
            rrt.anchoredPosition = new Vector2(0, -8f);

            var dn = Lbl(tr, d.Name, 20, DeckEditor.Ink, TextAnchor.MiddleCenter, true);
            dn.resizeTextForBestFit = true; dn.resizeTextMinSize = 11; dn.resizeTextMaxSize = 20;
            // Rich text is off so the deck name is shown literally and tag-like text in a name is
            // not interpreted.
            dn.supportRichText = false;
            var dnrt = dn.rectTransform;
            dnrt.anchorMin = new Vector2(0, 0); dnrt.anchorMax = new Vector2(1, 0);
            dnrt.pivot = new Vector2(0.5f, 0f);
            dnrt.sizeDelta = new Vector2(-14, 38);
            dnrt.anchoredPosition = new Vector2(0, 28);
            var warn = d.Validate() != null;
            var cnt = Lbl(tr, $"{d.Cards.Count}枚{(warn ? "\u3000⚠" : "")}{(d.HasIllegal ? "\u3000違法" : "")}", 16, warn || d.HasIllegal ? WarnCol : DeckEditor.InkSub, TextAnchor.MiddleCenter, true);
            var rt = cnt.rectTransform;
            rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(-14, 24);
            rt.anchoredPosition = new Vector2(0, 6);

            // 選択リング
            var ring = U.Panel(tr, Gold, "ring");
            ring.raycastTarget = false;
            ring.sprite = DeckEditor.RingSprite; ring.type = Image.Type.Sliced;
            // The ring extends 3 units past the tile on every side.
            U.Stretch(ring.rectTransform, -3, -3, -3, -3);
            rings[d] = ring;

            // Illegal decks get the editor's illegal marking, and their name is drawn in white.
            if (d.HasIllegal) { DeckEditor.MarkIllegal(box); dn.color = Color.white; }
        }

        /// <summary>右のプレビュー: 選択中のデッキの名前・枚数・マスター・警告と、カード一覧（コスト順）</summary>
        private void BuildPreview()
        {
            // Recorded on every rebuild, so reopening the screen reselects a deck with this name
            // through Init's fallback.
            lastName = sel?.Name;
            U.Clear(previewContent);
            pendingPreview.Clear();
            // Hiding the buttons when nothing is selected keeps them from being pressed then; the
            // handlers still check sel themselves because the test hooks call them directly.
            buttonsRow.gameObject.SetActive(sel != null);
            if (sel == null) { headText.text = "デッキがありません"; infoText.text = ""; return; }
            headText.text = sel.Name;
            var master = sel.Master != 0 && CardDB.All.TryGetValue(sel.Master, out var m) ? m.Name : "自動";
            var warn = sel.Validate();
            infoText.text = $"{sel.Cards.Count}枚\u3000マスター：{master}" + (warn != null ? "\n⚠ " + warn : "");
            infoText.color = warn != null ? WarnCol : DeckEditor.InkSub;
            // Ids unknown to CardDB are dropped; the rest are sorted by cost, then id, and each
            // copy of a card gets its own thumbnail.
            foreach (var def in sel.Cards.Where(CardDB.All.ContainsKey).Select(CardDB.Get).OrderBy(d => d.Cost).ThenBy(d => d.Id))
                Thumb(previewContent, def, PreviewW, PreviewH, pendingPreview);
        }

        private void UpdateRings()
        {
            // Null rings are skipped, so entries whose image has been destroyed cause no error.
            foreach (var k in rings) if (k.Value != null) k.Value.gameObject.SetActive(k.Key == sel);
        }

        private void ClickTile(DeckList d)
        {
            // A second click on the already selected tile opens it in the editor; any other click
            // changes the selection and rebuilds only the preview, not the list.
            if (d == sel) { SFX.Play("decide", 0.7f); OpenSelected(); return; }
            SFX.Play("tick", 0.7f);
            sel = d; msgText.text = ""; UpdateRings();
            BuildPreview();
        }

        private void OpenSelected()
        {
            if (sel != null) app.ShowDeckEditor(sel);
        }

        /// <summary>「名」→「名（コピー）」→「名（コピー2）」…15文字以内・未使用名</summary>
        private string CopyName(string name)
        {
            // Strips one trailing copy suffix first, so copying "炎デッキ（コピー）" yields "炎デッキ（コピー2）" if
            // that name is free, not a doubled suffix.
            var baseName = System.Text.RegularExpressions.Regex.Replace(name ?? "", @"（コピー\d*）$", "");
            for (int n = 1; ; n++)
            {
                var suffix = n == 1 ? "（コピー）" : $"（コピー{n}）";
                // The name is kept within 15 characters (UTF-16 units): "（コピー）" is 5 long and
                // leaves 10 for the base name, while "（コピー2）" is 6 long and leaves 9. The loop
                // ends at the first candidate no saved deck uses, compared by exact string match.
                var room = System.Math.Max(1, 15 - suffix.Length);
                var cand = (baseName.Length > room ? baseName.Substring(0, room) : baseName) + suffix;
                if (!app.Saved.Any(d => d.Name == cand)) return cand;
            }
        }

        private void CopySelected()
        {
            if (sel == null) return;
            var copy = sel.Clone();
            copy.Name = CopyName(sel.Name);
            var i = app.Saved.IndexOf(sel);
            // An index of -1 means the original is not in the list, and the copy is appended at
            // the end instead.
            app.Saved.Insert(i < 0 ? app.Saved.Count : i + 1, copy);   // 右隣に並べて「違いが分かる」
            app.SaveDecks();
            // Captured before sel is replaced so the message below names the source deck.
            var from = sel.Name;
            sel = copy;                                                  // コピーを選択
            BuildList(); BuildPreview();
            msgText.text = $"「{from}」をコピーしました";
        }

        private void AskDelete()
        {
            if (sel == null) return;
            var target = sel;                         // 確認中に選択が変わっても狙いを固定（削除漏れ防止）
            // Clearing first keeps repeated requests from stacking several dialogs.
            U.Clear(overlayRoot);
            var shade = U.Panel(overlayRoot, new Color(0.05f, 0.2f, 0.35f, 0.45f), "ov");
            U.Stretch(shade.rectTransform, 0, 0, 0, 0);

            var box = U.Panel(shade.transform, new Color(0.93f, 0.98f, 1f, 0.97f), "box");
            box.rectTransform.anchorMin = box.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            box.rectTransform.sizeDelta = new Vector2(760, 320);
            U.Outline(box.gameObject, DeckEditor.Edge, 3);
            var head = MD.Raw(box.transform, MD.HGrad, new Color(DeckEditor.Sky.r, DeckEditor.Sky.g, DeckEditor.Sky.b, 0.85f), "head");
            head.rectTransform.anchorMin = new Vector2(0, 1); head.rectTransform.anchorMax = new Vector2(1, 1);
            head.rectTransform.pivot = new Vector2(0.5f, 1); head.rectTransform.sizeDelta = new Vector2(0, 64);
            var ht = Lbl(box.transform, "確認", 28, DeckEditor.Ink, TextAnchor.MiddleLeft, true);
            ht.rectTransform.anchorMin = new Vector2(0, 1); ht.rectTransform.anchorMax = new Vector2(1, 1);
            ht.rectTransform.pivot = new Vector2(0.5f, 1); ht.rectTransform.sizeDelta = new Vector2(-40, 64);
            ht.rectTransform.anchoredPosition = Vector2.zero;
            var t = Lbl(box.transform, $"「{target.Name}」を削除しますか？\n削除すると元に戻せません。", 24, DeckEditor.Ink, TextAnchor.MiddleCenter, true);
            U.Stretch(t.rectTransform, 20, 70, 20, 90);
            t.supportRichText = false;
            var row = U.Rect("bottom", box.transform);
            row.anchorMin = new Vector2(0, 0); row.anchorMax = new Vector2(1, 0);
            row.pivot = new Vector2(0.5f, 0); row.sizeDelta = new Vector2(0, 80);
            row.anchoredPosition = Vector2.zero;
            U.HL(row.gameObject, 14, 10, TextAnchor.MiddleCenter);
            // The dialog is removed before the deletion, and DeleteDeck receives the deck captured
            // when the dialog opened.
            DeckEditor.SkyBtn(row, "削除する", () => { U.Clear(overlayRoot); DeleteDeck(target); }, 220, 56f, 20, Pink);
            DeckEditor.SkyBtn(row, "やめる", () => U.Clear(overlayRoot), 180, 56f, 20);
        }

        private void DeleteDeck(DeckList d)
        {
            var i = app.Saved.IndexOf(d);
            // A deck already gone from the list, for example from a second confirmation, is
            // ignored without saving.
            if (i < 0) return;
            app.Saved.RemoveAt(i);
            app.SaveDecks();
            // The selection moves to the deck that now holds the removed index, or to the new last
            // deck: deleting index 2 of three decks leaves two, and Min(2, 1) selects index 1. An
            // empty list selects null.
            sel = app.Saved.Count == 0 ? null : app.Saved[Mathf.Min(i, app.Saved.Count - 1)];
            BuildList(); BuildPreview();
            // d still holds its name after being removed from the list, so the message can name
            // it.
            msgText.text = $"「{d.Name}」を削除しました";
        }
    }
}
