/*
 * Keeps mirror proxies of a map's floor meshes, renders them with a hidden top-down orthographic
 * camera, and turns each capture into a texture whose alpha is rebuilt from brightness. Render
 * drives the cycle: a throttled Scan caches the source renderers under the map's layers, per-frame
 * filtering builds Draw entries, and SyncProxy moves one proxy per entry onto a private layer. Two
 * render targets alternate so a slow readback never blocks the next capture. The readback then
 * fills the output texture and publishes the capture parameters that TryGetShown returns. Project
 * uses the parameters of the latest render, so it can be ahead of the frame being shown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlwaysMap
{
    // Owns the render texture, render camera, and throttled scene scan while
    // the expanded map is visible.
    internal sealed class VanillaMapRenderer : IDisposable
    {
        /// <summary>
        /// ProxyLayer is both the layer every proxy object is placed on and the camera's only
        /// culling layer, so it must not hold any other visible scene objects.
        /// </summary>
        internal VanillaMapRenderer(int proxyLayer = 30)
        {
            ProxyLayer = proxyLayer;
        }

        internal int Resolution
        {
            get { return resolution; }
            // Clamped to 64..1024, so 2000 becomes 1024 and 10 becomes 64; EnsureResources reads
            // it as the longer side of both render targets.
            set { resolution = Mathf.Clamp(value, 64, 1024); }
        }
        internal float RefreshRate
        {
            get { return refreshRate; }
            set
            {
                // NaN or infinity falls back to 10; finite values are held to 1..60, so 120
                // becomes 60 and 0 becomes 1.
                refreshRate = Finite(value)
                    ? Mathf.Clamp(value, 1f, 60f) : 10f;
            }
        }
        /// <summary>
        /// Stays -1 until a Render call gets past validation; after that it holds the number of
        /// Draw entries built by the last call, and zero means nothing was rendered.
        /// </summary>
        internal int LastDrawCount { get; private set; } = -1;
        /// <summary>
        /// Null until EnsureResources first creates the output texture, and again after
        /// ReleaseTarget or Dispose.
        /// </summary>
        public Texture Texture { get { return output; } }

        /// <summary>
        /// Returns true when a capture was issued or an earlier frame is still valid. worldCenter
        /// is in map units and is scaled by map.Scale. Floors more than one away from selectedFloor
        /// are never drawn. reveal drops renderers under a MapModule. viewYaw, in degrees, spins
        /// the view about the vertical axis.
        /// </summary>
        public bool Render(Map map, Vector3 worldCenter, int selectedFloor,
                           float pixelsPerWorldUnit, float viewportWidth,
                           float viewportHeight, bool reveal,
                           float viewYaw = 0f)
        {
            // The rendering flag guards against re-entry while a capture is in progress inside
            // this method.
            if (disposed || rendering)
                return false;
            // A missing map drops every proxy and cached source, so nothing from a destroyed map
            // stays on the proxy layer.
            if (!map)
            {
                ClearProxies();
                sourceMapId = sourceScene = 0;
                hasFrame = false;
                return false;
            }
            // A different map instance or the same map in a reloaded scene counts as a new source.
            // The cache is then rebuilt from scratch, and the one-shot pixel log is armed again.
            if (sourceMapId != map.GetInstanceID() ||
                sourceScene != map.gameObject.scene.handle)
            {
                ClearProxies();
                sourceMapId = map.GetInstanceID();
                sourceScene = map.gameObject.scene.handle;
                hasFrame = diagnosedFrame = hasShown = false;
            }
            // Bad sizes or centres return false without touching hasFrame, so the previous frame
            // stays usable for Project.
            if (!Finite(pixelsPerWorldUnit) || pixelsPerWorldUnit <= 0f ||
                !Finite(viewportWidth) || !Finite(viewportHeight) ||
                viewportWidth <= 0f || viewportHeight <= 0f ||
                !Finite(map.Scale) || map.Scale <= 0f ||
                !Finite(worldCenter.x) || !Finite(worldCenter.z))
                return false;

            // Unscaled time keeps the rescan timer running while the game's time scale is zero.
            float now = Time.unscaledTime;
            if (now >= nextScan)
            {
                Scan(map);
                // While a level generator exists and reports itself not yet generated, rescans run
                // every 0.1 s so new geometry appears quickly; otherwise they run every 1.5 s.
                bool levelPending = LevelGenerator.Instance &&
                                    !LevelGenerator.Instance.Generated;
                nextScan = now + (levelPending ? .1f : 1.5f);
            }
            MapLayer focus = null;
            foreach (MapLayer layer in map.Layers)
            {
                if (!layer)
                    continue;
                // Picks the layer nearest the selected floor. Ties keep the earlier layer because
                // the comparison is strict. With floor 1 and layers 0 then 2, layer 0 wins. The
                // long casts stop the subtraction from overflowing at int extremes.
                if (!focus || Math.Abs((long)layer.layer - selectedFloor) <
                    Math.Abs((long)focus.layer - selectedFloor))
                    focus = layer;
            }
            draws.Clear();
            // Every proxy is hidden first; SyncProxy re-enables only those that get a Draw this
            // call, so dropped sources vanish from the capture.
            foreach (Proxy proxy in proxies.Values)
                if (proxy.renderer)
                    proxy.renderer.enabled = false;
            foreach (Source source in sources.Values)
            {
                MeshRenderer renderer = source.renderer;
                MapLayer owner = source.layer;
                // Skips disabled renderers, renderers without a mesh, and any floor more than one
                // away; with floor 3, only layers 2, 3 and 4 pass.
                if (!renderer || !renderer.enabled || !source.filter ||
                    !source.filter.sharedMesh || !owner ||
                    Math.Abs((long)owner.layer - selectedFloor) > 1)
                    continue;

                if (reveal && source.module)
                    continue;
                bool inactiveRoute = false;
                // Only the objects between the renderer and its layer are checked with activeSelf.
                // An inactive layer or an inactive object above the layer does not hide its meshes
                // here.
                for (Transform ancestor = renderer.transform;
                     ancestor && ancestor != owner.transform;
                     ancestor = ancestor.parent)
                {
                    if (!ancestor.gameObject.activeSelf)
                    {
                        inactiveRoute = true;
                        break;
                    }
                }
                if (inactiveRoute)
                    continue;
                Matrix4x4 matrix = renderer.localToWorldMatrix;
                if (source.doorLeaf)
                {
                    // A door leaf is skipped when its door target is gone or inactive, or when a
                    // hinge was once recorded but has since been destroyed. It is also skipped
                    // when that hinge reports broken or dead.
                    if (!source.door || !source.doorTarget || !source.doorHinge ||
                        !source.doorTarget.gameObject.activeInHierarchy ||
                        (source.hadPhysicalHinge && !source.physicalHinge) ||
                        (source.physicalHinge &&
                         (source.physicalHinge.broken || source.physicalHinge.dead)))
                        continue;
                    // Expresses the leaf's mesh relative to the hinge through the inverse hinge
                    // matrix, then re-places it at the door target's pose. The target's position
                    // is scaled by map.Scale and offset by the layer's origin and
                    // map.GetLayerPosition for that layer, so the drawn leaf follows the target
                    // rather than the live hinge.
                    matrix = Matrix4x4.TRS(source.doorTarget.position * map.Scale +
                                           owner.transform.position +
                                           map.GetLayerPosition(owner.layer),
                        source.doorTarget.rotation, source.doorHinge.lossyScale) *
                        source.doorHinge.worldToLocalMatrix * matrix;
                }
                // Computed in long for the same overflow reason as the focus search.
                long offset = (long)owner.layer - selectedFloor;
                // The selected floor is brought to local height 0; floors below and above use the
                // y of map.GetLayerPosition(2) and (3). Subtracting the layer's own local y gives
                // the shift needed. With local y 5 and target 0, the elevator is -5.
                float floorY = offset == 0 ? 0f : offset < 0
                    ? map.GetLayerPosition(2).y : map.GetLayerPosition(3).y;
                Vector3 elevator = new Vector3(0f,
                    floorY - owner.transform.localPosition.y, 0f);
                // The shift is in the parent's local space, so it is turned into a world vector
                // through the parent to respect parent rotation and scale.
                if (owner.transform.parent)
                    elevator = owner.transform.parent.TransformVector(elevator);
                matrix = Matrix4x4.Translate(elevator) * matrix;
                draws.Add(new Draw
                {
                    source = source,
                    mesh = source.filter.sharedMesh,
                    matrix = matrix,
                    neighbour = offset != 0
                });
            }
            // Recorded before the empty check, so Diagnose reports drawn=0 when every source was
            // filtered out.
            LastDrawCount = draws.Count;
            if (draws.Count == 0)
            {
                // With nothing to draw, both the projection frame and the shown snapshot are
                // invalidated, and TryGetShown then returns false.
                hasFrame = false;
                hasShown = false;
                return false;
            }

            rendering = true;
            // hasFrame is cleared before the try block, so an exception while rendering leaves it
            // false. The earlier value is restored only when both slots are busy.
            bool hadFrame = hasFrame;
            hasFrame = false;
            // Saved because the synchronous readback changes RenderTexture.active; the finally
            // block puts it back for the rest of the game's rendering.
            RenderTexture previous = RenderTexture.active;
            try
            {
                EnsureResources(viewportWidth / viewportHeight);
                // The focus layer's position anchors map coordinates. The fallback is the map's
                // OverLayerParent, then the map's own transform.
                Vector3 origin = focus ? focus.transform.position
                    : map.OverLayerParent ? map.OverLayerParent.position
                                          : map.transform.position;
                Vector3 center = worldCenter * map.Scale + origin;
                // Both bounds start at the centre's height, so the clip range always contains the
                // centre even when all meshes lie to one side.
                float minimum = center.y, maximum = center.y;
                foreach (Draw draw in draws)
                {
                    // SyncProxy places and enables the proxy here, before the camera renders.
                    SyncProxy(draw, now);
                    Vector3 meshCenter = draw.matrix.MultiplyPoint3x4(
                        draw.mesh.bounds.center);
                    Vector3 extents = draw.mesh.bounds.extents;
                    // Vertical half-extent of the transformed box, from the absolute second-row
                    // matrix entries. For a mesh with extents (2,1,3) rotated 90° about X, the row
                    // is (0,0,-1), giving 3.
                    float halfHeight = Mathf.Abs(draw.matrix.m10) * extents.x +
                                       Mathf.Abs(draw.matrix.m11) * extents.y +
                                       Mathf.Abs(draw.matrix.m12) * extents.z;
                    maximum = Mathf.Max(maximum, meshCenter.y + halfHeight);
                    minimum = Mathf.Min(minimum, meshCenter.y - halfHeight);
                }
                // The preferred slot alternates each capture. If its readback is still pending the
                // other slot is tried, and if both are pending no new capture is made this call.
                int slot = writeTarget;
                if (pending[slot])
                    slot = 1 - slot;
                if (pending[slot])
                {
                    // Both double-buffer slots are mid-readback.
                    hasFrame = hadFrame;
                    return hasFrame;
                }
                writeTarget = 1 - slot;
                RenderTexture target = targets[slot];
                // Capture parameters are stored per slot, so ShowFrame later publishes the values
                // that belong to that slot's pixels and not to a newer render.
                targetCenter[slot] = new Vector2(worldCenter.x, worldCenter.z);
                targetPpu[slot] = pixelsPerWorldUnit;
                targetWidth[slot] = viewportWidth;
                targetHeight[slot] = viewportHeight;
                // A disabled camera renders only through the explicit Render call below. The
                // culling mask limits it to the proxy layer.
                camera.enabled = false;
                camera.targetTexture = target;
                camera.cullingMask = 1 << ProxyLayer;
                camera.renderingPath = RenderingPath.Forward;
                camera.depthTextureMode = DepthTextureMode.Depth;
                camera.orthographic = true;
                camera.aspect = viewportWidth / viewportHeight;
                // Half the visible height in world units. A 400-pixel viewport at 4 pixels per
                // unit with scale 1 gives 50, so the view spans 100 units top to bottom.
                camera.orthographicSize = viewportHeight * map.Scale /
                                          (2f * pixelsPerWorldUnit);
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
                camera.useOcclusionCulling = false;
                camera.allowHDR = camera.allowMSAA = false;
                float yaw = Finite(viewYaw) ? viewYaw : 0f;
                // Pitch 90 looks straight down from 10 units above the highest mesh. The same
                // isolation offset as the proxies keeps camera and proxies aligned wherever they
                // sit.
                camera.transform.SetPositionAndRotation(
                    new Vector3(center.x, maximum + 10f, center.z) +
                    IsolationOffset,
                    Quaternion.Euler(90f, yaw, 0f));
                camera.nearClipPlane = 0.01f;
                // The camera sits 10 above the top, so reaching the lowest mesh needs maximum -
                // minimum + 10. The extra 10 and the floor of 20 add margin.
                camera.farClipPlane = Mathf.Max(20f, maximum - minimum + 20f);
                camera.Render();
                // Without async GPU readback support, the frame is read back at once on this
                // thread.
                if (asyncReadback)
                {
                    pending[slot] = true;
                    // The callback captures this call's slot so its completion clears the right
                    // pending flag. The data then flows into the shared output texture.
                    AsyncGPUReadback.Request(target, 0,
                        TextureFormat.RGBA32, request =>
                    {
                        CompleteReadback(slot, request);
                    });
                }
                else
                {
                    ReadTransparentOutputSync(target, slot);
                }
                // These describe the render just issued and feed Project right away. The shown
                // snapshot only changes when the readback finishes.
                frameWidth = viewportWidth;
                frameHeight = viewportHeight;
                frameScale = map.Scale;
                frameSpan = camera.orthographicSize * 2f;
                float radians = yaw * Mathf.Deg2Rad;
                frameYawSin = Mathf.Sin(radians);
                frameYawCos = Mathf.Cos(radians);
                frameOrigin = origin;
                frameCenter = center;
                hasFrame = true;
            }
            finally
            {
                RenderTexture.active = previous;
                rendering = false;
            }
            return hasFrame;
        }

        /// <summary>
        /// Cached facts about one source renderer, keyed by its instance ID and refreshed on every
        /// scan.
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
            /// <summary>
            /// True when the renderer is the door hinge or lies beneath it, so Render re-places it
            /// at the door target.
            /// </summary>
            internal bool doorLeaf;
            /// <summary>
            /// Sticky: once a hinge has been seen it stays true, so the hinge being destroyed later
            /// hides the leaf.
            /// </summary>
            internal bool hadPhysicalHinge;
        }

        private sealed class Proxy
        {
            internal MeshRenderer source;
            internal MeshRenderer renderer;
            internal MeshFilter filter;
            /// <summary>
            /// The slot count used when last synced, so the next sync can clear that many per-slot
            /// property blocks.
            /// </summary>
            internal int materialCount;
            internal readonly List<Material> materials = new List<Material>();
            internal float nextMaterialSync;
            internal bool neighbour;
        }

        /// <summary>
        /// One mesh to capture this call, with its final world matrix; neighbour marks a floor
        /// other than the selected one.
        /// </summary>
        private struct Draw
        {
            internal Source source;
            internal Mesh mesh;
            internal Matrix4x4 matrix;
            internal bool neighbour;
        }

        /// <summary>
        /// Rebuilds the set of live renderer IDs from the map root, its active parent, its
        /// over-layer parent and each layer. It then drops cached sources whose renderer was
        /// destroyed or not found this pass, destroying their proxies as well.
        /// </summary>
        private void Scan(Map map)
        {
            scanned.Clear();
            layers.Clear();
            foreach (MapLayer layer in map.Layers)
            {
                if (layer)
                    layers.Add(layer);
            }
            // The same renderer can be reached from several roots; AddRenderers counts each
            // instance ID only once per scan.
            AddRenderers(map.transform);
            if (map.ActiveParent)
                AddRenderers(map.ActiveParent.transform);
            if (map.OverLayerParent)
                AddRenderers(map.OverLayerParent);
            foreach (MapLayer layer in layers)
                AddRenderers(layer.transform);

            // Stale IDs are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            stale.Clear();
            foreach (KeyValuePair<int, Source> pair in sources)
            {
                if (!pair.Value.renderer || !scanned.Contains(pair.Key))
                    stale.Add(pair.Key);
            }
            foreach (int instance in stale)
            {
                sources.Remove(instance);
                if (proxies.TryGetValue(instance, out Proxy proxy))
                {
                    DestroyProxy(proxy);
                    proxies.Remove(instance);
                }
            }
        }

        /// <summary>
        /// Registers every MeshRenderer under root, inactive ones included, that belongs to one of
        /// the layers found in this scan.
        /// </summary>
        private void AddRenderers(Transform root)
        {
            if (!root)
                return;
            scanBuffer.Clear();
            root.GetComponentsInChildren(true, scanBuffer);
            foreach (MeshRenderer renderer in scanBuffer)
            {
                if (!renderer)
                    continue;
                int instance = renderer.GetInstanceID();
                if (!scanned.Add(instance))
                    continue;

                MapLayer owner = renderer.GetComponentInParent<MapLayer>(true);
                // A renderer whose nearest MapLayer is not in the current list is removed from
                // scanned again, so a cached source for it becomes stale.
                if (!owner || !layers.Contains(owner))
                {
                    scanned.Remove(instance);
                    continue;
                }
                // An existing entry is reused unless its renderer died or the ID now maps to a
                // different object; component links are refreshed either way.
                if (!sources.TryGetValue(instance, out Source source) ||
                    !source.renderer ||
                    source.renderer != renderer)
                {
                    source = new Source { renderer = renderer };
                    sources[instance] = source;
                }
                source.filter = renderer.GetComponent<MeshFilter>();
                source.layer = owner;
                source.module = renderer.GetComponentInParent<MapModule>(true);
                DirtFinderMapDoorTarget doorTarget =
                    renderer.GetComponentInParent<DirtFinderMapDoorTarget>(true);
                // Door data is filled only when the door target has a hinge transform; otherwise
                // the fields keep what earlier scans set.
                if (doorTarget && doorTarget.HingeTransform)
                {
                    source.door = doorTarget;
                    source.doorTarget = doorTarget.Target;
                    source.doorHinge = doorTarget.HingeTransform;
                    source.doorLeaf = renderer.transform == source.doorHinge ||
                        renderer.transform.IsChildOf(source.doorHinge);
                    if (source.doorTarget)
                    {
                        source.physicalHinge =
                            source.doorTarget.GetComponent<PhysGrabHinge>();
                        source.hadPhysicalHinge |=
                            source.physicalHinge != null;
                    }
                }
            }
        }

        /// <summary>
        /// Appends each floor number that has a usable mesh and is not already in the list;
        /// existing entries of the caller's list are kept.
        /// </summary>
        internal void CollectFloors(List<int> into)
        {
            foreach (Source source in sources.Values)
            {
                if (source.layer && source.renderer && source.filter &&
                    source.filter.sharedMesh && !into.Contains(source.layer.layer))
                    into.Add(source.layer.layer);
            }
        }

        // Bounds of the meshes belonging to one floor, in Map units.
        internal bool TryGetFloorBounds(Map map, int floor,
            out Vector2 min, out Vector2 max)
        {
            // Only renderer bounds centres are gathered, so the box covers mesh centres, not their
            // full extents. With no active mesh on the floor the result is false and both corners
            // are zero.
            bool any = false;
            min = max = Vector2.zero;
            foreach (Source source in sources.Values)
            {
                if (!source.layer || source.layer.layer != floor ||
                    !source.renderer || !source.renderer.gameObject.activeInHierarchy)
                    continue;
                Vector3 center = source.renderer.bounds.center;
                Vector3 origin = source.layer.transform.position;
                // Offsets from the owning layer's position, divided by map.Scale. A centre 10
                // world units right of the layer at scale 2 maps to x = 5.
                Vector2 mapped = new Vector2((center.x - origin.x) / map.Scale,
                    (center.z - origin.z) / map.Scale);
                if (!any)
                {
                    min = max = mapped;
                    any = true;
                }
                else
                {
                    min = Vector2.Min(min, mapped);
                    max = Vector2.Max(max, mapped);
                }
            }
            return any;
        }

        // Diagnostic breakdown for the log: how many scanned renderers fall
        // on each floor and why some did not become proxies.
        internal string Diagnose(int selectedFloor, bool reveal)
        {
            // Counters per floor: total, disabled, no mesh, hidden by an inactive object below the
            // layer, and skipped as module under reveal. This mirrors the filters in Render.
            var perFloor = new SortedDictionary<int, int[]>();
            foreach (Source source in sources.Values)
            {
                if (!source.layer || !source.renderer)
                    continue;
                if (!perFloor.TryGetValue(source.layer.layer, out int[] c))
                    perFloor[source.layer.layer] = c = new int[5];
                c[0]++;
                if (!source.renderer.enabled) c[1]++;
                if (!source.filter || !source.filter.sharedMesh) c[2]++;
                // The same activeSelf walk as in Render, stopping at the layer transform.
                for (Transform probe = source.renderer.transform;
                     probe && probe != source.layer.transform; probe = probe.parent)
                {
                    if (!probe.gameObject.activeSelf)
                    {
                        c[3]++;
                        break;
                    }
                }
                if (reveal && source.module) c[4]++;
            }
            var builder = new StringBuilder("Map layers (viewing floor " +
                                            selectedFloor + "): ");
            foreach (KeyValuePair<int, int[]> pair in perFloor)
            {
                builder.Append('[').Append(pair.Key).Append(": ")
                    .Append(pair.Value[0]).Append(" meshes, ")
                    .Append(pair.Value[1]).Append(" off, ")
                    .Append(pair.Value[2]).Append(" no mesh, ")
                    .Append(pair.Value[3]).Append(" hidden, ")
                    .Append(pair.Value[4]).Append(" module] ");
            }
            builder.Append("drawn=").Append(LastDrawCount);
            return builder.ToString();
        }

        /// <summary>
        /// Maps a position in map units to viewport pixels with the origin at the top left.
        /// Example: height 400, span 100, yaw 0; a point 10 right and 5 above centre lands at
        /// (width/2 + 40, 180). Returns zero until a frame has been rendered.
        /// </summary>
        public Vector2 Project(Vector3 worldPosition)
        {
            if (!hasFrame)
                return Vector2.zero;
            // Same conversion Render uses to place the camera centre.
            Vector3 point = worldPosition * frameScale + frameOrigin;
            float dx = point.x - frameCenter.x;
            float dz = point.z - frameCenter.z;
            // Screen right follows world +X and screen up follows +Z.
            float rx = dx * frameYawCos - dz * frameYawSin;
            // Rotates the offset by the view yaw; screen y then decreases as ry grows.
            float ry = dx * frameYawSin + dz * frameYawCos;
            return new Vector2(frameWidth * .5f + rx * frameHeight / frameSpan,
                               frameHeight * (.5f - ry / frameSpan));
        }

        /// <summary>
        /// Treats the black-cleared capture as colour over black. The brightest channel becomes
        /// alpha and the colour is divided by it with rounding. Example: (100,50,0) gives alpha 100
        /// and colour (255,128,0). Pure black becomes fully clear.
        /// </summary>
        private static Color32 Transparent(Color32 pixel)
        {
            int alpha = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
            if (alpha == 0)
                return new Color32(0, 0, 0, 0);
            // Full HUD palette: nonzero RGB peels back to its true geometry
            // colour rather than a muted mask.
            return new Color32(
                (byte)((pixel.r * 255 + alpha / 2) / alpha),
                (byte)((pixel.g * 255 + alpha / 2) / alpha),
                (byte)((pixel.b * 255 + alpha / 2) / alpha), (byte)alpha);
        }

        /// <summary>
        /// The pending flag is cleared first, even when disposed or failing, so the slot can be
        /// reused by the next capture.
        /// </summary>
        private void CompleteReadback(int slot, AsyncGPUReadbackRequest request)
        {
            if (slot >= 0 && slot < pending.Length)
                pending[slot] = false;
            if (disposed || !output)
                return;
            try
            {
                if (request.hasError)
                    return;
                NativeArray<Color32> pixels = request.GetData<Color32>();
                NativeArray<Color32> transparent = output.GetRawTextureData<Color32>();
                // Output may have been recreated at another size since the request; mismatched
                // data is dropped instead of copied.
                if (pixels.Length != transparent.Length)
                    return;
                // Logs the raw captured pixels before conversion, once per source map.
                DiagnoseFrame(sources.Count, pixels);
                for (int i = 0; i < transparent.Length; i++)
                    transparent[i] = Transparent(pixels[i]);
                output.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                ShowFrame(slot);
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("Map readback failed: " + exception.Message);
            }
        }

        /// <summary>
        /// ReadPixels copies from the active render texture, so the target is made active first.
        /// Render's finally block restores the previous one.
        /// </summary>
        private void ReadTransparentOutputSync(RenderTexture target, int slot)
        {
            RenderTexture.active = target;
            output.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0,
                              recalculateMipMaps: false);
            // Converted in place inside the output texture's own buffer, then uploaded with Apply.
            NativeArray<Color32> pixels = output.GetRawTextureData<Color32>();
            DiagnoseFrame(sources.Count, pixels);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Transparent(pixels[i]);
            output.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            ShowFrame(slot);
        }

        // Stage the just-completed frame into the consistent snapshot, tagged with its own slot's capture params.
        private void ShowFrame(int slot)
        {
            // The snapshot is taken from the slot that produced these pixels, so it matches the
            // texture even when another render has been issued since.
            shownCenter = targetCenter[slot];
            shownPpu = targetPpu[slot];
            shownWidth = targetWidth[slot];
            shownHeight = targetHeight[slot];
            hasShown = true;
        }

        // The atomically displayed frame and its capture-time projection
        // parameters. HUD/blit sample this texture and its snapshot together; newer camera renders cannot change either side.
        internal bool TryGetShown(out Vector2 center, out float pixelsPerWorldUnit,
            out float width, out float height)
        {
            center = shownCenter;
            pixelsPerWorldUnit = shownPpu;
            width = shownWidth;
            height = shownHeight;
            // False until a frame has been displayed, or after output was destroyed.
            return hasShown && output;
        }

        private void DiagnoseFrame(int sourceCount, NativeArray<Color32> data)
        {
            // Runs once per source map: the flag is cleared only when Render sees a new map or
            // scene.
            if (diagnosedFrame)
                return;
            diagnosedFrame = true;
            try
            {
                int rgbNonBlack = 0, alphaNonzero = 0, inconsistent = 0;
                // Counts pixels with colour, pixels with alpha, and pixels with colour but zero
                // alpha in the captured data.
                for (int i = 0; i < data.Length; i++)
                {
                    Color32 pixel = data[i];
                    bool rgb = pixel.r != 0 || pixel.g != 0 || pixel.b != 0;
                    if (rgb)
                        rgbNonBlack++;
                    if (pixel.a != 0)
                        alphaNonzero++;
                    else if (rgb)
                        inconsistent++;
                }
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("Vanilla map native frame map=" + sourceMapId +
                        " scene=" + sourceScene + " sourceRenderers=" + sourceCount +
                        " proxies=" + proxies.Count + " size=" + output.width + "x" + output.height +
                        " pixels=" + data.Length + " nonblackRGB=" + rgbNonBlack +
                        " nonzeroAlpha=" + alphaNonzero +
                        " RGBWithZeroAlpha=" + inconsistent +
                        " (native alpha diagnostic; output alpha is reconstructed from max RGB)");
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("Vanilla map pixel diagnostic failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Added to every proxy and to the camera alike, so their relative placement stays the same
        /// while both are moved far down.
        /// </summary>
        private static readonly Vector3 IsolationOffset = new Vector3(0f, -10000f, 0f);
        private readonly int ProxyLayer;
        /// <summary>
        /// Read once for the whole process and chooses between the async and sync readback paths.
        /// </summary>
        private static readonly bool asyncReadback = SystemInfo.supportsAsyncGPUReadback;
        private readonly RenderTexture[] targets = new RenderTexture[2];
        /// <summary>
        /// True while a slot's async readback is outstanding; ReleaseTarget clears both.
        /// </summary>
        private readonly bool[] pending = new bool[2];
        private Camera camera;
        /// <summary>
        /// Slot to try first on the next capture; Render flips it after each capture.
        /// </summary>
        private int writeTarget;
        private int resolution = 256;
        private float refreshRate = 10f;
        private int sourceMapId, sourceScene;
        private Texture2D output;
        private bool disposed;
        private bool rendering;
        private bool diagnosedFrame;
        private bool hasFrame;
        /// <summary>
        /// Unscaled time of the next allowed Scan; ClearProxies sets it to negative infinity to
        /// force one at once.
        /// </summary>
        private float nextScan;
        private float frameWidth, frameHeight;
        private float frameScale, frameSpan;
        private float frameYawSin;
        /// <summary>
        /// Cosine 1 with sine 0 is the zero-yaw rotation.
        /// </summary>
        private float frameYawCos = 1f;
        private Vector3 frameOrigin, frameCenter;
        private Vector2 shownCenter;
        private float shownPpu;
        private float shownWidth, shownHeight;
        private bool hasShown;

        private readonly Dictionary<int, Source> sources = new Dictionary<int, Source>();
        private readonly Dictionary<int, Proxy> proxies = new Dictionary<int, Proxy>();
        private readonly Vector2[] targetCenter = new Vector2[2];
        private readonly float[] targetPpu = new float[2];
        private readonly float[] targetWidth = new float[2];
        private readonly float[] targetHeight = new float[2];
        private readonly List<MeshRenderer> scanBuffer = new List<MeshRenderer>();
        private readonly HashSet<int> scanned = new HashSet<int>();
        private readonly HashSet<MapLayer> layers = new HashSet<MapLayer>();
        private readonly List<int> stale = new List<int>();
        /// <summary>
        /// Reused between calls so the per-frame filtering does not allocate a new list.
        /// </summary>
        private readonly List<Draw> draws = new List<Draw>();
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// Factor applied to colour alpha on floors next to the selected one.
        /// </summary>
        private const float NeighbourAlpha = .35f;

        /// <summary>
        /// Creates or reuses the proxy for one draw, copies materials and property blocks at most
        /// once a second, and applies the draw matrix as position, rotation and scale.
        /// </summary>
        private void SyncProxy(Draw draw, float now)
        {
            MeshRenderer source = draw.source.renderer;
            int instance = source.GetInstanceID();
            // A proxy whose source object changed or whose components were destroyed is replaced
            // instead of patched.
            if (proxies.TryGetValue(instance, out Proxy proxy) &&
                (!ReferenceEquals(proxy.source, source) ||
                 !proxy.renderer || !proxy.filter))
            {
                DestroyProxy(proxy);
                proxies.Remove(instance);
                proxy = null;
            }
            if (proxy == null)
            {
                GameObject holder = new GameObject(
                    "AlwaysMap.MeshProxy." + instance,
                    typeof(MeshFilter), typeof(MeshRenderer));
                // Hidden, unsaved and kept across scene loads, so proxies live only in this
                // renderer's dictionary until DestroyProxy.
                holder.hideFlags = HideFlags.HideAndDontSave;
                holder.layer = ProxyLayer;
                UnityEngine.Object.DontDestroyOnLoad(holder);
                proxy = new Proxy {
                    source = source,
                    filter = holder.GetComponent<MeshFilter>(),
                    renderer = holder.GetComponent<MeshRenderer>(),
                    nextMaterialSync = float.NegativeInfinity
                };
                proxy.renderer.shadowCastingMode = ShadowCastingMode.Off;
                proxy.renderer.receiveShadows = false;
                proxies.Add(instance, proxy);
            }
            if (proxy.filter.sharedMesh != draw.mesh)
                proxy.filter.sharedMesh = draw.mesh;
            if (proxy.neighbour != draw.neighbour)
            {
                proxy.neighbour = draw.neighbour;
                // Switching between selected and neighbour floor forces an immediate material sync
                // so dimming follows at once.
                proxy.nextMaterialSync = float.NegativeInfinity;
            }
            if (now >= proxy.nextMaterialSync)
            {
                // Throttled to 1 s.
                proxy.nextMaterialSync = now + 1f;
                // Old overrides are cleared first, per slot up to the previous count, so blocks
                // from an earlier material layout do not linger.
                proxy.renderer.SetPropertyBlock(null);
                for (int slot = 0; slot < proxy.materialCount; slot++)
                    proxy.renderer.SetPropertyBlock(null, slot);
                proxy.materials.Clear();
                source.GetSharedMaterials(proxy.materials);
                proxy.renderer.SetSharedMaterials(proxy.materials);
                proxy.materialCount = proxy.materials.Count;
                properties.Clear();
                source.GetPropertyBlock(properties);
                if (draw.neighbour)
                    Dim(properties, proxy.materials.Count > 0
                        ? proxy.materials[0] : null);
                proxy.renderer.SetPropertyBlock(
                    properties.isEmpty ? null : properties);
                for (int slot = 0; slot < proxy.materialCount; slot++)
                {
                    properties.Clear();
                    source.GetPropertyBlock(properties, slot);
                    if (draw.neighbour)
                        Dim(properties,
                            proxy.materials[Mathf.Min(slot,
                                                      proxy.materials.Count - 1)]);
                    proxy.renderer.SetPropertyBlock(
                        properties.isEmpty ? null : properties, slot);
                }
            }
            Matrix4x4 local = Matrix4x4.Translate(IsolationOffset) * draw.matrix;
            // Scale is the length of each basis column. A negative determinant means a mirrored
            // matrix, shown as a negative x scale. Uniform scale 2 gives (2,2,2).
            Vector3 x = local.GetColumn(0), y = local.GetColumn(1), z = local.GetColumn(2);
            Vector3 lossy = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f)
                lossy.x = -lossy.x;
            // Rotation comes from the normalised forward and up columns; if either is near zero
            // length, the source's own rotation is used.
            Quaternion rotation = lossy.y > 1E-6f && lossy.z > 1E-6f
                ? Quaternion.LookRotation(z / lossy.z, y / lossy.y)
                : source.transform.rotation;
            proxy.renderer.transform.SetPositionAndRotation(local.GetColumn(3), rotation);
            proxy.renderer.transform.localScale = lossy;
            proxy.renderer.enabled = true;
        }

        /// <summary>
        /// Overrides alpha on _Color and _TintColor with the material's value times the neighbour
        /// factor, replacing any such colour copied from the source block. Alpha 1 becomes 0.35.
        /// </summary>
        private static void Dim(MaterialPropertyBlock block, Material material)
        {
            if (!material) return;
            if (material.HasProperty("_Color"))
            {
                Color value = material.GetColor("_Color");
                value.a *= NeighbourAlpha;
                block.SetColor("_Color", value);
            }
            if (material.HasProperty("_TintColor"))
            {
                Color value = material.GetColor("_TintColor");
                value.a *= NeighbourAlpha;
                block.SetColor("_TintColor", value);
            }
        }

        private static void DestroyProxy(Proxy proxy)
        {
            if (proxy.renderer)
            {
                // Destroy takes effect later in the frame, so the proxy is hidden and deactivated
                // first to keep it out of a capture made before then.
                proxy.renderer.enabled = false;
                proxy.renderer.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(proxy.renderer.gameObject);
            }
            else if (proxy.filter)
            {
                UnityEngine.Object.Destroy(proxy.filter.gameObject);
            }
        }

        /// <summary>
        /// Drops every proxy and every cached source and scan set, and forces a full rescan on the
        /// next Render.
        /// </summary>
        private void ClearProxies()
        {
            foreach (Proxy proxy in proxies.Values)
                DestroyProxy(proxy);
            proxies.Clear();
            sources.Clear();
            draws.Clear();
            scanned.Clear();
            layers.Clear();
            scanBuffer.Clear();
            stale.Clear();
            nextScan = float.NegativeInfinity;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Creates the hidden camera on first use and sizes the targets from resolution and aspect.
        /// At resolution 256 an aspect of 2 gives 256x128 and 0.5 gives 128x256. Existing resources
        /// are kept when the size matches and the targets still exist.
        /// </summary>
        private void EnsureResources(float aspect)
        {
            if (!camera)
            {
                GameObject holder = new GameObject("AlwaysMap.RenderCamera", typeof(Camera));
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);
                camera = holder.GetComponent<Camera>();
                camera.enabled = false;
            }
            int width = Mathf.Clamp(Mathf.RoundToInt(resolution *
                                    Mathf.Min(1f, aspect)), 1, resolution);
            int height = Mathf.Clamp(Mathf.RoundToInt(resolution /
                                     Mathf.Max(1f, aspect)), 1, resolution);
            if (targets[0] && targets[0].width == width &&
                targets[0].height == height && targets[0].IsCreated() &&
                output && output.width == width && output.height == height)
                return;

            ReleaseTarget();
            for (int slot = 0; slot < targets.Length; slot++)
            {
                targets[slot] = new RenderTexture(width, height, 24,
                                                  RenderTextureFormat.ARGB32);
                targets[slot].name = "AlwaysMap.VanillaMap" + slot;
                targets[slot].hideFlags = HideFlags.HideAndDontSave;
                targets[slot].filterMode = FilterMode.Point;
                targets[slot].wrapMode = TextureWrapMode.Clamp;
                targets[slot].antiAliasing = 1;
            }
            try
            {
                foreach (RenderTexture target in targets)
                {
                    if (!target.Create())
                        throw new InvalidOperationException("Could not create the AlwaysMap render texture.");
                }
                output = new Texture2D(width, height, TextureFormat.RGBA32, false);
                output.name = "AlwaysMap.TransparentMap";
                output.hideFlags = HideFlags.HideAndDontSave;
                output.filterMode = FilterMode.Point;
                output.wrapMode = TextureWrapMode.Clamp;
            }
            catch
            {
                // On failure, every partly created texture is released before the exception
                // reaches Render, whose finally still restores the active target.
                ReleaseTarget();
                throw;
            }
        }

        /// <summary>
        /// Detaches the camera, destroys both targets and the output texture, resets slot state,
        /// and invalidates both the projection frame and the shown snapshot.
        /// </summary>
        private void ReleaseTarget()
        {
            if (camera)
                camera.targetTexture = null;
            foreach (RenderTexture target in targets)
            {
                if (!target) continue;
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
            for (int slot = 0; slot < targets.Length; slot++)
            {
                targets[slot] = null;
                pending[slot] = false;
            }
            writeTarget = 0;
            if (output)
                UnityEngine.Object.Destroy(output);
            output = null;
            hasFrame = false;
            hasShown = false;
        }

        /// <summary>
        /// Safe to call more than once; later Render calls return false at once because disposed is
        /// set.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            ClearProxies();
            ReleaseTarget();
            if (camera)
            {
                camera.enabled = false;
                UnityEngine.Object.Destroy(camera.gameObject);
            }
            camera = null;
        }
    }
}
