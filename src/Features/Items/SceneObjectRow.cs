/*
 * Draws one row of the scene item list: name, distance and value columns, plus action buttons to
 * move the item to the host, move the player near it, recharge it or restore its value, and a last
 * button that deletes equipment or toggles per-item protection. Rows are reused. Bind stores the
 * entry and works out per-category flags, Refresh rebuilds labels and button availability from the
 * live object, and Unbind closes any open delete confirmation. Each action passes the run callback
 * the target, a function that does the work, and a message key to report success.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Items;

internal sealed class SceneObjectRow : VisualElement {
    private readonly Localization.UiText text;
    private readonly bool vehicles;
    private readonly SceneItemProtection protection;
    private readonly Button move;
    private readonly Button movePlayer;
    private readonly Button extra;
    private readonly Button last;
    private Game.SceneItems.Entry entry;
    /// <summary>
    /// These flags are set by Bind and read by the click handlers and by Refresh, so they always
    /// describe the entry currently bound to the row.
    /// </summary>
    private bool restoreValue;
    private bool rechargeable;
    private bool equipment;
    private bool protectable;

    internal UI.Controls.ObjectListColumns Cells { get; }
    private Label Distance => Cells.Metrics[0];
    /// <summary>
    /// Null when the columns hold only one metric. All value updates skip the column in that case.
    /// </summary>
    private Label Value => Cells.Metrics.Length > 1 ? Cells.Metrics[1] : null;

    internal SceneObjectRow(Localization.UiText text, SceneItemProtection protection,
        Action<PhysGrabObject, Func<PhysGrabObject, string>, string> run, bool vehicles, int actionWidth) {
        this.text = text;
        this.vehicles = vehicles;
        this.protection = protection;

        Cells = MakeColumns(text, actionWidth, false);
        Cells.style.flexGrow = 1;
        Add(Cells);
        move = AddAction("sceneItemMove", () => {
            // The handlers read entry when clicked, not when created, so a reused row always acts
            // on the object it currently shows. A destroyed object tests false and the click is
            // ignored.
            if (entry.Object)
                run(entry.Object, Game.SceneItems.TryMoveToHost, vehicles ? "sceneVehicleMoved" : "sceneItemMoved");
        }, UI.Controls.Buttons.ButtonTone.Primary);
        movePlayer = AddAction("sceneObjectGoTo", () => {
            if (entry.Object) run(entry.Object, Game.PlayerRoster.TryMoveNear, "playerMoveSent");
        });
        extra = AddAction("sceneItemRecharge", () => {
            if (!entry.Object) return;
            // Bind never sets both flags: restoreValue applies only to valuables and orbs, and
            // rechargeable only to equipment and vehicles.
            if (restoreValue) run(entry.Object, Game.SceneItemActions.TryRestoreValue, "sceneItemValueRestored");
            else if (rechargeable) run(entry.Object, Game.SceneItems.TryRecharge, "sceneItemRecharged");
        });
        // Without a protection object no last button is created. last stays null, and every later
        // use of it checks for that.
        if (protection == null) return;
        var itemAction = AddAction("sceneItemEnableProtection");
        last = itemAction;
        itemAction.clicked += () => {
            // The target and the shop flag are captured when clicked, so a confirmed delete acts
            // on the object the prompt named.
            PhysGrabObject target = entry.Object;
            if (!target) return;
            if (equipment) {
                // A blocked delete does nothing here; the tooltip set by Refresh tells the user
                // why.
                if (Game.SceneItemActions.DeleteEquipmentBlockReason(target) != null) return;
                bool shopItem = Game.SceneItems.IsShopItem(target.GetComponent<ItemAttributes>());
                UI.Controls.ConfirmationOverlay.Show(itemAction, text["sceneEquipmentConfirmDelete"],
                    () => run(target, Game.SceneItemActions.TryDeleteEquipment,
                        shopItem ? "sceneShopItemDeleted" : "sceneEquipmentDeleted"),
                    text.Format(shopItem ? "sceneShopItemDeletePrompt" : "sceneEquipmentDeletePrompt", Cells.NameLabel.text));
                return;
            }
            if (!protectable) return;
            // Asks for the opposite of the current state. SetIndividualProtection can still
            // refuse, and its reason string is passed back through run.
            bool enable = !protection.IsIndividuallyProtected(target);
            run(target, item => protection.SetIndividualProtection(item, enable),
                enable ? "sceneItemProtected" : "sceneItemProtectionRemoved");
        };
    }

    internal void Bind(Game.SceneItems.Entry item, string name, bool compact, Vector3? origin) {
        // Unbinding first closes any confirmation opened for the previous item, so it cannot be
        // confirmed against the new one.
        Unbind();
        entry = item;
        equipment = item.Category == Game.SceneItems.Kind.Equipment;
        restoreValue = item.Category is Game.SceneItems.Kind.Valuable or Game.SceneItems.Kind.Orb;
        protectable = restoreValue || item.Category == Game.SceneItems.Kind.CosmeticBox;
        movePlayer.style.display = DisplayStyle.Flex;
        // For example, a piece of equipment with an ItemBattery is rechargeable, while a valuable
        // with a battery is not, because restoreValue takes over for valuables.
        rechargeable = (equipment || item.Category == Game.SceneItems.Kind.Vehicle)
            && item.Object && item.Object.TryGetComponent(out ItemBattery _);
        Cells.NameLabel.text = Cells.NameLabel.tooltip = name;
        Cells.Arrange(compact);
        // The button is hidden rather than collapsed, so it keeps its slot and the action columns
        // stay aligned from row to row.
        extra.style.visibility = restoreValue || rechargeable ? Visibility.Visible : Visibility.Hidden;
        extra.text = text[restoreValue ? "sceneItemRestoreValue" : "sceneItemRecharge"];
        extra.style.backgroundColor = restoreValue
            ? UI.Styling.UiStyle.WarningBackground : UI.Styling.UiStyle.Accent;
        extra.style.color = restoreValue ? UI.Styling.UiStyle.Warning : UI.Styling.UiStyle.Surface;
        if (last != null) {
            last.style.visibility = equipment || protectable ? Visibility.Visible : Visibility.Hidden;
            last.style.color = equipment ? UI.Styling.UiStyle.Danger : UI.Styling.UiStyle.Accent;
            // Clears any selected look left from an earlier binding. Refresh sets it again for
            // protectable items.
            UI.Controls.Buttons.SetButtonSelected(last, false, equipment
                ? UI.Styling.UiStyle.DangerBackground : UI.Styling.UiStyle.Surface);
        }
        Refresh(origin);
    }

    internal void Unbind() {
        if (last != null) UI.Controls.ConfirmationOverlay.Dismiss(last);
        entry = default;
    }

    internal void Refresh(Vector3? origin) {
        PhysGrabObject target = entry.Object;
        // Unity's overloaded truth test also catches destroyed objects; the explicit null check
        // covers a row whose entry was reset to default by Unbind.
        if (target == null || !target) {
            if (last != null) {
                UI.Controls.ConfirmationOverlay.Dismiss(last);
                SetAvailability(last, "sceneItemGone");
            }
            Distance.text = "—";
            if (Value != null)
                Value.text = Value.tooltip = "—";
            SetAvailability(move, "sceneItemGone");
            SetAvailability(movePlayer, "sceneItemGone");
            SetAvailability(extra, "sceneItemGone");
            return;
        }

        // The distance is rounded to a whole number; for example, 12.6 units to the host becomes
        // 13.
        Distance.text = origin.HasValue
            ? text.Format("sceneItemDistance", Mathf.RoundToInt(Vector3.Distance(origin.Value, target.transform.position)))
            : "—";
        if (Value != null) {
            Label valueLabel = Value;
            // Vehicles show their stored value and other items their own value. A null reading
            // shows a dash.
            string valueText = (vehicles ? Game.SceneItems.ReadStoredValue(target) : Game.SceneItems.ReadValue(target)) is { } value
                ? "$" + SemiFunc.DollarGetString(value) : "—";
            valueLabel.tooltip = valueLabel.text = valueText;
        }
        SetAvailability(move, Game.SceneItems.MoveToHostBlockReason(target));
        // Going to the object is allowed if the player can be moved there directly, or if a
        // request can be sent through RoomAdmins.
        SetAvailability(movePlayer, Game.PlayerRoster.CanMoveNear(target) ? null
            : Game.RoomAdmins.Instance?.CanRequest == true ? null : "sceneItemMoveUnavailable");
        if (restoreValue) SetAvailability(extra, Game.SceneItemActions.RestoreValueBlockReason(target));
        else if (rechargeable) SetAvailability(extra, Game.SceneItems.RechargeBlockReason(target, out _));
        if (last == null) return;
        if (equipment) {
            string blocked = Game.SceneItemActions.DeleteEquipmentBlockReason(target);
            // Closes an open confirmation as soon as deleting becomes blocked, so a stale prompt
            // cannot be confirmed.
            if (blocked != null) UI.Controls.ConfirmationOverlay.Dismiss(last);
            last.text = text["sceneEquipmentDelete"];
            string help = target.TryGetComponent(out ItemAttributes attributes)
                && Game.SceneItems.IsShopItem(attributes)
                ? "sceneShopItemDeleteHint" : "sceneEquipmentDeleteHint";
            // When deleting is allowed, the tooltip shows the hint for a shop item or for ordinary
            // equipment; otherwise it shows the blocking reason.
            SetAvailability(last, blocked, help);
            return;
        }
        if (!protectable || protection == null) return;
        bool isSelected = protection.IsIndividuallyProtected(target);
        last.text = text[isSelected ? "sceneItemRemoveProtection" : "sceneItemEnableProtection"];
        UI.Controls.Buttons.SetButtonSelected(last, isSelected,
            UI.Styling.UiStyle.Surface, UI.Styling.UiStyle.AccentBackground);
        SetAvailability(last, protection.IndividualProtectionBlockReason(target));
    }

    private Button AddAction(string key, Action action = null,
            UI.Controls.Buttons.ButtonTone tone = UI.Controls.Buttons.ButtonTone.Standard) {
        var result = UI.Controls.Buttons.MakeButton(text[key], action, tone);
        UI.Controls.ListControls.AddListActionSlot(Cells.Actions, result);
        return result;
    }

    private void SetAvailability(Button button, string blocked, string help = null) {
        UI.Styling.UiStyle.SetControlEnabled(button, blocked == null);
        string key = blocked ?? help;
        // The tooltip shows the blocking reason first, then the help key, and falls back to the
        // button's own text when neither is set.
        button.tooltip = key != null ? text[key] : button.text;
    }

    /// <summary>
    /// Heading and item rows are built here with the same widths so their columns line up. Item
    /// rows get empty captions, and Bind and Refresh fill in their text.
    /// </summary>
    internal static UI.Controls.ObjectListColumns MakeColumns(Localization.UiText text,
            int actionWidth, bool heading) => new(actionWidth, heading,
        heading ? text["sceneObjectName"] : "", heading ? text["sceneObjectActions"] : "",
        (65, heading ? text["sceneObjectDistance"] : string.Empty),
        (76, heading ? text["sceneObjectValue"] : ""));
}
