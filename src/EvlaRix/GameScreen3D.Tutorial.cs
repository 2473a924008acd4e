/*
 * Runs the tutorial layer of the 3D game screen. Each frame, UpdateTutorial reads the script state
 * in tut: while tut.Talk is set it shows that line with speaker name and face, and otherwise it
 * shows a hint for the input the human is expected to give. A spotlight marks screen areas named
 * by focus strings: SpotStart resets it or carries it over, SpotRects and SpotRect turn names into
 * screen rects, and TutBoxAway moves the talk box off them. The spot and talk fields (spotFocus,
 * spotTalk, spotFresh, spotGapAt, spotLast, tutShownPos, tutTalkAt) are shared across these
 * methods. Clicks close a line through TutCloseTalk under the game's lock.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    public partial class GameScreen3D : MonoBehaviour
    {
        #region チュートリアル

        #region チュートリアル表示

        /// <summary>
        /// Builds both overlays under rootRT and leaves them hidden; UpdateTutorial calls it lazily
        /// while tutTalk is null. SpotStart and TutBoxAway later find children by the names "veil"
        /// and "box", so renaming them breaks those lookups.
        /// </summary>
        void BuildTutorialUI()
        {
            // セリフ（画面全体を覆う面）
            tutTalk = U.Rect("tutTalk", rootRT); U.Stretch(tutTalk);
            // セリフが開いているあいだ、背景を暗くする。押せば閉じる
            var veil = U.Panel(tutTalk, new Color(0.02f, 0.08f, 0.16f, 0.28f), "veil");
            U.Anchor(veil.rectTransform, 0.2f, 0f, 1f, 1f);
            var vb = veil.gameObject.AddComponent<Button>();
            vb.transition = Selectable.Transition.None; vb.onClick.AddListener(TutCloseTalk);
            // 左端の一本は透明にしておく（押せばやはり閉じる）
            var veilL = U.Panel(tutTalk, new Color(0, 0, 0, 0), "veilLeft");
            // The veil covers x 0.2–1 and this clear strip covers 0–0.2, so a click anywhere on
            // the screen reaches TutCloseTalk.
            U.Anchor(veilL.rectTransform, 0f, 0f, 0.2f, 1f);
            var vbl = veilL.gameObject.AddComponent<Button>();
            vbl.transition = Selectable.Transition.None; vbl.onClick.AddListener(TutCloseTalk);
            var box = U.Panel(tutTalk, LightBox, "box"); box.raycastTarget = false;
            // The box spans 0.23 of the height, the same span TutBoxAway keeps when it moves the
            // box.
            U.Anchor(box.rectTransform, 0.3f, 0.27f, 0.9f, 0.5f);
            U.Outline(box.gameObject, EdgeCol, 3);
            var shade = MD.Raw(box.transform, MD.VGrad, new Color(0.6f, 0.82f, 1f, 0.35f), "shade");
            U.Stretch(shade.rectTransform);
            // A negative height in uvRect flips the gradient vertically.
            shade.uvRect = new Rect(0, 1, 1, -1);  // 上が濃く、下がやわらかく
            // 顔の枠。はみ出しは切る。幅は実際の絵に合わせる
            var faceFrame = U.Rect("face", box.transform);
            U.Anchor(faceFrame, 0, 0, 0.24f, 1);
            faceFrame.gameObject.AddComponent<RectMask2D>();
            tutFace = MD.Raw(faceFrame, null, Color.white, "img"); U.Stretch(tutFace.rectTransform, 6, 6, 6, 6);
            tutText = U.Label(box.transform, "", 28, Ink, TextAnchor.UpperLeft, false, 8);
            U.Anchor(tutText.rectTransform, 0.26f, 0f, 1f, 1f);
            // The bottom offset of 30 keeps the text clear of the tap prompt in the lowest fifth
            // of the box.
            tutText.rectTransform.offsetMin = new Vector2(0, 30);
            tutText.rectTransform.offsetMax = new Vector2(-24, -18);
            tutText.lineSpacing = 1.1f; tutText.font = DeckEditor.FontM;
            tutNameBox = U.Panel(box.transform, new Color(0.3f, 0.5f, 0.8f), "name"); tutNameBox.raycastTarget = false;
            U.Anchor(tutNameBox.rectTransform, 0.26f, 0.8f, 0.6f, 1.02f);
            U.Outline(tutNameBox.gameObject, Color.white, 2);
            tutName = U.FillLabel(tutNameBox.transform, "", 26, Color.white, TextAnchor.MiddleCenter, 4);
            tutName.font = DeckEditor.FontDB;
            tutNameBox.gameObject.SetActive(false);
            var tap = U.Label(box.transform, "▼ クリックで次へ", 18, new Color(0.3f, 0.55f, 0.85f, 1), TextAnchor.LowerRight, false, 8);
            U.Anchor(tap.rectTransform, 0.5f, 0f, 1f, 0.2f); tap.rectTransform.offsetMax = new Vector2(-16, -6);
            // Both overlays start hidden; UpdateTutorial switches them on and off each frame.
            tutTalk.gameObject.SetActive(false);

            // 入力ヒント（画面上部に浮かせる）
            tutHint = U.Rect("tutHint", rootRT);
            U.Anchor(tutHint, 0.3f, 0.86f, 0.82f, 0.97f);
            var hbg = U.Panel(tutHint, new Color(1f, 0.97f, 0.85f, 0.95f), "bg");
            U.Stretch(hbg.rectTransform); hbg.raycastTarget = false;
            U.Outline(hbg.gameObject, MD.HLGold, 3);
            tutHintText = U.Label(tutHint, "", 24, new Color(0.35f, 0.22f, 0.05f), TextAnchor.MiddleLeft, false, 8);
            tutHintText.raycastTarget = false;
            U.Stretch(tutHintText.rectTransform, 20, 6, 20, 6);
            tutHintText.font = DeckEditor.FontM;
            tutHint.gameObject.SetActive(false);
        }

        void UpdateTutorial()
        {
            if (tut == null) return;
            if (tutTalk == null) BuildTutorialUI();

            // 台本とずれたら、止めずに1回だけ知らせる
            if (tut.Error != null && tutShownErr == null)
            {
                tutShownErr = tut.Error;
                Debug.LogWarning("チュートリアルが台本とずれた：" + tut.Error);
                Toast("（ここからは自由に遊べます）");
            }

            var ts = tut.Talk;
            tutTalkOpen = ts != null;
            tutTalk.gameObject.SetActive(tutTalkOpen);

            // セリフを出しているとき、入力ヒントはセリフの下に出さない（重なって読めない）
            if (tutTalkOpen)
            {
                tutTalk.SetAsLastSibling();   // タイトル帯より前に出す
                tutHint.gameObject.SetActive(false);
                // tutShownPos makes the per-line setup run once per script position; tutTalkAt
                // feeds both the auto-advance timer and the click debounce in TutCloseTalk.
                if (tutShownPos != tut.Pos)
                {
                    tutShownPos = tut.Pos; tutTalkAt = Time.time;
                    tutName.text = Avatars.DisplayName(ts.Who);
                    tutNameBox.color = StoryData.NameColor(ts.Who);
                    tutText.text = ts.Text;
                    // 顔（立ち絵から切り抜く）
                    var ai = Avatars.Get(ts.Who);
                    if (ai != null)
                    {
                        // Expression values are clamped to 0–4 before being cast to Expr.
                        var (tex, face) = Avatars.Face(ts.Who, Avatars.Index(ai, (Expr)Mathf.Clamp(ts.Expr, 0, 4)));
                        tutFace.texture = tex;
                        // Only the upper half of the face rect is sampled: with face.y 0.5 and
                        // height 0.4, v runs from 0.7 to 0.9.
                        tutFace.uvRect = new Rect(face.x, face.y + face.height * 0.5f, face.width, face.height * 0.5f); // 上半身だけ
                        var fr = ((RectTransform)tutFace.transform.parent).rect;   // 高さは枠いっぱい、幅はその絵の比から
                        // Aspect is the pixel width over the pixel height of that half. For
                        // example, 0.25 of 1024 is 256 px and 0.2 of 1024 is 204.8 px, giving
                        // 1.25, so a 100-high frame gets a 125-wide image that the RectMask2D
                        // clips. Max(1, …) prevents division by zero.
                        float aspect = face.width * tex.width / Mathf.Max(1, (face.height * 0.5f) * tex.height);
                        tutFace.rectTransform.anchorMin = tutFace.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                        tutFace.rectTransform.sizeDelta = new Vector2(fr.height * aspect, fr.height);
                    }
                    // 卓のアバターにも表情を付ける
                    var av = ts.Who == myAvId ? myAv : ts.Who == cpuAvId ? cpuAv : null;
                    if (av != null) av.Show((Expr)Mathf.Clamp(ts.Expr, 0, 4), 2f, true, false);

                    // 印を付け、指しているカードを拡大する
                    SpotStart(ts.Focus, true);
                    TutDetail(ts.Focus);
                    SFX.Play("tick", 0.35f, 1.4f);
                    // In auto test, a screenshot is taken on every ninth script position.
                    if (app.AutoTest && tut.Pos % 9 == 0)
                        StartCoroutine(AutoShot("09_tut_" + tut.Pos));
                }
                SpotUpdate();
                if (app.AutoTest)
                {
                    // 印が出ているときは長めに見せてから進める
                    float show = spotFocus != null && spotFresh ? 1.65f
                               : (tut.Pos % 9 == 0 ? 1.30f : 0.45f);
                    if (Time.time - tutTalkAt > show) tut.CloseTalk(g);   // バッチでは読み終わりを待たず進める
                }
                // Returning here keeps the hint and the hint spotlight from being processed while
                // a line is open.
                return;
            }

            // せりふが閉じてから SpotGap（0.4秒）だけ置き、示し終わってから入力を許す
            if (spotTalk && spotFocus != null)
            {
                if (spotGapAt < 0) spotGapAt = Time.time;
                if (Time.time - spotGapAt < SpotGap)
                {
                    tutHint.gameObject.SetActive(false);
                    SpotUpdate();
                    return;
                }
            }
            // A hint appears only when the human has a pending input and the script expects one.
            var e = human.Pending != null ? tut.Expected : null;
            tutHint.gameObject.SetActive(e != null);
            if (e != null) { tutHintText.text = "<b>アリス：</b>" + e.Hint; tutHint.SetAsLastSibling(); }

            // 印が変わったか、前口上の印が残っていれば付け替える
            string f = e != null ? e.Focus : null;
            // The spotlight restarts when the focus name changes, or when the current one is left
            // over from a line, which switches it to hint mode (talk=false).
            if (f != spotFocus || spotTalk) SpotStart(f, false);
            SpotUpdate();
        }

        /// <summary>前口上で指すカードを拡大して見せる</summary>
        void TutDetail(string focus)
        {
            // Treats the first mana card flagged InMasterZone as the player's master.
            Card Master(Player p) => p.Mana.FirstOrDefault(x => x.InMasterZone);
            if (string.IsNullOrEmpty(focus)) return;
            // いくつか並んでいるときは、先に当たるもので拡大する
            if (focus.Contains("|"))
            {
                foreach (string one in focus.Split('|'))
                    if (one.StartsWith("card:") || one.StartsWith("oppCard:") || one == "myMaster" || one == "oppMaster")
                    { TutDetail(one); break; }
                return;
            }

            Card c = null; CardDef def = null;
            // Searches the battle zone, then the hand, then the master zone. If nothing is found,
            // it falls back to the bare definition from CardDB.
            if (focus.StartsWith("card:") && int.TryParse(focus.Substring(5), out int id))
            {
                c = me.Battle.FirstOrDefault(x => x.Def.Id == id)
                    ?? me.Hand.FirstOrDefault(x => x.Def.Id == id)
                    ?? me.Mana.FirstOrDefault(x => x.InMasterZone && x.Def.Id == id);
                if (c == null) CardDB.All.TryGetValue(id, out def);   // 見当たらないときは、定義だけから拡大する
            }
            else if (focus.StartsWith("oppCard:") && int.TryParse(focus.Substring(8), out int oid))
            {
                // lastBlocker is preferred while it is still on the CPU field with that id, so
                // duplicate ids resolve to the card that blocked.
                c = lastBlocker != null && lastBlocker.Def.Id == oid && cpu.Battle.Contains(lastBlocker) ? lastBlocker
                    : cpu.Battle.FirstOrDefault(x => x.Def.Id == oid);
                if (c == null) CardDB.All.TryGetValue(oid, out def);
            }
            else if (focus == "myMaster") c = Master(me);
            else if (focus == "oppMaster") c = Master(cpu);
            if (c == null && def == null) return;
            ShowDetail(c, def, true);
            TutDetailShown = c != null ? c.Def.Id : def.Id;
        }

        void TutCloseTalk()
        {
            // Clicks that come too soon after a line appears are ignored: the wait is SpotHold
            // while a fresh spotlight from a line is showing, and 0.15 s otherwise.
            if (tut == null || Time.time - tutTalkAt < (spotFocus != null && spotTalk && spotFresh ? SpotHold : 0.15f)) return;
            // Talk is checked again inside the lock so that one line is closed only once.
            lock (g.Sync) { if (tut.Talk != null) tut.CloseTalk(g); }   // 先へ進める
            SFX.Play("cursor", 0.6f, 1);
            dirty = true;
        }


        #endregion


        #region チュートリアルの印

        /// <summary>
        /// Rects match when every edge is within 12 px. A rect with zero width never matches, so an
        /// empty measurement can't count as unchanged.
        /// </summary>
        static bool SameRect(Rect a, Rect b)
        {
            const float tol = 12;
            return a.width > 0 && b.width > 0
                && Mathf.Abs(a.xMin - b.xMin) < tol && Mathf.Abs(a.yMin - b.yMin) < tol
                && Mathf.Abs(a.xMax - b.xMax) < tol && Mathf.Abs(a.yMax - b.yMax) < tol;
        }
        static bool SameRects(List<Rect> a, List<Rect> b)
        {
            // Null lists, empty lists or lists of different lengths never match; otherwise the
            // rects are compared pairwise in order.
            if (a == null || b == null || a.Count == 0 || a.Count != b.Count) return false;
            return a.Zip(b, SameRect).All(x => x);
        }

        /// <summary>印が当てている場所をすべて返す</summary>
        List<Rect> SpotRects(string f)
        {
            var list = new List<Rect>();
            // A '|' list returns the union of its parts' rects, skipping empty parts.
            if (f != null && f.Contains("|"))
            {
                foreach (var one in f.Split('|')) if (!string.IsNullOrEmpty(one)) list.AddRange(SpotRects(one));
                return list;
            }
            if (f == "graves")   // 自分とあいての墓地の山
            {
                // "graves" gives one rect per grave button that is active, so it can hold zero,
                // one or two rects.
                foreach (Button b in new[] { graveMe, graveOpp })
                {
                    if (b == null || !b.gameObject.activeInHierarchy) continue;
                    Vector3[] c = new Vector3[4]; ((RectTransform)b.transform).GetWorldCorners(c);
                    // GetWorldCorners fills bottom-left at [0] and top-right at [2].
                    list.Add(Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y));
                }
                return list;
            }
            Rect? one1 = SpotRect(f);
            if (one1 != null) list.Add(one1.Value);
            return list;
        }

        /// <summary>印を付け替える。talk＝前口上に付き合わせている間</summary>
        void SpotStart(string focus, bool talk)
        {
            // An empty focus is normalised to null, so both mean "no spotlight".
            focus = string.IsNullOrEmpty(focus) ? null : focus;
            // 前口上が続けて同じ場所を指しているなら、付け替えずに引き継ぐ
            if (talk && focus != null && spotTalk && spotFocus != null
                && spotRoot != null && spotRoot.gameObject.activeSelf)
            {
                // A line pointing at the same name or the same rects keeps the current spotlight.
                // Clearing spotFresh shortens the click hold and the auto-test hold, and SpotKeeps
                // counts these carry-overs.
                if (focus == spotFocus || SameRects(SpotRects(focus), spotLast))
                { spotFocus = focus; spotFresh = false; spotGapAt = -1; SpotKeeps++; return; }
            }
            // A full restart clears spotLast, so the next carry-over can only match by name until
            // spotLast is filled again.
            spotFocus = focus; spotTalk = talk; spotAt = Time.time; spotLast = new List<Rect>(); spotFresh = true; spotGapAt = -1;
            if (talk && focus != null) SpotStarts++;
            if (spotRoot == null) { spotRoot = U.Rect("tutSpot", rootRT); U.Stretch(spotRoot); }
            spotRoot.gameObject.SetActive(spotFocus != null);
            // 印が無いか前口上でないときは、箱を元の位置に戻す
            if (spotFocus == null || !talk) TutBoxAway(null);
            var veilImg = tutTalk != null ? tutTalk.Find("veil")?.GetComponent<UnityEngine.UI.Image>() : null;
            // 前口上で印を出しているあいだは暗幕を外す
            if (veilImg != null) veilImg.color = new Color(0.02f, 0.08f, 0.16f, talk && spotFocus != null ? 0 : 0.28f);
            if (spotFocus != null)
            {
                // 前口上ではセリフのすぐ下に、入力の示しでは一番上に出す
                if (talk && tutTalk != null) spotRoot.SetSiblingIndex(tutTalk.GetSiblingIndex());
                else spotRoot.SetAsLastSibling();
                if (talk) SFX.Play("tick", 0.5f, 0.8f);
                if (app.AutoTest && talk)
                { string one = spotFocus.Split('|')[0].Split(':')[0] + (spotFocus.Contains("|") ? "_multi" : ""); if (!autoShotNames.Contains("tutSpot" + one)) { autoShotNames.Add("tutSpot" + one); StartCoroutine(ShotLater(0.8f, "09_tut_spot_" + one)); } }
                if (app.AutoTest && !talk && !autoShotNames.Contains("tutSpotHint")) { autoShotNames.Add("tutSpotHint"); StartCoroutine(ShotLater(0.6f, "09_tut_spot_hint")); }
            }
        }

        /// <summary>セリフの箱の位置を、印と重ならないところに移す。
        /// 印が複数なら、重なる面積が一番小さいところを取る</summary>
        void TutBoxAway(List<Rect> rs)
        {
            var box = tutTalk != null ? tutTalk.Find("box") as RectTransform : null;
            if (box == null) return;
            float y = 0.27f;
            if (rs != null && rs.Count == 1)
            {
                // Screen y grows upward here. For example, on a 1080 screen a rect from 100 to 300
                // has its centre at 200 (below 540) and its top at 300 (below 648), so the box
                // moves up to 0.6.
                var r = rs[0]; bool up = r.center.y < Screen.height * 0.5f && r.yMax < Screen.height * 0.6f;
                // "Down" only applies when the rect's bottom is above 45% of the screen, and the
                // box then drops to 0.05; any other case keeps 0.27.
                bool down = !up && r.yMin > Screen.height * 0.45f;
                y = up ? 0.6f : down ? 0.05f : 0.27f;
            }
            else if (rs != null && rs.Count > 1)
            {
                // 印が複数あるとき、どこでも何かに当たるなら、当たる面積が最小のところを取る
                float best = float.MaxValue;
                // The default position is tried first. Each candidate has the box's width and 0.23
                // height, and ties keep the earlier one because the comparison is strict.
                foreach (float yy in new float[] { 0.27f, 0.6f, 0.05f })
                {
                    var b = Rect.MinMaxRect(Screen.width * 0.3f, Screen.height * yy, Screen.width * 0.9f, Screen.height * (yy + 0.23f));
                    // Each rect is padded by 10 px before its overlap area with the candidate is
                    // added to sum.
                    float sum = 0; foreach (var r in rs) { float w = Mathf.Min(b.xMax, r.xMax + 10) - Mathf.Max(b.xMin, r.xMin - 10), h = Mathf.Min(b.yMax, r.yMax + 10) - Mathf.Max(b.yMin, r.yMin - 10); if (w > 0 && h > 0) sum += w * h; }
                    if (sum < best) { best = sum; y = yy; }
                    // The first candidate with no overlap at all ends the search.
                    if (sum <= 0) break;
                }
            }
            box.anchorMin = new Vector2(0.3f, y); box.anchorMax = new Vector2(0.9f, y + 0.23f);
        }

        /// <summary>印の名前から、画面上の場所を返す（見つからなければnull）</summary>
        Rect? SpotRect(string f)
        {
            // 手札のうち条件に合うカードの範囲（条件なしなら手札全体）
            Rect? HandRect(System.Func<Card, bool> pred) => new HandLookup { screen = this }.HandRect(pred);
            switch (f)
            {
                // The rect of the actual shield cards is used when there is one; otherwise the
                // empty zone is used.
                case "myShield": return board.CardsRect(me.Shields) ?? board.ZoneRect(me, "shield");
                case "oppShield": return board.CardsRect(cpu.Shields) ?? board.ZoneRect(cpu, "shield");
                case "myField": return UnionRect(board.ZoneRect(me, "field"), board.CardsRect(me.Battle));
                case "oppField": return UnionRect(board.ZoneRect(cpu, "field"), board.CardsRect(cpu.Battle));
                case "myMaster": return board.ZoneRect(me, "master");
                case "oppMaster": return board.ZoneRect(cpu, "master");
                case "deck": return board.ZoneRect(me, "deck");
                case "hand": return HandRect(null);
                case "pool":
                    return WorldRect(myPlate);
                case "chara": return myAv != null ? WorldRect((RectTransform)myAv.transform) : (Rect?)null;
                // Encloses every Button under mainBtn in one rect.
                case "mainBtn":   // 中のボタンをまとめて囲む
                    {
                        Rect? ar = null;
                        if (mainBtn != null) foreach (var b in mainBtn.GetComponentsInChildren<Button>())
                                ar = UnionRect(ar, WorldRect((RectTransform)b.transform));
                        // ボタンが無ければ、自分のマスタの上あたりを指す
                        if (ar == null)
                        {
                            Rect? m = board.ZoneRect(me, "master");
                            // The fallback is 20% wider than the master zone, centred on it,
                            // sitting on its top edge, with 0.9 of its height.
                            if (m != null) ar = new Rect(m.Value.x - m.Value.width * 0.1f, m.Value.yMax, m.Value.width * 1.2f, m.Value.height * 0.9f);
                        }
                        return ar;
                    }
            }
            if (f.StartsWith("card:") && int.TryParse(f.Substring(5), out int id))
            {
                // 自分のフィールド→手札→自分のマスタの順に探す
                Rect? r = board.CardsRect(me.Battle.Where(x => x.Def.Id == id).Take(1));
                if (r == null) r = HandRect(x => x.Def.Id == id);
                // If any mana card has this id, the whole master zone is pointed at; otherwise the
                // result is null.
                if (r == null) return me.Mana.Any(x => x.Def.Id == id) ? (Rect?)board.ZoneRect(me, "master") : null;
                return r;
            }
            if (f.StartsWith("oppCard:") && int.TryParse(f.Substring(8), out int oid))
            {
                Card c = lastBlocker != null && lastBlocker.Def.Id == oid && cpu.Battle.Contains(lastBlocker) ? lastBlocker
                    : cpu.Battle.FirstOrDefault(x => x.Def.Id == oid);      // 最後のブロッカーを優先
                // If no matching CPU card is on the field, the whole CPU field zone is pointed at.
                return (c != null ? board.CardsRect(new[] { c }) : null) ?? board.ZoneRect(cpu, "field");
            }
            // Unknown names give null, which SpotRects leaves out.
            return null;
        }

        #endregion

        #endregion

    }
}
