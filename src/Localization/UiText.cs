/*
 * Turns resource keys, key bindings and game objects into display text for one UiLanguage. Plain
 * keys come from that language's table, with English as fallback. Map, enemy and item names go
 * through LocalizedName, which tries the language's own name table, then the game's string tables
 * for its locale, then a plain name with Unity's clone suffix removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Game;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace RoomTools.Localization;

internal sealed class UiText {
    private const string CloneSuffix = "(Clone)";
    private const string MidRunPrefixKey = "midRunRoomNamePrefix";

    /// <summary>
    /// Reflected handle to LocalizedAsset's stringReference field, which holds the table and entry
    /// keys. If the field is not found this is null, and LocalizedName skips every keyed lookup.
    /// </summary>
    private static readonly FieldInfo LocalizedReference = AccessTools.Field(typeof(LocalizedAsset), "stringReference");

    internal UiText(UiLanguage language) {
        Language = language;
    }

    internal UiLanguage Language { get; }

    /// <summary>
    /// Keys absent from the active table are read from English; a key missing from both throws
    /// KeyNotFoundException.
    /// </summary>
    public string this[string key] => Language.Strings.TryGetValue(key, out var text) ? text : EnglishText.Strings[key];

    public string Format(string key, int value) => string.Format(CultureInfo.CurrentCulture, this[key], value);

    public string Format(string key, string value) => string.Format(CultureInfo.CurrentCulture, this[key], value);

    public string Format(string key, string first, string second) => string.Format(CultureInfo.CurrentCulture, this[key], first, second);

    public string Format(string key, int first, int second) => string.Format(CultureInfo.CurrentCulture, this[key], first, second);

    public string Format(string key, string first, int second) => string.Format(CultureInfo.CurrentCulture, this[key], first, second);

    /// <summary>
    /// Auto uses the game's active locale code, such as "zh-CN", when the localization manager and
    /// its locale exist. Otherwise it uses the system UI language's two-letter code, such as "zh".
    /// Resolve accepts either form.
    /// </summary>
    internal static UiLanguage ResolveLanguage(string preference) {
        if (preference != UiLanguage.Auto) {
            return UiLanguage.Resolve(preference, null);
        }
        var manager = LocalizationManager.instance;
        var locale = manager ? manager.ActiveLocale : null;
        var code = locale && locale.LocaleReference
            ? locale.LocaleReference.Identifier.Code
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return UiLanguage.Resolve(preference, code);
    }

    internal string ShortcutCaption(KeyboardShortcut shortcut, bool eitherAlt = false) {
        if (shortcut.MainKey == KeyCode.None) {
            return this["notSet"];
        }
        var caption = shortcut.Serialize();
        // Serialize starts with the main key's name. Cutting that many characters and prefixing
        // Alt turns a RightAlt or LeftAlt binding into Alt while keeping any modifiers after it.
        if (eitherAlt && shortcut.MainKey is KeyCode.RightAlt or KeyCode.LeftAlt) {
            return "Alt" + caption.Substring(shortcut.MainKey.ToString().Length);
        }
        return caption;
    }

    /// <summary>
    /// Blank names are returned unchanged. A name that already starts with any language's prefix is
    /// not prefixed again, so switching language cannot stack prefixes. Otherwise "Room" becomes
    /// "[Mid-run] Room" in English.
    /// </summary>
    internal string WithLateJoinPrefix(string name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return name;
        }
        foreach (var option in UiLanguage.Options) {
            if (option.Strings.TryGetValue(MidRunPrefixKey, out var prefix) && name.StartsWith(prefix, StringComparison.Ordinal)) {
                return name;
            }
        }
        return this[MidRunPrefixKey] + " " + name;
    }

    internal string MapName(Level level) =>
        LocalizedName(UiLanguage.NameKind.Map, level.name, level.NarrativeNameLocalized,
            string.IsNullOrWhiteSpace(level.NarrativeName) ? level.name : level.NarrativeName);

    internal string EnemyName(EnemyParent enemy, string fallback) =>
        LocalizedName(UiLanguage.NameKind.Enemy,
            enemy ? enemy.name : fallback,
            enemy ? enemy.enemyNameLocalized : null,
            enemy && !string.IsNullOrWhiteSpace(enemy.enemyName) ? enemy.enemyName : WithoutCloneSuffix(fallback));

    internal string ItemName(string prefabName, Item definition) => ItemName(prefabName, definition, null);

    /// <summary>
    /// Orbs, cosmetic boxes and vehicles without an Item definition fall back to a category
    /// caption; vehicles are split by whether they carry ItemVehicle. Anything else falls back to
    /// the prefab name.
    /// </summary>
    internal string SceneItemName(SceneItems.Entry item) {
        string fallback = item.Category switch {
            SceneItems.Kind.Orb => this["sceneItemOrb"],
            SceneItems.Kind.CosmeticBox => this["sceneItemCosmeticBox"],
            SceneItems.Kind.Vehicle when !item.Definition =>
                this[item.Object.TryGetComponent<ItemVehicle>(out _) ? "itemDriveableVehicles" : "itemHandCarts"],
            _ => null,
        };
        return ItemName(item.Object.name, item.Definition, fallback);
    }

    private string ItemName(string prefabName, Item definition, string fallback) =>
        LocalizedName(UiLanguage.NameKind.Item, prefabName,
            definition ? definition.itemNameLocalized : null,
            definition && !string.IsNullOrWhiteSpace(definition.itemName) ? definition.itemName : fallback ?? WithoutCloneSuffix(prefabName));

    private string LocalizedName(UiLanguage.NameKind kind, string prefabName, LocalizedAsset asset, string fallback) {
        var reference = asset ? LocalizedReference?.GetValue(asset) as LocalizedString : null;

        // The name table is searched by entry key first. When the key is empty and the KeyId is
        // nonzero, it is searched by that numeric ID. Last comes the prefab name without its clone
        // suffix.
        if (Language.Names != null && Language.Names.TryGetValue(kind, out IReadOnlyDictionary<string, string> names)) {
            string key = reference?.TableEntryReference.Key;
            if (string.IsNullOrEmpty(key) && reference != null && reference.TableEntryReference.KeyId != 0L) {
                key = reference.TableEntryReference.KeyId.ToString(CultureInfo.InvariantCulture);
            }
            if (key != null && names.TryGetValue(key, out var name)) {
                return name;
            }
            if (names.TryGetValue(WithoutCloneSuffix(prefabName), out name)) {
                return name;
            }
        }

        var manager = LocalizationManager.instance;
        // Only the locale matching GameLocale is queried, with fallback disabled, so a missing or
        // blank entry yields the plain fallback rather than text from another language.
        if (reference != null && manager && manager.Locales.TryGetValue(Language.GameLocale, out var locale) && locale && locale.LocaleReference) {
            var result = LocalizationSettings.StringDatabase.GetTableEntry(reference.TableReference, reference.TableEntryReference, locale.LocaleReference, FallbackBehavior.DontUseFallback);
            var text = result.Entry?.GetLocalizedString();
            if (!string.IsNullOrWhiteSpace(text)) {
                return text;
            }
        }
        return fallback;
    }

    private static string WithoutCloneSuffix(string name) {
        // For example "Cart(Clone)" becomes "Cart"; TrimEnd also drops any space left before the
        // suffix.
        if (!name.EndsWith(CloneSuffix, StringComparison.Ordinal)) {
            return name;
        }
        return name.Substring(0, name.Length - CloneSuffix.Length).TrimEnd();
    }
}
