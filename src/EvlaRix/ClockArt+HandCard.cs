/*
 * Builds two clock icons as textures, and drives one card in a hand UI through per-frame easing. A
 * card can first play a three-phase draw flight, staggered by its index: gather to a stack above
 * the hand, hold there, then spread to BasePos. After that, Update eases position, rotation and
 * scale toward targets chosen by the hover and drag state. A shared Hold dictionary can hide a
 * card until a given time, and the static current field lets only one card take hover at a time.
 * Dragging creates a glow and a stretched line, which LateUpdate keeps layered under the card
 * until the drag ends.
 */
using System;
using System.Collections.Concurrent;
using Melranex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
/// <summary>
/// ClockArt.cs
/// 
/// HandCard 使用的時鐘 icon（靜止 / 暫停）。
/// 
/// HandCard.cs
/// HandCard 元件，用於控制手牌卡片的互動邏輯與動畫效果
/// 包含抽牌飛行動畫的 Fly 參數，以及相關靜態常數
/// </summary>
namespace EvlaRix {
    /// <summary>提供 HandCard 的時鐘圖示（無指針的刻度盤 / 有指針的時鐘）。</summary>
    public static class ClockArt {
        /// <summary>
        /// Both textures are built lazily on first access. The explicit != null check uses Unity's
        /// object comparison, so a destroyed texture reads as null and is rebuilt.
        /// </summary>
        static Texture2D face, stopped;
        public static Texture2D Face => face != null ? face : (face = Make(false));
        public static Texture2D Stopped => stopped != null ? stopped : (stopped = Make(true));

