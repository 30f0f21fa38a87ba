/*
 * Builds two UI Toolkit settings pages out of cards that hold switches, sliders and small muted
 * hints: one for vehicle and cargo rules, one for cart cargo scaling. Each control writes its
 * BepInEx ConfigEntry only when its permission check passes. Watch re-reads the value through
 * RoomStateSync.Read when the control attaches and every 500 ms after that, so the display follows
 * the synced state and is greyed out whenever configuration is not allowed. In the cart page,
 * local functions share page, text and scaling, and sliders there depend on both the master shrink
 * switch and their own category switch.
 */
using System;
using BepInEx.Configuration;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.Features.Items;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
namespace RoomTools.Features.Vehicles {
    internal static class VehicleSettingsPages {
        /// <summary>
        /// Cards are appended in creation order, so battery and lift come first, then cargo, then
        /// hover. flexShrink 0 keeps a card from collapsing inside the scroll view.
        /// </summary>
        internal static ScrollView Vehicles(UiText text, VehicleRules rules, VehicleCargoRules cargoRules, BatteryRules battery) {
            var page = ListControls.MakeScrollView(true);
            var behavior = UiStyle.MakeCard();
            behavior.style.flexShrink = 0;
            page.Add(behavior);
            AddOption(behavior, text["itemVehicleUnlimitedBattery"], battery.Vehicles, () => battery.CanConfigure, inverted: false);
            AddOption(behavior, text["vehicleLift"], rules.DrivingLift, () => rules.CanConfigure); AddHint(behavior, text["vehicleLiftHint"]);
            var range = UiStyle.MakeCard();
            range.style.flexShrink = 0;
            page.Add(range);
            range.Add(UiStyle.MakeHeading(text["itemCargo"], 15));
            // Slider spans 1 to 30 with a readout such as "×12". A refused write leaves the config
            // unchanged, and the next Watch refresh moves the slider back to the synced value.
            var (rangeSlider, rangeValue) = SliderFields.AddSliderRow(range, text["itemCargoRange"], cargoRules.CargoRangeMultiplier.Value, 1, 30,
                value => $"×{value}", m => { if (cargoRules.CanConfigure) cargoRules.CargoRangeMultiplier.Value = m; }, true);
            Watch(rangeSlider, () => { SliderFields.SetSliderReadout(rangeSlider, rangeValue, RoomStateSync.Read(cargoRules.CargoRangeMultiplier), value => $"×{value}"); UiStyle.SetControlEnabled(rangeSlider, cargoRules.CanConfigure); });
            AddHint(range, text["itemCargoRangeHint"]);
            // Inverted means the switch shows on while UseOriginalCargoValueLimit is false, and
            // turning the switch on stores false.
            AddOption(range, text["itemCargoValueUnlimited"], cargoRules.UseOriginalCargoValueLimit, () => cargoRules.CanConfigure, inverted: true);
            AddHint(range, text["itemCargoValueHint"]);
            AddOption(range, text["itemCargoOversize"], cargoRules.LimitSize, () => cargoRules.CanConfigure, inverted: true);
            AddHint(range, text["itemCargoSizeHint"]);
            AddOption(range, text["itemCargoAbsorbHeld"], cargoRules.AbsorbHeldItems, () => cargoRules.CanConfigure);
            AddHint(range, text["itemCargoAbsorbHeldHint"]);
            AddOption(range, text["itemCargoAbsorbCart"], cargoRules.AbsorbCartItems, () => cargoRules.CanConfigure);
            AddHint(range, text["itemCargoAbsorbCartHint"]);
            var hover = UiStyle.MakeCard();
            hover.style.flexShrink = 0;
            page.Add(hover);
            hover.Add(UiStyle.MakeHeading(text["itemVehicleHover"], 15));
            // Both hover switches sit in one action row, while the hint goes on the card itself so
            // it appears below that row.
            VisualElement hoverGroup = UiStyle.MakeActionRow();
            hoverGroup.style.flexShrink = 0;
            hover.Add(hoverGroup);
            AddOption(hoverGroup, text["itemHandCarts"], rules.HoverCarts, () => rules.CanConfigure);
            AddOption(hoverGroup, text["itemDriveableVehicles"], rules.HoverVehicles, () => rules.CanConfigure); AddHint(hover, text["itemVehicleHoverHint"]);
            return page;
        }
        internal static ScrollView Cart(UiText text, CartCargoScaling scaling) {
            var page = ListControls.MakeScrollView(true);
            VisualElement root = NewCard();
            var score = UiStyle.MakeActionRow(); root.Add(score);
            // shrink is kept because PercentSlider registers a refresh on its changes, which
            // updates every dependent slider as soon as the master switch flips.
            Toggle shrink = CategoryToggle(score, text["itemCartShrinkCargo"], scaling.Enabled, () => scaling.Available);
            CategoryToggle(score, text["itemCartCrushEnemies"], scaling.CrushEnemies, () => CartCargoScaling.CanCrush);
            var hint = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted); hint.style.whiteSpace = WhiteSpace.Normal; root.Add(hint);
            // The hint key is chosen anew on each refresh, so the text changes if
            // scaling.Available changes while the page is open.
            Watch(hint, () => hint.text = text[scaling.Available ? "itemCartShrinkCargoHint" : "itemCartShrinkCargoRequiresScalerCore"]);
            VisualElement teammate = NewCard();
            // Item2 of Teammates is the on/off setting and Item3 the shrink percent, which is used
            // below.
            Toggle playerToggle = CategoryToggle(teammate, text["itemCartPlayerScaling"], scaling.Teammates.Item2, () => CartEnabled());
            void SliderRow(string caption, ConfigEntry<int> setting, int minimum, int maximum, bool seconds = false) {
                var row = UiStyle.MakeControlRow(teammate, text[caption], false);
                PercentSlider(row, setting, minimum, maximum, () => CartEnabled() && scaling.Teammates.Item2.Value, playerToggle,
                              seconds, text[caption]);
            }
            // Ranges are 10–95 for shrink, 105–200 for growth and 1–10 for crouch, the last shown
            // in seconds instead of percent.
            SliderRow("itemCartPlayerShrink", scaling.Teammates.Item3, 10, 95);
            SliderRow("itemCartPlayerGrow", scaling.TeammateGrowthPercent, 105, 200);
            SliderRow("itemCartPlayerCrouch", scaling.TeammateCrouchSeconds, 1, 10, seconds: true);
            CategoryToggle(teammate, text["itemCartRestoreOnDamage"], scaling.TeammateRestoreOnDamage, () => CartEnabled() && scaling.Teammates.Item2.Value);
            AddHint(teammate, text["itemCartTeammateHint"]);
            VisualElement valuables = NewCard(); valuables.Add(UiStyle.MakeHeading(text["sceneItemsValuables"], 15));
            Sizes(valuables, scaling.ValuableSizes);
            VisualElement special = NewCard(); special.Add(UiStyle.MakeHeading(text["itemCartSpecialCargo"], 15));
            Sizes(special, scaling.SpecialCargo);
            return page;
            // NewCard appends to page at call time, so the card order follows the order of these
            // calls.
            VisualElement NewCard() { VisualElement card = UiStyle.MakeCard(); card.style.flexShrink = 0; page.Add(card); return card; }
            // Only index 0 gets first = true, which is passed to MakeControlRow.
            void Sizes(VisualElement card, (string, ConfigEntry<bool>, ConfigEntry<int>)[] rules) { for (var i = 0; i < rules.Length; i++) SizeRow(card, rules[i], i == 0); }
            void SizeRow(VisualElement card, (string, ConfigEntry<bool>, ConfigEntry<int>) rule, bool first) {
                // The row is created with an empty caption and its first child removed, leaving
                // the category switch to name the row.
                VisualElement row = UiStyle.MakeControlRow(card, string.Empty, first); row[0].RemoveFromHierarchy();
                Toggle enabled = CategoryToggle(row, text[rule.Item1], rule.Item2, () => CartEnabled());
                PercentSlider(row, rule.Item3, 10, 95, () => CartEnabled() && rule.Item2.Value, enabled);
            }
            void PercentSlider(VisualElement row, ConfigEntry<int> setting, int minimum, int maximum, Func<bool> available,
                               Toggle category, bool seconds = false, string tooltip = null) {
                (SliderInt slider, Label value) = SliderFields.AddSliderWithReadout(row, setting.Value, minimum, maximum, amount => seconds ? text.Format("labelsSeconds", amount) : $"{amount}%",
                    amount => { if (CartCargoScaling.CanConfigure && available()) setting.Value = amount; }, 168);
                slider.tooltip = tooltip ?? text["itemCartScalePercent"];
                value.style.minWidth = 48; value.style.unityTextAlign = TextAnchor.MiddleRight;
                // Refresh runs on master switch changes, on category switch changes and on the
                // Watch timer, so enabled state and value stay current from every direction.
                shrink.RegisterValueChangedCallback(x => Refresh()); category.RegisterValueChangedCallback(x => Refresh()); Watch(slider, Refresh);
                void Refresh() { SliderFields.SetSliderReadout(slider, value, RoomStateSync.Read(setting), amount => seconds ? text.Format("labelsSeconds", amount) : $"{amount}%"); UiStyle.SetControlEnabled(slider, CartCargoScaling.CanConfigure && available()); }
            }
            // Cart sliders count as enabled only when scaling is available and its Enabled setting
            // is true.
            bool CartEnabled() => scaling.Available && scaling.Enabled.Value;
        }
        private static void AddHint(VisualElement parent, string message) { Label hint = UiStyle.MakeLabel(message, 11, UiStyle.Muted); hint.style.flexShrink = 0; hint.style.whiteSpace = WhiteSpace.Normal; hint.style.marginBottom = 5; parent.Add(hint); }
        private static Toggle AddOption(VisualElement parent, string caption, ConfigEntry<bool> setting, Func<bool> canConfigure,
                                        bool inverted = false) {
            // The shown state is setting.Value XOR inverted, and the same XOR is applied when
            // writing. With inverted true, a stored false shows as on, and switching it off stores
            // true.
            Toggle toggle = ToggleFields.AddCompactSwitch(parent, caption, setting.Value != inverted, enabled => { if (canConfigure()) setting.Value = enabled != inverted; });
            // A non-bool result from RoomStateSync.Read is passed on as null rather than a switch
            // state.
            Watch(toggle, () => { ToggleFields.SetSwitchValue(toggle, RoomStateSync.Read(setting) is bool value ? (bool?)(value != inverted) : null); UiStyle.SetControlEnabled(toggle, canConfigure()); });
            return toggle;
        }
        /// <summary>
        /// Runs refresh once when the element attaches to a panel, then every 500 ms through the
        /// element's scheduler.
        /// </summary>
        private static void Watch(VisualElement element, Action refresh) {
            element.RegisterCallback<AttachToPanelEvent>(_ => refresh(), TrickleDown.NoTrickleDown);
            element.schedule.Execute(refresh).Every(500);
        }
        /// <summary>
        /// For example, 3 becomes "×3".
        /// </summary>
        internal static string CartAmount(int amount) => $"×{amount}";
        /// <summary>
        /// Adds the global CartCargoScaling.CanConfigure gate in front of the caller's own
        /// availability check.
        /// </summary>
        internal static Toggle CategoryToggle(VisualElement parent, string caption, ConfigEntry<bool> setting,
                                              Func<bool> available) => AddOption(parent, caption, setting,
                                                  () => CartCargoScaling.CanConfigure && available());
    }
}
