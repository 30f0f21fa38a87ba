/*
 * Builds the overlay's settings page as one card inside a scroll view. Each control starts from
 * its setting's current value and writes straight back to that config entry on change, with no
 * separate apply step; the overlay picks up the change on its next refresh. The player sub-toggles
 * and the notice-duration slider are greyed out while their parent switch is off, both when the
 * page is built and whenever that switch changes.
 */
using System.Collections.Generic;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

/// <summary>
/// Match status behaviour page: where the match status overlay appears and which
/// details it carries.
/// </summary>
internal sealed class MatchStatusPage : VisualElement
{
    internal MatchStatusPage(UiText text, MatchStatusSettings settings)
    {
        style.flexGrow = 1f;
        // A zero minimum height lets this flex child shrink to the available space, so the scroll
        // view scrolls instead of overflowing.
        style.minHeight = 0f;

        var scroll = ListControls.MakeScrollView(true);
        Add(scroll);

        var card = new SectionCard(text["matchStatusTab"], null);
        // Keeps the card at full height inside the scroll content rather than letting it be
        // squeezed.
        card.style.flexShrink = 0f;
        scroll.Add(card);
        var body = card.Body;

        ToggleFields.AddCompactSwitch(body, text["matchStatusEnable"], settings.Enabled.Value,
            value => settings.Enabled.Value = value);
        {
            var row = UiStyle.MakeControlRow(body, text["matchStatusPosition"], false);
            var corners = new List<string> { text["matchStatusBottomLeft"], text["matchStatusBottomRight"] };
            // Index 0 means BottomLeft and index 1 means BottomRight, matching the order of the
            // list above; any stored corner other than BottomRight selects index 0.
            var field = DropdownFields.MakeDropdown(corners,
                settings.Corner.Value == MatchStatusCorner.BottomRight ? 1 : 0, 160);
            // Reads the selected index rather than the event's value, which is the localized label
            // text.
            field.RegisterValueChangedCallback(_ => settings.Corner.Value =
                field.index == 1 ? MatchStatusCorner.BottomRight : MatchStatusCorner.BottomLeft);
            row.Add(field);
        }

        ToggleFields.AddCompactSwitch(body, text["matchStatusRoom"], settings.Room.Value,
            value => settings.Room.Value = value);

        {
            var actions = UiStyle.MakeActionRow();
            actions.style.flexWrap = Wrap.Wrap;
            body.Add(actions);
            var players = ToggleFields.AddCompactSwitch(actions, text["matchStatusPlayersToggle"],
                settings.Players.Value, value => settings.Players.Value = value);
            var playerHealth = ToggleFields.AddCompactSwitch(actions, text["matchStatusPlayerHealthToggle"],
                settings.PlayerHealth.Value, value => settings.PlayerHealth.Value = value);
            var playerDistance = ToggleFields.AddCompactSwitch(actions, text["matchStatusPlayerDistanceToggle"],
                settings.PlayerDistance.Value, value => settings.PlayerDistance.Value = value);
            // Sets the initial enabled state from the saved Players value; the callback below
            // keeps it in step afterwards. Disabled switches keep their saved values.
            UiStyle.SetControlEnabled(playerHealth, settings.Players.Value);
            UiStyle.SetControlEnabled(playerDistance, settings.Players.Value);
            players.RegisterValueChangedCallback(evt =>
            {
                UiStyle.SetControlEnabled(playerHealth, evt.newValue);
                UiStyle.SetControlEnabled(playerDistance, evt.newValue);
            });
        }

        {
            var actions = UiStyle.MakeActionRow();
            actions.style.flexWrap = Wrap.Wrap;
            body.Add(actions);
            var notices = ToggleFields.AddCompactSwitch(actions, text["matchStatusNotices"],
                settings.Notices.Value, value => settings.Notices.Value = value);
            var unit = UiStyle.MakeLabel(text["matchStatusNoticeSeconds"], 12, UiStyle.Muted);
            unit.style.marginLeft = 8f;
            unit.style.marginRight = 6f;
            actions.Add(unit);
            // The 1–30 range matches the config entry's accepted range, and the readout renders 10
            // as "10s". The second returned element is unused here.
            var (seconds, _) = SliderFields.AddSliderWithReadout(actions, settings.NoticeSeconds.Value,
                1, 30, value => string.Format("{0}s", value),
                value => settings.NoticeSeconds.Value = value, 170);
            // The duration slider is only editable while notices are on.
            UiStyle.SetControlEnabled(seconds, settings.Notices.Value);
            notices.RegisterValueChangedCallback(evt => UiStyle.SetControlEnabled(seconds, evt.newValue));
        }
    }
}
