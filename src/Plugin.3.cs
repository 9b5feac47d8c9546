/*
 * Runs a map overlay inside a level: a small movable minimap and a full-screen map opened by a
 * hotkey. Update polls the hotkeys and, about once a second while either view is shown, rescans
 * players, enemies and valuables into arrays that both views read. OnGUI then draws whichever view
 * is active, and LateUpdate keeps the game's cursor and controls suppressed while the full map is
 * open or the minimap is being edited. On each repaint the full map rebuilds a list of selectable
 * picks, which the user can filter, pan, zoom and switch floor on, and it can teleport the local
 * player to a chosen pick. Floors come from splitting heights into four-unit bands. Each view
 * projects world positions through its own VanillaMapRenderer.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace AlwaysMap;

[BepInPlugin(Id, "Always Map 常驻地图", "1.5.2")]
[DefaultExecutionOrder(-1000)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "com.branonix.repo.alwaysmap";
    /// <summary>
    /// Set in Awake, so static helpers that log, such as the teleport path, must not run before the
    /// plugin has woken.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    /// <summary>
    /// Width of the left and right full-map side panels. The map canvas gets the screen width minus
    /// both panels.
    /// </summary>
    const float PanelWidth = 156f;
    /// <summary>
    /// Size of the floating selection card. SelectionCardRect uses it to keep the card inside the
    /// map canvas.
    /// </summary>
    const float CardWidth = 204f;
    const float CardHeight = 80f;
    /// <summary>
    /// Width of the locate list. The list starts at x 162, so it covers the left part of the map
    /// canvas, which starts at 156.
    /// </summary>
    const float ListWidth = 232f;
    static readonly Color MarkerBlue = new(0.1f, 0.55f, 1f);
    static readonly Color MarkerPurple = new(0.72f, 0.45f, 1f);

    /// <summary>
    /// Each entry is bound in Awake through LangHost. With SaveOnConfigSet off, changes are only
    /// written when Config.Save is called, in StopEditing, HandleMouse and the toggle key handler.
    /// </summary>
    ConfigEntry<bool> visible = null!, reveal = null!, playersOn = null!, enemiesOn = null!, valuablesOn = null!,
        namesOn = null!, follow = null!, itemsOn = null!, navigationOn = null!, hintsOn = null!, legendOn = null!, selfOn = null!, cartsOn = null!;
    ConfigEntry<bool> rotateWithView = null!, rotateInverted = null!, allowTeleport = null!;
    ConfigEntry<KeyCode> toggleKey = null!, editKey = null!, fullKey = null!;
    ConfigEntry<float> x = null!, y = null!, size = null!, zoom = null!, minValue = null!, mapFps = null!;
    ConfigEntry<int> mapResolution = null!;
    Texture2D? dotTexture, arrowTexture;
    /// <summary>
    /// Next unscaled time at which the non-follow minimap recomputes the floor's bounding centre.
    /// It is reset to 0 on a scene change so the first frame recomputes.
    /// </summary>
    float nextBounds;
    Vector2 mapCenter;
    Rect currentMapRect;
    float nextPath;
    Vector3 lastDestination, lastPathStart;
    /// <summary>
    /// Throttles minimap renders to the configured fps. frameReady says whether the last render
    /// produced a usable texture, and frameMap records which Map instance it was rendered from.
    /// </summary>
    float nextRender;
    bool frameReady;
    Map? frameMap;
    VanillaMapRenderer? fullRenderer;
    /// <summary>
    /// fullDirty forces the next full-map repaint to render again, whatever the render timer says.
    /// It is set by panning, zooming, floor changes and fitting.
    /// </summary>
    bool fullOpen, fullDragging, fullDirty = true;
    int fullFloor, fullHomeFloor;
    float fullNextRender, fullZoom = 4f;
    /// <summary>
    /// fullFitPending asks DrawFull to run FitFloor before drawing, so a floor change or the Fit
    /// button reframes the map on the next event.
    /// </summary>
    bool fullFrameReady, fullFitPending = true;
    /// <summary>
    /// fullPanAccum adds up the mouse deltas of one drag. If its net length stays under 6 pixels,
    /// the release counts as a click and selects a pick.
    /// </summary>
    Vector2 fullCenter, fullLastMouse, fullPanAccum;
    /// <summary>
    /// Rebuilt on every full-map repaint by CollectPicks. Between repaints, layout and mouse events
    /// use the list left by the last repaint.
    /// </summary>
    readonly List<Pick> picks = new(128);
    /// <summary>
    /// One flag per PickKind, indexed by the enum's integer value. The five entries must stay in
    /// the enum's declaration order.
    /// </summary>
    readonly bool[] pickFilter = { true, true, true, true, true };
    /// <summary>
    /// The selection is stored by key rather than by index, so it survives picks being rebuilt in a
    /// different order. FindSelected maps it back to an index, or to -1 once the object is gone.
    /// </summary>
    object? selectedKey;
    string? fullMessage;
    float fullMessageUntil;
    CursorLockMode fullPreviousLock;
    bool fullPreviousVisible;
    Rect fullMapRect;
    Vector2 listScroll;
    GUIStyle? flatButton, flatButtonActive, panelLabel, shadowLabel, centerLabel;
    Texture2D? panelTexture, buttonTexture, buttonHotTexture, buttonOnTexture;
    /// <summary>
    /// int.MinValue never equals a real floor, so the first minimap draw after a scene change
    /// always recomputes the bounds.
    /// </summary>
    int boundsFloor = int.MinValue;
    readonly NavMeshPath navigationPath = new();
    Vector3[] route = Array.Empty<Vector3>();
    readonly VanillaMapRenderer vanilla = new(30);
    /// <summary>
    /// Passed to DisableControlsExcept as the list of exempt keys. Being empty, it exempts no game
    /// key.
    /// </summary>
    readonly List<InputKey> noGameKeys = new();
    PlayerAvatar[] scannedPlayers = Array.Empty<PlayerAvatar>();
    readonly List<PlayerAvatar> playerSnapshot = new(8);
    /// <summary>
    /// Frame number of the last players snapshot, so the list is built at most once per frame
    /// however many times OnGUI asks for it.
    /// </summary>
    int playerSnapshotFrame = -1;
    EnemyParent[] enemies = Array.Empty<EnemyParent>();
    ValuableObject[] valuables = Array.Empty<ValuableObject>();
    /// <summary>
    /// Handle of the active scene last seen by Update. A different handle resets the minimap's pan,
    /// cached frame and timers.
    /// </summary>
    int scene = -1;
    float nextScan, nextError;
    /// <summary>
    /// editing is the minimap's layout mode. dragging, resizing and panning each track one mouse
    /// gesture that HandleMouse started.
    /// </summary>
    bool editing, dragging, resizing, panning;
    Vector2 lastMouse, pan;
    Rect window; GUIStyle? text, small;
    CursorLockMode previousLock;
    bool previousVisible;

    /// <summary>
    /// Frees the four GPU textures behind the flat button and panel styles. Because the styles are
    /// also nulled, EnsureFullStyles sees flatButton as null and rebuilds everything on its next
    /// call.
    /// </summary>
    void DestroyFullStyles()
    {
        foreach (var texture in new[] { panelTexture, buttonTexture, buttonHotTexture, buttonOnTexture })
            if (texture) Destroy(texture);
        panelTexture = buttonTexture = buttonHotTexture = buttonOnTexture = null;
        flatButton = flatButtonActive = panelLabel = shadowLabel = centerLabel = null;
    }

    /// <summary>
    /// A non-local player whose position lies within 1 unit of (0, 0, 2) counts as absent, so that
    /// player is left out of picks, rows and minimap markers. The local player counts as present
    /// whenever it is active and enabled.
    /// </summary>
    static bool IsPlayerPresent(PlayerAvatar? p)
    {
        if (!p || !p.isActiveAndEnabled) return false;
        if (p.isLocal) return true;
        var position = PlayerWorldPosition(p);
        return (position - new Vector3(0f, 0f, 2f)).sqrMagnitude > 1f;
    }

    /// <summary>
    /// The local player reads the controller's transform. Other players use clientPositionCurrent,
    /// unless its squared length is 0.0001 or less (within 0.01 units of the origin), in which case
    /// the avatar transform is used.
    /// </summary>
    static Vector3 PlayerWorldPosition(PlayerAvatar p)
    {
        if (p.isLocal && PlayerController.instance)
            return PlayerController.instance.transform.position;
        Vector3 position = p.clientPositionCurrent;
        return position.sqrMagnitude > 0.0001f ? position : p.transform.position;
    }

    /// <summary>
    /// A second press while the map is open returns early, so the saved cursor state is never
    /// overwritten with the unlocked cursor.
    /// </summary>
    void OpenFull()
    {
        if (fullOpen) return;
        StopEditing();
        // Gets a renderer separate from the minimap's, so the full map's resolution and zoom do
        // not disturb the minimap's cached frame. CloseFull disposes it.
        fullRenderer = new VanillaMapRenderer(29);
        fullOpen = true;
        fullPreviousLock = Cursor.lockState;
        fullPreviousVisible = Cursor.visible;
        Vector3 here = PlayerController.instance ? PlayerController.instance.transform.position : Vector3.zero;
        // The floor the map opened on becomes the home floor, which the Here button and the floor
        // label compare against.
        fullHomeFloor = fullFloor = Floor(here.y);
        fullCenter = new Vector2(here.x, here.z);
        fullFitPending = true; fullDirty = true; fullFrameReady = false;
        // Setting nextScan to 0 makes the next Update rescan players, enemies and valuables at
        // once instead of waiting up to a second.
        selectedKey = null; fullMessage = null; nextScan = 0;
    }

    /// <summary>
    /// Restores the cursor state saved by OpenFull, then disposes the renderer. The early return
    /// keeps a second call from restoring a stale state.
    /// </summary>
    void CloseFull()
    {
        if (!fullOpen) return;
        fullOpen = fullDragging = false;
        fullFrameReady = false; picks.Clear();
        Cursor.lockState = fullPreviousLock;
        Cursor.visible = fullPreviousVisible;
        fullRenderer?.Dispose(); fullRenderer = null;
    }

    /// <summary>
    /// Each disable lasts 0.1 seconds, so LateUpdate must call this every frame. Once the map
    /// closes, the game's controls return within that time.
    /// </summary>
    void KeepFullMapInputLocked()
    {
        SemiFunc.CursorUnlock(0.1f);
        if (InputManager.instance)
        {
            InputManager.instance.DisableControlsExcept(0.1f, noGameKeys);
            SemiFunc.InputDisableAiming();
            SemiFunc.InputDisableMovement();
        }
        if (PlayerController.instance) PlayerController.instance.InputDisable(0.1f);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Builds one pick per selectable thing, in the order teammates, valuables, items, enemies,
    /// places. The local player is skipped because it is drawn as an arrow instead. Valuables must
    /// be active, not committed to extraction, not on a dead grab object, and worth more than zero
    /// and at least minValue. Enemies must be spawned and, if they have health, neither dead nor
    /// dying.
    /// </summary>
    void CollectPicks(bool chinese)
    {
        picks.Clear();
        foreach (var player in players)
        {
            if (!player || player.isLocal || !IsPlayerPresent(player)) continue;
            var dead = player.deadSet || player.isDisabled;
            // For a dead or disabled teammate who has a death head, both the source and the
            // position follow the head rather than the body.
            var source = dead && player.playerDeathHead ? player.playerDeathHead.transform : player.transform;
            picks.Add(new Pick
            {
                Kind = PickKind.Teammate,
                Label = string.IsNullOrEmpty(player.playerName) ? Lang.KindTeammate : player.playerName,
                Source = source,
                Position = dead && player.playerDeathHead ? source.position : PlayerWorldPosition(player),
                Key = player, Player = player
            });
        }
        foreach (var value in valuables)
        {
            if (value && value.isActiveAndEnabled && !value.committedToExtraction
                && (!value.physGrabObject || !value.physGrabObject.dead)
                && value.dollarValueSet && value.dollarValueCurrent > 0f
                && value.dollarValueCurrent >= minValue.Value)
                picks.Add(new Pick
                {
                    Kind = PickKind.Valuable, Label = "$" + Mathf.RoundToInt(value.dollarValueCurrent),
                    Source = value.transform, Position = value.transform.position, Key = value
                });
        }
        // Items and places use their Transform as the key, so selection is by object identity.
        // Entries whose source has been destroyed are skipped.
        foreach (var item in MapExtras.Items(chinese))
            if (item.Source)
            {
                var source = item.Source!;
                picks.Add(new Pick { Kind = PickKind.Item, Label = item.Label, Source = source, Position = item.Position, Key = source });
            }
        foreach (var enemy in enemies)
            if (enemy && enemy.Spawned && enemy.Enemy && enemy.Enemy.isActiveAndEnabled
                && (!enemy.Enemy.Health || (!enemy.Enemy.Health.dead && !enemy.Enemy.Health.deadImpulse)))
                picks.Add(new Pick
                {
                    Kind = PickKind.Enemy, Label = MapExtras.EnemyName(enemy, chinese),
                    Source = enemy.Enemy.transform, Position = enemy.Enemy.transform.position, Key = enemy
                });
        foreach (var place in MapExtras.Places(chinese))
            if (place.Source)
                picks.Add(new Pick
                {
                    Kind = PickKind.Place, Label = place.Label, Source = place.Source, Position = place.Position,
                    Key = place.Source, PlaceKind = place.PlaceKind
                });
    }

    /// <summary>
    /// Pick colours for the markers, the filter dots and the selection card stripe. Item and any
    /// unlisted kind fall back to white.
    /// </summary>
    static Color KindColor(PickKind kind) => kind switch
    {
        PickKind.Teammate => MarkerBlue, PickKind.Valuable => Color.yellow,
        PickKind.Enemy => new Color(1f, 0.3f, 0.3f), PickKind.Place => new Color(0.1f, 1f, 0.85f), _ => Color.white
    };

    static string KindName(PickKind kind) => kind switch
    {
        PickKind.Teammate => Lang.KindTeammate, PickKind.Valuable => Lang.KindValuable,
        PickKind.Enemy => Lang.KindEnemy, PickKind.Place => Lang.KindPlaceItem, _ => Lang.KindItem
    };

    /// <summary>
    /// The checks run in order: config switch, then local player alive, then selection still
    /// present. The first that fails shows its own message and stops. A successful teleport closes
    /// the map.
    /// </summary>
    void TeleportToSelection()
    {
        if (!allowTeleport.Value) { Say(Lang.TeleportDisabled); return; }
        var player = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        if (!player || player.deadSet || player.isDisabled) { Say(Lang.TeleportDead); return; }
        var index = FindSelected();
        if (index < 0 || (!picks[index].Source && !picks[index].Player)) { Say(Lang.TeleportGone); return; }
        // Picks with a nonzero PlaceKind go to a stand spot that MapExtras works out. PlaceKind 1
        // faces the player toward the place, other kinds take the place's own forward. The y
        // component is zeroed so the player only yaws.
        if (picks[index].PlaceKind != 0)
        {
            var position = MapExtras.StandSpot(picks[index].Source, picks[index].PlaceKind, out var place);
            Log.LogInfo("Teleport to " + picks[index].Label + ": " + place + " at " + position);
            var facing = picks[index].PlaceKind == 1 ? picks[index].Source!.position - position : picks[index].Source!.forward;
            facing.y = 0f;
            TeleportLocalPlayer(position, ground: true, facing: facing);
        }
        else
            TeleportLocalPlayer(LivePosition(picks[index]) + Vector3.up * 0.3f);
        Say(Lang.TeleportDone);
        CloseFull();
    }

    /// <summary>
    /// When ground is false the target is snapped to the nav mesh within 2.5 units, but the y never
    /// drops more than 0.4 below the request. For a request at y 5.3 with a hit at y 5, the result
    /// is max(5, 4.9) = 5.
    /// </summary>
    static void TeleportLocalPlayer(Vector3 position, bool ground = false, Vector3 facing = default)
    {
        var controller = PlayerController.instance;
        if (!controller) return;
        if (!ground && NavMesh.SamplePosition(position, out var hit, 2.5f, NavMesh.AllAreas))
            position = new Vector3(hit.position.x, Mathf.Max(hit.position.y, position.y - 0.4f), hit.position.z);
        // Rigidbody position and velocities, controller velocities, the fall state and the
        // avatar's networked positions are all overwritten together. The camera is also told of
        // the teleport, so nothing carries the old position or momentum into the next physics
        // step.
        controller.Kinematic(0.25f);
        controller.transform.position = position;
        if (facing.sqrMagnitude > 0.01f)
            controller.transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
        if (controller.rb) { controller.rb.position = position; controller.rb.linearVelocity = Vector3.zero; controller.rb.angularVelocity = Vector3.zero; }
        controller.Velocity = Vector3.zero; controller.VelocityRelative = Vector3.zero;
        if (controller.CollisionController) controller.CollisionController.ResetFalling();
        var avatar = controller.playerAvatarScript;
        if (avatar)
        {
            avatar.transform.position = position;
            avatar.clientPosition = position; avatar.clientPositionCurrent = position;
            if (avatar.localCamera) avatar.localCamera.Teleported();
        }
    }

    /// <summary>
    /// The message shows in the full-map hint bar for 2.5 seconds of unscaled time.
    /// </summary>
    void Say(string message) { fullMessage = message; fullMessageUntil = Time.unscaledTime + 2.5f; }

    /// <summary>
    /// A pick whose player is present and neither dead nor disabled uses the player's current world
    /// position. Any other pick follows its source transform, or falls back to the position stored
    /// at collection time if the source is gone.
    /// </summary>
    static Vector3 LivePosition(Pick pick)
    {
        var dead = pick.Player && !pick.Player.deadSet && !pick.Player.isDisabled;
        if (dead) return PlayerWorldPosition(pick.Player!);
        return pick.Source ? pick.Source.position : pick.Position;
    }

    /// <summary>
    /// Linear search by key, compared by reference. Returns -1 when nothing is selected or the
    /// keyed object was not collected on the last repaint.
    /// </summary>
    int FindSelected()
    {
        if (selectedKey == null) return -1;
        for (var i = 0; i < picks.Count; i++)
            if (picks[i].Key == selectedKey) return i;
        return -1;
    }

    /// <summary>
    /// flatButton doubles as the "built" flag. This must run inside OnGUI, because GUI.skin is only
    /// available there.
    /// </summary>
    void EnsureFullStyles()
    {
        if (flatButton != null) return;
        buttonTexture = SolidTexture(new Color(0.09f, 0.13f, 0.19f, 0.92f));
        buttonHotTexture = SolidTexture(new Color(0.16f, 0.26f, 0.36f, 0.96f));
        buttonOnTexture = SolidTexture(new Color(0.12f, 0.42f, 0.5f, 0.96f));
        panelTexture = SolidTexture(new Color(0.03f, 0.05f, 0.08f, 0.82f));
        flatButton = new GUIStyle(GUI.skin.button)
        {
            fontSize = 13, alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
            padding = new RectOffset(8, 8, 2, 2)
        };
        flatButton.normal.background = buttonTexture; flatButton.normal.textColor = new Color(0.86f, 0.93f, 1f);
        flatButton.hover.background = buttonHotTexture; flatButton.hover.textColor = Color.white;
        flatButton.active.background = buttonOnTexture; flatButton.active.textColor = Color.white;
        flatButton.focused.background = buttonTexture; flatButton.focused.textColor = Color.white;
        // The active variant copies the normal style and shows the pressed texture even when idle,
        // for toggled filters and the emphasised buttons.
        flatButtonActive = new GUIStyle(flatButton);
        flatButtonActive.normal.background = buttonOnTexture; flatButtonActive.normal.textColor = Color.white;
        flatButtonActive.hover.background = buttonOnTexture;
        panelLabel = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        panelLabel.normal.textColor = new Color(0.9f, 0.95f, 1f);
        shadowLabel = new GUIStyle(panelLabel) { fontSize = 12 };
        centerLabel = new GUIStyle(panelLabel) { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>
    /// HideAndDontSave keeps the texture out of scene unloads and asset saving, so it must be
    /// destroyed by hand, as DestroyFullStyles does. Apply with makeNoLongerReadable true drops the
    /// CPU-side copy after upload.
    /// </summary>
    static Texture2D SolidTexture(Color color)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        texture.SetPixel(0, 0, color);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Draws the text twice: first a black copy offset by one pixel, with its alpha scaled from the
    /// text colour's alpha, then the coloured text on top. GUI.color is restored afterwards.
    /// </summary>
    void ShadowText(Rect rect, string content, Color color, GUIStyle? style)
    {
        var previous = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f * color.a);
        GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), content, style);
        GUI.color = color;
        GUI.Label(rect, content, style);
        GUI.color = previous;
    }

    bool FlatButton(Rect rect, string content, bool on = false)
        => GUI.Button(rect, content, on ? flatButtonActive : flatButton);

    /// <summary>
    /// Runs for every IMGUI event, not only repaints. Picks, the fit and the card and list
    /// rectangles are settled before HandleFullInput, so clicks on the card or the list are not
    /// taken as map drags. Panels are drawn after the map group so their buttons sit on top.
    /// </summary>
    void DrawFull()
    {
        EnsureFullStyles();
        var chinese = Lang.Idx == 1;
        var currentEvent = Event.current;
        float screenWidth = Screen.width; float screenHeight = Screen.height;
        var panel = PanelWidth;
        // The canvas spans the gap between the two side panels and is never narrower than 200
        // pixels. On a 1920 by 1080 screen it is 1608 by 1080 at x 156.
        fullMapRect = new Rect(panel, 0f, Mathf.Max(200f, screenWidth - 2 * panel), screenHeight);
        if (currentEvent.type == EventType.Repaint)
            Fill(new Rect(0f, 0f, screenWidth, screenHeight), new Color(0.01f, 0.02f, 0.03f, 0.9f));
        CollectPicksIfNeeded(chinese);
        if (fullFitPending) FitFloor();
        var card = SelectionCardRect();
        var list = ListRect(screenHeight);
        HandleFullInput(card, list);
        // Renders only on repaint, at most every 0.2 seconds when idle or every 0.05 seconds while
        // dragging, unless fullDirty forces it sooner. The world height and yaw passed are zero,
        // so the full map stays north-up.
        void Scan()
        {
            if (fullRenderer == null || currentEvent.type != EventType.Repaint) return;
            if (fullDirty || Time.unscaledTime >= fullNextRender)
            {
                fullRenderer.Resolution = 1024; fullRenderer.RefreshRate = 20f;
                fullNextRender = Time.unscaledTime + (fullDragging ? 0.05f : 0.2f);
                fullDirty = false;
                fullFrameReady = fullRenderer.Render(Map.Instance, new Vector3(fullCenter.x, 0f, fullCenter.y),
                    fullFloor, fullZoom, fullMapRect.width, fullMapRect.height, true, 0f);
            }
        }
        Scan();
        GUI.BeginGroup(fullMapRect);
        try
        {
            if (fullRenderer != null && fullFrameReady && fullRenderer.Texture)
                GUI.DrawTexture(new Rect(0f, 0f, fullMapRect.width, fullMapRect.height), fullRenderer.Texture, ScaleMode.StretchToFill, true);
            else if (currentEvent.type == EventType.Repaint)
                ShadowText(new Rect(16, 40, 400, 24),
                    Lang.Pick("Rendering map...", "正在生成地图…"), Color.white, panelLabel);
            if (fullRenderer != null && currentEvent.type == EventType.Repaint && fullFrameReady)
                DrawFullMarkers();
            if (currentEvent.type == EventType.Repaint)
                ShadowText(new Rect(14, 10, fullMapRect.width - 28, 24), Lang.FullTitle(fullKey.Value),
                    new Color(0.85f, 0.92f, 1f), panelLabel);
        }
        finally { GUI.EndGroup(); }
        DrawLeftPanel(screenHeight);
        // The left panel's Close button may have run CloseFull, which disposes the renderer, so
        // drawing stops there.
        if (!fullOpen) return;
        DrawRightPanel(screenWidth, screenHeight);
        DrawLocateList(list);
        DrawSelectionCard(card);
        // The selection card's Teleport button can close the map as well.
        if (!fullOpen) return;
        DrawFullHint(screenHeight);
    }

    void CollectPicksIfNeeded(bool chinese) { if (Event.current.type == EventType.Repaint) CollectPicks(chinese); }

    /// <summary>
    /// Only picks that pass the filter and lie on the shown floor are drawn, and those projected
    /// more than 40 pixels left or right or 20 pixels above or below the canvas are culled. The
    /// selected pick gets a white square outline instead of a label. Other labels only appear at
    /// zoom 3 or more.
    /// </summary>
    void DrawFullMarkers()
    {
        var selected = FindSelected();
        for (var i = 0; i < picks.Count; i++)
        {
            var pick = picks[i];
            if (!pickFilter[(int)pick.Kind] || Floor(pick.Position.y) != fullFloor) continue;
            var point = fullRenderer!.Project(pick.Position);
            if (point.x < -40 || point.y < -20 || point.x > fullMapRect.width + 40 || point.y > fullMapRect.height + 20) continue;
            var color = KindColor(pick.Kind);
            DrawIcon(point, "dot", color, 0f);
            if (i == selected)
            {
                Fill(new Rect(point.x - 9, point.y - 9, 18, 1.5f), Color.white);
                Fill(new Rect(point.x - 9, point.y + 7.5f, 18, 1.5f), Color.white);
                Fill(new Rect(point.x - 9, point.y - 9, 1.5f, 18), Color.white);
                Fill(new Rect(point.x + 7.5f, point.y - 9, 1.5f, 18), Color.white);
            }
            else if (namesOn.Value && fullZoom >= 3f)
                ShadowText(new Rect(point.x + 8, point.y - 9, 200, 20), pick.Label, color, shadowLabel);
        }
        if (cartsOn.Value)
            foreach (var cart in MapExtras.Carts(Lang.Idx == 1))
                if (Floor(cart.Position.y) == fullFloor)
                    DrawIcon(fullRenderer!.Project(cart.Position), "box", MarkerBlue, 0f);
        // The local player is drawn as an arrow rotated by its yaw from atan2 of forward x and z,
        // which is 0 when facing +z.
        foreach (var player in players)
        {
            if (!player || !player.isLocal || !player.isActiveAndEnabled) continue;
            var position = PlayerController.instance ? PlayerController.instance.transform.position : player.transform.position;
            if (Floor(position.y) != fullFloor) continue;
            var forward = PlayerController.instance ? PlayerController.instance.transform.forward : player.transform.forward;
            DrawIcon(fullRenderer!.Project(position), "arrow", MarkerPurple, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);
        }
    }

    /// <summary>
    /// Every floor button also sets fullFitPending, so changing floor reframes the map on that
    /// floor's bounds.
    /// </summary>
    void DrawLeftPanel(float sh)
    {
        if (Event.current.type == EventType.Repaint) Fill(new Rect(0, 0, PanelWidth, sh), new Color(0.03f, 0.05f, 0.08f, 0.94f));
        float panelX = 12f, buttonWidth = 132f, yPosition = 16f;
        ShadowText(new Rect(panelX, yPosition, buttonWidth, 24), Lang.FloorLabel(fullFloor, fullHomeFloor), Color.white, panelLabel);
        yPosition += 34f;
        if (FlatButton(new Rect(panelX, yPosition, buttonWidth, 34), Lang.FloorUp)) { fullFloor++; fullFitPending = true; fullDirty = true; }
        yPosition += 42f;
        if (FlatButton(new Rect(panelX, yPosition, buttonWidth, 34), Lang.FloorDown)) { fullFloor--; fullFitPending = true; fullDirty = true; }
        yPosition += 42f;
        if (FlatButton(new Rect(panelX, yPosition, buttonWidth, 34), Lang.FloorHere)) { fullFloor = fullHomeFloor; fullFitPending = true; fullDirty = true; }
        yPosition += 58f;
        if (FlatButton(new Rect(panelX, yPosition, buttonWidth, 34), Lang.Fit)) { fullFitPending = true; fullDirty = true; }
        yPosition += 42f;
        if (FlatButton(new Rect(panelX, yPosition, buttonWidth, 34), Lang.Close)) CloseFull();
    }

    Rect ListRect(float sh) => new(162f, 12, ListWidth, sh - 24f);

    /// <summary>
    /// Rows are built fresh on every event: present players first, then places. Section headers are
    /// inserted the first time a player row or a place row is met. Place rows are recognised by
    /// having a Transform key. The local player row has a null key, so it falls in the players
    /// section, and locating it clears the selection.
    /// </summary>
    void DrawLocateList(Rect rect)
    {
        if (rect.width <= 0f) return;
        if (Event.current.type == EventType.Repaint) Fill(rect, new Color(0.03f, 0.05f, 0.08f, 0.96f));
        ShadowText(new Rect(rect.x + 12, rect.y + 6, rect.width - 24, 24), Lang.ListTitle, Color.white, panelLabel);
        var rows = new List<LocateRow>(32);
        foreach (var player in players)
        {
            if (!player || !IsPlayerPresent(player)) continue;
            var dead = player.deadSet || player.isDisabled;
            var source = player.isLocal && PlayerController.instance
                ? PlayerController.instance.transform
                : (dead && player.playerDeathHead ? player.playerDeathHead.transform : player.transform);
            var label = player.isLocal ? Lang.You : (string.IsNullOrEmpty(player.playerName) ? Lang.KindPlayer : player.playerName);
            rows.Add(new LocateRow
            {
                Label = label, Tag = player.isLocal ? Lang.YouTag : (dead ? Lang.DeadTag : null),
                Source = source, Player = player, Key = player.isLocal ? null : player,
                Color = player.isLocal ? MarkerPurple : MarkerBlue, Header = null
            });
        }
        foreach (var place in MapExtras.Places(Lang.Idx == 1))
            if (place.Source)
                rows.Add(new LocateRow { Label = place.Label, Source = place.Source, Key = place.Source, Color = new Color(0.1f, 1f, 0.85f) });
        var view = new Rect(rect.x + 6, rect.y + 36, rect.width - 12, rect.height - 44);
        // The scroll content is never shorter than the view. It grows by 30 pixels per row plus 28
        // for headers.
        var content = new Rect(0, 0, view.width - 16, Mathf.Max(view.height, rows.Count * 30f + 28f));
        listScroll = GUI.BeginScrollView(view, listScroll, content, false, false);
        try
        {
            float rowY = 0; var inPlaces = false; var inPlayers = false;
            // Distances are straight-line from the local player, or from the world origin when
            // there is no controller, rounded to whole metres.
            var selfPosition = PlayerController.instance ? PlayerController.instance.transform.position : Vector3.zero;
            foreach (var row in rows)
            {
                var isPlace = row.Key is Transform;
                if (!isPlace && !inPlayers)
                {
                    ShadowText(new Rect(4, rowY, content.width, 22), Lang.ListPlayers, new Color(0.7f, 0.8f, 0.9f), shadowLabel);
                    rowY += 24; inPlayers = true;
                }
                if (isPlace && !inPlaces)
                {
                    ShadowText(new Rect(4, rowY + 4, content.width, 22), Lang.ListPlaces, new Color(0.7f, 0.8f, 0.9f), shadowLabel);
                    rowY += 28; inPlaces = true;
                }
                var distance = Mathf.RoundToInt(Vector3.Distance(selfPosition, row.Position));
                var replacementLabel = row.Label + (row.Tag != null ? "  [" + row.Tag + "]" : "") + "  " + distance + "m";
                var previous = GUI.color; GUI.color = row.Color;
                GUI.DrawTexture(new Rect(2, rowY + 10f, 9f, 9f), dotTexture != null ? dotTexture : Texture2D.whiteTexture);
                GUI.color = previous;
                if (FlatButton(new Rect(16, rowY, content.width - 16, 27), replacementLabel))
                    LocateOn(row);
                rowY += 30f;
            }
        }
        finally { GUI.EndScrollView(); }
    }

    /// <summary>
    /// Moves the view to the row's floor and centres it on the row's live position. Clearing
    /// fullFitPending stops a pending fit from undoing this. Zoom is raised to at least 5 but never
    /// lowered.
    /// </summary>
    void LocateOn(LocateRow row)
    {
        if (!row.Source && !row.Player) return;
        var position = row.Position;
        fullFloor = Floor(position.y);
        fullCenter = new Vector2(position.x, position.z); fullFitPending = false;
        fullZoom = Mathf.Max(fullZoom, 5f); fullDirty = true;
        selectedKey = row.Key;
    }

    void DrawRightPanel(float sw, float sh)
    {
        var panel = sw - PanelWidth;
        if (Event.current.type == EventType.Repaint) Fill(new Rect(panel, 0, PanelWidth, sh), new Color(0.03f, 0.05f, 0.08f, 0.94f));
        ShadowText(new Rect(panel + 12, 16, 132, 24), Lang.FilterTitle, Color.white, panelLabel);
        // Labels and colours are looked up by the loop index cast to PickKind, so this array must
        // follow the enum order.
        var labels = new[] { Lang.KindTeammate, Lang.KindValuable, Lang.KindItem, Lang.KindEnemy, Lang.KindPlace };
        float yPosition = 50;
        for (var i = 0; i < 5; i++)
        {
            var color = KindColor((PickKind)i);
            var previous = GUI.color;
            GUI.color = pickFilter[i] ? color : new Color(color.r, color.g, color.b, 0.3f);
            GUI.DrawTexture(new Rect(panel + 14, yPosition + 12, 10f, 10f), dotTexture != null ? dotTexture : Texture2D.whiteTexture);
            GUI.color = previous;
            if (FlatButton(new Rect(panel + 32, yPosition, 112, 34), labels[i], pickFilter[i]))
            {
                pickFilter[i] = !pickFilter[i];
                var selectedIndex = FindSelected();
                // Hiding the kind of the selected pick also clears the selection, so the card does
                // not stay up for a hidden marker.
                if (!pickFilter[i] && selectedIndex >= 0 && (int)picks[selectedIndex].Kind == i) selectedKey = null;
            }
            yPosition += 42;
        }
        GUI.Label(new Rect(panel + 14, yPosition + 6, 128, 24), Lang.Count(CountVisible()), panelLabel);
    }

    /// <summary>
    /// Returns Rect.zero whenever no card should show: no selection, no frame yet, a filtered-out
    /// kind or another floor. DrawSelectionCard and HandleFullInput then treat the zero rect as
    /// absent.
    /// </summary>
    Rect SelectionCardRect()
    {
        var index = FindSelected();
        if (index < 0 || fullRenderer == null || !fullFrameReady) return Rect.zero;
        var pick = picks[index];
        if (!pickFilter[(int)pick.Kind] || Floor(pick.Position.y) != fullFloor) return Rect.zero;
        var marker = fullRenderer.Project(pick.Position) + fullMapRect.position;
        // Screen coordinates: the projected marker is offset by the canvas origin. The card sits
        // 16 pixels right of the marker. If that would pass within 4 pixels of the canvas's right
        // edge, it flips to the left side.
        float x = marker.x + 16;
        // Keep the full card inside this map canvas.
        if (x + CardWidth > fullMapRect.xMax - 4) x = marker.x - 16 - CardWidth;
        x = Mathf.Max(fullMapRect.x + 4, x);
        // The card is vertically centred 40 pixels above the marker and kept 4 pixels inside the
        // canvas. The inner Max keeps the upper bound valid when the canvas is shorter than the
        // card.
        var y = Mathf.Clamp(marker.y - 40, fullMapRect.y + 4,
            Mathf.Max(fullMapRect.y + 4, fullMapRect.yMax - CardHeight - 4));
        return new Rect(x, y, CardWidth, CardHeight);
    }

    void DrawSelectionCard(Rect card)
    {
        var index = FindSelected();
        if (card.width <= 0f || index < 0) return;
        var pick = picks[index];
        var color = KindColor(pick.Kind);
        if (Event.current.type == EventType.Repaint)
        {
            Fill(card, new Color(0.03f, 0.05f, 0.08f, 0.95f));
            Fill(new Rect(card.x, card.y, 3, card.height), color);
        }
        var playerPosition = PlayerController.instance ? PlayerController.instance.transform.position : Vector3.zero;
        // The distance uses the position captured when picks were collected, not the live one, so
        // it can lag by up to one repaint.
        var distance = Mathf.RoundToInt(Vector3.Distance(playerPosition, pick.Position));
        ShadowText(new Rect(card.x + 10, card.y + 4, card.width - 14, 22), pick.Label, color, panelLabel);
        ShadowText(new Rect(card.x + 10, card.y + 25, card.width - 14, 20), KindName(pick.Kind) + " · " + distance + "m", new Color(0.75f, 0.85f, 0.95f), shadowLabel);
        if (FlatButton(new Rect(card.x + 10, card.y + 48, card.width - 20, 26), Lang.Teleport, true)) TeleportToSelection();
    }

    /// <summary>
    /// A fresh status message takes priority. Otherwise the nothing-selected hint shows while there
    /// is no selection, and the bar stays empty when something is selected.
    /// </summary>
    void DrawFullHint(float sh)
    {
        var rect = new Rect(fullMapRect.x, sh - 36, fullMapRect.width, 26);
        if (fullMessage != null && Time.unscaledTime < fullMessageUntil)
            ShadowText(rect, fullMessage, new Color(1f, 0.92f, 0.5f), centerLabel);
        else if (selectedKey == null)
            ShadowText(rect, Lang.NothingSelected, new Color(0.75f, 0.85f, 0.95f), centerLabel);
    }

    /// <summary>
    /// Counts the same picks that DrawFullMarkers considers, by filter and floor, but without the
    /// on-canvas bounds check.
    /// </summary>
    int CountVisible()
    {
        var number = 0;
        foreach (var pick in picks)
            if (pickFilter[(int)pick.Kind] && Floor(pick.Position.y) == fullFloor) number++;
        return number;
    }

    /// <summary>
    /// Frames the current floor from the positions of all MapObject parents whose height falls on
    /// it, padding the extent by 14 units. Zoom is in pixels per unit. For a 1200 by 900 canvas and
    /// a 100 by 60 extent, the size becomes 114 by 74, giving min(10.53, 12.16) = 10.53, inside the
    /// 0.8 to 40 clamp.
    /// </summary>
    void FitFloor()
    {
        fullFitPending = false;
        var first = true;
        var minimum = Vector2.zero;
        var maximum = Vector2.zero;
        foreach (var child in Map.Instance.GetComponentsInChildren<MapObject>(true))
        {
            if (!child || !child.parent || Floor(child.parent.position.y) != fullFloor) continue;
            var position = child.parent.position;
            var point = new Vector2(position.x, position.z);
            if (first) { minimum = maximum = point; first = false; }
            else { minimum = Vector2.Min(minimum, point); maximum = Vector2.Max(maximum, point); }
        }
        // A floor with no map objects keeps the current centre and zoom. fullFitPending was
        // already cleared, so the fit is not retried every event.
        if (first) return;
        fullCenter = (minimum + maximum) * 0.5f;
        var size = maximum - minimum + new Vector2(14, 14);
        var horizontal = fullMapRect.width / Mathf.Max(1, size.x);
        var vertical = fullMapRect.height / Mathf.Max(1, size.y);
        fullZoom = Mathf.Clamp(Mathf.Min(horizontal, vertical), 0.8f, 40f);
        fullDirty = true;
    }

    void HandleFullInput(Rect card, Rect list)
    {
        var currentEvent = Event.current;
        var mouse = currentEvent.mousePosition;
        // Clicks on the selection card or the locate list are excluded, so their own buttons get
        // the events.
        var insideMap = fullMapRect.Contains(mouse) && !card.Contains(mouse) && !list.Contains(mouse);
        if (currentEvent.type == EventType.MouseDown && insideMap && currentEvent.button == 0)
        {
            // Left-button down only starts a drag. Whether it was a pan or a click is decided on
            // release.
            fullDragging = true; fullLastMouse = mouse; fullPanAccum = Vector2.zero; currentEvent.Use();
        }
        else if (currentEvent.type == EventType.MouseDown && insideMap && currentEvent.button == 1)
        {
            selectedKey = null; currentEvent.Use();
        }
        else if (currentEvent.type == EventType.MouseDrag && fullDragging)
        {
            var delta = mouse - fullLastMouse; fullLastMouse = mouse; fullPanAccum += delta;
            // Screen pixels become world units by dividing by zoom. x is negated so the map
            // follows the mouse, and y keeps its sign because screen y grows downward while world
            // z on the map grows upward.
            fullCenter += new Vector2(-delta.x, delta.y) / fullZoom; fullDirty = true; currentEvent.Use();
        }
        else if (currentEvent.type == EventType.MouseUp && currentEvent.button == 0 && fullDragging)
        {
            fullDragging = false;
            // Under 6 pixels of net movement (squared length below 36) counts as a click, and the
            // mouse is converted to canvas-local coordinates before hit testing.
            if (fullPanAccum.sqrMagnitude < 36f && insideMap) SelectAt(mouse - fullMapRect.position);
            currentEvent.Use();
        }
        else if (currentEvent.type == EventType.ScrollWheel && insideMap)
        {
            // Zooms around the cursor: the world point under the mouse is computed, zoom is scaled
            // by 1.15 per wheel step, then the centre is moved so that point stays under the
            // mouse. At zoom 4 with delta.y 1, the new zoom is 4 / 1.15 ≈ 3.48.
            var local = mouse - fullMapRect.position;
            var screen = new Vector2(local.x - fullMapRect.width * 0.5f, fullMapRect.height * 0.5f - local.y);
            var world = fullCenter + screen / fullZoom;
            fullZoom = Mathf.Clamp(fullZoom * Mathf.Pow(1.15f, -currentEvent.delta.y), 0.6f, 60f);
            fullCenter = world - screen / fullZoom; fullDirty = true; currentEvent.Use();
        }
        else if (currentEvent.type == EventType.KeyDown)
        {
            if (currentEvent.keyCode == KeyCode.Return || currentEvent.keyCode == KeyCode.KeypadEnter)
            {
                // Enter only teleports when something is selected, but the key is consumed either
                // way.
                if (selectedKey != null) TeleportToSelection();
                currentEvent.Use();
            }
            else if (currentEvent.keyCode == KeyCode.PageUp) { fullFloor++; fullFitPending = true; fullDirty = true; currentEvent.Use(); }
            else if (currentEvent.keyCode == KeyCode.PageDown) { fullFloor--; fullFitPending = true; fullDirty = true; currentEvent.Use(); }
        }
    }

    /// <summary>
    /// Picks the nearest visible pick on the current floor within 14 pixels (196 squared) of the
    /// click. Clicking empty space clears the selection.
    /// </summary>
    void SelectAt(Vector2 point)
    {
        if (fullRenderer == null) return;
        var bestIndex = -1;
        var best = 196f;
        for (var i = 0; i < picks.Count; i++)
        {
            var pick = picks[i];
            if (!pickFilter[(int)pick.Kind] || Floor(pick.Position.y) != fullFloor) continue;
            var distance = (fullRenderer.Project(pick.Position) - point).sqrMagnitude;
            if (distance < best) { best = distance; bestIndex = i; }
        }
        selectedKey = bestIndex >= 0 ? picks[bestIndex].Key : null;
    }

    /// <summary>
    /// Prefers the game director's player list and falls back to the last scan when that list is
    /// missing or empty. The snapshot is rebuilt once per frame and reused across all OnGUI events
    /// of that frame.
    /// </summary>
    IList<PlayerAvatar> players
    {
        get
        {
            if (playerSnapshotFrame != Time.frameCount)
            {
                playerSnapshotFrame = Time.frameCount;
                playerSnapshot.Clear();
                var directorPlayers = GameDirector.instance ? GameDirector.instance.PlayerList : null;
                if (directorPlayers != null && directorPlayers.Count > 0) playerSnapshot.AddRange(directorPlayers);
                else playerSnapshot.AddRange(scannedPlayers);
            }
            return playerSnapshot;
        }
    }

    /// <summary>
    /// One entry in the locate list. Position is evaluated on each read: for a present, living
    /// player it is the player's world position, otherwise the source transform's, or the origin
    /// once both are gone.
    /// </summary>
    struct LocateRow
    {
        internal string Label; internal string? Tag; internal string? Header;
        internal Transform? Source; internal PlayerAvatar? Player;
        internal object? Key; internal Color Color;
        internal Vector3 Position => Player && !Player.deadSet && !Player.isDisabled
            ? PlayerWorldPosition(Player!)
            : (Source ? Source.position : Vector3.zero);
    }

    /// <summary>
    /// One selectable full-map marker. Key identifies it across rebuilds, and PlaceKind is nonzero
    /// only for places that need a stand spot when teleporting.
    /// </summary>
    struct Pick
    {
        internal PickKind Kind; internal string Label;
        internal Transform? Source; internal Vector3 Position;
        internal object? Key; internal int PlaceKind; internal PlayerAvatar? Player;
    }

    /// <summary>
    /// The integer values index pickFilter and the right panel's labels, so the order is
    /// significant.
    /// </summary>
    enum PickKind { Teammate, Valuable, Item, Enemy, Place }

    void Awake()
    {
        // Automatic saving is turned off so that dragging the minimap, which sets x, y and size on
        // every mouse move, does not write the file each time. LangHost.Init must come before any
        // Bind and Finish after the last.
        Log = Logger; Config.SaveOnConfigSet=false; LangHost.Init(Config);
        visible = LangHost.Bind("visible",true,null);
        toggleKey = LangHost.Bind("toggle",KeyCode.F4,null);
        editKey = LangHost.Bind("edit",KeyCode.F5,null);
        fullKey = LangHost.Bind("fullkey",KeyCode.M,null);
        allowTeleport = LangHost.Bind("teleport",true,null);
        reveal = LangHost.Bind("reveal",true,null); follow = LangHost.Bind("follow",true,null);
        playersOn = LangHost.Bind("players",true,null); selfOn=LangHost.Bind("self",true,null);cartsOn=LangHost.Bind("carts",true,null);
        enemiesOn = LangHost.Bind("enemies",true,null); valuablesOn = LangHost.Bind("valuables",true,null);
        namesOn = LangHost.Bind("labels",true,null);
        itemsOn = LangHost.Bind("items",true,null);
        navigationOn = LangHost.Bind("navigation",true,null);
        rotateWithView = LangHost.Bind("rotate",true,null);
        rotateInverted = LangHost.Bind("rotatedir",false,null);
        hintsOn = LangHost.Bind("hints",true,null);
        legendOn = LangHost.Bind("legend",true,null);
        minValue = LangHost.Bind("minvalue",0f,new AcceptableValueRange<float>(0,1000000));
        x = LangHost.Bind("x",.74f,new AcceptableValueRange<float>(0,1)); y = LangHost.Bind("y",.04f,new AcceptableValueRange<float>(0,1));
        size = LangHost.Bind("size",360f,new AcceptableValueRange<float>(240f,900f));
        zoom = LangHost.Bind("zoom",5f,new AcceptableValueRange<float>(.5f,30f));
        // Map fps is capped at 30 and resolution between 128 and 512, which bound the minimap's
        // render cost.
        mapFps = LangHost.Bind("fps",30f,new AcceptableValueRange<float>(2f,30f)); mapResolution = LangHost.Bind("resolution",256,new AcceptableValueRange<int>(128, 512));
        LangHost.Finish();
        Log.LogInfo("Always Map 1.5.2 loaded: " + toggleKey.Value + " toggle, " + editKey.Value + " edit. Local display only.");
    }

    /// <summary>
    /// True only in a real level with a map: not in menus, the lobby or the arena.
    /// </summary>
    bool InLevel() => Map.Instance && !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsArena();

    /// <summary>
    /// Blocks hotkeys while a text field is active or any menu page is open.
    /// </summary>
    bool InputAllowed()
        => SemiFunc.NoTextInputsActive()
        && (!MenuManager.instance || !MenuManager.instance.currentMenuPage);

    void Update()
    {
        try
        {
            LangHost.Tick();
            // Leaving a level or opening a menu ends editing and closes the full map before any
            // key is read, so neither state survives into menus.
            if (!InLevel()) { StopEditing(); CloseFull(); return; }
            if (!InputAllowed()) { StopEditing(); CloseFull(); return; }
            if (Input.GetKeyDown(fullKey.Value))
            {
                if (fullOpen) CloseFull();
                else OpenFull();
            }
            // Escape is checked after the map key, so the press that opens the map and an Escape
            // in the same frame can still close it.
            if (fullOpen && Input.GetKeyDown(KeyCode.Escape)) CloseFull();
            // Toggling visibility saves right away, because automatic config saving is off.
            if (Input.GetKeyDown(toggleKey.Value)) { visible.Value = !visible.Value; if (!visible.Value) StopEditing(); Config.Save(); }
            if (visible.Value && Input.GetKeyDown(editKey.Value))
            {
                if (editing) StopEditing();
                else
                {
                    // The cursor state is saved when editing begins so StopEditing can put it
                    // back.
                    previousLock = Cursor.lockState;
                    previousVisible = Cursor.visible;
                    editing = true;
                }
            }
            if (editing && Input.GetKeyDown(KeyCode.Escape)) StopEditing();
            if (editing && InputManager.instance) InputManager.instance.DisableControlsExcept(.1f, noGameKeys);
            // A new scene invalidates the cached minimap frame, pan, bounds and scan timers, so
            // the next draw starts from the new level.
            if (SceneManager.GetActiveScene().handle != scene)
            {
                scene = SceneManager.GetActiveScene().handle; pan = Vector2.zero;
                frameReady = false; frameMap = null; boundsFloor = int.MinValue;
                nextBounds = 0; nextScan = nextRender = 0;
            }
            // With both views hidden, the scans below are skipped entirely.
            if (!visible.Value && !fullOpen) return;
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 1f;
                scannedPlayers = FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
                enemies = FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
                valuables = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
                MapExtras.Scan();
            }
        }
        catch(Exception e) { Report(e); StopEditing(); }
    }

    /// <summary>
    /// Runs after other scripts' Update, so the cursor unlock and the input disables applied here
    /// override whatever the game set earlier in the frame. The full map takes precedence over
    /// minimap editing.
    /// </summary>
    void LateUpdate()
    {
        if (fullOpen)
        {
            if (!InLevel() || !InputAllowed()) { CloseFull(); return; }
            KeepFullMapInputLocked();
            return;
        }
        if (!editing) return;
        if (!InLevel() || !InputAllowed()) { StopEditing(); return; }
        SemiFunc.CursorUnlock(0.1f);
        if (InputManager.instance)
        {
            InputManager.instance.DisableControlsExcept(.1f, noGameKeys);
            SemiFunc.InputDisableAiming();
            SemiFunc.InputDisableMovement();
        }
        if (PlayerController.instance) PlayerController.instance.InputDisable(.1f);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Saves the config when editing ends, which persists position, size and zoom changes made
    /// while dragging.
    /// </summary>
    void StopEditing()
    {
        if (!editing) return;
        editing = dragging = resizing = panning = false;
        Cursor.lockState = previousLock;
        Cursor.visible = previousVisible;
        Config.Save();
    }

    /// <summary>
    /// Disabling the behaviour ends editing, restores the cursor and drops the cached minimap frame
    /// so a stale texture is not shown when re-enabled.
    /// </summary>
    void OnDisable()
    {
        StopEditing();
        CloseFull();
        frameReady = false;
    }

    /// <summary>
    /// Also frees the style textures, the minimap renderer and the icon textures, which are all
    /// hidden from scene unloads and would otherwise stay allocated.
    /// </summary>
    void OnDestroy()
    {
        StopEditing();
        CloseFull();
        DestroyFullStyles();
        vanilla.Dispose();
        if (dotTexture) Destroy(dotTexture);
        if (arrowTexture) Destroy(arrowTexture);
    }

    /// <summary>
    /// Logs at most one exception every 10 seconds, so a failure that repeats every frame does not
    /// flood the log.
    /// </summary>
    void Report(Exception e)
    { if (Time.unscaledTime < nextError) return; nextError=Time.unscaledTime+10f; Logger.LogWarning(e); }

    /// <summary>
    /// Splits heights into 4-unit floors with a 0.1 allowance below each boundary. A height of 3.95
    /// gives 4.05 / 4 → floor 1. A height of -0.1 gives floor 0, and -0.2 gives floor -1.
    /// </summary>
    static int Floor(float height) => Mathf.FloorToInt((height + .1f) / 4f);

    /// <summary>
    /// Map rotation in degrees, 0 when rotation is off or there is no controller. The inverted
    /// setting negates the player's yaw.
    /// </summary>
    float ViewYaw()
    {
        if (rotateWithView == null || !rotateWithView.Value || !PlayerController.instance) return 0f;
        float angle = PlayerController.instance.transform.eulerAngles.y;
        return rotateInverted != null && rotateInverted.Value ? -angle : angle;
    }

    /// <summary>
    /// The full map handles every event type, because it needs mouse and key input. The minimap
    /// only draws on repaint unless it is being edited, when HandleMouse needs the mouse events.
    /// </summary>
    void OnGUI()
    {
        if (!InLevel()) { return; }
        if (fullOpen)
        {
            try { DrawFull(); }
            catch (Exception e) { Report(e); }
            return;
        }
        if (!visible.Value) { return; }
        if (Event.current.type!=EventType.Repaint && !editing) { return; }
        try { Draw(); } catch(Exception e){ Report(e); }
    }

    /// <summary>
    /// Lays out the window from the configured size, capped to the screen, plus optional hint,
    /// legend and edit-control strips. x and y are fractions of the free space, so at 1920 wide
    /// with a 360 window, x 0.74 puts it at 0.74 × 1560 = 1154.4.
    /// </summary>
    void Draw()
    {
        if (text==null)
        {
            text=new GUIStyle(GUI.skin.label){fontSize=12,alignment=TextAnchor.MiddleLeft};
            text.normal.textColor=Color.white;
            small=new GUIStyle(text){fontSize=11};
        }
        EnsureFullStyles();
        var wanted=Mathf.Min(size.Value,Screen.width-12,Screen.height-12);
        var top=hintsOn.Value?28f:0; var legend=legendOn.Value?22f:0; var controls=editing?82f:0;
        var height=Mathf.Min(wanted+top+legend+controls,Screen.height-12);
        window=new Rect(x.Value*Mathf.Max(0,Screen.width-wanted),y.Value*Mathf.Max(0,Screen.height-height),wanted,height);
        // currentMapRect must be set before HandleMouse, which uses it to tell map clicks from
        // clicks on the title and controls.
        var map=new Rect(window.x,window.y+top,wanted,height-top-legend-controls); currentMapRect=map; HandleMouse();
        if (hintsOn.Value) ShadowText(new Rect(window.x+6,window.y+2,wanted-12,24),Lang.Title(editing,editKey.Value,toggleKey.Value),Color.white,text);
        var local=PlayerController.instance?PlayerController.instance.transform.position:Vector3.zero;
        var floor=Floor(local.y);
        var center=new Vector2(local.x,local.z);
        // Without follow and without view rotation, the map centres on the midpoint of the floor's
        // map objects, recomputed every 2 seconds or on a floor change. With rotation on, it keeps
        // following the player even when follow is off.
        if (!follow.Value)
        {
            if (!rotateWithView.Value || !PlayerController.instance)
            {
                if (Time.unscaledTime>=nextBounds||boundsFloor!=floor)
                {
                    nextBounds=Time.unscaledTime+2f;
                    boundsFloor=floor;
                    var first=true;
                    var min=Vector2.zero;
                    var max=Vector2.zero;
                    foreach (var child in Map.Instance.GetComponentsInChildren<MapObject>(true))
                    {
                        if (!child || !child.parent || Floor(child.parent.position.y)!=floor) continue;
                        var point=new Vector2(child.parent.position.x,child.parent.position.z);
                        if (first) { min=max=point; first=false; }
                        else { min=Vector2.Min(min,point); max=Vector2.Max(max,point); }
                    }
                    mapCenter=first?center:(min+max)/2;
                }
                center=mapCenter;
            }
        }
        // The user's right-drag pan is added in world units after the centre is chosen, so it
        // offsets both follow and fixed modes.
        center+=pan;
        GUI.BeginGroup(map);
        try
        {
            var origin=new Vector2(map.width/2,map.height/2);
            // A new render happens at most mapFps times a second, or at once when the Map instance
            // changed. Between renders the last texture is redrawn, so markers can move ahead of
            // the map image.
            if (Event.current.type==EventType.Repaint && (Time.unscaledTime>=nextRender || frameMap!=Map.Instance))
            {
                nextRender=Time.unscaledTime+1/mapFps.Value; vanilla.RefreshRate=mapFps.Value;
                vanilla.Resolution=mapResolution.Value;
                frameReady=vanilla.Render(Map.Instance,new Vector3(center.x,local.y,center.y),floor,zoom.Value,map.width,map.height,reveal.Value,ViewYaw());
                frameMap=Map.Instance;
            }
            if (frameReady && vanilla.Texture) GUI.DrawTexture(new Rect(0,0,map.width,map.height),vanilla.Texture,ScaleMode.StretchToFill,true);
            else GUI.Label(new Rect(12,28,map.width-24,50),Lang.Pick("Waiting for vanilla map...","等待原版地图生成…"),text);
            if (Event.current.type == EventType.Repaint && frameReady && valuablesOn.Value)
                foreach (var value in valuables)
                {
                    if (!value || !value.isActiveAndEnabled || value.committedToExtraction) continue;
                    if (value.physGrabObject && value.physGrabObject.dead) continue;
                    if (!value.dollarValueSet || value.dollarValueCurrent <= 0f || value.dollarValueCurrent < minValue.Value) continue;
                    Marker(value.transform.position, "dot", namesOn.Value ? "$" + Mathf.RoundToInt(value.dollarValueCurrent) : "", Color.yellow, floor, center, origin);
                }
            if (Event.current.type == EventType.Repaint && frameReady && enemiesOn.Value)
                foreach (var enemy in enemies)
                {
                    if (!enemy || !enemy.Spawned || !enemy.Enemy || !enemy.Enemy.isActiveAndEnabled) continue;
                    if (enemy.Enemy.Health && (enemy.Enemy.Health.dead || enemy.Enemy.Health.deadImpulse)) continue;
                    Marker(enemy.Enemy.transform.position,"dot",namesOn.Value?MapExtras.EnemyName(enemy,Lang.Idx==1):"",Color.red,floor,center,origin);
                }
            if (Event.current.type==EventType.Repaint && frameReady && itemsOn.Value)
                foreach (var marker in MapExtras.Items(Lang.Idx==1))
                    Marker(marker.Position,"dot",namesOn.Value?marker.Label:"",Color.white,floor,center,origin);
            if (Event.current.type==EventType.Repaint && frameReady && navigationOn.Value)
                foreach (var target in MapExtras.Navigation(Lang.Idx==1))
                    NavigationMarker(target,local,floor,center,origin,map);
            if (Event.current.type == EventType.Repaint && frameReady && cartsOn.Value)
                foreach (var cart in MapExtras.Carts(Lang.Idx == 1))
                    Marker(cart.Position, "box", namesOn.Value ? cart.Label : "", MarkerBlue, floor, center, origin);
            // The local player is drawn as an arrow, turned by its yaw minus the map's yaw so it
            // stays correct when the map rotates. Other players are dots, and a dead or disabled
            // player is placed at their death head when there is one.
            if (Event.current.type==EventType.Repaint && frameReady && (playersOn.Value || selfOn.Value))
                foreach (var player in players)
                {
                    if (!IsPlayerPresent(player)) continue;
                    if (player.isLocal ? !selfOn.Value : !playersOn.Value) continue;
                    var position=(player.deadSet || player.isDisabled) && player.playerDeathHead?player.playerDeathHead.transform.position:PlayerWorldPosition(player);
                    if (Floor(position.y)!=floor) continue;
                    if (player.isLocal)
                    {
                        var forward=PlayerController.instance?PlayerController.instance.transform.forward:player.transform.forward;
                        var angle=Mathf.Atan2(forward.x,forward.z)*Mathf.Rad2Deg-ViewYaw();
                        DrawIcon(Project(position,center,origin),"arrow",MarkerPurple,angle);
                        if (namesOn.Value) DrawMarkerLabel(Project(position,center,origin),Lang.You,MarkerPurple);
                    }
                    else
                        Marker(position,"dot",namesOn.Value?player.playerName:"",MarkerBlue,floor,center,origin);
                }
            if (hintsOn.Value) ShadowText(new Rect(4,0,240,20),Lang.Position(floor,zoom.Value,ViewYaw()!=0),Color.white,small);
        }
        finally { GUI.EndGroup(); }
        if (legendOn.Value) ShadowText(new Rect(window.x+6,map.yMax+1,wanted-12,20),Lang.Legend,Color.white,small);
        if (editing) DrawControls(map.yMax+legend+2);
    }

    /// <summary>
    /// Two half-width buttons (Reset and Follow), a full-width Save and Exit button and a hint sit
    /// below the legend. The cyan square marks the resize corner that HandleMouse checks.
    /// </summary>
    void DrawControls(float top)
    {
        float left=window.x+7,width=(window.width-14)/2;
        if (FlatButton(new Rect(left,top,width,23),Lang.Reset)){pan=Vector2.zero;zoom.Value=5f;}
        // Switching follow resets the pan, so the new centring mode starts without the old offset.
        if (FlatButton(new Rect(left+width,top,width,23),Lang.Follow(follow.Value,rotateWithView.Value&&PlayerController.instance),follow.Value)){follow.Value=!follow.Value;pan=Vector2.zero;}
        if (FlatButton(new Rect(left,top+26,width*2,23),Lang.SaveExit(editKey.Value),true)) StopEditing();
        if (hintsOn.Value) ShadowText(new Rect(left,top+51,window.width-25,19),Lang.EditHint,Color.white,small);
        Fill(new Rect(window.xMax-14,window.yMax-14,10,10),Color.cyan);
    }

    /// <summary>
    /// Left-button presses in the bottom-right 22-pixel square resize the window. Other left
    /// presses above the map's bottom edge move it, so clicks on the controls strip fall through to
    /// the buttons. Right presses inside the map pan it.
    /// </summary>
    void HandleMouse()
    {
        if (!editing) return;
        var current=Event.current; var mouse=current.mousePosition;
        if (current.type==EventType.MouseDown && window.Contains(mouse))
        {
            if (current.button==0)
            {
                resizing=new Rect(window.xMax-22,window.yMax-22,22,22).Contains(mouse);
                dragging=!resizing && mouse.y<=currentMapRect.yMax;
            }
            if (current.button==1 && currentMapRect.Contains(mouse)) panning=true;
            if (dragging||resizing||panning) { lastMouse=mouse; current.Use(); }
        }
        if (current.type==EventType.MouseDrag)
        {
            if (dragging||resizing||panning)
            {
                var delta=mouse-lastMouse; lastMouse=mouse;
                // Resizing follows only the horizontal mouse movement, within the same 240 to 900
                // range as the config entry.
                if (resizing) size.Value=Mathf.Clamp(size.Value+delta.x,240f,900f);
                else if (panning) pan+=new Vector2(-delta.x,delta.y)/zoom.Value;
                else
                {
                    // Turns the moved window position back into a fraction of the free screen
                    // space, the inverse of the layout in Draw. Max(1, …) avoids dividing by zero
                    // when the window fills the screen.
                    x.Value=Mathf.Clamp01((window.x+delta.x)/Mathf.Max(1,Screen.width-window.width));
                    y.Value=Mathf.Clamp01((window.y+delta.y)/Mathf.Max(1,Screen.height-window.height));
                }
                current.Use();
            }
        }
        if (current.type==EventType.MouseUp)
        { if (dragging||resizing||panning) { dragging=resizing=panning=false; Config.Save(); current.Use(); } }
        // Each wheel step scales zoom by 1.12 within 0.5 to 30, anywhere over the window.
        if (current.type==EventType.ScrollWheel && window.Contains(mouse))
        { zoom.Value=Mathf.Clamp(zoom.Value*Mathf.Pow(1.12f,-current.delta.y),.5f,30f); current.Use(); }
    }
    /// <summary>
    /// Uses the projection from the minimap renderer's most recent Render call, so it matches the
    /// drawn texture rather than the current frame's centre.
    /// </summary>
    Vector2 Project(Vector3 p,Vector2 center,Vector2 origin)
        => vanilla.Project(p);

    /// <summary>
    /// Skips markers on other floors. The asymmetric culling bounds keep a marker up to 180 pixels
    /// left of the map, so its label, drawn up to about 180 pixels to the right, can still show.
    /// </summary>
    void Marker(Vector3 position,string symbol,string label,Color color,int floor,Vector2 center,Vector2 origin)
    {
        if (Event.current.type!=EventType.Repaint || Floor(position.y)!=floor) return;
        var pt=Project(position,center,origin);
        if (pt.x<-180||pt.y<-24||pt.x>currentMapRect.width+12||pt.y>currentMapRect.height+24) return;
        var previous=GUI.color; GUI.color=color;
        DrawIcon(pt,symbol,color,0f);
        if (label.Length>0) ShadowText(new Rect(pt.x+9,pt.y-8,170,20),label,color,small);
        GUI.color=previous;
    }

    void DrawMarkerLabel(Vector2 point,string label,Color color)
    {
        var previous = GUI.color; GUI.color = color;
        GUI.color = previous;
        ShadowText(new Rect(point.x + 9, point.y - 8, 170, 20), label, color, small);
    }

    /// <summary>
    /// Icon textures are created on first use and recreated if destroyed. A box is drawn as four
    /// 1.5-pixel edges of a 10-pixel square. Dots are 7 pixels and arrows 17 pixels, with arrows
    /// rotated about their centre.
    /// </summary>
    void DrawIcon(Vector2 point,string shape,Color color,float angle)
    {
        if (Event.current.type!=EventType.Repaint) return;
        if (!dotTexture) dotTexture=MakeIcon(false);
        if (!arrowTexture) arrowTexture=MakeIcon(true);
        if (shape=="box")
        {
            var half=5f;
            Fill(new Rect(point.x-half,point.y-half,10f,1.5f),color);
            Fill(new Rect(point.x-half,point.y+half-1.5f,10f,1.5f),color);
            Fill(new Rect(point.x-half,point.y-half,1.5f,10f),color);
            Fill(new Rect(point.x+half-1.5f,point.y-half,1.5f,10f),color);
            return;
        }
        var previous=GUI.color; var matrix=GUI.matrix; GUI.color=color;
        try
        {
            float size=shape=="arrow"?17:7;
            // The GUI matrix is saved before the rotation and restored in finally, so a failing
            // draw cannot leave later GUI output rotated.
            if (shape=="arrow") GUIUtility.RotateAroundPivot(angle,point);
            GUI.DrawTexture(new Rect(point.x-size/2,point.y-size/2,size,size),
                shape=="arrow"?arrowTexture:dotTexture,ScaleMode.StretchToFill,true);
        }
        finally { GUI.matrix=matrix; GUI.color=previous; }
    }

    /// <summary>
    /// Builds a 32 by 32 white texture whose alpha holds the shape, so GUI.color can tint it. Pixel
    /// centres map to -1..1. The dot is a disc of radius √0.88 ≈ 0.94. The arrow narrows to its tip
    /// at the high-row end and has a notch cut into the centre of its wide end.
    /// </summary>
    static Texture2D MakeIcon(bool arrow)
    {
        var pixels=new Color32[32*32];
        for(var y=0;y<32;y++) for(var x=0;x<32;x++)
        {
            var nx=(x+.5f-16)/16; var ny=(y+.5f-16)/16;
            bool solid;
            if(arrow) solid=ny>=-.72f && ny<=.95f && Mathf.Abs(nx)<=(.95f-ny)*.48f && (ny>-.3f||Mathf.Abs(nx)>-ny*.25f);
            else solid=nx*nx+ny*ny<=.88f;
            pixels[y*32+x]=new Color32(255,255,255,(byte)(solid?255:0));
        }
        var result=new Texture2D(32,32,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
        result.SetPixels32(pixels); result.Apply(false,true); return result;
    }

    /// <summary>
    /// Draws a walking route and an edge-clamped marker for one navigation target. The start is the
    /// avatar's last nav-mesh position. If that is near the origin or more than 20 units (400
    /// squared) from the player, a nav-mesh sample within 5 units of the player is used instead.
    /// </summary>
    void NavigationMarker(MapExtras.MarkerData target,Vector3 local,int floor,Vector2 center,Vector2 origin,Rect viewport)
    {
        var targetFloor=Floor(target.Position.y)-floor;
        var start=PlayerController.instance && PlayerController.instance.playerAvatarScript
            ? PlayerController.instance.playerAvatarScript.LastNavmeshPosition : local;
        if (start.sqrMagnitude<.01f || (start-local).sqrMagnitude>400f)
            start=NavMesh.SamplePosition(local,out var startHit,5f,NavMesh.AllAreas) ? startHit.position : local;
        // The path is recalculated when the start or the target moves more than 1 unit, or every
        // 0.3 seconds.
        if ((start-lastPathStart).sqrMagnitude>1f || (target.Position-lastDestination).sqrMagnitude>1f || Time.unscaledTime>=nextPath)
        {
            nextPath=Time.unscaledTime+.3f;
            lastPathStart=start; lastDestination=target.Position;
            var destination=target.Position;
            if (NavMesh.SamplePosition(destination,out var hit,4f,NavMesh.AllAreas)) destination=hit.position;
            route=NavMesh.CalculatePath(start,destination,NavMesh.AllAreas,navigationPath)
                && navigationPath.corners.Length>1 ? navigationPath.corners : Array.Empty<Vector3>();
            // A route whose first corner is more than 3 units from the start is dropped rather
            // than drawn.
            if (route.Length!=0 && (route[0]-start).sqrMagnitude>9f) route=Array.Empty<Vector3>();
        }
        DrawRouteDots(route,floor,center,origin);
        var point=Project(target.Position,center,origin);
        var margin=15f;
        var visibleCenter=new Vector2(viewport.width/2,viewport.height/2);
        var offset=point-visibleCenter;
        var usableHalfWidth=Mathf.Max(1,visibleCenter.x-margin);
        var usableHalfHeight=Mathf.Max(1,visibleCenter.y-margin);
        // The target is clamped to the viewport inset by 15 pixels by scaling its offset from the
        // centre. For a 360 by 300 viewport, the usable half-sizes are 165 and 135, so an offset
        // of (330, 0) gives 2 and is pulled in to (165, 0).
        var greatestAxis=Mathf.Max(Mathf.Abs(offset.x)/usableHalfWidth,Mathf.Abs(offset.y)/usableHalfHeight);
        var outside=greatestAxis>1f;
        if (greatestAxis>1f)
            point=visibleCenter+offset/greatestAxis;
        var color=target.Color;
        // Targets on another floor are drawn at 55% alpha, and their label adds an up or down
        // arrow with the floor difference.
        if (targetFloor!=0) color.a=.55f;
        var previous=GUI.color; GUI.color=color;
        GUI.Label(new Rect(point.x-7,point.y-10,24,22),target.Symbol,text);
        GUI.color=previous;
        var distance=Mathf.RoundToInt(Vector3.Distance(local,target.Position));
        var elevation=targetFloor==0?"":(targetFloor>0?" ↑":" ↓")+Mathf.Abs(targetFloor);
        var label=(namesOn.Value?target.Label+" ":"")+distance+"m"+elevation;
        var labelX=Mathf.Clamp(point.x+10,2f,Mathf.Max(2f,viewport.width-150));
        var labelY=Mathf.Clamp(point.y-9,2f,Mathf.Max(2f,viewport.height-22));
        ShadowText(new Rect(labelX,labelY,150,22),label,target.Color,small);
        GUI.color=previous;
        // When the target was clamped, a small chevron at the edge points outward toward it.
        if (outside && offset.sqrMagnitude>.01f)
        {
            var direction=offset.normalized;
            var side=new Vector2(-direction.y,direction.x);
            Line(point-direction*12,point,target.Color,2);
            Line(point,point-direction*6+side*4,target.Color,2);
            Line(point,point-direction*6-side*4,target.Color,2);
        }
    }

    /// <summary>
    /// Walks the route from its last corner back to its first, placing a dot every 1.4 units. The
    /// leftover spacing carries across corners through the offset subtraction, so the spacing stays
    /// even. The starting offset grows by 2.4 units per second modulo 1.4, so the dots appear to
    /// move from the destination toward the player.
    /// </summary>
    void DrawRouteDots(Vector3[] path,int floor,Vector2 center,Vector2 origin)
    {
        if (path==null || path.Length<2) return;
        var offset=Time.unscaledTime*2.4f%1.4f;
        for (var segment=path.Length-1;segment>0;segment--)
        {
            var end=path[segment];
            var start=path[segment-1];
            var length=Vector3.Distance(end,start);
            if (length<.01f) continue;
            for (;offset<length;offset+=1.4f)
            {
                var point=Vector3.Lerp(end,start,offset/length);
                // Dots on the current floor are white and 5 pixels. Dots off the floor are faint
                // and 4 pixels.
                var current=Floor(point.y)==floor;
                DrawDot(Project(point,center,origin),current?Color.white:new Color(1,1,1,.22f),current?5f:4f);
            }
            offset-=length;
        }
    }

    void DrawDot(Vector2 point,Color color,float size)
    {
        if (Event.current.type!=EventType.Repaint) return;
        if (!dotTexture) dotTexture=MakeIcon(false);
        var previous=GUI.color; GUI.color=color;
        GUI.DrawTexture(new Rect(point.x-size*.5f,point.y-size*.5f,size,size),dotTexture);
        GUI.color=previous;
    }

    /// <summary>
    /// Tints the built-in white texture to fill a rectangle, then restores GUI.color.
    /// </summary>
    static void Fill(Rect r,Color c) {var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
    /// <summary>
    /// Draws a thick line as a rectangle of the segment's length, rotated about its start point.
    /// Segments shorter than about 0.03 pixels are skipped.
    /// </summary>
    static void Line(Vector2 a,Vector2 b,Color color,float thickness)
    {
        var direction=b-a; if (direction.sqrMagnitude<.001f) return;
        var matrix=GUI.matrix;
        try
        {
            GUIUtility.RotateAroundPivot(Mathf.Atan2(direction.y,direction.x)*Mathf.Rad2Deg,a);
            Fill(new Rect(a.x,a.y-thickness/2,direction.magnitude,thickness),color);
        }
        finally { GUI.matrix=matrix; }
    }
}
