/*
 * A small, wrapping hint label, muted by default, that SetMessage shows or hides.
 */
namespace RoomTools.UI.Controls;
using UnityEngine;
using UnityEngine.UIElements;
using static RoomTools.UI.Styling.UiStyle;

internal sealed class PermissionHint : Label
{
    internal PermissionHint(string message, Color? color = null) : base(message)
    {
        // Rich text is off, so markup characters in a message are shown literally.
        enableRichText = false;
        style.fontSize = 11;
        style.color = color ?? Muted;
        style.whiteSpace = WhiteSpace.Normal;
        style.marginTop = style.marginBottom = 4;
    }

    internal void SetMessage(string message)
    {
        text = message ?? string.Empty;
        // A null, empty or whitespace message hides the label so it takes no space.
        style.display = string.IsNullOrWhiteSpace(message) ? DisplayStyle.None : DisplayStyle.Flex;
    }
}
