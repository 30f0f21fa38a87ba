/*
 * Adds a search field, or a search field paired with a category dropdown, to a toolbar and returns
 * the fields so callers can attach their own handlers.
 */
namespace RoomTools.UI.Controls;
using static RoomTools.UI.Styling.UiStyle;

internal static class SearchFilters
{
    internal static TextField AddSearch(VisualElement toolbar, string hint)
    {
        TextField field = Fields.TextFields.MakeTextField(252, TextAnchor.MiddleLeft);
        // The hint serves as both the placeholder and the tooltip.
        field.textEdition.placeholder = field.tooltip = hint;
        field.style.flexShrink = 1;
        toolbar.Add(field);
        return field;
    }

    internal static (TextField search, DropdownField category) AddSearchAndCategory(VisualElement toolbar, string searchHint, string categoryHint, List<string> choices, int index)
    {
        VisualElement row = MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        row.style.flexShrink = 0;
        // 408px is the 252px search field, its 8px right margin and the 148px dropdown. With
        // maxWidth 100% and flexShrink 1 on both fields, the pair shrinks together in a narrow
        // toolbar.
        row.style.width = 252 + 8 + 148;
        row.style.maxWidth = Length.Percent(100);
        row.style.marginBottom = 4;
        toolbar.Add(row);
        TextField search = AddSearch(row, searchHint);
        search.style.marginRight = 8;
        DropdownField category = Fields.DropdownFields.MakeDropdown(choices, index, 148);
        category.tooltip = categoryHint;
        category.style.flexShrink = 1;
        row.Add(category);
        return (search, category);
    }
}
