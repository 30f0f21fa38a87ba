/*
 * Intercepts a risky button press with a centred card offering cancel or confirm, and runs the
 * stored action only on confirm. Static Show finds the one overlay in the source button's panel by
 * query, fills the title from the button's text, and while open listens for pointer presses
 * anywhere in the panel and for the source leaving its panel, either of which closes it. Every way
 * out goes through Dismiss, which undoes those registrations and clears the trigger and action.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    internal sealed class ConfirmationOverlay : VisualElement
    {
        private readonly VisualElement card;
        private readonly Label title;
        private readonly Label detail;
        private readonly Button cancel;
        private readonly Button confirm;
        private Button trigger;
        private Action execute;

        internal ConfirmationOverlay(string cancelCaption)
        {
            // The full-size layer ignores picking so presses outside the card reach the elements
            // underneath; the card and its buttons still take input.
            pickingMode = PickingMode.Ignore;
            this.StretchToParentSize();
            style.alignItems = Align.Center;
            style.justifyContent = Justify.Center;
            style.paddingLeft = style.paddingRight = 12;
            // Hidden until Show.
            style.display = DisplayStyle.None;
            card = RoomTools.UI.Styling.UiStyle.MakeCard();
            card.style.width = 460;
            card.style.maxWidth = Length.Percent(100);
            card.style.marginBottom = 0;
            Add(card);
            title = RoomTools.UI.Styling.UiStyle.MakeHeading(string.Empty, 15);
            card.Add(title);
            detail = RoomTools.UI.Styling.UiStyle.MakeLabel(string.Empty, 12, RoomTools.UI.Styling.UiStyle.Muted);
            detail.style.whiteSpace = WhiteSpace.Normal;
            detail.style.marginBottom = 8;
            card.Add(detail);
            var actions = RoomTools.UI.Styling.UiStyle.MakeActionRow();
            actions.style.justifyContent = Justify.FlexEnd;
            // Wrapped in a lambda because the instance Dismiss returns a bool.
            cancel = Buttons.MakeButton(cancelCaption, () => Dismiss());
            confirm = Buttons.MakeButton(string.Empty, Confirm);
            actions.Add(cancel);
            actions.Add(confirm);
            card.Add(actions);
        }

        internal static void Show(Button source, string caption, Action action, string message = null, bool caution = false)
        {
            // Does nothing if the source is disabled, not in a panel, or its panel has no overlay.
            if (!source.enabledInHierarchy || source.panel?.visualTree.Q<ConfirmationOverlay>() is not { } overlay)
                return;
            // Closes any open prompt first so callbacks are never registered twice.
            overlay.Dismiss();
            overlay.trigger = source;
            overlay.execute = action;
            overlay.title.text = source.text;
            overlay.detail.text = message ?? string.Empty;
            overlay.detail.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
            overlay.confirm.text = caption;
            // Caution prompts colour the confirm button with the warning colour, all others with
            // danger.
            overlay.confirm.style.backgroundColor = caution ? RoomTools.UI.Styling.UiStyle.Warning : RoomTools.UI.Styling.UiStyle.Danger;
            overlay.confirm.style.color = RoomTools.UI.Styling.UiStyle.Surface;
            overlay.style.display = DisplayStyle.Flex;
            source.RegisterCallback<DetachFromPanelEvent>(overlay.OnSourceDetached);
            // Listening on the panel root in trickle-down phase catches every press in the panel
            // before its target handles it.
            overlay.panel.visualTree.RegisterCallback<PointerDownEvent>(overlay.OnPointerDown, TrickleDown.TrickleDown);
            // Focus starts on cancel, so the less harmful choice is the default.
            overlay.cancel.Focus();
        }

        internal static void Dismiss(VisualElement scope)
        {
            // Closes the prompt only when its trigger is the scope or sits inside it, leaving
            // prompts started elsewhere open.
            if (scope.panel?.visualTree.Q<ConfirmationOverlay>() is { trigger: not null } overlay && (overlay.trigger == scope || scope.Contains(overlay.trigger)))
                overlay.Dismiss();
        }

        internal bool ContainsPointer(Vector2 pointer)
        {
            // False whenever no prompt is open.
            return trigger != null && card.worldBound.Contains(pointer);
        }

        internal bool Dismiss()
        {
            if (trigger == null) return false;
            trigger.UnregisterCallback<DetachFromPanelEvent>(OnSourceDetached);
            panel?.visualTree.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            // Focus inside the overlay is cleared so a hidden button does not stay focused.
            if (focusController?.focusedElement is VisualElement focused && Contains(focused))
                focused.Blur();
            trigger = null;
            execute = null;
            style.display = DisplayStyle.None;
            return true;
        }

        private void OnSourceDetached(DetachFromPanelEvent evt)
        {
            Dismiss();
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            // Presses inside the overlay, such as on cancel or confirm, leave it open; any other
            // target closes it.
            if (evt.target is VisualElement target && !Contains(target))
                Dismiss();
        }

        private void Confirm()
        {
            // The action is read before Dismiss clears it, and dropped if the trigger became
            // disabled meanwhile. It runs only after dismissal, so the overlay is already closed
            // when the action starts.
            var action = trigger is { enabledInHierarchy: true } ? execute : null;
            Dismiss();
            action?.Invoke();
        }
    }
}
