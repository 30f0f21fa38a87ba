/*
 * Finds and classifies the physics-grabbable objects in the current scene, decides whether each
 * may be moved or recharged, and moves an item (and a cart's cargo with it) next to the local
 * player. ReadInto scans every PhysGrabObject through Classify. MoveBlockReason and its vehicle
 * and cargo helpers return a string key for the first obstacle found, or null when the action may
 * go ahead. TryMoveToHost checks those keys, gathers the bodies to move, then tries floor spots
 * around the player and teleports them at the first spot that fits. Private game state is read
 * through reflected FieldInfo handles called with ?., so a missing field gives a null value that
 * each pattern check must handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using RoomTools.Features.Players;
using RoomTools.Features.Vehicles;
using Photon.Pun;

namespace RoomTools.Game;

/// <summary>
/// Live gameplay objects for room-tool listing and editing.
/// </summary>
internal static class SceneItems
{
    internal enum Kind { Equipment, Valuable, Orb, CosmeticBox, Vehicle }

    /// <summary>
    /// One scanned object with its category; Definition is set only for equipment and for vehicles
    /// that carry ItemAttributes, and stays null otherwise.
    /// </summary>
    internal readonly struct Entry(PhysGrabObject obj, Kind category, Item definition)
    {
        internal PhysGrabObject Object { get; } = obj;
        internal Kind Category { get; } = category;
        internal Item Definition { get; } = definition;
    }

    /// <summary>
    /// True only when a run and its current level exist, level generation has finished, and the run
    /// is in a level, shop or lobby; ReadInto, RechargeBlockReason and CanMoveItems test it before
    /// touching the scene.
    /// </summary>
    internal static bool CanRead =>
        RunManager.instance && RunManager.instance.levelCurrent && LevelGenerator.Instance
        && LevelGenerator.Instance.Generated && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());

    private sealed class MoveProtection { internal float Until; }

    /// <summary>
    /// Holds each moved object's protection deadline, keyed by GameObject; the table does not keep
    /// its keys alive, so no cleanup pass is needed.
    /// </summary>
    private static readonly ConditionalWeakTable<GameObject, MoveProtection> MovedItems = new();
    private static readonly FieldInfo NativeProtectionTime =
        AccessTools.Field(typeof(PhysGrabObject), "timerAlterIndestructible");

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

    private static class BatterySync
    {
        /// <summary>
        /// Bound once to the private battery method; RefillBattery calls it with the current bar
        /// count and two false flags.
        /// </summary>
        internal static readonly Action<ItemBattery, int, bool, bool> SetFull =
            AccessTools.MethodDelegate<Action<ItemBattery, int, bool, bool>>(
                AccessTools.DeclaredMethod(typeof(ItemBattery), "BatteryFullPercentChange"));
    }

    internal static void ReadInto(List<Entry> items)
    {
        // Clearing first means an unreadable scene leaves the caller with an empty list rather
        // than stale entries.
        items.Clear();
        if (!CanRead) return;
        // The asset manager's disabled-physics position, if readable; objects parked within 1 m of
        // it (squared distance below 1) are skipped as out of play.
        Vector3? disabled = AssetManager.instance
            && DisabledPosition?.GetValue(AssetManager.instance) is Vector3 point ? point : null;
        // Sorting by instance ID keeps the order stable between scans.
        foreach (var obj in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.InstanceID))
        {
            if (disabled is { } park && (obj.transform.position - park).sqrMagnitude < 1f) continue;
            if (obj.TryGetComponent<ItemEquippable>(out var equip) && equip.IsEquipped()) continue;
            if (Classify(obj, out var item) is { } kind) items.Add(new Entry(obj, kind, item));
        }
    }

    /// <summary>
    /// Check order decides overlaps: a cart or vehicle is always Vehicle even with ItemAttributes,
    /// an EnemyValuable is an Orb before the ValuableObject test, and a cosmetic object that
    /// ManualExtraction.IsButton accepts gives null.
    /// </summary>
    internal static Kind? Classify(Component obj, out Item definition)
    {
        definition = null;
        if (obj.TryGetComponent<PhysGrabCart>(out _) || obj.TryGetComponent<ItemVehicle>(out _))
        {
            if (obj.TryGetComponent<ItemAttributes>(out var vehicleItem)) definition = vehicleItem.item;
            return Kind.Vehicle;
        }
        if (obj.TryGetComponent<EnemyValuable>(out _)) return Kind.Orb;
        if (obj.TryGetComponent<CosmeticWorldObject>(out _))
            return ManualExtraction.IsButton(obj) ? null : Kind.CosmeticBox;
        if (obj.TryGetComponent<ItemAttributes>(out var item))
        {
            definition = item.item;
            return Kind.Equipment;
        }
        return obj.TryGetComponent<ValuableObject>(out _) ? Kind.Valuable : null;
    }

    internal static bool IsShopItem(ItemAttributes item)
        => SemiFunc.RunIsShop() && ForSale?.GetValue(item) is true;

    /// <summary>
    /// The set removes duplicates, since one object can have several colliders or sit in two
    /// overlapping cart volumes.
    /// </summary>
    internal static HashSet<PhysGrabObject> ReadCartContents()
    {
        var result = new HashSet<PhysGrabObject>();
        foreach (var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
            result.UnionWith(ObjectsIn(cart));
        return result;
    }

    /// <summary>
    /// Uses the cart volume transform's position, rotation and half its local scale as the box;
    /// yields nothing when the volume cannot be read.
    /// </summary>
    internal static IEnumerable<PhysGrabObject> ObjectsIn(PhysGrabCart cart)
    {
        var volume = GetCartVolume(cart);
        if (volume == null) yield break;
        foreach (var item in ObjectsInCartBox(cart, volume.position, volume.localScale * 0.5f, volume.rotation))
            yield return item;
    }

    internal static IEnumerable<PhysGrabObject> ObjectsInCartBox(PhysGrabCart cart,
        Vector3 center, Vector3 halfSize, Quaternion rotation)
    {
        // Triggers are ignored, so only solid colliders count; an object with several colliders is
        // yielded once per collider.
        foreach (var collider in Physics.OverlapBox(center, halfSize, rotation, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore))
        {
            // Colliders are mapped to their owning PhysGrabObject and the cart's own body is
            // excluded.
            var item = collider.GetComponentInParent<PhysGrabObject>();
            if (item && item.gameObject != cart.gameObject) yield return item;
        }
    }

    /// <summary>
    /// Null when the field is missing, holds no Transform, or the Transform has been destroyed.
    /// </summary>
    internal static Transform GetCartVolume(PhysGrabCart cart)
        => CartVolume?.GetValue(cart) is Transform volume && volume ? volume : null;

    /// <summary>
    /// Runs the full overlap test against every cart, unlike IsInCart, which trusts the impact
    /// detector's flag.
    /// </summary>
    internal static bool IsInPhysicalCart(PhysGrabObject obj)
        => UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)
            .Any(cart => ObjectsIn(cart).Contains(obj));

    /// <summary>
    /// Reached only from MoveBlockReason for Kind.Vehicle; covers vehicles with ItemVehicle and
    /// carts, which are checked through their cargo.
    /// </summary>
    private static string VehicleBlockReason(PhysGrabObject obj)
    {
        if (!CanSyncMove(obj)) return "sceneItemMoveUnavailable";
        if (obj.TryGetComponent<ItemVehicle>(out var vehicle))
        {
            // An unreadable destroyed flag blocks the move just as a true one does.
            if (DestroyedVehicle?.GetValue(vehicle) is not bool active || active) return "sceneItemFixed";
            if (vehicle.seats != null && vehicle.seats.Any(seat => seat?.seatedPlayer))
                return "sceneVehicleOccupied";
            // Cargo box states 2 and 5 to 7, or a box in an extraction point, block the vehicle.
            if (vehicle.valuableBox
                && (vehicle.valuableBox.InExtractionPoint
                    || (int)vehicle.valuableBox.currentState is 2 or >= 5 and <= 7))
                return "sceneVehicleCargoBusy";
            return null;
        }
        if (!obj.TryGetComponent<PhysGrabCart>(out var cart)) return "sceneItemGone";
        if (GetCartVolume(cart) is not { } volume) return "sceneItemFixed";
        // A single blocked cargo item blocks the whole cart.
        return CargoToMove(cart, volume).Any(item => CartCargoBlockReason(item) != null)
            ? "sceneVehicleCargoBlocked" : null;
    }

    /// <summary>
    /// Always true outside multiplayer; in multiplayer the object needs a PhotonView with a nonzero
    /// ViewID and a live PhotonTransformView.
    /// </summary>
    private static bool CanSyncMove(PhysGrabObject obj) => !GameManager.Multiplayer()
        || obj.TryGetComponent<PhotonView>(out var view) && view.ViewID != 0
        && obj.TryGetComponent<PhotonTransformView>(out var sync) && sync;

    private static IEnumerable<PhysGrabObject> CargoToMove(PhysGrabCart cart, Transform volume)
    {
        var halfSize = volume.localScale * 0.5f;
        var inverseRotation = Quaternion.Inverse(volume.rotation);
        // Distinct collapses the one-per-collider results from ObjectsInCartBox.
        foreach (var item in ObjectsInCartBox(cart, volume.position, halfSize, volume.rotation).Distinct())
        {
            var kind = Classify(item, out _);
            // Nested vehicles are left behind, and unclassified objects are kept only when they
            // are player death heads.
            if (kind is Kind.Vehicle || kind is null && !item.TryGetComponent<PlayerDeathHead>(out _)) continue;
            // An item whose detector names a live cart belongs to that cart;
            // all others are tested against this cart's volume.
            if (item.TryGetComponent<PhysGrabObjectImpactDetector>(out var detector)
                && CurrentCart?.GetValue(detector) is PhysGrabCart current && current)
            {
                if (current == cart) yield return item;
                continue;
            }
            // Moves the item's center into the volume's local frame for an oriented box test; with
            // halfSize (0.5, 0.4, 0.8) a local point (0.3, -0.2, 0.9) fails on z and stays.
            var local = inverseRotation * (item.centerPoint - volume.position);
            if (Mathf.Abs(local.x) <= halfSize.x && Mathf.Abs(local.y) <= halfSize.y
                && Mathf.Abs(local.z) <= halfSize.z)
                yield return item;
        }
    }

    /// <summary>
    /// Cargo that cannot be synced blocks outright; otherwise it gets the normal checks in cargo
    /// mode, which skips the in-cart test and admits death heads.
    /// </summary>
    private static string CartCargoBlockReason(PhysGrabObject item)
        => CanSyncMove(item) ? MoveBlockReason(item, asCargo: true) : "sceneVehicleCargoBlocked";

    /// <summary>
    /// Rounds the current dollar value, so 99.6 reads as 100; null for non-valuables or an
    /// unreadable field.
    /// </summary>
    internal static int? ReadValue(PhysGrabObject obj)
        => obj && obj.TryGetComponent<ValuableObject>(out var valuable)
            && CurrentValue?.GetValue(valuable) is float value ? Mathf.RoundToInt(value) : null;

    /// <summary>
    /// Checks run in a fixed order and the first hit wins, so a held item in a cart reports
    /// sceneItemHeld; the flags relax single checks for cargo, held items and shop items.
    /// </summary>
    internal static string MoveBlockReason(PhysGrabObject obj, bool asCargo = false, bool allowHeld = false, bool allowShopItem = false)
    {
        if (!obj || obj.dead || !obj.isActiveAndEnabled || !obj.rb) return "sceneItemGone";
        var kind = Classify(obj, out _);
        if (kind is null && !(asCargo && obj.TryGetComponent<PlayerDeathHead>(out _))) return "sceneItemGone";
        if (!allowHeld && IsHeld(obj)) return "sceneItemHeld";
        // An equippable also blocks while its state is anything other than the enum default, even
        // if not yet equipped.
        if (obj.TryGetComponent<ItemEquippable>(out var equippable)
            && (equippable.IsEquipped() || EquipState?.GetValue(equippable) is not default(ItemEquippable.ItemState)))
            return "sceneItemEquipped";
        if (!asCargo && kind is not Kind.Vehicle && IsInCart(obj)) return "sceneItemInCart";
        // The pattern "is not bool or true" blocks both when the flag is set and when it cannot be
        // read.
        if (obj.TryGetComponent<ValuableObject>(out var valuable) && InHaul?.GetValue(valuable) is not bool or true
            || obj.TryGetComponent<CosmeticWorldObject>(out var box) && BoxInExtraction?.GetValue(box) is not bool or true)
            return "sceneItemExtracting";
        // allowShopItem lets a for-sale item through only when the shop field is readable.
        if (SemiFunc.RunIsShop() && obj.TryGetComponent<ItemAttributes>(out var item)
            && ForSale?.GetValue(item) is not bool or true && (!allowShopItem || ForSale == null))
            return "sceneItemForSale";
        if (obj.rb.isKinematic) return "sceneItemFixed";
        return kind is Kind.Vehicle ? VehicleBlockReason(obj) : null;
    }

    internal static bool IsInCart(PhysGrabObject obj)
        => obj && obj.TryGetComponent<PhysGrabObjectImpactDetector>(out var detector) && detector.inCart;

    /// <summary>
    /// Any one of the three grab signals counts as held.
    /// </summary>
    internal static bool IsHeld(PhysGrabObject obj)
        => obj.grabbed || obj.grabbedLocal || obj.playerGrabbing?.Count > 0;

    internal static bool IsInTruck(PhysGrabObject obj)
    {
        // The item's own room check wins; otherwise the room volume at its center decides.
        if (TruckRoomCheck?.GetValue(obj) is RoomVolumeCheck check && check
            && InTruck?.GetValue(check) is bool inTruck) return inTruck;
        return SemiFunc.GetRoomVolumeAtPosition(obj.centerPoint, out var room, out _) && room.Truck;
    }

    internal static string TryRecharge(PhysGrabObject obj)
    {
        var battery = RechargeBlockReason(obj, out var value);
        if (battery != null) return battery;
        RefillBattery(value);
        return null;
    }

    /// <summary>
    /// The battery out value is meaningful only when the result is null; recharge needs edit rights
    /// or an admin request path.
    /// </summary>
    internal static string RechargeBlockReason(PhysGrabObject obj, out ItemBattery battery)
    {
        battery = null;
        if (!CanRead || !RoundControls.CanEdit && RoomAdmins.Instance?.CanRequest != true)
            return "sceneItemMoveUnavailable";
        if (!obj || obj.dead || !obj.isActiveAndEnabled) return "sceneItemGone";
        if (!obj.TryGetComponent(out battery) || !obj.TryGetComponent<ItemAttributes>(out var item))
            return "sceneItemBatteryUnavailable";
        if (SemiFunc.RunIsShop()
            && ForSale?.GetValue(item) is not bool or true)
            return "sceneItemForSale";
        // A battery already at 100 reports sceneItemRecharged rather than refilling again.
        return GameManager.Multiplayer() && (!obj.TryGetComponent<PhotonView>(out var view)
            || view.ViewID == 0) ? "sceneItemMoveUnavailable"
            : battery.batteryLife >= 100 ? "sceneItemRecharged" : null;
    }

    internal static void RefillBattery(ItemBattery battery)
    {
        // Sets life to full, then calls the private method with the current bar count.
        battery.batteryLife = 100;
        BatterySync.SetFull(battery, battery.batteryBars, false, false);
    }

    /// <summary>
    /// Matches enabled triggers that belong to a death-pit HurtCollider or to a DeathPitForce.
    /// </summary>
    internal static bool IsPitTrigger(Collider collider)
        => collider && collider.isTrigger && collider.GetComponentInParent<HurtCollider>() is { deathPit: true } hurt
            && hurt.isActiveAndEnabled
            || collider && collider.isTrigger && collider.GetComponentInParent<DeathPitForce>() is { } force
            && force.isActiveAndEnabled;

    internal static bool CanMoveItems
    {
        get
        {
            // In the shop, moving also needs the right to set shop currency.
            return CanRead
                && (RoundControls.CanEdit || RoomAdmins.Instance?.CanRequest == true)
                && (!SemiFunc.RunIsShop() || RoundControls.CanSetShopCurrency);
        }
    }

    internal static string MoveToHostBlockReason(PhysGrabObject obj)
    {
        if (!CanMoveItems) return "sceneItemMoveUnavailable";
        var local = SemiFunc.PlayerAvatarLocal();
        // The local avatar must exist and be alive, since placement is centered on it.
        if (!local || PlayerRoster.GetLife(local) != PlayerLife.Alive) return "sceneItemMoveUnavailable";
        // Shop items are allowed here; the sync check applies only when no other reason was found.
        var reason = MoveBlockReason(obj, allowShopItem: true)
            ?? (CanSyncMove(obj) ? null : "sceneItemMoveUnavailable");
        return reason;
    }

    internal static string TryMoveToHost(PhysGrabObject obj)
    {
        // Syncs transforms so that the overlap and raycast queries below see current positions.
        Physics.SyncTransforms();
        string reason = MoveToHostBlockReason(obj);
        if (reason != null) return reason;
        var local = SemiFunc.PlayerAvatarLocal();
        bool movingVehicle = Classify(obj, out _) is Kind.Vehicle;
        // The costlier spatial cart test is applied here, and vehicles skip it.
        if (!movingVehicle && IsInPhysicalCart(obj)) return "sceneItemInCart";
        // An object without an enabled solid collider on its own body has no shape to place.
        if (MoveBounds(obj) is not { } shape) return "sceneItemNoSpace";
        // The object comes first and then its cargo; any blocked cargo item aborts the whole move.
        var movers = new List<(PhysGrabObject, Bounds)> { (obj, shape) };
        if (obj.TryGetComponent<PhysGrabCart>(out var cart))
        {
            if (GetCartVolume(cart) is not { } volume) return "sceneItemFixed";
            foreach (var item in CargoToMove(cart, volume))
            {
                if (CartCargoBlockReason(item) != null || MoveBounds(item) is not { } itemShape)
                    return "sceneVehicleCargoBlocked";
                movers.Add((item, itemShape));
            }
        }
        // Only the player's yaw is kept, so the search ring stays level.
        var yaw = Quaternion.Euler(0f, local.transform.eulerAngles.y, 0f);
        var center = local.transform.position;
        var eye = center + Vector3.up;
        int terrain = LayerMask.GetMask("Default");
        // The moved bodies never block their own placement.
        var movingBodies = movers.Select(mover => mover.Item1.rb).ToHashSet();
        // Every mover is tested at the shared offset before any teleport, so either all move or
        // none; each keeps its rotation and relative layout, and non-kinematic bodies lose their
        // velocity.
        bool Fits(Vector3 offset, float lift = 0f)
        {
            if (movers.Any(mover => Overlaps(mover.Item2, offset, lift))) return false;
            foreach (var (item, position, rotation) in movers.Select(mover => (mover.Item1,
                mover.Item1.transform.position + offset, mover.Item1.transform.rotation)).ToArray())
            {
                if (!item.rb.isKinematic)
                {
                    item.rb.linearVelocity = Vector3.zero;
                    item.rb.angularVelocity = Vector3.zero;
                }
                ProtectAfterMove(item);
                item.Teleport(position, rotation);
            }
            if (movingVehicle)
            {
                VehicleRules.ForgetHover(obj.rb);
                VehicleCargoRules.ForgetScan(obj);
            }
            return true;
        }
        // Bounds are world axis-aligned boxes, so the test uses identity rotation; any pit trigger
        // or solid hit on the default raycast layers outside the moving bodies counts.
        bool Overlaps(Bounds shape, Vector3 offset, float lift)
        {
            var top = shape.center + offset;
            const int layers = Physics.DefaultRaycastLayers;
            var halfExtents = shape.extents;
            foreach (var hit in Physics.OverlapBox(top, halfExtents, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Collide))
            {
                if (IsPitTrigger(hit)) return true;
                if (!hit.isTrigger && (layers & (1 << hit.gameObject.layer)) != 0
                    && !movingBodies.Contains(hit.attachedRigidbody)) return true;
            }
            // For a lifted spot the box is stretched downward by the lift, e.g. 0.7 m, so a pit in
            // the gap below is also caught.
            var rise = Vector3.up * (lift * 0.5f);
            return lift > 0f && Physics.OverlapBox(top - rise, halfExtents + rise,
                Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Collide).Any(IsPitTrigger);
        }
        SemiFunc.GetRoomVolumeAtPosition(center + Vector3.up * 0.5f, out var currentRoom, out _);
        var candidates = new List<Vector3>();
        // The smallest horizontal extent plus 0.85 m sets the ring; extents 0.4 and 0.6 give 1.25,
        // and outwardRate is max(4.85, 6) = 6.
        float horizontal = Mathf.Min(shape.extents.x, shape.extents.z) + 0.85f;
        float outwardRate = Mathf.Max(horizontal + 3.6f, 6f);
        // Subtracting the bounds' bottom center from a floor point gives the offset that sets the
        // object's base on that floor.
        var bottom = new Vector3(shape.center.x, shape.min.y, shape.center.z);
        // A floor spot counts if the player's eye can see 1 m above it, or if it lies in the
        // player's room volume.
        foreach (var wall in SceneSpawning.NearbyCandidates(center, yaw, horizontal, outwardRate))
            if (SceneSpawning.TryLandingFloor(wall, terrain, 0.8f, out var floor)
                && (!Physics.Linecast(eye, floor.point + Vector3.up, terrain, QueryTriggerInteraction.Ignore)
                    || currentRoom && SemiFunc.GetRoomVolumeAtPosition(floor.point + Vector3.up * 0.5f,
                    out var destinationRoom, out _) && destinationRoom == currentRoom))
                if (!movingVehicle || HasLandingSupport(floor.point, shape.extents, terrain))
                {
                    // The 0.12 m raise keeps the base just above the floor.
                    var candidate = floor.point + Vector3.up * 0.12f;
                    if (Fits(candidate - bottom)) return null;
                    // A vehicle is never lifted above its scanned floor.
                    if (!movingVehicle) candidates.Add(candidate);
                }
        // Ground-level spots failed, so each is retried 0.35 m and then 0.7 m higher, only where
        // the floor-to-raised line is clear.
        foreach (var lift in new[] { 0.35f, 0.7f })
            foreach (var floorPoint in candidates)
            {
                var top = floorPoint + Vector3.up * lift;
                if (!Physics.Linecast(floorPoint, top, terrain, QueryTriggerInteraction.Ignore)
                    && Fits(top - bottom, lift)) return null;
            }
        return "sceneItemNoSpace";
    }

    /// <summary>
    /// Raises the native indestructible timer to at least 1 s and also records a 1 s window read by
    /// IsProtectedAfterMove.
    /// </summary>
    private static void ProtectAfterMove(PhysGrabObject obj)
    {
        if (NativeProtectionTime?.GetValue(obj) is float time and < 1f) obj.OverrideIndestructible(1f);
        MovedItems.GetOrCreateValue(obj.gameObject).Until = Time.time + 1f;
    }

    internal static bool IsProtectedAfterMove(GameObject target)
        => MovedItems.TryGetValue(target, out var protection) && Time.time < protection.Until;

    /// <summary>
    /// Combined bounds of the enabled solid colliders on the item's own body.
    /// </summary>
    internal static Bounds? MoveBounds(PhysGrabObject obj)
    {
        Bounds? result = null;
        foreach (var collider in obj.GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody == obj.rb)
            {
                // The first collider seeds the bounds, and encapsulating it with itself changes
                // nothing; the result stays null when no collider matches.
                var bounds = result ?? collider.bounds;
                bounds.Encapsulate(collider.bounds);
                result = bounds;
            }
        return result;
    }

    /// <summary>
    /// Casts four rays from 0.3 m above the corners at 80% of the extents, each 0.6 m long; every
    /// ray must hit terrain with a normal whose y is at least 0.8.
    /// </summary>
    internal static bool HasLandingSupport(Vector3 center, Vector3 extents, int terrain)
    {
        for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
                if (!Physics.Raycast(center + new Vector3(x * extents.x * 0.8f, 0.3f,
                    y * extents.z * 0.8f), Vector3.down, out var support, 0.6f, terrain,
                    QueryTriggerInteraction.Ignore) || support.normal.y < 0.8f) return false;
        return true;
    }
}
