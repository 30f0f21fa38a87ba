/*
 * Builds a styled card with an optional heading line and an optional hint below it, followed by a
 * Body for content. The heading line puts the caption on the left and an Actions row on the right.
 * Callers add content with AddContent and buttons to Actions, and call FillBody when the card
 * should stretch.
 */
namespace RoomTools.UI.Controls;
using UnityEngine.UIElements;
using static RoomTools.UI.Styling.UiStyle;

internal class SectionCard : VisualElement
{
    internal SectionCard(string caption = null, string hint = null)
    {
        StyleCard(this);
        if (!string.IsNullOrWhiteSpace(caption) || !string.IsNullOrWhiteSpace(hint))
        {
            VisualElement heading = MakeActionRow();
            heading.style.justifyContent = Justify.SpaceBetween;
            heading.style.marginBottom = 6;
            Add(heading);
            if (!string.IsNullOrWhiteSpace(caption))
            {
                Label label = MakeHeading(caption, 15);
                label.style.marginBottom = 0;
                heading.Add(label);
            }
            // Actions is created whenever either text is given, so a card with only a hint still
            // has an empty, right-aligned actions area in its heading.
            Actions = MakeActionRow();
            Actions.style.justifyContent = Justify.FlexEnd;
            heading.Add(Actions);
            if (!string.IsNullOrWhiteSpace(hint))
            {
                Label description = MakeLabel(hint, 11, Muted);
                description.style.whiteSpace = WhiteSpace.Normal;
                description.style.marginBottom = 6;
                Add(description);
            }
        }
        else
        {
            // With neither caption nor hint, Actions still exists but is hidden and never
            // attached. Callers can add to it without a null check, and nothing appears.
            Actions = MakeActionRow();
            Actions.style.display = DisplayStyle.None;
        }

        Body = new VisualElement();
        // By default Body sizes to its content; FillBody switches it to take the remaining height.
        Body.style.flexGrow = 0;
        Body.style.flexBasis = StyleKeyword.Auto;
        Body.style.minWidth = 0;
        Body.style.minHeight = 0;
        Add(Body);
    }

    internal VisualElement Body { get; }
    internal VisualElement Actions { get; }

    internal void AddContent(VisualElement content) => Body.Add(content);

    internal void FillBody()
    {
        Body.style.flexGrow = 1;
        Body.style.flexBasis = 0;
    }
}
