using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 対戦の卓の隅に立つ、プレイヤーのキャラクター。枠の中に立ち絵を出し、出来事に合わせて
    /// 表情を変え、跳ねたり揺れたりし、後ろの光（霊力の回復・チャージ・霊力の置き場）を灯す。
    /// </summary>
    public class AvatarView : MonoBehaviour
    {
        public SpeechBubble Bubble;   // このキャラクターの台詞を出す吹き出し
        public bool Pinch;            // 盾が残り少ない。何も見せていない間は困った顔
        public float Hot;             // 0〜1。カードが霊力の置き場（このアバター）の上にある間の光
        public bool WaistUp;          // 立ち絵の上半分だけを出す（Refresh で効く）

        string id;
        Color color;
        bool mirror;
        RectTransform body;
        RawImage face;
        Image glow;
        Expr baseExpr = Expr.Normal, cur = Expr.Normal;
        Expr? shown;                  // 今見せている表情。null なら baseExpr（ピンチなら Hurt）
        float until, from;            // 見せている間（Time.time）
        bool hop, shake, big;
        float auraAt = -99f; Color auraColor;
        float saberUntil = -99f; Color saberColor;

        /// <summary>
        /// parent の anchor の隅に size の大きさで作る。color は枠と光の色、mirror なら絵を左右に返す。
        /// </summary>
        public static AvatarView Create(RectTransform parent, string id, Vector2 anchor, Vector2 size, Color color, bool mirror)
        {
            var rt = U.Rect("avatar", parent);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.sizeDelta = size;
            var v = rt.gameObject.AddComponent<AvatarView>();
            v.id = id; v.color = color; v.mirror = mirror;
            // The glow sits behind the frame and spills 14 past it.
            v.glow = U.Panel(rt, new Color(color.r, color.g, color.b, 0f), "glow");
            v.glow.raycastTarget = false;
            U.Stretch(v.glow.rectTransform, -14, -14, -14, -14);
            var frame = U.Panel(rt, new Color(color.r * 0.25f, color.g * 0.25f, color.b * 0.25f, 0.85f), "frame");
            frame.raycastTarget = false;
            U.Stretch(frame.rectTransform, 0, 0, 0, 0);
            U.Outline(frame.gameObject, color, 2f);
            var mask = U.Rect("mask", rt);
            U.Stretch(mask, 3, 3, 3, 3);
            mask.gameObject.AddComponent<RectMask2D>();
            v.face = U.Rect("face", mask).gameObject.AddComponent<RawImage>();
            v.face.raycastTarget = false;
            v.body = v.face.rectTransform;
            v.Refresh();
            return v;
        }

        /// <summary>表情 e を secs 秒見せる。hop で跳ね、shake で揺れ、big なら大きく弾む。</summary>
        public void Show(Expr e, float secs, bool hop, bool shake, bool big = false)
        {
            shown = e; from = Time.time; until = Time.time + secs;
            this.hop = hop; this.shake = shake; this.big = big;
            SetFace(e);
        }

        /// <summary>表情 e のまま止める（次の Show か SetBase まで）。</summary>
        public void Hold(Expr e)
        {
            shown = e; from = Time.time; until = float.MaxValue;
            hop = shake = big = false;
            SetFace(e);
        }

        /// <summary>何も見せていない間の表情。</summary>
        public void SetBase(Expr e)
        {
            baseExpr = e;
            if (shown == null) SetFace(Idle);
        }

        /// <summary>後ろの光を c で一度灯し、0.9 秒で消す。</summary>
        public void Aura(Color c) { auraColor = c; auraAt = Time.time; }

        /// <summary>後ろの光を c で secs 秒、脈打たせる。</summary>
        public void Saber(Color c, float secs) { saberColor = c; saberUntil = Time.time + secs; }

        /// <summary>立ち絵を読み直して、枠の中に置き直す。</summary>
        public void Refresh()
        {
            var (tex, uv) = Avatars.Face(id, Avatars.Index(Avatars.Get(id), cur));
            // UV y runs upward, so the upper half starts at y + height / 2.
            if (WaistUp) uv = new Rect(uv.x, uv.y + uv.height * 0.5f, uv.width, uv.height * 0.5f);
            face.texture = tex;
            face.uvRect = uv;
            // Full height of the frame, width from the picture's ratio, standing on the bottom edge.
            float h = ((RectTransform)transform).sizeDelta.y;
            body.anchorMin = body.anchorMax = body.pivot = new Vector2(0.5f, 0f);
            body.sizeDelta = Avatars.Size(tex, uv, h);
            body.anchoredPosition = Vector2.zero;
            body.localScale = new Vector3(mirror ? -1f : 1f, 1f, 1f);
        }

        Expr Idle => Pinch && baseExpr == Expr.Normal ? Expr.Hurt : baseExpr;

        void SetFace(Expr e)
        {
            if (e == cur) return;
            cur = e;
            Refresh();
        }

        void Update()
        {
            float now = Time.time;
            if (shown != null && now >= until) { shown = null; hop = shake = big = false; }
            if (shown == null) SetFace(Idle);
            // Hop: one jump of 24 in the first 0.35 s. Shake: side to side, dying out over 0.5 s.
            // Big: the picture swells by 12% and settles over 0.4 s.
            float k = now - from;
            float y = hop && k < 0.35f ? Mathf.Sin(k / 0.35f * Mathf.PI) * 24f : 0f;
            float x = shake && k < 0.5f ? Mathf.Sin(k * 60f) * 10f * (1f - k / 0.5f) : 0f;
            float s = big && k < 0.4f ? 1f + 0.12f * Mathf.Sin(k / 0.4f * Mathf.PI) : 1f;
            body.anchoredPosition = new Vector2(x, y);
            body.localScale = new Vector3(mirror ? -s : s, s, 1f);
            // The glow takes the strongest of the aura flash, the saber pulse and Hot.
            float aura = Mathf.Clamp01(1f - (now - auraAt) / 0.9f) * 0.8f;
            float saber = now < saberUntil ? 0.45f + 0.3f * Mathf.Sin(now * 12f) : 0f;
            float hot = Mathf.Clamp01(Hot) * 0.6f;
            Color c = saber >= aura && saber >= hot ? saberColor : aura >= hot ? auraColor : color;
            glow.color = new Color(c.r, c.g, c.b, Mathf.Max(aura, Mathf.Max(saber, hot)));
        }
    }
}
