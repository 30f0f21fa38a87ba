// Not part of PUN: the Photon stand-in's own entry, for the example and the tests. It connects the local
// client, creates the room it hosts (or joins one a remote player hosts), adds and removes remote players,
// records what the local client sends to remote players in Outbox, keeps buffered RPCs, cached events and
// instantiations in RoomCache for later joiners, and hands the local client what remote players send.
using System;
using IEnumerator = System.Collections.IEnumerator;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonStandIn
    {
        public const byte RpcCode = 200;
        public const byte InstantiationCode = 202;
        public const byte CloseConnectionCode = 203;
        public const byte DestroyCode = 204;
        public const byte OwnershipTransferCode = 210;
        public const byte OwnershipUpdateCode = 212;

        /// <summary>One message sent to remote players.</summary>
        public sealed class Message
        {
            internal Message(int sender, int[] targetActors, byte code, string rpc, int viewId, object content, bool cached, bool global)
            {
                Sender = sender;
                TargetActors = targetActors;
                Code = code;
                Rpc = rpc;
                ViewID = viewId;
                Content = content;
                Cached = cached;
                Global = global;
            }

            /// <summary>The sender's actor number.</summary>
            public int Sender { get; }

            /// <summary>The remote actors it reaches.</summary>
            public int[] TargetActors { get; }

            /// <summary>The event code: the one RaiseEvent was given, or RpcCode, InstantiationCode, DestroyCode,
            /// CloseConnectionCode, OwnershipTransferCode, OwnershipUpdateCode.</summary>
            public byte Code { get; }

            /// <summary>The RPC's method name; null for other messages.</summary>
            public string Rpc { get; }

            /// <summary>The view of an RPC, instantiation, destruction or ownership transfer; else 0.</summary>
            public int ViewID { get; }

            /// <summary>The event content, the RPC's arguments (object[]) or the instantiation (Hashtable).</summary>
            public object Content { get; }

            /// <summary>True when the room keeps it for players who join later (buffered or cached).</summary>
            public bool Cached { get; }

            /// <summary>Kept after its sender leaves (room objects, AddToRoomCacheGlobal).</summary>
            internal bool Global { get; }

            internal Message To(int actor) => new Message(Sender, new[] { actor }, Code, Rpc, ViewID, Content, Cached, Global);

            public override string ToString() =>
                $"#{Sender} -> [{string.Join(",", TargetActors)}] " + (Rpc != null ? $"RPC {Rpc} on view {ViewID}" : $"event {Code}")
                + (Cached ? " (cached)" : string.Empty);
        }

        private static readonly List<Message> outbox = new List<Message>();
        private static readonly List<Message> cache = new List<Message>();
        private static readonly Dictionary<int, int> lastViewSubId = new Dictionary<int, int>();
        private static readonly Dictionary<(Type, string), MethodInfo[]> rpcMethods = new Dictionary<(Type, string), MethodInfo[]>();

        /// <summary>What the local client sent to remote players, oldest first.</summary>
        public static IReadOnlyList<Message> Outbox => outbox;

        /// <summary>The room's buffered RPCs, cached events and instantiations, replayed to each joiner.</summary>
        public static IReadOnlyList<Message> RoomCache => cache;

        public static void ClearOutbox() => outbox.Clear();

        private static LoadBalancingClient Client => PhotonNetwork.NetworkingClient;

        /// <summary>Connects the local client under a name, an account ID (Player.UserId) and a region
        /// (PhotonNetwork.CloudRegion); raises OnConnected and OnConnectedToMaster.</summary>
        public static void Connect(string nickName, string userId, string region)
        {
            if (Client.InRoom) throw new InvalidOperationException("The local client is in a room.");
            Client.NickName = nickName;
            Client.UserId = userId;
            Client.CloudRegion = region;
            Client.IsConnected = true;
            Client.Dispatch<IConnectionCallbacks>(target => target.OnConnected());
            Client.Dispatch<IConnectionCallbacks>(target => target.OnConnectedToMaster());
        }

        /// <summary>Creates a room the local client hosts (actor 1, master client), as PhotonNetwork.CreateRoom.</summary>
        public static Room CreateRoom(string name, int maxPlayers)
        {
            if (!PhotonNetwork.CreateRoom(name, new RoomOptions { MaxPlayers = maxPlayers }))
                throw new InvalidOperationException("Connect first, and leave the current room.");
            return Client.CurrentRoom;
        }

        /// <summary>Joins, as a guest, a room hosted by a remote player (actor 1, master client); the local
        /// client becomes actor 2. Raises OnJoinedRoom.</summary>
        public static Room JoinRoom(string name, int maxPlayers, string masterNickName, string masterUserId)
        {
            if (!Client.IsConnected || Client.InRoom) throw new InvalidOperationException("Connect first, and leave the current room.");
            var room = new Room(Client, name, new RoomOptions { MaxPlayers = maxPlayers });
            room.MasterClientId = room.AddPlayer(masterNickName, masterUserId, false).ActorNumber;
            Enter(room, false);
            Client.Dispatch<IMatchmakingCallbacks>(target => target.OnJoinedRoom());
            return room;
        }

        /// <summary>A remote player joins: the room cache is replayed to it (into Outbox), then OnPlayerEnteredRoom.</summary>
        public static Player AddRemotePlayer(string nickName, string userId)
        {
            Room room = RequireRoom();
            Player player = room.AddPlayer(nickName, userId, false);
            foreach (Message cached in cache.ToList()) outbox.Add(cached.To(player.ActorNumber));
            Client.Dispatch<IInRoomCallbacks>(target => target.OnPlayerEnteredRoom(player));
            return player;
        }

        /// <summary>A remote player leaves (or, with inactive, drops out but keeps its slot). When it was master,
        /// the lowest active actor takes over (OnMasterClientSwitched). Then OnPlayerLeftRoom; then, unless
        /// inactive, its instantiated objects are destroyed and its cached messages dropped.</summary>
        public static void RemoveRemotePlayer(Player player, bool inactive = false)
        {
            Room room = RequireRoom();
            if (player == null || player.IsLocal || player.IsInactive || room.GetPlayer(player.ActorNumber) != player)
                throw new ArgumentException("Not an active remote player of the current room.", nameof(player));
            Player master = room.RemovePlayer(player, inactive);
            if (master != null) Client.Dispatch<IInRoomCallbacks>(target => target.OnMasterClientSwitched(master));
            Client.Dispatch<IInRoomCallbacks>(target => target.OnPlayerLeftRoom(player));
            if (inactive) return;
            cache.RemoveAll(message => message.Sender == player.ActorNumber && !message.Global);
            DestroyInstantiated(view => view.CreatorActorNr == player.ActorNumber);
        }

        /// <summary>Disconnects the local client: it leaves its room (OnLeftRoom), then OnDisconnected.</summary>
        public static void Disconnect(DisconnectCause cause)
        {
            if (!Client.IsConnected) return;
            if (Client.InRoom) Leave();
            Client.IsConnected = false;
            Client.Dispatch<IConnectionCallbacks>(target => target.OnDisconnected(cause));
        }

        /// <summary>A remote player's event reaches the local client (EventReceived, IOnEventCallback).</summary>
        public static void ReceiveEvent(Player sender, byte code, object content) =>
            Client.Receive(new EventData(code, sender?.ActorNumber ?? 0, content));

        /// <summary>A remote player's RPC reaches the local client; false when no view has that ID.</summary>
        public static bool ReceiveRpc(Player sender, int viewId, string methodName, params object[] parameters)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (!view)
            {
                Debug.LogWarning($"Received RPC \"{methodName}\" for viewID {viewId} but this PhotonView does not exist!");
                return false;
            }
            Execute(view, methodName, parameters ?? Array.Empty<object>(), sender);
            return true;
        }

        /// <summary>A remote player instantiates a prefab (a room object with roomObject): the local client
        /// creates it from PhotonNetwork.PrefabPool, with view IDs in that player's range (or the room's).</summary>
        public static GameObject ReceiveInstantiate(Player sender, string prefabName, Vector3 position, Quaternion rotation,
            object[] data = null, bool roomObject = false) =>
            Spawn(sender, roomObject ? 0 : sender.ActorNumber, prefabName, position, rotation, data);

        /// <summary>Leaves any room and clears the stand-in (a fresh NetworkingClient, no views, no messages).</summary>
        public static void Reset()
        {
            PhotonNetwork.NetworkingClient = new LoadBalancingClient();
            Attach(PhotonNetwork.NetworkingClient);
            PhotonNetwork.Views.Clear();
            PhotonNetwork.PrefabPool = new DefaultPool();
            PhotonNetwork.AutomaticallySyncScene = false;
            outbox.Clear();
            cache.Clear();
            lastViewSubId.Clear();
        }

        internal static void Attach(LoadBalancingClient client) => client.AddCallbackTarget(new SceneSync());

        internal static void Enter(Room room, bool master)
        {
            Player local = room.AddPlayer(Client.NickName, Client.UserId, true);
            if (master) room.MasterClientId = local.ActorNumber;
            Client.LocalPlayer = local;
            Client.CurrentRoom = room;
            cache.Clear();
        }

        internal static void Leave()
        {
            DestroyInstantiated(view => true);
            cache.Clear();
            Player local = Client.LocalPlayer;
            Client.CurrentRoom = null;
            Client.LocalPlayer = new Player(local.NickName, -1, true, local.UserId);
            Client.Dispatch<IMatchmakingCallbacks>(target => target.OnLeftRoom());
        }

        private static Room RequireRoom() =>
            Client.InRoom ? Client.CurrentRoom : throw new InvalidOperationException("The local client is in no room.");

        private static int[] ActiveActors() =>
            Client.CurrentRoom.Players.Values.Where(player => !player.IsInactive).Select(player => player.ActorNumber).ToArray();

        /// <summary>Records a message to remote actors (null: every other active actor) and keeps it in the
        /// room cache when cached.</summary>
        internal static void Send(byte code, string rpc, int viewId, object content, int[] targets, bool cached, bool global = false)
        {
            if (!Client.InRoom) return;
            int local = Client.LocalPlayer.ActorNumber;
            int[] remote = (targets ?? ActiveActors()).Where(actor => actor != local).Distinct().ToArray();
            var message = new Message(local, remote, code, rpc, viewId, content, cached, global);
            if (cached) cache.Add(message);
            if (remote.Length > 0) outbox.Add(message);
        }

        internal static void SendToOthers(byte code, int viewId, object content) => Send(code, null, viewId, content, null, false);

        internal static void RemoveCached(Predicate<Message> match) => cache.RemoveAll(match);

        internal static void RaiseEvent(byte code, object content, RaiseEventOptions options)
        {
            Room room = Client.CurrentRoom;
            switch (options.CachingOption)
            {
                case EventCaching.RemoveFromRoomCache:
                    // Code 0 matches any event; a Hashtable content matches cached contents holding all its entries.
                    cache.RemoveAll(message => message.Rpc == null && (code == 0 || message.Code == code)
                        && (options.TargetActors == null || options.TargetActors.Contains(message.Sender))
                        && (content is not Hashtable filter || message.Content is Hashtable cached
                            && filter.All(pair => cached.ContainsKey(pair.Key) && Equals(cached[pair.Key], pair.Value))));
                    return;
                case EventCaching.RemoveFromRoomCacheForActorsLeft:
                    cache.RemoveAll(message => !message.Global && room.GetPlayer(message.Sender) is not { IsInactive: false });
                    return;
            }
            int[] actors = options.TargetActors ?? options.Receivers switch
            {
                ReceiverGroup.All => ActiveActors(),
                ReceiverGroup.MasterClient => new[] { room.MasterClientId },
                _ => ActiveActors().Where(actor => actor != Client.LocalPlayer.ActorNumber).ToArray(),
            };
            bool cachedEvent = options.CachingOption is EventCaching.AddToRoomCache or EventCaching.AddToRoomCacheGlobal;
            Send(code, null, 0, content, actors, cachedEvent, options.CachingOption == EventCaching.AddToRoomCacheGlobal);
            if (actors.Contains(Client.LocalPlayer.ActorNumber))
                Client.Receive(new EventData(code, Client.LocalPlayer.ActorNumber, content));
        }

        /// <summary>PhotonView.RPC: to a group or to one player. Local targets run the method at once; outside
        /// a room only the local client runs it.</summary>
        internal static void SendRpc(PhotonView view, string methodName, RpcTarget? group, Player player, object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            if (view.ViewID == 0)
            {
                Debug.LogError($"Illegal view ID: 0 for RPC \"{methodName}\" on {view.gameObject.name}.");
                return;
            }
            bool toAll = group is RpcTarget.All or RpcTarget.AllBuffered or RpcTarget.AllViaServer or RpcTarget.AllBufferedViaServer;
            if (!Client.InRoom)
            {
                if (toAll || group == RpcTarget.MasterClient || player != null && player.IsLocal) Execute(view, methodName, parameters, Client.LocalPlayer);
                return;
            }
            int local = Client.LocalPlayer.ActorNumber;
            int[] actors = player != null ? new[] { player.ActorNumber }
                : group == RpcTarget.MasterClient ? new[] { Client.CurrentRoom.MasterClientId }
                : toAll ? ActiveActors()
                : ActiveActors().Where(actor => actor != local).ToArray();
            bool buffered = group is RpcTarget.AllBuffered or RpcTarget.OthersBuffered or RpcTarget.AllBufferedViaServer;
            Send(RpcCode, methodName, view.ViewID, parameters, actors, buffered);
            if (actors.Contains(local)) Execute(view, methodName, parameters, Client.LocalPlayer);
        }

        /// <summary>Runs the [PunRPC] method of that name on each component of the view's object whose
        /// parameters take the arguments (plus a PhotonMessageInfo at the end, when it asks for one).</summary>
        internal static void Execute(PhotonView view, string methodName, object[] parameters, Player sender)
        {
            var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, view);
            bool found = false;
            foreach (MonoBehaviour behaviour in view.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in RpcMethods(behaviour.GetType(), methodName))
                {
                    object[] arguments = Bind(method, parameters, info);
                    if (arguments == null) continue;
                    found = true;
                    try
                    {
                        if (method.Invoke(behaviour, arguments) is IEnumerator routine) behaviour.StartCoroutine(routine);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Debug.LogException(ex.InnerException ?? ex);
                    }
                    break;
                }
            }
            if (!found)
                Debug.LogError($"PhotonView with ID {view.ViewID} has no method \"{methodName}\" marked with [PunRPC] that takes "
                    + $"{parameters.Length} argument(s): {string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"))}");
        }

        private static MethodInfo[] RpcMethods(Type type, string name)
        {
            if (rpcMethods.TryGetValue((type, name), out MethodInfo[] methods)) return methods;
            var found = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(method => method.Name == name && method.IsDefined(typeof(PunRPC), true)));
            return rpcMethods[(type, name)] = found.ToArray();
        }

        private static object[] Bind(MethodInfo method, object[] parameters, PhotonMessageInfo info)
        {
            ParameterInfo[] declared = method.GetParameters();
            bool withInfo = declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            if (!withInfo && declared.Length != parameters.Length) return null;
            var arguments = new object[declared.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = declared[i].ParameterType;
                object value = parameters[i];
                if (value == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(value))
                {
                    // An enum travels as its underlying number.
                    if (value == null || !type.IsEnum || value.GetType() != Enum.GetUnderlyingType(type)) return null;
                    value = Enum.ToObject(type, value);
                }
                arguments[i] = value;
            }
            if (withInfo) arguments[parameters.Length] = info;
            return arguments;
        }

        /// <summary>Gives the view the next free ID in the actor's range (0: the room's).</summary>
        internal static bool Allocate(PhotonView view, int actor)
        {
            int first = Math.Max(0, actor) * PhotonNetwork.MAX_VIEW_IDS;
            int last = lastViewSubId.TryGetValue(actor, out int used) ? used : 0;
            for (int step = 1; step < PhotonNetwork.MAX_VIEW_IDS; step++)
            {
                int sub = (last + step - 1) % (PhotonNetwork.MAX_VIEW_IDS - 1) + 1;
                if (PhotonView.Find(first + sub)) continue;
                lastViewSubId[actor] = sub;
                view.ViewID = first + sub;
                return true;
            }
            Debug.LogError($"AllocateViewID() failed: the view ID range of actor {actor} is exhausted.");
            return false;
        }

        /// <summary>Network instantiation: an inactive instance from the prefab pool gets its view IDs (in the
        /// creator's range, 0 for room objects), owner and data, is activated, and is cached for later joiners.</summary>
        internal static GameObject Spawn(Player sender, int creator, string prefabName, Vector3 position, Quaternion rotation, object[] data)
        {
            if (!Client.InRoom)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            GameObject instance = PhotonNetwork.PrefabPool.Instantiate(prefabName, position, rotation);
            if (!instance) return null;
            PhotonView[] views = instance.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + prefabName);
                PhotonNetwork.PrefabPool.Destroy(instance);
                return null;
            }
            foreach (PhotonView view in views)
            {
                Allocate(view, creator);
                view.InstantiationData = data;
            }
            int id = views[0].ViewID;
            foreach (PhotonView view in views) view.InstantiationId = id;
            instance.SetActive(true);
            var content = new Hashtable
            {
                [(byte)0] = prefabName, [(byte)1] = position, [(byte)2] = rotation, [(byte)3] = data, [(byte)4] = id,
                [PhotonNetwork.keyByteNine] = instance.scene.name == "DontDestroyOnLoad",
            };
            if (sender.IsLocal) Send(InstantiationCode, null, id, content, null, true, creator == 0);
            else cache.Add(new Message(sender.ActorNumber, Array.Empty<int>(), InstantiationCode, null, id, content, true, creator == 0));
            return instance;
        }

        /// <summary>PhotonNetwork.Destroy: the owner (or controller) removes the object for everyone and drops
        /// its cached instantiation and buffered RPCs.</summary>
        internal static void NetworkDestroy(GameObject target)
        {
            if (!target) return;
            PhotonView view = target.GetComponent<PhotonView>();
            if (Client.InRoom && view && view.ViewID != 0)
            {
                if (!view.IsMine)
                {
                    Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor master client taking over for owner who left: " + view);
                    return;
                }
                var ids = new HashSet<int>(target.GetComponentsInChildren<PhotonView>(true).Select(child => child.ViewID));
                cache.RemoveAll(message => ids.Contains(message.ViewID));
                SendToOthers(DestroyCode, view.ViewID, null);
            }
            DestroyLocally(target, view);
        }

        private static void DestroyLocally(GameObject target, PhotonView view)
        {
            if (view && view.InstantiationId != 0) PhotonNetwork.PrefabPool.Destroy(target);
            else UnityEngine.Object.Destroy(target);
        }

        private static void DestroyInstantiated(Func<PhotonView, bool> match)
        {
            foreach (PhotonView view in PhotonNetwork.Views.Values.ToList())
                if (view && view.InstantiationId != 0 && view.InstantiationId == view.ViewID && match(view))
                    DestroyLocally(view.gameObject, view);
        }

        /// <summary>On a client that is not master, AutomaticallySyncScene loads the scene the master's room
        /// property names.</summary>
        private sealed class SceneSync : IInRoomCallbacks, IMatchmakingCallbacks
        {
            private static void Follow()
            {
                if (!PhotonNetwork.AutomaticallySyncScene || PhotonNetwork.IsMasterClient) return;
                if (PhotonNetwork.CurrentRoom?.CustomProperties[PhotonNetwork.CurrentSceneProperty] is string scene
                    && scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
                    UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
            }

            public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
            {
                if (propertiesThatChanged.ContainsKey(PhotonNetwork.CurrentSceneProperty)) Follow();
            }

            public void OnJoinedRoom() => Follow();
            public void OnPlayerEnteredRoom(Player newPlayer) { }
            public void OnPlayerLeftRoom(Player otherPlayer) { }
            public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
            public void OnMasterClientSwitched(Player newMasterClient) { }
            public void OnCreatedRoom() { }
            public void OnCreateRoomFailed(short returnCode, string message) { }
            public void OnJoinRoomFailed(short returnCode, string message) { }
            public void OnLeftRoom() { }
        }
    }
}
