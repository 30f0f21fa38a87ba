/*
 * Builds the round panel as three tabs: a level page with run metrics, a map picker, run
 * transition buttons and the departure rule; an extraction page with the manual-extraction and
 * box-limit switches and a list of extraction points; and the shop page. Refresh is the central
 * sync step. It re-reads RunManager state, rebuilds the map choices only when the level list
 * changes, closes a confirmation that no longer applies, and re-renders the point rows only when
 * their data or permissions change. Operations go through AskForTransition or ApplyExtraction,
 * which either send an admin request or run locally through Apply, then log, notify, record to
 * activity and call Refresh.
 */
using BepInEx.Logging;
using Photon.Pun;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;

namespace RoomTools.Features.Rounds;

// The host dashboard: overview, map selection, run operations, departure rules, extraction points
// and the shop. Player-driven operations are gated by RoundControls/DepartureGate and the level;
// administrators use the request flow.
internal sealed class RoundPage : VisualElement
{
    /// <summary>
    /// The page's tab strip, built at the end of the constructor from the level, extraction and
    /// shop pages; it is this element's only child.
    /// </summary>
    internal PageTabs Tabs { get; }
    private readonly UiText text;
    private readonly ManualLogSource logger;
    private readonly ShopPage shop;
    private readonly Label currentLevel;
    private readonly Label extractionProgress;
    private readonly Toggle manualExtractionToggle;
    private readonly Toggle unlimitedBoxesToggle;
    private readonly Toggle hostOnlyDepartureToggle;
    private readonly ManualExtraction manualExtraction;
    private readonly DepartureGate departureGate;
    private readonly RoomActivity activity;
    private readonly Action<string, bool> notify;
    private readonly VisualElement extractionRows;
    /// <summary>
    /// Scratch list that RoundControls.ReadExtractionPoints fills on each Refresh. Each tuple holds
    /// the point, a status text key, whether it can be finished, and a flag that RenderPoints uses
    /// to offer and enable the cancel button.
    /// </summary>
    private readonly List<(ExtractionPoint point, string status, bool canComplete, bool points)> points = new();
    /// <summary>
    /// Snapshot of what the rows currently show. Tuples compare all four fields, so any change in
    /// status or flags makes Refresh rebuild the rows.
    /// </summary>
    private readonly List<(ExtractionPoint point, string status, bool canComplete, bool points)> displayedPoints = new();
    /// <summary>
    /// Each transition button paired with its availability check, so Refresh can re-enable the
    /// buttons without rebuilding them.
    /// </summary>
    private readonly List<(Button button, Func<bool> available)> transitionButtons = new();
    private readonly Label currentMap;
    private readonly DropdownField mapPicker;
    private readonly Button changeMap;
    /// <summary>
    /// Ordered Level list behind the dropdown; mapPicker.index indexes into it, so it must stay in
    /// the same order as mapPicker.choices.
    /// </summary>
    private readonly List<Level> selectableMaps = new();
    /// <summary>
    /// The button whose confirmation is open and the level it was opened on; both are null when
    /// nothing is pending, and Refresh uses them to close stale confirmations.
    /// </summary>
    private Button transitionTrigger;
    private Level transitionOrigin;
    /// <summary>
    /// The permission flags the current rows were rendered with; a change in either one forces
    /// RenderPoints to run again.
    /// </summary>
    private bool canOpenPoints;
    private bool canTeleportToPoints;
    /// <summary>
    /// Fixed column widths keep the name and status cells aligned from row to row.
    /// </summary>
    private const int ExtractionNameWidth = 84;
    private const int ExtractionStatusWidth = 132;

