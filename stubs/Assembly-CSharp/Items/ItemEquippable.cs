// Stand-in for the game's ItemEquippable: an item a player can put into one of their inventory spots;
// it keeps its state (idle, equipped, unequipping), its owner's avatar view and its spot.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemEquippable : MonoBehaviour
{
    public enum ItemState
    {
        Idle,
        Equipping,
        Equipped,
        Unequipping,
    }

    private ItemState currentState = ItemState.Idle;
    /// <summary>The owning avatar's view ID; -1 without an owner.</summary>
    private int ownerPlayerId = -1;
    private int inventorySpotIndex = -1;
    private bool isForceUnequipping;
    private InventorySpot equippedSpot;
    public PhotonView photonView;
    private PhysGrabObject physGrabObject;

    public bool IsEquipped() => currentState == ItemState.Equipped;

    /// <summary>The owning avatar's view ID, for the stand-in's description and remote players.</summary>
    internal int OwnerView => ownerPlayerId;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>Puts the item in the spot of the avatar whose view ID is given.</summary>
    public void RequestEquip(int spot, int ownerId)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(RPC_UpdateItemState), RpcTarget.All, (int)ItemState.Equipped, spot, ownerId);
        else
            RPC_UpdateItemState((int)ItemState.Equipped, spot, ownerId);
    }

    /// <summary>The owner asks to take the item out of its spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestUnequip()
    {
        if (!IsEquipped()) return;
        if (photonView.Networked())
            photonView.RPC(nameof(RPC_StartUnequip), RpcTarget.MasterClient, ownerPlayerId);
        else
            RPC_StartUnequip(ownerPlayerId);
    }

    /// <summary>The master checks the request and lets the item go back into the world.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StartUnequip(int requestingPlayerId, PhotonMessageInfo _info = default)
    {
        if (requestingPlayerId != ownerPlayerId || !IsEquipped()) return;
        PhysGrabber grabber = PhotonView.Find(ownerPlayerId) is { } owner && owner ? owner.GetComponentInChildren<PhysGrabber>() : null;
        int grabberView = grabber && grabber.photonView ? grabber.photonView.ViewID : -1;
        if (photonView.Networked())
            photonView.RPC(nameof(RPC_CompleteUnequip), RpcTarget.All, grabberView);
        else
            RPC_CompleteUnequip(grabberView);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CompleteUnequip(int physGrabberPhotonViewID, PhotonMessageInfo _info = default)
    {
        RPC_UpdateItemState((int)ItemState.Idle, -1, ownerPlayerId);
        PhotonView view = PhotonView.Find(physGrabberPhotonViewID);
        if (view && physGrabObject)
        {
            Transform at = view.transform;
            physGrabObject.SetPositionLogic(at.position + at.forward * 0.8f + Vector3.up, at.rotation);
        }
    }

    /// <summary>Sets the state, spot and owner; equipping takes the item out of the world into the spot.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId, PhotonMessageInfo _info = default)
    {
        currentState = (ItemState)state;
        inventorySpotIndex = spotIndex;
        ownerPlayerId = ownerId;
        if (equippedSpot && (currentState != ItemState.Equipped || equippedSpot.inventorySpotIndex != spotIndex))
        {
            equippedSpot.Release(this);
            equippedSpot = null;
        }
        if (currentState == ItemState.Equipped)
        {
            isForceUnequipping = false;
            equippedSpot = Inventory.instance && PhotonView.Find(ownerId) is { } owner && owner.IsMine ? Inventory.instance.Spot(spotIndex) : null;
            if (equippedSpot) equippedSpot.Hold(this);
        }
        if (physGrabObject && physGrabObject.rb) physGrabObject.rb.isKinematic = currentState == ItemState.Equipped;
    }
}
