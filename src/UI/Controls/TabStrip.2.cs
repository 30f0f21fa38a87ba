/*
 * Shows a row of tab buttons, tracks which tab is selected and which has focus, and recolors
 * buttons as either changes. Clicking an unselected tab first calls Select and then passes the
 * index to the changed callback. Calling Select from outside repaints without calling the
 * callback. A focused tab's accent outline takes priority over the selection outline.
 */
using System;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls;

internal sealed class TabStrip : VisualElement
{
    private readonly Button[] buttons;
    private int selected = -1;
    /// <summary>
    /// A value of -1 means no tab button holds focus.
    /// </summary>
    private int focused = -1;

    internal TabStrip(int initial, Action<int> changed, params string[] captions)
    {
        style.flexDirection = FlexDirection.Row;
        style.flexWrap = Wrap.NoWrap;
        style.alignSelf = Align.FlexStart;
        style.flexShrink = 0; style.maxWidth = Length.Percent(100);
        style.backgroundColor = UiStyle.SidebarBackground;
        style.paddingLeft = style.paddingRight = 2;
        style.paddingTop = style.paddingBottom = 2;
        UiStyle.Round(this, 8); UiStyle.Outline(this);
        buttons = new Button[captions.Length];
        for (int i = 0; i < captions.Length; i++) {
            int index = i;
            // Clicking the current tab does nothing. Select runs before changed, so the callback
            // sees the strip already updated.
            var button = new Button(() => { if (index != selected) { Select(index); changed(index); } });
            button.text = captions[i]; button.enableRichText = false; button.tooltip = captions[i];
            Buttons.StyleFlatButton(button, Color.clear, UiStyle.Muted, Color.clear);
            button.style.height = 28; button.style.paddingLeft = button.style.paddingRight = 10;
            button.style.marginLeft = button.style.marginRight = 1;
            // Shrinking together with truncation lets captions shorten instead of overflowing the
            // strip's 100% maximum width.
            button.style.flexShrink = 1;
            UiStyle.Round(button, 5); UiStyle.Truncate(button);
            button.RegisterCallback<FocusInEvent>(_ => SetFocus(index, true));
            button.RegisterCallback<FocusOutEvent>(_ => SetFocus(index, false));
            buttons[i] = button; Add(button);
        }
        Select(initial);
    }

    internal void Select(int index)
    {
        // Reselecting the current tab returns early, which skips both state changes and repaints.
        if (index == selected) return;
        int previous = selected;
        selected = index;
        if (previous >= 0) Paint(previous);
        Paint(index);
    }

    private void SetFocus(int index, bool hasFocus)
    {
        // On focus-out, focused is cleared only if it still names this tab, so a later focus-in on
        // another tab is not erased.
        if (hasFocus) focused = index;
        else if (focused == index) focused = -1;
        Paint(index);
    }

    private void Paint(int index)
    {
        var button = buttons[index];
        bool active = index == selected;
        button.style.backgroundColor = active ? UiStyle.AccentBackground : Color.clear;
        button.style.color = active ? UiStyle.Accent : UiStyle.Muted;
        // The outline is the accent for the focused tab, otherwise the selection outline for the
        // active tab, otherwise none.
        UiStyle.SetOutlineColor(button, index == focused ? UiStyle.Accent
            : active ? UiStyle.SelectionOutline : Color.clear);
    }
}
