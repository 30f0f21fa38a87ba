/*
 * Holds a list pane and a detail pane that share space 42 to 58. On every size change it
 * rearranges them: below 700 wide they stack in a column, otherwise they sit side by side.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    // Side by side on wide screens, stacked when narrow.
    internal sealed class SplitWorkspace : VisualElement
    {
        internal VisualElement ListPane { get; }
        internal VisualElement DetailPane { get; }

        internal SplitWorkspace()
        {
            style.flexGrow = 1;
            style.minHeight = 0;
            style.minWidth = 0;
            style.flexDirection = FlexDirection.Row;
            ListPane = MakePane(0.42f);
            DetailPane = MakePane(0.58f);
            DetailPane.style.marginLeft = 8;
            Add(ListPane);
            Add(DetailPane);
            RegisterCallback<GeometryChangedEvent>(Arrange);
        }

        private void Arrange(GeometryChangedEvent evt)
        {
            // A zero width, as before the first layout, counts as wide, so the row layout stays
            // until a real size arrives.
            bool stack = evt.newRect.width > 0 && evt.newRect.width < 700;
            style.flexDirection = stack ? FlexDirection.Column : FlexDirection.Row;
            // When stacked, the list pane sizes from its content with a 180 minimum instead of a
            // zero basis, so the column cannot squeeze it to nothing.
            ListPane.style.flexBasis = stack ? new StyleLength(StyleKeyword.Auto) : 0;
            ListPane.style.minHeight = stack ? 180 : 0;
            DetailPane.style.marginLeft = stack ? 0 : 8;
            DetailPane.style.marginTop = stack ? 8 : 0;
        }

        private static VisualElement MakePane(float grow)
        {
            return new VisualElement { style = {
                flexGrow = grow, flexBasis = 0, minWidth = 0, minHeight = 0, overflow = Overflow.Hidden }};
        }
    }
}
