/*
 * Switches the plugin's settings and map text between English and Chinese. Lang works out the
 * active language index from the Language setting, or from the game locale when that setting is
 * Auto. It also holds one Row per setting, with a localized section, key and description plus a
 * legacy key. LangHost binds each entry under the current language's names and seeds it from
 * unclaimed values read at Init. When the index changes, it rewrites every bound entry's
 * definition and description through reflection, re-keys the config's entry dictionary and saves.
 * Init must come before any Bind, Finish after the last one, and Tick is polled to catch language
 * changes and rebuild an open config menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace AlwaysMap
{
    internal static class Lang
    {
        /// <summary>
        /// Null until LangHost.Init binds it; while null, Idx treats the choice as Auto.
        /// </summary>
        internal static ConfigEntry<string> Cur;

        /// <summary>
        /// Order matters: Apply logs Options[i + 1], so entry 0 is Auto and the next two line up
        /// with language indexes 0 and 1.
        /// </summary>
        internal static readonly string[] Options = { "Auto", "English", "中文" };
        private static int _gameLanguage;
        /// <summary>
        /// Starting far in the past makes the first Auto read poll the locale immediately.
        /// </summary>
        private static float _gameAt = -99f;

        /// <summary>
        /// 0 is English and 1 is Chinese; every Row array is indexed by this value. An explicit
        /// choice returns at once. Auto re-reads the game locale at most once per second of
        /// unscaled time and otherwise returns the cached result. Example: Auto with code "zh-TW"
        /// gives 1, and "fr" gives 0.
        /// </summary>
        internal static int Idx
        {
            get
            {
                string choice = Cur?.Value ?? "Auto";
                if (choice == "English") return 0;
                if (choice == "中文") return 1;
                if (Time.unscaledTime - _gameAt >= 1f)
                {
                    _gameAt = Time.unscaledTime;
                    try
                    {
                        string code = SemiFunc.LocaleGetCode() ?? "en";
                        _gameLanguage = code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    }
                    catch
                    {
                        // The timestamp was already advanced, so after a failed read English is
                        // used for at least a second before the next try.
                        _gameLanguage = 0;
                    }
                }
                return _gameLanguage;
            }
        }

        /// <summary>
        /// Re-evaluates Idx on every call, so under Auto the text follows a game language change
        /// within about a second.
        /// </summary>
        internal static string Pick(string en, string zh) => Idx == 1 ? zh : en;

        internal static string Title(bool editing, KeyCode edit, KeyCode toggle)
        {
            // Key names are inserted using the KeyCode enum's name, which is the same in both
            // languages.
            return editing
                ? Pick("MAP EDIT · drag / scroll to zoom", "地图编辑 · 拖动移动 / 滚轮缩放")
                : Pick("MAP · " + edit + " edit · " + toggle + " hide", "地图 · " + edit + " 编辑 · " + toggle + " 隐藏");
        }

        internal static string You => Pick("YOU", "自己");

        internal static string Position(int floor, float zoom)
        {
            // Example: floor 2, zoom 1.5 gives "N ↑ | Floor 2 | x1.5"; zoom is always shown with
            // one decimal place.
            return Pick("N ↑ | Floor ", "北 ↑ | 楼层 ") + floor + " | x" + zoom.ToString("0.0");
        }

        internal static string Legend => Pick(
            "Blue: you/ally/cart · Red: enemy · Yellow: value · White: gear",
            "蓝：自己/队友/推车  红：怪物  黄：财物  白：道具");

        internal static string Reset => Pick("Reset", "重置");

        internal static string Follow(bool on) => on ? Pick("Follow: ON", "跟随自己：开") : Pick("Follow: OFF", "跟随自己：关");

        internal static string SaveExit(KeyCode edit) => Pick("Save / Exit ", "保存 / 退出 ") + edit;

        internal static string EditHint => Pick(
            "LMB move · RMB pan · corner resize",
            "左键拖位置 · 右键平移 · 右下角改大小");

        /// <summary>
        /// Metadata for one setting. Id is the stable lookup key used by Find and LangHost.Bind.
        /// The legacy section and key identify the setting's single-language file key. Sections,
        /// Names and Descriptions each hold two elements, indexed by Lang.Idx.
        /// </summary>
        internal sealed class Row
        {
            internal readonly string Id;
            internal readonly string LegacySection;
            internal readonly string LegacyKey;
            internal readonly string[] Sections;
            internal readonly string[] Names;
            internal readonly string[] Descriptions;

            internal Row(string id, string legacySection, string legacyKey, string[] sections,
                string en, string zh, string enDesc, string zhDesc)
            {
                Id = id;
                LegacySection = legacySection;
                LegacyKey = legacyKey;
                Sections = sections;
                // Index 0 is English and 1 is Chinese, matching the order of the Sections pairs.
                Names = new[] { en, zh };
                Descriptions = new[] { enDesc, zhDesc };
            }

            /// <summary>
            /// True for the legacy definition or either localized one. This lets Apply recognize
            /// leftover file keys from any layout or language as belonging to this setting.
            /// </summary>
            internal bool Matches(ConfigDefinition definition)
            {
                if (definition.Section == LegacySection && definition.Key == LegacyKey) return true;
                for (int language = 0; language < 2; language++)
                    if (definition.Section == Sections[language] && definition.Key == Names[language]) return true;
                return false;
            }
        }

        /// <summary>
        /// Shared English/Chinese section pairs, indexed like Row.Sections.
        /// </summary>
        private static readonly string[] General = { "1.General", "1.常规" };
        private static readonly string[] Keys = { "2.Keys", "2.按键" };
        private static readonly string[] Map = { "3.Map", "3.地图" };
        private static readonly string[] Markers = { "4.Markers", "4.标记" };
        private static readonly string[] Window = { "5.Window", "5.窗口" };

        /// <summary>
        /// Kept out of Rows because Init binds it separately into Lang.Cur. Apply still checks it
        /// alongside Rows when pruning orphans.
        /// </summary>
        internal static readonly Row Language = new Row("language", "0.Language", "Language",
            new[] { "0.Language", "0.语言" }, "Language", "语言",
            "Auto = follow the game language; unsupported languages use English. Choose English or 中文 to override.",
            "Auto = 跟随游戏语言；不支持的语言使用英文。选择 English 或 中文 可手动覆盖。");

        /// <summary>
        /// Ids must be unique: Find returns the first match, and LangHost.Entries is keyed by Id.
        /// Where a setting appears in the file depends on its section pair, not on its position in
        /// this array.
        /// </summary>
        internal static readonly Row[] Rows = {
            new Row("visible", "General", "Visible", General, "Show map", "显示地图",
                "Keep the map visible. Use the configured map toggle key to show or hide it.",
                "常驻显示地图；使用配置的地图开关按键显示或隐藏。"),
            new Row("toggle", "Keys", "Toggle", Keys, "Map toggle key", "地图开关按键",
                "Press to show or hide the map.", "按下以显示或隐藏地图。"),
            new Row("edit", "Keys", "Edit", Keys, "Map edit key", "地图编辑按键",
                "Enter or exit edit mode. Drag the map with the mouse while editing; Escape also exits.",
                "进入或退出编辑模式；编辑时可用鼠标拖动地图，Esc 也可退出。"),
            new Row("reveal", "Map", "RevealAllRooms", Map, "Reveal all rooms", "显示全部房间",
                "Show all rooms locally only. Does not change exploration progress or send RPCs.",
                "仅本机显示全部房间，不修改探索进度或发送 RPC。"),
            new Row("follow", "Map", "FollowPlayer", Map, "Follow player", "跟随自己",
                "Center on yourself. When disabled, center on the entire map instead.",
                "跟随自己；关闭后以全图中心定位。"),
            new Row("players", "Markers", "Players", Markers, "Show players", "显示玩家",
                "Show teammates as blue dots. Your own arrow has a separate switch.",
                "以蓝色小点显示队友；自己箭头由单独开关控制。"),
            new Row("self", "Markers", "Self", Markers, "Show own arrow", "显示自己箭头",
                "Show yourself as a blue directional arrow.", "以蓝色方向箭头显示自己。"),
            new Row("carts", "Markers", "Carts", Markers, "Show carts", "显示推车",
                "Show carts as blue square outlines, independently of weapons/items.",
                "以蓝色小方框显示推车，与武器道具开关独立。"),
            new Row("enemies", "Markers", "Enemies", Markers, "Show enemies", "显示怪物",
                "Show enemies that are currently spawned and alive.", "显示当前已生成且活着的怪物。"),
            new Row("valuables", "Markers", "Valuables", Markers, "Show valuables", "显示贵重物品",
                "Show valuables not yet committed to extraction, including undiscovered items.",
                "显示未结算的贵重物品，包含未发现物品。"),
            new Row("labels", "Markers", "Labels", Markers, "Show labels", "显示标签",
                "Show names and item values on the current floor only.", "显示本层名称与物品价值，不显示上下层。"),
            new Row("minvalue", "Markers", "MinimumValue", Markers, "Minimum item value", "物品最低价值",
                "Minimum current value of valuables to display.", "显示贵重物品的最低当前价值。"),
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
        /// Linear scan. An unknown id throws, so a mistyped id in a Bind call fails at bind time
        /// instead of silently creating a stray entry.
        /// </summary>
        internal static Row Find(string id)
        {
            foreach (Row row in Rows) if (row.Id == id) return row;
            throw new ArgumentException("Unknown config row: " + id);
        }
    }

    internal static class LangHost
    {
        /// <summary>
        /// Set by Init; Apply does nothing while it is null.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// Entries bound through Bind, keyed by row Id. Lang.Cur is not stored here and is added
        /// separately wherever all entries are processed.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> Entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Values the file held at Init for keys no entry had claimed yet, keyed by their file
        /// definition.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> Saved = new Dictionary<ConfigDefinition, string>();
        /// <summary>
        /// -1 until Init records the first index, so Tick never applies before Init.
        /// </summary>
        private static int _applied = -1;
        /// <summary>
        /// Negative means no menu rebuild is pending; otherwise it holds the unscaled time at which
        /// to run one.
        /// </summary>
        private static float _refreshAt = -1f;

        internal static void Init(ConfigFile config)
        {
            _config = config;
            // Read through reflection. Values for keys no entry has bound yet, such as
            // other-language or legacy keys, would otherwise be unreachable.
            if (GetMember(config, "OrphanedEntries") is IDictionary orphans)
                foreach (DictionaryEntry orphan in orphans)
                    if (orphan.Key is ConfigDefinition definition && orphan.Value is string value)
                        Saved[definition] = value;

            // Bound first under the English names with a default of Auto. A saved value from any
            // known key then overrides that default, and a later Apply moves the entry to the
            // localized names.
            Lang.Cur = config.Bind(Lang.Language.Sections[0], Lang.Language.Names[0], "Auto",
                Description(Lang.Language, 0, new AcceptableValueList<string>(Lang.Options)));
            Restore(Lang.Cur, FindSaved(Lang.Language));
            // Records the starting index so Tick does not trigger a redundant Apply.
            _applied = Lang.Idx;
            // A menu or file change to the language applies immediately instead of waiting for
            // Tick.
            Lang.Cur.SettingChanged += (_, _) => Apply();
        }

        /// <summary>
        /// Binds under the current language's section and key, so a fresh key starts at the
        /// default. A saved value from the current, legacy or other-language key then replaces it,
        /// and the entry is recorded for later re-localization.
        /// </summary>
        internal static ConfigEntry<T> Bind<T>(string id, T defaultValue, AcceptableValueBase range = null)
        {
            Lang.Row row = Lang.Find(id);
            int language = Lang.Idx;
            ConfigEntry<T> entry = _config.Bind(row.Sections[language], row.Names[language],
                defaultValue, Description(row, language, range));
            Restore(entry, FindSaved(row));
            Entries[id] = entry;
            return entry;
        }

        private static ConfigDescription Description(Lang.Row row, int i, AcceptableValueBase range)
        {
            return new ConfigDescription(row.Descriptions[i], range);
        }

        /// <summary>
        /// Lookup order is current language, then legacy, then the other language. Example: with
        /// Idx 1, "zoom" tries ("3.地图", "缩放"), then ("Map", "Zoom"), then ("3.Map", "Zoom").
        /// </summary>
        private static string FindSaved(Lang.Row row)
        {
            Saved.TryGetValue(new ConfigDefinition(row.Sections[Lang.Idx], row.Names[Lang.Idx]), out string value);
            if (value != null) return value;
            Saved.TryGetValue(new ConfigDefinition(row.LegacySection, row.LegacyKey), out value);
            if (value != null) return value;
            Saved.TryGetValue(new ConfigDefinition(row.Sections[1 - Lang.Idx], row.Names[1 - Lang.Idx]), out value);
            return value;
        }

        private static void Restore(ConfigEntryBase entry, string value)
        {
            // A null value means no saved value was found, and the default from Bind stays.
            if (value == null) return;
            // A value that no longer parses, for example after a type change, is logged and the
            // default is kept rather than failing the bind.
            try { entry.SetSerializedValue(value); }
            catch (Exception error) { Plugin.Log.LogWarning("Could not restore " + entry.Definition + ": " + error.Message); }
        }

        /// <summary>
        /// Call once after every Bind. It moves all entries to the current language, prunes
        /// matching orphans and saves before the snapshot is discarded.
        /// </summary>
        internal static void Finish()
        {
            Apply();
            // Saved holds only what the file had at Init. After this, Bind restores nothing.
            Saved.Clear();
        }

        internal static void Tick()
        {
            // Only fires once Init has run and the index differs from the last applied one, which
            // covers Auto following a game locale change.
            if (_applied >= 0 && Lang.Idx != _applied) Apply();
            // Runs the menu rebuild that Apply scheduled once its short delay has passed.
            if (_refreshAt >= 0f && Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = -1f;
                RefreshMenu();
            }
        }

        /// <summary>
        /// Re-keys every bound entry under the current language and writes the file. Any exception
        /// is caught and logged, and the failed index is recorded so Tick does not retry every
        /// frame.
        /// </summary>
        private static void Apply()
        {
            if (_config == null) return;
            try
            {
                int i = Lang.Idx;
                // ConfigFile's entry dictionary is keyed by ConfigDefinition, so changing an
                // entry's definition also requires moving its key.
                if (!(GetMember(_config, "Entries") is IDictionary entries))
                    throw new MissingMemberException("ConfigFile.Entries");
                var refreshedEntries = new List<ConfigEntryBase>(Entries.Values) { Lang.Cur };
                foreach (ConfigEntryBase entry in refreshedEntries)
                {
                    // Both fields are checked before anything is removed. A missing field then
                    // throws while the dictionary is still intact.
                    RequireBacking(entry, "Definition");
                    RequireBacking(entry, "Description");
                }
                // Removal must use the old definitions, before Localize replaces them; afterwards
                // the old keys could no longer be found.
                foreach (ConfigEntryBase entry in refreshedEntries) entries.Remove(entry.Definition);
                foreach (var entry in Entries) Localize(entry.Value, Lang.Find(entry.Key), i);
                Localize(Lang.Cur, Lang.Language, i);
                foreach (ConfigEntryBase entry in refreshedEntries) entries[entry.Definition] = entry;
                // Any orphan matching a known row is dropped, so saving does not write back stale
                // copies under the other language or the legacy names.
                if (GetMember(_config, "OrphanedEntries") is IDictionary orphans)
                {
                    var stale = new List<ConfigDefinition>();
                    foreach (DictionaryEntry orphan in orphans)
                    {
                        if (orphan.Key is not ConfigDefinition d) continue;
                        bool matches = Lang.Language.Matches(d);
                        foreach (Lang.Row row in Lang.Rows) matches |= row.Matches(d);
                        if (matches) stale.Add(d);
                    }
                    foreach (ConfigDefinition definition in stale) orphans.Remove(definition);
                }
                _config.Save();
                _applied = i;
                // The open config menu is rebuilt a moment later, after the save, so it shows the
                // new names.
                _refreshAt = Time.unscaledTime + 0.15f;
                // The offset of one skips "Auto" in Options.
                Plugin.Log.LogInfo("Language -> " + Lang.Options[i + 1]);
            }
            catch (Exception error)
            {
                _applied = Lang.Idx;
                Plugin.Log.LogWarning("Language/config text switch failed: " + error.Message);
            }
        }

        /// <summary>
        /// Overwrites the auto-property backing fields directly. The new description keeps the
        /// entry's acceptable-value range and its tags, using an empty tag array when there are
        /// none.
        /// </summary>
        private static void Localize(ConfigEntryBase entry, Lang.Row row, int i)
        {
            FieldInfo definition = RequireBacking(entry, "Definition");
            definition.SetValue(entry, new ConfigDefinition(row.Sections[i], row.Names[i]));
            FieldInfo description = RequireBacking(entry, "Description");
            description.SetValue(entry, new ConfigDescription(row.Descriptions[i],
                entry.Description?.AcceptableValues, entry.Description?.Tags ?? Array.Empty<object>()));
        }

        /// <summary>
        /// Walks the type and its base types. It tries a field by that name, then an auto-property
        /// backing field, then a non-indexed property, and returns null if none is found.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                  ?? type.GetField("<" + name + ">k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target);

                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property.GetValue(target);
            }
            return null;
        }

        /// <summary>
        /// Accepts only a compiler-generated auto-property backing field. If none exists anywhere
        /// in the hierarchy, it throws, which Apply treats as a failed switch.
        /// </summary>
        private static FieldInfo RequireBacking(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo backing = type.GetField("<" + name + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (backing != null) return backing;
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>
        /// Does nothing unless both menu types are loaded and their popup flag reports an open
        /// menu. In that case it closes the pages added on top and recreates the mod menu. Missing
        /// methods are skipped, and errors are only logged.
        /// </summary>
        private static void RefreshMenu()
        {
            try
            {
                Type menuApi = FindType("MenuLib.MenuAPI");
                Type configMenu = FindType("REPOConfig.ConfigMenu");
                if (menuApi == null || configMenu == null) return;
                FieldInfo opened = configMenu.GetField("hasPopupMenuOpened", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (opened == null || opened.GetValue(null) is not bool isOpen || !isOpen) return;
                menuApi.GetMethod("CloseAllPagesAddedOnTop", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
                configMenu.GetMethod("CreateModMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Menu refresh: " + error.Message);
            }
        }

        private static Type FindType(string name)
        {
            // Searches every loaded assembly by full type name and returns the first match, or
            // null when neither optional menu assembly is loaded.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