        /// <summary>
        /// Each pixel's alpha is the maximum of several shapes, and RGB is always white. The shapes
        /// are an outer rim at radius .94, a fainter inner ring at .86, minute and hour ticks, a
        /// centre dot, a faint disc, and optionally two hands.
        /// </summary>
        static Texture2D Make(bool hands) {
            const int s = 256;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[s * s];
            for (int y = 0; y < s; y++) {
                for (int x = 0; x < s; x++) {
                    // This maps the pixel centre to roughly [-1,1]: x=0 gives (0-128+.5)/128 ≈
                    // -0.996 and x=255 gives ≈ 0.996. The angle a is then measured clockwise from
                    // straight up and normalised to [0,1).
                    var d = new Vector2(x - s / 2f + .5f, y - s / 2f + .5f) / (s / 2f);
                    float r = d.magnitude, a = Mathf.Atan2(d.x, d.y) / (2 * Mathf.PI);
                    if (a < 0) a += 1f;
                    float v = 0f;
                    v = Mathf.Max(v, Mathf.Clamp01(1 - Mathf.Abs(r - .94f) / .025f));
                    v = Mathf.Max(v, Mathf.Clamp01(1 - Mathf.Abs(r - .86f) / .008f) * .6f);
                    // mi and ho are the position within a minute or hour sector. The tick
                    // thresholds give both tick kinds the same angular half-width: .06 of 1/60
                    // turn and .012 of 1/12 turn both equal .001 turn. Hour ticks are longer
                    // (.62–.84) and fully opaque.
                    float mi = a * 60 % 1, ho = a * 12 % 1;
                    if (r > .74f && r < .84f && (mi < .06f || mi > .94f)) v = Mathf.Max(v, .7f);
                    if (r > .62f && r < .84f && (ho < .012f || ho > .988f)) v = Mathf.Max(v, 1f);
                    v = Mathf.Max(v, Mathf.Clamp01(1 - r / .05f));
                    v = Mathf.Max(v, Mathf.Clamp01(.12f - r * .12f) * .8f);
                    if (hands) {
                        // (10+1/6)/12 puts the hour hand just past 10, and 2/12 puts the minute
                        // hand on 2, so the stopped icon reads 10:10.
                        v = Mathf.Max(v, Hand(d, (10f + 1f / 6f) / 12f, .50f, .035f));
                        v = Mathf.Max(v, Hand(d, 2f / 12f, .72f, .022f));
                    }
                    px[y * s + x] = new Color(1, 1, 1, v);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// u is the unit direction for a clockwise turn from up, matching the angle used in Make. t
        /// projects the pixel onto that direction, so the hand covers -.05 to len, leaving a small
        /// stub behind the centre. The 2D cross product gives the perpendicular distance, and alpha
        /// fades linearly to zero at distance w.
        /// </summary>
        public static float Hand(Vector2 d, float turn, float len, float w) {
            var u = new Vector2(Mathf.Sin(turn * Mathf.PI * 2), Mathf.Cos(turn * Mathf.PI * 2));
            float t = Vector2.Dot(d, u);
            if (t < -.05f || t > len) return 0;
            return Mathf.Clamp01(1 - Mathf.Abs(u.x * d.y - u.y * d.x) / w);
        }
    }

    /// <summary>HandCard：基礎手卡 UI 控制邏輯</summary>
    public class HandCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
        public Vector2 BasePos;
        public float BaseRot;
        public Melranex.Card Card;
        public ConcurrentDictionary<Melranex.Card, float> Hold;
        private CanvasGroup cg;
        private bool wasHidden;
        public bool Hovered, Dragging;
        public System.Action OnClickL, OnClickR, OnHover;          // OnHover：hover 開始那一刻
        public System.Func<bool> NoHover;        // 回傳 true → 這次不算 hover

        public System.Action<Vector2> OnDropAt;   // 放手時通知目標
        public System.Action<Vector2> OnDragAt;   // 拖曳中持續通知畫面位置（目標高亮）
        private RectTransform rt;
        private Vector2 dragPos;
        private float born;
        private bool flying;
        private Vector2 flyFrom;
        private float flyAt;
        private int flyIndex;
        private static HandCard current;
        private bool pointerOut;
        private bool wantHover;
        private GameObject glow;
        private RectTransform line;
        private Image lineImg;
        /// <summary>
        /// This is true while the card is more than 4 units (sqrMagnitude 16) from its rest or
        /// hover target, or its scale is more than .03 off. It is always false while dragging, and
        /// before Awake assigns rt.
        /// </summary>
        public bool Moving => rt != null && !Dragging && ((rt.anchoredPosition - (BasePos + (Hovered ? new Vector2(0, 70) : Vector2.zero))).sqrMagnitude > 16f || Mathf.Abs(rt.localScale.x - (Hovered ? 1.35f : 1f)) > .03f);
        /// <summary>
        /// Update compares born with Time.time and uses slower easing for the first .5 s.
        /// </summary>
        void Awake() { rt = (RectTransform)transform; born = Time.time; }

        /// <summary>剛從牌庫飛出到手牌的過場。</summary>
        public bool Flying => flying;
        public const float FlyGather = .32f;   // 飛到頂部的時間
        public const float FlyHold = .1f;
        public const float FlySpread = .34f; // 從頂部展開到手牌位置的時間
        /// <summary>
        /// This covers the gather and hold phases, while the card still sits in the stack above the
        /// hand.
        /// </summary>
        public bool Stacked => flying && Time.time - flyAt < FlyGather + FlyHold;
        /// <summary>
        /// If startAt lies in the future, t is negative and k becomes negative. Vector2.Lerp and
        /// Mathf.Lerp clamp k to 0, so the card waits at from at scale .35 until its turn.
        /// </summary>
        public void Fly(Vector2 from, int index, float startAt) {
            flyFrom = from;
            flyIndex = index;
            flyAt = startAt;            // 可指定起飛時間（用來讓一串牌間隔出去）
            flying = true;
            rt.anchoredPosition = from;
            rt.localScale = Vector3.one * .35f;
            rt.localRotation = Quaternion.Euler(0, 0, -6);
        }

        void Update() {
            if (flying && !Dragging) {
                float t = Time.time - flyAt;
                // Each index shifts the stack slot and its tilt. For example, index 2 gives top =
                // (10, BasePos.y+48) and topRot = -0.8°.
                Vector2 top = new Vector2(0, BasePos.y + 40f) + new Vector2(flyIndex * 5f, flyIndex * 4f);
                float topRot = -4f + flyIndex * 1.6f;
                if (t < FlyGather) {
                    // This is a cubic ease-out along a quadratic Bezier whose midpoint is raised
                    // 120 units, so the card travels in an arc. For example, at t=.16,
                    // t/FlyGather=.5 and k=1-.125=.875.
                    float k = 1 - Mathf.Pow(1 - t / FlyGather, 3);     // 由下往上飛、旋轉、放大
                    var mid = (flyFrom + top) * .5f + new Vector2(0, 120);
                    rt.anchoredPosition = Vector2.Lerp(Vector2.Lerp(flyFrom, mid, k), Vector2.Lerp(mid, top, k), k);
                    rt.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(-6f, topRot, k));
                    rt.localScale = Vector3.one * Mathf.Lerp(.35f, 1.08f, k);
                    return;     // 飛行中不套用 hover/drag 動畫
                } else if (t < FlyGather + FlyHold) {
                    rt.anchoredPosition = top;                          // 頂部收攏：一個個堆在一起
                    rt.localRotation = Quaternion.Euler(0, 0, topRot);
                    rt.localScale = Vector3.one * 1.08f;
                    return;
                } else {
                    // Spreading is delayed by .03 s per index, and s<=0 keeps k at 0 so the card
                    // stays on the stack. For example, index 3 starts spreading at .42+.09=.51 s
                    // and lands at .85 s.
                    float s = (t - FlyGather - FlyHold - flyIndex * .03f) / FlySpread, k = s <= 0 ? 0 : 1 - Mathf.Pow(1 - s, 3);
                    if (s < 1) {
                        rt.anchoredPosition = Vector2.Lerp(top, BasePos, k);    // 慢慢展開到手牌位置
                        rt.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(topRot, BaseRot, k));
                        rt.localScale = Vector3.one * Mathf.Lerp(1.08f, 1f, k);
                        return;
                    } else {
                        flying = false;                                 // 完成，交給正常動畫
                        // Setting born one second back skips the slow first-half-second easing, so
                        // the handoff uses the fast rate of 16.
                        born = Time.time - 1;                           // 直接用原本動畫時間參數
                    }
                }
            }
            // While Time.time is before the card's Hold value, the card is transparent and parked
            // at (0,40). It also returns early, so no hover or easing logic runs. When the hold
            // ends, the entry is removed and the card snaps to BasePos at 1.12 scale, then eases
            // down to 1.
            if (Hold != null && Card != null) {
                if (cg == null) { cg = gameObject.GetComponent<CanvasGroup>(); if (cg == null) cg = gameObject.AddComponent<CanvasGroup>(); }
                bool h = Hold.TryGetValue(Card, out var until) && Time.time < until;
                cg.alpha = h ? 0 : 1;               // 保留期間隱藏
                if (h) { wasHidden = true; rt.anchoredPosition = new Vector2(0, 40f); rt.localScale = Vector3.one * .9f; return; }
                if (wasHidden) {                     // 保留期剛結束 → 從牌庫起飛
                    wasHidden = false;
                    Hold.TryRemove(Card, out _);
                    rt.anchoredPosition = BasePos;
                    rt.localScale = Vector3.one * 1.12f;    // 起飛點放大，降落時平滑收斂
                    rt.localRotation = Quaternion.Euler(0, 0, BaseRot);
                }
            }
            // Hover is dropped only after a PointerExit, and only once the mouse has also left the
            // extended hover zone.
            if (Hovered && !Dragging && pointerOut && !InHoverZone()) { Hovered = false; if (current == this) current = null; }
            // NoHover 成立時讓目前的 hover 也退掉，
            // 不然牌飛走後，滑鼠留在原位就又把它彈進 hover
            bool noHover = NoHover?.Invoke() == true;
            if (noHover && Hovered && !Dragging) { Hovered = false; if (current == this) current = null; }
            // Enter 可能在 NoHover 設定之後才觸發
            // → 在 Update 驗證：滑鼠若仍在舊 hover 範圍，要讓目前這張牌接管 hover
            if (!noHover && wantHover && !Hovered && !Dragging && (current == null || current == this || !current.Hovered)) {
                current = this;
                Hovered = true;
                transform.SetAsLastSibling();       // 讓 hover 的牌浮在上層
                OnHover?.Invoke();
            }
            // The targets are as follows: resting at BasePos; hovered raised 70, upright and at
            // scale 1.35; dragging at the pointer at scale .75. Position uses a lerp factor of 1
            // while dragging, so it snaps straight to the pointer.
            var tPos = Dragging ? dragPos : BasePos + (Hovered ? new Vector2(0, 70) : Vector2.zero);
            float tRot = (Dragging || Hovered) ? 0 : BaseRot;
            float tScale = Dragging ? 0.75f : (Hovered ? 1.35f : 1f);
            // 剛發牌時慢慢飛出來
            float ease = 1 - Mathf.Exp(-Time.deltaTime * (Time.time - born < .5f ? 7 : 16));
            rt.anchoredPosition = Vector2.Lerp(rt.anchoredPosition, tPos, Dragging ? 1 : ease);
            rt.localRotation = Quaternion.Slerp(rt.localRotation, Quaternion.Euler(0, 0, tRot), ease);
            rt.localScale = Vector3.Lerp(rt.localScale, Vector3.one * tScale, ease);
        }

