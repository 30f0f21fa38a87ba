/*
 * Styles list rows, table headers and scroll views by setting inline styles on elements the caller
 * passes in, using colours and helpers from UiStyle. ObjectListColumns builds on these helpers to
 * lay out a name, fixed-width metric cells and an action area in one row. When its list gets too
 * narrow, it switches data rows to a stacked layout. FitToList links the list viewport's width to
 * Arrange, to the caller's reflow callback and to the list's fixed item height. Each instance
 * keeps its own compact flag.
 */
namespace RoomTools.UI.Controls;
using static RoomTools.UI.Styling.UiStyle;

internal static class ListControls
{
    /// <summary>
    /// Row height for object lists: StyleObjectListRow uses it as the minimum row height, and
    /// FitToList sets it back as the list's item height when leaving compact mode.
    /// </summary>
    internal const int ObjectListRowHeight = 39;

    /// <summary>
    /// flexShrink 0 keeps a row at its content height inside a scrolling column instead of letting
    /// it be squeezed, and the 1px bottom border draws the divider between rows.
    /// </summary>
    internal static void StyleListRow(VisualElement row)
    {
        (row.style.flexShrink, row.style.borderBottomWidth) = (0, 1);
        row.style.borderBottomColor = Divider;
        row.style.paddingTop = row.style.paddingBottom = 3;
    }

    internal static void StyleObjectListRow(VisualElement row)
    {
        StyleListRow(row);
        row.style.minHeight = ObjectListRowHeight;
        row.style.paddingLeft = row.style.paddingRight = 8;
    }

    /// <summary>
    /// flexGrow 1 with basis 0 and minWidth 0 lets the name take whatever space is left and shrink
    /// below its text width, so a long name cannot push fixed-width cells out of the row.
    /// </summary>
    internal static void StyleObjectListName(TextElement name)
    {
        (name.style.flexGrow, name.style.flexBasis, name.style.minWidth) = (1, 0, 0);
        Truncate(name);
    }

    internal static void StyleTableHeader(VisualElement row)
    {
        row.style.minHeight = 29;
        row.style.backgroundColor = WindowBackground;
        // Only the top corners are rounded, which leaves the bottom edge square where the first
        // row follows.
        row.style.borderTopLeftRadius = row.style.borderTopRightRadius = 6;
    }

    internal static Label MakeTableHeaderLabel(string caption)
    {
        var label = MakeLabel(caption, 11, Muted);
        label.style.unityFontStyleAndWeight = FontStyle.Normal;
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        // The tooltip repeats the caption so it stays readable when the label is cut short in a
        // narrow column.
        label.tooltip = caption;
        Truncate(label);
        return label;
    }

    /// <summary>
    /// Basis 0 with grow 1 gives every slot an equal share of the actions row whatever its content,
    /// and minWidth 0 lets slots shrink below their text; buttons also lose vertical margins and
    /// get 4px side padding to fit that share.
    /// </summary>
    internal static void AddListActionSlot(VisualElement actions, VisualElement slot)
    {
        (slot.style.flexBasis, slot.style.flexGrow, slot.style.minWidth, slot.style.marginLeft) = (0, 1, 0, 4);
        if (slot is Button button) { button.style.marginTop = button.style.marginBottom = 0; button.style.paddingLeft = button.style.paddingRight = 4; Truncate(button); }
        actions.Add(slot);
    }

    internal static ScrollView MakeScrollView(bool page = false)
    {
        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        StyleScrollView(scroll, page);
        return scroll;
    }

    internal static void StyleListView(ListView list)
    {
        // The empty-state element is blank and ignores picking, so an empty list shows nothing and
        // does not intercept pointer events.
        list.makeNoneElement = () => new VisualElement { pickingMode = PickingMode.Ignore };
        // The inner ScrollView is looked up from the ListView's tree, and its styling is skipped
        // when none is found.
        if (list.Q<ScrollView>() is ScrollView scroll) StyleScrollView(scroll);
    }

