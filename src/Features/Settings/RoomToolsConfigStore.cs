/*
 * Resets a BepInEx config file to its declared defaults, skipping a fixed set of entries matched
 * by section and key joined with a slash. All changes are applied in memory and written in one
 * save, and the prior values are put back if that save throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace RoomTools.Features.Settings;

/// <summary>
/// Config persistence: restores declared defaults for the settings in a BepInEx
/// config file.
/// </summary>
internal static class RoomToolsConfigStore
{
    /// <summary>
    /// Entries holding the permanent-ban registry, the administrator list and the
    /// last public room name. Restore Defaults never reverts these.
    /// </summary>
    private static readonly HashSet<string> PreservedKeys = new(StringComparer.Ordinal)
    {
        "Moderation/PermanentBans",
        "Moderation/Administrators",
        "Room/LastPublicRoomName",
        "Changelog/SeenVersion"
    };

    /// <summary>
    /// Revert every included setting to its declared default, then persist once.
    /// If saving fails, the previous values are put back and nothing counts as restored.
    /// </summary>
    internal static bool TryRestoreDefaults(ConfigFile config, out int restored)
    {
        // ToArray captures each entry's current value before anything is changed, so the rollback
        // has the originals; entries already equal to their default are left out and not counted.
        var changed = config.Where(static pair => !PreservedKeys.Contains(Key(pair.Key)))
            .Select(static pair => pair.Value)
            .Where(static entry => !Equals(entry.BoxedValue, entry.DefaultValue))
            .Select(static entry => (entry, previous: entry.BoxedValue))
            .ToArray();
        restored = changed.Length;
        // When nothing differs, no save is attempted and the call still succeeds with zero
        // restored.
        if (changed.Length == 0) return true;
        // Each assignment would otherwise save on its own (SaveOnConfigSet), outside the rollback.
        var saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (var (entry, _) in changed) entry.BoxedValue = entry.DefaultValue;
            config.Save();
            return true;
        }
        catch
        {
            foreach (var (entry, previous) in changed) entry.BoxedValue = previous;
            try
            {
                config.Save();
            }
            catch
            {
            }

            // A failure of the second save is swallowed, because the in-memory values are already
            // back.
            restored = 0;
            return false;
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }

    private static string Key(ConfigDefinition definition)
    {
        return $"{definition.Section}/{definition.Key}";
    }
}