        // 滑鼠移到手牌範圍外其實不會送掉 PointerExit（指標被按著），
        // 用「是否還在 hover 區內」補抓
        public void OnPointerEnter(PointerEventData e) { pointerOut = false; wantHover = true; }
        public void OnPointerExit(PointerEventData e) { pointerOut = true; wantHover = false; }
        /// <summary>
        /// The zone is the card's width centred on BasePos.x. It runs from 4 units below BasePos.y
        /// up to the raised hover top plus the scaled card height. The null camera is the Screen
        /// Space Overlay form of the conversion.
        /// </summary>
        bool InHoverZone() {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)rt.parent, Input.mousePosition, null, out var p)) return false;
            float half = rt.sizeDelta.x * .5f;
            float top = BasePos.y + 70f + rt.sizeDelta.y * rt.localScale.y;
            return Mathf.Abs(p.x - BasePos.x) <= half && p.y >= BasePos.y - 4f && p.y <= top;
        }
        /// <summary>點擊：左鍵 / 右鍵（拖曳中不算）。</summary>
        public void OnPointerClick(PointerEventData e) {
            // Clicks that end a drag are ignored.
            if (e.dragging) return;
            if (Plat.IsLeft(e)) OnClickL?.Invoke();
            else if (Plat.IsRight(e)) OnClickR?.Invoke();
        }

        public void OnBeginDrag(PointerEventData e) {
            Dragging = true;
            transform.SetAsLastSibling();
            SetLocal(e.position);
            // 拖曳線向量效果
            glow = DragGlow.Create((RectTransform)transform.parent, BasePos, BaseRot, rt.sizeDelta);
            glow.transform.SetSiblingIndex(0);          // 光暈視覺效果
            lineImg = U.Panel(transform.parent, new Color(1f, .9f, .45f, .9f), "dragLine");
            lineImg.sprite = DragGlow.LineSprite;
            lineImg.raycastTarget = false;
            line = lineImg.rectTransform;
            line.anchorMin = line.anchorMax = new Vector2(.5f, 0);
            line.pivot = new Vector2(0, .5f);
            line.SetSiblingIndex(1);                    // 線在光暈之上、牌在線之上
        }

        /// <summary>
        /// The line runs from the top of the card's home slot to the top of the dragged card.
        /// Because its pivot is at the left middle, it grows from baseTop. For example, diff
        /// (0,100) gives length 100 and a 90° rotation, and its thickness pulses between 24 and 44.
        /// </summary>
        void LateUpdate() {
            if (line == null) return;
            // If dragging stopped without OnEndDrag removing the line, it is destroyed here.
            if (!Dragging) { Destroy(line.gameObject); line = null; return; }
            transform.SetAsLastSibling();
            int last = transform.parent.childCount - 1;
            line.SetSiblingIndex(last - 1);          // 暈在 line 下、line 在牌下（每幀順手維持）
            if (glow != null) glow.transform.SetSiblingIndex(last - 2);
            var baseTop = BasePos + new Vector2(0, rt.sizeDelta.y * .5f);
            var cardTop = rt.anchoredPosition + new Vector2(0, rt.sizeDelta.y * .5f * rt.localScale.y);
            var diff = cardTop - baseTop;
            line.anchoredPosition = baseTop;
            line.sizeDelta = new Vector2(diff.magnitude, 34f + 10f * Mathf.Sin(Time.time * 10f));
            line.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg);
            float pulse = .6f + .4f * Mathf.Sin(Time.time * 8f);
            lineImg.color = new Color(1f, .92f, .5f, .75f + .25f * pulse);
        }

        public void OnDrag(PointerEventData e) { SetLocal(e.position); OnDragAt?.Invoke(e.position); }

        public void OnEndDrag(PointerEventData e) {
            Dragging = false;
            Hovered = false;
            if(glow != null) 
                Destroy(glow);
            if(line != null) {
                Destroy(line.gameObject);
                line = null;
            }
            // OnDropAt is raised after hover is cleared and the glow and line are destroyed.
            OnDropAt?.Invoke(e.position);
        }
        /// <summary>
        /// This removes any glow or line still present if the card is destroyed in mid-drag.
        /// </summary>
        void OnDestroy() {
            if (glow != null) Destroy(glow);
            if (line != null) Destroy(line.gameObject);
        }

        /// <summary>
        /// This converts a screen point to parent-local coordinates, then subtracts the anchor
        /// point so dragPos is in anchoredPosition space.
        /// </summary>
        void SetLocal(Vector2 screen) {
            var parent = (RectTransform)rt.parent;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, null, out var p);
            // 轉成以手牌錨點為原點的座標
            var r = parent.rect;
            var anchor = new Vector2(r.xMin + rt.anchorMin.x * r.width, r.yMin + rt.anchorMin.y * r.height);
            // The pivot offset is scaled by .75, the drag scale, so the card's centre lands on the
            // pointer. For example, with pivot (.5,0) and height 200, the offset is -75, and the
            // 150-unit-tall scaled card is centred on the pointer.
            dragPos = p - anchor + new Vector2((rt.pivot.x - .5f) * rt.sizeDelta.x * .75f, (rt.pivot.y - .5f) * rt.sizeDelta.y * .75f);
        }
    }
}
