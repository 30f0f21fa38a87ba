/*
 * Host actions on a single grabbed scene object: refilling a damaged valuable's value and deleting
 * a piece of equipment along with its saved stats entry. Each action has a BlockReason method that
 * returns a reason key, or null when the action is allowed. The matching Try method runs that
 * check again before acting, so a change of state since the first check still yields a reason.
 * Both Try methods sync transforms before the cart test.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

internal static class SceneItemActions
{
    private static readonly FieldInfo InstanceName =
        AccessTools.Field(typeof(ItemAttributes), "instanceName");
    private static readonly FieldInfo BlockExtraction =
        AccessTools.Field(typeof(ItemAttributes), "blockExtraction");
    private static readonly FieldInfo OriginalValue =
        AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
    private static readonly FieldInfo CurrentValue =
        AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");

    /// <summary>
    /// True only when the current value is below the original and the impact detector marks the
    /// object as valuable; a missing field makes it false.
    /// </summary>
    private static bool CanRestoreValue(PhysGrabObject obj)
    {
        if (obj && obj!.TryGetComponent(out ValuableObject valuable) &&
            OriginalValue?.GetValue(valuable) is float original &&
            CurrentValue?.GetValue(valuable) is float current && current < original &&
            obj.TryGetComponent(out PhysGrabObjectImpactDetector detector))
            return detector!.isValuable;
        return false;
    }

    internal static string? RestoreValueBlockReason(PhysGrabObject obj)
    {
        if (!SceneItems.CanMoveItems)
            return "sceneItemMoveUnavailable";
        if (SceneItems.MoveBlockReason(obj, false, false, false) is { } blocked)
            return blocked;
        if (!CanRestoreValue(obj))
            return "sceneItemValueFull";
        return null;
    }

    internal static string? TryRestoreValue(PhysGrabObject obj)
    {
        if (RestoreValueBlockReason(obj) is { } reason)
            return reason;
        // Pushes moved transforms into the physics scene so the cart test sees this frame's
        // positions.
        Physics.SyncTransforms();
        if (SceneItems.IsInPhysicalCart(obj))
            return "sceneItemInCart";
        // Success only when Heal returns a positive amount; zero is reported as already full.
        return obj.TryGetComponent(out PhysGrabObjectImpactDetector detector) &&
            detector!.Heal(1f, obj.transform.position) > 0f
                ? null
                : "sceneItemValueFull";
    }

    internal static string? DeleteEquipmentBlockReason(PhysGrabObject obj)
    {
        // Non-hosts pass only when RoomAdmins reports they can send requests.
        if (!SceneItems.CanMoveItems || !StatsManager.instance ||
            !SemiFunc.IsMasterClientOrSingleplayer() &&
            RoomAdmins.Instance?.CanRequest != true)
            return "sceneItemMoveUnavailable";
        if (obj == null || obj!.dead)
            return "sceneItemGone";
        if (SceneItems.MoveBlockReason(obj, false, false, true) is { } blocked)
            return blocked;
        if (GameManager.Multiplayer() &&
            (!PunManager.instance || !obj.TryGetComponent(out PhotonView view) || view.ViewID == 0))
            return "sceneItemMoveUnavailable";
        if (!obj.TryGetComponent(out ItemAttributes attributes) ||
            SceneItems.Classify(obj, out _) != SceneItems.Kind.Equipment)
            return "sceneEquipmentNotRegistered";
        // Shop items need the blockExtraction field because deletion sets it; they need no
        // registered name.
        if (SceneItems.IsShopItem(attributes))
        {
            if (BlockExtraction is null)
                return "sceneItemMoveUnavailable";
            return null;
        }
        if (RegisteredName(attributes) is null)
            return "sceneEquipmentNotRegistered";
        return null;
    }

    /// <summary>
    /// Empty names or names missing from StatsManager's item dictionary give null, which blocks
    /// deletion for non-shop items and skips the stats removal for shop items.
    /// </summary>
    private static string? RegisteredName(ItemAttributes attributes)
        => InstanceName?.GetValue(attributes) is string name &&
           !string.IsNullOrEmpty(name) &&
           StatsManager.instance.item.ContainsKey(name)
               ? name
               : null;

    internal static string? TryDeleteEquipment(PhysGrabObject obj)
    {
        if (DeleteEquipmentBlockReason(obj) is { } reason)
            return reason;
        Physics.SyncTransforms();
        if (SceneItems.IsInPhysicalCart(obj))
            return "sceneItemInCart";
        // The name and shop state are read before the object is destroyed.
        ItemAttributes attributes = obj.GetComponent<ItemAttributes>();
        string? name = RegisteredName(attributes);
        if (SceneItems.IsShopItem(attributes))
        {
            // Shop items are marked blocked from extraction and taken off the shopping list before
            // destruction.
            BlockExtraction!.SetValue(attributes, true);
            ShopManager.instance.ShoppingListItemRemove(attributes);
        }
        obj.DestroyPhysGrabObject();
        if (ItemManager.instance)
            ItemManager.instance!.spawnedItems.Remove(attributes);
        if (name is not null)
        {
            // The stats entry is removed, and in multiplayer a delta sync is sent so clients'
            // dictionaries match.
            StatsManager.instance.ItemRemove(name);
            if (GameManager.Multiplayer())
                PunManager.instance.SyncAllDictionariesDelta();
        }
        return null;
    }
}
