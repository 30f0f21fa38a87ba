/*
 * Creates a fixed-size single-line text box with its own label hidden, styles the inner input as a
 * framed box, and switches that frame's outline between the accent and divider colors as focus
 * enters and leaves the field.
 */
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls.Fields;

/// <summary>
///     Factories for single-line text inputs and the focus-outline handling shared by every
///     writable input in the inspector.
/// </summary>
internal static class TextFields
{
    /// <summary>
    ///     A single-line text input (one value type, fixed <paramref name="width" />, aligned by
    ///     <paramref name="alignment" />) with the shared accent-colored focus-outline handler.
    /// </summary>
    internal static TextField MakeTextField(int width, TextAnchor alignment)
    {
        var field = new TextField();
        field.style.width = width;
        field.style.maxWidth = Length.Percent(100);
        // The height is fixed at 32 and flexShrink is 0, so a crowded row cannot squeeze the box
        // vertically or horizontally. maxWidth still caps it at the parent's width.
        field.style.height = 32;
        field.style.flexShrink = 0;
        field.style.marginTop = field.style.marginBottom = 0;
        field.style.marginLeft = field.style.marginRight = 0;
        field.labelElement.style.display = DisplayStyle.None;
        var input = field.Q(null, TextField.inputUssClassName);
        // All styling and both focus handlers depend on the inner input element. If the lookup
        // finds none, the field is returned with only its outer sizing and no outline switching.
        if (input != null)
        {
            UiStyle.StyleControlFrame(input, UiStyle.WindowBackground);
            input.style.flexDirection = FlexDirection.Column;
            input.style.paddingLeft = input.style.paddingRight = 10;
            input.style.paddingTop = input.style.paddingBottom = 0;
            // With the text element's margins and padding zeroed and its size stretched, the
            // input's 10-pixel side padding is the only inset, so the requested alignment is
            // measured inside the framed box.
            var textElement = input.Q<TextElement>();
            if (textElement != null)
            {
                textElement.style.flexGrow = 1;
                textElement.style.alignSelf = Align.Stretch;
                textElement.style.marginLeft = textElement.style.marginRight = 0;
                textElement.style.marginTop = textElement.style.marginBottom = 0;
                textElement.style.paddingLeft = textElement.style.paddingRight = 0;
                textElement.style.paddingTop = textElement.style.paddingBottom = 0;
                textElement.style.fontSize = 12;
                textElement.style.color = UiStyle.Ink;
                textElement.style.unityTextAlign = alignment;
            }

            // The handlers are registered on the field but recolor the inner input's outline.
            field.RegisterCallback<FocusInEvent>(_ => UiStyle.SetOutlineColor(input, UiStyle.Accent));
            field.RegisterCallback<FocusOutEvent>(_ => UiStyle.SetOutlineColor(input, UiStyle.Divider));
        }

        return field;
    }
}
