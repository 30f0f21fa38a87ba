/*
 * Describes each selectable UI language by ID, caption, game locale code, string table, font
 * families and optional per-kind name tables, and maps a saved preference onto one of them. The
 * instances are fixed static fields. Options sets both the search order of Resolve and the choices
 * listed in PreferenceIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoomTools.Localization;

internal sealed class UiLanguage {
    internal const string Auto = "auto";

    private UiLanguage(string id, string caption, string gameLocale, IReadOnlyDictionary<string, string> strings, string[] fontFamilies, IReadOnlyDictionary<NameKind, IReadOnlyDictionary<string, string>> names = null) {
        Id = id;
        Caption = caption;
        GameLocale = gameLocale;
        Strings = strings;
        FontFamilies = fontFamilies;
        Names = names;
    }

    internal string Id { get; }
    internal string Caption { get; }
    internal string GameLocale { get; }
    internal IReadOnlyDictionary<string, string> Strings { get; }
    internal string[] FontFamilies { get; }
    internal IReadOnlyDictionary<NameKind, IReadOnlyDictionary<string, string>> Names { get; }

    /// <summary>
    /// An explicit preference matches IDs only. Auto compares the code with GameLocale, then with
    /// the ID, ignoring case, so "zh-CN" and "zh" both give Chinese. A null or unmatched code gives
    /// English.
    /// </summary>
    internal static UiLanguage Resolve(string preference, string gameLocale) {
        if (preference != Auto) {
            return Options.FirstOrDefault(option => option.Id == preference) ?? English;
        }
        return Options.FirstOrDefault(option => string.Equals(option.GameLocale, gameLocale, StringComparison.OrdinalIgnoreCase))
            ?? Options.FirstOrDefault(option => string.Equals(option.Id, gameLocale, StringComparison.OrdinalIgnoreCase))
            ?? English;
    }

    internal static readonly UiLanguage English = new UiLanguage("en", "English", "en-US", EnglishText.Strings, new[] { "Microsoft YaHei UI", "Segoe UI" });

    internal static readonly UiLanguage Chinese = new UiLanguage("zh", "简体中文", "zh-CN", ChineseText.Strings, new[] { "Microsoft YaHei UI", "Segoe UI" },
        new Dictionary<NameKind, IReadOnlyDictionary<string, string>> {
            [NameKind.Item] = ChineseItemNames.Names,
        });

    /// <summary>
    /// Static initializers run in text order, so English and Chinese must stay declared above this
    /// array or it would hold nulls.
    /// </summary>
    internal static readonly UiLanguage[] Options = { Chinese, English };

    internal static readonly string[] PreferenceIds = new[] { Auto }.Concat(Options.Select(option => option.Id)).ToArray();

    internal enum NameKind {
        Item,
        Enemy,
        Map,
    }
}
