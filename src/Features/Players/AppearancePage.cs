/*
 * Builds the camera settings page with two cards: a third-person view with toggle, shortcut field
 * and distance slider, and a detached out-of-body view with toggle, shortcut and help text. Each
 * control writes to its camera's settings only while that camera reports itself available. Each
 * time the page attaches to a panel it re-reads the stored values, so the controls match settings
 * changed while it was hidden.
 */
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class AppearancePage : VisualElement
{
  internal AppearancePage(UiText text, ThirdPersonCamera view, OutOfBodyCamera outOfBody, ShortcutCapture shortcutCapture)
  {
    style.flexGrow = 1;
    style.minHeight = 0;
    ScrollView page = ListControls.MakeScrollView(true);
    Add(page);
    SectionCard viewCard = new(text["appearanceView"]);
    viewCard.style.flexShrink = 0;
    page.Add(viewCard);
    Toggle toggle = null!;
    ShortcutToggleRow viewRow = new(
      text["thirdPerson"],
      view.Enabled.Value,
      value =>
      {
        // The Available check is repeated inside the handler, not left only to the disabled row.
        if (view.Available) view.SetEnabled(value);
      },
      text["settingsShortcuts"],
      shortcutCapture.CreateFixedField(text["thirdPersonShortcut"], view.Shortcut));
    viewCard.AddContent(viewRow);
    toggle = viewRow.Toggle;
    _ = viewRow.ShortcutField;
    toggle.tooltip = text["thirdPersonHelp"];
    SliderInt slider = null!;
    // The readout divides the stored integer by ten and shows one decimal, so a stored 25 appears
    // as 2.5 in the thirdPersonMeters text.
    Label readout = null!;
    (slider, readout) = SliderFields.AddSliderRow(
      viewCard.Body,
      text["thirdPersonDistance"],
      view.Distance.Value,
      10,
      45,
      value => text.Format("thirdPersonMeters", (value * 0.1f).ToString("0.0")),
      value =>
      {
        if (view.Available) view.Distance.Value = value;
      });
    // Availability is read once, while the page is built, and nothing shown here re-evaluates it
    // afterwards.
    viewRow.SetControlsEnabled(view.Available);
    slider.SetControlEnabled(view.Available);
    RegisterCallback<AttachToPanelEvent>(_ =>
    {
      ToggleFields.SetSwitchValue(toggle, view.Enabled.Value);
      SliderFields.SetSliderReadout(slider, readout, view.Distance.Value,
        value => text.Format("thirdPersonMeters", (value * 0.1f).ToString("0.0")));
    });

    SectionCard outOfBodyCard = new(text["outOfBody"]);
    outOfBodyCard.style.flexShrink = 0;
    page.Add(outOfBodyCard);
    ShortcutToggleRow outOfBodyRow = new(
      text["outOfBodyEnable"],
      outOfBody.Enabled.Value,
      value =>
      {
        if (outOfBody.Available) outOfBody.Enabled.Value = value;
      },
      text["settingsShortcuts"],
      shortcutCapture.CreateFixedField(text["outOfBodyShortcut"], outOfBody.Shortcut));
    outOfBodyCard.AddContent(outOfBodyRow);
    Toggle outOfBodyToggle = outOfBodyRow.Toggle;
    _ = outOfBodyRow.ShortcutField;
    outOfBodyToggle.tooltip = text["outOfBodyHelp"];
    Label outOfBodyHelp = UiStyle.MakeLabel(text["outOfBodyHelp"], 11, UiStyle.Muted);
    outOfBodyHelp.style.whiteSpace = WhiteSpace.Normal;
    outOfBodyCard.AddContent(outOfBodyHelp);
    outOfBodyRow.SetControlsEnabled(outOfBody.Available);
    RegisterCallback<AttachToPanelEvent>(_ =>
      ToggleFields.SetSwitchValue(outOfBodyToggle, outOfBody.Enabled.Value));
  }
}
