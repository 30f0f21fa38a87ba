/*
 * A row of text tabs with one highlighted index. Clicking a different tab highlights it and then
 * reports the index through changed; clicking the current tab is ignored. Select lets code move
 * the highlight and never raises changed. Keyboard focus is tracked separately, so the focused tab
 * gets its own outline.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;

namespace RoomTools.UI.Controls
{
    internal sealed class TabStrip : VisualElement
    {
        private readonly Button[] buttons;
        /// <summary>
        /// Both start at -1 for none, so TabStrip(-1, ...) leaves no tab selected because Select
        /// sees no change.
        /// </summary>
        private int selected = -1;
        private int focused = -1;

        internal TabStrip(int initial, Action<int> changed, params string[] captions)
        {
            style.flexDirection = FlexDirection.Row;
            style.flexWrap = Wrap.NoWrap;
            style.alignSelf = Align.FlexStart;
            style.flexShrink = 0;
            style.maxWidth = Length.Percent(100);
            style.backgroundColor = UiStyle.SidebarBackground;
            style.paddingLeft = style.paddingRight = 2;
            style.paddingTop = style.paddingBottom = 2;
            UiStyle.Round(this, 8);
            UiStyle.Outline(this);

            buttons = new Button[captions.Length];
            for (int i = 0; i < buttons.Length; i++)
            {
                int index = i;
                Button button = new Button(() =>
                {
                    if (index == selected) { return; }
                    Select(index);
                    changed(index);
                })
                { text = captions[i], enableRichText = false, tooltip = captions[i] };
                Buttons.StyleFlatButton(button, Color.clear, UiStyle.Muted, Color.clear);
                button.style.height = 28;
                button.style.paddingLeft = button.style.paddingRight = 10;
                button.style.marginLeft = button.style.marginRight = 1;
                // Tabs never wrap, so with the strip capped at its parent's width they shrink and
                // truncate their captions instead.
                button.style.flexShrink = 1;
                UiStyle.Round(button, 5);
                UiStyle.Truncate(button);
                button.RegisterCallback<FocusInEvent>(_ => SetFocus(index, true));
                button.RegisterCallback<FocusOutEvent>(_ => SetFocus(index, false));
                buttons[i] = button;
                Add(button);
            }
            Select(initial);
        }

        internal void Select(int index)
        {
            if (index == selected) { return; }
            int previous = selected;
            selected = index;
            // Only the old and new tabs are repainted; the rest keep their look.
            if (previous >= 0) { Paint(previous); }
            Paint(index);
        }

        private void SetFocus(int index, bool hasFocus)
        {
            // Only a blur of the tab recorded as focused clears the record, so a late FocusOut
            // from the previous tab cannot erase focus that has already moved on.
            if (hasFocus) { focused = index; }
            else if (focused == index) { focused = -1; }
            Paint(index);
        }

        private void Paint(int index)
        {
            VisualElement button = buttons[index];
            bool isSelected = index == selected;
            button.style.backgroundColor = isSelected ? UiStyle.AccentBackground : Color.clear;
            button.style.color = isSelected ? UiStyle.Accent : UiStyle.Muted;
            // The focus outline wins over the selection outline, so a focused selected tab shows
            // the accent border.
            UiStyle.SetOutlineColor(button, index == focused ? UiStyle.Accent
                : isSelected ? UiStyle.SelectionOutline : Color.clear);
        }
    }
}
