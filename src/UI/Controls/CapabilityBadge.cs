/*
 * Shows a small rounded, non-rich-text label with caller-chosen colours, meant for a short status
 * such as whether something is available; SetState replaces caption and colours in place.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    internal sealed class CapabilityBadge : Label
    {
        internal CapabilityBadge(string caption, Color background, Color foreground) : base(caption)
        {
            enableRichText = false;
            style.fontSize = 11;
            style.color = foreground;
            style.backgroundColor = background;
            style.paddingLeft = style.paddingRight = 6;
            style.paddingTop = style.paddingBottom = 2;
            style.marginLeft = style.marginRight = 4;
            RoomTools.UI.Styling.UiStyle.Round(this, 4);
        }

        /// <summary>
        /// Updates the existing element instead of replacing it, so its position and layout among
        /// siblings stay as they are.
        /// </summary>
        internal void SetState(string caption, Color background, Color foreground)
        {
            text = caption;
            style.backgroundColor = background;
            style.color = foreground;
        }
    }
}
