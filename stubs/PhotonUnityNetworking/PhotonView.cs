// Stand-in for PUN's PhotonView (Photon.Pun): a networked object's ID, creator, owner and controller, and
// the RPCs sent through it. Setting ViewID registers the view so that Find sees it.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private int viewIdField;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (viewIdField != 0 && PhotonNetwork.Views.TryGetValue(viewIdField, out PhotonView registered) && ReferenceEquals(registered, this))
                    PhotonNetwork.Views.Remove(viewIdField);
                viewIdField = value;
                OwnerActorNr = CreatorActorNr;
                if (value != 0) PhotonNetwork.Views[value] = this;
            }
        }

        /// <summary>The actor whose ID range the view ID is in; 0 for scene and room objects.</summary>
        public int CreatorActorNr => viewIdField / PhotonNetwork.MAX_VIEW_IDS;

        public int OwnerActorNr { get; internal set; }

        /// <summary>The owner while it is active in the room, else the master client.</summary>
        public int ControllerActorNr =>
            Owner is { IsInactive: false } ? OwnerActorNr : PhotonNetwork.CurrentRoom?.MasterClientId ?? PhotonNetwork.LocalPlayer.ActorNumber;

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);

        public bool IsRoomView => CreatorActorNr == 0;

        /// <summary>Outside a room every view is the local client's.</summary>
        public bool AmOwner => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber
            || OwnerActorNr == 0 && PhotonNetwork.IsMasterClient;

        public bool AmController => !PhotonNetwork.InRoom || ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public bool IsMine => AmController;

        /// <summary>The view ID of the instantiated object's first view; 0 for scene objects.</summary>
        public int InstantiationId { get; internal set; }

        public object[] InstantiationData { get; set; }

        public static PhotonView Find(int viewID)
        {
            if (!PhotonNetwork.Views.TryGetValue(viewID, out PhotonView view)) return null;
            if (view) return view;
            PhotonNetwork.Views.Remove(viewID);
            return null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonStandIn.SendRpc(this, methodName, target, null, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonStandIn.SendRpc(this, methodName, null, targetPlayer, parameters);

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner?.ActorNumber ?? 0);

        public void TransferOwnership(int newOwnerId)
        {
            OwnerActorNr = newOwnerId;
            PhotonStandIn.SendToOthers(PhotonStandIn.OwnershipTransferCode, ViewID, new[] { ViewID, newOwnerId });
        }

        private void OnDestroy()
        {
            if (viewIdField != 0 && PhotonNetwork.Views.TryGetValue(viewIdField, out PhotonView registered) && ReferenceEquals(registered, this))
                PhotonNetwork.Views.Remove(viewIdField);
        }

        public override string ToString() => $"View {ViewID} on {name} ({(IsRoomView ? "room" : "actor " + OwnerActorNr)})";
    }
}
