/*
 * A camera image effect, driven by TimeStop through Amount, Radius, Invert and Center. When both
 * Amount and Invert are near zero, the frame is copied through unchanged. Otherwise a material
 * made once from the shader in Resources receives these values plus the aspect ratio and is
 * applied in the Blit.
 */
using UnityEngine;

namespace EvlaRix
{
    public class TimeStopScreen : MonoBehaviour
    {
        public float Amount;
        public float Radius;
        public float Invert;
        public Vector2 Center = new Vector2(0.5f, 0.5f);
        Material mat;

        void OnRenderImage(RenderTexture src,
RenderTexture dst)
        {
            if (Amount <= 0.001f && Invert <= 0.001f)
            {
                Graphics.Blit(src,
dst);
                return;
            }
            if (mat == null)
            {
                Shader sh = Resources.Load<Shader>("Shaders/TimeStopScreen");
                // When the shader is missing the frame passes through unchanged, and loading is
                // tried again on the next frame.
                if (sh == null)
                {
                    Graphics.Blit(src,
dst);
                    return;
                }
                mat = new Material(sh);
            }
            mat.SetVector("_Center",
new Vector4(Center.x,
Center.y,
0f,
0f));
            mat.SetFloat("_Radius",
Radius);
            mat.SetFloat("_Amount",
Amount);
            mat.SetFloat("_Invert",
Invert);
            // Max(1, height) prevents a division by zero for a texture of zero height.
            mat.SetFloat("_Aspect",
(float)src.width / Mathf.Max(1,
src.height));
            Graphics.Blit(src,
dst,
mat);
        }
    }
}
