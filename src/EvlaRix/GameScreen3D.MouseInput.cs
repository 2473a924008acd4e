/*
 * Handles mouse input on the 3D game screen: hovering shows card details, pressing, dragging and
 * releasing a unit attacks or blocks, a right click undoes a partial selection, and clicking a
 * card name in a log line opens that card's details. HandleMouse3D reads Unity's Input state for
 * the current frame and keeps the press state (pressing, pressCard, pressPos, unitDragging) in
 * fields across calls. On release it goes to DropUnit, OnCardClick or the shield-zone attack path,
 * which answer the pending request through human.Answer. Changes to the view state set dirty. The
 * log-click path and its test both lay out the row's plain text with TextGenerator so that
 * character indices match the spans from FindCardNames. RichBox is a separate static helper that
 * decorates UI windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melranex;
using static EvlaRix.U;

namespace EvlaRix
{
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>テスト用: ログの末尾行のカード名をクリックして詳細を出す経路を回す。JSONと同じ形の結果で返す</summary>
        public string TestLogClick()
        {
            // The menu is activated before the rebuild because the loop below only looks at log
            // rows whose GameObject is active.
            menuPanel.gameObject.SetActive(true);
            lastLogCount = -1; BuildLog();
            // 生成された行の中でカード名を含む行だけを対象にする(末尾から見る)
            foreach (var row in logRows.Where(r => r.gameObject.activeSelf).Reverse())
            {
                // Rows starting with "――" are skipped because OnLogClick ignores them too, so
                // testing one would always fail.
                var spans = row.name.StartsWith("――") ? null : FindCardNames(row.name);
                if (spans == null || spans.Count == 0) continue;
                // Only the leftmost name is tested, since FindCardNames returns its spans sorted
                // by start.
                var (init, tlen, card) = spans[0];
                // クリック用のローカル座標を実際のジオメトリから求める(ソース読み決め打ちにしない)
                var rt = row.rectTransform;
                // These settings match OnLogClick's. With rich text off and scale 1, the generated
                // character indices equal the string indices, and positions are in the rect's own
                // units.
                var gSettings = row.GetGenerationSettings(rt.rect.size);
                gSettings.richText = false; gSettings.scaleFactor = 1;
                var gen = new TextGenerator(row.name.Length);
                gen.Populate(row.name, gSettings);
                // For example, a name starting at 5 with length 4 gives mid 7, a character inside
                // the name rather than on its edge.
                int mid = init + tlen / 2;
                // The row is skipped when the generator produced too few characters to reach mid.
                if (mid >= gen.characters.Count) continue;
                var c = gen.characters[mid];
                // The line holding mid is the last line whose first character index is at or
                // before mid.
                var ln = gen.lines.Last(l => l.startCharIdx <= mid);
                // This is the character's horizontal centre and its line's vertical middle, in
                // row-local space. OnLogClick maps a screen point back into this same space.
                var local = new Vector2(c.cursorPos.x + c.charWidth / 2, ln.topY - ln.height / 2);
                // Scrolling to the bottom and forcing a canvas update settles the layout, so the
                // row's world position is final before it is turned into a screen point.
                logScroll.verticalNormalizedPosition = 0;
                Canvas.ForceUpdateCanvases();
                var screen = RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(local));
                // Clearing the text means the check below sees only what the click path wrote, not
                // a value left from earlier.
                nameText.text = ""; // テストはログクリック経由で詳細を出させる
                OnLogClick(row, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = screen });
                return "logclick line=\"" + row.name + "\" card=" + card.Name + " detail=" + nameText.text + " " + (nameText.text == card.Name ? "OK" : "NG");
            }
            // Reached when no active row contains a known card name.
            return "logclick NO_CARD_NAME_IN_LOG";
        }

        /// <summary>行テキストに含まれるカード名の出現位置を、logNamesの順に優先して抽出(重ならないように)</summary>
        List<(int Start, int Len, CardDef Def)> FindCardNames(string s)
        {
            // Names claim characters in logNames order, so an earlier name wins where two overlap.
            // For example, if "Fire Dragon" comes before "Dragon", then in "Fire Dragon attacks"
            // the longer name takes 0–10, and "Dragon" at 5 is dropped.
            var list = new List<(int Start, int Len, CardDef Def)>();
            // One flag per character of s. A character is marked once it belongs to an accepted
            // name.
            var taken = new bool[s.Length];
            foreach (var (nm, def) in logNames)
            {
                int i = s.IndexOf(nm, StringComparison.Ordinal);
                while (i >= 0)
                {
                    bool free = true;
                    // An occurrence that touches any claimed character is rejected whole, never
                    // cut down.
                    for (int k = i; k < i + nm.Length; k++) if (taken[k]) { free = false; break; }
                    if (free) { for (int k = i; k < i + nm.Length; k++) taken[k] = true; list.Add((i, nm.Length, def)); }
                    // The search resumes after the end of the occurrence, so overlapping repeats
                    // of the same name are not found; "aa" in "aaa" matches only at 0.
                    i = s.IndexOf(nm, i + nm.Length, StringComparison.Ordinal);
                }
            }
            // Sorting by start lets callers walk the line left to right. ColorCardNames depends on
            // this.
            return list.OrderBy(f => f.Start).ToList();
        }

        /// <summary>ログ行のカード名を色でハイライトする(クリックで詳細が出ることが見て分かるように)</summary>
        string ColorCardNames(string s)
        {
            var spans = FindCardNames(s);
            // A line with no names is returned unchanged.
            if (spans.Count == 0) return s;
            var sb = new StringBuilder();
            int prev = 0;
            foreach (var (i, len, _) in spans)
            {
                // This copies the plain gap from prev up to the name, then the tagged name.
                // Sorted, non-overlapping spans keep i - prev from going negative.
                sb.Append(s, prev, i - prev).Append("<color=#7fd8ff>").Append(s, i, len).Append("</color>");
                prev = i + len;
            }
            // Adds whatever follows the last name.
            return sb.Append(s, prev, s.Length - prev).ToString();
        }

        // ログ行のテキスト位置をクリック→カード詳細を出す
        void OnLogClick(Text row, UnityEngine.EventSystems.PointerEventData ev)
        {
            // The row's GameObject name is used as the plain line text. Matching and layout both
            // run on it, so span indices and character indices agree.
            string shown = row.name;
            if (string.IsNullOrEmpty(shown) || shown.StartsWith("――")) return;
            var spans = FindCardNames(shown);
            if (spans.Count == 0) return;
            var rt = row.rectTransform;
            // ローカル座標に変換して、生成された文字位置から行とカーソル位置を特定する
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, ev.position, ev.pressEventCamera, out var local)) return;
            var sy = row.GetGenerationSettings(rt.rect.size);
            // Same settings as TestLogClick, so a point it builds from a character maps back to
            // that character.
            sy.richText = false; sy.scaleFactor = 1;
            var gen = new TextGenerator(shown.Length);
            gen.Populate(shown, sy);
            var lines = gen.lines; var chars = gen.characters;
            int hit = -1;
            for (int li = 0; li < lines.Count && hit < 0; li++)
            {
                var ln = lines[li];
                // A line is hit from its top down to its bottom plus twice the line spacing, which
                // gives some slack below each line.
                if (local.y > ln.topY || local.y < ln.topY - ln.height - sy.lineSpacing * 2) continue;
                // A line's characters run up to the next line's first index. For the last line,
                // they run to the character count, capped at the string length.
                int end = li + 1 < lines.Count ? lines[li + 1].startCharIdx : Math.Min(chars.Count, shown.Length);
                for (int ci = ln.startCharIdx; ci < end && ci < chars.Count; ci++)
                {
                    var c = chars[ci];
                    // Each character gets a hit width of at least 1, so a zero-width glyph can
                    // still be clicked.
                    if (local.x >= c.cursorPos.x && local.x < c.cursorPos.x + Mathf.Max(1f, c.charWidth)) { hit = ci; break; }
                }
            }
            if (hit < 0) return;
            // The character hit is matched to a span, and that span's card definition is shown
            // with no card instance.
            foreach (var (i, len, def) in spans)
                if (hit >= i && hit < i + len) { SFX.Play("tick", 0.8f, 1f); ShowDetail(null, def, true); break; }
        }

        /// <summary>右クリック=選びかけを戻す: ポップアップを畳む/対象の2段階目を戻す/選択を空にする/取り消せる選択を取り消す</summary>
        bool CancelSelection()
        {
            // Each check undoes one layer and returns at once, so repeated right clicks peel the
            // selection back step by step.
            var r = shownReq;
            if (popupOpen) { popupOpen = false; U.Clear(overlay); dirty = true; return true; }
            if (atkCard != null)
            {
                // The first right click clears only the chosen target. The next one removes the
                // placed attacker.
                if (atkTarget != null) atkTarget = null; else ResetAttack();
                dirty = true; return true;
            }
            if (blockPick != null) { blockPick = null; dirty = true; return true; }
            // Any picks are cleared before cancelling. A later right click cancels the request
            // itself, but only when it is cancelable and belongs to this player.
            if (r != null && r.Kind == ReqKind.Choose && sel.Count > 0) { sel.Clear(); dirty = true; return true; }
            if (r != null && r.Kind == ReqKind.Choose && r.Cancelable && r.Player == me) { human.Answer(new Response { Cancel = true }); return true; }
            // Returning false tells HandleMouse3D that nothing was undone.
            return false;
        }

        void HandleMouse3D()
        {
            if (menuClosedFrame == Time.frameCount) return; // メニューを閉じたフレームのクリックは戦場に通さない
            if (DbgPickMouse()) return; // テスト操作で乗っ取り中は人間の操作無効
            // A right click that undoes something ends the frame's handling, so it does not also
            // toggle the detail pin. This is disabled during the intro.
            if (Input.GetMouseButtonDown(1) && !introRunning && CancelSelection()) { SFX.Play("tick", 0.5f, 0.8f); return; }
            // While a modal request is shown, the press state is dropped so that a release after
            // the modal closes does not act on a stale press.
            if (popupOpen || (human.Pending != null && NeedsModal(human.Pending) && !modalHidden))
            { pressing = false; unitDragging = false; return; }
            Vector2 mp = Input.mousePosition;
            // When the pointer is over UI, board picking is skipped and a release counts as no
            // click.
            bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            if (!overUI && board.InCamera(mp))
            {
                Card pc; CardRef pile; Vector3 hit;
                board.Pick(mp, out pc, out pile, out hit);
                dragWorld = hit;
                // Details change on hover only when not pinned, and only when the hovered card
                // changes.
                if (pc != null && !detailPinned && pc != lastHover) ShowDetail(pc, null, false);
                lastHover = pc;
                // ブレイカーを置いた状態で敵シールドゾーンの上 → 枠を光らせてターゲットを知らせる
                bool overZ = atkTargeting && atkCard != null && CanTarget(cpu) && InOppShieldZone(mp);
                if (overZ != overShieldZone) { overShieldZone = overZ; dirty = true; }
                // 攻撃者を掴んでいる時、その攻撃の対象になるカードの上なら強調する。自動テスト中は出さない
                var nh = pc != null && IsAtkTarget(pc) ? pc : null;
                if (nh != atkHover && !app.AutoTest) { atkHover = nh; dirty = true; }
                // A left press records the card, pile and screen point. The release below decides
                // between a click and a drag.
                if (Input.GetMouseButtonDown(0)) { pressing = true; pressCard = pc; pressPile = pile; pressPos = mp; unitDragging = false; }
                // 右クリック: カード詳細の固定を切り替える
                if (Input.GetMouseButtonDown(1) && pc != null) { detailPinned = !detailPinned; ShowDetail(pc, null, false); }
            }
            if (pressing)
            {
                // A drag starts once the pointer moves more than 14 pixels. A release within 14
                // pixels is a click; for example, moving 10 pixels and releasing counts as a
                // click.
                if (!unitDragging && pressCard != null && (mp - pressPos).magnitude > 14f)
                {
                    if (CanUnitDrag(pressCard)) { unitDragging = true; dirty = true; }
                    else if (pressCard.Owner == me && Praying(pressCard) && !prayToastShown)
                    // 祈祷中のカードを動かそうとした時に一度だけ理由を出す
                    { prayToastShown = true; Toast("少女祈祷中…　出したターンは攻撃できません"); }
                }
                if (unitDragging)
                {
                    var r = board.Cam.ScreenPointToRay(mp);
                    // While dragging, the pointer ray is projected onto the ground plane y = 0 to
                    // place the drag point.
                    if (new Plane(Vector3.up, Vector3.zero).Raycast(r, out float din)) dragWorld = r.GetPoint(din);
                    BuildArrows();
                }
                if (Input.GetMouseButtonUp(0))
                {
                    // The praying toast flag is reset here, so it can appear once on the next
                    // press.
                    pressing = false; prayToastShown = false;
                    if (unitDragging) { unitDragging = false; DropUnit(pressCard, mp); dirty = true; }
                    else if ((mp - pressPos).magnitude <= 14f && !overUI)
                    {
                        // ブレイカーを置いた状態でシールド枠を押す
                        if (atkTargeting && atkCard != null && CanTarget(cpu) && InOppShieldZone(mp)
                            && (pressCard == null || pressCard.Owner == cpu && pressCard.Zone == Zone.Shield))
                        {
                            // The first click on the shield zone sets the player as target. A
                            // second click confirms the attack.
                            if (Equals(atkTarget, (object)cpu)) ConfirmAttack();
                            else { atkTarget = cpu; dirty = true; SFX.Play("tick", 0.8f, 1f); }
                        }
                        else if (pressCard != null) OnCardClick(pressCard);
                        else if (pressPile == null && atkTargeting && atkCard != null && dragWorld.z > 0.3f && CanTarget(cpu) && cpu.Shields.Count == 0)
                        {
                            // With no shields left, clicking the empty far side of the board (z >
                            // 0.3) targets the player.
                            if (Equals(atkTarget, (object)cpu)) ConfirmAttack();
                            else { atkTarget = cpu; dirty = true; }
                        }
                        else if (pressPile != null) ShowZone(pressPile.PilePlayer.Name + "の" + (pressPile.Pile == "grave" ? "墓地" : "山札"), pressPile.Pile == "grave" ? pressPile.PilePlayer.Grave : null);
                    }
                    // Arrows are rebuilt after every release, since the target or drag state may
                    // have changed.
                    BuildArrows();
                }
            }
        }

        /// <summary>画面座標が相手のシールド枠の中か</summary>
        bool InOppShieldZone(Vector2 screen) { var r = board.ZoneRect(cpu, "shield"); return r.HasValue && r.Value.Contains(screen); }
        /// <summary>
        /// The attacker is either the placed breaker or the card being dragged. A card is
        /// highlighted only when the request offers that attacker-and-target pair.
        /// </summary>
        bool IsAtkTarget(Card c)
        {
            var r = shownReq;
            if (c == null || !IsAttackStep(r) || c.Zone == Zone.Shield) return false;
            var att = atkCard != null && atkTargeting ? atkCard : (unitDragging ? pressCard : null);
            if (att == null) return false;
            object t = (c.Zone == Zone.Shield && c.Owner == cpu) ? (object)cpu : c;
            return r.Actions.Any(a => a.Card == att && Equals(a.Target, t));
        }
        /// <summary>対象を選ぶ前の画面に戻す(置いた攻撃者を外す)</summary>
        void ResetAttack() { atkCard = null; atkTargeting = false; atkTarget = null; dirty = true; }
        /// <summary>置いたブレイカーからその対象へ攻撃できるか(候補に入っていること)</summary>
        bool CanTarget(object t) { var r = shownReq; return atkCard != null && r != null && r.Actions.Any(a => a.Card == atkCard && Equals(a.Target, t)); }
        /// <summary>候補から、置いたブレイカーが指したターゲットの攻撃を実行する</summary>
        void ConfirmAttack()
        {
            var r = shownReq;
            if (r == null || atkCard == null || atkTarget == null) return;
            var ga = r.Actions.FirstOrDefault(a => a.Card == atkCard && Equals(a.Target, atkTarget));
            // The attack UI is reset before the lookup, so it clears even if the pair is no longer
            // offered.
            ResetAttack();
            if (ga == null) return;
            SFX.Play("whoosh", 0.5f, 1.1f);
            human.Answer(new Response { Action = ga });
        }

        /// <summary>
        /// Allowed drags: in the attack step, any card with an action; in a block request, any
        /// candidate; in the main step, this player's untapped, non-praying cards in battle.
        /// </summary>
        bool CanUnitDrag(Card c)
        {
            var r = shownReq;
            if (r == null) return false;
            if (IsAttackStep(r)) return r.Actions.Any(a => a.Card == c);
            if (r.Kind == ReqKind.Block) return r.Candidates.Contains(c);
            if (IsMainStep(r) && c.Owner == me && c.InBattle && !c.Tapped && !Praying(c)) return true;
            return false;
        }

        /// <summary>ドラッグしたユニットを離した場所から対象を決める</summary>
        void DropUnit(Card c, Vector2 mp)
        {
            var r = shownReq;
            if (r == null) return;
            board.Pick(mp, out Card hit, out CardRef pile, out Vector3 hit3);
            if (IsMainStep(r))
            {
                // 相手の戦場のカード、または相手の場に置いて離すとアタックフェイズに入るか確認する
                object target = hit != null && hit.Owner == cpu && hit.Zone == Zone.Battle ? hit
                    : ((hit != null && hit.Owner == cpu) || hit3.z > 0.3f ? (object)cpu : null);
                // In the main step a drop does not attack directly. It asks for confirmation,
                // stores the pending attacker and target, then passes.
                if (target != null)
                {
                    var c2 = c; var t2 = target;
                    AskConfirm("アタックフェイズに入りますか？\n<size=20>（" + c.DisplayName + " で" + (target is Card tc ? tc.DisplayName + " を" : "") + "アタック）</size>", "OK",
                        () => { pendAtk = c2; pendTarget = t2; Pass(); });
                }
                return;
            }
            if (IsAttackStep(r))
            {
                var options = r.Actions.Where(a => a.Card == c).ToList();
                // playerGa is the first action for this card that targets a Player. It is used for
                // shield drops and far-side drops.
                GameAction hitGa = null, playerGa = options.FirstOrDefault(a => a.Target is Player);
                if (hit != null && hit.Zone == Zone.Battle)
                    hitGa = options.FirstOrDefault(a => a.Target == (object)hit);
                // Dropping onto an opponent's shield means attacking the player.
                if (hitGa == null && hit != null && hit.Owner == cpu && hit.Zone == Zone.Shield) hitGa = playerGa;
                // 押した場所が対象からずれても、近いブレイカー/シールドやプレイヤーを対象にする
                if (hitGa == null)
                {
                    // The snap radius is 95 pixels at 1080 screen height and scales with height;
                    // at 720 it is about 63.3 pixels. The nearest point within the radius wins.
                    float best = 95f * Screen.height / 1080;
                    foreach (var ga in options)
                    {
                        var tc = ga.Target as Card;
                        // Card targets are measured at their focus point and object position.
                        // Player targets are measured at each shield, so with no shields only the
                        // far-side fallback can pick the player.
                        Vector3[] pts = tc != null ? new[] { board.FocusPoint(tc), board.Obj(tc)?.T.position ?? board.FocusPoint(tc) }
                            : cpu.Shields.Select(sh => board.ShieldPos(cpu, sh)).ToArray();
                        foreach (var p in pts)
                        {
                            float d = (ScreenOf(p) - mp).magnitude;
                            if (d < best) { best = d; hitGa = ga; }
                        }
                    }
                }
                // As a last resort, a drop on the far side (z > 0.3) targets the player.
                if (hitGa == null && hit3.z > 0.3f) hitGa = playerGa;
                if (hitGa == null)
                {
                    // 離した場所に攻撃できる対象がない: 攻撃できない理由を出す(触っても何も起きない理由が分かるように)
                    if (hit != null && hit.Owner == cpu && hit.Zone == Zone.Battle) Toast(CantAttackReason(hit));
                    else if (hit3.z > 0.3f && !options.Any(a => a.Target is Player)) Toast("このブレイカーはプレイヤーを攻撃できません");
                    return;
                }
                SFX.Play("whoosh", 0.5f, 1.1f);
                human.Answer(new Response { Action = hitGa });
            }
            else if (r.Kind == ReqKind.Block)
            {
                // In a block request, dropping on the attacker or on any opponent card picks the
                // dragged card as the blocker.
                if (hit == r.Attacker || (hit != null && hit.Owner == cpu)) human.Answer(new Response { Picks = new List<object> { c } });
                else Toast("ブロックするなら、攻撃してきたブレイカーの上で離してください");
            }
        }

        /// <summary>窓を飾る: 角丸+影+勾配光+金の内周線、orbなら上端に回る陰陽玉と金線。popで出現演出。accentで色味だけ変えられる</summary>
        public static void RichBox(Image box, bool pop, Color? accent = null, bool orb = true)
        {
            // 飾りはレイアウトの計算から外す
            void Free(Component k) => k.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // The accent defaults to blue. Gold is used for the inner ring and the orb lines.
            var a = accent ?? new Color(0.25f, 0.55f, 0.95f); var gold = new Color(0.86f, 0.64f, 0.18f);
            var r = box.transform;
            box.sprite = DeckEditor.RoundSprite; box.type = Image.Type.Sliced;
            var sh = box.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0.08f, 0.2f, 0.38f); sh.effectDistance = new Vector2(0, -11);
            // 色の段: 下に薄く、上に濃くアクセント色の勾配を敷く
            var foot = MD.Raw(r, MD.VGrad, new Color(a.r, a.g, a.b, 0.14f), "richFoot"); Free(foot);
            foot.uvRect = new Rect(0, 1, 1, -1); // 下(1)→上(0): 色は上へ向けて消える
            // The foot covers the bottom 35% and the head the top half. Both are moved to the
            // front of the sibling order, so they draw behind the box's content, with the head
            // ending first.
            Anchor(foot.rectTransform, 0, 0, 1, 0.35f, 4);
            foot.transform.SetAsFirstSibling();
            var head = MD.Raw(r, MD.VGrad, new Color(a.r, a.g, a.b, 0.34f), "richHead"); Free(head);
            Anchor(head.rectTransform, 0, 0.5f, 1, 1, 4);
            head.transform.SetAsFirstSibling();
            // 頭光: 上端の細い白線
            var gloss = U.Panel(r, new Color(1, 1, 1, 0.75f), "richGloss"); gloss.raycastTarget = false; Free(gloss);
            var gm = gloss.rectTransform;
            gm.anchorMin = new Vector2(0, 1); gm.anchorMax = new Vector2(1, 1); gm.pivot = new Vector2(0.5f, 1);
            gm.sizeDelta = new Vector2(-30, 2); gm.anchoredPosition = new Vector2(0, -4);
            // The gloss goes in after the two gradients, at index 2, and the inner ring follows at
            // index 3.
            gloss.transform.SetSiblingIndex(2);
            // 内周の金線(リング画像)
            var inner = U.Panel(r, new Color(gold.r, gold.g, gold.b, SpotDark), "richInner"); inner.raycastTarget = false; Free(inner);
            inner.sprite = DeckEditor.RingSprite; inner.type = Image.Type.Sliced;
            U.Stretch(inner.rectTransform, 6, 6, 6, 6);
            inner.transform.SetSiblingIndex(3);
            if (orb)
            {
                // 上端中央に回る陰陽玉と、その左右へ伸びる金線
                var orbImg = MD.Raw(r, MD.YinYang(a), Color.white, "richOrb"); Free(orbImg);
                var om = orbImg.rectTransform;
                om.anchorMin = om.anchorMax = new Vector2(0.5f, 1);
                om.sizeDelta = new Vector2(46, 46); om.anchoredPosition = new Vector2(0, 2);
                orbImg.gameObject.AddComponent<MDSpin>().Speed = 30f;
                foreach (float side in new[] { -1f, 1f })
                {
                    var line = MD.Raw(r, MD.HGrad, new Color(gold.r, gold.g, gold.b, 0.95f), "richLine"); Free(line);
                    // The left line's UVs are mirrored so the gradient runs the same way on both
                    // sides.
                    if (side < 0) line.uvRect = new Rect(1, 0, -1, 1);
                    var lm = line.rectTransform;
                    lm.anchorMin = lm.anchorMax = new Vector2(0.5f, 1);
                    // Each line's pivot sits at its inner end and is offset 30 from centre. The
                    // lines start just past the 46-wide orb and reach 190 outward.
                    lm.pivot = new Vector2(side < 0 ? 1 : 0, 0.5f);
                    lm.sizeDelta = new Vector2(190, 3); lm.anchoredPosition = new Vector2(side * 30, 2);
                }
            }
            // The entry animation runs only when pop is set.
            if (pop) MenuDeco.Enter(box, 0f, 0.88f, 0.2f);
        }
    }
}
