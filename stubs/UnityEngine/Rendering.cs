// Stand-in for UnityEngine's rendering, as data (nothing is drawn): Camera (projection maths, render
// callbacks, Render() filling its target with the background colour), Light, Renderer and its kinds,
// Mesh, Material/Shader (named, typed properties; shader globals), MaterialPropertyBlock, Texture2D
// (real pixel arrays), RenderTexture, ImageConversion.LoadImage (StbImageSharp), Sprite, GL (accepted;
// only GL.Clear touches pixels), RenderSettings, LightmapSettings, QualitySettings and the enums.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps rendering state as data: materials, property blocks and shader globals all key values
    /// by the same ids from Shader.PropertyToID. Textures hold real colour arrays that
    /// Camera.Render, GL.Clear, ReadPixels and LoadImage write into. Camera.ResetStatics is the one
    /// entry that clears the statics of Shader, RenderTexture, RenderSettings, LightmapSettings,
    /// QualitySettings and GL, so it must run between runs that need a fresh state.
    /// </summary>
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }

    /// <summary>Second-order spherical harmonics: 3 colour channels × 9 coefficients; default is all zero.</summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        [InlineArray(27)] struct Coefficients { float first; }
        Coefficients c;
        public float this[int rgb, int coefficient]
        {
            get => c[Index(rgb, coefficient)];
            set => c[Index(rgb, coefficient)] = value;
        }
        static int Index(int rgb, int k)
        {
            if (rgb < 0 || rgb > 2 || k < 0 || k > 8) throw new IndexOutOfRangeException("Invalid index!");
            return rgb * 9 + k;
        }
        public void Clear() { for (int i = 0; i < 27; i++) c[i] = 0; }
        public bool Equals(SphericalHarmonicsL2 o) { for (int i = 0; i < 27; i++) if (c[i] != o.c[i]) return false; return true; }
        public override bool Equals(object o) => o is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() { int h = 0; for (int i = 0; i < 27; i++) h = h * 31 + c[i].GetHashCode(); return h; }
        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rectangle in its texture, as UVs (xMin, yMin, xMax, yMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Texture2D t = sprite.texture; Rect r = sprite.textureRect;
            if (t == null || t.width == 0 || t.height == 0) return Vector4.zero;
            return new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height);
        }
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    // ---------------------------------------------------------------- Camera
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, orthographicSize = 5f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool orthographic;
        public RenderTexture targetTexture;
        /// <summary>Normalized viewport rectangle (0..1 of the screen or target).</summary>
        public Rect rect = new Rect(0, 0, 1, 1);
        float aspectOverride = -1f;
        /// <summary>Stand-in extra: the field of view the last render of this camera used (read after
        /// onPreCull/onPreRender, i.e. with every per-render override applied); NaN before any render.</summary>
        public float LastRenderFieldOfView { get; private set; } = float.NaN;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.AllLive<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        static List<Camera> Enabled()
        {
            var list = new List<Camera>();
            foreach (Camera c in Object.AllLive<Camera>()) if (c.isActiveAndEnabled) list.Add(c);
            return StableByDepth(list); // by depth, creation order for ties
        }
        static List<Camera> StableByDepth(List<Camera> cams)
        {
            var indexed = new List<(Camera cam, int i)>(); for (int i = 0; i < cams.Count; i++) indexed.Add((cams[i], cams[i].GetInstanceID()));
            indexed.Sort((a, b) => a.cam.depth != b.cam.depth ? a.cam.depth.CompareTo(b.cam.depth) : a.i.CompareTo(b.i));
            return indexed.ConvertAll(x => x.cam);
        }

        Vector2 TargetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);
        public Rect pixelRect
        {
            get { Vector2 s = TargetSize; return new Rect(rect.x * s.x, rect.y * s.y, rect.width * s.x, rect.height * s.y); }
            set { Vector2 s = TargetSize; rect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y); }
        }
        public float aspect
        {
            get { if (aspectOverride > 0) return aspectOverride; Rect p = pixelRect; return p.height > 0 ? p.width / p.height : 1f; }
            set => aspectOverride = value;
        }

        // Camera space: +z forward from the transform (scale ignored, as in Unity's view matrix).
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector2 HalfExtents(float z)
        {
            float h = orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector2(h * aspect, h);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = ToCamera(position); Vector2 half = HalfExtents(c.z);
            return new Vector3(0.5f + c.x / (2f * half.x), 0.5f + c.y / (2f * half.y), c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position); Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtents(position.z);
            var local = new Vector3((position.x - 0.5f) * 2f * half.x, (position.y - 0.5f) * 2f * half.y, position.z);
            return transform.position + transform.rotation * local;
        }

        /// <summary>Renders now (also when disabled): callbacks fire as in Unity and the target is cleared to the background colour.</summary>
        public void Render() => RenderOnce(this);

        static void Fire(CameraCallback callback, Camera cam)
        {
            if (callback == null) return;
            foreach (CameraCallback d in callback.GetInvocationList())
                try { d(cam); } catch (Exception e) { Debug.LogException(e); }
        }
        static void RenderOnce(Camera cam)
        {
            Fire(onPreCull, cam);
            if (!cam) return;
            Fire(onPreRender, cam);
            if (!cam) return;
            cam.LastRenderFieldOfView = cam.fieldOfView;
            // With the Skybox clear flag the target is still filled with backgroundColor here.
            // Unity draws the skybox when one is set.
            if (cam.targetTexture != null && cam.clearFlags != CameraClearFlags.Depth && cam.clearFlags != CameraClearFlags.Nothing)
                cam.targetTexture.Fill(cam.backgroundColor); // no geometry is drawn, so the background is the image
            Fire(onPostRender, cam);
        }

        /// <summary>The frame's render: every enabled camera without a target texture, in depth order.</summary>
        internal static void RenderFrame()
        {
            foreach (Camera cam in Enabled())
                if (cam && cam.isActiveAndEnabled && cam.targetTexture == null) RenderOnce(cam);
        }

        internal static void ResetStatics()
        {
            onPreCull = onPreRender = onPostRender = null;
            Shader.ResetStatics(); RenderTexture.ResetStatics(); RenderSettings.Reset(); LightmapSettings.lightmaps = new LightmapData[0];
            QualitySettings.Reset(); GL.Reset();
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21.80208f, bounceIntensity = 1f;
        public Color color = Color.white;
    }

    public class Canvas : Behaviour { }

    // ---------------------------------------------------------------- Renderers and meshes
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>(); // -1: the whole renderer
        bool instanced;
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = false; } }
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; instanced = false; } }
        /// <summary>Like Unity: first access gives this renderer its own copies of the materials.</summary>
        public Material[] materials
        {
            get { Instantiate(); return (Material[])shared.Clone(); }
            set => sharedMaterials = value;
        }
        public Material material { get { Instantiate(); return sharedMaterial; } set => sharedMaterial = value; }
        void Instantiate()
        {
            if (instanced) return;
            for (int i = 0; i < shared.Length; i++) if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            instanced = true;
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>World-space bounds: the local bounds' corners through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds; Vector3 min = local.min, max = local.max;
                var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return b;
            }
        }

        public bool HasPropertyBlock() => blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock b)) properties.CopyFrom(b);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); blocks[materialIndex] = copy;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        internal override Bounds LocalBounds => sprite != null ? sprite.bounds : base.LocalBounds;
    }
    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : base.LocalBounds; } }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
        /// <summary>Copies the current (unskinned here) shape into mesh.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        bool instanced;
        public Mesh mesh
        {
            get
            {
                if (!instanced) { var m = new Mesh(); if (sharedMesh != null) { m.CopyFrom(sharedMesh); m.name = sharedMesh.name + " Instance"; } sharedMesh = m; instanced = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; instanced = true; }
        }
    }
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        Vector2[] uvs = new Vector2[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                // Only out-of-range indices are checked here. Unity also rejects an index count
                // that is not a multiple of 3.
                foreach (int i in value ?? new int[0]) if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.triangles is out of bounds of the vertices.");
                tris = value != null ? (int[])value.Clone() : new int[0];
            }
        }
        /// <summary>
        /// Any length is accepted here. Unity refuses a uv array whose length differs from the
        /// vertex count and logs an error.
        /// </summary>
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public void Clear() { verts = new Vector3[0]; tris = new int[0]; uvs = new Vector2[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (Vector3 v in verts) b.Encapsulate(v); bounds = b;
        }
        internal void CopyFrom(Mesh other) { verts = (Vector3[])other.verts.Clone(); tris = (int[])other.tris.Clone(); uvs = (Vector2[])other.uvs.Clone(); bounds = other.bounds; }
    }

    // ---------------------------------------------------------------- Shaders and materials
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly PropertyValues globals = new PropertyValues();
        readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        // Unity's built-in shaders the plug-in asks for, with their declared properties.
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> builtIn = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Unlit/Texture"] = new[] { ("_MainTex", ShaderPropertyType.Texture) },
            ["Unlit/Color"] = new[] { ("_Color", ShaderPropertyType.Color) },
            ["Sprites/Default"] = new[] { ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("PixelSnap", ShaderPropertyType.Float), ("_RendererColor", ShaderPropertyType.Color), ("_Flip", ShaderPropertyType.Vector), ("_AlphaTex", ShaderPropertyType.Texture), ("_EnableExternalAlpha", ShaderPropertyType.Float) },
            ["UI/Default"] = new[] { ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_StencilComp", ShaderPropertyType.Float), ("_Stencil", ShaderPropertyType.Float), ("_StencilOp", ShaderPropertyType.Float), ("_StencilWriteMask", ShaderPropertyType.Float), ("_StencilReadMask", ShaderPropertyType.Float), ("_ColorMask", ShaderPropertyType.Float), ("_UseUIAlphaClip", ShaderPropertyType.Float) },
            ["Standard"] = new[] { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range), ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color) },
        };

        Shader() { }

        /// <summary>Stand-in extra (for the game stand-in): defines (or redefines) the shader of that name and its typed properties.</summary>
        internal static Shader Create(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            var s = new Shader { name = name };
            foreach (var p in properties) s.properties.Add(p);
            byName[name] = s;
            return s;
        }
        /// <summary>Finds a shader by name; unknown names get an (empty) shader on first request, which is then kept.</summary>
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it does not know. This stub never
            // returns null for a non-null name.
            if (name == null) return null;
            if (byName.TryGetValue(name, out Shader s) && s) return s;
            return Create(name, builtIn.TryGetValue(name, out var props) ? props : new (string, ShaderPropertyType)[0]);
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[Check(propertyIndex)].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[Check(propertyIndex)].type;
        int Check(int i) { if (i < 0 || i >= properties.Count) throw new ArgumentOutOfRangeException("propertyIndex", "Property index is out of bounds."); return i; }
        internal bool Declares(int id, out ShaderPropertyType type)
        {
            foreach (var p in properties) if (PropertyToID(p.name) == id) { type = p.type; return true; }
            type = default; return false;
        }
        /// <summary>
        /// Every shader has exactly one pass here. Unity reports the real number of passes of the
        /// shader.
        /// </summary>
        public int passCount => 1;

        public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => globals.Set(nameID, value);
        public static float GetGlobalFloat(string name) => globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => globals.GetFloat(nameID);
        public static void SetGlobalInt(string name, int value) => globals.Set(PropertyToID(name), (float)value);
        public static void SetGlobalInt(int nameID, int value) => globals.Set(nameID, (float)value);
        public static int GetGlobalInt(string name) => (int)globals.GetFloat(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => (int)globals.GetFloat(nameID);
        public static void SetGlobalColor(string name, Color value) => globals.Set(PropertyToID(name), (Vector4)value);
        public static void SetGlobalColor(int nameID, Color value) => globals.Set(nameID, (Vector4)value);
        public static Color GetGlobalColor(string name) => globals.GetVector(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => globals.GetVector(nameID);
        public static void SetGlobalVector(string name, Vector4 value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.Set(nameID, value);
        public static Vector4 GetGlobalVector(string name) => globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => globals.GetVector(nameID);

        internal static void ResetStatics() { byName.Clear(); globals.Clear(); }
    }

    /// <summary>Property values by id. As in Unity, ints are kept as floats and colours as vectors.</summary>
    internal sealed class PropertyValues
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public int Count => values.Count;
        public void Clear() => values.Clear();
        public void Set(int id, object value) => values[id] = value;
        public bool Has(int id) => values.ContainsKey(id);
        public bool Has<T>(int id) => values.TryGetValue(id, out object v) && v is T;
        public bool TryGet<T>(int id, out T value) { if (values.TryGetValue(id, out object v) && v is T t) { value = t; return true; } value = default; return false; }
        public float GetFloat(int id) => TryGet(id, out float f) ? f : 0f;
        public Vector4 GetVector(int id) => TryGet(id, out Vector4 v) ? v : Vector4.zero;
        public Texture GetTexture(int id) => TryGet(id, out Texture t) ? t : null;
        public void CopyFrom(PropertyValues other) { foreach (var p in other.values) values[p.Key] = p.Value; }
    }

    public class Material : Object
    {
        readonly PropertyValues values = new PropertyValues();
        readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);
        Shader m_shader;
        int m_renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating material with null shader");
            m_shader = shader;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader; name = source.name; m_renderQueue = source.m_renderQueue;
            values.CopyFrom(source.values); keywords.UnionWith(source.keywords);
        }
        public Shader shader { get => m_shader; set { if (value != null) m_shader = value; } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int passCount => 1;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_shader != null && m_shader.Declares(nameID, out _);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        /// <summary>
        /// Here SetPass only checks the index and activates nothing for later GL drawing, unlike
        /// Unity.
        /// </summary>
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;

        public void SetFloat(string name, float value) => values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
        /// <summary>
        /// An unset float reads 0 here even when the shader declares it. Unity reads the shader's
        /// default instead, such as 0.5 for _Glossiness of the Standard shader.
        /// </summary>
        public float GetFloat(string name) => values.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.GetFloat(nameID);
        public void SetInt(string name, int value) => values.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => values.Set(nameID, (float)value);
        public void SetColor(string name, Color value) => values.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => values.Set(nameID, (Vector4)value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// Every declared colour property falls back to white here. Unity gives the default written
        /// in the shader, which is black for _EmissionColor of the Standard shader.
        /// </summary>
        public Color GetColor(int nameID)
        {
            if (values.TryGet(nameID, out Vector4 v)) return v;
            // An unset colour property reads as the shader's default (white); an undeclared one as clear.
            return m_shader != null && m_shader.Declares(nameID, out ShaderPropertyType t) && t == ShaderPropertyType.Color ? Color.white : new Color(0, 0, 0, 0);
        }
        public void SetVector(string name, Vector4 value) => values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public Vector4 GetVector(string name) => GetColor(name);
        public Vector4 GetVector(int nameID) => GetColor(nameID);
        public void SetTexture(string name, Texture value) => values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public Texture GetTexture(string name) => values.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => values.GetTexture(nameID);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertyValues values = new PropertyValues();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => values.CopyFrom(other.values);

        public bool HasProperty(string name) => values.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => values.Has(nameID);
        public void SetFloat(string name, float value) => values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
        public float GetFloat(string name) => values.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.GetFloat(nameID);
        public void SetInt(int nameID, int value) => values.Set(nameID, (float)value);
        public void SetColor(string name, Color value) => values.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => values.Set(nameID, (Vector4)value);
        public Color GetColor(string name) => values.GetVector(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.GetVector(nameID);
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public Vector4 GetVector(int nameID) => values.GetVector(nameID);
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public Texture GetTexture(int nameID) => values.GetTexture(nameID);
    }

    // ---------------------------------------------------------------- Textures
    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => throw new NotSupportedException("Setting width is not supported."); }
        public virtual int height { get => h; set => throw new NotSupportedException("Setting height is not supported."); }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true, mipChain;
        public TextureFormat format { get; private set; }
        public bool isReadable => readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            format = textureFormat; this.mipChain = mipChain; Allocate(width, height);
        }
        void Allocate(int width, int height) { w = width; h = height; pixels = new Color[width * height]; }
        internal bool Reinitialize(int width, int height, TextureFormat f) { format = f; Allocate(width, height); return true; }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format);

        static Texture2D white, black;
        public static Texture2D whiteTexture => Builtin(ref white, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Builtin(ref black, "UnityBlack", new Color(0, 0, 0, 1));
        static Texture2D Builtin(ref Texture2D slot, string name, Color c)
        {
            if (!slot) { slot = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave }; slot.Fill(c); }
            return slot;
        }

        void Readable() { if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings."); }
        /// <summary>
        /// Every non-float format stores all four channels at 8 bits here. Unity drops the channels
        /// a format lacks, so an RGB24 texture reads alpha 1 in Unity whatever was written.
        /// </summary>
        bool Quantized => format != TextureFormat.RGBAFloat && format != TextureFormat.RGBAHalf && format != TextureFormat.RFloat && format != TextureFormat.RHalf && format != TextureFormat.RGFloat && format != TextureFormat.RGHalf;
        Color Store(Color c) => Quantized ? (Color)(Color32)c : c;
        internal void Fill(Color c) { Color s = Store(c); for (int i = 0; i < pixels.Length; i++) pixels[i] = s; }
        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Max(0, Math.Min(size - 1, v));
            int m = ((v % size) + size) % size;
            if (wrapMode == TextureWrapMode.Mirror && ((v < 0 ? -v - 1 : v) / size) % 2 == 1) m = size - 1 - m;
            return m;
        }

        /// <summary>
        /// Out-of-range coordinates are dropped here. Unity clamps or repeats them according to
        /// wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { Readable(); if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = Store(color); }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable(); CheckBlock(x, y, blockWidth, blockHeight);
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(pixels, (y + j) * w + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable(); CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32()
        {
            Readable(); var r = new Color32[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        void CheckBlock(int x, int y, int bw, int bh)
        {
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h) throw new ArgumentException("Texture2D.GetPixels/SetPixels: the block is out of the texture's bounds.");
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>Uploads (nothing to do here); makeNoLongerReadable drops the CPU copy as in Unity.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) readable = false; }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>Copies from RenderTexture.active (the screen, never drawn to here, reads black).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            int sw = from != null ? from.width : Screen.width, sh = from != null ? from.height : Screen.height;
            Color[] src = from?.Pixels;
            int x0 = (int)source.x, y0 = (int)source.y, cw = (int)source.width, ch = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + cw > sw || y0 + ch > sh) { Debug.LogError("Trying to read pixel out of bounds"); return; }
            for (int j = 0; j < ch; j++)
                for (int i = 0; i < cw; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    pixels[dy * w + dx] = Store(src != null ? src[(y0 + j) * sw + x0 + i] : new Color(0, 0, 0, 1));
                }
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture m_active;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        Color[] pixels;
        bool temporaryInUse;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public override int width { get => w; set { w = value; pixels = null; } }
        public override int height { get => h; set { h = value; pixels = null; } }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format;
        }

        public static RenderTexture active { get => m_active ? m_active : null; set => m_active = value; }
        public bool Create() { if (pixels == null) pixels = new Color[Math.Max(0, w * h)]; return true; }
        public void Release() => pixels = null;
        /// <summary>The render target's pixels (rows bottom-up); created on first use, as Unity does.</summary>
        internal Color[] Pixels { get { Create(); return pixels; } }
        internal void Fill(Color c) { Color[] p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            pool.RemoveAll(t => !t);
            // Pooled textures are matched without looking at readWrite. Unity takes the sRGB
            // setting into account when it reuses a temporary texture.
            RenderTexture rt = pool.Find(t => !t.temporaryInUse && t.w == width && t.h == height && t.depth == depthBuffer && t.format == format);
            if (rt == null) { rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + (pool.Count + 1) }; pool.Add(rt); }
            rt.temporaryInUse = true; rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.temporaryInUse = false; }

        internal static void ResetStatics() { m_active = null; pool.Clear(); }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPG (StbImageSharp) into tex, resizing it; rows are stored bottom-up as in Unity.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            // The texture always becomes RGBA32 here. Unity loads PNG data as ARGB32 and JPG data
            // as RGB24.
            tex.Reinitialize(image.Width, image.Height, TextureFormat.RGBA32);
            var colors = new Color32[image.Width * image.Height];
            byte[] d = image.Data;
            for (int y = 0; y < image.Height; y++)
            {
                int row = (image.Height - 1 - y) * image.Width * 4; // stb rows run top-down
                for (int x = 0; x < image.Width; x++)
                {
                    int i = row + x * 4;
                    colors[y * image.Width + x] = new Color32(d[i], d[i + 1], d[i + 2], d[i + 3]);
                }
            }
            tex.SetPixels32(colors);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public bool packed { get; internal set; }
        public Vector2[] vertices { get; private set; }
        public Vector2[] uv { get; private set; }
        public ushort[] triangles { get; private set; }
        public Bounds bounds { get; private set; }

        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>A full-rect quad: pivot is normalized (0..1 of rect), vertices in units (pixels / pixelsPerUnit).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            if (pixelsPerUnit <= 0) throw new ArgumentException("Could not create sprite: pixelsPerUnit must be positive.");
            var s = new Sprite { texture = texture, rect = rect, textureRect = rect, pixelsPerUnit = pixelsPerUnit, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
            float x0 = -s.pivot.x / pixelsPerUnit, y0 = -s.pivot.y / pixelsPerUnit, x1 = x0 + rect.width / pixelsPerUnit, y1 = y0 + rect.height / pixelsPerUnit;
            s.vertices = new[] { new Vector2(x0, y0), new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x1, y0) };
            float u0 = rect.xMin / texture.width, v0 = rect.yMin / texture.height, u1 = rect.xMax / texture.width, v1 = rect.yMax / texture.height;
            s.uv = new[] { new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0) };
            s.triangles = new ushort[] { 0, 1, 2, 2, 3, 0 };
            s.bounds = new Bounds(new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f), new Vector3(x1 - x0, y1 - y0, 0.2f));
            return s;
        }
    }

    // ---------------------------------------------------------------- GL and global settings
    public static class GL
    {
        public const int TRIANGLES = 4;
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        static int matrixDepth, begun = -1;
        /// <summary>Clears RenderTexture.active (the screen holds no pixels here).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
        public static void PushMatrix() => matrixDepth++;
        public static void PopMatrix() { if (matrixDepth == 0) Debug.LogError("Matrix stack empty: GL.PopMatrix without GL.PushMatrix"); else matrixDepth--; }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { if (begun >= 0) Debug.LogError("GL.Begin already called"); begun = mode; }
        public static void End() { begun = -1; }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
        internal static void Reset() { sRGBWrite = false; invertCulling = false; matrixDepth = 0; begun = -1; }
    }

    public static class RenderSettings
    {
        // In Unity ambientLight is the same setting as ambientSkyColor.
        public static Color ambientSkyColor { get; set; }
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; }
        public static float reflectionIntensity { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        static RenderSettings() => Reset();
        internal static void Reset()
        {
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f); ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f); ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f; reflectionIntensity = 1f; ambientMode = AmbientMode.Skybox; ambientProbe = new SphericalHarmonicsL2();
            fog = false; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f); fogDensity = 0.01f; fogStartDistance = 0f; fogEndDistance = 300f;
        }
    }

    public sealed class LightmapData
    {
        public Texture2D lightmapColor, lightmapDir, shadowMask;
    }
    public static class LightmapSettings
    {
        static LightmapData[] maps = new LightmapData[0];
        /// <summary>As in Unity, reads give a new array and writes copy the given one.</summary>
        public static LightmapData[] lightmaps { get => (LightmapData[])maps.Clone(); set => maps = value != null ? (LightmapData[])value.Clone() : new LightmapData[0]; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        /// <summary>Unity sets this in the project; the game stand-in may choose it (default Gamma, Unity's default).</summary>
        public static ColorSpace activeColorSpace { get; internal set; } = ColorSpace.Gamma;
        internal static void Reset() { vSyncCount = 1; activeColorSpace = ColorSpace.Gamma; }
    }
}
