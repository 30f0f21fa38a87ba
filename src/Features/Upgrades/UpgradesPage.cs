/*
 * Builds a two-tab settings view: one tab edits team-wide upgrade sharing plus each attribute's
 * level and cap, and the other grants, lists and clears temporary per-player levels. Edits are
 * held as drafts in the sharing switch and in Row objects. RefreshControls recomputes sliders,
 * readouts, the reduction warning and the Apply button from those drafts, and Apply passes them to
 * TeamUpgrades and then records before/after differences with RoomActivity. Refresh re-reads
 * upgrade state, reads rules from RoomStateSync when not hosting, and refreshes both tabs; it runs
 * on construction and on every attach to a panel. The temporary tab sends requests through
 * RoomAdmins when it can request, and otherwise changes TeamUpgrades directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
using static RoomTools.UI.Controls.Buttons;

namespace RoomTools.Features.Upgrades;

internal sealed class UpgradesPage : VisualElement
{
    /// <summary>
    /// Fixed width of the attribute name column, so names line up across the header and every row.
    /// </summary>
    private const int AttributeWidth = 136;
    /// <summary>
    /// Width handed to the slider helper for each level and limit editor.
    /// </summary>
    private const int EditorWidth = 160;
    /// <summary>
    /// Card width in pixels below which the table switches to the stacked compact layout.
    /// </summary>
    private const int WideTableWidth = 504;
    private readonly UiText text;
    private readonly TeamUpgrades upgrades;
    private readonly RoomStateSync roomState;
    private readonly ManualLogSource logger;
    private readonly RoomActivity activity;
    private readonly Action<string, bool> notify;
    private readonly Row[] rows;
    private readonly Toggle sharing;
    private readonly Label notice, preview;
    private readonly Button apply;
    private readonly DropdownField temporaryPlayer;
    private readonly DropdownField temporaryAttribute;
    private readonly SliderInt temporaryLevel;
    private readonly Label temporaryLevelValue;
    private readonly Button temporaryApply;
    private readonly Button temporaryClearAll;
    private readonly VisualElement temporaryList;
    private readonly List<PlayerSummary> temporaryPlayers = [];
    /// <summary>
    /// Entries shown at the last list rebuild; compared with current entries so the list is only
    /// rebuilt when something changed.
    /// </summary>
    private readonly List<(string PlayerId, int Attribute, int Level)> temporaryListEntries = [];
    private bool temporaryListEditable;
    /// <summary>
    /// Roster fingerprint built on each temporary refresh; the cache below holds the value used at
    /// the last list build, so joins or renames force a rebuild.
    /// </summary>
    private string temporaryListNames = string.Empty;
    private string temporaryListNameCache = string.Empty;
    /// <summary>
    /// The remembered selection: the actor number is matched first, then the player id, then the
    /// plain index.
    /// </summary>
    private int temporaryAttributeIndex, temporaryPlayerIndex, temporarySelectedActor;
    private string temporarySelectedId;
    /// <summary>
    /// The user's pending temporary level; it wins over an existing grant and the current level,
    /// and null means show those instead.
    /// </summary>
    private int? temporaryDraft;
    /// <summary>
    /// refreshingTemporary mutes the dropdown and slider callbacks while code sets their values;
    /// temporaryDragging stops refreshes from moving the slider under the pointer.
    /// </summary>
    private bool refreshingTemporary, temporaryDragging;
    /// <summary>
    /// editable is the last seen CanEdit, hasPlayers is true when any attribute reports players,
    /// rulesKnown is false while a non-host has no rules yet, and sharingEdited marks a pending
    /// sharing change.
    /// </summary>
    private bool editable, hasPlayers, rulesKnown, sharingEdited;

    internal UpgradesPage(UiText text, TeamUpgrades upgrades, RoomStateSync roomState,
        ManualLogSource logger, RoomActivity activity, Action<string, bool> notify)
    {
        this.text = text;
        this.upgrades = upgrades;
        this.roomState = roomState;
        this.logger = logger;
        this.activity = activity;
        this.notify = notify;
        style.flexGrow = 1;
        // A zero minimum height lets this page shrink inside its flex parent, so the inner scroll
        // views scroll instead of overflowing.
        style.minHeight = 0;

        VisualElement sharingView = new() { style = { flexGrow = 1f, minHeight = 0f } };
        VisualElement temporaryView = new() { style = { flexGrow = 1f, minHeight = 0f, display = DisplayStyle.None } };
        // Tab 0 shows sharing and tab 1 shows temporary grants; opening tab 1 refreshes it so the
        // roster is current.
        TabStrip tabs = new(0, index =>
        {
            sharingView.style.display = index == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            temporaryView.style.display = index == 1 ? DisplayStyle.Flex : DisplayStyle.None;
            if (index == 1) RefreshTemporary();
        }, text["upgradeShareTab"], text["upgradeTemporaryTab"]) { style = { marginBottom = 8f } };
        Add(tabs);
        Add(sharingView);
        Add(temporaryView);

        sharing = ToggleFields.MakeSwitch(text["upgradeShareItem"],
            _ => { sharingEdited = sharing.value != upgrades.Shared; RefreshControls(); });
        sharing.style.alignSelf = Align.FlexStart;
        sharing.style.marginBottom = 8f;
        sharingView.Add(sharing);
        notice = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Muted);
        notice.style.whiteSpace = WhiteSpace.Normal;
        sharingView.Add(notice);

        ScrollView sharingScroll = ListControls.MakeScrollView();
        // A zero flex basis sizes the scroll view from the space the column gives it rather than
        // from its content.
        sharingScroll.style.flexBasis = 0f;
        sharingView.Add(sharingScroll);
        SectionCard summary = new() { style = { flexShrink = 0f } };
        sharingScroll.Add(summary);
        VisualElement headerLine = UiStyle.MakeActionRow();
        headerLine.style.flexWrap = Wrap.NoWrap;
        headerLine.style.paddingLeft = headerLine.style.paddingRight = 8f;
        ListControls.StyleTableHeader(headerLine);
        headerLine.Add(StyleAttribute(ListControls.MakeTableHeaderLabel(text["upgradeAttribute"])));
        VisualElement headerColumns = UiStyle.MakeActionRow();
        headerColumns.style.flexWrap = Wrap.NoWrap;
        headerColumns.style.flexGrow = 1f;
        headerColumns.style.flexBasis = 0f;
        headerColumns.style.minWidth = 0f;
        headerLine.Add(headerColumns);
        headerColumns.Add(StyleColumn(ListControls.MakeTableHeaderLabel(text["upgradeLevel"])));
        headerColumns.Add(StyleColumn(ListControls.MakeTableHeaderLabel(text["upgradeLimit"])));
        summary.AddContent(headerLine);

        rows = new Row[TeamUpgrades.Attributes.Length];
        // Starts compact, and ApplyTableLayout is called once after the rows exist so the styles
        // match this flag.
        bool compactTable = true;
        void ApplyTableLayout(bool compact)
        {
            // Compact stacks each row's controls and shows per-row captions; wide shows the shared
            // header columns, and a zero basis makes level and limit split the width evenly.
            StyleLength shrinkable = compact ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
            headerColumns.style.display = compact ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (Row row in rows)
            {
                row.Line.style.flexDirection = compact ? FlexDirection.Column : FlexDirection.Row;
                row.Line.style.alignItems = compact ? Align.Stretch : Align.Center;
                row.Controls.style.flexDirection = compact ? FlexDirection.Column : FlexDirection.Row;
                row.Controls.style.alignItems = compact ? Align.Stretch : Align.Center;
                row.Controls.style.flexBasis = shrinkable;
                row.LevelCaption.style.display = row.LimitCaption.style.display =
                    compact ? DisplayStyle.Flex : DisplayStyle.None;
                // The caption's parent is the group built by AddEditor, so this sizes the whole
                // editor column.
                row.LevelCaption.parent.style.flexBasis = row.LimitCaption.parent.style.flexBasis = shrinkable;
            }
        }
        summary.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            // For example, a width of 480 is below 504 and gives compact, while 520 gives wide;
            // the early return skips restyling on geometry changes that keep the same mode.
            bool compact = evt.newRect.width < WideTableWidth;
            if (compactTable == compact) return;
            compactTable = compact;
            ApplyTableLayout(compact);
        });
        for (int i = 0; i < rows.Length; i++)
        {
            TeamUpgrades.Attribute attribute = TeamUpgrades.Attributes[i];
            Row row = rows[i] = new Row();
            VisualElement line = row.Line = UiStyle.MakeActionRow();
            line.style.flexWrap = Wrap.NoWrap;
            ListControls.StyleObjectListRow(line);
            summary.AddContent(line);
            Label name = StyleAttribute(UiStyle.MakeLabel(text["upgrade" + attribute.Name], 12, UiStyle.Ink));
            UiStyle.Truncate(name);
            name.tooltip = name.text;
            line.Add(name);

            VisualElement controls = row.Controls = UiStyle.MakeActionRow();
            controls.style.flexWrap = Wrap.NoWrap;
            controls.style.flexGrow = 1f;
            controls.style.minWidth = 0f;
            line.Add(controls);
            (row.Level, row.LevelValue, row.LevelCaption) = AddEditor(controls, text["upgradeLevel"], 0, attribute.Maximum);
            (row.Limit, row.Cap, row.LimitCaption) = AddEditor(controls, text["upgradeLimit"], 1, attribute.Maximum + 1);
            // Any level change becomes a draft, which RefreshControls then clamps to the selected
            // cap.
            row.Level.RegisterValueChangedCallback(change =>
                { row.DraftLevel = change.newValue; RefreshControls(); });
            // The limit is flagged as edited on every change, but only a value that differs from
            // AppliedLimit counts as a draft.
            row.Limit.RegisterValueChangedCallback(_ => { row.LimitEdited = true; RefreshControls(); });
        }
        ApplyTableLayout(compactTable);

        ScrollView temporaryScroll = ListControls.MakeScrollView();
        temporaryScroll.style.flexGrow = 1f;
        temporaryView.Add(temporaryScroll);
        SectionCard temporaryCard = new(text["upgradeTemporary"]) { style = { marginBottom = 8f } };
        temporaryScroll.Add(temporaryCard);
        VisualElement temporaryControls = UiStyle.MakeActionRow();
        temporaryControls.style.flexWrap = Wrap.Wrap;
        temporaryCard.AddContent(temporaryControls);
        Label playerLabel = UiStyle.MakeLabel(text["upgradeTemporaryPlayer"], 11, UiStyle.Muted);
        playerLabel.style.marginRight = 6f;
        temporaryControls.Add(playerLabel);
        // Starts with only the placeholder entry; RefreshTemporary replaces it with the roster.
        temporaryPlayer = DropdownFields.MakeDropdown([text["upgradeTemporaryNone"]], 0, 168);
        temporaryPlayer.style.marginRight = 16f;
        temporaryControls.Add(temporaryPlayer);
        Label attributeLabel = UiStyle.MakeLabel(text["upgradeTemporaryAttribute"], 11, UiStyle.Muted);
        attributeLabel.style.marginRight = 6f;
        temporaryControls.Add(attributeLabel);
        List<string> names = [];
        foreach (TeamUpgrades.Attribute attribute in TeamUpgrades.Attributes) names.Add(text["upgrade" + attribute.Name]);
        temporaryAttribute = DropdownFields.MakeDropdown(names, 0, 150);
        temporaryAttribute.style.marginRight = 16f;
        temporaryControls.Add(temporaryAttribute);
        Label levelLabel = UiStyle.MakeLabel(text["upgradeTemporaryLevel"], 11, UiStyle.Muted);
        levelLabel.style.marginRight = 6f;
        temporaryControls.Add(levelLabel);
        (temporaryLevel, temporaryLevelValue) = SliderFields.AddSliderWithReadout(
            temporaryControls,
            0, 0, 100, value => value.ToString(),
            value => { if (!refreshingTemporary) { temporaryDraft = value; RefreshTemporary(); } }, 180);
        // While the pointer is held, refreshes leave the slider alone; on release the final value
        // becomes the draft.
        temporaryLevel.RegisterCallback<PointerDownEvent>(_ => temporaryDragging = true);
        temporaryLevel.RegisterCallback<PointerUpEvent>(_ =>
        {
            temporaryDragging = false;
            temporaryDraft = temporaryLevel.value;
            RefreshTemporary();
        });
        // Clears the drag flag when pointer capture is lost without a pointer-up event.
        temporaryLevel.RegisterCallback<PointerCaptureOutEvent>(_ => temporaryDragging = false);
        temporaryLevel.parent.style.marginRight = 8f;
        temporaryApply = MakeButton(text["upgradeTemporaryApply"], ApplyTemporary);
        temporaryApply.style.marginLeft = 8f;
        temporaryControls.Add(temporaryApply);

        SectionCard listCard = new(text["upgradeTemporaryList"]);
        temporaryScroll.Add(listCard);
        temporaryClearAll = MakeButton(text["upgradeTemporaryClearAll"], ClearAllTemporary);
        listCard.Actions.Add(temporaryClearAll);
        temporaryList = new VisualElement();
        listCard.AddContent(temporaryList);
        // A user's player choice drops the draft and stores the actor number and id, so the
        // selection follows that player when the roster is reordered.
        temporaryPlayer.RegisterValueChangedCallback(_ =>
        {
            if (refreshingTemporary) return;
            temporaryDraft = null;
            temporaryPlayerIndex = temporaryPlayer.index;
            bool valid = temporaryPlayerIndex >= 0 && temporaryPlayerIndex < temporaryPlayers.Count;
            temporarySelectedActor = valid ? temporaryPlayers[temporaryPlayerIndex].ActorNumber : 0;
            temporarySelectedId = valid ? PlayerId(temporaryPlayers[temporaryPlayerIndex]) : null;
            RefreshTemporary();
        });
        // Changing the attribute drops the draft so the slider shows that attribute's grant or
        // current level.
        temporaryAttribute.RegisterValueChangedCallback(_ =>
        {
            if (refreshingTemporary) return;
            temporaryDraft = null;
            RefreshTemporary();
        });

        VisualElement buttons = UiStyle.MakeActionRow();
        buttons.style.justifyContent = Justify.SpaceBetween;
        buttons.style.paddingTop = 6f;
        buttons.style.flexShrink = 0f;
        sharingView.Add(buttons);
        preview = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Warning);
        preview.style.whiteSpace = WhiteSpace.Normal;
        preview.style.flexGrow = 1f;
        preview.style.flexBasis = 180f;
        buttons.Add(preview);
        apply = MakeButton(text["upgradeApplyLevel"], Apply, ButtonTone.Primary);
        apply.style.marginLeft = StyleKeyword.Auto;
        buttons.Add(apply);

        // Refreshes on every attach so a reopened panel shows current state.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        Refresh();
    }

    /// <summary>
    /// Fixed-width name label that will not flex-shrink but is capped at its parent's width.
    /// </summary>
    private static Label StyleAttribute(Label label)
    {
        label.style.width = AttributeWidth;
        label.style.maxWidth = Length.Percent(100f);
        label.style.flexShrink = 0;
        return label;
    }

    /// <summary>
    /// Makes an equal-share column: grow 1, basis 0 and minimum width 0 split free width evenly
    /// whatever the content.
    /// </summary>
    private static T StyleColumn<T>(T column) where T : VisualElement
    {
        column.style.flexGrow = 1f;
        column.style.flexBasis = 0f;
        column.style.minWidth = 0f;
        column.style.paddingRight = 8f;
        return column;
    }

    /// <summary>
    /// Builds a caption, slider and readout group; the slider starts at the minimum with no change
    /// callback, so callers register their own. The caption is returned so the compact layout can
    /// show or hide it.
    /// </summary>
    private static (SliderInt Slider, Label Readout, Label Caption) AddEditor(
        VisualElement parent, string caption, int minimum, int maximum)
    {
        VisualElement group = StyleColumn(UiStyle.MakeActionRow());
        group.style.flexWrap = Wrap.NoWrap;
        parent.Add(group);
        Label label = UiStyle.MakeLabel(caption, 11, UiStyle.Muted);
        label.style.width = 52f;
        label.style.flexShrink = 0f;
        group.Add(label);
        (SliderInt slider, Label readout) = SliderFields.AddSliderWithReadout(
            group, minimum, minimum, maximum, amount => amount.ToString(), null, EditorWidth);
        slider.parent.style.flexGrow = 1f;
        slider.parent.style.flexBasis = 0f;
        readout.style.width = 86f;
        readout.style.flexShrink = 0f;
        UiStyle.Truncate(readout);
        slider.tooltip = caption;
        return (slider, readout, label);
    }

    internal void Refresh()
    {
        bool canEdit = upgrades.CanEdit;
        bool stateChanged = editable != canEdit;
        editable = canEdit;
        hasPlayers = false;
        // Counts as hosting when there is no room or this client hosts it; only then are rules
        // read from TeamUpgrades.
        bool hosting = RoomControls.CurrentRoom == null || RoomControls.HostRoom != null;
        // Room rules hold the sharing flag at index 0 (1 means shared) and attribute i's limit at
        // index i+1; null means none received yet.
        int[] displayedRules = hosting ? null : roomState.UpgradeRules;
        rulesKnown = hosting || displayedRules != null;
        // A change in edit permission discards all pending drafts.
        if (stateChanged) ClearDraft();
        if (!sharingEdited) sharing.SetSwitchValue(
            hosting ? upgrades.Shared : displayedRules is null ? null : displayedRules[0] == 1);
        for (int i = 0; i < rows.Length; i++)
        {
            Row row = rows[i];
            (int lowest, int highest, int players) = upgrades.Read(i);
            hasPlayers |= players > 0;
            row.Highest = highest;
            row.AppliedLimit = hosting
                ? upgrades.GetRule(i).Limit
                : displayedRules is null ? 0 : displayedRules[i + 1];
            // For example, lowest 2 and highest 5 show "2–5", equal levels of 3 show "3", and no
            // players show "—".
            row.CurrentRange = players == 0 ? "—" : lowest == highest ? $"{highest}" : $"{lowest}–{highest}";
            // An unedited limit slider follows the applied rule; a limit of 0 means no cap, so the
            // slider goes to its top (unlimited) value.
            if (!row.LimitEdited) row.Limit.SetSliderValue(row.AppliedLimit > 0 ? row.AppliedLimit : row.Limit.highValue);
        }
        // Messages are checked in order: not host, no upgrades instance, outside a run, then no
        // edit permission or no players; the notice is empty only when editing can proceed.
        notice.text = !hosting ? text[rulesKnown ? "upgradeHostOnly" : "upgradeHostPending"]
            : TeamUpgrades.Instance == null ? text["upgradeUnavailable"]
            : !TeamUpgrades.InRun ? text["upgradeOutsideRun"]
            : !editable || !hasPlayers ? text["upgradeWaiting"]
            : string.Empty;
        notice.style.display = notice.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        RefreshControls();
        RefreshTemporary();
    }

    private void RefreshControls()
    {
        // Editing needs both permission and at least one attribute with players.
        bool writable = editable && hasPlayers;
        UiStyle.SetControlEnabled(sharing, writable);
        bool hasDraft = sharingEdited;
        List<string> reducedAttributes = [];
        for (int i = 0; i < rows.Length; i++)
        {
            Row row = rows[i];
            int selectedLimit = row.SelectedLimit;
            // The effective cap; an unlimited selection falls back to the attribute maximum.
            int control = selectedLimit > 0 ? selectedLimit : TeamUpgrades.Attributes[i].Maximum;
            // The level to commit is the draft, or the current highest, clamped to the cap:
            // highest 7 with a cap of 4 and no draft gives 4.
            int committed = Math.Min(row.DraftLevel ?? row.Highest, control);
            // The value is lowered before the slider's top is lowered, then set to the committed
            // level.
            if (row.Level.value > control) row.Level.SetSliderValue(control);
            row.Level.highValue = control;
            if (row.Level.value != committed) row.Level.SetSliderValue(committed);
            // The cap readout shows "—" while rules are unknown, and the unlimited text for 0.
            row.Cap.text = !rulesKnown ? "—" : selectedLimit == 0 ? text["upgradeUnlimited"] : $"{selectedLimit}";
            bool limitChanged = row.LimitEdited && selectedLimit != row.AppliedLimit;
            // With a level draft, a level below the current highest is a reduction; without one,
            // only a changed real cap below the highest counts, e.g. highest 6 with the limit
            // moved from unlimited to 4, shown as "6 → 4".
            bool reducesLevel = row.DraftLevel.HasValue
                ? committed < row.Highest
                : limitChanged && selectedLimit > 0 && selectedLimit < row.Highest;
            row.LevelValue.text = row.DraftLevel.HasValue || reducesLevel
                ? $"{row.CurrentRange} → {committed}"
                : row.CurrentRange;
            row.LevelValue.tooltip = row.LevelValue.text;
            // Apply is enabled by a sharing edit, a level draft or a changed limit; a limit edited
            // back to its applied value does not count.
            hasDraft |= row.DraftLevel.HasValue || limitChanged;
            if (reducesLevel) reducedAttributes.Add(text["upgrade" + TeamUpgrades.Attributes[i].Name]);
            UiStyle.SetControlEnabled(row.Controls, writable);
        }
        preview.text = reducedAttributes.Count > 0
            ? text.Format("upgradeReductions", string.Join(", ", reducedAttributes))
            : string.Empty;
        preview.style.display = reducedAttributes.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        UiStyle.SetControlEnabled(apply, hasDraft && writable);
    }

    private void Apply()
    {
        (int? Level, int? Limit)[] drafts = Array.ConvertAll(rows, row => (
            row.DraftLevel.HasValue ? (int?)row.Level.value : null,
            row.LimitEdited && row.SelectedLimit != row.AppliedLimit ? (int?)row.SelectedLimit : null));
        bool wasShared = upgrades.Shared;
        (int Lowest, int Highest, int Limit)[] before = new (int, int, int)[rows.Length];
        // Snapshot before applying, so the activity log can record only what actually changed.
        for (int i = 0; i < rows.Length; i++) before[i] = ReadValues(i);
        bool applied = false;
        // An exception is logged and treated as not applied, and the comparison below still runs.
        try { applied = upgrades.Apply(sharing.value, drafts); }
        catch (Exception exception) { logger.LogError($"Team upgrade operation failed: {exception}"); }
        List<(string, string, int, int, int, int)> changes = [];
        if (wasShared != upgrades.Shared)
        {
            int oldValue = wasShared ? 1 : 0, newValue = upgrades.Shared ? 1 : 0;
            // A sharing change is logged with an empty attribute key and 0/1 values, with low and
            // high both set to the same value.
            changes.Add(("", "upgradeShareItem", oldValue, oldValue, newValue, newValue));
        }
        for (int i = 0; i < rows.Length; i++)
        {
            (int oldLowest, int oldHighest, int oldLimit) = before[i];
            (int newLowest, int newHighest, int newLimit) = ReadValues(i);
            string attribute = "upgrade" + TeamUpgrades.Attributes[i].Name;
            // A level change is recorded when either end of the team's level range moved.
            if (oldLowest != newLowest || oldHighest != newHighest) changes.Add((
                attribute, "upgradeLevel",
                oldLowest, oldHighest, newLowest, newHighest));
            if (oldLimit != newLimit)
                changes.Add((attribute, "upgradeLimit", oldLimit, oldLimit, newLimit, newLimit));
        }
        // The attempt is recorded even when it failed, with whatever differences were observed.
        activity.AddUpgradeAction(applied, changes.ToArray());
        // Drafts are kept after a failure so the user can retry.
        if (applied) ClearDraft();
        Refresh();
        notify(text[applied ? "upgradeRuleApplied" : "upgradeApplyFailed"], applied);
    }

    /// <summary>
    /// Current lowest and highest level from Read, paired with the applied rule limit.
    /// </summary>
    private (int Lowest, int Highest, int Limit) ReadValues(int index)
    {
        (int lowest, int highest, _) = upgrades.Read(index);
        return (lowest, highest, upgrades.GetRule(index).Limit);
    }

    private void ClearDraft()
    {
        sharingEdited = false;
        foreach (Row row in rows)
        {
            row.DraftLevel = null;
            row.LimitEdited = false;
        }
    }

    /// <summary>
    /// Widgets and draft state for one attribute row; Highest is the team's current top level and
    /// AppliedLimit is the rule in force, where 0 means no cap.
    /// </summary>
    private sealed class Row
    {
        internal VisualElement Line, Controls;
        internal Label LevelCaption, LimitCaption;
        internal SliderInt Level, Limit;
        internal Label LevelValue, Cap;
        internal int? DraftLevel;
        internal bool LimitEdited;
        internal int Highest, AppliedLimit;
        /// <summary>
        /// The limit slider's top position reads as 0, which means unlimited.
        /// </summary>
        internal int SelectedLimit => Limit.value == Limit.highValue ? 0 : Limit.value;
        internal string CurrentRange = "—";
    }

    private void RefreshTemporary()
    {
        // Set inside try/finally so an exception cannot leave the change callbacks muted.
        refreshingTemporary = true;
        try
        {
            string selectedId = temporarySelectedId;
            int selectedActor = temporarySelectedActor;
            // Refills the same list, which the dropdown indices and TrySelectedTemporary rely on.
            PlayerRoster.ReadInto(temporaryPlayers);
            List<string> names = [.. temporaryPlayers.Select(player => string.IsNullOrWhiteSpace(player.Name)
                ? text["unnamed"] : player.Name)];
            // With no players the placeholder keeps the dropdown non-empty; index 0 then lies
            // beyond the roster and selected is null.
            if (names.Count == 0) names.Add(text["upgradeTemporaryNone"]);
            // One line per player with actor number, id and name, compared by RefreshTemporaryList
            // to detect roster changes.
            temporaryListNames = string.Join("\n", temporaryPlayers.Select(player =>
                $"{player.ActorNumber}={PlayerId(player)}={player.Name}"));
            int index = -1;
            if (selectedActor > 0)
                index = temporaryPlayers.FindIndex(player => player.ActorNumber == selectedActor);
            if (index < 0 && !string.IsNullOrEmpty(selectedId))
                index = temporaryPlayers.FindIndex(player => PlayerId(player) == selectedId);
            // Falls back to the previous index when it is in range, otherwise to 0.
            if (index < 0) index = temporaryPlayerIndex < temporaryPlayers.Count ? temporaryPlayerIndex : 0;
            // A dropdown index of -1 passes through the line above, so it is raised to 0 here.
            if (index < 0) index = 0;
            // Choices are reassigned only when they differ, and the value is set without notify so
            // no change callback runs.
            if (!temporaryPlayer.choices.SequenceEqual(names)) temporaryPlayer.choices = names;
            if (temporaryPlayer.value != names[index]) temporaryPlayer.SetValueWithoutNotify(names[index]);
            temporaryPlayerIndex = index;
            PlayerSummary? selected = index < temporaryPlayers.Count ? temporaryPlayers[index] : null;
            temporarySelectedActor = selected?.ActorNumber ?? 0;
            temporarySelectedId = selected is null ? null : PlayerId(selected.Value);
            // Clamps the attribute index into range, which also turns a -1 dropdown index into 0.
            int selectedAttribute = Math.Max(0, Math.Min(temporaryAttribute.index,
                TeamUpgrades.Attributes.Length - 1));
            temporaryAttributeIndex = selectedAttribute;
            int maximum = TeamUpgrades.Attributes[selectedAttribute].Maximum;
            if (temporaryLevel.highValue != maximum) temporaryLevel.highValue = maximum;
            string steamId = selected is null ? null : PlayerId(selected.Value);
            int currentLevel = string.IsNullOrEmpty(steamId)
                ? 0 : upgrades.ReadPlayerLevel(selectedAttribute, steamId);
            int? existing = string.IsNullOrEmpty(steamId)
                ? null : upgrades.TemporaryLevel(selectedAttribute, steamId);
            // The draft, then an existing grant, then the current level, clamped to the maximum:
            // with a maximum of 5 and an existing grant of 8, the slider shows 5.
            int value = Math.Min(temporaryDraft ?? existing ?? currentLevel, maximum);
            if (!temporaryDragging && temporaryLevel.value != value) temporaryLevel.SetSliderValue(value);
            temporaryLevelValue.text = temporaryLevel.value.ToString();
            // Attribute, level and apply need edit permission and a real player; the player
            // dropdown needs permission only.
            bool ready = upgrades.CanEdit && selected.HasValue;
            UiStyle.SetControlEnabled(temporaryPlayer, upgrades.CanEdit);
            UiStyle.SetControlEnabled(temporaryAttribute, ready);
            UiStyle.SetControlEnabled(temporaryLevel, ready);
            UiStyle.SetControlEnabled(temporaryApply, ready);
            // Clear-all is enabled only while at least one grant exists.
            UiStyle.SetControlEnabled(temporaryClearAll, upgrades.CanEdit && upgrades.TemporaryEntries.Any());
            RefreshTemporaryList();
        }
        finally { refreshingTemporary = false; }
    }

    /// <summary>
    /// Returns null when no avatar resolves; the avatar test uses Unity's object truthiness, so a
    /// destroyed avatar also gives null.
    /// </summary>
    private static string PlayerId(PlayerSummary player)
    {
        PlayerAvatar avatar = PlayerRoster.ResolveAvatar(player);
        return avatar ? SemiFunc.PlayerGetSteamID(avatar) : null;
    }

    private void RefreshTemporaryList()
    {
        (string PlayerId, int Attribute, int Level)[] entries =
            [.. upgrades.TemporaryEntries.OrderBy(entry => entry.Id, StringComparer.Ordinal)
                .ThenBy(entry => entry.Attribute)];
        bool editable = upgrades.CanEdit;
        // Skips the rebuild when entries, edit permission and roster are unchanged; the
        // child-count test forces the first build.
        if (temporaryList.childCount > 0 && editable == temporaryListEditable
            && temporaryListNames == temporaryListNameCache
            && entries.SequenceEqual(temporaryListEntries)) return;
        temporaryListEntries.Clear();
        temporaryListEntries.AddRange(entries);
        temporaryListEditable = editable;
        temporaryListNameCache = temporaryListNames;
        temporaryList.Clear();
        if (entries.Length == 0)
        {
            temporaryList.Add(UiStyle.MakeLabel(text["upgradeTemporaryNone"], 11, UiStyle.Muted));
            return;
        }
        foreach ((string playerId, int attribute, int level) in entries)
        {
            // With no match the default summary has a null name, so the raw id is shown instead.
            string name = temporaryPlayers.FirstOrDefault(player =>
                PlayerId(player) == playerId).Name;
            if (string.IsNullOrWhiteSpace(name)) name = playerId;
            // An attribute index outside the table is shown as its number.
            string attributeName = attribute >= 0 && attribute < TeamUpgrades.Attributes.Length
                ? text["upgrade" + TeamUpgrades.Attributes[attribute].Name] : attribute.ToString();
            VisualElement row = UiStyle.MakeActionRow();
            row.style.paddingTop = row.style.paddingBottom = 3f;
            Label label = UiStyle.MakeLabel($"{name} · {attributeName}: {level}", 11, UiStyle.Ink);
            label.style.flexGrow = 1f;
            label.style.whiteSpace = WhiteSpace.Normal;
            row.Add(label);
            // Each button captures its own entry's id and attribute; a requesting client sends a
            // clear request, otherwise the grant is cleared locally, and the tab refreshes either
            // way.
            Button clear = MakeButton(text["upgradeTemporaryClear"], () =>
            {
                RoomAdmins admins = RoomAdmins.Instance;
                if (admins != null && admins.CanRequest)
                    notify(text[admins.SendTemporaryClear(playerId, attribute)], true);
                else upgrades.ClearTemporary(playerId, attribute);
                RefreshTemporary();
            });
            UiStyle.SetControlEnabled(clear, editable);
            row.Add(clear);
            temporaryList.Add(row);
        }
    }

    /// <summary>
    /// A requesting client sends the grant by player id; otherwise the host needs a resolved avatar
    /// and sets it directly, keeping the draft if that fails.
    /// </summary>
    private void ApplyTemporary()
    {
        if (!TrySelectedTemporary(out PlayerSummary player)) return;
        RoomAdmins admins = RoomAdmins.Instance;
        if (admins != null && admins.CanRequest)
        {
            string steamId = PlayerId(player);
            if (string.IsNullOrEmpty(steamId)) { notify(text["upgradeTemporaryUnavailable"], false); return; }
            string result = admins.SendTemporary(steamId, temporaryAttributeIndex, temporaryLevel.value);
            // The result is a text key, and only "adminRequestSent" counts as success.
            notify(text[result], result == "adminRequestSent");
            return;
        }
        PlayerAvatar avatar = PlayerRoster.ResolveAvatar(player);
        if (!avatar) { notify(text["upgradeTemporaryUnavailable"], false); return; }
        bool applied = upgrades.SetTemporary(avatar, temporaryAttributeIndex, temporaryLevel.value);
        if (applied) temporaryDraft = null;
        RefreshTemporary();
        notify(text[applied ? "upgradeTemporaryApplied" : "upgradeApplyFailed"], applied);
    }

    private void ClearAllTemporary()
    {
        RoomAdmins admins = RoomAdmins.Instance;
        if (admins != null && admins.CanRequest)
        {
            // An empty id and attribute -1 request clearing every grant.
            string result = admins.SendTemporaryClear(string.Empty, -1);
            notify(text[result], result == "adminRequestSent");
            return;
        }
        bool cleared = upgrades.ClearAllTemporary();
        if (cleared) temporaryDraft = null;
        RefreshTemporary();
        notify(text[cleared ? "upgradeTemporaryClearedAll" : "upgradeApplyFailed"], cleared);
    }

    /// <summary>
    /// Succeeds only while the stored index points into the current roster; the placeholder row
    /// fails here.
    /// </summary>
    private bool TrySelectedTemporary(out PlayerSummary player)
    {
        if (temporaryPlayerIndex >= 0 && temporaryPlayerIndex < temporaryPlayers.Count)
        {
            player = temporaryPlayers[temporaryPlayerIndex];
            return true;
        }
        player = default;
        return false;
    }
}
