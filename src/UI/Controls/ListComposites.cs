using System;
using System.Collections.Generic;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls;

/// <summary>Row layouts reused by the object browser and its remote twin, which must read identically.</summary>
internal sealed class ObjectListColumns : VisualElement
{
    internal const int ActionSlotWidth = 114;
    /// <summary>
    /// Height of a stacked row, against ObjectListRowHeight for a wide row.
    /// </summary>
    private const int CompactHeight = 72;

    private readonly VisualElement identity;
    private readonly bool heading;

    internal Label NameLabel { get; }
    internal Label[] Metrics { get; }
    internal VisualElement Actions { get; }

    /// <param name="actionWidth">An exact slot width; callers pass <see cref="ActionSlotWidth" />, so local,
    /// remote and owned action cells occupy the same horizontal band.</param>
    internal ObjectListColumns(int actionWidth, bool heading, string nameCaption, string actionsCaption, params (int Width, string Caption)[] metrics)
    {
        this.heading = heading;
        ListControls.StyleObjectListRow(this);
        style.alignItems = Align.Center;
        if (heading)
        {
            ListControls.StyleTableHeader(this);
        }

        identity = UiStyle.MakeActionRow();
        identity.style.flexWrap = Wrap.NoWrap;
        identity.style.minWidth = 0;
        Add(identity);

        NameLabel = heading ? ListControls.MakeTableHeaderLabel(nameCaption) : UiStyle.MakeLabel(nameCaption, 12, UiStyle.Ink);
        NameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        ListControls.StyleObjectListName(NameLabel);
        identity.Add(NameLabel);

        Metrics = new Label[metrics.Length];
        for (var i = 0; i < metrics.Length; i++)
        {
            var (width, caption) = metrics[i];
            var label = Metrics[i] = heading ? ListControls.MakeTableHeaderLabel(caption) : UiStyle.MakeLabel(caption, 12, UiStyle.Muted);
            label.style.width = width;
            label.style.flexShrink = 0;
            label.style.marginRight = 8;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            UiStyle.Truncate(label);
            identity.Add(label);
        }

        Actions = UiStyle.MakeActionRow();
        Actions.style.flexWrap = Wrap.NoWrap;
        Actions.style.flexShrink = 0;
        // The fixed width keeps action cells aligned across rows; the percentage cap stops them
        // overflowing a row narrower than that.
        Actions.style.width = actionWidth;
        Actions.style.maxWidth = Length.Percent(100);
        Add(Actions);
        if (heading)
        {
            var actions = ListControls.MakeTableHeaderLabel(actionsCaption);
            actions.style.marginLeft = 4;
            Actions.Add(actions);
        }

        // Rows start wide; FitToList switches them once the list's width is known.
        Arrange(false);
    }

    internal void Arrange(bool compact)
    {
        // Only data rows stack into a column; a header always stays a single row.
        var horizontal = compact && !heading;
        style.flexDirection = horizontal ? FlexDirection.Column : FlexDirection.Row;
        style.justifyContent = Justify.Center;
        identity.style.flexGrow = horizontal ? 0 : 1;
        // In a wide row the identity part takes all the width left of the fixed actions; when
        // stacked it spans the row at its natural height.
        identity.style.flexBasis = horizontal ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
        identity.style.width = horizontal ? new StyleLength(Length.Percent(100)) : new StyleLength(StyleKeyword.Auto);
        // A compact header hides its actions caption; compact rows stack their actions under the name.
        Actions.style.display = heading && compact ? DisplayStyle.None : DisplayStyle.Flex;
        Actions.style.alignSelf = horizontal ? Align.FlexEnd : Align.Center;
        Actions.style.marginTop = horizontal ? 4 : 0;
    }

    /// <summary>The list's width decides whether cells share one row.</summary>
    internal void FitToList(ListView list, int minimumWideWidth, Action<bool> reflow)
    {
        // Starts wide, matching the Arrange(false) call in the constructor.
        var compact = false;
        list.Q<ScrollView>().contentViewport.RegisterCallback<GeometryChangedEvent>(change =>
        {
            var width = change.newRect.width;
            // A zero or negative width comes from a layout that is not done yet and would wrongly
            // switch the rows to compact.
            if (width <= 0)
            {
                return;
            }
            // The row follows the viewport's width on every change, even when its mode stays the
            // same.
            style.width = width;
            var narrow = width < minimumWideWidth;
            // Work happens only when the width crosses the threshold: with a minimum of 600, a
            // width of 599 stacks and 600 stays wide.
            if (compact == narrow)
            {
                return;
            }
            compact = narrow;
            Arrange(compact);
            reflow(compact);
            // Virtualized rows take their height from fixedItemHeight, so it follows the layout.
            list.fixedItemHeight = compact ? CompactHeight : ListControls.ObjectListRowHeight;
        });
    }
}

/// <summary>A page switcher: the title and a horizontal tab strip stay put, only the chosen page shows.</summary>
internal sealed class PageTabs : VisualElement
{
    private readonly VisualElement[] pages;
    private readonly VisualElement body;
    private readonly TabStrip tabs;

    internal PageTabs(string title, params (string Caption, VisualElement Page)[] pages)
    {
        style.flexGrow = 1;
        style.minHeight = 0;
        Add(UiStyle.MakePageTitle(title));
        this.pages = Array.ConvertAll(pages, page => page.Page);
        tabs = new TabStrip(0, Select, Array.ConvertAll(pages, page => page.Caption));
        tabs.style.marginBottom = 14;
        Add(tabs);
        body = new VisualElement();
        body.style.flexGrow = 1;
        body.style.minHeight = 0;
        Add(body);
        // Needs at least one page, or indexing page 0 throws.
        Select(0);
    }

    internal int Selected { get; private set; }

    internal void Select(int index)
    {
        var page = pages[index];
        // Picking the page already shown changes nothing.
        if (ReferenceEquals(page.parent, body))
        {
            return;
        }
        Selected = index;
        tabs.Select(index);
        // Clearing only detaches the old page; the pages array still holds it, so its state
        // survives a switch back.
        body.Clear();
        body.Add(page);
    }
}

/// <summary>A search field that any list filters on as you type.</summary>
internal static class SearchFilters
{
    internal static TextField AddSearch(VisualElement toolbar, string hint)
    {
        var search = TextFields.MakeTextField(252, TextAnchor.MiddleLeft);
        search.textEdition.placeholder = search.tooltip = hint;
        search.style.flexShrink = 1;
        toolbar.Add(search);
        return search;
    }

    /// <summary>Keeps the search field and its category dropdown together, so a narrow toolbar breaks
    /// before them, never between them. <paramref name="choices" /> is the caller's list.</summary>
    internal static (TextField Search, DropdownField Category) AddSearchAndCategory(VisualElement toolbar, string searchHint, string categoryHint, List<string> choices, int index)
    {
        var unit = UiStyle.MakeActionRow();
        unit.style.flexWrap = Wrap.NoWrap;
        unit.style.flexShrink = 0;
        // Wide enough for both controls on one row; the toolbar breaks after the unit instead of inside it.
        unit.style.width = 408;
        // In a toolbar narrower than 408 the unit takes the full width, and both controls may
        // shrink.
        unit.style.maxWidth = Length.Percent(100);
        unit.style.marginBottom = 4;
        toolbar.Add(unit);
        var search = AddSearch(unit, searchHint);
        search.style.marginRight = 8;
        var category = DropdownFields.MakeDropdown(choices, index, 148);
        category.tooltip = categoryHint;
        category.style.flexShrink = 1;
        unit.Add(category);
        return (search, category);
    }
}
