/*
 * Renders card images off-screen and manages the textures they use: per-card erase masks backed by
 * SecureImage files, BR foil and frame textures keyed by BRKey, and civilization frame textures
 * loaded from disk. UI built under a hidden canvas is drawn by a disabled orthographic camera into
 * a render texture and read back into a new Texture2D. The staged coroutines spread file reads,
 * pixel work and rendering over several frames. Because of that, each one re-checks the shared
 * dictionaries (eraseMasks, brFoils, multiFrames, frame dictionaries) after a yield before
 * storing, since another caller may have filled the entry meanwhile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Melranex;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace EvlaRix
{
    /// <summary>カード画像生成（カスタムカードの自動生成）。
    /// frames/frame_{文明}.png を敷いて重ねる。
    /// 無ければ従来の装飾背景。</summary>
    public static partial class CardArt
    {
        /// <summary>
        /// Builds two 960x1340 mipmapped textures and stores the foil in brFoils and the frame in
        /// brFrames under the same key, returning the frame. Both px and foil must hold 960*1340 =
        /// 1,286,400 colours so that SetPixels fills mip 0, and Apply(true) then regenerates the
        /// lower mips.
        /// </summary>
        private static Texture2D BRFrameStore(string key, Color[] px, Color[] foil)
        {
            var frame = new Texture2D(960, 1340, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            frame.SetPixels(px);
            frame.Apply(true);
            var shine = new Texture2D(960, 1340, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            shine.SetPixels(foil);
            shine.Apply(true);
            brFoils[key] = shine;
            return brFrames[key] = frame;
        }

        /// <summary>
        /// Picks c1 or c2 for a point (dx, dy) measured from the centre of a yin-yang of radius r.
        /// Dots of radius 0.12r at (0, ±r/2) are tested first, then the half-size discs, then the
        /// left/right split. With r=100: (0,-50) has distLow 0 &lt; 12 and gives c2; (0,-30) has
        /// distLow 20 &lt; 50 and gives c1; (30,0) has both distances at 58.3, so dx &gt; 0 gives
        /// c1.
        /// </summary>
        internal static Color YinYangCol(float dx, float dy, float r, Color c1, Color c2)
        {
            float half = r / 2f;
            float dot = r * 0.12f;
            float distLow = new Vector2(dx, dy + half).magnitude;
            float distHigh = new Vector2(dx, dy - half).magnitude;
            if (distLow < dot) return c2;
            if (distHigh < dot) return c1;
            if (distLow < half) return c1;
            if (distHigh < half) return c2;
            return dx > 0f ? c1 : c2;
        }

        /// <summary>
        /// Composites src over dst with straight (non-premultiplied) alpha and divides the colour
        /// by the result alpha. For example, src (1,0,0,0.5) over opaque blue gives alpha 1 and
        /// colour (0.5,0,0.5). A result alpha near zero returns transparent black instead of
        /// dividing by almost nothing.
        /// </summary>
        private static Color Over(Color dst, Color src)
        {
            float alpha = src.a + dst.a * (1f - src.a);
            if (alpha <= 1e-05f) return new Color(0f, 0f, 0f, 0f);
            return new Color(
                (src.r * src.a + dst.r * dst.a * (1f - src.a)) / alpha,
                (src.g * src.a + dst.g * dst.a * (1f - src.a)) / alpha,
                (src.b * src.a + dst.b * dst.a * (1f - src.a)) / alpha,
                alpha);
        }

        /// <summary>
        /// Non-BR cards get null. The lookup order is the memory cache, then the FaceCache file
        /// "brfoil_"+key, then a full build through BRFrameFor. After the build, brFoils is checked
        /// again, and a foil found there is saved to FaceCache so later loads take the file path.
        /// </summary>
        public static Texture2D BRFoilFor(CardDef def)
        {
            if (def == null || CustomCards.LookRarity(def) != "BR") return null;
            string key = BRKey(def);
            Texture2D foil;
            if (brFoils.TryGetValue(key, out foil) && foil != null) return foil;
            Texture2D cached = FaceCache.LoadNamed("brfoil_" + key);
            if (cached != null) return brFoils[key] = cached;
            if (BRFrameFor(def) == null) return null;
            if (brFoils.TryGetValue(key, out foil) && foil != null)
            {
                FaceCache.SaveNamed("brfoil_" + key, foil);
                return foil;
            }
            return null;
        }

        public static string EraseDir => Path.Combine(CardsDir, "erase");

        /// <summary>
        /// A null result means no erase file exists for the id, and EraseMask, EraseMaskStaged and
        /// EraseReady all treat it that way.
        /// </summary>
        public static string ErasePath(int id) => SecureImage.Find(EraseDir, id.ToString());

        /// <summary>
        /// A cached mask is returned first. Otherwise the mask is decoded from its file, or, with
        /// create, made as a blank EraseW x EraseH mask whose all-default colours are fully
        /// transparent. Without a file or create the result is null. A newly created mask exists
        /// only in memory until SaveErase writes it.
        /// </summary>
        public static Texture2D EraseMask(int id, bool create = false)
        {
            Texture2D mask;
            if (eraseMasks.TryGetValue(id, out mask) && mask != null) return mask;
            string path = ErasePath(id);
            if (path != null)
            {
                // LoadImage replaces the 2x2 placeholder size with the image's own size.
                mask = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                mask.LoadImage(SecureImage.Read(path));
            }
            else if (create)
            {
                mask = new Texture2D(EraseW, EraseH, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                mask.SetPixels(new Color[EraseW * EraseH]);
                mask.Apply();
            }
            else
            {
                return null;
            }
            return eraseMasks[id] = mask;
        }

        /// <summary>
        /// Writes only a mask already in eraseMasks; ids with nothing loaded are silently skipped.
        /// </summary>
        public static void SaveErase(int id)
        {
            Texture2D mask;
            if (!eraseMasks.TryGetValue(id, out mask) || mask == null) return;
            SecureImage.Write(Path.Combine(EraseDir, id.ToString() + ".sbi"), mask.EncodeToPNG());
        }

        /// <summary>
        /// Drops the in-memory mask but keeps the file, so the next EraseMask call reloads it from
        /// disk.
        /// </summary>
        public static void ForgetErase(int id)
        {
            Texture2D mask;
            if (eraseMasks.TryGetValue(id, out mask) && mask != null) Object.Destroy(mask);
            eraseMasks.Remove(id);
        }

        /// <summary>
        /// Unlike ForgetErase, also deletes the file, so the card ends up with no mask at all.
        /// </summary>
        public static void ClearErase(int id)
        {
            Texture2D mask;
            if (eraseMasks.TryGetValue(id, out mask) && mask != null) Object.Destroy(mask);
            eraseMasks.Remove(id);
            SecureImage.Delete(EraseDir, id.ToString());
        }

        /// <summary>
        /// Loads the shader on every call and returns a new Material each time; when the shader
        /// resource is absent the result is null and callers must cope with that.
        /// </summary>
        private static Material EraseMaterial(Texture2D mask)
        {
            Shader shader = Resources.Load<Shader>("Shaders/UIErase");
            if (shader == null) return null;
            var mat = new Material(shader);
            mat.SetTexture("_EraseTex", mask);
            return mat;
        }

        /// <summary>
        /// Renders synchronously, and the texture is destroyed right after encoding because only
        /// the PNG bytes are kept. Invalidate(def.Id) runs after the write.
        /// </summary>
        public static void Render(CardDef def, ArtSettings s, Texture2D illust, string path)
        {
            Texture2D tex = RenderTexture2D(def, s, illust);
            SecureImage.Write(path, tex.EncodeToPNG());
            Object.Destroy(tex);
            Invalidate(def.Id);
        }

        /// <summary>
        /// Returns null when the file is absent from the streaming bg folder; the texture is
        /// otherwise configured for clamped trilinear sampling with anisotropy 16.
        /// </summary>
        public static Texture2D LoadBgImage(string file, bool mip = true)
        {
            string path = Path.Combine(Plat.StreamingDir, "bg", file);
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mip);
            tex.LoadImage(File.ReadAllBytes(path));
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 16;
            tex.mipMapBias = 0f;
            return tex;
        }

        public static Texture2D RenderBack()
        {
            // Draws a 630x880 back: a dark base, a gradient inset by 18, four 4-unit gold bars
            // forming a border 40 in from the edges, and a gold ring with a dark disc 15 smaller
            // on each side, under two title lines.
            return RenderUI(parent =>
            {
                RectTransform back = U.Rect("back", parent);
                back.sizeDelta = new Vector2(630f, 880f);
                var dark = new Color(0.07f, 0.05f, 0.1f);
                var gold = new Color(0.93f, 0.8f, 0.42f);
                P(back, dark, 0f, 0f, 630f, 880f, "b");
                GradP(back, new Color(0.12f, 0.2f, 0.5f), 18f, 18f, 594f, 844f);
                P(back, gold, 40f, 40f, 550f, 4f, "p");
                P(back, gold, 40f, 836f, 550f, 4f, "p");
                P(back, gold, 40f, 40f, 4f, 800f, "p");
                P(back, gold, 586f, 40f, 4f, 800f, "p");
                P(back, new Color(gold.r, gold.g, gold.b, 0.85f), 125f, 250f, 380f, 380f, "ring").sprite = Circle;
                P(back, new Color(0.08f, 0.12f, 0.32f), 140f, 265f, 350f, 350f, "in").sprite = Circle;
                Text title = T(back, "幻想", 150, new Color(1f, 0.88f, 0.55f), 0f, 320f, 630f, 200f, TextAnchor.MiddleCenter, Mincho, false, 10);
                title.fontStyle = FontStyle.Bold;
                U.OutlineClassic(title.gameObject, new Color(0.2f, 0.05f, 0.1f), 4f);
                T(back, "MELRANEX MASTERS", 40, new Color(1f, 0.9f, 0.7f, 0.9f), 0f, 530f, 630f, 60f, TextAnchor.MiddleCenter, Mincho, false, 10);
                return back;
            }, W, H);
        }

        public static void DeleteCardImage(int id)
        {
            SecureImage.Delete(CardsDir, id.ToString());
            Invalidate(id);
        }

        public static string MobileImportDir => Path.Combine(Application.persistentDataPath, "取り込み");

        public static string PickCancelText => "キャンセルしました";

        /// <summary>
        /// Runs on a worker thread and returns the chosen image path, or null on cancel (empty
        /// output) or on any exception.
        /// </summary>
        public static Task<string> PickFileAsync()
        {
            return Task.Run<string>(() =>
            {
                try
                {
                    // PowerShell needs -STA for the WinForms dialog; the topmost owner form keeps
                    // the dialog above other windows, and the path is written to stdout as UTF-8.
                    string script = "Add-Type -AssemblyName System.Windows.Forms;[Console]::OutputEncoding=[Text.Encoding]::UTF8;$f=New-Object System.Windows.Forms.Form -Property @{TopMost=$true};$d=New-Object System.Windows.Forms.OpenFileDialog;$d.Filter='Image files|*.png;*.jpg;*.jpeg';if($d.ShowDialog($f) -eq 'OK'){Write-Output $d.FileName}";
                    // Inner double quotes are backslash-escaped to survive the outer quoting of
                    // -Command; the script as written uses only single quotes.
                    var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -STA -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = Encoding.UTF8
                    };
                    using (Process proc = Process.Start(psi))
                    {
                        // Standard output is read to the end before WaitForExit, so a filled pipe
                        // cannot stall the child process.
                        string output = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                        // Strips the trailing newline and a leading byte-order mark that the UTF-8
                        // output can start with.
                        output = output.Trim().TrimStart('\uFEFF');
                        return string.IsNullOrEmpty(output) ? null : output;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Creates the folder first so Explorer always has something to open; the path is quoted to
        /// allow spaces.
        /// </summary>
        public static void OpenFolder(string dir)
        {
            Directory.CreateDirectory(dir);
            string full = Path.GetFullPath(dir).Replace('/', '\\');
            // Under AutoTest the normalised path is only recorded in LastOpenedFolder and no
            // window is opened.
            if (App.I != null && App.I.AutoTest)
            {
                LastOpenedFolder = full;
                return;
            }
            Process.Start("explorer.exe", "\"" + full + "\"");
        }

        public static IEnumerator RenderUIStaged(Func<Transform, RectTransform> build, int w, int h, Action<Texture2D> done)
        {
            // Adapts a one-shot builder to the step form: One runs the build and hands its result
            // to the card setter in a single MoveNext.
            return RenderUIStagedSteps((p, d) => One(() => d(build(p))), w, h, done);
        }

        /// <summary>
        /// Runs the action on the first MoveNext and then reports no more steps.
        /// </summary>
        private static IEnumerator One(Action action)
        {
            action();
            yield break;
        }

        /// <summary>
        /// Renders UI produced step by step and calls done with a new texture, or with null on
        /// failure or if the canvas or camera is destroyed while waiting. done is called on every
        /// path. The camera sits far off at (10000,10000) and sees only Layer, clearing to
        /// transparent into a 4x MSAA target with a 24-bit depth buffer.
        /// </summary>
        public static IEnumerator RenderUIStagedSteps(Func<Transform, Action<RectTransform>, IEnumerator> buildSteps, int w, int h, Action<Texture2D> done)
        {
            var camGo = new GameObject("artcam");
            var cam = camGo.AddComponent<Camera>();
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = 1 << Layer;
            cam.orthographic = true;
            camGo.transform.position = new Vector3(10000f, 10000f, -100f);
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            cam.targetTexture = rt;
            var cgo = new GameObject("artcanvas");
            var canvas = cgo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = 10f;
            // The canvas is kept inactive across each frame wait and reactivated afterwards.
            cgo.SetActive(false);
            yield return null;
            if (cgo == null || camGo == null)
            {
                done(null);
                yield break;
            }
            cgo.SetActive(true);

            RectTransform card = null;
            IEnumerator steps = null;
            try
            {
                // Creating the iterator can throw; that leaves steps null and card null, which
                // leads to the cleanup branch below.
                steps = buildSteps(cgo.transform, r => card = r);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex);
            }
            // Each MoveNext runs one build step, and one frame passes between steps.
            while (steps != null)
            {
                bool more = false;
                bool failed = false;
                try
                {
                    more = steps.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(ex);
                    failed = true;
                }
                if (failed)
                {
                    // A failed step discards the card so that partially built UI is never
                    // rendered.
                    card = null;
                    break;
                }
                if (!more) break;
                cgo.SetActive(false);
                yield return null;
                if (cgo == null || camGo == null)
                {
                    done(null);
                    yield break;
                }
                cgo.SetActive(true);
            }

            if (card == null)
            {
                // Detaches the render texture before destroying it, removes the canvas
                // immediately, then the camera, and reports null.
                cam.targetTexture = null;
                Object.Destroy(rt);
                Object.DestroyImmediate(cgo);
                Object.Destroy(camGo);
                done(null);
                yield break;
            }

            foreach (Text text in cgo.GetComponentsInChildren<Text>(true))
            {
                // Text using U.Font is switched to U.Legacy when one exists, before anything is
                // drawn.
                if (text.font == U.Font && U.Legacy != null) text.font = U.Legacy;
            }
            // Centres the card in the canvas whatever anchors the builder left on it.
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
            card.anchoredPosition = Vector2.zero;
            // Every object, including inactive ones, goes onto Layer; anything left elsewhere
            // would be outside the camera's culling mask.
            foreach (Transform tr in cgo.GetComponentsInChildren<Transform>(true))
            {
                tr.gameObject.layer = Layer;
            }
            cgo.SetActive(false);
            yield return null;
            if (cgo == null || camGo == null)
            {
                done(null);
                yield break;
            }
            cgo.SetActive(true);
            // The card is rendered twice, a frame apart, and only the second render is copied out.
            Canvas.ForceUpdateCanvases();
            cam.Render();
            yield return null;
            if (cgo == null || camGo == null)
            {
                done(null);
                yield break;
            }
            Canvas.ForceUpdateCanvases();
            cam.Render();

            // Blits the anti-aliased target into a temporary without depth or MSAA; this plain
            // texture is the one read back.
            RenderTexture plain = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            Graphics.Blit(rt, plain);
            // Camera, canvas and MSAA target are freed before the readback, since only the
            // temporary is still needed.
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.DestroyImmediate(cgo);
            Object.Destroy(camGo);

            Texture2D outTex = null;
            // The asynchronous readback is used only when the platform supports it and neither
            // SyncReadback nor Staged.InRunAll is set; an error leaves outTex null so that the
            // synchronous path runs.
            if (SystemInfo.supportsAsyncGPUReadback && !SyncReadback && !Staged.InRunAll)
            {
                AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(plain, 0, TextureFormat.RGBA32, null);
                while (!req.done) yield return null;
                if (!req.hasError)
                {
                    outTex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                    // Copies the bytes into mip 0, and Apply(true) then builds the mip chain.
                    outTex.SetPixelData(req.GetData<byte>(0), 0, 0);
                    outTex.Apply(true);
                }
            }
            if (outTex == null)
            {
                // ReadPixels reads from the active render texture, so that texture is swapped in
                // and the previous one restored.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = plain;
                outTex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                outTex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                outTex.Apply(true);
                RenderTexture.active = prev;
            }
            // The temporary is released on both paths; the returned texture is new and belongs to
            // whoever receives it in done.
            RenderTexture.ReleaseTemporary(plain);
            outTex.filterMode = FilterMode.Trilinear;
            outTex.anisoLevel = 4;
            done(outTex);
        }

        /// <summary>
        /// Lends the single shared set of three W*H Color32 arrays when it is free. While it is
        /// busy, each call allocates a fresh set that is not kept. The first call with no shared
        /// set stores its new set as the shared one and marks it busy.
        /// </summary>
        private static Color32[][] TakeBufs()
        {
            if (!bufBusy && bufSet != null)
            {
                bufBusy = true;
                return bufSet;
            }
            var bufs = new Color32[][] { new Color32[W * H], new Color32[W * H], new Color32[W * H] };
            if (!bufBusy && bufSet == null)
            {
                bufSet = bufs;
                bufBusy = true;
            }
            return bufs;
        }

        /// <summary>
        /// Only returning the shared set clears bufBusy; other sets are simply dropped.
        /// </summary>
        private static void GiveBufs(Color32[][] bufs)
        {
            if (bufs == bufSet) bufBusy = false;
        }

        /// <summary>
        /// Reads the file on a worker thread and decodes it on the main thread. It exits early when
        /// the mask is already cached or no file exists.
        /// </summary>
        public static IEnumerator EraseMaskStaged(int id)
        {
            if (eraseMasks.ContainsKey(id)) yield break;
            string path = ErasePath(id);
            if (path == null) yield break;
            Task<byte[]> read = Task.Run<byte[]>(() => SecureImage.Read(path));
            while (!read.IsCompleted) yield return null;
            // Re-checked after the wait because EraseMask or another coroutine may have cached the
            // mask meanwhile.
            if (eraseMasks.ContainsKey(id)) yield break;
            if (read.IsFaulted || read.Result == null)
            {
                // On a failed or empty read, falls back to the synchronous EraseMask, which reads
                // the file again on this thread.
                EraseMask(id, false);
                yield break;
            }
            var mask = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            mask.LoadImage(read.Result);
            eraseMasks[id] = mask;
        }

        /// <summary>
        /// True when no staged load is pending: the mask is cached or there is no file to load.
        /// </summary>
        public static bool EraseReady(int id)
        {
            return eraseMasks.ContainsKey(id) || ErasePath(id) == null;
        }

        /// <summary>
        /// Like BRFoilFor but never builds a foil; false means that neither memory nor FaceCache
        /// had one. Non-BR cards count as done.
        /// </summary>
        public static bool BRFoilCachedOrLoad(CardDef def)
        {
            if (def == null || CustomCards.LookRarity(def) != "BR") return true;
            string key = BRKey(def);
            Texture2D foil;
            if (brFoils.TryGetValue(key, out foil) && foil != null) return true;
            Texture2D cached = FaceCache.LoadNamed("brfoil_" + key);
            if (cached != null)
            {
                brFoils[key] = cached;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A BR card is ready only when both its foil (keyed by BRKey) and its mask (keyed by card
        /// id) are present.
        /// </summary>
        public static bool BRReady(CardDef def)
        {
            if (def == null || CustomCards.LookRarity(def) != "BR") return true;
            Texture2D foil, mask;
            return brFoils.TryGetValue(BRKey(def), out foil) && foil != null
                && brMasks.TryGetValue(def.Id, out mask) && mask != null;
        }

        /// <summary>
        /// Snapshots the four static layout fields; LoadState restores exactly the same four.
        /// </summary>
        private static ComposeState SaveState()
        {
            return new ComposeState { Pw = psdW, Ph = psdH, Ruby = RubyMode, Last = lastFrame };
        }

        private static void LoadState(ComposeState state)
        {
            psdW = state.Pw;
            psdH = state.Ph;
            RubyMode = state.Ruby;
            lastFrame = state.Last;
        }

        /// <summary>
        /// Uses the first frame found: the action frame for action cards, then the ex frame for
        /// Evolution cards, then the character frame. With none, the card falls back to the
        /// unframed Compose in a single step.
        /// </summary>
        private static IEnumerator ComposeSteps(Transform parent, CardDef def, ArtSettings s, Texture2D illust, Texture2D ph, Action<RectTransform> done)
        {
            Texture2D actionFrame = IsAction(def) ? FrameFor(def, ActionFrameTex, "action") : null;
            if (actionFrame != null)
                return ComposeFramedSteps(parent, def, s, illust, ph, actionFrame, ActionLayoutOf(def), done);
            Texture2D exFrame = def.Type == CardType.Evolution ? FrameFor(def, ExFrameTex, "ex") : null;
            if (exFrame != null)
                return ComposeFramedSteps(parent, def, s, illust, ph, exFrame, ExLayout, done);
            Texture2D charFrame = FrameFor(def, FrameTex, "char");
            if (charFrame != null)
                return ComposeFramedSteps(parent, def, s, illust, ph, charFrame, CharLayout, done);
            return One(() => done(Compose(parent, def, s, illust, ph)));
        }

        /// <summary>
        /// A null result is stored too, so a missing file is remembered and not searched again. A
        /// texture loaded while another caller filled the entry is destroyed as a duplicate.
        /// </summary>
        private static IEnumerator PreloadFrame(Dictionary<Civ, Texture2D> dict, Civ c, string file, bool denser)
        {
            if (dict.ContainsKey(c)) yield break;
            Texture2D tex = null;
            yield return LoadFrameStaged(new[] { file }, denser, x => tex = x);
            if (dict.ContainsKey(c))
            {
                if (tex != null) Object.Destroy(tex);
                yield break;
            }
            dict[c] = tex;
        }

        /// <summary>
        /// For two-civilization cards the key is kind_civ_civ2. For civilizations A and B with kind
        /// "ex", the files tried are frame_ex_A_B.png and then frame_ex_B_A.png. Every kind except
        /// ex gets the text-box pass. Unlike PreloadFrame, a miss is not stored, so later calls
        /// search again.
        /// </summary>
        private static IEnumerator PreloadMulti(CardDef def, string kind)
        {
            if (!def.IsMulti) yield break;
            string key = string.Format("{0}_{1}_{2}", kind, def.Civ, def.Civ2.Value);
            Texture2D existing;
            if (multiFrames.TryGetValue(key, out existing) && existing != null) yield break;
            string prefix = kind == "ex" ? "frame_ex_" : kind == "action" ? "frame_action_" : "frame_";
            Texture2D tex = null;
            yield return LoadFrameStaged(new[]
            {
                string.Format("{0}{1}_{2}.png", prefix, def.Civ, def.Civ2.Value),
                string.Format("{0}{1}_{2}.png", prefix, def.Civ2.Value, def.Civ)
            }, prefix != "frame_ex_", x => tex = x);
            if (tex == null) yield break;
            if (multiFrames.TryGetValue(key, out existing) && existing != null)
            {
                Object.Destroy(tex);
                yield break;
            }
            multiFrames[key] = tex;
        }

        /// <summary>
        /// For each file name in turn, BaseDir/frames is tried before the streaming frames folder,
        /// and the first existing path wins. A miss or a failed read yields null.
        /// </summary>
        private static IEnumerator LoadFrameStaged(string[] files, bool denser, Action<Texture2D> done)
        {
            string path = null;
            foreach (string file in files)
            {
                foreach (string dir in new[] { Path.Combine(BaseDir, "frames"), Path.Combine(Plat.StreamingDir, "frames") })
                {
                    string candidate = Path.Combine(dir, file);
                    if (File.Exists(candidate))
                    {
                        path = candidate;
                        break;
                    }
                }
                if (path != null) break;
            }
            if (path == null)
            {
                done(null);
                yield break;
            }

            Task<byte[]> read = Task.Run<byte[]>(() => File.ReadAllBytes(path));
            while (!read.IsCompleted) yield return null;
            if (read.IsFaulted)
            {
                done(null);
                yield break;
            }

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(read.Result);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;

            if (denser)
            {
                // Pixel data starts at the bottom row, so the worker pass covers the bottom 36% of
                // the image. It acts on a copied array, leaving the texture untouched until the
                // pass succeeds.
                yield return null;
                int w = tex.width;
                int h = tex.height;
                var px = new Color32[w * h];
                tex.GetPixelData<Color32>(0).CopyTo(px);
                // 文字枠（半透明で明るい部分）だけ少し濃くする
                Task<bool> job = Task.Run<bool>(() =>
                {
                    int rows = Mathf.RoundToInt(h * 0.36f);
                    bool changed = false;
                    for (int y = 0; y < rows; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            Color32 col = px[i];
                            // Only half-transparent (alpha 100-215), bright pixels whose darkest
                            // channel is at least 180 are thickened.
                            if (col.a < 100 || col.a > 215) continue;
                            int min = Math.Min(col.r, Math.Min(col.g, col.b));
                            if (min < 180) continue;
                            // k rises from 0 at a minimum channel of 180 to 1 at 250. For alpha
                            // 150 and minimum 215, k is 0.5, and with TextBoxDenser at 0.4 alpha
                            // grows by round(105*0.4*0.5)=21, to 171.
                            float k = Mathf.Clamp01((min - 180) / 70f);
                            col.a = (byte)Math.Min(255, col.a + Mathf.RoundToInt((255 - col.a) * TextBoxDenser * k));
                            px[i] = col;
                            changed = true;
                        }
                    }
                    return changed;
                });
                while (!job.IsCompleted) yield return null;
                // The pixels are uploaded only if the job succeeded and changed something, with a
                // frame between the upload and the mip rebuild; a faulted job leaves the loaded
                // image as it was.
                if (!job.IsFaulted && job.Result)
                {
                    tex.SetPixelData(px, 0, 0);
                    yield return null;
                    tex.Apply(true);
                }
            }
            done(tex);
        }
    }
}
