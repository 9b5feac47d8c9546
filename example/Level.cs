// The host example's small level of the stand-in game: two floors of rooms with box colliders and map
// meshes, the local player and a teammate in a Photon room, valuables, an enemy, an item, a cart, two
// extraction points and the truck spawn. Floor 0 stands at height 0, floor 1 four units up.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;

namespace AlwaysMap.Example;

/// <summary>
/// Builds the level and keeps references to its parts for the host. Build must run first, because
/// it creates the singletons and the Map that the instance helpers rely on.
/// </summary>
public sealed class Level
{
    /// <summary>
    /// Photon actor numbers of the local player and the teammate, matching the room players Build
    /// registers.
    /// </summary>
    public const int LocalActor = 1, TeammateActor = 2;
    public PlayerController Controller;
    public PlayerAvatar Player, Teammate;
    public Map Map;
    public ValuableObject Vase, Ring;
    public EnemyParent Enemy;
    public ItemAttributes Item;
    public PhysGrabCart Cart;
    public ExtractionPoint Current, Other;
    public TruckSafetySpawnPoint Truck;
    public Camera Camera;
    /// <summary>
    /// One MapLayer per floor index, created the first time Room meets that floor.
    /// </summary>
    public readonly Dictionary<int, MapLayer> Layers = new();

