/*
 * Builds map markers for extraction points, the truck spawn, one navigation target, non-valuable
 * items and carts, each labelled in Chinese or English. Item and cart components are found by a
 * full scene search in Scan and stored in two static arrays. Items and Carts refresh those arrays
 * at most once per second of unscaled time, or at once after the active scene handle changes, and
 * re-check each cached entry because objects can be destroyed between scans. Names come from the
 * game's localized assets through reflection, cached per locale and asset for one second, with
 * plain name fields or a built-in enemy table as fallbacks. StandSpot and Ground turn a place into
 * a floor position on the navmesh beside it.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace AlwaysMap;

// Map markers for navigation targets, extraction points, the truck, items and carts,
// plus Chinese/English name lookup.
internal static class MapExtras {
    /// <summary>
    /// Plain value handed to map consumers; markers that set neither field, such as those from
    /// Navigation, keep a null Source and a PlaceKind of 0.
    /// </summary>
    internal struct MarkerData {
        public Vector3 Position;
        public string Symbol;
        public string Label;
        public Color Color;
        // The transform the marker was taken from, when it has one.
        public Transform Source;
        // 0 = regular marker, 1 = extraction point, 2 = truck spawn.
        public int PlaceKind;
    }

    // -- caches -------------------------------------------------------------------------------------
    private struct ItemData {
        public ItemAttributes Attributes;
        public PhysGrabObject Physics;
    }

    private struct CartData {
        public PhysGrabCart Cart;
        public PhysGrabObject Physics;
        public ItemAttributes Attributes;
    }

    private struct LocalizedResult {
        public string Value;
        public float Expires;
    }

    /// <summary>
    /// Both caches start empty so Items and Carts can loop before any scan; Scan replaces each
    /// array whole.
    /// </summary>
    private static ItemData[] items = System.Array.Empty<ItemData>();
    private static CartData[] carts = System.Array.Empty<CartData>();
    /// <summary>
    /// Unscaled time after which the next Items or Carts call rescans; starting at 0, the first
    /// call always scans.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// Resolved strings keyed first by locale, then by asset; Scan clears it when the scene handle
    /// changes.
    /// </summary>
    private static readonly Dictionary<LocaleAsset, Dictionary<LocalizedAsset, LocalizedResult>>
        localizedCache = new Dictionary<LocaleAsset, Dictionary<LocalizedAsset, LocalizedResult>>();
    /// <summary>
    /// Caches the LocaleOverride property per runtime type of the string reference, including a
    /// null result when the type has none.
    /// </summary>
    private static readonly Dictionary<System.Type, PropertyInfo> localeOverrideProperties =
        new Dictionary<System.Type, PropertyInfo>();
    // Handle of the scene the caches were collected in.
    private static int scene = -1;
    private static readonly Color navigationColor = new Color(0.10f, 1f, 0.85f);
    private static readonly Color itemColor = Color.white;
    private static readonly Color cartColor = new Color(0.40f, 0.75f, 1f);
    // LocalizedAsset.GetLocalizedString(Locale), found by reflection.
    private static readonly MethodInfo localizedString = FindLocalizedStringMethod();
    /// <summary>
    /// Public field holding the Locale object passed to GetLocalizedString; if it or the reflected
    /// method is missing, Localized returns null for every asset.
    /// </summary>
    private static readonly FieldInfo localeReference = typeof(LocaleAsset).GetField("LocaleReference");
    /// <summary>
    /// Private field read in ResolveLocalized to reach the object whose LocaleOverride is saved and
    /// restored.
    /// </summary>
    private static readonly FieldInfo stringReference = typeof(LocalizedAsset).GetField(
        "stringReference", BindingFlags.Instance | BindingFlags.NonPublic);
    // Preferred locale codes, tried in order.
    private static readonly string[] chineseLocales = ["zh-Hans", "zh-CN", "zh-Hant", "zh-TW"];
    private static readonly string[] englishLocales = ["en-US", "en-GB", "en"];

    /// <summary>
    /// Fallback Chinese labels keyed by the game's enemy names, matched ignoring case; EnemyName
    /// uses it only when no Chinese localized name is available.
    /// </summary>
    private static readonly Dictionary<string, string> enemyChinese = new Dictionary<string, string>(
        System.StringComparer.OrdinalIgnoreCase) {
        { "Animal", "畜生" }, { "Bang", "自爆骷髅" }, { "Beamer", "小丑" }, { "Birthday Boy", "寿星男孩" },
        { "Bomb Thrower", "清道夫" }, { "Bowtie", "领结怪" }, { "Ceiling Eye", "天眼" }, { "Duck", "掠食系霸主" },
        { "Elsa", "艾尔莎" }, { "Floater", "念力大师" }, { "Gnome", "侏儒" }, { "Head", "大头" },
        { "Head Grabber", "掠头崽" }, { "Heart Hugger", "爱心抱抱狂" }, { "Hidden", "隐身怪" }, { "Hunter", "猎人" },
        { "Oogly", "飞蝇" }, { "Robe", "长袍怪" }, { "Runner", "杀戮狂" }, { "Shadow", "织布老妇" },
        { "Slow Mouth", "呕吐怪" }, { "Slow Walker", "重锤肉坦" }, { "Spinny", "赌徒" }, { "Thin Man", "暗影幼童" },
        { "Tick", "蜱虫" }, { "Tricycle", "贝拉" }, { "Tumbler", "主厨" }, { "Upscream", "尖叫蛛" },
        { "Valuable Thrower", "熊孩子" }, { "Snatcher", "小马" },
    };

    internal static void Scan() {
        var activeScene = SceneManager.GetActiveScene().handle;
        // A new scene handle means cached strings may belong to the previous scene's assets, so
        // they are dropped; the handle is stored afterwards so the filters below compare against
        // the current scene.
        if (scene != activeScene) {
            localizedCache.Clear();
        }
        scene = activeScene;
        // Set before the searches, so the next rescan falls due one second after this one starts.
        nextScan = Time.unscaledTime + 1f;
        var localItems = new List<ItemData>();
        foreach (var attributes in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)) {
            // FindObjectsByType can return objects from other loaded scenes; only the active
            // scene's objects are kept, and attributes without an item definition are skipped.
            if (!attributes || !attributes.item || attributes.gameObject.scene.handle != scene) {
                continue;
            }

            var physics = attributes.GetComponent<PhysGrabObject>();
            // Anything marked valuable, carrying a ValuableObject, or that is itself a cart is
            // excluded, carts being collected below; objects without a PhysGrabObject are dropped
            // because its transform gives the marker position.
            if (physics && !physics.isValuable && !attributes.GetComponent<ValuableObject>()
                && !physics.GetComponent<PhysGrabCart>()) {
                localItems.Add(new ItemData { Attributes = attributes, Physics = physics });
            }
        }
        items = localItems.ToArray();

        var localCarts = new List<CartData>();
        foreach (var cart in Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) {
            // Disabled carts are left out at scan time, whereas items are filtered for activity
            // only when enumerated.
            if (!cart || !cart.isActiveAndEnabled || cart.gameObject.scene.handle != scene) {
                continue;
            }

            var physics = cart.GetComponent<PhysGrabObject>();
            if (physics) {
                // Attributes may be missing here; ItemName returns null for it and Carts
                // substitutes a generic label.
                localCarts.Add(new CartData {
                    Cart = cart,
                    Physics = physics,
                    Attributes = cart.GetComponent<ItemAttributes>(),
                });
            }
        }
        carts = localCarts.ToArray();
    }

    internal static IEnumerable<MarkerData> Carts(bool chinese) {
        // Rescans on demand rather than on a timer: at most once per second, or immediately after
        // a scene change.
        if (scene != SceneManager.GetActiveScene().handle || Time.unscaledTime >= nextScan) {
            Scan();
        }

        for (var i = 0; i < carts.Length; i++) {
            var data = carts[i];
            var cart = data.Cart;
            var physics = data.Physics;
            // Cached entries may have changed since the last scan; re-check them.
            if (!cart || !cart.isActiveAndEnabled || cart.gameObject.scene.handle != scene) {
                continue;
            }
            // Unspawned or dead objects are hidden without being removed; the next scan decides
            // whether they stay.
            if (!physics || !physics.isActiveAndEnabled || !physics.spawned || physics.dead) {
                continue;
            }

            var name = ItemName(data.Attributes, chinese);
            if (string.IsNullOrWhiteSpace(name)) {
                name = chinese ? "推车" : "Cart";
            }
            yield return new MarkerData {
                Position = physics.transform.position,
                Symbol = "□",
                Label = name,
                Color = cartColor,
                Source = physics.transform,
            };
        }
    }

    /// <summary>
    /// Tries three sources in order: the definition's localized name, the definition's itemName,
    /// then the component's own itemName; the result can still be null or blank, which callers
    /// replace with a generic label.
    /// </summary>
    private static string ItemName(ItemAttributes attributes, bool chinese) {
        if (!attributes) {
            return null;
        }

        var name = attributes.item
            ? Localized(attributes.item.itemNameLocalized, chinese)
            : null;
        if (string.IsNullOrWhiteSpace(name) && attributes.item) {
            name = attributes.item.itemName;
        }
        return string.IsNullOrWhiteSpace(name) ? attributes.itemName : name;
    }

    internal static IEnumerable<MarkerData> Places(bool chinese) {
        var level = LevelGenerator.Instance;
        var round = RoundDirector.instance;
        if (!level || !level.Generated || !round) {
            yield break;
        }
        // No place markers are produced in the shop level.
        if (SemiFunc.RunIsShop()) {
            yield break;
        }

        // Numbers count only entries that resolve to an ExtractionPoint, so skipped entries leave
        // no gaps: a list of point, null, point gives 1 and 2.
        var number = 0;
        foreach (var entry in round.extractionPointList) {
            if (!entry) {
                continue;
            }
            var point = entry.GetComponent<ExtractionPoint>();
            if (!point) {
                continue;
            }
            var name = (chinese ? "提交点 " : "Extraction ") + (++number);
            // The current tag takes precedence, so a current point that is also completed is shown
            // as current.
            if (round.extractionPointCurrent == point) {
                name += chinese ? "（当前）" : " (current)";
            } else if (point.StateIs(ExtractionPoint.State.Completed)) {
                name += chinese ? "（已完成）" : " (done)";
            }
            yield return new MarkerData {
                Position = point.transform.position,
                Symbol = "E",
                Label = name,
                Color = navigationColor,
                Source = point.transform,
                PlaceKind = 1,
            };
        }

        var truck = TruckSafetySpawnPoint.instance;
        if (truck) {
            yield return new MarkerData {
                Position = truck.transform.position,
                Symbol = "T",
                Label = chinese ? "卡车（出生点）" : "Truck (spawn)",
                Color = navigationColor,
                Source = truck.transform,
                PlaceKind = 2,
            };
        }
    }

    // Where to stand near a place: on navmesh beside it, clear of its extraction area.
    internal static Vector3 StandSpot(Transform place, int placeKind, out string how) {
        // Falls back to the place's own position when no floor is found; how receives a short text
        // naming which attempt succeeded, such as "right +1.2m".
        var around = place.position;
        var walkable = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
        // Truck spawns have no extraction area to keep clear of, so the floor at the spawn itself
        // is used.
        if (placeKind == 2) {
            how = "truck spawn";
            return Ground(around, walkable, 1.5f, out var spot) ? spot : around;
        }

        var clearance = 2.4f;
        var point = place.GetComponent<ExtractionPoint>();
        if (point && point.extractionArea) {
            var zone = point.extractionArea.GetComponent<Renderer>();
            if (zone) {
                // Clearance is the larger of 2.4 and the zone's wider horizontal half-extent plus
                // 1.2 m; a zone with extents x 3 and z 2 gives max(2.4, 4.2) = 4.2.
                clearance = Mathf.Max(clearance, Mathf.Max(zone.bounds.extents.x, zone.bounds.extents.z) + 1.2f);
            }
        }

        var forward = Vector3.ProjectOnPlane(place.forward, Vector3.up);
        // A place facing nearly straight up or down (horizontal length under 0.1) falls back to
        // world forward so the four directions stay defined.
        if (forward.sqrMagnitude < 0.01f) {
            forward = Vector3.forward;
        }
        forward = forward.normalized;
        // Entries pair by index with directionName: the first, then turned +90 and -90 degrees
        // about up, then the opposite.
        var direction = new[] { forward, Quaternion.Euler(0f, 90f, 0f) * forward, Quaternion.Euler(0f, -90f, 0f) * forward, -forward };
        var directionName = new[] { "front", "right", "left", "back" };
        // Try each direction in turn, walking outward when the spot is crowded.
        var offsets = new[] { 0f, 1.2f, 2.4f, 3.6f };
        // With clearance 2.4 the candidates in each direction lie 2.4, 3.6, 4.8 and 6.0 m out,
        // sixteen tries in all, front first and nearest first.
        for (var d = 0; d < direction.Length; d++) {
            for (var k = 0; k < offsets.Length; k++) {
                // Ground can slide a candidate up to 1.5 m while snapping, so the result must
                // still lie at least clearance minus 0.3 m from the place horizontally; with
                // clearance 2.4 that is 2.1 m.
                if (Ground(around + direction[d] * (clearance + offsets[k]), walkable, 1.5f, out var spot)
                    && HorizontalDistance(spot, around) >= clearance - 0.3f) {
                    how = $"{directionName[d]} +{offsets[k]:0.0}m";
                    return spot;
                }
            }
        }
        // Everywhere nearby is crowded: take the nearest navmesh spot within a wider radius.
        how = "nearest navmesh";
        // This fallback does not check clearance, so the spot may lie inside the extraction area.
        return Ground(around, walkable, 6f, out var far) ? far : around;
    }

    // Distance in the horizontal plane, ignoring height.
    private static float HorizontalDistance(Vector3 a, Vector3 b) {
        return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    }

    // Ground under/near a world position: raycast the mask'ed floor, then pull onto the navmesh.
    // Rejects navmesh spots whose height is far from the floor that was hit.
    private static bool Ground(Vector3 around, int mask, float snap, out Vector3 spot) {
        // spot keeps the input position whenever a step fails.
        spot = around;
        // The ray starts 2.2 m above and runs 8 m down, so floors from 2.2 m above to 5.8 m below
        // the point are found; trigger colliders are ignored.
        if (!Physics.Raycast(around + Vector3.up * 2.2f, Vector3.down, out var hit, 8f, mask,
                QueryTriggerInteraction.Ignore)) {
            return false;
        }
        // snap is the navmesh search radius: 1.5 m for the spot search, 6 m for the wider
        // fallback.
        if (!NavMesh.SamplePosition(hit.point, out var sampled, snap, NavMesh.AllAreas)) {
            return false;
        }
        // A sample more than 0.8 m above or below the hit floor fails, which keeps the spot off
        // navmesh on a different storey.
        if (Mathf.Abs(sampled.position.y - hit.point.y) > 0.8f) {
            return false;
        }
        spot = sampled.position;
        return true;
    }

    /// <summary>
    /// Yields at most one marker: the truck once every extraction point is completed, otherwise the
    /// extraction point to head for.
    /// </summary>
    internal static IEnumerable<MarkerData> Navigation(bool chinese) {
        var level = LevelGenerator.Instance;
        var round = RoundDirector.instance;
        if (!level || !level.Generated || !round) {
            yield break;
        }
        if (SemiFunc.RunIsShop()) {
            yield break;
        }

        if (round.allExtractionPointsCompleted) {
            // The first level path point whose room is the truck room is used; if none exists
            // nothing is returned.
            foreach (var point in level.LevelPathPoints) {
                if (!point || !point.Room || !point.Room.Truck) {
                    continue;
                }
                yield return new MarkerData {
                    Position = point.transform.position,
                    Symbol = "T",
                    Label = chinese ? "返回卡车" : "Return to truck",
                    Color = navigationColor,
                };
                yield break;
            }
            yield break;
        }

        var target = round.extractionPointCurrent;
        // Without a usable current point, the first listed point that is neither completed nor
        // idle is chosen; if none qualifies nothing is yielded.
        if (!target || target.StateIs(ExtractionPoint.State.Completed)) {
            target = null;
            foreach (var entry in round.extractionPointList) {
                if (!entry) {
                    continue;
                }
                var candidate = entry.GetComponent<ExtractionPoint>();
                if (!candidate || candidate.StateIs(ExtractionPoint.State.Completed)
                    || candidate.StateIs(ExtractionPoint.State.Idle)) {
                    continue;
                }
                target = candidate;
                break;
            }
        }
        if (!target) {
            yield break;
        }

        yield return new MarkerData {
            Position = target.transform.position,
            Symbol = "E",
            Label = chinese ? "提取点" : "Extraction point",
            Color = navigationColor,
        };
    }

    internal static IEnumerable<MarkerData> Items(bool chinese) {
        if (scene != SceneManager.GetActiveScene().handle || Time.unscaledTime >= nextScan) {
            Scan();
        }

        for (var i = 0; i < items.Length; i++) {
            var data = items[i];
            var attributes = data.Attributes;
            var physics = data.Physics;
            // Cached entries may have changed since the last scan; re-check them before reading item data.
            if (!attributes || !attributes.isActiveAndEnabled || !attributes.item
                || attributes.gameObject.scene.handle != scene) {
                continue;
            }
            if (!physics || !physics.isActiveAndEnabled || !physics.spawned || physics.dead) {
                continue;
            }

            var name = ItemName(attributes, chinese);
            if (string.IsNullOrWhiteSpace(name)) {
                name = chinese ? "道具" : "Item";
            }
            yield return new MarkerData {
                Position = physics.transform.position,
                Symbol = "I",
                Label = name,
                Color = itemColor,
                Source = physics.transform,
            };
        }
    }

    internal static string EnemyName(EnemyParent enemy, bool chinese) {
        if (!enemy) {
            return chinese ? "敌人" : "Enemy";
        }
        var localized = Localized(enemy.enemyNameLocalized, chinese);
        // For Chinese, localized text without any CJK ideograph is rejected so the built-in table
        // can supply a name; English text is accepted whenever it is not blank.
        if (!string.IsNullOrWhiteSpace(localized) && (!chinese || ContainsChinese(localized))) {
            return localized;
        }

        var fallback = enemy.enemyName;
        if (string.IsNullOrWhiteSpace(fallback)) {
            return chinese ? "敌人" : "Enemy";
        }
        // Names missing from the table come back in English even when Chinese is requested.
        return chinese && enemyChinese.TryGetValue(fallback, out var translated) ? translated : fallback;
    }

    private static bool ContainsChinese(string value) {
        foreach (var character in value) {
            // U+3400 to U+9FFF spans CJK Extension A and the main CJK Unified Ideographs block;
            // kana, Hangul and punctuation outside it do not count.
            if (character is >= '\u3400' and <= '\u9FFF') {
                return true;
            }
        }
        return false;
    }

    // Finds the public GetLocalizedString overload that takes a Locale.
    private static MethodInfo FindLocalizedStringMethod() {
        foreach (var method in typeof(LocalizedAsset).GetMethods(BindingFlags.Instance | BindingFlags.Public)) {
            var parameter = method.GetParameters();
            // The parameter type is matched by its full name string; the first matching overload
            // wins, and with none the field stays null.
            if (method.Name != "GetLocalizedString" || method.ReturnType != typeof(string)
                || parameter.Length != 1 || parameter[0].ParameterType.FullName != "UnityEngine.Localization.Locale") {
                continue;
            }
            return method;
        }
        return null;
    }

    private static string Localized(LocalizedAsset asset, bool chinese) {
        if (!asset || localizedString == null || localeReference == null) {
            return null;
        }
        var manager = LocalizationManager.instance;
        if (!manager) {
            return null;
        }

        LocaleAsset locale = null;
        foreach (var name in chinese ? chineseLocales : englishLocales) {
            // locale is reset after each miss because TryGetValue can leave a destroyed entry in
            // it.
            if (manager.Locales.TryGetValue(name, out locale) && locale) {
                break;
            }
            locale = null;
        }
        if (!locale) {
            foreach (var pair in manager.Locales) {
                // Otherwise the first code starting with zh or en, ignoring case, is taken in the
                // dictionary's enumeration order.
                if (!pair.Key.StartsWith(chinese ? "zh" : "en", System.StringComparison.OrdinalIgnoreCase)
                    || !pair.Value) {
                    continue;
                }
                locale = pair.Value;
                break;
            }
        }
        if (!locale) {
            return null;
        }
        if (!localizedCache.TryGetValue(locale, out var cache)) {
            cache = new Dictionary<LocalizedAsset, LocalizedResult>();
            localizedCache.Add(locale, cache);
        }
        var now = Time.unscaledTime;
        // Entries last one second of unscaled time; a hit within that window skips reflection
        // entirely, cached nulls included.
        if (cache.TryGetValue(asset, out var cached) && now < cached.Expires) {
            return cached.Value;
        }

        var value = ResolveLocalized(asset, locale);
        // Missing results are cached too, so they are not resolved again until the entry expires.
        cache[asset] = new LocalizedResult { Value = value, Expires = now + 1f };
        return value;
    }

    // Resolves the asset's string for the given locale, restoring the string reference's
    // LocaleOverride afterwards.
    private static string ResolveLocalized(LocalizedAsset asset, LocaleAsset selected) {
        try {
            // The selected LocaleAsset wraps the Locale; its LocaleReference value is what
            // GetLocalizedString receives.
            var locale = localeReference.GetValue(selected);
            if (locale == null) {
                return null;
            }
            var reference = stringReference?.GetValue(asset);
            if (reference == null) {
                return null;
            }
            var referenceType = reference.GetType();
            if (!localeOverrideProperties.TryGetValue(referenceType, out var localeOverride)) {
                localeOverride = referenceType.GetProperty("LocaleOverride");
                localeOverrideProperties.Add(referenceType, localeOverride);
            }
            if (localeOverride == null || !localeOverride.CanRead || !localeOverride.CanWrite) {
                return null;
            }

            // The current LocaleOverride is saved before the call and written back in finally, so
            // the reference ends with its earlier override even if the call throws.
            var previousOverride = localeOverride.GetValue(reference);
            try {
                var value = localizedString.Invoke(asset, [locale]) as string;
                // Blank results and text beginning "No translation found" are both treated as
                // missing, letting callers fall back.
                return string.IsNullOrWhiteSpace(value)
                    || value.StartsWith("No translation found", System.StringComparison.OrdinalIgnoreCase)
                    ? null : value;
            } finally {
                localeOverride?.SetValue(reference, previousOverride);
            }
        } catch (System.Exception) {
            // Any reflection or invocation failure is reported as no name, which Localized then
            // caches for a second.
            return null;
        }
    }
}
