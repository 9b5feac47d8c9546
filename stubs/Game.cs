// Stand-in for the game's own classes (its Assembly-CSharp): only the fields, properties and methods the
// plug-in reads or calls, with singletons set in Awake as the game does. The host builds a level from them.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Imitates the game's classes as plain components whose singletons are set only in Awake, so each
/// static instance stays null until its object wakes. SemiFunc answers level questions by comparing
/// RunManager.levelCurrent with the four name constants; with no RunManager the level is null and
/// none of them match. The calls that disable input, aim, movement or the cursor only record a
/// deadline (Time.time plus the duration) or the current frame number, for the host to read.
/// LocalizedAsset looks up its text by locale code, letting LocaleOverride win over the argument
/// and returning a "No translation found" message when no text is found.
/// </summary>
public static class SemiFunc
{
    /// <summary>Whether a chat or other text field has focus (set by the host).</summary>
    public static bool TextInputActive;
    public static float CursorUnlockedUntil;
    public static int AimingDisabledFrame, MovementDisabledFrame;

    static string Level => RunManager.instance == null ? null : RunManager.instance.levelCurrent;
    public static bool MenuLevel() => Level == RunManager.MainMenu;
    public static bool RunIsLobby() => Level == RunManager.Lobby;
    public static bool RunIsArena() => Level == RunManager.Arena;
    public static bool RunIsShop() => Level == RunManager.Shop;
    public static bool NoTextInputsActive() => !TextInputActive;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static string LocaleGetCode() => LocalizationManager.instance == null ? null : LocalizationManager.instance.localeCode;
    public static void CursorUnlock(float time) => CursorUnlockedUntil = Time.time + time;
    public static void InputDisableAiming() => AimingDisabledFrame = Time.frameCount;
    public static void InputDisableMovement() => MovementDisabledFrame = Time.frameCount;
}

public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, Rotate, Map, Menu, Chat, Inventory1, Inventory2, Inventory3 }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disabledUntil;
    public List<InputKey> disabledExcept = new List<InputKey>();
    void Awake() => instance = this;
    public void DisableControlsExcept(float time, List<InputKey> except)
    {
        disabledUntil = Time.time + time;
        disabledExcept = except;
    }
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public const string MainMenu = "Main Menu", Lobby = "Lobby", Arena = "Arena", Shop = "Shop";
    public static RunManager instance;
    public int levelsCompleted;
    /// <summary>Name of the level being played.</summary>
    public string levelCurrent = "Level";
    void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}

public class PlayerDeathHead : MonoBehaviour { }

public class PlayerLocalCamera : MonoBehaviour
{
    public int teleports;
    public void Teleported() => teleports++;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal, deadSet, isDisabled;
    public string playerName;
    public Vector3 clientPosition, clientPositionCurrent, LastNavmeshPosition;
    public PlayerDeathHead playerDeathHead;
    public PlayerLocalCamera localCamera;
    public PhotonView photonView;
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool falling = true;
    public void ResetFalling() => falling = false;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public Vector3 Velocity, VelocityRelative;
    public PlayerCollisionController CollisionController;
    public float inputDisabledUntil, kinematicUntil;
    void Awake() => instance = this;
    public void InputDisable(float time) => inputDisabledUntil = Time.time + time;
    public void Kinematic(float time) => kinematicUntil = Time.time + time;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public List<MapLayer> Layers = new List<MapLayer>();
    /// <summary>Map units per world unit.</summary>
    public float Scale = 1f;
    public Transform OverLayerParent;
    public GameObject ActiveParent;
    public Dictionary<int, Vector3> LayerPositions = new Dictionary<int, Vector3>();
    void Awake() => Instance = this;
    public Vector3 GetLayerPosition(int layer) => LayerPositions.TryGetValue(layer, out Vector3 position) ? position : Vector3.zero;
}

public class MapLayer : MonoBehaviour
{
    public int layer;
}

/// <summary>A map piece; parent is the level object it stands for.</summary>
public class MapObject : MonoBehaviour
{
    public Transform parent;
}

public class MapModule : MonoBehaviour { }

public class DirtFinderMapDoorTarget : MonoBehaviour
{
    public Transform Target, HingeTransform;
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken, dead;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool isValuable, spawned = true, dead;
}

public class PhysGrabCart : MonoBehaviour { }

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool committedToExtraction, dollarValueSet;
    public float dollarValueCurrent;
}

public class Item : ScriptableObject
{
    public string itemName;
    public LocalizedAsset itemNameLocalized;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead, deadImpulse;
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;
    public Enemy Enemy;
    public string enemyName;
    public LocalizedAsset enemyNameLocalized;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    void Awake() => Instance = this;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Completed }
    public State currentState;
    public GameObject extractionArea;
    public bool StateIs(State state) => currentState == state;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public ExtractionPoint extractionPointCurrent;
    public bool allExtractionPointsCompleted;
    void Awake() => instance = this;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() => instance = this;
}

/// <summary>The game's languages: its locales by code and the code in use.</summary>
public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Dictionary<string, LocaleAsset> Locales = new Dictionary<string, LocaleAsset>();
    public string localeCode = "en";
    void Awake() => instance = this;
}

public class LocaleAsset : ScriptableObject
{
    public Locale LocaleReference;
}

/// <summary>A game text with its translations, looked up through its string reference.</summary>
public class LocalizedAsset : ScriptableObject
{
    LocalizedString stringReference = new LocalizedString();

    public string GetLocalizedString(Locale locale)
    {
        Locale chosen = stringReference.LocaleOverride ?? locale;
        return chosen != null && stringReference.Entries.TryGetValue(chosen.Code, out string text)
            ? text : "No translation found for '" + name + "' in " + chosen?.Code;
    }

    /// <summary>Stand-in only: adds the text for one locale code.</summary>
    public void SetText(string code, string text) => stringReference.Entries[code] = text;
}
