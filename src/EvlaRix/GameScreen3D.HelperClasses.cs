/*
 * Helper classes nested in GameScreen3D, each holding the state a callback needs so its methods
 * can be passed as Actions, predicates or sort keys. They draw corner ornaments, close confirm
 * popups, settle how a card is paid for, order element cards, find hand cards on screen and reuse
 * highlight images. Choices end by sending a Response with the picked GameAction to
 * screen.human.Answer. Closing a popup clears the overlay and marks the screen dirty for a
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class GameScreen3D : MonoBehaviour
    {
        /// <summary>金枠の四隅飾り（L字の棒2本＋宝玉）</summary>
        sealed partial class CornerDeco
        {
            /// <summary>
            /// at is a corner in anchor space, such as (0,0) for bottom-left. It is also used as
            /// the pivot, so both bars reach inward from that corner. rx and ry shift the whole
            /// ornament.
            /// </summary>
            internal void AddCorner(Vector2 at, float rx, float ry)
            {
                foreach (var (w, h) in new[] { (18f, 3f), (3f, 18f) })
                {
                    var bar = U.Panel(plate, gold, "corner");
                    bar.raycastTarget = false;
                    var rt = bar.rectTransform;
                    rt.anchorMin = rt.anchorMax = at;
                    rt.pivot = at;
                    rt.sizeDelta = new Vector2(w, h);
                    rt.anchoredPosition = new Vector2(rx, ry);
                }
                var gem = U.Panel(plate, Color.Lerp(gold, Color.white, SpotGap), "gem");
                gem.sprite = CardArt.Circle;
                gem.raycastTarget = false;
                var g = gem.rectTransform;
                g.anchorMin = g.anchorMax = at;
                g.pivot = new Vector2(0.5f, 0.5f);
                g.sizeDelta = new Vector2(8f, 8f);
                // The gem is nudged 1.5 units inward on both axes so it sits over the bars' joint.
                // For example, at=(1,0) gives (-1.5, 1.5) plus (rx, ry).
                g.anchoredPosition = new Vector2(at.x < 0.5f ? 1.5f : -1.5f, at.y < 0.5f ? 1.5f : -1.5f)
                    + new Vector2(rx, ry);
            }
        }

        /// <summary>確認ポップアップの閉じる／はい</summary>
        sealed class ConfirmScope
        {
            public GameScreen3D screen;
            public Action onYes;

            internal void Close()
            {
                screen.popupOpen = false;
                U.Clear(screen.overlay);
                screen.dirty = true;
            }

            internal void Yes()
            {
                // Close runs first, so anything onYes puts on the overlay, such as another popup,
                // is not wiped by the clear.
                Close();
                onYes();
            }
        }

        /// <summary>カード使用時の支払い方の選択（霊力・スペカ宣言・別手段）</summary>
        sealed class PlayChoice
        {
            public Card c;
            public GameScreen3D screen;
            public List<GameAction> bombs;
            public GameAction normal;
            public GameAction alt;

            internal bool IsPlayOfCard(GameAction a)
            {
                return a.Card == c && a.Kind == ActionKind.Play;
            }

            internal void Pick(GameAction a)
            {
                SFX.Play("decide", 0.8f, 1f);
                screen.human.Answer(new Response { Action = a });
            }

            /// <summary>
            /// With a single breaker it is used at once; otherwise the player is asked which
            /// breaker to rest.
            /// </summary>
            internal void DeclareBomb()
            {
                if (bombs.Count == 1)
                {
                    Pick(bombs[0]);
                    return;
                }
                screen.ShowChoice(c, "どのブレイカーでスペカ宣言しますか？", bombs.Select(BombOption).ToList());
            }

            internal (string, Action) BombOption(GameAction b)
            {
                var pick = new BombPick { choice = this, b = b };
                // b.Target is cast to Card for the label. Each option gets its own BombPick, so
                // its Action remembers which breaker it stands for.
                return (((Card)b.Target).DisplayName + "（休息状態にする）", new Action(pick.Run));
            }

            /// <summary>
            /// Collects up to three payment options and shows a chooser only when two or more
            /// exist. With exactly one, it picks without asking, checking normal first, then alt,
            /// then bombs. For example, with only normal available, Pick(normal) runs straight
            /// away.
            /// </summary>
            internal void ChoosePayment()
            {
                var opts = new List<(string, Action)>();
                if (normal != null)
                    opts.Add((string.Format("霊力で払う（コスト{0}）", screen.g.CostOf(screen.me, c)), new Action(PayNormal)));
                if (bombs.Count > 0)
                    opts.Add(("スペカ宣言する（タダで使う）", new Action(DeclareBomb)));
                if (alt != null)
                    opts.Add((alt.Label, new Action(PayAlt)));
                if (opts.Count > 1)
                {
                    screen.ShowChoice(c, "支払い方を選んでください", opts);
                    return;
                }
                if (normal != null)
                {
                    Pick(normal);
                    return;
                }
                if (alt != null)
                {
                    Pick(alt);
                    return;
                }
                DeclareBomb();
            }

            internal void PayNormal()
            {
                Pick(normal);
            }

            internal void PayAlt()
            {
                Pick(alt);
            }
        }

        /// <summary>
        /// Binds one breaker action so that Run can be passed as a parameterless Action.
        /// </summary>
        sealed class BombPick
        {
            public GameAction b;
            public PlayChoice choice;

            internal void Run()
            {
                choice.Pick(b);
            }
        }

        /// <summary>元素の並び順（化身は許可が無ければ末尾、多色は単色の後ろ）</summary>
        sealed class OrbOrder
        {
            public Player p;
            public bool masterOk;

            /// <summary>
            /// Unallowed master cards get 100 and sort last. Single colours use their OrbCivOrder
            /// index. Multi-colour cards use 10 + 5×first + second; for example, indices 1 and 3
            /// give 18, placing them after single colours. Pairs stay distinct only while
            /// OrbCivOrder has at most five entries.
            /// </summary>
            internal int KeyOf(Card m)
            {
                if ((m.InMasterZone || m == p.MasterCard) && !masterOk) return 100;
                if (m.Def.IsMulti)
                    return 10 + Array.IndexOf(OrbCivOrder, m.Def.Civ) * 5 + Array.IndexOf(OrbCivOrder, m.Def.Civ2.Value);
                return Array.IndexOf(OrbCivOrder, m.Def.Civ);
            }

            internal int KeyOfEntry((Card, int) x)
            {
                return KeyOf(x.Item1);
            }
        }

        /// <summary>手札のうち条件に合うカードの範囲</summary>
        sealed class HandLookup
        {
            public GameScreen3D screen;
            public int id;
            public int oid;

            /// <summary>
            /// Returns the union of world rects for active hand children that carry a CardRefUI and
            /// pass pick; a null pick accepts all. It returns null when there is no hand root or
            /// nothing matches.
            /// </summary>
            internal Rect? HandRect(Func<Card, bool> pick)
            {
                Rect? r = null;
                if (screen.handRoot == null) return null;
                foreach (Transform t in screen.handRoot)
                {
                    var cr = t.GetComponent<CardRefUI>();
                    if (cr == null || !t.gameObject.activeInHierarchy) continue;
                    if (pick == null || pick(cr.Card))
                        r = UnionRect(r, WorldRect((RectTransform)t));
                }
                return r;
            }

            internal bool MatchesId(Card c)
            {
                return c.Def.Id == id;
            }

            internal bool MatchesIdAlt(Card c)
            {
                return c.Def.Id == id;
            }

            internal bool IsMasterWithId(Card c)
            {
                // Unlike MatchesId, this also requires the card to be in the master zone.
                return c.InMasterZone && c.Def.Id == id;
            }

            internal bool MatchesOtherId(Card c)
            {
                return c.Def.Id == oid;
            }
        }

        /// <summary>枠表示用イメージの使い回し</summary>
        sealed class SpotPool
        {
            public GameScreen3D screen;
            public List<float> xs;

            /// <summary>
            /// n is the caller's count of images used so far. When the pool runs out, a new panel
            /// is created under spotRoot. The method returns pool[n], activates it and advances n.
            /// col only colours newly created images; reused ones keep whatever colour they last
            /// had.
            /// </summary>
            internal Image Take(List<Image> pool, ref int n, string name, Color col)
            {
                if (n >= pool.Count)
                {
                    var img = U.Panel(screen.spotRoot, col, name);
                    img.raycastTarget = false;
                    pool.Add(img);
                }
                var e = pool[n++];
                e.gameObject.SetActive(true);
                return e;
            }
        }

        sealed class ColumnHit
        {
            public float cy;
            public int xi;
            public SpotPool pool;
            public Func<Rect, bool> test;

            internal bool HoldsCenter(Rect h)
            {
                // Tests the midpoint between column edges xs[xi] and xs[xi+1] at height cy; for
                // example, edges at 100 and 180 give x=140. xi+1 must be a valid index.
                return h.Contains(new Vector2((pool.xs[xi] + pool.xs[xi + 1]) / 2f, cy));
            }
        }
    }
}
