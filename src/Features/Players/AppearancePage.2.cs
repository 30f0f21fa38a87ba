/*
 * Builds a scrollable settings page with two cards, one for a third-person camera and one for an
 * out-of-body camera. Each card has an enable switch, a fixed shortcut field and help text, and
 * the third-person card also has a distance slider. The switch and slider write back to the
 * camera's setting values only when that camera reports Available. Otherwise the controls are
 * shown disabled with an explanatory label. Each card re-reads its setting values whenever the
 * page is attached to a panel, so the switches and the readout match changes made while the page
 * was detached.
 */
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.Runtime;
using RoomTools.Services.Persistence;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class AppearancePage : VisualElement
{
    internal AppearancePage(
        UiText text,
        ThirdPersonCamera view,
        OutOfBodyCamera outOfBody,
        ShortcutCapture shortcutCapture)
    {
        // A grow of 1 with a zero minimum height lets the page fill its parent. It also lets the
        // scroll view shrink below its content height, so the content scrolls instead of
        // overflowing.
        style.flexGrow = 1f;
        style.minHeight = 0f;
        Add(UiStyle.MakePageTitle(text["appearancePage"]));
        ScrollView page = ListControls.MakeScrollView(true);
        Add(page);

        VisualElement viewCard = UiStyle.MakeCard();
        // With no shrink, the card keeps its content height inside the scroll view instead of
        // being squashed to fit.
        viewCard.style.flexShrink = 0f;
        page.Add(viewCard);
        viewCard.Add(UiStyle.MakeHeading(text["appearanceView"]));
        VisualElement controls = UiStyle.MakeActionRow();
        controls.style.justifyContent = Justify.SpaceBetween;
        controls.style.minHeight = 36f;
        viewCard.Add(controls);
        Toggle toggle = ToggleFields.AddCompactSwitch(controls, text["thirdPerson"], view.Enabled.Value, enabled =>
        {
            // The Available check leaves the setting unchanged even if the switch raises a change
            // while the camera is unavailable.
            if (view.Available) view.Enabled.Value = enabled;
        });
        toggle.tooltip = text[view.Available ? "thirdPersonHelp" : "thirdPersonUnavailable"];
        VisualElement shortcutGroup = UiStyle.MakeActionRow();
        // No wrapping keeps the label and shortcut field on one line, and the 100% maximum width
        // stops the group from overflowing the row.
        shortcutGroup.style.flexWrap = Wrap.NoWrap;
        shortcutGroup.style.maxWidth = Length.Percent(100f);
        Label shortcutLabel = UiStyle.MakeLabel(text["settingsShortcuts"], 12, UiStyle.Ink);
        shortcutLabel.style.marginRight = 8f;
        shortcutGroup.Add(shortcutLabel);
        VisualElement shortcut = shortcutCapture.CreateFixedField(text["thirdPersonShortcut"], view.Shortcut, false);
        shortcutGroup.Add(shortcut);
        controls.Add(shortcutGroup);
        (SliderInt slider, Label readout) = SliderFields.AddSliderRow(
            viewCard, text["thirdPersonDistance"], view.Distance.Value, 10, 45,
            value => text.Format("thirdPersonMeters", (value * .1f).ToString("0.0")),
            value => { if (view.Available) view.Distance.Value = value; });
        // The distance slider above stores whole steps from 10 to 45 and shows them scaled by 0.1.
        // A stored 25, for example, reads "2.5" through the thirdPersonMeters text.
        if (!view.Available)
        {
            Label unavailable = UiStyle.MakeLabel(text["thirdPersonUnavailable"], 11, UiStyle.Muted);
            unavailable.style.whiteSpace = WhiteSpace.Normal;
            viewCard.Add(unavailable);
        }
        // Availability is read once here, so the disabled state and the unavailable label stay
        // fixed until the page is rebuilt.
        UiStyle.SetControlEnabled(toggle, view.Available);
        UiStyle.SetControlEnabled(slider, view.Available);
        UiStyle.SetControlEnabled(shortcut, view.Available);
        // Re-syncing on attach picks up values changed by shortcuts or other pages. The formatter
        // passed here must match the one given to AddSliderRow, or the readout would change
        // format.
        RegisterCallback<AttachToPanelEvent>(_ =>
        {
            ToggleFields.SetSwitchValue(toggle, view.Enabled.Value);
            SliderFields.SetSliderReadout(
                slider, readout, view.Distance.Value,
                value => text.Format("thirdPersonMeters", (value * .1f).ToString("0.0")));
        });

        VisualElement outOfBodyCard = UiStyle.MakeCard();
        outOfBodyCard.style.flexShrink = 0f;
        page.Add(outOfBodyCard);
        outOfBodyCard.Add(UiStyle.MakeHeading(text["outOfBody"]));
        VisualElement outOfBodyControls = UiStyle.MakeActionRow();
        outOfBodyControls.style.justifyContent = Justify.SpaceBetween;
        outOfBodyControls.style.minHeight = 36f;
        outOfBodyCard.Add(outOfBodyControls);
        Toggle outOfBodyToggle = ToggleFields.AddCompactSwitch(outOfBodyControls,
            text["outOfBodyEnable"], outOfBody.Enabled.Value, enabled =>
            {
                if (outOfBody.Available) outOfBody.Enabled.Value = enabled;
            });
        outOfBodyToggle.tooltip = text[outOfBody.Available ? "outOfBodyHelp" : "outOfBodyUnavailable"];
        VisualElement outOfBodyGroup = UiStyle.MakeActionRow();
        outOfBodyGroup.style.flexWrap = Wrap.NoWrap;
        outOfBodyGroup.style.maxWidth = Length.Percent(100f);
        Label outOfBodyLabel = UiStyle.MakeLabel(text["settingsShortcuts"], 12, UiStyle.Ink);
        outOfBodyLabel.style.marginRight = 8f;
        outOfBodyGroup.Add(outOfBodyLabel);
        VisualElement outOfBodyShortcut = shortcutCapture.CreateFixedField(
            text["outOfBodyShortcut"],
            outOfBody.Shortcut, false);
        outOfBodyGroup.Add(outOfBodyShortcut);
        outOfBodyControls.Add(outOfBodyGroup);
        // Unlike the third-person card, this card always shows its help as a visible label, not
        // only as a tooltip.
        Label outOfBodyHelp = UiStyle.MakeLabel(text["outOfBodyHelp"], 11, UiStyle.Muted);
        outOfBodyHelp.style.whiteSpace = WhiteSpace.Normal;
        outOfBodyCard.Add(outOfBodyHelp);
        if (!outOfBody.Available)
        {
            Label unavailable = UiStyle.MakeLabel(text["outOfBodyUnavailable"], 11, UiStyle.Muted);
            unavailable.style.whiteSpace = WhiteSpace.Normal;
            outOfBodyCard.Add(unavailable);
        }
        UiStyle.SetControlEnabled(outOfBodyToggle, outOfBody.Available);
        UiStyle.SetControlEnabled(outOfBodyShortcut, outOfBody.Available);
        // Only the switch is re-synced on attach, because this card has no slider.
        RegisterCallback<AttachToPanelEvent>(_ => ToggleFields.SetSwitchValue(
            outOfBodyToggle, outOfBody.Enabled.Value));
    }
}
