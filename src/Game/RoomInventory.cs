/*
 * Runs as a Harmony prefix on the host's player-left handler: when a remote player leaves a
 * generated level, every item that player still has equipped is handed to the local avatar by RPC,
 * released, teleported onto nearby open ground and removed from that player's saved inventory
 * slot. Refresh and the death/revive postfix keep a per-actor snapshot of avatar view ID, position
 * and account id. DropFrom uses that snapshot when the live avatar is already gone. Every entry
 * point first calls TrackScope, which discards all snapshots whenever the host room or level
 * instance changes, so data never carries across levels. SyncEquippedItems separately sends a
 * joining player every item name and equipped-item state in the scene.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>
/// Patching the whole class makes Prefix run before NetworkManager.OnPlayerLeftRoom, so the drop
/// happens ahead of the game's own leave handling; all work goes through the static Instance, so
/// nothing happens until it is assigned.
/// </summary>
[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom))]
internal sealed class RoomInventory
{
    /// <summary>
    /// OwnerView holds the owning avatar's Photon view ID, compared against ViewID values below;
    /// Slot is the inventory spot, negative when the item has none.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemEquippable, int> OwnerView =
        AccessTools.FieldRefAccess<ItemEquippable, int>("ownerPlayerId");
    private static readonly AccessTools.FieldRef<ItemEquippable, int> Slot =
        AccessTools.FieldRefAccess<ItemEquippable, int>("inventorySpotIndex");
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> ForcedDrop =
        AccessTools.FieldRefAccess<ItemEquippable, bool>("isForceUnequipping");
    private static readonly FieldInfo ItemInstanceName =
        AccessTools.Field(typeof(ItemAttributes), "instanceName");
    private const string UpdateItemState = "RPC_UpdateItemState";
    private readonly ConfigEntry<bool> dropOnLeave;
    private readonly ManualLogSource logger;
    /// <summary>
    /// Latest snapshot per actor number of a remote player's avatar view ID, position and account
    /// id; written by Refresh and removed when that actor leaves.
    /// </summary>
    private readonly Dictionary<int, (int ViewID, Vector3 Position, string Account)> players = [];
    private readonly ReturningPlayerState returningPlayers = new();
    /// <summary>
    /// room and level mark the scope the snapshots belong to and are compared by reference in
    /// TrackScope.
    /// </summary>
    private Room? room;
    private LevelGenerator? level;

    internal RoomInventory(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        dropOnLeave = config.Bind("LateJoining", "DropGearOnLeave", true, "Drop equipped items when a player leaves an active scene.");
    }

    internal static RoomInventory? Instance { get; set; }

    /// <summary>
    /// PatchAll applies the class-level prefix; death and revive RPCs share one postfix so
    /// returning-player state is observed after either change.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(RoomInventory));
        HarmonyMethod death = new(typeof(RoomInventory), nameof(OnLifeChanged));
        harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC"),
            postfix: death);
        harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "ReviveRPC"), postfix: death);
        EquipDiagnostics.Install(harmony);
    }

    internal bool DropOnLeave => dropOnLeave.Value;

    /// <summary>
    /// Only the current host room may change the setting; any other room gets false and the value
    /// is left as it was.
    /// </summary>
    internal bool SetDropOnLeave(Room? current, bool value)
    {
        if (current != RoomControls.HostRoom)
            return false;
        dropOnLeave.Value = value;
        return true;
    }

    /// <summary>
    /// Snapshots each remote, active player whose avatar has a positive view ID; nothing is
    /// recorded until the level has finished generating.
    /// </summary>
    internal void Refresh()
    {
        TrackScope();
        if (room == null || !level || !level!.Generated || !GameDirector.instance)
            return;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            if (avatar && avatar!.photonView)
            {
                Player owner = avatar.photonView.Owner;
                // Requiring room.GetPlayer to return this exact Player object skips avatars whose
                // owner is not the one the room currently holds for that actor number.
                if (owner is { IsInactive: false, IsLocal: false } &&
                    avatar.photonView.ViewID > 0 && room.GetPlayer(owner.ActorNumber) == owner)
                {
                    players[owner.ActorNumber] = Capture(avatar);
                    returningPlayers.Observe(owner, avatar);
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

    /// <summary>
    /// Only an active player the room currently holds is served, and only while the given scene is
    /// still the current level.
    /// </summary>
    internal void SyncEquippedItems(LevelGenerator? scene, Player arriving)
    {
        Room? room = RoomControls.HostRoom;
        if (room == null || scene != LevelGenerator.Instance ||
            arriving.IsInactive || room.GetPlayer(arriving.ActorNumber) != arriving)
            return;
        // Item names go through the PunManager view's SetItemNameRPC, so they are skipped when
        // that view has no ID; equipment states below are sent either way.
        if (PunManager.instance && PunManager.instance!.TryGetComponent(out PhotonView punManager) &&
            punManager.ViewID != 0)
        {
            foreach (ItemAttributes attributes in Object.FindObjectsByType<ItemAttributes>(
                FindObjectsSortMode.None))
                if (attributes.gameObject.scene == scene!.gameObject.scene &&
                    attributes.TryGetComponent(out PhotonView item) && item.ViewID != 0 &&
                    ItemInstanceName?.GetValue(attributes) is string name &&
                    !string.IsNullOrEmpty(name))
                    punManager.RPC("SetItemNameRPC", arriving, name, item.ViewID);
        }
        // An equipped state is sent only when the owner view resolves to an active player still in
        // the room, so items held by departed players are never announced.
        foreach (ItemEquippable item in Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
            if (item.gameObject.scene == scene!.gameObject.scene && item.IsEquipped() &&
                item.photonView && item.photonView.ViewID != 0 && Slot(item) >= 0 &&
                OwnerView(item) > 0 && PhotonView.Find(OwnerView(item)) is { } owner && owner &&
                owner.Owner is { IsInactive: false } host &&
                room.GetPlayer(host.ActorNumber) == host)
                item.photonView.RPC(UpdateItemState, arriving, 2, Slot(item), owner.ViewID);
    }

    /// <summary>
    /// Scopes are compared by reference, so a new LevelGenerator instance in the same room still
    /// clears all snapshots and returning-player state.
    /// </summary>
    private void TrackScope()
    {
        Room? currentRoom = RoomControls.HostRoom;
        LevelGenerator currentLevel = LevelGenerator.Instance;
        if (ReferenceEquals(currentRoom, room) && ReferenceEquals(currentLevel, level))
            return;
        room = currentRoom;
        level = currentLevel;
        players.Clear();
        returningPlayers.Clear();
    }

    /// <summary>
    /// Postfix on PlayerDeathRPC and ReviveRPC that records the avatar for returning-player
    /// handling, ignoring the local and inactive players.
    /// </summary>
    private static void OnLifeChanged(PlayerAvatar __instance)
    {
        RoomInventory? inventory = Instance;
        if (inventory is null || !__instance || !__instance.photonView)
            return;
        Player? owner = __instance.photonView.Owner;
        if (owner is not { IsInactive: false, IsLocal: false })
            return;
        inventory.TrackScope();
        Room? currentRoom = inventory.room;
        if (currentRoom != null && inventory.level && inventory.level!.Generated &&
            currentRoom.GetPlayer(owner.ActorNumber) == owner)
            inventory.returningPlayers.Observe(owner, __instance);
    }

    /// <summary>
    /// __0 is the leaving Player. Exceptions are logged and swallowed so a failed drop never stops
    /// the game's own leave handling.
    /// </summary>
    private static void Prefix(Player __0)
    {
        RoomInventory? inventory = Instance;
        if (inventory is null || __0 is null || __0.IsLocal || __0.IsInactive)
            return;
        try
        {
            inventory.DropFrom(__0);
        }
        catch (System.Exception exception)
        {
            inventory.logger.LogWarning($"Could not drop inventory for actor {__0.ActorNumber}: {exception}");
        }
    }

    private void DropFrom(Player leaving)
    {
        TrackScope();
        // The snapshot is removed before the scope checks, so it never outlives the departure even
        // when the method returns early.
        players.Remove(leaving.ActorNumber, out var previous);
        if (room == null || !level || !level!.Generated || !SceneItems.CanRead ||
            level!.Level != RunManager.instance.levelCurrent ||
            !StatsManager.instance)
            return;
        // A still-existing avatar replaces the snapshot with live values and is observed one last
        // time before PlayerLeft.
        PlayerAvatar? departing = SemiFunc.PlayerAvatarGetFromPhotonPlayer(leaving);
        if (departing && departing!.photonView && departing.photonView.ViewID > 0)
        {
            previous = Capture(departing);
            returningPlayers.Observe(leaving, departing);
        }
        returningPlayers.PlayerLeft(leaving);
        // Returning-player bookkeeping above runs even when dropping is turned off.
        if (!DropOnLeave)
            return;
        // The local avatar's view ID becomes each item's interim owner, so without a valid one
        // nothing is dropped.
        PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
        if (!local || !local!.photonView || local.photonView.ViewID <= 0)
            return;
        TruckSafetySpawnPoint? spawn = TruckSafetySpawnPoint.instance;
        Vector3 host = local.transform.position;
        Vector3 fallback = spawn ? spawn!.transform.position : host;
        // When the snapshot has no account id, it is looked up from PlayerBans only once an item
        // is actually dropped.
        string statsId = previous.Account ?? string.Empty;
        int dropped = 0;
        foreach (ItemEquippable item in Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
        {
            if (item.gameObject.scene != level!.gameObject.scene || !item.IsEquipped())
                continue;
            int owner = OwnerView(item);
            // With a known avatar view only items owned by that exact view match; otherwise PUN's
            // view ID layout maps owner to actor, e.g. with MAX_VIEW_IDS at 1000, view 3005
            // belongs to actor 3.
            if (owner <= 0 || !(previous.ViewID > 0
                ? owner == previous.ViewID
                : owner / PhotonNetwork.MAX_VIEW_IDS == leaving.ActorNumber))
                continue;
            if (!item.photonView || item.photonView.ViewID <= 0 ||
                !item.TryGetComponent(out PhysGrabObject grab) || grab.dead || !grab.rb)
                continue;
            // The slot is read before the state RPC, which is sent with -1 as its slot.
            int slot = Slot(item);
            Vector3 destination = DropPosition(
                previous.ViewID > 0 ? previous.Position : fallback, fallback, host, dropped);
            // Sent to all clients with the local avatar as owner; the check after it continues
            // only if the local copy took that ownership, otherwise the item is left alone.
            item.photonView.RPC(UpdateItemState, RpcTarget.All, 3, -1,
                local.photonView.ViewID);
            if (OwnerView(item) != local.photonView.ViewID)
                continue;
            ForcedDrop(item) = true;
            OwnerView(item) = -1;
            // The reset override comes before the teleport so the moved item keeps its new place.
            grab.OverrideDeactivateReset();
            grab.Teleport(destination, Quaternion.identity);
            if (string.IsNullOrEmpty(statsId))
                statsId = PlayerBans.Account(leaving) ?? string.Empty;
            // The saved slot is cleared only when an account id is known.
            if (!string.IsNullOrEmpty(statsId))
                ClearOwnedSlot(item, statsId, slot);
            // dropped counts placed items and also picks the sideways offset for the next one.
            dropped++;
        }
        if (dropped > 0)
            logger.LogInfo($"Dropped {dropped} equipped items for departing actor {leaving.ActorNumber}.");
    }

    /// <summary>
    /// The account id is the avatar's Steam id.
    /// </summary>
    private static (int ViewID, Vector3 Position, string Account) Capture(PlayerAvatar avatar)
        => (avatar.photonView.ViewID, avatar.transform.position,
            SemiFunc.PlayerGetSteamID(avatar));

    /// <summary>
    /// Spots 0 to 2 map to the three stats dictionaries and any other spot does nothing. An entry
    /// is cleared only when its stored value equals the item's instance-name hash, so a slot
    /// holding a different item stays.
    /// </summary>
    private static void ClearOwnedSlot(ItemEquippable item, string statsId, int spot)
    {
        StatsManager statistics = StatsManager.instance;
        Dictionary<string, int>? inventory = spot switch
        {
            0 => statistics.playerInventorySpot1,
            1 => statistics.playerInventorySpot2,
            2 => statistics.playerInventorySpot3,
            _ => null
        };
        if (inventory == null || !item.TryGetComponent(out ItemAttributes attributes) ||
            ItemInstanceName?.GetValue(attributes) is not string name ||
            string.IsNullOrEmpty(name) ||
            !inventory.TryGetValue(statsId, out int value) || value != name.GetHashCode())
            return;
        statistics.PlayerInventoryUpdate(statsId, string.Empty, spot, true);
    }

    /// <summary>
    /// Tries origin, fallback, then host, each first offset and then centred. index % 3 - 1 cycles
    /// -1, 0, 1, so index 4 gives 0 and lands centred. If every probe fails, the point 0.55 above
    /// fallback is used unchecked.
    /// </summary>
    private static Vector3 DropPosition(Vector3 origin, Vector3 fallback, Vector3 host,
        int index)
    {
        int terrain = LayerMask.GetMask("Default");
        Vector3 offset = Vector3.right * (index % 3 - 1) * 0.45f;
        if (TruckPoint(origin + offset, out Vector3 point, terrain) ||
            TruckPoint(origin, out point, terrain) ||
            TruckPoint(fallback + offset, out point, terrain) ||
            TruckPoint(fallback, out point, terrain) ||
            TruckPoint(host + offset, out point, terrain) ||
            TruckPoint(host, out point, terrain))
            return point;
        return fallback + Vector3.up * 0.55f;
    }

    /// <summary>
    /// The ray starts 1 unit above and runs 2.5 units down, so ground must lie between 1 above and
    /// 1.5 below the candidate. Normals with y under 0.6 are too steep. The lifted point is
    /// rejected if a 0.2 sphere meets Default geometry or any pit trigger.
    /// </summary>
    private static bool TruckPoint(Vector3 candidate, out Vector3 point, int terrain)
    {
        point = default;
        if (!Physics.Raycast(candidate + Vector3.up, Vector3.down, out RaycastHit hit,
                2.5f, terrain, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f)
            return false;
        point = hit.point + Vector3.up * 0.55f;
        return !Physics.CheckSphere(point, 0.2f, terrain, QueryTriggerInteraction.Ignore) &&
               !Physics.OverlapSphere(point, 0.2f, -1, QueryTriggerInteraction.Collide)
                   .Any(SceneItems.IsPitTrigger);
    }
}