    internal RoundPage(UiText text, ManualLogSource logger, ShopPage shop,
        ManualExtraction manualExtraction, DepartureGate departureGate, RoomActivity activity,
        Action<string, bool> notify)
    {
        this.text = text;
        this.logger = logger;
        this.shop = shop;
        this.manualExtraction = manualExtraction;
        this.departureGate = departureGate;
        this.activity = activity;
        this.notify = notify;
        // A flex grow of 1 with a minimum height of 0 lets the page fill its parent and shrink
        // below its content, so the inner scroll views scroll instead of overflowing.
        style.flexGrow = 1;
        style.minHeight = 0;

        // One scroll view per tab: the level overview and the extraction settings.
        var overviewScroll = ListControls.MakeScrollView();
        var ruleScroll = ListControls.MakeScrollView();
        var overview = new SectionCard();
        overview.style.flexShrink = 0;
        overviewScroll.Add(overview);
        VisualElement metrics = UiStyle.MakeActionRow();
        metrics.style.alignItems = Align.FlexStart;
        overview.AddContent(metrics);
        // AddMetric returns the value label, which Refresh later overwrites; the dash is shown
        // until then.
        currentMap = AddMetric("currentMap", 184);
        currentLevel = AddMetric("roundCompleted", 120);

        // Exact level ScriptableObjects remain the authority for the explicit change-map operation.
        var selection = new SectionCard(text["roundMapSelection"]);
        selection.style.flexShrink = 0;
        overviewScroll.Add(selection);
        VisualElement mapRow = UiStyle.MakeControlRow(selection.Body, text["selectMap"]);
        VisualElement mapActions = UiStyle.MakeActionRow();
        mapActions.style.maxWidth = Length.Percent(100);
        mapActions.style.marginLeft = new StyleLength(StyleKeyword.Auto);
        mapRow.Add(mapActions);
        // Placeholder choice until Refresh fills in the level list.
        mapPicker = DropdownFields.MakeDropdown(new List<string> { text["noMaps"] }, 0, 194);
        mapPicker.style.marginRight = 6;
        mapPicker.style.marginBottom = 4;
        mapActions.Add(mapPicker);
        changeMap = Buttons.MakeButton(text["changeMap"], AskForMap, Buttons.ButtonTone.Caution);
        changeMap.style.flexShrink = 0;
        changeMap.style.marginBottom = 4;
        mapActions.Add(changeMap);
        // AskForMap captures its target when the button is clicked, so any change of selection
        // closes the open confirmation; otherwise the user could confirm a map other than the one
        // now shown.
        mapPicker.RegisterValueChangedCallback(_ => ConfirmationOverlay.Dismiss(changeMap));

        var operationsCard = new SectionCard(text["roundOperations"]);
        operationsCard.style.flexShrink = 0;
        overviewScroll.Add(operationsCard);
        VisualElement operations = UiStyle.MakeActionRow();
        operationsCard.AddContent(operations);
        // The destination key is only used for the activity record: "roomLevel" records the origin
        // level, an accepted "roomShop" records the level current after the run, and "roomLobby"
        // records no level.
        AddTransition("returnShop", "confirmReturnShop", "shopConfirmPrompt",
            () => RoundControls.CanGoToShop, RoundControls.TryGoToShop, "roomShop");
        AddTransition("roundRestart", "confirmRoundRestart", "roundRestartPrompt",
            () => RoundControls.CanRestart, RoundControls.TryRestart, "roomLevel");
        AddTransition("roundSkip", "confirmRoundSkip", "roundSkipPrompt",
            () => RoundControls.CanSkip, RoundControls.TrySkip, "roomShop");
        AddTransition("roundReturnLobby", "confirmReturnLobby", "roundReturnLobbyPrompt",
            () => RoundControls.CanReturnToLobby, RoundControls.TryReturnToLobby, "roomLobby");

        var rules = new SectionCard(text["departureRules"]);
        rules.style.flexShrink = 0;
        overviewScroll.Add(rules);
        VisualElement ruleActions = UiStyle.MakeActionRow();
        rules.AddContent(ruleActions);
        // The callback writes the setting only when no block reason exists. Refresh then re-reads
        // the synced value, so a refused change snaps the switch back.
        hostOnlyDepartureToggle = ruleActions.AddCompactSwitch(
            text["hostOnlyDeparture"], departureGate.HostOnlyDeparture.Value,
            enabled =>
            {
                if (departureGate.BlockReason == null)
                    departureGate.HostOnlyDeparture.Value = enabled;
                Refresh();
            });
        var departureHelp = UiStyle.MakeLabel(text["departureDenied"], 11, UiStyle.Muted);
        departureHelp.style.whiteSpace = WhiteSpace.Normal;
        departureHelp.style.marginTop = 4;
        rules.AddContent(departureHelp);

        var extractionSettings = new SectionCard();
        extractionSettings.style.flexShrink = 0;
        ruleScroll.Add(extractionSettings);
        VisualElement ruleActions2 = UiStyle.MakeActionRow();
        extractionSettings.AddContent(ruleActions2);
        manualExtractionToggle = ruleActions2.AddCompactSwitch(
            text["manualExtraction"], manualExtraction.Enabled.Value,
            enabled =>
            {
                // Writes only when unblocked; RefreshManualExtraction then shows the synced value,
                // so a refused toggle reverts.
                if (manualExtraction.BlockReason == null) manualExtraction.Enabled.Value = enabled;
                RefreshManualExtraction();
            });
        var spawnBoxRules = new SectionCard(text["spawnBoxRules"]);
        spawnBoxRules.style.flexShrink = 0;
        ruleScroll.Add(spawnBoxRules);
        VisualElement ruleActions3 = UiStyle.MakeActionRow();
        spawnBoxRules.AddContent(ruleActions3);
        unlimitedBoxesToggle = ruleActions3.AddCompactSwitch(
            text["unlimitedBoxes"], manualExtraction.UnlimitedSpawnedBoxes.Value,
            enabled =>
            {
                // The box limit has its own permission, CanConfigureBoxLimit, separate from the
                // manual-extraction block reason.
                if (manualExtraction.CanConfigureBoxLimit)
                    manualExtraction.UnlimitedSpawnedBoxes.Value = enabled;
                RefreshManualExtraction();
            });
        var spawnBoxHelp = UiStyle.MakeLabel(text["unlimitedBoxesHint"], 11, UiStyle.Muted);
        spawnBoxHelp.style.whiteSpace = WhiteSpace.Normal;
        spawnBoxHelp.style.marginTop = 4;
        spawnBoxRules.AddContent(spawnBoxHelp);
        // Sets the switch states and tooltips before the first Refresh, which only runs once the
        // page is attached.
        RefreshManualExtraction();

        var extractionCard = new SectionCard();
        extractionCard.style.flexShrink = 0;
        ruleScroll.Add(extractionCard);
        VisualElement listHeader = UiStyle.MakeActionRow();
        listHeader.style.justifyContent = Justify.SpaceBetween;
        var heading = UiStyle.MakeHeading(text["extractionPoints"], 15);
        heading.style.marginBottom = 0;
        listHeader.Add(heading);
        extractionProgress = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Muted);
        listHeader.Add(extractionProgress);
        extractionCard.AddContent(listHeader);
        extractionRows = new VisualElement();
        extractionRows.style.marginTop = 8;
        extractionCard.AddContent(extractionRows);

