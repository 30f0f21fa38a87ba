/*
 * Builds two layout containers: a captioned group whose fixed-width muted label sits beside a
 * growing Actions row that callers fill, and a plain row toolbar that wraps its controls onto
 * further lines when they no longer fit.
 */
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    internal sealed class ActionGroup : VisualElement
    {
        internal VisualElement Actions { get; }

        internal ActionGroup(string caption)
        {
            style.flexShrink = 0;
            style.borderTopColor = RoomTools.UI.Styling.UiStyle.Divider;
            style.borderTopWidth = 1;
            style.paddingTop = style.paddingBottom = 3;

            var row = RoomTools.UI.Styling.UiStyle.MakeActionRow();
            Add(row);

            var label = RoomTools.UI.Styling.UiStyle.MakeLabel(caption, 11, RoomTools.UI.Styling.UiStyle.Muted);
            // A fixed 84-unit width that never shrinks keeps captions lined up across stacked
            // groups, and normal white space makes long captions wrap inside that width instead of
            // pushing the actions aside.
            label.style.width = 84;
            label.style.flexShrink = 0;
            label.style.whiteSpace = WhiteSpace.Normal;
            row.Add(label);

            // Callers add their buttons to Actions, not to the group; it takes the space left
            // after the label, starting from a 204-unit basis.
            Actions = RoomTools.UI.Styling.UiStyle.MakeActionRow();
            Actions.style.flexGrow = 1;
            Actions.style.flexBasis = 204;
            row.Add(Actions);
        }
    }

    internal sealed class ActionToolbar : VisualElement
    {
        internal ActionToolbar()
        {
            style.flexDirection = FlexDirection.Row;
            style.flexWrap = Wrap.Wrap;
            style.alignItems = Align.Center;
            style.flexShrink = 0;
            style.marginBottom = 6;
        }

        /// <summary>
        /// Controls appear in call order.
        /// </summary>
        internal void AddControl(VisualElement control)
        {
            Add(control);
        }
    }
}
