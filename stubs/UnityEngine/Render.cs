// Stand-in of Unity's rendering side: Camera (real projection math, Render draws nothing), Shader, Material and
// MaterialPropertyBlock (keep their values), Mesh, MeshFilter, Renderer/MeshRenderer, LineRenderer, Light,
// ParticleSystem (its modules are views writing into the system), curves and gradients, colliders and
// Physics.RaycastAll (it hits the object the last typed click named), Graphics, GL, RenderSettings,
// QualitySettings, AsyncGPUReadback.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }
        public float aspect { get { var p = pixelRect; return p.height > 0 ? p.width / p.height : 1f; } }

        /// <summary>
        /// Draws nothing, so a camera's targetTexture is never filled, unlike Unity, where Render
        /// renders the camera's view at once.
        /// </summary>
        public void Render() { }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var t = transform;
            var l = Quaternion.Inverse(t.rotation) * (p - t.position);
            var pr = pixelRect;
            float nx, ny;
            if (orthographic) { nx = l.x / (orthographicSize * aspect); ny = l.y / orthographicSize; }
            else
            {
                float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
                nx = l.x * f / aspect / z; ny = l.y * f / z;
            }
            return new Vector3(pr.x + (nx + 1f) * 0.5f * pr.width, pr.y + (ny + 1f) * 0.5f * pr.height, l.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            var pr = pixelRect;
            float nx = (screen.x - pr.x) / pr.width * 2f - 1f, ny = (screen.y - pr.y) / pr.height * 2f - 1f;
            var t = transform;
            if (orthographic)
                return new Ray(t.position + t.rotation * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane), t.forward);
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = t.rotation * new Vector3(nx * aspect / f, ny / f, 1f);
            return new Ray(t.position + dir * nearClipPlane, dir);
        }

        public Ray ViewportPointToRay(Vector3 v)
        {
            var pr = pixelRect;
            return ScreenPointToRay(new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z));
        }
    }

    public sealed class Shader : Object
    {
        Shader(string name) { this.name = name; }
        /// <summary>
        /// Never fails: any name gives a new shader, whereas Unity's Shader.Find returns null when
        /// no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader(name);
        public static void WarmupAllShaders() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Material"; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => props["_MainTex"] = value; }
        public Vector2 mainTextureOffset { get => props.TryGetValue("_MainTex_ST_o", out var v) ? (Vector2)v : Vector2.zero; set => props["_MainTex_ST_o"] = value; }

        public void SetColor(string n, Color c) => props[n] = c;
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public Color GetColor(string n) => props.TryGetValue(n, out var c) && c is Color col ? col : Color.white;

        internal override Object CloneAsset() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public void Clear() => props.Clear();
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        Vector3[] normals = new Vector3[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); while (subMeshes.Count > value && value > 0) subMeshes.RemoveAt(subMeshes.Count - 1); }
        }
        public Bounds bounds { get; private set; }

        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only UV channel 0 is kept and the other channels are dropped, whereas Unity stores UVs
        /// for every channel it supports.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uvs = u.ToArray(); }
        /// <summary>
        /// Bounds are left unchanged here, whereas Unity's SetTriangles recalculates them by
        /// default, so callers must call RecalculateBounds.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = tris.ToArray(); }
        public void SetTriangles(int[] tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = (int[])tris.Clone(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        internal override Object CloneAsset()
        {
            var m = new Mesh { verts = (Vector3[])verts.Clone(), uvs = (Vector2[])uvs.Clone(), normals = (Vector3[])normals.Clone(), bounds = bounds };
            m.subMeshes.Clear();
            foreach (var s in subMeshes) m.subMeshes.Add((int[])s.Clone());
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, whereas Unity's MeshFilter.mesh gives the filter its own
        /// copy of a shared mesh on first access, so edits here reach every user of that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh ?? (sharedMesh = new Mesh()); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        bool instanced;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (mats.Length == 0) return null;
                if (!instanced && mats[0] != null) { mats[0] = new Material(mats[0]); instanced = true; }
                return mats[0];
            }
            set { mats = new[] { value }; instanced = true; }
        }
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mf.sharedMesh.bounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                var mn = lb.min; var mx = lb.max;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z)));
                return b;
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock p)
        {
            block = new MaterialPropertyBlock();
            if (p != null) foreach (var kv in p.props) block.props[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.props.Clear();
            if (block != null) foreach (var kv in block.props) dest.props[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public void SetPosition(int index, Vector3 p) => points[index] = p;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // The modules' values live in the system; a module is a view onto it, as in the engine.
        float duration = 5f, gravity, rate = 10f, radius = 1f;
        bool loop = true, playOnAwake = true, colorOn, sizeOn;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace space;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, sizeCurve = 1f;
        MinMaxGradient startColor = Color.white, lifeColor = Color.white;
        Burst[] bursts = new Burst[0];
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        Vector3 shapeRotation, shapeScale = Vector3.one;
        bool playing, paused;
        float playAt;

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public float gravityModifier { get => ps.gravity; set => ps.gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            /// <summary>
            /// Only constantMax is stored, so a range or curve set here reads back as a single
            /// constant; Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve rateOverTime { get => ps.rate; set => ps.rate = value.constantMax; }
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
            public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.lifeColor; set => ps.lifeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeOn; set => ps.sizeOn = value; }
            public MinMaxCurve size { get => ps.sizeCurve; set => ps.sizeCurve = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>Playing until the last particle of a non-looping run has lived out.</summary>
        public bool isPlaying => playing && !paused && (loop || Time.time - playAt < duration + startLifetime.constantMax);
        public void Play() { if (!paused) playAt = Time.time; playing = true; paused = false; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing) paused = true; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>The object that the last typed click named, if it has an enabled collider and is in range.</summary>
        internal static GameObject clicked;

        /// <summary>
        /// Neither the ray's direction nor any collider shape is tested: the one hit is the clicked
        /// object's position, with its distance along the ray clamped to 0, so an object behind the
        /// origin is still hit, unlike Unity's Physics.RaycastAll.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            if (clicked == null || !clicked.activeInHierarchy) return new RaycastHit[0];
            var col = clicked.GetComponent<Collider>();
            if (col == null || !col.enabled) return new RaycastHit[0];
            var p = clicked.transform.position;
            float d = Vector3.Dot(p - ray.origin, ray.direction);
            if (d > maxDistance) return new RaycastHit[0];
            return new[] { new RaycastHit { collider = col, point = p, distance = Mathf.Max(0, d) } };
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// All Blit overloads are empty, so dest keeps its old contents, unlike Unity, which draws
        /// the source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class GL
    {
        /// <summary>
        /// Empty, unlike Unity, which clears the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] bytes;
        public bool done => true;
        public bool hasError => bytes == null;
        /// <summary>
        /// Only a byte element type gets the data; any other type gives an empty array, whereas
        /// Unity reinterprets the read-back bytes as T.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            bytes is T[] a ? new Unity.Collections.NativeArray<T>(a, Unity.Collections.Allocator.Temp) : new Unity.Collections.NativeArray<T>(0, Unity.Collections.Allocator.Temp);
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Nothing is rendered, so the read back pixels are blank (clear).</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // The buffer is always four bytes per pixel of the full texture, ignoring mipIndex and
            // dstFormat, and the callback runs before Request returns, unlike Unity, which calls
            // it on a later frame.
            var r = new AsyncGPUReadbackRequest { bytes = new byte[Math.Max(0, src.width * src.height * 4)] };
            callback?.Invoke(r);
            return r;
        }
    }
}
