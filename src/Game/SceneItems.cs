/*
 * Lists the physics objects in the loaded level, shop or lobby, refills item batteries, and
 * teleports items, carts with their cargo, or vehicles next to the local player. Every action
 * first asks a block-reason method, which returns a string key naming why the action is refused,
 * or null when it may go ahead. Private game fields are read through reflection, and most checks
 * treat an unreadable field as refusing. A move checks every object in the group at one shared
 * offset before any of them is teleported. Moved objects are then protected for one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoomTools.Game;

internal static class SceneItems
{
    /// <summary>
    /// Keyed weakly by GameObject, so a record disappears together with its object. Each value
    /// holds the Time.time until which the object counts as freshly moved.
    /// </summary>
    private static readonly ConditionalWeakTable<GameObject, MoveProtection> MovedItems = new();
    /// <summary>
    /// Each FieldInfo is null if the game type lacks that field. Most readers below use ?. with "is
    /// not false", so a missing field falls on the blocking side.
    /// </summary>
    private static readonly FieldInfo NativeProtectionTime = AccessTools.Field(typeof(PhysGrabObject), "timerAlterIndestructible");
    private static readonly FieldInfo EquipState = AccessTools.Field(typeof(ItemEquippable), "currentState");
    private static readonly FieldInfo DisabledPosition = AccessTools.Field(typeof(AssetManager), "physDisabledPosition");
    private static readonly FieldInfo InHaul = AccessTools.Field(typeof(ValuableObject), "committedToExtraction");
    private static readonly FieldInfo BoxInExtraction = AccessTools.Field(typeof(CosmeticWorldObject), "inExtraction");
    private static readonly FieldInfo ForSale = AccessTools.Field(typeof(ItemAttributes), "shopItem");
    private static readonly FieldInfo CartVolume = AccessTools.Field(typeof(PhysGrabCart), "inCart");
    private static readonly FieldInfo CurrentCart = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "currentCart");
    private static readonly FieldInfo TruckRoomCheck = AccessTools.Field(typeof(PhysGrabObject), "roomVolumeCheck");
    private static readonly FieldInfo InTruck = AccessTools.Field(typeof(RoomVolumeCheck), "inTruck");
    private static readonly FieldInfo CurrentValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    private static readonly FieldInfo DestroyedVehicle = AccessTools.Field(typeof(ItemVehicle), "isFullyDestroyed");

    // Fires after a vehicle placement finishes.
    internal static event Action<PhysGrabObject>? VehicleMoved;

    private static class BatterySync
    {
        /// <summary>
        /// Bound once to the battery's own full-charge method. RefillBattery calls it after setting
        /// batteryLife.
        /// </summary>
        internal static readonly Action<ItemBattery, int, bool, bool> SetFull = AccessTools.MethodDelegate<Action<ItemBattery, int, bool, bool>>(
            AccessTools.DeclaredMethod(typeof(ItemBattery), "BatteryFullPercentChange"));
    }

    private sealed class MoveProtection
    {
        internal float Until;
    }

    internal enum Kind { Equipment, Valuable, Orb, CosmeticBox, Vehicle }

    internal readonly struct Entry(PhysGrabObject obj, Kind category, Item? definition)
    {
        internal PhysGrabObject Object { get; } = obj;
        internal Kind Category { get; } = category;
        internal Item? Definition { get; } = definition;
    }

    /// <summary>
    /// Checks run in a fixed order, so the first failing one decides the key: permission, then
    /// object alive, then battery and attributes present, then shop stock, then a network view. The
    /// battery out value is set whenever the component exists, even if a later check refuses.
    /// </summary>
    internal static string? RechargeBlockReason(PhysGrabObject obj, out ItemBattery? battery)
    {
        battery = null;
        if (!CanRead || (!RoundControls.CanEdit && RoomAdmins.Instance?.CanRequest != true)) return "sceneItemMoveUnavailable";
        if (obj == null || obj.dead || !obj.isActiveAndEnabled) return "sceneItemGone";
        if (!obj.TryGetComponent(out battery) || !obj.TryGetComponent<ItemAttributes>(out var attributes))
            return "sceneItemBatteryUnavailable";
        // In the shop, an item counts as for sale unless the flag reads exactly false, so a
        // missing field also refuses.
        if (SemiFunc.RunIsShop() && ForSale?.GetValue(attributes) is not false) return "sceneItemForSale";
        if (GameManager.Multiplayer() && (!obj.TryGetComponent<PhotonView>(out var view) || view.ViewID == 0))
            return "sceneItemMoveUnavailable";
        // A battery at 100 or more returns the "already recharged" key rather than null.
        return battery!.batteryLife >= 100f ? "sceneItemRecharged" : null;
    }

    // Actual refill, from whichever caller the battery check has cleared as safe.
    internal static string? TryRecharge(PhysGrabObject obj)
    {
        // Recharging repeats every check itself, so callers need not call RechargeBlockReason
        // first.
        var blocked = RechargeBlockReason(obj, out var battery);
        if (blocked != null) return blocked;
        RefillBattery(battery!);
        return null;
    }

    internal static void RefillBattery(ItemBattery battery)
    {
        battery.batteryLife = 100f;
        // Called after batteryLife is set, passing the battery's full bar count.
        BatterySync.SetFull(battery, battery.batteryBars, false, false);
    }

    /// <summary>
    /// The HashSet keeps an item once even when two carts' volumes both overlap it.
    /// </summary>
    internal static HashSet<PhysGrabObject> ReadCartContents()
    {
        var contents = new HashSet<PhysGrabObject>();
        foreach (var cart in Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) contents.UnionWith(ObjectsIn(cart));
        return contents;
    }

    /// <summary>
    /// Vehicles report their valuable box, rounded, and null without one. Carts sum the rounded
    /// values of their contents, so 12.4 and 7.6 give 12 + 8 = 20. A cart holding no valuables
    /// returns null, not 0.
    /// </summary>
    internal static int? ReadStoredValue(PhysGrabObject obj)
    {
        if (obj.TryGetComponent<ItemVehicle>(out var vehicle))
            return vehicle.valuableBox ? Mathf.RoundToInt(vehicle.valuableBox.CurrentValue) : null;
        if (!obj.TryGetComponent<PhysGrabCart>(out var cart)) return null;
        var values = ObjectsIn(cart).Distinct().Select(ReadValue).Where(value => value.HasValue).ToList();
        return values.Count > 0 ? values.Sum(value => value!.Value) : null;
    }

    /// <summary>
    /// The volume's local scale is treated as the full box size, so a scale of (2,1,3) gives half
    /// extents of (1,0.5,1.5). The query runs lazily, only when the result is enumerated.
    /// </summary>
    internal static IEnumerable<PhysGrabObject> ObjectsIn(PhysGrabCart cart)
    {
        var volume = GetCartVolume(cart);
        if (volume == null) yield break;
        foreach (var obj in ObjectsInCartBox(cart, volume.position, volume.localScale * 0.5f, volume.rotation)) yield return obj;
    }

    internal static IEnumerable<PhysGrabObject> ObjectsInCartBox(PhysGrabCart cart, Vector3 center, Vector3 halfSize, Quaternion rotation)
    {
        // The mask leaves out layer 2 and the query ignores triggers. An object with several
        // colliders is yielded once per collider, and the cart never reports itself.
        foreach (var collider in Physics.OverlapBox(center, halfSize, rotation, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            var obj = collider.GetComponentInParent<PhysGrabObject>();
            if (obj && obj.gameObject != cart.gameObject) yield return obj;
        }
    }

    /// <summary>
    /// Uses a fresh overlap test of every cart instead of the impact detector's inCart flag.
    /// </summary>
    internal static bool IsInPhysicalCart(PhysGrabObject obj) =>
        Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Any(cart => ObjectsIn(cart).Contains(obj));

    /// <summary>
    /// Null when the field is missing or its Transform has been destroyed.
    /// </summary>
    internal static Transform? GetCartVolume(PhysGrabCart cart) =>
        CartVolume?.GetValue(cart) is Transform volume && volume != null ? volume : null;

    /// <summary>
    /// Applies only to objects that Classify calls Vehicle. Anything that is neither a vehicle nor
    /// a cart is reported as gone.
    /// </summary>
    private static string? VehicleBlockReason(PhysGrabObject obj)
    {
        if (!CanSyncMove(obj)) return "sceneItemMoveUnavailable";
        if (obj.TryGetComponent<ItemVehicle>(out var vehicle))
        {
            // A missing destroyed flag counts as destroyed.
            if (DestroyedVehicle?.GetValue(vehicle) is not false) return "sceneItemFixed";
            if (vehicle.seats != null && vehicle.seats.Any(seat => seat?.seatedPlayer)) return "sceneVehicleOccupied";
            if (vehicle.valuableBox && (vehicle.valuableBox.InExtractionPoint ||
                vehicle.valuableBox.currentState is ItemValuableBox.State.Extraction or
                    ItemValuableBox.State.Animation or ItemValuableBox.State.Vacuum)) return "sceneVehicleCargoBusy";
        }
        else if (obj.TryGetComponent<PhysGrabCart>(out var cart))
        {
            var volume = GetCartVolume(cart);
            if (volume == null) return "sceneItemFixed";
            // A single cargo item that cannot move blocks the whole cart.
            if (CargoToMove(cart, volume).Any(item => CartCargoBlockReason(item) != null)) return "sceneVehicleCargoBlocked";
        }
        else return "sceneItemGone";
        return null;
    }
    /// <summary>
    /// In single player this is always true. Online, the object needs a nonzero view ID and a live
    /// PhotonTransformView.
    /// </summary>
    private static bool CanSyncMove(PhysGrabObject obj) =>
        !GameManager.Multiplayer() || (obj.TryGetComponent(out PhotonView view) && view.ViewID != 0 && obj.TryGetComponent(out PhotonTransformView transformView) && transformView);

    // One authoritative snapshot for both validation and movement.
    private static IEnumerable<PhysGrabObject> CargoToMove(PhysGrabCart cart, Transform volume)
    {
        // Movement and validation both call this, so they see the same rules for what counts as
        // cargo.
        var halfSize = volume.localScale * 0.5f;
        var inverseRotation = Quaternion.Inverse(volume.rotation);
        // Distinct removes the duplicates that come from multi-collider objects.
        foreach (var item in ObjectsInCartBox(cart, volume.position, halfSize, volume.rotation).Distinct())
        {
            var kind = Classify(item, out _);
            // Vehicles are never cargo. Unclassified objects qualify only if they are death heads.
            if (kind != Kind.Vehicle && (kind != null || item.TryGetComponent<PlayerDeathHead>(out _)))
            {
                if (item.TryGetComponent<PhysGrabObjectImpactDetector>(out var impact) &&
                    CurrentCart?.GetValue(impact) is PhysGrabCart owner && owner)
                {
                    // An item the game assigns to another cart is skipped, even when it overlaps
                    // this cart's box.
                    if (owner == cart) yield return item;
                    continue;
                }
                // Puts the item's center into the volume's frame. With half size (1,0.5,1.5), a
                // local point (0.8,0.2,-1.6) fails on z and is left behind.
                var local = inverseRotation * (item.centerPoint - volume.position);
                if (Mathf.Abs(local.x) <= halfSize.x && Mathf.Abs(local.y) <= halfSize.y && Mathf.Abs(local.z) <= halfSize.z) yield return item;
            }
        }
    }
    private static string? CartCargoBlockReason(PhysGrabObject item) =>
        CanSyncMove(item) ? MoveBlockReason(item, asCargo: true) : "sceneVehicleCargoBlocked";

    /// <summary>
    /// Needs a generated level and a level, shop or lobby run.
    /// </summary>
    internal static bool CanRead =>
        RunManager.instance && RunManager.instance.levelCurrent && LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
        (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());

    internal static void ReadInto(List<Entry> items)
    {
        // Cleared first, so the caller gets an empty list whenever reading is not possible.
        items.Clear();
        if (!CanRead) return;
        // Objects within one unit of the asset manager's parking position (sqrMagnitude < 1) are
        // skipped as off the map.
        var offMap = AssetManager.instance && DisabledPosition?.GetValue(AssetManager.instance) is Vector3 position
            ? position : (Vector3?)null;
        // Equipped items are carried, not placed scene objects.
        foreach (var obj in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.InstanceID))
        {
            if (offMap.HasValue && (obj.transform.position - offMap.Value).sqrMagnitude < 1f) continue;
            if (obj.TryGetComponent<ItemEquippable>(out var equippable) && equippable.IsEquipped()) continue;
            if (Classify(obj, out var definition) is { } category) items.Add(new Entry(obj, category, definition));
        }
    }

    /// <summary>
    /// The first match wins. Carts and vehicles are checked before orbs, cosmetic boxes, equipment
    /// and plain valuables, so an object with several of these components gets the earliest kind.
    /// </summary>
    internal static Kind? Classify(Component obj, out Item? definition)
    {
        definition = null;
        if (obj.TryGetComponent<PhysGrabCart>(out _) || obj.TryGetComponent<ItemVehicle>(out _))
        {
            if (obj.TryGetComponent<ItemAttributes>(out var cartAttributes)) definition = cartAttributes.item;
            return Kind.Vehicle;
        }
        if (obj.TryGetComponent<EnemyValuable>(out _)) return Kind.Orb;
        // Cosmetic objects that ManualExtraction treats as its button are left unclassified.
        if (obj.TryGetComponent<CosmeticWorldObject>(out _)) return ManualExtraction.IsButton(obj) ? null : Kind.CosmeticBox;
        if (obj.TryGetComponent<ItemAttributes>(out var attributes)) { definition = attributes.item; return Kind.Equipment; }
        return obj.TryGetComponent<ValuableObject>(out _) ? Kind.Valuable : null;
    }

    /// <summary>
    /// Unlike the blocking checks, a missing field here means "not a shop item".
    /// </summary>
    internal static bool IsShopItem(ItemAttributes item) =>
        SemiFunc.RunIsShop() && ForSale?.GetValue(item) is true;
    /// <summary>
    /// Prefers the object's own room check. Failing that, it falls back to the room volume at the
    /// object's center.
    /// </summary>
    internal static bool IsInTruck(PhysGrabObject obj)
    {
        if (TruckRoomCheck.GetValue(obj) is RoomVolumeCheck check && check && InTruck.GetValue(check) is bool vanilla)
            return vanilla;
        return SemiFunc.GetRoomVolumeAtPosition(obj.centerPoint, out var room, out _) && room.Truck;
    }

    internal static int? ReadValue(PhysGrabObject obj) =>
        obj && obj.TryGetComponent<ValuableObject>(out var valuable) && CurrentValue?.GetValue(valuable) is float value
        ? Mathf.RoundToInt(value) : null;

    /// <summary>
    /// Order matters because the first failure wins. asCargo admits death heads and skips the cart
    /// check, allowHeld skips the grab check, and allowShopItem relaxes the sale check.
    /// </summary>
    internal static string? MoveBlockReason(PhysGrabObject obj, bool asCargo = false, bool allowHeld = false,
        bool allowShopItem = false)
    {
        if (!obj || obj.dead || !obj.isActiveAndEnabled || !obj.rb) return "sceneItemGone";
        var kind = Classify(obj, out _);
        if (kind == null && (!asCargo || !obj.TryGetComponent<PlayerDeathHead>(out _))) return "sceneItemGone";
        if (!allowHeld && IsHeld(obj)) return "sceneItemHeld";
        // Equipment is refused while it is equipped or in any state other than Idle. An unreadable
        // state also refuses.
        if (obj.TryGetComponent<ItemEquippable>(out var equippable) &&
            (equippable.IsEquipped() || (EquipState?.GetValue(equippable) as ItemEquippable.ItemState?) !=
                ItemEquippable.ItemState.Idle)) return "sceneItemEquipped";
        // Vehicles and cargo skip this, because cargo is meant to be in a cart.
        if (!asCargo && kind != Kind.Vehicle && IsInCart(obj)) return "sceneItemInCart";
        if ((obj.TryGetComponent<ValuableObject>(out var valuable) && InHaul?.GetValue(valuable) is not false) ||
            (obj.TryGetComponent<CosmeticWorldObject>(out var box) && BoxInExtraction?.GetValue(box) is not false))
            return "sceneItemExtracting";
        // allowShopItem only helps when the sale flag can be read. A missing field still refuses.
        if (SemiFunc.RunIsShop() && obj.TryGetComponent<ItemAttributes>(out var item) && ForSale?.GetValue(item) is not false &&
            (!allowShopItem || ForSale == null)) return "sceneItemForSale";
        // Kinematic bodies are treated as fixed in place.
        if (obj.rb.isKinematic) return "sceneItemFixed";
        // Vehicle-specific checks run last, after the general ones pass.
        return kind == Kind.Vehicle ? VehicleBlockReason(obj) : null;
    }

    internal static bool IsInCart(PhysGrabObject obj) =>
        obj && obj.TryGetComponent<PhysGrabObjectImpactDetector>(out var impact) && impact.inCart;

    internal static bool IsHeld(PhysGrabObject obj) =>
        obj.grabbed || obj.grabbedLocal || obj.playerGrabbing?.Count > 0;

    /// <summary>
    /// Matches active death-pit hurt colliders or pit-force triggers on the collider or its
    /// parents.
    /// </summary>
    internal static bool IsPitTrigger(Collider collider) =>
        collider && collider.isTrigger &&
        ((collider.GetComponentInParent<HurtCollider>() is { deathPit: true } hurt && hurt.isActiveAndEnabled) ||
         (collider.GetComponentInParent<DeathPitForce>() is { } pit && pit.isActiveAndEnabled));

    /// <summary>
    /// In the shop, moving also needs the shop-currency permission.
    /// </summary>
    internal static bool CanMoveItems =>
        CanRead && (RoundControls.CanEdit || RoomAdmins.Instance?.CanRequest == true) &&
        (!SemiFunc.RunIsShop() || RoundControls.CanSetShopCurrency);

    internal static string? MoveToHostBlockReason(PhysGrabObject obj)
    {
        if (!CanMoveItems) return "sceneItemMoveUnavailable";
        var player = SemiFunc.PlayerAvatarLocal();
        // The local player must be alive, because placement is centered on their avatar.
        if (!player || PlayerRoster.GetLife(player) != PlayerLife.Alive)
            return "sceneItemMoveUnavailable";
        var reason = MoveBlockReason(obj, allowShopItem: true);
        return reason ?? (CanSyncMove(obj) ? null : "sceneItemMoveUnavailable");
    }
    internal static string? TryMoveToHost(PhysGrabObject obj)
    {
        // Syncs transforms before any overlap test so the queries see current positions.
        Physics.SyncTransforms();
        var guard = MoveToHostBlockReason(obj);
        if (guard != null) return guard;
        var player = SemiFunc.PlayerAvatarLocal();
        var movingVehicle = Classify(obj, out _) == Kind.Vehicle;
        // A second, physical cart test, since the checks above only read the impact detector's
        // flag.
        if (!movingVehicle && IsInPhysicalCart(obj)) return "sceneItemInCart";
        // An object with no usable solid collider cannot be placed.
        if (MoveBounds(obj) is not { } shape) return "sceneItemNoSpace";
        // The object plus any cargo. Every entry must fit at the same offset, which keeps cargo
        // seated in its cart.
        var movers = new List<(PhysGrabObject Obj, Bounds Bounds)> { (obj, shape) };
        if (obj.TryGetComponent<PhysGrabCart>(out var cart))
        {
            var volume = GetCartVolume(cart);
            if (volume == null) return "sceneItemFixed";
            foreach (var item in CargoToMove(cart, volume))
            {
                if (CartCargoBlockReason(item) != null || MoveBounds(item) is not { } cargo) return "sceneVehicleCargoBlocked";
                movers.Add((item, cargo));
            }
        }
        // Yaw only, so pitching the camera does not tilt the search pattern.
        var playerRotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
        var playerPosition = player.transform.position;
        var eye = playerPosition + Vector3.up;
        var terrain = LayerMask.GetMask("Default");
        var movingBodies = new HashSet<Rigidbody>(movers.Select(mover => mover.Obj.rb));
        SemiFunc.GetRoomVolumeAtPosition(playerPosition + Vector3.up * 0.5f, out var playerRoom, out _);
        var floors = new List<Vector3>();
        // Vehicle extents x 1.2 and z 0.8 give a reach of 0.8 + 0.85 = 1.65 and a spiral of
        // max(5.25, 6) = 6.
        var vehicleReach = Mathf.Min(shape.extents.x, shape.extents.z) + 0.85f;
        var vehicleSpiral = Mathf.Max(vehicleReach + 3.6f, 6f);
        // The bottom center of the bounds. Subtracting it from a floor point gives the shift that
        // sets that bottom onto the floor.
        var localOrigin = new Vector3(shape.center.x, shape.min.y, shape.center.z);
        // All movers are tested before any is teleported, so the group moves together or not at
        // all. Velocity is cleared and protection applied before each teleport.
        bool TryPlace(Vector3 offset, float lift = 0f)
        {
            if (movers.Any(mover => Overlaps(mover.Bounds, offset, lift))) return false;
            foreach (var (item, position, rotation) in movers.Select(mover =>
                (mover.Obj, Position: mover.Obj.transform.position + offset, mover.Obj.transform.rotation)).ToArray())
            {
                if (!item.rb.isKinematic) { item.rb.linearVelocity = Vector3.zero; item.rb.angularVelocity = Vector3.zero; }
                ProtectAfterMove(item);
                item.Teleport(position, rotation);
            }
            // Raised once, after the vehicle and all of its cargo have moved.
            if (movingVehicle) VehicleMoved?.Invoke(obj);
            return true;
        }
        // Blocked by any pit trigger, or by a solid collider outside layer 2 whose rigidbody is
        // not one of the movers.
        bool Overlaps(Bounds shape, Vector3 offset, float lift)
        {
            const int mask = ~0;
            const int platformMask = ~(1 << 2);
            var center = shape.center + offset;
            var liftHalf = Vector3.up * (lift * 0.5f);
            // Ignore only the other items in this bounding set.
            foreach (var hit in Physics.OverlapBox(center, shape.extents, Quaternion.identity, mask, QueryTriggerInteraction.Collide))
                if (IsPitTrigger(hit) ||
                    (!hit.isTrigger && (platformMask & (1 << hit.gameObject.layer)) != 0 &&
                     !movingBodies.Contains(hit.attachedRigidbody))) return true;
            // A hazard spanning the airborne gap would otherwise be unchecked because no other solid overlaps it.
            return lift > 0f && Physics.OverlapBox(center - liftHalf, shape.extents + liftHalf,
                Quaternion.identity, mask, QueryTriggerInteraction.Collide).Any(IsPitTrigger);
        }
        // A candidate needs a floor within 0.8. It also needs either a clear line from eye height
        // or the same room as the player. Vehicles additionally need support under all four
        // corners.
        foreach (var point in ScenePlacement.NearbyCandidates(playerPosition, playerRotation, vehicleReach,
            vehicleSpiral))
            if (ScenePlacement.TryLandingFloor(point, terrain, 0.8f, out var hit) &&
                (!Physics.Linecast(eye, hit.point + Vector3.up, terrain, QueryTriggerInteraction.Ignore) ||
                 (playerRoom && SemiFunc.GetRoomVolumeAtPosition(hit.point + Vector3.up * 0.5f, out var surfaceRoom, out _)
                  && surfaceRoom == playerRoom)) &&
                (!movingVehicle || HasLandingSupport(hit.point, shape.extents, terrain)))
            {
                // Raised 0.12 above the hit so colliders do not start inside the floor.
                var floor = hit.point + Vector3.up * 0.12f;
                // Small ground obstacles are cleared vertically, subject to normal headroom and the same
                // overlap rules.
                if (TryPlace(floor - localOrigin)) return null;
                // Only non-vehicles are remembered for the lifted retries, so vehicles are never
                // lifted.
                if (!movingVehicle) floors.Add(floor);
            }
        // Desired floors are still the search anchor; a bounded lift may profitably leave that exact floor.
        foreach (var lift in new[] { 0.35f, 0.7f })
            foreach (var floor in floors)
            {
                // Each lift height is tried on every floor before the next height. The linecast
                // refuses a lift that would pass through terrain.
                var point = floor + Vector3.up * lift;
                if (!Physics.Linecast(floor, point, terrain, QueryTriggerInteraction.Ignore) &&
                    TryPlace(point - localOrigin, lift)) return null;
            }
        // Returned when no candidate fits, either at floor level or lifted.
        return "sceneItemNoSpace";
    }
    /// <summary>
    /// Raises the object's own indestructible timer to one second when it is lower. It also records
    /// a one-second window for IsProtectedAfterMove.
    /// </summary>
    private static void ProtectAfterMove(PhysGrabObject obj)
    {
        if (NativeProtectionTime?.GetValue(obj) is float seconds && seconds < 1f) obj.OverrideIndestructible(1f);
        MovedItems.GetOrCreateValue(obj.gameObject).Until = Time.time + 1f;
    }
    internal static bool IsProtectedAfterMove(GameObject target) =>
        MovedItems.TryGetValue(target, out var protection) && Time.time < protection.Until;

    /// <summary>
    /// Merges the world bounds of the enabled solid colliders that move with this object's
    /// rigidbody. Returns null when there are none.
    /// </summary>
    internal static Bounds? MoveBounds(PhysGrabObject obj)
    {
        Bounds? result = null;
        foreach (var collider in obj.GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody == obj.rb)
            {
                var bounds = result ?? collider.bounds;
                bounds.Encapsulate(collider.bounds);
                result = bounds;
            }
        return result;
    }

    /// <summary>
    /// Casts down from four points at 80% of the extents, starting 0.3 above and reaching 0.3 below
    /// the center. Each ray must hit a surface whose normal y is at least 0.8, so slopes steeper
    /// than about 37 degrees fail.
    /// </summary>
    internal static bool HasLandingSupport(Vector3 center, Vector3 extents, int terrain)
    {
        for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
            if (!Physics.Raycast(center + new Vector3(x * extents.x * 0.8f, 0.3f, z * extents.z * 0.8f),
                Vector3.down, out var support, 0.6f, terrain, QueryTriggerInteraction.Ignore) ||
                support.normal.y < 0.8f) return false;
        return true;
    }
}