        // Tab order is level, extraction points, shop; the shop page is supplied by the caller and
        // refreshed through Refresh.
        Tabs = new PageTabs(text["round"],
            (text["roomLevel"], overviewScroll), (text["extractionPoints"], ruleScroll), (text["roomShop"], shop));
        Add(Tabs);

        // Re-syncs every time the page is attached to a panel, so a reopened panel never shows
        // stale state.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        // With displayedPoints empty, this renders the noExtractionPoints message.
        RenderPoints();

        // Shared metric-cell builder: a 11px muted label over a 15px heading, in one 120–184px cell.
        Label AddMetric(string key, int width)
        {
            var cell = new VisualElement();
            cell.style.width = width;
            cell.style.maxWidth = Length.Percent(100);
            cell.style.flexGrow = 1;
            cell.style.paddingRight = 12;
            cell.style.paddingBottom = 4;
            Label caption = UiStyle.MakeLabel(text[key], 11, UiStyle.Muted);
            caption.style.whiteSpace = WhiteSpace.Normal;
            cell.Add(caption);
            Label value = UiStyle.MakeHeading("—", 15);
            value.style.marginTop = 4;
            value.style.marginBottom = 0;
            cell.Add(value);
            metrics.Add(cell);
            return value;
        }

        // Shared control builder: a caution button that asks first via the shared confirmation
        // overlay. Availability is re-checked at click time.
        void AddTransition(string caption, string confirmCaption, string prompt, Func<bool> available,
            Func<Level, bool> execute, string destination)
        {
            // The handler is attached afterwards because the click lambda must capture the button
            // itself, which AskForTransition uses as the confirmation anchor.
            var button = Buttons.MakeButton(text[caption], null, Buttons.ButtonTone.Caution);
            // The caption key doubles as the action name sent in admin requests and written to the
            // log and activity.
            button.clicked += () => AskForTransition(button, text[confirmCaption], text[prompt], available, execute,
                caption, destination);
            button.style.marginRight = 6;
            button.style.marginBottom = 4;
            // Kept so Refresh can enable the button when its check passes or when an admin request
            // is possible.
            transitionButtons.Add((button, available));
            operations.Add(button);
        }
    }

    /// <summary>
    /// Re-reads all game and room state into the controls. It runs on attach, after every
    /// operation, and whenever the owner calls it, and it rebuilds the map choices and point rows
    /// only when their inputs change.
    /// </summary>
    internal void Refresh()
    {
        // The shop is refreshed only while it is attached to a panel.
        if (shop.panel != null) shop.Refresh();
        foreach ((Button button, Func<bool> available) in transitionButtons)
            UiStyle.SetControlEnabled(button, available() || RoomAdmins.CanAdminRequest);
        RunManager manager = RunManager.instance;
        Level current = manager != null ? manager.levelCurrent : null;
        // The completed-level count is shown only while the run is in a level, the shop or the
        // lobby; otherwise a dash is shown.
        currentLevel.text = manager != null && current != null && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby())
            ? $"{manager.levelsCompleted}"
            : "—";
        string phase = RoomControls.PhaseKey();
        // The map name appears only in the "roomLevel" phase; any other phase shows its localized
        // phase name instead.
        currentMap.text = phase == "roomLevel" && current != null ? MapName(current) : text[phase];

        bool canSelectMaps = RoundControls.CanChooseMap || RoomAdmins.CanAdminRequest;
        // Drops null and unnamed levels, removes repeats and sorts by display name. For example,
        // levels [B, null, A, B] become [A, B].
        Level[] availableMaps = manager != null && manager.levels != null
            ? manager.levels.Where(level => level != null && !string.IsNullOrEmpty(level.name))
                .Distinct().OrderBy(MapName).ToArray()
            : Array.Empty<Level>();
        // Rebuilding only on change keeps the user's selection from being reset on every Refresh.
        if (!selectableMaps.SequenceEqual(availableMaps))
        {
            // Remembers the chosen Level before the list is cleared; if the index is out of range,
            // it falls back to the current level.
            Level selected = mapPicker.index >= 0 && mapPicker.index < selectableMaps.Count
                ? selectableMaps[mapPicker.index] : current;
            selectableMaps.Clear();
            selectableMaps.AddRange(availableMaps);
            List<string> choices = selectableMaps.Select(MapName).ToList();
            // Sorting puts equal display names next to each other, and each one gets a 1-based
            // position suffix, for example ["Mine", "Mine", "Port"] becomes ["Mine (1)", "Mine
            // (2)", "Port"].
            HashSet<string> duplicateNames = choices.GroupBy(name => name)
                .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
            for (int index = 0; index < choices.Count; index++)
                if (duplicateNames.Contains(choices[index])) choices[index] = $"{choices[index]} ({index + 1})";
            // With no maps, index 0 points at the placeholder, but the picker and button are
            // disabled because selectableMaps is empty.
            mapPicker.choices = choices.Count > 0 ? choices : new List<string> { text["noMaps"] };
            // IndexOf returns -1 when the remembered level is gone or null, so the picker falls
            // back to the first map.
            mapPicker.index = Math.Max(0, selectableMaps.IndexOf(selected));
        }
        UiStyle.SetControlEnabled(mapPicker, selectableMaps.Count > 0 && canSelectMaps);
        UiStyle.SetControlEnabled(changeMap, selectableMaps.Count > 0 && canSelectMaps);

        // The pending confirmation is closed if the level changed since it opened or its button
        // has become disabled, so it cannot run against a different level.
        if (transitionTrigger != null && (transitionOrigin != current || !transitionTrigger.enabledInHierarchy))
        {
            ConfirmationOverlay.Dismiss(transitionTrigger);
            transitionTrigger = null;
            transitionOrigin = null;
        }

        // Refills points in place; displayedPoints is compared against it below.
        RoundControls.ReadExtractionPoints(points);
        RefreshManualExtraction();
        RefreshDepartureRule();
        bool showExtractionActions = RoundControls.CanGoToShop || RoomAdmins.CanAdminRequest;
        bool canMoveOwnCharacter = PlayerRoster.CanMoveLocalPlayer;
        // Rows are rebuilt when the point data changes or when either permission flag changes,
        // because those flags decide which buttons are enabled.
        if (!points.SequenceEqual(displayedPoints) || canOpenPoints != showExtractionActions
            || canTeleportToPoints != canMoveOwnCharacter)
        {
            canOpenPoints = showExtractionActions;
            canTeleportToPoints = canMoveOwnCharacter;
            displayedPoints.Clear();
            displayedPoints.AddRange(points);
            RenderPoints();
        }
    }

    /// <summary>
    /// Closes the overlay, resets the shop, forgets the pending confirmation and empties the
    /// rendered points, so the next Refresh rebuilds the rows whenever any points exist.
    /// </summary>
    internal void Reset()
    {
        ConfirmationOverlay.Dismiss(this);
        shop.Reset();
        transitionTrigger = null;
        transitionOrigin = null;
        displayedPoints.Clear();
        RenderPoints();
    }

    private void RefreshDepartureRule()
    {
        string reason = departureGate.BlockReason;
        // A null value means the room setting has no synced value yet; the switch then shows no
        // fixed state and stays disabled.
        bool? hostOnly = RoomStateSync.Read(departureGate.HostOnlyDeparture);
        hostOnlyDepartureToggle.SetSwitchValue(hostOnly);
        UiStyle.SetControlEnabled(hostOnlyDepartureToggle, reason == null && hostOnly.HasValue);
        // The tooltip shows the block reason key, except that "midRunHostOnly" with no synced
        // value shows the pending message; when nothing blocks, it shows the general departure
        // help.
        hostOnlyDepartureToggle.tooltip = text[reason == "midRunHostOnly" && !hostOnly.HasValue
            ? "roomSettingsPending" : reason ?? "departureDenied"];
    }

    // Administrators send a request; otherwise the operation is confirmed first and then run
    // against the level it was started from.
    private void AskForTransition(Button button, string caption, string prompt, Func<bool> available,
        Func<Level, bool> execute, string action, string destination, Level selectedMap = null)
    {
        RoomAdmins admins = RoomAdmins.Instance;
        // Admins skip the local check and the confirmation. They send the action and the map name
        // (an empty string when none is given), and the result key counts as success only for
        // "adminRequestSent".
        if (admins != null && admins.CanRequest)
        {
            string result = admins.SendTransition(action, selectedMap != null ? selectedMap.name : string.Empty);
            notify(text[result], result == "adminRequestSent");
            return;
        }
        // Availability is re-checked at click time, since the button may have been enabled for
        // admin requests only.
        if (!available()) return;
        // The origin is captured at click time and passed to execute, so the confirmed run targets
        // the level the user saw.
        Level origin = RunManager.instance.levelCurrent;
        transitionTrigger = button;
        transitionOrigin = origin;
        ConfirmationOverlay.Show(button, caption, () =>
        {
            // Cleared before running so the Refresh at the end does not try to dismiss this
            // finished confirmation.
            transitionTrigger = null;
            transitionOrigin = null;
            bool accepted = Apply(action, () => execute(origin), "roundTransitionRequested");
            // Worked cases: change map records the selected map, restart records the origin, an
            // accepted skip or shop return records the level current after the call, and the lobby
            // records null.
            Level destinationLevel = selectedMap ?? (destination == "roomLevel" ? origin : null);
            if (accepted && destination == "roomShop" && RunManager.instance)
                destinationLevel = RunManager.instance.levelCurrent;
            activity.AddRoundAction(action, accepted, destinationLevel, destination);
            Refresh();
        }, prompt);
    }

    private void AskForMap()
    {
        // Also rejects the placeholder index, since index 0 is out of range when selectableMaps is
        // empty.
        if ((!RoundControls.CanChooseMap && !RoomAdmins.CanAdminRequest) ||
            mapPicker.index < 0 || mapPicker.index >= selectableMaps.Count) return;
        Level target = selectableMaps[mapPicker.index];
        // The target is fixed here; the admin path sends its name, and the local path runs
        // TryChangeMap from the origin level.
        AskForTransition(changeMap, text["confirmMapChange"], text.Format("mapChangePrompt", MapName(target)),
            () => RoundControls.CanChooseMap, origin => RoundControls.TryChangeMap(origin, target),
            "changeMap", "roomLevel", target);
    }

    private string MapName(Level level) => text.MapName(level);

    // Single funnel for round operations: logs the accepted/refused result and pushes a localized
    // notification.
    private bool Apply(string operation, Func<bool> action, string success)
    {
        // Starts false so a throwing action reports failure.
        bool accepted = false;
        try
        {
            accepted = action();
            logger.LogInfo($"Round action={operation}, accepted={accepted}.");
        }
        catch (Exception exception)
        {
            logger.LogError($"Round action={operation} failed: {exception}");
        }
        notify(text[accepted ? success : "roundActionUnavailable"], accepted);
        return accepted;
    }

    private void RefreshManualExtraction()
    {
        string reason = manualExtraction.BlockReason;
        // The tooltip shows the block reason key when blocked and the help text otherwise.
        UiStyle.SetControlEnabled(manualExtractionToggle, reason == null);
        manualExtractionToggle.SetSwitchValue(RoomStateSync.Read(manualExtraction.Enabled));
        manualExtractionToggle.tooltip = text[reason ?? "manualExtractionHelp"];

        // The box-limit switch is enabled independently of the manual-extraction switch.
        UiStyle.SetControlEnabled(unlimitedBoxesToggle, manualExtraction.CanConfigureBoxLimit);
        unlimitedBoxesToggle.SetSwitchValue(RoomStateSync.Read(manualExtraction.UnlimitedSpawnedBoxes));
        unlimitedBoxesToggle.tooltip = text["unlimitedBoxesHint"];
    }

    private void RenderPoints()
    {
        // Rows are discarded and rebuilt in full, so every button closure captures the current
        // point and number.
        extractionRows.Clear();
        // Progress passes the number of points with status "extractionComplete" and the total, for
        // example 2 and 5; it is blank when there are no points.
        int complete = displayedPoints.Count(point => point.status == "extractionComplete");
        extractionProgress.text = displayedPoints.Count == 0
            ? string.Empty : text.Format("extractionCount", complete, displayedPoints.Count);
        if (displayedPoints.Count == 0)
        {
            extractionRows.Add(UiStyle.MakeLabel(text["noExtractionPoints"], 12, UiStyle.Muted));
            return;
        }
        for (int index = 0; index < displayedPoints.Count; index++)
        {
            // Points are numbered by their runtime order.
            ExtractionPoint point = displayedPoints[index].point;
            string status = displayedPoints[index].status;
            bool canComplete = displayedPoints[index].canComplete;
            bool showPoints = displayedPoints[index].points;
            int number = index + 1;
            string name = text.Format("extractionPointNumber", number);
            var row = UiStyle.MakeActionRow();
            ListControls.StyleObjectListRow(row);
            // The active point's row is highlighted.
            if (status == "extractionActive") row.style.backgroundColor = UiStyle.AccentBackground;
            VisualElement details = UiStyle.MakeActionRow();
            details.style.flexWrap = Wrap.NoWrap;
            details.style.width = 216;
            details.style.flexGrow = 1;
            details.style.flexShrink = 0;
            details.style.maxWidth = Length.Percent(100);
            Label fixedName = UiStyle.MakeLabel(name, 12, UiStyle.Ink);
            fixedName.style.width = ExtractionNameWidth;
            fixedName.style.paddingRight = 8;
            fixedName.tooltip = name;
            // Long names are truncated; the tooltip keeps the full text.
            UiStyle.Truncate(fixedName);
            details.Add(fixedName);
            VisualElement statusCell = new VisualElement();
            statusCell.style.width = ExtractionStatusWidth;
            statusCell.style.minWidth = 0;
            statusCell.style.paddingRight = 8;
            statusCell.style.alignItems = Align.FlexStart;
            Label badge = UiStyle.MakeStatusBadge();
            badge.text = text[status];
            // Status keys map to badge colours; any unlisted status gets the muted style.
            statusCell.tooltip = badge.text;
            (Color ink, Color fill) = status switch
            {
                "extractionComplete" => (UiStyle.Positive, UiStyle.PositiveBackground),
                "extractionActive" => (UiStyle.Accent, UiStyle.Surface),
                "extractionWarning" or "extractionSuccess" or "extractionProcessing" =>
                    (UiStyle.Warning, UiStyle.WarningBackground),
                _ => (UiStyle.Muted, UiStyle.SidebarBackground)
            };
            badge.style.color = ink;
            badge.style.backgroundColor = fill;
            statusCell.Add(badge);
            details.Add(statusCell);
            row.Add(details);
            extractionRows.Add(row);

            Button operation = null;
            // Open is offered for available and locked points but enabled only when the point is
            // available and extraction actions are allowed.
            if (status == "extractionAvailable" || status == "extractionLocked")
            {
                operation = Buttons.MakeButton(text["openExtraction"],
                    () => ApplyExtraction("openExtraction", () => RoundControls.TryOpenExtraction(point), "extractionRequested", number, point),
                    background: UiStyle.Surface, foreground: UiStyle.Ink);
                UiStyle.SetControlEnabled(operation, status == "extractionAvailable" && canOpenPoints);
            }
            else if (showPoints || status == "extractionWarning" || status == "extractionSuccess")
            {
                operation = Buttons.MakeButton(text["cancelExtraction"],
                    () => ApplyExtraction("cancelExtraction", () => RoundControls.TryCancelExtraction(point), "cancelExtractionRequested", number, point),
                    background: UiStyle.Surface, foreground: UiStyle.Ink);
                UiStyle.SetControlEnabled(operation, showPoints || RoomAdmins.CanAdminRequest);
            }
            else if (status == "extractionActive")
            {
                // Same attach-later pattern as the transitions, so the confirmation can anchor on
                // this button.
                Button finish = Buttons.MakeButton(text["finishExtraction"], null, Buttons.ButtonTone.Caution);
                finish.clicked += () => ConfirmationOverlay.Show(finish, text["confirmFinishExtraction"],
                    () => ApplyExtraction("finishExtraction", () => RoundControls.TryFinishExtraction(point), "finishExtractionRequested", number, point),
                    text.Format("finishExtractionPrompt", name));
                // Admins can press finish even when the point reports it cannot complete, since
                // their click becomes a request.
                UiStyle.SetControlEnabled(finish, canComplete || RoomAdmins.CanAdminRequest);
                operation = finish;
            }
            var actions = UiStyle.MakeActionRow();
            actions.style.width = 244;
            actions.style.flexShrink = 0;
            actions.style.maxWidth = Length.Percent(100);
            // Teleport is always shown. It is enabled only when the local player can be moved and
            // the point is active with a ramp, and only "playerMoveSent" counts as success.
            Button teleportPoint = Buttons.MakeButton(text["teleportToExtraction"],
                () =>
                {
                    string result = PlayerRoster.MoveToExtraction(point);
                    notify(text[result], result == "playerMoveSent");
                },
                background: UiStyle.Surface, foreground: UiStyle.Ink);
            teleportPoint.style.width = 84;
            teleportPoint.style.marginLeft = 0;
            teleportPoint.style.marginRight = 6;
            UiStyle.SetControlEnabled(teleportPoint,
                canTeleportToPoints && point.isActiveAndEnabled && point.ramp != null);
            actions.Add(teleportPoint);
            // Statuses with no operation, such as a completed point, get only the teleport button.
            if (operation != null)
            {
                operation.style.width = 146;
                operation.style.marginLeft = operation.style.marginRight = 0;
                actions.Add(operation);
            }
            row.Add(actions);
        }
    }

    // Administrators send a request for the point's network view; otherwise the operation runs
    // here and its outcome is recorded.
    private void ApplyExtraction(string operation, Func<bool> action, string success, int number,
        ExtractionPoint point)
    {
        RoomAdmins admins = RoomAdmins.Instance;
        // The admin path needs the point's PhotonView with a nonzero ViewID; without one, even an
        // admin runs the operation locally.
        if (admins != null && admins.CanRequest && point.TryGetComponent(out PhotonView view) && view.ViewID != 0)
        {
            // Any operation other than open or cancel maps to finish.
            RoomAdmins.RoundAction mapped = operation switch
            {
                "openExtraction" => RoomAdmins.RoundAction.OpenExtraction,
                "cancelExtraction" => RoomAdmins.RoundAction.CancelExtraction,
                _ => RoomAdmins.RoundAction.FinishExtraction
            };
            string result = admins.SendRound(mapped, view.ViewID);
            notify(text[result], result == "adminRequestSent");
            return;
        }
        // The level is read before the action runs, so the record names the level the operation
        // happened on.
        Level level = RunManager.instance ? RunManager.instance.levelCurrent : null;
        bool accepted = Apply(operation, action, success);
        // The 1-based point number is recorded with the action so the activity entry matches the
        // row label.
        activity.AddRoundAction(operation, accepted, level, "roomLevel", number);
        Refresh();
    }
}
