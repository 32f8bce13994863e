// Stand-in for the part of the Unity engine API that the game's scripts call.
// Rendering holders: renderers, materials, shaders, meshes, textures, sprites, lights, lines, text meshes, LODs and
// the render/quality settings. Nothing is drawn; each only holds what is set on it (mesh bounds are real).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View }
    public enum TextAlignment { Left, Center }
    public enum LODFadeMode { None, CrossFade }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public class Renderer : Component
    {
        // Replaced, never changed in place, so a renderer copied by Instantiate stays independent; a material is the
        // renderer's own instance when its owner is this renderer (a copy made on first access, or one set via material).
        Material[] mats = new Material[1];
        Dictionary<string, object> block = new Dictionary<string, object>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material { get => Instance(0); set { sharedMaterial = value; if (value != null) value.owner = this; } }
        Material Instance(int i)
        {
            if (mats.Length == 0) mats = new Material[1];
            var m = mats[i];
            if (m != null && ReferenceEquals(m.owner, this)) return m;
            var copy = m != null ? new Material(m) { name = m.name + " (Instance)" } : new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
            copy.owner = this;
            mats = (Material[])mats.Clone(); mats[i] = copy;
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); foreach (var kv in block) dest.values[kv.Key] = kv.Value; }

        internal virtual Bounds LocalBounds()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
        }
        internal virtual bool WorldSpaceBounds => false;
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                var t = transform;
                if (t == null || WorldSpaceBounds) return local;
                Matrix4x4 m = t.localToWorldMatrix;
                Vector3 mn = local.min, mx = local.max;
                Bounds world = new Bounds(m.MultiplyPoint3x4(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void BakeMesh(Mesh mesh) { if (mesh == null) throw new ArgumentNullException(nameof(mesh)); mesh.CopyFrom(sharedMesh); }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        static readonly string[] lit = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Metallic", "_Smoothness", "_EmissionColor", "_BumpMap", "_Cutoff" };
        static readonly string[] standard = { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_BumpMap", "_Cutoff" };
        static readonly string[] basic = { "_Color", "_MainTex" };
        internal string[] properties;
        /// <summary>
        /// Here any name gives a Shader, cached by name, and a null name is treated as an empty
        /// one. Unity's Shader.Find returns null for a shader it cannot find. The property list is
        /// picked from three fixed lists by the name alone, and Has and Material.HasProperty read
        /// only that list.
        /// </summary>
        public static Shader Find(string name)
        {
            name ??= "";
            lock (found)
            {
                if (found.TryGetValue(name, out var s) && s != null) return s;
                s = new Shader { name = name };
                s.properties = name.Contains("Universal Render Pipeline") ? lit : name == "Standard" ? standard : basic;
                found[name] = s;
                return s;
            }
        }
        public static void SetGlobalFloat(string name, float value) { lock (globals) globals[name] = value; }
        internal bool Has(string property) => Array.IndexOf(properties ?? basic, property) >= 0;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        int queue = -1;
        internal Renderer owner;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value;
            foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
        }
        bool Urp => shader != null && shader.Has("_BaseColor");
        string ColorName => Urp ? "_BaseColor" : "_Color";
        string TexName => Urp ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(ColorName); set => SetColor(ColorName, value); }
        public Texture mainTexture { get => GetTexture(TexName); set => SetTexture(TexName, value); }
        public Vector2 mainTextureOffset { get => offsets.TryGetValue(TexName, out var v) ? v : Vector2.zero; set => offsets[TexName] = value; }
        public Vector2 mainTextureScale { get => scales.TryGetValue(TexName, out var v) ? v : Vector2.one; set => scales[TexName] = value; }
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        /// <summary>
        /// Here this is also true for any name ever passed to SetColor, SetFloat or SetTexture.
        /// Unity's HasProperty checks only the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name) || (shader != null && shader.Has(name));
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : (name == "_Color" || name == "_BaseColor" ? Color.white : new Color(0f, 0f, 0f, 0f));
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public sealed class Mesh : Object
    {
        // Arrays are replaced, never changed in place, so a member-wise copy (Object.Instantiate) stays independent.
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        internal MeshFilter owner;
        int[][] subs = { new int[0] };
        public Mesh() { name = ""; }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            // Neither this setter nor SetTriangles checks indices against vertexCount. Unity
            // rejects triangles that reference vertices out of range and logs an error.
            set { subs = new[] { value == null ? new int[0] : (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subs.Length;
            set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); var n = new int[value][]; for (int i = 0; i < value; i++) n[i] = i < subs.Length ? subs[i] : new int[0]; subs = n; }
        }
        public int[] GetTriangles(int submesh) { if (submesh < 0 || submesh >= subs.Length) throw new IndexOutOfRangeException("submesh"); return (int[])subs[submesh].Clone(); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles((IEnumerable<int>)triangles, submesh, calculateBounds);
        void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Length) throw new IndexOutOfRangeException("submesh");
            var n = (int[][])subs.Clone(); n[submesh] = triangles == null ? new int[0] : new List<int>(triangles).ToArray(); subs = n;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices == null ? new Vector3[0] : inVertices.ToArray();
        public void MarkDynamic() { }
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; subs = new[] { new int[0] }; bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            for (int i = 1; i < verts.Length; i++) b.Encapsulate(verts[i]);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] = n[a] + f; n[b] = n[b] + f; n[c] = n[c] + f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        internal void CopyFrom(Mesh source)
        {
            if (source == null) { Clear(); return; }
            verts = source.verts; norms = source.norms; uvs = source.uvs; subs = source.subs; bounds = source.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        // The mesh is this filter's own instance when its owner is this filter (a copy made on first access, or one set via mesh).
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get
            {
                var m = sharedMesh;
                if (m != null && !ReferenceEquals(m.owner, this)) { var copy = new Mesh { name = m.name + " Instance", owner = this }; copy.CopyFrom(m); sharedMesh = m = copy; }
                return m;
            }
            set { sharedMesh = value; if (value != null) value.owner = this; }
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); name = "";
            pixels = new Color[this.width * this.height];
        }
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= Filled(Color.white, "UnityWhite");
        static Texture2D Filled(Color c, string name)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture size.");
            pixels = (Color[])colors.Clone();
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture size.");
            var p = new Color[colors.Length];
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
            pixels = p;
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null) return null;
            float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
            var size = new Vector3(rect.width / ppu, rect.height / ppu, 0.2f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { name = "", texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = ppu, bounds = new Bounds(center, size) };
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(p.Length, points.Length)); points = p; } }
        public void SetPosition(int index, Vector3 position) { if (index < 0 || index >= points.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds"); points[index] = position; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        internal override bool WorldSpaceBounds => useWorldSpace;
        internal override Bounds LocalBounds()
        {
            if (points.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(points[0], Vector3.zero);
            for (int i = 1; i < points.Length; i++) b.Encapsulate(points[i]);
            return b;
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool animateCrossFading { get; set; }
        public LODFadeMode fadeMode { get; set; } = LODFadeMode.None;
        public float size { get; set; } = 1f;
        public void SetLODs(LOD[] lods) => this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        public void RecalculateBounds()
        {
            Bounds? all = null;
            foreach (var lod in lods)
                if (lod.renderers != null)
                    foreach (var r in lod.renderers)
                        if (r != null) { var b = r.bounds; if (all == null) all = b; else { var a = all.Value; a.Encapsulate(b); all = a; } }
            if (all != null) size = Math.Max(all.Value.size.x, Math.Max(all.Value.size.y, all.Value.size.z));
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        internal static void ResetForHost()
        {
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f); fogDensity = 0.01f;
            fogStartDistance = 0f; fogEndDistance = 300f; ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f); ambientIntensity = 1f;
        }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// The level names are a fixed list here. In Unity they come from the project's quality
        /// settings.
        /// </summary>
        static readonly string[] levels = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level = levels.Length - 1;
        public static string[] names => (string[])levels.Clone();
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { if (index >= 0 && index < levels.Length) level = index; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 2f;
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        internal static void ResetForHost()
        {
            level = levels.Length - 1; shadows = ShadowQuality.All; shadowDistance = 150f; lodBias = 2f; vSyncCount = 1;
            globalTextureMipmapLimit = 0; streamingMipmapsActive = false;
        }
    }

    public static class Gizmos
    {
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
