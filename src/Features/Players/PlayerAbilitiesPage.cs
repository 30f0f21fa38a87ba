/*
 * Builds a scrollable settings page with two cards: automatic revival and healing while crouched.
 * Each control writes its local config entry only when the rules' permission checks pass.
 * Displayed values are re-read from the shared room state by a local Refresh function. Refresh
 * runs when the card attaches to a panel and then every 500 ms, so changes made by others appear
 * and locked controls stay disabled.
 */
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Styling;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class PlayerAbilitiesPage : VisualElement
{
    private readonly UiText text;

    internal PlayerAbilitiesPage(UiText text, ReviveRules reviveRules, CrouchHealRules crouchHeal)
    {
        this.text = text;
        // Growing to fill the parent while allowing a zero minimum height lets the scroll view
        // take the leftover space and scroll, instead of pushing the page past its container.
        this.style.flexGrow = 1f;
        this.style.minHeight = 0f;
        var page = ListControls.MakeScrollView(true);
        this.Add(page);
        // Revival comes first and crouch healing second, which is the order the cards appear on
        // the page.
        page.Add(MakeReviveControls(text, reviveRules));
        page.Add(MakeCrouchHealControls(text, crouchHeal));
    }

    private static VisualElement MakeCrouchHealControls(UiText text, CrouchHealRules rules)
    {
        // A zero shrink factor keeps the card at its content height inside the scroll view, so its
        // rows are never squeezed together.
        var section = new SectionCard(text["crouchHeal"]) { style = { flexShrink = 0 } };
        var controls = section.Body;
        var toggle = controls.AddCompactSwitch(text["crouchHealEnable"], rules.Enabled.Value, value =>
        {
            // When configuration is not allowed, the click is dropped; the next Refresh then
            // restores the switch to the room's value.
            if (CrouchHealRules.CanConfigure()) rules.Enabled.Value = value;
        });
        var (rateControl, rateValue) = controls.AddSliderRow(
            text["crouchHealRate"], rules.PercentPerSecond.Value, 1, 100,
            value => text.Format("crouchHealRateValue", value), value =>
            {
                // Rate changes are discarded while healing is off, even when the user is allowed
                // to configure it.
                if (CrouchHealRules.CanConfigure() && rules.Enabled.Value)
                    rules.PercentPerSecond.Value = value;
            });
        rateControl.tooltip = text["crouchHealHint"];
        var notice = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        notice.style.whiteSpace = WhiteSpace.Normal;
        controls.Add(notice);

        void Refresh()
        {
            var editable = CrouchHealRules.CanConfigure();
            bool? remoteEnabled = RoomStateSync.Read(rules.Enabled);
            // When the room state yields no value, the local setting decides whether the rate
            // slider is usable; the switch itself still receives the raw nullable read.
            bool enabled = remoteEnabled ?? rules.Enabled.Value;
            toggle.SetSwitchValue(remoteEnabled);
            UiStyle.SetControlEnabled(toggle, editable);
            UiStyle.SetControlEnabled(rateControl, editable && enabled);
            rateControl.SetSliderReadout(rateValue, RoomStateSync.Read(rules.PercentPerSecond),
                value => text.Format("crouchHealRateValue", value));
            // Non-editors see the host-only notice, and editors see the rate hint. An empty
            // localized string hides the label through the next line.
            notice.text = !editable ? text["midRunHostOnly"] : text["crouchHealHint"];
            notice.style.display = notice.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }

        controls.RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        // Polling is what picks up changes made by other players; the attach callback only covers
        // the first display.
        controls.schedule.Execute(Refresh).Every(500);
        return section;
    }

    private static VisualElement MakeReviveControls(UiText text, ReviveRules rules)
    {
        var section = new SectionCard(text["autoRevive"])
        {
            style = { flexShrink = 0 }
        };
        var controls = section.Body;
        var toggle = controls.AddCompactSwitch(text["autoReviveEnable"], rules.AutoRevive.Value, value =>
        {
            if (ReviveRules.CanConfigure()) rules.AutoRevive.Value = value;
        });
        var triggerRow = UiStyle.MakeActionRow();
        triggerRow.style.marginLeft = 8f;
        triggerRow.style.marginBottom = 8f;
        controls.Add(triggerRow);
        // Each switch passes its own new value together with the other mode's current value from
        // the rules, so SetMode always receives the full pair.
        var countdownCheck = triggerRow.AddCompactSwitch(text["reviveCountdown"], rules.UsesCountdown, value => SetMode(value, rules.UsesDiscovery));
        var discoveryCheck = triggerRow.AddCompactSwitch(text["reviveDiscovered"], rules.UsesDiscovery, value => SetMode(rules.UsesCountdown, value));
        var (delayControl, delayValue) = AddSlider("reviveDelay", rules.Delay, 0, 60, text["reviveSecondSuffix"]);
        var locationRow = UiStyle.MakeControlRow(controls, text["reviveLocation"], false);
        locationRow.style.flexDirection = FlexDirection.Column;
        locationRow.style.alignItems = Align.FlexStart;
        var optionsRow = UiStyle.MakeActionRow();
        optionsRow.style.marginTop = 5f;
        locationRow.Add(optionsRow);

        var locationButtons = new[]
        {
            AddLocation(RevivalLocation.DeathHead, "reviveAtHead"), AddLocation(RevivalLocation.LevelSpawn, "reviveAtSpawn"),
            AddLocation(RevivalLocation.Teammate, "reviveAtTeammate"), AddLocation(RevivalLocation.ExtractionPoint, "reviveAtExtraction"),
            AddLocation(RevivalLocation.Truck, "reviveAtTruck")
        };
        var (healthControl, healthValue) = AddSlider("reviveHealth", rules.RevivalHealth, 1, 100, "%");

        var notice = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        notice.style.whiteSpace = WhiteSpace.Normal;
        controls.Add(notice);

        // The click handlers are wired after every control exists because Refresh touches all of
        // them; calling it right after the write gives immediate feedback instead of waiting for
        // the next poll.
        foreach (var (position, button) in locationButtons)
            button.clicked += () =>
            {
                if (rules.CanEditOptions()) rules.RevivalPosition.Value = position;
                Refresh();
            };
        countdownCheck.RegisterValueChangedCallback(_ => Refresh());
        discoveryCheck.RegisterValueChangedCallback(_ => Refresh());
        toggle.RegisterValueChangedCallback(_ => Refresh());
        controls.RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        controls.schedule.Execute(Refresh).Every(500);
        return section;

        (RevivalLocation Position, Button Button) AddLocation(RevivalLocation position, string caption)
        {
            var button = Buttons.MakeButton(text[caption], null, UiStyle.Surface, UiStyle.Ink);
            button.style.marginRight = 6;
            button.style.marginBottom = 4;
            button.tooltip = text["reviveLocationHint"];
            optionsRow.Add(button);
            return (position, button);
        }

        void SetMode(bool countdown, bool discovery)
        {
            if (!rules.CanEditOptions()) return;
            // The two switches map to four modes: both on gives Either, only countdown gives
            // Countdown, only discovery gives Discovered, and both off gives None.
            rules.TriggerMode.Value = countdown && discovery ? ReviveRules.Mode.Either :
                countdown ? ReviveRules.Mode.Countdown : discovery ? ReviveRules.Mode.Discovered : ReviveRules.Mode.None;
        }

        (SliderInt Control, Label Value) AddSlider(string caption, BepInEx.Configuration.ConfigEntry<int> setting,
                                                   int minimum, int maximum, string suffix)
        {
            var (control, valueLabel) = controls.AddSliderRow(text[caption], setting.Value, minimum, maximum,
                amount => $"{amount}{suffix}",
                value =>
                {
                    if (!rules.CanEditOptions()) return;
                    // Reference equality singles out the delay entry. Delay is written only while
                    // countdown is in use, whereas health is always written once the permission
                    // check passes.
                    if (!ReferenceEquals(setting, rules.Delay) || rules.UsesCountdown) setting.Value = value;
                });
            control.tooltip = text[caption];
            return (control, valueLabel);
        }

        void Refresh()
        {
            bool editable = ReviveRules.CanConfigure();
            // Trigger, delay, location and health controls need both permission and automatic
            // revival to be active; the main switch needs only permission.
            bool automatic = editable && rules.Automatic;
            var mode = RoomStateSync.Read(rules.TriggerMode);
            toggle.SetSwitchValue(RoomStateSync.Read(rules.AutoRevive));
            UiStyle.SetControlEnabled(toggle, editable);
            // `None` is the explicitly disabled trigger, so it clears both selections.
            countdownCheck.SetSwitchValue(mode is null ? null :
                mode is ReviveRules.Mode.Countdown or ReviveRules.Mode.Either);
            discoveryCheck.SetSwitchValue(mode is null ? null :
                mode is ReviveRules.Mode.Discovered or ReviveRules.Mode.Either);
            UiStyle.SetControlEnabled(countdownCheck, automatic);
            UiStyle.SetControlEnabled(discoveryCheck, automatic);
            // Delay stays locked unless countdown is among the active triggers, which matches the
            // write guard in AddSlider.
            UiStyle.SetControlEnabled(delayControl, automatic && rules.UsesCountdown);
            delayControl.SetSliderReadout(delayValue, RoomStateSync.Read(rules.Delay),
                amount => $"{amount}{text["reviveSecondSuffix"]}");
            healthControl.SetSliderReadout(healthValue, RoomStateSync.Read(rules.RevivalHealth),
                amount => $"{amount}%");
            var position = RoomStateSync.Read(rules.RevivalPosition);
            foreach (var (option, button) in locationButtons)
            {
                // Only the button whose location equals the room's current position gets the
                // accent background; all the others return to the surface colour.
                button.SetButtonSelected(option == position, UiStyle.Surface, UiStyle.AccentBackground);
                UiStyle.SetControlEnabled(button, automatic);
            }
            UiStyle.SetControlEnabled(healthControl, automatic);
            // Checks run in priority order. Without permission, the label shows host-only or
            // pending depending on whether host settings have arrived. With automatic revival on,
            // it warns when no trigger is chosen, otherwise it shows the discovery hint when
            // discovery is used, and in every other case it is blank.
            notice.text = !editable ? text[RoomStateSync.HasHostSettings ? "midRunHostOnly" : "roomSettingsPending"] :
                automatic && rules.Trigger == ReviveRules.Mode.None ? text["reviveNoTrigger"] :
                automatic && rules.UsesDiscovery ? text["reviveDiscoveryHint"] : string.Empty;
            notice.style.display = notice.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
