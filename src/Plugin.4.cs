/*
 * Draws a minimap overlay in game levels, with markers for players, enemies, valuables, items,
 * carts and navigation targets on the local player's floor. Update gates all work on being in a
 * level with no menu or text input, resets cached state on scene change and rescans scene objects
 * once per second. OnGUI calls Draw, which places the window from config, renders the base map
 * through the VanillaMapRenderer at a throttled rate and projects every marker through that
 * renderer. A key toggles edit mode, which frees the cursor for moving, resizing, panning and
 * zooming the window.
 */
using System;

namespace AlwaysMap
{
    /// <summary>
    /// A negative execution order makes Unity run this component's Update and LateUpdate before
    /// scripts that keep the default order.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(-1000)]
    [BepInEx.BepInPlugin(Id, "Always Map 常驻地图", "1.1.0")]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Id = "com.branonix.repo.alwaysmap";
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// One shared blue is used for carts, other players and the local player's arrow.
        /// </summary>
        private static readonly UnityEngine.Color MarkerBlue = new UnityEngine.Color(.1f, .55f, 1f);
        private BepInEx.Configuration.ConfigEntry<bool> visible, reveal, playersOn, enemiesOn, valuablesOn, namesOn, follow;
        private BepInEx.Configuration.ConfigEntry<bool> itemsOn, navigationOn, hintsOn, legendOn, selfOn, cartsOn;
        private BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> toggleKey, editKey;
        private BepInEx.Configuration.ConfigEntry<float> x, y, size, zoom, minValue, mapFps;
        private BepInEx.Configuration.ConfigEntry<int> mapResolution;
        private UnityEngine.Texture2D dotTexture, arrowTexture;
        /// <summary>
        /// Together with boundsFloor, this caches the fixed map centre used when follow is off.
        /// Draw recomputes it every 2 seconds or when the floor changes.
        /// </summary>
        private float nextBounds;
        /// <summary>
        /// int.MinValue means no floor cached yet. A scene change resets it to this value.
        /// </summary>
        private int boundsFloor = int.MinValue;
        /// <summary>
        /// The midpoint of the map objects' bounding box on the cached floor, in world x/z.
        /// </summary>
        private UnityEngine.Vector2 mapCenter;
        /// <summary>
        /// The map area's screen rect from the latest Draw. HandleMouse uses it to hit-test, and
        /// Marker uses its size to cull markers.
        /// </summary>
        private UnityEngine.Rect currentMapRect;
        /// <summary>
        /// The NavMeshPath is reused for every path query. The route holds a copy of its corners
        /// from the last successful query.
        /// </summary>
        private readonly UnityEngine.AI.NavMeshPath navigationPath = new UnityEngine.AI.NavMeshPath();
        private float nextPath;
        /// <summary>
        /// lastDestination is shared by all navigation targets. A destination more than 1 unit from
        /// it forces a new path query.
        /// </summary>
        private UnityEngine.Vector3 lastDestination;
        private UnityEngine.Vector3[] route = Array.Empty<UnityEngine.Vector3>();
        /// <summary>
        /// nextRender throttles base-map renders to the configured fps. frameReady records whether
        /// the last render succeeded, and frameMap is the Map instance it used.
        /// </summary>
        private float nextRender;
        private bool frameReady;
        private Map frameMap;
        private readonly VanillaMapRenderer vanilla = new VanillaMapRenderer();
        /// <summary>
        /// These hold the results of the once-per-second scans. They start empty, so drawing before
        /// the first scan iterates nothing.
        /// </summary>
        private PlayerAvatar[] players = Array.Empty<PlayerAvatar>();
        private EnemyParent[] enemies = Array.Empty<EnemyParent>();
        private ValuableObject[] valuables = Array.Empty<ValuableObject>();
        /// <summary>
        /// -1 starts as no scene, so the first Update always takes the scene-change branch.
        /// </summary>
        private int scene = -1;
        private float nextScan, nextError;
        private bool editing, dragging, resizing, panning;
        /// <summary>
        /// pan is a world x/z offset added to the map centre. The Reset button, the Follow toggle
        /// and a scene change clear it.
        /// </summary>
        private UnityEngine.Vector2 lastMouse, pan;
        private UnityEngine.Rect window;
        private UnityEngine.GUIStyle text, small;
        private UnityEngine.CursorLockMode previousLock;
        private bool previousVisible;
        /// <summary>
        /// This list is passed to DisableControlsExcept and is never added to in this class.
        /// </summary>
        private readonly System.Collections.Generic.List<InputKey> noGameKeys = new System.Collections.Generic.List<InputKey>();

