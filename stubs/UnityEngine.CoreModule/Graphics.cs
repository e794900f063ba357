// Stands in for Unity's graphics objects (textures, materials, shaders, meshes, renderers, cameras, lights, particles, canvases, animators)
// and UnityEngine.Rendering. They hold their data; nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, DXT1 = 10 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        byte[] m_Raw; // data of a compressed format, kept as given
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored, so no mipmaps are made and no color space is recorded,
        /// unlike Unity, which uses both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width; base.height = height; format = textureFormat;
            m_Pixels = Enumerable.Repeat(new Color(1, 1, 1, 1), width * height).ToArray();
        }

        static Texture2D Solid(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        static Texture2D s_White, s_Black, s_Normal;
        public static Texture2D whiteTexture => s_White ?? (s_White = Solid(Color.white));
        public static Texture2D blackTexture => s_Black ?? (s_Black = Solid(new Color(0, 0, 0, 1)));
        public static Texture2D normalTexture => s_Normal ?? (s_Normal = Solid(new Color(0.5f, 0.5f, 1, 1)));

        /// <summary>
        /// Coordinates outside the texture are dropped, unlike Unity, which clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            m_Pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Pixels come back even after Apply has made the texture not readable, unlike Unity, which
        /// throws for a texture that is not readable.
        /// </summary>
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_Pixels[(y + j) * width + x + i];
            return r;
        }

        // RGBA32 bytes become pixels; other formats are kept as raw data.
        public void LoadRawTextureData(byte[] data)
        {
            // Data of another format is stored but never decoded, so GetPixels still returns the
            // earlier pixels, unlike Unity, which decompresses a readable compressed texture for
            // GetPixels.
            if (format != TextureFormat.RGBA32) { m_Raw = (byte[])data.Clone(); return; }
            if (data.Length < width * height * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < width * height; i++)
                m_Pixels[i] = new Color(data[i * 4] / 255f, data[i * 4 + 1] / 255f, data[i * 4 + 2] / 255f, data[i * 4 + 3] / 255f);
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();

        // Properties of the built-in shaders the code looks up (C = Color, T = Texture, F = Float, R = Range, V = Vector).
        static readonly Dictionary<string, string> s_Builtin = new Dictionary<string, string>
        {
            ["Standard"] = "_Color:C _MainTex:T _Cutoff:R _Glossiness:R _GlossMapScale:R _SmoothnessTextureChannel:F _Metallic:R _MetallicGlossMap:T _SpecularHighlights:F _GlossyReflections:F _BumpScale:F _BumpMap:T _Parallax:R _ParallaxMap:T _OcclusionStrength:R _OcclusionMap:T _EmissionColor:C _EmissionMap:T _DetailMask:T _DetailAlbedoMap:T _DetailNormalMapScale:F _DetailNormalMap:T _UVSec:F _Mode:F _SrcBlend:F _DstBlend:F _ZWrite:F",
            ["Universal Render Pipeline/Unlit"] = "_BaseMap:T _BaseColor:C _Cutoff:R _Surface:F _Blend:F _AlphaClip:F _SrcBlend:F _DstBlend:F _ZWrite:F _Cull:F _QueueOffset:F _MainTex:T _Color:C _SampleGI:F",
            ["Universal Render Pipeline/Lit"] = "_BaseMap:T _BaseColor:C _Cutoff:R _Smoothness:R _Metallic:R _MetallicGlossMap:T _SpecColor:C _SpecGlossMap:T _BumpScale:F _BumpMap:T _OcclusionStrength:R _OcclusionMap:T _EmissionColor:C _EmissionMap:T _Surface:F _Blend:F _AlphaClip:F _SrcBlend:F _DstBlend:F _ZWrite:F _Cull:F _QueueOffset:F _MainTex:T _Color:C",
            ["Unlit/Color"] = "_Color:C",
            ["Sprites/Default"] = "_MainTex:T _Color:C PixelSnap:F _RendererColor:C _Flip:V _AlphaTex:T _EnableExternalAlpha:F",
            ["Hidden/Internal-Colored"] = "_Color:C _SrcBlend:F _DstBlend:F _ZWrite:F _ZTest:F _Cull:F _ZBias:F",
        };
        readonly List<(string Name, ShaderPropertyType Type)> m_Props = new List<(string, ShaderPropertyType)>();

        Shader(string name)
        {
            this.name = name;
            if (!s_Builtin.TryGetValue(name, out var props)) return;
            foreach (var p in props.Split(' '))
            {
                var t = p.Substring(p.Length - 1);
                m_Props.Add((p.Substring(0, p.Length - 2), t == "C" ? ShaderPropertyType.Color : t == "T" ? ShaderPropertyType.Texture
                    : t == "R" ? ShaderPropertyType.Range : t == "V" ? ShaderPropertyType.Vector : ShaderPropertyType.Float));
            }
        }

        // Every shader name is found; the built-in ones above know their properties.
        public static Shader Find(string name)
        {
            // An unknown name gives a new shader with no properties, cached under that name,
            // unlike Unity, which returns null for a shader it does not have.
            if (!s_Shaders.TryGetValue(name, out var s) || s == null) s_Shaders[name] = s = new Shader(name);
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) { id = s_Names.Count; s_Ids[name] = id; s_Names.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => s_Names[id];
        internal bool Declares(string prop) => m_Props.Any(p => p.Name == prop);
        internal IEnumerable<string> Textures => m_Props.Where(p => p.Type == ShaderPropertyType.Texture).Select(p => p.Name);

        public int GetPropertyCount() => m_Props.Count;
        public string GetPropertyName(int propertyIndex) => m_Props[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Props[propertyIndex].Type;
    }

    // Named properties shared by Material and MaterialPropertyBlock.
    internal class PropertySet
    {
        internal readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        internal T Get<T>(string n, T def) => m_Props.TryGetValue(n, out var v) && v is T t ? t : def;
        internal static string N(int id) => Shader.IdToName(id);
    }

    public class Material : Object
    {
        readonly PropertySet m_Set = new PropertySet();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.m_Set.m_Props) m_Set.m_Props[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
            foreach (var kv in source.m_Tags) m_Tags[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// A name counts here if it was ever set on the material, even one the shader lacks, unlike
        /// Unity, whose HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(string n) => m_Set.m_Props.ContainsKey(n) || (shader != null && shader.Declares(n));
        public bool HasProperty(int id) => HasProperty(PropertySet.N(id));
        public void SetColor(string n, Color v) => m_Set.m_Props[n] = v;
        /// <summary>
        /// A property never set gives a zero value (clear black, 0, zero vector, null texture),
        /// unlike Unity, where a material starts with the defaults its shader declares.
        /// </summary>
        public Color GetColor(string n) => m_Set.m_Props.TryGetValue(n, out var v) ? (v is Vector4 w ? (Color)w : v is Color c ? c : default) : default;
        public Color GetColor(int id) => GetColor(PropertySet.N(id));
        public void SetFloat(string n, float v) => m_Set.m_Props[n] = v;
        public float GetFloat(string n) => m_Set.m_Props.TryGetValue(n, out var v) && v is int i ? i : m_Set.Get(n, 0f);
        public float GetFloat(int id) => GetFloat(PropertySet.N(id));
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 v) => m_Set.m_Props[n] = v;
        public Vector4 GetVector(string n) => m_Set.m_Props.TryGetValue(n, out var v) && v is Color c ? (Vector4)c : m_Set.Get(n, Vector4.zero);
        public void SetTexture(string n, Texture v) => m_Set.m_Props[n] = v;
        public Texture GetTexture(string n) => m_Set.Get<Texture>(n, null);
        public string[] GetTexturePropertyNames() => (shader?.Textures ?? new string[0]).Union(m_Set.m_Props.Where(kv => kv.Value is Texture || kv.Value == null).Select(kv => kv.Key)).ToArray();
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySet m_Set = new PropertySet();
        public bool isEmpty => m_Set.m_Props.Count == 0;
        public void Clear() => m_Set.m_Props.Clear();
        public void SetColor(string n, Color v) => m_Set.m_Props[n] = v;
        public Color GetColor(string n) => m_Set.Get(n, default(Color));
        public Color GetColor(int id) => GetColor(PropertySet.N(id));
        public void SetFloat(string n, float v) => m_Set.m_Props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(PropertySet.N(id), v);
        public void SetTexture(string n, Texture v) => m_Set.m_Props[n] = v;
        internal void CopyFrom(MaterialPropertyBlock o) { m_Set.m_Props.Clear(); foreach (var kv in o.m_Set.m_Props) m_Set.m_Props[kv.Key] = kv.Value; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        /// <summary>
        /// Assigning triangles leaves bounds unchanged, unlike Unity, which recalculates the
        /// bounding volume on assignment; call RecalculateBounds here instead.
        /// </summary>
        public int[] triangles { get => m_SubMeshes.SelectMany(t => t).ToArray(); set => m_SubMeshes = new List<int[]> { (int[])value.Clone() }; }
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
        }
        public void SetTriangles(int[] triangles, int submesh) => m_SubMeshes[submesh] = (int[])triangles.Clone();
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool isVisible => false; // no camera renders here
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        /// <summary>
        /// A zero-size box at the transform's position, unlike Unity, which bounds the rendered
        /// geometry in world space.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public bool HasPropertyBlock() => m_Block != null || m_Blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (m_Block != null) dest.CopyFrom(m_Block); else dest.Clear(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { if (m_Blocks.TryGetValue(materialIndex, out var b)) dest.CopyFrom(b); else dest.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_Block = null; else (m_Block = new MaterialPropertyBlock()).CopyFrom(properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_Blocks.Remove(materialIndex); return; }
            var b = new MaterialPropertyBlock(); b.CopyFrom(properties); m_Blocks[materialIndex] = b;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer { public Color color { get; set; } = Color.white; }
    public class ParticleSystemRenderer : Renderer { }

    public enum SkinQuality { Auto = 0, Bone1 = 1 }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool updateWhenOffscreen { get; set; }
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        bool m_EmissionEnabled = true;
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public EmissionModule emission => new EmissionModule(this);
        public void Play(bool withChildren) { isPlaying = true; isPaused = false; if (withChildren) Children(p => p.Play(false)); }
        public void Pause(bool withChildren) { if (isPlaying) { isPlaying = false; isPaused = true; } if (withChildren) Children(p => p.Pause(false)); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; isPaused = false; if (withChildren) Children(p => p.Stop(false, stopBehavior)); }
        void Children(Action<ParticleSystem> a) { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) a(p); }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem ps) { m_System = ps; }
            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0 }

    public sealed class Camera : Behaviour
    {
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public bool allowHDR { get; set; } = true;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;

        // Pinhole projection along +z from the camera's position (rotation ignored); screen origin bottom-left.
        float HalfHeight(float dist) => orthographic ? orthographicSize : dist * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var d = p - transform.position;
            float hh = HalfHeight(d.z);
            return new Vector3(Screen.width * 0.5f * (1 + d.x / (hh * aspect)), Screen.height * 0.5f * (1 + d.y / hh), d.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float hh = HalfHeight(s.z);
            return transform.position + new Vector3((s.x / Screen.width * 2 - 1) * hh * aspect, (s.y / Screen.height * 2 - 1) * hh, s.z);
        }
    }

    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour { public LightShadows shadows { get; set; } }

    public class LODGroup : Component { }

    public class Animator : Behaviour
    {
        readonly HashSet<string> m_Triggers = new HashSet<string>();
        /// <summary>
        /// Triggers are only recorded, and no state machine runs, so unlike Unity no transition
        /// ever acts on or consumes them.
        /// </summary>
        public void SetTrigger(string name) => m_Triggers.Add(name);
        public void ResetTrigger(string name) => m_Triggers.Remove(name);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; }

    public static class RectTransformUtility
    {
        // The rect in screen space (overlay canvas: world space is screen space), origin bottom-left.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // Rotation, scale and the cam argument are ignored and the position is read directly
            // as screen pixels; Unity uses the rect's world corners and projects them through cam
            // when one is given.
            Vector3 p = rect.position;
            var size = rect.sizeDelta;
            return screenPoint.x >= p.x - size.x * rect.pivot.x && screenPoint.x < p.x + size.x * (1 - rect.pivot.x)
                && screenPoint.y >= p.y - size.y * rect.pivot.y && screenPoint.y < p.y + size.y * (1 - rect.pivot.y);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4 }
    public enum RenderQueue { Background = 1000, Transparent = 3000, Overlay = 4000 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void RaiseBeginCamera(Camera cam) => beginCameraRendering?.Invoke(default, cam);
    }
}
