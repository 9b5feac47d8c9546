using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace AlwaysMap;

[BepInPlugin(Id, "Always Map 常驻地图", "1.5.3")]
[DefaultExecutionOrder(-1000)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "com.branonix.repo.alwaysmap";
    /// <summary>
    /// Assigned from the BepInEx logger in Awake; it stays null until then, so nothing may log
    /// before Awake has run.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;
    /// <summary>
    /// Display switches. Awake also gathers the six dot switches and six label switches into
    /// kindDots and kindLabels in PickKind order, so the full-map filter buttons and the minimap
    /// read and write the very same entries.
    /// </summary>
    ConfigEntry<bool> visible, reveal, playersOn, enemiesOn, valuablesOn, follow, itemsOn, navigationOn,
        hintsOn, selfOn, cartsOn, rotateWithView, rotateInverted, placesOn, waypointsOn,
        labelPlayers, labelValuables, labelItems, labelEnemies, labelPlaces, labelWaypoints;
    /// <summary>
    /// Hotkeys read every Update with Input.GetKeyDown: minimap visibility, minimap edit mode and
    /// the full-screen map.
    /// </summary>
    ConfigEntry<KeyCode> toggleKey, editKey, fullKey;
    ConfigEntry<bool> allowTeleport;
    /// <summary>
    /// Full-map markers, rebuilt by CollectPicks on each Repaint event and emptied by CloseFull. An
    /// index into this list only means something within one GUI pass, so selection, the right-click
    /// target and navigation hold Pick.Key instead.
    /// </summary>
    readonly List<Pick> picks = new(128);
    /// <summary>
    /// Set whenever the full map's centre, zoom or floor changes; DrawFull then re-renders after
    /// 0.05 s instead of waiting for the regular 0.2 s refresh.
    /// </summary>
    bool fullDirty = true;
    /// <summary>
    /// Full-map scale in GUI pixels per world unit, used by FullProject and FullUnproject; it
    /// survives closing and reopening the map.
    /// </summary>
    float fullZoom = 4f;
    /// <summary>
    /// Created fresh by OpenFull and disposed by CloseFull, so a non-null value goes together with
    /// an open full map.
    /// </summary>
    VanillaMapRenderer fullRenderer;
    /// <summary>
    /// When true, the next DrawFull calls FitFloor to frame the viewed floor; OpenFull, SetFloor
    /// and the Fit button set it, LocateOn clears it.
    /// </summary>
    bool fullFitPending = true;
    ConfigEntry<bool>[] kindDots;
    ConfigEntry<bool>[] kindLabels;
    /// <summary>
    /// Floors offered on the left panel, ascending; RefreshFloors rebuilds it at most once per
    /// second.
    /// </summary>
    readonly List<int> floorList = new();
    /// <summary>
    /// Must equal the number of PickKind values and the length of kindDots and kindLabels, which
    /// DrawRightPanel indexes up to it.
    /// </summary>
    const int KindCount = 6;
    /// <summary>
    /// Separate route caches for the white game-supplied target and the blue chosen target, so each
    /// keeps its own throttle times and corners.
    /// </summary>
    NavRoute vanillaRoute = new(), targetRoute = new();
    /// <summary>
    /// Scratch list filled by RouteDots; DrawRouteDots and PlaceDots read it straight after filling
    /// it, before any other call refills it.
    /// </summary>
    readonly List<Vector3> dotBuffer = new(256);
    /// <summary>
    /// Pools of world-space dot objects reused across frames; surplus entries are deactivated by
    /// HideFrom and all of them are destroyed by StopNav.
    /// </summary>
    readonly List<Transform> whiteDots = new(), blueDots = new();
    static readonly Color NavBlue = new(0.25f, 0.55f, 1f);
    /// <summary>
    /// When on, NavTick also places route dots as small spheres in the world every frame.
    /// </summary>
    ConfigEntry<bool> worldNav;
    NavTarget navTarget;
    /// <summary>
    /// First marker returned by MapExtras.Navigation, sampled every 0.3 s by NavTick; hasVanillaNav
    /// says whether that sample found one.
    /// </summary>
    MapExtras.MarkerData vanillaNav;
    bool hasVanillaNav;
    float nextNavScan;
    Mesh dotMesh;
    Material dotWhite, dotBlue;
    bool worldDotsShown;
    /// <summary>
    /// Minimap placement: x and y are fractions (0 to 1) of the free screen space left of and above
    /// the window, size is its side in pixels, zoom goes to the renderer.
    /// </summary>
    ConfigEntry<float> x, y, size, zoom, minValue, mapFps;
    ConfigEntry<int> mapResolution;
    Texture2D dotTexture, arrowTexture;
    float nextBounds;
    /// <summary>
    /// Starts at int.MinValue and is set back to it on scene change, so the next Draw sees a value
    /// unlike any ordinary floor and recomputes the static centre.
    /// </summary>
    int boundsFloor = int.MinValue;
    /// <summary>
    /// Cached centre of the current floor's bounding box, used when the minimap neither follows the
    /// player nor rotates.
    /// </summary>
    Vector2 mapCenter;
    Rect currentMapRect;
    float nextRender;
    /// <summary>
    /// frameReady records whether the last vanilla.Render call succeeded; frameMap is the Map it
    /// rendered, so a new Map instance forces a render before the timer runs out.
    /// </summary>
    bool frameReady;
    Map frameMap;
    /// <summary>
    /// Minimap renderer, alive for the whole component lifetime and disposed in OnDestroy; the full
    /// map uses its own instance in fullRenderer.
    /// </summary>
    readonly VanillaMapRenderer vanilla = new(30);
    /// <summary>
    /// Never filled; passed as the exception list each time game controls are disabled while a map
    /// takes the mouse.
    /// </summary>
    readonly List<InputKey> noGameKeys = new();
    /// <summary>
    /// nextScan throttles the scene-wide object searches in Update to once per second; nextError
    /// limits Report to one warning every 10 s.
    /// </summary>
    float nextScan, nextError;
    /// <summary>
    /// editing is minimap edit mode, in which the minimap takes mouse input; dragging, resizing and
    /// panning describe the current minimap mouse gesture; fullOpen means the full map is shown.
    /// </summary>
    bool editing, dragging, resizing, panning, fullOpen, fullDragging, fullFrameReady;
    /// <summary>
    /// pan is a world-space offset added to the minimap centre by right-dragging in edit mode;
    /// lastMouse is the previous mouse position of that gesture.
    /// </summary>
    Vector2 lastMouse, pan;
    Rect window;
    GUIStyle text, small;
    /// <summary>
    /// Cursor state saved when edit mode starts and restored by StopEditing.
    /// </summary>
    CursorLockMode previousLock;
    bool previousVisible;
    /// <summary>
    /// fullFloor is the floor being viewed and fullHomeFloor the player's floor at opening; scene
    /// holds the active scene handle, and a change of it resets per-level state in Update.
    /// </summary>
    int fullFloor, fullHomeFloor, scene = -1;
    float fullNextRender, fullNextDirty;
    /// <summary>
    /// fullPanAccum adds up the whole left-drag so a release after less than 6 px of movement
    /// counts as a click.
    /// </summary>
    Vector2 fullCenter, fullLastMouse, fullPanAccum;
    /// <summary>
    /// Pick.Key of the selected marker, or null; compared by reference in FindSelected.
    /// </summary>
    object selectedKey;
    /// <summary>
    /// Transient status line and the unscaled time until which DrawFullHint shows it.
    /// </summary>
    string fullMessage;
    float fullMessageUntil;
    /// <summary>
    /// Cursor state saved by OpenFull and restored by CloseFull, kept apart from the edit-mode
    /// copy.
    /// </summary>
    CursorLockMode fullPreviousLock;
    bool fullPreviousVisible;
    Rect fullMapRect;
    Vector2 listScroll;
    float nextFloorScan;
    /// <summary>
    /// rcDown is true while the right button is held, rcMenu once the hold has passed 0.25 s and
    /// the colour wheel is up; listCollapsed shrinks the locate list to one button.
    /// </summary>
    bool rcDown, rcMenu, listCollapsed;
    /// <summary>
    /// rcStart is the press point in screen GUI coordinates and the wheel's centre; rcWorld is the
    /// world XZ under it, where a wheel choice places a waypoint.
    /// </summary>
    Vector2 rcStart, rcWorld;
    float rcTime;
    /// <summary>
    /// Key of the marker under the right-click press, used if the button comes up before the wheel
    /// opens.
    /// </summary>
    object rcTargetKey;
    /// <summary>
    /// Requests one Diagnose log line on the next full-map render; set on opening and on a floor
    /// change.
    /// </summary>
    bool fullDiagnose;
    /// <summary>
    /// Four quarter-ring textures for the colour wheel, built on first use and destroyed in
    /// DestroyFullStyles.
    /// </summary>
    Texture2D[] radialTextures;
    GUIStyle flatButton, flatButtonActive;
    GUIStyle panelLabel, shadowLabel, centerLabel;
    Texture2D panelTexture, buttonTexture, buttonHotTexture, buttonOnTexture;

    /// <summary>
    /// Full-map layout in GUI pixels: left floor panel, right filter panel and the selection card
    /// size.
    /// </summary>
    const float PanelWidth = 156f, RightWidth = 214f, CardWidth = 204f, CardHeight = 110f;
    /// <summary>
    /// Locate-list width and the height of one list row, also the step taken down the left panel
    /// after its title.
    /// </summary>
    const float ListWidth = 232f, RowHeight = 30f;
    /// <summary>
    /// Order matters: the numeric value indexes kindDots, kindLabels and the names array in
    /// DrawRightPanel.
    /// </summary>
    enum PickKind { Teammate, Valuable, Item, Enemy, Place, Waypoint }

    /// <summary>
    /// One full-map marker. Position is a snapshot from collection time; Source and Player let
    /// LivePosition read a fresher value. Key is the underlying object (avatar, valuable, item or
    /// place transform, enemy parent or waypoint) and identifies the marker across rebuilds by
    /// reference.
    /// </summary>
    struct Pick {
        public PickKind Kind;
        public string Label;
        public Transform Source;
        public Vector3 Position;
        public object Key;
        /// <summary>
        /// Zero for every kind except places, where a non-zero value makes a teleport go through
        /// MapExtras.StandSpot; value 1 also turns the player to face the place.
        /// </summary>
        public int PlaceKind;
        public PlayerAvatar Player;
        public Color Color;
    }

    /// <summary>
    /// One row of the full map's locate list. The local player's row has a null Key, place rows a
    /// Transform Key and waypoint rows a Waypoint, which is how rows are sorted under their
    /// headers.
    /// </summary>
    struct LocateRow {
        public string Label;
        public string Tag;
        public Transform Source;
        public PlayerAvatar Player;
        public Waypoint Waypoint;
        /// <summary>
        /// True for the local player's own waypoints, which get a Delete button.
        /// </summary>
        public bool Mine;
        public object Key;
        public Color Color;

        /// <summary>
        /// Prefers the waypoint, then a living player's controller or networked position, then the
        /// transform; a row whose objects are all gone reads as the origin.
        /// </summary>
        public Vector3 Position {
            get {
                if (Waypoint != null) return Waypoint.Position;
                if (Player != null && !Player.deadSet && !Player.isDisabled) return PlayerWorldPosition(Player);
                return Source != null ? Source.position : Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Cached NavMesh route toward one destination, refreshed by UpdateRoute.
    /// </summary>
    sealed class NavRoute {
        /// <summary>
        /// Unscaled time after which the route is recalculated even if neither end moved.
        /// </summary>
        public float Next;
        /// <summary>
        /// Start and destination the cached path was computed for; a change of more than one unit
        /// at either end forces a recalculation.
        /// </summary>
        public Vector3 LastStart, LastDest;
        public readonly NavMeshPath Path = new();
        /// <summary>
        /// Path corners to draw; an empty array means no usable route.
        /// </summary>
        public Vector3[] Corners = Array.Empty<Vector3>();
    }

    // A vanilla marker that stops existing (door physically removed, cart committed, enemy dead/despawned)
    // drops the target instead of keeping a frozen position; a marker that was already empty stays put.
    sealed class NavTarget {
        /// <summary>
        /// Compared by reference with Pick.Key to tell whether a marker is the current target.
        /// </summary>
        public object Key;
        public string Label;
        public Transform Source;
        public PlayerAvatar Player;
        public Waypoint Waypoint;
        /// <summary>
        /// Position at the moment navigation started, used only for a target that never had a live
        /// object.
        /// </summary>
        public Vector3 Fixed;
        public bool HadObject;
    }

    /// <summary>
    /// Frees the GUI textures made by EnsureFullStyles and EnsureRadialTextures. They are created
    /// with HideAndDontSave, so scene loads do not unload them and they have to be destroyed here;
    /// nulling flatButton makes EnsureFullStyles rebuild everything if drawing resumes.
    /// </summary>
    void DestroyFullStyles() {
        foreach (Texture2D texture in new[] { panelTexture, buttonTexture, buttonHotTexture, buttonOnTexture }) if (texture) Destroy(texture);
        panelTexture = buttonTexture = buttonHotTexture = buttonOnTexture = null;
        if (radialTextures != null)
            foreach (Texture2D texture in radialTextures) if (texture) Destroy(texture);
        radialTextures = null;
        flatButton = flatButtonActive = panelLabel = shadowLabel = centerLabel = null;
    }

    /// <summary>
    /// The local avatar counts whenever it is active. For others, anything within one unit of (0,
    /// 0, 2) is rejected: an avatar at (0.5, 0, 2.5) lies 0.5 squared units away and stays hidden.
    /// </summary>
    static bool IsPlayerPresent(PlayerAvatar p) {
        if (p == null || !p.isActiveAndEnabled) return false;
        if (p.isLocal) return true;
        // A teammate still at Photon's default spawn (never synced) is not "here" yet.
        return (PlayerWorldPosition(p) - new Vector3(0f, 0f, 2f)).sqrMagnitude > 1f;
    }

    /// <summary>
    /// The local player reads the controller transform. Others read the networked
    /// clientPositionCurrent, except when it lies within 0.01 units of the origin, which is treated
    /// as not yet received, and then fall back to the avatar transform.
    /// </summary>
    static Vector3 PlayerWorldPosition(PlayerAvatar p) {
        if (p.isLocal && PlayerController.instance != null) return PlayerController.instance.transform.position;
        Vector3 position = p.clientPositionCurrent;
        return position.sqrMagnitude > 0.0001f ? position : p.transform.position;
    }

    /// <summary>
    /// Ends minimap edit mode first so its saved cursor state is restored before the full map saves
    /// its own. Centres on the player, records the home floor, and zeroes nextScan so the next
    /// Update rescans players, enemies and valuables instead of showing lists up to a second old.
    /// </summary>
    void OpenFull() {
        if (fullOpen) return;
        StopEditing();
        // A new renderer for every opening; CloseFull disposes it.
        fullRenderer = new VanillaMapRenderer(29);
        fullOpen = true;
        fullPreviousLock = Cursor.lockState;
        fullPreviousVisible = Cursor.visible;
        Vector3 position = PlayerController.instance != null ? PlayerController.instance.transform.position : Vector3.zero;
        fullHomeFloor = fullFloor = Floor(position.y);
        fullCenter = new Vector2(position.x, position.z);
        fullFitPending = true;
        fullDirty = true;
        fullFrameReady = false;
        selectedKey = null;
        fullMessage = null;
        rcDown = rcMenu = false;
        nextFloorScan = 0f;
        fullDiagnose = true;
        nextScan = 0f;
    }

    /// <summary>
    /// Restores the cursor saved by OpenFull and disposes the renderer. The navigation target and
    /// waypoints are kept, so a route chosen on the map stays on the minimap and in the world after
    /// closing. Returns at once when already closed, so the repeated calls from Update, LateUpdate
    /// and OnDisable do nothing.
    /// </summary>
    void CloseFull() {
        if (!fullOpen) return;
        fullOpen = fullDragging = false;
        rcDown = rcMenu = false;
        fullFrameReady = false;
        // With picks empty, FindSelected fails until the next Repaint rebuilds them.
        picks.Clear();
        Cursor.lockState = fullPreviousLock;
        Cursor.visible = fullPreviousVisible;
        fullRenderer?.Dispose();
        fullRenderer = null;
    }

    /// <summary>
    /// The 0.1 s durations are renewed by LateUpdate every frame while the map is open. The cursor
    /// is set last so these assignments are the final ones for this frame.
    /// </summary>
    void KeepFullMapInputLocked() {
        SemiFunc.CursorUnlock(0.1f);
        if (InputManager.instance != null) {
            InputManager.instance.DisableControlsExcept(0.1f, noGameKeys);
            SemiFunc.InputDisableAiming();
            SemiFunc.InputDisableMovement();
        }
        if (PlayerController.instance != null) PlayerController.instance.InputDisable(0.1f);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Rebuilds picks in a fixed order: teammates, valuables, items, enemies, places, waypoints.
    /// The local player is left out because DrawFullMarkers draws it as an arrow. Each Position is
    /// read once here, so marker positions on the map are at most one repaint old.
    /// </summary>
    void CollectPicks(bool chinese) {
        picks.Clear();
        foreach (PlayerAvatar p in players)
            if (p != null && !p.isLocal && IsPlayerPresent(p)) {
                // A dead or disabled teammate is shown at its death head when it has one,
                // otherwise at its avatar position.
                bool dead = p.deadSet || p.isDisabled;
                Transform transform = dead && p.playerDeathHead != null ? p.playerDeathHead.transform : p.transform;
                picks.Add(new Pick {
                    Kind = PickKind.Teammate, Label = string.IsNullOrEmpty(p.playerName) ? Lang.KindTeammate : p.playerName,
                    Source = transform, Position = dead && p.playerDeathHead != null ? transform.position : PlayerWorldPosition(p),
                    Key = p, Player = p, Color = KindColor(PickKind.Teammate)
                });
            }
        foreach (ValuableObject v in valuables) {
            if (v == null || !v.isActiveAndEnabled || v.committedToExtraction) continue;
            // && binds tighter than ||, so a valuable is skipped when its grab object is dead, its
            // value is unset, zero or negative, or below the minValue setting; the minimap applies
            // the same test.
            if (v.physGrabObject != null && v.physGrabObject.dead || !v.dollarValueSet || v.dollarValueCurrent <= 0f || v.dollarValueCurrent < minValue.Value) continue;
            picks.Add(new Pick {
                Kind = PickKind.Valuable, Label = "$" + Mathf.RoundToInt(v.dollarValueCurrent),
                Source = v.transform, Position = v.transform.position, Key = v, Color = KindColor(PickKind.Valuable)
            });
        }
        // Items and places are keyed by their Source transform, which stays the same object while
        // the thing exists, so a selection survives rebuilds.
        foreach (MapExtras.MarkerData item in MapExtras.Items(chinese))
            if (item.Source != null)
                picks.Add(new Pick {
                    Kind = PickKind.Item, Label = item.Label, Source = item.Source, Position = item.Position,
                    Key = item.Source, Color = KindColor(PickKind.Item)
                });
        foreach (EnemyParent e in enemies) {
            if (e == null || !e.Spawned || e.Enemy == null || !e.Enemy.isActiveAndEnabled) continue;
            if (e.Enemy.Health != null && (e.Enemy.Health.dead || e.Enemy.Health.deadImpulse)) continue;
            picks.Add(new Pick {
                Kind = PickKind.Enemy, Label = MapExtras.EnemyName(e, chinese),
                Source = e.Enemy.transform, Position = e.Enemy.transform.position, Key = e, Color = KindColor(PickKind.Enemy)
            });
        }
        foreach (MapExtras.MarkerData place in MapExtras.Places(chinese))
            if (place.Source != null)
                picks.Add(new Pick {
                    Kind = PickKind.Place, Label = place.Label, Source = place.Source, Position = place.Position,
                    Key = place.Source, PlaceKind = place.PlaceKind, Color = KindColor(PickKind.Place)
                });
        // Waypoints have no Source, so their markers use Position, and Key is the Waypoint object
        // itself; the local player's own waypoints are included.
        foreach (Waypoint w in waypoints)
            picks.Add(new Pick {
                Kind = PickKind.Waypoint, Label = WaypointOwnerName(w), Position = w.Position,
                Key = w, Color = WaypointColor(w)
            });
    }

    /// <summary>
    /// Items and waypoints fall through to white; waypoint picks replace it with their own colour
    /// in CollectPicks.
    /// </summary>
    static Color KindColor(PickKind kind) => kind switch {
        PickKind.Teammate => MarkerBlue,
        PickKind.Valuable => Color.yellow,
        PickKind.Enemy => new Color(1f, 0.3f, 0.3f),
        PickKind.Place => new Color(0.1f, 1f, 0.85f),
        _ => Color.white,
    };

    static string KindName(PickKind kind) => kind switch {
        PickKind.Teammate => Lang.KindTeammate, PickKind.Valuable => Lang.KindValuable,
        PickKind.Enemy => Lang.KindEnemy,
        PickKind.Place => Lang.KindPlaceItem,
        PickKind.Waypoint => Lang.KindWaypoint,
        _ => Lang.KindItem,
    };

    /// <summary>
    /// Checks in order that teleport is allowed by config, that the local player is alive and that
    /// the selection is still present. Places go through MapExtras.StandSpot with a facing; every
    /// other kind goes 0.3 units above its live position and is then snapped to NavMesh. Success
    /// closes the full map, which also clears picks.
    /// </summary>
    void TeleportToSelection() {
        if (!allowTeleport.Value) {
            Say(Lang.TeleportDisabled);
            return;
        }
        PlayerAvatar local = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
        if (local == null || local.deadSet || local.isDisabled) {
            Say(Lang.TeleportDead);
            return;
        }
        int index = FindSelected();
        // && binds tighter than ||: a selection counts as gone when it has no Source, no Player
        // and is not a waypoint, since waypoints never carry a Source.
        if (index < 0 || picks[index].Source == null && picks[index].Player == null && picks[index].Kind != PickKind.Waypoint) {
            Say(Lang.TeleportGone);
            return;
        }
        if (picks[index].PlaceKind != 0) {
            Vector3 spot = MapExtras.StandSpot(picks[index].Source, picks[index].PlaceKind, out string reason);
            Log.LogInfo($"Teleport to {picks[index].Label}: {reason} at {spot}");
            // For PlaceKind 1 the player faces from the stand spot toward the place, otherwise
            // along the place's forward. Zeroing y keeps the view level.
            Vector3 facing = picks[index].PlaceKind == 1 ? picks[index].Source.position - spot : picks[index].Source.forward;
            facing.y = 0f;
            TeleportLocalPlayer(spot, true, facing);
        } else {
            // TeleportLocalPlayer may lower this by up to 0.4 to meet NavMesh, so the result ends
            // no lower than 0.1 below the marker.
            TeleportLocalPlayer(LivePosition(picks[index]) + Vector3.up * 0.3f);
        }
        Say(Lang.TeleportDone);
        CloseFull();
    }

    /// <summary>
    /// With ground false the target is moved onto NavMesh found within 2.5 units, but never more
    /// than 0.4 units below the request: asked for y 10.3 with NavMesh at 9.7, it lands at max(9.7,
    /// 9.9) = 9.9. Controller transform, rigidbody and avatar position fields are all set so they
    /// agree on the new spot; velocities are zeroed, falling is reset and the camera is told about
    /// the jump.
    /// </summary>
    static void TeleportLocalPlayer(Vector3 position, bool ground = false, Vector3 facing = default) {
        PlayerController controller = PlayerController.instance;
        if (controller == null) return;
        if (!ground && NavMesh.SamplePosition(position, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
            position = new Vector3(hit.position.x, Mathf.Max(hit.position.y, position.y - 0.4f), hit.position.z);
        controller.Kinematic(0.25f);
        controller.transform.position = position;
        // A facing shorter than 0.1 units, including the default zero vector, keeps the current
        // rotation.
        if (facing.sqrMagnitude > 0.01f) controller.transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
        if (controller.rb != null) {
            controller.rb.position = position;
            controller.rb.linearVelocity = Vector3.zero;
            controller.rb.angularVelocity = Vector3.zero;
        }
        controller.Velocity = Vector3.zero;
        controller.VelocityRelative = Vector3.zero;
        if (controller.CollisionController != null) controller.CollisionController.ResetFalling();
        PlayerAvatar avatar = controller.playerAvatarScript;
        if (avatar != null) {
            avatar.transform.position = position;
            avatar.clientPosition = position;
            avatar.clientPositionCurrent = position;
            if (avatar.localCamera != null) avatar.localCamera.Teleported();
        }
    }

    /// <summary>
    /// DrawFullHint shows the message for 2.5 s of unscaled time in place of the no-selection hint.
    /// </summary>
    void Say(string message) {
        fullMessage = message;
        fullMessageUntil = Time.unscaledTime + 2.5f;
    }

    /// <summary>
    /// Same order as LocateRow.Position without the waypoint branch: a living player's live
    /// position, then the Source transform, then the stored Position.
    /// </summary>
    static Vector3 LivePosition(Pick pick) {
        if (pick.Player != null && !pick.Player.deadSet && !pick.Player.isDisabled) return PlayerWorldPosition(pick.Player);
        return pick.Source == null ? pick.Position : pick.Source.position;
    }

    /// <summary>
    /// Returns -1 when nothing is selected or when the selected object is absent from the current
    /// picks, for example after it was filtered out or destroyed.
    /// </summary>
    int FindSelected() {
        if (selectedKey == null) return -1;
        for (int i = 0; i < picks.Count; i++) if (picks[i].Key == selectedKey) return i;
        return -1;
    }
    /// <summary>
    /// Built lazily because GUI.skin can only be read inside OnGUI, with flatButton doubling as the
    /// built flag. Draw and DrawWaypointHud call it too, since they use FlatButton or centerLabel.
    /// </summary>
    void EnsureFullStyles() {
        if (flatButton != null) return;
        buttonTexture = SolidTexture(new Color(0.09f, 0.13f, 0.19f, 0.92f));
        buttonHotTexture = SolidTexture(new Color(0.16f, 0.26f, 0.36f, 0.96f));
        buttonOnTexture = SolidTexture(new Color(0.12f, 0.42f, 0.5f, 0.96f));
        panelTexture = SolidTexture(new Color(0.03f, 0.05f, 0.08f, 0.82f));
        flatButton = new GUIStyle(GUI.skin.button) {
            fontSize = 13, alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
            padding = new RectOffset(8, 8, 2, 2)
        };
        flatButton.normal.background = buttonTexture;
        flatButton.normal.textColor = new Color(0.86f, 0.93f, 1f);
        flatButton.hover.background = buttonHotTexture;
        flatButton.hover.textColor = Color.white;
        flatButton.active.background = buttonOnTexture;
        flatButton.active.textColor = Color.white;
        flatButton.focused.background = buttonTexture;
        flatButton.focused.textColor = Color.white;
        // Copy of flatButton with the "on" background in its normal and hover states, used for
        // toggles that are currently on.
        flatButtonActive = new GUIStyle(flatButton);
        flatButtonActive.normal.background = buttonOnTexture;
        flatButtonActive.normal.textColor = Color.white;
        flatButtonActive.hover.background = buttonOnTexture;
        panelLabel = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        panelLabel.normal.textColor = new Color(0.9f, 0.95f, 1f);
        shadowLabel = new GUIStyle(panelLabel) { fontSize = 12 };
        centerLabel = new GUIStyle(panelLabel) { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>
    /// A 1×1 colour texture for GUI backgrounds. Apply(false, true) uploads it and drops the
    /// readable CPU copy; HideAndDontSave means DestroyFullStyles has to free it.
    /// </summary>
    static Texture2D SolidTexture(Color color) {
        Texture2D texture = new(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        texture.SetPixel(0, 0, color);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Draws the text twice, a black copy 1 px down and right at 85% of the colour's alpha and then
    /// the coloured text on top; GUI.color is restored so the caller's tint is unaffected.
    /// </summary>
    void ShadowText(Rect rect, string content, Color color, GUIStyle style) {
        Color old = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f * color.a);
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), content, style);
        GUI.color = color;
        GUI.Label(rect, content, style);
        GUI.color = old;
    }

    bool FlatButton(Rect rect, string content, bool on = false) =>
        GUI.Button(rect, content, on ? flatButtonActive : flatButton);

    // Top-down projection: north up, east right.
    Vector2 FullProject(Vector3 world) => new(fullMapRect.width * 0.5f + (world.x - fullCenter.x) * fullZoom,
                                              fullMapRect.height * 0.5f - (world.z - fullCenter.y) * fullZoom);

    /// <summary>
    /// Inverse of FullProject. With fullCenter (10, 20), zoom 4 and an 800×600 map rect, local
    /// point (500, 200) maps to world x = 10 + 100/4 = 35 and z = 20 − (200 − 300)/4 = 45, and
    /// FullProject of (35, _, 45) gives (500, 200) back.
    /// </summary>
    Vector2 FullUnproject(Vector2 local) => new(fullCenter.x + (local.x - fullMapRect.width * 0.5f) / fullZoom,
                                                fullCenter.y - (local.y - fullMapRect.height * 0.5f) / fullZoom);

    /// <summary>
    /// The full map shows the viewed floor plus one above and one below; difference is positive for
    /// higher floors and drives the ↑/↓ prefix and the half alpha.
    /// </summary>
    bool FloorShown(float height, out int difference) {
        difference = Floor(height) - fullFloor;
        return difference >= -1 && difference <= 1;
    }

    bool DotOn(PickKind kind) => kindDots[(int)kind].Value;
    bool LabelOn(PickKind kind) => kindLabels[(int)kind].Value;
    /// <summary>
    /// A kind counts as shown when either its dot or its label switch is on; dot and label are
    /// drawn independently.
    /// </summary>
    bool KindShown(PickKind kind) => DotOn(kind) || LabelOn(kind);

    /// <summary>
    /// Runs on every OnGUI event while the full map is open. Card and list rects are computed
    /// before HandleFullInput so clicks on them are not taken as map clicks, and the map is drawn
    /// before the panels so their buttons render over it. The fullOpen checks after the left panel
    /// and the card stop drawing once their Close or Teleport button has closed the map in this
    /// pass.
    /// </summary>
    void DrawFull() {
        EnsureFullStyles();
        bool chinese = Lang.Idx == 1;
        Event input = Event.current;
        float sw = Screen.width, sh = Screen.height;
        // The map fills the space between the side panels and stays at least 200 px wide on narrow
        // screens.
        fullMapRect = new Rect(PanelWidth, 0f, Mathf.Max(200f, sw - PanelWidth - RightWidth), sh);
        if (input.type == EventType.Repaint) Fill(new Rect(0f, 0f, sw, sh), new Color(0.01f, 0.02f, 0.03f, 0.9f));

        RefreshFloors();
        CollectPicksIfNeeded(chinese);
        // Fitting runs before the card, list and input read fullCenter and fullZoom, so all of
        // them use the fitted view in this pass.
        if (fullFitPending) FitFloor();
        Rect card = SelectionCardRect();
        List<LocateRow> rows = BuildLocateRows();
        Rect list = ListRect(sh, rows);
        HandleFullInput(card, list);
        // The render gets sampled while the window is moving; the finished frame after follows.
        float now = Time.unscaledTime;
        // Renders only on Repaint: a dirty view at most every 0.05 s, about 20 times a second
        // while dragging, otherwise every 0.2 s so moving things stay current. Both timers are
        // pushed on each render.
        if (fullRenderer != null && input.type == EventType.Repaint && (fullDirty ? now >= fullNextDirty : now >= fullNextRender)) {
            fullRenderer.Resolution = 1024;
            fullRenderer.RefreshRate = 20f;
            fullNextDirty = now + 0.05f;
            fullNextRender = now + 0.2f;
            fullDirty = false;
            fullFrameReady = fullRenderer.Render(Map.Instance, new Vector3(fullCenter.x, 0f, fullCenter.y),
                                                 fullFloor, fullZoom, fullMapRect.width, fullMapRect.height, true);
            // Logs once per opening or floor change, together with the floor list.
            if (fullDiagnose) {
                fullDiagnose = false;
                Log.LogInfo(fullRenderer.Diagnose(fullFloor, true) + " | floors: " + string.Join(",", floorList));
            }
        }

        // Inside the group, GUI coordinates start at the map's top-left, the space FullProject
        // works in; finally keeps BeginGroup and EndGroup paired if drawing throws.
        GUI.BeginGroup(fullMapRect);
        try {
            bool shown = false;
            // The last texture may have been rendered for another centre and zoom. It is scaled by
            // fullZoom/shownZoom and placed at the projected shown centre, so panning and zooming
            // move at once before the next render: rendered at zoom 4 and now at zoom 6, an 800 px
            // wide texture is drawn 1200 px wide.
            if (fullRenderer != null && fullRenderer.Texture != null &&
                fullRenderer.TryGetShown(out Vector2 shownCenter, out float shownZoom, out float shownWidth, out float shownHeight)) {
                shown = true;
                float scale = fullZoom / shownZoom;
                Vector2 shownMiddle = FullProject(new Vector3(shownCenter.x, 0f, shownCenter.y));
                Vector2 size = new(shownWidth * scale, shownHeight * scale);
                GUI.DrawTexture(new Rect(shownMiddle.x - size.x * 0.5f, shownMiddle.y - size.y * 0.5f, size.x, size.y),
                                fullRenderer.Texture, ScaleMode.StretchToFill, true);
            } else if (input.type == EventType.Repaint)
                ShadowText(new Rect(16f, 40f, 400f, 24f), Lang.Pick("Rendering map...", "正在生成地图…"), Color.white, panelLabel);
            // Markers appear only once a map texture is shown.
            if (shown && input.type == EventType.Repaint) {
                // A marker error is logged through Report without stopping the title from drawing.
                try { DrawFullMarkers(); }
                catch (Exception error) { Report(error); }
            }
            if (input.type == EventType.Repaint)
                ShadowText(new Rect(14f, 10f, fullMapRect.width - 28f, 24f), Lang.FullTitle(fullKey.Value), new Color(0.85f, 0.92f, 1f), panelLabel);
        } finally { GUI.EndGroup(); }

        DrawLeftPanel(sh);
        if (!fullOpen) return;
        DrawRightPanel(sw, sh);
        DrawLocateList(list, rows);
        DrawSelectionCard(card);
        if (!fullOpen) return;
        DrawFullHint(sh);
        DrawRadialMenu();
    }

    /// <summary>
    /// Picks are rebuilt only on Repaint, so the mouse events of the next frame hit-test against
    /// the markers the user just saw.
    /// </summary>
    void CollectPicksIfNeeded(bool chinese) {
        if (Event.current.type == EventType.Repaint) CollectPicks(chinese);
    }

    /// <summary>
    /// Draws picks filtered by kind and the ±1 floor window, then both routes and the blue target
    /// frame, then the carts and the local player's arrow last so it sits on top.
    /// </summary>
    void DrawFullMarkers() {
        int index = FindSelected();
        for (int i = 0; i < picks.Count; i++) {
            Pick p = picks[i];
            if (!KindShown(p.Kind) || !FloorShown(p.Position.y, out int difference)) continue;
            Vector2 point = FullProject(p.Position);
            // Skips markers outside the rect plus a 40 px side and 20 px vertical margin, so
            // labels of markers just past the edge still show.
            if (point.x < -40f || point.y < -20f || point.x > fullMapRect.width + 40f || point.y > fullMapRect.height + 20f) continue;
            // Markers on an adjacent floor are drawn at half alpha.
            float alpha = difference == 0 ? 1f : 0.5f;
            Color color = new(p.Color.r, p.Color.g, p.Color.b, alpha);
            bool dot = DotOn(p.Kind);
            if (dot) DrawIcon(point, "dot", color, 0f);
            // The selected marker gets an 18 px white square frame of four 1.5 px bars instead of
            // a label; the selection card carries its name.
            if (i == index) {
                Fill(new Rect(point.x - 9, point.y - 9, 18, 1.5f), Color.white);
                Fill(new Rect(point.x - 9, point.y + 7.5f, 18, 1.5f), Color.white);
                Fill(new Rect(point.x - 9, point.y - 9, 1.5f, 18), Color.white);
                Fill(new Rect(point.x + 7.5f, point.y - 9, 1.5f, 18), Color.white);
            } else if (LabelOn(p.Kind) && fullZoom >= 2f) {
                string floor = difference > 0 ? "↑ " : difference < 0 ? "↓ " : "";
                ShadowText(new Rect(point.x + (dot ? 8 : -4), point.y - 9, 200, 20), floor + p.Label, color, shadowLabel);
            }
        }
        Vector3 me = PlayerController.instance == null ? Vector3.zero : PlayerController.instance.transform.position;
        if (hasVanillaNav) {
            UpdateRoute(vanillaRoute, me, vanillaNav.Position);
            // Dots for every floor of the path are drawn; DrawRouteDots fades those off the viewed
            // floor.
            DrawRouteDots(vanillaRoute.Corners, fullFloor, Color.white, FullProject);
        }
        // NavTargetPosition may clear navTarget when its object has gone, which ends the blue
        // route here.
        if (NavTargetPosition(out Vector3 targetPosition)) {
            UpdateRoute(targetRoute, me, targetPosition);
            DrawRouteDots(targetRoute.Corners, fullFloor, NavBlue, FullProject);
            if (FloorShown(targetPosition.y, out _)) {
                Vector2 marker = FullProject(targetPosition);
                Fill(new Rect(marker.x - 11, marker.y - 11, 22, 1.5f), NavBlue);
                Fill(new Rect(marker.x - 11, marker.y + 9.5f, 22, 1.5f), NavBlue);
                Fill(new Rect(marker.x - 11, marker.y - 11, 1.5f, 22), NavBlue);
                Fill(new Rect(marker.x + 9.5f, marker.y - 11, 1.5f, 22), NavBlue);
            }
        }
        if (cartsOn.Value)
            foreach (MapExtras.MarkerData cart in MapExtras.Carts(Lang.Idx == 1)) {
                if (!FloorShown(cart.Position.y, out int difference)) continue;
                DrawIcon(FullProject(cart.Position), "box", new Color(MarkerBlue.r, MarkerBlue.g, MarkerBlue.b, difference == 0 ? 1f : 0.5f), 0f);
            }
        // Atan2(x, z) gives the heading in degrees clockwise from +Z, the map's up: facing +X
        // yields 90°, turning the arrow to point right, east.
        foreach (PlayerAvatar p in players)
            if (p != null && p.isLocal && p.isActiveAndEnabled) {
                Vector3 position = PlayerController.instance != null ? PlayerController.instance.transform.position : p.transform.position;
                if (!FloorShown(position.y, out int difference)) continue;
                Vector3 forward = PlayerController.instance != null ? PlayerController.instance.transform.forward : p.transform.forward;
                DrawIcon(FullProject(position), "arrow", new Color(MarkerPurple.r, MarkerPurple.g, MarkerPurple.b, difference == 0 ? 1f : 0.5f),
                         Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);
            }
    }

    /// <summary>
    /// Runs at most once per second. Only when the renderer supplies no floors are Map layers
    /// holding a MeshRenderer used instead. The home floor is always added so the Here button has a
    /// floor to select.
    /// </summary>
    void RefreshFloors() {
        if (Time.unscaledTime < nextFloorScan) return;
        nextFloorScan = Time.unscaledTime + 1f;
        floorList.Clear();
        // Only the floors the map script has levels for; raw collider heights add unrelated rooms.
        fullRenderer?.CollectFloors(floorList);
        if (floorList.Count == 0 && Map.Instance != null)
            foreach (MapLayer layer in Map.Instance.Layers)
                if (layer != null && !floorList.Contains(layer.layer) && layer.GetComponentInChildren<MeshRenderer>(true) != null)
                    floorList.Add(layer.layer);
        if (!floorList.Contains(fullHomeFloor)) floorList.Add(fullHomeFloor);
        // Ascending order; DrawLeftPanel walks it backward so the highest floor is the top button.
        floorList.Sort();
    }

    /// <summary>
    /// A floor switch re-fits the view, asks for a diagnosis log and zeroes fullNextDirty so the
    /// next Repaint renders the new floor at once.
    /// </summary>
    void SetFloor(int floor) {
        if (floor == fullFloor) return;
        fullFloor = floor;
        fullFitPending = true;
        fullDirty = true;
        fullDiagnose = true;
        fullNextDirty = 0f;
    }

    /// <summary>
    /// Chooses the nearest listed floor strictly above (direction &gt; 0) or below the viewed one,
    /// so gaps in numbering are skipped: with floors {-1, 0, 2} and floor 0, stepping up picks 2.
    /// With no floor in that direction nothing changes.
    /// </summary>
    void StepFloor(int direction) {
        int best = fullFloor;
        bool found = false;
        foreach (int floor in floorList) {
            bool ahead = direction > 0 ? floor > fullFloor : floor < fullFloor;
            if (!ahead) continue;
            if (found && (direction > 0 ? floor >= best : floor <= best)) continue;
            best = floor;
            found = true;
        }
        if (found) SetFloor(best);
    }

    /// <summary>
    /// Buttons act within the same OnGUI pass, so Close can end the map while DrawFull is still
    /// running; DrawFull checks fullOpen right after this call.
    /// </summary>
    void DrawLeftPanel(float sh) {
        if (Event.current.type == EventType.Repaint) Fill(new Rect(0, 0, PanelWidth, sh), new Color(0.03f, 0.05f, 0.08f, 0.94f));
        const float x = 12f, w = PanelWidth - 24f;
        float y = 16f;
        ShadowText(new Rect(x, y, w, 24f), Lang.FloorsTitle, Color.white, panelLabel);
        y += RowHeight;
        for (int i = floorList.Count - 1; i >= 0; i--) {
            int floor = floorList[i];
            if (FlatButton(new Rect(x, y, w, 32f), Lang.FloorLabel(floor, fullHomeFloor), floor == fullFloor)) SetFloor(floor);
            y += 36f;
        }
        y += 14f;
        // Returns to the floor the player was on when the map opened, not to the current one.
        if (FlatButton(new Rect(x, y, w, 34f), Lang.FloorHere, false)) SetFloor(fullHomeFloor);
        y += 42f;
        // Fit re-frames the viewed floor on the next DrawFull.
        if (FlatButton(new Rect(x, y, w, 34f), Lang.Fit, false)) {
            fullFitPending = true;
            fullDirty = true;
        }
        y += 42f;
        if (FlatButton(new Rect(x, y, w, 34f), Lang.Close, false)) CloseFull();
    }

    /// <summary>
    /// Builds rows grouped as players (local player included), places, then waypoints.
    /// LocateContentHeight and DrawLocateList print a header where a group starts, so each group
    /// must stay contiguous. The list is rebuilt on every OnGUI event, so distances are current.
    /// </summary>
    List<LocateRow> BuildLocateRows() {
        List<LocateRow> rows = new(32);
        foreach (PlayerAvatar p in players) {
            if (p == null || !IsPlayerPresent(p)) continue;
            bool dead = p.deadSet || p.isDisabled;
            // The local row follows the controller transform, a dead teammate its death head when
            // it has one.
            Transform source = p.isLocal && PlayerController.instance != null ? PlayerController.instance.transform
                : dead && p.playerDeathHead != null ? p.playerDeathHead.transform : p.transform;
            string name = p.isLocal ? Lang.You : (string.IsNullOrEmpty(p.playerName) ? Lang.KindPlayer : p.playerName);
            // Key is null for the local player, so locating yourself moves the map but leaves
            // nothing selected.
            rows.Add(new LocateRow {
                Label = name, Tag = p.isLocal ? Lang.YouTag : dead ? Lang.DeadTag : null,
                Source = source, Player = p, Key = p.isLocal ? null : p, Color = p.isLocal ? MarkerPurple : MarkerBlue
            });
        }
        // Places are listed regardless of the filter; their Transform Key is what marks them as
        // places.
        foreach (MapExtras.MarkerData place in MapExtras.Places(Lang.Idx == 1))
            if (place.Source != null)
                rows.Add(new LocateRow { Label = place.Label, Source = place.Source, Key = place.Source, Color = new Color(0.1f, 1f, 0.85f) });
        // Every waypoint is listed with its colour name and owner; Mine adds the Delete button.
        foreach (Waypoint w in waypoints)
            rows.Add(new LocateRow {
                Label = Lang.WaypointColorName(w.Color) + " · " + WaypointOwnerName(w), Waypoint = w,
                Key = w, Color = WaypointColor(w), Mine = w.Owner == LocalActor
            });
        return rows;
    }

    /// <summary>
    /// Must follow DrawLocateList's layout exactly: 4 px slack, a 24 px players header, 28 px place
    /// and waypoint headers and RowHeight per row. Two players, one place and no waypoints give 4 +
    /// 24 + 30 + 30 + 28 + 30 = 146.
    /// </summary>
    static float LocateContentHeight(List<LocateRow> rows) {
        float height = 4f;
        bool teammates = false, places = false, wps = false;
        foreach (LocateRow r in rows) {
            if (r.Waypoint != null) {
                if (!wps) { height += 28f; wps = true; }
            } else if (r.Key is Transform) {
                if (!places) { height += 28f; places = true; }
            } else if (!teammates) { height += 24f; teammates = true; }
            height += RowHeight;
        }
        return height;
    }

    /// <summary>
    /// The extra 44 px is the title strip: the scroll area starts 36 px down and ends 8 px above
    /// the bottom, so a short enough list needs no scrolling. Height is capped at the screen minus
    /// 24 px; collapsed, only a 150 px Show button remains.
    /// </summary>
    Rect ListRect(float sh, List<LocateRow> rows) {
        if (!listCollapsed) return new Rect(PanelWidth + 6f, 12f, ListWidth, Mathf.Min(sh - 24f, 44f + LocateContentHeight(rows)));
        return new Rect(PanelWidth + 6f, 12f, 150f, RowHeight);
    }

    /// <summary>
    /// 0 when Photon has no local player; waypoint Owner values are compared with it.
    /// </summary>
    static int LocalActor => PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;

    /// <summary>
    /// Returns right after the Show or Hide button so no scroll view is begun in that pass. A
    /// Delete press is applied after the loop, so the rest of the rows built for this pass are
    /// still drawn.
    /// </summary>
    void DrawLocateList(Rect rect, List<LocateRow> rows) {
        if (rect.width <= 0f) return;
        Event input = Event.current;
        if (listCollapsed) {
            if (FlatButton(rect, Lang.ShowList, false)) listCollapsed = false;
            return;
        }
        if (input.type == EventType.Repaint) Fill(rect, new Color(0.03f, 0.05f, 0.08f, 0.96f));
        ShadowText(new Rect(rect.x + 12f, rect.y + 6f, rect.width - 80f, 24f), Lang.ListTitle, Color.white, panelLabel);
        if (FlatButton(new Rect(rect.xMax - 62f, rect.y + 6f, 54f, 24f), Lang.HideList, false)) {
            listCollapsed = true;
            return;
        }
        Rect scroll = new(rect.x + 6f, rect.y + 36f, rect.width - 12f, rect.height - 44f);
        // 16 px are left for the vertical scrollbar, and the content never gets shorter than the
        // visible area.
        Rect content = new(0f, 0f, scroll.width - 16f, Mathf.Max(scroll.height, LocateContentHeight(rows)));
        listScroll = GUI.BeginScrollView(scroll, listScroll, content, false, false);
        try {
            float y = 0f;
            bool teammates = false, places = false, wps = false;
            Vector3 me = PlayerController.instance != null ? PlayerController.instance.transform.position : Vector3.zero;
            Waypoint remove = null;
            foreach (LocateRow row in rows) {
                // Same classification as LocateContentHeight: a Waypoint marks a waypoint row, a
                // Transform Key a place row, anything else a player row.
                bool isWp = row.Waypoint != null, isPlace = !isWp && row.Key is Transform;
                if (!isWp && !isPlace && !teammates) {
                    ShadowText(new Rect(4f, y, content.width, 22f), Lang.ListPlayers, new Color(0.7f, 0.8f, 0.9f), shadowLabel);
                    y += 24f;
                    teammates = true;
                }
                if (isPlace && !places) {
                    ShadowText(new Rect(4f, y + 4f, content.width, 22f), Lang.ListPlaces, new Color(0.7f, 0.8f, 0.9f), shadowLabel);
                    y += 28f;
                    places = true;
                }
                if (isWp && !wps) {
                    ShadowText(new Rect(4f, y + 4f, content.width, 22f), Lang.ListWaypoints, new Color(0.7f, 0.8f, 0.9f), shadowLabel);
                    y += 28f;
                    wps = true;
                }
                string line = row.Label + (row.Tag != null ? "  [" + row.Tag + "]" : "") + "  " + Mathf.RoundToInt(Vector3.Distance(me, row.Position)) + "m";
                Color old = GUI.color;
                GUI.color = row.Color;
                // Coloured dot left of each row; Unity's white texture stands in until the
                // minimap's dot texture exists.
                GUI.DrawTexture(new Rect(2f, y + 10f, 9f, 9f), dotTexture != null ? dotTexture : Texture2D.whiteTexture);
                GUI.color = old;
                // Own waypoints give up 46 px of the row for the Delete button.
                float button = content.width - 16f - (row.Mine ? 46f : 0f);
                if (FlatButton(new Rect(16f, y, button, RowHeight - 3f), line, false)) LocateOn(row);
                if (row.Mine && FlatButton(new Rect(16f + button + 4f, y, 42f, RowHeight - 3f), Lang.Delete, false)) remove = row.Waypoint;
                y += RowHeight;
            }
            if (remove != null) {
                RemoveWaypoint(remove);
                Say(Lang.WaypointRemoved);
            }
        } finally { GUI.EndScrollView(); }
    }

    /// <summary>
    /// Jumps the full map to a row: its floor, centred on it, zoom at least 5 and its Key selected.
    /// Setting fullFloor directly and clearing fullFitPending keeps FitFloor from pulling the view
    /// away again. Rows whose objects have all gone are ignored.
    /// </summary>
    void LocateOn(LocateRow row) {
        if (row.Source == null && row.Player == null && row.Waypoint == null) return;
        Vector3 position = row.Position;
        fullFloor = Floor(position.y);
        fullCenter = new Vector2(position.x, position.z);
        fullFitPending = false;
        fullZoom = Mathf.Max(fullZoom, 5f);
        fullDirty = true;
        fullNextDirty = 0f;
        // A waypoint can only be selected while its kind is shown, since SelectionCardRect checks
        // KindShown, so locating one turns waypoint dots on; no Config.Save is called here.
        if (row.Waypoint != null && !KindShown(PickKind.Waypoint)) kindDots[(int)PickKind.Waypoint].Value = true;
        selectedKey = row.Key;
    }

    /// <summary>
    /// Each kind has a dot toggle and a label toggle; every change saves the config and drops the
    /// selection when its kind became fully hidden. Below come the visible count, the world-route
    /// toggle and, while a target exists, a stop button.
    /// </summary>
    void DrawRightPanel(float sw, float sh) {
        float x = sw - RightWidth;
        if (Event.current.type == EventType.Repaint) Fill(new Rect(x, 0, RightWidth, sh), new Color(0.03f, 0.05f, 0.08f, 0.94f));
        ShadowText(new Rect(x + 12f, 16f, RightWidth - 24f, 24f), Lang.FilterTitle, Color.white, panelLabel);
        float y = 50f;
        string[] names = { Lang.KindTeammate, Lang.KindValuable, Lang.KindItem, Lang.KindEnemy, Lang.KindPlace, Lang.KindWaypoint };
        for (int i = 0; i < KindCount; i++) {
            // The waypoint swatch is white because each waypoint carries its own colour.
            Color kindColor = i == (int)PickKind.Waypoint ? Color.white : KindColor((PickKind)i);
            Color old = GUI.color;
            GUI.color = kindDots[i].Value ? kindColor : new Color(kindColor.r, kindColor.g, kindColor.b, 0.3f);
            GUI.DrawTexture(new Rect(x + 12, y + 12, 10, 10), dotTexture != null ? dotTexture : Texture2D.whiteTexture);
            GUI.color = old;
            if (FlatButton(new Rect(x + 28f, y, 100f, 34f), names[i], kindDots[i].Value)) {
                kindDots[i].Value = !kindDots[i].Value;
                Config.Save();
                ClearSelectionIfHidden((PickKind)i);
            }
            if (FlatButton(new Rect(x + 132, y, 70f, 34f), Lang.LabelToggle, kindLabels[i].Value)) {
                kindLabels[i].Value = !kindLabels[i].Value;
                Config.Save();
                ClearSelectionIfHidden((PickKind)i);
            }
            y += 42f;
        }
        GUI.Label(new Rect(x + 14f, y + 6f, RightWidth - 28f, 24f), Lang.Count(CountVisible()), panelLabel);
        y += 40f;
        if (FlatButton(new Rect(x + 14f, y, 186f, 34f), Lang.WorldNav(worldNav.Value), worldNav.Value)) {
            worldNav.Value = !worldNav.Value;
            Config.Save();
        }
        y += 42f;
        if (navTarget != null && FlatButton(new Rect(x + 14f, y, 186f, 34f), Lang.NavStop, false)) {
            navTarget = null;
            Say(Lang.NavStopped);
        }
    }

    /// <summary>
    /// Clears only when the selected marker has the toggled kind and both its switches are now off.
    /// </summary>
    void ClearSelectionIfHidden(PickKind kind) {
        int index = FindSelected();
        if (index >= 0 && picks[index].Kind == kind && !KindShown(kind)) selectedKey = null;
    }

    /// <summary>
    /// Places the card 16 px right of the selected marker, or 16 px to its left when it would pass
    /// the map's right edge less 4 px, then clamps it into the map. Marker at screen x 700 with the
    /// map ending at 800: 716 + 204 = 920 exceeds 796, so x becomes 700 − 16 − 204 = 480. Returns
    /// Rect.zero when nothing visible is selected, and callers treat zero width as no card.
    /// </summary>
    Rect SelectionCardRect() {
        int index = FindSelected();
        if (index < 0 || fullRenderer == null) return Rect.zero;
        Pick pick = picks[index];
        if (!KindShown(pick.Kind) || !FloorShown(pick.Position.y, out _)) return Rect.zero;
        Vector2 point = FullProject(pick.Position) + fullMapRect.position;
        float x = point.x + 16f;
        if (x + CardWidth > fullMapRect.xMax - 4f) x = point.x - 16f - CardWidth;
        x = Mathf.Max(fullMapRect.x + 4f, x);
        // The card is vertically centred on the marker; the outer Max keeps the clamp range valid
        // when the map is shorter than the card.
        float y = Mathf.Clamp(point.y - CardHeight * 0.5f, fullMapRect.y + 4f, Mathf.Max(fullMapRect.y + 4f, fullMapRect.yMax - CardHeight - 4f));
        return new Rect(x, y, CardWidth, CardHeight);
    }

    /// <summary>
    /// The card's buttons act within this OnGUI pass. Teleport closes the map and clears picks, so
    /// the fullOpen check keeps the stale index away from the navigate button.
    /// </summary>
    void DrawSelectionCard(Rect card) {
        int index = FindSelected();
        if (card.width <= 0f || index < 0) return;
        Pick pick = picks[index];
        Color accent = pick.Color;
        if (Event.current.type == EventType.Repaint) {
            Fill(card, new Color(0.03f, 0.05f, 0.08f, 0.95f));
            Fill(new Rect(card.x, card.y, 3f, card.height), accent);
        }
        int meters = Mathf.RoundToInt(Vector3.Distance(PlayerController.instance != null ? PlayerController.instance.transform.position : Vector3.zero, pick.Position));
        string meta = KindName(pick.Kind) + " · " + meters + "m";
        // Ownership is decided by Photon actor number.
        if (pick.Kind == PickKind.Waypoint && pick.Key is Waypoint wp && wp.Owner == LocalActor) meta += " · " + Lang.WaypointMine;
        ShadowText(new Rect(card.x + 10f, card.y + 4f, card.width - 14f, 22f), pick.Label, accent, panelLabel);
        ShadowText(new Rect(card.x + 10f, card.y + 25f, card.width - 14f, 20f), meta, new Color(0.75f, 0.85f, 0.95f), shadowLabel);
        if (FlatButton(new Rect(card.x + 10f, card.y + 48f, card.width - 20f, 26f), Lang.Teleport, true)) TeleportToSelection();
        if (!fullOpen) return;
        bool isTarget = IsNavTarget(pick);
        if (FlatButton(new Rect(card.x + 10f, card.y + 78f, card.width - 20f, 26f), isTarget ? Lang.NavStop : Lang.Navigate, isTarget))
            ToggleNavigation(pick);
    }

    /// <summary>
    /// A live status message takes the line; otherwise a hint appears only while nothing is
    /// selected.
    /// </summary>
    void DrawFullHint(float sh) {
        Rect line = new(fullMapRect.x, sh - 36f, fullMapRect.width, 26f);
        if (fullMessage != null && Time.unscaledTime < fullMessageUntil) {
            ShadowText(line, fullMessage, new Color(1f, 0.92f, 0.5f), centerLabel);
            return;
        }
        if (selectedKey == null) ShadowText(line, Lang.NothingSelected, new Color(0.75f, 0.85f, 0.95f), centerLabel);
    }

    /// <summary>
    /// Counts picks of shown kinds inside the ±1 floor window; carts and the local arrow are not
    /// counted.
    /// </summary>
    int CountVisible() {
        int count = 0;
        foreach (Pick p in picks)
            if (KindShown(p.Kind) && FloorShown(p.Position.y, out _)) count++;
        return count;
    }

    /// <summary>
    /// Frames the viewed floor by the positions of MapObject parents on it, falling back to the
    /// renderer's floor bounds when there are none. 14 units of margin are added and zoom is the
    /// smaller fit ratio, clamped to 0.8–40: bounds 60 × 40 in an 800 × 600 rect give size 74 × 54,
    /// ratios 10.8 and 11.1, zoom 10.8. With no bounds at all the view stays as it was.
    /// Map.Instance is used unchecked; DrawFull only runs once InLevel has confirmed it.
    /// </summary>
    void FitFloor() {
        // Cleared first, so a floor without bounds is not retried on every pass.
        fullFitPending = false;
        bool empty = true;
        Vector2 min = Vector2.zero, max = Vector2.zero;
        foreach (MapObject level in Map.Instance.GetComponentsInChildren<MapObject>(true)) {
            if (level == null || level.parent == null || Floor(level.parent.position.y) != fullFloor) continue;
            Vector3 position = level.parent.position;
            Vector2 spot = new(position.x, position.z);
            if (empty) { min = max = spot; empty = false; }
            else {
                min = Vector2.Min(min, spot);
                max = Vector2.Max(max, spot);
            }
        }
        if (empty && (fullRenderer == null || !fullRenderer.TryGetFloorBounds(Map.Instance, fullFloor, out min, out max))) return;
        fullCenter = (min + max) * 0.5f;
        Vector2 size = max - min + new Vector2(14f, 14f);
        float horizontal = fullMapRect.width / Mathf.Max(1f, size.x);
        float vertical = fullMapRect.height / Mathf.Max(1f, size.y);
        fullZoom = Mathf.Clamp(Mathf.Min(horizontal, vertical), 0.8f, 40f);
        fullDirty = true;
    }

    /// <summary>
    /// A left press on the map starts a pan; releasing after less than 6 px selects the nearest
    /// marker. A right press on an own waypoint deletes it at once; otherwise a short right click
    /// toggles navigation to the pressed marker or clears the selection over empty map, and a 0.25
    /// s hold opens the colour wheel whose release places a waypoint. The scroll wheel zooms around
    /// the cursor; Enter teleports, PageUp and PageDown change floor.
    /// </summary>
    void HandleFullInput(Rect card, Rect list) {
        Event input = Event.current;
        Vector2 mouse = input.mousePosition;
        // Checked on every GUI event, so the wheel opens on the first event after the 0.25 s mark,
        // at the latest the next Repaint.
        if (rcDown && !rcMenu && Time.unscaledTime - rcTime >= 0.25f) rcMenu = true;
        // The selection card and locate list lie over the map and are excluded explicitly; the
        // side panels lie outside fullMapRect.
        bool insideMap = fullMapRect.Contains(mouse) && !card.Contains(mouse) && !list.Contains(mouse);
        if (input.type == EventType.MouseDown && insideMap && input.button == 0) {
            fullDragging = true;
            fullLastMouse = mouse;
            fullPanAccum = Vector2.zero;
            input.Use();
        } else if (input.type == EventType.MouseDown && insideMap && input.button == 1) {
            Vector2 local = mouse - fullMapRect.position;
            // WaypointAt returns the nearest waypoint of any owner; only the local player's own is
            // deleted, others fall through to the normal right click.
            Waypoint mine = WaypointAt(local);
            if (mine != null && mine.Owner == LocalActor) {
                RemoveWaypoint(mine);
                Say(Lang.WaypointRemoved);
                rcDown = rcMenu = false;
            } else {
                rcDown = true;
                rcMenu = false;
                rcStart = mouse;
                rcWorld = FullUnproject(local);
                rcTime = Time.unscaledTime;
                int hit = PickIndexAt(local);
                // The key is taken at press time; the release finds the marker again by key
                // because picks may have been rebuilt since the press.
                rcTargetKey = hit >= 0 ? picks[hit].Key : null;
            }
            input.Use();
        } else if (input.type == EventType.MouseUp && input.button == 1 && rcDown) {
            if (!rcMenu) {
                int index = -1;
                if (rcTargetKey != null)
                    for (int i = 0; i < picks.Count; i++)
                        if (picks[i].Key == rcTargetKey) { index = i; break; }
                if (index >= 0) ToggleNavigation(picks[index]);
                else selectedKey = null;
            } else {
                // RadialSector measures from the press point; a release inside the 24 px dead zone
                // places nothing.
                int sector = RadialSector(mouse);
                if (sector >= 0) PlaceWaypoint(sector);
            }
            rcDown = rcMenu = false;
            input.Use();
        } else if (input.type == EventType.MouseDrag && fullDragging) {
            Vector2 move = mouse - fullLastMouse;
            fullLastMouse = mouse;
            fullPanAccum += move;
            // Dividing by zoom turns pixels into world units and the signs make the map follow the
            // mouse; y flips because GUI y grows downward while world z points up the map.
            fullCenter += new Vector2(-move.x, move.y) / fullZoom;
            fullDirty = true;
            input.Use();
        } else if (input.type == EventType.MouseUp && input.button == 0 && fullDragging) {
            fullDragging = false;
            // 36 is 6 px squared: a drag totalling less than that counts as a click.
            if (fullPanAccum.sqrMagnitude < 36f && insideMap) SelectAt(mouse - fullMapRect.position);
            input.Use();
        } else if (input.type == EventType.ScrollWheel && insideMap) {
            Vector2 local = mouse - fullMapRect.position;
            // Keeps the world point under the cursor fixed. Zoom 4, cursor 100 px right of centre,
            // centre x 0: world x 25. A delta.y of −1 gives zoom 4.6 and centre x 25 − 100/4.6 ≈
            // 3.26, and the cursor still reads 3.26 + 21.74 = 25.
            Vector2 mouseOffset = new(local.x - fullMapRect.width * 0.5f, fullMapRect.height * 0.5f - local.y);
            Vector2 world = fullCenter + mouseOffset / fullZoom;
            // Each unit of wheel delta scales zoom by 1.15; the range 0.6–60 is wider than
            // FitFloor's 0.8–40.
            fullZoom = Mathf.Clamp(fullZoom * Mathf.Pow(1.15f, -input.delta.y), 0.6f, 60f);
            fullCenter = world - mouseOffset / fullZoom;
            fullDirty = true;
            input.Use();
        } else if (input.type == EventType.KeyDown) {
            if (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter) {
                // Enter teleports only with a selection, but the key is consumed either way.
                if (selectedKey != null) TeleportToSelection();
                input.Use();
            } else if (input.keyCode == KeyCode.PageUp) {
                StepFloor(1);
                input.Use();
            } else if (input.keyCode == KeyCode.PageDown) {
                StepFloor(-1);
                input.Use();
            }
        }
    }

    /// <summary>
    /// Returns the waypoint drawn closest to the local point within 16 px, on the viewed floor ±1,
    /// or null when waypoints are hidden; ownership is left to the caller.
    /// </summary>
    Waypoint WaypointAt(Vector2 local) {
        if (!KindShown(PickKind.Waypoint)) return null;
        Waypoint best = null;
        float bestDistance = 16f * 16f;
        foreach (Waypoint w in waypoints)
            if (FloorShown(w.Position.y, out _)) {
                float distance = (FullProject(w.Position) - local).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = w; }
            }
        return best;
    }

    /// <summary>
    /// The wheel sector index is used directly as the colour index, and the chosen XZ is grounded
    /// on the viewed floor, not the player's.
    /// </summary>
    void PlaceWaypoint(int color) => AddWaypoint(color, ResolveWaypointGround(new Vector2(rcWorld.x, rcWorld.y), fullFloor));

    /// <summary>
    /// Outside a 24 px dead zone the dominant axis wins. GUI y grows downward, so negative y is up
    /// (0), positive y down (2); otherwise right (1) or left (3). Offset (30, −40): |−40| &gt; |30|
    /// and y &lt; 0, so sector 0.
    /// </summary>
    int RadialSector(Vector2 mouse) {
        Vector2 offset = mouse - rcStart;
        if (offset.sqrMagnitude < 24f * 24f) return -1;
        if (Mathf.Abs(offset.y) > Mathf.Abs(offset.x)) return offset.y < 0f ? 0 : 2;
        return offset.x > 0f ? 1 : 3;
    }

    /// <summary>
    /// Builds four 168 px textures, one quarter ring each, in RadialSector's numbering. Texture
    /// rows count upward from the bottom while GUI y counts down, so dy &gt; 0 here is the top on
    /// screen and becomes sector 0, matching a negative GUI offset.
    /// </summary>
    void EnsureRadialTextures() {
        // Rebuilds when the first texture has been destroyed, even if the array itself survived.
        if (radialTextures != null && radialTextures[0] != null) return;
        radialTextures = new Texture2D[4];
        const float half = 83.5f;
        const float outer = 82f;
        const float inner = 24f;
        for (int d = 0; d < 4; d++) {
            Color32[] pixels = new Color32[168 * 168];
            for (int iy = 0; iy < 168; iy++)
                for (int ix = 0; ix < 168; ix++) {
                    float dx = ix - half;
                    float dy = iy - half;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Each pixel belongs to exactly one sector; pixels of the others stay
                    // transparent.
                    int sector = Mathf.Abs(dy) > Mathf.Abs(dx) ? dy > 0f ? 0 : 2 : dx > 0f ? 1 : 3;
                    if (sector != d) continue;
                    // Both factors are 1 between radius 25 and 81 and ramp to 0 over one pixel at
                    // radius 24 and 82: distance 81.5 gives 0.5, distance 82.5 gives 0.
                    float ring = Mathf.Clamp01(outer - distance) * Mathf.Clamp01(distance - inner);
                    // Abs(|dx| − |dy|) · 0.7071 is the pixel's distance from the diagonal; alpha
                    // is 0 within 1.5 px of it and full from 3 px on, leaving a thin gap between
                    // sectors.
                    float edge = Mathf.Clamp01((Mathf.Abs(Mathf.Abs(dx) - Mathf.Abs(dy)) * 0.7071f - 1.5f) / 1.5f);
                    pixels[iy * 168 + ix] = new Color32(255, 255, 255, (byte)(ring * edge * 255f));
                }
            Texture2D texture = new(168, 168, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            radialTextures[d] = texture;
        }
    }

    /// <summary>
    /// Draws only on Repaint while the wheel is open: the hovered sector 12% larger and opaque, the
    /// others at 0.78 alpha, and a white dot at the press point.
    /// </summary>
    void DrawRadialMenu() {
        if (!rcMenu || Event.current.type != EventType.Repaint) return;
        EnsureRadialTextures();
        int sector = RadialSector(Event.current.mousePosition);
        for (int i = 0; i < 4; i++) {
            float size = i == sector ? 168f * 1.12f : 168f;
            Color color = WaypointColors[i];
            Color old = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, i == sector ? 1f : 0.78f);
            GUI.DrawTexture(new Rect(rcStart.x - size * 0.5f, rcStart.y - size * 0.5f, size, size), radialTextures[i]);
            GUI.color = old;
        }
        Fill(new Rect(rcStart.x - 2f, rcStart.y - 2f, 4f, 4f), Color.white);
    }

    /// <summary>
    /// Nearest visible marker within 14 px, or -1; the strict &lt; keeps the first of equally near
    /// markers.
    /// </summary>
    int PickIndexAt(Vector2 point) {
        int best = -1;
        float bestDistance = 14f * 14f;
        for (int i = 0; i < picks.Count; i++) {
            Pick p = picks[i];
            if (!KindShown(p.Kind) || !FloorShown(p.Position.y, out _)) continue;
            float distance = (FullProject(p.Position) - point).sqrMagnitude;
            if (distance < bestDistance) {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// A click on empty map clears the selection.
    /// </summary>
    void SelectAt(Vector2 point) {
        if (fullRenderer == null) return;
        int best = PickIndexAt(point);
        selectedKey = best >= 0 ? picks[best].Key : null;
    }

    /// <summary>
    /// The start is the avatar's last NavMesh position unless that is near the origin or over 20
    /// units from the player, in which case the player's position is sampled onto NavMesh within 5
    /// units. The path is recomputed once either end moved more than one unit or 0.3 s passed;
    /// otherwise the cached corners stay. The destination is snapped to NavMesh within 4 units when
    /// possible.
    /// </summary>
    void UpdateRoute(NavRoute r, Vector3 local, Vector3 targetPosition) {
        Vector3 start = PlayerController.instance != null && PlayerController.instance.playerAvatarScript != null
            ? PlayerController.instance.playerAvatarScript.LastNavmeshPosition : local;
        if (start.sqrMagnitude < 0.01f || (start - local).magnitude > 20f)
            start = NavMesh.SamplePosition(local, out NavMeshHit localHit, 5f, NavMesh.AllAreas) ? localHit.position : local;
        if ((start - r.LastStart).sqrMagnitude <= 1f && (targetPosition - r.LastDest).sqrMagnitude <= 1f && Time.unscaledTime < r.Next)
            return;
        r.Next = Time.unscaledTime + 0.3f;
        r.LastStart = start;
        r.LastDest = targetPosition;
        Vector3 destination = targetPosition;
        if (NavMesh.SamplePosition(destination, out NavMeshHit hit, 4f, NavMesh.AllAreas)) destination = hit.position;
        // A leftover far-off corner must never keep drawing dots over a fresh "no path" state.
        r.Corners = NavMesh.CalculatePath(start, destination, NavMesh.AllAreas, r.Path)
                    && r.Path.corners.Length > 1 ? r.Path.corners : Array.Empty<Vector3>();
        // A path whose first corner lies more than 3 units (9 squared) from the start is dropped
        // as well, leaving no dots.
        if (r.Corners.Length > 0 && (r.Corners[0] - start).sqrMagnitude > 9f) r.Corners = Array.Empty<Vector3>();
    }

    /// <summary>
    /// Spaces dots 1.4 units apart, walking from the destination back toward the start and carrying
    /// the remainder across corners: a 2.0-unit segment entered with offset 0.5 gets dots at 0.5
    /// and 1.9, and the next segment starts at 1.3. The phase grows by 2.4 units a second, so the
    /// dots drift from the destination toward the start. At most 400 dots.
    /// </summary>
    void RouteDots(Vector3[] path, List<Vector3> into) {
        into.Clear();
        if (path == null || path.Length < 2) return;
        const float spacing = 1.4f;
        float offset = Time.unscaledTime * 2.4f % spacing;
        for (int i = path.Length - 1; i > 0 && into.Count < 400; i--) {
            Vector3 from = path[i], to = path[i - 1];
            float segment = Vector3.Distance(from, to);
            if (segment < 0.01f) continue;
            while (offset < segment && into.Count < 400) {
                into.Add(Vector3.Lerp(from, to, offset / segment));
                offset += spacing;
            }
            offset -= segment;
        }
    }

    /// <summary>
    /// Copies what is needed to follow the marker after picks are rebuilt or the map is closed;
    /// Fixed records its position at this moment.
    /// </summary>
    NavTarget NavTargetFrom(Pick pick) => new() {
        Key = pick.Key,
        Label = pick.Label,
        Source = pick.Source,
        Player = pick.Player,
        Waypoint = pick.Key as Waypoint,
        Fixed = pick.Position,
        HadObject = pick.Source != null || pick.Player != null || pick.Key is Waypoint
    };

    bool IsNavTarget(Pick pick) => navTarget != null && navTarget.Key == pick.Key;

    /// <summary>
    /// Choosing the current target again stops navigation; any other marker replaces the target.
    /// </summary>
    void ToggleNavigation(Pick pick) {
        if (IsNavTarget(pick)) {
            navTarget = null;
            Say(Lang.NavStopped);
            return;
        }
        navTarget = NavTargetFrom(pick);
        Say(Lang.NavStarted(pick.Label));
    }

    /// <summary>
    /// Resolves the live target position and drops the target once it has vanished: a waypoint no
    /// longer in the list, or a target that had an object which is now gone. A living player is
    /// followed live; a dead one falls back to Source, which for a teammate collected while dead is
    /// the death head.
    /// </summary>
    bool NavTargetPosition(out Vector3 position) {
        position = default;
        NavTarget n = navTarget;
        if (n == null) return false;
        if (n.Waypoint != null) {
            if (!waypoints.Contains(n.Waypoint)) {
                navTarget = null; // Erased, or its owner's client left.
                return false;
            }
            position = n.Waypoint.Position;
        } else if (n.Player != null && !n.Player.deadSet && !n.Player.isDisabled)
            position = PlayerWorldPosition(n.Player);
        else if (n.Source != null)
            position = n.Source.position;
        else if (n.HadObject) {
            navTarget = null; // Destroyed/committed/despawned: nothing real to walk to.
            return false;
        } else
            position = n.Fixed;
        return true;
    }

    /// <summary>
    /// Wraps the target for NavigationMarker on the minimap, labelled with the name captured when
    /// navigation started.
    /// </summary>
    MapExtras.MarkerData NavTargetMarker(Vector3 position) => new() {
        Position = position, Symbol = "X", Label = navTarget?.Label ?? "", Color = NavBlue
    };

    // ---- World (in-scene) navigation dots ------------------------------------------------
    void NavTick() {
        // The game's own navigation marker is resampled every 0.3 s, and only the first one
        // returned is followed.
        if (Time.unscaledTime >= nextNavScan) {
            nextNavScan = Time.unscaledTime + 0.3f;
            hasVanillaNav = false;
            if (navigationOn.Value)
                foreach (MapExtras.MarkerData nav in MapExtras.Navigation(Lang.Idx == 1)) {
                    vanillaNav = nav;
                    hasVanillaNav = true;
                    break;
                }
        }
        // World dots are updated every frame, since their phase moves with time.
        if (worldNav.Value) UpdateWorldDots();
        else HideWorldDots();
    }

    /// <summary>
    /// Called on scene change and when leaving a level. StopNav destroys the dot objects and
    /// materials, so worldDotsShown is cleared to match, and EnsureDotAssets rebuilds the materials
    /// when dots are next needed.
    /// </summary>
    void ClearNav() {
        navTarget = null;
        hasVanillaNav = false;
        vanillaRoute.Corners = targetRoute.Corners = Array.Empty<Vector3>();
        StopNav();
        worldDotsShown = false;
    }

    /// <summary>
    /// The dot materials reuse the beam material's shader, so without a beam shader there are no
    /// world dots. A sphere primitive is created only to take its mesh and is then destroyed.
    /// </summary>
    bool EnsureDotAssets() {
        if (dotWhite != null && dotBlue != null && dotMesh != null) return true;
        Material beam = BeamMaterial();
        if (beam == null) return false;
        if (dotMesh == null) {
            GameObject proto = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dotMesh = proto.GetComponent<MeshFilter>().sharedMesh;
            Destroy(proto);
        }
        if (dotWhite == null) {
            dotWhite = new Material(beam.shader) { name = "AlwaysMap.DotWhite", hideFlags = HideFlags.HideAndDontSave, color = Color.white };
        }
        if (dotBlue == null) {
            dotBlue = new Material(beam.shader) { name = "AlwaysMap.DotBlue", hideFlags = HideFlags.HideAndDontSave, color = NavBlue };
        }
        return dotMesh != null;
    }

    /// <summary>
    /// Outside a level, with no player or without dot assets, all dots are hidden. Otherwise each
    /// route fills its pool from index 0 and HideFrom turns off the pooled dots it did not use.
    /// </summary>
    void UpdateWorldDots() {
        if (!InLevel() || PlayerController.instance == null || !EnsureDotAssets()) { HideWorldDots(); return; }
        Vector3 me = PlayerController.instance.transform.position;
        int whiteUsed = 0, blueUsed = 0;
        if (hasVanillaNav) {
            UpdateRoute(vanillaRoute, me, vanillaNav.Position);
            whiteUsed = PlaceDots(vanillaRoute.Corners, whiteDots, dotWhite, me);
        }
        if (NavTargetPosition(out Vector3 targetPosition)) {
            UpdateRoute(targetRoute, me, targetPosition);
            blueUsed = PlaceDots(targetRoute.Corners, blueDots, dotBlue, me);
        }
        HideFrom(whiteDots, whiteUsed);
        HideFrom(blueDots, blueUsed);
        worldDotsShown = true;
    }

    /// <summary>
    /// Places pooled spheres at route dots within 45 units of the player, at most 160 per pool,
    /// lifted 0.2 units. A pool grows only when it holds too few, and each dot keeps the material
    /// it was created with, so a pool must always be used with the same material. Returns how many
    /// were used.
    /// </summary>
    int PlaceDots(Vector3[] path, List<Transform> pool, Material material, Vector3 me) {
        RouteDots(path, dotBuffer);
        int used = 0;
        foreach (Vector3 dot in dotBuffer) {
            if ((dot - me).sqrMagnitude > 45f * 45f) continue;
            if (used >= 160) break;
            if (used >= pool.Count) {
                GameObject go = new("AlwaysMap.NavDot");
                go.AddComponent<MeshFilter>().sharedMesh = dotMesh;
                MeshRenderer rendererComp = go.AddComponent<MeshRenderer>();
                rendererComp.sharedMaterial = material;
                rendererComp.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rendererComp.receiveShadows = false;
                go.transform.localScale = Vector3.one * 0.26f;
                pool.Add(go.transform);
            }
            Transform t = pool[used++];
            t.position = dot + Vector3.up * 0.2f;
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
        }
        return used;
    }

    /// <summary>
    /// Deactivates pool entries from the given index on, skipping destroyed ones.
    /// </summary>
    static void HideFrom(List<Transform> pool, int from) {
        for (int i = from; i < pool.Count; i++)
            if (pool[i] != null && pool[i].gameObject.activeSelf) pool[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs its work only once after dots were last shown, so staying hidden costs nothing per
    /// frame.
    /// </summary>
    void HideWorldDots() {
        if (!worldDotsShown) return;
        worldDotsShown = false;
        HideFrom(whiteDots, 0);
        HideFrom(blueDots, 0);
    }

    /// <summary>
    /// Destroys every pooled dot and both dot materials; the mesh reference is kept.
    /// </summary>
    void StopNav() {
        foreach (Transform t in whiteDots) if (t != null) Destroy(t.gameObject);
        foreach (Transform t in blueDots) if (t != null) Destroy(t.gameObject);
        whiteDots.Clear();
        blueDots.Clear();
        if (dotWhite != null) Destroy(dotWhite);
        if (dotBlue != null) Destroy(dotBlue);
        dotWhite = dotBlue = null;
    }

    /// <summary>
    /// Snapshot taken once per frame: the game director's list when it has entries, otherwise the
    /// last scan from Update. The same list object is returned each time, so callers must not keep
    /// it across frames; entries can be destroyed objects, hence the null checks at every use.
    /// </summary>
    IList<PlayerAvatar> players {
        get {
            if (playerSnapshotFrame != Time.frameCount) {
                playerSnapshotFrame = Time.frameCount;
                playerSnapshot.Clear();
                List<PlayerAvatar> list = GameDirector.instance == null ? null : GameDirector.instance.PlayerList;
                if (list != null && list.Count > 0) playerSnapshot.AddRange(list);
                else playerSnapshot.AddRange(scannedPlayers);
            }
            return playerSnapshot;
        }
    }
    /// <summary>
    /// Scene-wide scans, refreshed once per second by Update and only while a map is visible or
    /// open.
    /// </summary>
    PlayerAvatar[] scannedPlayers = Array.Empty<PlayerAvatar>();
    readonly List<PlayerAvatar> playerSnapshot = new(8);
    int playerSnapshotFrame = -1;
    EnemyParent[] enemies = Array.Empty<EnemyParent>();
    ValuableObject[] valuables = Array.Empty<ValuableObject>();

    /// <summary>
    /// SaveOnConfigSet is false, so changes reach the file only where Config.Save is called:
    /// toggles, the end of edit mode and finished minimap drags. kindDots and kindLabels must list
    /// their entries in PickKind order.
    /// </summary>
    void Awake() {
        Log = Logger;
        Config.SaveOnConfigSet = false;
        LangHost.Init(Config);
        visible = LangHost.Bind("visible", true);
        toggleKey = LangHost.Bind("toggle", KeyCode.F4);
        editKey = LangHost.Bind("edit", KeyCode.F5);
        fullKey = LangHost.Bind("fullkey", KeyCode.M);
        allowTeleport = LangHost.Bind("teleport", true);
        reveal = LangHost.Bind("reveal", true);
        follow = LangHost.Bind("follow", true);
        playersOn = LangHost.Bind("players", true);
        selfOn = LangHost.Bind("self", true);
        cartsOn = LangHost.Bind("carts", true);
        enemiesOn = LangHost.Bind("enemies", true);
        valuablesOn = LangHost.Bind("valuables", true);
        labelPlayers = LangHost.Bind("label_players", true);
        labelValuables = LangHost.Bind("label_valuables", false);
        labelItems = LangHost.Bind("label_items", false);
        labelEnemies = LangHost.Bind("label_enemies", false);
        labelPlaces = LangHost.Bind("label_places", true);
        labelWaypoints = LangHost.Bind("label_waypoints", true);
        placesOn = LangHost.Bind("places", true);
        waypointsOn = LangHost.Bind("waypoints", true);
        itemsOn = LangHost.Bind("items", true);
        navigationOn = LangHost.Bind("navigation", true);
        worldNav = LangHost.Bind("worldnav", true);
        rotateWithView = LangHost.Bind("rotate", true);
        rotateInverted = LangHost.Bind("rotatedir", false);
        hintsOn = LangHost.Bind("hints", true);
        minValue = LangHost.Bind("minvalue", 0f, new AcceptableValueRange<float>(0f, 1000000f));
        x = LangHost.Bind("x", 0.74f, new AcceptableValueRange<float>(0f, 1f));
        y = LangHost.Bind("y", 0.04f, new AcceptableValueRange<float>(0f, 1f));
        size = LangHost.Bind("size", 360f, new AcceptableValueRange<float>(240f, 900f));
        zoom = LangHost.Bind("zoom", 5f, new AcceptableValueRange<float>(0.5f, 30f));
        mapFps = LangHost.Bind("fps", 30f, new AcceptableValueRange<float>(2f, 30f));
        mapResolution = LangHost.Bind("resolution", 256, new AcceptableValueRange<int>(128, 512));
        kindDots = new[] { playersOn, valuablesOn, itemsOn, enemiesOn, placesOn, waypointsOn };
        kindLabels = new[] { labelPlayers, labelValuables, labelItems, labelEnemies, labelPlaces, labelWaypoints };
        LangHost.Finish();
        StartWaypointNet();
        Log.LogInfo($"Always Map 1.5.3 loaded: {toggleKey.Value} toggle, {editKey.Value} edit. Local display only.");
    }

    /// <summary>
    /// A level with a Map outside the menu, lobby and arena; OnGUI, Update and the map code rely on
    /// Map.Instance once this holds.
    /// </summary>
    bool InLevel() => Map.Instance != null && !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsArena();
    /// <summary>
    /// No text field active and no menu page open.
    /// </summary>
    bool InputAllowed() => SemiFunc.NoTextInputsActive() &&
        (MenuManager.instance == null || MenuManager.instance.currentMenuPage == null);

    /// <summary>
    /// Leaving a level closes both UIs and clears waypoints and navigation; an open menu or text
    /// field only closes the UIs. Waypoint sync and navigation tick before the early return for
    /// hidden maps, so they keep working with both maps off. Any exception is reported and edit
    /// mode ended so the cursor is restored.
    /// </summary>
    void Update() {
        try {
            LangHost.Tick();
            if (!InLevel()) {
                StopEditing();
                CloseFull();
                if (waypoints.Count > 0) ClearWaypoints();
                if (navTarget != null || dotWhite != null) ClearNav();
                return;
            }
            if (!InputAllowed()) {
                StopEditing();
                CloseFull();
                return;
            }
            if (Input.GetKeyDown(fullKey.Value)) {
                // The full-map key toggles the map; Escape also closes it.
                if (fullOpen) CloseFull();
                else OpenFull();
            }
            if (fullOpen && Input.GetKeyDown(KeyCode.Escape)) CloseFull();
            if (Input.GetKeyDown(toggleKey.Value)) {
                visible.Value = !visible.Value;
                if (!visible.Value) StopEditing();
                Config.Save();
            }
            // Entering edit mode saves the cursor state; LateUpdate then frees the cursor every
            // frame until StopEditing.
            if (visible.Value && Input.GetKeyDown(editKey.Value)) {
                if (editing) StopEditing();
                else {
                    previousLock = Cursor.lockState;
                    previousVisible = Cursor.visible;
                    editing = true;
                }
            }
            if (editing && Input.GetKeyDown(KeyCode.Escape)) StopEditing();
            if (editing && InputManager.instance != null) InputManager.instance.DisableControlsExcept(0.1f, noGameKeys);
            int current = SceneManager.GetActiveScene().handle;
            // A new scene handle resets the minimap pan, waypoints, navigation, the cached frame,
            // the bounds cache and the timers.
            if (current != scene) {
                scene = current;
                pan = Vector2.zero;
                ClearWaypoints();
                ClearNav();
                frameReady = false;
                frameMap = null;
                boundsFloor = int.MinValue;
                nextBounds = 0f;
                nextScan = nextRender = 0f;
            }
            WaypointTick();
            NavTick();
            if (!visible.Value && !fullOpen) return;
            // Object searches over the whole scene, at most once per second.
            if (Time.unscaledTime >= nextScan) {
                nextScan = Time.unscaledTime + 1f;
                scannedPlayers = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
                enemies = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
                valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
                MapExtras.Scan();
            }
        } catch (Exception error) { Report(error); StopEditing(); }
    }

    /// <summary>
    /// LateUpdate runs after every Update of the frame, so the unlock and input block here are
    /// applied after the game's own Update code. Leaving a level or opening a menu ends either mode
    /// here as well.
    /// </summary>
    void LateUpdate() {
        if (fullOpen) {
            if (!InLevel() || !InputAllowed()) CloseFull();
            else KeepFullMapInputLocked();
            return;
        }
        if (!editing) return;
        if (!InLevel() || !InputAllowed()) { StopEditing(); return; }
        SemiFunc.CursorUnlock(0.1f);
        if (InputManager.instance != null) {
            InputManager.instance.DisableControlsExcept(0.1f, noGameKeys);
            SemiFunc.InputDisableAiming();
            SemiFunc.InputDisableMovement();
        }
        if (PlayerController.instance != null) PlayerController.instance.InputDisable(0.1f);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Restores the cursor saved when editing started and saves the config, which holds the
    /// window's dragged position, size and zoom.
    /// </summary>
    void StopEditing() {
        if (!editing) return;
        editing = dragging = resizing = panning = false;
        Cursor.lockState = previousLock;
        Cursor.visible = previousVisible;
        Config.Save();
    }
    /// <summary>
    /// Disabling the component ends both modes and invalidates the minimap frame; waypoints and
    /// navigation remain.
    /// </summary>
    void OnDisable() {
        StopEditing();
        CloseFull();
        frameReady = false;
    }
    /// <summary>
    /// Releases everything created at runtime: the Photon subscription and beam assets, dot objects
    /// and materials, GUI textures, the minimap renderer and the icon textures.
    /// </summary>
    void OnDestroy() {
        StopEditing();
        CloseFull();
        StopWaypointNet();
        StopNav();
        DestroyFullStyles();
        vanilla.Dispose();
        if (dotTexture != null) Destroy(dotTexture);
        if (arrowTexture != null) Destroy(arrowTexture);
    }

    /// <summary>
    /// At most one warning every 10 s of unscaled time; other exceptions in that window are dropped
    /// without logging.
    /// </summary>
    void Report(Exception e) { if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 10f; Logger.LogWarning(e); } }
    /// <summary>
    /// Floor index of a height in bands 4 units tall, nudged up by 0.1: height 7.95 gives
    /// floor(8.05/4) = 2, height −0.05 gives 0, height −0.2 gives −1.
    /// </summary>
    static int Floor(float height) => Mathf.FloorToInt((height + 0.1f) / 4f);

    /// <summary>
    /// Yaw the minimap is rotated by, or 0 for north-up when rotation is off or there is no
    /// controller; the inverted option negates it.
    /// </summary>
    float ViewYaw() {
        if (rotateWithView == null || !rotateWithView.Value || PlayerController.instance == null) return 0f;
        float yaw = PlayerController.instance.transform.eulerAngles.y;
        return rotateInverted != null && rotateInverted.Value ? -yaw : yaw;
    }

    /// <summary>
    /// OnGUI runs for layout, input and repaint events. The full map handles all of them; otherwise
    /// the waypoint HUD draws, and the minimap runs only on Repaint unless edit mode needs its
    /// mouse events.
    /// </summary>
    void OnGUI() {
        if (!InLevel()) return;
        if (fullOpen) {
            try { DrawFull(); } catch (Exception error) { Report(error); }
            return;
        }
        try { DrawWaypointHud(); } catch (Exception error) { Report(error); }
        if (!visible.Value || (Event.current.type != EventType.Repaint && !editing)) return;
        try { Draw(); }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Lays out the window from config: side is size clamped to the screen less 12 px, with a 28 px
    /// hint strip above and an 82 px control strip below when those are on. On a 1920 × 1080 screen
    /// with side 360 and hints, total is 388, and x 0.74, y 0.04 put the window at 0.74 × 1560 ≈
    /// 1154 and 0.04 × 692 ≈ 27.7.
    /// </summary>
    void Draw() {
        // Styles are built on first use, inside OnGUI.
        if (text == null) {
            text = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
            text.normal.textColor = Color.white;
            small = new GUIStyle(text) { fontSize = 11 };
        }
        EnsureFullStyles();
        float side = Mathf.Min(size.Value, Screen.width - 12, Screen.height - 12);
        float top = hintsOn.Value ? 28f : 0f;
        float bottom = editing ? 82f : 0f;
        float total = Mathf.Min(side + top + bottom, Screen.height - 12);
        window = new Rect(x.Value * Mathf.Max(0, Screen.width - side), y.Value * Mathf.Max(0, Screen.height - total), side, total);
        Rect map = new(window.x, window.y + top, side, total - top - bottom);
        currentMapRect = map;
        HandleMouse();
        if (hintsOn.Value) ShadowText(new Rect(window.x + 6, window.y + 2, side - 12, 24), Lang.Title(editing, editKey.Value, toggleKey.Value), Color.white, text);
        Vector3 localPosition = PlayerController.instance == null ? Vector3.zero : PlayerController.instance.transform.position;
        int floor = Floor(localPosition.y);
        Vector2 middle = new(localPosition.x, localPosition.z);
        // When neither following the player nor rotating, the view centres on the bounding box of
        // the floor's MapObject parents, recomputed every 2 s or on a floor change; with none
        // found it centres on the player.
        if (!follow.Value && (!rotateWithView.Value || PlayerController.instance == null)) {
            if (Time.unscaledTime >= nextBounds || boundsFloor != floor) {
                nextBounds = Time.unscaledTime + 2f;
                boundsFloor = floor;
                bool empty = true;
                Vector2 minimum = Vector2.zero, maximum = Vector2.zero;
                foreach (MapObject level in Map.Instance.GetComponentsInChildren<MapObject>(true)) {
                    if (level == null || level.parent == null || Floor(level.parent.position.y) != floor) continue;
                    Vector3 position = level.parent.position;
                    Vector2 spot = new(position.x, position.z);
                    if (empty) { minimum = maximum = spot; empty = false; }
                    else { minimum = Vector2.Min(minimum, spot); maximum = Vector2.Max(maximum, spot); }
                }
                mapCenter = empty ? middle : (minimum + maximum) * 0.5f;
            }
            middle = mapCenter;
        }
        // The edit-mode pan applies in every mode.
        middle += pan;
        GUI.BeginGroup(map);
        try {
            Vector2 origin = new(map.width / 2f, map.height / 2f);
            if (Event.current.type == EventType.Repaint) {
                float now = Time.unscaledTime;
                // Renders at most mapFps times a second, and at once when the Map object changed.
                if (now >= nextRender || frameMap != Map.Instance) {
                    nextRender = now + 1f / mapFps.Value;
                    vanilla.RefreshRate = mapFps.Value;
                    vanilla.Resolution = mapResolution.Value;
                    // The centre is passed at the player's height, together with floor, zoom,
                    // size, the reveal flag and the view yaw.
                    frameReady = vanilla.Render(Map.Instance, new Vector3(middle.x, localPosition.y, middle.y), floor, zoom.Value, map.width, map.height, reveal.Value, ViewYaw());
                    frameMap = Map.Instance;
                }
            }
            if (frameReady && vanilla.Texture != null) GUI.DrawTexture(new Rect(0, 0, map.width, map.height), vanilla.Texture, ScaleMode.StretchToFill, true);
            else GUI.Label(new Rect(12, 28, map.width - 24, 50), Lang.Pick("Waiting for vanilla map...", "等待原版地图生成…"), text);
            // Each kind is walked when its dot or its label is on; Marker's last argument decides
            // whether the dot itself is drawn. The valuable test matches CollectPicks.
            if (Event.current.type == EventType.Repaint && frameReady && (valuablesOn.Value || labelValuables.Value)) foreach (ValuableObject valuable in valuables)
                    if (valuable != null && valuable.isActiveAndEnabled && !valuable.committedToExtraction && (valuable.physGrabObject == null || !valuable.physGrabObject.dead) &&
                        valuable.dollarValueSet && valuable.dollarValueCurrent > 0f && valuable.dollarValueCurrent >= minValue.Value)
                        Marker(valuable.transform.position, "dot", labelValuables.Value ? "$" + Mathf.RoundToInt(valuable.dollarValueCurrent) : "", Color.yellow, floor, middle, origin, valuablesOn.Value);
            if (Event.current.type == EventType.Repaint && frameReady && (enemiesOn.Value || labelEnemies.Value)) foreach (EnemyParent enemy in enemies)
                    if (enemy != null && enemy.Spawned && enemy.Enemy != null && enemy.Enemy.isActiveAndEnabled &&
                        (enemy.Enemy.Health == null || !enemy.Enemy.Health.dead && !enemy.Enemy.Health.deadImpulse))
                        Marker(enemy.Enemy.transform.position, "dot", labelEnemies.Value ? MapExtras.EnemyName(enemy, Lang.Idx == 1) : "", Color.red, floor, middle, origin, enemiesOn.Value);
            if (Event.current.type == EventType.Repaint && frameReady && (itemsOn.Value || labelItems.Value))
                foreach (MapExtras.MarkerData item in MapExtras.Items(Lang.Idx == 1))
                    Marker(item.Position, "dot", labelItems.Value ? item.Label : "", Color.white, floor, middle, origin, itemsOn.Value);
            // The game's navigation markers and the chosen target each get route dots and an edge
            // arrow, each with its own route cache.
            if (Event.current.type == EventType.Repaint && frameReady && navigationOn.Value)
                foreach (MapExtras.MarkerData nav in MapExtras.Navigation(Lang.Idx == 1))
                    NavigationMarker(nav, localPosition, floor, middle, origin, map, vanillaRoute, Color.white);
            if (Event.current.type == EventType.Repaint && frameReady && NavTargetPosition(out Vector3 targetPosition))
                NavigationMarker(NavTargetMarker(targetPosition), localPosition, floor, middle, origin, map, targetRoute, NavBlue);
            // Carts always draw their box; their labels follow the items label switch.
            if (Event.current.type == EventType.Repaint && frameReady && cartsOn.Value)
                foreach (MapExtras.MarkerData cart in MapExtras.Carts(Lang.Idx == 1))
                    Marker(cart.Position, "box", labelItems.Value ? cart.Label : "", MarkerBlue, floor, middle, origin, true);
            if (Event.current.type == EventType.Repaint && frameReady && (waypointsOn.Value || labelWaypoints.Value))
                foreach (Waypoint waypoint in waypoints)
                    Marker(waypoint.Position, "dot", labelWaypoints.Value ? WaypointOwnerName(waypoint) : "", WaypointColor(waypoint),
                           floor, middle, origin, waypointsOn.Value);
            // The local player is drawn as an arrow when selfOn and labelled when labelPlayers;
            // others use playersOn. Only players on the viewed floor appear.
            if (Event.current.type == EventType.Repaint && frameReady && (playersOn.Value || selfOn.Value || labelPlayers.Value))
                foreach (PlayerAvatar p in players) {
                    if (!IsPlayerPresent(p) || (p.isLocal ? !selfOn.Value && !labelPlayers.Value : !playersOn.Value && !labelPlayers.Value)) continue;
                    Vector3 world = (p.deadSet || p.isDisabled) && p.playerDeathHead != null ? p.playerDeathHead.transform.position : PlayerWorldPosition(p);
                    if (Floor(world.y) != floor) continue;
                    if (p.isLocal) {
                        Vector3 forward = PlayerController.instance == null ? p.transform.forward : PlayerController.instance.transform.forward;
                        // Subtracting the view yaw keeps the arrow's heading right on a rotated
                        // map.
                        float arrowAngle = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg - ViewYaw();
                        if (selfOn.Value) DrawIcon(Project(world, middle, origin), "arrow", MarkerPurple, arrowAngle);
                        if (labelPlayers.Value) DrawMarkerLabel(Project(world, middle, origin), Lang.You, MarkerPurple);
                    } else Marker(world, "dot", labelPlayers.Value ? p.playerName : "", MarkerBlue, floor, middle, origin, playersOn.Value);
                }
            if (hintsOn.Value) ShadowText(new Rect(4, 0, 240, 20), Lang.Position(floor, zoom.Value, ViewYaw() != 0f), Color.white, small);
        } finally { GUI.EndGroup(); }
        // Edit controls fill the strip reserved below the map.
        if (editing) DrawControls(map.yMax + 2f);
    }

    /// <summary>
    /// Reset clears pan and sets zoom 5; Follow toggles following and clears pan; the save button
    /// ends edit mode. The 10 px cyan square marks the corner HandleMouse watches, which is 22 px
    /// wide.
    /// </summary>
    void DrawControls(float top) {
        float left = window.x + 7, width = (window.width - 14) / 2f;
        if (FlatButton(new Rect(left, top, width, 23), Lang.Reset, false)) { pan = Vector2.zero; zoom.Value = 5f; }
        if (FlatButton(new Rect(left + width, top, width, 23), Lang.Follow(follow.Value, rotateWithView.Value && PlayerController.instance != null), follow.Value)) {
            follow.Value = !follow.Value;
            pan = Vector2.zero;
        }
        if (FlatButton(new Rect(left, top + 26, width * 2, 23), Lang.SaveExit(editKey.Value), true)) StopEditing();
        if (hintsOn.Value) ShadowText(new Rect(left, top + 51, window.width - 25, 19), Lang.EditHint, Color.white, small);
        Fill(new Rect(window.xMax - 14, window.yMax - 14, 10, 10), Color.cyan);
    }

    /// <summary>
    /// Active only in edit mode. A left press in the bottom-right 22 px resizes, elsewhere above
    /// the map's bottom edge it moves the window; a right press on the map pans. Releasing any
    /// gesture saves the config.
    /// </summary>
    void HandleMouse() {
        if (!editing) return;
        Event e = Event.current;
        Vector2 mouse = e.mousePosition;
        if (e.type == EventType.MouseDown && window.Contains(mouse)) {
            if (e.button == 0) {
                resizing = new Rect(window.xMax - 22, window.yMax - 22, 22, 22).Contains(mouse);
                dragging = !resizing && mouse.y <= currentMapRect.yMax;
            }
            if (e.button == 1 && currentMapRect.Contains(mouse)) panning = true;
            if (dragging || resizing || panning) { lastMouse = mouse; e.Use(); }
        }
        if (e.type == EventType.MouseDrag && (dragging || resizing || panning)) {
            Vector2 delta = mouse - lastMouse;
            lastMouse = mouse;
            // Resizing follows horizontal movement only, within the 240–900 config range.
            if (resizing) size.Value = Mathf.Clamp(size.Value + delta.x, 240, 900);
            else if (panning) pan += new Vector2(-delta.x, delta.y) / zoom.Value;
            else {
                // The new pixel position is turned back into a fraction of the free space; Max(1,
                // …) avoids a division by zero when the window is as wide as the screen.
                x.Value = Mathf.Clamp01((window.x + delta.x) / Mathf.Max(1, Screen.width - window.width));
                y.Value = Mathf.Clamp01((window.y + delta.y) / Mathf.Max(1, Screen.height - window.height));
            }
            e.Use();
        }
        if (e.type == EventType.MouseUp && (dragging || resizing || panning)) {
            dragging = resizing = panning = false;
            Config.Save();
            e.Use();
        }
        if (e.type == EventType.ScrollWheel && window.Contains(mouse)) {
            // Each unit of wheel delta scales zoom by 1.12 within 0.5–30, the config range; the
            // value is written to the file when edit mode ends.
            zoom.Value = Mathf.Clamp(zoom.Value * Mathf.Pow(1.12f, -e.delta.y), 0.5f, 30);
            e.Use();
        }
    }

    /// <summary>
    /// Minimap markers are placed through the same renderer that produces the minimap texture.
    /// </summary>
    Vector2 Project(Vector3 p, Vector2 center, Vector2 origin) => vanilla.Project(p);

    /// <summary>
    /// Draws only on Repaint and only for the viewed floor, unlike the full map's ±1 window. Points
    /// may sit up to 180 px left of the map because the 170 px label extends to the right of the
    /// dot.
    /// </summary>
    void Marker(Vector3 position, string symbol, string label, Color color, int floor, Vector2 center, Vector2 origin, bool dot = true) {
        if (Event.current.type != EventType.Repaint || Floor(position.y) != floor) return;
        Vector2 point = Project(position, center, origin);
        if (point.x < -180 || point.y < -24 || point.x > currentMapRect.width + 12 || point.y > currentMapRect.height + 24) return;
        Color old = GUI.color;
        GUI.color = color;
        if (dot) DrawIcon(point, symbol, color, 0f);
        if (label.Length > 0) ShadowText(new Rect(point.x + (dot ? 9 : -4), point.y - 8, 170, 20), label, color, small);
        GUI.color = old;
    }

    /// <summary>
    /// Draws a label at the offset Marker uses, without an icon; used next to the local player's
    /// arrow.
    /// </summary>
    void DrawMarkerLabel(Vector2 point, string label, Color color) {
        ShadowText(new Rect(point.x + 9, point.y - 8, 170, 20), label, color, small);
    }

    static readonly Color MarkerBlue = new(0.1f, 0.55f, 1f);
    static readonly Color MarkerPurple = new(0.72f, 0.45f, 1f);

    /// <summary>
    /// Icon textures are made on first use. A box is four 1.5 px bars round a 10 px square; dots
    /// and arrows are tinted textures, the arrow rotated by angle around its centre. GUI matrix and
    /// colour are restored in finally so a failure cannot leave later drawing rotated.
    /// </summary>
    void DrawIcon(Vector2 point, string shape, Color color, float angle) {
        if (Event.current.type != EventType.Repaint) return;
        if (dotTexture == null) dotTexture = MakeIcon(false);
        if (arrowTexture == null) arrowTexture = MakeIcon(true);
        if (shape == "box") {
            float size = 5f;
            Fill(new Rect(point.x - size, point.y - size, size * 2, 1.5f), color);
            Fill(new Rect(point.x - size, point.y + size - 1.5f, size * 2, 1.5f), color);
            Fill(new Rect(point.x - size, point.y - size, 1.5f, size * 2), color);
            Fill(new Rect(point.x + size - 1.5f, point.y - size, 1.5f, size * 2), color);
            return;
        }
        Color old = GUI.color;
        Matrix4x4 matrix = GUI.matrix;
        GUI.color = color;
        try {
            float size = shape == "arrow" ? 17 : 7;
            if (shape == "arrow") GUIUtility.RotateAroundPivot(angle, point);
            GUI.DrawTexture(new Rect(point.x - size / 2, point.y - size / 2, size, size), shape == "arrow" ? arrowTexture : dotTexture);
        } finally {
            GUI.matrix = matrix;
            GUI.color = old;
        }
    }

    /// <summary>
    /// 32 × 32 white masks tinted at draw time. The dot fills a radius of √0.88 ≈ 0.94 of the
    /// half-size. The arrow narrows to a tip at v = 0.95; texture rows count upward, so the tip
    /// points up on screen, and below v = −0.3 a V notch is cut from the tail.
    /// </summary>
    static Texture2D MakeIcon(bool arrow) {
        Color32[] pixels = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++) {
                float u = (x + 0.5f - 16) / 16, v = (y + 0.5f - 16) / 16;
                bool filled = arrow
                    ? v >= -0.72f && v <= 0.95f && Mathf.Abs(u) <= (0.95f - v) * 0.48f && (v > -0.3f || Mathf.Abs(u) > -v * 0.25f)
                    : u * u + v * v <= 0.88f;
                pixels[y * 32 + x] = new Color32(255, 255, 255, filled ? (byte)255 : (byte)0);
            }
        Texture2D texture = new(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Updates the route, draws its dots, then the target symbol. An off-map target is pulled onto
    /// a rectangle 15 px inside the edges along the line from the centre: centre (180, 180) and
    /// offset (400, 100) give ratio max(400/165, 100/165) ≈ 2.42, so the symbol sits at offset ≈
    /// (165, 41) with an outward arrow. The label gives the distance and, for another floor, ↑ or ↓
    /// with the floor count, and is clamped into the viewport.
    /// </summary>
    void NavigationMarker(MapExtras.MarkerData target, Vector3 local, int floor, Vector2 center, Vector2 origin, Rect viewport, NavRoute navRoute, Color dotColor) {
        int relative = Floor(target.Position.y) - floor;
        UpdateRoute(navRoute, local, target.Position);
        DrawRouteDots(navRoute.Corners, floor, dotColor, point => Project(point, center, origin));
        Vector2 point = Project(target.Position, center, origin);
        const float arrowMargin = 15f;
        Vector2 middle = new(viewport.width / 2f, viewport.height / 2f);
        Vector2 offset = point - middle;
        float halfX = Mathf.Max(1, middle.x - arrowMargin);
        float halfY = Mathf.Max(1, middle.y - arrowMargin);
        float ratio = Mathf.Max(Mathf.Abs(offset.x) / halfX, Mathf.Abs(offset.y) / halfY);
        bool offscreen = ratio > 1f;
        if (ratio > 1f) point = middle + offset / ratio;
        Color color = target.Color;
        if (relative != 0) color.a = 0.55f;
        Color old = GUI.color;
        GUI.color = color;
        GUI.Label(new Rect(point.x - 7, point.y - 10, 24, 22), target.Symbol, text);
        GUI.color = old;
        string metadata = Mathf.RoundToInt(Vector3.Distance(local, target.Position)) + "m";
        if (relative != 0) metadata += (relative > 0 ? " ↑" : " ↓") + Mathf.Abs(relative);
        // The place-label switch decides whether the target's name precedes the distance.
        string label = labelPlaces.Value ? target.Label + " " + metadata : metadata;
        float labelLeft = Mathf.Clamp(point.x + 10f, 2f, Mathf.Max(2f, viewport.width - 150f));
        float labelTop = Mathf.Clamp(point.y - 9f, 2f, Mathf.Max(2f, viewport.height - 22f));
        ShadowText(new Rect(labelLeft, labelTop, 150, 22), label, target.Color, small);
        GUI.color = old;
        // Three lines form an arrow head pointing away from the map centre toward the target.
        if (offscreen && offset.sqrMagnitude > 0.01f) {
            Vector2 direction = offset.normalized;
            Vector2 side = new(-direction.y, direction.x);
            Line(point - direction * 12f, point, target.Color, 2f);
            Line(point, point - direction * 6f + side * 4f, target.Color, 2f);
            Line(point, point - direction * 6f - side * 4f, target.Color, 2f);
        }
    }

    /// <summary>
    /// Dots on the viewed floor use the full colour at 5 px; the others are drawn at alpha 0.22 and
    /// 4 px.
    /// </summary>
    void DrawRouteDots(Vector3[] path, int floor, Color color, Func<Vector3, Vector2> project) {
        RouteDots(path, dotBuffer);
        foreach (Vector3 dot in dotBuffer) {
            bool sameFloor = Floor(dot.y) == floor;
            DrawDot(project(dot), sameFloor ? color : new Color(color.r, color.g, color.b, 0.22f), sameFloor ? 5f : 4f);
        }
    }

    void DrawDot(Vector2 point, Color color, float size) {
        if (Event.current.type != EventType.Repaint) return;
        if (dotTexture == null) dotTexture = MakeIcon(false);
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(new Rect(point.x - size * 0.5f, point.y - size * 0.5f, size, size), dotTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Tints Unity's built-in white texture, then restores GUI.color.
    /// </summary>
    static void Fill(Rect r, Color c) {
        Color old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Rotates the GUI around a by the segment's angle and draws a horizontal bar of the segment's
    /// length there, centred on the thickness; the matrix is restored afterwards. Segments under
    /// about 0.03 px draw nothing.
    /// </summary>
    static void Line(Vector2 a, Vector2 b, Color color, float thickness) {
        Vector2 delta = b - a;
        if (delta.sqrMagnitude < 0.001f) return;
        Matrix4x4 matrix = GUI.matrix;
        try {
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, a);
            Fill(new Rect(a.x, a.y - thickness / 2f, delta.magnitude, thickness), color);
        } finally { GUI.matrix = matrix; }
    }

    // ---- Waypoints: shared via Photon ---
    // Waypoints travel as one RaiseEvent: [levelKey, (seq, color, x, y, z)*]. Each
    // player's list is rebuilt from every snapshot; own waypoints are resent periodically.
    sealed class Waypoint {
        /// <summary>
        /// Owner is the Photon actor number, Seq the owner's running number that identifies the
        /// waypoint within that owner's snapshots, Color an index into WaypointColors.
        /// </summary>
        public int Owner, Seq, Color;
        public Vector3 Position;
        /// <summary>
        /// Root of the world beam object, or null when no beam material could be made; destroyed
        /// with the waypoint.
        /// </summary>
        public GameObject Beam;
    }
    /// <summary>
    /// Photon custom event code for waypoint snapshots; every client has to use the same value.
    /// </summary>
    const byte WaypointEvent = 176;
    /// <summary>
    /// Per-owner cap, enforced by AddWaypoint for the local player and by truncation on receipt.
    /// </summary>
    const int MaxWaypointsPerPlayer = 5;
    /// <summary>
    /// Seconds between periodic resends of the local player's snapshot.
    /// </summary>
    const float WaypointResend = 20f;
    const float BeamHeight = 120f;
    // Wheel order: up, right, down, left.
    static readonly Color[] WaypointColors = {
        new(1f, 0.22f, 0.22f), new(0.25f, 1f, 0.35f), new(0.3f, 0.55f, 1f), Color.white
    };
    /// <summary>
    /// Waypoints of every owner, the local player's own included.
    /// </summary>
    readonly List<Waypoint> waypoints = new();
    /// <summary>
    /// waypointSeq only grows, so among own waypoints the lowest Seq is the oldest; roomPlayerCount
    /// is the room size seen at the last tick.
    /// </summary>
    int waypointSeq, roomPlayerCount;
    float nextWaypointSend, nextWaypointTick;
    Material beamMaterial, glowMaterial, sparkMaterial;
    Texture2D ribbonTexture, softDotTexture;
    /// <summary>
    /// Makes the shader search run only once; after a failed search BeamMaterial keeps returning
    /// null.
    /// </summary>
    bool beamMaterialTried;

    /// <summary>
    /// Stamped into each snapshot; receivers ignore snapshots carrying another value.
    /// </summary>
    static int LevelKey => RunManager.instance == null ? 0 : RunManager.instance.levelsCompleted;
    /// <summary>
    /// Sync runs only in a multiplayer room with at least one other player.
    /// </summary>
    static bool WaypointNetOn => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom
        && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1;

    static Color WaypointColor(Waypoint w) =>
        WaypointColors[Mathf.Clamp(w.Color, 0, WaypointColors.Length - 1)];

    /// <summary>
    /// Subscribes to all Photon events; OnWaypointEvent filters by code. On failure the warning is
    /// logged and waypoints stay local.
    /// </summary>
    void StartWaypointNet() {
        try { PhotonNetwork.NetworkingClient.EventReceived += OnWaypointEvent; }
        catch (Exception error) { Log.LogWarning("Waypoint sync unavailable: " + error.Message); }
    }

    /// <summary>
    /// Clears waypoints with their beams, unsubscribes and destroys the shared beam materials and
    /// textures.
    /// </summary>
    void StopWaypointNet() {
        ClearWaypoints();
        try { PhotonNetwork.NetworkingClient.EventReceived -= OnWaypointEvent; }
        catch { }
        if (beamMaterial) Destroy(beamMaterial);
        if (glowMaterial) Destroy(glowMaterial);
        if (sparkMaterial) Destroy(sparkMaterial);
        if (ribbonTexture) Destroy(ribbonTexture);
        if (softDotTexture) Destroy(softDotTexture);
        beamMaterial = glowMaterial = sparkMaterial = null;
        ribbonTexture = softDotTexture = null;
    }

    /// <summary>
    /// Accepts only a float array of 1 + 5n values from another actor for the same level, reading
    /// at most five entries. Each entry updates the sender's waypoint with that Seq or adds one;
    /// afterwards every waypoint of the sender missing from the snapshot is removed. A snapshot of
    /// length 11 carries two waypoints; one of length 1 clears all of the sender's waypoints.
    /// </summary>
    void OnWaypointEvent(EventData photonEvent) {
        if (photonEvent.Code != WaypointEvent) return;
        try {
            if (photonEvent.CustomData is not float[] data || data.Length < 1 || (data.Length - 1) % 5 != 0) return;
            int owner = photonEvent.Sender;
            if (owner <= 0 || owner == LocalActor) return;
            if ((int)data[0] != LevelKey) return;
            int count = Mathf.Min((data.Length - 1) / 5, MaxWaypointsPerPlayer);
            HashSet<int> seen = new();
            for (int i = 0; i < count; i++) {
                int offset = 1 + i * 5;
                Vector3 position = new(data[offset + 2], data[offset + 3], data[offset + 4]);
                // A non-finite position is skipped and its Seq not marked as seen, so an existing
                // waypoint with that Seq is removed by the sweep below.
                if (float.IsNaN(position.x + position.y + position.z) || float.IsInfinity(position.x + position.y + position.z)) continue;
                int seq = (int)data[offset];
                seen.Add(seq);
                Waypoint existing = null;
                foreach (Waypoint waypoint in waypoints)
                    if (waypoint.Owner == owner && waypoint.Seq == seq) { existing = waypoint; break; }
                if (existing == null) {
                    existing = new Waypoint { Owner = owner, Seq = seq };
                    waypoints.Add(existing);
                }
                existing.Color = Mathf.Clamp((int)data[offset + 1], 0, WaypointColors.Length - 1);
                existing.Position = position;
                // Moves an existing beam or builds a new one.
                EnsureBeam(existing);
            }
            // Snapshots are complete: erased waypoints vanish on the next one for everyone.
            for (int i = waypoints.Count - 1; i >= 0; i--)
                if (waypoints[i].Owner == owner && !seen.Contains(waypoints[i].Seq)) DropWaypointAt(i);
        } catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Reschedules the next resend first, even when nothing is sent. The payload is the level key
    /// followed by Seq, colour and position of each own waypoint, at most 26 floats for five, sent
    /// reliably to the others. An empty own list still sends the key alone, which makes receivers
    /// remove all of this player's waypoints.
    /// </summary>
    void SendWaypoints() {
        nextWaypointSend = Time.unscaledTime + WaypointResend;
        if (!WaypointNetOn) return;
        // Integers travel as floats and stay exact up to 16,777,216.
        List<float> data = new(26) { LevelKey };
        int owner = LocalActor;
        foreach (Waypoint waypoint in waypoints)
            if (waypoint.Owner == owner) {
                data.Add(waypoint.Seq);
                data.Add(waypoint.Color);
                data.Add(waypoint.Position.x);
                data.Add(waypoint.Position.y);
                data.Add(waypoint.Position.z);
            }
        try {
            PhotonNetwork.RaiseEvent(WaypointEvent, data.ToArray(),
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        } catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Runs once per second. A room larger than at the last tick pulls the next send forward to at
    /// most 1.5 s away so a newcomer gets the snapshot, and waypoints of actors no longer in the
    /// room are dropped. Own waypoints are resent when due; with none, only the timer moves on.
    /// </summary>
    void WaypointTick() {
        float now = Time.unscaledTime;
        if (now < nextWaypointTick) return;
        nextWaypointTick = now + 1f;
        // Players leave without a final event the moment they drop; a short roster is proof enough.
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null) {
            Room room = PhotonNetwork.CurrentRoom;
            if (room.PlayerCount > roomPlayerCount) nextWaypointSend = Mathf.Min(nextWaypointSend, now + 1.5f);
            roomPlayerCount = room.PlayerCount;
            int local = LocalActor;
            for (int i = waypoints.Count - 1; i >= 0; i--)
                if (waypoints[i].Owner != local && !room.Players.ContainsKey(waypoints[i].Owner)) DropWaypointAt(i);
        }
        bool own = false;
        foreach (Waypoint waypoint in waypoints)
            if (waypoint.Owner == LocalActor) { own = true; break; }
        if (now >= nextWaypointSend) {
            if (own) SendWaypoints();
            else nextWaypointSend = now + WaypointResend;
        }
    }

    /// <summary>
    /// Before adding, the local player's oldest waypoints (lowest Seq) are dropped until fewer than
    /// five remain: with Seqs 3 to 7 present, Seq 3 goes and the new one gets 8. The new waypoint
    /// gets its beam and the snapshot is sent at once.
    /// </summary>
    void AddWaypoint(int color, Vector3 position) {
        int owner = LocalActor;
        int mine = 0;
        foreach (Waypoint w in waypoints) if (w.Owner == owner) mine++;
        while (mine >= MaxWaypointsPerPlayer) {
            int oldest = -1;
            for (int i = 0; i < waypoints.Count; i++)
                if (waypoints[i].Owner == owner && (oldest < 0 || waypoints[i].Seq < waypoints[oldest].Seq)) oldest = i;
            // Ends the loop when no own waypoint is found, so a wrong count cannot spin forever.
            if (oldest < 0) break;
            DropWaypointAt(oldest);
            mine--;
        }
        Waypoint waypoint = new() { Owner = owner, Seq = ++waypointSeq, Color = color, Position = position };
        waypoints.Add(waypoint);
        EnsureBeam(waypoint);
        SendWaypoints();
    }

    /// <summary>
    /// Removes the waypoint if present and sends the local snapshot; a waypoint of another owner
    /// would come back with that owner's next snapshot.
    /// </summary>
    void RemoveWaypoint(Waypoint waypoint) {
        int index = waypoints.IndexOf(waypoint);
        if (index < 0) return;
        DropWaypointAt(index);
        SendWaypoints();
    }

    /// <summary>
    /// Destroys the beam and clears a selection pointing at the waypoint. A navigation target on it
    /// is dropped later by NavTargetPosition, which checks list membership.
    /// </summary>
    void DropWaypointAt(int index) {
        Waypoint waypoint = waypoints[index];
        if (waypoint.Beam != null) Destroy(waypoint.Beam);
        if (selectedKey == waypoint) selectedKey = null;
        waypoints.RemoveAt(index);
    }

    /// <summary>
    /// Removes all waypoints locally without sending anything; roomPlayerCount 0 makes the next
    /// tick treat the room as grown and send early.
    /// </summary>
    void ClearWaypoints() {
        for (int i = waypoints.Count - 1; i >= 0; i--) DropWaypointAt(i);
        roomPlayerCount = 0;
    }

    /// <summary>
    /// Prefers the name on the owner's avatar, matched through its PhotonView owner, then the
    /// Photon nickname, then You or a generic player label.
    /// </summary>
    string WaypointOwnerName(Waypoint w) {
        foreach (PlayerAvatar p in players)
            if (p != null && p.photonView != null && p.photonView.OwnerActorNr == w.Owner && !string.IsNullOrEmpty(p.playerName)) return p.playerName;
        Room room = PhotonNetwork.CurrentRoom;
        if (room != null && room.Players.TryGetValue(w.Owner, out Player player) && !string.IsNullOrEmpty(player.NickName)) return player.NickName;
        return w.Owner == LocalActor ? Lang.You : Lang.KindPlayer;
    }

    /// <summary>
    /// floorY = floor × 4 lies near the bottom of that floor's band in Floor. NavMesh within 2.5
    /// units of floorY + 0.5 and within 3 units of floorY wins; else a ray from floorY + 3.8 down
    /// 4.6 units, to floorY − 0.8, takes the lowest hit facing mostly up (normal.y &gt; 0.6); else
    /// floorY + 0.1. Floor 2: NavMesh probe at y 8.5, ray from 11.8 to 7.2.
    /// </summary>
    static Vector3 ResolveWaypointGround(Vector2 xz, int floor) {
        float floorY = floor * 4f;
        if (NavMesh.SamplePosition(new Vector3(xz.x, floorY + 0.5f, xz.y), out NavMeshHit hit, 2.5f, NavMesh.AllAreas)
            && Mathf.Abs(hit.position.y - floorY) < 3f) return hit.position;
        RaycastHit[] hits = Physics.RaycastAll(new Vector3(xz.x, floorY + 3.8f, xz.y), Vector3.down, 4.6f,
                                               ~0, QueryTriggerInteraction.Ignore);
        bool found = false;
        Vector3 best = default;
        foreach (RaycastHit h in hits)
            if (h.normal.y > 0.6f && (!found || h.point.y < best.y)) { best = h.point; found = true; }
        return found ? best : new Vector3(xz.x, floorY + 0.1f, xz.y);
    }

    /// <summary>
    /// Built on first use. Tries the beam shaders by name in order and takes the first found, then
    /// an optional additive shader for the glow. The spark material copies the glow material, or
    /// the beam one, with the soft dot texture. Queues 3500 and 3501 lie in the transparent range,
    /// with glow drawn after the beam.
    /// </summary>
    Material BeamMaterial() {
        if (beamMaterial != null || beamMaterialTried) return beamMaterial;
        beamMaterialTried = true;
        ribbonTexture = MakeRibbonTexture();
        softDotTexture = MakeSoftDotTexture();
        foreach (string name in new[] { "Sprites/Default", "UI/Default", "Hidden/Internal-Colored" }) {
            Shader shader = Shader.Find(name);
            if (shader == null) continue;
            beamMaterial = new Material(shader) { name = "AlwaysMap.Beam", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3500 };
            beamMaterial.mainTexture = ribbonTexture;
            break;
        }
        if (beamMaterial == null) {
            Log.LogWarning("No shader for the waypoint beam; waypoints are shown on the map and HUD only.");
            return null;
        }
        foreach (string name in new[] { "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Additive" }) {
            Shader shader = Shader.Find(name);
            if (shader == null) continue;
            glowMaterial = new Material(shader) { name = "AlwaysMap.Glow", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3501 };
            glowMaterial.mainTexture = ribbonTexture;
            // A mid-grey tint, set only when the shader has _TintColor.
            if (glowMaterial.HasProperty("_TintColor")) glowMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            break;
        }
        sparkMaterial = new Material(glowMaterial != null ? glowMaterial : beamMaterial) {
            name = "AlwaysMap.Spark", hideFlags = HideFlags.HideAndDontSave
        };
        sparkMaterial.mainTexture = softDotTexture;
        return beamMaterial;
    }

    /// <summary>
    /// Same colour with its alpha replaced.
    /// </summary>
    static Color Straight(Color c, float alpha) => new(c.r, c.g, c.b, alpha);

    /// <summary>
    /// 4 × 64 white texture whose alpha peaks at the middle rows and falls to zero at both ends
    /// with exponent 1.7: row 0 gives 0, row 31 about 248.
    /// </summary>
    static Texture2D MakeRibbonTexture() {
        Color32[] pixels = new Color32[4 * 64];
        for (int y = 0; y < 64; y++) {
            byte brightness = (byte)(Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(y / 63f * 2f - 1f)), 1.7f) * 255f);
            for (int x = 0; x < 4; x++) pixels[y * 4 + x] = new Color32(255, 255, 255, brightness);
        }
        Texture2D texture = new(4, 64, TextureFormat.RGBA32, false) {
            name = "AlwaysMap.Ribbon", hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
        };
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Radial falloff with exponent 2.2, boosted by 1.3 and clamped, so the inner 11% of the radius
    /// is fully opaque and the rim transparent.
    /// </summary>
    static Texture2D MakeSoftDotTexture() {
        Color32[] pixels = new Color32[64 * 64];
        float middle = 31.5f;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++) {
                float distance = Mathf.Sqrt((x - middle) * (x - middle) + (y - middle) * (y - middle)) / middle;
                float brightness = Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(1f - distance), 2.2f) * 1.3f);
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(brightness * 255f));
            }
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, false) {
            name = "AlwaysMap.SoftDot", hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
        };
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// An existing beam is only moved to the waypoint's position. A new one gets a root with
    /// WaypointBeamFx, three camera-facing lines up to BeamHeight (wide halo, body, thin bright
    /// core), two helix strands, two rings, a ground quad and a world-space particle emitter, all
    /// tinted by the waypoint colour.
    /// </summary>
    void EnsureBeam(Waypoint w) {
        if (w.Beam != null) {
            w.Beam.transform.position = w.Position;
            return;
        }
        Material beam = BeamMaterial();
        // Without a beam material the waypoint is shown on the maps and HUD only.
        if (beam == null) return;
        Material glow = glowMaterial != null ? glowMaterial : beam;
        Material spark = sparkMaterial != null ? sparkMaterial : beam;
        Color face = WaypointColor(w);
        Color light = Color.Lerp(face, Color.white, 0.55f);
        GameObject root = new("AlwaysMap.Waypoint");
        root.transform.position = w.Position;
        WaypointBeamFx fx = root.AddComponent<WaypointBeamFx>();
        fx.Tint = face;
        Vector3 from = new(0f, 0.05f, 0f), to = new(0f, BeamHeight, 0f);
        fx.Glow = MakeLine(root.transform, "Halo", glow, from, to, 3.4f, Straight(face, 0.42f), Straight(face, 0f));
        fx.Mid = MakeLine(root.transform, "Body", beam, from, to, 0.95f, Straight(face, 0.8f), Straight(face, 0f));
        fx.Core = MakeLine(root.transform, "Core", glow, from, to, 0.24f, Straight(light, 1f), Straight(light, 0.05f));
        // Two intertwined corkscrew strands spiraling up the beam (animated by WaypointBeamFx).
        Transform helix = new GameObject("Helix").transform;
        helix.SetParent(root.transform, false);
        fx.Strands = new LineRenderer[2];
        for (int s = 0; s < 2; s++) {
            LineRenderer strand = MakeLine(helix, "Strand" + s, glow, Vector3.zero, Vector3.zero,
                                           0.06f, Straight(light, 0.9f), Straight(face, 0f));
            strand.positionCount = 400;
            for (int i = 0; i < 400; i++) {
                float u = i / 399f;
                // u runs from 0 to 1, giving 9 full turns over 36 units of height; the second
                // strand is offset by half a turn.
                float angle = u * 9f * Mathf.PI * 2f + s * Mathf.PI;
                // The radius shrinks from 0.85 at the bottom to 0.51 at the top.
                float radius = 0.85f * (1f - 0.4f * u);
                strand.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.1f + u * 36f, Mathf.Sin(angle) * radius));
            }
            fx.Strands[s] = strand;
        }
        fx.Helix = helix;
        // Two chasing horizontal rings climbing up the beam (animated by WaypointBeamFx).
        fx.Rings = new Transform[2];
        fx.RingLines = new LineRenderer[2];
        for (int i = 0; i < 2; i++) {
            LineRenderer ring = MakeLine(root.transform, "Ring" + i, glow, Vector3.zero, Vector3.zero, 0.3f,
                                         Straight(face, 0.9f), Straight(face, 0.9f));
            ring.loop = true;
            ring.positionCount = 64;
            ring.alignment = LineAlignment.TransformZ;
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // circle in the world's horizontal plane
            ring.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            for (int j = 0; j < 64; j++) {
                float angle = j * Mathf.PI * 2f / 64f;
                ring.SetPosition(j, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f)); // unit radius, scaled per frame
            }
            fx.Rings[i] = ring.transform;
            fx.RingLines[i] = ring;
        }
        // A color pool on the ground.
        GameObject pool = new("Pool");
        pool.transform.SetParent(root.transform, false);
        pool.transform.localPosition = new Vector3(0f, 0.04f, 0f);
        // Ground quad 5.2 units square with vertex colour at 0.6 alpha, drawn with the spark
        // material.
        Mesh poolMesh = new() { name = "AlwaysMap.Pool" };
        poolMesh.vertices = new[] {
            new Vector3(-2.6f, 0f, -2.6f), new Vector3(2.6f, 0f, -2.6f),
            new Vector3(2.6f, 0f, 2.6f), new Vector3(-2.6f, 0f, 2.6f)
        };
        poolMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        Color faint = Straight(face, 0.6f);
        poolMesh.colors = new[] { faint, faint, faint, faint };
        poolMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        poolMesh.RecalculateBounds();
        pool.AddComponent<MeshFilter>().sharedMesh = poolMesh;
        MeshRenderer poolRenderer = pool.AddComponent<MeshRenderer>();
        poolRenderer.sharedMaterial = spark;
        poolRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        poolRenderer.receiveShadows = false;
        fx.Ground = pool.transform;
        fx.GroundMesh = poolMesh;
        // Sparks run in world space so they rise off the beam even as the player moves.
        GameObject sparksGo = new("Sparks");
        sparksGo.transform.SetParent(root.transform, false);
        ParticleSystem sparks = sparksGo.AddComponent<ParticleSystem>();
        // Stopped and cleared while its modules are set up, then started with Play at the end.
        sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = sparks.main;
        main.loop = true;
        main.playOnAwake = true;
        // Up to 120 particles living 2.5–4.5 s, emitted 30 a second at 1.2–3.2 units a second with
        // no gravity.
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
        main.startColor = new ParticleSystem.MinMaxGradient(Straight(face, 1f), Straight(light, 1f));
        main.maxParticles = 120;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0f;
        ParticleSystem.EmissionModule emission = sparks.emission;
        emission.rateOverTime = 30f;
        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 6f;
        shape.radius = 0.9f;
        shape.rotation = new Vector3(-90f, 0f, 0f); // emit upward
        ParticleSystem.NoiseModule noise = sparks.noise;
        noise.enabled = true;
        noise.strength = new ParticleSystem.MinMaxCurve(0.35f);
        noise.frequency = 0.5f;
        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.6f);
        Gradient sparkColor = new();
        // Alpha fades in over the first 12% of a particle's life and out by its end, while the
        // colour shifts from the light tint to the waypoint colour.
        sparkColor.SetKeys(
            new[] { new GradientColorKey(light, 0f), new GradientColorKey(face, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0f, 1f) });
        ParticleSystem.ColorOverLifetimeModule colorOver = sparks.colorOverLifetime;
        colorOver.enabled = true;
        colorOver.color = sparkColor;
        ParticleSystem.SizeOverLifetimeModule sizeOver = sparks.sizeOverLifetime;
        sizeOver.enabled = true;
        // Size starts at 40%, peaks a quarter into the lifetime and shrinks to zero.
        sizeOver.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.4f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0f)));
        ParticleSystemRenderer sparkRenderer = sparksGo.GetComponent<ParticleSystemRenderer>();
        sparkRenderer.sharedMaterial = spark;
        sparkRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        sparks.Play();
        w.Beam = root;
    }

    /// <summary>
    /// Positions are in local space, so the lines follow the root when EnsureBeam moves it; View
    /// alignment turns them toward the camera, and assigning sharedMaterial makes no per-line
    /// material copy.
    /// </summary>
    static LineRenderer MakeLine(Transform parent, string name, Material material,
                                 Vector3 from, Vector3 to, float width, Color start, Color end) {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        line.useWorldSpace = false;
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = line.endWidth = width;
        line.startColor = start;
        line.endColor = end;
        line.alignment = LineAlignment.View;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = 4;
        return line;
    }

    /// <summary>
    /// For each waypoint in front of the camera and inside the viewport, draws a diamond 2.5 units
    /// above it with owner name and distance. Viewport y is flipped into GUI coordinates; the
    /// diamond is a 16 px black square under a 12 px coloured one, rotated 45°.
    /// </summary>
    void DrawWaypointHud() {
        if (waypoints.Count == 0 || Event.current.type != EventType.Repaint) return;
        Camera camera = Camera.main;
        if (camera == null) return;
        EnsureFullStyles();
        Vector3 me = PlayerController.instance == null ? Vector3.zero : PlayerController.instance.transform.position;
        foreach (Waypoint waypoint in waypoints) {
            Vector3 view = camera.WorldToViewportPoint(waypoint.Position + Vector3.up * 2.5f);
            if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) continue;
            Vector2 point = new(view.x * Screen.width, (1f - view.y) * Screen.height);
            Color color = WaypointColor(waypoint);
            Matrix4x4 matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(45f, point);
            Fill(new Rect(point.x - 8, point.y - 8, 16, 16), new Color(0f, 0f, 0f, 0.7f));
            Fill(new Rect(point.x - 6, point.y - 6, 12, 12), color);
            GUI.matrix = matrix;
            string label = WaypointOwnerName(waypoint) + "  " + Mathf.RoundToInt(Vector3.Distance(me, waypoint.Position)) + "m";
            ShadowText(new Rect(point.x - 100, point.y + 12, 200, 20), label, color, centerLabel);
        }
    }
}