    /// <summary>
    /// The parent is set without keeping world position and the world position is set afterwards,
    /// so the given position is in world space whether or not there is a parent.
    /// </summary>
    static GameObject Make(string name, Vector3 position, Transform parent = null)
    {
        GameObject go = new(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go;
    }

    static T Add<T>(string name, Vector3 position) where T : Component => Make(name, position).AddComponent<T>();

    /// <summary>
    /// A flat width by depth rectangle in the XZ plane, centred on the origin at height 0.
    /// </summary>
    static Mesh Quad(float width, float depth) => new()
    {
        name = "Quad",
        vertices = new[] { new Vector3(-width / 2, 0, -depth / 2), new Vector3(width / 2, 0, -depth / 2), new Vector3(width / 2, 0, depth / 2), new Vector3(-width / 2, 0, depth / 2) },
        triangles = new[] { 0, 2, 1, 0, 3, 2 }
    };

    /// <summary>
    /// The asset holds a single translation; any other locale code finds no text.
    /// </summary>
    static LocalizedAsset Text(string name, string code, string text)
    {
        LocalizedAsset asset = new() { name = name };
        asset.SetText(code, text);
        return asset;
    }

    /// <summary>A room: a solid floor slab whose top is at the floor's height, and its map mesh on the floor's layer.</summary>
    public Transform Room(string name, int floor, Vector3 center, float width, float depth, bool module = false)
    {
        // The room's origin sits at floor times 4 units, and the one-unit slab centred half a unit
        // below puts its top exactly there, e.g. floor 1's slab spans heights 3 to 4.
        GameObject room = Make(name, new Vector3(center.x, floor * 4f, center.z));
        BoxCollider slab = room.AddComponent<BoxCollider>();
        slab.center = new Vector3(0f, -0.5f, 0f);
        slab.size = new Vector3(width, 1f, depth);
        // Map and its Scale must already be set, since the layer and mesh positions read both.
        if (!Layers.TryGetValue(floor, out MapLayer layer))
        {
            // The layer sits above the map by the scaled floor height: with Scale 0.5, floor 1 is
            // 4 × 0.5 = 2 units up.
            layer = Make("Layer" + floor, Map.transform.position + new Vector3(0f, floor * 4f * Map.Scale, 0f), Map.transform).AddComponent<MapLayer>();
            layer.layer = floor;
            Map.Layers.Add(layer);
            Layers[floor] = layer;
        }
        // The mesh is offset from its layer by the scaled room centre and is scaled itself, e.g.
        // the Loft at x 22 lands 11 units along and its 16 × 20 quad draws as 8 × 10.
        GameObject mesh = Make(name + " map", layer.transform.position + new Vector3(center.x, 0f, center.z) * Map.Scale, layer.transform);
        mesh.transform.localScale = Vector3.one * Map.Scale;
        mesh.AddComponent<MeshFilter>().sharedMesh = Quad(width, depth);
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.4f, 0.6f, 0.8f) };
        // Links the map piece back to the room it draws.
        mesh.AddComponent<MapObject>().parent = room.transform;
        if (module) mesh.AddComponent<MapModule>();
        return room.transform;
    }

    /// <summary>
    /// Adds the avatar to GameDirector.instance.PlayerList, so it can only run after Build has
    /// added the GameDirector.
    /// </summary>
    PlayerAvatar Avatar(string name, int actor, Vector3 position, bool local)
    {
        PlayerAvatar avatar = Add<PlayerAvatar>(name, position);
        avatar.isLocal = local;
        avatar.playerName = name;
        avatar.clientPositionCurrent = position;
        avatar.photonView = avatar.gameObject.AddComponent<Photon.Pun.PhotonView>();
        // Ties the avatar to its Photon actor number.
        avatar.photonView.OwnerActorNr = actor;
        avatar.playerDeathHead = Make(name + " head", position, avatar.transform).AddComponent<PlayerDeathHead>();
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    ValuableObject Valuable(string name, Vector3 position, float value)
    {
        ValuableObject valuable = Add<ValuableObject>(name, position);
        // Flagged as a valuable with its dollar value marked as set; the ItemAttributes name
        // matches the object name.
        valuable.physGrabObject = valuable.gameObject.AddComponent<PhysGrabObject>();
        valuable.physGrabObject.isValuable = true;
        valuable.gameObject.AddComponent<ItemAttributes>().itemName = name;
        valuable.dollarValueSet = true;
        valuable.dollarValueCurrent = value;
        return valuable;
    }

    /// <summary>
    /// Adds a 3 × 3 area quad as a child and registers the point with RoundDirector.instance, which
    /// Build must have created.
    /// </summary>
    ExtractionPoint Extraction(string name, Vector3 position, ExtractionPoint.State state)
    {
        ExtractionPoint point = Add<ExtractionPoint>(name, position);
        point.currentState = state;
        point.extractionArea = Make(name + " area", position, point.transform);
        point.extractionArea.AddComponent<MeshFilter>().sharedMesh = Quad(3f, 3f);
        point.extractionArea.AddComponent<MeshRenderer>();
        RoundDirector.instance.extractionPointList.Add(point.gameObject);
        return point;
    }

    public static Level Build()
    {
        Screen.SetResolution(1920, 1080, true);
        Level level = new();
        // The game singletons come first, because the helpers called later read
        // GameDirector.instance and RoundDirector.instance.
        GameObject game = Make("Game", Vector3.zero);
        game.AddComponent<RunManager>();
        game.AddComponent<GameDirector>();
        game.AddComponent<InputManager>();
        game.AddComponent<MenuManager>();
        game.AddComponent<RoundDirector>();
        LocalizationManager localization = game.AddComponent<LocalizationManager>();
        // Two locales, en-US and zh-CN, keyed by their codes.
        foreach (string code in new[] { "en-US", "zh-CN" })
            localization.Locales[code] = new LocaleAsset { name = code, LocaleReference = new Locale(code) };

        // The local client joins as actor 1, and actor 2 is added to the room's players so that
        // both avatars have matching room entries.
        PhotonNetwork.JoinRoom("level", LocalActor, "Alice");
        PhotonNetwork.CurrentRoom.Players[TeammateActor] = new Photon.Realtime.Player(TeammateActor, "Bob");

        // Scale is set before any Room call, since Room reads it to place layers and meshes.
        level.Map = Add<Map>("Map", new Vector3(1000f, 0f, 0f));
        level.Map.Scale = 0.5f;
        level.Room("Hall", 0, new Vector3(0f, 0f, 0f), 50f, 32f);
        level.Room("Storage", 0, new Vector3(-10f, 0f, -22f), 16f, 12f, module: true);
        // The Loft is the only floor-1 room, spanning x 14 to 30 and z -10 to 10 at height 4.
        level.Room("Loft", 1, new Vector3(22f, 0f, 0f), 16f, 20f);

        level.Controller = Add<PlayerController>("Player", Vector3.zero);
        level.Controller.rb = level.Controller.gameObject.AddComponent<Rigidbody>();
        level.Controller.CollisionController = level.Controller.gameObject.AddComponent<PlayerCollisionController>();
        level.Player = level.Avatar("Alice", LocalActor, Vector3.zero, true);
        level.Player.localCamera = level.Player.gameObject.AddComponent<PlayerLocalCamera>();
        level.Controller.playerAvatarScript = level.Player;
        // The camera is a child 1.6 units above the controller; the MainCamera tag lets
        // Camera.main find it.
        level.Camera = Make("Main Camera", new Vector3(0f, 1.6f, 0f), level.Controller.transform).AddComponent<Camera>();
        level.Camera.gameObject.tag = "MainCamera";
        level.Teammate = level.Avatar("Bob", TeammateActor, new Vector3(6f, 0f, 4f), false);

        level.Vase = level.Valuable("Vase", new Vector3(-8f, 0.3f, 6f), 250f);
        // At height 4.3 and x 20, z 2, the Ring lies inside the Loft on floor 1, while the Vase is
        // on floor 0.
        level.Ring = level.Valuable("Ring", new Vector3(20f, 4.3f, 2f), 40f);
        level.Enemy = Add<EnemyParent>("Head", Vector3.zero);
        level.Enemy.enemyName = "Head";
        level.Enemy.enemyNameLocalized = Text("Head name", "en-US", "Head");
        // The enemy itself is a child at (-12, 0, -8); its parent stays at the origin.
        level.Enemy.Enemy = Make("Head enemy", new Vector3(-12f, 0f, -8f), level.Enemy.transform).AddComponent<Enemy>();
        level.Enemy.Enemy.Health = level.Enemy.Enemy.gameObject.AddComponent<EnemyHealth>();
        level.Item = Add<ItemAttributes>("Grenade", new Vector3(8f, 0.2f, -6f));
        level.Item.gameObject.AddComponent<PhysGrabObject>();
        // The grenade has only a zh-CN text, so a lookup for en-US returns the no-translation
        // message.
        level.Item.item = new Item { name = "Item Grenade", itemName = "Grenade", itemNameLocalized = Text("Grenade name", "zh-CN", "手雷") };
        level.Cart = Add<PhysGrabCart>("Cart", new Vector3(-4f, 0.4f, -4f));
        level.Cart.gameObject.AddComponent<PhysGrabObject>();
        level.Cart.gameObject.AddComponent<ItemAttributes>().item = new Item { itemName = "C.A.R.T." };

        level.Current = level.Extraction("Extraction A", new Vector3(-18f, 0f, 10f), ExtractionPoint.State.Active);
        // Extraction B, which is idle, stands on the Loft at height 4; A is active and is set as
        // the current point below.
        level.Other = level.Extraction("Extraction B", new Vector3(26f, 4f, 6f), ExtractionPoint.State.Idle);
        RoundDirector.instance.extractionPointCurrent = level.Current;
        level.Truck = Add<TruckSafetySpawnPoint>("Truck spawn", new Vector3(0f, 0f, -12f));
        LevelGenerator generator = game.AddComponent<LevelGenerator>();
        // A path point inside a room volume flagged as truck, two units from the truck spawn; it
        // is registered with the generator before Generated is set.
        LevelPoint truckPoint = Add<LevelPoint>("Truck point", new Vector3(2f, 0f, -12f));
        truckPoint.Room = truckPoint.gameObject.AddComponent<RoomVolume>();
        truckPoint.Room.Truck = true;
        generator.LevelPathPoints.Add(truckPoint);
        generator.Generated = true;
        return level;
    }
}
