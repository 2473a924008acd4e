/*
 * Builds a texture holding only the ruby text of a card name, with its colour and transparency.
 * The ruby is rendered twice through RenderUIStaged, once over black and once over white. The two
 * readbacks are compared pixel by pixel on a worker thread to recover alpha and un-premultiplied
 * colour. Shared layout state (RubyMode, psdW, psdH) is switched only while the UI is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melranex;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvlaRix
{
    public static partial class CardArt
    {
        struct TextGenContext { public TextGenerator gen; public TextGenerationSettings set; public float ppu; }
        struct UnitRun { public List<(string key, char code, bool square)> units; }

        enum CharKind { Kanji, Hira, Kata, Alnum, Close, Open, Space, Other }

        struct ComposeState { public float Pw, Ph; public int Ruby; public Texture2D Last; }

        public enum LineKind { None, Auto, Static, Keyword, Flavor }

        // 名称のルビだけを黒地と白地に描き、差から色と不透明度を取り出したテクスチャを返す
        public static IEnumerator RubyLayerStaged(CardDef def, Action<Texture2D> done) {
            // && binds tighter than ||, so this exits when there is no custom data or when neither
            // the sub nor the main name has ruby; done is still called with null.
            if (def?.Custom == null || !Ruby.Has(def.Custom.Sub) && !Ruby.Has(def.Custom.Main)) {
                done(null);
                yield break;
            }
            FrameLayout L = IsAction(def) ? ActionLayoutOf(def) : def.Type == CardType.Evolution ? ExLayout : CharLayout;
            // BR rarity draws the name in white instead of the layout's name colour.
            bool br = CustomCards.LookRarity(def) == "BR";
            Texture2D onBlack = null, onWhite = null;

            Func<Transform, RectTransform> Layer(Color bg) {
                return parent => {
                    // Switches to ruby-only mode and the layout's PSD size for the FX/FY helpers;
                    // the finally block restores the defaults even if building throws.
                    RubyMode = 2;
                    try {
                        psdW = L.PW;
                        psdH = L.PH;
                        var root = U.Rect("rubylayer", parent);
                        root.sizeDelta = new Vector2(630f, 880f);
                        U.Stretch(U.Panel(root, bg, "bg").rectTransform, 0f, 0f, 0f, 0f);
                        RubyName(root, def, FX(L.Name.x), FY(L.Name.y), FX(L.Name.z) - FX(L.Name.x), FY(L.Name.w) - FY(L.Name.y),
                            br ? Color.white : L.NameColor);
                        return root;
                    } finally {
                        RubyMode = 0;
                        psdW = 960f;
                        psdH = 1340f;
                    }
                };
            }

            yield return RenderUIStaged(Layer(Color.black), W, H, t => onBlack = t);
            yield return RenderUIStaged(Layer(Color.white), W, H, t => onWhite = t);

            // If either render failed, the other texture is destroyed and null is reported.
            if (onBlack == null || onWhite == null) {
                if (onBlack != null) Object.Destroy(onBlack);
                if (onWhite != null) Object.Destroy(onWhite);
                done(null);
                yield break;
            }
            var bufs = TakeBufs();
            Color32[] pb = bufs[0], pw = bufs[1], px = bufs[2];
            onBlack.GetPixelData<Color32>(0).CopyTo(pb);
            onWhite.GetPixelData<Color32>(0).CopyTo(pw);
            Object.Destroy(onBlack);
            Object.Destroy(onWhite);
            yield return null;

            var task = Task.Run(() => {
                const float inv = 1f / 255f;
                for (int i = 0; i < pb.Length; i++) {
                    float r = pb[i].r * inv, g = pb[i].g * inv, b = pb[i].b * inv;
                    // Over black a pixel shows c·a and over white c·a + (1 − a), so the mean
                    // channel difference is 1 − a. For example, half-opaque red gives (0.5,0,0)
                    // and (1,0.5,0.5): each difference is 0.5, so a = 0.5 and r = 0.5/0.5 = 1.
                    float a = Mathf.Clamp01(1f - ((pw[i].r * inv - r) + (pw[i].g * inv - g) + (pw[i].b * inv - b)) / 3f);
                    // Alpha below about one 8-bit step becomes fully transparent, which also
                    // avoids dividing by a near-zero a.
                    px[i] = a > 0.004f
                        ? (Color32)new Color(Mathf.Clamp01(r / a), Mathf.Clamp01(g / a), Mathf.Clamp01(b / a), a)
                        : new Color32(0, 0, 0, 0);
                }
            });
            while (!task.IsCompleted) yield return null;
            // The buffers go back through GiveBufs on this failure path as well as after success.
            if (task.IsFaulted) {
                Debug.LogWarning(task.Exception);
                GiveBufs(bufs);
                done(null);
                yield break;
            }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            tex.SetPixelData(px, 0, 0);
            // Apply(true) builds the mip chain that trilinear filtering samples.
            tex.Apply(true);
            GiveBufs(bufs);
            done(tex);
        }
    }
}
