using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Items;

/// <summary>
/// List row that is rebound to different entries. Its entry may point at an object that has since
/// been destroyed.
/// </summary>
internal sealed class SceneObjectRow : VisualElement
{
	internal ObjectListColumns Cells { get; }
	private readonly UiText text;
	private readonly SceneItemProtection protection;
	private readonly Button move;
	private readonly Button movePlayer;
	private readonly Button extra;
	private readonly Button last;
	private SceneItems.Entry entry;
	private bool restoreValue;
	private bool rechargeable;
	private bool equipment;
	private bool protectable;
	/// <summary>
	/// Metrics[0] is always distance; a value column exists only in non-vehicle lists.
	/// </summary>
	private Label Distance => Cells.Metrics[0];
	private Label Value => Cells.Metrics.Length > 1 ? Cells.Metrics[1] : null;

	internal SceneObjectRow(UiText text, SceneItemProtection protection,
		System.Action<PhysGrabObject, System.Func<PhysGrabObject, string>, string> run,
		bool vehicles, int actionWidth)
	{
		this.text = text;
		this.protection = protection;
		Cells = MakeColumns(text, vehicles, actionWidth, false);
		Cells.style.flexGrow = 1f;
		Add(Cells);
		move = AddAction("sceneItemMove", () =>
		{
			if (entry.Object)
				run(entry.Object, SceneItems.TryMoveToHost, vehicles ? "sceneVehicleMoved" : "sceneItemMoved");
		}, Buttons.ButtonTone.Primary);
		movePlayer = AddAction("sceneObjectGoTo", () =>
		{
			if (entry.Object)
				run(entry.Object, PlayerRoster.TryMoveNear, "playerMoveSent");
		}, Buttons.ButtonTone.Standard);
		// Whether this restores value or recharges is decided by flags set in Bind.
		extra = AddAction("sceneItemRecharge", () =>
	   {
		   if (!entry.Object) return;
		   if (restoreValue)
			   run(entry.Object, SceneItemActions.TryRestoreValue, "sceneItemValueRestored");
		   else if (rechargeable)
			   run(entry.Object, SceneItems.TryRecharge, "sceneItemRecharged");
	   });
		// Without protection there is no last button; every later use of last checks for null.
		if (protection == null) return;
		var itemAction = AddAction("sceneItemEnableProtection");
		last = itemAction;
		itemAction.clicked += () =>
		{
			// Captured now so a confirmation acts on this object even if the row is rebound before
			// it is confirmed.
			PhysGrabObject target = entry.Object;
			if (!target) return;
			if (equipment)
			{
				// Checked again at click time because availability may have changed since the last
				// Refresh.
				if (SceneItemActions.DeleteEquipmentBlockReason(target) != null) return;
				bool shopItem = SceneItems.IsShopItem(target.GetComponent<ItemAttributes>());
				ConfirmationOverlay.Show(itemAction, text["sceneEquipmentConfirmDelete"],
					() => run(target, SceneItemActions.TryDeleteEquipment,
						shopItem ? "sceneShopItemDeleted" : "sceneEquipmentDeleted"),
					text.Format(shopItem ? "sceneShopItemDeletePrompt" : "sceneEquipmentDeletePrompt",
						Cells.NameLabel.text), false);
			}
			else if (protectable)
			{
				// The toggle direction is read at click time, not from the button label.
				bool enable = !protection.IsIndividuallyProtected(target);
				run(target, item => protection.SetIndividualProtection(item, enable),
					enable ? "sceneItemProtected" : "sceneItemProtectionRemoved");
			}
		};
	}

	internal void Bind(SceneItems.Entry item, string name, bool compact, Vector3? origin)
	{
		// Dismisses any open delete confirmation left by the previous entry.
		Unbind();
		entry = item; equipment = item.Category == SceneItems.Kind.Equipment;
		restoreValue = item.Category is SceneItems.Kind.Valuable or SceneItems.Kind.Orb;
		protectable = restoreValue || item.Category == SceneItems.Kind.CosmeticBox;
		movePlayer.style.display = DisplayStyle.Flex;
		rechargeable = (equipment || item.Category == SceneItems.Kind.Vehicle) && item.Object &&
			item.Object.TryGetComponent<ItemBattery>(out _);
		Cells.NameLabel.text = Cells.NameLabel.tooltip = name;
		Cells.Arrange(compact);
		// Hidden rather than removed, so the action columns stay aligned across rows.
		extra.style.visibility = restoreValue || rechargeable ? Visibility.Visible : Visibility.Hidden;
		extra.text = text[restoreValue ? "sceneItemRestoreValue" : "sceneItemRecharge"];
		extra.style.backgroundColor = restoreValue ? UiStyle.WarningBackground : UiStyle.Accent;
		extra.style.color = restoreValue ? UiStyle.Warning : UiStyle.Surface;
		if (last != null)
		{
			last.style.visibility = equipment || protectable ? Visibility.Visible : Visibility.Hidden;
			last.style.color = equipment ? UiStyle.Danger : UiStyle.Accent;
			last.SetButtonSelected(false,
				equipment ? UiStyle.DangerBackground : UiStyle.Surface);
		}
		Refresh(origin);
	}

