/*
 * Lays out a settings row with a compact switch on the left and a captioned shortcut field on the
 * right; SetControlsEnabled enables or disables both together.
 */
namespace RoomTools.UI.Controls;
using System;
using UnityEngine.UIElements;
using static RoomTools.UI.Styling.UiStyle;

internal sealed class ShortcutToggleRow : VisualElement
{
    private readonly VisualElement shortcutGroup;

    internal ShortcutToggleRow(string caption, bool value, Action<bool> changed, string shortcutCaption, VisualElement shortcutField)
    {
        style.flexDirection = FlexDirection.Row;
        // Wrapping lets the shortcut group drop to its own line when the row is too narrow.
        style.flexWrap = Wrap.Wrap;
        style.alignItems = Align.Center;
        style.justifyContent = Justify.SpaceBetween;
        style.minHeight = 36;
        style.flexShrink = 0;
        style.marginBottom = 4;

        // The switch is created and added to this row by AddCompactSwitch before the shortcut
        // group, so it comes first.
        Toggle = Fields.ToggleFields.AddCompactSwitch(this, caption, value, changed);
        shortcutGroup = MakeActionRow();
        shortcutGroup.style.alignItems = Align.Center;
        // An auto left margin pushes the shortcut group to the right edge, including after it
        // wraps to a second line.
        shortcutGroup.style.marginLeft = StyleKeyword.Auto;
        shortcutGroup.style.flexShrink = 0;
        Label label = MakeLabel(shortcutCaption, 12, Ink);
        label.style.marginRight = 8;
        shortcutGroup.Add(label);
        ShortcutField = shortcutField;
        shortcutGroup.Add(shortcutField);
        Add(shortcutGroup);
    }

    internal Toggle Toggle { get; }
    internal VisualElement ShortcutField { get; }

    internal void SetControlsEnabled(bool enabled)
    {
        Toggle.SetControlEnabled(enabled);
        ShortcutField.SetControlEnabled(enabled);
    }
}
