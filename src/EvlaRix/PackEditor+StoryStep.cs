/*
 * Holds small pointer-driven UI behaviours, a debug editor for card packs, and the data classes
 * for story scripts. FlipTarget turns presses, right clicks and drags over a card into flip or
 * detail callbacks. RaySpin spins and fades a ray image, and PackHover eases a pack tile up on
 * hover. PackEditor builds its layout once in Init, then routes every edit through PackData,
 * Changed (which saves) and Rebuild (which redraws all three columns). StoryStep and StoryChapter
 * carry script data, and StoryStep converts itself to and from a string-keyed dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Melranex;
using CardDef = Melranex.CardDef;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Relay.Utilities;
using Unity.Networking.Transport;

namespace EvlaRix
{
    /// <summary>カードの裏表を切り替える的。押し込み・右クリック・なでる操作を受ける。</summary>
    public class FlipTarget : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        /// <summary>左ボタン（メインで裏⇄表）。押し込みに反応する。</summary>
        public System.Action OnFlip;
        /// <summary>右クリック（細部の拡大）。</summary>
        public System.Action OnDetail;
        /// <summary>いま表（イラスト／ステータス上面）を向いているか。未設定なら押して反転。</summary>
        public System.Func<bool> Flipped;

        /// <summary>
        /// A right press always asks for detail, whichever side is up. A left press zooms or flips
        /// depending on Flipped, and other buttons are ignored. If Flipped is unset, every left
        /// press flips.
        /// </summary>
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
        {
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            { OnDetail?.Invoke(); return; }
            if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) return;
            if (Flipped != null && Flipped()) OnDetail?.Invoke(); // いま表向き → 細部を拡大
            else OnFlip?.Invoke();                              // 裏向き → 反転
        }
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e) { } // 反転は押し込みのみ（クリックでは動かさない）
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        {
            // Reads the mouse through the legacy Input class, not the event data. Dragging across
            // several cards with the left button held flips each one, and it calls OnFlip even
            // when the card is already face up.
            if (Input.GetMouseButton(0)) OnFlip?.Invoke(); // なでて反転
        }
    }

    /// <summary>回転する放射の光。レインボーなら色が巡り、Target で現れたり消えたりする。</summary>
    public class RaySpin : MonoBehaviour
    {
        public Color Base = Color.white;
        public float Speed;
        public bool Rainbow;
        /// <summary>0＝消えていく（消えきったら破棄）／1＝現れる／負＝なし。</summary>
        public float Target = -1f;
        RawImage img;
        /// <summary>
        /// Stays at -1 until the RawImage is found, then starts from that image's own alpha.
        /// </summary>
        float alpha = -1f;
        void Update()
        {
            // Looks up the RawImage lazily. While there is none, each frame does nothing.
            if (img == null)
            {
                img = GetComponent<RawImage>();
                if (img == null) return;
                alpha = img.color.a; // 最初の濃さから始める
            }
            // The angle comes from absolute time, not accumulated deltas, so spinners with the
            // same Speed stay in phase; Speed 30 at 2 s gives 60 degrees.
            transform.localRotation = Quaternion.Euler(0, 0, Time.time * Speed);
            // Moves alpha 1.5 per second, so a fade from 1 to 0 takes about 0.67 s. A negative
            // Target leaves alpha untouched.
            if (Target >= 0f) alpha = Mathf.MoveTowards(alpha, Target, Time.deltaTime * 1.5f);
            // Only a Target of exactly 0 destroys the object; a Target of 1 simply holds at full
            // alpha.
            if (Target == 0f && alpha <= 0f) { Destroy(gameObject); return; }
            // Hue runs a full cycle every 2 seconds at saturation 0.6. Base's own alpha is ignored
            // in favour of the faded alpha.
            Color c = Rainbow ? Color.HSVToRGB(Mathf.Repeat(Time.time * 0.5f, 1f), 0.6f, 1f) : Base;
            img.color = new Color(c.r, c.g, c.b, alpha);
        }
    }

    /// <summary>パック（ショップ／ストア）の台紙にマウスをのせたら少し浮かせる。</summary>
    public class PackHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        bool on;
        Vector2 basePos;
        bool init;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { on = true; }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { on = false; }
        private void Update()
        {
            RectTransform r = (RectTransform)transform;
            // The rest position is captured on the first Update, so later moves of the tile by
            // other code are overwritten by this anchor.
            if (!init) { init = true; basePos = r.anchoredPosition; }
            // On hover the target is 14 units up and 1.04 scale; otherwise it is the rest position
            // at scale 1.
            Vector2 to = basePos + (on ? new Vector2(0f, 14f) : Vector2.zero);
            float s = on ? 1.04f : 1f;
            // Exact equality can hold here only because the snap below sets both values exactly.
            if (r.anchoredPosition == to && transform.localScale.x == s) return; // 休み → 計算しない
            // Lerp by deltaTime × 10 eases exponentially: at 60 fps each frame closes about a
            // sixth of the remaining gap.
            r.anchoredPosition = Vector2.Lerp(r.anchoredPosition, to, Time.deltaTime * 10f);
            transform.localScale = Vector3.one * Mathf.Lerp(transform.localScale.x, s, Time.deltaTime * 10f);
            // Snaps once within 0.1 units and 0.0005 scale, so the early return above starts
            // firing.
            if ((r.anchoredPosition - to).sqrMagnitude < 0.01f && Mathf.Abs(transform.localScale.x - s) < 0.0005f)
            { r.anchoredPosition = to; transform.localScale = Vector3.one * s; }
        }
    }

    /// <summary>パック制作画面（デバッグ）。弾（パック）をつくり、封入カードを足し引きする。編集は packs.json に即保存。</summary>
    public class PackEditor : MonoBehaviour
    {
        App app; RectTransform root;
        RectTransform packList, contents, pool;
        ThumbLoader loader;
        /// <summary>
        /// Can go past the end after a delete; Rebuild clamps it and Cur clamps again on every
        /// read.
        /// </summary>
        int sel;                  // 選んでいるパック（登録の先頭4つがショップで買える）
        bool showAll;             // プールの範囲：まだ入っていない札だけ／全部
        Button poolToggle;
        Text msg;                 // 保存したことを示す印
        Text contentTitle;

        /// <summary>
        /// Relies on Rebuild having added a pack when the list was empty; it must not run before
        /// that.
        /// </summary>
        PackDef Cur => PackData.Packs[Mathf.Clamp(sel, 0, PackData.Packs.Count - 1)];

        /// <summary>
        /// Must run once before anything else. It attaches the thumbnail loader, loads packs, draws
        /// the background, bar and status label, makes the three columns, then calls Rebuild.
        /// </summary>
        public void Init(App app)
        {
            this.app = app;
            root = (RectTransform)transform;
            loader = gameObject.AddComponent<ThumbLoader>();
            PackData.Load(false); // 編集用。壊れた記録は初期値に戻る
            RawImage bg = MD.Raw(root, StoryBg.Get("sky"), Color.white, "bg");
            U.Stretch(bg.rectTransform, 0, 0, 0, 0); bg.raycastTarget = true;
            Image veil = U.Panel(root, new Color(0.9f, 0.97f, 1f, 0.6f), "veil");
            U.Stretch(veil.rectTransform, 0, 0, 0, 0); veil.raycastTarget = false;
            MD.TopBar(root, "パック制作（デバッグ）", app.ShowDebug);
            msg = U.Label(root, "変更はすぐに保存されます（packs.json）", 20, ShopUI.Ink, TextAnchor.MiddleRight);
            msg.rectTransform.anchorMin = new Vector2(1, 1); msg.rectTransform.anchorMax = new Vector2(1, 1);
            msg.rectTransform.pivot = new Vector2(1, 1); msg.rectTransform.sizeDelta = new Vector2(900, 40);
            msg.rectTransform.anchoredPosition = new Vector2(-30, -96);
            // Columns span 1–22%, 23–61% and 62–99% of the width. Only the contents column keeps
            // its title Text, because BuildContents rewrites it with counts.
            packList = Column(0.01f, 0.22f, "弾", false, out _);
            contents = Column(0.23f, 0.61f, "封入カード（クリックで外す）", true, out contentTitle);
            pool = Column(0.62f, 0.99f, "カード（クリックで封入）", true, out _);
            Rebuild();
        }

        /// <summary>
        /// Builds a panel from 2% to 86% of the height, with the title in its top 6% and a scroll
        /// view below. It returns the viewport that the Build methods fill. Grid cells are 120×168,
        /// the same size the thumbnails are made at.
        /// </summary>
        RectTransform Column(float x0, float x1, string title, bool grid, out Text titleText)
        {
            Image col = U.Panel(root, new Color(1, 1, 1, 0.9f), "col");
            U.Anchor(col.rectTransform, x0, 0.02f, x1, 0.86f); U.Outline(col.gameObject, ShopUI.Edge, 2);
            Text t = U.Label(col.transform, title, 24, ShopUI.Ink, TextAnchor.MiddleLeft);
            t.font = DeckEditor.FontDB; titleText = t;
            U.Anchor(t.rectTransform, 0, 0.94f, 1, 1); t.rectTransform.offsetMin = new Vector2(16, 0);
            ScrollRect sr = U.Scroll(col.transform, true, out RectTransform vp, new Color(0.9f, 0.96f, 1f, 0.6f));
            U.Anchor(sr.GetComponent<RectTransform>(), 0, 0, 1, 0.94f, 8);
            if (grid) U.Grid(vp.gameObject, new Vector2(120f, 168f), new Vector2(8, 8), 8);
            else U.VL(vp.gameObject, 6, 8, TextAnchor.UpperLeft, true);
            DeckEditor.AddScrollbar(sr);
            return vp;
        }

        /// <summary>
        /// Saves every pack on each call and stamps the status label with the local time in
        /// HH:mm:ss.
        /// </summary>
        void Changed(string what = null)
        {
            PackData.Save();
            msg.text = (what ?? "保存しました") + $"（{System.DateTime.Now:HH:mm:ss}）";
        }

        /// <summary>
        /// Guarantees at least one pack (id p1), clamps sel, then redraws all three columns; every
        /// edit ends here.
        /// </summary>
        void Rebuild()
        {
            if (PackData.Packs.Count == 0) PackData.Packs.Add(new PackDef { Id = "p1", Name = "第1弾「（名前）」" });
            sel = Mathf.Clamp(sel, 0, PackData.Packs.Count - 1);
            BuildList(); BuildContents(); BuildPool();
        }

        /// <summary>
        /// Makes a button of height h that uses the FontM font.
        /// </summary>
        Button Btn(Transform p, string s, System.Action a, float h, Color col)
        {
            Button b = U.Btn(p, s, a, col, 20, 300, h); U.LE(b.gameObject, -1, h);
            b.GetComponentInChildren<Text>().font = DeckEditor.FontM; return b;
        }

        void BuildList()
        {
            U.Clear(packList);
            for (int i = 0; i < PackData.Packs.Count; i++)
            {
                // Copies i so each click handler selects its own row rather than the final loop
                // value.
                int k = i;
                PackDef p = PackData.Packs[i];
                // The selected row gets an arrow and orange; index 4 or higher is marked as
                // outside the shop, e.g. the fifth pack with 30 kinds reads "Name（30種） ※ショップ外".
                Btn(packList, (i == sel ? "▶ " : "") + p.Name + $"（{p.Defs.Count}種）" + (i >= 4 ? " ※ショップ外" : ""),
                    () => { sel = k; Rebuild(); }, 56f, i == sel ? new Color(1f, 0.65f, 0.2f) : ShopUI.PackColor(i));
            }
            Btn(packList, "＋ 弾を追加", () =>
            {
                // n only feeds the default name. The Id comes from the clock's tick count, so it
                // does not follow the list position.
                int n = PackData.Packs.Count + 1;
                PackData.Packs.Add(new PackDef { Id = "p" + System.DateTime.Now.Ticks, Name = $"第{n}弾「（名前）」" });
                sel = PackData.Packs.Count - 1; Changed("弾を追加しました"); Rebuild();
            }, 50, new Color(0.35f, 0.75f, 0.45f));
            // The field callbacks capture this pack object; choosing another pack calls Rebuild,
            // which recreates the fields for the new one.
            PackDef cur = Cur;
            // A name change redraws only the list so the button label updates; the other columns
            // are unaffected.
            Field("名前", cur.Name, false, v => { cur.Name = v; Changed(); BuildList(); });
            // Input that fails to parse leaves the value as it was but still saves. Price floors
            // at 0, cards per pack clamp to 1–10 and the SR and SSR rates to 0–100. The box keeps
            // the typed text until the next Rebuild, so typing 15 cards stores 10 while still
            // showing 15.
            Field("1パックの値段（円）", cur.Price.ToString(), true, v => { if (int.TryParse(v, out int n)) cur.Price = Mathf.Max(0, n); Changed(); });
            Field("1パックの枚数", cur.PerPack.ToString(), true, v => { if (int.TryParse(v, out int n)) cur.PerPack = Mathf.Clamp(n, 1, 10); Changed(); });
            Field("レア枠が SR になる確率（%）", cur.SrRate.ToString(), true, v => { if (int.TryParse(v, out int n)) cur.SrRate = Mathf.Clamp(n, 0, 100); Changed(); });
            Field("レア枠が SSR になる確率（%）", cur.SsrRate.ToString(), true, v => { if (int.TryParse(v, out int n)) cur.SsrRate = Mathf.Clamp(n, 0, 100); Changed(); });
            // Invariant culture on both format and parse keeps '.' as the decimal mark on any
            // locale; "0.##" shows 0.5 as 0.5, 1.25 as 1.25 and 3 as 3. The parsed value is
            // clamped to 0–100.
            Field("レア枠が BR になる確率（%・小数も可）", cur.BrRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), true,
                v => { if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n)) cur.BrRate = System.Math.Max(0, System.Math.Min(100, n)); Changed(); }, true);
            U.LE(U.Label(packList, "最後の1枚がレア枠（R以上）。ほかの枠は弾のカード全体から、低いレアほど出やすく引きます（C100：R50：SR12：SSR4）。ショップで買えるのは上から4つの弾です。", 16, ShopUI.Ink).gameObject, -1, 70);
            // The question reads Cur when the button is clicked. After removal sel returns to 0,
            // and if the last pack was removed, Rebuild adds a fresh default one.
            Btn(packList, "この弾を削除", () => Confirm($"「{Cur.Name}」を削除しますか？", () => { PackData.Packs.RemoveAt(sel); sel = 0; Changed("削除しました"); Rebuild(); }),
                46, new Color(0.9f, 0.4f, 0.45f));
        }

        /// <summary>
        /// The value commits through onEndEdit, so set runs once when editing ends, not on each
        /// keystroke. decimalNumber matters only when number is true.
        /// </summary>
        void Field(string caption, string value, bool number, System.Action<string> set, bool decimalNumber = false)
        {
            U.LE(U.Label(packList, caption, 17, ShopUI.Ink).gameObject, -1, 26);
            Image bg = U.Panel(packList, new Color(1, 1, 1, 0.98f), "input"); U.LE(bg.gameObject, -1, 46); U.Outline(bg.gameObject, ShopUI.Edge, 1.5f);
            // Rich text is off so typed angle brackets show literally.
            Text t = U.Label(bg.transform, "", 21, ShopUI.Ink); t.font = DeckEditor.FontM; t.supportRichText = false; U.Stretch(t.rectTransform, 10, 4, 10, 4);
            InputField f = bg.gameObject.AddComponent<InputField>();
            f.textComponent = t; f.text = value;
            if (number) f.contentType = decimalNumber ? InputField.ContentType.DecimalNumber : InputField.ContentType.IntegerNumber;
            f.onEndEdit.AddListener(v => set(v));
        }

        /// <summary>
        /// Sorts BR first, then SSR, SR and R; C and any unrecognised rarity share the last rank.
        /// For example, C, BR, SR becomes BR, SR, C.
        /// </summary>
        static int RarityOrder(CardDef d) => d.Rarity == "BR" ? -1 : d.Rarity == "SSR" ? 0 : d.Rarity == "SR" ? 1 : d.Rarity == "R" ? 2 : 3;

        /// <summary>封入カード（クリックで外す）。レア順に並べる。</summary>
        void BuildContents()
        {
            U.Clear(contents);
            List<CardDef> list = Cur.Defs.OrderBy(RarityOrder).ThenBy(d => d.Id).ToList();
            // Only the five known rarities get a bucket, so a card of any other rarity counts in
            // the total but in none of them.
            contentTitle.text = $"封入 {list.Count}種（BR{list.Count(d => d.Rarity == "BR")}・SSR{list.Count(d => d.Rarity == "SSR")}・SR{list.Count(d => d.Rarity == "SR")}・R{list.Count(d => d.Rarity == "R")}・C{list.Count(d => d.Rarity == "C")}）";
            foreach (CardDef d in list)
            {
                CardDef def = d;
                RawImage img = loader.Make(contents, d, 120f, 168f); img.raycastTarget = true;
                ShopUI.Badge(img.transform, d.Rarity, ShopUI.RarityColor(d.Rarity), new Vector2(1, 1), 46f, 24f, 14);
                // Removal edits Cur.Cards by id while the grid is drawn from Cur.Defs; Rebuild
                // then redraws from the saved data.
                img.gameObject.AddComponent<Button>().onClick.AddListener(() => { Cur.Cards.Remove(def.Id); Changed(def.Name + " を外しました"); Rebuild(); });
            }
        }

        /// <summary>プール（クリックで封入）。範囲を切り替えられ、入っている弾の名前を付ける。</summary>
        void BuildPool()
        {
            U.Clear(pool);
            // The toggle sits on an ancestor of pool, outside its subtree, so the old one is
            // destroyed here before a new one is made.
            if (poolToggle != null) Destroy(poolToggle.gameObject);
            // ボタンはプールの列の右上に置く
            Transform bars = pool.parent.parent.parent;
            // Toggling flips showAll and redraws only the pool column.
            poolToggle = U.Btn(bars, showAll ? "すべて表示中" : "まだどの弾にも入っていないカード", () => { showAll = !showAll; BuildPool(); },
                new Color(0.4f, 0.55f, 0.75f), 18, 330, 40);
            poolToggle.GetComponentInChildren<Text>().font = DeckEditor.FontM;
            RectTransform tr = poolToggle.GetComponent<RectTransform>();
            tr.anchorMin = tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(1, 1); tr.anchoredPosition = new Vector2(-10, -6);
            // Always leaves out cards already in the current pack. Unless showAll is set, it keeps
            // only cards whose PackOf is 0, sorted by Id.
            List<CardDef> list = Melranex.CardDB.All.Values
                .Where(d => !Cur.Cards.Contains(d.Id) && (showAll || PackData.PackOf(d.Id) == 0)).OrderBy(d => d.Id).ToList();
            foreach (CardDef d in list)
            {
                CardDef def = d;
                RawImage img = loader.Make(pool, d, 120f, 168f); img.raycastTarget = true;
                ShopUI.Badge(img.transform, d.Rarity, ShopUI.RarityColor(d.Rarity), new Vector2(1, 1), 46f, 24f, 14);
                // A positive owner shows as a pack-number badge at the bottom right. Without
                // showAll every listed card has owner 0, so these badges appear only in the full
                // view.
                int owner = PackData.PackOf(d.Id);
                if (owner > 0) ShopUI.Badge(img.transform, $"第{owner}弾", new Color(0.3f, 0.4f, 0.55f, 0.95f), new Vector2(1, 0), 62f, 24f, 14);
                // Only the current pack's Cards changes; nothing here removes the id from another
                // pack.
                img.gameObject.AddComponent<Button>().onClick.AddListener(() => { Cur.Cards.Add(def.Id); Changed(def.Name + " を封入しました"); Rebuild(); });
            }
        }

        /// <summary>
        /// Lays a full-screen dimmed panel over the editor with a question and two buttons. "はい"
        /// destroys the overlay before running yes, so yes can rebuild freely; "やめる" only destroys
        /// the overlay.
        /// </summary>
        void Confirm(string q, System.Action yes)
        {
            Image back = U.Panel(root, new Color(0, 0, 0, 0.4f), "confirm"); U.Stretch(back.rectTransform, 0, 0, 0, 0);
            Image box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box"); box.rectTransform.sizeDelta = new Vector2(640, 260);
            U.Outline(box.gameObject, ShopUI.Edge, 3);
            U.Anchor(U.Label(box.transform, q, 26, ShopUI.Ink, TextAnchor.MiddleCenter).rectTransform, 0, 0.4f, 1, 1, 16);
            RectTransform row = U.Rect("row", box.transform); U.Anchor(row, 0, 0, 1, 0.4f, 16);
            U.HL(row.gameObject, 20, 0, TextAnchor.MiddleCenter);
            U.Btn(row, "はい", () => { Destroy(back.gameObject); yes(); }, new Color(0.9f, 0.4f, 0.45f), 22, 200, 60);
            U.Btn(row, "やめる", () => Destroy(back.gameObject), new Color(0.4f, 0.55f, 0.75f), 22, 200, 60);
        }
    }

    /// <summary>ストーリー台本の1手順。JSON で読み書きする。</summary>
    public class StoryStep
    {
        /// <summary>
        /// These defaults match the fallbacks in FromJson, so a missing key yields the same value
        /// as a fresh StoryStep.
        /// </summary>
        public string Type = "say";
        public string Who = "";
        public string Text = "";
        public string Pos = "left";
        public string Value = "shrine";
        public string If = "";
        public string Opp = "002";
        public string MyDeck = "";
        public string OppDeck = "";
        public string Ai = "";            // 対戦相手の強さ：1〜5／max
        public int Expr;
        public string Motion = "";
        /// <summary>Ai の文字列を強さの数（1〜5、max は 5、それ以外は 0）にする。</summary>
        public static int AiLevel(string ai) => ai == "max" ? 5 : int.TryParse(ai, out int n) && n >= 1 && n <= 5 ? n : 0;

        /// <summary>
        /// A shallow copy is enough because every field is a string or an int.
        /// </summary>
        public StoryStep Clone() => (StoryStep)MemberwiseClone();
        /// <summary>
        /// Keys are camelCase, and Expr is written as a number, not as text.
        /// </summary>
        public Dictionary<string, object> ToJson() => new Dictionary<string, object>
            { { "type", Type }, { "who", Who }, { "expr", Expr }, { "text", Text }, { "pos", Pos }, { "value", Value }, { "if", If },
              { "opp", Opp }, { "myDeck", MyDeck }, { "oppDeck", OppDeck }, { "motion", Motion }, { "ai", Ai } };
        public static StoryStep FromJson(Dictionary<string, object> d)
        {
            // Accepts a value only if it is a string; a missing key or a value of another type,
            // such as a numeric "opp", gives the default.
            string S(string k, string def) => d.TryGetValue(k, out object v) && v is string x ? x : def;
            // Expr is read only when it is a double and is truncated toward zero, so 2.9 becomes
            // 2; any other type gives 0.
            return new StoryStep
            {
                Type = S("type", "say"), Who = S("who", ""), Text = S("text", ""), Pos = S("pos", "left"), Value = S("value", "shrine"), If = S("if", ""),
                Opp = S("opp", "002"), MyDeck = S("myDeck", ""), OppDeck = S("oppDeck", ""), Motion = S("motion", ""), Ai = S("ai", ""),
                Expr = d.TryGetValue("expr", out object e) && e is double x ? (int)x : 0
            };
        }
    }
    /// <summary>ストーリーの1章。</summary>
    public class StoryChapter
    {
        public string Id = "", Title = "";
        /// <summary>章を始めるための条件。</summary>
        public List<(string kind, int n)> Missions;
        /// <summary>
        /// Missions has no initializer and stays null until assigned, unlike Steps, which starts
        /// empty.
        /// </summary>
        public List<StoryStep> Steps = new List<StoryStep>();
    }
}
