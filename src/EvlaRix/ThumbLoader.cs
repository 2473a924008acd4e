/*
 * Creates RawImage card thumbnails. Faces already cached are shown at once, while the others show
 * the card back and join a queue. Update works through that queue in order each frame for about 12
 * ms, swapping in the face texture and foil material.
 */
using Melranex;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>カードのサムネを貼る。キャッシュ済みの面はすぐ出し、そうでないものは裏面を出しておき、
    /// 毎フレーム少しずつ（12msまで）表面に差し替える。</summary>
    public class ThumbLoader : MonoBehaviour
    {
        readonly Queue<(RawImage img, CardDef def)> pending = new();

        public RawImage Make(Transform parent, CardDef def, float w, float h)
        {
            RawImage img = U.Rect("card", parent).gameObject.AddComponent<RawImage>();
            img.rectTransform.sizeDelta = new Vector2(w, h);
            if (Assets3D.FaceCached(def.Id)) { img.texture = Assets3D.CardFace(def); img.material = Assets3D.FoilUI(def); }
            else { img.texture = Assets3D.Back; pending.Enqueue((img, def)); }
            return img;
        }

        void Update()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Time is checked before each item, so one slow face load can run past 12 ms.
            while (pending.Count > 0 && sw.ElapsedMilliseconds < 12)
            {
                (RawImage img, CardDef def) = pending.Dequeue();
                // Unity's == null is true for destroyed objects, so thumbnails removed before
                // loading are skipped.
                if (img == null) continue;   // ページを変えて捨てられた
                img.texture = Assets3D.CardFace(def); img.material = Assets3D.FoilUI(def);
            }
        }
    }
}
