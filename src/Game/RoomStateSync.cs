/*
 * Keeps a guest's view of the room host's shared settings, team-upgrade rules and per-player
 * loading progress in step with the host, using one custom Photon event. Guests call Refresh on a
 * timer to send a numbered request to the master client. On the host, Receive answers each sender
 * with its current rules, progress and settings. The guest accepts a reply only when its sequence
 * number, level view and sender match the request it is waiting on. TrackContext runs before both
 * paths and clears the cached host data whenever the room, master client or active level generator
 * changes. The same event also carries late-join intro, door-pose and ready messages, which are
 * told apart by payload length and protocol string.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Features.Players;
using UnityEngine;

namespace RoomTools.Game
{
    internal sealed class RoomStateSync : System.IDisposable
    {
        private const byte EventCode = 176;
        private const string Protocol = "alnoren.roomtools.roomState.1";
        private const string DoorProtocol = "alnoren.roomtools.lateJoinPoses.1";
        /// <summary>
        /// Config sections whose bool, int, float and enum entries are mirrored from the host to
        /// guests.
        /// </summary>
        private static readonly HashSet<string> SharedSections = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "LateJoining", "Revival", "Round", "Shop", "ShopDraw", "Enemies", "Items", "ChargingStation",
            "Vehicles", "CartShrink", "TeamUpgrades", "CrouchHeal"
        };
        /// <summary>
        /// Subset of the shared sections whose last host values are written into local config when
        /// the local player becomes master in the same room.
        /// </summary>
        private static readonly HashSet<string> MigrationSections = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "LateJoining", "Revival", "Round"
        };
        internal static bool IsSharedSection(string section) => SharedSections.Contains(section);

        /// <summary>
        /// Captured at construction so that Dispose unsubscribes from the same client it subscribed
        /// to.
        /// </summary>
        private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
        private readonly TeamUpgrades upgrades;
        private readonly LateJoining lateJoining;
        private readonly RoomAdmins admins;
        private readonly LoadingStatus loading;
        private readonly Dictionary<string, ConfigEntryBase> settings = new Dictionary<string, ConfigEntryBase>(System.StringComparer.Ordinal);
        internal static RoomStateSync Instance { get; private set; }
        private Room room;
        private int host;
        private LevelGenerator level;
        private int view;
        /// <summary>
        /// Seeded from a random GUID hash so request ids differ between instances.
        /// </summary>
        private int sequence = System.Guid.NewGuid().GetHashCode();
        /// <summary>
        /// Id of the outstanding request, or 0 when none is pending; a reply is accepted only if
        /// its id equals this.
        /// </summary>
        private int request;
        private float nextRequest;
        private float retryAfter;
        /// <summary>
        /// Per-sender earliest time at which the host will answer again, limiting each actor to one
        /// reply every 0.35 s.
        /// </summary>
        private readonly Dictionary<int, float> nextReply = new Dictionary<int, float>();
        /// <summary>
        /// Accepted host data lapses 4.5 s after the last accepted reply, so readers get null if
        /// the host stops answering.
        /// </summary>
        private float rulesExpire;
        private int[] upgradeRules;
        private Dictionary<string, object> hostSettings;
        /// <summary>
        /// These last-accepted copies survive a master change within the same room, for
        /// AdoptHostState.
        /// </summary>
        private Dictionary<string, object> lastHostSettings;
        private int[] lastUpgradeRules;
        private int lastHostActor;
        private bool carryRulesRegistered;
        private float progressExpires;
        private Dictionary<int, (LoadingStatus.Stage Stage, int Data)> progress;

        internal RoomStateSync(
            TeamUpgrades upgrades, LoadingStatus loading, ConfigFile config, RoomAdmins admins, LateJoining lateJoining)
        {
            this.upgrades = upgrades;
            this.lateJoining = lateJoining;
            this.admins = admins;
            this.loading = loading;
            // Only entries in shared sections with simple value types are registered, keyed as
            // "Section/Key".
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
            {
                if (SharedSections.Contains(entry.Key.Section) && IsSharedValueType(entry.Value.SettingType))
                {
                    settings.Add(Key(entry.Key), entry.Value);
                }
            }
            Instance = this;
            client.EventReceived += Receive;
        }

        /// <summary>
        /// Cached host data counts only while the tracked room is still current and its master
        /// matches the one tracked.
        /// </summary>
        private bool InObservedRoom => room != null && room == RoomControls.CurrentRoom && host == room.MasterClientId;
        internal int[] UpgradeRules => InObservedRoom && Time.unscaledTime < rulesExpire ? upgradeRules : null;
        internal static bool IsGuest => RoomControls.CurrentRoom != null && RoomControls.HostRoom == null;
        internal static bool HasHostSettings => Instance is { } state && state.InObservedRoom &&
            state.hostSettings != null && Time.unscaledTime < state.rulesExpire;

        // Host values are present only while validated host settings are in force. Static call sites do ordinary null checks.
        internal static T? Read<T>(ConfigEntry<T> entry) where T : struct => Read((ConfigEntryBase)entry) is T value ? value : (T?)null;
        /// <summary>
        /// Outside a room or on the host, this returns the local value. A guest gets the host's
        /// validated value while it is fresh, otherwise null, for example once 4.5 s pass with no
        /// reply.
        /// </summary>
        internal static object Read(ConfigEntryBase entry) => !IsGuest ? entry.BoxedValue :
            HasHostSettings && Instance.hostSettings.TryGetValue(Key(entry.Definition), out object value) ? value : null;

        private static string Key(ConfigDefinition definition) => definition.Section + "/" + definition.Key;

        private static bool IsSharedValueType(System.Type type) => type == typeof(bool) || type == typeof(int) ||
            type == typeof(float) || type.IsEnum;

        /// <summary>
        /// Progress is returned only while the generator it was requested for is still active and
        /// within 2.5 s of the reply.
        /// </summary>
        internal IReadOnlyDictionary<int, (LoadingStatus.Stage Stage, int Data)> Loading =>
            InObservedRoom && level && level == LoadingStatus.ActiveGenerator() && Time.unscaledTime < progressExpires
                ? progress : null;

        /// <summary>
        /// Sends nothing without a tracked room or master, when the local player hosts, before
        /// nextRequest, or while a request is pending and under 2 s old. Example: with a nonzero
        /// view, a send at 10 sets retryAfter to 12 and nextRequest to 10.45. At 10.5 a new send is
        /// blocked unless a reply has cleared request.
        /// </summary>
        internal void Refresh(float now)
        {
            TrackContext();
            if (room == null || room == RoomControls.HostRoom || host <= 0 || now < nextRequest ||
                (request != 0 && now < retryAfter)) return;
            // Zero is skipped because request == 0 means no request is pending; the increment
            // wraps at the int range.
            if (++sequence == 0) sequence = 1;
            if (Send(host, new object[] { Protocol, sequence, view, true }))
            {
                request = sequence;
                retryAfter = now + 2;
            }
            // Set even when Send fails. The poll interval is 2 s while no level view exists and
            // 0.45 s while one does.
            nextRequest = now + (view == 0 ? 2 : 0.45f);
        }

        private void Receive(EventData data)
        {
            // Accepted shapes are: 2 elements for a late-join intro or door poses, 3 for a ready
            // confirmation, 4 for a request and 6 for a reply.
            if (data.Code != EventCode || data.CustomData is not object[] value) return;
            if (value.Length == 2 && value[0] is string ticket && ticket == Protocol && value[1] is int ticketView)
            {
                LateJoinIntro.Receive(data.Sender, ticketView);
                return;
            }
            if (value.Length == 2 && value[0] is string doorProtocol && doorProtocol == DoorProtocol &&
                value[1] is object[] poses && data.Sender == PhotonNetwork.CurrentRoom?.MasterClientId)
            {
                LateJoinWorldState.ReceivePoses(poses);
                return;
            }
            if (value.Length == 3 && value[0] is string ready && ready == Protocol && value[1] is int armedView &&
                value[2] is bool && (bool)value[2])
            {
                LateJoining.Instance?.ConfirmGameplay(data.Sender, armedView);
                return;
            }
            // Requests and replies must carry a nonzero id and a non-negative view.
            if (value.Length is not (4 or 6) || value[0] is not string protocol || protocol != Protocol || value[1] is not int valueId ||
                valueId == 0 || value[2] is not int valueView || valueView < 0) return;
            // Refreshes room and host first so the host or guest branch reflects the current
            // master.
            TrackContext();
            Player peer = room?.GetPlayer(data.Sender);
            if (peer == null || peer.IsInactive || peer.IsLocal) return;
            float now = Time.unscaledTime;
            if (room == RoomControls.HostRoom)
            {
                // The host answers only 4-element requests flagged true, at most once per 0.35 s
                // per sender.
                if (value.Length != 4 || value[3] is not bool partialRequest || !partialRequest ||
                    nextReply.GetValueOrDefault(data.Sender) > now) return;
                nextReply[data.Sender] = now + 0.35f;
                // Layout is the shared flag (1 or 0) followed by one limit per attribute. For
                // example, three attributes give {1, lim0, lim1, lim2}. The array is empty when
                // this instance's upgrades is not the active TeamUpgrades.
                int[] teamRules = TeamUpgrades.Instance == upgrades ? new int[TeamUpgrades.Attributes.Length + 1] : System.Array.Empty<int>();
                if (teamRules.Length != 0)
                {
                    teamRules[0] = upgrades.Shared ? 1 : 0;
                    for (int attribute = 1; attribute < teamRules.Length; attribute++)
                        teamRules[attribute] = upgrades.GetRule(attribute - 1).Limit;
                }
                // Progress is sent only when the requester's level view matches the host's own.
                int[] loadingProgress = valueView != 0 && valueView == view && level ?
                    loading.ReadHostProgress(level) : System.Array.Empty<int>();
                Send(data.Sender, new object[] { Protocol, valueId, valueView, teamRules, loadingProgress,
                    ReadSettings() });
            }
            else if (data.Sender == host && valueId == request && valueView == view &&
                value.Length == 6 && value[3] is int[] rules && value[4] is int[] context &&
                value[5] is Hashtable policy)
            {
                request = 0;
                // Settings and rules are validated separately. Invalid rules become null while the
                // valid settings are still accepted.
                hostSettings = ValidateSettings(policy);
                upgradeRules = ValidRules(rules) ? rules : null;
                lastHostSettings = hostSettings;
                lastUpgradeRules = upgradeRules;
                lastHostActor = host;
                rulesExpire = now + 4.5f;
                // View 0 means no level is loading, so no progress is kept.
                progress = valueView == 0 ? null : ReadProgress(room, context);
                progressExpires = now + 2.5f;
            }
        }

        internal static bool SendLateJoinIntro(Player player, int viewId) =>
            Send(player.ActorNumber, new object[] { Protocol, viewId });

        internal static bool SendLateJoinPoses(Player player, object[] poses) =>
            Send(player.ActorNumber, new object[] { DoorProtocol, poses });

        internal static bool SendLateJoinReady(int host, int viewId) =>
            Send(host, new object[] { Protocol, viewId, true });

        /// <summary>
        /// Enum values travel as names and are parsed back in ValidateSettings.
        /// </summary>
        private Hashtable ReadSettings()
        {
            RegisterCarryRules();
            Hashtable values = new Hashtable();
            foreach ((string key, ConfigEntryBase entry) in settings)
                values[key] = entry.SettingType.IsEnum ? entry.BoxedValue.ToString() : entry.BoxedValue;
            return values;
        }

        /// <summary>
        /// Keeps only locally registered keys. It drops values with the wrong type, undefined enum
        /// members, non-finite floats, or values failing the entry's AcceptableValues. Dropped or
        /// absent keys make Read return null.
        /// </summary>
        private Dictionary<string, object> ValidateSettings(Hashtable values)
        {
            RegisterCarryRules();
            Dictionary<string, object> accepted = new Dictionary<string, object>(System.StringComparer.Ordinal);
            foreach ((string key, ConfigEntryBase entry) in settings)
            {
                if (!values.TryGetValue(key, out object value) || value == null) continue;
                System.Type type = entry.SettingType;
                // Enum names are capped at 64 characters before parsing.
                if (type.IsEnum && value is string name && name.Length <= 64 &&
                    System.Enum.TryParse(type, name, out object enumValue))
                    value = enumValue;
                // Types must match exactly, so an int sent for a float entry is rejected.
                if (value.GetType() != type || type.IsEnum && !System.Enum.IsDefined(type, value)) continue;
                if (value is float number && !float.IsFinite(number)) continue;
                if (!(entry.Description.AcceptableValues?.IsValid(value) ?? true)) continue;
                accepted.Add(key, value);
            }
            return accepted;
        }

        /// <summary>
        /// Adds the carry-friend shared rules once they can be read, retrying on each call until
        /// then. Both ReadSettings and ValidateSettings call it first, so host and guest iterate
        /// the same keys.
        /// </summary>
        private void RegisterCarryRules()
        {
            if (carryRulesRegistered || CarryFriendSettings.Read(out _) is not CarryFriendSettings carryRules) return;
            foreach (ConfigEntryBase entry in carryRules.SharedRules) settings.Add(Key(entry.Definition), entry);
            carryRulesRegistered = true;
        }

        /// <summary>
        /// Length must be the attribute count plus one, the flag must be 0 or 1, and each limit
        /// must lie between 0 and that attribute's Maximum.
        /// </summary>
        private static bool ValidRules(int[] values)
        {
            if (values.Length != TeamUpgrades.Attributes.Length + 1 || values[0] is not (0 or 1)) return false;
            for (int attribute = 1; attribute < values.Length; attribute++)
                if (values[attribute] < 0 || values[attribute] > TeamUpgrades.Attributes[attribute - 1].Maximum) return false;
            return true;
        }

        /// <summary>
        /// Values are flat triples of actor, stage and data. For example, {5,2,40, 7,6,0} gives
        /// actor 5 stage 2 data 40, and actor 7 stage 6 data 0. One bad triple rejects the whole
        /// array.
        /// </summary>
        private static Dictionary<int, (LoadingStatus.Stage, int)> ReadProgress(Room room, int[] values)
        {
            if (values.Length == 0 || values.Length % 3 != 0 || values.Length / 3 > room.PlayerCount) return null;
            Dictionary<int, (LoadingStatus.Stage, int)> result = new Dictionary<int, (LoadingStatus.Stage, int)>(values.Length / 3);
            for (int index = 0; index < values.Length; index += 3)
            {
                int actor = values[index];
                int stage = values[index + 1];
                int data = values[index + 2];
                // Accepted stages are 0 to 4 and 6. An unknown actor, negative data or a repeated
                // actor also rejects the array.
                if (room.GetPlayer(actor) == null || stage is < 0 or > 4 and not 6 || data < 0 ||
                    !result.TryAdd(actor, ((LoadingStatus.Stage)stage, data))) return null;
            }
            return result;
        }

        private void TrackContext()
        {
            Room currentRoom = RoomControls.CurrentRoom;
            int master = currentRoom?.MasterClientId ?? 0;
            // When the room or master changes, all per-host caches and pending requests are reset
            // so stale replies are ignored.
            if (room != currentRoom || host != master)
            {
                bool sameRoom = room != null && room == currentRoom;
                // True only when the local player has become master of the same room.
                bool preserveLastHost = sameRoom &&
                    PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer is { } localPlayer && localPlayer.ActorNumber == master;
                // Adopts only if the previous master is the one whose settings were last accepted.
                if (preserveLastHost && host != master && lastHostActor == host && lastHostSettings != null) AdoptHostState();
                // Leaving the room discards the remembered host values.
                if (!sameRoom) { lastHostSettings = null; lastUpgradeRules = null; lastHostActor = 0; }
                room = currentRoom;
                host = master;
                upgradeRules = null;
                hostSettings = null;
                progress = null;
                nextReply.Clear();
                request = 0;
                nextRequest = 0;
            }
            LevelGenerator generator = LoadingStatus.ActiveGenerator();
            // View is 0 when there is no generator or PhotonView, and negative ids are clamped to
            // 0.
            int currentView = generator && generator.PhotonView ? Mathf.Max(0, generator.PhotonView.ViewID) : 0;
            // A level change clears progress and any pending request so the next Refresh asks at
            // once.
            if (level != generator || view != currentView)
            {
                level = generator;
                view = currentView;
                progress = null;
                request = 0;
                nextRequest = 0;
            }
        }

        /// <summary>
        /// Failed assignments are swallowed so the remaining entries are still applied; only
        /// migration sections are copied.
        /// </summary>
        private void AdoptHostState()
        {
            if (lastHostSettings != null)
                foreach ((string key, ConfigEntryBase entry) in settings)
                    if (MigrationSections.Contains(entry.Definition.Section) &&
                        lastHostSettings.TryGetValue(key, out object value) && value != null)
                        try { entry.BoxedValue = value; } catch (System.Exception) { }
            if (lastUpgradeRules != null) upgrades.AdoptHostRules(lastUpgradeRules);
            admins.AdoptRoles();
            lateJoining.OnHostTakeover();
        }

        /// <summary>
        /// A reliable event to a single actor. Refresh uses the result to decide whether a request
        /// is pending.
        /// </summary>
        private static bool Send(int actor, object[] message) => PhotonNetwork.RaiseEvent(
            EventCode, message, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        public void Dispose()
        {
            client.EventReceived -= Receive;
            if (Instance == this) Instance = null;
        }
    }
}
