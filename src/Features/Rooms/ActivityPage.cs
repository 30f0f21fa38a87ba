/*
 * Builds a page that lists room activity entries from newest to oldest and filters them by a
 * search box. The constructor adds three switches that write straight to their config entries,
 * then a search field and a scroll view. Render rebuilds every row and records the activity
 * revision it drew. Refresh rebuilds only while the page is attached to a panel and that revision
 * has changed. Attaching the page calls Refresh, and editing the search text re-renders the list
 * and scrolls it back to the top.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

// Room activity log with a search box and switches for the extra logs.
internal sealed class ActivityPage : VisualElement
{
    readonly UiText text;
    readonly RoomActivity activity;
    readonly TextField search;
    readonly ScrollView rows;
    /// <summary>
    /// Starts at -1, so the first Refresh renders unless activity.Revision is also -1.
    /// </summary>
    int revision = -1;

    internal ActivityPage(UiText text, RoomActivity activity, ConfigEntry<bool> loadingPerformanceLog, ConfigEntry<bool> loadingPanelLog, ConfigEntry<bool> lateJoinLog)
    {
        this.text = text;
        this.activity = activity;
        style.flexGrow = 1; style.minHeight = 0;
        var list = new SectionCard(); list.style.flexGrow = 1; list.style.minHeight = 0; Add(list);
        var logBar = UiStyle.MakeActionRow(); logBar.style.marginBottom = 8; logBar.style.flexWrap = Wrap.Wrap; list.AddContent(logBar);
        // Each switch starts from the entry's current value and writes the new value to it on
        // every toggle.
        logBar.AddCompactSwitch(text["loadPerformanceLog"], loadingPerformanceLog.Value, enabled => loadingPerformanceLog.Value = enabled).tooltip = text["loadPerformanceLogHint"];
        logBar.AddCompactSwitch(text["loadPanelLog"], loadingPanelLog.Value, enabled => loadingPanelLog.Value = enabled).tooltip = text["loadPanelLogHint"];
        logBar.AddCompactSwitch(text["lateJoinLog"], lateJoinLog.Value, enabled => lateJoinLog.Value = enabled).tooltip = text["lateJoinLogHint"];
        search = TextFields.MakeTextField(250, TextAnchor.MiddleLeft);
        search.style.maxWidth = Length.Percent(100); search.textEdition.placeholder = text["activitySearch"]; search.style.marginBottom = 8;
        list.AddContent(search); rows = ListControls.MakeScrollView(false); list.AddContent(rows);
        search.RegisterValueChangedCallback(_ => { Render(); rows.scrollOffset = Vector2.zero; });
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    internal void Refresh()
    {
        // While the page is detached, panel is null and no rows are built; an unchanged revision
        // skips the rebuild.
        if (panel != null && revision != activity.Revision) Render();
    }

    // Rebuilds the activity rows, newest first, filtered by the search text.
    void Render()
    {
        revision = activity.Revision;
        rows.Clear();
        // A null value counts as empty, and an empty query matches every entry.
        var query = search.value?.Trim() ?? string.Empty;
        // Walks from the last entry to the first, so later entries show at the top.
        for (var i = activity.Entries.Count - 1; i >= 0; i--)
        {
            var (time, kind, name, steamId, status, waitReason, waitNumber, actor, (level, levelKey, extractionNumber, levelLabel), changes) = activity.Entries[i];
            // A set level gives its map name; otherwise levelKey is localized, and null gives
            // empty text.
            var levelText = level ? text.MapName(level) : levelKey == null ? string.Empty : text[levelKey];
            if (!string.IsNullOrEmpty(levelLabel)) levelText = levelText.Length > 0 ? levelLabel + " · " + levelText : levelLabel;
            // With label "A", map text "M" and extraction number 2, the place reads "A · M · "
            // followed by the formatted extraction text.
            if (extractionNumber > 0) levelText = levelText.Length > 0 ? levelText + " · " + text.Format("extractionPointNumber", extractionNumber) : text.Format("extractionPointNumber", extractionNumber);
            // A blank name shows "activityLocalPlayer" when there is place text, and "unnamed"
            // otherwise.
            var player = string.IsNullOrWhiteSpace(name) ? text[levelText.Length > 0 ? "activityLocalPlayer" : "unnamed"] : name;
            // The Steam id is matched ordinally and the other fields by current culture; setting
            // changes are never searched.
            if (!(player.Contains(query, System.StringComparison.CurrentCultureIgnoreCase) || steamId.Contains(query, System.StringComparison.OrdinalIgnoreCase) || actor.Contains(query, System.StringComparison.CurrentCultureIgnoreCase) || levelText.Contains(query, System.StringComparison.CurrentCultureIgnoreCase))) continue;
            var row = new VisualElement(); ListControls.StyleListRow(row); row.style.paddingTop = row.style.paddingBottom = 6;
            var label = UiStyle.MakeLabel($"{time:HH:mm:ss}  ·  {text[kind]}  ·  {player}", 12, UiStyle.Ink); label.style.whiteSpace = WhiteSpace.Normal; label.tooltip = steamId; row.Add(label);
            var detail = waitReason.Length > 0 ? text.Format("activityWaitDetail", text[waitReason], waitNumber) : string.Empty;
            if (status.Length > 0) detail = detail + (detail.Length > 0 ? " · " : "") + text[status];
            if (levelText.Length > 0) detail = levelText + (detail.Length > 0 ? " · " + detail : "");
            // Prefixes build the order operator · place · wait · status, for example "op · M ·
            // waitDetail · status".
            if (actor.Length > 0) detail = text.Format("activityOperator", actor) + (detail.Length > 0 ? " · " + detail : "");
            if (changes != null)
            {
                // Capacity leaves room for the summary line plus one line per change.
                var details = new List<string>(changes.Length + 1);
                if (detail.Length > 0) details.Add(detail);
                foreach (var (category, field, oldMin, oldMax, newMin, newMax) in changes)
                {
                    var target = category.Length == 0 ? text[field] : text[category] + " · " + text[field];
                    var from = FormatValue(field, oldMin, oldMax);
                    var to = FormatValue(field, newMin, newMax);
                    details.Add($"{target}  {from} → {to}");
                }
                detail = string.Join("\n", details);
            }
            if (detail.Length > 0) { var detailLabel = UiStyle.MakeLabel(detail, 11, UiStyle.Muted); detailLabel.style.whiteSpace = WhiteSpace.Normal; row.Add(detailLabel); }
            rows.Add(row);
        }
        // Shown both when there are no entries and when the search matched none.
        if (rows.childCount == 0) rows.Add(UiStyle.MakeLabel(text["activityEmpty"], 12, UiStyle.Muted));
    }

    string FormatValue(string field, int min, int max)
    {
        // For the share switch only min is read: 0 shows disabled and any other value shows
        // enabled.
        if (field == "upgradeShareItem") return text[min == 0 ? "activityDisabled" : "activityEnabled"];
        if (field == "upgradeLimit" && min == 0) return text["upgradeUnlimited"];
        // Equal bounds show one number; min 3 and max 5 give "3–5".
        return min == max ? $"{min}" : $"{min}–{max}";
    }
}
