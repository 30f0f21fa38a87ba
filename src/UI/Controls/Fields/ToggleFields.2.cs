// Sliding-switch toggle construction.

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;
using static RoomTools.UI.Styling.UiStyle;

namespace RoomTools.UI.Controls.Fields;

internal static class ToggleFields
{
    /// <summary>
    /// The row is taller than the 18-px track, so the switch sits centered with room around it.
    /// </summary>
    internal const int SwitchHeight = 26;
    // Wide enough for the sliding knob plus a short travel: makes the
    // on/off direction unmistakable without relying on color alone.
    internal const int SwitchTrackWidth = 34;
    private const string SwitchKnobName = "roomtools-switch-knob";
    private const string UnknownStateName = "roomtools-switch-unknown";
    private const int TrackHeight = 18;

    internal static Toggle MakeSwitch(string caption, Action<bool> changed) =>
        MakeSwitch(caption, false, changed);

    // A toggle for dense grids/rows: trailing gap, tooltip, and the switch
    // placed after the caption.
    internal static Toggle AddCompactSwitch(VisualElement parent, string caption,
        bool value, Action<bool> changed = null)
    {
        var toggle = MakeSwitch(caption, value, changed);
        toggle.style.marginRight = 20;
        toggle.tooltip = caption;
        var input = toggle.Q(className: Toggle.inputUssClassName);
        var text = input.Q<TextElement>(className: Toggle.textUssClassName);
        text.style.flexGrow = 0;
        text.style.marginLeft = text.style.marginRight = 0;
        // Pull the switch right of the text and bring it to the front.
        var checkmark = input.Q(className: Toggle.checkmarkUssClassName);
        // The switch now follows the caption, so the gap moves to its left side.
        checkmark.style.marginLeft = 8;
        checkmark.style.marginRight = 0;
        // Making it the last child of the row-direction input draws it to the right of the text.
        checkmark.BringToFront();
        parent.Add(toggle);
        return toggle;
    }

    internal static Toggle MakeSwitch(string caption, bool enabled, Action<bool> changed = null)
    {
        var toggle = new Toggle { text = caption };
        toggle.style.color = Ink;
        toggle.style.fontSize = 12;
        toggle.style.marginTop = toggle.style.marginBottom = toggle.style.marginLeft = 0;
        toggle.style.minHeight = SwitchHeight;
        toggle.style.flexShrink = 0;
        // In a column rail the row must not out-grow the panel's content box.
        toggle.style.maxWidth = Length.Percent(100);
        toggle.style.flexDirection = FlexDirection.Row;
        toggle.style.alignItems = Align.Center;

        var input = toggle.Q(className: Toggle.inputUssClassName);
        input.style.flexDirection = FlexDirection.Row;
        input.style.alignItems = Align.Center;
        input.style.marginTop = input.style.marginBottom = 0;
        // Long captions must truncate instead of widening the content box past the panel edge.
        input.style.minWidth = 0;

        var text = input.Q<TextElement>(className: Toggle.textUssClassName);
        if (text != null)
        {
            text.style.marginTop = text.style.marginBottom = 0;
            text.style.flexShrink = 1;
            text.Truncate();
        }

        var checkmark = input.Q(className: Toggle.checkmarkUssClassName);
        checkmark.style.width = SwitchTrackWidth;
        checkmark.style.height = TrackHeight;
        checkmark.style.flexShrink = 0;
        checkmark.style.marginTop = checkmark.style.marginBottom = 0;
        // With no caption there is nothing to separate from, so no gap is added.
        checkmark.style.marginRight = string.IsNullOrEmpty(caption) ? 0 : 6;
        checkmark.style.backgroundImage = StyleKeyword.None; // never also draw the V
        checkmark.style.borderTopWidth = checkmark.style.borderBottomWidth = 0;
        checkmark.style.borderLeftWidth = checkmark.style.borderRightWidth = 0;
        // Half the 18-px track height gives a pill shape.
        checkmark.Round(TrackHeight / 2);
        // Sliding switch: a knob child inside the track (parent = track, so it
        // inherits the state color). The knob ignores picking so clicks reach
        // the toggle itself.
        var knob = new VisualElement { name = SwitchKnobName, pickingMode = PickingMode.Ignore };
        knob.style.position = Position.Absolute;
        knob.style.top = knob.style.left = 2;
        // The knob is 18 − 4 = 14 px and inset 2 px from the top and left.
        knob.style.width = knob.style.height = TrackHeight - 4;
        knob.style.backgroundColor = Surface;
        // Only translate animates, so the slide eases over 120 ms while the track color changes
        // instantly.
        knob.style.transitionProperty = new StyleList<StylePropertyName>(
            new List<StylePropertyName> { new("translate") });
        knob.style.transitionDuration = new StyleList<TimeValue>(
            new List<TimeValue> { new(120f, TimeUnit.Millisecond) });
        knob.Round((TrackHeight - 4) / 2);
        checkmark.Add(knob);

        // Definite-but-unknown (bool? = null) switches show a quiet "—" instead of
        // guessing "off". visibility:hidden, not display:none: the knob
        // must keep laying out.
        var unknown = MakeLabel("—", 11, Ink);
        unknown.name = UnknownStateName;
        // Filling the whole track lets MiddleCenter put the dash in its middle.
        unknown.StretchToParentSize();
        unknown.style.marginTop = unknown.style.marginBottom = unknown.style.marginLeft =
            unknown.style.marginRight = 0;
        unknown.style.unityTextAlign = TextAnchor.MiddleCenter;
        checkmark.Add(unknown);

        // The initial state is applied before the callback exists, so construction never invokes
        // `changed`.
        SetSwitchValue(toggle, enabled);
        toggle.RegisterValueChangedCallback(change =>
        {
            // The visuals are restyled before `changed` runs, so a handler that calls
            // SetSwitchValue itself has the final say.
            SetSwitchValue(toggle, change.newValue);
            changed?.Invoke(change.newValue);
        });
        return toggle;
    }

    // ON fills the track with the theme tint and slides the knob right; OFF uses the
    // divider color. An unknown value hides the knob and shows the dash instead.
    internal static void SetSwitchValue(Toggle toggle, bool? value)
    {
        // An unknown value stores false in the toggle, so the first click on an unknown switch
        // turns it on. Only switches built by MakeSwitch have the knob and dash that the next
        // lines query.
        toggle.SetValueWithoutNotify(value == true);
        var knob = toggle.Q(SwitchKnobName);
        knob.parent.style.backgroundColor = value == true ? Theme.Tint : Divider;
        // The knob shifts by 34 − 18 = 16 px, spanning 18..32, which keeps the same 2-px inset at
        // the right end.
        knob.style.translate = new Translate(value == true ? SwitchTrackWidth - 18 : 0, 0);
        knob.style.visibility = value != null ? Visibility.Visible : Visibility.Hidden;
        knob.parent.Q(UnknownStateName).style.visibility =
            value == null ? Visibility.Visible : Visibility.Hidden;
    }
}
