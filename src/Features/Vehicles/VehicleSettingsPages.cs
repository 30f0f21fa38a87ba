/*
 * Builds a scrollable page of three section cards (driving, cargo, hover) whose switches and
 * sliders write BepInEx config entries. Each control starts from the entry's local value. The
 * switches and the cargo range slider write back only while the matching rules object reports
 * CanConfigure. Those controls are also watched: they reread the room's value through
 * RoomStateSync, display it, and enable or disable themselves by CanConfigure, so the page keeps
 * tracking shared values after it is built.
 */
using System;
using BepInEx.Configuration;
using RoomTools.Features.Items;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Vehicles;

internal static class VehicleSettingsPages
{
    internal static ScrollView Vehicles(UiText text, VehicleRules rules,
                                        VehicleCargoRules cargoRules, BatteryRules battery)
    {
        var page = ListControls.MakeScrollView(true);
        SectionCard driving = new(text["itemVehicleDriving"]);
        // A flex shrink of zero keeps each card at its natural height, so the page scrolls instead
        // of squeezing the cards.
        driving.style.flexShrink = 0;
        page.Add(driving);
        AddOption(driving.Body, text["itemVehicleUnlimitedBattery"], battery.Vehicles,
                  () => battery.CanConfigure);
        AddOption(driving.Body, text["vehicleLift"], rules.DrivingLift,
                  () => rules.CanConfigure);
        AddHint(driving.Body, text["vehicleLiftHint"]);
        AddOption(driving.Body, text["itemVehicleAutoRight"], rules.AutoRight,
                  () => rules.CanConfigure);
        AddHint(driving.Body, text["itemVehicleAutoRightHint"]);
        // The slider runs from -100 to 200 and shows, for example, 50 as "50 cm". It is not
        // watched, so it keeps the value it was built with.
        SliderFields.AddSliderRow(driving.Body, text["itemVehicleCameraHeight"],
                                  rules.CameraHeight.Value, -100, 200,
                                  value => $"{value} cm",
                                  value => rules.CameraHeight.Value = value);
        AddHint(driving.Body, text["itemVehicleCameraHeightHint"]);

        SectionCard cargo = new(text["itemCargo"]);
        cargo.style.flexShrink = 0;
        page.Add(cargo);
        // The range runs from 1 to 30, and the Multiplier readout shows 5 as "×5".
        var (range, rangeValue) = SliderFields.AddSliderRow(
            cargo.Body, text["itemCargoRange"], cargoRules.CargoRangeMultiplier.Value,
            1, 30, Multiplier,
            multiplier =>
            {
                if (cargoRules.CanConfigure)
                    cargoRules.CargoRangeMultiplier.Value = multiplier;
            });
        // The readout shows the room's value from RoomStateSync rather than the local entry, so a
        // player who may not configure still sees the shared setting.
        Watch(range, () =>
        {
            SliderFields.SetSliderReadout(range, rangeValue,
                RoomStateSync.Read(cargoRules.CargoRangeMultiplier), Multiplier);
            UiStyle.SetControlEnabled(range, cargoRules.CanConfigure);
        });
        AddHint(cargo.Body, text["itemCargoRangeHint"]);
        // The switch is inverted, so a stored UseOriginalCargoValueLimit of true shows as
        // "unlimited" switched off.
        AddOption(cargo.Body, text["itemCargoValueUnlimited"],
                  cargoRules.UseOriginalCargoValueLimit, () => cargoRules.CanConfigure,
                  inverted: true);
        AddHint(cargo.Body, text["itemCargoValueHint"]);
        AddOption(cargo.Body, text["itemCargoOversize"], cargoRules.LimitSize,
                  () => cargoRules.CanConfigure, inverted: true);
        AddHint(cargo.Body, text["itemCargoSizeHint"]);
        AddOption(cargo.Body, text["itemCargoAbsorbHeld"], cargoRules.AbsorbHeldItems,
                  () => cargoRules.CanConfigure);
        AddHint(cargo.Body, text["itemCargoAbsorbHeldHint"]);
        AddOption(cargo.Body, text["itemCargoAbsorbCart"], cargoRules.AbsorbCartItems,
                  () => cargoRules.CanConfigure);
        AddHint(cargo.Body, text["itemCargoAbsorbCartHint"]);

        SectionCard hover = new(text["itemVehicleHover"]);
        hover.style.flexShrink = 0;
        page.Add(hover);
        // Both hover switches go into one action row so they sit side by side, and the hint goes
        // into Body below that row.
        VisualElement hoverRow = UiStyle.MakeActionRow();
        hoverRow.style.flexShrink = 0;
        hover.AddContent(hoverRow);
        AddOption(hoverRow, text["itemHandCarts"], rules.HoverCarts, () => rules.CanConfigure);
        AddOption(hoverRow, text["itemDriveableVehicles"], rules.HoverVehicles,
                  () => rules.CanConfigure);
        AddHint(hover.Body, text["itemVehicleHoverHint"]);
        return page;
    }

    private static void AddHint(VisualElement parent, string message)
    {
        Label hint = UiStyle.MakeLabel(message, 11, UiStyle.Muted);
        hint.style.flexShrink = 0;
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.marginBottom = 5;
        parent.Add(hint);
    }

    /// <summary>
    /// The switch shows the stored value XOR inverted and stores the clicked value XOR inverted.
    /// With inverted true and a stored true, the switch shows off, and switching it on stores
    /// false.
    /// </summary>
    private static Toggle AddOption(VisualElement parent, string caption,
                                    ConfigEntry<bool> setting, Func<bool> canConfigure,
                                    bool inverted = false)
    {
        Toggle switchControl = ToggleFields.AddCompactSwitch(
            parent, caption, setting.Value ^ inverted,
            enabled =>
            {
                if (canConfigure())
                    setting.Value = enabled ^ inverted;
            });
        Watch(switchControl, () =>
        {
            bool? value = RoomStateSync.Read(setting);
            // A null read is passed on as null rather than being flipped.
            ToggleFields.SetSwitchValue(switchControl, value is { } hit
                ? hit ^ inverted : (bool?)null);
            UiStyle.SetControlEnabled(switchControl, canConfigure());
        });
        return switchControl;
    }

    /// <summary>
    /// The refresh runs each time the element attaches to a panel and then every 500 ms on the
    /// element's own scheduler.
    /// </summary>
    private static void Watch(VisualElement element, Action refresh)
    {
        element.RegisterCallback<AttachToPanelEvent>(_ => refresh());
        element.schedule.Execute(refresh).Every(500);
    }

    /// <summary>
    /// Prefixes the amount with a multiplication sign, so 3 becomes "×3".
    /// </summary>
    internal static string Multiplier(int amount) => $"×{amount}";
}