    /// <summary>
    /// Hides the horizontal scroller and shows the vertical one only as needed. The vertical bar is
    /// slimmed to 8px wide with a 5px gap and has no arrow buttons.
    /// </summary>
    internal static void StyleScrollView(ScrollView scroll, bool page = false)
    {
        (scroll.style.flexGrow, scroll.style.minHeight) = (1, 0);
        (scroll.horizontalScrollerVisibility, scroll.verticalScrollerVisibility) = (ScrollerVisibility.Hidden, ScrollerVisibility.Auto);
        scroll.contentViewport.style.flexGrow = 1;
        scroll.contentViewport.style.overflow = Overflow.Hidden;
        // The viewport's parent holds the viewport and the vertical scroller side by side, so it
        // is laid out as a row that fills the scroll view.
        scroll.contentViewport.parent.style.flexDirection = FlexDirection.Row;
        scroll.contentViewport.parent.style.flexGrow = 1;
        scroll.verticalScroller.style.width = 8;
        scroll.verticalScroller.style.marginLeft = 5;
        // In page mode, overflow is made visible and the scroller is absolutely positioned over
        // the full height, 12px past the right edge. This puts the bar outside the content area
        // instead of taking 13px (8 width plus 5 margin) from it.
        if (page)
        {
            scroll.style.overflow = scroll.contentViewport.parent.style.overflow = Overflow.Visible;
            IStyle style = scroll.verticalScroller.style;
            (style.position, style.top, style.bottom, style.right, style.marginLeft) = (Position.Absolute, 0, 0, -12, 0);
        }
        scroll.verticalScroller.style.backgroundColor = Divider;
        scroll.verticalScroller.lowButton.style.display = scroll.verticalScroller.highButton.style.display = DisplayStyle.None;
        scroll.verticalScroller.slider.style.flexGrow = 1;
        // The dragger is found by its USS class. When present, it gets the scroller's 8px width,
        // the muted colour and a rounding of 4, which is half its width.
        if (scroll.verticalScroller.slider.Q(null, Slider.draggerUssClassName) is VisualElement dragger) { dragger.style.width = 8; dragger.style.backgroundColor = Muted; Round(dragger, 4); }
    }

    /// <summary>
    /// Builds one table row in which the first caption stretches and each further column keeps a
    /// fixed width. For example, MakeTableRow("A", false, true, ("12", 60)) gives a tinted row with
    /// a growing size-13 label followed by a 60px size-12 cell.
    /// </summary>
    internal static VisualElement MakeTableRow(string first, bool heading, bool selected, params (string caption, int width)[] columns)
    {
        Label MakeCell(string caption, int dataSize)
        {
            // Header cells ignore dataSize and always use the size-11 muted header label.
            if (heading) return MakeTableHeaderLabel(caption);
            Label label = MakeLabel(caption, dataSize, Ink);
            label.style.unityFontStyleAndWeight = FontStyle.Normal;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            return label;
        }
        VisualElement row = MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        row.style.minHeight = 30;
        row.style.paddingLeft = row.style.paddingRight = 10;
        row.style.backgroundColor = selected ? AccentBackground : Color.clear;
        row.style.borderBottomWidth = 1;
        row.style.borderBottomColor = Divider;
        // Header styling runs after the row defaults, so its 29 minimum height and window
        // background replace the 30 height and the selection tint.
        if (heading) StyleTableHeader(row);
        Label firstLabel = MakeCell(first, 13);
        firstLabel.style.flexGrow = 1;
        Truncate(firstLabel);
        row.Add(firstLabel);
        foreach (var (caption, width) in columns)
        {
            // flexShrink 0 keeps fixed columns at their width, so only the first cell gives up
            // space.
            Label cell = MakeCell(caption, 12); cell.style.width = width; cell.style.flexShrink = 0;
            row.Add(cell);
        }
        return row;
    }
}

internal sealed class ObjectListColumns : VisualElement
{
    internal const int ActionSlotWidth = 114;
    /// <summary>
    /// Item height that FitToList sets on the list while compact, when data rows stack their
    /// identity line above their actions.
    /// </summary>
    private const int CompactHeight = 72;
    private readonly VisualElement identity;
    private readonly bool heading;

