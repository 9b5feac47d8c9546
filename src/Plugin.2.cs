/*
 * Supplies English and Chinese text for the map's settings and on-screen labels, and keeps the
 * BepInEx config file's setting names and descriptions in the active language. Lang resolves a
 * language index, either from the stored preference or, in Auto mode, from the game's locale code,
 * and every text member picks its string through that index. LangHost.Init copies the values found
 * in the file and binds the language setting. Each LangHost.Bind then registers a setting under
 * the current language's name and restores a value saved under any of its known names, and Finish
 * renames everything and drops the copies. After that, Tick re-runs the rename through reflection
 * whenever the resolved language changes, saves the file and schedules a rebuild of an open config
 * menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AlwaysMap
{
    internal static class Lang
    {
        /// <summary>
        /// Index 0 is Auto, so English and 中文 sit one above language indexes 0 and 1; Apply relies
        /// on this offset when it logs.
        /// </summary>
        internal static readonly string[] Options = new[] { "Auto", "English", "中文" };
        /// <summary>
        /// Null until LangHost.Init binds it; Idx treats null as Auto.
        /// </summary>
        internal static ConfigEntry<string> Cur;
        /// <summary>
        /// Cached result of the last locale check: 0 for English, 1 for Chinese.
        /// </summary>
        private static int _gameLanguage;
        /// <summary>
        /// Unscaled time of the last locale check; starting at -99 makes the first Auto lookup
        /// query the game at once.
        /// </summary>
        private static float _gameAt = -99f;
        /// <summary>
        /// Section pairs are indexed by language, English at 0 and Chinese at 1, and several rows
        /// share the same array.
        /// </summary>
        private static readonly string[] General = new[] { "1.General", "1.常规" };
        private static readonly string[] Keys = new[] { "2.Keys", "2.按键" };
        private static readonly string[] Map = new[] { "3.Map", "3.地图" };
        private static readonly string[] Markers = new[] { "4.Markers", "4.标记" };
        private static readonly string[] Window = new[] { "5.Window", "5.窗口" };

        /// <summary>
        /// The language setting is bound by Init rather than Bind, so it is not in Rows and Find
        /// cannot return it; its legacy section and key equal its English names.
        /// </summary>
        internal static readonly Row Language = new Row("language", "0.Language", "Language", new[] { "0.Language", "0.语言" },
            "Language", "语言",
            "Auto = follow the game language; unsupported languages use English. Choose English or 中文 to override.",
            "Auto = 跟随游戏语言；不支持的语言使用英文。选择 English 或 中文 可手动覆盖。");

        /// <summary>
        /// Find scans these rows in order and returns the first Id match, so each Id must be
        /// distinct to be reachable.
        /// </summary>
        internal static readonly Row[] Rows =
        {
            new Row("visible", "General", "Visible", General, "Show map", "显示地图",
                "Keep the map visible. Use the configured map toggle key to show or hide it.",
                "常驻显示地图；使用配置的地图开关按键显示或隐藏。"),
            new Row("toggle", "Keys", "Toggle", Keys, "Map toggle key", "地图开关按键",
                "Press to show or hide the map.", "按下以显示或隐藏地图。"),
            new Row("edit", "Keys", "Edit", Keys, "Map edit key", "地图编辑按键",
                "Enter or exit edit mode. Drag the map with the mouse while editing; Escape also exits.",
                "进入或退出编辑模式；编辑时可用鼠标拖动地图，Esc 也可退出。"),
            new Row("fullkey", "Keys", "FullMap", Keys, "Full map key", "完整地图按键",
                "Open or close the full-screen map. While open, camera and movement input are disabled.",
                "打开或关闭全屏完整地图；打开期间禁用视角和移动输入。"),
            new Row("teleport", "Map", "AllowTeleport", Map, "Allow teleport from full map", "允许地图传送",
                "Let the full map teleport you to a selected valuable, item, teammate or enemy. Other players see you move. Turn off for fair play.",
                "允许在完整地图中传送到选中的贵重物品、道具、队友或怪物；其他玩家会看到你瞬移。公平游戏请关闭。"),
            new Row("reveal", "Map", "RevealAllRooms", Map, "Reveal all rooms", "显示全部房间",
                "Show all rooms locally only. Does not change exploration progress or send RPCs.",
                "仅本机显示全部房间，不修改探索进度或发送 RPC。"),
            new Row("follow", "Map", "FollowPlayer", Map, "Follow player", "跟随自己",
                "Center on yourself. When disabled, center on the entire map instead.",
                "跟随自己；关闭后以全图中心定位。"),
            new Row("players", "Markers", "Players", Markers, "Show players", "显示玩家",
                "Show teammates as blue dots. Your own purple arrow has a separate switch.",
                "以蓝色小点显示队友；自己的紫色箭头由单独开关控制。"),
            new Row("self", "Markers", "Self", Markers, "Show own arrow", "显示自己箭头",
                "Show yourself as a purple directional arrow.",
                "以紫色方向箭头显示自己。"),
            new Row("rotatedir", "Map", "InvertRotation", Map, "Invert rotation direction", "旋转方向反向",
                "Flip this if the rotating map turns the opposite way to your view.",
                "如果旋转地图的转动方向和你的视角相反，打开这个即可翻转。"),
            new Row("rotate", "Map", "RotateWithView", Map, "Rotate map with view", "地图随视角旋转",
                "On (default): the minimap turns with the direction you are facing and always stays centred on you, like most games - up is always in front of you. Off: it stays fixed north-up and the centring toggle applies. The full-screen overview is always north-up.",
                "开启（默认）：小地图跟随你的朝向旋转，并始终居中在自己身上，上方永远是你要去的方向，和其他游戏一样。关闭：固定北向，此时“居中于自己”开关才生效。全屏总览图始终北向。"),
            new Row("carts", "Markers", "Carts", Markers, "Show carts", "显示推车",
                "Show carts as blue square outlines, independently of weapons/items.",
                "以蓝色小方框显示推车，与武器道具开关独立。"),
            new Row("enemies", "Markers", "Enemies", Markers, "Show enemies", "显示怪物",
                "Show enemies that are currently spawned and alive.",
                "显示当前已生成且活着的怪物。"),
            new Row("valuables", "Markers", "Valuables", Markers, "Show valuables", "显示贵重物品",
                "Show valuables not yet committed to extraction, including undiscovered items.",
                "显示未结算的贵重物品，包含未发现物品。"),
            new Row("labels", "Markers", "Labels", Markers, "Show labels", "显示标签",
                "Show names and item values on the current floor only.",
                "显示本层名称与物品价值，不显示上下层。"),
            new Row("minvalue", "Markers", "MinimumValue", Markers, "Minimum item value", "物品最低价值",
                "Minimum current value of valuables to display.",
                "显示贵重物品的最低当前价值。"),
            new Row("x", "Window", "X", Window, "Horizontal position", "横向位置",
                "Horizontal position as a fraction of the available screen space.",
                "横向位置占可用屏幕空间的比例。"),
            new Row("y", "Window", "Y", Window, "Vertical position", "纵向位置",
                "Vertical position as a fraction of the available screen space.",
                "纵向位置占可用屏幕空间的比例。"),
            new Row("size", "Window", "Size", Window, "Map size", "地图大小",
                "Map width in screen pixels. Drag the bottom-right corner in edit mode to resize.",
                "地图宽度（屏幕像素）；编辑时拖动右下角调整。"),
            new Row("zoom", "Map", "Zoom", Map, "Zoom", "缩放",
                "Pixels per world unit. Use the mouse wheel in edit mode to zoom.",
                "每世界单位的像素数；编辑时使用鼠标滚轮缩放。"),
            new Row("hints", "Window", "ShowHints", Window, "Show map hints", "显示地图提示",
                "Show the title, shortcut hints, compass and zoom text. Can be hidden independently of entity labels.",
                "显示标题、快捷键、方位与缩放文字；可关闭，不影响实体标签。"),
            new Row("legend", "Window", "ShowLegend", Window, "Show marker legend", "显示标记图例",
                "Show the text legend below the map. Disable for a clean transparent map.",
                "显示地图下方的符号图例；关闭可获得干净的透明地图。"),
            new Row("items", "Markers", "Items", Markers, "Show weapons and items", "显示武器道具",
                "Show spawned weapons, equipment and consumables on this floor.",
                "显示本层已生成的武器、装备和消耗道具。"),
            new Row("navigation", "Markers", "Navigation", Markers, "Show vanilla navigation", "显示原版导航",
                "Follow the game's selected extraction target, then the truck after the final extraction. Current floor only.",
                "跟随原版选中的提取点，最终提交后指向卡车；仅本层显示。"),
            new Row("fps", "Map", "RefreshRate", Map, "Map refresh rate", "地图刷新频率",
                "Background map frames per second. Lower values reduce rendering/readback cost. Entity dots remain independent.",
                "底图每秒刷新次数；调低可减少渲染和读回开销，不限制实体小点更新。"),
            new Row("resolution", "Map", "Resolution", Map, "Map render resolution", "地图渲染分辨率",
                "Longest texture edge. 256 is the default; 128 reduces cost, 384/512 improves detail at higher cost.",
                "底图纹理最长边像素；默认256，128更省性能，384/512更清晰但开销较大。")
        };

        /// <summary>
        /// Identifies one setting under three naming schemes: a legacy section and key, plus an
        /// English and a Chinese section and name pair.
        /// </summary>
        internal sealed class Row
        {
            internal readonly string Id;
            internal readonly string LegacySection;
            internal readonly string LegacyKey;
            internal readonly string[] Sections;
            /// <summary>
            /// Index 0 is English and 1 is Chinese; the name also serves as the config key.
            /// </summary>
            internal readonly string[] Names;
            internal readonly string[] Descriptions;

            internal Row(string id, string legacySection, string legacyKey, string[] sections,
                string en, string zh, string enDesc, string zhDesc)
            {
                Id = id; LegacySection = legacySection; LegacyKey = legacyKey;
                Sections = sections; Names = new[] { en, zh }; Descriptions = new[] { enDesc, zhDesc };
            }

            /// <summary>
            /// True for the legacy pair or either language pair. For example, section "3.地图" with
            /// key "缩放" matches the zoom row, and so do "Map"/"Zoom" and "3.Map"/"Zoom".
            /// </summary>
            internal bool Matches(ConfigDefinition definition)
            {
                if (definition.Section == LegacySection && definition.Key == LegacyKey)
                    return true;
                for (int i = 0; i < 2; i++)
                    if (definition.Section == Sections[i] && definition.Key == Names[i])
                        return true;
                return false;
            }
        }

        /// <summary>
        /// An explicit English or 中文 choice returns at once. In Auto mode the game locale is
        /// queried at most once per second of unscaled time, and the cached answer is returned in
        /// between.
        /// </summary>
        internal static int Idx
        {
            get
            {
                string pref = Cur?.Value ?? "Auto";
                if (pref == "English") return 0;
                if (pref == "中文") return 1;
                if (Time.unscaledTime - _gameAt >= 1f)
                {
                    _gameAt = Time.unscaledTime;
                    try
                    {
                        // A null code counts as "en"; any code starting with "zh", in any case
                        // (such as "zh-TW"), yields 1, and every other code yields 0.
                        string code = SemiFunc.LocaleGetCode() ?? "en";
                        _gameLanguage = code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    }
                    catch
                    {
                        _gameLanguage = 0;
                    }
                }
                return _gameLanguage;
            }
        }

        /// <summary>
        /// Every localized string below goes through this method, so it follows Idx, including
        /// Auto-mode changes.
        /// </summary>
        internal static string Pick(string en, string zh) { return Idx == 1 ? zh : en; }
        internal static string Title(bool editing, KeyCode edit, KeyCode toggle)
        {
            // Key names come from KeyCode.ToString; with KeyCode.F and KeyCode.M this gives "MAP ·
            // F edit · M hide".
            return editing
                ? Pick("MAP EDIT · drag / scroll to zoom", "地图编辑 · 拖动移动 / 滚轮缩放")
                : Pick("MAP · " + edit + " edit · " + toggle + " hide", "地图 · " + edit + " 编辑 · " + toggle + " 隐藏");
        }
        internal static string You { get { return Pick("YOU", "自己"); } }
        internal static string Position(int floor, float zoom, bool rotating)
        {
            // With floor 2, zoom 2 and no rotation this builds "N ↑ | Floor 2 | x2.0"; the zoom
            // always shows one decimal.
            return (rotating ? Pick("Forward ↑ | Floor ", "前 ↑ | 楼层 ") : Pick("N ↑ | Floor ", "北 ↑ | 楼层 "))
                + floor + " | x" + zoom.ToString("0.0");
        }
        internal static string Legend { get { return Pick("Purple: you · Blue: ally/cart · Red: enemy · Yellow: value · White: gear", "紫：自己  蓝：队友/推车  红：怪物  黄：财物  白：道具"); } }
        internal static string Reset { get { return Pick("Reset", "重置"); } }
        /// <summary>
        /// When forced is true, it takes precedence and the on flag is ignored.
        /// </summary>
        internal static string Follow(bool on, bool forced) { return forced ? Pick("Centred on you (rotating)", "居中于自己（旋转中）") : (on ? Pick("Centre on you: ON", "居中于自己：开") : Pick("Centre on you: OFF", "居中于自己：关")); }
        internal static string SaveExit(KeyCode edit) { return Pick("Save / Exit ", "保存 / 退出 ") + edit; }
        internal static string EditHint { get { return Pick("LMB move · RMB pan · corner resize", "左键拖位置 · 右键平移 · 右下角改大小"); } }
        internal static string FullTitle(KeyCode key) { return Pick("FULL MAP · drag to pan · wheel to zoom · " + key + " / Esc close", "完整地图 · 左键拖动 · 滚轮缩放 · " + key + " / Esc 关闭"); }
        /// <summary>
        /// Floor 2 with current floor 2 gives "Floor 2 (you)"; floor 1 gives "Floor 1".
        /// </summary>
        internal static string FloorLabel(int floor, int current) { return Pick("Floor ", "楼层 ") + floor + (floor == current ? Pick(" (you)", "（所在）") : ""); }
        internal static string FloorUp { get { return Pick("Up ▲", "上层 ▲"); } }
        internal static string FloorDown { get { return Pick("Down ▼", "下层 ▼"); } }
        internal static string FloorHere { get { return Pick("My floor", "回到本层"); } }
        internal static string Close { get { return Pick("Close", "关闭"); } }
        internal static string Fit { get { return Pick("Fit", "适应"); } }
        internal static string KindTeammate { get { return Pick("Teammate", "队友"); } }
        internal static string KindValuable { get { return Pick("Valuable", "贵重物品"); } }
        internal static string KindItem { get { return Pick("Item", "道具"); } }
        internal static string KindEnemy { get { return Pick("Enemy", "怪物"); } }
        internal static string KindCart { get { return Pick("Cart", "推车"); } }
        internal static string Teleport { get { return Pick("Teleport (Enter)", "传送过去 (Enter)"); } }
        internal static string NothingSelected { get { return Pick("Click a marker to select it, then teleport.", "点击地图上的标记选中目标，再传送。"); } }
        internal static string TeleportDisabled { get { return Pick("Teleport is disabled in the config.", "配置中已关闭传送功能。"); } }
        internal static string TeleportDead { get { return Pick("Cannot teleport while dead or disabled.", "死亡或被禁用时无法传送。"); } }
        internal static string TeleportGone { get { return Pick("That target no longer exists.", "目标已不存在。"); } }
        internal static string TeleportDone { get { return Pick("Teleported.", "已传送。"); } }

        internal static string FilterTitle { get { return Pick("Show", "显示"); } }
        internal static string KindPlace { get { return Pick("Places", "地点"); } }
        internal static string PlayerList { get { return Pick("Players", "玩家列表"); } }

        internal static string ListTitle { get { return Pick("Locate", "快速定位"); } }
        internal static string ListPlayers { get { return Pick("Players", "玩家"); } }
        internal static string ListPlaces { get { return Pick("Places", "提交点 / 卡车"); } }
        internal static string DeadTag { get { return Pick("dead", "已死亡"); } }
        internal static string YouTag { get { return Pick("you", "自己"); } }
        internal static string KindPlayer { get { return Pick("Player", "玩家"); } }
        internal static string KindPlaceItem { get { return Pick("Place", "地点"); } }
        /// <summary>
        /// Count(3) gives "targets: 3".
        /// </summary>
        internal static string Count(int n) { return Pick("targets: ", "目标：") + n; }
        /// <summary>
        /// Throws for an unknown id, so a mistyped id in a Bind call fails at bind time instead of
        /// creating a stray setting.
        /// </summary>
        internal static Row Find(string id)
        {
            foreach (Row row in Rows)
                if (row.Id == id) return row;
            throw new ArgumentException("Unknown config row: " + id);
        }
    }

    internal static class LangHost
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Maps a row id to its bound entry; a second Bind with the same id replaces the first
        /// here, so only the last one is renamed by Apply.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> Entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Raw serialized strings keyed by the section and key found in the file; Init fills it and
        /// Finish empties it.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> Saved = new Dictionary<ConfigDefinition, string>();
        private static ConfigFile _config;
        /// <summary>
        /// The language index the config names currently use; -1 before Init keeps Tick from
        /// calling Apply.
        /// </summary>
        private static int _applied = -1;
        /// <summary>
        /// The unscaled time at which to rebuild the menu; -1 means no rebuild is pending.
        /// </summary>
        private static float _refreshAt = -1f;

        /// <summary>
        /// Must run before any Bind call. The orphaned entries hold values read from the file that no
        /// bound setting has claimed yet; copying them lets later binds under new names recover
        /// values saved under legacy or other-language names.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            _config = config;
            // Read by reflection; if the member cannot be found, the result is null and nothing is
            // saved.
            IDictionary orphans = GetMember(config, "OrphanedEntries") as IDictionary;
            if (orphans != null)
            {
                foreach (DictionaryEntry item in orphans)
                {
                    var definition = item.Key as ConfigDefinition;
                    if (definition == null) continue;
                    string value = item.Value as string;
                    // Only string values are kept.
                    if (value != null) Saved[definition] = value;
                }
            }
            // Always bound first under the English name, because its own value decides the
            // language and Idx cannot be trusted yet; Apply renames it later.
            Lang.Cur = config.Bind(Lang.Language.Sections[0], Lang.Language.Names[0], "Auto",
                Description(Lang.Language, 0, new AcceptableValueList<string>(Lang.Options)));
            // Restored before Idx is read, so a saved "中文" already applies to the binds that
            // follow.
            Restore(Lang.Cur, FindSaved(Lang.Language));
            // Records the current index so that Tick's change check compares against it.
            _applied = Lang.Idx;
            // A change made through the setting renames everything immediately instead of waiting
            // for Tick.
            Lang.Cur.SettingChanged += delegate
            {
                Apply();
            };
        }

        internal static ConfigEntry<T> Bind<T>(string id, T defaultValue, AcceptableValueBase range = null)
        {
            Lang.Row row = Lang.Find(id);
            int i = Lang.Idx;
            // Binds under the current language's names; with Chinese active, zoom is bound as
            // "3.地图"/"缩放" with the Chinese description.
            ConfigEntry<T> entry = _config.Bind(row.Sections[i], row.Names[i], defaultValue, Description(row, i, range));
            // A value found under any known name overrides the default; if none is found, the
            // entry keeps what Bind gave it.
            Restore(entry, FindSaved(row));
            Entries[id] = entry;
            return entry;
        }

        private static ConfigDescription Description(Lang.Row row, int i, AcceptableValueBase range)
        {
            return new ConfigDescription(row.Descriptions[i], range);
        }

        private static string FindSaved(Lang.Row row)
        {
            string value;
            // Lookup order is the current language's name, then the legacy name, then the other
            // language's name; null if none exists.
            if (Saved.TryGetValue(new ConfigDefinition(row.Sections[Lang.Idx], row.Names[Lang.Idx]), out value)) return value;
            if (Saved.TryGetValue(new ConfigDefinition(row.LegacySection, row.LegacyKey), out value)) return value;
            // Preserve a deliberate language-specific value if the player switches language profiles.
            return Saved.TryGetValue(new ConfigDefinition(row.Sections[1 - Lang.Idx], row.Names[1 - Lang.Idx]), out value) ? value : null;
        }

        private static void Restore(ConfigEntryBase entry, string value)
        {
            // Null means no saved value was found, so the entry is left unchanged.
            if (value == null) return;
            try
            {
                // The string is parsed according to the entry's type; if parsing fails, a warning
                // is logged and the entry keeps its current value.
                entry.SetSerializedValue(value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not restore " + entry.Definition + ": " + e.Message);
            }
        }

        /// <summary>
        /// Call after every Bind call. Saved is cleared here, so a later bind can no longer recover
        /// old-name values.
        /// </summary>
        internal static void Finish()
        {
            // Renames to the current language while Saved is still available, then drops the
            // copies.
            Apply();
            Saved.Clear();
        }

        internal static void Tick()
        {
            // Catches Auto-mode locale changes, which do not raise SettingChanged.
            if (_applied >= 0 && Lang.Idx != _applied) Apply();
            if (_refreshAt >= 0f && Time.unscaledTime >= _refreshAt)
            {
                // Cleared before the refresh runs, so each scheduled refresh happens only once.
                _refreshAt = -1f;
                RefreshMenu();
            }
        }

        private static void Apply()
        {
            // Does nothing before Init, because there is no config to rename.
            if (_config == null) return;
            try
            {
                int language = Lang.Idx;
                // The config's entry dictionary is keyed by definition, so renamed entries have to
                // be re-keyed by hand.
                IDictionary entries = GetMember(_config, "Entries") as IDictionary;
                if (entries == null) throw new MissingMemberException("ConfigFile.Entries");
                // The language setting is renamed together with the bound settings.
                var active = new List<ConfigEntryBase>(Entries.Values) { Lang.Cur };

                // Validate required backing fields before mutating any catalogue entry.
                foreach (ConfigEntryBase entry in active)
                {
                    RequireBacking(entry, "Definition");
                    RequireBacking(entry, "Description");
                }

                // Entries are removed under their old keys before Definition is overwritten, since
                // the old key could not be found afterwards; they are re-added under their new
                // keys further down.
                foreach (ConfigEntryBase entry in active) entries.Remove(entry.Definition);
                foreach (KeyValuePair<string, ConfigEntryBase> pair in Entries)
                    Localize(pair.Value, Lang.Find(pair.Key), language);
                Localize(Lang.Cur, Lang.Language, language);
                foreach (ConfigEntryBase entry in active) entries[entry.Definition] = entry;

                // File entries left under any known name are deleted, so Save does not write
                // old-language copies back beside the renamed ones.
                IDictionary orphans = GetMember(_config, "OrphanedEntries") as IDictionary;
                if (orphans != null)
                {
                    // Matches are collected first and removed afterwards, because removing from a
                    // dictionary while enumerating it throws.
                    var recovered = new List<ConfigDefinition>();
                    foreach (DictionaryEntry item in orphans)
                    {
                        var definition = item.Key as ConfigDefinition;
                        if (definition == null) continue;
                        // The check starts with the language row and then ORs in every other row.
                        bool known = Lang.Language.Matches(definition);
                        foreach (Lang.Row row in Lang.Rows) known |= row.Matches(definition);
                        if (known) recovered.Add(definition);
                    }
                    foreach (ConfigDefinition definition in recovered) orphans.Remove(definition);
                }
                // Writes the file with the new names and descriptions.
                _config.Save();
                _applied = language;
                // The menu rebuild is deferred by 0.15 seconds and carried out by Tick.
                _refreshAt = Time.unscaledTime + 0.15f;
                // Options[language + 1] skips "Auto"; language 1 logs "中文".
                Plugin.Log.LogInfo("Language -> " + Lang.Options[language + 1]);
            }
            catch (Exception e)
            {
                // Recording the current index on failure keeps Tick from retrying on every call
                // until the language changes again.
                _applied = Lang.Idx;
                Plugin.Log.LogWarning("Language/config text switch failed: " + e.Message);
            }
        }

        private static void Localize(ConfigEntryBase entry, Lang.Row row, int i)
        {
            // Definition and Description are get-only, so they are written through their
            // auto-property backing fields.
            RequireBacking(entry, "Definition").SetValue(entry, new ConfigDefinition(row.Sections[i], row.Names[i]));
            // The acceptable values and tags are carried over; null tags become an empty array.
            RequireBacking(entry, "Description").SetValue(entry,
                new ConfigDescription(row.Descriptions[i], entry.Description?.AcceptableValues, entry.Description?.Tags ?? new object[0]));
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, trying a field, then an
        /// auto-property backing field, then a non-indexed property; the first hit wins, and the
        /// result is null if nothing matches.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Flags) ?? type.GetField("<" + name + ">k__BackingField", Flags);
                if (field != null) return field.GetValue(target);
                PropertyInfo property = type.GetProperty(name, Flags);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target);
            }
            return null;
        }

        private static FieldInfo RequireBacking(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                // Only the auto-property backing field counts; a plain field or property with the
                // same name is not accepted.
                FieldInfo field = type.GetField("<" + name + ">k__BackingField", Flags);
                if (field != null) return field;
            }
            // Apply catches this exception and gives up the switch.
            throw new MissingFieldException(target.GetType().Name, name);
        }

        // Closes any pages opened on top and rebuilds the mod menu while its popup is open.
        private static void RefreshMenu()
        {
            try
            {
                // Both types are looked up by name, and the method returns quietly when either is
                // not loaded.
                Type api = FindType("MenuLib.MenuAPI");
                Type menu = FindType("REPOConfig.ConfigMenu");
                if (api == null || menu == null) return;
                FieldInfo open = menu.GetField("hasPopupMenuOpened", StaticFlags);
                // Continues only when the static flag exists and holds the bool value true.
                if (open == null || !((open.GetValue(null) as bool?) ?? false)) return;
                // Both methods are looked up with no parameters; if either is missing, the
                // null-conditional skips its call.
                api.GetMethod("CloseAllPagesAddedOnTop", StaticFlags, null, Type.EmptyTypes, null)?.Invoke(null, null);
                menu.GetMethod("CreateModMenu", StaticFlags, null, Type.EmptyTypes, null)?.Invoke(null, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Menu refresh: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the type from the first loaded assembly that defines this full name, or null if
        /// no assembly does.
        /// </summary>
        private static Type FindType(string name)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
