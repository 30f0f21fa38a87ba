// Framed text fields.

using System;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;
using static RoomTools.UI.Styling.UiStyle;

namespace RoomTools.UI.Controls.Fields;

internal static class TextFields
{
    // A single-line TextField whose control frame lives on the inner input (the part that
    // actually receives clicks) - BaseField's own root has no hit area in this layout, so styling
    // the root alone left the text uneditable. Single-line only: it reuses the inner TextElement
    // for value text.
    internal static TextField MakeTextField(int width, TextAnchor alignment)
    {
        var field = new TextField();
        field.style.width = width;
        field.style.maxWidth = Length.Percent(100);
        field.style.height = 32;
        // The field keeps its 32-px height and set width in a crowded row. maxWidth still stops it
        // from exceeding its container.
        field.style.flexShrink = 0;
        field.style.marginTop = field.style.marginBottom = field.style.marginLeft = field.style.marginRight = 0;
        field.labelElement.style.display = DisplayStyle.None;

        var input = field.Q(className: TextField.inputUssClassName);
        if (input != null)
        {
            StyleControlFrame(input, WindowBackground);
            // The column layout plus flexGrow on the text fills the input's full height. With zero
            // vertical padding, the `alignment` argument alone places the text vertically.
            input.style.flexDirection = FlexDirection.Column;
            input.style.paddingLeft = input.style.paddingRight = 10;
            input.style.paddingTop = input.style.paddingBottom = 0;
            var text = input.Q<TextElement>();
            if (text != null)
            {
                text.style.flexGrow = 1;
                text.style.alignSelf = Align.Stretch;
                text.style.marginLeft = text.style.marginRight = 0;
                text.style.marginTop = text.style.marginBottom = 0;
                text.style.paddingLeft = text.style.paddingRight = 0;
                text.style.paddingTop = text.style.paddingBottom = 0;
                text.style.fontSize = 12;
                text.style.color = Ink;
                text.style.unityTextAlign = alignment;
            }
            // Registered on the field, so focus landing on any inner child switches the outline.
            // Blur always restores Divider.
            field.RegisterCallback<FocusInEvent>(_ => input.SetOutlineColor(Accent));
            field.RegisterCallback<FocusOutEvent>(_ => input.SetOutlineColor(Divider));
        }
        return field;
    }
}
