/*
 * Builds map markers for carts, loose items and the current navigation goal, and gives item and
 * enemy names in Chinese or English. Scan caches the scene's items and carts for one second, and
 * Carts and Items rescan when that time runs out or the active scene changes. Names come from the
 * game's localized assets through reflection. They are looked up under a chosen locale and cached
 * per locale and asset for one second, and that cache is cleared when the scene changes. When
 * localization yields nothing, the code falls back to the internal names and then to fixed generic
 * words.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlwaysMap;

internal static class MapExtras
{
    /// <summary>
    /// One cart found by Scan, with its physics component and its optional item attributes, stored
    /// together so Carts need not look them up every frame.
    /// </summary>
    private struct CartData
    {
        public PhysGrabCart Cart;
        public PhysGrabObject Physics;
        public ItemAttributes Attributes;
    }

    internal struct MarkerData
    {
        public Vector3 Position;
        public string Symbol;
        public string Label;
        public Color Color;
    }

    /// <summary>
    /// Scan results, replaced in full on each scan; nextScan is the unscaled time after which Carts
    /// and Items rescan, and scene is the handle the results belong to, starting at -1 before any
    /// scan.
    /// </summary>
    private static ItemAttributes[] items = Array.Empty<ItemAttributes>();
    private static CartData[] carts = Array.Empty<CartData>();
    private static float nextScan;
    private static int scene = -1;
    /// <summary>
    /// Outer key is the chosen locale and inner key is the asset, so the same asset can hold
    /// separate entries for Chinese and English at once.
    /// </summary>
    private static readonly Dictionary<LocaleAsset, Dictionary<LocalizedAsset, LocalizedResult>> localizedCache = new();
    private static readonly Color navigationColor = new(0.1f, 1f, 0.85f);
    private static readonly Color itemColor = Color.white;
    private static readonly Color cartColor = new(0.4f, 0.75f, 1f);

    /// <summary>
    /// Reflection handles resolved once when the class is first used; any of them may be null, in
    /// which case Localized or ResolveLocalized returns null and callers use fallback names.
    /// </summary>
    private static readonly MethodInfo localizedString = FindLocalizedStringMethod();
    private static readonly FieldInfo localeReference = typeof(LocaleAsset).GetField("LocaleReference");
    private static readonly FieldInfo stringReference = typeof(LocalizedAsset).GetField("stringReference",
        BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly Dictionary<Type, PropertyInfo> localeOverrideProperties = new();
    private static readonly string[] chineseLocales = new[] { "zh-Hans", "zh-CN", "zh-Hant", "zh-TW" };
    private static readonly string[] englishLocales = new[] { "en-US", "en-GB", "en" };
    /// <summary>
    /// Chinese names keyed by the enemy's internal name, matched without regard to case; EnemyName
    /// uses this table only when localization gives no usable Chinese text.
    /// </summary>
    private static readonly Dictionary<string, string> enemyChinese = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Animal"] = "畜生",
        ["Bang"] = "自爆骷髅",
        ["Beamer"] = "小丑",
        ["Birthday Boy"] = "寿星男孩",
        ["Bomb Thrower"] = "清道夫",
        ["Bowtie"] = "领结怪",
        ["Ceiling Eye"] = "天眼",
        ["Duck"] = "掠食系霸主",
        ["Elsa"] = "艾尔莎",
        ["Floater"] = "念力大师",
        ["Gnome"] = "侏儒",
        ["Head"] = "大头",
        ["Head Grabber"] = "掠头崽",
        ["Heart Hugger"] = "爱心抱抱狂",
        ["Hidden"] = "隐身怪",
        ["Hunter"] = "猎人",
        ["Oogly"] = "飞蝇",
        ["Robe"] = "长袍怪",
        ["Runner"] = "杀戮狂",
        ["Shadow"] = "织布老妇",
        ["Slow Mouth"] = "呕吐怪",
        ["Slow Walker"] = "重锤肉坦",
        ["Spinny"] = "赌徒",
        ["Thin Man"] = "暗影幼童",
        ["Tick"] = "蜱虫",
        ["Tricycle"] = "贝拉",
        ["Tumbler"] = "主厨",
        ["Upscream"] = "尖叫蛛",
        ["Valuable Thrower"] = "熊孩子",
        ["Snatcher"] = "小马",
    };

    internal static void Scan()
    {
        // The cached arrays and the name cache are tied to this handle, so a new scene drops every
        // cached name before the arrays are rebuilt.
        int activeScene = (int)SceneManager.GetActiveScene().handle;
        if (scene != activeScene)
        {
            localizedCache.Clear();
        }

        scene = activeScene;
        // Set before the searches run, so the one-second window counts from the start of this
        // scan.
        nextScan = Time.unscaledTime + 1f;
        items = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);

        List<CartData> foundCarts = new();
        foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
        {
            // Carts that are inactive or that sit in a scene other than the active one are left
            // out of the cache.
            if (!cart || !cart.isActiveAndEnabled || cart.gameObject.scene.handle != (SceneHandle)scene)
            {
                continue;
            }

            PhysGrabObject physics = cart.GetComponent<PhysGrabObject>();
            // A cart with no PhysGrabObject has no position source for its marker, so it is
            // skipped; its ItemAttributes may be null, which ItemName handles.
            if (physics)
            {
                foundCarts.Add(new CartData
                {
                    Cart = cart,
                    Physics = physics,
                    Attributes = cart.GetComponent<ItemAttributes>(),
                });
            }
        }

        carts = foundCarts.ToArray();
    }

    internal static IEnumerable<MarkerData> Carts(bool chinese)
    {
        // Same refresh rule as Items: rescan on a scene change or once a second has passed since
        // the last scan.
        if ((SceneHandle)scene != SceneManager.GetActiveScene().handle || Time.unscaledTime >= nextScan)
        {
            Scan();
        }

        foreach (CartData data in carts)
        {
            PhysGrabCart cart = data.Cart;
            PhysGrabObject physics = data.Physics;
            // Checked again on every enumeration because cached carts can be destroyed or
            // despawned between scans; Unity's bool conversion is false for destroyed objects.
            if (!cart || !cart.isActiveAndEnabled || cart.gameObject.scene.handle != (SceneHandle)scene ||
                !physics || !physics.isActiveAndEnabled || !physics.spawned || physics.dead)
            {
                continue;
            }

            string name = ItemName(data.Attributes, chinese);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = chinese ? "推车" : "Cart";
            }

            yield return new MarkerData
            {
                Position = physics.transform.position,
                Symbol = "□",
                Label = name,
                Color = cartColor,
            };
        }
    }

    /// <summary>
    /// Tries names in order of preference: the localized item name, then the item asset's itemName,
    /// then the attributes' own itemName; returns null only when attributes is missing, and the
    /// last fallback can still be blank.
    /// </summary>
    private static string ItemName(ItemAttributes attributes, bool chinese)
    {
        if (!attributes)
        {
            return null;
        }

        string name = !attributes.item ? null : Localized(attributes.item.itemNameLocalized, chinese);
        if (string.IsNullOrWhiteSpace(name) && attributes.item)
        {
            name = attributes.item.itemName;
        }

        return string.IsNullOrWhiteSpace(name) ? attributes.itemName : name;
    }

    /// <summary>
    /// Yields at most one marker. It points to the truck once every extraction point is done, and
    /// to the current extraction point otherwise. It yields nothing in the shop or before the level
    /// is generated.
    /// </summary>
    internal static IEnumerable<MarkerData> Navigation(bool chinese)
    {
        LevelGenerator generator = LevelGenerator.Instance;
        RoundDirector director = RoundDirector.instance;
        if (!generator || !generator.Generated || !director || SemiFunc.RunIsShop())
        {
            yield break;
        }

        if (director.allExtractionPointsCompleted)
        {
            // Takes the first path point whose room is a truck room and stops; if no such point
            // exists, no marker is shown.
            foreach (LevelPoint point in generator.LevelPathPoints)
            {
                if (!point || !point.Room || !point.Room.Truck)
                {
                    continue;
                }

                yield return new MarkerData
                {
                    Position = point.transform.position,
                    Symbol = "T",
                    Label = chinese ? "返回卡车" : "Return to truck",
                    Color = navigationColor,
                };
                yield break;
            }

            yield break;
        }

        ExtractionPoint extraction = director.extractionPointCurrent;
        if (!extraction)
        {
            yield break;
        }

        yield return new MarkerData
        {
            Position = extraction.transform.position,
            Symbol = "E",
            Label = chinese ? "提取点" : "Extraction point",
            Color = navigationColor,
        };
    }

    internal static IEnumerable<MarkerData> Items(bool chinese)
    {
        if ((SceneHandle)scene != SceneManager.GetActiveScene().handle || Time.unscaledTime >= nextScan)
        {
            Scan();
        }

        foreach (ItemAttributes attributes in items)
        {
            if (!attributes || !attributes.isActiveAndEnabled || !attributes.item ||
                attributes.gameObject.scene.handle != (SceneHandle)scene)
            {
                continue;
            }

            PhysGrabObject physics = attributes.GetComponent<PhysGrabObject>();
            // Valuables and carts are skipped here, so a cart shows only its cart marker and not
            // an item marker as well.
            if (!physics || !physics.isActiveAndEnabled || !physics.spawned || physics.dead ||
                physics.isValuable || attributes.GetComponent<ValuableObject>() ||
                physics.GetComponent<PhysGrabCart>())
            {
                continue;
            }

            string name = ItemName(attributes, chinese);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = chinese ? "道具" : "Item";
            }

            yield return new MarkerData
            {
                Position = physics.transform.position,
                Symbol = "I",
                Label = name,
                Color = itemColor,
            };
        }
    }

    /// <summary>
    /// For chinese=true, a localized result of "Hunter" has no CJK characters and is rejected. The
    /// internal name "Hunter" then matches the table, which supplies the Chinese name. An unknown
    /// internal name is returned unchanged.
    /// </summary>
    internal static string EnemyName(EnemyParent enemy, bool chinese)
    {
        if (!enemy)
        {
            return chinese ? "敌人" : "Enemy";
        }

        string localized = Localized(enemy.enemyNameLocalized, chinese);
        if (!string.IsNullOrWhiteSpace(localized) && (!chinese || ContainsChinese(localized)))
        {
            return localized;
        }

        string internalName = enemy.enemyName;
        if (string.IsNullOrWhiteSpace(internalName))
        {
            return chinese ? "敌人" : "Enemy";
        }

        return chinese && enemyChinese.TryGetValue(internalName, out string translated)
            ? translated
            : internalName;
    }

    /// <summary>
    /// Checks only the range U+3400 to U+9FFF of a char, which takes in CJK Extension A and the
    /// main Unified Ideographs block; surrogate pairs are not checked.
    /// </summary>
    private static bool ContainsChinese(string value)
    {
        foreach (char character in value)
        {
            if (character >= '\u3400' && character <= '\u9FFF')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the public GetLocalizedString overload that returns string and takes one parameter,
    /// matching that parameter's type by its full name.
    /// </summary>
    private static MethodInfo FindLocalizedStringMethod()
    {
        foreach (MethodInfo method in typeof(LocalizedAsset).GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (method.Name == "GetLocalizedString" && method.ReturnType == typeof(string) &&
                parameters.Length == 1 && parameters[0].ParameterType.FullName == "UnityEngine.Localization.Locale")
            {
                return method;
            }
        }

        return null;
    }

    private static string Localized(LocalizedAsset asset, bool chinese)
    {
        if (!asset || localizedString == null || localeReference == null)
        {
            return null;
        }

        LocalizationManager manager = LocalizationManager.instance;
        if (!manager)
        {
            return null;
        }

        // Tries the preferred locale codes in order. selected is reset after each miss so that a
        // null value found by TryGetValue does not end the search.
        LocaleAsset selected = null;
        string[] preferredLocales = chinese ? chineseLocales : englishLocales;
        foreach (string locale in preferredLocales)
        {
            if (manager.Locales.TryGetValue(locale, out selected) && selected)
            {
                break;
            }

            selected = null;
        }

        // Fallback when no exact code matched: the first locale whose key starts with "zh" or
        // "en", ignoring case, in the dictionary's enumeration order.
        if (!selected)
        {
            foreach (KeyValuePair<string, LocaleAsset> locale in manager.Locales)
            {
                if (locale.Key.StartsWith(chinese ? "zh" : "en", StringComparison.OrdinalIgnoreCase) &&
                    locale.Value)
                {
                    selected = locale.Value;
                    break;
                }
            }
        }

        if (!selected)
        {
            return null;
        }

        if (!localizedCache.TryGetValue(selected, out Dictionary<LocalizedAsset, LocalizedResult> cache))
        {
            cache = new Dictionary<LocalizedAsset, LocalizedResult>();
            localizedCache[selected] = cache;
        }

        float now = Time.unscaledTime;
        // A cached result, null included, is reused until one second after it was stored, so
        // failed lookups are also retried at most once a second.
        if (cache.TryGetValue(asset, out LocalizedResult cached) && now < cached.Expires)
        {
            return cached.Value;
        }

        string result = ResolveLocalized(asset, selected);
        cache[asset] = new LocalizedResult { Value = result, Expires = now + 1f };
        return result;
    }

    private struct LocalizedResult
    {
        public string Value;
        public float Expires;
    }

    /// <summary>
    /// Reads the locale object from the selected asset and the string reference from the asset,
    /// calls GetLocalizedString with that locale, and treats blank text or text starting with "No
    /// translation found" as no result; any exception also gives null.
    /// </summary>
    private static string ResolveLocalized(LocalizedAsset asset, LocaleAsset selected)
    {
        try
        {
            object locale = localeReference.GetValue(selected);
            if (locale == null)
            {
                return null;
            }

            object reference = stringReference?.GetValue(asset);
            if (reference == null)
            {
                return null;
            }

            Type referenceType = reference.GetType();
            // The LocaleOverride property is cached per runtime type, and a missing property is
            // cached as null, so GetProperty runs once per type.
            if (!localeOverrideProperties.TryGetValue(referenceType, out PropertyInfo localeOverride))
            {
                localeOverride = referenceType.GetProperty("LocaleOverride");
                localeOverrideProperties[referenceType] = localeOverride;
            }

            if (localeOverride == null || !localeOverride.CanRead || !localeOverride.CanWrite)
            {
                return null;
            }

            // The override value is read before the call and written back in the finally block, so
            // the reference keeps that value whether the call returns or throws.
            object previousLocale = localeOverride.GetValue(reference);
            try
            {
                string localizedValue = localizedString.Invoke(asset, new[] { locale }) as string;
                return string.IsNullOrWhiteSpace(localizedValue) ||
                    localizedValue.StartsWith("No translation found", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : localizedValue;
            }
            finally
            {
                localeOverride?.SetValue(reference, previousLocale);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
