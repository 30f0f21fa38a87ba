/*
 * Builds a tabbed room page and keeps it in step with the current Photon room, its mid-run joining
 * rules, gear dropping and capacity. Refresh is the central entry point: callers pass the current
 * room or null, and it switches between the room overview and a notice, redraws every switch from
 * shared state, and sets the capacity slider's range and value. Switch and button handlers write
 * their change through LateJoining, RoomInventory or RoomControls and then call Refresh or
 * RefreshJoiningRules, so each control shows the state that was accepted rather than the click.
 * The fields room, lastLimit, capacityAutoRoom and recentRevision carry state between refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

internal sealed class RoomPage : VisualElement
{
    /// <summary>
    /// Used as the slider's starting value and maximum, and as the lowest upper bound the slider
    /// gets while no room is shown.
    /// </summary>
    private const int DefaultCapacity = 6;
    private readonly UiText text;
    private readonly ManualLogSource logger;
    private readonly LateJoining lateJoining;
    private readonly RoomActivity activity;
    private readonly Action<string, bool> notify;
    private readonly ConfigEntry<int> capacitySetting;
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
    /// The room last passed to Refresh. Handlers read it to decide whether a change can be written,
    /// and null means nothing is written.
    /// </summary>
    private Room room;
    /// <summary>
    /// The room whose saved capacity was last applied automatically. It limits that attempt to once
    /// per room, even when the attempt fails.
    /// </summary>
    private Room capacityAutoRoom;
    private readonly Label roomNotice;
    private readonly Toggle lateJoiningToggle;
    private readonly Toggle roomNamePrefix;
    private readonly Toggle dropGearOnLeave;
    /// <summary>
    /// Pairs each stage with its switch so RefreshJoiningRules can redraw all stages in one loop.
    /// </summary>
    private readonly (LateJoining.Stage Stage, Toggle Toggle)[] stageChecks;
    private readonly VisualElement recentCard;
    private readonly VisualElement recentRows;
    /// <summary>
    /// The last MaxPlayers value pushed into the slider. -1 forces a push on the next refresh, and
    /// leaving the value alone otherwise keeps a slider position the user has not applied yet.
    /// </summary>
    private int lastLimit = -1;
    /// <summary>
    /// Starts at -1 so the first RefreshRecent rebuilds the list unless the activity revision is
    /// also -1.
    /// </summary>
    private int recentRevision = -1;

    internal PageTabs Tabs { get; }

    internal RoomPage(
        UiText text,
        ManualLogSource logger,
        VisualElement saves,
        LateJoining lateJoining,
        RoomActivity activity,
        MatchStatusSettings matchStatus,
        ConfigEntry<int> capacitySetting,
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
        this.capacitySetting = capacitySetting;
        // A minimum height of zero lets the page shrink inside its parent, so the scroll views
        // scroll instead of overflowing.
        style.flexGrow = 1f;
        style.minHeight = 0f;

        var overviewScroll = ListControls.MakeScrollView(true);
        overviewScroll.contentContainer.style.flexGrow = 1f;
        var overviewCard = new SectionCard(null, null);
        overview = overviewCard;
        overview.style.paddingLeft = overview.style.paddingRight = 20f;
        overview.style.paddingTop = overview.style.paddingBottom = 16f;
        overview.style.marginBottom = 16f;
        overviewScroll.Add(overview);
        currentLocation = AddValue(overview, "roomLocation", 20);

        var details = UiStyle.MakeActionRow();
        details.style.alignItems = Align.FlexStart;
        details.style.flexWrap = Wrap.Wrap;
        details.style.marginTop = 14f;
        details.style.paddingTop = 12f;
        details.style.borderTopWidth = 1f;
        details.style.borderTopColor = UiStyle.Divider;
        overviewCard.AddContent(details);

        host = AddValue(AddCell(wide: false, spaced: true), "roomHost", 15);
        region = AddValue(AddCell(wide: false, spaced: true), "roomRegion", 15);
        occupancy = AddValue(AddCell(wide: true, spaced: true), "roomPlayers", 15);
        roomType = AddValue(AddCell(wide: false, spaced: true), "roomType", 15);
        var accessCell = AddCell(wide: true, spaced: false);
        AddCaption(accessCell, "roomAccess");
        accessStatus = UiStyle.MakeStatusBadge();
        accessCell.Add(accessStatus);
        midRunSummary = AddValue(AddCell(wide: true, spaced: false), "roomMidRun", 15);

        // This loop runs after every cell exists, so its margins replace the ones AddCell set. A
        // 30% basis with growth lets about three cells share a row and wrap once each would drop
        // below 150 px.
        foreach (var cell in details.Children())
        {
            cell.style.flexBasis = Length.Percent(30f);
            cell.style.flexGrow = 1f;
            cell.style.minWidth = 150f;
            cell.style.marginRight = 12f;
            cell.style.marginBottom = 12f;
        }

        var recent = new SectionCard(text["roomRecent"], null);
        recentCard = recent;
        recent.style.flexGrow = 1f;
        recent.style.minHeight = 160f;
        recent.style.marginBottom = 16f;
        recentRows = new VisualElement();
        recentRows.style.marginTop = 8f;
        recent.AddContent(recentRows);
        overviewScroll.Add(recent);

        // Shown only while Refresh has no room, in place of the overview and recent-activity
        // cards.
        roomNotice = UiStyle.MakeLabel(text["noHostedRoom"], 12, UiStyle.Muted);
        roomNotice.style.whiteSpace = WhiteSpace.Normal;
        overviewScroll.Add(roomNotice);

        var midRun = ListControls.MakeScrollView(true);
        var controls = AddSection("midRunControls");
        // Writes only when a room is known. It then refreshes from RoomControls.CurrentRoom, so
        // the switch is redrawn from lateJoining.DisplayEnabled and falls back if the change was
        // not taken.
        lateJoiningToggle = ToggleFields.AddCompactSwitch(controls.Body, text["midRunEnable"], false, enabled =>
        {
            var current = room;
            if (current != null)
                lateJoining.SetEnabled(current, enabled);
            Refresh(RoomControls.CurrentRoom);
        });
        var stagesHeading = UiStyle.MakeHeading(text["midRunStages"], 12);
        stagesHeading.style.marginTop = 6f;
        stagesHeading.style.marginBottom = 4f;
        stagesHeading.style.marginLeft = 8f;
        controls.AddContent(stagesHeading);
        var stages = UiStyle.MakeActionRow();
        stages.style.marginLeft = 8f;
        controls.AddContent(stages);
        stageChecks = new[]
        {
            AddStage(LateJoining.Stage.Shop, "roomShop"),
            AddStage(LateJoining.Stage.Truck, "roomTruck"),
            AddStage(LateJoining.Stage.Level, "midRunLevel"),
        };

        var settings = AddSection("midRunRoomSettings");
        var capacityRow = UiStyle.MakeControlRow(settings.Body, text["roomCapacity"], true);
        var capacityControls = UiStyle.MakeActionRow();
        capacityControls.style.flexWrap = Wrap.NoWrap;
        capacityControls.style.width = 230f;
        capacityControls.style.maxWidth = Length.Percent(100f);
        capacityControls.style.marginLeft = StyleKeyword.Auto;
        capacityRow.Add(capacityControls);

        // The range here is only a starting point; Refresh sets lowValue and highValue for every
        // state.
        capacity = SliderFields.MakeNumberControl(string.Empty, DefaultCapacity, 1, DefaultCapacity, null, "");
        capacity.style.marginTop = 0f;
        capacity.style.flexGrow = 1f;
        capacity.style.minWidth = 32f;
        // The built-in label is hidden because the number is shown in capacityValue beside the
        // slider.
        capacity.labelElement.style.display = DisplayStyle.None;
        capacityControls.Add(capacity);

        capacityValue = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Ink);
        capacityValue.style.minWidth = 28f;
        capacityValue.style.marginLeft = 6f;
        capacityValue.style.marginRight = 6f;
        capacityValue.style.unityTextAlign = TextAnchor.MiddleCenter;
        capacityControls.Add(capacityValue);

        // Passes the slider value at the time of the click.
        applyCapacity = Buttons.MakeButton(text["applyCapacityShort"], () => ChangeCapacity(capacity.value), Buttons.ButtonTone.Primary);
        applyCapacity.style.flexShrink = 0f;
        capacityControls.Add(applyCapacity);
        // Every slider move updates the number label and re-checks whether the apply button should
        // be enabled.
        capacity.RegisterValueChangedCallback(_ => RefreshCapacityButton());

        // Guests without admin rights never write the setting; an admin guest's write is sent to
        // the host as a request. RefreshJoiningRules redraws this switch from the synced value
        // read through RoomStateSync.
        roomNamePrefix = ToggleFields.AddCompactSwitch(settings.Body, text["midRunShowRoomNamePrefix"], lateJoining.PrefixPublicRoomName.Value, enabled =>
        {
            if (!RoomStateSync.IsGuest || RoomAdmins.CanAdminRequest)
                lateJoining.PrefixPublicRoomName.Value = enabled;
            RefreshJoiningRules(RoomControls.CurrentRoom);
        });
        // Only refreshes the joining rules, because gear dropping does not affect the overview or
        // capacity.
        dropGearOnLeave = ToggleFields.AddCompactSwitch(settings.Body, text["midRunDropGearOnLeave"], true, enabled =>
        {
            var current = room;
            if (current != null)
                RoomInventory.Instance?.SetDropOnLeave(current, enabled);
            RefreshJoiningRules(RoomControls.CurrentRoom);
        });

        var display = AddSection("roomInGameDisplay");
        var shortcutField = shortcutCapture.CreateFixedField(text["roomRosterEnabled"], rosterShortcut, true);
        var rosterRow = UiStyle.MakeActionRow();
        rosterRow.style.justifyContent = Justify.SpaceBetween;
        rosterRow.style.minHeight = 42f;
        rosterRow.style.borderTopWidth = 1f;
        rosterRow.style.borderTopColor = UiStyle.Divider;
        rosterRow.style.marginTop = 6f;
        // Saves the choice, calls Reset on the capture and greys out the shortcut field while the
        // roster is off. The call after this applies the same enabled state when the page is
        // built.
        ToggleFields.AddCompactSwitch(rosterRow, text["roomRosterEnabled"], rosterEnabled.Value, enabled =>
        {
            rosterEnabled.Value = enabled;
            shortcutCapture.Reset();
            UiStyle.SetControlEnabled(shortcutField, enabled);
        });
        UiStyle.SetControlEnabled(shortcutField, rosterEnabled.Value);
        rosterRow.Add(shortcutField);
        display.AddContent(rosterRow);

        // Tab order: overview, mid-run joining, match status, then the supplied saves element.
        Tabs = new PageTabs(text["room"], new (string, VisualElement)[]
        {
            (text["roomOverview"], overviewScroll),
            (text["midRunJoining"], midRun),
            (text["matchStatusTab"], new MatchStatusPage(text, matchStatus)),
            (text["saves"], saves),
        });
        Add(Tabs);
        // Draws the no-room state: the notice is visible, room-bound controls are disabled, and
        // the slider shows the saved capacity.
        Refresh(null);

        // These local functions capture details, text, midRun and stages, so they work only in the
        // order the constructor calls them.
        VisualElement AddCell(bool wide, bool spaced)
        {
            var cell = new VisualElement();
            if (wide)
                cell.style.maxWidth = Length.Percent(100f);
            if (spaced)
                cell.style.marginRight = 20f;
            cell.style.marginBottom = 12f;
            details.Add(cell);
            return cell;
        }

        void AddCaption(VisualElement parent, string key)
        {
            var caption = UiStyle.MakeLabel(text[key], 11, UiStyle.Muted);
            caption.style.marginBottom = 3f;
            parent.Add(caption);
        }

        // Adds a caption with an empty, wrapping value label under it and returns the label so
        // Refresh can fill it in.
        Label AddValue(VisualElement parent, string key, int size)
        {
            AddCaption(parent, key);
            var value = UiStyle.MakeLabel(string.Empty, size, UiStyle.Ink);
            value.style.whiteSpace = WhiteSpace.Normal;
            parent.Add(value);
            return value;
        }

        SectionCard AddSection(string caption)
        {
            var section = new SectionCard(text[caption], null);
            section.style.flexShrink = 0f;
            midRun.Add(section);
            return section;
        }

        (LateJoining.Stage, Toggle) AddStage(LateJoining.Stage stage, string key)
        {
            // Writes the stage only when a room is known, then does a full refresh so both this
            // switch and the overview's mid-run summary show the accepted state.
            var toggle = ToggleFields.AddCompactSwitch(stages, text[key], false, enabled =>
            {
                var current = room;
                if (current != null)
                    lateJoining.SetStage(current, stage, enabled);
                Refresh(RoomControls.CurrentRoom);
            });
            return (stage, toggle);
        }
    }

    /// <summary>
    /// Redraws the whole page for the given room, or for no room when null. It may also apply the
    /// saved capacity to a newly hosted room once.
    /// </summary>
    internal void Refresh(Room current)
    {
        // A different room must reload its own limit into the slider, so lastLimit is cleared.
        if (room != current)
            lastLimit = -1;
        room = current;
        roomNotice.style.display = room == null ? DisplayStyle.Flex : DisplayStyle.None;
        overview.style.display = room != null ? DisplayStyle.Flex : DisplayStyle.None;
        recentCard.style.display = room != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (room != null)
            RefreshRecent();
        // The capacity slider is enabled when this client can set the capacity itself or can send
        // an admin request.
        UiStyle.SetControlEnabled(capacity, room != null && (RoomControls.CanSetCapacity(room) || RoomAdmins.CanAdminRequest));
        RefreshJoiningRules(room);
        // With no room the slider shows the saved setting, clamped. For example, with
        // CapacityLimit 10, a saved 20 shows as 10 and a saved 0 shows as 1.
        if (room == null)
        {
            capacity.lowValue = 1;
            capacity.highValue = Math.Max(DefaultCapacity, RoomControls.CapacityLimit);
            SliderFields.SetSliderValue(capacity, Math.Clamp(capacitySetting.Value, 1, Math.Max(DefaultCapacity, RoomControls.CapacityLimit)));
            RefreshCapacityButton();
            return;
        }

        var phaseKey = RoomControls.PhaseKey();
        var joinKey = RoomControls.JoinStatusKey(room);
        var typeText = text[RoomControls.RoomTypeKey(room)];
        // At a level the location is the current map name; in any other phase it is the phase's
        // localized text.
        var location = phaseKey == "roomLevel" ? text.MapName(RunManager.instance.levelCurrent) : text[phaseKey];
        // In Photon a MaxPlayers of 0 means no limit. Otherwise the label reads, for example, "3 /
        // 8".
        occupancy.text = room.MaxPlayers > 0
            ? $"{room.PlayerCount} / {room.MaxPlayers}"
            : $"{room.PlayerCount} / {text["roomUnlimitedCapacity"]}";
        currentLocation.text = location;
        roomType.text = typeText;
        // Falls back to the unknown text when the master client's player cannot be found in the
        // room.
        host.text = room.GetPlayer(room.MasterClientId, false)?.NickName ?? text["roomUnknown"];
        region.text = RegionName(PhotonNetwork.CloudRegion);
        midRunSummary.text = MidRunText();
        accessStatus.text = text[joinKey];
        // Joinable shows green, full shows the warning colours, and every other join state shows
        // muted.
        var (foreground, background) = joinKey switch
        {
            "roomJoinable" => (UiStyle.Positive, UiStyle.PositiveBackground),
            "roomFull" => (UiStyle.Warning, UiStyle.WarningBackground),
            _ => (UiStyle.Muted, UiStyle.SidebarBackground),
        };
        accessStatus.style.color = foreground;
        accessStatus.style.backgroundColor = background;

        // The slider can never go below the current player count or below 1. For example, with 4
        // players, MaxPlayers 8 and a limit of 10, the range is 4 to 10; with 12 players, the
        // upper bound is raised to 12.
        var minimum = Math.Max(1, room.PlayerCount);
        capacity.highValue = Math.Max(minimum, Math.Max(room.MaxPlayers, RoomControls.CapacityLimit));
        capacity.lowValue = minimum;
        // Auto-applies the saved capacity once per hosted room, and only when it is allowed,
        // within the current range and different from the room's value. capacityAutoRoom is set
        // before the attempt, so a failure is not retried on every refresh.
        if (capacityAutoRoom != room
            && room == RoomControls.HostRoom
            && RoomControls.CanSetCapacity(room)
            && capacitySetting.Value >= minimum
            && capacitySetting.Value <= RoomControls.CapacityLimit
            && capacitySetting.Value != room.MaxPlayers)
        {
            capacityAutoRoom = room;
            if (RoomControls.SetCapacity(room, capacitySetting.Value))
            {
                // If room.MaxPlayers still reads a different value after this, the check below
                // moves the slider back to that value.
                lastLimit = capacitySetting.Value;
                SliderFields.SetSliderValue(capacity, lastLimit);
                if (LateJoining.IsSupported)
                    lateJoining.RefreshAccess(Time.unscaledTime, true);
            }
        }
        // The slider is moved only when the room's limit itself changed, so an unapplied drag
        // survives repeated refreshes.
        if (room.MaxPlayers != lastLimit)
        {
            lastLimit = room.MaxPlayers;
            capacity.value = lastLimit;
        }
        RefreshCapacityButton();
    }

    /// <summary>
    /// Accepts a null room: the stage switches and the gear switch then follow what CanSetStage and
    /// the hosted check allow for null.
    /// </summary>
    private void RefreshJoiningRules(Room current)
    {
        var canConfigure = LateJoining.IsSupported && (LateJoining.CanConfigure(current) || RoomAdmins.CanAdminRequest);
        UiStyle.SetControlEnabled(lateJoiningToggle, canConfigure);
        ToggleFields.SetSwitchValue(lateJoiningToggle, lateJoining.DisplayEnabled);
        ToggleFields.SetSwitchValue(roomNamePrefix, RoomStateSync.Read<bool>(lateJoining.PrefixPublicRoomName));
        UiStyle.SetControlEnabled(roomNamePrefix, !RoomStateSync.IsGuest || RoomAdmins.CanAdminRequest);
        var inventory = RoomInventory.Instance;
        // Gear dropping is editable only for the room this client hosts, and only while a
        // RoomInventory instance exists. In every other case the switch is given no value.
        var hosted = current != null && current == RoomControls.HostRoom && inventory != null;
        ToggleFields.SetSwitchValue(dropGearOnLeave, hosted ? inventory.DropOnLeave : default(bool?));
        UiStyle.SetControlEnabled(dropGearOnLeave, hosted);
        foreach (var (stage, toggle) in stageChecks)
        {
            UiStyle.SetControlEnabled(toggle, lateJoining.CanSetStage(current, stage));
            ToggleFields.SetSwitchValue(toggle, lateJoining.DisplayAllows(stage));
        }
    }

    /// <summary>
    /// Rebuilds the list only when the activity revision has changed since the last build.
    /// </summary>
    private void RefreshRecent()
    {
        if (recentRevision == activity.Revision)
            return;
        recentRevision = activity.Revision;
        recentRows.Clear();
        // Shows the last eight entries, last one first, without changing the activity list.
        var entries = activity.Entries.AsEnumerable().Reverse().Take(8).ToArray();
        if (entries.Length == 0)
        {
            recentRows.Add(UiStyle.MakeLabel(text["roomRecentEmpty"], 11, UiStyle.Muted));
            return;
        }
        foreach (var entry in entries)
        {
            // The optional third item is appended after a separator. A row reads like "14:05
            // <localized event> · <detail>".
            var detail = string.IsNullOrWhiteSpace(entry.Item3) ? string.Empty : " · " + entry.Item3;
            var row = UiStyle.MakeLabel($"{entry.Item1:HH:mm}  {text[entry.Item2]}{detail}", 11, UiStyle.Muted);
            row.style.whiteSpace = WhiteSpace.Normal;
            recentRows.Add(row);
        }
    }

    /// <summary>
    /// An empty code shows a dash, and a known code shows its localized name followed by the code
    /// as given, for example "eu" becomes text["regionEu"] followed by " (eu)". An unknown code
    /// such as "sa" shows as "SA".
    /// </summary>
    private string RegionName(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "—";
        var key = code.ToLowerInvariant() switch
        {
            "cn" => "regionCn",
            "jp" => "regionJp",
            "asia" => "regionAsia",
            "eu" => "regionEu",
            "us" => "regionUs",
            "usw" => "regionUsWest",
            _ => null,
        };
        if (key != null)
            return text[key] + " (" + code + ")";
        return code.ToUpperInvariant();
    }

    /// <summary>
    /// A null enabled value counts as off. When enabled, the allowed stages are joined with " / ",
    /// and enabled with no stage allowed also reads as off.
    /// </summary>
    private string MidRunText()
    {
        if (lateJoining.DisplayEnabled != true)
            return text["roomMidRunOff"];
        var allowed = new List<string>();
        if (lateJoining.DisplayAllows(LateJoining.Stage.Shop) == true)
            allowed.Add(text["roomShop"]);
        if (lateJoining.DisplayAllows(LateJoining.Stage.Truck) == true)
            allowed.Add(text["roomTruck"]);
        if (lateJoining.DisplayAllows(LateJoining.Stage.Level) == true)
            allowed.Add(text["midRunLevel"]);
        if (allowed.Count != 0)
            return string.Join(" / ", allowed);
        return text["roomMidRunOff"];
    }

    /// <summary>
    /// The button is enabled only for a known room with an enabled slider whose value differs from
    /// the room's current MaxPlayers.
    /// </summary>
    private void RefreshCapacityButton()
    {
        capacityValue.text = capacity.value.ToString();
        applyCapacity.SetControlEnabled(
            room != null
            && capacity.enabledSelf
            && capacity.value != room.MaxPlayers);
    }

    /// <summary>
    /// Clients that can send admin requests send the new capacity as a request and report whether
    /// it was sent. Other clients apply it directly, save it as the new default when it succeeds,
    /// and refresh late-joining access for a hosted room.
    /// </summary>
    private void ChangeCapacity(int value)
    {
        var current = room;
        if (current == null || value == current.MaxPlayers)
            return;
        var admins = RoomAdmins.Instance;
        if (admins is { CanRequest: true })
        {
            var requestCode = admins.SendCapacity(value);
            notify(text[requestCode], requestCode == "adminRequestSent");
            return;
        }
        var changed = TryApply(() => RoomControls.SetCapacity(current, value), "capacity");
        if (changed)
        {
            capacitySetting.Value = value;
            if (LateJoining.IsSupported && current == RoomControls.HostRoom)
                lateJoining.RefreshAccess(Time.unscaledTime, true);
        }
        // The refresh runs first, so when the room has not changed, lastLimit already matches and
        // the reset below is what moves a rejected value back.
        Refresh(RoomControls.CurrentRoom);
        if (!changed && room == current)
            capacity.value = current.MaxPlayers;
        notify(text[changed ? "roomChangeApplied" : "roomChangeRejected"], changed);
    }

    /// <summary>
    /// Runs the change, logs the outcome, and treats any exception as a rejection, so callers only
    /// ever see true or false.
    /// </summary>
    private bool TryApply(Func<bool> action, string operation)
    {
        try
        {
            var changed = action();
            logger.LogInfo($"Room {operation} applied={changed}.");
            return changed;
        }
        catch (Exception exception)
        {
            logger.LogError($"Room {operation} failed: {exception}");
            return false;
        }
    }
}
