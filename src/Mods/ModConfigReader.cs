/*
 * Exposes a mod's config entries, limits editing to bool, enum, string, int, float and double
 * settings, and validates new values before saving them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RoomTools.Mods
{
    internal static class ModConfigReader
    {
        internal static IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>> Read(LoadedMod mod)
        {
            // A null Config yields an empty sequence, so callers can loop over the result without
            // checking for null.
            return mod.Config ?? System.Linq.Enumerable.Empty<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
        }

        internal static bool IsSupported(ConfigEntryBase entry)
        {
            return entry.SettingType == typeof(bool)
                || entry.SettingType.IsEnum
                || entry.SettingType == typeof(string)
                || entry.SettingType == typeof(int)
                || entry.SettingType == typeof(float)
                || entry.SettingType == typeof(double);
        }

        internal static bool TrySave(ConfigEntryBase entry, object value)
        {
            // When AcceptableValues is null the comparison sees null, not false, so an
            // unrestricted entry accepts any value.
            if (entry.Description.AcceptableValues?.IsValid(value) == false) return false;
            // If Save throws after BoxedValue was set, false is returned even though the new value
            // stays in memory.
            try { entry.BoxedValue = value; entry.ConfigFile.Save(); return true; }
            catch { return false; }
        }
    }
}
