/*
 * Builds the Unity UI for cards and their rich-text descriptions, with no state of its own between
 * calls. Build lays a transparent fixed-size root over the card-face texture with a rarity foil
 * material, then adds a cost badge via SetCostBadge and, during battle, a power badge. Back does
 * the same with the shared back texture. SetCostBadge is public so callers can refresh a badge in
 * place on an existing root. Detail composes the text shown for a card, adding counter and
 * battle-state sections only when a live card and game are supplied.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    /// <summary>カードの描画（フェイス画像・裏面・コストバッジ・詳細テキスト）</summary>
    public static class CardView
    {
        public static Color Dark = new Color(0.12f, 0.12f, 0.16f);

        /// <summary>
        /// Blends the civilisation colour 55% toward white, so pure red (1,0,0) becomes
        /// (1,0.55,0.55).
        /// </summary>
        public static Color Frame(Civ c)  // 文明色を白寄りに溶かしたフレーム色
        {
            return Color.Lerp(CardArt.CivColor(c), Color.white, 0.55f);
        }
        public static Color Header(Civ c) // 元の文明色のまま
        {
            return CardArt.CivColor(c);
        }
        /// <summary>マルチカードの civ2 側のフレーム。行の右半分に civ2 色のパネルを入れ、
        /// 最背面に置く。</summary>
        public static void FrameSplit(Image row, CardDef d)
        {
            // Returns silently for single-civilisation cards, so callers can invoke it on every
            // row.
            if (row == null || d == null || !d.IsMulti) return;
            var col = Frame((Civ)d.Civ2);
            var p = U.Panel(row.transform, col, "civ2");
            var r = p.rectTransform;
            r.anchorMin = new Vector2(0.5f, 0f); r.anchorMax = Vector2.one;  // 中央→右端・上下いっぱい
            // With anchors at the middle and right edge and zero offsets, the panel covers exactly
            // the right half of the row at any row size.
            r.offsetMin = r.offsetMax = Vector2.zero;
            p.raycastTarget = false;
            // Unity UI draws earlier siblings first, so moving the panel to index 0 keeps it
            // behind the row's other children.
            p.transform.SetAsFirstSibling();  // 背景の最背面に置く
        }
        public static Image Build(Transform parent, Game g, Card c, CardDef def, float w, float h, bool fullText)
        {
            // Build and Detail take either a live card or a bare definition, and a live card's own
            // definition wins when both are given.
            var d = (c != null) ? c.Def : def;
            // The fully transparent root only carries size and layout, and the face image
            // stretched inside it does the drawing.
            var root = U.Panel(parent, new Color(0, 0, 0, 0), "card");
            U.Fixed(root.rectTransform, w, h);
            U.LE(root.gameObject, w, h);
            // カードのフェイス（画像＋レアリティ別フォイルをマテリアルで）
            var img = U.Rect("img", root.transform); U.Stretch(img, 0, 0, 0, 0);
            var ri = img.gameObject.AddComponent<RawImage>();
            ri.texture = Assets3D.CardFace(d); ri.raycastTarget = false;
            ri.material = Assets3D.FoilUI(d);
            // 左上：現在のコストが元コストと違うときのバッジ
            if (c != null && g != null) SetCostBadge(root, g, c, w, h);
            // 左下：バトル中でパワーが元と違うとき現在値（上がれば緑・下がれば赤）
            if (c != null && g != null && c.InBattle)
            {
                var cur = g.Power(c, false);
                // Example: printed power 5000 and current power 7000 gives a green "7000", while
                // 3000 would show red.
                if (cur != d.Power)
                {
                    var pb = U.Panel(root.transform, new Color(0, 0, 0, 0.8f), "pow");
                    var pr = pb.rectTransform;
                    pr.anchorMin = new Vector2(0.05f, 0); pr.anchorMax = new Vector2(0.6f, 0); pr.pivot = new Vector2(0, 0);
                    // The badge spans 5% to 60% of the width along the bottom, from 3 units up to
                    // 13% of the card height.
                    pr.offsetMin = new Vector2(0, 3); pr.offsetMax = new Vector2(0, h * 0.13f);
                    pb.raycastTarget = false;
                    var ptxt = $"<color={(cur > d.Power ? "#70ff70" : "#ff7070")}>{cur}</color>";
                    U.FillLabel(pb.transform, ptxt, Mathf.RoundToInt(h * 0.1f),
                                Color.white, TextAnchor.MiddleCenter, 1f, true).fontStyle = FontStyle.Bold;
                }
            }
            return root;
        }

        public static Image Back(Transform parent, float w, float h)  // 裏面
        {
            var root = U.Panel(parent, Color.black, "back");
            U.Fixed(root.rectTransform, w, h);
            U.LE(root.gameObject, w, h);
            var img = U.Rect("img", root.transform); U.Stretch(img, 0, 0, 0, 0);
            var ri = img.gameObject.AddComponent<RawImage>();
            ri.texture = Assets3D.Back; ri.raycastTarget = false;
            return root;
        }

        /// <summary>カードの左上にコスト（命サークル）。手札・マスターゾーンで実コストが元コストと違えば
        /// 色つきのバッジ（安ければ青、高ければ赤）。再構築ごとに作り直さず差し替え（描画軽量化）。</summary>
        public static void SetCostBadge(Image root, Game g, Card c, float w, float h)
        {
            var old = root.transform.Find("costBadge");
            // Actual cost is asked of the game only in hand or the master zone, and elsewhere the
            // printed cost is used, which always clears the badge.
            var v = (c.Zone == Zone.Hand || c.InMasterZone) ? g.CostOf(c.Owner, c) : c.Def.Cost;
            // When the costs match, any existing badge is removed instead of being hidden.
            if (v == c.Def.Cost) { if (old != null) UnityEngine.Object.Destroy(old.gameObject); return; }
            // Example: printed cost 5 and actual cost 3 gives a blue badge reading "3".
            var col = v < c.Def.Cost ? new Color(0.12f, 0.38f, 0.95f) : new Color(0.9f, 0.15f, 0.15f);
            Image bg;
            // The child name "costBadge" must stay the same as in the Find above, or a second
            // badge is added on every refresh.
            if (old != null) { bg = old.GetComponent<Image>(); }
            else
            {
                bg = U.Panel(root.transform, col, "costBadge");
                bg.sprite = CardArt.Circle; bg.raycastTarget = false;
                var br = bg.rectTransform;
                // Diameter is 19% of card width, so w=150 gives 28.5, and the label font is
                // round(28.5×0.72)=21.
                var d0 = w * 0.19f;
                br.anchorMin = br.anchorMax = new Vector2(0, 1); br.pivot = new Vector2(0.5f, 0.5f);
                br.sizeDelta = new Vector2(d0, d0);
                // Anchored at the top-left corner, the centre sits 11.5% of the width to the right
                // and 7.5% of the height down.
                br.anchoredPosition = new Vector2(w * 0.115f, -h * 0.075f);
                U.Outline(bg.gameObject, new Color(1, 1, 1, 0.9f), 1.5f);
                var bt = U.Label(bg.transform, "", Mathf.RoundToInt(d0 * 0.72f), Color.white, TextAnchor.MiddleCenter, false, 8);
                U.Stretch(bt.rectTransform, 0, 0, 0, 0);
                bt.fontStyle = FontStyle.Bold;
                bt.raycastTarget = false;  // サークル内に必ず収める（はみ出し防止）
                U.Outline(bt.gameObject, new Color(0, 0, 0, 0.8f), 1);
            }
            bg.color = col;
            // Colour and number are written on every call, so a reused badge can switch between
            // blue and red.
            bg.GetComponentInChildren<Text>().text = v.ToString();
        }

        public static string Detail(Game g, Card c, CardDef def)
        {
            var d = (c != null) ? c.Def : def;
            var sb = new StringBuilder();
            sb.AppendLine($"<size=26><b>{d.Name}</b></size>");
            sb.AppendLine($"{Names.CivOf(d)}色　コスト <b>{d.Cost}</b>　{Names.Type(d.Type)}{(!string.IsNullOrEmpty(d.Race) ? "：" + d.Race : "")}");
            if (d.IsCreature) sb.AppendLine("パワー <b>" + d.PowerString + "</b>");
            if (CustomCards.IsIllegal(d)) sb.AppendLine("<color=#c0302a><b>違法カード</b></color>");
            foreach (var t in d.Text)
            {
                // Only the part of a keyword before '+' is compared, so "Foo+2" marks any line
                // starting with "Foo".
                var isKw = d.Keywords.Any(k => t.StartsWith(k.Split('+')[0]));
                // Keeps just the text that KeywordLine appends after the line itself as the note.
                var note = CustomCards.KeywordLine(t).Substring(t.Length);
                // Action notes are added only to non-keyword lines, and every matching pattern is
                // appended in list order.
                if (!isKw) foreach (var (pat, desc) in CustomCards.ActionNotes) if (t.Contains(pat)) note += desc;
                sb.AppendLine(isKw ? $"<color=#c03000><b>{t}</b></color>" + (note.Length > 0 ? $"<size=15>{note}</size>" : "") : t + (note.Length > 0 ? $"<size=15>{note}</size>" : ""));
            }
            // Counters on the spell field are listed only when at least one is positive.
            if (c != null && g != null && c.OnSpellField && c.Counters.Values.Any(n => n > 0))
            {
                sb.AppendLine("――――――――");
                foreach (var kv in c.Counters.Where(kv => kv.Value > 0)) sb.AppendLine($"<color=#3a9ab0>{kv.Key}カウンター：{kv.Value}つ</color>");
            }
            if (c != null && g != null && c.InBattle)
            {
                sb.AppendLine("――――――――");
                foreach (var kv in c.Counters.Where(kv => kv.Value > 0)) sb.AppendLine($"<color=#3a9ab0>{kv.Key}カウンター：{kv.Value}つ</color>");
                sb.AppendLine($"現在のパワー：{g.Power(c, false)}　{(c.Tapped ? "休息状態" : "活動状態")}");
                if (g.Praying(c)) sb.AppendLine("少女祈祷中…（出たターンは攻撃できない）");
                if (g.Untargetable(c, null)) sb.AppendLine("効果の対象にならない");
                var rg = g.StaticSum(c, "regen");
                // Remaining regenerations are the total minus those used, floored at zero, so 3
                // total with 1 used shows 2.
                if (rg > 0) sb.AppendLine($"再生：あと{Mathf.Max(0, rg - c.RegenUsed)}回");
                if (c.Frozen == "freeze") sb.AppendLine($"<color=#80d0ff>フリーズ中：あと{c.FrozenTurns}ターン（常に休息状態。解除されるまで活動状態にできない）</color>");
                if (c.Frozen == "timestop") sb.AppendLine($"<color=#c0c0c0>時間停止中：あと{c.FrozenTurns}ターン（アタックもブロックもできない）</color>");
                if (c.Under.Count > 0) sb.AppendLine("ラストワード元：" + string.Join("、", c.Under.Select(u => u.Def.Name)));
                // Each modifier becomes one line of its non-zero parts and known flags, and a
                // modifier with none of these adds no line.
                foreach (var m in c.Mods)
                {
                    var cont = "";
                    if (m.Power != 0) cont += $"パワー+{m.Power} ";
                    if (m.AttackPower != 0) cont += $"攻撃中+{m.AttackPower} ";
                    if (m.PowerAttacker != 0) cont += $"パワーアタッカー+{m.PowerAttacker} ";
                    if (m.Flag == "Unblockable") cont += "防御結界に阻まれない ";
                    if (m.Flag == "Wbreaker") cont += "２Hitブレイク ";
                    if (m.Flag == "AttackUntapped") cont += "活動状態のブレイカーを攻撃できる ";
                    if (m.Flag == "CanBeAttackedUntapped") cont += "活動状態でも攻撃される ";
                    if (cont.Length > 0) sb.AppendLine("・" + cont + "（このターン）");
                }
            }
            return sb.ToString();
        }
    }
}
