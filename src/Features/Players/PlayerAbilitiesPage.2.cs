/*
 * Builds the players page with team buttons and auto-revive controls. Heal, revive and
 * return-to-truck run locally, or are sent as requests through RoomAdmins when it can request. The
 * return action first asks for confirmation in an overlay. The revive controls write ReviveRules
 * config entries only when permitted. They redraw from RoomStateSync on attach, on switch changes
 * and every 500 ms, so they follow room settings changed elsewhere. Refresh enables the team
 * buttons from the current roster and the local player's rights.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class PlayerAbilitiesPage : VisualElement
{
    readonly UiText text;
    readonly PlayerActions playerActions;
    readonly RoomAdmins admins;
    readonly System.Action<string, bool> notify;
    readonly Button healTeam;
    readonly Button reviveTeam;
    readonly Button returnToTruck;
    /// <summary>
    /// Reused buffer that PlayerRoster.ReadInto refills before each use by Refresh, RescueTeam and
    /// SendTeam.
    /// </summary>
    readonly List<PlayerSummary> roster = new();

    internal PlayerAbilitiesPage(UiText text, ReviveRules reviveRules, PlayerActions playerActions,
                                 RoomAdmins admins, System.Action<string, bool> notify)
    {
        (this.text, this.playerActions, this.admins, this.notify) = (text, playerActions, admins, notify);
        style.flexGrow = 1;
        // Zero minimum height lets the page shrink below its content so the scroll view scrolls
        // instead of overflowing.
        style.minHeight = 0;

        var scroll = ListControls.MakeScrollView(true);
        Add(scroll);

        var actions = UiStyle.MakeCard();
        // Keeps the card at its content height inside the scroll view.
        actions.style.flexShrink = 0;
        actions.Add(UiStyle.MakeHeading(text["playerTeamRescue"], 15));
        scroll.Add(actions);
        var row = UiStyle.MakeActionRow();
        actions.Add(row);
        healTeam = Buttons.MakeButton(text["healTeam"], () => RescueTeam(false));
        reviveTeam = Buttons.MakeButton(text["reviveTeam"], () => RescueTeam(true));
        returnToTruck = Buttons.MakeButton(text["teamReturnTruck"], AskReturnToTruck);
        healTeam.style.marginRight = reviveTeam.style.marginRight = 6;
        healTeam.style.marginBottom = reviveTeam.style.marginBottom = returnToTruck.style.marginBottom = 4;
        row.Add(healTeam);
        row.Add(reviveTeam);
        row.Add(returnToTruck);

        scroll.Add(MakeReviveControls(text, reviveRules));
        // Recomputes button states each time the page is attached to a panel.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    static VisualElement MakeReviveControls(UiText text, ReviveRules rules)
    {
        var controls = UiStyle.MakeCard();
        controls.style.flexShrink = 0;
        controls.Add(UiStyle.MakeHeading(text["autoRevive"], 15));

        Toggle toggle = null;
        toggle = ToggleFields.AddCompactSwitch(controls, text["autoReviveEnable"], rules.AutoRevive.Value, value =>
        { if (ReviveRules.CanConfigure()) rules.AutoRevive.Value = value; });

        // Countdown and discovery are independent choices.
        void setTriggers(bool countdown, bool discovery)
        {
            if (!rules.CanEditOptions()) return;
            // Maps the two switches to one mode. Both on gives Either, countdown alone gives
            // Countdown, discovery alone gives Discovered, and both off gives None.
            rules.TriggerMode.Value = countdown
                ? (discovery ? ReviveRules.Mode.Either : ReviveRules.Mode.Countdown)
                : (discovery ? ReviveRules.Mode.Discovered : ReviveRules.Mode.None);
        }
        var triggers = UiStyle.MakeActionRow();
        triggers.style.marginLeft = 8;
        triggers.style.marginBottom = 8;
        controls.Add(triggers);
        // Each switch passes the other trigger's current stored state, so flipping one leaves the
        // other unchanged.
        var countdownCheck = ToggleFields.AddCompactSwitch(triggers, text["reviveCountdown"],
            rules.UsesCountdown, value => setTriggers(value, rules.UsesDiscovery));
        var discoveryCheck = ToggleFields.AddCompactSwitch(triggers, text["reviveDiscovered"],
            rules.UsesDiscovery, value => setTriggers(rules.UsesCountdown, value));

        var (delayControl, delayValue) = AddValue("reviveDelay", rules.Delay, 0, 60, text["reviveSecondSuffix"]);

        var locationRow = UiStyle.MakeControlRow(controls, text["reviveLocation"], false);
        locationRow.style.flexDirection = FlexDirection.Column;
        locationRow.style.alignItems = Align.FlexStart;
        var options = UiStyle.MakeActionRow();
        options.style.marginTop = 5;
        locationRow.Add(options);

        (RevivalLocation position, Button button) optionButton(RevivalLocation position, string caption)
        {
            // Created without a click handler. Clicks are wired in the loop below, after update is
            // defined.
            var option = Buttons.MakeButton(text[caption], null, UiStyle.Surface, UiStyle.Ink);
            option.style.marginRight = 6;
            option.style.marginBottom = 4;
            option.tooltip = text["reviveLocationHint"];
            options.Add(option);
            return (position, option);
        }
        var locationButtons = new (RevivalLocation position, Button button)[]
        {
            optionButton(RevivalLocation.DeathHead, "reviveAtHead"),
            optionButton(RevivalLocation.LevelSpawn, "reviveAtSpawn"),
            optionButton(RevivalLocation.Teammate, "reviveAtTeammate"),
            optionButton(RevivalLocation.ExtractionPoint, "reviveAtExtraction")
        };
        // Health ranges from 1 to 100 percent, while the delay above ranges from 0 to 60 seconds.
        var (healthControl, healthValue) = AddValue("reviveHealth", rules.RevivalHealth, 1, 100, "%");

        var notice = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        notice.style.whiteSpace = WhiteSpace.Normal;
        controls.Add(notice);

        foreach (var (position, button) in locationButtons)
            button.clicked += () =>
            {
                // Stores the choice if editing is allowed, then update moves the selected
                // highlight to the matching button.
                if (rules.CanEditOptions()) rules.RevivalPosition.Value = position;
                update();
            };

        (SliderInt slider, Label label) AddValue(string caption, ConfigEntry<int> setting, int minimum,
                                                  int maximum, string suffix)
        {
            var (slider, label) = SliderFields.AddSliderRow(controls, text[caption], setting.Value, minimum, maximum,
                amount => $"{amount}{suffix}", value =>
                {
                    // The delay only applies to the countdown trigger, so it is
                    // not saved while that trigger is off.
                    if (rules.CanEditOptions() && (!ReferenceEquals(setting, rules.Delay) || rules.UsesCountdown))
                        setting.Value = value;
                });
            slider.tooltip = text[caption];
            return (slider, label);
        }

        void update()
        {
            var allowed = ReviveRules.CanConfigure();
            // Every dependent control needs both permission and an automatic rule. Without them
            // they are all disabled.
            var automatic = allowed && rules.Automatic;
            var trigger = RoomStateSync.Read(rules.TriggerMode);
            ToggleFields.SetSwitchValue(toggle, RoomStateSync.Read(rules.AutoRevive));
            UiStyle.SetControlEnabled(toggle, allowed);
            // Either turns on both switches. A null room value passes null to SetSwitchValue
            // instead of a true or false state.
            ToggleFields.SetSwitchValue(countdownCheck, trigger.HasValue
                ? trigger is ReviveRules.Mode.Either or ReviveRules.Mode.Countdown : (bool?)null);
            ToggleFields.SetSwitchValue(discoveryCheck, trigger.HasValue
                ? trigger is ReviveRules.Mode.Either or ReviveRules.Mode.Discovered : (bool?)null);
            UiStyle.SetControlEnabled(countdownCheck, automatic);
            UiStyle.SetControlEnabled(discoveryCheck, automatic);
            // The delay slider is also disabled while the countdown trigger is off, matching the
            // save rule in AddValue.
            UiStyle.SetControlEnabled(delayControl, automatic && rules.UsesCountdown);
            SliderFields.SetSliderReadout(delayControl, delayValue,
                RoomStateSync.Read(rules.Delay), amount => $"{amount}{text["reviveSecondSuffix"]}");
            SliderFields.SetSliderReadout(healthControl, healthValue,
                RoomStateSync.Read(rules.RevivalHealth), amount => $"{amount}%");
            var location = RoomStateSync.Read(rules.RevivalPosition);
            foreach (var (position, button) in locationButtons)
            {
                Buttons.SetButtonSelected(button, position == location, UiStyle.Surface, UiStyle.AccentBackground);
                UiStyle.SetControlEnabled(button, automatic);
            }
            UiStyle.SetControlEnabled(healthControl, automatic);
            // Messages in priority order: missing permission, chosen by whether host settings
            // exist; automatic with no trigger; the discovery hint. Otherwise the text is empty,
            // and an empty notice is hidden.
            notice.text = !allowed ? text[RoomStateSync.HasHostSettings ? "midRunHostOnly" : "roomSettingsPending"]
                : automatic && rules.Trigger == ReviveRules.Mode.None ? text["reviveNoTrigger"]
                : automatic && rules.UsesDiscovery ? text["reviveDiscoveryHint"] : string.Empty;
            notice.style.display = notice.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }
        // Room settings can change without a local event, so the controls are
        // also refreshed periodically.
        controls.RegisterCallback<AttachToPanelEvent>(_ => update());
        countdownCheck.RegisterValueChangedCallback(_ => update());
        discoveryCheck.RegisterValueChangedCallback(_ => update());
        toggle.RegisterValueChangedCallback(_ => update());
        // Polling covers room changes that raise no local event.
        controls.schedule.Execute(update).Every(500);
        return controls;
    }

    internal void Refresh()
    {
        PlayerRoster.ReadInto(roster);
        // Precedence groups this as (game manager present and master or singleplayer) or
        // admins.CanRequest.
        var editable = GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() || admins.CanRequest;
        // Healing needs an active round or the shop, and revive depends on
        // RoundControls.CanReviveInLevel. Return only needs editing rights and a player who can
        // return.
        var live = PlayerRoster.IsActiveRound() || SemiFunc.RunIsShop();
        UiStyle.SetControlEnabled(healTeam, editable && live && roster.Any(player => player.NeedsHealing));
        UiStyle.SetControlEnabled(reviveTeam, editable && RoundControls.CanReviveInLevel
                                              && roster.Any(player => player.CanRevive));
        var canReturn = editable && roster.Any(PlayerRoster.CanReturnToTruck);
        UiStyle.SetControlEnabled(returnToTruck, canReturn);
        // Closes any open confirmation once returning is unavailable, so it cannot be accepted
        // later.
        if (!canReturn) ResetConfirmation();
    }

    internal void ResetConfirmation() => ConfirmationOverlay.Dismiss(returnToTruck);

    void AskReturnToTruck() =>
        ConfirmationOverlay.Show(returnToTruck, text["teamReturnTruckConfirm"], () =>
        {
            // When a request can be made, it is sent instead of acting locally.
            if (admins.CanRequest) { SendTeam(RoomAdmins.Action.TeamToTruck); return; }
            var (moved, eligible) = playerActions.ReturnTeamToTruck();
            // Zero eligible players shows the unavailable message. Success is flagged only if
            // every eligible player moved, so 3 of 4 is flagged false.
            notify(eligible == 0 ? text["playerActionUnavailable"] : text.Format("teamReturnTruckResult", moved, eligible),
                   moved == eligible && eligible > 0);
            Refresh();
        });

    void RescueTeam(bool reviveDead)
    {
        // Closes any open return-to-truck confirmation before acting.
        ResetConfirmation();
        if (admins.CanRequest)
        {
            SendTeam(reviveDead ? RoomAdmins.Action.TeamRevive : RoomAdmins.Action.TeamHeal);
            return;
        }
        // Rereads the roster so the counts match the current player state.
        PlayerRoster.ReadInto(roster);
        var eligible = 0;
        var changed = 0;
        foreach (var player in roster)
        {
            if (reviveDead ? !player.CanRevive : !player.NeedsHealing) continue;
            eligible++;
            var done = reviveDead
                ? playerActions.RevivePlayer(player, false) == ReviveResult.Revived
                : playerActions.Heal(player);
            if (done) changed++;
        }
        // Flagged as success when at least one player changed. For example, 2 of 5 healed still
        // reports true.
        notify(text.Format(reviveDead ? "teamReviveResult" : "teamHealResult", changed, eligible), changed > 0);
        Refresh();
    }

    void SendTeam(RoomAdmins.Action action)
    {
        PlayerRoster.ReadInto(roster);
        var local = roster.FirstOrDefault(player => player.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber);
        // A local entry with actor number zero stops here with the unavailable notice.
        if (local.ActorNumber == 0) { notify(text["playerActionUnavailable"], false); return; }
        var result = admins.Send(local, action);
        // Send returns a text key, and it is always shown as success.
        notify(text[result], true);
        Refresh();
    }
}
