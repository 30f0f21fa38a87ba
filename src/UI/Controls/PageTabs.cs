/*
 * Shows a title, a tab strip and a body that holds one page at a time. Select is handed to the
 * strip as its callback and also drives the strip's highlight. Pages that are not shown are
 * detached from the body but kept in the array for later.
 */
namespace RoomTools.UI.Controls;
using static RoomTools.UI.Styling.UiStyle;

internal sealed class PageTabs : VisualElement
{
    private readonly VisualElement[] pages;
    private readonly VisualElement body;
    private readonly TabStrip tabs;

    internal PageTabs(string title, params (string caption, VisualElement page)[] pages)
    {
        style.flexGrow = 1;
        style.minHeight = 0;
        Add(MakePageTitle(title));
        this.pages = Array.ConvertAll(pages, page => page.page);
        tabs = new TabStrip(0, Select, Array.ConvertAll(pages, page => page.caption));
        tabs.style.marginBottom = 14;
        Add(tabs);
        body = new VisualElement();
        body.style.flexGrow = 1;
        body.style.flexBasis = 0;
        body.style.minWidth = 0;
        body.style.minHeight = 0;
        Add(body);
        Select(0);
    }

    internal int Selected { get; private set; }

    internal void Select(int index)
    {
        VisualElement page = pages[index];
        // Selecting the page already in the body returns early, leaving Selected and the strip
        // unchanged.
        if (page.parent == body) return;
        Selected = index;
        tabs.Select(index);
        body.Clear();
        body.Add(page);
    }
}
