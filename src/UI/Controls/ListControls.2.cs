using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls;

/// <summary>How list rows and sticky table headers are drawn and made scroll reliably.</summary>
internal static class ListControls
{
    // One fixed row format lets a big room's thousands of entries recycle pooled rows
    // instead of laying out every row...
    internal const int ObjectListRowHeight = 39;

    internal static void StyleListRow(VisualElement row)
    {
        // Rows must not shrink, or a tall list would squeeze them instead of scrolling.
        row.style.flexShrink = 0;
        row.style.borderBottomWidth = 1;
        row.style.borderBottomColor = UiStyle.Divider;
        row.style.paddingTop = row.style.paddingBottom = 3;
    }

    internal static void StyleObjectListRow(VisualElement row)
    {
        StyleListRow(row);
        // Only a minimum height, so a row taller than this keeps its content.
        row.style.minHeight = ObjectListRowHeight;
        row.style.paddingLeft = row.style.paddingRight = 8;
    }

    // ...and lets names elide within the row instead of stretching it.
    internal static void StyleObjectListName(TextElement name)
    {
        name.style.flexGrow = 1;
        // A zero basis and zero minimum width let the name shrink below its text width, so
        // truncation can act; by default a flex item stays at least as wide as its text.
        name.style.flexBasis = 0;
        name.style.minWidth = 0;
        UiStyle.Truncate(name);
    }

    /// <summary>Adds <paramref name="slot" /> to an action row with the shared column rules, so a "Goto"
    /// button and a filled <see cref="EditSlot" /> occupy the same space.</summary>
    internal static void AddListActionSlot(VisualElement actions, VisualElement slot)
    {
        // A zero basis with equal growth splits the action row evenly whatever each slot holds, so
        // every slot in a row gets the same width.
        slot.style.flexBasis = 0;
        slot.style.flexGrow = 1;
        slot.style.minWidth = 0;
        slot.style.marginLeft = 4;
        if (slot is Button button)
        {
            // A button's default vertical margins would make its slot taller than a filled edit
            // slot.
            button.style.marginTop = button.style.marginBottom = 0;
            button.style.paddingLeft = button.style.paddingRight = 4;
            UiStyle.Truncate(button);
        }

        actions.Add(slot);
    }

    /// <summary>Every scroll view in the mod shares one look; building them here keeps it so.</summary>
    internal static ScrollView MakeScrollView(bool page = false)
    {
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        StyleScrollView(scroll, page);
        return scroll;
    }

    /// <summary>Wide rows clip to the list's width instead of making it wider.</summary>
    internal static void StyleListView(ListView list)
    {
        // An empty list shows only a blank that lets clicks pass through to what lies behind it.
        list.makeNoneElement = () => new VisualElement { pickingMode = PickingMode.Ignore };
        // The ListView builds its own ScrollView; if none is found, only the empty-list element is
        // set.
        if (list.Q<ScrollView>() is { } scroll)
        {
            StyleScrollView(scroll);
        }
    }

    internal static void StyleScrollView(ScrollView scroll, bool page = false)
    {
        scroll.style.flexGrow = 1;
        // A zero minimum height lets the view shrink inside its flex parent and scroll, instead of
        // growing to fit its content.
        scroll.style.minHeight = 0;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
        // Horizontal scrolling is off, so over-wide content is clipped at the viewport.
        scroll.contentViewport.style.flexGrow = 1;
        scroll.contentViewport.style.overflow = Overflow.Hidden;
        // The viewport's parent holds the viewport and the vertical scroller side by side.
        scroll.contentViewport.parent.style.flexDirection = FlexDirection.Row;
        scroll.contentViewport.parent.style.flexGrow = 1;
        scroll.verticalScroller.style.width = 8;
        scroll.verticalScroller.style.marginLeft = 5;
        if (page)
        {
            // A page's scroller sits outside its right edge, so the page keeps its full width.
            scroll.style.overflow = Overflow.Visible;
            scroll.contentViewport.parent.style.overflow = Overflow.Visible;
            scroll.verticalScroller.style.position = Position.Absolute;
            scroll.verticalScroller.style.top = scroll.verticalScroller.style.bottom = 0;
            // With width 8 and right at -12, the scroller lies 4 to 12 pixels past the page's
            // right edge.
            scroll.verticalScroller.style.right = -12;
            // The gap between content and scroller comes from the right offset here, so the margin
            // is dropped.
            scroll.verticalScroller.style.marginLeft = 0;
        }
        scroll.verticalScroller.style.backgroundColor = UiStyle.Divider;
        // With the arrow buttons hidden, the slider grows to the scroller's full length.
        scroll.verticalScroller.lowButton.style.display = scroll.verticalScroller.highButton.style.display = DisplayStyle.None;
        scroll.verticalScroller.slider.style.flexGrow = 1;
        // The thumb is found by its USS class; if it is not found, it keeps its default look.
        if (scroll.verticalScroller.slider.Q(null, BaseSlider<float>.draggerUssClassName) is { } thumb)
        {
            thumb.style.width = 8;
            thumb.style.backgroundColor = UiStyle.Muted;
            // A radius of half the width of 8 rounds both ends of the thumb.
            UiStyle.Round(thumb, 4);
        }
    }

    internal static VisualElement MakeTableRow(string first, bool heading, bool selected, params (string Text, int Width)[] columns)
    {
        Label cell(string caption, int dataSize)
        {
            // Header cells ignore the data font size and use the muted header label.
            if (heading)
            {
                return MakeTableHeaderLabel(caption);
            }
            var label = UiStyle.MakeLabel(caption, dataSize, UiStyle.Ink);
            label.style.unityFontStyleAndWeight = FontStyle.Normal;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            return label;
        }

        var row = UiStyle.MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        row.style.minHeight = 30;
        row.style.paddingLeft = row.style.paddingRight = 10;
        row.style.backgroundColor = selected ? UiStyle.AccentBackground : Color.clear;
        row.style.borderBottomWidth = 1;
        row.style.borderBottomColor = UiStyle.Divider;

        if (heading)
        {
            StyleTableHeader(row);
        }

        var firstColumn = cell(first, 13);
        // The first column takes whatever width is left; the others keep a fixed width and never
        // shrink, so columns line up from row to row.
        firstColumn.style.flexGrow = 1;
        UiStyle.Truncate(firstColumn);
        row.Add(firstColumn);
        foreach (var (text, width) in columns)
        {
            var column = cell(text, 12);
            column.style.width = width;
            column.style.flexShrink = 0;
            row.Add(column);
        }

        return row;
    }

    /// <summary>A muted column header label that elides long captions and shows them in full as a tooltip.</summary>
    internal static Label MakeTableHeaderLabel(string caption)
    {
        var label = UiStyle.MakeLabel(caption, 11, UiStyle.Muted);
        label.style.unityFontStyleAndWeight = FontStyle.Normal;
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        label.tooltip = caption;
        UiStyle.Truncate(label);
        return label;
    }

    internal static void StyleTableHeader(VisualElement row)
    {
        row.style.minHeight = 29;
        row.style.backgroundColor = UiStyle.WindowBackground;
        // Only the top corners are rounded, since the header is the table's top edge.
        row.style.borderTopLeftRadius = row.style.borderTopRightRadius = 6;
    }
}
