/*
 * Shares administrator roles for a Photon room between the host and the other clients, and carries
 * out admin requests on the host. The host keeps granted accounts in a config entry. It builds a
 * sorted list of admin actor numbers from the players present and broadcasts it whenever it
 * changes. Other clients poll for that list and, when they appear in it, send requests to the
 * host. Only one request can be pending at a time, with a five-second deadline. The host checks
 * the sender, calls the injected callbacks and replies with a bool. Refresh must be called
 * repeatedly, because it drives room tracking, timeouts, role broadcasts and polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Features.Players;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>
/// Only one instance is meant to be current: the constructor publishes itself as Instance and
/// subscribes to network events, and Dispose undoes both.
/// </summary>
internal sealed class RoomAdmins : IDisposable {
    /// <summary>
    /// Values travel over the network as ints in declaration order. The host accepts only 0 to 13,
    /// which matches these fourteen members.
    /// </summary>
    internal enum Action {
        Heal, Revive, Kick, Kill, Knockdown, StandUp,
        MoveToPlayer, BringPlayer, MoveToTruck, BanRoom, BanPermanent, TeamHeal,
        TeamRevive, TeamToTruck
    }
    /// <summary>
    /// The host accepts 0 to 2. Any value that is not Open or Cancel is handled as
    /// FinishExtraction.
    /// </summary>
    internal enum RoundAction { OpenExtraction, CancelExtraction, FinishExtraction }
    /// <summary>
    /// The host accepts 0 to 10, the eleven members here, for both single and batch world requests.
    /// </summary>
    internal enum WorldAction {
        MoveToHost, GoToPlayer, Recharge, RestoreValue, DeleteEquipment,
        EnemyKill, EnemyFreeze, EnemyProtect, EnemyGoTo, EnemyFreezeOn, EnemyFreezeOff
    }

    internal static RoomAdmins Instance { get; private set; }
    /// <summary>
    /// Incremented whenever grants, roles or the tracked room change, so that callers can detect
    /// that their cached view is stale.
    /// </summary>
    internal int Revision { get; private set; }
    /// <summary>
    /// Saved grants can be edited outside a room or while this client is hosting, but not while it
    /// is a guest in someone else's room.
    /// </summary>
    internal bool CanEditSaved => RoomControls.CurrentRoom == null || RoomControls.HostRoom != null;
    internal IEnumerable<KeyValuePair<string, string>> Saved => grants;
    /// <summary>
    /// Maps "Section/Key" to entries in shared sections whose type is bool, int, float or an enum.
    /// It is rebuilt before each remote apply.
    /// </summary>
    private readonly Dictionary<string, ConfigEntryBase> configEntries = new(StringComparer.Ordinal);

    /// <summary>
    /// Every message is an object array holding Protocol at index 0 and one of these kind bytes at
    /// index 1, followed by the kind's payload.
    /// </summary>
    private const byte EventCode = 171, Query = 0, Roles = 1, Request = 2, Reply = 3;
    private const string Protocol = "alnoren.roomtools.admin.1";
    private const byte WorldRequest = 4, ConfigRequest = 5, SpawnRequest = 6, CapacityRequest = 7;
    private const byte TemporaryRequest = 8, WorldBatchRequest = 9, RoundRequest = 10;
    private const byte TransitionRequest = 11, BanListRequest = 12, BanListReply = 13, UnbanRequest = 14;
    private readonly ConfigFile config;
    private readonly ConfigEntry<string> saved;
    private readonly ManualLogSource logger;
    private readonly RoomActivity activity;
    private readonly Func<Player, int, Action, bool> execute;
    private readonly Func<Player, int, WorldAction, bool> executeWorld;
    private readonly Func<Player, int, string, string, int, int, int, ManualLogSource, bool> executeSpawn;
    private readonly Action<bool> reply;
    private readonly LoadBalancingClient client;
    /// <summary>
    /// Maps account id to display name. It is persisted to the Administrators entry and used only
    /// when this client hosts.
    /// </summary>
    private readonly Dictionary<string, string> grants = new(StringComparer.Ordinal);
    /// <summary>
    /// Actor numbers that keep admin status without a saved grant. They are filled by AdoptRoles or
    /// by host migration to this client, and cleared when the room changes.
    /// </summary>
    private readonly HashSet<int> inheritedRoles = [];
    /// <summary>
    /// Per-sender time before which rate-limited requests are dropped. The spacing is 0.3 s.
    /// Entries are pruned when players leave and cleared when the room changes.
    /// </summary>
    private readonly Dictionary<int, float> nextRequest = new();
    private Room room;
    /// <summary>
    /// The request id starts at a random value masked to 30 bits, so it begins non-negative with
    /// headroom before overflow. pending holds the outstanding id, with 0 meaning none.
    /// </summary>
    private int host, requestId = BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & 0x3fffffff, pending;
    private float nextSync, deadline;
    /// <summary>
    /// Actor numbers of current admins in ascending order. The host computes this array; clients
    /// replace it with the host's copy.
    /// </summary>
    private int[] roles = [];

    internal RoomAdmins(ConfigFile config, ManualLogSource logger, RoomActivity activity,
        Func<Player, int, Action, bool> execute, Func<Player, int, WorldAction, bool> executeWorld,
        Func<Player, int, string, string, int, int, int, ManualLogSource, bool> executeSpawn, Action<bool> reply) {
        this.logger = logger; this.activity = activity; this.execute = execute;
        this.executeWorld = executeWorld; this.executeSpawn = executeSpawn;
        this.reply = reply;
        this.config = config;
        // Cached entries are rebuilt again in ApplyConfig, so entries bound later are still found.
        CacheConfigEntries();
        saved = config.Bind("Moderation", "Administrators", "",
            "Accounts authorized as administrators in rooms you host.");
        // The stored format is "id:name" pairs joined by ';', with both parts Base64-encoded.
        // Because Base64 never contains ':' or ';', each valid pair splits into exactly two parts.
        // Malformed pairs and blank ids are skipped, and a repeated id keeps its last name.
        foreach (var entry in saved.Value.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
            var pair = entry.Split(':');
            if (pair.Length != 2) continue;
            try {
                var id = Decode(pair[0]);
                if (!string.IsNullOrWhiteSpace(id)) grants[id] = Decode(pair[1]);
            } catch (FormatException) { logger.LogWarning("Could not read an administrator entry."); }
        }
        // The handler is attached to the networking client's raw event stream, and Dispose removes
        // it.
        client = PhotonNetwork.NetworkingClient;
        client.EventReceived += Receive;
        // Local edits to shared settings are forwarded to the host while this client is an admin
        // guest.
        config.SettingChanged += OnSettingChanged;
        Instance = this;
    }

    /// <summary>
    /// Performs a linear search of the role list. Actor numbers of zero or less are never admins.
    /// </summary>
    internal bool IsAdmin(int actor) => actor > 0 && Array.IndexOf(roles, actor) >= 0;
    /// <summary>
    /// The target must resolve in a room this client hosts, and must report RoomTools as installed.
    /// An unknown (null) install state counts as no.
    /// </summary>
    internal bool CanGrant(PlayerSummary target) => ResolveTarget(target) != null && PlayerAbilities.RoomToolsInstalled(target) == true;
    internal bool HasGrant(PlayerSummary target) => target.AccountId is { } id && grants.ContainsKey(id);
    /// <summary>
    /// Copies the current role list into inheritedRoles, so that the next host-side Refresh keeps
    /// these actors as admins without saved grants.
    /// </summary>
    internal void AdoptRoles() {
        foreach (var actor in roles) inheritedRoles.Add(actor);
        Revision++;
    }
    /// <summary>
    /// True only when the tracked room and host still match the live room, this client is not
    /// hosting, and the local player is in the role list.
    /// </summary>
    internal bool CanRequest => room != null && room == RoomControls.CurrentRoom && host == room.MasterClientId &&
        room != RoomControls.HostRoom && PhotonNetwork.LocalPlayer is { } player && IsAdmin(player.ActorNumber);
    internal static bool CanAdminRequest => Instance?.CanRequest == true;

    /// <summary>
    /// Grants when the account is absent and revokes when it is present. A null nickname is stored
    /// as an empty name.
    /// </summary>
    internal string Toggle(PlayerSummary target) {
        if (!CanGrant(target) || ResolveTarget(target) is not { } player ||
            PlayerBans.Account(player) is not { } id) return "playerActionUnavailable";
        return Set(id, player.NickName ?? "", !grants.ContainsKey(id));
    }

    internal string Revoke(string id) {
        if (!CanEditSaved || !grants.TryGetValue(id, out var name)) return "playerActionUnavailable";
        return Set(id, name, false);
    }

    /// <summary>
    /// Updates the dictionary, then rewrites the whole config string. If saving throws, both the
    /// dictionary change and the config value are rolled back, and the failure key is returned. On
    /// success, Refresh runs at once so that the host rebroadcasts roles without waiting.
    /// </summary>
    private string Set(string id, string name, bool allow) {
        var previous = saved.Value;
        if (allow) grants[id] = name; else grants.Remove(id);
        try { saved.Value = string.Join(";", grants.Select(pair => Encode(pair.Key) + ":" + Encode(pair.Value))); }
        catch (Exception ex) {
            if (allow) grants.Remove(id); else grants[id] = name;
            try { saved.Value = previous; }
            catch (Exception restore) { logger.LogWarning($"Could not restore administrator configuration: {restore}"); }
            logger.LogWarning($"Could not save administrator configuration: {ex}");
            return "adminSaveFailed";
        }
        Revision++;
        activity.Add(allow ? "adminGrant" : "adminRevoke", name, id, "activitySuccess");
        Refresh();
        return allow ? "adminGranted" : "adminRevoked";
    }

    /// <summary>
    /// Client-side preview of the host's rule. Self means the target's actor number is the local
    /// one. A target is protected when it is the host or an admin.
    /// </summary>
    internal bool CanAct(PlayerSummary target, Action action) {
        if (!CanRequest || target.ActorNumber <= 0) return false;
        return AllowsTarget(action, target.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber,
            target.IsHost || IsAdmin(target.ActorNumber));
    }
    /// <summary>
    /// By operator precedence, the team actions and Heal are always allowed. Revive is allowed on
    /// anyone but oneself. Every other action needs a target that is neither oneself nor protected.
    /// For example, Kick on the host gives false, while Revive on the host gives true.
    /// </summary>
    private static bool AllowsTarget(Action action, bool self, bool protectedPlayer) =>
        action is Action.Heal or Action.TeamHeal or Action.TeamRevive or Action.TeamToTruck ||
        action == Action.Revive && !self ||
        action is Action.Kick or Action.Kill or Action.Knockdown or Action.StandUp or
        Action.MoveToPlayer or Action.BringPlayer or Action.MoveToTruck or
        Action.BanRoom or Action.BanPermanent && !self && !protectedPlayer;

    /// <summary>
    /// Follows the pattern shared by the request senders: reject while another request is pending,
    /// take the next id, and mark it pending only after the event was handed to Photon. The
    /// five-second deadline uses unscaled time and is enforced in Refresh.
    /// </summary>
    internal string Send(PlayerSummary target, Action action) {
        if (!CanAct(target, action)) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, Request, id, target.ActorNumber, (int)action)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }

    /// <summary>
    /// View ids must be positive. The host also rejects non-positive ids and action values outside
    /// 0 to 10.
    /// </summary>
    internal string SendWorld(int viewId, WorldAction action) {
        if (!CanRequest || viewId <= 0) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, WorldRequest, id, viewId, (int)action)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    /// <summary>
    /// The host runs the action on each positive view id and reports success if at least one of
    /// them succeeded.
    /// </summary>
    internal string SendWorldBatch(int[] viewIds, WorldAction action) {
        if (!CanRequest || viewIds.Length == 0) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, WorldBatchRequest, id, viewIds, (int)action)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    /// <summary>
    /// Arguments are not checked here. The host passes them straight to the spawn callback, which
    /// decides the result.
    /// </summary>
    internal string SendSpawn(int kind, string name, string path, int quantity, int destination, int teammate) {
        if (!CanRequest) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, SpawnRequest, id, kind, name, path, quantity, destination, teammate)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    internal string SendCapacity(int value) {
        if (!CanRequest || value <= 0) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, CapacityRequest, id, value)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    /// <summary>
    /// The trailing 1 marks a set request. The host resolves the id to an avatar through
    /// SemiFunc.PlayerAvatarGetFromSteamID and sets the upgrade level at the given index.
    /// </summary>
    internal string SendTemporary(string id, int index, int level) {
        if (!CanRequest || string.IsNullOrEmpty(id) || index < 0) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var requested = ++requestId;
        if (!SendTo(host, TemporaryRequest, requested, id, index, level, 1)) return "playerActionUnavailable";
        pending = requested;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    /// <summary>
    /// The trailing 0 marks a clear request. Index -1 clears every temporary upgrade, and index 0
    /// or more clears one entry for the id. A null id is sent as "".
    /// </summary>
    internal string SendTemporaryClear(string id, int index) {
        if (!CanRequest || index < -1) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var requested = ++requestId;
        if (!SendTo(host, TemporaryRequest, requested, id ?? "", index, 0, 0))
            return "playerActionUnavailable";
        pending = requested;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    /// <summary>
    /// The payload order is the action as an int, then the extraction point's view id.
    /// </summary>
    internal string SendRound(RoundAction action, int viewId) {
        if (!CanRequest || viewId <= 0) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, RoundRequest, id, (int)action, viewId)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }
    /// <summary>
    /// The host recognises returnShop, roundRestart, roundSkip, roundReturnLobby, changeMap,
    /// shopReload and shopSwitch. Any other string fails. A null target is sent as "".
    /// </summary>
    internal string SendTransition(string action, string target) {
        if (!CanRequest || string.IsNullOrEmpty(action)) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, TransitionRequest, id, action, target ?? "")) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }

    /// <summary>
    /// Uses no request id and no pending slot. The host answers with BanListReply, and Receive
    /// passes the result to PlayerBans.
    /// </summary>
    internal void SendBanList() { if (CanRequest) SendTo(host, BanListRequest); }
    /// <summary>
    /// The host reports success when the unban result is "banRemoved" or "banOtherScopeRemains".
    /// </summary>
    internal string SendUnban(string account, bool permanent) {
        if (!CanRequest || string.IsNullOrEmpty(account)) return "playerActionUnavailable";
        if (pending != 0) return "adminRequestPending";
        var id = ++requestId;
        if (!SendTo(host, UnbanRequest, id, account, permanent)) return "playerActionUnavailable";
        pending = id;
        deadline = Time.unscaledTime + 5;
        return "adminRequestSent";
    }

    /// <summary>
    /// Resyncs the tracked room first. It then expires the pending request and performs either
    /// host-side role publishing or client-side polling.
    /// </summary>
    internal void Refresh() {
        RefreshRoom();
        if (room is null) return;
        // A timeout is reported as failure. Because pending is cleared, a late reply for that id
        // no longer matches and is ignored.
        if (pending != 0 && Time.unscaledTime >= deadline) { pending = 0; reply(false); }
        if (room == RoomControls.HostRoom) {
            // The keys are copied with ToArray before removal, so the dictionary is not modified
            // while it is being enumerated.
            foreach (var actor in nextRequest.Keys.Where(actor => room.GetPlayer(actor, false) is null).ToArray())
                nextRequest.Remove(actor);
            // Sorting keeps the array comparable with SequenceEqual. For example, with actors 3, 5
            // and 8, where 5 has a grant and 8 is inherited, the result is [5, 8].
            var next = room.Players.Values.Where(player =>
                    IsGrantedPlayer(player) || inheritedRoles.Contains(player.ActorNumber))
                .Select(player => player.ActorNumber).OrderBy(id => id).ToArray();
            if (!next.SequenceEqual(roles)) {
                roles = next;
                Revision++;
                // Broadcasts to all other players only on change. Players who join later get the
                // list by sending Query.
                PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, Roles, roles },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
        } else if (Time.unscaledTime >= nextSync) {
            // Guests poll the host every 10 seconds, and the host answers only the asker with
            // Roles.
            nextSync = Time.unscaledTime + 10;
            SendTo(host, Query);
        }
    }

    /// <summary>
    /// Nothing happens unless the room or master client changed. A new room drops inherited roles.
    /// A same-room migration that makes this client host keeps the old admins as inherited. Any
    /// pending request is then discarded without a reply callback.
    /// </summary>
    private void RefreshRoom() {
        var current = RoomControls.CurrentRoom;
        var currentHost = current?.MasterClientId ?? 0;
        if (room == current && host == currentHost) return;
        if (room != current) {
            inheritedRoles.Clear();
        } else if (current is not null && currentHost > 0) {
            var player = PhotonNetwork.LocalPlayer;
            if (player is not null && player.ActorNumber == currentHost && currentHost != host)
                foreach (var actor in roles) inheritedRoles.Add(actor);
        }
        room = current;
        host = currentHost;
        roles = [];
        Revision++;
        pending = 0; nextSync = 0;
        nextRequest.Clear();
    }

    /// <summary>
    /// The master client is excluded, so the host never appears in roles. Banned players are also
    /// excluded, even when they have a grant.
    /// </summary>
    private bool IsGrantedPlayer(Player player) =>
        !player.IsInactive && !player.IsMasterClient &&
        (PlayerBans.Account(player) is { } id && grants.ContainsKey(id) || inheritedRoles.Contains(player.ActorNumber)) &&
        PlayerBans.Instance?.IsBanned(player) != true;

    /// <summary>
    /// Works only while hosting. The actor's current account must equal the summary's AccountId, so
    /// a stale summary pointing at a different player resolves to null.
    /// </summary>
    private static Player ResolveTarget(PlayerSummary target) {
        Player player;
        return PlayerRoster.CanKick(target) && RoomControls.HostRoom is { } current &&
            (player = current.GetPlayer(target.ActorNumber, false)) != null &&
            PlayerBans.Account(player) is { } id && id == target.AccountId ? player : null;
    }

    /// <summary>
    /// Messages are filtered by event code, protocol string and kind byte. The room is resynced
    /// before the sender is looked up, so that room and host are current.
    /// </summary>
    private void Receive(EventData data) {
        if (data.Code != EventCode || data.CustomData is not object[] message || message.Length < 2 ||
            message[0] as string != Protocol || message[1] is not byte kind) return;
        RefreshRoom();
        var sender = room?.GetPlayer(data.Sender, false);
        // Unknown, inactive and locally sent events are ignored.
        if (sender is null || sender.IsInactive || sender.IsLocal) return;
        // As a guest, this client accepts messages only from the host it tracks. A Reply counts
        // only when its id matches the pending request.
        if (room != RoomControls.HostRoom) {
            if (data.Sender != host) return;
            if (kind == Roles && message.Length == 3 && message[2] is int[] list &&
                !roles.SequenceEqual(list)) {
                roles = list; Revision++;
            }
            if (kind == Reply && message.Length == 4 && message[2] is int replyId && pending != 0 &&
                replyId == pending && message[3] is bool success) {
                pending = 0; reply(success);
            }
            if (kind == BanListReply && message.Length == 5 && message[2] is string[] accounts &&
                message[3] is string[] names && message[4] is bool[] permanentFlags &&
                PlayerBans.Instance is { } bans) bans.AdoptRemoteBans(accounts, names, permanentFlags);
            return;
        }

        // Query, Spawn, World and Request are limited to one per 0.3 s per sender, and extra ones
        // are dropped without a reply. As a result, the guest sees a failure only when its
        // five-second deadline passes.
        var now = Time.unscaledTime;
        if (kind == Query && message.Length == 2) {
            if (nextRequest.GetValueOrDefault(data.Sender) > now) return;
            nextRequest[data.Sender] = now + 0.3f;
            SendTo(data.Sender, Roles, roles);
            return;
        }
        // Config requests receive no reply. Values apply only for granted senders, and enum values
        // arrive as name strings.
        if (kind == ConfigRequest && message.Length == 5 &&
            message[2] is string section && message[3] is string key && message[4] is { } value) {
            if (IsGrantedPlayer(sender)) ApplyConfig(data.Sender, section, key, value);
            return;
        }
        // The payload is request id, subject id, index, level, and the set-or-clear flag.
        if (kind == TemporaryRequest && message.Length == 7 && message[2] is int id &&
            message[3] is string subject && message[4] is int index && message[5] is int level &&
            message[6] is int shared) {
            if (!IsGrantedPlayer(sender)) { SendTo(data.Sender, Reply, id, false); return; }
            bool success;
            if (shared == 0) {
                success = index >= 0 ? TeamUpgrades.Instance?.ClearTemporary(subject, index) == true :
                    TeamUpgrades.Instance?.ClearAllTemporary() == true;
            } else {
                // The && uses Unity's object truthiness, so a missing or destroyed avatar counts
                // as failure.
                var avatar = string.IsNullOrEmpty(subject) ? null : SemiFunc.PlayerAvatarGetFromSteamID(subject);
                success = avatar && TeamUpgrades.Instance?.SetTemporary(avatar, index, level) == true;
            }
            SendTo(data.Sender, Reply, id, success);
            return;
        }
        if (kind == TransitionRequest && message.Length == 5 && message[2] is int transitionId &&
            message[3] is string transitionAction && message[4] is string transitionTarget) {
            bool transitionSucceeded;
            // Fails when the sender lacks a grant, or when no run manager or current level exists.
            if (!IsGrantedPlayer(sender) || RunManager.instance is not { } runs ||
                !runs.levelCurrent) transitionSucceeded = false;
            else {
            var currentLevel = runs.levelCurrent;
            // An empty name yields null. The level is then found by name among the run's levels,
            // and changeMap, shopReload and shopSwitch fail without one.
            var targetLevel = string.IsNullOrEmpty(transitionTarget) ? null :
                runs.levels.FirstOrDefault(level => level && level.name == transitionTarget);
            transitionSucceeded = transitionAction switch {
                "returnShop" => RoundControls.TryGoToShop(currentLevel),
                "roundRestart" => RoundControls.TryRestart(currentLevel),
                "roundSkip" => RoundControls.TrySkip(currentLevel),
                "roundReturnLobby" => RoundControls.TryReturnToLobby(currentLevel),
                "changeMap" => (bool)targetLevel && RoundControls.TryChangeMap(currentLevel, targetLevel),
                "shopReload" or "shopSwitch" => (bool)targetLevel &&
                    RoundControls.TryReloadShop(currentLevel, targetLevel),
                _ => false
            };
            }
            SendTo(data.Sender, Reply, transitionId, transitionSucceeded);
            return;
        }
        if (kind == RoundRequest && message.Length == 5 && message[2] is int roundId && message[3] is int roundAction &&
            message[4] is int roundViewId) {
            // Rejects an ungranted sender, a non-positive view id, or an action outside the three
            // RoundAction values.
            if (!IsGrantedPlayer(sender) || roundViewId <= 0 || roundAction is < 0 or > 2) {
                SendTo(data.Sender, Reply, roundId, false);
                return;
            }
            var view = PhotonView.Find(roundViewId);
            // Fails when the view no longer exists or has no ExtractionPoint component.
            var point = view ? view.GetComponent<ExtractionPoint>() : null;
            var ok = point &&
                ((RoundAction)roundAction switch {
                    RoundAction.OpenExtraction => RoundControls.TryOpenExtraction(point),
                    RoundAction.CancelExtraction => RoundControls.TryCancelExtraction(point),
                    _ => RoundControls.TryFinishExtraction(point)
                });
            SendTo(data.Sender, Reply, roundId, ok);
            return;
        }
        if (kind == BanListRequest && message.Length == 2) {
            if (!IsGrantedPlayer(sender)) return;
            // Sent as three parallel arrays that share one index per ban, which is the shape the
            // guest's BanListReply check expects.
            var bans = (PlayerBans.Instance?.ReadBans() ?? []).ToArray();
            SendTo(data.Sender, BanListReply, bans.Select(entry => entry.Account).ToArray(),
                bans.Select(entry => entry.Name).ToArray(), bans.Select(entry => entry.Permanent).ToArray());
            return;
        }
        if (kind == UnbanRequest && message.Length == 5 && message[2] is int unbanId &&
            message[3] is string account && message[4] is bool permanent) {
            if (!IsGrantedPlayer(sender)) { SendTo(data.Sender, Reply, unbanId, false); return; }
            var result = PlayerBans.Instance?.Unban(account, permanent) ?? "playerActionUnavailable";
            SendTo(data.Sender, Reply, unbanId, result is "banRemoved" or "banOtherScopeRemains");
            return;
        }
        if (kind == CapacityRequest && message.Length == 4 && message[2] is int capacityId &&
            message[3] is int maximum) {
            if (!IsGrantedPlayer(sender)) {
                SendTo(data.Sender, Reply, capacityId, false);
                return;
            }
            // While hosting, the current room is the one whose capacity changes, and
            // CanSetCapacity gates the change.
            var current = RoomControls.CurrentRoom;
            var succeeded = current != null &&
                RoomControls.CanSetCapacity(current) &&
                RoomControls.SetCapacity(current, maximum);
            SendTo(data.Sender, Reply, capacityId, succeeded);
            return;
        }
        if (kind == SpawnRequest && message.Length == 9 && message[2] is int spawnId &&
            message[3] is int family && message[4] is string spawnName && message[5] is string path &&
            message[6] is int quantity && message[7] is int destination && message[8] is int teammate) {
            // The rate limit applies before the grant check, so even ungranted senders advance
            // their own limit.
            if (now < nextRequest.GetValueOrDefault(data.Sender)) return;
            nextRequest[data.Sender] = now + 0.3f;
            if (!IsGrantedPlayer(sender)) { SendTo(data.Sender, Reply, spawnId, false); return; }
            var succeeded = executeSpawn(sender, family, spawnName, path, quantity, destination, teammate, logger);
            SendTo(data.Sender, Reply, spawnId, succeeded);
            return;
        }
        if (kind == WorldBatchRequest && message.Length == 5 && message[2] is int batchId &&
            message[3] is int[] viewIds && message[4] is int actionValue && actionValue is >= 0 and <= 10) {
            if (!IsGrantedPlayer(sender)) {
                SendTo(data.Sender, Reply, batchId, false);
                return;
            }
            var completed = 0;
            // Example: for view ids [4, -1, 9], where 4 fails, -1 is skipped and 9 succeeds,
            // completed is 1 and the reply is true.
            foreach (var viewId in viewIds)
                if (viewId > 0 && executeWorld(sender, viewId, (WorldAction)actionValue)) completed++;
            SendTo(data.Sender, Reply, batchId, completed > 0);
            return;
        }
        if (kind == WorldRequest && message.Length == 5) {
            // A malformed or out-of-range world request gets no reply at all.
            if (message[2] is not int eventId || message[3] is not int worldViewId || message[4] is not int worldValue) return;
            if (worldValue is < 0 or > 10) return;
            if (now < nextRequest.GetValueOrDefault(data.Sender)) return;
            nextRequest[data.Sender] = now + 0.3f;
            if (!IsGrantedPlayer(sender) || worldViewId <= 0) {
                SendTo(data.Sender, Reply, eventId, false);
                return;
            }
            SendTo(data.Sender, Reply, eventId, executeWorld(sender, worldViewId, (WorldAction)worldValue));
            return;
        }
        // The remaining kind is Request. It must have a valid shape and an action from 0 to 13, or
        // it is dropped silently.
        if (kind != Request || message.Length != 5 ||
            message[2] is not int id2 || message[3] is not int target || message[4] is not int value2 ||
            value2 is < 0 or > 13) return;
        if (nextRequest.GetValueOrDefault(data.Sender) > now) return;
        nextRequest[data.Sender] = now + 0.3f;
        var player = room.GetPlayer(target, false);
        // The host recomputes protection itself: master client, granted player, or current role.
        // It applies the same AllowsTarget rule as the guest's preview.
        if (!IsGrantedPlayer(sender) || player is null || player.IsInactive ||
            !AllowsTarget((Action)value2, sender == player, player.IsMasterClient || IsGrantedPlayer(player) || IsAdmin(player.ActorNumber))) {
            SendTo(data.Sender, Reply, id2, false);
            return;
        }
        SendTo(data.Sender, Reply, id2, execute(sender, target, (Action)value2));
    }

    /// <summary>
    /// Prepends the protocol header and sends reliably to one actor. A non-positive actor returns
    /// false without sending; otherwise the result is RaiseEvent's.
    /// </summary>
    private static bool SendTo(int actor, byte kind, params object[] payload) {
        if (actor <= 0) return false;
        var message = new object[payload.Length + 2];
        message[0] = Protocol;
        message[1] = kind;
        Array.Copy(payload, 0, message, 2, payload.Length);
        return PhotonNetwork.RaiseEvent(EventCode, message,
            new RaiseEventOptions { TargetActors = [actor] }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Only these types can be changed remotely, because they can be checked exactly by type and
    /// value.
    /// </summary>
    private static bool IsSharedType(Type type) =>
        type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

    private void CacheConfigEntries() {
        configEntries.Clear();
        foreach (var pair in config) {
            if (RoomStateSync.IsSharedSection(pair.Key.Section) &&
                IsSharedType(pair.Value.SettingType))
                configEntries[ConfigKey(pair.Key)] = pair.Value;
        }
    }

    private static string ConfigKey(ConfigDefinition definition) =>
        definition.Section + "/" + definition.Key;

    /// <summary>
    /// Enums are sent by name, and the host converts them back with Enum.TryParse. Other values are
    /// sent boxed as they are.
    /// </summary>
    private void OnSettingChanged(object sender, SettingChangedEventArgs args) {
        if (!CanRequest || args.ChangedSetting is not { } entry ||
            !RoomStateSync.IsSharedSection(entry.Definition.Section) ||
            !IsSharedType(entry.SettingType)) return;
        var value = entry.SettingType.IsEnum ? entry.BoxedValue.ToString() : entry.BoxedValue;
        SendTo(host, ConfigRequest, entry.Definition.Section, entry.Definition.Key, value);
    }

    /// <summary>
    /// The host converts an enum name of up to 64 characters, then requires an exact type match, a
    /// defined enum value, a finite float and any acceptable-value rule. For example, an int 12 for
    /// a setting limited to 1 to 10 is rejected, and so is an int sent for a float setting.
    /// </summary>
    private bool ApplyConfig(int sender, string section, string key, object value) {
        CacheConfigEntries();
        if (!configEntries.TryGetValue(section + "/" + key, out var entry)) return false;
        var type = entry.SettingType;
        if (type.IsEnum && value is string names && names.Length <= 64 && Enum.TryParse(type, names, out var parsed)) value = parsed;
        if (value.GetType() != type || type.IsEnum && !Enum.IsDefined(type, value) ||
            value is float floating && !float.IsFinite(floating) ||
            entry.Description.AcceptableValues?.IsValid(value) == false) return false;
        entry.BoxedValue = value;
        activity.Add("adminConfig");
        return true;
    }

    /// <summary>
    /// Base64 of UTF-8 keeps ':' and ';' out of stored ids and names. Decode throws FormatException
    /// on bad input, which the constructor catches per entry.
    /// </summary>
    private static string Encode(string value) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
    private static string Decode(string value) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));

    /// <summary>
    /// Instance is cleared only if it still refers to this object, so a newer instance is left in
    /// place.
    /// </summary>
    public void Dispose() {
        client.EventReceived -= Receive;
        if (Instance == this) Instance = null;
    }
}
