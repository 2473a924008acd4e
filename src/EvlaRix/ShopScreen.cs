/*
 * Builds and runs a card-pack shop screen in Unity UI. Init lays out the background, the
 * shopkeeper portrait and speech bubble, the money plate, the ticket button and four shelf slots,
 * whose buttons lead to Buy, ShowContents and ShowTickets. Buy and UseTicket first record how many
 * copies of every card the player owns, then ask Collection for the opened cards and start the
 * Opening coroutine. Opening runs OpenOne's cut-open-and-flip sequence for each pack and ends on
 * Summary with close and repeat buttons. The shared flags clicked and skipAll let one click or the
 * "open all" button end every waiting loop at once. Effect textures are drawn in code and cached
 * in static fields, and App.I.AutoTest switches on forced rarities, auto-play, screenshots and
 * frame-time logging.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Melranex;

namespace EvlaRix {

/// <summary>香霖堂。パックと確定チケットを売る、所持金で買える店。</summary>
public class ShopScreen : MonoBehaviour {
    /// <summary>
    /// rnd is the single System.Random passed to Collection.Buy and Collection.UseTicket, so every
    /// draw on this screen comes from one sequence. UnityEngine.Random is used separately for
    /// visual jitter and for choosing shopkeeper lines.
    /// </summary>
    App app; RectTransform root; readonly System.Random rnd = new System.Random();
    /// <summary>
    /// flashUntil holds a Time.time deadline; while the current time is below it, Update blinks
    /// moneyPlate. Buy sets it 1.2 seconds ahead when a purchase fails.
    /// </summary>
    ThumbLoader loader; Text moneyText; RawImage rinImg; SpeechBubble rinBubble; Image moneyPlate; float flashUntil;
    /// <summary>
    /// PackW is the on-shelf pack width. Pack height comes from it through the 741:356 ratio, so
    /// 240 gives about 499.6, and the same width is reused for some buttons.
    /// </summary>
    const float PackW = 240f;
    /// <summary>
    /// FloorFrac is the floor height as a share of the screen. FloorY multiplies it by 1080, so
    /// shelf items stand about 197 units above the bottom, and the floor shade reaches 0.04 higher
    /// than that.
    /// </summary>
    const float FloorFrac = 95f / 520f;
    /// <summary>
    /// AuraScale sizes rare-card aura quads relative to the card. It also scales glint sizes and
    /// how far mouth sparks spread sideways.
    /// </summary>
    const float AuraScale = 1.6f;
    /// <summary>
    /// Set by Buy once it has injected rare cards during an automatic run, so only the first
    /// qualifying purchase per screen instance is altered.
    /// </summary>
    bool forcedRare;
    /// <summary>
    /// Each stocked pack paired with its collection-rate label. Slot fills the list, and
    /// RefreshRates rewrites every entry after a purchase or ticket use, skipping any label that is
    /// null.
    /// </summary>
    readonly List<(PackDef def, Text text)> rates = new List<(PackDef, Text)>();

    /// <summary>
    /// Shared palette for boards, buttons and studs, each built once through Hex.
    /// </summary>
    static readonly Color Wood = Hex(0xC9976A);
    static readonly Color WoodDark = Hex(0x28221B);
    static readonly Color WoodLight = Hex(0xD19F74);
    static readonly Color WoodBack = Hex(0x8E573C);
    static readonly Color Paper = Hex(0xF1EBE6);
    static readonly Color Sumi = Hex(0x2E241C);
    static readonly Color Brass = Hex(0xE5B669);
    static readonly Color Teal = Hex(0x8EB9C4);
    static readonly Color Coral = Hex(0xE2816E);
    static readonly Color MoneyPlateCol = Hex(0xF1EBE6);

    /// <summary>
    /// Splits a 0xRRGGBB integer into three bytes and scales each to 0..1. For example, 0xFF8000
    /// gives (1, 0.502, 0). Alpha is always 1. The shift binds tighter than the mask, so the
    /// expression needs no parentheses.
    /// </summary>
    static Color Hex(int v) => new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);

    /// <summary>香霖のセリフ（場面ごとのひとこと）。</summary>
    static readonly Dictionary<string, string[]> RinLines = new Dictionary<string, string[]> {
        ["greet"] = new[] { "いらっしゃい。ゆっくり見ていくといいよ。", "やぁ、魔理沙。今日は買い物かい？　……お金はあるんだろうね。", "スペブレのパックなら、そこの棚だよ。" },
        ["buy"] = new[] { "毎度どうも。いいカードが出るといいね。", "まいどあり。……ツケじゃないだけ、ありがたいよ。", "毎度。開ける時のわくわくも、商品のうちさ。" },
        ["noMoney"] = new[] { "お金が足りないね。ツケは利かないよ。", "勝負に勝てば賞金が手に入るだろう？　稼いでからおいで。" },
        ["rare"] = new[] { "ほう、それはなかなかの掘り出し物だね。", "いい引きだ。……少し、うらやましいね。" },
        ["after"] = new[] { "これからも、贔屓に頼むよ。", "デッキに入れてみるといい。道中、気をつけてね。" },
        ["ticket"] = new[] { "チケットだね。確かに受け取ったよ。……さて、何が出るかな。",
            "SSR以上が確定のチケットか。キミ、いい物を持っているね。" },
        ["noTicket"] = new[] { "チケットは持っていないようだね。", "チケットが無いと、それは渡せないよ。" },
        ["empty"] = new[] { "その棚は、まだ入荷待ちなんだ。", "そこは、次の入荷までお待ちを。" },
    };
    /// <summary>
    /// The build order matters. loader must exist before Slot makes pack art, moneyText before
    /// RefreshMoney, and ticketBtn before RefreshTickets. rinBubble must exist before the greeting,
    /// because Rin returns silently while the bubble is null. PackData.Load runs first because Slot
    /// reads PackData.Packs.
    /// </summary>
    public void Init(App app) {
        this.app = app; root = (RectTransform)transform; loader = gameObject.AddComponent<ThumbLoader>();
        PackData.Load();
        var bg = MD.Raw(root, null, Color.white, "bg"); U.Stretch(bg.rectTransform);
        // Making the full-screen background a raycast target means clicks on empty areas stop here
        // instead of reaching whatever lies behind the screen.
        bg.raycastTarget = true;
        StoryBg.Cover(bg, StoryBg.Get("kourindou"), 1600f / 900f);
        // 床を暗くする
        var floorShade = MD.Raw(root, MD.VGrad, new Color(0.10f, 0.07f, 0.05f, 0.6f), "floorShade");
        // The negative y scale flips the vertical gradient upside down. The shade is purely visual
        // and does not take clicks.
        floorShade.raycastTarget = false; floorShade.rectTransform.localScale = new Vector3(1, -1, 1);
        U.Anchor(floorShade.rectTransform, 0, 0, 1, FloorFrac + 0.04f);
        MenuDeco.Sparkles(root, 20, new Color(1f, 0.93f, 0.74f));

        // 看板は飾り物にする。木枠＋真鍮の鋲＋吊り紐
        var sign = Board(root, Paper, "sign");
        // The sign is placed by anchor fractions, so it keeps the same share of the screen at any
        // resolution.
        U.Anchor(sign.rectTransform, 0.200f, 0.875f, 0.540f, 0.985f);
        var t = U.Label(sign.transform, "香霖堂", 66, Sumi, TextAnchor.MiddleCenter, false, 8);
        t.font = CardArt.Mincho; t.fontStyle = FontStyle.Bold; U.Anchor(t.rectTransform, 0, 0, 1, 1);
        // One stud per corner, pushed 18 units inward. For the bottom-right corner (1,0), the
        // offset is (−18, 18).
        foreach (var a in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
            Stud(sign.transform, a, new Vector2(a.x < .5f ? 18 : -18, a.y < .5f ? 18 : -18), 14);
        MenuDeco.Enter(sign, 0, 0.92f, 0.3f);
        // Two ropes at 12% and 88% of the sign width. Their pivot sits at the bottom and their
        // anchor on the top edge, so each 40-unit rope rises above the board as if it were
        // hanging.
        foreach (var x in new[] { 0.12f, 0.88f }) {
            var rope = U.Panel(sign.transform, WoodDark, "rope"); rope.raycastTarget = false;
            rope.rectTransform.anchorMax = rope.rectTransform.anchorMin = new Vector2(x, 1);
            rope.rectTransform.pivot = new Vector2(0.5f, 0); rope.rectTransform.sizeDelta = new Vector2(5, 40);
        }

        // 店を出る
        var back = WoodBtn(root, "◀ 店を出る", () => app.ShowTitle(), 230, 64, 24);
        { var r = back.GetComponent<RectTransform>(); r.anchorMax = r.anchorMin = new Vector2(0, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(20, -18); }

        // 香霖の足元の影と立ち絵
        var rinShadow = MD.Raw(root, MD.Radial, new Color(0.16f, 0.10f, 0.06f, 0.30f), "rinShadow");
        rinShadow.raycastTarget = false;
        { var r = rinShadow.rectTransform; r.anchorMax = r.anchorMin = new Vector2(0.875f, 0); r.pivot = new Vector2(0.5f, 0);
          r.sizeDelta = new Vector2(560, 820); r.anchoredPosition = new Vector2(24, 150); }
        rinImg = MD.Raw(root, null, new Color(0.99f, 0.97f, 0.95f), "rinnosuke");
        rinImg.raycastTarget = false;
        { var r = rinImg.rectTransform; r.anchorMax = r.anchorMin = new Vector2(0.865f, 0); r.pivot = new Vector2(0.5f, 0);
          r.anchoredPosition = new Vector2(0, 150); }
        // The portrait's sizeDelta is never set here; SetRinFace sets both texture and size, so
        // this call gives the image its first visible size.
        SetRinFace(Expr.Normal);

        // カウンター（香霖の前の机）
        var dark = WoodDark;
        var counter = U.Panel(root, Wood, "counter");
        U.Anchor(counter.rectTransform, 0.735f, 0.000f, 1.010f, 0.37f); counter.raycastTarget = false;
        U.Outline(counter.gameObject, dark, 3);
        var inset = U.Panel(counter.transform, WoodBack, "inset"); inset.raycastTarget = false;
        U.Anchor(inset.rectTransform, 0.04f, 0.08f, 0.96f, 0.80f);
        U.Outline(inset.gameObject, dark, 2);
        // Five seams at i/6 for i = 1..5 split the inset into six planks. With equal min and max x
        // anchors, the sizeDelta width of 3 makes each seam a 3-unit vertical line.
        for (int i = 1; i < 6; i++) { var seam = U.Panel(inset.transform, new Color(WoodDark.r, WoodDark.g, WoodDark.b, 0.45f), "plank");
            seam.raycastTarget = false; seam.rectTransform.anchorMin = new Vector2(i / 6f, 0); seam.rectTransform.anchorMax = new Vector2(i / 6f, 1); seam.rectTransform.sizeDelta = new Vector2(3, 0); }
        var top = U.Panel(counter.transform, WoodLight, "counterTop"); top.raycastTarget = false;
        { var r = top.rectTransform; r.anchorMin = new Vector2(-0.025f, 1f); r.anchorMax = new Vector2(1.0f, 1f); r.pivot = new Vector2(0.5f, 1); r.sizeDelta = new Vector2(0, 30); r.anchoredPosition = new Vector2(0, 14); }
        U.Outline(top.gameObject, dark, 3);
        var topHi = U.Panel(top.transform, Color.Lerp(WoodLight, Color.white, 0.3f), "hi"); topHi.raycastTarget = false;
        var ths = topHi.rectTransform; ths.anchorMin = new Vector2(0, 1); ths.anchorMax = new Vector2(1, 1); ths.pivot = new Vector2(0.5f, 1); ths.sizeDelta = new Vector2(-6, 9); ths.anchoredPosition = new Vector2(0, -3);

        // 所持金の板（真鍮の縁と鋲）
        moneyPlate = U.Panel(inset.transform, MoneyPlateCol, "money"); moneyPlate.raycastTarget = false;
        U.Anchor(moneyPlate.rectTransform, 0.06f, 0.18f, 0.94f, 0.82f);
        U.Outline(moneyPlate.gameObject, dark, 3);
        { var ring = U.Panel(moneyPlate.transform, new Color(Brass.r, Brass.g, Brass.b, 0.9f), "brassRing"); ring.raycastTarget = false;
          // The brass ring is a sliced ring sprite inset 5 units on every side of the money plate.
          ring.sprite = DeckEditor.RingSprite; ring.type = Image.Type.Sliced; U.Stretch(ring.rectTransform, 5, 5, 5, 5); }
        { var gloss = MD.Raw(moneyPlate.transform, MD.VGrad, new Color(1, 1, 1, 0.45f), "gloss"); U.Anchor(gloss.rectTransform, 0, 0.5f, 1, 1, 6); }
        foreach (var a in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
            Stud(moneyPlate.transform, a, new Vector2(a.x < .5f ? 14 : -14, a.y < .5f ? 14 : -14), 10);
        // moneyText needs rich text, because RefreshMoney builds its string from size, color and
        // bold tags.
        moneyText = U.FillLabel(moneyPlate.transform, "", 30, Sumi, TextAnchor.MiddleCenter, 6);
        moneyText.font = DeckEditor.FontDB; moneyText.supportRichText = true;
        RefreshMoney();

        // 確定チケット
        ticketBtn = WoodBtn(root, "", () => ShowTickets(), 320, 70, 24, gold: true);
        { var r = ticketBtn.GetComponent<RectTransform>(); r.anchorMax = r.anchorMin = new Vector2(0.560f, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(0, -30); }
        // The ticket button was created with an empty label, so this first refresh writes the
        // ticket total onto it.
        RefreshTickets();

        // 香霖の吹き出し
        rinBubble = SpeechBubble.Create(root, new Vector2(0.865f, 0), new Vector2(-150, 840), 330);
        // The bubble is anchored at the portrait's x (0.865) and offset left and up, so it appears
        // beside the shopkeeper's head.
        rinBubble.Horizontal = true; rinBubble.MaxWidth = 360;

        // パック棚（4 段）
        var row = U.Rect("packs", root);
        U.Anchor(row, 0.015f, 0.000f, 0.730f, 0.86f);
        U.HL(row.gameObject, 22, 0, TextAnchor.LowerCenter);
        // Exactly four slots are always built. Slot turns any index without a pack, or a pack with
        // no cards, into a covered placeholder.
        for (int i = 0; i < 4; i++) Slot(row, i);

        // Runs after the slots because Slot is what adds entries to rates.
        RefreshRates();
        // 一言メッセージは幅を持たせて1行に収める
        var msg = U.Label(root, "", 17, Paper, TextAnchor.MiddleCenter, false, 8);
        U.Anchor(msg.rectTransform, 0f, 0.005f, 0.730f, 0.050f);
        msg.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
        // The greeting comes last, once rinBubble and the portrait both exist.
        Rin("greet");
    }
    /// <summary>香霖の一言と表情。</summary>
    void Rin(string key, Expr face = Expr.Normal) {
        // An unknown key or a missing bubble does nothing at all, not even a face change.
        if (rinBubble == null || !RinLines.TryGetValue(key, out var list)) return;
        // Random.Range with int arguments excludes the upper bound, so it picks any index from 0
        // to Length−1 with equal chance.
        rinBubble.Say(list[UnityEngine.Random.Range(0, list.Length)], 9, 3.4f, false);
        SetRinFace(face);
    }
    void SetRinFace(Expr e) {
        if (rinImg == null) return;
        // If the avatar lookup fails, the method returns early, leaving the previous texture and
        // size in place.
        var rin = Avatars.Get("058"); if (rin == null) return; // 香霖の立ち絵が見つからない時は何もしない
        var (tex, uv) = Avatars.Face("058", Avatars.Index(rin, e));
        rinImg.texture = tex; rinImg.uvRect = uv;
        // The height is fixed at 860, and the width follows the pixel aspect of the chosen uv
        // region. A region 400 pixels wide and 800 high gives 860 × 400 / 800 = 430. Mathf.Max(1,
        // …) keeps an empty region from dividing by zero.
        float size = 860f;
        ((RectTransform)rinImg.transform).sizeDelta = new Vector2(size * (uv.width * tex.width) / Mathf.Max(1, uv.height * tex.height), size);
    }

    void RefreshMoney() {
        // "#,0" adds thousands separators with no decimals, so 12345 shows as 12,345.
        moneyText.text = $"<size=22><color=#8e573c>所持金</color></size>　<b>{Collection.Money:#,0}</b> <size=22>円</size>";
    }
    /// <summary>収録カードのうち、持っている種類数と全種類数。</summary>
    static (int got, int total) Rate(PackDef p) {
        // got counts card definitions with at least one real copy, so extra copies of a card do
        // not raise the rate. total is the number of definitions in the pack.
        var defs = p.Defs;
        return (defs.Count(x => Collection.Real(x.Id) > 0), defs.Count);
    }
    static string RateText(PackDef p) {
        var (got, total) = Rate(p);
        // Integer division rounds the percentage down: 7 of 30 gives 700 / 30 = 23%. A pack with
        // no cards shows 0% instead of dividing by zero.
        return $"収集率 {got}／{total}種（{(total > 0 ? got * 100 / total : 0)}%）";
    }
    void RefreshRates() {
        foreach (var (def, text) in rates)
            if (text != null) text.text = RateText(def);
    }
    static int RarityRank(string r) {
        // Used as a sort key with OrderByDescending. Any rarity not listed, such as "C", ranks 0
        // and therefore sorts after R.
        switch (r) {
            case "BR": return 4;
            case "SSR": return 3;
            case "SR": return 2;
            case "R": return 1;
            default: return 0;
        }
    }

    // ===================================================================
    //   香霖堂の札：木枠の板の見た目。
    // ===================================================================
    /// <summary>木枠の札（角丸・厚み・縁の光）。</summary>
    static Image Board(Transform parent, Color col, string name) {
        // Builds the wooden board in layers. First a rounded sliced panel, then Depth's shadow,
        // gradients and groove, then a 4-unit light strip 5 units below the top edge, 8 units
        // short on each side, then a dark outline and a faint pattern layer.
        var img = U.Panel(parent, col, name);
        img.sprite = DeckEditor.RoundSprite; img.type = Image.Type.Sliced;
        Depth(img, col, 0.16f, 0.14f);
        var hi = U.Panel(img.transform, Color.Lerp(col, Color.white, 0.35f), "hi"); hi.raycastTarget = false;
        var r = hi.rectTransform; r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
        r.pivot = new Vector2(0.5f, 1); r.sizeDelta = new Vector2(-16, 4); r.anchoredPosition = new Vector2(0, -5);
        U.Outline(img.gameObject, WoodDark, 3);
        MD.WaRound(img.transform, 6f, 0.8f, new Color(WoodDark.r, WoodDark.g, WoodDark.b, 0.09f), new Vector2(600, 300), 2, 0.7f);
        return img;
    }
    /// <summary>面を一段明るく／裏を暗くして、板に厚みを持たせる。</summary>
    static void Depth(Image img, Color col, float light, float dark) {
        // A drop shadow 7 units straight down gives the board its thickness below.
        var sh = img.gameObject.AddComponent<Shadow>();
        sh.effectColor = new Color(0.1f, 0.05f, 0.02f, 0.42f); sh.effectDistance = new Vector2(0, -7);
        var lo = MD.Raw(img.transform, MD.VGrad, new Color(WoodBack.r * 0.6f, WoodBack.g * 0.6f, WoodBack.b * 0.6f, dark), "depthLo");
        // A uvRect with y 1 and height −1 samples the texture upside down, so the lower gradient
        // runs the opposite way to the upper one.
        lo.uvRect = new Rect(0, 1, 1, -1);
        // The lower band covers 0–55% and the upper band 45–100%, so they overlap by 10%. Both
        // move to the first sibling slot, which ends with the upper band at index 0 and the lower
        // at 1, behind everything else.
        U.Anchor(lo.rectTransform, 0, 0f, 1, 0.55f, 4); lo.transform.SetAsFirstSibling();
        var hi = MD.Raw(img.transform, MD.VGrad, new Color(1, 1, 1, light), "depthHi");
        U.Anchor(hi.rectTransform, 0, 0.45f, 1, 1, 4); hi.transform.SetAsFirstSibling();
        // 内側の細い溝
        var ring = U.Panel(img.transform, Color.Lerp(col, Color.white, 0.5f), "depthRing"); ring.raycastTarget = false;
        ring.sprite = DeckEditor.RingSprite; ring.type = Image.Type.Sliced;
        ring.color = new Color(ring.color.r, ring.color.g, ring.color.b, 0.55f);
        // Index 2 puts the groove just above the two gradients and below any children added later,
        // such as labels.
        U.Stretch(ring.rectTransform, 5, 5, 5, 5); ring.transform.SetSiblingIndex(2);
    }

    /// <summary>真鍮の鋲を打つ。</summary>
    static void Stud(Transform parent, Vector2 anchor, Vector2 offset, float size = 12) {
        // The raised pixelsPerUnitMultiplier draws the sliced sprite's corner borders smaller, so
        // the round corners fit a stud only 10–14 units across. The glint is half the stud's size
        // and shifted 14% of the size up and left: a 14-unit stud gets a 7-unit glint at (−1.96,
        // 1.96).
        var s = U.Panel(parent, Brass, "stud"); s.raycastTarget = false;
        s.sprite = DeckEditor.RoundSprite; s.type = Image.Type.Sliced; s.pixelsPerUnitMultiplier = 3f;
        var r = s.rectTransform; r.anchorMin = r.anchorMax = anchor; r.sizeDelta = new Vector2(size, size); r.anchoredPosition = offset;
        U.Outline(s.gameObject, WoodDark, 1.5f);
        var g = MD.Raw(s.transform, MD.Radial, new Color(1, 1, 1, .8f), "glint"); g.rectTransform.sizeDelta = new Vector2(size * .5f, size * .5f); g.rectTransform.anchoredPosition = new Vector2(-size * .14f, size * .14f);
    }

    /// <summary>木の札のボタン。台座の影と縁の光つき。</summary>
    Button WoodBtn(Transform parent, string label, Action act, float w, float h, int size, bool gold = false) {
        // Gold buttons use the brass face color. All later tints, such as the base and the rim
        // highlight, are mixed from this face.
        var face = gold ? Brass : WoodLight;
        var b = U.Btn(parent, label, act, face, size, w, h);
        var img = b.GetComponent<Image>(); img.sprite = DeckEditor.RoundSprite; img.type = Image.Type.Sliced;
        // The darker base is pinned to the bottom, Mathf.Max(6, 12% of the height) tall. A 64-high
        // button gets 7.68, and a 48-high one is held at the minimum of 6.
        var under = U.Panel(b.transform, Color.Lerp(face, WoodBack, 0.55f), "under"); under.raycastTarget = false; // 台座（押し込まれる影）
        under.sprite = DeckEditor.RoundSprite; under.type = Image.Type.Sliced;
        var ur = under.rectTransform; ur.anchorMin = new Vector2(0, 0); ur.anchorMax = new Vector2(1, 0); ur.pivot = new Vector2(0.5f, 0);
        ur.sizeDelta = new Vector2(0, Mathf.Max(6, h * 0.12f)); ur.anchoredPosition = Vector2.zero; under.transform.SetAsFirstSibling();
        var top = U.Panel(b.transform, Color.Lerp(face, Color.white, 0.45f), "hi"); top.raycastTarget = false; // 板の縁の光
        var r = top.rectTransform; r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1); r.pivot = new Vector2(0.5f, 1);
        // The rim highlight moves to sibling index 1, right above the base plate.
        r.sizeDelta = new Vector2(-18, 4); r.anchoredPosition = new Vector2(0, -5); top.transform.SetSiblingIndex(1);
        U.Outline(b.gameObject, WoodDark, 3);
        // The first Text found under the button is its label, which gets the dark ink color and a
        // light one-and-a-half-unit drop shadow below.
        var txt = b.GetComponentInChildren<Text>(); txt.font = DeckEditor.FontDB; txt.color = Sumi;
        // Depth runs after the base and highlight exist, so its first-sibling gradients end up
        // behind both, and its groove lands at index 2 among them.
        Depth(img, face, 0.22f, 0.2f);
        var sh = txt.gameObject.AddComponent<Shadow>(); sh.effectColor = new Color(1f, 0.97f, 0.9f, 0.55f); sh.effectDistance = new Vector2(0, -1.5f);
        b.gameObject.AddComponent<MDHover>().Accent = Color.white;
        // Side studs go only on buttons at least 200 wide and 56 high. Smaller buttons, such as
        // the 142-wide buy buttons, have none.
        if (w >= 200 && h >= 56) { // 大きい札には鋲を打つ
            Stud(b.transform, new Vector2(0, .5f), new Vector2(15, 2)); Stud(b.transform, new Vector2(1, .5f), new Vector2(-15, 2));
        }
        // Each gold button gets its own random first Sheen argument between 0.8 and 2.5, so gold
        // buttons created together do not share the value.
        if (gold) MenuDeco.Sheen(b, UnityEngine.Random.Range(0.8f, 2.5f), 5f);
        return b;
    }

    /// <summary>収録カード一覧（何枚集めたかを見る）。</summary>
    void ShowContents(PackDef p) {
        // The whole popup is built under one dimmed full-screen panel, and the close button
        // destroys that panel, which takes every child with it.
        SFX.Play("tick", 0.5f, 1.2f);
        var back = U.Panel(root, new Color(0, 0, 0, 0.55f), "contents");
        U.Stretch(back.rectTransform); DeckEditor.OwnCanvas(back.gameObject);
        var box = Board(back.transform, Wood, "box");
        box.rectTransform.sizeDelta = new Vector2(1760, 980); MenuDeco.Enter(box, 0, 0.93f, 0.22f);
        foreach (var a in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
            Stud(box.transform, a, new Vector2(a.x < .5f ? 16 : -16, a.y < .5f ? 16 : -16), 14);
        var banner = U.Label(box.transform, p.Name + "　収録カード", 38, Sumi, TextAnchor.MiddleLeft, false, 8);
        banner.font = DeckEditor.FontDB;
        banner.rectTransform.anchorMin = new Vector2(0, 1); banner.rectTransform.anchorMax = new Vector2(1, 1);
        banner.rectTransform.pivot = new Vector2(0.5f, 1); banner.rectTransform.sizeDelta = new Vector2(-60, 70); banner.rectTransform.anchoredPosition = new Vector2(0, -14);

        // Rate runs once here for the progress bar, while RateText computes it again for the
        // label.
        var (got, total) = Rate(p);
        var defs = p.Defs;
        // Builds one "rarity owned/total" entry for each of the five listed rarities and drops any
        // rarity the pack lacks. A pack with no BR therefore starts at SSR. Rarities outside the
        // five still appear in the grid but get no entry here.
        var counts = new[] { "BR", "SSR", "SR", "R", "C" }
            .Select(r => { var g = defs.Where(d => d.Rarity == r).ToList(); return g.Count == 0 ? null : $"{r} {g.Count(d => Collection.Real(d.Id) > 0)}/{g.Count}"; })
            .Where(x => x != null);
        var sub = U.Label(box.transform, $"<b>{RateText(p)}</b>　<size=20>{string.Join("　", counts)}</size>", 24, Hex(0xB0442E), TextAnchor.MiddleRight, false, 8);
        sub.font = DeckEditor.FontDB; sub.supportRichText = true;
        sub.rectTransform.anchorMin = new Vector2(0, 1); sub.rectTransform.anchorMax = new Vector2(1, 1);
        sub.rectTransform.pivot = new Vector2(0.5f, 1); sub.rectTransform.sizeDelta = new Vector2(-60, 70); sub.rectTransform.anchoredPosition = new Vector2(0, -14);

        var bar = U.Panel(box.transform, WoodBack, "bar"); bar.raycastTarget = false;
        U.Outline(bar.gameObject, WoodDark, 2);
        var br = bar.rectTransform; br.anchorMin = new Vector2(0, 1); br.anchorMax = new Vector2(1, 1);
        br.pivot = new Vector2(0.5f, 1); br.sizeDelta = new Vector2(-60, 14); br.anchoredPosition = new Vector2(0, -88);
        var fill = U.Panel(bar.transform, Brass, "fill"); fill.raycastTarget = false;
        // The fill's right anchor is the owned share: 12 of 48 gives 0.25, a quarter of the bar.
        // With zero offsets, the fill matches its anchors exactly.
        var fr = fill.rectTransform; fr.anchorMin = Vector2.zero; fr.anchorMax = new Vector2(total > 0 ? (float)got / total : 0, 1);
        fr.offsetMin = fr.offsetMax = Vector2.zero;

        var s = U.Scroll(box.transform, true, out var content, new Color(0.95f, 0.92f, 0.89f, 1f));
        U.Stretch(s.GetComponent<RectTransform>(), 30, 110, 30, 116);
        DeckEditor.AddScrollbar(s);
        var grid = U.Grid(content.gameObject, new Vector2(150, 210), new Vector2(14, 16), 14);
        // A fixed count of 10 columns of 150-wide cells keeps the grid width the same whatever the
        // pack size.
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 10;

        // 高レアを先に
        foreach (var def in defs.OrderByDescending(d => RarityRank(d.Rarity)).ThenBy(d => d.Id)) {
            int real = Collection.Real(def.Id);
            var img = loader.Make(content, def, 150, 210);
            img.raycastTarget = true;
            // dd is the copy of the card captured by the detail callback.
            var dd = def;
            var ft = img.gameObject.AddComponent<FlipTarget>();
            ft.OnDetail = () => ShowDetail(dd);
            // Here the flip-state callback always reports true, unlike the opening cards, whose
            // callback reports their slot's own Flipped value.
            ft.Flipped = () => true;
            ShopUI.Badge(img.transform, def.Rarity, ShopUI.RarityColor(def.Rarity), new Vector2(1, 1), 50, 26, 15);
            // Owned cards get a "×count" badge in the bottom-right corner. Unowned cards get a
            // dark overlay with a label and no count badge.
            if (real > 0) ShopUI.Badge(img.transform, $"×{real}", new Color(0.12f, 0.30f, 0.50f, 0.95f), new Vector2(1, 0), 50, 26, 16);
            else {
                var dim = U.Panel(img.transform, new Color(0.10f, 0.08f, 0.06f, 0.6f), "dim"); dim.raycastTarget = false;
                U.Stretch(dim.rectTransform);
                var q = U.Label(dim.transform, "未入手", 22, Paper, TextAnchor.MiddleCenter, false, 8); q.font = DeckEditor.FontDB;
                U.Stretch(q.rectTransform);
            }
        }
        var close = WoodBtn(box.transform, "閉じる", () => Destroy(back.gameObject), 260, 64, 24);
        { var r = close.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0); r.anchoredPosition = new Vector2(0, 28); }
        // Only in an automatic run, a screenshot is taken once the popup has had time to animate
        // in.
        if (App.I != null && App.I.AutoTest) TestShot("11e1_pack_contents");
    }

    // ===================================================================
    //   確定チケット
    // ===================================================================
    Button ticketBtn;
    void RefreshTickets() {
        if (ticketBtn != null) {
            // The label shows the total across all ticket types, not the count for any single
            // type.
            int total = TicketDef.All.Sum(t => Collection.Tickets(t.Id));
            U.SetBtnText(ticketBtn, $"チケット　{total}枚");
        }
    }
    /// <summary>チケットを1枚描く。どれであるかは短い字で見せる。</summary>
    static RectTransform TicketArt(Transform parent, TicketDef t, Vector2 size) {
        // 金の縁
        var frame = U.Panel(parent, new Color(0.95f, 0.75f, 0.25f), "ticket"); frame.raycastTarget = false;
        // The frame is a fixed-size panel, and both label font sizes follow its height: at 160
        // high, the short name is 67 points and the subtitle 20. t.Pack + 1 makes the displayed
        // number start at 1.
        frame.rectTransform.sizeDelta = size;
        var shine = MD.Raw(frame.transform, MD.VGrad, new Color(1, 1, 0.85f, 0.55f), "shine");
        U.Stretch(shine.rectTransform); shine.raycastTarget = false;
        U.Outline(frame.gameObject, new Color(0.55f, 0.35f, 0.05f), 4);
        // 内枠
        var inner = U.Panel(frame.transform, new Color(0, 0, 0, 0), "inner");
        U.Stretch(inner.rectTransform, 12, 12, 12, 12); inner.raycastTarget = false;
        U.Outline(inner.gameObject, new Color(0.7f, 0.45f, 0.1f, 0.8f), 2);
        // 短い名前とパック番号
        var label = U.Label(frame.transform, t.Short, (int)(size.y * 0.42f), Color.white, TextAnchor.MiddleCenter, false, 8);
        label.font = DeckEditor.FontDB; label.fontStyle = FontStyle.BoldAndItalic;
        U.Anchor(label.rectTransform, 0, 0.36f, 1, 0.95f);
        U.Outline(label.gameObject, new Color(0.6f, 0.3f, 0.02f), 4);
        var sub = U.Label(frame.transform, $"第{t.Pack+1}弾　確定チケット", (int)(size.y * 0.13f), new Color(0.4f, 0.22f, 0.02f), TextAnchor.MiddleCenter, false, 8);
        sub.font = DeckEditor.FontDB; U.Anchor(sub.rectTransform, 0, 0.10f, 1, 0.38f);
        return frame.rectTransform;
    }

    void ShowTickets() {
        var back = U.Panel(root, new Color(0, 0, 0, 0.55f), "tickets");
        U.Stretch(back.rectTransform); DeckEditor.OwnCanvas(back.gameObject);
        // The box grows with the number of ticket types: 220 + 220 × n, so two types give 660.
        // Rows are placed from the top at −100 − 220 × i, each 200 high with a 20-unit gap.
        int n = TicketDef.All.Count;
        var box = Board(back.transform, Wood, "box");
        box.rectTransform.sizeDelta = new Vector2(1100, 220 + 220 * n); MenuDeco.Enter(box, 0, 0.93f, 0.22f);
        foreach (var a in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
            Stud(box.transform, a, new Vector2(a.x < .5f ? 16 : -16, a.y < .5f ? 16 : -16), 14);
        var head = U.Label(box.transform, "チケット", 44, Sumi, TextAnchor.MiddleCenter, false, 8);
        head.font = CardArt.Mincho; head.fontStyle = FontStyle.Bold;
        head.rectTransform.anchorMin = new Vector2(0, 1); head.rectTransform.anchorMax = new Vector2(1, 1);
        head.rectTransform.pivot = new Vector2(0.5f, 1); head.rectTransform.sizeDelta = new Vector2(0, 80); head.rectTransform.anchoredPosition = new Vector2(0, -12);

        for (int i = 0; i < n; i++) {
            var t = TicketDef.All[i];
            var row = Board(box.transform, Paper, "row");
            { var r = row.rectTransform; r.anchorMin = r.anchorMax = new Vector2(0.5f, 1); r.pivot = new Vector2(0.5f, 1);
              // Each row is pinned to the box's top center and steps 220 units down per ticket
              // type.
              r.sizeDelta = new Vector2(1040, 200); r.anchoredPosition = new Vector2(0, -100 - 220 * i); }
            var ticket = TicketArt(row.transform, t, new Vector2(260, 160));
            { var r = ticket.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0, 0.5f); r.pivot = new Vector2(0, 0.5f);
              r.anchoredPosition = new Vector2(20, 0); }
            int have = Collection.Tickets(t.Id);
            var pool = t.Pool;
            // Every card in the pool has the same share: 100 / 30 gives "3.33" with the "0.##"
            // format. An empty pool shows "0".
            var rate = pool.Count > 0 ? (100.0 / pool.Count).ToString("0.##") : "0";
            var title = U.Label(row.transform, $"<b>{t.Name}</b>　<color=#C0503A>{have}枚</color>\n" +
                $"<size=20>{t.PackDef?.Name}の {string.Join("・", t.Rarities)} のどれか1枚が確定で出ます\n" +
                $"（{pool.Count}種・どのカードも同じ確率で {rate}%ずつ）</size>",
                27, Sumi, TextAnchor.MiddleLeft, true, 14);
            title.font = DeckEditor.FontM;
            // The text column is the row minus 300 units on the left for the ticket art and 250 on
            // the right for the two buttons.
            U.Anchor(title.rectTransform, 0, 0, 1, 1); title.rectTransform.offsetMin = new Vector2(300, 10); title.rectTransform.offsetMax = new Vector2(-250, -10);

            // 1枚ずつ、またはまとめて（最大10枚）使う
            var one = WoodBtn(row.transform, "1枚使う", () => { Destroy(back.gameObject); UseTicket(t, 1); }, 210, 70, 24, gold: true);
            { var r = one.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(1, 0.5f); r.pivot = new Vector2(1, 0);
              r.anchoredPosition = new Vector2(-20, 6); }
            // many only chooses the button label. The click handler recomputes Mathf.Min(10,
            // current tickets), because the count may have changed by the time the button is
            // pressed.
            int many = Mathf.Min(10, have);
            var all = WoodBtn(row.transform, many > 1 ? $"{many}枚まとめて" : "まとめて使う", () => { Destroy(back.gameObject); UseTicket(t, Mathf.Min(10, Collection.Tickets(t.Id))); }, 210, 70, 22);
            { var r = all.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(1, 0.5f); r.pivot = new Vector2(1, 1);
              r.anchoredPosition = new Vector2(-20, -6); }
            // "Use one" needs at least one ticket and a non-empty pool. "Use several" needs at
            // least two, so with exactly one ticket only the single-use button works.
            one.interactable = have > 0 && pool.Count > 0;
            all.interactable = have > 1 && pool.Count > 0;
        }

        var close = WoodBtn(box.transform, "閉じる", () => Destroy(back.gameObject), PackW, 64, 24);
        { var r = close.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0); r.anchoredPosition = new Vector2(0, 20); }
        // The shopkeeper remarks on having no tickets only when every ticket type is at zero.
        if (TicketDef.All.All(t => Collection.Tickets(t.Id) == 0)) Rin("noTicket");
    }

    /// <summary>チケットを使って開封する。</summary>
    void UseTicket(TicketDef t, int n) {
        // Records each card's real count before Collection changes it. Opening and Summary compare
        // against this to decide which cards are NEW.
        var before = CardDB.All.Keys.ToDictionary(id => id, id => Collection.Real(id));
        // If Collection reports failure, only the cancel sound and a hurt reaction play, and no
        // opening starts.
        if (!Collection.UseTicket(t, n, rnd, out var opened)) { SFX.Play("cancel", 0.8f, 1f); Rin("noTicket", Expr.Hurt); return; }
        RefreshRates();
        SFX.Play("coin"); RefreshTickets();
        Rin("ticket", Expr.Joy);
        var p = t.PackDef;
        // Builds a separate PackDef with the real pack's Id, Price and Cards but the ticket's Name
        // and PerPack of 1. Opening receives this in place of the pack, so its titles show the
        // ticket name.
        var probe = new PackDef { Id = p.Id, Name = t.Name, Price = p.Price, PerPack = 1, Cards = p.Cards };
        // Passing the ticket makes Opening's repeat button spend tickets instead of money.
        StartCoroutine(Opening(probe, t.Pack, opened, before, t));
    }

    // ===================================================================
    void Update() {
        // お金が足りない時は、所持金の板を少しのあいだ点滅させる
        if (moneyPlate != null) moneyPlate.color = Time.time < flashUntil && Mathf.Repeat(Time.time * 6f, 1f) < 0.5f ? Coral : MoneyPlateCol;
    }

    /// <summary>パックの足元の高さ。</summary>
    static float FloorY => FloorFrac * 1080f;
    /// <summary>
    /// Each slot is a fixed 300 × 900 column in the row. def is null when i is beyond the loaded
    /// packs, and a pack with no cards is treated the same way.
    /// </summary>
    void Slot(RectTransform row, int i) {
        var col = U.Rect("slot", row); U.Fixed(col, 300, 900); U.LE(col.gameObject, 300, 900);
        var def = i < PackData.Packs.Count ? PackData.Packs[i] : null;
        if (def == null || def.Defs.Count == 0) {
            // まだ入荷していないパック = 棚で布をかぶっている箱
            var covered = Board(col, Hex(0xD9AE5A), "covered");
            var cr = covered.rectTransform; cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 0); cr.pivot = new Vector2(0.5f, 0);
            // The covered box is 10 units narrower than a pack and sits 6 units below FloorY, so
            // it rests on the floor line.
            cr.sizeDelta = new Vector2(PackW - 10, 280); cr.anchoredPosition = new Vector2(0, FloorY - 6);
            var cloth = U.Panel(covered.transform, Paper, "cloth"); cloth.raycastTarget = false;
            cloth.sprite = DeckEditor.RoundSprite; cloth.type = Image.Type.Sliced;
            // The cloth overhangs the box by 8 units on each side, stops 12 above its top and
            // leaves the bottom 130 units bare for the label.
            U.Stretch(cloth.rectTransform, -8, 130, -8, -12);
            U.Outline(cloth.gameObject, WoodDark, 3);
            for (int k = 0; k < 4; k++) { // 下端の折り返し（めくれた角）
                var flap = U.Panel(cloth.transform, Paper, "flap"); flap.raycastTarget = false;
                // Four diamond flaps, 45° squares, sit at 0.125, 0.375, 0.625 and 0.875 of the
                // cloth's width, hanging off its bottom edge.
                var flr = flap.rectTransform; flr.anchorMin = flr.anchorMax = new Vector2((k + 0.5f) / 4f, 0); flr.sizeDelta = new Vector2(34, 34);
                flr.localRotation = Quaternion.Euler(0, 0, 45f); flr.anchoredPosition = new Vector2(0, -4);
            }
            var q = U.Label(covered.transform, $"第{i+1}弾\n<size=24>入荷待ち</size>", 36, Sumi, TextAnchor.MiddleCenter, false, 8);
            q.raycastTarget = false; U.Anchor(q.rectTransform, 0, 0.03f, 1, 0.4f); q.font = CardArt.Mincho;
            // 押すと香霖がひとこと
            var empty = covered.gameObject.AddComponent<Button>(); empty.transition = Selectable.Transition.None;
            empty.onClick.AddListener(() => Rin("empty"));
            return;
        }
        // パック本体: 箱の下辺を足元に置く
        float packH = PackW * 741f / 356f;
        // パックの足元に丸い影（床の上の物だと示す）
        var foot = MD.Raw(col, MD.Radial, new Color(0, 0, 0, 0.55f), "footShadow"); foot.raycastTarget = false;
        // The oval shadow is 84 units wider than the pack and centered 4 units above the floor
        // line.
        var fr = foot.rectTransform; fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 0); fr.sizeDelta = new Vector2(PackW + 84, 46);
        fr.anchoredPosition = new Vector2(0, FloorY + 4);
        var pack = ShopUI.PackArt(col, def, i, new Vector2(PackW, packH), loader);
        { var r = pack.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0);
          // The pack's base sits 4 units below FloorY, so it overlaps its own shadow slightly and
          // looks like it stands on the floor.
          r.anchoredPosition = new Vector2(0, FloorY - 4); }
        pack.gameObject.AddComponent<PackHover>();
        var info = Board(col, Paper, "priceTag"); info.raycastTarget = false;
        { var r = info.rectTransform; r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0);
          // The price tag is stacked directly above the pack: FloorY + packH + 8.
          r.sizeDelta = new Vector2(290, 136); r.anchoredPosition = new Vector2(0, FloorY + packH + 8); }
        var band = U.Panel(info.transform, new Color(Brass.r, Brass.g, Brass.b, 0.55f), "nameBand"); band.raycastTarget = false;
        band.sprite = DeckEditor.RoundSprite; band.type = Image.Type.Sliced;
        U.Anchor(band.rectTransform, 0, 0.74f, 1, 1); band.rectTransform.offsetMin = new Vector2(7, 0); band.rectTransform.offsetMax = new Vector2(-7, -7);
        Stud(info.transform, new Vector2(0.5f, 1), new Vector2(0, -1), 14);
        var rule = U.Panel(info.transform, new Color(WoodBack.r, WoodBack.g, WoodBack.b, 0.45f), "divider"); rule.raycastTarget = false;
        U.Anchor(rule.rectTransform, 0.08f, 0.30f, 0.92f, 0.30f); rule.rectTransform.sizeDelta = new Vector2(0, 1.5f);
        // The entry animation is staggered by slot: slot 0 starts at 0.1 and slot 3 at 0.34.
        MenuDeco.Enter(col, 0.1f + 0.08f * i, 0.95f, 0.32f);
        // BrRate uses "0.##" so fractional percentages show up to two decimals, while the SR and
        // SSR rates print as they are.
        var body = U.Label(info.transform, $"<b>{def.Name}</b>\n収録 {def.Defs.Count}種・1パック{def.PerPack}枚\n<size=16>最後の1枚はR以上（SR {def.SrRate}%・SSR {def.SsrRate}%・BR {def.BrRate:0.##}%）</size>",
            19, Sumi, TextAnchor.MiddleCenter, true, 11);
        body.font = DeckEditor.FontM;
        U.Anchor(body.rectTransform, 0, 0.30f, 1, 1);
        body.rectTransform.offsetMin = new Vector2(8, 0); body.rectTransform.offsetMax = new Vector2(-8, -6);
        // 収録率（開けるほど埋まる）
        var rateText = U.Label(info.transform, "", 19, Hex(0xB0442E), TextAnchor.MiddleCenter, false, 8);
        rateText.font = DeckEditor.FontDB; rateText.raycastTarget = false;
        U.Anchor(rateText.rectTransform, 0, 0.03f, 1, 0.30f);
        // The label starts empty and is registered here, so RefreshRates fills it in with the
        // others.
        rates.Add((def, rateText));

        var show = WoodBtn(col, "収録カードを見る", () => ShowContents(def), 230, 48, 19);
        { var r = show.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0);
          // 152 = 8 (gap) + 136 (tag height) + 8 (gap), which puts this button just above the
          // price tag.
          r.anchoredPosition = new Vector2(0, FloorY + packH + 152); }
        // Both buy buttons sit 56 units above the slot bottom, offset ±75 units. Their lambdas
        // capture this call's def and i, so each slot buys its own pack. The ten-pack price is
        // shown simply as Price × 10.
        var b1 = WoodBtn(col, $"1パック\n{def.Price:#,0}円", () => Buy(def, i, 1), 142, 84, 20);
        { var r = b1.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0);
          r.anchoredPosition = new Vector2(-75, 56); }
        var b10 = WoodBtn(col, $"10パック\n{def.Price * 10:#,0}円", () => Buy(def, i, 10), 142, 84, 20, gold: true);
        { var r = b10.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0);
          r.anchoredPosition = new Vector2(+75, 56); }
    }

    void Buy(PackDef p, int index, int n) {
        var before = CardDB.All.Keys.ToDictionary(id => id, id => Collection.Real(id));
        // On failure, the money plate blinks for 1.2 seconds and nothing in opened is used.
        if (!Collection.Buy(p, n, rnd, out var opened)) { SFX.Play("cancel", 0.8f, 1f); Rin("noMoney", Expr.Hurt); flashUntil = Time.time + 1.2f; return; }
        RefreshRates();
        // 自動テストの時だけ SR と SSR を差し込む（通常の開封では確率どおり）
        if (App.I != null && App.I.AutoTest && !forcedRare && opened.Count > 0 && opened[0].Count >= 5) {
            forcedRare = true;
            var sr = p.Defs.FirstOrDefault(d => d.Rarity == "SR");
            var ssr = p.Defs.FirstOrDefault(d => d.Rarity == "SSR");
            if (sr != null) opened[0][2] = sr;
            if (ssr != null) opened[0][4] = ssr;
        }
        SFX.Play("coin");
        // Money is refreshed after the draw because Collection.Buy may have changed the total.
        RefreshMoney();
        Rin("buy", Expr.Joy);
        // index is passed on so the opening can reuse the slot's pack color and art.
        StartCoroutine(Opening(p, index, opened, before));
    }

    /// <summary>
    /// A plain modal: a dimmed full-screen panel holding a message box and an OK button that
    /// destroys the whole panel.
    /// </summary>
    void ShowMsg(string s) {
        var back = U.Panel(root, new Color(0, 0, 0, 0.4f), "msg");
        U.Stretch(back.rectTransform);
        var box = U.Panel(back.transform, new Color(0.96f, 0.99f, 1f), "box");
        box.rectTransform.sizeDelta = new Vector2(560, 220); U.Outline(box.gameObject, ShopUI.Edge, 3);
        U.Anchor(U.Label(box.transform, s, 28, ShopUI.Ink, TextAnchor.MiddleCenter).rectTransform, 0, 0.4f, 1, 1, 10);
        var b = WoodBtn(box.transform, "OK", () => Destroy(back.gameObject), 200, 56, 22);
        { var r = b.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.2f); }
    }

    // ===================================================================
    //   開封演出
    // ===================================================================
    IEnumerator Opening(PackDef p, int index, List<List<CardDef>> opened, Dictionary<int, int> before, TicketDef ticket = null) {
        // seen starts as every card Id owned before the purchase. Badges and the per-pack loop add
        // to it, so a card drawn twice shows NEW only the first time.
        var seen = new HashSet<int>(before.Where(kv => kv.Value > 0).Select(kv => kv.Key));
        var ov = U.Panel(root, new Color(0.02f, 0.05f, 0.12f, 0.9f), "opening");
        U.Stretch(ov.rectTransform);
        DeckEditor.OwnCanvas(ov.gameObject);
        // The full-screen button only sets clicked, so a click anywhere ends WaitClick and the
        // quick-open wait.
        var skipBtn0 = ov.gameObject.AddComponent<Button>(); skipBtn0.transition = Selectable.Transition.None;
        skipBtn0.onClick.AddListener(() => clicked = true); // 画面のどこを押しても進む

        var stage = U.Rect("stage", ov.transform);
        stage.anchorMin = stage.anchorMax = new Vector2(0.5f, 0.5f);
        // All opening elements are positioned in this fixed 1920 × 1080 stage, centered on the
        // overlay.
        stage.sizeDelta = new Vector2(1920, 1080);
        // skipAll is reset because it is an instance field and may still be set from a previous
        // opening.
        skipAll = false;
        // Frame-time watching runs only in automatic runs, and perfLog stays null otherwise.
        if (App.I != null && App.I.AutoTest) { perfLog = new List<string>(); StartCoroutine(PerfWatch(ov.gameObject)); }
        // すべて開ける（残りを開けたあと結果一覧へ）
        var skip = WoodBtn(ov.transform, "すべて開ける", () => { skipAll = true; clicked = true; }, PackW, 60, 22);
        { var r = skip.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(1, 1); r.pivot = new Vector2(1, 1); r.anchoredPosition = new Vector2(-24, -24); }

        var all = new List<CardDef>();
        for (int pi = 0; pi < opened.Count; pi++) {
            // Once skipAll is set, both steps are skipped for the remaining packs, but their cards
            // are still added to the results and to seen.
            if (!skipAll) yield return PrepareFaces(stage, opened[pi], "カードを準備しています…");
            if (!skipAll) yield return OpenOne(stage, p, index, opened[pi], seen, pi + 1, opened.Count, pi + 1 < opened.Count ? opened[pi + 1] : null);
            all.AddRange(opened[pi]);
            foreach (var d in opened[pi]) seen.Add(d.Id);
            // The stage is cleared between packs, and each pack's sounds fade out.
            U.Clear(stage);
            FadeOpenSfx(0.4f);
        }
        skip.gameObject.SetActive(false);
        FadeOpenSfx(0.5f);
        // Cleared so the next Wait, WaitClick or SideShake on this screen does not end at once.
        skipAll = false;
        // All result faces are prepared before Summary, showing a progress label only when some
        // are not cached yet.
        yield return PrepareFaces(stage, all, "結果を準備しています…");

        Summary(stage, all, before);
        // Whether any SSR or BR card came out decides the shopkeeper's line and face after
        // closing.
        bool rare = all.Any(d => d.Rarity == "SSR" || d.Rarity == "BR");
        var close0 = WoodBtn(ov.transform, "閉じる", () => { FadeOpenSfx(0.3f); Destroy(ov.gameObject); Rin(rare ? "rare" : "after", rare ? Expr.Joy : Expr.Normal); }, 260, 70, 26);
        { var r = close0.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0); r.anchoredPosition = new Vector2(-150, 24); }
        Button again;
        if (ticket != null)
            again = WoodBtn(ov.transform, "もう一度使う", () => { Destroy(ov.gameObject); UseTicket(ticket, Mathf.Min(opened.Count, Collection.Tickets(ticket.Id))); }, 260, 70, 26, gold: true);
        else
            again = WoodBtn(ov.transform, "もう一度買う", () => { Destroy(ov.gameObject); Buy(p, index, opened.Count); }, 260, 70, 26, gold: true);
        // The repeat button is hidden once tickets of this type run out, but it stays for
        // purchases.
        if (ticket != null && Collection.Tickets(ticket.Id) == 0) again.gameObject.SetActive(false);
        { var r = again.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f, 0); r.pivot = new Vector2(0.5f, 0); r.anchoredPosition = new Vector2(150, 24); }

        if (App.I != null && App.I.AutoTest) {
            // Waits two frames so layout has settled before the screenshot.
            yield return null; yield return null; // 次フレームを待ってから
            perfLog?.Add("-- summary shown"); perfStop = true;
            TestShot("11c_shop_summary");
            yield return new WaitForSeconds(1.0f);
            // OrderByDescending on a bool puts the first SSR in front and keeps the original order
            // otherwise, so it shows the first SSR, or the first card if none came out.
            ShowDetail(all.OrderByDescending(d => d.Rarity == "SSR").First());
            TestShot("11d_shop_detail");
        }
    }

    /// <summary>開封前にカードの表面を先に作っておく。</summary>
    IEnumerator PrepareFaces(RectTransform stage, IEnumerable<CardDef> defs, string what, Func<bool> stop = null) {
        // Keeps one entry per card Id, skipping nulls and cards whose faces are already cached, so
        // each face is built at most once here.
        var todo = defs.Where(d => d != null && !Assets3D.FaceCached(d.Id)).GroupBy(d => d.Id).Select(g => g.First()).ToList();
        if (todo.Count == 0) yield break;
        // The phase label for frame timing is set only for visible preparation, not when faces are
        // built quietly in the background.
        if (what != null) perfPhase = "prepare";
        Text label = null;
        if (what != null) {
            label = U.Label(stage, what, 26, new Color(0.8f, 0.9f, 1f), TextAnchor.MiddleCenter, false, 8);
            label.rectTransform.sizeDelta = new Vector2(900, 60);
            // Yields once so the label is drawn before the first expensive face build.
            yield return null; // まず表示させる
        }
        // stop が立ったら途中でやめる
        for (int i = 0; i < todo.Count; i++) {
            // stop is checked before each card, so a click can end background preparation between
            // two builds.
            if (stop != null && stop()) break;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // One card's face and foil material are built per frame, which spreads the cost over
            // several frames instead of one long stall.
            Assets3D.CardFace(todo[i]); Assets3D.FoilUI(todo[i]);
            perfLog?.Add($"prepare {todo[i].Id} {sw.Elapsed.TotalMilliseconds:0.0}ms{(what == null ? "（待っている間）" : "")}");
            // The counter appears only when more than three faces are needed, and it shows 1-based
            // progress such as "3/12".
            if (label != null && todo.Count > 3) label.text = $"{what}　{i + 1}／{todo.Count}";
            yield return null;
        }
        if (label != null) Destroy(label.gameObject);
    }

    /// <summary>
    /// Ends after sec seconds or as soon as skipAll is set.
    /// </summary>
    IEnumerator Wait(float sec) { float t0 = Time.time; while (Time.time - t0 < sec && !skipAll) yield return null; }
    /// <summary>
    /// clicked is cleared first, so a click from before the wait does not count. The wait ends on a
    /// click, on skipAll, or after max seconds.
    /// </summary>
    IEnumerator WaitClick(float max) { clicked = false; float t0 = Time.time; while (!clicked && !skipAll && Time.time - t0 < max) yield return null; }
    bool clicked;   // 画面がクリックされた
    bool skipAll;   // 「すべて開ける」が押された

    /// <summary>3D風のパック。本体とふたを別の層にして、切り口で分ける。</summary>
    class Pack3D {
        /// <summary>
        /// Root holds the shadow, the side and Flat. Flat holds the body and lid layers, the gloss
        /// mask and the cut line, so rotating Flat tilts them all as one board.
        /// </summary>
        public RectTransform Root, Flat, Top, Body, Side, Gloss, GlossMask, Line, Shadow;
        public float CutY;
        public Vector2 Size;
        public List<Image> Dashes = new List<Image>();
        /// <summary>傾けたときの側面の厚み・光沢・影を合わせる。</summary>
        public void Tilt(Vector2 t) { // t.x: 前後の傾き(度), t.y: 左右の回転(度)
            // With t.y = 30°, a = 0.5. The side becomes 14 + 13 = 27 units wide and Size.y × 0.836
            // tall, and is placed 0.866 × half the width to the left plus 12, with its pivot on
            // its right edge.
            Flat.localRotation = Quaternion.Euler(t.x, t.y, 0);
            float a = Mathf.Sin(t.y * Mathf.Deg2Rad);
            Side.sizeDelta = new Vector2(14 + Mathf.Abs(a) * 26, Size.y * 0.88f * 0.95f);
            Side.anchoredPosition = new Vector2(Size.x / 2 * Mathf.Cos(t.y * Mathf.Deg2Rad) * (a >= 0 ? -1 : 1) + (a >= 0 ? 12 : -12), 0);
            Side.pivot = new Vector2(a >= 0 ? 1 : 0, 0.5f);
            Side.anchoredPosition += new Vector2(0, Size.y * -0.02f / 2);
            // Gloss moves against the turn and with the forward tilt, and the shadow is shifted
            // the other way to suggest a light source.
            Gloss.anchoredPosition = new Vector2(-t.y / 22f * Size.x * 0.55f, t.x / 10f * Size.y * 0.2f);
            Shadow.anchoredPosition = new Vector2(26 - t.y * 1.2f, -34 + t.x * 1.5f);
        }
        /// <summary>
        /// Marks bin b as cut by tinting its dash and widening it to the full bin width (Size.x /
        /// bins), so neighboring cut dashes join into one solid line. Out-of-range bins are
        /// ignored.
        /// </summary>
        public void Lit(int b, int bins) {
            if (b < Dashes.Count) { Dashes[b].color = new Color(0.6f, 1f, 0.95f, 1f); Dashes[b].rectTransform.sizeDelta = new Vector2(Size.x / bins, 8); }
        }
    }
    /// <summary>開封で並べるカード1枚分。</summary>
    class FlipSlot {
        /// <summary>
        /// Out is where the card ends its rise from the pack and starts flying to Home. Started
        /// blocks a second flip request, and Flipped is set once the face is showing.
        /// </summary>
        public Vector2 Out;
        public CardDef Def;
        public Vector2 Size;
        public Vector2 Home;
        public RectTransform Holder;
        public RawImage Card;
        public RawImage Aura;
        public Material AuraMat;
        public bool Started;
        public bool Flipped;
    }
    Pack3D BuildPack3D(RectTransform stage, PackDef p, int index, Vector2 size, Color col) {
        // Builds the pack from two masked copies of the same art split at the cut line, plus a
        // hidden side, shadow and gloss that only show when tilted.
        var pk = new Pack3D { Size = size };
        // 層: パックの絵を丸ごと置き、層の範囲だけ見せる
        RectTransform Part(string name, float y0, float y1) {
            // Each part is a masking window covering the y0..y1 band of the pack, with a full copy
            // of the art inside, shifted back by the window's offset so the art lines up across
            // parts. For the body (0 to 0.825), the window is centered at −0.0875 × height and the
            // art is moved +0.0875 × height.
            var part = U.Panel(pk.Flat, Color.white, name); part.raycastTarget = false;
            var rt = part.rectTransform;
            rt.sizeDelta = new Vector2(size.x, size.y * (y1 - y0));
            rt.anchoredPosition = new Vector2(0, size.y * ((y0 + y1) / 2 - 0.5f));
            part.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var inner = ShopUI.PackArt(rt, p, index, size, loader);
            inner.anchorMin = inner.anchorMax = new Vector2(0.5f, 0.5f); inner.anchoredPosition = -rt.anchoredPosition;
            // Each copy's PackShine components and their Shine objects are removed, so no shine
            // effect plays on the split layers.
            foreach (var sh in inner.GetComponentsInChildren<PackShine>()) { if (sh.Shine != null) Destroy(sh.Shine.gameObject); Destroy(sh); }
            return rt;
        }
        pk.Root = U.Rect("pack3d", stage); pk.Root.sizeDelta = size;
        pk.Root.anchoredPosition = new Vector2(0, 30);
        var shadow = MD.Raw(pk.Root, MD.Radial, new Color(0, 0, 0, 0.55f), "shadow"); shadow.raycastTarget = false;
        shadow.rectTransform.sizeDelta = new Vector2(size.x * 1.25f, size.y * 1.10f);
        pk.Shadow = shadow.rectTransform;
        // 側面の厚み（回した時だけ見える）
        var side = U.Panel(pk.Root, new Color(0.22f, 0.19f, 0.16f), "side"); side.sprite = DeckEditor.RoundSprite; side.type = Image.Type.Sliced;
        side.raycastTarget = false;
        pk.Side = side.rectTransform;
        var sideHi = MD.Raw(side.transform, MD.HGrad, new Color(1, 1, 1, 0.18f), "hi"); U.Stretch(sideHi.rectTransform); sideHi.raycastTarget = false;
        pk.Flat = U.Rect("flat", pk.Root); pk.Flat.sizeDelta = size;   // 層の共通の親（傾けたとき一枚の板として回す）
        float cap = 0.175f;  // ふたの高さの比
        // With a 360-wide pack, the height is about 749.3. The lid takes 17.5% (about 131.1), and
        // CutY is 749.3 / 2 − 131.1, about 243.5 above the pack center.
        pk.CutY = size.y / 2 - size.y * cap;
        pk.Body = Part("body", 0, 1 - cap);                      // 本体層（切り口から下）
        pk.Top = Part("top", 1 - cap, 1);                        // ふた。切ると跳ね上がる
        // 光沢は本体の形で切り抜く
        var gloss = U.Panel(pk.Flat, Color.white, "glossMask"); gloss.raycastTarget = false;
        // The gloss mask covers the body area only, shifted down by half the lid height, so the
        // shine never shows on the lid.
        gloss.rectTransform.sizeDelta = new Vector2(size.x, size.y * (1 - cap));
        gloss.rectTransform.anchoredPosition = new Vector2(0, -size.y * cap / 2);
        gloss.sprite = PackSkin.ShapeSprite(0f, 1 - cap); gloss.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        pk.GlossMask = gloss.rectTransform;
        var glossRay = MD.Raw(gloss.rectTransform, MD.Streak, new Color(1, 1, 1, 0.30f), "gloss");
        glossRay.raycastTarget = false; glossRay.rectTransform.sizeDelta = new Vector2(size.x * 0.45f, size.y * 1.5f);
        glossRay.rectTransform.localRotation = Quaternion.Euler(0, 0, -18); pk.Gloss = glossRay.rectTransform;
        // 切り口の点線
        pk.Line = U.Rect("cutLine", pk.Flat);
        // Twenty-four dashes are spread over the cut line, each 55% of its bin's width and
        // centered at (i + 0.5 − 12) × width / 24. These indices match the bins OpenOne cuts.
        pk.Line.sizeDelta = new Vector2(size.x, 14); pk.Line.anchoredPosition = new Vector2(0, pk.CutY);
        for (int i = 0; i < 24; i++) {
            var d = U.Panel(pk.Line, new Color(1, 1, 1, 0.85f), "dash"); d.raycastTarget = false;
            d.rectTransform.sizeDelta = new Vector2(size.x / 24 * 0.55f, 4);
            d.rectTransform.anchoredPosition = new Vector2((i + 0.5f - 12) * size.x / 24, 0);
            d.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.6f);
            pk.Dashes.Add(d);
        }
        // Tilt(0) sets a flat pose. Side, shadow and gloss are then hidden, so the pack starts as
        // a flat image.
        pk.Tilt(Vector2.zero);
        side.gameObject.SetActive(false);
        shadow.gameObject.SetActive(false);
        pk.GlossMask.gameObject.SetActive(false);
        return pk;
    }
    /// <summary>開封中に鳴らした効果音（まとめてフェードアウトする）。</summary>
    readonly List<AudioSource> openSfx = new List<AudioSource>();
    /// <summary>
    /// Remembers each sound handle so FadeOpenSfx can fade them all together. A null handle is
    /// skipped.
    /// </summary>
    void OSfx(string name, float vol = 1f, float pitch = 1f) { var s = SFX.PlayHandle(name, vol); if (s != null) openSfx.Add(s); }
    /// <summary>
    /// Fades every remembered sound over sec seconds and empties the list, so sounds started later
    /// are not affected.
    /// </summary>
    void FadeOpenSfx(float sec = 0.6f) { foreach (var s in openSfx) SFX.FadeOut(s, sec); openSfx.Clear(); }

    static Shader auraShader;
    /// <summary>
    /// Loaded on first use and kept in the static field. If the resource is missing, it stays null,
    /// each access tries again, and OpenOne then creates no auras.
    /// </summary>
    static Shader AuraShader => auraShader != null ? auraShader : auraShader = Resources.Load<Shader>("Shaders/RareAura");

    /// <summary>まだ捲っていないカードを捲り始める。</summary>
    void RequestFlip(RectTransform stage, FlipSlot sl, HashSet<int> seen) {
        // The Started flag makes repeated clicks or automatic calls start at most one flip
        // coroutine per card.
        if (sl.Started) return; sl.Started = true; StartCoroutine(FlipCo(stage, sl, seen));
    }
    /// <summary>カードを表にする（かかった時間を記録する）。</summary>
    static void ShowFace(FlipSlot sl) {
        // Swaps the card to its face texture and foil material. The build time is logged only when
        // perfLog exists, that is, in automatic runs.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool fromCache = Assets3D.FaceCached(sl.Def.Id);
        sl.Card.texture = Assets3D.CardFace(sl.Def); sl.Card.material = Assets3D.FoilUI(sl.Def);
        if (perfLog != null) perfLog.Add($"face {sl.Def.Id} cached={fromCache} {sw.Elapsed.TotalMilliseconds:0.0}ms");
    }
    /// <summary>
    /// These perf fields are static, so every instance shares one log and one stop flag.
    /// </summary>
    static List<string> perfLog;
    static bool perfStop;
    /// <summary>
    /// Records every frame's unscaled time until the overlay is destroyed or perfStop is set, then
    /// appends a summary and the log to pack_perf.txt. With 200 frames, p95 is sorted[190].
    /// </summary>
    IEnumerator PerfWatch(GameObject ov) {
        var dts = new List<float>();
        perfStop = false;
        while (ov != null && !perfStop) {
            float dt = Time.unscaledDeltaTime * 1000f;
            dts.Add(dt);
            if (dt > 50f && perfLog != null) perfLog.Add($"slow frame {dt:0}ms during {perfPhase}");
            yield return null;
        }
        if (dts.Count == 0 || App.I == null) yield break;
        var sorted = dts.OrderBy(x => x).ToList();
        var lines = new List<string> { $"frames={dts.Count} avg={dts.Average():0.0}ms p95={sorted[(int)(sorted.Count*0.95f)]:0.0}ms max={sorted[sorted.Count-1]:0.0}ms over50={dts.Count(x=>x>50)} over100={dts.Count(x=>x>100)}" };
        if (perfLog != null) lines.AddRange(perfLog);
        File.AppendAllLines(Path.Combine(App.I.AutoTestDir, "pack_perf.txt"), lines);
    }
    static string perfPhase = "";
    /// <summary>
    /// Adds the rarity badge and, for a card not in seen, a NEW badge. The card is then added to
    /// seen, so a second copy in the same pack gets no NEW.
    /// </summary>
    static void Badges(FlipSlot sl, HashSet<int> seen) {
        // 開けた時に出る NEW／レアリティの印
        var col = ShopUI.RarityColor(sl.Def.Rarity);
        ShopUI.Badge(sl.Card.transform, sl.Def.Rarity, col, new Vector2(1, 1), 64, 30, 18);
        if (!seen.Contains(sl.Def.Id)) { ShopUI.Badge(sl.Card.transform, "NEW", new Color(0.95f, 0.25f, 0.3f), new Vector2(1, 1), 64, 30, 18, 34); seen.Add(sl.Def.Id); }
    }
    /// <summary>虹色。</summary>
    static Color Rainbow(float t, float s = 0.75f) => Color.HSVToRGB(Mathf.Repeat(t, 1f), s, 1f);

    /// <summary>1枚を捲る演出。SR 以上は溜めてから返す。</summary>
    IEnumerator FlipCo(RectTransform stage, FlipSlot sl, HashSet<int> seen) {
        // Both SSR and BR use the strongest reveal. "rare" here means SR or higher.
        bool ssr = sl.Def.Rarity == "SSR" || sl.Def.Rarity == "BR";
        bool sr = sl.Def.Rarity == "SR";
        bool rare = sr || ssr;
        var h = sl.Holder;
        float t0;
        if (rare) {
            OSfx("summon", 0.8f, ssr ? 0.65f : 0.95f);
            // SR cards build up for 0.45 seconds and SSR/BR for 1.15 seconds, unless skipAll cuts
            // this short.
            float charge = ssr ? 1.15f : 0.45f; // SR は少し短く、SSR は長めに溜める
            t0 = Time.time;
            while (Time.time - t0 < charge && !skipAll) {
                float k = (Time.time - t0) / charge;
                float amp = (ssr ? 12f : 6f) * k;
                // The jitter grows linearly with progress k, up to ±12 for SSR or ±6 for SR, while
                // the card rises up to 24 units and grows to 1.1×. The aura intensity ramps at the
                // same time.
                h.anchoredPosition = sl.Home + new Vector2(UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp) + 24f * k);
                h.localScale = Vector3.one * (1 + 0.1f * k);
                if (sl.AuraMat != null) sl.AuraMat.SetFloat("_Intensity", Mathf.Lerp(ssr ? 0.8f : 0.65f, ssr ? 1.8f : 1.3f, k));
                yield return null;
            }
        }
        // 裏から表へ返す（横幅を縮めて戻す）
        float dur = rare ? 0.30f : 0.16f;
        // The flip animates the card's horizontal scale as |cos(kπ)|: 1 at the start, 0 at the
        // halfway point, and 1 again at the end.
        t0 = Time.time; bool swapped = false;
        while (Time.time - t0 < dur && !skipAll) {
            float k = (Time.time - t0) / dur;
            // The face is swapped in once, just after the halfway point, when the card is edge-on
            // and the swap cannot be seen.
            if (k > 0.5f && !swapped) { swapped = true; ShowFace(sl); }
            float cs = Mathf.Abs(Mathf.Cos(k * Mathf.PI));
            ((RectTransform)sl.Card.transform).localScale = new Vector3(cs, 1, 1);
            if (sl.Aura != null) ((RectTransform)sl.Aura.transform).localScale = ((RectTransform)sl.Card.transform).localScale;
            yield return null;
        }
        // A second ShowFace makes sure the face is shown even if skipAll or one long frame ended
        // the loop before k passed 0.5.
        ShowFace(sl);   // 表
        ((RectTransform)sl.Card.transform).localScale = Vector3.one;
        if (sl.Aura != null) ((RectTransform)sl.Aura.transform).localScale = Vector3.one;
        // Puts the holder back at Home, undoing the build-up's jitter and lift.
        h.anchoredPosition = sl.Home;
        // NEW／レアリティの印
        Badges(sl, seen);

        sl.Flipped = true;
        // SR and higher start their own reveal effects and sounds. R and C only get a tick, at
        // pitch 1.0 for R and 1.25 for anything else.
        if (ssr) StartCoroutine(RevealSSR(stage, sl));
        else if (sr) StartCoroutine(RevealSR(stage, sl));
        else OSfx("tick", 0.6f, sl.Def.Rarity == "R" ? 1.0f : 1.25f);  // 種類で音高を分ける（R／C）
        // 表に返ってから少し膨らんで戻る
        float pop = ssr ? 0.35f : sr ? 0.25f : 0.10f;
        // The pop always runs for 0.35 seconds, even under skipAll.
        t0 = Time.time;
        while (Time.time - t0 < 0.35f) {
            float k = (Time.time - t0) / 0.35f;
            // Scale is 1 + pop × sin(kπ) × (1 − k/2). At k = 0.5 an SSR reaches 1 + 0.35 × 0.75,
            // about 1.26, then returns to exactly 1.
            h.localScale = Vector3.one * (1f + pop * Mathf.Sin(k * Mathf.PI) * (1f - k * 0.5f));
            yield return null;
        }
        h.localScale = Vector3.one;
        // The aura settles at a lower resting intensity after the reveal.
        if (sl.AuraMat != null) sl.AuraMat.SetFloat("_Intensity", ssr ? 0.55f : 0.4f);
    }
    /// <summary>全画面のフラッシュ。</summary>
    UnityEngine.UI.RawImage Flash(RectTransform stage, Color c) {
        // The flash is larger than the 1920 × 1080 stage, so it still covers the edges while Shake
        // moves the stage.
        var f = MD.Raw(stage, Texture2D.whiteTexture, c, "flash");
        f.rectTransform.sizeDelta = new Vector2(2600, 1600);
        return f;
    }
    /// <summary>回転する光条。</summary>
    RawImage Rays(FlipSlot sl, Color c, float size, float speed, bool rainbow) {
        // The rays become the holder's first child, so they draw behind the card.
        var r = MD.Raw(sl.Holder, RaysTex, c, "rays");
        r.rectTransform.sizeDelta = Vector2.one * size;
        r.transform.SetAsFirstSibling();
        var s = r.gameObject.AddComponent<RaySpin>();
        s.Speed = speed; s.Rainbow = rainbow; s.Base = c;
        return r;
    }
    /// <summary>広がって消えるリング。</summary>
    IEnumerator Ring(RectTransform stage, Vector2 at, Color c, float size, float dur) {
        // The ring grows with an ease-out, 1 − (1 − k)², so at k = 0.5 it is already 75% of its
        // final size while fading linearly.
        var ring = MD.Raw(stage, MD.RingTex, c, "ring");
        ring.rectTransform.anchoredPosition = at;
        float t0 = Time.time;
        while (Time.time - t0 < dur) {
            float k = (Time.time - t0) / dur;
            ring.rectTransform.sizeDelta = Vector2.one * size * (1 - (1 - k) * (1 - k));
            ring.color = new Color(c.r, c.g, c.b, c.a * (1 - k));
            yield return null;
        }
        Destroy(ring.gameObject);
    }
    /// <summary>飛び散って落ちる火花。</summary>
    IEnumerator Sparks(RectTransform stage, Vector2 at, int count, float speedMax, float life, bool rainbow, Color baseCol) {
        // Every spark gets a random direction and a speed between 30% and 100% of speedMax.
        // Rainbow sparks also get a random starting hue.
        var parts = new List<(RectTransform rt, Image img, Vector2 vel, float hue)>();
        for (int i = 0; i < count; i++) {
            float hue = UnityEngine.Random.value;
            var im = U.Panel(stage, rainbow ? Rainbow(hue) : Color.Lerp(baseCol, Color.white, UnityEngine.Random.value * 0.5f), "spark");
            im.sprite = CardArt.Circle; im.raycastTarget = false;
            var rt = im.rectTransform;
            rt.sizeDelta = Vector2.one * UnityEngine.Random.Range(8f, rainbow ? 26f : 18f);
            rt.anchoredPosition = at;
            float a = UnityEngine.Random.value * Mathf.PI * 2, s = UnityEngine.Random.Range(speedMax * 0.3f, speedMax);
            parts.Add((rt, im, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s, hue));
        }
        float t0 = Time.time;
        while (Time.time - t0 < life) {
            float dt = Time.deltaTime, k = (Time.time - t0) / life;
            foreach (var (rt, img, vel, hue) in parts) {
                if (rt == null) continue;
                // The outward velocity shrinks linearly to zero while a downward pull of 120 grows
                // in, so the sparks slow down and then drift down.
                rt.anchoredPosition += (vel * (1 - k) + new Vector2(0, -120) * k) * dt;  // 外へ出て速度を落とし、下へ落ちる
                rt.localScale = Vector3.one * (1 - k);
                if (rainbow) img.color = Rainbow(hue + Time.time * 0.8f);
            }
            yield return null;
        }
        foreach (var p in parts) if (p.rt != null) Destroy(p.rt.gameObject);
    }
    /// <summary>切り口から噴き上がる光の粒。</summary>
    IEnumerator MouthSparks(RectTransform stage, Func<Vector2> mouth, float width, int count, float emitTime, bool rainbow, Color baseCol) {
        // Emits count sparks spread over emitTime seconds, and the loop runs until all are emitted
        // and every one has expired.
        var parts = new List<(RectTransform rt, RawImage img, RawImage star, Vector2 vel, float life, float t0, float hue, float size)>();
        float t0 = Time.time; int made = 0;
        while (made < count || parts.Count > 0) {
            float t = Time.time - t0;
            // The target count follows elapsed time: 90 sparks over 0.45 seconds have reached
            // ceil(90 × 0.333) = 30 at 0.15 seconds.
            int target = Mathf.Min(count, Mathf.CeilToInt(count * Mathf.Clamp01(t / emitTime)));
            while (made < target) {
                float hue = UnityEngine.Random.value;
                var col = rainbow ? Rainbow(hue, 0.6f) : Color.Lerp(baseCol, Color.white, UnityEngine.Random.value * 0.4f);
                float cs = UnityEngine.Random.Range(22f, rainbow ? 60f : 44f);
                var img = MD.Raw(stage, MD.Radial, new Color(col.r, col.g, col.b, 0.5f), "glint");
                img.raycastTarget = false; img.rectTransform.sizeDelta = Vector2.one * cs * AuraScale;
                var star = MD.Raw(img.rectTransform, SparkleTex, Color.white, "sparkle"); // 光の上に十字の星を乗せる
                star.raycastTarget = false; star.rectTransform.sizeDelta = Vector2.one * cs * 1.5f;
                star.rectTransform.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 90f));
                // mouth is read for each new spark, so sparks keep coming from the cut even while
                // the pack moves.
                var o = mouth();
                img.rectTransform.anchoredPosition = o + new Vector2(UnityEngine.Random.Range(-width/2, width/2), UnityEngine.Random.Range(-14f, 6f));
                float ang = UnityEngine.Random.Range(-38f, 38f) * Mathf.Deg2Rad; // 上向き ±38°
                float spd = UnityEngine.Random.Range(380f, rainbow ? 1150f : 850f);
                var vel = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * spd;
                // Sparks that start farther from the center get extra sideways speed, which widens
                // the fountain.
                vel.x += (img.rectTransform.anchoredPosition.x - o.x) * AuraScale; // 外側の粒ほど横へ広がる
                parts.Add((img.rectTransform, img, star, vel, UnityEngine.Random.Range(0.55f, 1.1f), t, hue, cs));
                made++;
            }
            float dt = Time.deltaTime;
            for (int i = parts.Count - 1; i >= 0; i--) {  // 噴き上がり→重力で落ち→消える。点滅・回転・縮みつき
                var p = parts[i]; float age = t - p.t0, k = age / p.life;
                if (p.rt == null || k >= 1f) { if (p.rt != null) Destroy(p.rt.gameObject); parts.RemoveAt(i); continue; }
                // The velocity is multiplied by 0.35 to the power dt, which keeps 35% per second
                // at any frame rate. Gravity of 520 is then applied.
                p.vel *= Mathf.Pow(0.35f, dt); p.vel.y -= 520f * dt; p.rt.anchoredPosition += p.vel * dt;
                float blink = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 14 + p.hue * 20));
                // Alpha rises over the first 10% of a spark's life and then falls linearly to zero
                // at the end.
                float fade = k < 0.1f ? k / 0.1f : 1 - (k - 0.1f) / 0.9f; // 出て、残って、消える
                var baseC = rainbow ? Rainbow(p.hue + Time.time * 0.8f, 0.7f) : p.img.color;
                p.img.color = new Color(baseC.r, baseC.g, baseC.b, fade * 0.55f);
                var halo = Color.Lerp(baseC, Color.white, 0.5f);
                p.star.color = new Color(halo.r, halo.g, halo.b, fade * blink);
                p.star.rectTransform.localScale = Vector3.one * (0.75f + 0.45f * blink);
                p.star.rectTransform.localRotation = Quaternion.Euler(0, 0, p.hue * 90f + age * 120f);
                p.rt.localScale = Vector3.one * Mathf.Lerp(1f, 0.5f, k);
                parts[i] = p;
            }
            yield return null;
        }
    }
    /// <summary>横揺れ（揺れ終わったら元の位置へ）。</summary>
    IEnumerator SideShake(RectTransform rt, Vector2 at, float delay, float dur, float amp) {
        // Waits delay seconds, then shakes sideways around at. It stops at once if skipAll is set
        // or the object is destroyed.
        float t0 = Time.time;
        while (Time.time - t0 < delay) { if (skipAll || rt == null) yield break; yield return null; }
        t0 = Time.time;
        while (rt != null && Time.time - t0 < dur && !skipAll) {
            // If another effect has moved the object vertically, the shake stops and leaves it
            // alone.
            if ((rt.anchoredPosition - at).y != 0f) yield break;  // 別の演出が縦に動かしたら止める
            float k = (Time.time - t0) / dur;
            // sin(kπ × 9) gives 4.5 swings, shrinking linearly to nothing by the end.
            rt.anchoredPosition = at + new Vector2(Mathf.Sin(k * Mathf.PI * 9) * amp * (1 - k), 0);
            yield return null;
        }
        // The object is put back at at only if its vertical position has not been changed by
        // something else.
        if (rt != null && (rt.anchoredPosition - at).y == 0f) rt.anchoredPosition = at;
    }
    /// <summary>
    /// A cubic ease-in-out: k = 0.25 gives 0.0625 and k = 0.75 gives 0.9375.
    /// </summary>
    static float EaseInOut(float k) => k < 0.5f ? 4 * k * k * k : 1 - Mathf.Pow(-2 * k + 2, 3) / 2;
    /// <summary>フェードアウトして消す。</summary>
    IEnumerator Fade(Graphic g, float from, float dur) {
        // Fades alpha from from to 0 over dur seconds, keeping the color, then destroys the
        // object. It stops quietly if the graphic is already destroyed.
        float t0 = Time.time; var c = g.color;
        while (g != null && Time.time - t0 < dur) {
            g.color = new Color(c.r, c.g, c.b, from * (1 - (Time.time - t0) / dur));
            yield return null;
        }
        if (g != null) Destroy(g.gameObject);
    }
    /// <summary>
    /// The stage jitters within ±power, shrinking linearly, and is reset to the origin at the end
    /// so later layout lines up.
    /// </summary>
    IEnumerator Shake(RectTransform stage, float power, float dur) {
        float t0 = Time.time;
        while (Time.time - t0 < dur) {
            float k = power * (1 - (Time.time - t0) / dur);
            stage.anchoredPosition = new Vector2(UnityEngine.Random.Range(-k, k), UnityEngine.Random.Range(-k, k));
            yield return null;
        }
        stage.anchoredPosition = Vector2.zero;
    }
    /// <summary>SR の演出（金の光）。</summary>
    IEnumerator RevealSR(RectTransform stage, FlipSlot sl) {
        // Starts the SR effects together: flash, rays, ring, glints, screen shake, glow and shine,
        // all in gold.
        var gold = new Color(1f, 0.82f, 0.2f);
        OSfx("rare", 0.8f, 1f); OSfx("heal", 0.5f, 1.2f);
        var at = sl.Holder.anchoredPosition;
        StartCoroutine(Fade(Flash(stage, new Color(1f, 0.85f, 0.35f, 0.18f)), 0.18f, 0.35f));
        var rays = Rays(sl, new Color(1f, 0.85f, 0.3f, 0.45f), sl.Size.y * 2.3f, 40f, false);
        StartCoroutine(Ring(stage, at, new Color(1f, 0.9f, 0.4f, 0.6f), sl.Size.y * 3f, 0.55f));
        StartCoroutine(Glints(stage, at, 60, 850f, 1.1f, false, gold, sl.Size));
        StartCoroutine(Shake(stage, 8f, 0.25f));
        var glow = MD.Raw(sl.Holder, MD.Radial, new Color(1f, 0.8f, 0.2f, 0.45f), "glow");
        glow.rectTransform.sizeDelta = sl.Size * 2.2f;
        // The glow goes to index 1 in the holder, just above the rays at index 0.
        glow.transform.SetSiblingIndex(1);
        StartCoroutine(Shine(stage, sl, gold, false));
        // After 1.2 seconds, the rays' RaySpin.Target is set to 0 and the glow fades out over 0.6
        // seconds.
        yield return new WaitForSeconds(1.2f);
        if (rays != null) rays.GetComponent<RaySpin>().Target = 0f;
        if (glow != null) StartCoroutine(Fade(glow, 0.45f, 0.6f));
    }
    /// <summary>表に返った瞬間のまぶしさ（カード面の白・後光・星形のきらめき）。</summary>
    IEnumerator Shine(RectTransform stage, FlipSlot sl, Color col, bool rainbow) {
        // A white bloom over the card, a halo behind it at holder index 0, and two star flares on
        // the stage, all driven by one progress value.
        var bloom = MD.Raw(sl.Card.transform, Texture2D.whiteTexture, new Color(1, 1, 1, 0.95f), "bloom");
        bloom.raycastTarget = false; U.Stretch(bloom.rectTransform);
        var halo = MD.Raw(sl.Holder, MD.Radial, new Color(col.r, col.g, col.b, 0.9f), "halo");
        halo.raycastTarget = false; halo.rectTransform.sizeDelta = sl.Size * 1.5f; halo.transform.SetSiblingIndex(0);
        var flare = MD.Raw(stage, SparkleTex, Color.white, "flare");
        flare.raycastTarget = false; flare.rectTransform.anchoredPosition = sl.Holder.anchoredPosition;
        float big = sl.Size.y * (rainbow ? 2.6f : 2f);
        var flare2 = MD.Raw(stage, SparkleTex, Color.white, "flare2");
        flare2.raycastTarget = false; flare2.rectTransform.anchoredPosition = sl.Holder.anchoredPosition;
        flare2.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        float t0 = Time.time, dur = rainbow ? 1.1f : 0.8f;
        while (Time.time - t0 < dur && sl.Card != null) {
            float k = (Time.time - t0) / dur;
            // The bloom falls off as (1 − 2.2k)² and is gone by k ≈ 0.45, well before the halo and
            // flares end.
            bloom.color = new Color(1, 1, 1, 0.95f * Mathf.Pow(1 - Mathf.Clamp01(k * 2.2f), 2));
            var c = rainbow ? Rainbow(Time.time * 0.9f, 0.55f) : col;
            halo.color = new Color(c.r, c.g, c.b, 0.9f * (1 - k));
            halo.rectTransform.sizeDelta = sl.Size * (1.3f + 0.6f * k);
            // e is a cubic ease-out that reaches 1 at k = 1/3, so the flares grow quickly and then
            // hold their size while fading.
            float e = 1 - Mathf.Pow(1 - Mathf.Clamp01(k * 3), 3);
            var fc = Color.Lerp(c, Color.white, 0.6f);
            flare.color = new Color(fc.r, fc.g, fc.b, 1 - k);
            flare.rectTransform.sizeDelta = Vector2.one * big * (0.4f + 0.6f * e);
            flare.rectTransform.localRotation = Quaternion.Euler(0, 0, k * 40);
            flare2.color = new Color(fc.r, fc.g, fc.b, 0.6f * (1 - k));
            flare2.rectTransform.sizeDelta = Vector2.one * big * 0.6f * (0.4f + 0.6f * e);
            flare2.rectTransform.localRotation = Quaternion.Euler(0, 0, 45 - k * 30);
            yield return null;
        }
        if (bloom != null) Destroy(bloom.gameObject);
        if (halo != null) Destroy(halo.gameObject);
        // The flares sit on the stage, not the card, so they are destroyed here explicitly.
        Destroy(flare.gameObject);
        Destroy(flare2.gameObject);
    }
    /// <summary>カードの縁から飛び散るきらめき。</summary>
    IEnumerator Glints(RectTransform stage, Vector2 at, int count, float speedMax, float life, bool rainbow, Color c, Vector2 cardSize) {
        // Each glint starts on an ellipse around the card's edge and flies outward. Its life is a
        // random 60–100% of life, and the loop ends when the last one expires.
        var parts = new List<(RectTransform rt, RawImage img, RawImage star, Vector2 vel, float hue, float life)>();
        for (int i = 0; i < count; i++) {
            float hue = UnityEngine.Random.value;
            float gs = UnityEngine.Random.Range(20f, rainbow ? 56f : 42f);
            var col = rainbow ? Rainbow(hue, 0.6f) : Color.Lerp(c, Color.white, UnityEngine.Random.value * 0.4f);
            var img = MD.Raw(stage, MD.Radial, new Color(col.r, col.g, col.b, 0.5f), "glint");
            img.raycastTarget = false; img.rectTransform.sizeDelta = Vector2.one * gs * AuraScale;
            var star = MD.Raw(img.rectTransform, SparkleTex, Color.white, "star");
            star.raycastTarget = false; star.rectTransform.sizeDelta = Vector2.one * gs * 1.5f;
            float ang = UnityEngine.Random.value * Mathf.PI * 2;
            float spd = UnityEngine.Random.Range(speedMax * 0.3f, speedMax);
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            // The direction is scaled by half the card width and half the card height separately,
            // so glints leave from the card's outline and not from its center.
            img.rectTransform.anchoredPosition = at + new Vector2(dir.x * cardSize.x * 0.5f, dir.y * cardSize.y * 0.5f);
            parts.Add((img.rectTransform, img, star, dir * spd, hue, UnityEngine.Random.Range(life * 0.6f, life)));
        }
        float t0 = Time.time;
        while (parts.Count > 0) {
            float t = Time.time - t0, dt = Time.deltaTime;
            for (int i = parts.Count - 1; i >= 0; i--) {
                var p = parts[i]; float k = t / p.life;
                if (p.rt == null || k >= 1f) { if (p.rt != null) Destroy(p.rt.gameObject); parts.RemoveAt(i); continue; }
                // The velocity keeps 30% per second at any frame rate, with a gentler gravity of
                // 260 than the mouth sparks.
                p.vel *= Mathf.Pow(0.3f, dt); p.vel.y -= 260f * dt; p.rt.anchoredPosition += p.vel * dt;
                float blink = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 15 + p.hue * 20));
                float fade = k < 0.08f ? k / 0.08f : 1 - (k - 0.08f) / 0.92f;
                var baseC = rainbow ? Rainbow(p.hue + Time.time * 0.8f, 0.7f) : p.img.color;
                p.img.color = new Color(baseC.r, baseC.g, baseC.b, 0.55f * fade);
                var halo = Color.Lerp(baseC, Color.white, 0.5f);
                p.star.color = new Color(halo.r, halo.g, halo.b, fade * blink);
                p.star.rectTransform.localScale = Vector3.one * (0.7f + 0.5f * blink);
                p.star.rectTransform.localRotation = Quaternion.Euler(0, 0, p.hue * 90f + t * 140f);
                p.rt.localScale = Vector3.one * Mathf.Lerp(1f, 0.5f, k);
                parts[i] = p;
            }
            yield return null;
        }
    }
    /// <summary>SSR／BR の演出（白と虹の光）。</summary>
    IEnumerator RevealSSR(RectTransform stage, FlipSlot sl) {
        // Starts the SSR/BR effects together: a stronger flash and shake, two counter-rotating
        // rainbow ray layers, two rings, 120 rainbow glints, a glow and a rainbow shine.
        OSfx("land_high", 1f, 1f); OSfx("rare", 1f, 1f); OSfx("shatter", 0.6f, 1.4f);
        var at = sl.Holder.anchoredPosition;
        StartCoroutine(Fade(Flash(stage, new Color(1, 1, 1, 0.5f)), 0.5f, 0.5f));
        StartCoroutine(Shake(stage, 18f, 0.5f));
        var rays1 = Rays(sl, new Color(1, 1, 1, 0.55f), sl.Size.y * 3f, 30f, true);
        var rays2 = Rays(sl, new Color(1, 1, 1, 0.4f), sl.Size.y * 2.6f, -46f, true);
        StartCoroutine(Ring(stage, at, new Color(1, 1, 1, 0.6f), sl.Size.y * 4f, 0.6f));
        StartCoroutine(Ring(stage, at, Rainbow(Time.time), sl.Size.y * 3.4f, 0.8f));
        StartCoroutine(Glints(stage, at, 120, 1250f, 1.6f, true, Color.white, sl.Size));
        var glow = MD.Raw(sl.Holder, MD.Radial, new Color(1, 1, 1, 0.5f), "glow");
        glow.rectTransform.sizeDelta = sl.Size * 2.5f;
        // The glow goes to index 2, above the two ray layers that were each placed first in the
        // holder.
        glow.transform.SetSiblingIndex(2);
        StartCoroutine(Shine(stage, sl, Color.white, true));
        glow.gameObject.AddComponent<RaySpin>().Rainbow = true;
        // After 1.6 seconds, both ray layers and the glow have RaySpin.Target set to 0.
        yield return new WaitForSeconds(1.6f);
        if (rays1 != null) rays1.GetComponent<RaySpin>().Target = 0f;
        if (rays2 != null) rays2.GetComponent<RaySpin>().Target = 0f;
        if (glow != null) glow.GetComponent<RaySpin>().Target = 0f;
    }

    // ----- 演出用のテクスチャ（コードで描く） -----
    static Texture2D sparkleTex, coneTex, beamTex, raysTex;
    /// <summary>
    /// One cache slot for each streak tier, 0 to 2. StreakTex indexes it directly, so other tiers
    /// are out of range.
    /// </summary>
    static readonly Texture2D[] streakTex = new Texture2D[3];

    /// <summary>十字と斜めの光芒を持つ星。</summary>
    static Texture2D SparkleTex {
        // Built once into the static field with mipmaps. Each pixel is white, and only alpha
        // carries the shape.
        get {
            if (sparkleTex != null) return sparkleTex;
            int N = 96;
            sparkleTex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var pix = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++) {
                    // nx and ny map pixel centers to −1..1 across the texture.
                    float nx = (x + 0.5f) / N * 2 - 1, ny = (y + 0.5f) / N * 2 - 1;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Two sharp arms along the axes, each falling off by exp(−22 × distance)
                    // across the arm and quadratically along it.
                    float cross = Mathf.Exp(-Mathf.Abs(nx) * 22f) * Mathf.Pow(Mathf.Clamp01(1 - Mathf.Abs(ny)), 2f)
                                + Mathf.Exp(-Mathf.Abs(ny) * 22f) * Mathf.Pow(Mathf.Clamp01(1 - Mathf.Abs(nx)), 2f);
                    // Rotating the coordinates by 45° (0.7071 = 1/√2) gives the shorter,
                    // half-strength diagonal arms.
                    float dx = (nx + ny) * 0.7071f, dy = (nx - ny) * 0.7071f;
                    float diag = (Mathf.Exp(-Mathf.Abs(dx) * 30f) * Mathf.Clamp01(1 - Mathf.Abs(dy) * 2.2f)
                                + Mathf.Exp(-Mathf.Abs(dy) * 30f) * Mathf.Clamp01(1 - Mathf.Abs(dx) * 2.2f)) * 0.5f;
                    // A tight bright center plus a wider soft glow at 35% strength.
                    float core = Mathf.Exp(-r * r * 60f) + Mathf.Exp(-r * r * 9f) * 0.35f;
                    pix[y * N + x] = new Color(1, 1, 1, Mathf.Clamp01(cross + diag + core));
                }
            sparkleTex.SetPixels(pix); sparkleTex.Apply();
            return sparkleTex;
        }
    }
    /// <summary>切り口から上へ広がる光の円錐。</summary>
    static Texture2D ConeTex {
        // The cone runs from root (v = 0) to tip (v = 1). Only alpha varies, so the tint comes
        // from the image color.
        get {
            if (coneTex != null) return coneTex;
            int W = 128, H = 256;
            coneTex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pix = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++) {
                    float nx = (x + 0.5f) / W * 2 - 1, v = (y + 0.5f) / H;   // y=0:根元 1:先端
                    // The half-width grows from 0.36 at the root to 1 at the tip, so at v = 0.5 it
                    // is 0.68.
                    float half = Mathf.Lerp(0.36f, 1f, v);
                    float d = Mathf.Abs(nx) / half;
                    // The edge softens over the outer 35% of the width, brightness drops to 25%
                    // toward the tip, and clamp(v × 30) fades in the first few rows.
                    float body = Mathf.Clamp01((1 - d) / 0.35f) * Mathf.Lerp(1f, 0.25f, Mathf.Pow(v, 0.8f)) * Mathf.Clamp01(v * 30f);
                    float core = Mathf.Exp(-d * d * 3f) * (1 - v) * 0.5f;
                    pix[y * W + x] = new Color(1, 1, 1, Mathf.Clamp01(body * 0.8f + core));
                }
            coneTex.SetPixels(pix); coneTex.Apply();
            return coneTex;
        }
    }
    /// <summary>筋状の光（tier 0:白 1:金 2:虹）。</summary>
    static Texture2D StreakTex(int tier) {
        // Fixed seeds (7 + tier) make each tier's streak pattern the same every time it is built.
        if (streakTex[tier] != null) return streakTex[tier];
        int W = 512, H = 64;
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat };
        var rng = new System.Random(7 + tier);
        var line = new float[W];
        for (int i = 0; i < 140; i++) {
            float x0 = (float)rng.NextDouble() * W;
            // Each of the 140 lines gets a width of 0.6 plus up to 9 (a 15% chance) or up to 2.5,
            // and a strength between 0.25 and 1.
            float w = 0.6f + (float)rng.NextDouble() * (rng.NextDouble() < 0.15 ? 9f : 2.5f);
            float a = 0.25f + (float)rng.NextDouble() * 0.75f;
            for (int x = 0; x < W; x++) {
                float d = Mathf.Abs(x - x0);
                // Distance is measured around the wrap, so streaks crossing the edge continue on
                // the other side, and the texture tiles seamlessly with Repeat wrap.
                d = Mathf.Min(d, W - d);
                line[x] += a * Mathf.Exp(-d * d / (w * w));
            }
        }
        var pix = new Color[W * H];
        for (int x = 0; x < W; x++) {
            float u = (float)x / W;
            // Tier 2 sweeps the hue across the width, tier 1 picks a random gold per column, and
            // tier 0 is a flat pale white-blue.
            Color c = tier == 2 ? Color.HSVToRGB(Mathf.Repeat(0.8f - u * 0.82f, 1f), 0.85f, 1f)
                : tier == 1 ? Color.Lerp(new Color(1f, 0.72f, 0.15f), new Color(1f, 0.92f, 0.55f), (float)rng.NextDouble())
                : new Color(0.9f, 0.95f, 1f);
            // Tier 2 has a higher alpha floor (0.55 against 0.18), so the rainbow shows between
            // streaks. The densest streaks blend toward white.
            float a = Mathf.Clamp01((tier == 2 ? 0.55f : 0.18f) + line[x] * 0.7f);
            c = Color.Lerp(c, Color.white, Mathf.Clamp01(line[x] - 0.9f) * 0.6f);
            for (int y = 0; y < H; y++) {
                float v = (y + 0.5f) / H;
                pix[y * W + x] = new Color(c.r, c.g, c.b, a * Mathf.Lerp(1f, 0.75f, v));
            }
        }
        tex.SetPixels(pix); tex.Apply();
        return streakTex[tier] = tex;
    }
    /// <summary>根元から先へ細くなる光線。</summary>
    static Texture2D BeamTex {
        // Built once. It is brightest near the root and tapers toward the tip as (1 − v)^1.4, with
        // a Gaussian profile across.
        get {
            if (beamTex != null) return beamTex;
            int W = 32, H = 128;
            beamTex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pix = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++) {
                    float nx = (x + 0.5f) / W * 2 - 1, v = (y + 0.5f) / H;   // y=0:根元 1:先端
                    float body = Mathf.Exp(-nx * nx * 4.5f) * Mathf.Pow(1 - v, 1.4f) * Mathf.Clamp01(v * 12);
                    pix[y * W + x] = new Color(1, 1, 1, body);
                }
            beamTex.SetPixels(pix); beamTex.Apply();
            return beamTex;
        }
    }
    /// <summary>放射状の光条。</summary>
    static Texture2D RaysTex {
        // Built once. Only alpha varies, so tinting and spinning are left to the RawImage and
        // RaySpin.
        get {
            if (raysTex != null) return raysTex;
            int N = 256;
            raysTex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pix = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++) {
                    float nx = (x + 0.5f) / N * 2 - 1, ny = (y + 0.5f) / N * 2 - 1;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    // Twelve narrow lobes plus seven offset, sharper lobes give uneven rays. A
                    // mask fades them in from the center (×3r) and out at the rim (1 − r), and a
                    // soft central glow is added on top.
                    float v = Mathf.Clamp01(Mathf.Pow(0.5f + 0.5f * Mathf.Cos(ang * 12f), 6f) + Mathf.Pow(0.5f + 0.5f * Mathf.Cos(ang * 7f + 1.1f), 10f) * 0.6f)
                              * Mathf.Clamp01(1 - r) * Mathf.Clamp01(r * 3f) + Mathf.Exp(-r * r * 20f) * 0.6f;
                    pix[y * N + x] = new Color(1, 1, 1, Mathf.Clamp01(v));
                }
            raysTex.SetPixels(pix); raysTex.Apply();
            return raysTex;
        }
    }

    /// <summary>
    /// Waits for the end of the frame so the screenshot includes everything drawn in that frame.
    /// </summary>
    IEnumerator ShotAfter(float sec, string name) {
        yield return new WaitForSeconds(sec);
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(App.I.AutoTestDir, name + ".png"));
    }
    /// <summary>小さな火花が四方へ散る。</summary>
    IEnumerator Burst(RectTransform stage, Vector2 at, Color c) {
        // Forty circles shoot out in random directions at 250–700 units per second. They slow and
        // shrink linearly over 0.9 seconds and are then destroyed.
        var parts = new List<(RectTransform rt, Vector2 vel)>();
        for (int i = 0; i < 40; i++) {
            var s = U.Panel(stage, Color.Lerp(c, Color.white, UnityEngine.Random.value * 0.6f), "spark");
            s.sprite = CardArt.Circle; s.raycastTarget = false;
            s.rectTransform.sizeDelta = Vector2.one * UnityEngine.Random.Range(6f, 16f);
            s.rectTransform.anchoredPosition = at;
            float a = UnityEngine.Random.value * Mathf.PI * 2, spd = UnityEngine.Random.Range(250f, 700f);
            parts.Add((s.rectTransform, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * spd));
        }
        float t0 = Time.time;
        while (Time.time - t0 < 0.9f) {
            float dt = Time.deltaTime, k = (Time.time - t0) / 0.9f;
            foreach (var (rt, vel) in parts) {
                if (rt == null) continue;
                rt.anchoredPosition += vel * dt * (1 - k);
                rt.localScale = Vector3.one * (1 - k);
            }
            yield return null;
        }
        foreach (var p in parts) if (p.rt != null) Destroy(p.rt.gameObject);
    }

    /// <summary>開封結果の一覧（同じカードはまとめて枚数を出す）。</summary>
    void Summary(RectTransform stage, List<CardDef> all, Dictionary<int, int> before) {
        // The title counts every card opened, duplicates included, while the grid below shows each
        // card once.
        var title = U.Label(stage, $"開封結果（{all.Count}枚）", 36, Color.white, TextAnchor.MiddleCenter, false, 8);
        title.font = DeckEditor.FontDB;
        title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0.5f, 1);
        title.rectTransform.sizeDelta = new Vector2(1000, 70); title.rectTransform.anchoredPosition = new Vector2(0, -70);
        var s = U.Scroll(stage, true, out var content, new Color(1, 1, 1, 0.08f));
        var sr = s.GetComponent<RectTransform>();
        sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
        sr.sizeDelta = new Vector2(1760, 800); sr.anchoredPosition = Vector2.zero;
        var grid = U.Grid(content.gameObject, new Vector2(150, 210), new Vector2(12, 12), 10);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 10;
        // Cards are grouped by Id with their count, then sorted by rarity rank and then Id, the
        // same order as the contents popup.
        var groups = all.GroupBy(d => d.Id).Select(g => (def: g.First(), count: g.Count()))
            .OrderByDescending(x => RarityRank(x.def.Rarity)).ThenBy(x => x.def.Id).ToList();
        foreach (var (def, count) in groups) {
            var img = loader.Make(content, def, 150, 210);
            img.raycastTarget = true;
            var dd = def;
            img.gameObject.AddComponent<FlipTarget>().OnDetail = () => ShowDetail(dd);
            ShopUI.Badge(img.transform, def.Rarity, ShopUI.RarityColor(def.Rarity), new Vector2(1, 1), 50, 26, 15);
            if (count > 1) ShopUI.Badge(img.transform, $"×{count}", new Color(0.12f, 0.30f, 0.50f, 0.95f), new Vector2(1, 0), 50, 26, 16);
            // NEW here means the card had no real copies before this purchase. A card missing from
            // before also counts as new.
            if (!before.TryGetValue(def.Id, out var had) || had == 0)
                ShopUI.Badge(img.transform, "NEW", new Color(0.95f, 0.25f, 0.3f), new Vector2(1, 1), 54, 26, 15, 30);
        }
    }

    /// <summary>カードの詳細（大きな絵と説明）。どこを押しても閉じる。</summary>
    void ShowDetail(CardDef def) {
        // The popup is a dimmed panel that is also a button, so a click anywhere destroys it with
        // everything on it.
        SFX.Play("tick", 0.5f, 1.3f);
        var back = U.Panel(root, new Color(0, 0, 0, 0.6f), "detail");
        U.Stretch(back.rectTransform); DeckEditor.OwnCanvas(back.gameObject);
        // Moved to the end of the sibling list so it draws above every other overlay on the
        // screen.
        back.transform.SetAsLastSibling();
        var closer = back.gameObject.AddComponent<Button>(); closer.transition = Selectable.Transition.None;
        closer.onClick.AddListener(() => Destroy(back.gameObject));
        var card = MD.Raw(back.transform, Assets3D.CardFace(def), Color.white, "card");
        card.material = Assets3D.FoilUI(def);
        card.rectTransform.sizeDelta = new Vector2(504, 704); card.rectTransform.anchoredPosition = new Vector2(-330, 0);
        var box = Board(back.transform, Paper, "box"); box.raycastTarget = false;
        box.rectTransform.sizeDelta = new Vector2(780, 704); box.rectTransform.anchoredPosition = new Vector2(380, 0);
        var title = U.Label(box.transform, def.Name, 36, Sumi, TextAnchor.UpperLeft, true, 22);
        title.font = DeckEditor.FontDB;
        U.Anchor(title.rectTransform, 0, 0.87f, 1, 1, 22);
        // The rarity text takes its color from RarityColor scaled by 0.8, which makes it darker.
        // The race appears only when not empty, and power only for creatures.
        var info = $"<color=#{ColorUtility.ToHtmlStringRGB(ShopUI.RarityColor(def.Rarity) * 0.8f)}>{def.Rarity}</color>　{Names.CivOf(def)}色　コスト{def.Cost}\n{Names.Type(def.Type)}{(!string.IsNullOrEmpty(def.Race) ? "：" + def.Race : "")}"
            + (def.IsCreature ? "\nパワー " + def.PowerString : "")
            + (CustomCards.IsIllegal(def) ? "\n<color=#c0302a><b>違法カード</b></color>" : "");
        var stats = U.Label(box.transform, info, 28, Sumi, TextAnchor.UpperLeft, false, 8);
        stats.font = DeckEditor.FontM;
        U.Anchor(stats.rectTransform, 0, 0.64f, 1, 0.87f, 22);
        // The body text's size-15 tags are turned into size 21 so the description matches this
        // popup's larger type.
        var body = U.Label(box.transform, DeckEditor.BodyText(def).Replace("<size=15>", "<size=21>"), 28, Sumi, TextAnchor.UpperLeft, false, 8);
        body.font = DeckEditor.FontM;
        KeywordIconText.Attach(body);
        // Wraps horizontally but lets text run past the bottom, so long card texts are not cut
        // off.
        body.horizontalOverflow = HorizontalWrapMode.Wrap; body.verticalOverflow = VerticalWrapMode.Overflow;
        body.lineSpacing = 1.05f;
        U.Anchor(body.rectTransform, 0, 0.08f, 1, 0.64f, 22);
        U.Anchor(U.Label(box.transform, "クリックで閉じる", 18, WoodBack, TextAnchor.LowerRight, false, 8).rectTransform, 0, 0, 1, 0.08f, 12);
    }

    // ----- 自動テスト用 -----
    void TestShot(string name) { StartCoroutine(ShotLater(name)); }
    /// <summary>
    /// Captures at the end of the current frame, without the 0.4-second delay TestShot uses.
    /// </summary>
    void TestShotNow(string name) { StartCoroutine(ShotNow(name)); }
    IEnumerator ShotNow(string name) {
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(App.I.AutoTestDir, name + ".png"));
    }
    IEnumerator ShotLater(string name) {
        yield return new WaitForSeconds(0.4f);
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(App.I.AutoTestDir, name + ".png"));
    }
    /// <summary>
    /// Public entry points for automatic runs. Each reloads pack data or removes overlays by name
    /// so it works from any state.
    /// </summary>
    public void TestContents() {
        PackData.Load();
        if (PackData.Packs.Count > 0) ShowContents(PackData.Packs[0]);
    }
    public void TestCloseContents() {
        foreach (Transform c in root) if (c.name == "contents") Destroy(c.gameObject);
    }
    public void TestTicket() {
        PackData.Load();
        // Adds two tickets of type "ssr1" before showing the list, so the use buttons are enabled.
        Collection.AddTicket("ssr1", 2);
        RefreshTickets();
        ShowTickets();
        TestShot("11e_shop_tickets");
    }
    public void TestUseTicket() {
        foreach (Transform c in root) if (c.name == "tickets") Destroy(c.gameObject);
        // Spends two tickets of the first ticket type. This goes through UseTicket, with the
        // normal failure handling.
        UseTicket(TicketDef.All[0], 2);
    }
    public void TestBuy(int index, int n) {
        PackData.Load();
        // Does nothing when index is beyond the loaded packs.
        if (index < PackData.Packs.Count) Buy(PackData.Packs[index], index, n);
    }

    /// <summary>1パック分の開封：切り口をなぞって開け、光の中からカードが出て並び、1枚ずつ捲る。</summary>
    IEnumerator OpenOne(RectTransform stage, PackDef p, int index, List<CardDef> cards, HashSet<int> seen, int no, int total, List<CardDef> nextCards = null) {
        // One pack's opening: show the pack, wait for the cut, light up and drop the pack while
        // cards come out, then wait until every card is flipped and for a final click.
        perfPhase = $"pack{no}-animation";
        var col = ShopUI.PackColor(index);
        var title = U.Label(stage, total > 1 ? $"{p.Name}　{no}／{total}パック目" : p.Name, 30, Color.white, TextAnchor.MiddleCenter, false, 8);
        title.font = DeckEditor.FontDB;
        title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0.5f, 1);
        title.rectTransform.sizeDelta = new Vector2(1400, 60); title.rectTransform.anchoredPosition = new Vector2(0, -60);
        var hint = U.Label(stage, "", 26, new Color(0.8f, 0.9f, 1f), TextAnchor.MiddleCenter, false, 8);
        hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = new Vector2(0.5f, 0);
        hint.rectTransform.sizeDelta = new Vector2(1000, 50); hint.rectTransform.anchoredPosition = new Vector2(0, 110);
        title.transform.SetAsLastSibling();
        var glow = MD.Raw(stage, MD.Radial, new Color(col.r, col.g, col.b, 0), "glow");
        glow.rectTransform.sizeDelta = new Vector2(900, 900);
        // The opening pack is 360 wide and about 749.3 high, keeping the same 741:356 ratio as the
        // shelf packs.
        var size = new Vector2(360, 360 * 741f / 356f);
        var pk = BuildPack3D(stage, p, index, size, col);
        var pack = pk.Root;
        var start = new Vector2(0, -30);
        // The glow starts behind the pack and is moved to the cut later by LightUp.
        pack.anchoredPosition = start; glow.rectTransform.anchoredPosition = start;

        // パックが出てくる
        float t0 = Time.time;
        while (Time.time - t0 < 0.2f && !skipAll) {
            float k = (Time.time - t0) / 0.2f;
            // The pack grows from 0.6× to full size over 0.2 seconds with an ease-out.
            pack.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, 1 - (1 - k) * (1 - k));
            glow.color = new Color(col.r, col.g, col.b, 0.25f * k);
            yield return null;
        }
        pack.localScale = Vector3.one;

        // 切り口をなぞって開ける（2パック目からはクリックだけで開く）
        var cut = new bool[24]; int cutCount = 0;
        // In automatic runs, the cut is swept by timer instead of by the mouse.
        bool auto = App.I != null && App.I.AutoTest;
        int last = -1; bool shotCut = false;
        if (auto && no == 1) TestShot("11a1_pack3d");
        // The automatic sweep starts 0.4 seconds after the pack appears.
        float autoStart = Time.time + 0.4f;
        float lastClick = -10f; bool dbl = false;
        var orb = MD.Raw(pk.Flat, MD.Radial, new Color(0.5f, 1f, 0.95f, 0f), "orb");
        orb.raycastTarget = false; orb.rectTransform.sizeDelta = new Vector2(90, 90);
        // From the second pack of a multi-pack opening, one click opens the pack without cutting.
        bool quick = total > 1 && no >= 2;
        if (quick) {
            hint.text = "クリックで開封";
            hint.gameObject.SetActive(true);
            yield return null;
            if (auto && no == 2) TestShot("11a4_pack_quick");
            // clicked is cleared before and after the wait, so the click that opened this pack
            // does not also end the later WaitClick.
            clicked = false;
            float waitFrom = Time.time;
            while (!skipAll && !clicked && !Input.GetMouseButtonDown(0) && !(auto && Time.time - waitFrom > 0.3f)) yield return null;
            clicked = false;
        }
        // The loop ends once cutCount reaches 20 of the 24 bins, the first whole number at or
        // above 19.2, or on a double-click, or when skipped.
        while (!quick && !skipAll && cutCount < 24 * 0.8f && !dbl) {
            if (Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(pk.Flat, Input.mousePosition, null)) {
                // Two clicks on the pack within 0.35 seconds open it at once.
                if (Time.time - lastClick < 0.35f) dbl = true;   // ダブルクリックで一気に開く
                lastClick = Time.time;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(pk.Flat, Input.mousePosition, null, out var local);
            int b = -1;
            if (auto) {
                // The automatic sweep covers one bin every 0.03 seconds from bin 0, so all 24 bins
                // are cut in about 0.7 seconds.
                if (Time.time > autoStart) { b = Mathf.Min(23, (int)((Time.time - autoStart) / 0.03f)); last = 0; }
            } else if (Input.GetMouseButton(0) && Mathf.Abs(local.y - pk.CutY) < 48f && Mathf.Abs(local.x) < size.x / 2 + 30) {
                // The mouse only cuts while held within 48 units of the cut line and within 30
                // units of the pack's sides. local.x = 0 maps to bin 12, and the left edge to bin
                // 0.
                b = Mathf.Clamp((int)((local.x / size.x + 0.5f) * 24), 0, 23);
            }
            if (b >= 0) {
                // Every bin between the previous frame's bin and this one is cut, so a fast drag
                // leaves no gaps.
                int from = last >= 0 ? Mathf.Min(last, b) : b, to = last >= 0 ? Mathf.Max(last, b) : b;
                for (int j = from; j <= to; j++) {
                    // The tick's pitch rises with each cut: the 20th cut plays at 0.9 + 0.6 = 1.5.
                    if (!cut[j]) { cut[j] = true; cutCount++; pk.Lit(j, 24); OSfx("tick", 0.35f, 0.9f + cutCount * 0.03f); }
                }
                orb.rectTransform.anchoredPosition = new Vector2((b + 0.5f - 12) * size.x / 24, pk.CutY);
                orb.color = new Color(0.5f, 1f, 0.95f, 0.9f);
            } else orb.color = new Color(0.5f, 1f, 0.95f, Mathf.MoveTowards(orb.color.a, 0, Time.deltaTime * 4));
            // In manual mode, last becomes −1 whenever the mouse is outside the cut area, so
            // letting go does not bridge to the next touch.
            if (!auto) last = b;
            if (auto && no == 1 && !shotCut && cutCount >= 12) { shotCut = true; TestShot("11a2_pack_cut"); }
            yield return null;
        }
        hint.gameObject.SetActive(false);

        // 切れた瞬間：切り口が光り、光の円錐が立ち上がる
        int tier = cards.Any(d => d.Rarity == "SSR" || d.Rarity == "BR") ? 2 : cards.Any(d => d.Rarity == "SR") ? 1 : 0;
        OSfx("whoosh", 0.9f, 1.3f);
        OSfx("shatter", 0.55f, 1.6f);
        pk.Line.gameObject.SetActive(false);
        orb.gameObject.SetActive(false);
        var flash = U.Panel(stage, new Color(1, 1, 1, 0), "cutFlash");
        flash.raycastTarget = false; flash.rectTransform.sizeDelta = new Vector2(2400, 1400);
        var seam = MD.Raw(pk.Flat, MD.Radial, new Color(0.6f, 1f, 0.95f, 0), "seamGlow");
        seam.raycastTarget = false; seam.rectTransform.anchoredPosition = new Vector2(0, pk.CutY);
        seam.rectTransform.sizeDelta = new Vector2(size.x * 1.35f, 70);
        var seam2 = MD.Raw(pk.Flat, MD.Radial, new Color(1, 1, 1, 0), "seamGlow2");
        seam2.raycastTarget = false; seam2.rectTransform.anchoredPosition = new Vector2(0, pk.CutY);
        var seamCore = U.Panel(pk.Flat, new Color(1, 1, 1, 0), "seamCore");
        seamCore.raycastTarget = false; seamCore.rectTransform.anchoredPosition = new Vector2(0, pk.CutY);
        seamCore.rectTransform.sizeDelta = new Vector2(size.x, 5);
        var cone = MD.Raw(stage, ConeTex, Color.white, "cone");
        cone.raycastTarget = false;
        var cnr = cone.rectTransform; cnr.pivot = new Vector2(0.5f, 0);
        // Taking the pack's sibling index places the cone directly before the pack, so it draws
        // behind it.
        cone.transform.SetSiblingIndex(pack.GetSiblingIndex());
        var core = MD.Raw(stage, MD.Radial, new Color(1, 1, 1, 0), "core");
        core.raycastTarget = false;
        float coneW0 = size.x * 1.15f;
        // Wider light for rarer packs: 2.8, 2.4 or 2 times the pack width at full ramp.
        float coneW1 = size.x * (tier == 2 ? 2.8f : tier == 1 ? 2.4f : 2f);
        float cutAt = Time.time;
        // The light ramps up over 1.24, 1.44 or 1.64 seconds depending on the tier.
        float rampT = 1.04f + (tier == 2 ? 0.6f : tier == 1 ? 0.4f : 0.2f);

        // The light color: cycling rainbow for tier 2, gold for tier 1, warm white otherwise.
        Color LightCol(float time) => tier == 2 ? Rainbow(time * 0.6f, 0.55f) : tier == 1 ? new Color(1f, 0.82f, 0.25f) : new Color(1f, 1f, 0.96f);
        void PlaceCone(float wk, float hk, float coreA, float coreS) {
            var m = pack.anchoredPosition + new Vector2(0, pk.CutY);
            cnr.anchoredPosition = m + new Vector2(0, -8);
            // The cone's height reaches from the cut up to the stage's top edge (540 above center)
            // plus 80 units, scaled by hk.
            cnr.sizeDelta = new Vector2(Mathf.Lerp(coneW0, coneW1, wk), (540f - m.y + 80f) * hk);
            core.rectTransform.anchoredPosition = m;
            core.rectTransform.sizeDelta = new Vector2(size.x * coreS, size.x * coreS * 0.45f);
            core.color = new Color(1, 1, 1, coreA);
        }
        void LightUp(float pulse) {
            float r = Mathf.Clamp01((Time.time - cutAt) / rampT);
            // The ramp is half smoothstep and half linear. At r = 0.25 it gives 0.078 + 0.125,
            // about 0.20, and at 0.5 exactly 0.5.
            r = r * r * (3 - 2 * r) * 0.5f + r * 0.5f;
            cone.color = new Color(1, 1, 1, Mathf.Lerp(0.35f, 1f, r));
            PlaceCone(r, 1f, Mathf.Lerp(0.4f, 1f, r), Mathf.Lerp(1f, 1.9f + 0.25f * tier, r) + pulse * 0.25f * r);
            var lc = LightCol(Time.time);
            glow.rectTransform.anchoredPosition = pack.anchoredPosition + new Vector2(0, pk.CutY);
            glow.color = new Color(lc.r, lc.g, lc.b, 0.38f * r);
        }
        // Mouth falls back to the origin once the pack has been destroyed, so MouthSparks, which
        // outlives the pack, gets no null error.
        Vector2 Mouth() => pack != null ? pack.anchoredPosition + new Vector2(0, pk.CutY) : Vector2.zero;

        LightUp(0);
        var at = pack.anchoredPosition;
        bool shotSeam = false;
        // The side shake keeps its own 0.22-second timer and gives way if the pack starts moving
        // vertically.
        if (!skipAll) StartCoroutine(SideShake(pack, at, 0, 0.22f, 14));
        t0 = Time.time;
        while (Time.time - t0 < 0.22f && !skipAll) {
            float k = (Time.time - t0) / 0.22f;
            // The cut flash rises to its peak at k ≈ 0.275 and is back to zero by k = 0.55.
            flash.color = new Color(1, 1, 1, 0.45f * Mathf.Sin(Mathf.Min(1, k / 0.55f) * Mathf.PI));
            seam.color = new Color(0.45f, 0.95f, 1f, Mathf.Min(1, k * 4));
            seam.rectTransform.sizeDelta = new Vector2(size.x * (1.5f + 0.3f * k), 110 + 50 * k);
            seam2.color = new Color(1, 1, 1, Mathf.Min(1, k * 4) * 0.9f);
            seam2.rectTransform.sizeDelta = new Vector2(size.x * (1.15f + 0.1f * k), 34 + 10 * k);
            seamCore.color = new Color(1, 1, 1, Mathf.Min(1, k * 5));
            seamCore.rectTransform.sizeDelta = new Vector2(size.x * Mathf.Min(1, 0.3f + k * 2), 6 + 4 * k);
            if (auto && no == 1 && !shotSeam && k > 0.5f) { shotSeam = true; TestShotNow("11a2c_seam"); }
            LightUp(0);
            yield return null;
        }
        Destroy(flash.gameObject);
        StartCoroutine(Fade(seam, 1f, 0.45f));
        StartCoroutine(Fade(seam2, 0.9f, 0.35f));
        StartCoroutine(Fade(seamCore, 1f, 0.3f));

        // ふたが飛ぶ
        var top = pk.Top; var topAt = top.anchoredPosition;
        // A CanvasGroup fades the lid together with all its child art.
        var topGroup = top.gameObject.AddComponent<CanvasGroup>();
        t0 = Time.time;
        while (Time.time - t0 < 0.32f && !skipAll) {
            float k = (Time.time - t0) / 0.32f;
            top.anchoredPosition = topAt + new Vector2(30 * k, 260 * k);
            top.localRotation = Quaternion.Euler(0, 0, 12 * k);
            topGroup.alpha = 1 - k;
            LightUp(0);
            yield return null;
        }
        // The lid is hidden after flying 260 up and 30 right, turning 12°.
        top.gameObject.SetActive(false);
        if (auto && no == 1) TestShot("11a2b_pack_cone");
        OSfx(tier == 2 ? "rare" : tier == 1 ? "heal" : "aura", tier == 2 ? 1f : 0.8f, tier == 2 ? 0.9f : 1.1f);
        if (tier == 2) OSfx("summon", 0.7f, 0.7f);

        // 光りながら下へ降りる（レアほど長く強く揺れる）
        var low = new Vector2(0, -540 + size.y * 0.42f);
        // Rarer packs stay lit longer and shake harder while they descend.
        float hold = tier == 2 ? 0.6f : tier == 1 ? 0.4f : 0.2f;
        float shake = tier == 2 ? 5f : tier == 1 ? 3.5f : 2f;
        bool shotLight = false, sparked = false;
        t0 = Time.time;
        // The descent takes 0.5 seconds, and the light holds for a further 0.2 to 0.6 seconds
        // after it.
        float move = 0.5f, lightEnd = move + hold;
        while (Time.time - t0 < lightEnd && !skipAll) {
            float t = Time.time - t0;
            float e = EaseInOut(Mathf.Clamp01(t / move));
            // The shake grows linearly to its full strength at the end of the hold.
            float amp = shake * Mathf.Clamp01(t / lightEnd);
            pack.anchoredPosition = Vector2.Lerp(start, low, e) + new Vector2(UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp) * 0.5f);
            float beat = 0.5f + 0.5f * Mathf.Sin(t * (tier == 2 ? 12 : 9));
            LightUp(beat);
            // For tier 1 and above, one fountain of sparks starts when the descent ends: 90
            // rainbow sparks for tier 2, 45 gold for tier 1.
            if (!sparked && t >= move && tier >= 1) {
                sparked = true;
                StartCoroutine(MouthSparks(stage, Mouth, size.x * 0.8f, tier == 2 ? 90 : 45, tier == 2 ? 0.45f : 0.3f, tier == 2, LightCol(0)));
            }
            if (auto && no == 1 && !shotLight && t > move + hold * 0.3f) { shotLight = true; TestShot("11a3_pack_light"); }
            yield return null;
        }
        // The pack is placed exactly at its low point, because the loop may end between frames
        // with jitter still applied.
        pack.anchoredPosition = low;

        // カードが切り口から出て、横一列に並ぶ
        int n = cards.Count;
        // Cards are up to 270 wide and shrink to fit 1700 units: 5 cards stay at 270, while 8
        // become 1700 / 8 − 20 = 192.5. The height keeps an 880:630 ratio.
        float cw = Mathf.Min(270f, 1700f / n - 20f);
        float ch = cw * 880f / 630f;
        var slots = new List<FlipSlot>();
        var mouthAt = low + new Vector2(0, pk.CutY);
        for (int i = 0; i < n; i++) {
            // Home spreads the cards evenly around the center with a 24-unit gap. With five
            // 270-wide cards, the first sits at −2 × 294 = −588.
            var sl = new FlipSlot { Def = cards[i], Size = new Vector2(cw, ch), Home = new Vector2((i - (n - 1) / 2f) * (cw + 24), 20) };
            sl.Holder = U.Rect("slot", stage);
            sl.Holder.sizeDelta = sl.Size;
            // Cards start inside the pack, below the mouth, and take the pack's sibling slot so
            // they draw behind it.
            sl.Holder.anchoredPosition = mouthAt - new Vector2(0, ch * 0.4f);
            sl.Holder.localScale = Vector3.one * 0.6f;
            sl.Holder.SetSiblingIndex(pack.GetSiblingIndex());
            bool isSr = sl.Def.Rarity == "SR";
            bool isSsr = sl.Def.Rarity == "SSR" || sl.Def.Rarity == "BR";
            // Only SR and higher get an aura, and only when the shader loaded. Each gets its own
            // material with a seed from its index.
            if ((isSr || isSsr) && AuraShader != null) {
                sl.Aura = MD.Raw(sl.Holder, Texture2D.whiteTexture, Color.white, "aura");
                sl.Aura.rectTransform.sizeDelta = sl.Size * AuraScale;
                sl.AuraMat = new Material(AuraShader);
                sl.AuraMat.SetColor("_Color", new Color(1f, 0.82f, 0.15f));
                sl.AuraMat.SetFloat("_Rainbow", isSsr ? 1 : 0);
                sl.AuraMat.SetFloat("_Seed", i * 3.1f);
                sl.AuraMat.SetVector("_CardHalf", new Vector4(0.3125f, 0.3125f, 0, 0));
                sl.AuraMat.SetFloat("_Intensity", isSsr ? 0.8f : 0.65f);
                sl.Aura.material = sl.AuraMat;
            }
            sl.Card = MD.Raw(sl.Holder, Assets3D.Back, Color.white, "card");
            sl.Card.rectTransform.sizeDelta = sl.Size;
            sl.Card.raycastTarget = true;
            var ft = sl.Card.gameObject.AddComponent<FlipTarget>();
            // A click asks for a flip. Details open only once the card is face up, and the flip
            // state is read from the slot.
            ft.OnFlip = () => RequestFlip(stage, sl, seen);
            ft.OnDetail = () => { if (sl.Flipped) ShowDetail(sl.Def); };
            ft.Flipped = () => sl.Flipped;
            slots.Add(sl);
        }
        if (slots.Any(x => x.Aura != null)) OSfx("aura", 0.6f, 1f);
        // Card i starts 0.13 × i seconds late. For five cards, the last one finishes rising at
        // 0.72 seconds and lands at 1.06.
        float outEnd = 0.13f * (n - 1) + 0.2f;
        float flyEnd = outEnd + 0.34f;
        var flown = new bool[n];
        bool shotOut = false;
        t0 = Time.time;
        while (Time.time - t0 < flyEnd + 0.05f && !skipAll) {
            float t = Time.time - t0;
            if (auto && no == 1 && !shotOut && t > outEnd * 0.7f) { shotOut = true; TestShotNow("11a4_cards_out"); }
            for (int i = 0; i < n; i++) {
                var sl = slots[i];
                // lt is each card's own time. It first waits in the pack, then rises 0.2 seconds,
                // then flies 0.34 seconds.
                float lt = t - 0.13f * i;
                var m = pack.anchoredPosition + new Vector2(0, pk.CutY);
                if (lt < 0) sl.Holder.anchoredPosition = m - new Vector2(0, ch * 0.4f);
                else if (lt < 0.2f) {
                    float k = lt / 0.2f;
                    // The rise eases out from 0.4 card heights below the mouth to 0.55 above it,
                    // growing from 0.6× to 0.75×. Out records the last point reached.
                    sl.Holder.anchoredPosition = Vector2.Lerp(m - new Vector2(0, ch * 0.4f), m + new Vector2(0, ch * 0.55f), 1 - (1 - k) * (1 - k));
                    sl.Out = sl.Holder.anchoredPosition;
                    sl.Holder.localScale = Vector3.one * Mathf.Lerp(0.6f, 0.75f, k);
                } else {
                    // On leaving the pack, the card moves to the end of the sibling list so it
                    // flies in front of the pack.
                    if (!flown[i]) { flown[i] = true; sl.Holder.SetAsLastSibling(); OSfx("whoosh", 0.45f, 1.3f + i * 0.05f); }
                    float k = Mathf.Clamp01((lt - 0.2f) / 0.34f);
                    float e = 1 - Mathf.Pow(1 - k, 3);
                    sl.Holder.anchoredPosition = Vector2.Lerp(sl.Out, sl.Home, e) + new Vector2(0, Mathf.Sin(k * Mathf.PI) * 60);
                    sl.Holder.localScale = Vector3.one * Mathf.Lerp(0.75f, 1f, e);
                    // The flight arcs up to 60 units and straightens from a fan tilt of −8° for
                    // each step away from the center.
                    sl.Holder.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp((i - (n - 1) / 2f) * -8f, 0, e));
                }
            }
            // The pack falls away with an accelerating drop of (height + 200) × drop², while the
            // cone and glow fade with it.
            float drop = Mathf.Clamp01((t - 0.1f) / (outEnd + 0.17f));
            pack.anchoredPosition = low + new Vector2(0, -(size.y + 200) * drop * drop);
            PlaceCone(1, 1, 1 - drop, 1.9f + 0.25f * tier);
            cone.color = new Color(1, 1, 1, 0.95f * (1 - drop));
            glow.color = new Color(glow.color.r, glow.color.g, glow.color.b, 0.35f * (1 - drop));
            yield return null;
        }
        Destroy(cone.gameObject);
        Destroy(core.gameObject);
        Destroy(pack.gameObject);
        glow.color = new Color(glow.color.r, glow.color.g, glow.color.b, 0);
        // Every card is snapped to its final pose in case skipAll or a long frame ended the flight
        // early.
        foreach (var sl in slots) {
            sl.Holder.anchoredPosition = sl.Home;
            sl.Holder.localScale = Vector3.one;
            sl.Holder.localRotation = Quaternion.identity;
            sl.Holder.SetAsLastSibling();
        }
        FadeOpenSfx(0.6f);

        // 1枚ずつ捲る（オーラのあるカードは浮いて待つ）
        bool autoFlip = App.I != null && App.I.AutoTest;
        // In automatic runs, the first flip waits 1.2 seconds, and later flips wait 2.6, 1.8 or
        // 0.35 seconds after an SSR, SR or other card.
        float nextFlip = Time.time + 1.2f;
        bool shotBack = false;
        while (!skipAll && slots.Any(s => !s.Flipped)) {
            foreach (var sl in slots)
                if (!sl.Started && sl.Aura != null) sl.Holder.anchoredPosition = sl.Home + new Vector2(0, Mathf.Sin(Time.time * 2.4f + sl.Home.x) * 6);
            if (autoFlip) {
                if (!shotBack && no == 1) { shotBack = true; TestShot("11b0_shop_back"); }
                if (Time.time > nextFlip) {
                    var next = slots.FirstOrDefault(s => !s.Started);
                    if (next != null) {
                        RequestFlip(stage, next, seen);
                        if (no == 1 && next.Def.Rarity == "SSR") StartCoroutine(ShotAfter(1.55f, "11b1_shop_ssr"));
                        if (no == 1 && next.Def.Rarity == "SR") StartCoroutine(ShotAfter(0.85f, "11b2_shop_sr"));
                        nextFlip = Time.time + (next.Def.Rarity == "SSR" ? 2.6f : next.Def.Rarity == "SR" ? 1.8f : 0.35f);
                    }
                }
            }
            yield return null;
        }
        // When skipped, every card still face down gets its face and badges at once, without
        // animation.
        if (skipAll)
            foreach (var sl in slots)
                if (!sl.Flipped) { ShowFace(sl); Badges(sl, seen); sl.Flipped = sl.Started = true; }
        if (!skipAll) yield return Wait(0.4f);
        if (App.I != null && App.I.AutoTest && no == 1) TestShot("11b_shop_open");
        clicked = false;
        perfPhase = "wait-next";
        // 次のパックのカード面を、クリックを待つあいだに用意しておく
        if (nextCards != null) StartCoroutine(PrepareFaces(stage, nextCards, null, () => clicked || skipAll));
        // The wait ends on a click or skip, after 1.2 seconds in automatic runs, or after ten
        // minutes otherwise.
        yield return WaitClick(App.I != null && App.I.AutoTest ? 1.2f : 600f);
    }
}
}
