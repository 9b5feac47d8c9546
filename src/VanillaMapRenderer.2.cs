/*
 * Draws the map's layer meshes from a hidden top-down orthographic camera into a transparent
 * texture that can be shown at any time. Render validates its input, rescans the map hierarchy on
 * a timer through Scan and AddRenderers into a table of sources keyed by renderer instance ID, and
 * builds a draw list for the selected floor, moving door leaves to their targets' pose. SyncProxy
 * places one hidden proxy copy of each drawn renderer at its draw matrix plus IsolationOffset, and
 * the camera sees only the proxy layer. ReadTransparentOutput copies the image to the CPU and
 * rebuilds alpha, and the stored frame values let Project turn world positions into viewport
 * pixels. The camera, textures and proxies persist between calls until ClearProxies, ReleaseTarget
 * or Dispose destroys them.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlwaysMap;

internal sealed class VanillaMapRenderer : System.IDisposable
{
    /// <summary>
    /// Per-renderer lookups cached by the last scan so Render does not walk parents every frame;
    /// the door fields are set only when a DirtFinderMapDoorTarget with a hinge transform is an
    /// ancestor.
    /// </summary>
    private sealed class Source
    {
        internal MeshRenderer renderer;
        internal MeshFilter filter;
        internal MapLayer layer;
        internal MapModule module;
        internal DirtFinderMapDoorTarget door;
        internal Transform doorTarget;
        internal Transform doorHinge;
        internal PhysGrabHinge physicalHinge;
        internal bool doorLeaf;
        /// <summary>
        /// Only ever set to true; once a physical hinge was seen, its later loss makes Render skip
        /// the door leaf.
        /// </summary>
        internal bool hadPhysicalHinge;
    }

    /// <summary>
    /// Hidden copy of one source renderer on ProxyLayer; materialCount records how many per-slot
    /// property blocks were last set so the next sync can clear them.
    /// </summary>
    private sealed class Proxy
    {
        internal MeshRenderer source;
        internal MeshRenderer renderer;
        internal MeshFilter filter;
        internal int materialCount;
        /// <summary>
        /// Unscaled time of the next material copy; starts at negative infinity so the first sync
        /// copies at once.
        /// </summary>
        internal float nextMaterialSync;
        internal readonly List<Material> materials = new();
    }

    private struct Draw
    {
        internal Source source;
        internal Mesh mesh;
        internal Matrix4x4 matrix;
    }

    /// <summary>
    /// Both tables are keyed by the source renderer's instance ID, so a proxy and its source share
    /// a key.
    /// </summary>
    private readonly Dictionary<int, Source> sources = new();
    private readonly Dictionary<int, Proxy> proxies = new();
    private readonly List<MeshRenderer> scanBuffer = new();
    /// <summary>
    /// IDs found in the current scan; any source missing from it is treated as stale.
    /// </summary>
    private readonly HashSet<int> scanned = new();
    private readonly HashSet<MapLayer> layers = new();
    private readonly List<int> stale = new();
    private readonly List<Draw> draws = new();
    private readonly MaterialPropertyBlock properties = new();

    /// <summary>
    /// The camera's culling mask is this layer alone, and each proxy is put on it.
    /// </summary>
    private const int ProxyLayer = 30;
    /// <summary>
    /// The proxies and the camera are both shifted by this amount, so their relative placement is
    /// unchanged.
    /// </summary>
    private static readonly Vector3 IsolationOffset = new(0f, -10000f, 0f);

    private int resolution = 256;
    private Camera camera;
    private RenderTexture target;
    private Texture2D output;
    private float refreshRate = 10f;
    private bool disposed;
    private bool rendering;
    private bool hasFrame;
    private bool diagnosedFrame;
    private int sourceMapId;
    private int sourceScene;
    private float nextScan;
    private float frameWidth;
    private float frameHeight;
    private float frameScale;
    private float frameSpan;
    private Vector3 frameOrigin;
    private Vector3 frameCenter;

    internal int Resolution
    {
        get => resolution;
        // Values outside 64 to 1024 are clamped, e.g. 2000 becomes 1024; the size changes at the
        // next EnsureResources.
        set => resolution = Mathf.Clamp(value, 64, 1024);
    }

    internal float RefreshRate
    {
        get => refreshRate;
        // NaN or infinite input falls back to 10; other values are clamped to 1 through 60.
        set => refreshRate = Finite(value) ? Mathf.Clamp(value, 1f, 60f) : 10f;
    }

    /// <summary>
    /// Null until the first frame creates the texture, and replaced by a new object whenever the
    /// render size changes.
    /// </summary>
    public Texture Texture => output;

    /// <summary>
    /// Returns true only when a frame was rendered and read back; a false result from bad numbers
    /// keeps the previous frame state.
    /// </summary>
    public bool Render(Map map, Vector3 worldCenter, int selectedFloor, float pixelsPerWorldUnit,
        float viewportWidth, float viewportHeight, bool reveal)
    {
        // The rendering flag refuses any call made while a render is already in progress.
        if (disposed || rendering) return false;
        // A missing or destroyed map drops every proxy and the frame, so Project returns zero.
        if (!map)
        {
            ClearProxies();
            sourceMapId = sourceScene = 0;
            hasFrame = false;
            return false;
        }
        // A different map object or scene throws away all cached sources and proxies and allows
        // the one-time diagnostic to run again.
        if (sourceMapId != map.GetInstanceID() || sourceScene != (int)map.gameObject.scene.handle)
        {
            ClearProxies();
            sourceMapId = map.GetInstanceID();
            sourceScene = (int)map.gameObject.scene.handle;
            diagnosedFrame = hasFrame = false;
        }
        if (!Finite(pixelsPerWorldUnit) || pixelsPerWorldUnit <= 0f ||
            !Finite(viewportWidth) || !Finite(viewportHeight) || viewportWidth <= 0f || viewportHeight <= 0f ||
            !Finite(map.Scale) || map.Scale <= 0f || !Finite(worldCenter.x) || !Finite(worldCenter.z))
            return false;

        float now = Time.unscaledTime;
        // While LevelGenerator exists and has not finished generating, rescans happen every 0.1 s;
        // otherwise every 1.5 s.
        if (now >= nextScan)
        {
            Scan(map);
            bool generating = LevelGenerator.Instance && !LevelGenerator.Instance.Generated;
            nextScan = now + (generating ? 0.1f : 1.5f);
        }

        // Picks the layer nearest selectedFloor, with long casts so the subtraction cannot
        // overflow; with layers 0, 1 and 3 and floor 2, both 1 and 3 differ by 1 and the strict
        // comparison keeps whichever came first. It only sets the origin; draws below need an
        // exact floor match.
        MapLayer selectedLayer = null;
        foreach (var candidate in map.Layers)
            if (candidate && (!selectedLayer ||
                System.Math.Abs((long)candidate.layer - selectedFloor) < System.Math.Abs((long)selectedLayer.layer - selectedFloor)))
                selectedLayer = candidate;

        draws.Clear();
        // Every proxy is disabled first and SyncProxy re-enables only those drawn now, so
        // renderers from other floors or newly hidden ones vanish.
        foreach (var pair in proxies)
            if (pair.Value.renderer)
                pair.Value.renderer.enabled = false;
        foreach (var pair in sources)
        {
            var source = pair.Value;
            var renderer = source.renderer;
            var layer = source.layer;
            // When reveal is true, anything under a MapModule is skipped.
            if (!renderer || !renderer.enabled || !source.filter || !source.filter.sharedMesh ||
                !layer || layer.layer != selectedFloor || reveal && source.module) continue;

            bool hidden = false;
            // Walks up from the renderer and stops at the layer, so any inactive object in between
            // hides the mesh while the layer's own active state is not checked.
            for (var transform = renderer.transform; transform && transform != layer.transform; transform = transform.parent)
                if (!transform.gameObject.activeSelf) { hidden = true; break; }
            if (hidden) continue;

            var matrix = renderer.localToWorldMatrix;
            // The leaf's pose relative to its hinge is placed at the door target's position scaled
            // into map space plus the layer and layer offset, with the target's rotation and the
            // hinge's scale, so the map door follows the real door.
            if (source.doorLeaf)
            {
                // The leaf is skipped when its parts are gone, the target is inactive, a once-seen
                // physical hinge was destroyed, or the hinge is broken or dead.
                if (!source.door || !source.doorTarget || !source.doorHinge ||
                    !source.doorTarget.gameObject.activeInHierarchy ||
                    source.hadPhysicalHinge && !source.physicalHinge ||
                    source.physicalHinge && (source.physicalHinge.broken || source.physicalHinge.dead)) continue;
                matrix = Matrix4x4.TRS(source.doorTarget.position * map.Scale + layer.transform.position +
                    map.GetLayerPosition(layer.layer), source.doorTarget.rotation, source.doorHinge.lossyScale) *
                    source.doorHinge.worldToLocalMatrix * matrix;
            }

            // Cancels the layer's local height so every floor draws at the same level;
            // TransformVector applies the parent's rotation and scale, e.g. localPosition.y 8
            // under an unscaled parent moves the mesh down 8.
            var layerOffset = new Vector3(0f, -layer.transform.localPosition.y, 0f);
            if (layer.transform.parent) layerOffset = layer.transform.parent.TransformVector(layerOffset);
            matrix = Matrix4x4.Translate(layerOffset) * matrix;
            draws.Add(new Draw { source = source, mesh = source.filter.sharedMesh, matrix = matrix });
        }

        // Nothing to draw clears the frame so Project returns zero; the texture is left as it was.
        if (draws.Count == 0) { hasFrame = false; return false; }

        rendering = true;
        hasFrame = false;
        // ReadTransparentOutput changes the active render texture, so the previous one is restored
        // in finally even if a step throws.
        var previous = RenderTexture.active;
        bool drew;
        try
        {
            EnsureResources(viewportWidth / viewportHeight);
            // Centre uses the same scale-plus-origin mapping that Project applies later.
            var originWorld = selectedLayer ? selectedLayer.transform.position
                : map.OverLayerParent ? map.OverLayerParent.position : map.transform.position;
            var centerWorld = worldCenter * map.Scale + originWorld;

            float top = centerWorld.y;
            float bottom = centerWorld.y;
            // radius is the world-space half height of the mesh bounds from the matrix's second
            // row; top and bottom start at the centre height and set the camera height and far
            // plane.
            foreach (var item in draws)
            {
                var draw = item;
                SyncProxy(draw, now);
                var center = draw.matrix.MultiplyPoint3x4(draw.mesh.bounds.center);
                var extents = draw.mesh.bounds.extents;
                float radius = Mathf.Abs(draw.matrix.m10) * extents.x + Mathf.Abs(draw.matrix.m11) * extents.y +
                    Mathf.Abs(draw.matrix.m12) * extents.z;
                top = Mathf.Max(top, center.y + radius);
                bottom = Mathf.Min(bottom, center.y - radius);
            }

            // The camera stays disabled and is rendered only by the explicit Render call.
            camera.enabled = false;
            camera.targetTexture = target;
            camera.cullingMask = 1 << ProxyLayer;
            camera.renderingPath = RenderingPath.Forward;
            camera.depthTextureMode = DepthTextureMode.Depth;
            camera.orthographic = true;
            camera.aspect = viewportWidth / viewportHeight;
            // Half the view height in world units, e.g. 400 px at 20 px per unit with scale 0.1
            // gives 400 × 0.1 / 40 = 1.
            camera.orthographicSize = viewportHeight * map.Scale / (2f * pixelsPerWorldUnit);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            camera.useOcclusionCulling = camera.allowMSAA = camera.allowHDR = false;
            // Looks straight down from 10 units above the highest bound, shifted by the same
            // offset as the proxies.
            camera.transform.SetPositionAndRotation(
                new Vector3(centerWorld.x, top + 10f, centerWorld.z) + IsolationOffset,
                Quaternion.Euler(90f, 0f, 0f));
            camera.nearClipPlane = 0.01f;
            // The camera sits top + 10 up, so the far plane reaches 10 below the lowest bound,
            // with 20 as the minimum.
            camera.farClipPlane = Mathf.Max(20f, top - bottom + 20f);
            camera.Render();
            ReadTransparentOutput(sources.Count);

            // Saved for Project; frameSpan is the full visible height in world units.
            frameWidth = viewportWidth;
            frameHeight = viewportHeight;
            frameScale = map.Scale;
            frameSpan = camera.orthographicSize * 2f;
            frameOrigin = originWorld;
            frameCenter = centerWorld;
            hasFrame = drew = true;
        }
        finally
        {
            RenderTexture.active = previous;
            rendering = false;
        }
        return drew;
    }

    /// <summary>
    /// Renderers reachable from several roots are counted once through scanned; afterwards sources
    /// whose renderer was destroyed or not found are removed along with their proxies.
    /// </summary>
    private void Scan(Map map)
    {
        scanned.Clear();
        layers.Clear();
        foreach (var layer in map.Layers)
            if (layer) layers.Add(layer);
        AddRenderers(map.transform);
        if (map.ActiveParent) AddRenderers(map.ActiveParent.transform);
        if (map.OverLayerParent) AddRenderers(map.OverLayerParent);
        foreach (var layer in layers) AddRenderers(layer.transform);

        // Keys are collected first because removing from sources while enumerating it would throw.
        stale.Clear();
        foreach (var pair in sources)
            if (!pair.Value.renderer || !scanned.Contains(pair.Key)) stale.Add(pair.Key);
        foreach (int id in stale)
        {
            sources.Remove(id);
            if (proxies.TryGetValue(id, out var proxy)) { DestroyProxy(proxy); proxies.Remove(id); }
        }
    }

    private void AddRenderers(Transform root)
    {
        if (!root) return;
        scanBuffer.Clear();
        // Inactive children are included, so hidden renderers stay cached and Render decides
        // visibility itself.
        root.GetComponentsInChildren(true, scanBuffer);
        foreach (var renderer in scanBuffer)
        {
            if (!renderer) continue;
            int id = renderer.GetInstanceID();
            if (!scanned.Add(id)) continue;
            var layer = renderer.GetComponentInParent<MapLayer>(true);
            // A renderer not under one of the map's layers is unmarked so it counts as stale and
            // is dropped.
            if (!layer || !layers.Contains(layer)) { scanned.Remove(id); continue; }
            // An existing entry is reused unless its ID now belongs to a different renderer
            // object.
            if (!sources.TryGetValue(id, out var source) || source.renderer != renderer)
            {
                source = new Source { renderer = renderer };
                sources[id] = source;
            }
            source.filter = renderer.GetComponent<MeshFilter>();
            source.layer = layer;
            source.module = renderer.GetComponentInParent<MapModule>(true);
            var door = renderer.GetComponentInParent<DirtFinderMapDoorTarget>(true);
            if (door && door.HingeTransform)
            {
                source.door = door;
                source.doorTarget = door.Target;
                source.doorHinge = door.HingeTransform;
                // Only the hinge and objects under it count as the leaf; other parts of the door
                // keep their own matrix.
                source.doorLeaf = renderer.transform == source.doorHinge || renderer.transform.IsChildOf(source.doorHinge);
                if (source.doorTarget)
                {
                    source.physicalHinge = source.doorTarget.GetComponent<PhysGrabHinge>();
                    source.hadPhysicalHinge |= source.physicalHinge != null;
                }
            }
        }
    }

    /// <summary>
    /// Maps a world position into map space and then to pixels from the top-left of the viewport,
    /// with frameHeight / frameSpan pixels per unit; with height 400 and span 2, a point 1 unit
    /// north of centre gives y = 400 × (0.5 − 0.5) = 0.
    /// </summary>
    public Vector2 Project(Vector3 worldPosition)
    {
        if (!hasFrame) return Vector2.zero;
        var local = worldPosition * frameScale + frameOrigin;
        return new Vector2(
            frameWidth * 0.5f + (local.x - frameCenter.x) * frameHeight / frameSpan,
            frameHeight * (0.5f - (local.z - frameCenter.z) / frameSpan));
    }

    private void ReadTransparentOutput(int sourceCount)
    {
        RenderTexture.active = target;
        // Unity's RenderTexture ReadPixels shares OpenGL's bottom-left origin;
        // the map material expects the same frame without an extra vertical flip.
        output.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0, false);
        // This array views the texture's own memory, so writes below change the texture before
        // Apply.
        var data = output.GetRawTextureData<Color32>();
        DiagnoseFrame(sourceCount, data);
        // The camera renders over opaque black; reconstruct alpha from the
        // greatest channel and scale the color back up by that alpha.
        for (int index = 0; index < data.Length; index++)
        {
            var color = data[index];
            // A pixel (64, 128, 32) gives alpha 128 and colour (128, 255, 64): the brightest
            // channel always returns to 255 because (a × 255 + a / 2) / a rounds down to 255.
            int alpha = System.Math.Max(color.r, System.Math.Max(color.g, color.b));
            data[index] = alpha == 0
                ? new Color32(0, 0, 0, 0)
                : new Color32(
                    (byte)((color.r * 255 + alpha / 2) / alpha),
                    (byte)((color.g * 255 + alpha / 2) / alpha),
                    (byte)((color.b * 255 + alpha / 2) / alpha),
                    (byte)alpha);
        }
        // Uploads the edited pixels without mipmaps and keeps the texture readable.
        output.Apply(false, false);
    }

    /// <summary>
    /// Runs once per map and scene, counting raw pixels before alpha is rebuilt; an exception is
    /// logged and not rethrown so it cannot stop the render.
    /// </summary>
    private void DiagnoseFrame(int sourceCount, NativeArray<Color32> data)
    {
        if (diagnosedFrame) return;
        diagnosedFrame = true;
        try
        {
            int nonBlack = 0;
            int nonzeroAlpha = 0;
            int hiddenColor = 0;
            for (int index = 0; index < data.Length; index++)
            {
                var color = data[index];
                bool visibleRgb = color.r != 0 || color.g != 0 || color.b != 0;
                if (visibleRgb) nonBlack++;
                if (color.a != 0) nonzeroAlpha++;
                else if (visibleRgb) hiddenColor++;
            }
            if (Plugin.Log != null)
                Plugin.Log.LogInfo(
                    "Vanilla map native frame map=" + sourceMapId +
                    " scene=" + sourceScene +
                    " sourceRenderers=" + sourceCount +
                    " proxies=" + proxies.Count +
                    " size=" + target.width + "x" + target.height +
                    " pixels=" + data.Length +
                    " nonblackRGB=" + nonBlack +
                    " nonzeroAlpha=" + nonzeroAlpha +
                    " RGBWithZeroAlpha=" + hiddenColor +
                    " (native alpha diagnostic; output alpha is reconstructed from max RGB)");
        }
        catch (System.Exception exception)
        {
            if (Plugin.Log != null)
                Plugin.Log.LogWarning("Vanilla map pixel diagnostic failed: " + exception.Message);
        }
    }

    private void SyncProxy(in Draw draw, float now)
    {
        var source = draw.source.renderer;
        int id = source.GetInstanceID();
        // A cached proxy is rebuilt if it belongs to another renderer or its objects were
        // destroyed.
        if (proxies.TryGetValue(id, out var proxy) &&
            (proxy.source != source || !proxy.renderer || !proxy.filter))
        {
            DestroyProxy(proxy);
            proxies.Remove(id);
            proxy = null;
        }
        if (proxy == null)
        {
            var holder = new GameObject("AlwaysMap.MeshProxy." + id,
                typeof(MeshFilter), typeof(MeshRenderer));
            // Hidden from the hierarchy and kept across scene loads; only DestroyProxy removes it.
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.layer = ProxyLayer;
            Object.DontDestroyOnLoad(holder);
            proxy = new Proxy { source = source, filter = holder.GetComponent<MeshFilter>(),
                renderer = holder.GetComponent<MeshRenderer>(), nextMaterialSync = float.NegativeInfinity };
            proxy.renderer.shadowCastingMode = ShadowCastingMode.Off;
            proxy.renderer.receiveShadows = false;
            proxies.Add(id, proxy);
        }
        if (proxy.filter.sharedMesh != draw.mesh) proxy.filter.sharedMesh = draw.mesh;
        // Materials and property blocks are copied at most once per second per proxy.
        if (now >= proxy.nextMaterialSync)
        {
            proxy.nextMaterialSync = now + 1f;
            // Old blocks, including every slot from the previous material count, are cleared so
            // none linger after the layout changes.
            proxy.renderer.SetPropertyBlock(null);
            for (int slot = 0; slot < proxy.materialCount; slot++) proxy.renderer.SetPropertyBlock(null, slot);
            proxy.materials.Clear();
            source.GetSharedMaterials(proxy.materials);
            proxy.renderer.SetSharedMaterials(proxy.materials);
            proxy.materialCount = proxy.materials.Count;
            properties.Clear();
            source.GetPropertyBlock(properties);
            // An empty block is passed as null, which removes the override.
            proxy.renderer.SetPropertyBlock(properties.isEmpty ? null : properties);
            for (int slot = 0; slot < proxy.materialCount; slot++)
            {
                properties.Clear();
                source.GetPropertyBlock(properties, slot);
                proxy.renderer.SetPropertyBlock(properties.isEmpty ? null : properties, slot);
            }
        }

        // The matrix is split into position, rotation and scale for the transform: column lengths
        // give scale and a negative triple product flips x.
        var matrix = Matrix4x4.Translate(IsolationOffset) * draw.matrix;
        Vector3 columnX = matrix.GetColumn(0);
        Vector3 columnY = matrix.GetColumn(1);
        Vector3 columnZ = matrix.GetColumn(2);
        var scale = new Vector3(columnX.magnitude, columnY.magnitude, columnZ.magnitude);
        // Preserve mirrored/inverted-scale source transforms. Taking only the
        // matrix's translation loses triangle winding and vertex normals.
        if (Vector3.Dot(Vector3.Cross(columnX, columnY), columnZ) < 0f) scale.x = -scale.x;
        // With a near-zero y or z scale the axes cannot be normalised, so the source's own
        // rotation is used.
        var rotation = scale.y > 1e-6f && scale.z > 1e-6f
            ? Quaternion.LookRotation(columnZ / scale.z, columnY / scale.y)
            : source.transform.rotation;
        proxy.renderer.transform.SetPositionAndRotation(matrix.GetColumn(3), rotation);
        proxy.renderer.transform.localScale = scale;
        proxy.renderer.enabled = true;
    }

    /// <summary>
    /// The object is deactivated at once because Object.Destroy only takes effect at the end of the
    /// frame.
    /// </summary>
    private static void DestroyProxy(Proxy proxy)
    {
        if (proxy.renderer)
        {
            proxy.renderer.enabled = false;
            proxy.renderer.gameObject.SetActive(false);
            Object.Destroy(proxy.renderer.gameObject);
        }
        else if (proxy.filter) Object.Destroy(proxy.filter.gameObject);
    }

    /// <summary>
    /// Resets nextScan so the next Render rescans immediately.
    /// </summary>
    private void ClearProxies()
    {
        foreach (var proxy in proxies.Values) DestroyProxy(proxy);
        proxies.Clear();
        sources.Clear();
        draws.Clear();
        scanned.Clear();
        layers.Clear();
        scanBuffer.Clear();
        stale.Clear();
        nextScan = float.NegativeInfinity;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private void EnsureResources(float aspect)
    {
        if (!camera)
        {
            var holder = new GameObject("AlwaysMap.RenderCamera", typeof(Camera));
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);
            camera = holder.GetComponent<Camera>();
            camera.enabled = false;
        }
        // The longer side equals resolution: 256 at aspect 2 gives 256 × 128, at aspect 0.5 gives
        // 128 × 256.
        int width = Mathf.Clamp(Mathf.RoundToInt(resolution * Mathf.Min(1f, aspect)), 1, resolution);
        int height = Mathf.Clamp(Mathf.RoundToInt(resolution / Mathf.Max(1f, aspect)), 1, resolution);
        // Existing textures are kept while the size matches and the GPU texture still exists.
        if (target && target.width == width && target.height == height && target.IsCreated() &&
            output && output.width == width && output.height == height) return;
        ReleaseTarget();
        target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
        {
            name = "AlwaysMap.VanillaMap", hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, antiAliasing = 1
        };
        try
        {
            // On failure both textures are released and the exception reaches Render, whose
            // finally restores the active texture.
            if (!target.Create()) throw new System.InvalidOperationException("Could not create the AlwaysMap render texture.");
            output = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "AlwaysMap.TransparentMap",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
        }
        catch { ReleaseTarget(); throw; }
    }

    private void ReleaseTarget()
    {
        // Detaches the target from the camera before destroying it.
        if (camera) camera.targetTexture = null;
        if (target) { target.Release(); Object.Destroy(target); }
        target = null;
        if (output) Object.Destroy(output);
        output = null;
        hasFrame = false;
    }

    /// <summary>
    /// Safe to call twice; afterwards Render always returns false.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        ClearProxies();
        ReleaseTarget();
        if (camera) { camera.enabled = false; Object.Destroy(camera.gameObject); }
        camera = null;
    }
}
