/*
 * A page heading with a title on the left and an Actions row on the right, which callers fill with
 * their own controls, plus an optional wrapped description below.
 */
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;

namespace RoomTools.UI.Controls
{
    internal sealed class WorkspaceHeader : VisualElement
    {
        private readonly Label title;
        private readonly Label description;

        internal VisualElement Actions { get; }

        internal WorkspaceHeader(string caption, string hint = null)
        {
            style.flexShrink = 0;
            style.marginBottom = 12;

            VisualElement row = UiStyle.MakeActionRow();
            row.style.justifyContent = Justify.SpaceBetween;
            // Wrapping lets the actions drop under the title when both do not fit on one line.
            row.style.flexWrap = Wrap.Wrap;
            Add(row);

            title = UiStyle.MakeHeading(caption, 20);
            title.style.marginBottom = 0;
            title.style.flexShrink = 1;
            row.Add(title);

            Actions = UiStyle.MakeActionRow();
            Actions.style.justifyContent = Justify.FlexEnd;
            Actions.style.flexShrink = 1;
            row.Add(Actions);

            description = UiStyle.MakeLabel(hint ?? string.Empty, 11, UiStyle.Muted);
            description.style.whiteSpace = WhiteSpace.Normal;
            description.style.marginTop = 4;
            // A null, empty or whitespace-only hint hides the description so it adds no gap;
            // SetDescription applies the same rule when the text changes later.
            description.style.display = string.IsNullOrWhiteSpace(hint) ? DisplayStyle.None : DisplayStyle.Flex;
            Add(description);
        }

        internal void SetCaption(string caption)
        {
            title.text = caption;
        }

        internal void SetDescription(string hint)
        {
            description.text = hint ?? string.Empty;
            description.style.display = string.IsNullOrWhiteSpace(hint) ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
