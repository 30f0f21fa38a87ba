/*
 * Logs inventory and equip activity by adding Harmony prefixes to slot input and to the unequip
 * and item-state methods. Each prefix only formats a diagnostic line; it returns nothing and
 * changes no arguments, so the game's own method always runs afterwards. Private fields are read
 * by reflection, and -1 is logged when a field is missing or has an unexpected type. Lines go
 * through LateJoining's Diag with an "Equip" prefix and are dropped while that instance is null.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game
{
    internal static class EquipDiagnostics
    {
        internal static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(InventorySpot), "HandleInput", nameof(HandleInput));
            Patch(harmony, typeof(ItemEquippable), "RequestUnequip", nameof(RequestUnequip));
            Patch(harmony, typeof(ItemEquippable), "RPC_StartUnequip", nameof(StartUnequip));
            Patch(harmony, typeof(ItemEquippable), "RPC_CompleteUnequip", nameof(CompleteUnequip));
            Patch(harmony, typeof(ItemEquippable), "RPC_UpdateItemState", nameof(UpdateItemState));
        }

        /// <summary>
        /// A method that cannot be found is skipped without error, so the remaining patches still
        /// install.
        /// </summary>
        private static void Patch(Harmony harmony, Type owner, string method, string prefix)
        {
            var original = AccessTools.Method(owner, method);
            if (original != null)
                harmony.Patch(original, prefix: new HarmonyMethod(typeof(EquipDiagnostics), prefix));
        }

        private static void HandleInput(InventorySpot __instance)
        {
            // An empty slot logs item 0, because ViewId treats a null or destroyed item as 0.
            var item = __instance.CurrentItem;
            Diag($"slot key: index={__instance.inventorySpotIndex} occupied={__instance.IsOccupied()} " +
                $"item={ViewId(item)}.");
        }

        private static void RequestUnequip(ItemEquippable __instance)
        {
            // Logs -1 when the field is missing or holds no live spot.
            var equipped = EquippedSpot?.GetValue(__instance) as InventorySpot;
            Diag($"request: item={ViewId(__instance)} state={StateOf(__instance)} " +
                $"owner={OwnerOf(__instance)} spot={SpotOf(__instance)} " +
                $"equippedSpot={(equipped ? equipped.inventorySpotIndex : -1)} " +
                $"localGrabber={LocalGrabber()}.");
        }

        private static void StartUnequip(ItemEquippable __instance, int requestingPlayerId)
        {
            var owner = OwnerOf(__instance);
            // Pass is true only when the recorded owner equals the requesting player; in
            // multiplayer the local grabber's view id must also equal that owner. In singleplayer
            // only the first comparison applies.
            var passes = owner == requestingPlayerId
                && (!SemiFunc.IsMultiplayer() || LocalGrabber() == owner);
            Diag($"start: item={ViewId(__instance)} owner={owner} requesting={requestingPlayerId} " +
                $"localGrabber={LocalGrabber()} pass={passes}.");
        }

        private static void CompleteUnequip(ItemEquippable __instance, int physGrabberPhotonViewID)
        {
            // Resolves the grabber's view id to its PhysGrabber; localOwned is true only when that
            // grabber's view belongs to the local player.
            var view = PhotonView.Find(physGrabberPhotonViewID);
            var grabber = view ? view.GetComponent<PhysGrabber>() : null;
            var local = grabber && grabber.photonView
                && grabber.photonView.Owner == PhotonNetwork.LocalPlayer;
            Diag($"complete: item={ViewId(__instance)} grabber={physGrabberPhotonViewID} " +
                $"view={view != null} component={grabber != null} localOwned={local}.");
        }

        private static void UpdateItemState(ItemEquippable __instance, int state,
            int spotIndex, int ownerId)
        {
            // The avatar is reported through Unity's bool conversion, so a destroyed avatar logs
            // false rather than true.
            var avatar = PhotonView.Find(ownerId)?.GetComponent<PlayerAvatar>();
            var inventory = Inventory.instance;
            var spotState = "inventory=null";
            if (inventory && Spots?.GetValue(inventory) is List<InventorySpot> spots)
            {
                // An index of -1 or one past the list end logs spotBound=false instead of
                // throwing.
                var spot = spotIndex >= 0 && spotIndex < spots.Count
                    ? spots[spotIndex] : null;
                spotState = $"fetched={SpotsFetched?.GetValue(inventory)} spotBound={spot != null}";
            }
            Diag($"state: item={ViewId(__instance)} state={state} spot={spotIndex} " +
                $"owner={ownerId} avatar={avatar != null && (bool)avatar} {spotState} " +
                $"localGrabber={LocalGrabber()}.");
        }

        private static void Diag(string message) => LateJoining.Instance?.Diag($"Equip {message}");

        private static int ViewId(ItemEquippable item)
            => item && item.photonView ? item.photonView.ViewID : 0;

        /// <summary>
        /// The enum state is logged as its integer value.
        /// </summary>
        private static int StateOf(ItemEquippable item)
            => State?.GetValue(item) is Enum state ? Convert.ToInt32(state) : -1;

        private static int OwnerOf(ItemEquippable item)
            => OwnerView?.GetValue(item) is int owner ? owner : -1;

        private static int SpotOf(ItemEquippable item)
            => SpotIndex?.GetValue(item) is int spot ? spot : -1;

        /// <summary>
        /// Logs 0 when there is no local grabber or it has no view.
        /// </summary>
        private static int LocalGrabber() => PhysGrabber.instance && PhysGrabber.instance.photonView
            ? PhysGrabber.instance.photonView.ViewID : 0;

        private static readonly FieldInfo OwnerView = AccessTools.Field(typeof(ItemEquippable), "ownerPlayerId");
        private static readonly FieldInfo SpotIndex = AccessTools.Field(typeof(ItemEquippable),
            "inventorySpotIndex");
        private static readonly FieldInfo State = AccessTools.Field(typeof(ItemEquippable), "currentState");
        private static readonly FieldInfo EquippedSpot = AccessTools.Field(typeof(ItemEquippable), "equippedSpot");
        private static readonly FieldInfo Spots = AccessTools.Field(typeof(Inventory), "inventorySpots");
        private static readonly FieldInfo SpotsFetched = AccessTools.Field(typeof(Inventory), "spotsFeched");
    }
}
