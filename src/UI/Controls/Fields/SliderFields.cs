/*
 * Builds integer sliders for the settings panel and tracks which of them the user is pressing, so
 * code that pushes model values in can leave a slider alone mid-drag. MakeNumberControl creates
 * and styles the slider, registers the pointer handlers that add it to and remove it from the
 * shared set, and wires the optional commit callback. AddSliderWithReadout wraps that slider in a
 * fixed-width row with a formatted label, and AddSliderRow places the row under a caption.
 * SetSliderValue and SetSliderReadout are the paths for outside data, and both check the set
 * before writing.
 */
using System;
using System.Collections.Generic;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls.Fields;

/// <summary>
///     Slider factories with live readouts and drag tracking.
/// </summary>
internal static class SliderFields
{
    /// <summary>
    /// Shared by every slider built here. An entry is added on pointer down and removed on pointer
    /// up, on capture loss, or on detaching from the panel, so a slider removed mid-drag does not
    /// stay marked.
    /// </summary>
    private static readonly HashSet<SliderInt> Dragging = new();

    /// <summary>
    ///     Whether pointer capture is currently held by the slider (dragger or drag container), so
    ///     a broadcast echo must not overwrite the in-flight value mid-drag.
    /// </summary>
    internal static bool IsDragging(SliderInt slider) => Dragging.Contains(slider);

    /// <summary>
    ///     Overwrites a slider's shown value unless the user is currently dragging it — the standard
    ///     guard against a broadcast echo or filter-driven refresh snapping the writer back under
    ///     their pointer.
    /// </summary>
    internal static void SetSliderValue(this SliderInt slider, int value)
    {
        // Writes without raising a change event, so outside updates never reach the change
        // handlers.
        if (!IsDragging(slider)) slider.SetValueWithoutNotify(value);
    }

    /// <summary>Adds a labeled slider with a live numeric readout; returns the slider and its readout label.</summary>
    internal static (SliderInt Slider, Label Readout) AddSliderRow(this VisualElement parent, string caption,
        int initialValue, int minimum, int maximum, Func<int, string> format, Action<int> changed, bool first = false)
    {
        // The row is fixed at 224 pixels wide, and the readout is then right-aligned, replacing
        // the left alignment set by AddSliderWithReadout.
        var result = AddSliderWithReadout(UiStyle.MakeControlRow(parent, caption, first), initialValue, minimum, maximum,
            format, changed, 224);
        result.Readout.style.unityTextAlign = TextAnchor.MiddleRight;
        return result;
    }

    /// <summary>Slider with a readout beside it in a shared, non-wrapping row of fixed width.</summary>
    internal static (SliderInt Slider, Label Readout) AddSliderWithReadout(this VisualElement parent, int initialValue,
        int minimum, int maximum, Func<int, string> format, Action<int> changed, int width)
    {
        const int readoutWidth = 70;
        var row = UiStyle.MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        row.style.width = width;
        row.style.minWidth = 0;
        row.style.maxWidth = Length.Percent(100);
        parent.Add(row);
        // The slider gets an empty caption and its label element is hidden below, so the separate
        // readout label is the only visible value text.
        var slider = MakeNumberControl(string.Empty, initialValue, minimum, maximum, changed, "");
        slider.style.flexGrow = 1;
        slider.style.minWidth = 0;
        slider.style.marginTop = 0;
        slider.labelElement.style.display = DisplayStyle.None;
        row.Add(slider);
        // The first readout is formatted from slider.value as it stands after construction, and
        // the value-changed callback below keeps it current afterwards.
        var readout = UiStyle.MakeLabel(format(slider.value), 12, UiStyle.Ink);
        readout.style.minWidth = readoutWidth;
        readout.style.marginLeft = 8;
        readout.style.unityTextAlign = TextAnchor.MiddleLeft;
        row.Add(readout);
        slider.RegisterValueChangedCallback(change => readout.text = format(change.newValue));
        return (slider, readout);
    }

