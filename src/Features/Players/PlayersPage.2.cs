/*
 * Builds a two-pane player panel: a roster of clickable rows and a scrolling detail pane of
 * grouped action controls for the selected player. SetPlayers takes fresh summaries and keeps the
 * selection tied to the same player by identity. It then either patches the health and ping labels
 * in place or rebuilds every row, and refreshes the controls. RefreshActions recomputes control
 * text, enabled state and tooltips from the selection, the local host state and the admin helper's
 * permissions. When admins.CanRequest is true, the action handlers send an admin request instead
 * of acting locally, and outcomes go to the notify callback with a success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
using ButtonTone = RoomTools.UI.Controls.Buttons.ButtonTone;

namespace RoomTools.Features.Players;

internal sealed class PlayersPage : VisualElement
{
    /// <summary>
    /// RosterWidth is the roster's fixed flex basis in the side-by-side layout. TwoColumnMinimum is
    /// the card width at which the layout switches, so a 600-wide card puts the panes side by side
    /// and a 500-wide card stacks them.
    /// </summary>
    private const int RosterWidth = 220, TwoColumnMinimum = 560;
    private readonly UiText text;
    private readonly Label count;
    /// <summary>
    /// Holds the summaries from the last SetPlayers call in their given order. Rows are drawn hosts
    /// first, but selection lookups always index into this list.
    /// </summary>
    private readonly List<PlayerSummary> roster = [];
    private readonly VisualElement rows, movement;
    private readonly ScrollView detailScroll;
    private readonly Label selectedName, selectedStatus;
    private readonly PlayerAbilities abilities;
    private readonly VisualElement personalSection, flightRow;
    private readonly Toggle stamina, invincible, flight, noStagger;
    private readonly Button rescue, kill, knockdown, transfer, kick, banRoom, banPermanent, mute, copyOutfit, admin;
    private readonly (PlayerRoster.Move action, Button button)[] moveButtons;
    /// <summary>
    /// Maps each rendered row, by actor number and avatar id, to its health and ping labels so
    /// SetPlayers can update them without a rebuild. RenderRows refills it every time it runs.
    /// </summary>
    private readonly Dictionary<(int actor, int avatar), (Label health, Label ping)> rowReadouts = [];
    private readonly PlayerBans bans;
    private readonly RoomActivity activity;
    private readonly RoomAdmins admins;
    private readonly SliderInt volume;
    private readonly Label volumeValue;
    private readonly PlayerActions playerActions;
    private readonly Action<string, bool> notify;
    /// <summary>
    /// SetPlayers swaps this for the newest summary with the same identity, so the detail pane
    /// reads current values.
    /// </summary>
    private PlayerSummary? selection;
    /// <summary>
    /// RenderRows resets this to null, then sets it again when it recreates the row of the
    /// remembered selection.
    /// </summary>
    private Button? selectedRow;
    /// <summary>
    /// Starts at -1 so the first SetPlayers sees a revision mismatch and renders, unless
    /// admins.Revision is itself -1.
    /// </summary>
    private int adminRevision = -1;

    internal PlayersPage(UiText text, PlayerActions playerActions, PlayerBans bans,
        RoomActivity activity, RoomAdmins admins, PlayerAbilities abilities,
        RoomTools.UI.Controls.Fields.ShortcutCapture shortcutCapture, Action<string, bool> notify)
    {
        this.text = text;
        this.playerActions = playerActions;
        this.notify = notify;
        this.bans = bans;
        this.activity = activity;
        this.admins = admins;
        this.abilities = abilities;
        // Growing with a zero minimum height lets the page fill its parent and shrink, so the
        // inner scroll views scroll instead of overflowing.
        style.flexGrow = 1f;
        style.minHeight = 0f;
        // The card holds both panes; its padding is removed so the panes and their divider reach
        // the edges. ApplyLayout sets its direction.
        VisualElement columns = UiStyle.MakeCard();
        columns.style.flexGrow = 1f;
        columns.style.flexBasis = 0f;
        columns.style.minHeight = 0f;
        columns.style.paddingLeft = columns.style.paddingRight = 0f;
        columns.style.paddingTop = columns.style.paddingBottom = 0f;
        columns.style.marginBottom = 0f;
        Add(columns);
        // Both divider colours are set here, but ApplyLayout chooses which border gets a width, so
        // only the edge facing the detail pane shows.
        VisualElement list = new() { style = {
            minWidth = 0f, minHeight = 72f,
            paddingLeft = 10f, paddingRight = 10f, paddingTop = 6f, paddingBottom = 10f,
            borderRightColor = UiStyle.Divider, borderBottomColor = UiStyle.Divider } };
        columns.Add(list);
        VisualElement header = UiStyle.MakeControlRow(list, text["playerRoster"], true);
        header.style.minHeight = 33f; header.style.flexShrink = 0f; header.style.marginBottom = 3f;
        count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        count.style.flexShrink = 0f;
        header.Add(count);
        // A zero flex basis on the scroll view and on its viewport's parent makes the roster take
        // the leftover space rather than growing to fit all rows.
        ScrollView rosterScroll = ListControls.MakeScrollView(false);
        rosterScroll.style.flexBasis = 0f;
        rosterScroll.contentViewport.parent.style.flexBasis = 0f;
        list.Add(rosterScroll);
        // RenderRows clears and refills this container.
        rows = rosterScroll.contentContainer;
        rows.style.flexShrink = 0f;
        rows.style.paddingLeft = rows.style.paddingRight = 3f;
        rows.style.paddingBottom = 3f;
        // The detail pane uses the same zero-basis setup so its sections scroll inside the
        // remaining space.
        detailScroll = ListControls.MakeScrollView(false);
        detailScroll.style.flexBasis = 0f;
        detailScroll.style.minWidth = 0f;
        detailScroll.contentViewport.parent.style.flexBasis = 0f;
        detailScroll.contentContainer.style.flexShrink = 0f;
        detailScroll.contentContainer.style.paddingLeft = detailScroll.contentContainer.style.paddingRight = 16f;
        detailScroll.contentContainer.style.paddingTop = 12f;
        detailScroll.contentContainer.style.paddingBottom = 10f;
        columns.Add(detailScroll);
        // Shows the generic heading until RefreshActions puts the selected player's name here.
        selectedName = UiStyle.MakeHeading(text["playerActions"], 15);
        selectedName.style.minWidth = 0f;
        selectedName.style.marginBottom = 4f;
        detailScroll.Add(selectedName);
        selectedStatus = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Muted);
        selectedStatus.style.whiteSpace = WhiteSpace.Normal;
        detailScroll.Add(selectedStatus);
        // Section returns the inner button row. The outer section is kept only here so
        // RefreshPersonalAbilities can hide the whole group.
        VisualElement privateRow = Section("playerPersonalAbilities", out personalSection);
        privateRow.style.minHeight = 36f;
        // Both switches route through SetAbility; the first argument picks stamina (true) or
        // invincibility (false).
        stamina = privateRow.AddCompactSwitch(text["playerUnlimitedStamina"], false, v => SetAbility(true, v));
        invincible = privateRow.AddCompactSwitch(text["playerInvincible"], false, v => SetAbility(false, v));
        // The change is applied only when configuring is allowed. The refresh then resets the
        // switch to the stored value, so a refused change snaps back.
        noStagger = privateRow.AddCompactSwitch(text["playerNoStagger"], abilities.NoStaggerValue, enabled =>
        {
            if (abilities.CanConfigure) abilities.SetNoStagger(enabled);
            RefreshPersonalAbilities();
        });
        noStagger.tooltip = text["playerNoStaggerHint"];
        flightRow = UiStyle.MakeActionRow();
        flightRow.style.flexWrap = Wrap.Wrap;
        flightRow.style.marginTop = 4f;
        privateRow.Add(flightRow);
        // Flight acts only on the local player, and does nothing when the requested state already
        // equals IsFlying. After a successful toggle that starts flight, the message is
        // playerFlightStarted with success true. A failed toggle shows playerActionUnavailable
        // with success false.
        flight = flightRow.AddCompactSwitch(text["playerFlightToggle"], abilities.IsFlying, enabled =>
        {
            PlayerSummary? target = selection;
            if (target is not { } player || !PlayerAbilities.IsLocal(player) ||
                enabled == abilities.IsFlying) return;
            bool toggled = abilities.ToggleFlight();
            notify(text[toggled ? abilities.IsFlying ? "playerFlightStarted" : "playerFlightStopped" : "playerActionUnavailable"], toggled);
            RefreshPersonalAbilities();
        });
        flight.tooltip = text["playerFlightProtection"] + "\n" + text["playerFlightControls"];
        Label flightShortcutLabel = UiStyle.MakeLabel(text["settingsShortcuts"], 12, UiStyle.Ink);
        flightShortcutLabel.style.marginLeft = flightShortcutLabel.style.marginRight = 8f;
        flightRow.Add(flightShortcutLabel);
        // Shows the fixed flight shortcut taken from the abilities helper.
        flightRow.Add(shortcutCapture.CreateFixedField(text["playerFlightShortcut"],
            abilities.FlightShortcut, false));
        // Discarding the outer element is fine here because this group is never hidden.
        VisualElement health = Section("playerRescueGroup", out _);
        rescue = Action(health, "healPlayer", RescueSelected);
        VisualElement control = Section("playerControlGroup", out _);
        kill = Action(control, "playerKill", AskKill, ButtonTone.Destructive);
        knockdown = Action(control, "playerKnockdown", ToggleKnockdown, ButtonTone.Caution);
        movement = Section("playerMoveGroup", out _);
        // Pairs each move kind with its button so RefreshActions can enable each one against its
        // own move check.
        moveButtons = [
            Move("playerMoveTo", PlayerRoster.Move.ToPlayer),
            Move("playerMoveHere", PlayerRoster.Move.BringPlayer),
            Move("playerMoveTruck", PlayerRoster.Move.ToTruck)];
        VisualElement interaction = Section("playerInteractionGroup", out _);
        copyOutfit = Action(interaction, "copyOutfit", CopyOutfit);
        VisualElement voice = Section("playerVoiceGroup", out _);
        // The slider runs 0 to 200 with 100 as the neutral value. Its label is hidden, and the
        // percentage appears in volumeValue instead.
        volume = SliderFields.MakeNumberControl(
            string.Empty, 100, 0, 200, null, "");
        volume.style.width = 112f;
        volume.style.maxWidth = Length.Percent(100);
        volume.style.marginTop = 0f;
        volume.labelElement.style.display = DisplayStyle.None;
        volume.tooltip = text["playerVoiceVolume"];
        voice.Add(volume);
        // A dash shows while no volume can be read for the selection.
        volumeValue = UiStyle.MakeLabel("—", 12, UiStyle.Ink);
        volumeValue.style.minWidth = 40f; volumeValue.style.marginLeft = 6f; volumeValue.style.marginRight = 8f;
        voice.Add(volumeValue);
        // Only changes made by the user reach SetVolume, because RefreshActions moves the slider
        // with SetValueWithoutNotify.
        volume.RegisterValueChangedCallback(evt =>
        {
            if (selection is { } player) PlayerMute.SetVolume(player, evt.newValue);
            volumeValue.text = evt.newValue + "%";
        });
        mute = Action(voice, "playerMute", ToggleMute);
        VisualElement access = Section("playerAccessGroup", out _);
        admin = Action(access, "adminGrant", ToggleAdmin);
        VisualElement moderation = Section("playerModerationGroup", out _);
        transfer = Action(moderation, "roomTransferHost", AskTransferHost, ButtonTone.Caution);
        kick = Action(moderation, "kickPlayer", AskKick, ButtonTone.Destructive);
        banRoom = Action(moderation, "banRoom", () => AskBan(false), ButtonTone.Destructive);
        banPermanent = Action(moderation, "banPermanent", () => AskBan(true), ButtonTone.Destructive);
        // Each call appends a bordered section to the detail pane, so the order of the Section
        // calls is the on-screen order. The label column is fixed at 84 wide, and the returned row
        // grows to take the rest.
        VisualElement Section(string key, out VisualElement section)
        {
            section = new() { style = { flexShrink = 0f,
                borderTopColor = UiStyle.Divider, borderTopWidth = 1f,
                paddingTop = 3f, paddingBottom = 3f } };
            VisualElement row = UiStyle.MakeActionRow();
            section.Add(row);
            Label label = UiStyle.MakeLabel(text[key], 11, UiStyle.Muted);
            label.style.width = 84f; label.style.flexShrink = 0f;
            label.style.whiteSpace = WhiteSpace.Normal;
            row.Add(label);
            VisualElement buttons = UiStyle.MakeActionRow();
            buttons.style.flexGrow = 1f; buttons.style.flexBasis = 204f;
            row.Add(buttons);
            detailScroll.Add(section);
            return buttons;
        }

        // Adds a captioned button with the given tone to a row and returns it so RefreshActions
        // can change its state.
        Button Action(VisualElement row, string key, Action action,
            ButtonTone buttonTone = ButtonTone.Standard)
        {
            Button button = Buttons.MakeButton(text[key], action, buttonTone);
            button.style.marginRight = 6f;
            button.style.marginTop = button.style.marginBottom = 2f;
            row.Add(button);
            return button;
        }

        (PlayerRoster.Move action, Button button) Move(string caption,
            PlayerRoster.Move action)
        {
            // With admin requests available, the move goes out as the matching admin action.
            // Otherwise playerActions returns a text key, and only playerMoveSent counts as
            // success.
            Button button = Action(movement, caption,
                () => {
                    if (selection is not { } player) return;
                    if (admins.CanRequest)
                    {
                        NotifyResult(admins.Send(player, AdminMove(action)),
                            "adminRequestSent");
                        return;
                    }
                    string result = playerActions.MovePlayer(player, action);
                    notify(text[result], result == "playerMoveSent");
                });
            button.tooltip = text[action == PlayerRoster.Move.ToTruck
                ? "playerMoveTruckHint" : "playerMoveRequiresHost"];
            return (action, button);
        }

        // Wide layout puts the panes in a row with a 220 roster and a right divider. Narrow layout
        // stacks them, with the roster at 36 percent and a bottom divider.
        void ApplyLayout(bool wide)
        {
            columns.style.flexDirection = wide ? FlexDirection.Row : FlexDirection.Column;
            list.style.flexBasis = wide ? RosterWidth : Length.Percent(36);
            list.style.flexShrink = 0f;
            list.style.borderRightWidth = wide ? 1f : 0f;
            list.style.borderBottomWidth = wide ? 0f : 1f;
        }
        // The layout is reapplied only when a resize crosses the threshold. Going from 500 to 540
        // does nothing, while going from 540 to 600 switches to side by side.
        columns.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            bool wide = evt.newRect.width >= TwoColumnMinimum;
            if (wide != evt.oldRect.width >= TwoColumnMinimum) ApplyLayout(wide);
        });
        // The page starts stacked until a geometry change reports a width of at least 560.
        ApplyLayout(false);
        RenderRows();
        RefreshActions();
    }

    /// <summary>
    /// The list is first compared element by element. If it is unchanged, only admin-revision
    /// changes or a new default selection can force a render. Otherwise, a change in count,
    /// identity, name, avatar, life state or host flag rebuilds the rows. Differences in other
    /// fields, such as ping or health, are patched into the existing labels. For example, three
    /// unchanged players whose ping moved get their labels updated in place with no rebuild.
    /// </summary>
    internal void SetPlayers(IReadOnlyList<PlayerSummary> players)
    {
        bool changed = adminRevision != admins.Revision;
        adminRevision = admins.Revision;
        if (!roster.SequenceEqual(players))
        {
            bool membershipChanged = changed || roster.Count != players.Count;
            // The comparison goes position by position, so the same players in a new order also
            // count as a membership change.
            for (int i = 0; !membershipChanged && i < roster.Count; i++)
            {
                PlayerSummary oldPlayer = roster[i], newPlayer = players[i];
                membershipChanged = !IsSamePlayer(oldPlayer, newPlayer)
                    || oldPlayer.Name != newPlayer.Name
                    || oldPlayer.AvatarId != newPlayer.AvatarId
                    || oldPlayer.Life != newPlayer.Life
                    || oldPlayer.IsHost != newPlayer.IsHost;
            }
            // The selection is moved to the new summary with the same identity. If that player is
            // gone, the selection is cleared, which resets the highlight and scroll.
            if (selection is { } previous)
            {
                int next = IndexOfPlayer(players, previous);
                if (next >= 0) selection = players[next];
                else ClearSelection();
            }
            roster.Clear();
            roster.AddRange(players);
            // Every kept player matches its old entry on actor number and avatar id, so each
            // lookup hits a label pair from the last RenderRows.
            if (!membershipChanged)
            {
                foreach (PlayerSummary player in roster)
                {
                    var readout = rowReadouts[(player.ActorNumber, player.AvatarId)];
                    readout.health.text = HealthText(player);
                    readout.ping.text = CompactPing(player);
                }
            }
            changed |= membershipChanged;
        }
        // Picks a default selection: the local player, else a host, else the first entry. With no
        // local player and a host at index 2, index 2 is chosen. With neither, Math.Max turns -1
        // into 0.
        if (selection == null && roster.Count > 0)
        {
            int index = roster.FindIndex(PlayerAbilities.IsLocal);
            if (index < 0) index = roster.FindIndex(player => player.IsHost);
            selection = roster[Math.Max(0, index)];
            changed = true;
        }
        // A rebuild happens only when something visible in the row structure or the admin state
        // changed. The actions always refresh, because permissions may have changed.
        if (changed) RenderRows();
        RefreshActions();
    }

    /// <summary>
    /// Besides dropping the selection, this removes the row highlight, scrolls the details back to
    /// the top and dismisses any open confirmation.
    /// </summary>
    internal void ClearSelection()
    {
        selection = null;
        if (selectedRow != null) SetRosterSelection(selectedRow, false);
        selectedRow = null;
        detailScroll.scrollOffset = Vector2.zero;
        HideKickConfirmation();
        RefreshActions();
    }

    /// <summary>
    /// Rebuilds every row from scratch, along with the readout map and the highlighted row
    /// reference.
    /// </summary>
    private void RenderRows()
    {
        rows.Clear();
        rowReadouts.Clear();
        selectedRow = null;
        count.text = text.Format("count", roster.Count);
        if (roster.Count == 0)
        {
            Label empty = UiStyle.MakeLabel(text["empty"], 12, UiStyle.Muted);
            empty.style.paddingTop = empty.style.paddingBottom = 8f;
            rows.Add(empty);
            return;
        }

        // Finds names shared by more than one player, ignoring case. Both "Sam" and "sam" then get
        // a " · #actor" suffix when their actor number is positive.
        HashSet<string> duplicateNames = roster
            .GroupBy(player => DisplayName(player), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Hosts come first. OrderByDescending is a stable sort, so everyone else keeps roster
        // order.
        foreach (PlayerSummary player in roster.OrderByDescending(p => p.IsHost))
        {
            // The button gets no click action here; selection is handled by the clicked handler
            // below.
            Button row = Buttons.MakeButton(string.Empty, null,
                UiStyle.WindowBackground, UiStyle.Ink);
            row.style.height = 54f; row.style.flexShrink = 0f;
            string name = DisplayName(player);
            string title = duplicateNames.Contains(name) && player.ActorNumber > 0
                ? $"{name} · #{player.ActorNumber}" : name;
            string status = Status(player);
            string identity = PlayerMeta(player);
            row.tooltip = $"{title} · {status} · {identity}";
            // The captured summary may be outdated after in-place updates, so the click looks up
            // the current entry by identity. If the player is no longer in the roster, it returns
            // before changing the selection.
            row.clicked += () =>
            {
                if (selectedRow != null) SetRosterSelection(selectedRow, false);
                selectedRow = row;
                SetRosterSelection(row, true);
                int next = IndexOfPlayer(roster, player);
                if (next < 0) return;
                selection = roster[next];
                detailScroll.scrollOffset = Vector2.zero;
                HideKickConfirmation();
                RefreshActions();
            };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = row.style.paddingRight = 8f;
            row.style.marginBottom = 5f;
            row.style.marginTop = 0f;
            // Restores the highlight on the row of the player who was selected before the rebuild.
            if (selection is { } remembered && IsSamePlayer(player, remembered))
            {
                SetRosterSelection(row, true);
                selectedRow = row;
            }
            Label nameLabel = UiStyle.MakeLabel(title, 12, UiStyle.Ink);
            nameLabel.Truncate();
            nameLabel.style.flexShrink = 1f;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            var identityRow = new VisualElement { style = {
                flexGrow = 1f, minWidth = 0f } };
            VisualElement identityActions = UiStyle.MakeActionRow();
            identityActions.style.flexWrap = Wrap.NoWrap;
            nameLabel.style.flexGrow = 1f;
            identityActions.Add(nameLabel);
            Label pingLabel = UiStyle.MakeLabel(CompactPing(player), 11, UiStyle.Muted);
            pingLabel.style.marginLeft = 6f;
            pingLabel.style.flexShrink = 0f;
            identityActions.Add(pingLabel);
            identityRow.Add(identityActions);
            VisualElement statusRow = UiStyle.MakeActionRow();
            statusRow.style.flexWrap = Wrap.NoWrap;
            identityRow.Add(statusRow);
            Label healthLabel = UiStyle.MakeLabel(HealthText(player), 11, UiStyle.Muted);
            healthLabel.style.flexShrink = 0f;
            healthLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            statusRow.Add(healthLabel);
            row.Add(identityRow);
            // Registers this row's labels so later SetPlayers calls can patch health and ping in
            // place.
            rowReadouts[(player.ActorNumber, player.AvatarId)] = (healthLabel, pingLabel);
            // The status label turns to the danger colour for incapacitated or dead players.
            Label statusLabel = UiStyle.MakeLabel(status, 11,
                player.Life is PlayerLife.Incapacitated or PlayerLife.Dead
                    ? UiStyle.Danger : UiStyle.Muted);
            statusLabel.style.marginLeft = 4f;
            statusLabel.Truncate(); statusLabel.style.flexGrow = 1f;
            statusLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            statusRow.Add(statusLabel);
            VisualElement metaRow = UiStyle.MakeActionRow();
            metaRow.style.flexWrap = Wrap.NoWrap;
            identityRow.Add(metaRow);
            Label metaLabel = UiStyle.MakeLabel(identity, 11, UiStyle.Muted);
            metaLabel.Truncate(); metaLabel.style.flexShrink = 1f;
            metaLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            metaRow.Add(metaLabel);
            rows.Add(row);
        }
    }

    /// <summary>
    /// Switches a row between the window background and the accent background.
    /// </summary>
    private static void SetRosterSelection(Button row, bool selected)
    {
        Buttons.SetButtonSelected(row, selected,
            UiStyle.WindowBackground, UiStyle.AccentBackground);
    }

    /// <summary>
    /// Host means a game manager exists and this client is the master client or single player. Most
    /// buttons are enabled when the host passes the roster check, or when the admin helper allows
    /// the matching action. The kick and ban buttons only check whether the action is allowed,
    /// without requiring host.
    /// </summary>
    private void RefreshActions()
    {
        RefreshPersonalAbilities();
        bool host = GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
        // Whether the selection can be kicked is reused below for the kick button, the ban tooltip
        // and dismissing a stale kick confirmation.
        bool targeted = selection is { } p
            && (PlayerRoster.CanKick(p) || admins.CanAct(p, RoomAdmins.Action.Kick));
        bool canCopyOutfit = selection is { } outfitTarget
            && PlayerOutfit.CanSelect(outfitTarget);
        selectedName.text = selection is { } selected
            ? DisplayName(selected) : text["playerActions"];
        selectedName.tooltip = selectedName.text;
        selectedStatus.text = selection is { } status
            ? $"{Status(status)}  ·  {text.Format("playerHealthReadout", HealthText(status))}  ·  {text.Format("playerPingReadout", PingText(status))}"
            : text["selectPlayer"];
        // Rescue is enabled when the player needs healing while the round is editable, or can be
        // revived. It also needs host or admin permission for whichever action RescueAction picks.
        rescue.text = selection?.Life == PlayerLife.Dead ? text["revive"] : text["healPlayer"];
        rescue.SetControlEnabled(selection is
            { } recoverable && (recoverable.NeedsHealing && RoundControls.CanEdit
                || recoverable.CanRevive) && (host || admins.CanAct(recoverable,
                RescueAction(recoverable))));
        foreach ((PlayerRoster.Move action, Button button) in moveButtons)
            button.SetControlEnabled(selection is { } moveTarget
                && (host && PlayerRoster.CanMove(moveTarget, action)
                    || admins.CanAct(moveTarget, AdminMove(action))));
        kill.SetControlEnabled(selection is { } killable
            && (host && PlayerRoster.CanKillPlayer(killable)
                || admins.CanAct(killable, RoomAdmins.Action.Kill)));
        // The knockdown button doubles as stand up. Its caption and the admin action it checks
        // both follow whether the player is currently down.
        bool selectedDown = selection is { } h && PlayerRoster.IsDown(h);
        knockdown.text = text[selectedDown ? "playerStandUp" : "playerKnockdown"];
        RoomAdmins.Action knockdownAction = selectedDown
            ? RoomAdmins.Action.StandUp : RoomAdmins.Action.Knockdown;
        knockdown.SetControlEnabled(selection is
            { } reactive && (host && (selectedDown ? PlayerRoster.CanStandUp(reactive)
                : PlayerRoster.CanKnockdown(reactive)) || admins.CanAct(reactive,
                knockdownAction)));
        kick.SetControlEnabled(targeted);
        // Host transfer stays host-only, with no admin route.
        transfer.SetControlEnabled(host && selection is { } transferTarget
            && PlayerRoster.CanTransferHost(transferTarget));
        // The warning tooltip shows when the mod check is false or unknown (null), not only when
        // it is false.
        transfer.tooltip = selection is { } transferred
            && PlayerAbilities.RoomToolsInstalled(transferred) != true
            ? text["roomTransferHostNeedsMod"] : text["roomTransferHostHint"];
        bool canBan = selection is { } bannable
            && (bans.CanBan(bannable) || admins.CanAct(bannable, RoomAdmins.Action.BanRoom));
        banRoom.SetControlEnabled(canBan);
        banPermanent.SetControlEnabled(canBan);
        // The ban buttons explain their state only when the host could kick this player but cannot
        // ban them.
        banRoom.tooltip = banPermanent.tooltip = host && targeted && !canBan
            ? text["banIdentityUnavailable"] : string.Empty;
        admin.text = selection is { } adminTarget && host && admins.HasGrant(adminTarget)
            ? text["adminRevoke"] : text["adminGrant"];
        admin.SetControlEnabled(selection is { } grantTarget && admins.CanGrant(grantTarget));
        admin.tooltip = selection is { } adminScope
            && PlayerAbilities.RoomToolsInstalled(adminScope) != true
            ? text["adminNeedsMod"] : text["adminScope"];
        copyOutfit.SetControlEnabled(canCopyOutfit);
        mute.SetControlEnabled(selection is { } muteTarget && PlayerMute.CanToggle(muteTarget));
        mute.text = selection is { } mutedPlayer && PlayerMute.IsMuted(mutedPlayer)
            ? text["playerUnmute"] : text["playerMute"];
        // With no readable volume, the slider is silently reset to 100 and disabled, and the
        // readout shows a dash.
        int? currentVolume = selection is { } volumePlayer
            ? PlayerMute.ReadVolume(volumePlayer) : null;
        volume.SetValueWithoutNotify(currentVolume ?? 100);
        volumeValue.text = currentVolume is { } currentVolumeValue
            ? currentVolumeValue + "%" : "—";
        volume.SetControlEnabled(currentVolume != null);
        // Closes confirmations that belong to buttons which just lost their permission.
        if (!targeted) ConfirmationOverlay.Dismiss(kick);
        if (!canBan)
        {
            ConfirmationOverlay.Dismiss(banRoom);
            ConfirmationOverlay.Dismiss(banPermanent);
        }
    }

    /// <summary>
    /// The personal section shows when a player is selected and is either the local player or a
    /// host room exists. The flight row and no-stagger switch show only for the local player. For
    /// the local player, stamina and invincibility are locked when the host has assigned them.
    /// </summary>
    private void RefreshPersonalAbilities()
    {
        bool local = selection is { } target && PlayerAbilities.IsLocal(target);
        // Values are null with no selection or when Read returns null. Either way, both switches
        // are disabled and show the unavailable hint.
        var values = selection is { } abilityTarget ? abilities.Read(abilityTarget) : null;
        personalSection.style.display = selection != null
            && (local || RoomControls.HostRoom != null) ? DisplayStyle.Flex : DisplayStyle.None;
        flightRow.style.display = local ? DisplayStyle.Flex : DisplayStyle.None;
        stamina.SetSwitchValue(values?.stamina);
        invincible.SetSwitchValue(values?.invincible);
        bool available = abilities.CanConfigure && values != null;
        stamina.SetControlEnabled(available && (!local || !abilities.StaminaAssigned));
        invincible.SetControlEnabled(available && (!local || !abilities.InvincibleAssigned));
        stamina.tooltip = AbilityHint("playerUnlimitedStamina", abilities.StaminaAssigned);
        invincible.tooltip = AbilityHint("playerInvincible", abilities.InvincibleAssigned);
        flight.SetSwitchValue(abilities.IsFlying);
        flight.SetControlEnabled(abilities.IsFlying || abilities.CanFly);
        noStagger.style.display = local ? DisplayStyle.Flex : DisplayStyle.None;
        noStagger.SetSwitchValue(abilities.NoStaggerValue);
        noStagger.SetControlEnabled(local && abilities.CanConfigure);

        // The host-assigned hint takes priority for the local player, then the unavailable hint,
        // then the normal caption.
        string AbilityHint(string key, bool assigned) => text[
            local && assigned ? "playerAbilityHostAssigned"
                : (values == null ? "playerAbilityUnavailable" : key)];
    }

    /// <summary>
    /// Reports playerActionUnavailable when there is no selection or Set refuses. The refresh then
    /// puts the switch back to the stored value.
    /// </summary>
    private void SetAbility(bool isStamina, bool value)
    {
        if (!(selection is { } target && abilities.Set(target, isStamina, value)))
            notify(text["playerActionUnavailable"], false);
        RefreshPersonalAbilities();
    }

    /// <summary>
    /// Repeats the permission test for the current role before showing the confirmation. The
    /// confirmed callback acts on the captured player even if the selection changes meanwhile.
    /// </summary>
    private void AskKill()
    {
        if (selection is not { } player) return;
        if (GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
                ? !PlayerRoster.CanKillPlayer(player)
                : !admins.CanAct(player, RoomAdmins.Action.Kill)) return;
        ConfirmationOverlay.Show(kill, text["playerConfirmKill"],
            () => KillSelected(player), text.Format("playerKillPrompt", DisplayName(player)));
    }

    /// <summary>
    /// The admin request path is checked first; it returns its own text key, which counts as
    /// success only when it is adminRequestSent.
    /// </summary>
    private void KillSelected(PlayerSummary player)
    {
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, RoomAdmins.Action.Kill), "adminRequestSent");
            return;
        }
        NotifyResult(playerActions.Kill(player) ? "playerKilled" : "playerActionUnavailable", "playerKilled");
    }

    /// <summary>
    /// Decides between stand up and knockdown from the player's current state. It refreshes
    /// afterwards so the caption flips to match the new state.
    /// </summary>
    private void ToggleKnockdown()
    {
        if (selection is not { } player) return;
        bool down = PlayerRoster.IsDown(player);
        RoomAdmins.Action action = down
            ? RoomAdmins.Action.StandUp : RoomAdmins.Action.Knockdown;
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, action), "adminRequestSent");
            RefreshActions();
            return;
        }
        bool changed = down ? playerActions.StandUp(player) : playerActions.Knockdown(player);
        NotifyResult(changed
            ? down ? "playerStoodUp" : "playerKnockedDown" : "playerActionUnavailable", down
                ? "playerStoodUp" : "playerKnockedDown");
        RefreshActions();
    }

    /// <summary>
    /// A revive returns a result whose string form is both the text key shown and the value
    /// compared with "Revived" for success. Healing returns a bool that maps to healSent or
    /// playerActionUnavailable.
    /// </summary>
    private void RescueSelected()
    {
        if (selection is not { } player) return;
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, RescueAction(player)), "adminRequestSent");
            return;
        }
        if (player.CanRevive)
            NotifyResult(playerActions.RevivePlayer(player, false).ToString(), "Revived");
        else NotifyResult(playerActions.Heal(player) ? "healSent" : "playerActionUnavailable", "healSent");
    }

    /// <summary>
    /// Revive is chosen whenever the player can be revived; otherwise the action is heal.
    /// </summary>
    private static RoomAdmins.Action RescueAction(PlayerSummary player)
        => player.CanRevive ? RoomAdmins.Action.Revive : RoomAdmins.Action.Heal;

    /// <summary>
    /// Any move value other than the first two maps to MoveToTruck.
    /// </summary>
    private static RoomAdmins.Action AdminMove(PlayerRoster.Move move) => move switch
    {
        PlayerRoster.Move.ToPlayer => RoomAdmins.Action.MoveToPlayer,
        PlayerRoster.Move.BringPlayer => RoomAdmins.Action.BringPlayer,
        _ => RoomAdmins.Action.MoveToTruck,
    };

    /// <summary>
    /// A null result means the copy could not be done. Otherwise the first element says whether
    /// anything was copied, and the third is a count shown in the partial messages. For example,
    /// (true, _, 0) gives outfitCopied and (true, _, 3) formats outfitCopiedPartial with 3. Success
    /// is reported for any non-null result, including "already matches".
    /// </summary>
    private void CopyOutfit()
    {
        if (selection is not { } player) return;
        var copied = playerActions.CopyPlayerOutfit(player);
        string result = copied switch
        {
            null => text["copyOutfitUnavailable"],
            (false, _, 0) => text["outfitAlreadyMatches"],
            (false, _, var unchanged) => text.Format("outfitUnchangedPartial", unchanged),
            (true, _, 0) => text["outfitCopied"],
            (true, _, var partial) => text.Format("outfitCopiedPartial", partial),
        };
        notify(result, copied.HasValue);
    }

    /// <summary>
    /// Host transfer runs directly after confirmation with no admin request path. The actions are
    /// refreshed afterwards, because the host role has moved.
    /// </summary>
    private void AskTransferHost()
    {
        if (selection is not
            { } player || !PlayerRoster.CanTransferHost(player)) return;
        ConfirmationOverlay.Show(transfer, text["roomTransferHostConfirm"], () =>
        {
            bool transferred = PlayerRoster.TryTransferHost(player);
            notify(text[transferred ? "roomTransferHostDone" : "playerActionUnavailable"],
                transferred);
            RefreshActions();
        }, text.Format("roomTransferHostPrompt", DisplayName(player)), true);
    }

    /// <summary>
    /// The prompt includes the actor number so players with the same name can be told apart before
    /// confirming.
    /// </summary>
    private void AskKick()
    {
        if (selection is not
            {
                } player ||
            !(PlayerRoster.CanKick(player) ||
              admins.CanAct(player, RoomAdmins.Action.Kick))) return;
        ConfirmationOverlay.Show(kick, text["confirmKick"],
            () => Kick(player), text.Format("kickPrompt", $"{DisplayName(player)} · #{player.ActorNumber}"));
    }

    /// <summary>
    /// Dismisses the confirmation keyed to this page. It is called on selection changes and before
    /// toggling admin rights.
    /// </summary>
    private void HideKickConfirmation()
    {
        ConfirmationOverlay.Dismiss(this);
    }

    /// <summary>
    /// Direct room bans need host plus bans.CanBan. Otherwise the admin helper must allow the
    /// specific ban kind, whether permanent or room-only, before the confirmation opens. The ban
    /// helper returns a text key, and only banApplied counts as success.
    /// </summary>
    private void AskBan(bool permanent)
    {
        Button button = permanent ? banPermanent : banRoom;
        if (selection is not { } player) return;
        bool room = GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
            && bans.CanBan(player);
        if (!(room || admins.CanAct(player, permanent
                ? RoomAdmins.Action.BanPermanent : RoomAdmins.Action.BanRoom))) return;
        ConfirmationOverlay.Show(button, text["banConfirm"], () =>
        {
            if (admins.CanRequest)
            {
                NotifyResult(admins.Send(player, permanent
                        ? RoomAdmins.Action.BanPermanent : RoomAdmins.Action.BanRoom),
                    "adminRequestSent");
                return;
            }
            NotifyResult(bans.Ban(player, permanent), "banApplied");
        }, text.Format(permanent ? "banConfirmPermanent" : "banConfirmRoom", DisplayName(player)));
    }

    /// <summary>
    /// A null toggle result stops here without a message. Otherwise the change is logged to room
    /// activity with the player's name and account id before the page refreshes.
    /// </summary>
    private void ToggleMute()
    {
        if (selection is not
            { } player || PlayerMute.Toggle(player) is not
            { } muted) return;
        activity.Add(muted ? "playerMute" : "playerUnmute", player.Name,
            player.AccountId);
        notify(text[muted ? "playerMuted" : "playerUnmuted"], true);
        RefreshActions();
    }

    /// <summary>
    /// Admin toggling re-checks CanGrant. The returned key counts as success only when it is
    /// adminGranted or adminRevoked.
    /// </summary>
    private void ToggleAdmin()
    {
        if (selection is not { } player || !admins.CanGrant(player)) return;
        HideKickConfirmation();
        string result = admins.Toggle(player);
        notify(text[result], result is "adminGranted" or "adminRevoked");
        RefreshActions();
    }

    /// <summary>
    /// Runs after the kick confirmation, sending an admin request when possible and otherwise
    /// kicking directly.
    /// </summary>
    private void Kick(PlayerSummary player)
    {
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, RoomAdmins.Action.Kick), "adminRequestSent");
            return;
        }
        NotifyResult(playerActions.Kick(player) ? "kickSent" : "playerActionUnavailable", "kickSent");
    }

    /// <summary>
    /// The result is a text key; success means it equals the expected key. For example, kickSent
    /// against kickSent reports success, while playerActionUnavailable reports failure.
    /// </summary>
    private void NotifyResult(string result, string success) => notify(text[result], result == success);

    /// <summary>
    /// Blank or whitespace names show the localized "unnamed" text.
    /// </summary>
    private string DisplayName(PlayerSummary player)
        => string.IsNullOrWhiteSpace(player.Name) ? text["unnamed"] : player.Name;

    /// <summary>
    /// The role shown is host first, then admin, then player. The mod note is added only when
    /// HasRoomTools returns true, so null counts as not installed.
    /// </summary>
    private string PlayerMeta(PlayerSummary player)
    {
        string role = player.IsHost ? text["playerRoleHost"]
            : (admins.IsAdmin(player.ActorNumber) ? text["playerRoleAdmin"]
                : text["playerRolePlayer"]);
        return abilities.HasRoomTools(player) == true
            ? $"{role} · {text["playerModInstalled"]}" : role;
    }

    /// <summary>
    /// The life state's enum name is used as the text key for its label.
    /// </summary>
    private string Status(PlayerSummary player)
    {
        string life = text[player.Life.ToString()];
        return player.IsHost ? $"{text["host"]} · {life}"
            : (admins.IsAdmin(player.ActorNumber) ? $"{text["adminRole"]} · {life}" : life);
    }

    /// <summary>
    /// Shows current and maximum health, for example "75/100", or a dash when unknown.
    /// </summary>
    private string HealthText(PlayerSummary player) =>
        player.Health is not { } health ? "—" : $"{health.Now}/{health.Max}";

    /// <summary>
    /// PingText is the localized form for the detail pane, while CompactPing gives a short "45 ms"
    /// for roster rows.
    /// </summary>
    private string PingText(PlayerSummary player) =>
        player.Ping is not { } ping ? "—" : text.Format("playerMilliseconds", ping);

    private static string CompactPing(PlayerSummary player) =>
        player.Ping is not { } ping ? "—" : $"{ping} ms";

    /// <summary>
    /// Returns the index of the first entry matching by identity, or -1 when none does.
    /// </summary>
    private static int IndexOfPlayer(IReadOnlyList<PlayerSummary> players, PlayerSummary previous)
    {
        for (int i = 0; i < players.Count; i++)
            if (IsSamePlayer(players[i], previous)) return i;
        return -1;
    }

    /// <summary>
    /// Actor numbers must match. With a positive actor number, account ids must also match unless
    /// the earlier summary had none, so actor 5 with a null account id matches any actor 5.
    /// Otherwise avatar ids decide.
    /// </summary>
    private static bool IsSamePlayer(PlayerSummary player, PlayerSummary previous)
        => player.ActorNumber == previous.ActorNumber
            && (player.ActorNumber > 0
                ? previous.AccountId == null || previous.AccountId == player.AccountId
                : player.AvatarId == previous.AvatarId);
}
