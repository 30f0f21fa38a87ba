/*
 * Builds settings pages from config toggles and a healing-rate slider, using two factory methods
 * that share one private constructor. Each control registers a refresh action. Refresh runs all of
 * them to read the synced room value, apply the block reason, and update enabled state and
 * tooltip. The page also refreshes itself whenever it is attached to a panel. A toggle writes its
 * setting only when its block function returns null, then refreshes, so a rejected change snaps
 * back to the synced value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine.UIElements;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using RoomTools.Features.Items;

namespace RoomTools.UI.Pages;

/// <summary>Grouped, immediate host controls for item battery, scene-item
/// protection, and charging-station rules. Changes take effect as soon as
/// they are set.</summary>
internal sealed class ItemRulesPage : VisualElement {
    /// <summary>
    /// All three protection toggles share the protection object's single block reason.
    /// </summary>
    internal static ItemRulesPage Protection(UiText text,
            SceneItemProtection protection) {
        var page = new ItemRulesPage(text);
        VisualElement group = page.AddGroup("sceneItemProtection");
        page.AddOption(group, "sceneItemsValuables", protection.Valuables,
            () => protection.ConfigurationBlockReason);
        page.AddOption(group, "sceneItemsOrbs", protection.Orbs,
            () => protection.ConfigurationBlockReason);
        page.AddOption(group, "sceneItemsCosmetics", protection.CosmeticBoxes,
            () => protection.ConfigurationBlockReason);
        return page;
    }

    /// <summary>
    /// Two toggle groups are built first, and the rate slider is added into the charging-station
    /// group after its two toggles.
    /// </summary>
    internal static ItemRulesPage Power(UiText text, BatteryRules battery,
            ChargingStationRules station) {
        var page = new ItemRulesPage(text);
        VisualElement groupA = page.AddGroup("itemUnlimitedBattery");
        page.AddOption(groupA, "itemBatteryTools", battery.Tools,
            () => RuleBlockReason(battery.Available, battery.CanConfigure));
        page.AddOption(groupA, "itemBatteryWeapons", battery.Weapons,
            () => RuleBlockReason(battery.Available, battery.CanConfigure));
        page.AddOption(groupA, "itemBatteryDrones", battery.Drones,
            () => RuleBlockReason(battery.Available, battery.CanConfigure));

        VisualElement groupB = page.AddGroup("itemChargingStation");
        page.AddOption(groupB, "itemFreeCharging", station.FreeCharging,
            () => RuleBlockReason(station.Available, station.CanConfigure));
        page.AddOption(groupB, "itemStationHealing", station.StationHealing,
            () => RuleBlockReason(station.Available, station.CanConfigure));

        VisualElement rateRow = UiStyle.MakeActionRow();
        rateRow.style.flexWrap = Wrap.NoWrap;
        rateRow.style.flexShrink = 0;
        rateRow.style.maxWidth = Length.Percent(100);
        var rateLabel = UiStyle.MakeLabel(
            text["itemStationHealingRate"], 12, UiStyle.Ink);
        rateLabel.style.marginRight = 8;
        rateLabel.style.flexShrink = 0;
        rateRow.Add(rateLabel);
        groupB.Add(rateRow);
        (SliderInt rate, Label readout) = SliderFields.AddSliderWithReadout(
            rateRow, station.HealingPercentPerSecond.Value,
            ChargingStationRules.MinimumHealingPercent,
            ChargingStationRules.MaximumHealingPercent,
            value => text.Format("itemStationHealingValue", value),
            value => {
                // Writes only when the rules can be configured, healing is on and the value has
                // actually changed, so dragging while disabled, or back to the same value, leaves
                // the config untouched.
                if (station.CanConfigure && station.StationHealing.Value
                        && station.HealingPercentPerSecond.Value != value) {
                    station.HealingPercentPerSecond.Value = value;
                }
            },
            190
        );
        // The slider shows the synced room value and is enabled only while the rules can be
        // configured and healing is switched on.
        page.refresh.Add(() => {
            SliderFields.SetSliderReadout(rate, readout,
                RoomStateSync.Read(station.HealingPercentPerSecond),
                value => text.Format("itemStationHealingValue", value));
            UiStyle.SetControlEnabled(rate,
                station.CanConfigure && station.StationHealing.Value);
        });
        return page;
    }

    private readonly UiText text;
    private readonly ScrollView scroll;
    /// <summary>
    /// Filled by AddOption and Power in build order; Refresh runs the actions in that order.
    /// </summary>
    private readonly List<Action> refresh = new();

    private ItemRulesPage(UiText text) {
        this.text = text;
        style.flexGrow = 1;
        style.minHeight = 0;
        scroll = ListControls.MakeScrollView(true);
        Add(scroll);
        // Refreshing on attach makes a page that was built earlier show current values each time
        // it is shown.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    private VisualElement AddGroup(string key) {
        var card = new SectionCard(text[key]);
        card.style.flexShrink = 0;
        VisualElement row = UiStyle.MakeActionRow();
        card.AddContent(row);
        scroll.Add(card);
        return row;
    }

    /// <summary>
    /// blocked is called both when the toggle changes and on every refresh, so the reason reflects
    /// the room state at that moment.
    /// </summary>
    private void AddOption(VisualElement group, string key,
            ConfigEntry<bool> setting, Func<string> blocked) {
        Toggle toggle = group.AddCompactSwitch(text[key], setting.Value,
            enabled => {
                if (blocked() == null) {
                    setting.Value = enabled;
                }
                Refresh();
            });
        refresh.Add(() => {
            // A null read means the synced value is not known yet; the switch is then disabled.
            bool? value = RoomStateSync.Read(setting);
            string reason = blocked();
            ToggleFields.SetSwitchValue(toggle, value);
            UiStyle.SetControlEnabled(toggle, reason == null && value.HasValue);
            // The tooltip shows the block reason key, or the option's own key when nothing blocks.
            // A host-only block with no synced value yet shows the pending key instead.
            toggle.tooltip = text[reason == "midRunHostOnly" && !value.HasValue
                ? "roomSettingsPending" : reason ?? key];
        });
    }

    internal void Refresh() {
        foreach (Action action in refresh) {
            action();
        }
    }

    /// <summary>
    /// Maps the two flags to a localization key, with not installed taking precedence over not
    /// configurable; null allows changes.
    /// </summary>
    private static string RuleBlockReason(bool available, bool canConfigure)
        => !available ? "itemRuleUnavailable"
            : !canConfigure ? "midRunHostOnly" : null;
}
