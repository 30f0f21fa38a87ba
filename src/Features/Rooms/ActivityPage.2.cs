/*
 * Shows the activity entries of a RoomActivity as a searchable list, newest position first. The
 * constructor builds a card holding a search field and a scroll view. Attaching to a panel calls
 * Refresh, which calls Render only while the page is on a panel and its stored revision differs
 * from the activity's. Editing the search text always re-renders. Render records the revision,
 * clears the rows, builds each entry's place, actor and detail text, skips entries not matching
 * the query, and adds a placeholder label when no row remains.
 */
using System;
using System.Collections.Generic;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

internal sealed class ActivityPage : VisualElement
{
    private readonly UiText text;
    private readonly RoomActivity activity;
    private readonly TextField search;
    private readonly ScrollView rows;
    /// <summary>
    /// Starts at -1 so the first Refresh renders unless the activity's revision is itself -1.
    /// </summary>
    private int revision = -1;

    internal ActivityPage(UiText text, RoomActivity activity)
    {
        this.text = text;
        this.activity = activity;
        style.flexGrow = 1f;
        style.minHeight = 0f;
        var card = UiStyle.MakeCard();
        card.style.flexGrow = 1f;
        card.style.minHeight = 0f;
        Add(card);
        search = TextFields.MakeTextField(250, TextAnchor.MiddleLeft);
        search.style.maxWidth = Length.Percent(100);
        search.textEdition.placeholder = text["activitySearch"];
        search.style.marginBottom = 8;
        card.Add(search);
        rows = ListControls.MakeScrollView(false);
        card.Add(rows);
        search.RegisterValueChangedCallback(_ =>
        {
            Render();
            // Filtering can shorten the list, so the scroll position is reset to the top after
            // each re-render.
            rows.scrollOffset = Vector2.zero;
        });
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    internal void Refresh()
    {
        // While detached nothing is built; the attach callback repeats this check once the page is
        // shown.
        if (panel != null && revision != activity.Revision)
        {
            Render();
        }
    }

    /// <summary>
    /// For "upgradeShareItem" only min is read, as an on/off flag. For "upgradeLimit" a min of 0
    /// reads as unlimited. Otherwise equal bounds give one number and unequal ones a range, e.g. 3
    /// and 5 give "3–5".
    /// </summary>
    private string FormatValue(string field, int min, int max)
    {
        if (field == "upgradeShareItem")
            return text[min != 0 ? "activityEnabled" : "activityDisabled"];
        if (field == "upgradeLimit" && min == 0)
            return text["upgradeUnlimited"];
        return min == max ? $"{min}" : $"{min}–{max}";
    }

    private void Render()
    {
        revision = activity.Revision;
        rows.Clear();
        string query = search.value?.Trim() ?? string.Empty;
        // Walks from the last entry to the first, so the entry at the highest index is shown on
        // top.
        for (int index = activity.Entries.Count - 1; index >= 0; index--)
        {
            var entry = activity.Entries[index];
            var (level, key, pickup, extraction) = entry.Subject;
            // A level name wins over a localization key. With neither, place starts empty and may
            // still gain extraction and pickup parts.
            string place = level != null ? text.MapName(level) : key == null ? string.Empty : text[key];
            if (!string.IsNullOrEmpty(extraction))
                place = place.Length > 0 ? $"{extraction} · {place}" : extraction;
            if (pickup > 0)
                place = place.Length > 0
                    ? $"{place} · {text.Format("extractionPointNumber", pickup)}"
                    : text.Format("extractionPointNumber", pickup);
            // A blank actor reads as the local player when a place is known, otherwise as unnamed.
            string actorName = string.IsNullOrWhiteSpace(entry.Actor)
                ? text[place.Length > 0 ? "activityLocalPlayer" : "unnamed"]
                : entry.Actor;
            // An empty query matches every entry, since Contains of an empty string is true.
            // Profile is compared ordinally, the other fields by current culture.
            if (!actorName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !entry.Profile.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !entry.Operator.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !place.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                continue;
            var row = new VisualElement();
            ListControls.StyleListRow(row);
            row.style.paddingTop = row.style.paddingBottom = 6f;
            var title = UiStyle.MakeLabel($"{entry.Time:HH:mm:ss}  ·  {text[entry.Category]}  ·  {actorName}", 12, UiStyle.Ink);
            title.style.whiteSpace = WhiteSpace.NoWrap;
            title.tooltip = entry.Profile;
            row.Add(title);
            string body = entry.Stun.Length > 0
                ? text.Format("activityWaitDetail", text[entry.Stun], entry.Seconds)
                : string.Empty;
            if (entry.Rule.Length > 0)
                body += (body.Length > 0 ? " · " : "") + text[entry.Rule];
            if (place.Length > 0)
                body = place + (body.Length > 0 ? " · " + body : "");
            if (entry.Operator.Length > 0)
                body = text.Format("activityOperator", entry.Operator) + (body.Length > 0 ? " · " + body : "");
            var changes = entry.Changes;
            if (changes != null)
            {
                var lines = new List<string>(changes.Length + 1);
                if (body.Length > 0)
                    lines.Add(body);
                foreach (var (prefix, field, before, after, old, now) in changes)
                {
                    string name = prefix.Length == 0 ? text[field] : $"{text[prefix]} · {text[field]}";
                    // The first value pair forms the left side of the arrow and the second pair
                    // the right side.
                    string from = FormatValue(field, before, after);
                    string to = FormatValue(field, old, now);
                    lines.Add($"{name}  {from} → {to}");
                }
                body = string.Join("\n", lines);
            }
            if (body.Length > 0)
            {
                var details = UiStyle.MakeLabel(body, 11, UiStyle.Muted);
                details.style.whiteSpace = WhiteSpace.NoWrap;
                row.Add(details);
            }
            rows.Add(row);
        }
        // Reached with no rows both when the activity has no entries and when the query filters
        // all of them out.
        if (rows.childCount == 0)
            rows.Add(UiStyle.MakeLabel(text["activityEmpty"], 12, UiStyle.Muted));
    }
}
