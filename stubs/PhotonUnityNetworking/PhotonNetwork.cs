// Stand-in for PUN's PhotonNetwork (Photon.Pun): the local client's room, players and master client, events,
// network instantiation and destruction, scene loading, and the clock. All peers live in one process:
// PhotonStandIn creates the room and the remote players and records what is sent to them.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        /// <summary>The room property that holds the master client's scene while AutomaticallySyncScene is on.</summary>
        internal const string CurrentSceneProperty = "curScn";

        /// <summary>The key of the persistence flag in an instantiation's cached content: an object that lives
        /// in the DontDestroyOnLoad scene is persistent, one that dies with its level is not.</summary>
        internal static readonly byte keyByteNine = 9;

        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        static PhotonNetwork()
        {
            PhotonStandIn.Attach(NetworkingClient);
            StandInPlayer.ResetHooks += PhotonStandIn.Reset;
        }

        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>While on, LoadLevel on the master client makes the other clients load the same scene.</summary>
        public static bool AutomaticallySyncScene { get; set; }

        public static bool IsConnected => NetworkingClient.IsConnected;

        public static bool IsConnectedAndReady => NetworkingClient.IsConnectedAndReady;

        public static bool InRoom => NetworkingClient.InRoom;

        public static Room CurrentRoom => NetworkingClient.CurrentRoom;

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        /// <summary>Every player in the room, inactive ones included, by actor number.</summary>
        public static Player[] PlayerList =>
            CurrentRoom?.Players.Values.OrderBy(player => player.ActorNumber).ToArray() ?? Array.Empty<Player>();

        public static Player[] PlayerListOthers => PlayerList.Where(player => !player.IsLocal).ToArray();

        public static string NickName
        {
            get => NetworkingClient.NickName;
            set => NetworkingClient.NickName = value;
        }

        public static string CloudRegion => IsConnected ? NetworkingClient.CloudRegion : null;

        /// <summary>Milliseconds on the stand-in's clock (the engine's realtime).</summary>
        public static int ServerTimestamp => (int)(long)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0);

        public static double Time => (uint)ServerTimestamp / 1000.0;

        /// <summary>The round trip to the server in milliseconds: the stand-in's server answers in the next frame,
        /// so it is the last frame's length.</summary>
        public static int GetPing() => IsConnected ? (int)Math.Round(UnityEngine.Time.unscaledDeltaTime * 1000f) : 0;

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);

        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        /// <summary>Creates and joins a room that this client hosts; raises OnCreatedRoom and OnJoinedRoom.</summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null)
        {
            if (!IsConnected || InRoom)
            {
                Debug.LogError("CreateRoom failed: the client is not connected, or is already in a room.");
                return false;
            }
            PhotonStandIn.Enter(new Room(NetworkingClient, roomName, roomOptions), true);
            NetworkingClient.Dispatch<IMatchmakingCallbacks>(target => target.OnCreatedRoom());
            NetworkingClient.Dispatch<IMatchmakingCallbacks>(target => target.OnJoinedRoom());
            return true;
        }

        /// <summary>Leaves the room: objects instantiated over the network are destroyed; raises OnLeftRoom.</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            PhotonStandIn.Leave();
            return true;
        }

        public static void Disconnect() => PhotonStandIn.Disconnect(DisconnectCause.DisconnectByClientLogic);

        /// <summary>Sends an event to the receivers the options name: local receivers get it at once through
        /// EventReceived and IOnEventCallback, remote ones in PhotonStandIn.Outbox.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room.");
                return false;
            }
            PhotonStandIn.RaiseEvent(eventCode, eventContent, raiseEventOptions ?? RaiseEventOptions.Default);
            return true;
        }

        /// <summary>Removes buffered RPCs from the room cache: those of one view (0: any), one method (null: any)
        /// and some senders (null: any).</summary>
        public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            if (!InRoom) return false;
            PhotonStandIn.RemoveCached(message => message.Code == PhotonStandIn.RpcCode
                && (viewId == 0 || message.ViewID == viewId) && (methodName == null || message.Rpc == methodName)
                && (callersActorNumbers == null || callersActorNumbers.Contains(message.Sender)));
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer) => InRoom && CurrentRoom.SetMasterClient(masterClientPlayer);

        /// <summary>The master client kicks another player, who leaves the room.</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("CloseConnection: Only the master client can kick another player.");
                return false;
            }
            if (kickPlayer == null || kickPlayer.IsLocal || CurrentRoom.GetPlayer(kickPlayer.ActorNumber) != kickPlayer) return false;
            PhotonStandIn.Send(PhotonStandIn.CloseConnectionCode, null, 0, null, new[] { kickPlayer.ActorNumber }, false);
            PhotonStandIn.RemoveRemotePlayer(kickPlayer);
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            PhotonStandIn.Spawn(LocalPlayer, LocalPlayer.ActorNumber, prefabName, position, rotation, data);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (InRoom && !IsMasterClient)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + prefabName + ". Only the master client can do this.");
                return null;
            }
            return PhotonStandIn.Spawn(LocalPlayer, 0, prefabName, position, rotation, data);
        }

        public static void Destroy(PhotonView targetView) => PhotonStandIn.NetworkDestroy(targetView ? targetView.gameObject : null);

        public static void Destroy(GameObject targetGo) => PhotonStandIn.NetworkDestroy(targetGo);

        /// <summary>Gives the view a free ID in the local player's range.</summary>
        public static bool AllocateViewID(PhotonView view) => PhotonStandIn.Allocate(view, LocalPlayer.ActorNumber);

        /// <summary>Gives the view a free ID in the room's range (a room object, controlled by the master client).</summary>
        public static bool AllocateRoomViewID(PhotonView view) => PhotonStandIn.Allocate(view, 0);

        /// <summary>Loads a scene; on the master client with AutomaticallySyncScene, the room's scene property follows.</summary>
        public static void LoadLevel(string levelName)
        {
            if (AutomaticallySyncScene && IsMasterClient)
                CurrentRoom.SetCustomProperties(new Hashtable { [CurrentSceneProperty] = levelName });
            SceneManager.LoadScene(levelName);
        }

        /// <summary>Tells one actor (-1: everyone else) who owns which views: pairs of view ID and owner actor.</summary>
        internal static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor = -1)
        {
            int[] targets = targetActor == -1 ? null : new[] { targetActor };
            PhotonStandIn.Send(PhotonStandIn.OwnershipUpdateCode, null, 0, viewOwnerPairs, targets, false);
        }

        /// <summary>True: cached instantiations carry the persistence flag under keyByteNine.</summary>
        private static bool PersistentObjectsSupported() => true;
    }
}
