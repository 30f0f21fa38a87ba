/*
 * Turns a stock Toggle into a sliding switch. It restyles the checkmark element as a rounded track
 * and adds two children: a knob that slides through a translate transition, and a dash label shown
 * only when the value is unknown. SetSwitchValue is the single place that moves the knob, colors
 * the track and swaps between knob and dash. It runs once at construction and again on every user
 * change, and callers use it to push outside values, including null for unknown, without raising
 * events. AddCompactSwitch builds the same switch and then places the track after the label.
 */
using System;
using System.Collections.Generic;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls.Fields;

/// <summary>
///     iOS-style switch widget: track + sliding knob for bool properties.
/// </summary>
internal static class ToggleFields
{
    /// <summary>
    /// Exposed so other layout code can line up with the switch. The track is 34 by 18 pixels
    /// inside a row at least 26 high.
    /// </summary>
    internal const int SwitchHeight = 26;
    internal const int SwitchTrackWidth = 34;

    private const int TrackHeight = 18;
    private const string SwitchKnobName = "roomtools-switch-knob";
    private const string UnknownStateName = "roomtools-switch-unknown";

    /// <summary>Labeled switch widget for bool properties; one click toggles.</summary>
    internal static Toggle MakeSwitch(string caption, Action<bool> changed)
    {
        return MakeSwitch(caption, false, changed);
    }

    /// <summary>Tight inline switch: small gap after the label so rows stay compact.</summary>
    internal static Toggle AddCompactSwitch(this VisualElement parent, string caption, bool value,
        Action<bool>? changed = null)
    {
        var toggle = MakeSwitch(caption, value, changed);
        toggle.style.marginRight = 20;
        // In the compact form the caption is also set as the tooltip.
        toggle.tooltip = caption;
        var toggleInput = toggle.Q(null, Toggle.inputUssClassName);
        if (toggleInput != null)
        {
            var toggleText = toggleInput.Q<TextElement>(null, Toggle.textUssClassName);
            if (toggleText != null)
            {
                toggleText.style.flexGrow = 0;
                toggleText.style.marginLeft = toggleText.style.marginRight = 0;
            }

            var checkmark = toggleInput.Q(null, Toggle.checkmarkUssClassName);
            if (checkmark != null)
            {
                checkmark.style.marginLeft = 8;
                checkmark.style.marginRight = 0;
                // BringToFront moves the checkmark to the end of the input's children, so in the
                // compact form the track sits 8 pixels after the label instead of before it.
                checkmark.BringToFront();
            }
        }

        parent.Add(toggle);
        return toggle;
    }

    internal static Toggle MakeSwitch(string caption, bool enabled, Action<bool>? changed = null)
    {
        var toggle = new Toggle
        {
            text = caption
        };
        toggle.style.color = UiStyle.Ink;
        toggle.style.fontSize = 12;
        toggle.style.marginTop = toggle.style.marginBottom = toggle.style.marginLeft = 0;
        toggle.style.minHeight = SwitchHeight;
        toggle.style.flexShrink = 0;
        toggle.style.maxWidth = Length.Percent(100);
        toggle.style.flexDirection = FlexDirection.Row;
        toggle.style.alignItems = Align.Center;
        // These lookups are used without null checks, so this code relies on the stock Toggle
        // providing input and checkmark elements.
        var toggleInput = toggle.Q(null, Toggle.inputUssClassName);
        toggleInput.style.flexDirection = FlexDirection.Row;
        toggleInput.style.alignItems = Align.Center;
        toggleInput.style.marginTop = toggleInput.style.marginBottom = 0;
        toggleInput.style.minWidth = 0;
        var toggleText = toggleInput.Q<TextElement>(null, Toggle.textUssClassName);
        if (toggleText != null)
        {
            toggleText.style.marginTop = toggleText.style.marginBottom = 0;
            toggleText.style.flexShrink = 1;
            UiStyle.Truncate(toggleText);
        }

        var toggleCheckmark = toggleInput.Q(null, Toggle.checkmarkUssClassName);
        toggleCheckmark.style.width = SwitchTrackWidth;
        toggleCheckmark.style.height = TrackHeight;
        toggleCheckmark.style.flexShrink = 0;
        toggleCheckmark.style.marginTop = toggleCheckmark.style.marginBottom = 0;
        // The 6-pixel gap between track and text is dropped when there is no caption.
        toggleCheckmark.style.marginRight = string.IsNullOrEmpty(caption) ? 0 : 6;
        toggleCheckmark.style.backgroundImage = StyleKeyword.None;
        toggleCheckmark.style.borderTopWidth = toggleCheckmark.style.borderBottomWidth = 0;
        toggleCheckmark.style.borderLeftWidth = toggleCheckmark.style.borderRightWidth = 0;
        UiStyle.Round(toggleCheckmark, TrackHeight / 2);
        var knob = new VisualElement
        {
            name = SwitchKnobName,
            pickingMode = PickingMode.Ignore
        };
        knob.style.position = Position.Absolute;
        knob.style.top = knob.style.left = 2;
        // The knob is 18 − 2·2 = 14 pixels square with a 2-pixel inset, and a radius of 7 makes it
        // a circle.
        knob.style.width = knob.style.height = TrackHeight - (2 * 2);
        knob.style.backgroundColor = UiStyle.Surface;
        // Only translate is animated, over 120 ms, so the knob slides while the track color
        // changes at once.
        knob.style.transitionProperty = new List<StylePropertyName> { new StylePropertyName("translate") };
        knob.style.transitionDuration = new List<TimeValue> { new TimeValue(120, TimeUnit.Millisecond) };
        UiStyle.Round(knob, (TrackHeight - (2 * 2)) / 2);
        toggleCheckmark.Add(knob);
        // The dash fills the whole track and is centered in it. SetSwitchValue shows it only for a
        // null value.
        var unknown = UiStyle.MakeLabel("—", 11, UiStyle.Ink);
        unknown.name = UnknownStateName;
        unknown.StretchToParentSize();
        unknown.style.marginTop = unknown.style.marginBottom = unknown.style.marginLeft = unknown.style.marginRight = 0;
        unknown.style.unityTextAlign = TextAnchor.MiddleCenter;
        toggleCheckmark.Add(unknown);
        SetSwitchValue(toggle, enabled);
        // User clicks arrive here: the visuals are refreshed before the caller's callback sees the
        // new value.
        toggle.RegisterValueChangedCallback(change =>
        {
            SetSwitchValue(toggle, change.newValue);
            changed?.Invoke(change.newValue);
        });
        return toggle;
    }

    internal static void SetSwitchValue(this Toggle toggle, bool? value)
    {
        // Both null and false store false in the underlying Toggle, so only the visuals tell
        // unknown apart from off.
        toggle.SetValueWithoutNotify(value == true);
        // The variable named track holds the knob, found by name, and its parent is the track
        // element.
        var track = toggle.Q(SwitchKnobName);
        track.parent.style.backgroundColor = value == true ? UiStyle.Theme.Tint : UiStyle.Divider;
        // When on, the knob moves 34 − 18 = 16 pixels right, from left 2 to 18. Its right edge
        // then sits at 32, leaving the same 2-pixel gap at the far end of the 34-pixel track.
        track.style.translate = new Translate(value == true ? SwitchTrackWidth - TrackHeight : 0, 0);
        track.style.visibility = value == null ? Visibility.Hidden : Visibility.Visible;
        track.parent.Q(UnknownStateName).style.visibility = value == null ? Visibility.Visible : Visibility.Hidden;
    }
}
