// SliderInt construction and readout helpers shared by the feature controls.

using System;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;

namespace RoomTools.UI.Controls.Fields;

/// <summary>
/// Shared builders for integer sliders. A value reaches `changed` only at a commit point, while the
/// visible readout follows every drag sample.
/// </summary>
internal static class SliderFields
{
    // Adds a captioned slider followed by a right‑aligned numeric readout.
    internal static (SliderInt Slider, Label Readout) AddSliderRow(VisualElement parent,
        string caption, int initialValue, int minimum, int maximum,
        Func<int, string> format, Action<int> changed, bool first = false)
    {
        // The row is 224 wide, but AddSliderWithReadout still caps it at the width of its
        // container.
        var (slider, readout) = AddSliderWithReadout(UiStyle.MakeControlRow(parent, caption, first),
            initialValue, minimum, maximum, format, changed, 224);
        // This overrides the MiddleLeft set below, so in settings rows the number sits against the
        // row's right edge.
        readout.style.unityTextAlign = TextAnchor.MiddleRight;
        return (slider, readout);
    }

    // A slider and its numeric readout side by side in a fixed-width row.
    internal static (SliderInt Slider, Label Readout) AddSliderWithReadout(VisualElement parent,
        int initialValue, int minimum, int maximum, Func<int, string> format,
        Action<int> changed, int width)
    {
        var row = UiStyle.MakeActionRow();
        // Without NoWrap, the action row's default wrapping plus flex-grow lets the
        // slider push the fixed readout out of the row's content box.
        row.style.flexWrap = Wrap.NoWrap;
        row.style.width = width;
        row.style.minWidth = 0;
        row.style.maxWidth = Length.Percent(100); // never wider than the panel content area it sits in
        parent.Add(row);

        // The empty caption and suffix make the built-in label hold only the number, and the next
        // lines hide it because the readout shows the value instead.
        var slider = MakeNumberControl(string.Empty, initialValue, minimum, maximum, changed, "");
        slider.style.flexGrow = 1; slider.style.minWidth = 0; slider.style.marginTop = 0;
        slider.labelElement.style.display = DisplayStyle.None;
        row.Add(slider);

        // Seeded from slider.value rather than initialValue, so the readout matches what the
        // slider actually holds.
        var readout = UiStyle.MakeLabel(format(slider.value), 12, UiStyle.Ink);
        // A minimum width stops the track from shifting as the digit count changes.
        readout.style.minWidth = 70;
        readout.style.marginLeft = 8;
        readout.style.unityTextAlign = TextAnchor.MiddleLeft;
        row.Add(readout);
        // This updates on every drag sample. `changed` still fires only on commit.
        slider.RegisterValueChangedCallback(change => readout.text = format(change.newValue));
        return (slider, readout);
    }

    // Syncs a slider and its readout with a value that may be unknown.
    internal static void SetSliderReadout(SliderInt slider, Label label, int? value, Func<int, string> format)
    {
        // Never snap the control out of the player's hand while they are actively dragging it.
        var pointerOwnedByUser = slider.enabledInHierarchy && slider.panel?
            .GetCapturingElement(PointerId.mousePointerId) is VisualElement captured
            && slider.Contains(captured);
        if (pointerOwnedByUser) return;
        // With a null value the thumb stays where it was, and only the readout switches to the
        // dash.
        if (value is { } actual) slider.SetValueWithoutNotify(actual);
        label.text = value.HasValue ? format(slider.value) : "—";
    }

    // A slider whose value text lives in the label (inside the header, right of
    // the caption), so it never competes with the caption for width. The slider
    // draws as a bare track with a round thumb, and the value lands on commit
    // instead of on every drag sample, so the host game is not spammed with
    // mid-drag saves.
    internal static SliderInt MakeNumberControl(string caption,
        int initialValue, int minimum, int maximum,
        Action<int> changed = null, string suffix = "")
    {
        var slider = new SliderInt(caption, minimum, maximum) { showInputField = false };
        slider.style.fontSize = 12;
        slider.style.marginTop = 8;
        slider.style.flexDirection = FlexDirection.Column;
        slider.labelElement.style.minWidth = 0;
        slider.labelElement.style.marginBottom = 4;

        var input = slider.Q(className: BaseField<int>.inputUssClassName);
        if (input != null)
            input.style.height = 24;

        var tracker = slider.Q(className: BaseSlider<int>.trackerUssClassName);
        if (tracker != null)
        {
            // The track runs from top 9 with height 6, so its center is at 12. That matches the
            // 16-px thumb at top 4 (4 + 8), so the thumb sits centered on the track.
            tracker.style.position = Position.Absolute;
            tracker.style.left = tracker.style.right = 0;
            tracker.style.top = 9;
            tracker.style.height = 6;
            tracker.style.backgroundColor = UiStyle.Divider;
            tracker.Round(3);
        }

        var dragger = slider.Q(className: BaseSlider<int>.draggerUssClassName);
        if (dragger != null)
        {
            dragger.style.position = Position.Absolute;
            dragger.style.top = 4;
            dragger.style.width = dragger.style.height = 16;
            dragger.style.backgroundColor = UiStyle.Theme.Tint;
            dragger.Round(8);
        }

        void UpdateLabel(int value)
        {
            var main = $"{value}{suffix}";
            // For example, caption "Volume", value 40 and suffix "%" give "Volume  40%". An empty
            // caption leaves just "40%".
            slider.label = string.IsNullOrEmpty(caption) ? main : caption + "  " + main;
        }

        UpdateLabel(initialValue);
        // Setting the value before any callback is registered means construction never commits a
        // value.
        slider.SetValueWithoutNotify(initialValue);
        slider.RegisterValueChangedCallback(evt => UpdateLabel(evt.newValue));
        if (changed != null)
        {
            // A released drag and the keyboard are the commit points.
            var dragContainer = slider.Q(className: BaseSlider<int>.dragContainerUssClassName);
            // This runs in the trickle-down phase, before the slider's own pointer-up handling,
            // while the drag container still holds the pointer capture that the check needs.
            dragContainer?.RegisterCallback<PointerUpEvent>(evt =>
            {
                // Only a primary-button release that ends a drag captured by this slider commits.
                // A disabled slider ignores it.
                if (evt.button == 0 && slider.enabledInHierarchy &&
                    PointerCaptureHelper.HasPointerCapture(dragContainer, evt.pointerId))
                    changed(slider.value);
            }, TrickleDown.TrickleDown);
            // Any blur or key release commits, so `changed` can receive the same value more than
            // once.
            slider.RegisterCallback<FocusOutEvent>(_ => changed(slider.value));
            slider.RegisterCallback<KeyUpEvent>(_ => changed(slider.value));
        }
        return slider;
    }
}
