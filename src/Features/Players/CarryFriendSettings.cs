/*
 * Wraps another BepInEx plugin's config entries, found through the Chainloader, so this mod can
 * read and change them. Read returns null unless every expected entry exists with the expected
 * type. Enable toggles requested while a room is active are kept in one static pending value. Tick
 * applies that value once no room is active.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Game;

namespace RoomTools.Features.Players;

// Adapter over Carry Friend's config entries.  A toggle requested while a room
// is active is held until no room is active.
internal sealed class CarryFriendSettings
{
    internal const string PluginId = "jdoe.carryfriend";
    /// <summary>
    /// Static because Read builds a new wrapper on every call, so a queued request must outlive any
    /// one instance. Null means nothing is queued.
    /// </summary>
    static bool? pending;

    CarryFriendSettings(ConfigEntry<bool> enabled, ConfigEntry<float> hold, ConfigEntry<int> capacity,
                        ConfigEntry<float> height, ConfigEntryBase pose)
    {
        Enabled = enabled;
        Hold = hold;
        Capacity = capacity;
        Height = height;
        Pose = pose;
    }

    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<float> Hold { get; }
    internal ConfigEntry<int> Capacity { get; }
    internal ConfigEntry<float> Height { get; }
    internal ConfigEntryBase Pose { get; }

    /// <summary>
    /// Builds a new array on each access, in the order Hold, Capacity, Height, Pose.
    /// </summary>
    internal ConfigEntryBase[] SharedRules => new ConfigEntryBase[] { Hold, Capacity, Height, Pose };

    /// <summary>
    /// True when Harmony holds any patches registered under the plugin's id.
    /// </summary>
    internal static bool IsInitialized => Harmony.HasAnyPatches(PluginId);

    internal static bool CanEditRules => !RoomStateSync.IsGuest;

    internal bool CanToggle => true;
    internal bool HasPending => pending.HasValue;
    /// <summary>
    /// Shows the queued value over the stored one. For example, with Enabled false and pending
    /// true, the switch shows true.
    /// </summary>
    internal bool DisplayEnabled => pending ?? Enabled.Value;

    // A pending request is applied once no room is active.
    internal static void Tick()
    {
        // Nothing happens without a request, and a request keeps waiting while any room is
        // current.
        if (!pending.HasValue || RoomControls.CurrentRoom != null) return;
        var requested = pending.GetValueOrDefault();
        var settings = Read(out _);
        // Pending is cleared only after Read succeeds, so if the plugin is gone or its entries
        // changed, the request stays queued for a later Tick.
        if (settings == null) return;
        pending = null;
        settings.Enabled.Value = requested;
    }

    internal void SetEnabled(bool enabled)
    {
        // With no room, the value is written at once and any older request is dropped.
        if (RoomControls.CurrentRoom == null) { pending = null; Enabled.Value = enabled; return; }
        // Asking for the value already stored cancels the queue. For example, with Enabled true
        // and pending false, SetEnabled(true) leaves pending null.
        pending = enabled != Enabled.Value ? enabled : null;
    }

    // Every setting must still exist and the pose choices must remain an enum
    // before Carry Friend's storage is adopted.
    internal static CarryFriendSettings Read(out bool installed)
    {
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var plugin) || !plugin.Instance)
        { installed = false; return null; }
        installed = true;
        var config = plugin.Instance.Config;
        // Returns null for absent keys, so the type patterns below reject them.
        ConfigEntryBase find(string section, string key)
        {
            var def = new ConfigDefinition(section, key);
            return config.ContainsKey(def) ? config[def] : null;
        }
        // A type pattern fails on null or on an entry of another generic type. Pose is only
        // checked for an enum setting type because its concrete enum is not referenced here.
        if (find("B.Global", "Mod Enabled") is not ConfigEntry<bool> enabled
            || find("C.Timers", "Interact Hold Duration (s)") is not ConfigEntry<float> hold
            || find("D.Rules", "Max Carry Count") is not ConfigEntry<int> capacity
            || find("D.Rules", "Carry Height") is not ConfigEntry<float> height
            || find("D.Rules", "Carry Position") is not { } pose
            || pose.SettingType is not { } poses || !poses.IsEnum)
            return null;
        return new CarryFriendSettings(enabled, hold, capacity, height, pose);
    }
}
