/*
 * Builds a settings page for a carry feature exposed through CarryFriendSettings, with a local
 * enable switch, room rule sliders, a pose dropdown and a fixed list of shortcut keys. If the
 * settings can't be read, only a note explaining why is shown. Rule values are read through
 * RoomStateSync and are written back to config entries only when CanEditRules allows it. Refresh
 * re-reads everything at construction, on attach and every 500 ms, and disables the rule section
 * with a hint when editing isn't allowed.
 */
using BepInEx.Configuration;
using RoomTools.Localization;
using RoomTools.UI.Styling;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.Features;
using RoomTools.Game;
using System;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class TeammateCarryPage : VisualElement
{
    /// <summary>
    /// Converts a float in seconds or metres to clamped tenths, for example 2.34 becomes 23.4 and
    /// rounds to 23.
    /// </summary>
    private static int RoundTenths(float value, int minimum, int maximum) =>
        Mathf.RoundToInt(Mathf.Clamp(value * 10f, minimum, maximum));
    internal TeammateCarryPage(UiText text)
    {
        // Slider values are tenths, so 15 is shown as 1.5.
        string Seconds(int value) => Readout("carrySeconds", value / 10m);
        // The top of the capacity range, 20, is shown as unlimited rather than as a count.
        string Capacity(int value)
            => value == 20 ? text["carryUnlimited"] : text.Format("carryPeople", value);
        string Meters(int value) => Readout("carryMeters", value / 10m);
        // Maps pose enum names to localized text; any other name is shown unchanged.
        string Pose(string name) => name switch
        {
            "背上" => text["carryBack"],
            "头顶上" => text["carryHead"],
            "环绕飞行" => text["carryOrbit"],
            "垂直背起" => text["carryLine"],
            "火车队列" => text["carryTrain"],
            "身前怀抱" => text["carryFront"],
            _ => name
        };
        // "0.#" keeps at most one decimal and uses the current culture's decimal separator.
        string Readout(string key, decimal value)
            => text.Format(key, value.ToString("0.#", CultureInfo.CurrentCulture));
        Label Note(VisualElement section, string key)
        {
            var note = UiStyle.MakeLabel(text[key], 11, UiStyle.Muted);
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.marginTop = 4;
            section.Add(note);
            return note;
        }
        // Adds a slider that starts at the minimum while the room value is unknown and returns a
        // delegate that re-syncs its position and readout.
        Action Slider(VisualElement section, string key, int minimum, int maximum,
            Func<int?> read, Action<int> write, Func<int, string> format)
        {
            (var slider, var readout) = SliderFields.AddSliderRow(section, text[key], read() ?? minimum,
                minimum, maximum, format, value =>
                {
                    // Writes only when rules are editable and the value differs from the room's
                    // current one, so a slider set to the same value does not rewrite the config.
                    if (CarryFriendSettings.CanEditRules && value != read())
                        write(value);
                }, section.childCount == 1);
            return () => SliderFields.SetSliderReadout(slider, readout, read(), format);
        }
        // Letting the page grow and shrink to zero height allows the inner scroll view to take the
        // remaining space.
        style.flexGrow = 1;
        style.minHeight = 0;

        Add(UiStyle.MakePageTitle(text["carryTitle"]));
        var scroll = ListControls.MakeScrollView(true);
        Add(scroll);
        VisualElement Section(string key)
        {
            var section = UiStyle.MakeCard();
            section.style.flexShrink = 0;
            section.style.marginBottom = 12;
            section.Add(UiStyle.MakeHeading(text[key], 15));
            scroll.Add(section);
            return section;
        }

        // A null result means the settings are unavailable, and configUnavailable chooses which
        // explanation is shown.
        var carry = CarryFriendSettings.Read(out var configUnavailable);
        if (carry == null)
        {
            Note(Section("carryTitle"), configUnavailable ? "carryFriendConfigUnavailable" : "carryFriendMissing");
            return;
        }

        var local = Section("carryLocalSettings");
        // Read once here, so the restart hint keeps the state from when the page was built.
        var carryInitialized = CarryFriendSettings.IsInitialized;
        var toggle = ToggleFields.AddCompactSwitch(local, text["carryEnable"], carry.DisplayEnabled, carry.SetEnabled);
        var enableHint = Note(local, "carryEnableHint");

        var rules = Section("carryRules");
        // Hold is stored in seconds; the range 1 to 50 tenths covers 0.1 s to 5.0 s, and writes
        // divide by 10.
        var refreshHold = Slider(rules, "carryHold", 1, 50,
            () => RoomStateSync.Read(carry.Hold) is { } hold ? RoundTenths(hold, 1, 50) : null,
            value => carry.Hold.Value = value / 10f, Seconds);
        var refreshCapacity = Slider(rules, "carryCapacity", 1, 20,
            () => RoomStateSync.Read(carry.Capacity), value => carry.Capacity.Value = value, Capacity);
        var pose = carry.Pose;
        var poseNames = Enum.GetNames(pose.SettingType);
        // The dropdown starts at the first pose until Refresh shows the room's actual value.
        var posePicker = DropdownFields.MakeDropdown(poseNames.Select(Pose).ToList(), 0, 150);
        UiStyle.MakeControlRow(rules, text["carryPose"]).Add(posePicker);
        posePicker.RegisterValueChangedCallback(_ =>
        {
            // A negative index means nothing is selected, so no parse is attempted; otherwise the
            // chosen name is parsed back into the pose enum.
            if (CarryFriendSettings.CanEditRules && posePicker.index >= 0)
                pose.BoxedValue = Enum.Parse(pose.SettingType, poseNames[posePicker.index]);
        });
        // Height is in metres as tenths, from 0.1 m to 20.0 m.
        var refreshHeight = Slider(rules, "carryHeight", 1, 200,
            () => RoomStateSync.Read(carry.Height) is { } height ? RoundTenths(height, 1, 200) : null,
            value => carry.Height.Value = value / 10f, Meters);
        var ruleHint = Note(rules, "midRunHostOnly");

        var shortcuts = Section("settingsShortcuts");
        // The shortcut rows are fixed labels and are not bound to any setting.
        UiStyle.MakeControlRow(shortcuts, text["carrySingle"], true)
            .Add(UiStyle.MakeLabel("E", 12, UiStyle.Ink));
        UiStyle.MakeControlRow(shortcuts, text["carryGroup"])
            .Add(UiStyle.MakeLabel("X", 12, UiStyle.Ink));
        UiStyle.MakeControlRow(shortcuts, text["carryMount"])
            .Add(UiStyle.MakeLabel("R", 12, UiStyle.Ink));
        UiStyle.MakeControlRow(shortcuts, text["carryJump"])
            .Add(UiStyle.MakeLabel(text["carryJumpKey"], 12, UiStyle.Ink));
        Note(shortcuts, "carryFriendScope");
        void Refresh()
        {
            var editable = CarryFriendSettings.CanEditRules;
            ToggleFields.SetSwitchValue(toggle, carry.DisplayEnabled);
            UiStyle.SetControlEnabled(toggle, true);
            // Precedence: a pending change comes first, then a required restart, then the default
            // hint.
            enableHint.text = text[carry.HasPending ? "carryNextRound"
                : carry.DisplayEnabled && !carryInitialized ? "carryRestartRequired"
                : "carryEnableHint"];
            rules.SetEnabled(editable);

            var currentPose = RoomStateSync.Read(pose);
            // An unknown room pose shows a dash, and the hint below switches to the
            // pending-settings text.
            posePicker.SetValueWithoutNotify(currentPose == null ? "—" : Pose(currentPose.ToString()!));
            refreshHold();
            refreshCapacity();
            refreshHeight();
            // The hint is visible only while the rules cannot be edited.
            ruleHint.style.display = editable ? DisplayStyle.None : DisplayStyle.Flex;
            ruleHint.text = text[currentPose == null ? "roomSettingsPending" : "midRunHostOnly"];
        }

        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        // Polls every 500 ms so that room-synced values and permissions stay current while the
        // page is open.
        schedule.Execute(Refresh).Every(500);
        Refresh();
    }
}