    /// <summary>Updates a slider readout from model data unless the slider is being dragged or holds the pointer.</summary>
    internal static void SetSliderReadout(this SliderInt slider, Label label, int? value, Func<int, string> format)
    {
        if (IsDragging(slider))
            return;
        // Even when the slider is not in the drag set, it is skipped if it or any descendant holds
        // mouse capture in its panel. This check runs only for enabled sliders.
        if (slider.enabledInHierarchy)
        {
            var capture = slider.panel?.GetCapturingElement(PointerId.mousePointerId) as VisualElement;
            if (capture != null && slider.Contains(capture))
                return;
        }

        // A null value leaves the slider where it is and shows a dash. Otherwise the label is
        // formatted from the slider's value after the write.
        if (value != null)
            slider.SetValueWithoutNotify(value.Value);

        label.text = value == null ? "—" : format(slider.value);
    }

    /// <summary>
    ///     Slider with a live value label; <paramref name="changed" />, when provided, fires when
    ///     a drag ends (pointer up), the field loses focus, or a key is released.
    /// </summary>
    internal static SliderInt MakeNumberControl(string caption, int initialValue, int minimum, int maximum,
        Action<int>? changed = null, string suffix = "")
    {
        var slider = new SliderInt(caption, minimum, maximum);
        slider.showInputField = false;
        slider.style.fontSize = 12;
        slider.style.marginTop = 8;
        slider.style.flexDirection = FlexDirection.Column;
        slider.labelElement.style.minWidth = 0;
        slider.labelElement.style.marginBottom = 4;
        var inputElement = slider.Q(null, BaseField<int>.inputUssClassName);
        if (inputElement != null) inputElement.style.height = 24;
        var sliderTracker = slider.Q(null, BaseSlider<int>.trackerUssClassName);
        if (sliderTracker != null)
        {
            sliderTracker.style.position = Position.Absolute;
            sliderTracker.style.left = sliderTracker.style.right = 0;
            sliderTracker.style.top = 9;
            sliderTracker.style.height = 6;
            sliderTracker.style.backgroundColor = UiStyle.Divider;
            UiStyle.Round(sliderTracker, 3);
        }

        var sliderDragger = slider.Q(null, BaseSlider<int>.draggerUssClassName);
        if (sliderDragger != null)
        {
            sliderDragger.style.position = Position.Absolute;
            sliderDragger.style.top = 4;
            sliderDragger.style.width = sliderDragger.style.height = 16;
            sliderDragger.style.backgroundColor = UiStyle.Theme.Tint;
            UiStyle.Round(sliderDragger, 8);
        }

        // Registered for the trickle-down phase, so these run before children such as the dragger
        // handle the event.
        slider.RegisterCallback<PointerDownEvent>(evt => Dragging.Add(slider), TrickleDown.TrickleDown);
        slider.RegisterCallback<PointerUpEvent>(evt => Dragging.Remove(slider), TrickleDown.TrickleDown);
        slider.RegisterCallback<PointerCaptureOutEvent>(evt => Dragging.Remove(slider));
        slider.RegisterCallback<DetachFromPanelEvent>(evt => Dragging.Remove(slider));
        // The caption is set directly because SetValueWithoutNotify raises no change event to
        // update it.
        UpdateCaption(initialValue);
        slider.SetValueWithoutNotify(initialValue);
        slider.RegisterValueChangedCallback(evt => UpdateCaption(evt.newValue));
        if (changed != null)
        {
            // A commit on pointer up needs a primary-button release, an enabled slider and capture
            // still held by the drag container. Focus loss and every key release commit without
            // such checks, so the callback can run more than once for the same value.
            var dragContainer = slider.Q(null, BaseSlider<int>.dragContainerUssClassName)!;
            dragContainer.RegisterCallback<PointerUpEvent>(evt =>
            {
                Dragging.Remove(slider);
                if (evt.button == 0 && slider.enabledInHierarchy &&
                    dragContainer.HasPointerCapture(evt.pointerId))
                    changed(slider.value);
            }, TrickleDown.TrickleDown);
            slider.RegisterCallback<FocusOutEvent>(evt => changed(slider.value));
            slider.RegisterCallback<KeyUpEvent>(evt => changed(slider.value));
        }

        return slider;

        // For example, caption Volume, value 5 and suffix % give "Volume  5%". An empty caption
        // shows only "5%".
        void UpdateCaption(int value)
        {
            var readout = string.Concat(value, suffix);
            slider.label = string.IsNullOrEmpty(caption) ? readout : $"{caption}  {readout}";
        }
    }
}
