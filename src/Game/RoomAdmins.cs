/*
 * Keeps a saved list of account grants and, when hosting, turns the grants of players present into
 * a sorted list of actor numbers (roles) that it broadcasts to the other clients. Other clients
 * poll the host for that list and, when listed, send typed requests through one event code whose
 * payload starts with the protocol string and a kind byte. Each client request carries a fresh id,
 * only one may be pending at a time, and the host answers with a Reply carrying that id and a
 * success flag, which reaches the reply callback (or false after five seconds). Refresh must run
 * regularly: it follows room and host changes through RefreshRoom, expires pending requests,
 * rebuilds roles on the host and re-queries the host elsewhere. The host rechecks the sender's
 * grant on every request, rate-limits most kinds per actor and leaves the actual effects to the
 * delegates given to the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace RoomTools.Game
{
    /// <summary>
    /// Instance points at the most recently constructed object; Dispose clears it only while it
    /// still points at this one.
    /// </summary>
    internal sealed class RoomAdmins : IDisposable
    {
        internal static RoomAdmins Instance { get; private set; }
        /// <summary>
        /// Both ends must use the same code and protocol string, because Receive drops any event
        /// whose code, first element or second element's type does not match.
        /// </summary>
        private const byte EventCode = 171;
        private const string Protocol = "alnoren.roomtools.admin.1";
        /// <summary>
        /// Checked on both sides: a batch of 257 ids is refused before sending and, if one arrives
        /// anyway, is answered false.
        /// </summary>
        private const int MaximumWorldBatchTargets = 256;
        /// <summary>
        /// Roles, Reply and BanListReply flow from host to client; every other kind flows from
        /// client to host.
        /// </summary>
        private const byte Query = 0, Roles = 1, Request = 2, Reply = 3, WorldRequest = 4, ConfigRequest = 5, SpawnRequest = 6, CapacityRequest = 7, TemporaryRequest = 8, WorldBatchRequest = 9, RoundRequest = 10, TransitionRequest = 11, BanListRequest = 12, BanListReply = 13, UnbanRequest = 14;
        private readonly ConfigFile config;
        /// <summary>
        /// Keyed "Section/Key" with ordinal comparison, and holding only entries of shared sections
        /// whose type is bool, int, float or an enum.
        /// </summary>
        private readonly Dictionary<string, ConfigEntryBase> configEntries = new(StringComparer.Ordinal);
        private readonly ConfigEntry<string> saved;
        /// <summary>
        /// Maps account id to display name; persisted in saved as Base64 pairs, so names with any
        /// characters survive the ';' and ':' separators.
        /// </summary>
        private readonly Dictionary<string, string> grants = new(StringComparer.Ordinal);
        private readonly ManualLogSource logger;
        private readonly RoomActivity activity;
        /// <summary>
        /// Runs on the host with the sender, target actor and action; its bool becomes the success
        /// flag of the Reply.
        /// </summary>
        private readonly Func<Player, int, Action, bool> execute;
        private readonly Func<Player, int, WorldAction, bool> executeWorld;
        private readonly Func<Player, int, string, string, int, int, int, ManualLogSource, bool> executeSpawn;
        /// <summary>
        /// Invoked on the requesting client with the host's success flag, or with false when a
        /// pending request passes its deadline.
        /// </summary>
        private readonly Action<bool> reply;
        private readonly LoadBalancingClient client;
        /// <summary>
        /// Kept in ascending actor order; built by Refresh on the host and, on clients, replaced by
        /// Roles events that pass ValidRoles.
        /// </summary>
        private int[] roles = Array.Empty<int>();
        /// <summary>
        /// Actors kept as admins without a grant of this client's own: filled when this client
        /// takes over as host of the same room or by AdoptRoles, and emptied on a room change.
        /// </summary>
        private readonly HashSet<int> inheritedRoles = new();
        /// <summary>
        /// Earliest next request time per actor, shared by Query, SpawnRequest, WorldRequest,
        /// WorldBatchRequest and Request, so a Query sent 0.1 s before a Request makes the host
        /// drop that Request.
        /// </summary>
        private readonly Dictionary<int, float> nextRequest = new();
        private readonly Dictionary<int, float> nextBanListRequest = new();
        private Room room;
        private int host;
        private float nextSync;
        /// <summary>
        /// pending is 0 when nothing is awaited. requestId starts at a random value with its top
        /// two bits cleared, so it is non-negative and more than 2^30 increments fit before int
        /// overflow.
        /// </summary>
        private int pending, requestId = BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & 0x3FFFFFFF;
        private float deadline;
        /// <summary>
        /// Increments on every change to grants, roles or room state, so a cached view can detect
        /// change by comparing it.
        /// </summary>
        internal int Revision { get; private set; }

        /// <summary>
        /// Sent as an int and checked on the host with Enum.IsDefined, so both ends must agree on
        /// the order of the members.
        /// </summary>
        internal enum Action
        {
            Heal,
            Revive,
            Kick,
            Kill,
            Knockdown,
            StandUp,
            MoveToPlayer,
            BringPlayer,
            MoveToTruck,
            BanRoom,
            BanPermanent,
            TeamHeal,
            TeamRevive,
            TeamToTruck
        }

        internal enum RoundAction
        {
            OpenExtraction,
            CancelExtraction,
            FinishExtraction
        }

        internal enum WorldAction
        {
            MoveToHost,
            GoToPlayer,
            Recharge,
            RestoreValue,
            DeleteEquipment,
            EnemyKill,
            EnemyFreeze,
            EnemyProtect,
            EnemyGoTo,
            EnemyFreezeOn,
            EnemyFreezeOff
        }

        /// <summary>
        /// Stored entries have the form Base64(id):Base64(name) joined by ';'; for example
        /// "QQ==:Qg==" yields the grant id "A" with name "B". Base64 never contains ':' or ';', so
        /// splitting on them is exact.
        /// </summary>
        internal RoomAdmins(ConfigFile config, ManualLogSource logger, RoomActivity activity, Func<Player, int, Action, bool> execute, Func<Player, int, WorldAction, bool> executeWorld, Func<Player, int, string, string, int, int, int, ManualLogSource, bool> executeSpawn, Action<bool> reply)
        {
            this.logger = logger;
            this.activity = activity;
            this.execute = execute;
            this.executeWorld = executeWorld;
            this.executeSpawn = executeSpawn;
            this.reply = reply;
            this.config = config;
            CacheConfigEntries();
            saved = config.Bind("Moderation", "Administrators", string.Empty,
                "Accounts authorized as administrators in rooms you host.");
            foreach (var entry in saved.Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries without exactly one ':' are skipped silently; bad Base64 throws
                // FormatException and only that entry is lost.
                var x = entry.Split(':'); if (x.Length != 2) continue;
                try { var id = Decode(x[0]); if (!string.IsNullOrWhiteSpace(id)) grants[id] = Decode(x[1]); }
                catch (FormatException) { logger.LogWarning("Could not read an administrator entry."); }
            }
            // Receive handles every Photon event of this client; it filters on code and protocol
            // itself.
            client = PhotonNetwork.NetworkingClient;
            client.EventReceived += Receive;
            config.SettingChanged += OnSettingChanged;
            Instance = this;
        }

        /// <summary>
        /// True outside any room or while hosting, so grants cannot be revoked while a guest in
        /// another host's room.
        /// </summary>
        internal bool CanEditSaved => RoomControls.CurrentRoom == null || RoomControls.HostRoom != null;
        internal IEnumerable<KeyValuePair<string, string>> Saved => grants;
        /// <summary>
        /// Actor numbers of 0 or below are never admins.
        /// </summary>
        internal bool IsAdmin(int actor) => actor > 0 && Array.IndexOf(roles, actor) >= 0;
        /// <summary>
        /// A RoomToolsInstalled result of null counts as not installed.
        /// </summary>
        internal bool CanGrant(PlayerSummary target) => ResolveTarget(target) != null && PlayerAbilities.RoomToolsInstalled(target) == true;
        internal bool HasGrant(PlayerSummary target) { var id = target.AccountId; return id != null && grants.ContainsKey(id); }

        /// <summary>
        /// Copies the current roles into inheritedRoles, so on the host Refresh keeps those actors
        /// listed even without a grant.
        /// </summary>
        internal void AdoptRoles()
        {
            foreach (var actor in roles)
                inheritedRoles.Add(actor);
            Revision++;
        }

        /// <summary>
        /// True only for a guest in the current room whose recorded host still is the master client
        /// and who appears in roles.
        /// </summary>
        internal bool CanRequest => room != null && room == RoomControls.CurrentRoom && host == room.MasterClientId &&
                                     room != RoomControls.HostRoom &&
                                     PhotonNetwork.LocalPlayer is { } local && IsAdmin(local.ActorNumber);
        internal static bool CanAdminRequest => Instance?.CanRequest ?? false;

        /// <summary>
        /// Flips the grant of the target's account; the account must match the summary and the
        /// player must be in the hosted room.
        /// </summary>
        internal string Toggle(PlayerSummary target)
        {
            if (!CanGrant(target) || ResolveTarget(target) is not { } player || PlayerBans.Account(player) is not { } id)
                return "playerActionUnavailable";
            return Set(id, player.NickName ?? string.Empty, !grants.ContainsKey(id));
        }

        internal string Revoke(string id)
        {
            if (!CanEditSaved || !grants.TryGetValue(id, out var name)) return "playerActionUnavailable";
            return Set(id, name, false);
        }

        /// <summary>
        /// Updates grants first, then writes the whole dictionary back; if the write throws, both
        /// the dictionary and the stored text go back to their previous state and "adminSaveFailed"
        /// is returned.
        /// </summary>
        private string Set(string id, string name, bool allow)
        {
            var previous = saved.Value;
            if (allow) grants[id] = name; else grants.Remove(id);
            // Pair order follows dictionary enumeration, so the stored text can change order
            // between saves with no change in content.
            try { saved.Value = string.Join(";", grants.Select(pair => Encode(pair.Key) + ":" + Encode(pair.Value))); }
            catch (Exception error)
            {
                if (allow) grants.Remove(id); else grants[id] = name;
                try { saved.Value = previous; }
                catch (Exception restoreError) { logger.LogWarning($"Could not restore administrator configuration: {restoreError}"); }
                logger.LogWarning($"Could not save administrator configuration: {error}");
                return "adminSaveFailed";
            }
            Revision++;
            activity.Add(allow ? "adminGrant" : "adminRevoke", name, id);
            // Refresh rebuilds and broadcasts roles at once, so a grant or revoke takes effect
            // without waiting for the next periodic call.
            Refresh();
            return allow ? "adminGranted" : "adminRevoked";
        }

        /// <summary>
        /// A client-side check that mirrors the host's AllowsTarget; the host repeats it with its
        /// own view of who is protected.
        /// </summary>
        internal bool CanAct(PlayerSummary target, Action action)
        {
            if (!CanRequest || target.ActorNumber <= 0) return false;
            // Protected means the target is the host or listed in roles.
            return AllowsTarget(action, target.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber, target.IsHost || IsAdmin(target.ActorNumber));
        }

        /// <summary>
        /// Heal and the team actions fit any target; Revive is barred only on oneself; the
        /// remaining actions are barred on oneself and on protected players; an undefined value is
        /// refused.
        /// </summary>
        private static bool AllowsTarget(Action action, bool self, bool protectedPlayer) => action switch {
            Action.Heal or Action.TeamHeal or Action.TeamRevive or Action.TeamToTruck => true,
            Action.Revive => !self,
            Action.Kick or Action.Kill or Action.Knockdown or Action.StandUp or Action.MoveToPlayer or Action.BringPlayer or Action.MoveToTruck or Action.BanRoom or Action.BanPermanent => !self && !protectedPlayer,
            _ => false
        };

        internal void Refresh()
        {
            RefreshRoom();
            // The timeout applies only inside a room; reply(false) fires once, since pending is
            // cleared first, and a late Reply for that id is then ignored by Receive.
            if (room == null) return; if (pending != 0 && Time.unscaledTime >= deadline) { pending = 0; reply.Invoke(false); }
            if (room == RoomControls.HostRoom)
            {
                // Drops rate-limit entries of actors who left, so the dictionaries do not grow
                // with every visitor.
                foreach (var actor in nextRequest.Keys.Where(actor => room.GetPlayer(actor) == null).ToArray()) nextRequest.Remove(actor);
                foreach (var actor in nextBanListRequest.Keys.Where(actor => room.GetPlayer(actor) == null).ToArray()) nextBanListRequest.Remove(actor);
                // Sorting makes the SequenceEqual check independent of Players order, so an
                // unchanged set is not rebroadcast.
                var next = room.Players.Values.Where(player => IsGrantedPlayer(player) || inheritedRoles.Contains(player.ActorNumber))
                    .Select(player => player.ActorNumber).OrderBy(id => id).ToArray();
                if (!next.SequenceEqual(roles))
                {
                    roles = next;
                    Revision++;
                    // Sent only to players already present; later joiners get the list by their
                    // own Query.
                    PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, Roles, roles },
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                }
            }
            else if (Time.unscaledTime >= nextSync)
            {
                // nextSync is reset to 0 on a room or host change, so the first Refresh after
                // joining queries the host at once and then every ten seconds.
                nextSync = Time.unscaledTime + 10;
                SendTo(host, Query);
            }
        }

        public void Dispose() { client.EventReceived -= Receive; if (Instance == this) Instance = null; }

        /// <summary>
        /// Does nothing unless the room or the master client changed; on any change it resets
        /// roles, pending, polling and rate limits, dropping a pending request without invoking
        /// reply.
        /// </summary>
        private void RefreshRoom()
        {
            var newRoom = RoomControls.CurrentRoom;
            var newHost = newRoom?.MasterClientId ?? 0;
            if (room == newRoom && host == newHost) return;

            // A new room discards inherited admins; a host change within the same room that makes
            // this client the host keeps the previous roles as inherited, so admins listed by the
            // old host stay admins.
            if (room != newRoom)
                inheritedRoles.Clear();
            else if (newRoom != null && newHost > 0 &&
                     PhotonNetwork.LocalPlayer is { } local && local.ActorNumber == newHost && newHost != host)
            {
                foreach (var actor in roles)
                    inheritedRoles.Add(actor);
            }
            room = newRoom;
            host = newHost;
            roles = Array.Empty<int>();
            Revision++;
            pending = 0;
            nextSync = 0;
            nextRequest.Clear();
            nextBanListRequest.Clear();
        }

        /// <summary>
        /// A saved grant or a role inherited from the previous host counts. The master client is
        /// never granted here, and a player counts as banned only when PlayerBans.Instance exists
        /// and reports so.
        /// </summary>
        private bool IsGrantedPlayer(Player player) => !player.IsInactive && !player.IsMasterClient &&
            (PlayerBans.Account(player) is { } account && grants.ContainsKey(account) || inheritedRoles.Contains(player.ActorNumber)) &&
            PlayerBans.Instance?.IsBanned(player) != true;

        /// <summary>
        /// Resolves only players present in the room this client hosts whose account equals the
        /// summary's, so a summary whose actor number now belongs to another account resolves to
        /// null.
        /// </summary>
        private static Player ResolveTarget(PlayerSummary target)
        {
            if (!PlayerRoster.CanKick(target) || RoomControls.HostRoom?.GetPlayer(target.ActorNumber) is not { } player ||
                PlayerBans.Account(player) is not { } account || account != target.AccountId)
                return null;
            return player;
        }

        /// <summary>
        /// Builds [Protocol, kind, payload...] for a single target actor; an actor of 0 or below
        /// sends nothing and returns false, otherwise the RaiseEvent result is returned.
        /// </summary>
        private static bool SendTo(int actor, byte kind, params object[] payload)
        {
            if (actor <= 0)
                return false;
            var data = new object[payload.Length + 2];
            data[0] = Protocol;
            data[1] = kind;
            Array.Copy(payload, 0, data, 2, payload.Length);
            return PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { TargetActors = new[] { actor } },
                SendOptions.SendReliable);
        }

        private static bool IsSharedType(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

        /// <summary>
        /// Rebuilt from the ConfigFile's current entries each time ApplyConfig runs, so settings
        /// bound after construction are also found.
        /// </summary>
        private void CacheConfigEntries()
        {
            configEntries.Clear();
            foreach (var entry in config)
                if (RoomStateSync.IsSharedSection(entry.Key.Section) &&
                    IsSharedType(entry.Value.SettingType))
                    configEntries[ConfigKey(entry.Key)] = entry.Value;
        }

        private static string ConfigKey(ConfigDefinition definition) =>
            definition.Section + "/" + definition.Key;

        /// <summary>
        /// On an admin guest, every local change to a shared bool, int, float or enum setting is
        /// forwarded to the host; no id or pending state is used and the host sends no reply. On
        /// the host CanRequest is false, so the host applying a value does not send it back.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (!CanRequest || args.ChangedSetting is not { } entry ||
                !RoomStateSync.IsSharedSection(entry.Definition.Section) ||
                !IsSharedType(entry.SettingType))
                return;
            // Enum bindings are accessed assembly-neutrally through their string representation.
            object value = entry.SettingType.IsEnum ? entry.BoxedValue.ToString() : entry.BoxedValue;
            SendTo(host, ConfigRequest, entry.Definition.Section, entry.Definition.Key, value);
        }

        /// <summary>
        /// Rejects values whose runtime type differs from the setting's; an int sent for a float
        /// setting fails, and so do undefined enum values, non-finite floats and values outside
        /// AcceptableValues.
        /// </summary>
        private bool ApplyConfig(int sender, string section, string key, object value)
        {
            CacheConfigEntries();
            if (!configEntries.TryGetValue(section + "/" + key, out var entry))
                return false;
            var type = entry.SettingType;
            // Enum.TryParse also accepts numeric text such as "99"; the Enum.IsDefined test below
            // then rejects values the enum does not define.
            if (type.IsEnum && value is string name && name.Length <= 64 &&
                Enum.TryParse(type, name, out var enumValue))
                value = enumValue;
            if (value.GetType() != type || type.IsEnum && !Enum.IsDefined(type, value) ||
                value is float number && !float.IsFinite(number) ||
                entry.Description.AcceptableValues?.IsValid(value) == false)
                return false;
            // Assigning BoxedValue raises SettingChanged on the host, which OnSettingChanged
            // ignores there.
            entry.BoxedValue = value;
            activity.Add("adminConfig");
            return true;
        }

        private static string Encode(string value) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
        /// <summary>
        /// Throws FormatException on text that is not valid Base64; the constructor catches it per
        /// entry.
        /// </summary>
        private static string Decode(string value) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
        /// <summary>
        /// Every handled event first refreshes room state, so host and roles are current before the
        /// sender is checked against them.
        /// </summary>
        private void Receive(EventData data)
        {
            if (data.Code != EventCode || data.CustomData is not object[] payload || payload.Length < 2 || payload[0] is not string protocol || protocol != Protocol || payload[1] is not byte kind) return;
            RefreshRoom();
            var sender = room?.GetPlayer(data.Sender);
            // Senders must be active players in the current room other than this client.
            if (sender == null || sender.IsInactive || sender.IsLocal) return;
            var now = Time.unscaledTime;
            if (room != RoomControls.HostRoom)
            {
                // A guest accepts events only from the host it recorded.
                if (data.Sender != host) return;
                // An invalid or unchanged list is ignored, so Revision moves only on a real
                // change.
                if (kind == Roles && payload.Length == 3 && payload[2] is int[] updated && ValidRoles(room, updated) && !roles.SequenceEqual(updated)) { roles = updated; Revision++; }
                // Only a Reply whose id equals the pending id is delivered; stale or duplicate
                // replies are dropped.
                if (kind == Reply && payload.Length == 4 && payload[2] is int id && pending != 0 && id == pending && payload[3] is bool success) { pending = 0; reply.Invoke(success); }
                // Ban lists arrive as three parallel arrays and do not touch pending.
                if (kind == BanListReply && payload.Length == 5 && payload[2] is string[] accounts &&
                    payload[3] is string[] names && payload[4] is bool[] permanent)
                    PlayerBans.Instance?.AdoptRemoteBans(accounts, names, permanent);
                return;
            }
            if (kind == Query && payload.Length == 2)
            {
                // Queries within 0.3 s of an earlier throttled request from the same actor are
                // dropped without an answer.
                if (nextRequest.GetValueOrDefault(data.Sender) > now) return;
                nextRequest[data.Sender] = now + .3f;
                SendTo(data.Sender, Roles, roles);
            }
            else if (kind == ConfigRequest && payload.Length == 5 &&
                     payload[2] is string section && payload[3] is string configKey && payload[4] is { } configValue)
            {
                // A config request from a player without a grant is ignored without any reply.
                if (IsGrantedPlayer(sender))
                    ApplyConfig(data.Sender, section, configKey, configValue);
            }
            else if (kind == CapacityRequest && payload.Length == 4 &&
                     payload[2] is int identifier && payload[3] is int requestedCapacity)
            {
                // Capacity requests are not rate-limited; the host answers false unless the
                // current room allows a capacity change and it succeeds.
                if (!IsGrantedPlayer(sender))
                    SendTo(data.Sender, Reply, identifier, false);
                else
                    SendTo(data.Sender, Reply, identifier,
                        RoomControls.CurrentRoom is { } current && RoomControls.CanSetCapacity(current) &&
                        RoomControls.SetCapacity(current, requestedCapacity));
            }
            else if (kind == TemporaryRequest && payload.Length == 7 &&
                     payload[2] is int requestId && payload[3] is string steamId &&
                     payload[4] is int upgradeIndex && payload[5] is int level && payload[6] is int intent)
            {
                // Intent 0 clears: an index of 0 or more clears one upgrade for the given id, any
                // negative index clears all of them. Any other intent sets the level for the
                // avatar of that id; a null TeamUpgrades.Instance yields false.
                bool success;
                if (!IsGrantedPlayer(sender))
                    success = false;
                else if (intent == 0)
                    success = (upgradeIndex >= 0 ? TeamUpgrades.Instance?.ClearTemporary(steamId, upgradeIndex) : TeamUpgrades.Instance?.ClearAllTemporary()) == true;
                else
                {
                    var avatar = string.IsNullOrEmpty(steamId) ? null : SemiFunc.PlayerAvatarGetFromSteamID(steamId);
                    success = avatar && TeamUpgrades.Instance?.SetTemporary(avatar, upgradeIndex, level) == true;
                }
                SendTo(data.Sender, Reply, requestId, success);
            }
            else if (kind == TransitionRequest && payload.Length == 5 &&
                     payload[2] is int transitionRequest && payload[3] is string command &&
                     payload[4] is string transitionTarget)
            {
                // Without a grant, a run manager or a current level the host answers false at
                // once.
                if (!IsGrantedPlayer(sender) || RunManager.instance is not { } run || !run.levelCurrent)
                {
                    SendTo(data.Sender, Reply, transitionRequest, false);
                    return;
                }
                var current = run.levelCurrent;
                // An empty or unknown level name leaves target null, which fails the map and shop
                // commands; unknown commands also fail. Shop commands name one of the run's shops.
                var target = string.IsNullOrEmpty(transitionTarget) ? null : (command is "shopReload" or "shopSwitch" ? run.levelShop : run.levels).FirstOrDefault(candidate => candidate && candidate.name == transitionTarget);
                bool success = command switch
                {
                    "returnShop" => RoundControls.TryGoToShop(current),
                    "roundRestart" => RoundControls.TryRestart(current),
                    "roundSkip" => RoundControls.TrySkip(current),
                    "roundReturnLobby" => RoundControls.TryReturnToLobby(current),
                    "changeMap" => target && RoundControls.TryChangeMap(current, target),
                    "shopReload" or "shopSwitch" => target && RoundControls.TryReloadShop(current, target),
                    _ => false
                };
                SendTo(data.Sender, Reply, transitionRequest, success);
            }
            else if (kind == RoundRequest && payload.Length == 5 &&
                     payload[2] is int roundRequest && payload[3] is int roundAction && payload[4] is int roundViewId)
            {
                // The view id must name an existing view carrying an ExtractionPoint, and the
                // action value must be 0, 1 or 2.
                var success = IsGrantedPlayer(sender) && roundViewId > 0 && roundAction is >= 0 and <= 2 &&
                              PhotonView.Find(roundViewId) is var view && view &&
                              view.GetComponent<ExtractionPoint>() is var point && point && roundAction switch
                              {
                                  (int)RoundAction.OpenExtraction => RoundControls.TryOpenExtraction(point),
                                  (int)RoundAction.CancelExtraction => RoundControls.TryCancelExtraction(point),
                                  (int)RoundAction.FinishExtraction => RoundControls.TryFinishExtraction(point),
                                  _ => false
                              };
                SendTo(data.Sender, Reply, roundRequest, success);
            }
            else if (kind == BanListRequest && payload.Length == 2)
            {
                // Ban list requests without a grant or within 0.5 s of the last one are dropped
                // without an answer.
                if (!IsGrantedPlayer(sender) || nextBanListRequest.GetValueOrDefault(data.Sender) > now)
                    return;
                nextBanListRequest[data.Sender] = now + .5f;
                // Each entry's account, name and permanent flag go into three parallel arrays, the
                // shape the guest branch checks for.
                var entries = PlayerBans.Instance?.ReadBans().ToArray() ?? Array.Empty<(string, string, bool)>();
                SendTo(data.Sender, BanListReply, entries.Select(entry => entry.Item1).ToArray(),
                    entries.Select(entry => entry.Item2).ToArray(), entries.Select(entry => entry.Item3).ToArray());
            }
            else if (kind == UnbanRequest && payload.Length == 5 &&
                     payload[2] is int unbanId && payload[3] is string entryKey && payload[4] is bool entryPermanent)
            {
                // Both "banRemoved" and "banOtherScopeRemains" count as success.
                SendTo(data.Sender, Reply, unbanId, IsGrantedPlayer(sender) &&
                       PlayerBans.Instance?.Unban(entryKey, entryPermanent) is "banRemoved" or "banOtherScopeRemains");
            }
            else if (kind == SpawnRequest && payload.Length == 9 &&
                     payload[2] is int spawnId && payload[3] is int spawnKind && payload[4] is string spawnName &&
                     payload[5] is string spawnPath && payload[6] is int spawnQuantity &&
                     payload[7] is int spawnDestination && payload[8] is int spawnTeammate)
            {
                // A throttled spawn request gets no Reply; the client reports false after its
                // five-second deadline.
                if (nextRequest.GetValueOrDefault(data.Sender) > now)
                    return;
                nextRequest[data.Sender] = now + .3f;
                if (!IsGrantedPlayer(sender))
                    SendTo(data.Sender, Reply, spawnId, false);
                else
                    SendTo(data.Sender, Reply, spawnId, executeSpawn.Invoke(sender, spawnKind, spawnName, spawnPath,
                        spawnQuantity, spawnDestination, spawnTeammate, logger));
            }
            else if (kind == WorldBatchRequest && payload.Length == 5 &&
                     payload[2] is int batchRequestId)
            {
                // Malformed or throttled batches get an explicit false Reply; the throttle is
                // checked before nextRequest is set, so a refused batch does not extend the wait.
                if (payload[3] is not int[] viewIds || payload[4] is not int batchActionValue ||
                    !Enum.IsDefined(typeof(WorldAction), batchActionValue) ||
                    viewIds.Length == 0 || viewIds.Length > MaximumWorldBatchTargets)
                    SendTo(data.Sender, Reply, batchRequestId, false);
                else if (nextRequest.GetValueOrDefault(data.Sender) > now)
                    SendTo(data.Sender, Reply, batchRequestId, false);
                else
                {
                    nextRequest[data.Sender] = now + .3f;
                    // ValidWorldBatch also rejects non-positive and duplicate ids.
                    if (!ValidWorldBatch(viewIds) || !IsGrantedPlayer(sender))
                        SendTo(data.Sender, Reply, batchRequestId, false);
                    else
                    {
                        var action = (WorldAction)batchActionValue;
                        // Partial success counts: with three ids of which one succeeds, the Reply
                        // carries true.
                        var succeeded = 0;
                        foreach (var viewId in viewIds)
                            if (viewId > 0 && executeWorld.Invoke(sender, viewId, action))
                                succeeded++;
                        SendTo(data.Sender, Reply, batchRequestId, succeeded > 0);
                    }
                }
            }
            else if (kind == WorldRequest && payload.Length == 5 &&
                     payload[2] is int worldRequestId && payload[3] is int viewId && payload[4] is int worldActionValue)
            {
                // An undefined action value gets no Reply.
                if (!Enum.IsDefined(typeof(WorldAction), worldActionValue))
                    return;
                // One gameplay-world request per actor per 300 ms avoids a compromised room
                // forcing expensive scene searches or asset instantiation every frame.
                if (nextRequest.GetValueOrDefault(data.Sender) > now)
                    return;
                nextRequest[data.Sender] = now + .3f;
                if (!IsGrantedPlayer(sender) || viewId <= 0)
                    SendTo(data.Sender, Reply, worldRequestId, false);
                else
                    SendTo(data.Sender, Reply, worldRequestId, executeWorld.Invoke(sender, viewId, (WorldAction)worldActionValue));
            }
            else if (kind == Request && payload.Length == 5 && payload[2] is int id && payload[3] is int target && payload[4] is int actionValue)
            {
                // Undefined action values and throttled requests get no Reply.
                if (!Enum.IsDefined(typeof(Action), actionValue))
                    return;
                if (nextRequest.GetValueOrDefault(data.Sender) > now)
                    return;
                nextRequest[data.Sender] = now + .3f;
                var recipient = room.GetPlayer(target);
                var action = (Action)actionValue;
                // Protection is judged by the host: the master client, a granted player or anyone
                // in roles (including inherited admins); for example, an admin asking to kick
                // another admin gets false.
                if (!IsGrantedPlayer(sender) || recipient == null || recipient.IsInactive ||
                    !AllowsTarget(action, sender == recipient, recipient.IsMasterClient || IsGrantedPlayer(recipient) || IsAdmin(recipient.ActorNumber)))
                    SendTo(data.Sender, Reply, id, false);
                else SendTo(data.Sender, Reply, id, execute.Invoke(sender, target, action));
            }
        }

        /// <summary>
        /// Requires 1 to 256 positive ids with no repeats; for example [5, 5] fails.
        /// </summary>
        private static bool ValidWorldBatch(int[] viewIds)
        {
            if (viewIds.Length <= 0 || viewIds.Length > MaximumWorldBatchTargets || viewIds.Any(viewId => viewId <= 0))
                return false;
            return viewIds.Distinct().Count() == viewIds.Length;
        }

        /// <summary>
        /// Every actor must be positive, present in the room and listed once, so the list can never
        /// be longer than the player count.
        /// </summary>
        private static bool ValidRoles(Room room, int[] actors)
        {
            if (actors.Length > room.Players.Count) return false;
            var known = new HashSet<int>();
            foreach (var actor in actors)
            {
                if (actor <= 0 || !room.Players.ContainsKey(actor) || !known.Add(actor))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each sender follows the same order: check, refuse while another request is pending, take
        /// a new id, send, then record the id with a five-second deadline. The id is consumed even
        /// when sending fails.
        /// </summary>
        internal string Send(PlayerSummary target, Action action)
        {
            if (!CanAct(target, action)) return "playerActionUnavailable"; if (pending != 0) return "adminRequestPending";
            int id = ++requestId; if (!SendTo(host, Request, id, target.ActorNumber, (int)action)) return "playerActionUnavailable";
            pending = id;
            deadline = Time.unscaledTime + 5;
            return "adminRequestSent";
        }

        /// <summary>
        /// The view id is forwarded unchecked beyond being positive; the host decides what it
        /// refers to.
        /// </summary>
        internal string SendWorld(int viewId, WorldAction action)
        {
            if (!CanRequest || viewId <= 0)
                return "playerActionUnavailable";
            if (pending != 0)
                return "adminRequestPending";
            int id = ++requestId;
            if (!SendTo(host, WorldRequest, id, viewId, (int)action))
                return "playerActionUnavailable";
            pending = id;
            deadline = Time.unscaledTime + 5;
            return "adminRequestSent";
        }

        /// <summary>
        /// Validated locally with the same rules the host applies, so a bad batch is refused before
        /// it is sent.
        /// </summary>
        internal string SendWorldBatch(int[] viewIds, WorldAction action)
        {
            if (!CanRequest || !ValidWorldBatch(viewIds))
                return "playerActionUnavailable";
            if (pending != 0)
                return "adminRequestPending";
            var id = ++requestId;
            if (!SendTo(host, WorldBatchRequest, id, viewIds, (int)action))
                return "playerActionUnavailable";
            pending = id;
            deadline = Time.unscaledTime + 5;
            return "adminRequestSent";
        }

        /// <summary>
        /// All arguments are forwarded as they are; the host applies only the rate limit and grant
        /// check before passing them to executeSpawn.
        /// </summary>
        internal string SendSpawn(int kind, string name, string path, int quantity, int destination, int teammate)
        {
            if (!CanRequest) return "playerActionUnavailable"; if (pending != 0) return "adminRequestPending";
            int id = ++requestId;
            if (!SendTo(host, SpawnRequest, id, kind, name, path, quantity, destination, teammate))
                return "playerActionUnavailable";
            pending = id; deadline = Time.unscaledTime + 5; return "adminRequestSent";
        }

        /// <summary>
        /// Values of 0 or below are refused locally; the host leaves any further limits to
        /// RoomControls.SetCapacity.
        /// </summary>
        internal string SendCapacity(int value)
        {
            if (!CanRequest || value <= 0) return "playerActionUnavailable";
            if (pending != 0) return "adminRequestPending";
            int id = ++requestId;
            if (!SendTo(host, CapacityRequest, id, value)) return "playerActionUnavailable";
            pending = id; deadline = Time.unscaledTime + 5; return "adminRequestSent";
        }

        internal string SendTemporary(string id, int index, int level)
        {
            if (!CanRequest || string.IsNullOrEmpty(id) || index < 0) return "playerActionUnavailable";
            if (pending != 0) return "adminRequestPending";
            int requestId = ++this.requestId;
            // Intent 1 asks the host to set the level rather than clear.
            if (!SendTo(host, TemporaryRequest, requestId, id, index, level, 1)) return "playerActionUnavailable";
            pending = requestId; deadline = Time.unscaledTime + 5; return "adminRequestSent";
        }

        internal string SendTemporaryClear(string id, int index)
        {
            if (!CanRequest || index < -1) return "playerActionUnavailable";
            if (pending != 0) return "adminRequestPending";
            int requestId = ++this.requestId;
            // Intent 0; an empty id with index -1 asks the host to clear all temporary upgrades.
            if (!SendTo(host, TemporaryRequest, requestId, id ?? string.Empty, index, 0, 0)) return "playerActionUnavailable";
            pending = requestId; deadline = Time.unscaledTime + 5; return "adminRequestSent";
        }

        internal string SendRound(RoundAction action, int viewId)
        {
            if (!CanRequest || viewId <= 0) return "playerActionUnavailable";
            if (pending != 0) return "adminRequestPending";
            int id = ++requestId;
            if (!SendTo(host, RoundRequest, id, (int)action, viewId)) return "playerActionUnavailable";
            pending = id; deadline = Time.unscaledTime + 5; return "adminRequestSent";
        }

        internal string SendTransition(string action, string target)
        {
            if (!CanRequest || string.IsNullOrEmpty(action)) return "playerActionUnavailable";
            if (pending != 0) return "adminRequestPending";
            int id = ++requestId;
            if (!SendTo(host, TransitionRequest, id, action, target ?? string.Empty)) return "playerActionUnavailable";
            pending = id; deadline = Time.unscaledTime + 5; return "adminRequestSent";
        }

        /// <summary>
        /// Uses no id or pending state; the answer arrives as BanListReply, and the host drops
        /// requests closer than 0.5 s apart.
        /// </summary>
        internal void SendBanList()
        {
            if (!CanRequest) return;
            SendTo(host, BanListRequest);
        }

        /// <summary>
        /// The permanent flag selects which ban scope the host removes.
        /// </summary>
        internal string SendUnban(string account, bool permanent)
        {
            if (!CanRequest || string.IsNullOrEmpty(account)) return "playerActionUnavailable";
            if (pending != 0) return "adminRequestPending";
            var id = ++requestId;
            if (!SendTo(host, UnbanRequest, id, account, permanent)) return "playerActionUnavailable";
            pending = id;
            deadline = Time.unscaledTime + 5;
            return "adminRequestSent";
        }
    }
}
