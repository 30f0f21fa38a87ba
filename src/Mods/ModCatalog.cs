/*
 * Lists the plugins BepInEx has loaded, with their ids, names, versions and config files, and a
 * fixed list of recommended plugins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace RoomTools.Mods;

internal sealed class LoadedMod
{
    internal string Id { get; }
    internal string Name { get; }
    internal string Version { get; }
    internal ConfigFile Config { get; }

    internal LoadedMod(string id, string name, string version, ConfigFile config)
    {
        Id = id;
        Name = name;
        Version = version;
        Config = config;
    }
}

internal sealed class RecommendedMod
{
    internal string Name { get; }
    internal string Description { get; }
    internal string PluginId { get; }
    internal string Link { get; }

    internal RecommendedMod(string name, string description, string pluginId, string link)
    {
        Name = name;
        Description = description;
        PluginId = pluginId;
        Link = link;
    }
}

internal static class ModCatalog
{
    /// <summary>
    /// Config is null for a loaded plugin whose Instance is null. Sorting ignores case, so "alpha"
    /// comes before "Beta".
    /// </summary>
    internal static IReadOnlyList<LoadedMod> ReadLoaded() =>
        Chainloader.PluginInfos.Values
            .Select(info => new LoadedMod(info.Metadata.GUID, info.Metadata.Name, info.Metadata.Version.ToString(), info.Instance?.Config))
            .OrderBy(mod => mod.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// A blank or whitespace id returns false without a lookup. Otherwise the id must be a key of
    /// the loaded-plugin dictionary.
    /// </summary>
    internal static bool IsInstalled(string pluginId) =>
        !string.IsNullOrWhiteSpace(pluginId) && Chainloader.PluginInfos.ContainsKey(pluginId);

    /// <summary>
    /// Built once when the type initializes. Each entry holds a name, a description, a plugin id
    /// that can be passed to IsInstalled, and a link.
    /// </summary>
    internal static IReadOnlyList<RecommendedMod> Recommended { get; } =
    [
        new("CarryFriend", "背起队友。",
            Features.Players.CarryFriendSettings.PluginId, "https://thunderstore.io/c/repo/p/SampleAuthor/CarryFriend/"),
        new("ShrinkCart", "缩小购物车和撤离点物品。",
            "OtherAuthor.ShrinkCart", "https://thunderstore.io/c/repo/p/OtherAuthor/ShrinkCart/")
    ];
}
