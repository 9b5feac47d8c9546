// Stand-in for Unity's rendering types. Nothing is rasterised: Camera.Render clears its target to the
// background colour, textures hold their pixels, readbacks copy them, and meshes, materials, line renderers
// and particle systems keep the values set on them. Not a renderer.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds textures as Color32 arrays that ReadPixels and readbacks copy, clears a camera's
    /// created target to its background colour on Render, and keeps mesh, material, renderer and
    /// line values as set, with no drawing.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineAlignment { View, TransformZ }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        bool readable = true;

        /// <summary>
        /// format and mipChain are ignored: every texture stores Color32 pixels, so the format
        /// asked for changes nothing.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        Color32[] Readable => readable ? pixels : throw new UnityException("Texture '" + name + "' is not readable.");

        public void SetPixel(int x, int y, Color color) => Readable[y * width + x] = color;
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable, pixels.Length);
        /// <summary>
        /// Only the readability flag changes here; Unity also uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => readable &= !makeNoLongerReadable;

        /// <summary>
        /// The cast works only when T is Color32 and throws otherwise, unlike Unity, which
        /// reinterprets the raw bytes as any struct T.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>((T[])(object)Readable);

        // Copies from RenderTexture.active; both count rows up from the bottom.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null || from.pixels == null) throw new UnityException("ReadPixels needs an active, created render texture.");
            Color32[] into = Readable;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        into[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => pixels != null;
        public bool Create()
        {
            pixels ??= new Color32[width * height];
            return true;
        }
        public void Release() => pixels = null;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.all)
                    if (go.tag == "MainCamera" && go.activeInHierarchy)
                        foreach (Component c in go.components)
                            if (c is Camera camera && camera.enabled) return camera;
                return null;
            }
        }
        float? fixedAspect;
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get => fixedAspect ?? (float)Screen.width / Screen.height; set => fixedAspect = value; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>
        /// Only clears to backgroundColor, whatever clearFlags say, and draws no objects; a target
        /// not yet created is left alone here, where Unity creates a render texture on first use.
        /// </summary>
        public void Render()
        {
            if (targetTexture == null || !targetTexture.IsCreated()) return;
            Color32 clear = backgroundColor;
            for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = clear;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : local.z * Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(halfHeight) < 1e-6f) halfHeight = 1e-6f;
            return new Vector3(0.5f + local.x / (halfHeight * aspect) * 0.5f, 0.5f + local.y / halfHeight * 0.5f, local.z);
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = Array.Empty<Vector3>();
        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set { points = (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            Vector3 min = points[0], max = points[0];
            foreach (Vector3 p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // A UV sphere, as CreatePrimitive gives.
        internal static Mesh Sphere(float radius, int rings, int segments)
        {
            List<Vector3> v = new List<Vector3>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    float theta = Mathf.PI * r / rings, phi = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * radius);
                }
            List<int> t = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            return new Mesh { name = "Sphere", vertices = v.ToArray(), triangles = t.ToArray() };
        }
    }

    public sealed class Shader : Object
    {
        // The built-in shaders the stand-in knows, with the properties each declares.
        static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "UI/Default", new[] { "_MainTex", "_Color" } },
            { "Hidden/Internal-Colored", new[] { "_Color" } },
            { "Standard", new[] { "_MainTex", "_Color" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_MainTex", "_TintColor" } },
            { "Mobile/Particles/Additive", new[] { "_MainTex" } },
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal string[] properties;

        /// <summary>
        /// Any name outside the six above gives null here, while Unity finds every shader the build
        /// includes.
        /// </summary>
        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out Shader shader)) return shader;
            if (!builtIn.TryGetValue(name, out string[] properties)) return null;
            return found[name] = new Shader { name = name, properties = properties };
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTexture = source.mainTexture;
            foreach (KeyValuePair<string, Color> pair in source.colors) colors[pair.Key] = pair.Value;
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public bool isEmpty => colors.Count == 0;
        public void Clear() => colors.Clear();
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        readonly List<Material> materials = new List<Material>();
        readonly Dictionary<int, Dictionary<string, Color>> blocks = new Dictionary<int, Dictionary<string, Color>>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => materials.Count > 0 ? materials[0] : null;
            set { materials.Clear(); materials.Add(value); }
        }
        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(materials); }
        public void SetSharedMaterials(List<Material> from) { materials.Clear(); materials.AddRange(from); }

        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (block == null) blocks.Remove(materialIndex);
            else blocks[materialIndex] = new Dictionary<string, Color>(block.colors);
        }
        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Clear();
            if (blocks.TryGetValue(materialIndex, out Dictionary<string, Color> colors))
                foreach (KeyValuePair<string, Color> pair in colors) block.colors[pair.Key] = pair.Value;
        }

        // The world box around the mesh's bounds, as the engine reports it.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return Bounds.Transformed(localToWorldMatrix, filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
    }

    public sealed class Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; }
        public float value { get; }
    }

    public sealed class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get; }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha, time;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; private set; } = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] data;
        public bool hasError { get; internal set; }
        public bool done { get; internal set; }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>((T[])(object)data);
    }

    public static class AsyncGPUReadback
    {
        // The source's pixels are copied now and handed to the callback at the start of the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // mipIndex and dstFormat are ignored and the data stays Color32, unlike Unity, which
            // converts to dstFormat; GetData<T> likewise throws for any T other than Color32.
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest { data = (Color32[])src.pixels?.Clone(), hasError = src.pixels == null };
            Engine.pendingReadbacks.Add(() =>
            {
                request.done = true;
                callback?.Invoke(request);
            });
            return request;
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        /// <summary>
        /// Dispose frees nothing here, as the array is an ordinary managed one.
        /// </summary>
        public void Dispose() { }
    }
}
