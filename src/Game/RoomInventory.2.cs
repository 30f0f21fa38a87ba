/*
 * While the host is in a generated level, snapshots each remote player's avatar view id, position
 * and Steam id by actor number. When a remote player leaves, a Harmony prefix on
 * NetworkManager.OnPlayerLeftRoom moves ownership of that player's equipped items to the host by
 * RPC and teleports them to free ground near where the player stood. Every entry point calls
 * TrackScope first, which clears all tracked state whenever the host room or LevelGenerator
 * instance changes. Death and revive RPC postfixes feed ReturningPlayerState, and
 * SyncEquippedItems resends item holders to a joining guest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>Drops equipment only from a player's final departure in the game's own active scene.</summary>
[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom))]
internal sealed class RoomInventory
{
    /// <summary>
    /// Harmony callbacks are static and reach state through this; while it is null they do nothing.
    /// </summary>
    internal static RoomInventory? Instance { get; set; }
    private const string UpdateItemState = "RPC_UpdateItemState";
    /// <summary>
    /// Field references allow both reading and writing the item's private fields, as DropFrom does.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemEquippable, int> OwnerView =
        AccessTools.FieldRefAccess<ItemEquippable, int>("ownerPlayerId");
    private static readonly AccessTools.FieldRef<ItemEquippable, int> Slot =
        AccessTools.FieldRefAccess<ItemEquippable, int>("inventorySpotIndex");
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> ForcedDrop =
        AccessTools.FieldRefAccess<ItemEquippable, bool>("isForceUnequipping");
    private static readonly FieldInfo ItemInstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    private readonly ConfigEntry<bool> dropOnLeave;
    private readonly ManualLogSource logger;
    /// <summary>
    /// Keyed by actor number; each Refresh overwrites the entry, so it holds the latest snapshot.
    /// </summary>
    private readonly Dictionary<int, (int View, Vector3 Position, string StatsId)> players = new();
    private readonly ReturningPlayerState returningPlayers = new();
    /// <summary>
    /// The room and level the tracked state belongs to; TrackScope compares against these.
    /// </summary>
    private Room? room;
    private LevelGenerator? level;

    internal RoomInventory(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        // Bound under section LateJoining, default true; read live through DropOnLeave.
        dropOnLeave = config.Bind("LateJoining", "DropGearOnLeave", true,
            "Drop equipped items when a player leaves an active scene.");
    }

    internal static void Install(Harmony harmony)
    {
        // Applies the class-level patch, whose Prefix runs before OnPlayerLeftRoom.
        harmony.PatchAll(typeof(RoomInventory));
        // One postfix serves both death and revive so the returning-player state sees every life
        // change.
        var dying = new HarmonyMethod(typeof(RoomInventory), nameof(OnLifeChanged));
        harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC)), postfix: dying);
        harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC)), postfix: dying);
    }

    internal bool DropOnLeave => dropOnLeave.Value;
    /// <summary>Changes the host-only option without requiring a round edit window.</summary>
    internal bool SetDropOnLeave(Room current, bool value)
    {
        // Only the host may change it, but unlike capacity no round edit window is needed.
        if (current != RoomControls.HostRoom) return false;
        dropOnLeave.Value = value;
        return true;
    }

    /// <summary>Prepares snapshots of the remote players in the active scene.</summary>
    internal void Refresh()
    {
        TrackScope();
        if (room == null || !level || !level.Generated || !GameDirector.instance) return;
        foreach (var player in GameDirector.instance.PlayerList)
            if (player && player.photonView)
            {
                var owner = player.photonView.Owner;
                // Keeps only active remote players with a valid view whose Player object is still
                // the room's entry for that actor.
                if (owner != null && !owner.IsInactive && !owner.IsLocal && player.photonView.ViewID > 0
                    && room.GetPlayer(owner.ActorNumber) == owner)
                {
                    players[owner.ActorNumber] = Capture(player);
                    returningPlayers.Observe(owner, player);
                }
            }
    }

    internal bool PrepareReturningHealth(PlayerAvatar avatar)
    {
        TrackScope();
        return returningPlayers.PrepareHealth(avatar);
    }

    internal void RestoreReturningDeath(PlayerAvatar avatar)
    {
        TrackScope();
        returningPlayers.RestoreDeath(avatar);
    }

    /// <summary>Sends the host's same-scene equipped handles to a newly arrived guest.</summary>
    internal void SyncEquippedItems(LevelGenerator scene, Player arriving)
    {
        if (RoomControls.HostRoom is not { } current || scene != LevelGenerator.Instance
            || arriving.IsInactive || current.GetPlayer(arriving.ActorNumber) != arriving) return;
        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
        {
            // Skips items from other scenes, unequipped items, items without a valid view, and
            // items with no slot or no owner view.
            if (item.gameObject.scene != scene.gameObject.scene || !item.IsEquipped() || !item.photonView
                || item.photonView.ViewID == 0 || Slot(item) < 0 || OwnerView(item) <= 0) continue;
            var owner = PhotonView.Find(OwnerView(item));
            if (!owner || owner.Owner is not { } holder || holder.IsInactive
                || current.GetPlayer(holder.ActorNumber) != holder) continue;
            // Sent only to the arriving player, with the slot and the holder's view id.
            item.photonView.RPC(UpdateItemState, arriving, 2, Slot(item), owner.ViewID);
        }
    }

    private void TrackScope()
    {
        // Level identity is compared by reference, so a newly generated level resets tracking even
        // in the same room.
        if (RoomControls.HostRoom == room && ReferenceEquals(LevelGenerator.Instance, level)) return;
        room = RoomControls.HostRoom;
        level = LevelGenerator.Instance;
        players.Clear();
        returningPlayers.Clear();
    }

    /// <summary>
    /// Ignores local and inactive owners so only live remote players are observed.
    /// </summary>
    private static void OnLifeChanged(PlayerAvatar __instance)
    {
        if (Instance is not { } current || !__instance || !__instance.photonView
            || __instance.photonView.Owner is not { IsInactive: false, IsLocal: false } owner) return;
        current.TrackScope();
        if (current.room is { } room && current.level && current.level.Generated
            && room.GetPlayer(owner.ActorNumber) == owner)
            current.returningPlayers.Observe(owner, __instance);
    }

    /// <summary>PUN removes the player before the callback, so we drop from prior tracking rather than by a later lookup.</summary>
    private static void Prefix(Player __0)
    {
        if (Instance is not { } current || __0 == null || __0.IsLocal || __0.IsInactive) return;
        // Exceptions are logged and swallowed so a failed drop never escapes into the game's leave
        // callback.
        try { current.DropFrom(__0); }
        catch (Exception error) { current.logger.LogWarning($"Could not drop inventory for actor {__0.ActorNumber}: {error}"); }
    }

    private void DropFrom(Player leaving)
    {
        TrackScope();
        // Removed first so a departed actor never keeps a stale snapshot. If none existed, the
        // snapshot is default: view 0, zero position, null Steam id.
        players.Remove(leaving.ActorNumber, out var snapshot);
        if (room == null || !level || !level.Generated || !SceneItems.CanRead || level.Level != RunManager.instance.levelCurrent
            || !StatsManager.instance) return;
        var captured = SemiFunc.PlayerAvatarGetFromPhotonPlayer(leaving);
        // If the avatar can still be found, a fresh capture replaces the stored snapshot.
        if (captured && captured.photonView && captured.photonView.ViewID > 0)
        {
            snapshot = Capture(captured);
            returningPlayers.Observe(leaving, captured);
        }
        // Runs whatever DropOnLeave says, so returning-player state stays current.
        returningPlayers.PlayerLeft(leaving);
        if (!DropOnLeave) return;
        var local = SemiFunc.PlayerAvatarLocal();
        if (!local || !local.photonView || local.photonView.ViewID <= 0) return;

        var truck = TruckSafetySpawnPoint.instance;
        var hostPosition = local.transform.position;
        // Truck safety spawn if present, else the host's own position.
        var fallback = truck ? truck.transform.position : hostPosition;
        var statsId = snapshot.StatsId; var written = 0;
        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
        {
            if (item.gameObject.scene != level.gameObject.scene || !item.IsEquipped()) continue;
            // With a snapshot, the owner view must match exactly. Without one, the actor is
            // derived from the view id: with PUN's MAX_VIEW_IDS of 1000, view 3005 gives actor 3.
            var owner = OwnerView(item); if (owner <= 0 || !((snapshot.View > 0 ? owner == snapshot.View : owner / PhotonNetwork.MAX_VIEW_IDS == leaving.ActorNumber))
                || !item.photonView || item.photonView.ViewID <= 0 || !item.TryGetComponent(out PhysGrabObject grab)
                || grab.dead || !grab.rb) continue;
            var slot = Slot(item);
            var destination = DropPosition(snapshot.View > 0 ? snapshot.Position : fallback,
                fallback, hostPosition, written);
            item.photonView.RPC(UpdateItemState, RpcTarget.All, 3, -1, local.photonView.ViewID);
            // The item is moved only if, after the RPC, its owner field holds the host's view id.
            if (OwnerView(item) != local.photonView.ViewID) continue;
            ForcedDrop(item) = true;
            OwnerView(item) = -1;
            grab.OverrideDeactivateReset();
            grab.Teleport(destination, Quaternion.identity);
            // Looked up once and reused for the remaining items when the snapshot had no Steam id.
            if (string.IsNullOrEmpty(statsId)) statsId = PlayerBans.Account(leaving);
            if (!string.IsNullOrEmpty(statsId)) ClearOwnedSlot(item, statsId, slot);
            // Also feeds DropPosition so consecutive items spread sideways.
            written++;
        }
        if (written > 0) logger.LogInfo($"Dropped {written} equipped items for departing actor {leaving.ActorNumber}.");
    }

    private static (int View, Vector3 Position, string StatsId) Capture(PlayerAvatar avatar) =>
        (avatar.photonView.ViewID, avatar.transform.position, SemiFunc.PlayerGetSteamID(avatar));

    private static void ClearOwnedSlot(ItemEquippable item, string statsId, int spot)
    {
        var stats = StatsManager.instance;
        // Only slots 0 to 2 have cached inventories; any other slot clears nothing.
        var cached = spot switch { 0 => stats.playerInventorySpot1, 1 => stats.playerInventorySpot2, 2 => stats.playerInventorySpot3, _ => null };
        // Clears the saved slot only if it still holds this item's instance-name hash, leaving a
        // slot with another item untouched.
        if (cached is not null && item.TryGetComponent(out ItemAttributes attributes)
            && ItemInstanceName?.GetValue(attributes) is string itemName && !string.IsNullOrEmpty(itemName)
            && cached.TryGetValue(statsId, out var cachedKey) && cachedKey == itemName.GetHashCode())
            stats.PlayerInventoryUpdate(statsId, string.Empty, spot, true);
    }

    /// <summary>
    /// Tries six points in order: origin with offset, origin, fallback with offset, fallback, host
    /// with offset, host. If none is grounded, it uses the fallback raised 0.55.
    /// </summary>
    private static Vector3 DropPosition(Vector3 origin, Vector3 fallback, Vector3 host, int index)
    {
        var terrain = LayerMask.GetMask("Default");
        bool Grounded(Vector3 candidate, out Vector3 point)
        {
            point = default;
            // Casts from 1 unit above down 2.5 units, so ground up to 1.5 below counts. A normal y
            // of at least 0.6 rejects slopes steeper than about 53 degrees.
            if (!Physics.Raycast(candidate + Vector3.up, Vector3.down, out var hit, 2.5f, terrain,
                QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f) return false;
            point = hit.point + Vector3.up * 0.55f;
            // The lifted point needs a free 0.2 radius on the Default layer and no pit trigger on
            // any layer.
            return !Physics.CheckSphere(point, 0.2f, terrain, QueryTriggerInteraction.Ignore)
                && !Physics.OverlapSphere(point, 0.2f, -1, QueryTriggerInteraction.Collide).Any(SceneItems.IsPitTrigger);
        }
        // Index 0, 1 and 2 give x offsets of -0.45, 0 and +0.45, then repeat from index 3.
        var offset = Vector3.right * (index % 3 - 1) * 0.45f;
        return Grounded(origin + offset, out var point) || Grounded(origin, out point)
            || Grounded(fallback + offset, out point) || Grounded(fallback, out point)
            || Grounded(host + offset, out point) || Grounded(host, out point)
            ? point : fallback + Vector3.up * 0.55f;
    }
}
