using UnityEngine;

namespace EvlaRix
{
    public static partial class MD
    {
        /// <summary>ボタンの地の青（白い文字が読める濃さ）。</summary>
        public static readonly Color Blue = new Color(0.22f, 0.45f, 0.85f);

        /// <summary>
        /// 3 次の減速（ease-out cubic）。t は 0〜1 に収め、0 で 0、1 で 1。
        /// 例: 0.5 で 0.875。
        /// </summary>
        public static float EaseOutC01(float t)
        {
            float u = 1f - Mathf.Clamp01(t);
            return 1f - u * u * u;
        }

        /// <summary>大きさ w×h を 0 から EaseOutC01 で広げる。t = 1 で (w, h)。</summary>
        public static Vector2 EaseOutC(float w, float h, float t) => new Vector2(w, h) * EaseOutC01(t);

        /// <summary>絵の画素数をワールドの長さに（Unity の既定どおり 100 画素で 1）。</summary>
        public static float PxScale(float px) => px / 100f;
    }
}
