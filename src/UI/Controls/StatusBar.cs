/*
 * Shows four muted single-line values in a fixed order (identity, room, scene, sync), all replaced
 * together through SetValues.
 */
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;

namespace RoomTools.UI.Controls
{
    // Ambient context; each value truncates on its own so none pushes the others off a narrow window.
    internal sealed class StatusBar : VisualElement
    {
        private readonly Label identity;
        private readonly Label room;
        private readonly Label scene;
        private readonly Label sync;

        internal StatusBar()
        {
            style.flexDirection = FlexDirection.Row;
            // Wrapping lets a value that no longer fits move to the next row instead of
            // overflowing the bar.
            style.flexWrap = Wrap.Wrap;
            style.alignItems = Align.Center;
            style.flexShrink = 0;
            style.paddingLeft = style.paddingRight = 10;
            style.paddingTop = style.paddingBottom = 5;
            style.backgroundColor = UiStyle.Surface;
            style.borderTopWidth = style.borderBottomWidth = 1;
            style.borderTopColor = style.borderBottomColor = UiStyle.Divider;
            identity = AddValue();
            room = AddValue();
            scene = AddValue();
            sync = AddValue();
        }

        internal void SetValues(string identityText, string roomText, string sceneText, string syncText)
        {
            // A null value becomes an empty label rather than failing; an empty label still keeps
            // its right margin.
            identity.text = identityText ?? string.Empty;
            room.text = roomText ?? string.Empty;
            scene.text = sceneText ?? string.Empty;
            sync.text = syncText ?? string.Empty;
        }

        private Label AddValue()
        {
            Label label = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
            label.style.marginRight = 14;
            // Capping each value at the bar's width makes truncation start once a value would be
            // wider than a whole row.
            label.style.maxWidth = Length.Percent(100);
            UiStyle.Truncate(label);
            Add(label);
            return label;
        }
    }
}
