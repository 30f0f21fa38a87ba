/*
 * Builds a scrollable list of every changelog entry once, at construction, beneath a warning label
 * that stays hidden until Refresh finds a newer published release. Each entry shows its version,
 * an optional date, a badge when it equals the running version, and section headings with bulleted
 * item text in the current UI language. onRead runs every time the page is attached to a panel.
 * Refresh reads only the update check's state at that moment, so a caller must invoke it again
 * after the check completes.
 */
using System;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Changelog
{
    internal sealed class ChangelogPage : VisualElement
    {
        private readonly UiText text;
        private readonly ChangelogDocument document;
        private readonly ChangelogUpdateCheck updateCheck;
        private readonly Label outdated;

        internal ChangelogPage(UiText text, ChangelogDocument document, ChangelogUpdateCheck updateCheck, Action onRead)
        {
            this.text = text;
            this.document = document;
            this.updateCheck = updateCheck;

            style.flexGrow = 1;
            style.minHeight = 0;

            // Starts hidden with empty text; Refresh fills it in and shows it.
            outdated = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Warning);
            outdated.style.marginBottom = 8;
            outdated.style.display = DisplayStyle.None;
            Add(outdated);

            // flexGrow with a zero minHeight on both the page and the card lets them shrink to the
            // available height, so the scroll view takes the overflow.
            var card = new SectionCard(null, null);
            card.style.flexGrow = 1;
            card.style.minHeight = 0;
            card.FillBody();
            Add(card);

            var scroll = ListControls.MakeScrollView(false);
            card.AddContent(scroll);
            // Item text uses the language active now; a later language change does not rebuild
            // these rows.
            foreach (var entry in document.Entries)
            {
                scroll.Add(BuildEntry(entry));
            }

            // Opening the page counts as reading whatever is unread, so the badge clears now.
            RegisterCallback<AttachToPanelEvent>(_ => onRead());
        }

        /// <summary>
        /// Can be called any number of times: it hides the label while no newer version is known,
        /// and otherwise shows it with LatestVersion formatted into the changelogOutdated text.
        /// </summary>
        internal void Refresh()
        {
            if (!updateCheck.HasUpdate)
            {
                outdated.style.display = DisplayStyle.None;
                return;
            }

            outdated.text = text.Format("changelogOutdated", updateCheck.LatestVersion);
            outdated.style.display = DisplayStyle.Flex;
        }

        private VisualElement BuildEntry(ChangelogEntry entry)
        {
            var block = new VisualElement();
            block.style.marginBottom = 18;

            var heading = UiStyle.MakeActionRow();
            var title = UiStyle.MakeHeading(entry.version, 15);
            title.style.marginBottom = 0;
            heading.Add(title);
            if (entry.date.Length > 0)
            {
                var date = UiStyle.MakeLabel(entry.date, 11, UiStyle.Muted);
                date.style.marginLeft = 8;
                heading.Add(date);
            }

            // Exact string match, so an entry written as "1.2" will not be badged when the running
            // version is "1.2.0".
            if (entry.version == document.CurrentVersion)
            {
                heading.Add(new CapabilityBadge(text["changelogCurrent"], UiStyle.AccentBackground, UiStyle.Accent));
            }

            block.Add(heading);

            foreach (var section in entry.sections)
            {
                // Unknown kinds get no heading, but their items are still listed.
                var name = SectionName(section.kind);
                if (name.Length > 0)
                {
                    var kind = UiStyle.MakeLabel(name, 11, UiStyle.Accent);
                    kind.style.marginTop = 6;
                    kind.style.marginBottom = 2;
                    kind.style.unityFontStyleAndWeight = FontStyle.Bold;
                    block.Add(kind);
                }

                foreach (var item in section.items)
                {
                    var line = UiStyle.MakeLabel("· " + Describe(item), 12, UiStyle.Ink);
                    line.style.whiteSpace = WhiteSpace.Normal;
                    line.style.marginBottom = 2;
                    block.Add(line);
                }
            }

            return block;
        }

        private string Describe(ChangelogItem item)
        {
            // Chinese returns zh even when it is empty; only the English path falls back.
            if (text.Language == UiLanguage.Chinese)
            {
                return item.zh;
            }

            // Entries without an English text fall back to the Chinese one.
            return item.en.Length > 0 ? item.en : item.zh;
        }

        private string SectionName(string kind)
        {
            switch (kind)
            {
                case "added":
                    return text["changelogAdded"];
                case "changed":
                    return text["changelogChanged"];
                case "fixed":
                    return text["changelogFixed"];
                default:
                    return string.Empty;
            }
        }
    }
}
