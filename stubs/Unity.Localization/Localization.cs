// Stand-in for the localization package (UnityEngine.Localization): locales, references to string
// table entries, and a string database that answers from the StringTable assets that are loaded
// (alive) in the stand-in, matched by table collection name and locale code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        public LocaleIdentifier(string code) => Code = code;

        public string Code { get; }

        public bool Equals(LocaleIdentifier other) => string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => (Code ?? string.Empty).ToLowerInvariant().GetHashCode();
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code)
        {
            Locale locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    /// <summary>Names one entry of one string table collection.</summary>
    public class LocalizedString
    {
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public TableReference TableReference { get; set; }

        public TableEntryReference TableEntryReference { get; set; }
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; set; }

        public static implicit operator TableReference(string tableCollectionName) => new TableReference { TableCollectionName = tableCollectionName };
    }

    /// <summary>An entry named by its key, or by its key id when the key is empty.</summary>
    public struct TableEntryReference
    {
        public string Key { get; set; }

        public long KeyId { get; set; }

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };

        public static implicit operator TableEntryReference(long keyId) => new TableEntryReference { KeyId = keyId };

        internal bool Matches(StringTableEntry entry) =>
            string.IsNullOrEmpty(Key) ? KeyId != 0L && entry.KeyId == KeyId : entry.Key == Key;
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, long keyId, string value)
        {
            Key = key;
            KeyId = keyId;
            Value = value;
        }

        public string Key { get; }

        public long KeyId { get; }

        internal string Value { get; set; }

        public string GetLocalizedString() => Value;
    }

    /// <summary>The strings of one collection in one locale.</summary>
    public class StringTable : ScriptableObject
    {
        private readonly List<StringTableEntry> entries = new List<StringTableEntry>();

        public string TableCollectionName { get; set; }

        public LocaleIdentifier LocaleIdentifier { get; set; }

        internal IReadOnlyList<StringTableEntry> Entries => entries;

        /// <summary>Adds or replaces the entry for key; its key id is the next free one.</summary>
        public StringTableEntry AddEntry(string key, string localized)
        {
            StringTableEntry entry = entries.FirstOrDefault(existing => existing.Key == key);
            if (entry != null)
            {
                entry.Value = localized;
                return entry;
            }
            entry = new StringTableEntry(key, entries.Count == 0 ? 1L : entries.Max(existing => existing.KeyId) + 1L, localized);
            entries.Add(entry);
            return entry;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior { UseProjectSettings, DontUseFallback, UseFallback }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }

    public struct TableEntryResult
    {
        internal TableEntryResult(StringTableEntry entry) => Entry = entry;

        public StringTableEntry Entry { get; }
    }

    public class LocalizedStringDatabase
    {
        /// <summary>
        /// The entry from the loaded table of the collection in that locale. The stand-in has no
        /// fallback locales, so a missing entry gives an empty result whatever fallback is asked.
        /// </summary>
        public TableEntryResult GetTableEntry(TableReference tableReference, TableEntryReference tableEntryReference,
            Locale locale = null, FallbackBehavior fallbackBehavior = FallbackBehavior.UseProjectSettings)
        {
            foreach (StringTable table in Resources.FindObjectsOfTypeAll<StringTable>())
            {
                if (table.TableCollectionName != tableReference.TableCollectionName) continue;
                if (locale && !table.LocaleIdentifier.Equals(locale.Identifier)) continue;
                StringTableEntry entry = table.Entries.FirstOrDefault(tableEntryReference.Matches);
                if (entry != null) return new TableEntryResult(entry);
            }
            return default;
        }
    }
}
