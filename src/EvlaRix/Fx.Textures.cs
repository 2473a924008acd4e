/*
 * Passes through shared effect textures from their holders, puts one on an object's MeshRenderer,
 * and gives the one-second pause between a door opening and closing.
 */
using System.Collections;
using UnityEngine;

namespace EvlaRix
{
    public static partial class Fx
    {
        // 板に貼る絵（SetTex に渡す）
        public static Texture Ring => MD.RingTex;
        public static Texture Soft => Assets3D.Soft;
        public static Texture Streak => MD.Streak;

        /// <summary>
        /// Needs a MeshRenderer on go.
        /// </summary>
        public static void SetTex(GameObject go, Texture tex) { Assets3D.SetTex(go.GetComponent<MeshRenderer>(), tex); }

        /// <summary>扉が開いてから閉じるまでの間。開いたまま 1 秒置く。</summary>
        public static IEnumerator NPA() { yield return new WaitForSeconds(1f); }
    }
}
