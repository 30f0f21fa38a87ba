/*
 * Builds a two-pane player management page, with a roster of room members on the left, controls
 * for the selected player on the right, and team-wide heal, revive and return-to-truck buttons
 * above both. The owner passes fresh snapshots to SetPlayers, which either patches the health and
 * ping labels in place or rebuilds the rows, keeps the selection pointed at the same player across
 * snapshots, and then calls RefreshActions to re-enable every button. Each action handler checks
 * its permission again when clicked. It then either acts locally through PlayerActions,
 * PlayerRoster, PlayerBans or PlayerMute, or sends the action as an admin request through
 * RoomAdmins when CanRequest is true. Outcomes go to the notify callback as a localized message
 * plus a success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using static RoomTools.UI.Controls.Buttons;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

/// <summary>
/// Every handler reads the shared selection, so RefreshActions runs after anything that changes it
/// or the roster.
/// </summary>
internal sealed class PlayersPage : VisualElement
{
    readonly UiText text;
    readonly Label count;
    readonly VisualElement rows;
    readonly ScrollView detailScroll;
    /// <summary>
    /// Holds the last snapshot given to SetPlayers in the caller's order; the rows show it
    /// host-first.
    /// </summary>
    readonly List<PlayerSummary> roster = new();
    readonly Label selectedName;
    readonly Label selectedStatus;
    readonly PlayerAbilities abilities;
    readonly Button healTeam;
    readonly Button reviveTeam;
    readonly Button returnToTruck;
    readonly Button rescue;
    readonly Button kill;
    readonly Button knockdown;
    readonly Button transfer;
    /// <summary>
    /// Each move button is paired with its move so RefreshActions can check the matching permission
    /// for each button.
    /// </summary>
    readonly (PlayerRoster.Move Action, Button Button)[] moveButtons;
    readonly Button kick;
    readonly Button banRoom;
    readonly Button banPermanent;
    readonly Button mute;
    readonly SliderInt volume;
    readonly Label volumeValue;
    readonly Button admin;
    readonly PlayerBans bans;
    readonly RoomActivity activity;
    readonly RoomAdmins admins;
    readonly Button copyOutfit;
    readonly Toggle stamina;
    readonly Toggle invincible;
    readonly PlayerActions playerActions;
    readonly Action<string, bool> notify;
    /// <summary>
    /// Maps each rendered row's (ActorNumber, AvatarId) to its health and ping labels; only
    /// RenderRows clears and refills it, and SetPlayers reads it to update text without a rebuild.
    /// </summary>
    readonly Dictionary<(int, int), (Label Health, Label Ping)> rowReadouts = new();
    /// <summary>
    /// Holds a copy of the summary, which SetPlayers swaps for the matching entry of each new
    /// snapshot so the details stay current.
    /// </summary>
    PlayerSummary? selection;
    /// <summary>
    /// The highlighted row button; it is reset to null whenever the rows are rebuilt.
    /// </summary>
    Button selectedRow;
    /// <summary>
    /// Compared with admins.Revision in SetPlayers, where any difference forces a row rebuild;
    /// starting at -1 makes the first call differ unless Revision is itself -1.
    /// </summary>
    int adminRevision = -1;

    internal PlayersPage(UiText text, PlayerActions playerActions, PlayerBans bans,
        RoomActivity activity, RoomAdmins admins, PlayerAbilities abilities,
        ShortcutCapture shortcutCapture,
        Action<string, bool> notify)
    {
        this.text = text;
        this.playerActions = playerActions;
        this.notify = notify;
        this.bans = bans;
        this.activity = activity;
        this.admins = admins;
        this.abilities = abilities;

        // Fill the panel; min-height 0 lets the flex layout shrink the page so the roster's
        // own scroll takes over.
        style.flexGrow = 1;
        style.minHeight = 0;

        // Team-wide buttons sit above the workspace; RefreshTeamActions decides whether each one
        // is enabled.
        var actions = new ActionToolbar();
        healTeam = Buttons.MakeButton(text["healTeam"], () => RescueTeam(false), ButtonTone.Standard);
        reviveTeam = Buttons.MakeButton(text["reviveTeam"], () => RescueTeam(true), ButtonTone.Standard);
        returnToTruck = Buttons.MakeButton(text["teamReturnTruck"], AskReturnToTruck, ButtonTone.Standard);
        actions.AddControl(healTeam);
        actions.AddControl(reviveTeam);
        actions.AddControl(returnToTruck);
        Add(actions);

        // Two panes on a wide screen: roster on the left, selected-player controls on the right.
        var workspace = new SectionCard();
        workspace.style.flexGrow = 1;
        workspace.style.flexBasis = 0;
        workspace.style.minHeight = 0;
        workspace.style.paddingLeft = workspace.style.paddingRight = 0;
        workspace.style.paddingTop = workspace.style.paddingBottom = 0;
        workspace.style.marginBottom = 0;
        workspace.FillBody();
        Add(workspace);

        var rosterPane = new VisualElement();
        rosterPane.style.flexGrow = 1;
        rosterPane.style.minWidth = 0;
        rosterPane.style.minHeight = 72;
        rosterPane.style.paddingLeft = rosterPane.style.paddingRight = 10;
        rosterPane.style.paddingTop = 6;
        rosterPane.style.paddingBottom = 10;
        rosterPane.style.borderRightColor = rosterPane.style.borderBottomColor = UiStyle.Divider;
        var workspaceSplit = new SplitWorkspace();
        workspace.AddContent(workspaceSplit);
        workspaceSplit.ListPane.Add(rosterPane);
        var rosterHeader = UiStyle.MakeControlRow(rosterPane, text["playerRoster"], first: true);
        rosterHeader.style.minHeight = 33;
        rosterHeader.style.flexShrink = 0;
        rosterHeader.style.marginBottom = 3;
        count = UiStyle.MakeLabel("", 11, UiStyle.Muted);
        count.style.flexShrink = 0;
        rosterHeader.Add(count);

        // A zero flex basis on the scroll view and on its viewport's parent lets it take the
        // leftover height instead of growing with its content, so a long roster scrolls inside the
        // pane.
        var scroll = ListControls.MakeScrollView(false);
        scroll.style.flexGrow = 1;
        scroll.style.flexBasis = 0;
        scroll.contentViewport.parent.style.flexBasis = 0;
        rosterPane.Add(scroll);
        // RenderRows clears and fills this content container on every rebuild.
        rows = scroll.contentContainer;
        rows.style.flexShrink = 0;
        rows.style.paddingLeft = rows.style.paddingRight = 3;
        rows.style.paddingBottom = 3;

        var infoPane = new DetailPanel();
        workspaceSplit.DetailPane.Add(infoPane);
        detailScroll = ListControls.MakeScrollView(false);
        detailScroll.style.flexGrow = 1;
        detailScroll.style.flexBasis = 0;
        detailScroll.style.minWidth = 0;
        detailScroll.contentViewport.parent.style.flexBasis = 0;
        detailScroll.contentContainer.style.flexShrink = 0;
        detailScroll.contentContainer.style.paddingLeft = detailScroll.contentContainer.style.paddingRight = 16;
        detailScroll.contentContainer.style.paddingTop = 12;
        detailScroll.contentContainer.style.paddingBottom = 10;
        infoPane.AddContent(detailScroll);

        var nameRow = UiStyle.MakeActionRow();
        nameRow.style.justifyContent = Justify.SpaceBetween;
        detailScroll.Add(nameRow);
        selectedName = UiStyle.MakeHeading(text["playerActions"], 15);
        selectedName.style.minWidth = 0;
        selectedName.style.marginBottom = 4;
        nameRow.Add(selectedName);

        selectedStatus = UiStyle.MakeLabel("", 12, UiStyle.Muted);
        selectedStatus.style.whiteSpace = WhiteSpace.Normal;
        detailScroll.Add(selectedStatus);

        // Each group adds a titled section to the detail scroll and returns its action row, which
        // the local MakeButton fills.
        var rescueActions = MakeGroup("playerRescueGroup", out _);
        rescue = MakeButton(rescueActions, "healPlayer", RescueSelected,
            ButtonTone.Standard);
        // The host assigns a guest running RoomTools unlimited stamina or invincibility.
        var abilityActions = MakeGroup("playerPersonalAbilities", out _);
        stamina = abilityActions.AddCompactSwitch(text["playerUnlimitedStamina"], false, value => SetAbility(true, value));
        invincible = abilityActions.AddCompactSwitch(text["playerInvincible"], false, value => SetAbility(false, value));
        var controlActions = MakeGroup("playerControlGroup", out _);
        kill = MakeButton(controlActions, "playerKill", AskKill, ButtonTone.Destructive);
        knockdown = MakeButton(controlActions, "playerKnockdown", ToggleKnockdown, ButtonTone.Caution);

        var movement = MakeGroup("playerMoveGroup", out _);
        moveButtons = new[]
        {
            MakeMoveButton("playerMoveTo", PlayerRoster.Move.ToPlayer),
            MakeMoveButton("playerMoveHere", PlayerRoster.Move.BringPlayer),
            MakeMoveButton("playerMoveTruck", PlayerRoster.Move.ToTruck)
        };

        var interactionActions = MakeGroup("playerInteractionGroup", out _);
        copyOutfit = MakeButton(interactionActions, "copyOutfit", CopyOutfit, ButtonTone.Standard);

        var voiceActions = MakeGroup("playerVoiceGroup", out _);
        // Voice volume runs from 0 to 200 starting at 100; the label is hidden and the readout
        // beside it shows the value instead.
        volume = SliderFields.MakeNumberControl("", 100, 0, 200);
        volume.AddToClassList("roomtools-servertab__volume");
        volume.style.width = 112;
        volume.style.maxWidth = Length.Percent(100);
        volume.style.marginTop = 0;
        volume.labelElement.style.display = DisplayStyle.None;
        volume.tooltip = text["playerVoiceVolume"];
        voiceActions.Add(volume);
        volumeValue = UiStyle.MakeLabel("—", 12, UiStyle.Ink);
        volumeValue.style.minWidth = 40;
        volumeValue.style.marginLeft = 6;
        volumeValue.style.marginRight = 8;
        voiceActions.Add(volumeValue);
        // Writes the new level to the selected player and mirrors it in the readout, so 150 shows
        // "150%"; with no selection only the readout changes.
        volume.RegisterValueChangedCallback(evt =>
        {
            if (selection is { } player) PlayerMute.SetVolume(player, evt.newValue);
            volumeValue.text = $"{evt.newValue}%";
        });
        mute = MakeButton(voiceActions, "playerMute", ToggleMute, ButtonTone.Standard);

        var accessActions = MakeGroup("playerAccessGroup", out _);
        admin = MakeButton(accessActions, "adminGrant", ToggleAdmin, ButtonTone.Standard);

        var moderationActions = MakeGroup("playerModerationGroup", out _);
        transfer = MakeButton(moderationActions, "roomTransferHost", AskTransferHost, ButtonTone.Caution);
        kick = MakeButton(moderationActions, "kickPlayer", AskKick, ButtonTone.Destructive);
        banRoom = MakeButton(moderationActions, "banRoom", () => AskBan(false), ButtonTone.Destructive);
        banPermanent = MakeButton(moderationActions, "banPermanent", () => AskBan(true), ButtonTone.Destructive);

        // On this first render the roster is empty, so the empty label shows and every per-player
        // button is disabled because selection is null.
        RenderRows();
        RefreshActions();

        VisualElement MakeGroup(string key, out VisualElement section)
        {
            var group = new ActionGroup(text[key]);
            section = group;
            detailScroll.Add(group);
            return group.Actions;
        }

        Button MakeButton(VisualElement row, string key, Action action, ButtonTone tone = ButtonTone.Standard)
        {
            var button = Buttons.MakeButton(text[key], action, tone);
            button.style.marginRight = 6;
            button.style.marginTop = button.style.marginBottom = 2;
            row.Add(button);
            return button;
        }

        (PlayerRoster.Move, Button) MakeMoveButton(string caption, PlayerRoster.Move action)
        {
            // Each move button reads the selection at click time, not when it was built.
            var button = MakeButton(movement, caption, () =>
            {
                if (selection is not { } player) return;
                // An admin requester sends BringPlayer and ToTruck as requests; ToPlayer always
                // runs locally, matching the CanMoveSelfTo check in RefreshActions.
                if (admins.CanRequest && action != PlayerRoster.Move.ToPlayer)
                {
                    NotifyResult(admins.Send(player, AdminMove(action)), "adminRequestSent");
                    return;
                }
                var result = playerActions.MovePlayer(player, action);
                // MovePlayer returns a text key, and only "playerMoveSent" counts as success.
                notify(text[result], result == "playerMoveSent");
            }, ButtonTone.Standard);
            button.tooltip = text[action == PlayerRoster.Move.ToTruck ? "playerMoveTruckHint" : "playerMoveRequiresHost"];
            return (action, button);
        }
    }

    // Only a reordered/renamed/changed layout rebuilds the rows, so the mouse-hover highlight
    // (rows are click-only buttons) is not torn up between clicks.
    internal void SetPlayers(IReadOnlyList<PlayerSummary> players)
    {
        // Takes the revision before comparing the rosters, so a change in admin grants alone still
        // rebuilds the rows with new role labels.
        var adminChanged = adminRevision != admins.Revision;
        adminRevision = admins.Revision;
        // An identical snapshot skips the layout comparison; only an admin change or a missing
        // selection can then cause a rebuild.
        if (!roster.SequenceEqual(players))
        {
            // Compares each index for identity, name, avatar, life state and host flag; for
            // example, if only one player's health drops from 100 to 60 none of these differ, so
            // the labels are patched instead of rebuilt.
            var layoutChanged = adminChanged || roster.Count != players.Count;
            for (var index = 0; index < roster.Count && !layoutChanged; index++)
            {
                var previous = roster[index];
                var player = players[index];
                layoutChanged = !IsSamePlayer(previous, player)
                    || previous.Name != player.Name
                    || previous.AvatarId != player.AvatarId
                    || previous.Life != player.Life
                    || previous.IsHost != player.IsHost;
            }
            // Replaces the selection with the same player's new summary, or clears it when that
            // player has left.
            if (selection is { } selected)
            {
                var selectedIndex = IndexOfPlayer(players, selected);
                if (selectedIndex >= 0) selection = players[selectedIndex];
                else ClearSelection();
            }
            roster.Clear();
            roster.AddRange(players);
            if (!layoutChanged)
            {
                // The fast path can index rowReadouts directly, because an unchanged layout means
                // every index kept its actor number and avatar id, which are the keys RenderRows
                // stored.
                foreach (var player in roster)
                {
                    var readouts = rowReadouts[(player.ActorNumber, player.AvatarId)];
                    readouts.Health.text = HealthText(player);
                    readouts.Ping.text = CompactPing(player);
                }
            }
            // Folds the layout result into one flag, so a single RenderRows call covers both
            // causes.
            adminChanged |= layoutChanged;
        }
        // Picks a default selection: the local player, else the host, else the first row; with
        // neither found, both FindIndex calls return -1 and Math.Max turns that into 0.
        if (selection == null && roster.Count > 0)
        {
            // Prefer your own row, then the host's.
            var index = roster.FindIndex(PlayerAbilities.IsLocal);
            if (index < 0) index = roster.FindIndex(player => player.IsHost);
            selection = roster[Math.Max(0, index)];
            // Forces a rebuild so the newly chosen row is drawn highlighted.
            adminChanged = true;
        }
        if (adminChanged) RenderRows();
        RefreshActions();
    }

    /// <summary>
    /// Besides dropping the selection, scrolls the details back to the top and closes open
    /// confirmations so none stays attached to a player who is gone.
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
    /// Rebuilds every row from the roster and refills rowReadouts and selectedRow, which SetPlayers
    /// and the click handlers rely on.
    /// </summary>
    void RenderRows()
    {
        rows.Clear();
        rowReadouts.Clear();
        selectedRow = null;
        count.text = text.Format("count", roster.Count);
        if (roster.Count == 0)
        {
            var empty = UiStyle.MakeLabel(text["empty"], 12, UiStyle.Muted);
            empty.style.paddingTop = empty.style.paddingBottom = 8;
            rows.Add(empty);
            return;
        }
        // Names are grouped case-insensitively, so "Sam" and "sam" both get actor suffixes such as
        // "Sam · #4" and "sam · #7"; entries with an actor number of 0 or less keep the plain
        // name.
        var duplicateNames = roster.GroupBy(DisplayName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // OrderByDescending on IsHost puts the host first; the other players keep roster order
        // because LINQ ordering is stable.
        foreach (var player in roster.OrderByDescending(player => player.IsHost))
        {
            // The row is built with no action; the click handler is attached below.
            var row = Buttons.MakeButton("", null,
                UiStyle.WindowBackground, UiStyle.Ink);
            // Two-line buttons want a taller row.
            row.style.height = 54;
            row.style.flexShrink = 0;
            var name = DisplayName(player);
            var rowLabel = duplicateNames.Contains(name) && player.ActorNumber > 0
                ? $"{name} · #{player.ActorNumber}"
                : name;
            var status = Status(player);
            var meta = PlayerMeta(player);
            row.tooltip = $"{rowLabel} · {status} · {meta}";
            // Looks the player up in the current roster instead of using the captured summary,
            // because the fast path replaces roster entries without rebuilding this row.
            row.clicked += () =>
            {
                if (selectedRow != null) SetRosterSelection(selectedRow, false);
                selectedRow = row;
                SetRosterSelection(row, true);
                var currentIndex = IndexOfPlayer(roster, player);
                if (currentIndex < 0) return;
                selection = roster[currentIndex];
                detailScroll.scrollOffset = Vector2.zero;
                HideKickConfirmation();
                RefreshActions();
            };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = row.style.paddingRight = 8;
            row.style.marginBottom = 5;
            row.style.marginTop = 0;
            // Restores the highlight on a rebuild when this row belongs to the selected player.
            if (selection is { } selected && IsSamePlayer(player, selected))
            {
                SetRosterSelection(row, true);
                selectedRow = row;
            }
            var nameLabel = UiStyle.MakeLabel(rowLabel, 12, UiStyle.Ink);
            UiStyle.Truncate(nameLabel);
            nameLabel.style.flexShrink = 1;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            var text = new VisualElement();
            text.style.flexGrow = 1;
            text.style.minWidth = 0;
            var primaryLine = UiStyle.MakeActionRow();
            primaryLine.style.flexWrap = Wrap.NoWrap;
            nameLabel.style.flexGrow = 1;
            primaryLine.Add(nameLabel);
            var ping = UiStyle.MakeLabel(CompactPing(player), 11, UiStyle.Muted);
            ping.style.marginLeft = 6;
            ping.style.flexShrink = 0;
            primaryLine.Add(ping);
            text.Add(primaryLine);

            var detailLine = UiStyle.MakeActionRow();
            detailLine.style.flexWrap = Wrap.NoWrap;
            text.Add(detailLine);
            var health = UiStyle.MakeLabel(HealthText(player), 11, UiStyle.Muted);
            health.style.flexShrink = 0;
            health.style.unityTextAlign = TextAnchor.MiddleLeft;
            detailLine.Add(health);
            row.Add(text);
            // Registers the labels so later snapshots with the same layout can update them in
            // place.
            rowReadouts[(player.ActorNumber, player.AvatarId)] = (health, ping);
            var lineMeta = PlayerLineMeta(player);
            // Dead or incapacitated players get the danger colour on their status line.
            var detail = UiStyle.MakeLabel(lineMeta, 11,
                player.Life is PlayerLife.Dead or PlayerLife.Dying
                    ? UiStyle.Danger : UiStyle.Muted);
            detail.style.marginLeft = 8;
            detail.style.flexGrow = 1;
            detail.style.minWidth = 0;
            detail.style.unityTextAlign = TextAnchor.MiddleRight;
            UiStyle.Truncate(detail);
            detailLine.Add(detail);
            rows.Add(row);
        }
    }

    static void SetRosterSelection(Button row, bool selected) =>
        Buttons.SetButtonSelected(row, selected, UiStyle.WindowBackground, UiStyle.AccentBackground);

    /// <summary>
    /// A null or blank name falls back to the localized "unnamed" text.
    /// </summary>
    string DisplayName(PlayerSummary player) =>
        !string.IsNullOrWhiteSpace(player.Name) ? player.Name : text["unnamed"];

    /// <summary>
    /// The role ranks host above admin above player; HasRoomTools returns a nullable flag, and "!=
    /// true" treats an unknown result the same as not installed.
    /// </summary>
    string PlayerMeta(PlayerSummary player)
    {
        var role = player.IsHost ? text["playerRoleHost"]
            : admins.IsAdmin(player.ActorNumber) ? text["playerRoleAdmin"] : text["playerRolePlayer"];
        return abilities.HasRoomTools(player) != true
            ? role
            : $"{role} · {text["playerModInstalled"]}";
    }

    string PlayerLineMeta(PlayerSummary player)
    {
        var status = Status(player);
        return abilities.HasRoomTools(player) != true
            ? status
            : $"{status} · {text["playerModInstalled"]}";
    }

    /// <summary>
    /// The life state's enum name is used as the text key, and the host prefix takes priority over
    /// the admin prefix.
    /// </summary>
    string Status(PlayerSummary player)
    {
        var state = text[player.Life.ToString()];
        if (player.IsHost) return $"{text["host"]} · {state}";
        return admins.IsAdmin(player.ActorNumber)
            ? $"{text["adminRole"]} · {state}" : state;
    }

    /// <summary>
    /// Shows current over maximum, such as "35/100", or a dash when health is unknown.
    /// </summary>
    string HealthText(PlayerSummary player) => player.Health is { } health
        ? $"{health.Health}/{health.MaxHealth}" : "—";

    /// <summary>
    /// The detail pane uses this localized format, while the rows use the fixed "42 ms" form below.
    /// </summary>
    string PingText(PlayerSummary player) => player.Ping is { } ping
        ? text.Format("playerMilliseconds", ping) : "—";

    static string CompactPing(PlayerSummary player) => player.Ping is { } ping
        ? $"{ping} ms" : "—";

    /// <summary>
    /// Recomputes every button's text, tooltip and enabled state from the selection; most buttons
    /// allow either the host path through PlayerRoster or a grant checked by admins.CanAct.
    /// </summary>
    void RefreshActions()
    {
        RefreshTeamActions();
        // Counts as host only when a GameManager exists and this client is the master client or
        // playing alone.
        var host = GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer();
        var canEdit = RoundControls.CanEdit || admins.CanRequest;
        var canKick = selection is { } kickTarget
            && (PlayerRoster.CanKick(kickTarget) || admins.CanAct(kickTarget, RoomAdmins.Action.Kick));
        var canCopyOutfit = selection is { } outfitTarget && PlayerOutfit.CanSelect(outfitTarget);
        selectedName.text = selection is { } named ? DisplayName(named) : text["playerActions"];
        selectedName.tooltip = selectedName.text;
        selectedStatus.text = selection is { } current
            ? $"{Status(current)}  ·  {text.Format("playerHealthReadout", HealthText(current))}  ·  {text.Format("playerPingReadout", PingText(current))}"
            : text["selectPlayer"];
        rescue.text = selection?.Life == PlayerLife.Dead ? text["revive"] : text["healPlayer"];
        // Rescue needs a target that needs healing while editing is allowed, or one that can be
        // revived; it also needs host rights or a grant for the matching Heal or Revive action.
        UiStyle.SetControlEnabled(rescue, selection is { } rescueTarget
            && (rescueTarget.NeedsHealing && canEdit || rescueTarget.CanRevive)
            && (host || admins.CanAct(rescueTarget, RescueAction(rescueTarget))));
        // ToPlayer moves the local player, so CanMoveSelfTo is enough for it; every move also
        // opens up for the host or an admin with the mapped grant.
        foreach (var (move, button) in moveButtons)
        {
            UiStyle.SetControlEnabled(button, selection is { } target
                && (move == PlayerRoster.Move.ToPlayer && PlayerRoster.CanMoveSelfTo(target)
                    || host && PlayerRoster.CanMove(target, move)
                    || admins.CanAct(target, AdminMove(move))));
        }
        UiStyle.SetControlEnabled(kill, selection is { } killTarget
            && (host && PlayerRoster.CanKillPlayer(killTarget) || admins.CanAct(killTarget, RoomAdmins.Action.Kill)));
        // The knockdown button toggles, so a player who is down gets the stand-up caption and
        // permission check.
        var down = selection is { } downTarget && PlayerRoster.IsDown(downTarget);
        knockdown.text = text[down ? "playerStandUp" : "playerKnockdown"];
        var knockdownAction = down ? RoomAdmins.Action.StandUp : RoomAdmins.Action.Knockdown;
        UiStyle.SetControlEnabled(knockdown, selection is { } knockdownTarget
            && (host && (down ? PlayerRoster.CanStandUp(knockdownTarget) : PlayerRoster.CanKnockdown(knockdownTarget))
                || admins.CanAct(knockdownTarget, knockdownAction)));
        UiStyle.SetControlEnabled(kick, canKick);
        UiStyle.SetControlEnabled(transfer, host && selection is { } transferTarget
            && PlayerRoster.CanTransferHost(transferTarget));
        // When mod installation is unknown or false, the tooltip explains that transferring host
        // needs the mod.
        transfer.tooltip = selection is { } hostTarget && PlayerAbilities.RoomToolsInstalled(hostTarget) != true
            ? text["roomTransferHostNeedsMod"] : text["roomTransferHostHint"];
        var canBan = selection is { } banTarget
            && (bans.CanBan(banTarget) || admins.CanAct(banTarget, RoomAdmins.Action.BanRoom));
        UiStyle.SetControlEnabled(banRoom, canBan);
        UiStyle.SetControlEnabled(banPermanent, canBan);
        // Explains a disabled ban only to a host who could still kick this player.
        banRoom.tooltip = banPermanent.tooltip = host && canKick && !canBan
            ? text["banIdentityUnavailable"] : string.Empty;
        admin.text = host && selection is { } grantTarget && admins.HasGrant(grantTarget)
            ? text["adminRevoke"] : text["adminGrant"];
        UiStyle.SetControlEnabled(admin, selection is { } adminTarget && admins.CanGrant(adminTarget));
        admin.tooltip = selection is { } scopeTarget && PlayerAbilities.RoomToolsInstalled(scopeTarget) != true
            ? text["adminNeedsMod"] : text["adminScope"];
        UiStyle.SetControlEnabled(copyOutfit, canCopyOutfit);
        var abilityValues = host && selection is { } abilityTarget && !PlayerAbilities.IsLocal(abilityTarget)
            ? abilities.Read(abilityTarget) : null;
        stamina.SetSwitchValue(abilityValues?.Stamina);
        invincible.SetSwitchValue(abilityValues?.Invincible);
        UiStyle.SetControlEnabled(stamina, abilityValues.HasValue);
        UiStyle.SetControlEnabled(invincible, abilityValues.HasValue);
        UiStyle.SetControlEnabled(mute, selection is { } muteTarget && PlayerMute.CanToggle(muteTarget));
        mute.text = selection is { } mutedTarget && PlayerMute.IsMuted(mutedTarget)
            ? text["playerUnmute"] : text["playerMute"];
        // With no selection, or no readable volume, the slider resets to 100, the readout shows a
        // dash and the slider is disabled.
        int? volumeLevel = selection is { } volumeTarget ? PlayerMute.ReadVolume(volumeTarget) : null;
        SliderFields.SetSliderValue(volume, volumeLevel ?? 100);
        volumeValue.text = volumeLevel is { } level ? $"{level}%" : "—";
        UiStyle.SetControlEnabled(volume, volumeLevel.HasValue);
        // Closes any open confirmation on kick or ban once that action is no longer allowed for
        // the current selection.
        if (!canKick) ConfirmationOverlay.Dismiss(kick);
        if (!canBan)
        {
            ConfirmationOverlay.Dismiss(banRoom);
            ConfirmationOverlay.Dismiss(banPermanent);
        }
    }

    /// <summary>
    /// The team actions are open to the host or to an admin who can send requests; heal also needs
    /// an active round or the shop, and revive needs the revival stage.
    /// </summary>
    void RefreshTeamActions()
    {
        var canCommand = GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer()
            || admins.CanRequest;
        var canHeal = canCommand && (PlayerRoster.IsActiveRound() || SemiFunc.RunIsShop())
            && roster.Any(player => player.NeedsHealing);
        var canRevive = canCommand && RoundControls.RevivalStageActive
            && roster.Any(player => player.CanRevive);
        var canReturn = canCommand && roster.Any(PlayerRoster.CanReturnToTruck);
        UiStyle.SetControlEnabled(healTeam, canHeal);
        UiStyle.SetControlEnabled(reviveTeam, canRevive);
        UiStyle.SetControlEnabled(returnToTruck, canReturn);
        if (!canReturn) ConfirmationOverlay.Dismiss(returnToTruck);
    }

    /// <summary>
    /// A linear search by identity; it returns -1 when the player is absent.
    /// </summary>
    static int IndexOfPlayer(IReadOnlyList<PlayerSummary> players, PlayerSummary previous)
    {
        for (var index = 0; index < players.Count; index++)
        {
            if (IsSamePlayer(players[index], previous)) return index;
        }
        return -1;
    }

    /// <summary>
    /// Positive actor numbers match when the earlier AccountId is null or equal; for example, two
    /// entries with actor 3 match if the older one had no account. Actor numbers of 0 or less fall
    /// back to matching avatar ids.
    /// </summary>
    static bool IsSamePlayer(PlayerSummary player, PlayerSummary previous)
    {
        if (player.ActorNumber != previous.ActorNumber) return false;
        if (player.ActorNumber <= 0) return player.AvatarId == previous.AvatarId;
        return previous.AccountId == null || previous.AccountId == player.AccountId;
    }

    /// <summary>
    /// Counts eligible players and successes separately; if three need healing and two heals
    /// succeed, the message reads two of three and is flagged as a success because at least one
    /// worked.
    /// </summary>
    void RescueTeam(bool reviveDead)
    {
        // Closes a pending return-to-truck confirmation so two team actions are not open at once.
        ConfirmationOverlay.Dismiss(returnToTruck);
        if (admins.CanRequest)
        {
            SendTeam(reviveDead ? RoomAdmins.Action.TeamRevive : RoomAdmins.Action.TeamHeal);
            return;
        }
        var processed = 0;
        var applied = 0;
        foreach (var player in roster)
        {
            if (reviveDead ? !player.CanRevive : !player.NeedsHealing) continue;
            processed++;
            var success = reviveDead
                ? playerActions.RevivePlayer(player) == ReviveResult.Revived
                : playerActions.Heal(player);
            if (success) applied++;
        }
        notify(text.Format(reviveDead ? "teamReviveResult" : "teamHealResult", applied, processed), applied > 0);
        RefreshActions();
    }

    /// <summary>
    /// Team requests are sent with the local player's own summary as the target; if that player is
    /// not in the roster, FirstOrDefault yields a default summary with actor number 0 and nothing
    /// is sent.
    /// </summary>
    void SendTeam(RoomAdmins.Action action)
    {
        var actor = roster.FirstOrDefault(player => player.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber);
        if (actor.ActorNumber == 0)
        {
            notify(text["playerActionUnavailable"], false);
            return;
        }
        notify(text[admins.Send(actor, action)], true);
        RefreshActions();
    }

    void AskReturnToTruck()
    {
        // The return only runs after confirmation; success requires every player to have returned,
        // so 2 of 3 is reported as not successful.
        ConfirmationOverlay.Show(returnToTruck, text["teamReturnTruckConfirm"], () =>
        {
            if (admins.CanRequest)
            {
                SendTeam(RoomAdmins.Action.TeamToTruck);
                return;
            }
            var (returned, total) = playerActions.ReturnTeamToTruck();
            notify(total == 0
                    ? text["playerActionUnavailable"]
                    : text.Format("teamReturnTruckResult", returned, total),
                returned == total && total > 0);
            RefreshActions();
        }, null, false);
    }

    void AskKill()
    {
        // Repeats the enabling rule from RefreshActions so the click is still checked, then
        // captures the player so the confirmed kill hits that player even if the selection
        // changes.
        if (selection is not { } player) return;
        if (GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer()
            ? !PlayerRoster.CanKillPlayer(player)
            : !admins.CanAct(player, RoomAdmins.Action.Kill)) return;
        ConfirmationOverlay.Show(kill, text["playerConfirmKill"], () => KillSelected(player),
            text.Format("playerKillPrompt", DisplayName(player)), false);
    }

    void KillSelected(PlayerSummary player)
    {
        // An admin requester only sends the kill as a request; the host kills directly.
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, RoomAdmins.Action.Kill), "adminRequestSent");
            return;
        }
        NotifyResult(playerActions.Kill(player) ? "playerKilled" : "playerActionUnavailable",
            "playerKilled");
    }

    void ToggleKnockdown()
    {
        // The variable standing holds whether the player is currently down, so a downed player
        // gets StandUp and an upright one Knockdown.
        if (selection is not { } player) return;
        var standing = PlayerRoster.IsDown(player);
        var action = standing
            ? RoomAdmins.Action.StandUp
            : RoomAdmins.Action.Knockdown;
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, action), "adminRequestSent");
            RefreshActions();
            return;
        }
        var applied = standing ? playerActions.StandUp(player) : playerActions.Knockdown(player);
        NotifyResult(applied
                ? standing ? "playerStoodUp" : "playerKnockedDown"
                : "playerActionUnavailable",
            standing ? "playerStoodUp" : "playerKnockedDown");
        RefreshActions();
    }

    /// <summary>
    /// Revive takes priority over heal when the player can be revived.
    /// </summary>
    void RescueSelected()
    {
        if (selection is not { } player) return;
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, RescueAction(player)), "adminRequestSent");
            return;
        }
        if (player.CanRevive)
        {
            // The ReviveResult name doubles as the text key, and only "Revived" counts as success.
            NotifyResult(playerActions.RevivePlayer(player).ToString(), "Revived");
            return;
        }
        NotifyResult(playerActions.Heal(player) ? "healSent" : "playerActionUnavailable", "healSent");
    }

    static RoomAdmins.Action RescueAction(PlayerSummary player) => player.CanRevive
        ? RoomAdmins.Action.Revive : RoomAdmins.Action.Heal;
    /// <summary>
    /// Any move other than ToPlayer or BringPlayer maps to MoveToTruck.
    /// </summary>
    static RoomAdmins.Action AdminMove(PlayerRoster.Move move) => move switch
    {
        PlayerRoster.Move.ToPlayer => RoomAdmins.Action.MoveToPlayer,
        PlayerRoster.Move.BringPlayer => RoomAdmins.Action.BringPlayer,
        _ => RoomAdmins.Action.MoveToTruck
    };

    /// <summary>
    /// The result is a nullable triple whose first item says whether anything changed and whose
    /// last counts skipped parts; for example, (true, _, 2) reports a partial copy with 2 skipped,
    /// and null reports that copying is unavailable.
    /// </summary>
    void CopyOutfit()
    {
        if (selection is not { } player) return;
        var result = playerActions.CopyPlayerOutfit(player);
        notify(result switch
        {
            (false, _, 0) => text["outfitAlreadyMatches"],
            (false, _, var skipped) => text.Format("outfitUnchangedPartial", skipped),
            (true, _, 0) => text["outfitCopied"],
            (true, _, var skipped) => text.Format("outfitCopiedPartial", skipped),
            null => text["copyOutfitUnavailable"],
        }, result is not null);
    }

    void SetAbility(bool isStamina, bool value)
    {
        if (selection is not { } player || !abilities.Set(player, isStamina, value))
            notify(text["playerActionUnavailable"], false);
        RefreshActions();
    }

    void AskTransferHost()
    {
        // CanTransferHost returns a nullable flag; anything but true stops here, before the
        // confirmation opens.
        if (selection is not { } player || PlayerRoster.CanTransferHost(player) != true) return;
        ConfirmationOverlay.Show(transfer, text["roomTransferHostConfirm"], () =>
        {
            var transferred = PlayerRoster.TryTransferHost(player);
            notify(text[transferred ? "roomTransferHostDone" : "playerActionUnavailable"], transferred);
            RefreshActions();
        }, text.Format("roomTransferHostPrompt", DisplayName(player)), true);
    }

    void AskKick()
    {
        // Kicking needs either the host-side permission or an admin grant; the prompt adds the
        // actor number to tell apart players with the same name.
        if (selection is not { } player
            || PlayerRoster.CanKick(player) != true
            && !admins.CanAct(player, RoomAdmins.Action.Kick)) return;
        ConfirmationOverlay.Show(kick, text["confirmKick"], () => Kick(player),
            text.Format("kickPrompt", $"{DisplayName(player)} · #{player.ActorNumber}"), false);
    }

    /// <summary>
    /// Passes the page itself to Dismiss rather than a single button.
    /// </summary>
    void HideKickConfirmation()
    {
        ConfirmationOverlay.Dismiss(this);
    }

    void AskBan(bool permanent)
    {
        if (selection is not { } player) return;
        var button = permanent ? banPermanent : banRoom;
        // The host path needs PlayerBans to be able to ban this player; otherwise an admin grant
        // matching the chosen ban kind is required.
        var hostCanBan = GameManager.instance != null
            && SemiFunc.IsMasterClientOrSingleplayer() && bans.CanBan(player);
        if (!hostCanBan && !admins.CanAct(player, permanent
            ? RoomAdmins.Action.BanPermanent : RoomAdmins.Action.BanRoom)) return;
        ConfirmationOverlay.Show(button, text["banConfirm"], () =>
        {
            if (admins.CanRequest)
            {
                NotifyResult(admins.Send(player, permanent
                    ? RoomAdmins.Action.BanPermanent : RoomAdmins.Action.BanRoom), "adminRequestSent");
                return;
            }
            // Ban returns a text key, and only "banApplied" counts as success.
            NotifyResult(bans.Ban(player, permanent), "banApplied");
        }, text.Format(permanent ? "banConfirmPermanent" : "banConfirmRoom", DisplayName(player)), false);
    }

    void ToggleMute()
    {
        // Toggle returns the new mute state, or null, in which case nothing is logged or reported.
        if (selection is not { } player || PlayerMute.Toggle(player) is not { } muted) return;
        // Records the change in the room activity log with the player's name and account.
        activity.Add(muted ? "playerMute" : "playerUnmute", player.Name, player.AccountId);
        notify(text[muted ? "playerMuted" : "playerUnmuted"], true);
        RefreshActions();
    }

    void ToggleAdmin()
    {
        // Revoking or granting admin closes any open confirmation first, because the player's
        // rights change.
        if (selection is not { } player || !admins.CanGrant(player)) return;
        HideKickConfirmation();
        var result = admins.Toggle(player);
        // Toggle returns a text key; only granted or revoked count as success.
        notify(text[result], result is "adminGranted" or "adminRevoked");
        RefreshActions();
    }

    void Kick(PlayerSummary player)
    {
        if (admins.CanRequest)
        {
            NotifyResult(admins.Send(player, RoomAdmins.Action.Kick), "adminRequestSent");
            return;
        }
        NotifyResult(playerActions.Kick(player) ? "kickSent" : "playerActionUnavailable", "kickSent");
    }

    /// <summary>
    /// Shows the result key's text, flagged as a success only when it equals the expected key; for
    /// example, "playerActionUnavailable" against "kickSent" is a failure.
    /// </summary>
    void NotifyResult(string result, string success) =>
        notify(text[result], result == success);
}
