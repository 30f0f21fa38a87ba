/*
 * Shows a hidden, full-size overlay that asks the user to confirm an action started by a button.
 * Show finds the overlay in the source's panel, resets it, and takes its title from the source's
 * text. While visible, it listens for the source leaving the panel and for any press in the panel.
 * Dismiss undoes both registrations, blurs focus inside the overlay, clears the stored state and
 * hides it. Cancel, a press outside the overlay, and detaching the source all lead there. Confirm
 * dismisses first, then runs the action only if the source is still enabled.
 */
using System;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
namespace RoomTools.UI.Controls;
// Small destructive-action confirmation. The caller supplies its action and caption;
// the overlay owns the shared alert styling and dismissal behavior.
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
        // The root ignores picking, so presses on the empty area reach the elements underneath and
        // the panel-wide handler sees them as outside the overlay.
        pickingMode = PickingMode.Ignore;
        this.StretchToParentSize();
        style.alignItems = Align.Center;
        style.justifyContent = Justify.Center;
        style.paddingLeft = style.paddingRight = 12;
        style.display = DisplayStyle.None;
        card = UiStyle.MakeCard();
        card.style.width = 460;
        card.style.maxWidth = Length.Percent(100);
        card.style.marginBottom = 0;
        Add(card);
        title = UiStyle.MakeHeading(string.Empty, 15);
        card.Add(title);
        detail = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Muted);
        detail.style.whiteSpace = WhiteSpace.Normal;
        detail.style.marginBottom = 8;
        card.Add(detail);
        var actions = UiStyle.MakeActionRow();
        actions.style.justifyContent = Justify.FlexEnd;
        // A lambda wraps Dismiss because the parameterless overload returns bool and does not fit
        // Action.
        cancel = Buttons.MakeButton(cancelCaption, () => Dismiss());
        confirm = Buttons.MakeButton(string.Empty, Confirm);
        actions.Add(cancel);
        actions.Add(confirm);
        card.Add(actions);
    }

    // Reuses one overlay per panel, avoiding duplicate owners and repeated allocations.
    internal static void Show(Button source, string caption, Action action, string message = null, bool caution = false)
    {
        // Does nothing if the source is disabled, is not in a panel, or its panel contains no
        // overlay.
        if (!source.enabledInHierarchy || source.panel?.visualTree.Q<ConfirmationOverlay>() is not { } overlay)
        {
            return;
        }

        // Clearing the previous state first removes the earlier trigger's callbacks before new
        // ones are added.
        overlay.Dismiss();
        overlay.trigger = source;
        overlay.execute = action;
        overlay.title.text = source.text;
        overlay.detail.text = message ?? string.Empty;
        overlay.detail.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        overlay.confirm.text = caption;
        overlay.confirm.style.backgroundColor = caution ? UiStyle.Warning : UiStyle.Danger;
        overlay.confirm.style.color = UiStyle.Surface;
        overlay.style.display = DisplayStyle.Flex;
        source.RegisterCallback<DetachFromPanelEvent>(overlay.OnSourceDetached);
        // Registered in the trickle-down phase on the root, so the overlay sees every press in the
        // panel before its target does.
        overlay.panel.visualTree.RegisterCallback<PointerDownEvent>(overlay.OnPointerDown, TrickleDown.TrickleDown);
        overlay.cancel.Focus();
    }

    // Explicit cleanup hook for owners that can close while an overlay is visible.
    internal static void Dismiss(VisualElement scope)
    {
        var overlay = scope.panel?.visualTree.Q<ConfirmationOverlay>();
        var owner = overlay?.trigger;
        // The overlay closes only when its trigger is the scope or lies inside it. This way,
        // closing one owner does not dismiss an overlay started from somewhere else.
        if (owner != null && (owner == scope || scope.Contains(owner)))
        {
            overlay.Dismiss();
        }
    }

    internal bool ContainsPointer(Vector2 pointer) => trigger != null && card.worldBound.Contains(pointer);

    internal bool Dismiss()
    {
        // Returns false when nothing is shown, and true when it actually closed the overlay.
        if (trigger == null)
        {
            return false;
        }

        trigger.UnregisterCallback<DetachFromPanelEvent>(OnSourceDetached);
        panel?.visualTree.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
        // Blurring here keeps focus from staying on a button that is about to be hidden.
        if (focusController?.focusedElement is VisualElement focused && Contains(focused))
        {
            focused.Blur();
        }

        trigger = null;
        execute = null;
        style.display = DisplayStyle.None;
        return true;
    }

    private void OnSourceDetached(DetachFromPanelEvent evt) => Dismiss();

    private void OnPointerDown(PointerDownEvent evt)
    {
        if (evt.target is VisualElement target && !Contains(target))
        {
            Dismiss();
        }
    }

    private void Confirm()
    {
        // The action is read before Dismiss clears it, and is dropped if the source became
        // disabled after Show. Because the overlay is already reset when the action runs, the
        // action can open a new confirmation.
        var action = trigger?.enabledInHierarchy == true ? execute : null;
        Dismiss();
        action?.Invoke();
    }
}
