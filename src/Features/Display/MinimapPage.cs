/*
 * Builds the minimap settings page: a scroll view holding one section card with an enable switch,
 * four sliders and a reset-position button. Each control writes straight into its config entry,
 * and the slider ranges match the clamps in Minimap and the config ranges. A local refresh copies
 * the stored values back into the sliders and their labels whenever the body is attached to a
 * panel, so edits made while the page was hidden show up.
 */
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using UnityEngine.UIElements;

namespace RoomTools.Features.Display;

internal sealed class MinimapPage : VisualElement
{
    internal MinimapPage(UiText text, MinimapSettings settings)
    {
        // Filling the parent while being allowed to shrink below its content height lets the
        // scroll view scroll instead of overflowing.
        style.flexGrow = 1f;
        style.minHeight = 0f;
        ScrollView scroll = ListControls.MakeScrollView();
        Add(scroll);
        SectionCard section = new(text["minimapPage"]);
        // Keeps the card at full height inside the scroll view.
        section.style.flexShrink = 0f;
        scroll.Add(section);
        VisualElement body = section.Body;
        ToggleFields.AddCompactSwitch(body, text["minimapEnable"], settings.Enabled.Value, value => settings.Enabled.Value = value);
        var sizeRow = SliderFields.AddSliderRow(body, text["minimapSize"], settings.Size.Value, 160, 600,
            value => string.Format("{0} px", value), value => settings.Size.Value = value, false);
        var positionXRow = SliderFields.AddSliderRow(body, text["minimapPositionX"], settings.PositionX.Value, 0, 95,
            value => string.Format("{0}%", value), value => settings.PositionX.Value = value, false);
        var positionYRow = SliderFields.AddSliderRow(body, text["minimapPositionY"], settings.PositionY.Value, 0, 95,
            value => string.Format("{0}%", value), value => settings.PositionY.Value = value, false);
        var opacityRow = SliderFields.AddSliderRow(body, text["minimapOpacity"], settings.Opacity.Value, 25, 100,
            value => string.Format("{0}%", value), value => settings.Opacity.Value = value, false);
        // Each row is a tuple of the slider and the label that shows its formatted value.
        SliderInt size = sizeRow.Item1;
        var sizeValue = sizeRow.Item2;
        SliderInt positionX = positionXRow.Item1;
        var positionXValue = positionXRow.Item2;
        SliderInt positionY = positionYRow.Item1;
        var positionYValue = positionYRow.Item2;
        SliderInt opacity = opacityRow.Item1;
        var opacityValue = opacityRow.Item2;
        void refresh()
        {
            // SetValueWithoutNotify fires no change callback, so re-syncing never writes back into
            // the config.
            size.SetValueWithoutNotify(settings.Size.Value);
            sizeValue.text = string.Format("{0} px", settings.Size.Value);
            positionX.SetValueWithoutNotify(settings.PositionX.Value);
            positionXValue.text = string.Format("{0}%", settings.PositionX.Value);
            positionY.SetValueWithoutNotify(settings.PositionY.Value);
            positionYValue.text = string.Format("{0}%", settings.PositionY.Value);
            opacity.SetValueWithoutNotify(settings.Opacity.Value);
            opacityValue.text = string.Format("{0}%", settings.Opacity.Value);
        }
        var reset = Buttons.MakeButton(text["minimapResetPosition"], () =>
        {
            // These are the same values as the PositionX and PositionY defaults; size and opacity
            // are left alone.
            settings.PositionX.Value = 1;
            settings.PositionY.Value = 20;
            positionX.SetValueWithoutNotify(1);
            positionXValue.text = "1%";
            positionY.SetValueWithoutNotify(20);
            positionYValue.text = "20%";
        });
        reset.style.width = 112f;
        reset.style.flexGrow = 0f;
        reset.style.alignSelf = Align.FlexStart;
        reset.style.marginTop = 4f;
        body.Add(reset);
        body.RegisterCallback<AttachToPanelEvent>(_ => refresh());
    }
}
