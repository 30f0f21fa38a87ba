/*
 * Sizes a section card to grow into spare space with zero minimum width and height, then calls
 * FillBody.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    internal sealed class DetailPanel : SectionCard
    {
        internal DetailPanel(string caption = null, string hint = null) : base(caption, hint)
        {
            style.flexGrow = 1;
            style.minWidth = 0;
            style.minHeight = 0;
            FillBody();
        }
    }
}