        private void Awake()
        {
            Log = Logger;
            // With auto-save off, values changed on every drag frame stay in memory. The file is
            // written only by the explicit Config.Save calls on toggle, on mouse release and in
            // StopEditing.
            Config.SaveOnConfigSet = false;
            // All entries are bound through LangHost between Init and Finish.
            LangHost.Init(Config);
            visible = LangHost.Bind("visible", true); toggleKey = LangHost.Bind("toggle", UnityEngine.KeyCode.F4);
            editKey = LangHost.Bind("edit", UnityEngine.KeyCode.F5);
            reveal = LangHost.Bind("reveal", true); follow = LangHost.Bind("follow", true);
            playersOn = LangHost.Bind("players", true); selfOn = LangHost.Bind("self", true); cartsOn = LangHost.Bind("carts", true);
            enemiesOn = LangHost.Bind("enemies", true); valuablesOn = LangHost.Bind("valuables", true);
            namesOn = LangHost.Bind("labels", true); itemsOn = LangHost.Bind("items", true);
            navigationOn = LangHost.Bind("navigation", true); hintsOn = LangHost.Bind("hints", true);
            // A value of 0 lets every valuable with a positive dollar value through the filter in
            // Draw.
            legendOn = LangHost.Bind("legend", true); minValue = LangHost.Bind("minvalue",0f,new BepInEx.Configuration.AcceptableValueRange<float>(0,1_000_000));
            x = LangHost.Bind("x", .74f, new BepInEx.Configuration.AcceptableValueRange<float>(0, 1));
            y = LangHost.Bind("y", .04f, new BepInEx.Configuration.AcceptableValueRange<float>(0, 1));
            // These bounds match the clamp HandleMouse applies when resizing.
            size = LangHost.Bind("size", 360f, new BepInEx.Configuration.AcceptableValueRange<float>(240, 900));
            zoom = LangHost.Bind("zoom", 5f, new BepInEx.Configuration.AcceptableValueRange<float>(.5f, 30));
            mapFps = LangHost.Bind("fps", 10f, new BepInEx.Configuration.AcceptableValueRange<float>(2, 30));
            mapResolution = LangHost.Bind("resolution", 256, new BepInEx.Configuration.AcceptableValueRange<int>(128, 512));
            LangHost.Finish();
            Log.LogInfo("Always Map 1.1.0 loaded: " + toggleKey.Value + " toggle, " + editKey.Value + " edit. Local display only.");
        }
        /// <summary>
        /// The map counts as active only when a Map instance exists and the current level is not
        /// the menu, lobby or arena.
        /// </summary>
        private bool InLevel() => Map.Instance && !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsArena();
        private bool InputAllowed()
        {
            // Input is allowed only when no text field is active and no menu page is open.
            // Otherwise key presses could toggle the map while the player types.
            return SemiFunc.NoTextInputsActive() && (!MenuManager.instance || !MenuManager.instance.currentMenuPage);
        }
        private void Update()
        {
            try
            {
                LangHost.Tick();
                // Leaving a level ends edit mode, so the cursor state saved on entry is restored.
                if (!InLevel()) { StopEditing(); return; }
                if (!InputAllowed()) { StopEditing(); return; }
                // The toggle is saved at once. Hiding the map also leaves edit mode.
                if (UnityEngine.Input.GetKeyDown(toggleKey.Value)) { visible.Value = !visible.Value; if (!visible.Value) StopEditing(); Config.Save(); }
                if (visible.Value && UnityEngine.Input.GetKeyDown(editKey.Value))
                {
                    if (editing) StopEditing();
                    else { previousLock = UnityEngine.Cursor.lockState; previousVisible = UnityEngine.Cursor.visible; editing = true; }
                }
                if (editing && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape)) StopEditing();
                // Game controls are disabled with a .1 s value renewed every frame while editing,
                // so they return soon after editing stops.
                if (editing && InputManager.instance) InputManager.instance.DisableControlsExcept(.1f, noGameKeys);
                // Any change of the active scene's handle counts as a new scene.
                int currentScene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                // Zeroing the timers and frameMap forces an immediate rescan, a bounds recompute
                // and a map render in the new scene. It also drops the pan.
                if (currentScene != scene) { scene = currentScene; pan = UnityEngine.Vector2.zero; frameReady = false; frameMap = null; boundsFloor = int.MinValue; nextBounds = nextScan = nextRender = 0; }
                // Scanning stops while the map is hidden, so the cached arrays can be a second old
                // when it reappears.
                if (!visible.Value) return;
                if (UnityEngine.Time.unscaledTime >= nextScan)
                {
                    // Unscaled time keeps the 1-second rescan running even when the game's time
                    // scale is zero.
                    nextScan = UnityEngine.Time.unscaledTime + 1;
                    players = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(UnityEngine.FindObjectsSortMode.None);
                    enemies = UnityEngine.Object.FindObjectsByType<EnemyParent>(UnityEngine.FindObjectsSortMode.None);
                    valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(UnityEngine.FindObjectsSortMode.None);
                    MapExtras.Scan();
                }
            }
            catch (Exception e) { Report(e); StopEditing(); }
        }
        private void LateUpdate()
        {
            // LateUpdate runs after every Update. Here it re-applies the cursor unlock and input
            // blocks that other scripts may have reset during that frame.
            if (!editing) return;
            // This repeats Update's gate, because LateUpdate can run in a frame where Update
            // returned early.
            if (!InLevel() || !InputAllowed()) { StopEditing(); return; }
            SemiFunc.CursorUnlock(.1f);
            if (InputManager.instance) { InputManager.instance.DisableControlsExcept(.1f, noGameKeys); SemiFunc.InputDisableAiming(); SemiFunc.InputDisableMovement(); }
            if (PlayerController.instance) PlayerController.instance.InputDisable(.1f);
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }
        private void StopEditing()
        {
            // The guard makes repeated calls harmless. Without it, a second call would overwrite
            // the cursor with the stale saved state and save again.
            if (!editing) return;
            editing = dragging = resizing = panning = false;
            UnityEngine.Cursor.lockState = previousLock; UnityEngine.Cursor.visible = previousVisible;
            Config.Save();
        }
        /// <summary>
        /// frameReady is cleared, so the map is not drawn from an old frame after re-enabling until
        /// a new render succeeds.
        /// </summary>
        private void OnDisable() { StopEditing(); frameReady = false; }
        /// <summary>
        /// The icon textures are flagged HideAndDontSave, so they are destroyed explicitly here
        /// along with the renderer.
        /// </summary>
        private void OnDestroy() { StopEditing(); vanilla.Dispose(); if (dotTexture) UnityEngine.Object.Destroy(dotTexture); if (arrowTexture) UnityEngine.Object.Destroy(arrowTexture); }
        /// <summary>
        /// Warnings are limited to one per 10 seconds. Exceptions raised every frame would
        /// otherwise flood the log.
        /// </summary>
        private void Report(Exception e) { if (UnityEngine.Time.unscaledTime < nextError) return; nextError = UnityEngine.Time.unscaledTime + 10; Logger.LogWarning(e.ToString()); }
        /// <summary>
        /// Floors are 4-unit height bands, shifted by .1 so points just below a boundary count as
        /// the upper floor. For example, y 3.95 gives 4.05/4, which is floor 1, and y 7.8 gives
        /// 1.975, which is also floor 1.
        /// </summary>
        private static int Floor(float height) => UnityEngine.Mathf.FloorToInt((height + .1f) / 4);
        private void OnGUI()
        {
            // Outside edit mode only Repaint events draw. In edit mode, mouse and layout events
            // must also reach HandleMouse and the buttons.
            if (!visible.Value || !InLevel()) return;
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint && !editing) return;
            try { Draw(); } catch (Exception e) { Report(e); }
        }
        private void Draw()
        {
            // The styles are built lazily here, because GUI.skin is only available inside OnGUI.
            if (text == null)
            {
                text = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 12, alignment = UnityEngine.TextAnchor.MiddleLeft };
                text.normal.textColor = UnityEngine.Color.white;
                small = new UnityEngine.GUIStyle(text) { fontSize = 11 };
            }
            // The panel is a square of the configured size, shrunk to fit the screen with a 6 px
            // margin on each side.
            float panel = UnityEngine.Mathf.Min(size.Value, UnityEngine.Screen.width - 12, UnityEngine.Screen.height - 12);
            // The hint strip sits above the map, and the legend and edit controls sit below it.
            // For example, a 360 px panel with hints and legend gives 360+28+22 = 410 px of
            // height.
            float hint = hintsOn.Value ? 28 : 0, legend = legendOn.Value ? 22 : 0, controls = editing ? 82 : 0;
            float height = UnityEngine.Mathf.Min(panel + hint + legend + controls, UnityEngine.Screen.height - 12);
            // x and y are fractions of the free screen space. For example, x .74 on a 1920 px
            // screen with a 360 px panel gives a left edge at .74*1560 = 1154.4.
            window = new UnityEngine.Rect(x.Value * UnityEngine.Mathf.Max(0, UnityEngine.Screen.width - panel), y.Value * UnityEngine.Mathf.Max(0, UnityEngine.Screen.height - height), panel, height);
            var area = new UnityEngine.Rect(window.x, window.y + hint, panel, height - hint - legend - controls);
            currentMapRect = area;
            // Mouse handling runs before drawing, so it hit-tests against the window and map rect
            // computed in this same pass.
            HandleMouse();
            if (hintsOn.Value) UnityEngine.GUI.Label(new UnityEngine.Rect(window.x + 6, window.y + 2, panel - 12, 24), Lang.Title(editing, editKey.Value, toggleKey.Value), text);

            // Without a PlayerController, the centre and floor fall back to the world origin.
            UnityEngine.Vector3 player = PlayerController.instance ? PlayerController.instance.transform.position : UnityEngine.Vector3.zero;
            int floor = Floor(player.y);
            UnityEngine.Vector2 centre = new UnityEngine.Vector2(player.x, player.z);
            // With follow off, the view centres on the current floor's map objects instead of on
            // the player.
            if (!follow.Value)
            {
                if (UnityEngine.Time.unscaledTime >= nextBounds || boundsFloor != floor)
                {
                    nextBounds = UnityEngine.Time.unscaledTime + 2; boundsFloor = floor;
                    bool set = false;
                    UnityEngine.Vector2 min = default, max = default;
                    foreach (var obj in Map.Instance.GetComponentsInChildren<MapObject>(true))
                    {
                        // Only objects whose parent transform is on the same 4-unit floor band
                        // contribute to the bounds.
                        if (!obj || !obj.parent || Floor(obj.parent.position.y) != floor) continue;
                        var p = obj.parent.position;
                        UnityEngine.Vector2 v = new UnityEngine.Vector2(p.x, p.z);
                        if (!set) { min = max = v; set = true; }
                        else { min = UnityEngine.Vector2.Min(min, v); max = UnityEngine.Vector2.Max(max, v); }
                    }
                    // If no object matched, the player's own x/z serves as the centre.
                    mapCenter = set ? (min + max) * .5f : centre;
                }
                centre = mapCenter;
            }
            centre += pan;
            // Inside the group, coordinates are relative to the map area and clipped to it. The
            // finally block keeps BeginGroup and EndGroup balanced even when drawing throws.
            UnityEngine.GUI.BeginGroup(area);
            try
            {
            var origin = new UnityEngine.Vector2(area.width / 2, area.height / 2);
            bool repaint = UnityEngine.Event.current.type == UnityEngine.EventType.Repaint;
            // A new render happens once per 1/fps seconds, or at once when Map.Instance changed.
            // For example, 10 fps gives a render every .1 s of unscaled time.
            if (repaint && (UnityEngine.Time.unscaledTime >= nextRender || frameMap != Map.Instance))
            {
                nextRender = UnityEngine.Time.unscaledTime + 1 / mapFps.Value;
                vanilla.RefreshRate = mapFps.Value; vanilla.Resolution = mapResolution.Value;
                // The render centre takes its height from the player and its x/z from the chosen
                // centre plus pan.
                var localCentre = new UnityEngine.Vector3(centre.x, player.y, centre.y);
                // Render's result decides whether the texture and all markers are drawn. Until it
                // succeeds, a waiting message is shown instead.
                frameReady = vanilla.Render(Map.Instance, localCentre, floor, zoom.Value, area.width, area.height, reveal.Value);
                frameMap = Map.Instance;
            }
            if (frameReady && vanilla.Texture) UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(0,0,area.width,area.height), vanilla.Texture, UnityEngine.ScaleMode.StretchToFill, true);
            else UnityEngine.GUI.Label(new UnityEngine.Rect(12,28,area.width-24,50), Lang.Pick("Waiting for vanilla map...","等待原版地图生成…"), text);
            // Markers draw only on Repaint with a ready frame, because positions come from the
            // renderer's last projection.
            if (repaint && frameReady && valuablesOn.Value)
                foreach (var val in valuables)
                {
                    // A valuable is skipped if it is destroyed, inactive, committed to extraction,
                    // dead, unpriced, worth nothing or below the minimum value.
                    if (!val || !val.isActiveAndEnabled || val.committedToExtraction) continue;
                    if (val.physGrabObject && val.physGrabObject.dead) continue;
                    if (!val.dollarValueSet || val.dollarValueCurrent <= 0 || val.dollarValueCurrent < minValue.Value) continue;
                    Marker(val.transform.position, "dot", namesOn.Value ? "$" + UnityEngine.Mathf.RoundToInt(val.dollarValueCurrent) : "", UnityEngine.Color.yellow, floor, centre, origin);
                }
            // An enemy is shown only if it has spawned, is active and is not dead or in its death
            // impulse.
            if (repaint && frameReady && enemiesOn.Value)
                foreach (var spawn in enemies)
                    if (spawn && spawn.Spawned && spawn.Enemy && spawn.Enemy.isActiveAndEnabled && !(spawn.Enemy.Health && (spawn.Enemy.Health.dead || spawn.Enemy.Health.deadImpulse)))
                        Marker(spawn.Enemy.transform.position, "dot", namesOn.Value ? MapExtras.EnemyName(spawn, Lang.Idx == 1) : "", UnityEngine.Color.red, floor, centre, origin);
            if (repaint && frameReady && itemsOn.Value)
                foreach (var item in MapExtras.Items(Lang.Idx == 1))
                    Marker(item.Position, "dot", namesOn.Value ? item.Label : "", UnityEngine.Color.white, floor, centre, origin);
            // Each navigation target gets its own path and edge-clamped marker through
            // NavigationMarker.
            if (repaint && frameReady && navigationOn.Value)
                foreach (var target in MapExtras.Navigation(Lang.Idx == 1)) NavigationMarker(target, player, floor, centre, origin, area);
            if (repaint && frameReady && cartsOn.Value)
                foreach (var cart in MapExtras.Carts(Lang.Idx == 1))
                    Marker(cart.Position, "box", namesOn.Value ? cart.Label : "", MarkerBlue, floor, centre, origin);
            // Players are drawn last, so their markers sit on top of all other markers.
            if (repaint && frameReady && (playersOn.Value || selfOn.Value))
                foreach (var avatar in players)
                {
                    // The local avatar is governed by the self setting, and all other avatars by
                    // the players setting.
                    if (!avatar || !avatar.isActiveAndEnabled || !avatar.spawned || (avatar.isLocal ? !selfOn.Value : !playersOn.Value)) continue;
                    // Dead or disabled avatars are placed at their death head if one exists. The
                    // local player uses the controller's position.
                    UnityEngine.Vector3 p = (avatar.deadSet || avatar.isDisabled) && avatar.playerDeathHead
                        ? avatar.playerDeathHead.transform.position
                        : avatar.isLocal && PlayerController.instance ? PlayerController.instance.transform.position : avatar.transform.position;
                    if (Floor(p.y) != floor) continue;
                    if (avatar.isLocal)
                    {
                        var forward = PlayerController.instance ? PlayerController.instance.transform.forward : avatar.transform.forward;
                        // Atan2(x, z) gives 0 degrees facing +z and 90 degrees facing +x. That
                        // angle rotates the arrow icon.
                        float heading = UnityEngine.Mathf.Atan2(forward.x, forward.z) * UnityEngine.Mathf.Rad2Deg;
                        DrawIcon(Project(p, centre, origin), "arrow", MarkerBlue, heading);
                        if (namesOn.Value) DrawMarkerLabel(Project(p, centre, origin), Lang.You, MarkerBlue);
                    }
                    else Marker(p, "dot", namesOn.Value ? avatar.playerName : "", MarkerBlue, floor, centre, origin);
                }
            // The floor and zoom readout is drawn in the map area's top-left corner.
            if (hintsOn.Value) UnityEngine.GUI.Label(new UnityEngine.Rect(4, 0, 240, 20), Lang.Position(floor, zoom.Value), small);
            }
            finally { UnityEngine.GUI.EndGroup(); }
            if (legendOn.Value) UnityEngine.GUI.Label(new UnityEngine.Rect(window.x + 6, area.yMax + 1, panel - 12, 20), Lang.Legend, small);
            // The controls block starts 2 px below the legend strip, inside the 82 px that Draw
            // reserved while editing.
            if (editing) DrawControls(area.yMax + legend + 2);
        }
        private void DrawControls(float top)
        {
            float left = window.x + 7, width = (window.width - 14) / 2;
            // Reset restores zoom to 5, the bound default, and clears the pan.
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(left, top, width, 23), Lang.Reset)) { pan = UnityEngine.Vector2.zero; zoom.Value = 5; }
            // Switching follow mode clears the pan, since the offset was relative to the previous
            // centre.
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(left + width, top, width, 23), Lang.Follow(follow.Value))) { follow.Value = !follow.Value; pan = UnityEngine.Vector2.zero; }
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(left, top + 26, width * 2, 23), Lang.SaveExit(editKey.Value))) StopEditing();
            if (hintsOn.Value) UnityEngine.GUI.Label(new UnityEngine.Rect(left, top + 51, window.width - 25, 19), Lang.EditHint, small);
            // This 10 px cyan square marks the resize corner, inside the 22 px hit zone
            // HandleMouse tests.
            Fill(new UnityEngine.Rect(window.xMax - 14, window.yMax - 14, 10, 10), UnityEngine.Color.cyan);
        }
        /// <summary>
        /// This method only acts in edit mode. A mouse-down picks one mode, drag events apply
        /// deltas, and mouse-up ends the mode and saves.
        /// </summary>
        private void HandleMouse()
        {
            if (!editing) return;
            UnityEngine.Event e = UnityEngine.Event.current;
            UnityEngine.Vector2 p = e.mousePosition;
            if (e.type == UnityEngine.EventType.MouseDown && window.Contains(p))
            {
                // A left click in the bottom-right 22 px corner resizes the window. Any other left
                // click above the map's bottom edge drags it, so clicks on the legend and buttons
                // below pass through.
                if (e.button == 0) { resizing = new UnityEngine.Rect(window.xMax - 22, window.yMax - 22, 22, 22).Contains(p); dragging = !resizing && p.y <= currentMapRect.yMax; }
                if (e.button == 1 && currentMapRect.Contains(p)) panning = true;
                // Consuming the event keeps the buttons drawn later in this pass from also
                // reacting to it.
                if (dragging || resizing || panning) { lastMouse = p; e.Use(); }
            }
            if (e.type == UnityEngine.EventType.MouseDrag && (dragging || resizing || panning))
            {
                var delta = p - lastMouse; lastMouse = p;
                // Resizing follows only horizontal movement, since the panel stays square.
                if (resizing) size.Value = UnityEngine.Mathf.Clamp(size.Value + delta.x, 240, 900);
                else if (panning) pan += new UnityEngine.Vector2(-delta.x, delta.y) / zoom.Value;
                else { x.Value = UnityEngine.Mathf.Clamp01((window.x + delta.x) / UnityEngine.Mathf.Max(1, UnityEngine.Screen.width - window.width)); y.Value = UnityEngine.Mathf.Clamp01((window.y + delta.y) / UnityEngine.Mathf.Max(1, UnityEngine.Screen.height - window.height)); }
                e.Use();
            }
            if (e.type == UnityEngine.EventType.MouseUp && (dragging || resizing || panning)) { dragging = resizing = panning = false; Config.Save(); e.Use(); }
            // Each scroll step scales zoom by 1.12 to the power of -delta.y. For example, delta.y
            // 3 at zoom 5 gives about 3.56, clamped to .5–30.
            if (e.type == UnityEngine.EventType.ScrollWheel && window.Contains(p)) { zoom.Value = UnityEngine.Mathf.Clamp(zoom.Value * UnityEngine.Mathf.Pow(1.12f, -e.delta.y), .5f, 30); e.Use(); }
        }
        /// <summary>
        /// Projection is delegated entirely to the renderer's Project, using the frame it last
        /// rendered.
        /// </summary>
        private UnityEngine.Vector2 Project(UnityEngine.Vector3 p, UnityEngine.Vector2 centre, UnityEngine.Vector2 origin) => vanilla.Project(p);
        private void Marker(UnityEngine.Vector3 position, string symbol, string label, UnityEngine.Color color, int floor, UnityEngine.Vector2 centre, UnityEngine.Vector2 origin)
        {
            // Markers on another floor, or outside a Repaint event, draw nothing.
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint || Floor(position.y) != floor) return;
            var point = Project(position, centre, origin);
            // The culling margins let a marker just off the map still show part of its label. At x
            // < -180, the 170 px label starting 9 px right of the point is fully off the left
            // edge.
            if (point.x < -180 || point.y < -24 || point.x > currentMapRect.width + 12 || point.y > currentMapRect.height + 24) return;
            // The previous GUI colour is restored, so later labels are not tinted.
            var old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = color;
            DrawIcon(point, symbol, color, 0);
            if (label.Length > 0) UnityEngine.GUI.Label(new UnityEngine.Rect(point.x + 9, point.y - 8, 170, 20), label, small);
            UnityEngine.GUI.color = old;
        }
        private void DrawMarkerLabel(UnityEngine.Vector2 point, string label, UnityEngine.Color color)
        {
            var old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = color;
            UnityEngine.GUI.Label(new UnityEngine.Rect(point.x + 9, point.y - 8, 170, 20), label, small);
            UnityEngine.GUI.color = old;
        }
        /// <summary>
        /// Dots and arrows are tinted textures. A box is an outline built from filled strips.
        /// </summary>
        private void DrawIcon(UnityEngine.Vector2 point, string shape, UnityEngine.Color color, float angle)
        {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            // The textures are recreated whenever missing, including after OnDestroy or an
            // external unload.
            if (!dotTexture) dotTexture = MakeIcon(false);
            if (!arrowTexture) arrowTexture = MakeIcon(true);
            // Four 1.5 px strips form a 10x10 outline centred on the point.
            if (shape == "box")
            {
                float s = 5;
                Fill(new UnityEngine.Rect(point.x - s, point.y - s, 10, 1.5f), color);
                Fill(new UnityEngine.Rect(point.x - s, point.y + s - 1.5f, 10, 1.5f), color);
                Fill(new UnityEngine.Rect(point.x - s, point.y - s, 1.5f, 10), color);
                Fill(new UnityEngine.Rect(point.x + s - 1.5f, point.y - s, 1.5f, 10), color);
                return;
            }
            var oldColor = UnityEngine.GUI.color;
            var oldMatrix = UnityEngine.GUI.matrix;
            UnityEngine.GUI.color = color;
            try
            {
                // The arrow is drawn at 17 px and the dot at 7 px, both centred on the point.
                float scale = shape == "arrow" ? 17 : 7;
                // The rotation is applied to the GUI matrix, which the finally block restores.
                // Otherwise every later element would stay rotated.
                if (shape == "arrow") UnityEngine.GUIUtility.RotateAroundPivot(angle, point);
                UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(point.x - scale / 2, point.y - scale / 2, scale, scale), shape == "arrow" ? arrowTexture : dotTexture);
            }
            finally
            {
                UnityEngine.GUI.matrix = oldMatrix;
                UnityEngine.GUI.color = oldColor;
            }
        }
        private static UnityEngine.Texture2D MakeIcon(bool arrow)
        {
            // A 32x32 white mask is built, with alpha carrying the shape.
            var pixels = new UnityEngine.Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres map to the range -1..1 around the texture centre.
                    float px = (x + .5f - 16) / 16, py = (y + .5f - 16) / 16;
                    // The arrow tapers to zero width at py .95, starts at py -.72, and has a notch
                    // cut into the centre of its base below py -.3. The dot is a disc where
                    // px²+py² ≤ .88.
                    bool inside = arrow
                        ? py >= -.72f && py <= .95f && UnityEngine.Mathf.Abs(px) <= (.95f - py) * .48f && (py > -.3f || UnityEngine.Mathf.Abs(px) > -py * .25f)
                        : px * px + py * py <= .88f;
                    pixels[y * 32 + x] = new UnityEngine.Color32(255, 255, 255, inside ? (byte)255 : (byte)0);
                }
            var texture = new UnityEngine.Texture2D(32, 32, UnityEngine.TextureFormat.RGBA32, false)
            { hideFlags = UnityEngine.HideFlags.HideAndDontSave, filterMode = UnityEngine.FilterMode.Bilinear, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            // Apply without mipmaps also drops the CPU-side pixel copy, since the texture is never
            // read back.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return texture;
        }
        private void NavigationMarker(MapExtras.MarkerData target, UnityEngine.Vector3 local, int floor, UnityEngine.Vector2 centre, UnityEngine.Vector2 origin, UnityEngine.Rect viewport)
        {
            if (Floor(target.Position.y) != floor) return;
            // A path is recomputed every .75 s, or sooner when the target is more than 1 unit from
            // the last destination.
            if (UnityEngine.Time.unscaledTime >= nextPath || (target.Position - lastDestination).sqrMagnitude > 1)
            {
                nextPath = UnityEngine.Time.unscaledTime + .75f; lastDestination = target.Position;
                // The path starts from the avatar's last navmesh position when one is available,
                // because the player's own position may lie off the navmesh.
                var start = PlayerController.instance && PlayerController.instance.playerAvatarScript ? PlayerController.instance.playerAvatarScript.LastNavmeshPosition : local;
                // If no path is found, the route is cleared and no line is drawn.
                route = UnityEngine.AI.NavMesh.CalculatePath(start, target.Position, UnityEngine.AI.NavMesh.AllAreas, navigationPath)
                    ? navigationPath.corners : Array.Empty<UnityEngine.Vector3>();
            }
            for (int i = 1; i < route.Length; i++)
            {
                // A segment is drawn only when both its ends are on the shown floor.
                if (Floor(route[i - 1].y) != floor || Floor(route[i].y) != floor) continue;
                var a = Project(route[i - 1], centre, origin); var b = Project(route[i], centre, origin);
                Line(a, b, new UnityEngine.Color(target.Color.r, target.Color.g, target.Color.b, .65f), 2);
            }
            UnityEngine.Vector2 p = Project(target.Position, centre, origin);
            float margin = 15;
            UnityEngine.Vector2 mapCentre = new UnityEngine.Vector2(viewport.width / 2f, viewport.height / 2f);
            UnityEngine.Vector2 offset = p - mapCentre;
            // The marker is clamped to a rectangle inset 15 px. For example, a 360x250 viewport
            // gives half sizes 165 and 110.
            float halfWidth = UnityEngine.Mathf.Max(1, mapCentre.x - margin), halfHeight = UnityEngine.Mathf.Max(1, mapCentre.y - margin);
            float outside = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(offset.x) / halfWidth, UnityEngine.Mathf.Abs(offset.y) / halfHeight);
            bool clipped = outside > 1;
            // Scaling the offset by its largest ratio puts the marker on the inset edge. For
            // example, an offset of (330, 55) gives a ratio of 2, so the marker lands at the
            // centre plus (165, 27.5).
            if (outside > 1) p = mapCentre + offset / outside;
            var old = UnityEngine.GUI.color; UnityEngine.GUI.color = target.Color;
            UnityEngine.GUI.Label(new UnityEngine.Rect(p.x - 7, p.y - 10, 24, 22), target.Symbol, text);
            // The distance is straight-line from the player, not along the route.
            string distance = UnityEngine.Mathf.RoundToInt(UnityEngine.Vector3.Distance(local, target.Position)) + "m";
            string label = namesOn.Value ? target.Label + " " + distance : distance;
            // The label is kept inside the viewport, even when the marker sits on the edge.
            float labelX = UnityEngine.Mathf.Clamp(p.x + 10, 2, UnityEngine.Mathf.Max(2, viewport.width - 150));
            float labelY = UnityEngine.Mathf.Clamp(p.y - 9, 2, UnityEngine.Mathf.Max(2, viewport.height - 22));
            UnityEngine.GUI.Label(new UnityEngine.Rect(labelX, labelY, 150, 22), label, small);
            UnityEngine.GUI.color = old;
            // A clamped target gets a small arrowhead on the edge, pointing away from the centre
            // toward it.
            if (clipped && offset.sqrMagnitude > .01f)
            {
                UnityEngine.Vector2 direction = offset.normalized, side = new UnityEngine.Vector2(-direction.y, direction.x);
                Line(p - direction * 12, p, target.Color, 2);
                Line(p, p - direction * 6 + side * 4, target.Color, 2);
                Line(p, p - direction * 6 - side * 4, target.Color, 2);
            }
        }
        /// <summary>
        /// A white texture tinted by GUI.color gives a solid rectangle, and the previous colour is
        /// restored afterwards.
        /// </summary>
        private static void Fill(UnityEngine.Rect r, UnityEngine.Color c)
        {
            var old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = c;
            UnityEngine.GUI.DrawTexture(r, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = old;
        }
        /// <summary>
        /// The GUI matrix is rotated around a to the segment's angle, then a thin rectangle as long
        /// as the segment is filled.
        /// </summary>
        private static void Line(UnityEngine.Vector2 a, UnityEngine.Vector2 b, UnityEngine.Color color, float thickness)
        {
            UnityEngine.Vector2 d = b - a;
            // Near-zero segments are skipped, since they would have no defined angle.
            if (d.sqrMagnitude < .001f) return;
            var old = UnityEngine.GUI.matrix; try
            {
                // 57.2957795 is the number of degrees per radian.
                UnityEngine.GUIUtility.RotateAroundPivot(UnityEngine.Mathf.Atan2(d.y, d.x) * 57.2957795f, a);
                Fill(new UnityEngine.Rect(a.x, a.y - thickness / 2, d.magnitude, thickness), color);
            }
            finally { UnityEngine.GUI.matrix = old; }
        }
    }
}
