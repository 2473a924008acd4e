/*
 * Records the unscaled time of the latest touch start in a static field that other code reads for
 * long-press timing.
 */
using UnityEngine;

namespace EvlaRix
{
    /// <summary>
    /// 指がふれた時刻を覚えておき、ダイアログの閉じるボタンの長押しの見張りに使う。
    /// 指の触れ始めは、Unity が毎フレーム返してくれる指データから直接取る。
    /// </summary>
    public class TouchWatch : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until the first touch begins.
        /// </summary>
        public static float DownAt = -1;
        void Update()
        {
            for (int i = 0; i < Input.touchCount; i++)
                if (Input.GetTouch(i).phase == TouchPhase.Began) DownAt = Time.unscaledTime;
        }
    }
}