	internal void Unbind()
	{
		if (last != null) ConfirmationOverlay.Dismiss(last);
		entry = default;
	}

	internal void Refresh(Vector3? origin)
	{
		var obj = entry.Object;
		// The second check catches destroyed Unity objects that are not yet null references.
		if (obj == null || !obj)
		{
			if (last != null) { ConfirmationOverlay.Dismiss(last); SetAvailability(last, "sceneItemGone"); }
			Distance.text = "—";
			if (Value != null) Value.text = Value.tooltip = "—";
			SetAvailability(move, "sceneItemGone");
			SetAvailability(movePlayer, "sceneItemGone");
			SetAvailability(extra, "sceneItemGone"); return;
		}
		// Distance is rounded to a whole number, e.g. 12.4 shows as 12.
		Distance.text = origin is { } point
			? text.Format("sceneItemDistance", Mathf.RoundToInt(Vector3.Distance(point, obj.transform.position)))
			: "—";
		if (Value is { } value) value.text = value.tooltip = SceneItems.ReadValue(obj) is { } dollars
			? "$" + SemiFunc.DollarGetString(dollars) : "—";
		SetAvailability(move, SceneItems.MoveToHostBlockReason(obj));
		SetAvailability(movePlayer,
			PlayerRoster.CanMoveNear(obj) || Game.RoomAdmins.Instance?.CanRequest == true
				? null : "sceneItemMoveUnavailable");
		if (restoreValue) SetAvailability(extra, SceneItemActions.RestoreValueBlockReason(obj));
		else if (rechargeable) SetAvailability(extra, SceneItems.RechargeBlockReason(obj, out _));
		if (last == null) return;
		if (equipment)
		{
			var deleteBlock = SceneItemActions.DeleteEquipmentBlockReason(obj);
			// A confirmation opened earlier is closed once deleting becomes blocked.
			if (deleteBlock != null)
				ConfirmationOverlay.Dismiss(last);
			last.text = text["sceneEquipmentDelete"];
			// When enabled, the tooltip shows a hint that depends on whether the item is a shop
			// item.
			SetAvailability(last, deleteBlock,
				obj.TryGetComponent(out ItemAttributes item) && SceneItems.IsShopItem(item)
					? "sceneShopItemDeleteHint" : "sceneEquipmentDeleteHint");
		}
		else if (protectable && protection != null)
		{
			bool protectedNow = protection.IsIndividuallyProtected(obj);
			last.text = text[protectedNow ? "sceneItemRemoveProtection" : "sceneItemEnableProtection"];
			last.SetButtonSelected(protectedNow, UiStyle.Surface, UiStyle.AccentBackground);
			SetAvailability(last, protection.IndividualProtectionBlockReason(obj));
		}
	}

	private Button AddAction(string key, System.Action action = null,
		Buttons.ButtonTone tone = Buttons.ButtonTone.Standard)
	{
		var button = Buttons.MakeButton(text[key], action, tone);
		Cells.Actions.AddListActionSlot(button);
		return button;
	}

	private void SetAvailability(Button button, string blocked, string help = null)
	{
		button.SetControlEnabled(blocked == null);
		var key = blocked ?? help;
		// With no block and no hint, the tooltip repeats the button label.
		button.tooltip = key != null ? text[key] : ((TextElement)button).text;
	}

	/// <summary>
	/// Shared by the header and the rows so the widths match: distance 65, value 76, with no value
	/// column for vehicles. Rows get empty labels.
	/// </summary>
	internal static ObjectListColumns MakeColumns(UiText text, bool vehicles, int actionWidth,
		bool heading)
	{
		(int, string) distance = (65, heading ? text["sceneObjectDistance"] : string.Empty);
		(int, string)[] metrics = vehicles
			? new[] { distance }
			: new[] { distance, (76, heading ? text["sceneObjectValue"] : string.Empty) };
		return new(actionWidth, heading, heading ? text["sceneObjectName"] : string.Empty,
			heading ? text["sceneObjectActions"] : string.Empty, metrics);
	}
}
