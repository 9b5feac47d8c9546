/*
 * Chooses every map text and every config setting's section, name and description in English or
 * Chinese, and rebinds already-bound BepInEx config entries when the chosen language changes. Lang
 * holds the text getters and the table of rows, and each getter calls Pick, which reads Idx, so a
 * text is worked out again on every access. LangHost.Init must run first to bind the language
 * entry and gather the values the file holds under unbound keys. Bind then binds each setting under
 * the current language and restores a saved value, and Finish applies the texts once and drops the
 * gathered values. Tick polls for a language change, re-keys the entries by reflection, saves the
 * file and schedules a rebuild of the settings menu.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlwaysMap;

// Every text is picked in English or Chinese, following the game's locale unless overridden.
// A config row stores its section, name and description in both languages, so a
// user-entered value survives switching.
internal static class Lang
{
    /// <summary>
    /// Bound by LangHost.Init; while it is still null, Idx treats the setting as Auto.
    /// </summary>
    internal static ConfigEntry<string> Cur;

    // Auto/English/Chinese. "Auto" asks REPO and maps any *zh* locale to Chinese, English otherwise.
    internal static readonly string[] Options = { "Auto", "English", "中文" };

    /// <summary>
    /// Last result of the game locale check, 1 for Chinese and 0 otherwise, reused between checks.
    /// </summary>
    private static int _gameLanguage;
    /// <summary>
    /// Time of the last locale check; starting at -99 makes the first Auto read query the game at
    /// once.
    /// </summary>
    private static float _gameAt = -99f;

    /// <summary>
    /// Index into the two-entry arrays of every Row: 0 is English, 1 is Chinese. An explicit choice
    /// wins, and Auto falls through to the cached game locale.
    /// </summary>
    internal static int Idx
    {
        get
        {
            string v = Cur?.Value ?? "Auto";
            if (v == "English") return 0;
            if (v == "中文") return 1;
            // The locale is queried at most once per second of unscaled time, so a getter read
            // every frame does not ask the game each time; a change of the game's language shows
            // up within about a second.
            if (Time.unscaledTime - _gameAt >= 1f)
            {
                _gameAt = Time.unscaledTime;
                try
                {
                    // A null code counts as "en", and any code starting with "zh" in any letter
                    // case, such as "zh-CN", gives 1. If the game call throws, English is used
                    // until the next check.
                    string code = SemiFunc.LocaleGetCode() ?? "en";
                    _gameLanguage = code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                }
                catch { _gameLanguage = 0; }
            }
            return _gameLanguage;
        }
    }

    /// <summary>
    /// Every text getter goes through here, so each text follows a language switch at its next
    /// read, with no cache to clear.
    /// </summary>
    internal static string Pick(string en, string zh) => Idx == 1 ? zh : en;

    // -- Map text ------------------------------------------------------------

    internal static string Title(bool editing, KeyCode edit, KeyCode toggle) => editing
        ? Pick("MAP EDIT · drag / scroll to zoom", "地图编辑 · 拖动移动 / 滚轮缩放")
        : Pick("MAP · " + edit + " edit · " + toggle + " hide", "地图 · " + edit + " 编辑 · " + toggle + " 隐藏");
    internal static string You => Pick("YOU", "自己");
    /// <summary>
    /// Example: not rotating, floor 2 and zoom 2 give "N ↑ | Floor 2 | x2.0"; the zoom always shows
    /// one decimal.
    /// </summary>
    internal static string Position(int floor, float zoom, bool rotating)
        => (rotating ? Pick("Forward ↑ | Floor ", "前 ↑ | 楼层 ") : Pick("N ↑ | Floor ", "北 ↑ | 楼层 "))
            + floor + " | x" + zoom.ToString("0.0");
    internal static string Reset => Pick("Reset", "重置");
    /// <summary>
    /// forced takes precedence over on, so while forced the user's centring toggle is not reported.
    /// </summary>
    internal static string Follow(bool on, bool forced) => forced
        ? Pick("Centred on you (rotating)", "居中于自己（旋转中）")
        : on ? Pick("Centre on you: ON", "居中于自己：开") : Pick("Centre on you: OFF", "居中于自己：关");
    internal static string SaveExit(KeyCode edit) => Pick("Save / Exit ", "保存 / 退出 ") + edit;
    internal static string EditHint => Pick("LMB move · RMB pan · corner resize", "左键拖位置 · 右键平移 · 右下角改大小");
    internal static string FullTitle(KeyCode key)
        => Pick("FULL MAP · drag to pan · wheel to zoom · hold right mouse: waypoint · " + key + " / Esc close",
                "完整地图 · 左键拖动 · 滚轮缩放 · 长按右键标点 · " + key + " / Esc 关闭");
    /// <summary>
    /// Example: floor 3 with current 3 gives "Floor 3 (you)"; any other current gives just "Floor
    /// 3".
    /// </summary>
    internal static string FloorLabel(int floor, int current)
        => Pick("Floor ", "楼层 ") + floor + (floor == current ? Pick(" (you)", "（所在）") : "");
    internal static string FloorsTitle => Pick("Floors", "楼层");
    internal static string FloorHere => Pick("My floor", "回到本层");
    internal static string Close => Pick("Close", "关闭");
    internal static string Fit => Pick("Fit", "适应");

    // -- Marker kinds and filters ----------------------------------------------

    internal static string KindTeammate => Pick("Teammate", "队友");
    internal static string KindValuable => Pick("Valuable", "贵重物品");
    internal static string KindItem => Pick("Item", "道具");
    internal static string KindEnemy => Pick("Enemy", "怪物");
    internal static string KindCart => Pick("Cart", "推车");
    internal static string KindWaypoint => Pick("Waypoints", "标点");
    internal static string LabelToggle => Pick("Label", "标签");

    // -- Selection, navigation and teleport ------------------------------------

    internal static string Teleport => Pick("Teleport (Enter)", "传送过去 (Enter)");
    internal static string NothingSelected => Pick(
        "Click a marker to select it. Right-click one to navigate. Hold right mouse to drop a waypoint.",
        "点击标记选中；右键标记导航；长按右键放置标点。");
    internal static string WaypointRemoved => Pick("Waypoint removed.", "已移除标点。");
    internal static string WaypointMine => Pick("Right-click to remove", "右键移除");
    internal static string Navigate => Pick("Navigate here", "导航到这里");
    internal static string NavStop => Pick("Stop navigation", "取消导航");
    internal static string NavStopped => Pick("Navigation cancelled.", "已取消导航。");
    internal static string NavStarted(string label) => Pick("Navigating to ", "正在导航到 ") + label;
    internal static string WorldNav(bool on) => Pick("Navigation in level: ", "关卡内导航：") + (on ? Pick("ON", "开") : Pick("OFF", "关"));
    internal static string ListWaypoints => Pick("Waypoints", "标点");
    internal static string Delete => Pick("Del", "删除");
    internal static string HideList => Pick("Hide", "收起");
    internal static string ShowList => Pick("Locate +", "快速定位 +");
    /// <summary>
    /// Only 0, 1 and 2 have names; any other value, negative ones included, reads as White.
    /// </summary>
    internal static string WaypointColorName(int color) => color switch
    {
        2 => Pick("Blue", "蓝色"),
        1 => Pick("Green", "绿色"),
        0 => Pick("Red", "红色"),
        _ => Pick("White", "白色"),
    };
    internal static string TeleportDisabled => Pick("Teleport is disabled in the config.", "配置中已关闭传送功能。");
    internal static string TeleportDead => Pick("Cannot teleport while dead or disabled.", "死亡或被禁用时无法传送。");
    internal static string TeleportGone => Pick("That target no longer exists.", "目标已不存在。");
    internal static string TeleportDone => Pick("Teleported.", "已传送。");
    internal static string FilterTitle => Pick("Show", "显示");
    internal static string KindPlace => Pick("Places", "地点");
    internal static string PlayerList => Pick("Players", "玩家列表");

    internal static string ListTitle => Pick("Locate", "快速定位");
    internal static string ListPlayers => Pick("Players", "玩家");
    internal static string ListPlaces => Pick("Places", "提交点 / 卡车");
    internal static string DeadTag => Pick("dead", "已死亡");
    internal static string YouTag => Pick("you", "自己");
    internal static string KindPlayer => Pick("Player", "玩家");
    internal static string KindPlaceItem => Pick("Place", "地点");
    /// <summary>
    /// Example: n = 5 gives "targets: 5".
    /// </summary>
    internal static string Count(int n) => Pick("targets: ", "目标：") + n;

    // -- Config rows ---------------------------------------------------------

    internal static Row Find(string id)
    {
        // Linear search over Rows only; the Language row is not in Rows, so Find("language")
        // throws like any unknown id.
        foreach (Row r in Rows) if (r.Id == id) return r;
        throw new ArgumentException("Unknown config row: " + id);
    }

    /// <summary>
    /// Keys of one setting: the single-language legacy section and key, plus a section, name and
    /// description for each language, indexed by Idx.
    /// </summary>
    internal sealed class Row
    {
        internal readonly string Id;
        internal readonly string LegacySection;
        internal readonly string LegacyKey;
        /// <summary>
        /// These are the shared arrays from the section fields below, so all rows of a section use
        /// the same two strings.
        /// </summary>
        internal readonly string[] Sections;
        internal readonly string[] Names;
        internal readonly string[] Descriptions;

        internal Row(string id, string legacySection, string legacyKey, string[] sections,
            string en, string zh, string enDesc, string zhDesc)
        {
            Id = id; LegacySection = legacySection; LegacyKey = legacyKey; Sections = sections;
            Names = new[] { en, zh }; Descriptions = new[] { enDesc, zhDesc };
        }

        /// <summary>
        /// True when the definition is this row's legacy key or its key in either language; Apply
        /// uses this to recognise leftover orphans of the row whichever language wrote them.
        /// </summary>
        internal bool Matches(ConfigDefinition definition)
        {
            if (definition.Section == LegacySection && definition.Key == LegacyKey) return true;
            for (int i = 0; i < 2; i++)
                if (definition.Section == Sections[i] && definition.Key == Names[i]) return true;
            return false;
        }
    }

    /// <summary>
    /// Each section keeps the same numeric prefix in both languages.
    /// </summary>
    private static readonly string[] General = { "1.General", "1.常规" };
    private static readonly string[] Keys = { "2.Keys", "2.按键" };
    private static readonly string[] Map = { "3.Map", "3.地图" };
    private static readonly string[] Markers = { "4.Markers", "4.标记" };
    private static readonly string[] Window = { "5.Window", "5.窗口" };

    /// <summary>
    /// Kept out of Rows because LangHost binds it separately in Init; its legacy pair equals its
    /// English section and name, so the English and legacy keys coincide.
    /// </summary>
    internal static readonly Row Language = new Row("language", "0.Language", "Language",
        new[] { "0.Language", "0.语言" },
        "Language", "语言",
        "Auto = follow the game language; unsupported languages use English. Choose English or 中文 to override.",
        "Auto = 跟随游戏语言；不支持的语言使用英文。选择 English 或 中文 可手动覆盖。");

    /// <summary>
    /// Row ids are what LangHost.Bind and Lang.Find look up; the legacy section and key are the names
    /// the file may still hold, read once at bind time and then removed from the orphans by Apply.
    /// </summary>
    internal static readonly Row[] Rows =
    {
        new Row("visible", "General", "Visible", General, "Show map", "显示地图", "Keep the map visible. Use the configured map toggle key to show or hide it.", "常驻显示地图；使用配置的地图开关按键显示或隐藏。"),
        new Row("toggle", "Keys", "Toggle", Keys, "Map toggle key", "地图开关按键", "Press to show or hide the map.", "按下以显示或隐藏地图。"),
        new Row("edit", "Keys", "Edit", Keys, "Map edit key", "地图编辑按键", "Enter or exit edit mode. Drag the map with the mouse while editing; Escape also exits.", "进入或退出编辑模式；编辑时可用鼠标拖动地图，Esc 也可退出。"),
        new Row("fullkey", "Keys", "FullMap", Keys, "Full map key", "完整地图按键", "Open or close the full-screen map. While open, camera and movement input are disabled.", "打开或关闭全屏完整地图；打开期间禁用视角和移动输入。"),
        new Row("teleport", "Map", "AllowTeleport", Map, "Allow teleport from full map", "允许地图传送",
            "Let the full map teleport you to a selected valuable, item, teammate or enemy. Other players see you move. Turn off for fair play.",
            "允许在完整地图中传送到选中的贵重物品、道具、队友或怪物；其他玩家会看到你瞬移。公平游戏请关闭。"),
        new Row("reveal", "Map", "RevealAllRooms", Map, "Reveal all rooms", "显示全部房间", "Show all rooms locally only. Does not change exploration progress or send RPCs.", "仅本机显示全部房间，不修改探索进度或发送 RPC。"),
        new Row("follow", "Map", "FollowPlayer", Map, "Follow player", "跟随自己", "Center on yourself. When disabled, center on the entire map instead.", "跟随自己；关闭后以全图中心定位。"),
        new Row("players", "Markers", "Players", Markers, "Show players", "显示玩家", "Show teammates as blue dots. Your own purple arrow has a separate switch.", "以蓝色小点显示队友；自己的紫色箭头由单独开关控制。"),
        new Row("self", "Markers", "Self", Markers, "Show own arrow", "显示自己箭头", "Show yourself as a purple directional arrow.", "以紫色方向箭头显示自己。"),
        new Row("rotatedir", "Map", "InvertRotation", Map, "Invert rotation direction", "旋转方向反向", "Flip this if the rotating map turns the opposite way to your view.", "如果旋转地图的转动方向和你的视角相反，打开这个即可翻转。"),
        new Row("rotate", "Map", "RotateWithView", Map, "Rotate map with view", "地图随视角旋转",
            "On (default): the minimap turns with the direction you are facing and always stays centred on you, like most games - up is always in front of you. Off: it stays fixed north-up and the centring toggle applies. The full-screen overview is always north-up.",
            "开启（默认）：小地图跟随你的朝向旋转，并始终居中在自己身上，上方永远是你要去的方向，和其他游戏一样。关闭：固定北向，此时“居中于自己”开关才生效。全屏总览图始终北向。"),
        new Row("carts", "Markers", "Carts", Markers, "Show carts", "显示推车", "Show carts as blue square outlines, independently of weapons/items.", "以蓝色小方框显示推车，与武器道具开关独立。"),
        new Row("enemies", "Markers", "Enemies", Markers, "Show enemies", "显示怪物", "Show enemies that are currently spawned and alive.", "显示当前已生成且活着的怪物。"),
        new Row("valuables", "Markers", "Valuables", Markers, "Show valuables", "显示贵重物品", "Show valuables not yet committed to extraction, including undiscovered items.", "显示未结算的贵重物品，包含未发现物品。"),
        new Row("label_players", "Markers", "LabelPlayers", Markers, "Label: teammates", "标签：队友", "Show teammate names next to their dots, on the minimap and the full map. Shares the switch on the full map's right panel.", "在小地图和大地图上显示队友名字；与大地图右侧面板的开关同步。"),
        new Row("label_valuables", "Markers", "LabelValuables", Markers, "Label: valuables", "标签：贵重物品", "Show the price next to each valuable, on the minimap and the full map. Off by default.", "在小地图和大地图上显示贵重物品的价格；默认关闭。"),
        new Row("label_items", "Markers", "LabelItems", Markers, "Label: items", "标签：道具", "Show the name next to each weapon, item and cart, on the minimap and the full map. Off by default.", "在小地图和大地图上显示武器、道具和推车的名字；默认关闭。"),
        new Row("label_enemies", "Markers", "LabelEnemies", Markers, "Label: enemies", "标签：怪物", "Show the name next to each enemy, on the minimap and the full map. Off by default.", "在小地图和大地图上显示怪物的名字；默认关闭。"),
        new Row("label_places", "Markers", "LabelPlaces", Markers, "Label: places", "标签：地点", "Show the name of extraction points and the truck, including the navigation target on the minimap.", "显示提交点和卡车的名字，也包括小地图上的导航目标。"),
        new Row("label_waypoints", "Markers", "LabelWaypoints", Markers, "Label: waypoints", "标签：标点", "Show who placed each waypoint, on the minimap and the full map.", "在小地图和大地图上显示每个标点是谁放的。"),
        new Row("places", "Markers", "Places", Markers, "Show places", "显示地点", "Show extraction points and the truck as dots on the full map. The minimap only shows the one you are navigating to.", "在大地图上以小点显示提交点和卡车；小地图只显示正在导航的那个。"),
        new Row("waypoints", "Markers", "Waypoints", Markers, "Show waypoints", "显示标点", "Show shared waypoints as dots on the minimap and the full map.", "在小地图和大地图上以小点显示共享标点。"),
        new Row("minvalue", "Markers", "MinimumValue", Markers, "Minimum item value", "物品最低价值", "Minimum current value of valuables to display.", "显示贵重物品的最低当前价值。"),
        new Row("x", "Window", "X", Window, "Horizontal position", "横向位置", "Horizontal position as a fraction of the available screen space.", "横向位置占可用屏幕空间的比例。"),
        new Row("y", "Window", "Y", Window, "Vertical position", "纵向位置", "Vertical position as a fraction of the available screen space.", "纵向位置占可用屏幕空间的比例。"),
        new Row("size", "Window", "Size", Window, "Map size", "地图大小", "Map width in screen pixels. Drag the bottom-right corner in edit mode to resize.", "地图宽度（屏幕像素）；编辑时拖动右下角调整。"),
        new Row("zoom", "Map", "Zoom", Map, "Zoom", "缩放", "Pixels per world unit. Use the mouse wheel in edit mode to zoom.", "每世界单位的像素数；编辑时使用鼠标滚轮缩放。"),
        new Row("hints", "Window", "ShowHints", Window, "Show map hints", "显示地图提示", "Show the title, shortcut hints, compass and zoom text. Can be hidden independently of entity labels.", "显示标题、快捷键、方位与缩放文字；可关闭，不影响实体标签。"),
        new Row("items", "Markers", "Items", Markers, "Show weapons and items", "显示武器道具", "Show spawned weapons, equipment and consumables on this floor.", "显示本层已生成的武器、装备和消耗道具。"),
        new Row("navigation", "Markers", "Navigation", Markers, "Show vanilla navigation", "显示原版导航", "Follow the game's selected extraction target, then the truck after the final extraction. Current floor only.", "跟随原版选中的提取点，最终提交后指向卡车；仅本层显示。"),
        new Row("worldnav", "Markers", "WorldNavigationDots", Markers, "Navigation dots in the level", "关卡内显示导航点", "Also draw the navigation dots in the real level: white dots for the extraction point / truck, blue dots for your own navigation target. On by default. Local only.", "在实际关卡里也画出导航小点：提交点/卡车为白点，自己选的导航目标为蓝点；默认开启，仅本机可见。"),
        new Row("fps", "Map", "RefreshRate", Map, "Map refresh rate", "地图刷新频率", "Background map frames per second. Lower values reduce rendering/readback cost. Entity dots remain independent.", "底图每秒刷新次数；调低可减少渲染和读回开销，不限制实体小点更新。"),
        new Row("resolution", "Map", "Resolution", Map, "Map render resolution", "地图渲染分辨率", "Longest texture edge. 256 is the default; 128 reduces cost, 384/512 improves detail at higher cost.", "底图纹理最长边像素；默认256，128更省性能，384/512更清晰但开销较大。"),
    };
}

/// <summary>
/// Handles the BepInEx ConfigFile side: binding, restoring values saved under other keys, and
/// moving bound entries to new localized keys when the language changes.
/// </summary>
internal static class LangHost
{
    /// <summary>
    /// Set by Init; Apply does nothing until it is set.
    /// </summary>
    private static ConfigFile _config;
    /// <summary>
    /// Entries bound through Bind, keyed by row id; the language entry is held in Lang.Cur instead.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntryBase> Entries = new Dictionary<string, ConfigEntryBase>();
    /// <summary>
    /// Serialized values the file held under keys no entry was bound to, captured in Init and read
    /// by Bind until Finish clears them.
    /// </summary>
    private static readonly Dictionary<ConfigDefinition, string> Saved = new Dictionary<ConfigDefinition, string>();
    /// <summary>
    /// Language index the current keys were written for; it stays -1 until Init, which keeps Tick
    /// from applying before the language entry exists.
    /// </summary>
    private static int _applied = -1;
    /// <summary>
    /// Unscaled time at which Tick rebuilds the settings menu; -1 means no rebuild is pending.
    /// </summary>
    private static float _refreshAt = -1f;

    internal static void Init(ConfigFile config)
    {
        _config = config;
        // Values still in the file under legacy or other-language keys are read before binding.
        if (Get(config, "OrphanedEntries") is IDictionary orphans)
            foreach (DictionaryEntry orphan in orphans)
                if (orphan.Key is ConfigDefinition definition && orphan.Value is string saved)
                    Saved[definition] = saved;
        // The language entry is always bound under the English key, so the first read finds it
        // under that name; Apply then moves it to the current language's key.
        Lang.Cur = config.Bind("0.Language", "Language", "Auto",
            Description(Lang.Language, 0, new AcceptableValueList<string>(Lang.Options)));
        // Restores a value saved under the Chinese key when the file was last written in Chinese.
        // FindSaved looks up with Lang.Idx, which at this moment reads the value just bound.
        Restore(Lang.Cur, FindSaved(Lang.Language));
        // Recorded now so the first Tick does not count the starting language as a change.
        _applied = Lang.Idx;
        // An explicit change applies at once; a change that comes only from the game's locale
        // under Auto is caught by Tick instead.
        Lang.Cur.SettingChanged += (_, _) => Apply();
    }

    /// <summary>
    /// Must run after Init and before Finish, because it binds under the language current at call
    /// time and restores from the captured values that Finish clears. If it is called twice with
    /// one id, only the later entry stays in Entries.
    /// </summary>
    internal static ConfigEntry<T> Bind<T>(string id, T defaultValue, AcceptableValueBase range = null)
    {
        Lang.Row row = Lang.Find(id);
        int i = Lang.Idx;
        ConfigEntry<T> entry = _config.Bind(row.Sections[i], row.Names[i], defaultValue, Description(row, i, range));
        // Restoring after Bind lets a value found under the legacy or other-language key override
        // the default the new key was created with.
        Restore(entry, FindSaved(row));
        Entries[id] = entry;
        return entry;
    }

    private static ConfigDescription Description(Lang.Row row, int i, AcceptableValueBase range)
        => new ConfigDescription(row.Descriptions[i], range);

    /// <summary>
    /// Lookup order is the current language's key, then the legacy key, then the other language's
    /// key; it returns null when none was captured, which Restore ignores. Example: with Idx 0 and
    /// only "2.按键"/"地图开关按键" in the file, the third lookup supplies the value.
    /// </summary>
    private static string FindSaved(Lang.Row row)
    {
        if (Saved.TryGetValue(new ConfigDefinition(row.Sections[Lang.Idx], row.Names[Lang.Idx]), out string value)) return value;
        if (Saved.TryGetValue(new ConfigDefinition(row.LegacySection, row.LegacyKey), out value)) return value;
        return Saved.TryGetValue(new ConfigDefinition(row.Sections[1 - Lang.Idx], row.Names[1 - Lang.Idx]), out value) ? value : null;
    }

    private static void Restore(ConfigEntryBase entry, string value)
    {
        if (value == null) return;
        // A value that fails to parse is logged, and the entry keeps the value it already had.
        try { entry.SetSerializedValue(value); }
        catch (Exception e) { Plugin.Log.LogWarning("Could not restore " + entry.Definition + ": " + e.Message); }
    }

    /// <summary>
    /// Applies the current language to every entry bound so far, then drops the captured values;
    /// after this, Bind can no longer restore values from other keys.
    /// </summary>
    internal static void Finish()
    {
        Apply();
        Saved.Clear();
    }

    /// <summary>
    /// Meant to be polled. It catches language changes that raise no SettingChanged, such as the
    /// game's locale changing under Auto, and it fires a pending menu rebuild once its delay has
    /// passed.
    /// </summary>
    internal static void Tick()
    {
        if (_applied >= 0 && Lang.Idx != _applied) Apply();
        // _refreshAt is cleared before the rebuild, so the rebuild runs only once per Apply.
        if (_refreshAt >= 0f && Time.unscaledTime >= _refreshAt) { _refreshAt = -1f; RefreshMenu(); }
    }

    /// <summary>
    /// Re-keys every bound entry to the current language, drops orphans that belong to known rows,
    /// saves, and schedules a menu rebuild. Running it with no change writes the same keys again.
    /// </summary>
    private static void Apply()
    {
        if (_config == null) return;
        try
        {
            int i = Lang.Idx;
            IDictionary owned = Get(_config, "Entries") as IDictionary;
            // Without the file's own entry table nothing can be re-keyed, so this counts as a
            // failed switch.
            if (owned == null) throw new MissingMemberException("ConfigFile.Entries");

            // Rebinding a changed Definition in-place corrupts the shared dictionary's hash buckets:
            // entries become unreachable by lookup (later saves lose them) and enumeration throws
            // InvalidOperationException from the save path. Surgically remove exactly our bindings,
            // rewrite their definition ONLY while out of the dictionary, re-insert. Idempotent.
            List<ConfigEntryBase> all = new List<ConfigEntryBase>(Entries.Values) { Lang.Cur };
            // Both fields are looked up for every entry before the table is touched, so a missing
            // field throws here while the table is still intact.
            foreach (ConfigEntryBase entry in all)
            {
                Backing(entry, "Definition");
                Backing(entry, "Description");
            }
            // Removal uses each entry's current Definition, which is still the key the entry was
            // stored under.
            foreach (ConfigEntryBase entry in all) owned.Remove(entry.Definition);
            // Every id in Entries was already accepted by Lang.Find in Bind, so the row is found
            // here.
            foreach (KeyValuePair<string, ConfigEntryBase> pair in Entries) Localize(pair.Value, Lang.Find(pair.Key), i);
            Localize(Lang.Cur, Lang.Language, i);
            // The entries go back in under their new keys; assigning through the indexer replaces
            // rather than throws if a key is already present.
            foreach (ConfigEntryBase entry in all) owned[entry.Definition] = entry;

            // Orphans matching any known row, in either language or in legacy form, are dropped so
            // the save does not write old keys next to the new ones.
            if (Get(_config, "OrphanedEntries") is IDictionary orphans)
            {
                List<ConfigDefinition> remove = new List<ConfigDefinition>();
                foreach (DictionaryEntry entry in orphans)
                    if (entry.Key is ConfigDefinition d)
                    {
                        bool known = Lang.Language.Matches(d);
                        foreach (Lang.Row row in Lang.Rows) known |= row.Matches(d);
                        if (known) remove.Add(d);
                    }
                foreach (ConfigDefinition definition in remove) orphans.Remove(definition);
            }

            // Saving writes the file with the new section and key names.
            _config.Save();
            _applied = i;
            // The menu rebuild is delayed by 0.15 seconds of unscaled time and is run from Tick.
            _refreshAt = Time.unscaledTime + 0.15f;
            // Options is offset by one because index 0 is Auto: i = 0 logs English and i = 1 logs
            // 中文.
            Plugin.Log.LogInfo("Language -> " + Lang.Options[i + 1]);
        }
        catch (Exception e)
        {
            // Marking the current index as applied stops Tick from retrying a failing switch on
            // every call.
            _applied = Lang.Idx;
            Plugin.Log.LogWarning("Language/config text switch failed: " + e.Message);
        }
    }

    /// <summary>
    /// Writes the backing fields of Definition and Description directly. The accepted range and
    /// tags are carried over so only the texts change, and missing tags become an empty array.
    /// </summary>
    private static void Localize(ConfigEntryBase entry, Lang.Row row, int i)
    {
        Backing(entry, "Definition").SetValue(entry, new ConfigDefinition(row.Sections[i], row.Names[i]));
        Backing(entry, "Description").SetValue(entry,
            new ConfigDescription(row.Descriptions[i], entry.Description?.AcceptableValues, entry.Description?.Tags ?? new object[0]));
    }

    /// <summary>
    /// Reads a member by name from the object's type or any base type, trying a field, then an
    /// auto-property backing field, then a non-indexed property. It returns null when none exists,
    /// which callers treat as absent.
    /// </summary>
    private static object Get(object target, string name)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
                type.GetField("<" + name + ">k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) return field.GetValue(target);
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target);
        }
        return null;
    }

    /// <summary>
    /// Only the auto-property backing field is accepted. When no type in the chain has it, this
    /// throws, and Apply's catch turns that into a failed switch.
    /// </summary>
    private static FieldInfo Backing(object target, string name)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField("<" + name + ">k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) return field;
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }

    // Rebuilds an open REPOConfig menu so it shows the new texts; does nothing when it is absent or closed.
    private static void RefreshMenu()
    {
        try
        {
            // Both types are found by name at run time, so the settings menu stays optional and
            // nothing happens when either one is not loaded.
            Type api = FindType("MenuLib.MenuAPI"), menu = FindType("REPOConfig.ConfigMenu");
            if (api == null || menu == null) return;
            FieldInfo open = menu.GetField("hasPopupMenuOpened", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            object value = open?.GetValue(null);
            // A missing field or a value that is not a bool counts as closed.
            if (!(value is bool isOpen) || !isOpen) return;
            // Closing the added pages and then creating the menu again builds it from the renamed
            // entries; a method that is not found is skipped by the null-conditional call.
            api.GetMethod("CloseAllPagesAddedOnTop", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
            menu.GetMethod("CreateModMenu", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Menu refresh: " + e.Message); }
    }

    /// <summary>
    /// Returns the type with that full name from the first loaded assembly that has it, or null.
    /// </summary>
    private static Type FindType(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // The false argument makes a missing type return null instead of throwing.
            Type type = assembly.GetType(name, false);
            if (type != null) return type;
        }
        return null;
    }
}
