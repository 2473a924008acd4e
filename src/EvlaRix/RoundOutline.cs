using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>
    /// 丸い縁取り。UI.Outline は四隅の 4 方向にだけずらすが、これは半径 effectDistance の円周上
    /// 8 方向にずらした複製を effectColor で元の下に描くので、角が丸くなる。
    /// Outline を継ぐので GetComponent&lt;Outline&gt; でも見つかる。
    /// </summary>
    public class RoundOutline : Outline
    {
        /// <summary>Shared by every outline and reused between calls to avoid allocating.</summary>
        static readonly List<UIVertex> src = new List<UIVertex>();
        static readonly List<UIVertex> dst = new List<UIVertex>();

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            src.Clear(); vh.GetUIVertexStream(src);
            int n = src.Count;
            // 9 copies in all must stay under Unity's 65000 vertex limit for one mesh.
            if (n == 0 || n * 9 >= 65000) return;
            float rx = Mathf.Abs(effectDistance.x), ry = Mathf.Abs(effectDistance.y);
            dst.Clear();
            for (int d = 0; d < 8; d++)
            {
                float ang = d * Mathf.PI / 4f;
                var off = new Vector3(Mathf.Cos(ang) * rx, Mathf.Sin(ang) * ry, 0f);
                for (int i = 0; i < n; i++)
                {
                    var v = src[i];
                    v.position += off;
                    var c = effectColor;
                    // The glyph's alpha scales the outline's, so fading text fades its outline too.
                    c.a *= v.color.a / 255f;
                    v.color = c;
                    dst.Add(v);
                }
            }
            // The originals go last so they draw over every copy.
            dst.AddRange(src);
            vh.Clear();
            vh.AddUIVertexTriangleStream(dst);
        }
    }
}
