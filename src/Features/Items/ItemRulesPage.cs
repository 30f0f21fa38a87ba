/*
 * Builds the two item-rule tabs as scrollable stacks of cards, each holding switches bound to
 * BepInEx boolean settings. Every control registers an update closure in refresh. Refresh replays
 * these on attach and after each switch change, reading the room-synchronized value and a
 * block-reason callback to set each control's state, enabled flag and tooltip. Protection holds
 * scene-protection and orb rules. Power holds battery and charging-station switches plus a
 * healing-rate slider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using RoomTools.Game;
using RoomTools.Localization;

namespace RoomTools.Features.Items;

internal sealed class ItemRulesPage : VisualElement
{
    private readonly UiText text;
    private readonly ScrollView scroll;
    /// <summary>
    /// One update per control, run in registration order by Refresh.
    /// </summary>
    private readonly List<Action> refresh = new();

    private ItemRulesPage(UiText text) : base()
    {
        this.text = text;
        style.flexGrow = 1; style.minHeight = 0;
        scroll = ListControls.MakeScrollView(true);
        Add(scroll);
        // Re-syncs every time the page is attached, since settings can change while it is hidden.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    internal static ItemRulesPage Protection(UiText text, SceneItemProtection protection, EnemyOrbRules orbs)
    {
        var page = new ItemRulesPage(text);
        var scene = page.AddGroup("sceneItemProtection");
        page.AddOption(scene, "sceneItemsValuables", protection.Valuables, () => protection.ConfigurationBlockReason);
        page.AddOption(scene, "sceneItemsOrbs", protection.Orbs, () => protection.ConfigurationBlockReason);
        page.AddOption(scene, "sceneItemsCosmetics", protection.CosmeticBoxes, () => protection.ConfigurationBlockReason);
        var group = page.AddGroup("sceneItemsOrbs");
        page.AddOption(group, "orbMerge", orbs.Merge, () => orbs.BlockReason(orbs.Merge));
        page.AddOption(group, "orbDropCap", orbs.RemoveDropCap, () => orbs.BlockReason(orbs.RemoveDropCap));
        return page;
    }

    internal static ItemRulesPage Power(UiText text, BatteryRules battery, ChargingStationRules station)
    {
        var page = new ItemRulesPage(text);
        var group = page.AddGroup("itemUnlimitedBattery");
        page.AddOption(group, "itemBatteryTools", battery.Tools, () => RuleBlockReason(battery.Available, battery.CanConfigure));
        page.AddOption(group, "itemBatteryWeapons", battery.Weapons, () => RuleBlockReason(battery.Available, battery.CanConfigure));
        page.AddOption(group, "itemBatteryDrones", battery.Drones, () => RuleBlockReason(battery.Available, battery.CanConfigure));
        var charge = page.AddGroup("itemChargingStation");
        page.AddOption(charge, "itemFreeCharging", station.FreeCharging, () => RuleBlockReason(station.Available, station.CanConfigure));
        page.AddOption(charge, "itemStationHealing", station.StationHealing, () => RuleBlockReason(station.Available, station.CanConfigure));
        var rateRow = UiStyle.MakeActionRow();
        rateRow.style.flexWrap = Wrap.NoWrap;
        rateRow.style.flexShrink = 0;
        rateRow.style.maxWidth = Length.Percent(100);
        var rateLabel = UiStyle.MakeLabel(text["itemStationHealingRate"], 12, UiStyle.Ink);
        rateLabel.style.marginRight = 8;
        rateLabel.style.flexShrink = 0;
        rateRow.Add(rateLabel);
        charge.Add(rateRow);
        string HealingText(int value) => text.Format("itemStationHealingValue", value);
        // The slider writes only while the station is configurable and healing is on, and skips
        // writes that would not change the value.
        void ApplyHealing(int value)
        {
            if (!station.CanConfigure || !station.StationHealing.Value) return;
            if (station.HealingPercentPerSecond.Value != value)
                station.HealingPercentPerSecond.Value = value;
        }
        var (rate, readout) = SliderFields.AddSliderWithReadout(rateRow, station.HealingPercentPerSecond.Value,
            ChargingStationRules.MinimumHealingPercent, ChargingStationRules.MaximumHealingPercent, HealingText, ApplyHealing, 190);
        page.refresh.Add(() =>
        {
            // The readout shows the room-synchronized rate, not just the local setting.
            SliderFields.SetSliderReadout(rate, readout, RoomStateSync.Read(station.HealingPercentPerSecond), HealingText);
            UiStyle.SetControlEnabled(rate, station.CanConfigure && station.StationHealing.Value);
        });
        return page;
    }

    /// <summary>
    /// Returns the card's action row rather than the card, so options added to it sit under the
    /// heading.
    /// </summary>
    private VisualElement AddGroup(string key)
    {
        var group = UiStyle.MakeCard();
        group.style.flexShrink = 0;
        group.Add(UiStyle.MakeHeading(text[key], 15));
        var actions = UiStyle.MakeActionRow();
        group.Add(actions);
        scroll.Add(group);
        return actions;
    }

    private void AddOption(VisualElement group, string key, BepInEx.Configuration.ConfigEntry<bool> setting, Func<string> blocked)
    {
        Toggle toggle = null;
        void Configure(bool enabled)
        {
            // A blocked change leaves the setting alone; Refresh then snaps the switch back to the
            // synchronized value.
            if (blocked() == null) setting.Value = enabled;
            Refresh();
        }
        toggle = ToggleFields.AddCompactSwitch(group, text[key], setting.Value, Configure);
        refresh.Add(() =>
        {
            bool? synchronized = RoomStateSync.Read(setting);
            string reason = blocked();
            ToggleFields.SetSwitchValue(toggle, synchronized);
            // Enabled only with no block reason and a known synchronized value; a null value means
            // the room state is not yet available.
            UiStyle.SetControlEnabled(toggle, reason == null && synchronized.HasValue);
            // Shows "settings pending" when blocked as mid-run host-only with no synchronized
            // value; otherwise shows the block reason, or the option's own label key when nothing
            // blocks it.
            toggle.tooltip = text[reason == "midRunHostOnly" && !synchronized.HasValue ? "roomSettingsPending" : reason ?? key];
        });
    }

    internal void Refresh() { foreach (var update in refresh) update(); }
    /// <summary>
    /// Unavailability takes precedence over lacking permission to configure.
    /// </summary>
    private static string RuleBlockReason(bool available, bool canConfigure)
        => !available ? "itemRuleUnavailable" : !canConfigure ? "midRunHostOnly" : null;
}
