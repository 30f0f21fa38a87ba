/*
 * Loads release notes from a JSON resource embedded in the assembly and parses them by hand into
 * entries, sections and two-language items. The constructor reads and parses the resource once and
 * keeps the resulting array. Each Read method walks one shared string through a ref index,
 * consumes its own brackets and passes keys it does not know to SkipValue. Structure is enforced
 * only by Expect, so malformed input surfaces as a FormatException from the constructor. IsNewer
 * and IsUnread compare dotted numeric versions for the unread badge and the update check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace RoomTools.Features.Changelog
{
    // Plain data about releases, read from an embedded resource and parsed by hand.
    internal sealed class ChangelogDocument
    {
        /// <summary>
        /// Must match the embedded resource's manifest name exactly: GetManifestResourceStream
        /// returns null on a mismatch, and the constructor turns that into an
        /// InvalidOperationException.
        /// </summary>
        private const string ResourceName = "RoomTools.Changelog.json";

        /// <summary>
        /// Holds entries in the order they appear in the JSON array, which is the order the page
        /// lists them; nothing sorts them, and Entries hands out this same array rather than a
        /// copy.
        /// </summary>
        private readonly ChangelogEntry[] entries;

        /// <summary>
        /// Parses eagerly, so a missing resource or malformed JSON fails here at construction
        /// instead of at first use.
        /// </summary>
        internal ChangelogDocument(string currentVersion)
        {
            CurrentVersion = currentVersion;
            using var stream = typeof(ChangelogDocument).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Missing embedded resource {ResourceName}.");
            using var reader = new StreamReader(stream);
            entries = ReadChangelog(reader.ReadToEnd());
        }

        internal string CurrentVersion { get; }
        internal ChangelogEntry[] Entries => entries;

        // SeenVersion is empty until the player has opened the page once; until then we stay
        // quiet rather than badging every existing install with a wall of updates they have
        // yet to read about.
        internal static bool IsUnread(string seenVersion, string currentVersion)
            => seenVersion.Length > 0 && IsNewer(currentVersion, seenVersion);

        /// <summary>
        /// Compares up to four dot-separated integer parts from left to right and returns true only
        /// when candidate is strictly greater at the first part that differs. Missing parts count
        /// as zero, so "1.2" and "1.2.0" are equal and the result is false. If either side is
        /// unparseable, such as "1.2-beta" or a value with five parts, the result is false rather
        /// than an exception.
        /// </summary>
        internal static bool IsNewer(string candidate, string reference)
        {
            var left = Parts(candidate);
            var right = Parts(reference);
            if (left.Length == 0 || right.Length == 0)
            {
                return false;
            }

            // Both arrays have length four whenever they are non-empty, so right[i] stays in
            // range. Example: 1.10.0 against 1.9.3 gives [1,10,0,0] and [1,9,3,0]; index 1 differs
            // and 10 > 9, so the result is true.
            for (var i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return left[i] > right[i];
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a fixed four-slot array whose unused slots stay zero, or an empty array as the
        /// "unparseable" signal that IsNewer tests. An empty string splits into one empty segment,
        /// which fails TryParse and yields the empty array.
        /// </summary>
        private static int[] Parts(string value)
        {
            var result = new int[4];
            var count = 0;
            foreach (var segment in value.Split('.'))
            {
                // The count check runs first, so a fifth segment rejects the whole value before
                // anything is written past the array.
                if (count == result.Length || !int.TryParse(segment, out result[count]))
                {
                    return Array.Empty<int>();
                }

                count++;
            }

            return count == 0 ? Array.Empty<int>() : result;
        }

        /// <summary>
        /// Expects a top-level object and reads only its "entries" key, skipping every other value,
        /// so extra metadata in the file is tolerated. If the text ends before the closing brace,
        /// the loop simply stops; the brace itself is never consumed.
        /// </summary>
        private static ChangelogEntry[] ReadChangelog(string json)
        {
            var index = 0;
            var entries = new List<ChangelogEntry>();
            Expect(json, ref index, '{');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == '}')
                {
                    break;
                }

                // Commas are consumed wherever they appear between members, here and in every
                // reader below, so missing or repeated commas are accepted rather than rejected.
                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                var key = ReadString(json, ref index);
                Expect(json, ref index, ':');
                if (key == "entries")
                {
                    // A second "entries" key would append to the same list rather than replace it.
                    ReadEntries(json, ref index, entries);
                }
                else
                {
                    SkipValue(json, ref index);
                }
            }

            return entries.ToArray();
        }

        /// <summary>
        /// Reads elements until ']' and then consumes it with Expect; if the text ends first, that
        /// Expect throws, so a truncated array fails loudly.
        /// </summary>
        private static void ReadEntries(string json, ref int index, List<ChangelogEntry> entries)
        {
            Expect(json, ref index, '[');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == ']')
                {
                    break;
                }

                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                entries.Add(ReadEntry(json, ref index));
            }

            Expect(json, ref index, ']');
        }

        /// <summary>
        /// Keys that are absent keep the defaults from ChangelogEntry; for example, an entry
        /// without "date" has an empty date, which the page hides. The section and item readers
        /// below follow this same shape: open brace, key/value loop, closing brace checked by
        /// Expect.
        /// </summary>
        private static ChangelogEntry ReadEntry(string json, ref int index)
        {
            var entry = new ChangelogEntry();
            var sections = new List<ChangelogSection>();
            Expect(json, ref index, '{');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == '}')
                {
                    break;
                }

                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                var key = ReadString(json, ref index);
                Expect(json, ref index, ':');
                switch (key)
                {
                    case "version":
                        // These values must be JSON strings; a number or null here makes
                        // ReadString's Expect throw FormatException.
                        entry.version = ReadString(json, ref index);
                        break;
                    case "date":
                        entry.date = ReadString(json, ref index);
                        break;
                    case "sections":
                        ReadSections(json, ref index, sections);
                        break;
                    default:
                        SkipValue(json, ref index);
                        break;
                }
            }

            Expect(json, ref index, '}');
            // Converted after the loop, so repeated "sections" keys accumulate into one array.
            entry.sections = sections.ToArray();
            return entry;
        }

        private static void ReadSections(string json, ref int index, List<ChangelogSection> sections)
        {
            Expect(json, ref index, '[');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == ']')
                {
                    break;
                }

                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                sections.Add(ReadSection(json, ref index));
            }

            Expect(json, ref index, ']');
        }

        private static ChangelogSection ReadSection(string json, ref int index)
        {
            var section = new ChangelogSection();
            var items = new List<ChangelogItem>();
            Expect(json, ref index, '{');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == '}')
                {
                    break;
                }

                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                var key = ReadString(json, ref index);
                Expect(json, ref index, ':');
                switch (key)
                {
                    case "kind":
                        // Kind is kept as raw text; the page maps only the kinds it knows to a
                        // heading.
                        section.kind = ReadString(json, ref index);
                        break;
                    case "items":
                        ReadItems(json, ref index, items);
                        break;
                    default:
                        SkipValue(json, ref index);
                        break;
                }
            }

            Expect(json, ref index, '}');
            section.items = items.ToArray();
            return section;
        }

        private static void ReadItems(string json, ref int index, List<ChangelogItem> items)
        {
            Expect(json, ref index, '[');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == ']')
                {
                    break;
                }

                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                items.Add(ReadItem(json, ref index));
            }

            Expect(json, ref index, ']');
        }

        /// <summary>
        /// An item may carry either language or both; an absent key stays empty, and the page
        /// decides which text to show.
        /// </summary>
        private static ChangelogItem ReadItem(string json, ref int index)
        {
            var item = new ChangelogItem();
            Expect(json, ref index, '{');
            while (index < json.Length)
            {
                SkipSpace(json, ref index);
                if (index >= json.Length || json[index] == '}')
                {
                    break;
                }

                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                var key = ReadString(json, ref index);
                Expect(json, ref index, ':');
                switch (key)
                {
                    case "zh":
                        item.zh = ReadString(json, ref index);
                        break;
                    case "en":
                        item.en = ReadString(json, ref index);
                        break;
                    default:
                        SkipValue(json, ref index);
                        break;
                }
            }

            Expect(json, ref index, '}');
            return item;
        }

        private static string ReadString(string json, ref int index)
        {
            SkipSpace(json, ref index);
            Expect(json, ref index, '"');
            var text = new StringBuilder();
            while (index < json.Length)
            {
                var value = json[index++];
                if (value == '"')
                {
                    break;
                }

                if (value != '\\')
                {
                    text.Append(value);
                    continue;
                }

                var escaped = json[index++];
                switch (escaped)
                {
                    case 'n':
                        text.Append('\n');
                        break;
                    case 't':
                        text.Append('\t');
                        break;
                    case 'r':
                        text.Append('\r');
                        break;
                    case 'u':
                        text.Append(Convert.ToChar(Convert.ToInt32(json.Substring(index, 4), 16)));
                        index += 4;
                        break;
                    default:
                        text.Append(escaped);
                        break;
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Moves index past one value of any type without building it, for keys the readers ignore.
        /// </summary>
        private static void SkipValue(string json, ref int index)
        {
            SkipSpace(json, ref index);
            if (index >= json.Length)
            {
                return;
            }

            if (json[index] == '"')
            {
                ReadString(json, ref index);
                return;
            }

            if (json[index] == '{' || json[index] == '[')
            {
                var open = json[index];
                var close = open == '{' ? '}' : ']';
                // Depth starts at 0, and the first character read is the opening bracket, so it
                // becomes 1; strings are read whole, so brackets inside them are not counted.
                // Example: [1,["a]"],2] goes to depth 1, then 2, skips the string, returns to 1
                // and reaches 0 at the final ']'.
                var depth = 0;
                while (index < json.Length)
                {
                    var value = json[index];
                    if (value == '"')
                    {
                        ReadString(json, ref index);
                        continue;
                    }

                    index++;
                    if (value == open)
                    {
                        depth++;
                    }
                    else if (value == close && --depth == 0)
                    {
                        return;
                    }
                }

                return;
            }

            // Numbers, true, false and null run up to the next ',', '}' or ']' without consuming
            // it, leaving that character for the caller's loop.
            while (index < json.Length && json[index] != ',' && json[index] != '}' && json[index] != ']')
            {
                index++;
            }
        }

        /// <summary>
        /// Skips whitespace, then consumes exactly the expected character or throws FormatException
        /// with the current offset.
        /// </summary>
        private static void Expect(string json, ref int index, char expected)
        {
            SkipSpace(json, ref index);
            if (index >= json.Length || json[index] != expected)
            {
                throw new FormatException($"Changelog JSON: expected '{expected}' at offset {index}.");
            }

            index++;
        }

        private static void SkipSpace(string json, ref int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
        }
    }

    /// <summary>
    /// Plain holders filled by the reader; every field starts empty rather than null, so the page
    /// can test Length without null checks.
    /// </summary>
    internal sealed class ChangelogEntry
    {
        internal string version = string.Empty;
        internal string date = string.Empty;
        internal ChangelogSection[] sections = Array.Empty<ChangelogSection>();
    }

    internal sealed class ChangelogSection
    {
        internal string kind = string.Empty;
        internal ChangelogItem[] items = Array.Empty<ChangelogItem>();
    }

    internal sealed class ChangelogItem
    {
        internal string zh = string.Empty;
        internal string en = string.Empty;
    }
}
