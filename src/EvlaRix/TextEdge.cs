/*
 * Declares an empty TextEdge component and SmoothOutline, a mesh effect that outlines a graphic.
 * It draws shifted, recoloured copies of the graphic's triangles beneath the original. Set and
 * SetLayers replace the list of (colour, distance) layers and mark the vertices dirty so
 * ModifyMesh runs again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public class TextEdge : MonoBehaviour { }

    /// <summary>
    /// 滑らかな縁取り。頂点を 8 方向（頂点が多いときは 4 方向）にずらした複製を
    /// 縁色で元の文字の下に重ねて描く
    /// </summary>
    public class SmoothOutline : BaseMeshEffect
    {
        public readonly List<(Color, float)> Layers = new List<(Color, float)>();

        public void Set(Color c, float d) { Layers.Clear(); Layers.Add((c, d)); Dirty(); }
        public void SetLayers(IEnumerable<(Color, float)> ls) { Layers.Clear(); Layers.AddRange(ls); Dirty(); }
        private void Dirty() { if (graphic != null) graphic.SetVerticesDirty(); }

        /// <summary>
        /// Static buffers shared by every instance, cleared at the start of each rebuild.
        /// </summary>
        private static readonly List<UIVertex> src = new List<UIVertex>();
        private static readonly List<UIVertex> dst = new List<UIVertex>();
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || Layers.Count == 0) return;
            src.Clear(); vh.GetUIVertexStream(src);
            int n = src.Count;
            if (n == 0) return;
            // The output holds n×(dirs×layers+1) vertices and must stay under 60000. With n=6000
            // and one layer, 8 directions give 54000 and are used. With n=7000, 8 directions give
            // 63000, so it falls back to 4 (35000). If even 4 is too many, no outline is drawn.
            int dirs = n * (8 * Layers.Count + 1) < 60000 ? 8 : n * (4 * Layers.Count + 1) < 60000 ? 4 : 0;
            if (dirs == 0) return;
            dst.Clear();
            foreach (var (base_, d) in Layers)
            {
                // Layers with distance 0 or less are skipped but still count toward the budget
                // above.
                if (d <= 0) continue;
                for (int dd = 0; dd < dirs; dd++)
                {
                    // The four-direction set is rotated 45°, so its copies go to the diagonals.
                    float ang = dd * Mathf.PI * 2f / dirs + (dirs == 4 ? Mathf.PI / 4f : 0f);
                    var off = new Vector3(Mathf.Cos(ang) * d, Mathf.Sin(ang) * d, 0f);
                    for (int i = 0; i < n; i++)
                    {
                        var v = src[i];
                        v.position += off;
                        var c = base_;
                        // The source vertex alpha is kept, so faded text also fades its outline.
                        c.a *= v.color.a / 255f;
                        v.color = c;
                        dst.Add(v);
                    }
                }
            }
            // The originals are appended last, so they draw on top of every outline copy.
            dst.AddRange(src);
            vh.Clear();
            vh.AddUIVertexTriangleStream(dst);
        }
    }
}
