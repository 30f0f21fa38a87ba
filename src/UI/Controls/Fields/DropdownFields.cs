/*
 * Builds a fixed-size, themed UI Toolkit dropdown and restyles the popup menu it opens.
 * MakeDropdown sizes the field, hides its label, and styles the input frame, text and arrow glyph.
 * It then hooks pointer and submit events in the trickle-down phase, so every attempt to open the
 * menu schedules UpdateMenu. UpdateMenu finds the open menu's scroll view in the field's panel and
 * styles it and its items. A marker class on the view makes later calls for the same menu do
 * nothing.
 */
using System.Collections.Generic;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls.Fields;

internal static class DropdownFields
{
    /// <summary>Dropdown field: fixed-height row, full-width text, and a compact theme
    /// popup list (Surface panel, AccentBackground hover).</summary>
    internal static DropdownField MakeDropdown(List<string> choices, int index, int width)
    {
        // A null label is passed, and index picks the choice shown at first.
        var field = new DropdownField(null, choices, index);
        field.style.width = width;
        field.style.maxWidth = Length.Percent(100); // truncate in narrow rows, never widen a card
        field.style.height = 32;
        field.style.flexShrink = 0;
        field.style.fontSize = 12;
        field.labelElement.style.display = DisplayStyle.None; // sibling .row-label already names the row's setting
        // Each part lookup is null-checked, so a missing part leaves the field working but
        // unstyled there.
        var textField = field.Q(null, PopupField<string>.inputUssClassName);
        if (textField != null)
        {
            UiStyle.StyleControlFrame(textField, UiStyle.WindowBackground);
            textField.style.flexDirection = FlexDirection.Row;
            textField.style.alignItems = Align.Center;
            textField.style.paddingLeft = textField.style.paddingRight = 10;
            var text = textField.Q<TextElement>();
            if (text != null)
            {
                UiStyle.Truncate(text);
                text.style.flexGrow = 1;
                text.style.unityTextAlign = TextAnchor.MiddleLeft;
            }
            var arrow = textField.Q(null, BasePopupField<string, string>.arrowUssClassName);
            if (arrow != null)
            {
                arrow.Add(UiStyle.MakeLabel("▾", 12, UiStyle.Muted));
                arrow.style.flexShrink = 0;
            }
        }
        // Style the popup menu once the dropdown has opened it, two scheduler ticks later.
        field.RegisterCallback<PointerUpEvent>(_ => ScheduleMenuStyling(field), TrickleDown.TrickleDown);
        // Press, release and keyboard submit all schedule styling, which covers mouse and keyboard
        // opening; the repeat calls are harmless because of the marker class.
        field.RegisterCallback<PointerDownEvent>(_ => ScheduleMenuStyling(field), TrickleDown.TrickleDown);
        field.RegisterCallback<NavigationSubmitEvent>(_ => ScheduleMenuStyling(field), TrickleDown.TrickleDown);
        return field;
    }

    private static void ScheduleMenuStyling(DropdownField field)
    {
        // The nesting gives the two-tick delay: the outer action runs on the next tick and only
        // then queues UpdateMenu.
        field.schedule.Execute(() => field.schedule.Execute(() => UpdateMenu(field)));
    }

    private static void UpdateMenu(DropdownField field)
    {
        var parent = field.panel;
        // The search covers the whole panel tree, not just the field, because the menu is not a
        // child of the field; the first match is used.
        var views = parent?.visualTree.Query<ScrollView>(null, GenericDropdownMenu.containerInnerUssClassName);
        var view = views?.First();
        if (view == null)
        {
            return;
        }
        // Without this marker, every open would register more hover callbacks on the same items.
        if (!view.ClassListContains("roomtools-styled-menu"))
        {
            view.AddToClassList("roomtools-styled-menu");
            ListControls.StyleScrollView(view);
            view.style.backgroundColor = UiStyle.Surface;
            view.parent.style.position = Position.Absolute;
            view.parent.parent.style.position = Position.Absolute;
            UiStyle.Outline(view);
            UiStyle.Round(view, 6);
            view.Query(null, GenericDropdownMenu.itemUssClassName).ForEach(item =>
            {
                item.style.minHeight = 30;
                item.style.paddingLeft = item.style.paddingRight = 8;
                item.style.justifyContent = Justify.Center;
                var text = item.Q<Label>();
                if (text != null)
                {
                    UiStyle.Truncate(text); // long preset names must not paint past the narrow dropdown
                    text.style.color = UiStyle.Ink;
                    text.style.fontSize = 12;
                    text.tooltip = text.text;
                    // Items copy the field's resolved font so the list matches the closed
                    // dropdown.
                    text.style.unityFontDefinition = field.resolvedStyle.unityFontDefinition;
                    // Choice names containing tag-like text are shown literally.
                    text.enableRichText = false;
                }
                item.RegisterCallback<PointerEnterEvent>(_ => item.style.backgroundColor = UiStyle.AccentBackground);
                item.RegisterCallback<PointerLeaveEvent>(_ => item.style.backgroundColor = UiStyle.Surface);
            });
        }
    }
}