    internal ObjectListColumns(int actionWidth, bool heading, string nameCaption, string actionsCaption, params (int width, string caption)[] metrics)
    {
        this.heading = heading;
        ListControls.StyleObjectListRow(this);
        style.alignItems = Align.Center;
        if (heading) ListControls.StyleTableHeader(this);
        identity = MakeActionRow();
        identity.style.flexWrap = Wrap.NoWrap;
        identity.style.minWidth = 0;
        Add(identity);
        // nameCaption is the column title in a header row and the shown name in a data row.
        NameLabel = heading ? ListControls.MakeTableHeaderLabel(nameCaption) : MakeLabel(nameCaption, 12, Ink);
        NameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        ListControls.StyleObjectListName(NameLabel);
        identity.Add(NameLabel);
        Metrics = new Label[metrics.Length];
        for (int index = 0; index < metrics.Length; index++)
        {
            (int width, string caption) = metrics[index];
            // Labels are stored in Metrics in the same order as the metrics argument, so callers
            // can update a cell by its index.
            Label label = Metrics[index] = heading ? ListControls.MakeTableHeaderLabel(caption) : MakeLabel(caption, 12, Muted);
            label.style.width = width;
            label.style.flexShrink = 0;
            label.style.marginRight = 8;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            Truncate(label);
            identity.Add(label);
        }
        Actions = MakeActionRow();
        Actions.style.flexWrap = Wrap.NoWrap;
        Actions.style.flexShrink = 0;
        Actions.style.width = actionWidth;
        // maxWidth 100% stops the fixed actionWidth from overflowing a row that is narrower than
        // it.
        Actions.style.maxWidth = Length.Percent(100);
        Add(Actions);
        if (heading)
        {
            Label header = ListControls.MakeTableHeaderLabel(actionsCaption);
            header.style.marginLeft = 4;
            Actions.Add(header);
        }
        // Every instance starts in the wide layout, which matches the initial compact value of
        // false in FitToList.
        Arrange(false);
    }

    internal Label NameLabel { get; }
    internal Label[] Metrics { get; }
    internal VisualElement Actions { get; }

    internal void Arrange(bool compact)
    {
        // Only data rows stack into a column. A compact header stays a row and hides its actions
        // header instead.
        bool narrow = compact && !heading;
        style.flexDirection = narrow ? FlexDirection.Column : FlexDirection.Row;
        style.justifyContent = Justify.Center;
        identity.style.flexGrow = narrow ? 0 : 1;
        // In the wide layout, identity grows from basis 0 to fill what the fixed-width actions
        // leave; when stacked, it spans the full width at its natural height.
        identity.style.flexBasis = narrow ? StyleKeyword.Auto : new Length(0);
        identity.style.width = narrow ? Length.Percent(100) : StyleKeyword.Auto;
        Actions.style.display = heading && compact ? DisplayStyle.None : DisplayStyle.Flex;
        Actions.style.alignSelf = narrow ? Align.FlexEnd : Align.Center;
        Actions.style.marginTop = narrow ? 4 : 0;
    }

    /// <summary>
    /// Registers a geometry listener on the list's viewport that sets this element's width to the
    /// viewport width and switches layout whenever that width crosses minimumWideWidth.
    /// </summary>
    internal void FitToList(ListView list, int minimumWideWidth, Action<bool> reflow)
    {
        bool compact = false;
        list.Q<ScrollView>().contentViewport.RegisterCallback<GeometryChangedEvent>(change =>
        {
            float width = change.newRect.width;
            // Widths of zero or less are ignored, so the last layout stays in place.
            if (width <= 0) return;
            style.width = width;
            bool narrow = width < minimumWideWidth;
            // Layout work happens only when the mode changes. With minimumWideWidth 600, widths of
            // 640 and then 580 switch to compact once, and a later 570 only updates the width.
            if (compact == narrow) return;
            compact = narrow;
            Arrange(compact);
            // The caller's reflow runs after this element rearranges and before the list's item
            // height changes.
            reflow(compact);
            list.fixedItemHeight = compact ? CompactHeight : ListControls.ObjectListRowHeight;
        });
    }
}
