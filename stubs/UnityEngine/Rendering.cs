// Stand-in for the Unity engine (UnityEngine): textures, sprites, fonts, shaders, materials, meshes, renderers, resources, asset bundles, Addressables. Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Texture2D.Apply does nothing in this stub; in Unity it uploads the pixels changed by
    /// SetPixel to the GPU.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt32 = 1 }
}
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SkinQuality { Bone4 = 4 }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Keeps its pixels (row by row from the bottom).
    public class Texture2D : Texture
    {
        Color[] pixels; int w, h;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; pixels = new Color[width * height];
        }
        public override int width => w;
        public override int height => h;
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        /// <summary>
        /// Coordinates outside the texture are dropped here and nothing is written, whereas Unity's
        /// SetPixel clamps or repeats them according to wrapMode, the same way GetPixel does
        /// through Index.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void Apply() { }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.pixels, Color.white); } return white; } }
        protected internal override Object CloneObject() { var c = (Texture2D)base.CloneObject(); c.pixels = (Color[])pixels.Clone(); return c; }
    }

    // Keeps its texture, rect, pivot (in pixels, as Unity reports it) and border.
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// The pixelsPerUnit, extrude and meshType arguments are ignored in this stub, and the
        /// sprite keeps no pixelsPerUnit; in Unity they set the sprite's size in world units and
        /// the mesh built for it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), border = border };
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly List<string> idNames = new List<string>();
        // The properties every material on this shader starts with, and their defaults.
        public readonly Dictionary<string, object> properties = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null };
        public Shader(string name) { this.name = name; }
        /// <summary>
        /// Any non-empty name gives a shader, which is made on the first request and shared
        /// afterwards; Unity's Shader.Find returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader(name);
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
    }

    // Properties are kept per id: colours, floats, vectors, textures and each texture's scale/offset.
    public class Material : Object
    {
        Dictionary<int, object> props = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();
        internal Renderer instanceOf;
        public Shader shader { get; set; }
        public Material(Shader shader)
        {
            this.shader = shader; name = "";
            if (shader) foreach (var p in shader.properties) props[Shader.PropertyToID(p.Key)] = p.Value;
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            props = new Dictionary<int, object>(source.props); keywords = new HashSet<string>(source.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => props.ContainsKey(id);
        T Get<T>(int id, T fallback) => props.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => props[id] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int id) => Get(id, default(Color));
        public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => props[id] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => props[id] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        Vector4 ST(string name) => Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f));
        public void SetTextureScale(string name, Vector2 v) { var st = ST(name); props[Shader.PropertyToID(name + "_ST")] = new Vector4(v.x, v.y, st.z, st.w); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 v) { var st = ST(name); props[Shader.PropertyToID(name + "_ST")] = new Vector4(st.x, st.y, v.x, v.y); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        protected internal override Object CloneObject() { var c = (Material)base.CloneObject(); c.props = new Dictionary<int, object>(props); c.keywords = new HashSet<string>(keywords); c.instanceOf = null; return c; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    }

    public struct BoneWeight { }

    // Vertex data, submesh index lists and blend shapes, all kept and read back.
    public sealed class Mesh : Object
    {
        sealed class BlendFrame { public float weight; public Vector3[] dv, dn, dt; }
        Vector3[] verts = new Vector3[0], norms = new Vector3[0]; Vector4[] tans = new Vector4[0]; Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0]; Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Vector2[][] uvs = new Vector2[8][];
        List<(string name, List<BlendFrame> frames)> shapes = new List<(string, List<BlendFrame>)>();
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        static T[] Copy<T>(T[] v) => (T[])v.Clone();
        public int subMeshCount
        {
            get => subs.Count;
            set { value = Math.Max(1, value); while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); }
        }
        // Setting triangles recalculates the bounds, as in Unity.
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs = new List<int[]> { Copy(value) }; RecalculateBounds(); } }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) { subs[submesh] = Copy(triangles); RecalculateBounds(); }
        Vector2[] GetUV(int channel) => (Vector2[])(uvs[channel] ?? new Vector2[0]).Clone();
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(GetUV(channel)); }
        public void SetUVs(int channel, Vector2[] v) => uvs[channel] = Copy(v);
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// Only the isReadable flag changes here, and the vertex arrays can still be read
        /// afterwards; in Unity the data is uploaded to the GPU, and marking the mesh no longer
        /// readable frees its copy in system memory, so script access to the vertex data then
        /// fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int i) => shapes[i].name;
        public int GetBlendShapeFrameCount(int i) => shapes[i].frames.Count;
        public float GetBlendShapeFrameWeight(int i, int frame) => shapes[i].frames[frame].weight;
        public void GetBlendShapeFrameVertices(int i, int frame, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = shapes[i].frames[frame];
            f.dv.CopyTo(deltaVertices, 0); f.dn?.CopyTo(deltaNormals, 0); f.dt?.CopyTo(deltaTangents, 0);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int i = shapes.FindIndex(s => s.name == shapeName);
            if (i < 0) { shapes.Add((shapeName, new List<BlendFrame>())); i = shapes.Count - 1; }
            shapes[i].frames.Add(new BlendFrame { weight = frameWeight, dv = (Vector3[])deltaVertices.Clone(), dn = (Vector3[])deltaNormals?.Clone(), dt = (Vector3[])deltaTangents?.Clone() });
        }
        protected internal override Object CloneObject()
        {
            var c = (Mesh)base.CloneObject();
            c.subs = subs.Select(s => (int[])s.Clone()).ToList(); c.uvs = (Vector2[][])uvs.Clone();
            c.shapes = shapes.Select(s => (s.name, s.frames.ToList())).ToList();
            return c;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        // material(s) hands out this renderer's own copies, made on first use, as Unity does.
        public Material material { get { Own(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Own(); return sharedMaterials; } set => sharedMaterials = value; }
        void Own()
        {
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] && mats[i].instanceOf != this) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)", instanceOf = this };
        }
        internal virtual Bounds? LocalBounds => null;
        internal virtual Transform BoundsSpace => transform;
        // World-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds; var space = BoundsSpace;
                if (lb == null || !space) return new Bounds(transform.position, Vector3.zero);
                Vector3 mn = lb.Value.min, mx = lb.Value.max; Bounds b = default; bool first = true;
                for (int i = 0; i < 8; i++)
                {
                    var p = space.TransformPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z));
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
                }
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : (Bounds?)null; } }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set { shared = value; localBounds = value ? value.bounds : default; } }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        internal override Bounds? LocalBounds => shared ? localBounds : (Bounds?)null;
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;
    }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        // The engine's built-in fonts (Arial.ttf, LegacyRuntime.ttf...) are made on first request and then shared.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (builtin.TryGetValue(path, out var o) && o) return o as T;
            if (typeof(T) == typeof(Font) && path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) { var f = new Font(Path.GetFileNameWithoutExtension(path)); builtin[path] = f; return f as T; }
            Debug.LogError($"The resource {path} could not be loaded from the resource file!");
            return null;
        }
    }

    // A bundle file starts with the "UnityFS" signature; nothing is decoded from it, so a bundle holds no assets here.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            if (File.ReadLines(path).FirstOrDefault() == "UnityFS") return new AssetBundle { name = Path.GetFileName(path) };
            Debug.LogError($"Unable to read header from archive file: {path}");
            return null;
        }
        public T LoadAsset<T>(string name) where T : Object => null;
    }
}
namespace UnityEngine.AddressableAssets
{
    // Keys resolve through a registry other stand-ins fill (the game's assets); a value may be a
    // Func<object> that builds the asset on first load.
    public static class Addressables
    {
        public static readonly Dictionary<string, object> registry = new Dictionary<string, object>();
        /// <summary>
        /// The result is ready as soon as this returns, and a key that is not in the registry gives
        /// a default handle with no result; in Unity the load runs asynchronously, and
        /// WaitForCompletion blocks until it finishes.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string k = key.ToString();
            if (!registry.TryGetValue(k, out var v)) return default;
            if (v is Func<object> make) registry[k] = v = make();
            return new AsyncOperationHandle<T> { result = v is T t ? t : default };
        }
    }
    public class AssetReference
    {
        readonly string guid;
        public AssetReference(string guid) { this.guid = guid; }
        public object RuntimeKey => guid;
        public bool RuntimeKeyIsValid() => guid.Length > 0;
    }
    public class AssetReferenceGameObject : AssetReference { public AssetReferenceGameObject(string guid) : base(guid) { } }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal T result;
        public T WaitForCompletion() => result;
    }
}
