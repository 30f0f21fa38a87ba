/*
 * Builds a UI Toolkit page that shows the state of the current Photon room and lets the user
 * change its capacity, its mid-run joining rules, gear dropping on leave and in-game display
 * settings. The constructor lays out three tabs: an overview with metrics and recent activity, a
 * tab of mid-run joining switches and capacity controls, and a saves element supplied by the
 * caller. It ends by calling Refresh(null), so the page starts in its no-room state. Refresh is
 * the central update: callers pass the current room, and most switch handlers call back into it
 * after writing state so the controls re-read stored values. Capacity changes go from the slider
 * to ChangeCapacity, which either sends an admin request or applies the change directly through
 * TryApply. The room, lastLimit and recentRevision fields carry state between refreshes.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

internal sealed class RoomPage : VisualElement
{
    private readonly UiText text;
    private readonly ManualLogSource logger;
    private readonly RoomTools.Game.LateJoining lateJoining;
    private readonly RoomActivity activity;
    private readonly Action<string, bool> notify;

    private readonly VisualElement overview;
    private readonly Label occupancy;
    private readonly Label currentLocation;
    private readonly Label host;
    private readonly Label region;
    private readonly Label midRunSummary;
    private readonly Label roomType;
    private readonly Label accessStatus;
    private readonly SliderInt capacity;
    private readonly Label capacityValue;
    private readonly Button applyCapacity;
    /// <summary>
    /// Starting value and upper bound of the capacity slider, and the floor for its upper bound
    /// while there is no room.
    /// </summary>
    private const int DefaultCapacity = 6;
    /// <summary>
    /// The room from the last Refresh call; switch handlers and ChangeCapacity act only while it is
    /// non-null. When it is null the overview and recent cards are hidden and the notice is shown.
    /// </summary>
    private Room? room;
    private readonly Label roomNotice;
    private readonly Toggle lateJoiningToggle;
    private readonly Toggle roomNamePrefix;
    private readonly Toggle dropGearOnLeave;
    /// <summary>
    /// Pairs each stage with its switch so RefreshJoiningRules can enable and set every stage
    /// switch in one loop.
    /// </summary>
    private readonly (RoomTools.Game.LateJoining.Stage stage, Toggle toggle)[] stageChecks;
    private readonly VisualElement recentCard;
    private readonly VisualElement recentRows;
    /// <summary>
    /// The MaxPlayers value last written into the slider, or -1 to force a resync. The slider is
    /// overwritten only when this differs, so an unapplied selection survives ordinary refreshes.
    /// </summary>
    private int lastLimit = -1;
    /// <summary>
    /// The activity revision last drawn into recentRows; -1 makes the first RefreshRecent call
    /// render.
    /// </summary>
    private int recentRevision = -1;

    internal PageTabs Tabs { get; }
    /// <summary>
    /// One-line room summary built by Refresh; empty while there is no room.
    /// </summary>
    internal string StatusText { get; private set; } = string.Empty;

    internal RoomPage(
        UiText text,
        ManualLogSource logger,
        VisualElement saves,
        RoomTools.Game.LateJoining lateJoining,
        RoomActivity activity,
        bool showRoomStatus,
        Action<bool> setRoomStatusDisplay,
        ShortcutCapture shortcutCapture,
        ConfigEntry<KeyboardShortcut> rosterShortcut,
        ConfigEntry<bool> rosterEnabled,
        Action<string, bool> notify)
    {
        this.text = text;
        this.logger = logger;
        this.lateJoining = lateJoining;
        this.activity = activity;
        this.notify = notify;
        // A zero minimum height lets the page shrink inside its flex parent instead of growing to
        // fit its content, so the inner scroll views can scroll.
        style.flexGrow = 1;
        style.minHeight = 0;
        var overviewScroll = ListControls.MakeScrollView(true);
        overviewScroll.contentContainer.style.flexGrow = 1;

        overview = UiStyle.MakeCard();
        overview.style.paddingLeft = overview.style.paddingRight = 20;
        overview.style.paddingTop = overview.style.paddingBottom = 16;
        overview.style.marginBottom = 16;
        overviewScroll.Add(overview);
        currentLocation = AddMetric(overview, "roomLocation", 20);

        var metrics = UiStyle.MakeActionRow();
        metrics.style.alignItems = Align.FlexStart;
        metrics.style.flexWrap = Wrap.Wrap;
        metrics.style.marginTop = 14;
        metrics.style.paddingTop = 12;
        metrics.style.borderTopWidth = 1;
        metrics.style.borderTopColor = UiStyle.Divider;
        overview.Add(metrics);
        var hostCell = new VisualElement();
        hostCell.style.marginRight = 20;
        hostCell.style.marginBottom = 12;
        metrics.Add(hostCell);
        host = AddMetric(hostCell, "roomHost", 15);
        var regionCell = new VisualElement();
        regionCell.style.marginRight = 20;
        regionCell.style.marginBottom = 12;
        metrics.Add(regionCell);
        region = AddMetric(regionCell, "roomRegion", 15);
        var occupancyCell = new VisualElement();
        occupancyCell.style.maxWidth = Length.Percent(100);
        occupancyCell.style.marginRight = 20;
        occupancyCell.style.marginBottom = 12;
        metrics.Add(occupancyCell);
        occupancy = AddMetric(occupancyCell, "roomPlayers", 15);
        var typeCell = new VisualElement();
        typeCell.style.marginRight = 20;
        typeCell.style.marginBottom = 12;
        metrics.Add(typeCell);
        roomType = AddMetric(typeCell, "roomType", 15);
        var accessCell = new VisualElement();
        accessCell.style.maxWidth = Length.Percent(100);
        accessCell.style.marginBottom = 12;
        metrics.Add(accessCell);
        AddMetricLabel(accessCell, "roomAccess");
        accessStatus = UiStyle.MakeStatusBadge();
        accessCell.Add(accessStatus);
        var midRunCell = new VisualElement();
        midRunCell.style.maxWidth = Length.Percent(100);
        midRunCell.style.marginBottom = 12;
        metrics.Add(midRunCell);
        midRunSummary = AddMetric(midRunCell, "roomMidRun", 15);
        // This loop overrides the margins set on each cell above, so every cell ends up with 12px
        // margins. The 30% basis, 150px minimum and wrapping give about three cells per row on
        // wide layouts and fewer on narrow ones.
        foreach (var cell in metrics.Children())
        {
            cell.style.flexBasis = Length.Percent(30);
            cell.style.flexGrow = 1;
            cell.style.minWidth = 150;
            cell.style.marginRight = 12;
            cell.style.marginBottom = 12;
        }

        var recent = UiStyle.MakeCard();
        recentCard = recent;
        recent.style.flexGrow = 1;
        recent.style.minHeight = 160;
        recent.style.marginBottom = 16;
        recent.Add(UiStyle.MakeHeading(this.text["roomRecent"], 15));
        recentRows = new VisualElement();
        recentRows.style.marginTop = 8;
        recent.Add(recentRows);
        overviewScroll.Add(recent);
        // Shown only while there is no room. Refresh toggles its visibility against the overview
        // and recent cards.
        roomNotice = UiStyle.MakeLabel(this.text["noHostedRoom"], 12, UiStyle.Muted);
        roomNotice.style.whiteSpace = WhiteSpace.Normal;
        overviewScroll.Add(roomNotice);

        var midRun = ListControls.MakeScrollView(true);
        var midRunControls = AddMidRunCard("midRunControls");
        lateJoiningToggle = ToggleFields.AddCompactSwitch(
            midRunControls,
            this.text["midRunEnable"],
            false,
            enabled =>
            {
                // The field is read once into a local so the null check and the call use the same
                // room. The refresh that follows re-reads the stored state, so the switch moves
                // back if SetEnabled did not take effect.
                var currentRoom = room;
                if (currentRoom != null) lateJoining.SetEnabled(currentRoom, enabled);
                Refresh(RoomControls.CurrentRoom);
            });
        var stageLabel = UiStyle.MakeHeading(this.text["midRunStages"], 12);
        stageLabel.style.marginTop = 6;
        stageLabel.style.marginBottom = 4;
        stageLabel.style.marginLeft = 8;
        midRunControls.Add(stageLabel);
        var stages = UiStyle.MakeActionRow();
        stages.style.marginLeft = 8;
        midRunControls.Add(stages);
        stageChecks = new[]
        {
            AddStage(RoomTools.Game.LateJoining.Stage.Shop, "roomShop"),
            AddStage(RoomTools.Game.LateJoining.Stage.Truck, "roomTruck"),
            AddStage(RoomTools.Game.LateJoining.Stage.Level, "midRunLevel")
        };
        var midRunSettings = AddMidRunCard("midRunRoomSettings");
        var capacityRow = UiStyle.MakeControlRow(midRunSettings, this.text["roomCapacity"], true);
        var capacityControls = UiStyle.MakeActionRow();
        capacityControls.style.flexWrap = Wrap.NoWrap;
        capacityControls.style.width = 230;
        capacityControls.style.maxWidth = Length.Percent(100);
        capacityControls.style.marginLeft = StyleKeyword.Auto;
        capacityRow.Add(capacityControls);
        // Uses a placeholder range of 1 to DefaultCapacity. Refresh replaces the bounds and value
        // once a room is known.
        capacity = SliderFields.MakeNumberControl(string.Empty, DefaultCapacity, 1, DefaultCapacity, null, "");
        capacity.style.marginTop = 0;
        capacity.style.flexGrow = 1;
        capacity.style.minWidth = 32;
        // The slider's own label is hidden; its value is shown in capacityValue beside it instead.
        capacity.labelElement.style.display = DisplayStyle.None;
        capacityControls.Add(capacity);
        capacityValue = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Ink);
        capacityValue.style.minWidth = 28;
        capacityValue.style.marginLeft = 6;
        capacityValue.style.marginRight = 6;
        capacityValue.style.unityTextAlign = TextAnchor.MiddleCenter;
        capacityControls.Add(capacityValue);
        applyCapacity = Buttons.MakeButton(this.text["applyCapacityShort"], () => ChangeCapacity(capacity.value), Buttons.ButtonTone.Primary);
        applyCapacity.style.flexShrink = 0;
        capacityControls.Add(applyCapacity);
        // Each slider move updates the number text and whether Apply is enabled.
        capacity.RegisterValueChangedCallback(_ => RefreshCapacityButton());
        roomNamePrefix = ToggleFields.AddCompactSwitch(
            midRunSettings,
            this.text["midRunShowRoomNamePrefix"],
            lateJoining.PrefixPublicRoomName.Value,
            enabled =>
            {
                // Guests cannot write the setting, so the handler ignores the change.
                // RefreshJoiningRules also disables this switch for guests who cannot make admin
                // requests.
                if (RoomStateSync.IsGuest) return;
                lateJoining.PrefixPublicRoomName.Value = enabled;
            });
        dropGearOnLeave = ToggleFields.AddCompactSwitch(
            midRunSettings,
            this.text["midRunDropGearOnLeave"],
            true,
            enabled =>
            {
                var currentRoom = room;
                if (currentRoom != null)
                    RoomInventory.Instance?.SetDropOnLeave(currentRoom, enabled);
                // Only the joining rules are refreshed here, not the whole page.
                RefreshJoiningRules(RoomControls.CurrentRoom);
            });
        var displayControls = AddMidRunCard("roomInGameDisplay");
        ToggleFields.AddCompactSwitch(displayControls, this.text["roomHudToggle"], showRoomStatus, setRoomStatusDisplay);
        // The shortcut field is created before the roster switch so the switch handler can capture
        // it and enable or disable it.
        VisualElement shortcutField = shortcutCapture.CreateFixedField(
            this.text["roomRosterEnabled"],
            rosterShortcut,
            true);
        var shortcutController = UiStyle.MakeActionRow();
        shortcutController.style.justifyContent = Justify.SpaceBetween;
        shortcutController.style.minHeight = 42;
        shortcutController.style.borderTopWidth = 1;
        shortcutController.style.borderTopColor = UiStyle.Divider;
        shortcutController.style.marginTop = 6;
        ToggleFields.AddCompactSwitch(
            shortcutController,
            this.text["roomRosterEnabled"],
            rosterEnabled.Value,
            enabled =>
            {
                rosterEnabled.Value = enabled;
                shortcutCapture.Reset();
                UiStyle.SetControlEnabled(shortcutField, enabled);
            });
        // Sets the field's initial enabled state from the stored roster setting; later changes go
        // through the switch handler.
        UiStyle.SetControlEnabled(shortcutField, rosterEnabled.Value);
        shortcutController.Add(shortcutField);
        displayControls.Add(shortcutController);
        // Tab order is overview, mid-run joining, then saves.
        Tabs = new PageTabs(this.text["room"], (this.text["roomOverview"], overviewScroll), (this.text["midRunJoining"], midRun), (this.text["saves"], saves));
        Add(Tabs);
        // Starts in the no-room state until a caller passes a room.
        Refresh(null);

        // A local function that appends a titled card to the mid-run scroll view, which it
        // captures from the constructor.
        VisualElement AddMidRunCard(string caption)
        {
            var card = UiStyle.MakeCard();
            card.style.flexShrink = 0;
            card.Add(UiStyle.MakeHeading(this.text[caption], 15));
            midRun.Add(card);
            return card;
        }

        (RoomTools.Game.LateJoining.Stage stage, Toggle toggle) AddStage(RoomTools.Game.LateJoining.Stage stage, string key)
        {
            // Each stage switch writes its own stage for the current room, then refreshes so every
            // switch shows the resulting state.
            var toggle = ToggleFields.AddCompactSwitch(stages, this.text[key], false, enabled =>
            {
                var currentRoom = room;
                if (currentRoom != null) lateJoining.SetStage(currentRoom, stage, enabled);
                Refresh(RoomControls.CurrentRoom);
            });
            return (stage, toggle);
        }
    }

    internal void Refresh(Room? current)
    {
        // When the room object changes, lastLimit is reset so the slider takes the new room's
        // MaxPlayers instead of keeping the old selection.
        if (!ReferenceEquals(room, current)) lastLimit = -1;
        room = current;
        roomNotice.style.display = room == null ? DisplayStyle.Flex : DisplayStyle.None;
        overview.style.display = room == null ? DisplayStyle.None : DisplayStyle.Flex;
        recentCard.style.display = room == null ? DisplayStyle.None : DisplayStyle.Flex;
        // RefreshRecent runs only while the recent card is visible.
        if (room != null) RefreshRecent();
        // Capacity can be edited only with a room, and only if this client may set it directly or
        // may send an admin request.
        UiStyle.SetControlEnabled(
            capacity,
            room != null && (RoomControls.CanSetCapacity(room) || RoomAdmins.CanAdminRequest));
        RefreshJoiningRules(room);
        if (room == null)
        {
            StatusText = string.Empty;
            capacity.lowValue = 1;
            // With no room, the upper bound is at least DefaultCapacity. A CapacityLimit of 4
            // gives 6, while a limit of 10 gives 10.
            capacity.highValue = Math.Max(DefaultCapacity, RoomControls.CapacityLimit);
            capacity.SetValueWithoutNotify(DefaultCapacity);
            RefreshCapacityButton();
            return;
        }

        string phase = RoomControls.PhaseKey();
        string status = RoomControls.JoinStatusKey(room);
        string type = text[RoomControls.RoomTypeKey(room)];
        // During a level the location shows the map name; in other phases it shows the translated
        // phase key.
        string location = phase == "roomLevel"
            ? text.MapName(RunManager.instance.levelCurrent)
            : text[phase];
        // In Photon, a MaxPlayers of 0 means no limit. For example, 3 players in such a room show
        // as "3 / " followed by the unlimited-capacity text.
        occupancy.text = room.MaxPlayers > 0
            ? $"{room.PlayerCount} / {room.MaxPlayers}"
            : $"{room.PlayerCount} / {text["roomUnlimitedCapacity"]}";
        currentLocation.text = location;
        roomType.text = type;
        // Shows the master client's nickname, or the unknown text when that player is not found in
        // the room.
        host.text = room.GetPlayer(room.MasterClientId)?.NickName ?? text["roomUnknown"];
        region.text = RegionName(PhotonNetwork.CloudRegion);
        midRunSummary.text = MidRunText();
        // Combines occupancy, phase, room type and join status with dot separators;
        // DescribeRoomName then wraps that text together with the room.
        StatusText = RoomStatusOverlay.DescribeRoomName(
            room,
            RoomStatusOverlay.DescribeOccupancy(text, room) + "  ·  " + text[phase] + "  ·  " + type + "  ·  " + text[status]);
        accessStatus.text = text[status];
        (Color color, Color background) = status == "roomJoinable"
            ? (UiStyle.Positive, UiStyle.PositiveBackground)
            : status == "roomFull"
                ? (UiStyle.Warning, UiStyle.WarningBackground)
                : (UiStyle.Muted, UiStyle.SidebarBackground);
        accessStatus.style.color = color;
        accessStatus.style.backgroundColor = background;
        // The slider cannot go below the current player count or below 1. For example, with 4
        // players, MaxPlayers 6 and CapacityLimit 8, the range is 4 to 8.
        int minimum = Math.Max(1, room.PlayerCount);
        capacity.highValue = Math.Max(minimum, Math.Max(room.MaxPlayers, RoomControls.CapacityLimit));
        capacity.lowValue = minimum;
        // Assigning value rather than using SetValueWithoutNotify fires the change callback.
        // RefreshCapacityButton runs again afterwards either way.
        if (room.MaxPlayers != lastLimit)
        {
            lastLimit = room.MaxPlayers;
            capacity.value = lastLimit;
        }
        RefreshCapacityButton();
    }
    private void RefreshJoiningRules(Room? current)
    {
        // Editing requires the late-joining feature to be supported, plus either permission to
        // configure this room or permission to send admin requests.
        bool canChange = RoomTools.Game.LateJoining.IsSupported && (RoomTools.Game.LateJoining.CanConfigure(current)
            || RoomAdmins.CanAdminRequest);
        UiStyle.SetControlEnabled(lateJoiningToggle, canChange);
        ToggleFields.SetSwitchValue(lateJoiningToggle, lateJoining.DisplayEnabled);
        ToggleFields.SetSwitchValue(roomNamePrefix, RoomStateSync.Read(lateJoining.PrefixPublicRoomName));
        UiStyle.SetControlEnabled(roomNamePrefix, !RoomStateSync.IsGuest || RoomAdmins.CanAdminRequest);
        RoomInventory? inventory = RoomInventory.Instance;
        // Drop-gear applies only to the host's own room and only while a RoomInventory exists;
        // otherwise null is passed as the switch value and the switch is disabled.
        bool isOwnRoom = current != null && current == RoomControls.HostRoom && inventory != null;
        ToggleFields.SetSwitchValue(dropGearOnLeave, isOwnRoom ? inventory!.DropOnLeave : null);
        UiStyle.SetControlEnabled(dropGearOnLeave, isOwnRoom);
        foreach ((var stage, Toggle toggle) in stageChecks)
        {
            UiStyle.SetControlEnabled(toggle, lateJoining.CanSetStage(current, stage));
            ToggleFields.SetSwitchValue(toggle, lateJoining.DisplayAllows(stage));
        }
    }

    private void RefreshRecent()
    {
        // Skips the rebuild when the activity log has not changed since the last render.
        if (recentRevision == activity.Revision) return;
        recentRevision = activity.Revision;
        recentRows.Clear();
        // AsEnumerable makes Reverse the LINQ version, which yields a reversed sequence without
        // reordering Entries. The result is the newest eight entries, newest first.
        var recentEvents = activity.Entries.AsEnumerable().Reverse().Take(8).ToArray();
        if (recentEvents.Length == 0)
        {
            recentRows.Add(UiStyle.MakeLabel(text["roomRecentEmpty"], 11, UiStyle.Muted));
            return;
        }
        foreach (var item in recentEvents)
        {
            // The separator and details are appended only when the details are not blank.
            string details = string.IsNullOrWhiteSpace(item.Details) ? string.Empty : " · " + item.Details;
            // The time uses a 24-hour hours:minutes format.
            var row = UiStyle.MakeLabel($"{item.Time:HH:mm}  {text[item.MessageKey]}{details}", 11, UiStyle.Muted);
            row.style.whiteSpace = WhiteSpace.Normal;
            recentRows.Add(row);
        }
    }

    private string RegionName(string? code)
    {
        // A missing or blank region code shows as a dash.
        if (string.IsNullOrWhiteSpace(code)) return "—";
        // Known codes become the localised name followed by the code as given, for example "usw"
        // becomes the US West text plus " (usw)". Unknown codes are upper-cased, so "sa" shows as
        // "SA".
        string? key = code!.ToLowerInvariant() switch
        {
            "cn" => "regionCn",
            "jp" => "regionJp",
            "asia" => "regionAsia",
            "eu" => "regionEu",
            "us" => "regionUs",
            "usw" => "regionUsWest",
            _ => null
        };
        return key == null ? code.ToUpperInvariant() : $"{text[key]} ({code})";
    }

    /// <summary>
    /// Adds a muted caption and an empty value label, and returns the value label for Refresh to
    /// fill in.
    /// </summary>
    private Label AddMetric(VisualElement parent, string key, int size = 15)
    {
        AddMetricLabel(parent, key);
        var value = UiStyle.MakeLabel(string.Empty, size, UiStyle.Ink);
        value.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(value);
        return value;
    }

    private void AddMetricLabel(VisualElement parent, string key)
    {
        var label = UiStyle.MakeLabel(text[key], 11, UiStyle.Muted);
        label.style.marginBottom = 3;
        parent.Add(label);
    }

    /// <summary>
    /// Returns the off text when late joining is disabled or unknown, or when no stage is allowed.
    /// Otherwise it lists the allowed stages, for example "Shop / Level".
    /// </summary>
    private string MidRunText()
    {
        if (!lateJoining.DisplayEnabled.GetValueOrDefault()) return text["roomMidRunOff"];
        var stages = new List<string>();
        if (lateJoining.DisplayAllows(RoomTools.Game.LateJoining.Stage.Shop).GetValueOrDefault()) stages.Add(text["roomShop"]);
        if (lateJoining.DisplayAllows(RoomTools.Game.LateJoining.Stage.Truck).GetValueOrDefault()) stages.Add(text["roomTruck"]);
        if (lateJoining.DisplayAllows(RoomTools.Game.LateJoining.Stage.Level).GetValueOrDefault()) stages.Add(text["midRunLevel"]);
        return stages.Count == 0 ? text["roomMidRunOff"] : string.Join(" / ", stages);
    }

    /// <summary>
    /// Apply is enabled only when there is a room, the slider is enabled and its value differs from
    /// the room's current MaxPlayers.
    /// </summary>
    private void RefreshCapacityButton()
    {
        capacityValue.text = capacity.value.ToString();
        UiStyle.SetControlEnabled(
            applyCapacity,
            room != null && capacity.enabledSelf && capacity.value != room.MaxPlayers);
    }

    /// <summary>
    /// Does nothing when there is no room or the value is unchanged. Clients who can send admin
    /// requests send one and report its result key, which counts as success only when it is
    /// "adminRequestSent". In that path the room is not touched and the page is not refreshed.
    /// </summary>
    private void ChangeCapacity(int value)
    {
        var current = room;
        if (current == null || value == current.MaxPlayers) return;
        if (RoomAdmins.Instance is { CanRequest: true } requests)
        {
            string requestResult = requests.SendCapacity(value);
            notify(text[requestResult], requestResult == "adminRequestSent");
            return;
        }
        bool applied = TryApply(() => RoomControls.SetCapacity(current, value), "capacity");
        // After a successful change to the host's own room, late-join access is refreshed using
        // the current unscaled time.
        if (applied && RoomTools.Game.LateJoining.IsSupported && current == RoomControls.HostRoom)
            lateJoining.RefreshAccess(Time.unscaledTime, true);
        Refresh(RoomControls.CurrentRoom);
        // On failure the slider is put back to the room's real limit, because Refresh resyncs it
        // only when MaxPlayers changes. The room check skips this if Refresh switched to a
        // different room.
        if (!applied && room == current) capacity.value = current.MaxPlayers;
        notify(text[applied ? "roomChangeApplied" : "roomChangeRejected"], applied);
    }

    /// <summary>
    /// Runs the action and logs the outcome. An exception is logged and returned as false, so
    /// callers treat a throw the same as a rejected change.
    /// </summary>
    private bool TryApply(Func<bool> action, string operation)
    {
        try
        {
            bool applied = action();
            logger.LogInfo($"Room {operation} applied={applied}.");
            return applied;
        }
        catch (Exception ex)
        {
            logger.LogError($"Room {operation} failed: {ex}");
            return false;
        }
    }
}
