/*
 * Builds and updates a round panel with three tabs: round state and transitions, extraction
 * points, and a nested shop page. The constructor builds every control once and then draws the
 * extraction list. Refresh runs each time the page is attached to a panel, and again after every
 * action. It re-reads game state and only rebuilds the extraction rows or map list when the data
 * changed. Each action first goes to RoomAdmins as a request when a request can be sent. Otherwise
 * it runs locally through Apply, which logs and notifies the result, records it in RoomActivity
 * and refreshes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rounds;

/// <summary>Current round, map controls, extraction points, and shop.</summary>
internal sealed class RoundPage : VisualElement
{
    const int ExtractionNameWidth = 84;
    const int ExtractionStatusWidth = 132;

    /// <summary>Shared outer tabs for current-round and shop information and controls.</summary>
    internal PageTabs Tabs { get; }

    readonly UiText text;
    readonly ManualLogSource logger;
    readonly ShopPage shop;
    readonly Label currentLevel;
    readonly Label extractionProgress;
    readonly Toggle manualExtractionToggle;
    readonly Toggle unlimitedBoxesToggle;
    readonly ManualExtraction manualExtraction;
    readonly RoomActivity activity;
    readonly Action<string, bool> notify;
    readonly VisualElement extractionRows;
    /// <summary>
    /// Scratch buffer that RoundControls.ReadExtractionPoints writes into on each Refresh. It is
    /// compared against displayedPoints to decide whether the rows need rebuilding.
    /// </summary>
    readonly List<(ExtractionPoint point, string status, bool exhausted, bool canCancelExtraction)> points = [];
    /// <summary>
    /// Snapshot of the points the rows were last built from. RenderPoints only reads this list,
    /// never points, so rows match what was compared.
    /// </summary>
    readonly List<(ExtractionPoint point, string status, bool exhausted, bool canCancelExtraction)> displayedPoints = [];
    /// <summary>
    /// Each transition button paired with its availability check, so Refresh can re-enable buttons
    /// without knowing which transition they run.
    /// </summary>
    readonly List<(Button button, Func<bool> available)> transitionButtons = [];
    readonly Label currentMap;
    readonly DropdownField mapPicker;
    readonly Button changeMap;
    /// <summary>
    /// Kept in the same order as mapPicker's choices, so mapPicker.index indexes this list
    /// directly.
    /// </summary>
    readonly List<Level> selectableMaps = [];
    /// <summary>
    /// Button whose confirmation is pending, plus the level that was current when it was asked.
    /// Refresh uses them to dismiss a confirmation once the level changes or the button is
    /// disabled.
    /// </summary>
    Button? transitionTrigger;
    Level? transitionOrigin;
    /// <summary>
    /// Permission flags the current rows were rendered with. A change forces a rebuild even when
    /// the points themselves are unchanged.
    /// </summary>
    bool canOpenPoints;
    bool canTeleportToPoints;

    internal RoundPage(UiText text, ManualLogSource logger, ShopPage shop, ManualExtraction manualExtraction, RoomActivity activity,
        Action<string, bool> notify)
    {
        this.text = text;
        this.logger = logger;
        this.shop = shop;
        this.manualExtraction = manualExtraction;
        this.activity = activity;
        this.notify = notify;
        style.flexGrow = 1;
        style.minHeight = 0;

        ScrollView roundScroll = ListControls.MakeScrollView(vertical: true);
        ScrollView extractionScroll = ListControls.MakeScrollView(vertical: true);
        VisualElement roundCard = UiStyle.MakeCard();
        roundCard.style.flexShrink = 0;
        roundScroll.Add(roundCard);
        VisualElement metrics = UiStyle.MakeActionRow();
        metrics.style.alignItems = Align.FlexStart;
        roundCard.Add(metrics);
        // Adds a caption/value cell to the metrics row and returns the value label, which starts
        // at a dash until Refresh fills it.
        Label MakeMetric(string key, int width)
        {
            VisualElement cell = new();
            cell.style.width = width;
            cell.style.maxWidth = Length.Percent(100);
            cell.style.flexGrow = 1;
            cell.style.paddingRight = 12;
            cell.style.paddingBottom = 4;
            Label label = UiStyle.MakeLabel(text[key], 11, UiStyle.Muted);
            label.style.whiteSpace = WhiteSpace.Normal;
            cell.Add(label);
            Label value = UiStyle.MakeHeading("—");
            value.style.marginTop = 4;
            value.style.marginBottom = 0;
            cell.Add(value);
            metrics.Add(cell);
            return value;
        }
        currentMap = MakeMetric("currentMap", 184);
        currentLevel = MakeMetric("roundCompleted", 120);
        VisualElement mapCard = UiStyle.MakeCard();
        mapCard.style.flexShrink = 0;
        roundScroll.Add(mapCard);
        mapCard.Add(UiStyle.MakeHeading(text["roundMapSelection"]));
        VisualElement mapRow = UiStyle.MakeControlRow(mapCard, text["selectMap"]);
        VisualElement mapActions = UiStyle.MakeActionRow();
        mapActions.style.maxWidth = Length.Percent(100);
        mapActions.style.marginLeft = StyleKeyword.Auto;
        mapRow.Add(mapActions);
        mapPicker = DropdownFields.MakeDropdown([text["noMaps"]], 0, 194);
        mapPicker.style.marginRight = 6;
        mapPicker.style.marginBottom = 4;
        mapActions.Add(mapPicker);
        // AskForMap runs when this button is clicked; the button is also the anchor for the
        // map-change confirmation.
        changeMap = Buttons.MakeButton(text["changeMap"], AskForMap, Buttons.ButtonTone.Caution);
        changeMap.style.flexShrink = 0;
        changeMap.style.marginBottom = 4;
        mapActions.Add(changeMap);
        // A pending map confirmation holds the map captured when it was asked, so changing the
        // selection dismisses it rather than let it confirm a stale choice.
        mapPicker.RegisterValueChangedCallback(_ => ConfirmationOverlay.Dismiss(changeMap));
        VisualElement operationsCard = UiStyle.MakeCard();
        operationsCard.style.flexShrink = 0;
        roundScroll.Add(operationsCard);
        operationsCard.Add(UiStyle.MakeHeading(text["roundOperations"]));
        VisualElement roundActions = UiStyle.MakeActionRow();
        operationsCard.Add(roundActions);
        // Creates one caution button for a round transition. The caption key doubles as the action
        // name passed to AskForTransition and recorded in activity.
        void MakeTransition(string caption, string confirmCaption, string prompt, Func<bool> available,
            Func<Level, bool> execute, string destination)
        {
            // No click handler is passed here because the handler must capture the button itself,
            // so it is attached on the next line.
            Button button = Buttons.MakeButton(text[caption], null, Buttons.ButtonTone.Caution);
            button.clicked += () => AskForTransition(
                button, text[confirmCaption], text[prompt], available, execute, caption, destination);
            button.style.marginRight = 6;
            button.style.marginBottom = 4;
            transitionButtons.Add((button, available));
            roundActions.Add(button);
        }
        // The destination key tells AskForTransition which level to record after the action: shop
        // transitions read the new current level, level transitions reuse the origin.
        MakeTransition("returnShop", "confirmReturnShop", "shopConfirmPrompt", () => RoundControls.CanGoToShop,
            RoundControls.TryGoToShop, "roomShop");
        MakeTransition("roundRestart", "confirmRoundRestart", "roundRestartPrompt", () => RoundControls.CanRestart,
            RoundControls.TryRestart, "roomLevel");
        MakeTransition("roundSkip", "confirmRoundSkip", "roundSkipPrompt", () => RoundControls.CanSkip,
            RoundControls.TrySkip, "roomShop");
        MakeTransition("roundReturnLobby", "confirmReturnLobby", "roundReturnLobbyPrompt",
            () => RoundControls.CanReturnToLobby, RoundControls.TryReturnToLobby, "roomLobby");
        VisualElement manualExtractionCard = UiStyle.MakeCard();
        manualExtractionCard.style.flexShrink = 0;
        extractionScroll.Add(manualExtractionCard);
        VisualElement manualExtractionRow = UiStyle.MakeActionRow();
        manualExtractionCard.Add(manualExtractionRow);
        manualExtractionToggle = manualExtractionRow.AddCompactSwitch(text["manualExtraction"],
            manualExtraction.Enabled.Value, value =>
            {
                // The value is only stored when nothing blocks manual extraction.
                // RefreshManualExtraction then re-reads the synced value, so a blocked click flips
                // the switch back.
                if (manualExtraction.BlockReason is null)
                    manualExtraction.Enabled.Value = value;
                RefreshManualExtraction();
            });
        VisualElement spawnBoxCard = UiStyle.MakeCard();
        spawnBoxCard.style.flexShrink = 0;
        extractionScroll.Add(spawnBoxCard);
        spawnBoxCard.Add(UiStyle.MakeHeading(text["spawnBoxRules"]));
        VisualElement spawnBoxRow = UiStyle.MakeActionRow();
        spawnBoxCard.Add(spawnBoxRow);
        unlimitedBoxesToggle = spawnBoxRow.AddCompactSwitch(text["unlimitedBoxes"],
            manualExtraction.UnlimitedSpawnedBoxes.Value, value =>
            {
                // Same pattern as the manual switch: the write is gated, and the refresh restores
                // the displayed state from the synced value.
                if (manualExtraction.CanConfigureBoxLimit)
                    manualExtraction.UnlimitedSpawnedBoxes.Value = value;
                RefreshManualExtraction();
            });
        Label manualExtractionImpact = UiStyle.MakeLabel(text["unlimitedBoxesHint"], 11, UiStyle.Muted);
        manualExtractionImpact.style.whiteSpace = WhiteSpace.Normal;
        manualExtractionImpact.style.marginTop = 4;
        spawnBoxCard.Add(manualExtractionImpact);
        // Called before the extraction card exists so both switches show their real state and
        // enablement from the first frame.
        RefreshManualExtraction();
        VisualElement extractionCard = UiStyle.MakeCard();
        extractionCard.style.flexShrink = 0;
        extractionScroll.Add(extractionCard);
        VisualElement extractionHeader = UiStyle.MakeActionRow();
        extractionHeader.style.justifyContent = Justify.SpaceBetween;
        Label heading = UiStyle.MakeHeading(text["extractionPoints"]);
        heading.style.marginBottom = 0;
        extractionHeader.Add(heading);
        extractionProgress = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Muted);
        extractionHeader.Add(extractionProgress);
        extractionCard.Add(extractionHeader);
        extractionRows = new();
        extractionRows.style.marginTop = 8;
        extractionCard.Add(extractionRows);

        Tabs = new(text["round"],
            (text["roomLevel"], roundScroll),
            (text["extractionPoints"], extractionScroll),
            (text["roomShop"], shop));
        Add(Tabs);
        // Refreshes every time the page enters a panel, so switching back to it shows current
        // state.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        // canOpenPoints and canTeleportToPoints are still false here and the list is empty, so
        // this draws the 'no extraction points' label.
        RenderPoints();
    }

    internal void Refresh()
    {
        // The shop is only refreshed while it is attached to a panel, i.e. while its tab is
        // actually showing.
        if (shop.panel is not null)
            shop.Refresh();
        foreach ((Button button, Func<bool> available) in transitionButtons)
            UiStyle.SetControlEnabled(button, available() || RoomAdmins.CanAdminRequest);
        RunManager? manager = RunManager.instance;
        Level? current = manager ? manager.levelCurrent : null;
        // The completed-level count is shown only during a level, shop or lobby phase; any other
        // phase shows a dash.
        currentLevel.text = manager && current && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby())
            ? $"{manager.levelsCompleted}" : "—";
        string phase = RoomControls.PhaseKey();
        currentMap.text = phase == "roomLevel" && current ? MapName(current) : text[phase];
        bool canSetMap = RoundControls.CanChooseMap || RoomAdmins.CanAdminRequest;
        // Unity-destroyed or unnamed levels are dropped and duplicates removed, and the list is
        // sorted by display name so the dropdown order is stable.
        Level[] maps = manager && manager.levels is not null
            ? [.. manager.levels.Where(level => level && !string.IsNullOrEmpty(level.name)).Distinct().OrderBy(MapName)]
            : [];
        // The dropdown is only rebuilt when the map list changed, which keeps the user's current
        // selection from being reset on every refresh.
        if (!selectableMaps.SequenceEqual(maps))
        {
            // The previously selected map is carried over by object, not by index, because indices
            // shift when the list changes. With no valid selection it falls back to the current
            // level.
            Level? selected = mapPicker.index >= 0 && mapPicker.index < selectableMaps.Count
                ? selectableMaps[mapPicker.index] : current;
            selectableMaps.Clear();
            selectableMaps.AddRange(maps);
            List<string> choices = [.. selectableMaps.Select(MapName)];
            // Equal display names get their 1-based position appended. For maps sorted as A, B, B
            // the choices become "A", "B (2)", "B (3)".
            HashSet<string> duplicates = [.. choices.GroupBy(name => name).Where(group => group.Count() > 1).Select(group => group.Key)];
            for (int index = 0; index < choices.Count; index++)
                if (duplicates.Contains(choices[index]))
                    choices[index] = $"{choices[index]} ({index + 1})";
            mapPicker.choices = choices.Count > 0 ? choices : [text["noMaps"]];
            // IndexOf returns -1 when the carried-over map is gone or null, so the selection falls
            // back to the first entry.
            mapPicker.index = Math.Max(0, selectableMaps.IndexOf(selected!));
        }
        UiStyle.SetControlEnabled(mapPicker, selectableMaps.Count > 0 && canSetMap);
        UiStyle.SetControlEnabled(changeMap, selectableMaps.Count > 0 && canSetMap);
        // A pending transition confirmation no longer applies once the level it was asked on has
        // changed or its button became disabled, so it is dismissed and cleared.
        if (transitionTrigger is not null && (transitionOrigin != current || !transitionTrigger.enabledInHierarchy))
        {
            ConfirmationOverlay.Dismiss(transitionTrigger);
            transitionTrigger = null;
            transitionOrigin = null;
        }

        RoundControls.ReadExtractionPoints(points);
        RefreshManualExtraction();
        bool canOpen = RoundControls.CanGoToShop || RoomAdmins.CanAdminRequest;
        // Teleporting also requires the open permission, so canTeleport is never true while
        // canOpen is false.
        bool canTeleport = canOpen && PlayerRoster.CanMoveLocalPlayer;
        // ValueTuple equality compares each field, so a status, exhausted or cancel-flag change on
        // the same point triggers a rebuild.
        if (!points.SequenceEqual(displayedPoints) || canOpenPoints != canOpen || canTeleportToPoints != canTeleport)
        {
            canOpenPoints = canOpen;
            canTeleportToPoints = canTeleport;
            displayedPoints.Clear();
            displayedPoints.AddRange(points);
            RenderPoints();
        }
    }

    void RefreshManualExtraction()
    {
        // A non-null BlockReason is also a localization key, used as the switch tooltip in place
        // of the help text.
        string? reason = manualExtraction.BlockReason;
        UiStyle.SetControlEnabled(manualExtractionToggle, reason is null);
        manualExtractionToggle.SetSwitchValue(RoomStateSync.Read(manualExtraction.Enabled));
        manualExtractionToggle.tooltip = text[reason ?? "manualExtractionHelp"];
        UiStyle.SetControlEnabled(unlimitedBoxesToggle, manualExtraction.CanConfigureBoxLimit);
        unlimitedBoxesToggle.SetSwitchValue(RoomStateSync.Read(manualExtraction.UnlimitedSpawnedBoxes));
        unlimitedBoxesToggle.tooltip = text["unlimitedBoxesHint"];
    }

    /// <summary>
    /// Rebuilds every extraction row from displayedPoints. Status strings act both as state and as
    /// localization keys.
    /// </summary>
    void RenderPoints()
    {
        extractionRows.Clear();
        // Example: three points, one of them "extractionComplete", gives extractionCount formatted
        // with 1 and 3.
        int completed = displayedPoints.Count(static point => point.status == "extractionComplete");
        extractionProgress.text = displayedPoints.Count == 0 ? string.Empty : text.Format("extractionCount", completed, displayedPoints.Count);
        if (displayedPoints.Count == 0)
        {
            extractionRows.Add(UiStyle.MakeLabel(text["noExtractionPoints"], 12, UiStyle.Muted));
            return;
        }

        for (int index = 0; index < displayedPoints.Count; index++)
        {
            (ExtractionPoint point, string status, bool exhausted, bool canCancelExtraction) = displayedPoints[index];
            int number = index + 1;
            string name = text.Format("extractionPointNumber", number);
            VisualElement row = UiStyle.MakeActionRow();
            ListControls.StyleObjectListRow(row);
            if (status == "extractionActive")
                row.style.backgroundColor = UiStyle.AccentBackground;
            VisualElement controls = UiStyle.MakeActionRow();
            controls.style.flexWrap = Wrap.NoWrap;
            controls.style.width = 216;
            controls.style.flexGrow = 1;
            controls.style.flexShrink = 0;
            controls.style.maxWidth = Length.Percent(100);
            Label pointName = UiStyle.MakeLabel(name, 12, UiStyle.Ink);
            pointName.style.width = ExtractionNameWidth;
            pointName.style.paddingRight = 8;
            pointName.tooltip = name;
            UiStyle.Truncate(pointName);
            controls.Add(pointName);
            VisualElement statusCell = new();
            statusCell.style.width = ExtractionStatusWidth;
            statusCell.style.minWidth = 0;
            statusCell.style.paddingRight = 8;
            statusCell.style.alignItems = Align.FlexStart;
            Label statusBadge = UiStyle.MakeStatusBadge();
            statusBadge.text = text[status];
            statusCell.tooltip = statusBadge.text;
            (Color color, Color background) = status switch
            {
                "extractionComplete" => (UiStyle.Positive, UiStyle.PositiveBackground),
                "extractionActive" => (UiStyle.Accent, UiStyle.Surface),
                "extractionWarning" or "extractionSuccess" or "extractionProcessing"
                    => (UiStyle.Warning, UiStyle.WarningBackground),
                _ => (UiStyle.Muted, UiStyle.SidebarBackground)
            };
            statusBadge.style.color = color;
            statusBadge.style.backgroundColor = background;
            statusCell.Add(statusBadge);
            controls.Add(statusCell);
            row.Add(controls);
            extractionRows.Add(row);

            Button? rowAction = null;
            // Locked points get an Open button too, but it is only enabled for
            // "extractionAvailable" and when opening is permitted.
            if (status is "extractionAvailable" or "extractionLocked")
            {
                rowAction = Buttons.MakeButton(text["openExtraction"], () =>
                    ApplyExtraction("openExtraction", () => RoundControls.TryOpenExtraction(point),
                        "extractionRequested", number, point), UiStyle.Surface, UiStyle.Ink);
                UiStyle.SetControlEnabled(rowAction, status == "extractionAvailable" && canOpenPoints);
            }
            else if (canCancelExtraction || status is "extractionWarning" or "extractionSuccess")
            {
                rowAction = Buttons.MakeButton(text["cancelExtraction"], () =>
                    ApplyExtraction("cancelExtraction", () => RoundControls.TryCancelExtraction(point),
                        "cancelExtractionRequested", number, point), UiStyle.Surface, UiStyle.Ink);
                UiStyle.SetControlEnabled(rowAction, canCancelExtraction || RoomAdmins.CanAdminRequest);
            }
            else if (status == "extractionActive")
            {
                Button finish = Buttons.MakeButton(text["finishExtraction"], null, Buttons.ButtonTone.Caution);
                finish.clicked += () => ConfirmationOverlay.Show(finish, text["confirmFinishExtraction"],
                    () => ApplyExtraction("finishExtraction", () => RoundControls.TryFinishExtraction(point),
                        "finishExtractionRequested", number, point), text.Format("finishExtractionPrompt", name), true);
                UiStyle.SetControlEnabled(finish, exhausted || RoomAdmins.CanAdminRequest);
                rowAction = finish;
            }
            VisualElement actions = UiStyle.MakeActionRow();
            actions.style.width = 244;
            actions.style.flexShrink = 0;
            actions.style.maxWidth = Length.Percent(100);
            Button teleportAction = Buttons.MakeButton(text["teleportToExtraction"], () =>
            {
                string reason = PlayerRoster.MoveToExtraction(point);
                notify(text[reason], reason == "playerMoveSent");
            }, UiStyle.Surface, UiStyle.Ink);
            teleportAction.style.width = 84;
            teleportAction.style.marginLeft = 0;
            teleportAction.style.marginRight = 6;
            // Teleport needs permission, an active point component and a non-destroyed ramp,
            // checked through Unity's object boolean.
            UiStyle.SetControlEnabled(teleportAction, canTeleportToPoints && point.isActiveAndEnabled && point.ramp);
            actions.Add(teleportAction);
            // Points in other states get no second button, leaving only teleport in the actions
            // column.
            if (rowAction is not null)
            {
                rowAction.style.width = 146;
                rowAction.style.marginLeft = rowAction.style.marginRight = 0;
                actions.Add(rowAction);
            }
            row.Add(actions);
        }
    }

    /// <summary>
    /// Clears pending confirmations and the drawn rows without touching points or the permission
    /// flags. The next Refresh compares against an empty snapshot, so it redraws any points it
    /// reads.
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

    void AskForTransition(Button button, string caption, string prompt, Func<bool> available,
        Func<Level, bool> execute, string action, string destination, Level? selectedMap = null)
    {
        // When an admin request can be sent, the transition is forwarded immediately with the
        // selected map's name (empty if none), skipping both the local check and the confirmation.
        if (RoomAdmins.Instance is { CanRequest: true } admins)
        {
            string result = admins.SendTransition(action, selectedMap ? selectedMap.name : string.Empty);
            notify(text[result], result == "adminRequestSent");
            return;
        }
        if (!available())
            return;
        // The origin level is captured before confirmation, so the action runs against the level
        // it was asked on even if it is confirmed later.
        Level origin = RunManager.instance.levelCurrent;
        transitionTrigger = button;
        transitionOrigin = origin;
        ConfirmationOverlay.Show(button, caption, () =>
        {
            transitionTrigger = null;
            transitionOrigin = null;
            // The pending state is cleared before running, because Refresh would otherwise compare
            // against it.
            bool applied = Apply(action, () => execute(origin), "roundTransitionRequested");
            // The recorded destination level is the chosen map, else the origin for level
            // transitions, else null. Shop transitions replace it with the level that is current
            // after a successful run.
            Level? after = selectedMap ?? (destination == "roomLevel" ? origin : null);
            if (applied && destination == "roomShop" && RunManager.instance)
                after = RunManager.instance.levelCurrent;
            activity.AddRoundAction(action, applied, after, destination);
            Refresh();
        }, prompt, true);
    }

    void AskForMap()
    {
        // Re-checks permission and index because the click may arrive after the list or the
        // permissions changed since the last Refresh.
        if (!(RoundControls.CanChooseMap || RoomAdmins.CanAdminRequest)
            || mapPicker.index < 0 || mapPicker.index >= selectableMaps.Count)
            return;
        Level target = selectableMaps[mapPicker.index];
        AskForTransition(changeMap, text["confirmMapChange"], text.Format("mapChangePrompt", MapName(target)),
            () => RoundControls.CanChooseMap, origin => RoundControls.TryChangeMap(origin, target), "changeMap", "roomLevel", target);
    }

    string MapName(Level level) => text.MapName(level);

    void ApplyExtraction(string operation, Func<bool> action, string success, int number, ExtractionPoint point)
    {
        // The admin route needs a networked view with a non-zero ID to identify the point. Without
        // one, the action falls back to running locally.
        if (RoomAdmins.Instance is { CanRequest: true } admins && point.TryGetComponent<PhotonView>(out var view)
            && view.ViewID is not 0)
        {
            // Any operation other than open or cancel is sent as Finish.
            RoomAdmins.RoundAction roundAction = operation switch
            {
                "openExtraction" => RoomAdmins.RoundAction.OpenExtraction,
                "cancelExtraction" => RoomAdmins.RoundAction.CancelExtraction,
                _ => RoomAdmins.RoundAction.FinishExtraction
            };
            string result = admins.SendRound(roundAction, view.ViewID);
            notify(text[result], result == "adminRequestSent");
            return;
        }
        // The level is read before the action runs, so activity records where the action was
        // started.
        Level? level = RunManager.instance ? RunManager.instance.levelCurrent : null;
        bool applied = Apply(operation, action, success);
        activity.AddRoundAction(operation, applied, level, "roomLevel", number);
        Refresh();
    }

    /// <summary>
    /// Runs an action, treating an exception as not applied. It logs the outcome and notifies with
    /// either the success key or "roundActionUnavailable", and returns whether it applied.
    /// </summary>
    bool Apply(string operation, Func<bool> action, string success)
    {
        bool applied = false;
        try
        {
            applied = action();
            logger.LogInfo($"Round action={operation}, accepted={applied}.");
        }
        catch (Exception exception)
        {
            logger.LogError($"Round action={operation} failed: {exception}");
        }
        notify(text[applied ? success : "roundActionUnavailable"], applied);
        return applied;
    }
}
