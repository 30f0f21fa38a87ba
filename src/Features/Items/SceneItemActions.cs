using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Items;

/// <summary>
/// Static helpers for restoring a valuable's worth and deleting equipment. Each Try method and
/// block-reason method returns null when allowed or done, otherwise a text key.
/// </summary>
internal static class SceneItemActions
{
	private static bool CanRestoreValue(PhysGrabObject obj)
	{
		// Restoring is allowed only when the current value is below the original and the impact
		// detector marks the object as valuable. If either reflected field is missing, it is never
		// allowed.
		if (obj && obj.TryGetComponent(out ValuableObject valuable) &&
			OriginalValue?.GetValue(valuable) is float original &&
			CurrentValue?.GetValue(valuable) is float current &&
			current < original &&
			obj.TryGetComponent(out PhysGrabObjectImpactDetector impact))
			return impact.isValuable;
		return false;
	}

	internal static string RestoreValueBlockReason(PhysGrabObject obj)
	{
		if (!SceneItems.CanMoveItems) return "sceneItemMoveUnavailable";
		// All three move requirements are off. Any move block wins; otherwise a value that is not
		// below its original reports as full.
		return SceneItems.MoveBlockReason(obj, false, false, false)
			?? (CanRestoreValue(obj) ? null : "sceneItemValueFull");
	}

	internal static string TryRestoreValue(PhysGrabObject obj)
	{
		if (RestoreValueBlockReason(obj) is { } block) return block;
		// Pushes pending transform changes into physics so the cart check below sees current
		// positions.
		Physics.SyncTransforms();
		if (SceneItems.IsInPhysicalCart(obj)) return "sceneItemInCart";
		// A heal that restores nothing is reported as already full.
		return obj.TryGetComponent(out PhysGrabObjectImpactDetector impact) &&
			impact.Heal(1f, obj.transform.position) > 0f
				? null
				: "sceneItemValueFull";
	}

	internal static string DeleteEquipmentBlockReason(PhysGrabObject obj)
	{
		// Only the host, singleplayer, or an admin who can send requests may delete.
		if (!SceneItems.CanMoveItems || !StatsManager.instance ||
			(!SemiFunc.IsMasterClientOrSingleplayer() && Game.RoomAdmins.Instance?.CanRequest != true))
			return "sceneItemMoveUnavailable";
		if (!obj || obj.dead) return "sceneItemGone";
		if (SceneItems.MoveBlockReason(obj, allowShopItem: false, requireBattery: false,
			requireEquipmentClass: true) is { } move) return move;
		// In multiplayer the object needs a networked view with an assigned ID so the removal can
		// be synced.
		if (GameManager.Multiplayer() &&
			(!PunManager.instance || !obj.TryGetComponent(out PhotonView view) || view.ViewID == 0))
			return "sceneItemMoveUnavailable";
		if (obj.TryGetComponent(out ItemAttributes item) &&
			SceneItems.Classify(obj, out _) == SceneItems.Kind.Equipment)
		{
			// Deleting a shop item writes blockExtraction, so it is refused when that field cannot
			// be found.
			if (SceneItems.IsShopItem(item))
				return BlockExtraction == null ? "sceneItemMoveUnavailable" : null;
			return RegisteredName(item) == null ? "sceneEquipmentNotRegistered" : null;
		}
		// Anything other than equipment with ItemAttributes is refused.
		return "sceneEquipmentNotRegistered";
	}

	private static readonly FieldInfo InstanceName =
		AccessTools.Field(typeof(ItemAttributes), "instanceName");

	private static readonly FieldInfo BlockExtraction =
		AccessTools.Field(typeof(ItemAttributes), "blockExtraction");

	private static readonly FieldInfo OriginalValue =
		AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");

	private static readonly FieldInfo CurrentValue =
		AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");

	private static string RegisteredName(ItemAttributes attributes)
	{
		// A missing or empty name, or one absent from the stats item dictionary, counts as
		// unregistered. This relies on StatsManager.instance being present.
		return InstanceName?.GetValue(attributes) is string name &&
			name.Length > 0 && StatsManager.instance.item.ContainsKey(name) ? name : null;
	}

	internal static string TryDeleteEquipment(PhysGrabObject obj)
	{
		if (DeleteEquipmentBlockReason(obj) is { } block) return block;
		Physics.SyncTransforms();
		if (SceneItems.IsInPhysicalCart(obj)) return "sceneItemInCart";
		// The name and shop flag are read before the object is destroyed.
		var item = obj.GetComponent<ItemAttributes>();
		var registeredName = RegisteredName(item);
		bool shopItem = SceneItems.IsShopItem(item);
		if (shopItem)
		{
			// The item is marked as blocked from extraction and taken off the shopping list before
			// it is destroyed.
			BlockExtraction.SetValue(item, true);
			ShopManager.instance.ShoppingListItemRemove(item);
		}
		obj.DestroyPhysGrabObject();
		if (ItemManager.instance) ItemManager.instance.spawnedItems.Remove(item);
		if (registeredName != null)
		{
			// The stats entry goes only for registered items. Multiplayer clients get the change
			// through a dictionary delta.
			StatsManager.instance.ItemRemove(registeredName);
			if (GameManager.Multiplayer()) PunManager.instance.SyncAllDictionariesDelta();
		}
		return null;
	}
}
