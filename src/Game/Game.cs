/*
 * Keeps a guest's view of room rules and per-player abilities in step with the current master
 * client through targeted, reliable Photon raised events, and can switch off voice processing.
 * Guests poll the host for their ability assignment and, separately, request its shared settings,
 * upgrade limits and loading progress; the host answers each request directly to the sender.
 * Replies are stamped with expiry times, so stale answers read as null. Both sync classes track
 * the room and master actor and discard their data when either changes; RoomStateSync also keeps
 * the last host snapshot so a guest that becomes master can adopt it. MicrophoneMusicMode sets
 * Bypass on WebRtcAudioDsp components and restores only those it changed.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>
/// One instance plays both roles; each message takes the host or guest path by comparing the
/// tracked room with RoomControls.HostRoom.
/// </summary>
internal sealed class PlayerAbilitySync
{
    private const byte EventCode = 177;
    private const string Protocol = "alnoren.roomtools.playerAbilities.2";
    /// <summary>
    /// Seconds a peer record or a received assignment stays usable after its last message; with
    /// polls every 1.5 seconds, about four missed polls expire it.
    /// </summary>
    private const float ValidFor = 6f;
    private readonly ConfigEntry<bool> stamina;
    private readonly ConfigEntry<bool> invincible;
    private readonly ConfigEntry<bool> noStagger;
    private LoadBalancingClient client;
    private Room room;
    private int host;
    private float nextPoll;
    private float expires;
    /// <summary>
    /// Guest side: the last assignment from the host; a null component means the host left that
    /// ability unset.
    /// </summary>
    private (bool? Stamina, bool? Invincible) assigned;
    /// <summary>
    /// Host side: records keyed by actor number, filled only in the host branch of Receive and
    /// cleared by TrackRoom.
    /// </summary>
    private readonly Dictionary<int, Peer> peers = new();

    internal PlayerAbilitySync(
        ConfigEntry<bool> stamina,
        ConfigEntry<bool> invincible,
        ConfigEntry<bool> noStagger)
    {
        this.stamina = stamina;
        this.invincible = invincible;
        this.noStagger = noStagger;
    }

    /// <summary>
    /// True only for a guest whose tracked room and master still match and whose last host reply is
    /// under ValidFor seconds old, so an assignment never outlives a host change.
    /// </summary>
    private bool HasAssignment => room != null
        && room == RoomControls.CurrentRoom
        && room != RoomControls.HostRoom
        && host == room.MasterClientId
        && Time.unscaledTime < expires;

    internal bool? Stamina => HasAssignment ? assigned.Stamina : null;
    internal bool? Invincible => HasAssignment ? assigned.Invincible : null;

    /// <summary>
    /// Refresh does nothing while client is null, so this must run before polling starts.
    /// </summary>
    internal void Install()
    {
        client = PhotonNetwork.NetworkingClient;
        client.EventReceived += Receive;
    }

    internal void Dispose()
    {
        if (client != null) client.EventReceived -= Receive;
        peers.Clear();
        room = null;
        client = null;
    }

    /// <summary>
    /// TrackRoom runs first so that a room or host change zeroes nextPoll and the next poll goes
    /// out at once; the host never polls because its room equals HostRoom.
    /// </summary>
    internal void Refresh(float now)
    {
        TrackRoom();
        if (room == null || client == null || now < nextPoll) return;
        nextPoll = now + 1.5f;
        if (room != RoomControls.HostRoom && host > 0)
        {
            // Guests send their own settings as bools, while the host answers with bytes; Receive
            // tells the two directions apart by these element types.
            Send(host, [Protocol, stamina.Value, invincible.Value, noStagger.Value]);
        }
    }

    /// <summary>
    /// An explicit host assignment wins over the guest's own report: with Stamina null and
    /// LocalStamina true the result is true.
    /// </summary>
    internal (bool Stamina, bool Invincible)? Read(PlayerSummary selected)
    {
        var peer = FindPeer(selected);
        return peer == null
            ? null
            : (peer.Stamina ?? peer.LocalStamina, peer.Invincible ?? peer.LocalInvincible);
    }

    internal bool NoStaggerFor(PlayerAvatar avatar)
    {
        if (!avatar || !avatar.photonView || avatar.photonView.Owner == null
            || room == null || room != RoomControls.CurrentRoom
            || host != room.MasterClientId) return false;
        // Requires a report fresher than ValidFor seconds and the reported no-stagger flag.
        return peers.TryGetValue(avatar.photonView.Owner.ActorNumber, out var peer)
            && Time.unscaledTime < peer.Expires && peer.LocalNoStagger;
    }

    internal bool HasPeer(int actor)
    {
        // Actor numbers of zero or below never match; the peer must have reported recently and
        // still be active.
        return actor > 0 && peers.TryGetValue(actor, out var peer)
            && Time.unscaledTime < peer.Expires && peer.Player is { IsInactive: false };
    }

    /// <summary>
    /// Changes only one flag; the other keeps its previous assignment, which may be null. The
    /// record is updated only if RaiseEvent succeeds, so a failed send leaves it unchanged.
    /// </summary>
    internal bool Set(PlayerSummary selected, bool isStamina, bool enabled)
    {
        var peer = FindPeer(selected);
        if (peer == null) return false;
        var nextStamina = isStamina ? enabled : peer.Stamina;
        var nextInvincible = isStamina ? peer.Invincible : enabled;
        if (!SendAssignment(selected.ActorNumber, nextStamina, nextInvincible)) return false;
        peer.Stamina = nextStamina;
        peer.Invincible = nextInvincible;
        return true;
    }

    /// <summary>
    /// Returns null unless the local player hosts the tracked room under the same master, the peer
    /// is fresh and active, the actor number still maps to the same Player object, and any account
    /// id on the summary matches the peer's account.
    /// </summary>
    private Peer FindPeer(PlayerSummary selected)
    {
        var current = RoomControls.HostRoom;
        return current == null || current != room || current.MasterClientId != host
            || !peers.TryGetValue(selected.ActorNumber, out var peer)
            || Time.unscaledTime >= peer.Expires
            || peer.Player.IsInactive
            || current.GetPlayer(selected.ActorNumber) != peer.Player
            || selected.AccountId != null
               && selected.AccountId != PlayerBans.Account(peer.Player)
            ? null
            : peer;
    }

    private void Receive(EventData data)
    {
        // Accepts only four-element messages led by the protocol string under this class's event
        // code.
        if (data.Code != EventCode || data.CustomData is not object[] values
            || values.Length != 4 || values[0] as string != Protocol) return;
        TrackRoom();
        // The sender is resolved through the tracked room; unknown, local or inactive players are
        // ignored.
        var sender = room?.GetPlayer(data.Sender);
        if (sender == null || sender.IsLocal || sender.IsInactive) return;
        var now = Time.unscaledTime;
        if (room == RoomControls.HostRoom)
        {
            if (values[1] is not bool local || values[2] is not bool protect
                || values[3] is not bool noStagger) return;
            // A new record is made when an actor number is first seen or now belongs to a
            // different Player object, which resets that actor's assignments to null.
            if (!peers.TryGetValue(data.Sender, out var peer) || peer.Player != sender)
                peers[data.Sender] = peer = new Peer(sender);
            else if (now < peer.NextReply) return;
            peer.LocalStamina = local;
            peer.LocalInvincible = protect;
            peer.LocalNoStagger = noStagger;
            peer.NextReply = now + 0.5f;
            peer.Expires = now + ValidFor;
            // Every accepted report is answered with the current assignment, which renews the
            // guest's expiry on each poll.
            SendAssignment(data.Sender, peer.Stamina, peer.Invincible);
        }
        else if (data.Sender == host
            && values[1] is byte stamina && stamina <= 2
            && values[2] is byte invincible && invincible <= 2
            && values[3] is byte noStagger && noStagger <= 2)
        {
            assigned = (Decode(stamina), Decode(invincible));
            expires = now + ValidFor;
        }
    }

    private void TrackRoom()
    {
        var current = RoomControls.CurrentRoom;
        var master = current?.MasterClientId ?? 0;
        // A master of 0 means no room; any change of room or master resets the peers and timers.
        if (current == room && master == host) return;
        room = current;
        host = master;
        peers.Clear();
        expires = 0;
        nextPoll = 0;
    }

    private static bool SendAssignment(int actor, bool? stamina, bool? invincible) =>
        Send(actor, [Protocol, Encode(stamina), Encode(invincible), (byte)0]);

    /// <summary>
    /// Encoding: null becomes 0, false 1, true 2; Decode maps 0 back to null, 2 to true and 1 to
    /// false.
    /// </summary>
    private static byte Encode(bool? value) => value is null ? (byte)0 : value.Value ? (byte)2 : (byte)1;
    private static bool? Decode(byte value) => value == 0 ? null : value == 2;

    /// <summary>
    /// Returns RaiseEvent's result, which Set and Refresh rely on.
    /// </summary>
    private static bool Send(int actor, object[] message) =>
        PhotonNetwork.RaiseEvent(EventCode, message,
            new RaiseEventOptions { TargetActors = [actor] },
            SendOptions.SendReliable);

    /// <summary>
    /// Local flags are what the guest reports for itself; Stamina and Invincible are the host's
    /// nullable assignment.
    /// </summary>
    private sealed class Peer(Player player)
    {
        internal readonly Player Player = player;
        internal bool LocalStamina;
        internal bool LocalInvincible;
        internal bool LocalNoStagger;
        internal bool? Stamina;
        internal bool? Invincible;
        internal float Expires;
        internal float NextReply;
    }
}

/// <summary>
/// Guests send requests carrying an id and their level view; the host replies with rules, progress
/// and settings. Late-join messages share the event code and are told apart by length and element
/// types.
/// </summary>
internal sealed class RoomStateSync : IDisposable
{
    private const byte EventCode = 176;
    private const string Protocol = "alnoren.roomtools.roomState.1";
    private const string DoorProtocol = "alnoren.roomtools.lateJoinPoses.1";

    /// <summary>
    /// Config sections whose bool, int, float and enum entries are sent to guests.
    /// </summary>
    private static readonly HashSet<string> SharedSections = new(StringComparer.Ordinal)
    {
        nameof(LateJoining),
        "Revival",
        "CrouchHeal",
        "Round",
        "Shop",
        "ShopDraw",
        "Enemies",
        "Items",
        "ChargingStation",
        "Vehicles",
        nameof(TeamUpgrades),
    };

    /// <summary>
    /// The subset of shared sections written into local config when this client takes over as host.
    /// </summary>
    private static readonly HashSet<string> MigrationSections = new(StringComparer.Ordinal)
    {
        nameof(LateJoining),
        "Revival",
        "Round",
    };

    private readonly TeamUpgrades upgrades;
    private readonly LateJoining lateJoining;
    private readonly RoomAdmins admins;
    private readonly LoadingStatus loading;
    private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
    private readonly Dictionary<string, ConfigEntryBase> settings = new(StringComparer.Ordinal);
    /// <summary>
    /// Host side: per-sender time before which further requests are ignored.
    /// </summary>
    private readonly Dictionary<int, float> nextReply = [];
    /// <summary>
    /// Random start for request ids, incremented on each request and skipping 0.
    /// </summary>
    private int sequence = Guid.NewGuid().GetHashCode();
    private Room room;
    private int host;
    private LevelGenerator level;
    private int view;
    private int request;
    private float nextRequest;
    private float retryAfter;
    private float rulesExpire;
    private float progressExpires;
    private int[] upgradeRules;
    private Dictionary<string, object> hostSettings;
    private Dictionary<string, object> lastHostSettings;
    private int[] lastUpgradeRules;
    private int lastHostActor;
    private Dictionary<int, (LoadingStatus.Stage Stage, int Value)> progress;

    internal RoomStateSync(
        TeamUpgrades upgrades,
        LoadingStatus loading,
        ConfigFile config,
        RoomAdmins admins,
        LateJoining lateJoining)
    {
        this.upgrades = upgrades;
        this.lateJoining = lateJoining;
        this.admins = admins;
        this.loading = loading;
        // Each qualifying entry is registered under a "Section/Key" string, the key used on both
        // sides of the exchange.
        foreach (var (definition, entry) in config)
        {
            if (SharedSections.Contains(definition.Section) && IsSharedValueType(entry.SettingType))
                settings.Add(Key(definition), entry);
        }
        // The static readers below go through this instance.
        Instance = this;
        client.EventReceived += Receive;
    }

    private void TrackContext()
    {
        var currentRoom = RoomControls.CurrentRoom;
        var master = currentRoom?.MasterClientId ?? 0;
        if (room != currentRoom || host != master)
        {
            var sameRoom = room != null && room == currentRoom;
            var localIsHost = PhotonNetwork.InRoom
                && PhotonNetwork.LocalPlayer is { } local
                && local.ActorNumber == master;
            // Adoption needs the same room, the local player as new master, and a snapshot from
            // the previous master; e.g. host was actor 1, actor 1 leaves, master becomes local
            // actor 3, lastHostActor is 1 so the snapshot is adopted.
            if (sameRoom && localIsHost && host != master
                && lastHostActor == host && lastHostSettings != null)
                AdoptHostState();
            // A different room forgets the snapshot so a later takeover cannot apply another
            // room's settings.
            if (!sameRoom)
            {
                lastHostSettings = null;
                lastUpgradeRules = null;
                lastHostActor = 0;
            }
            room = currentRoom;
            host = master;
            // Per-host data belonged to the old master and is discarded.
            upgradeRules = null;
            hostSettings = null;
            progress = null;
            nextReply.Clear();
            request = 0;
            nextRequest = 0;
        }
        var activeLevel = LoadingStatus.ActiveGenerator();
        // The level is keyed by its PhotonView ID, 0 when no generator or view exists, and
        // negatives are clamped to 0.
        var activeView = activeLevel && activeLevel.PhotonView
            ? Math.Max(0, activeLevel.PhotonView.ViewID)
            : 0;
        // A new level voids progress and clears the outstanding request so Refresh asks again at
        // once.
        if (level != activeLevel || view != activeView)
        {
            level = activeLevel;
            view = activeView;
            progress = null;
            request = 0;
            nextRequest = 0;
        }
    }

    /// <summary>
    /// Copies only migration-section values; values the entry rejects are swallowed so one bad
    /// value does not stop the rest. Upgrade rules, admin roles and late joining then follow.
    /// </summary>
    private void AdoptHostState()
    {
        if (lastHostSettings != null)
        {
            foreach (var (key, entry) in settings)
            {
                if (!MigrationSections.Contains(entry.Definition.Section)
                    || !lastHostSettings.TryGetValue(key, out var value) || value == null) continue;
                try { entry.BoxedValue = value; }
                catch (Exception) { }
            }
        }
        if (lastUpgradeRules != null) upgrades.AdoptHostRules(lastUpgradeRules);
        admins.AdoptRoles();
        lateJoining.OnHostTakeover();
    }

    internal static bool IsSharedSection(string section) => SharedSections.Contains(section);
    internal static RoomStateSync Instance { get; private set; }

    private bool InObservedRoom => room != null
        && room == RoomControls.CurrentRoom
        && host == room.MasterClientId;

    /// <summary>
    /// Null once the last host reply is older than 4.5 seconds or the room or master changed.
    /// </summary>
    internal int[] UpgradeRules =>
        InObservedRoom && Time.unscaledTime < rulesExpire ? upgradeRules : null;

    internal static bool IsGuest => RoomControls.CurrentRoom != null && RoomControls.HostRoom == null;

    internal static bool HasHostSettings =>
        Instance is { InObservedRoom: true, hostSettings: not null }
        && Time.unscaledTime < Instance.rulesExpire;

    /// <summary>
    /// Also null when the stored value is not a T.
    /// </summary>
    internal static T? Read<T>(ConfigEntry<T> entry) where T : struct =>
        Read((ConfigEntryBase)entry) is T value ? value : null;

    /// <summary>
    /// Outside a room or as host this returns the local config value; a guest gets the host's
    /// value, or null when host settings are stale or lack the key.
    /// </summary>
    internal static object Read(ConfigEntryBase entry) => !IsGuest
        ? entry.BoxedValue
        : HasHostSettings && Instance.hostSettings.TryGetValue(Key(entry.Definition), out var value)
            ? value
            : null;

    private static string Key(ConfigDefinition definition) =>
        definition.Section + "/" + definition.Key;

    private static bool IsSharedValueType(Type type) =>
        type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

    /// <summary>
    /// Progress is shown only while the same generator object is active and the reply is under 2.5
    /// seconds old.
    /// </summary>
    internal IReadOnlyDictionary<int, (LoadingStatus.Stage Stage, int Value)> Loading =>
        InObservedRoom && level && level == LoadingStatus.ActiveGenerator()
            && Time.unscaledTime < progressExpires
            ? progress
            : null;

    internal void Refresh(float now)
    {
        TrackContext();
        // A pending request blocks new ones until retryAfter, two seconds after sending.
        if (room == null || room == RoomControls.HostRoom || host <= 0
            || now < nextRequest || (request != 0 && now < retryAfter)) return;
        var id = ++sequence;
        // Id 0 means no pending request and Receive rejects it, so a wrap onto 0 skips ahead.
        if (id == 0) id = ++sequence;
        if (Send(host, [Protocol, id, view, true]))
        {
            request = id;
            retryAfter = now + 2;
        }
        // Without a level view the guest asks every 2 seconds; with one, every 0.45 seconds,
        // giving fresher loading progress.
        nextRequest = now + (view == 0 ? 2f : 0.45f);
    }

    private void Receive(EventData data)
    {
        if (data.Code != EventCode) return;
        if (data.CustomData is not object[] values) return;
        // Dispatch by shape: two elements with an int is a late-join intro, with the door protocol
        // from the master are poses, three ending in true is a ready confirmation, four is a
        // request and six a reply.
        if (values.Length == 2 && values[0] as string == Protocol && values[1] is int viewId)
        {
            LateJoinIntro.Receive(data.Sender, viewId);
            return;
        }
        if (values.Length == 2 && values[0] as string == DoorProtocol
            && values[1] is object[] doors && data.Sender == PhotonNetwork.CurrentRoom?.MasterClientId)
        {
            LateJoinWorldState.ReceivePoses(doors);
            return;
        }
        if (values.Length == 3 && values[0] as string == Protocol
            && values[1] is int readyView && values[2] is true)
        {
            LateJoining.Instance?.ConfirmGameplay(data.Sender, readyView);
            return;
        }
        if ((values.Length is not 4 and not 6)
            || values[0] as string != Protocol || values[1] is not int id || id == 0
            || values[2] is not int reply || reply < 0) return;

        TrackContext();
        // Only active remote players of the tracked room are answered or believed.
        if (room?.GetPlayer(data.Sender) is not { IsInactive: false, IsLocal: false }) return;
        var now = Time.unscaledTime;
        if (room == RoomControls.HostRoom)
        {
            // The host answers only four-element requests, at most once per 0.35 seconds per
            // sender.
            if (values.Length != 4 || values[3] is not true
                || nextReply.GetValueOrDefault(data.Sender) > now) return;
            nextReply[data.Sender] = now + 0.35f;
            // When this upgrades object is the active instance, the array holds the shared flag
            // then one limit per attribute, e.g. three attributes give [1, 5, 0, 10]; otherwise it
            // is empty and the guest's ValidRules rejects it.
            var rules = TeamUpgrades.Instance == upgrades
                ? new int[TeamUpgrades.Attributes.Length + 1]
                : [];
            if (rules.Length > 0)
            {
                rules[0] = upgrades.Shared ? 1 : 0;
                for (var index = 1; index < rules.Length; index++)
                    rules[index] = upgrades.GetRule(index - 1).Limit;
            }
            // Progress is sent only when the guest's view matches the host's nonzero view;
            // otherwise an empty array, which ReadProgress turns into null.
            var loadingState = reply == view && view != 0 && level
                ? loading.ReadHostProgress(level)
                : [];
            Send(data.Sender, [Protocol, id, reply, rules, loadingState, ReadSettings()]);
        }
        else if (data.Sender == host
            && id == request && reply == view
            && values.Length == 6 && values[3] is int[] rawRules && values[4] is int[] rawProgress
            && values[5] is Hashtable rawSettings)
        {
            request = 0;
            hostSettings = ValidateSettings(rawSettings);
            upgradeRules = ValidRules(rawRules) ? rawRules : null;
            // The snapshot outlives expiry so AdoptHostState can use it after the host leaves.
            lastHostSettings = hostSettings;
            lastUpgradeRules = upgradeRules;
            lastHostActor = host;
            rulesExpire = now + 4.5f;
            progress = view == 0 ? null : ReadProgress(room, rawProgress);
            progressExpires = now + 2.5f;
        }
    }

    internal static bool SendLateJoinIntro(Player player, int viewId)
    {
        return Send(player.ActorNumber, [Protocol, viewId]);
    }

    internal static bool SendLateJoinPoses(Player player, object[] poses)
    {
        return Send(player.ActorNumber, [DoorProtocol, poses]);
    }

    internal static bool SendLateJoinReady(int host, int viewId)
    {
        return Send(host, [Protocol, viewId, true]);
    }

    private static bool Send(int actor, object[] message) =>
        PhotonNetwork.RaiseEvent(EventCode, message,
            new RaiseEventOptions { TargetActors = [actor] },
            SendOptions.SendReliable);

    public void Dispose()
    {
        client.EventReceived -= Receive;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Enum values are sent as their names and parsed back by ValidateSettings.
    /// </summary>
    private Hashtable ReadSettings()
    {
        var values = new Hashtable();
        foreach (var (key, entry) in settings)
        {
            values[key] = entry.SettingType.IsEnum ? entry.BoxedValue.ToString() : entry.BoxedValue;
        }
        return values;
    }

    /// <summary>
    /// Keeps only locally known keys. Enum names up to 64 characters are parsed and must be
    /// defined; types must match exactly, so an int for a float entry is dropped, as are non-finite
    /// floats and values outside AcceptableValues.
    /// </summary>
    private Dictionary<string, object> ValidateSettings(Hashtable values)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (key, entry) in settings)
        {
            if (!values.TryGetValue(key, out var value) || value == null) continue;
            var type = entry.SettingType;
            if (type.IsEnum && value is string text && text.Length <= 64
                && Enum.TryParse(type, text, out var parsed)) value = parsed;
            if (value.GetType() != type || type.IsEnum && !Enum.IsDefined(type, value)) continue;
            if (value is float number && !float.IsFinite(number)) continue;
            if (!(entry.Description.AcceptableValues?.IsValid(value) ?? true)) continue;
            result.Add(key, value);
        }
        return result;
    }

    /// <summary>
    /// Length must be attributes plus one, the first element 0 or 1, and each limit between 0 and
    /// that attribute's Maximum.
    /// </summary>
    private static bool ValidRules(int[] values)
    {
        if (values.Length != TeamUpgrades.Attributes.Length + 1
            || values[0] is not (0 or 1)) return false;
        for (var index = 1; index < values.Length; index++)
            if (values[index] < 0 || values[index] > TeamUpgrades.Attributes[index - 1].Maximum)
                return false;
        return true;
    }

    /// <summary>
    /// Reads triples of actor, stage and value; e.g. [3, 1, 40, 5, 2, 100] gives actors 3 and 5.
    /// Any unknown actor, invalid stage, negative value or duplicate actor voids the whole map.
    /// </summary>
    private static Dictionary<int, (LoadingStatus.Stage Stage, int Value)> ReadProgress(
        Room room, int[] values)
    {
        if (values.Length == 0 || values.Length % 3 != 0
            || values.Length / 3 > room.PlayerCount) return null;
        var result = new Dictionary<int, (LoadingStatus.Stage Stage, int Value)>(values.Length / 3);
        for (var index = 0; index < values.Length; index += 3)
        {
            var actor = values[index];
            var stage = values[index + 1];
            var progressValue = values[index + 2];
            // Valid stages run from 0 to Failed, plus Finishing.
            var validStage = stage is >= 0 and <= (int)LoadingStatus.Stage.Failed
                or (int)LoadingStatus.Stage.Finishing;
            if (room.GetPlayer(actor) == null || !validStage || progressValue < 0
                || !result.TryAdd(actor, ((LoadingStatus.Stage)stage, progressValue))) return null;
        }
        return result;
    }
}

internal sealed class MicrophoneMusicMode
{
    private static MicrophoneMusicMode instance;
    private readonly ConfigEntry<bool> enabled;
    /// <summary>
    /// Components this class bypassed; only these are restored, so ones already bypassed elsewhere
    /// keep their state.
    /// </summary>
    private readonly HashSet<WebRtcAudioDsp> changed = [];

    internal MicrophoneMusicMode(ConfigEntry<bool> enabled)
    {
        this.enabled = enabled;
    }

    /// <summary>
    /// The Awake patch goes in before ApplySetting, so components created later are caught as well
    /// as existing ones.
    /// </summary>
    internal void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.DeclaredMethod(typeof(WebRtcAudioDsp), "Awake"),
            postfix: new HarmonyMethod(typeof(MicrophoneMusicMode), nameof(OnDspAwake)));
        instance = this;
        enabled.SettingChanged += OnSettingChanged;
        ApplySetting();
    }

    internal void Dispose()
    {
        enabled.SettingChanged -= OnSettingChanged;
        if (instance == this) instance = null;
        Restore();
    }

    private void OnSettingChanged(object sender, EventArgs args)
    {
        ApplySetting();
    }

    private void ApplySetting()
    {
        if (!enabled.Value)
        {
            Restore();
            return;
        }
        // Inactive components are included so they stay bypassed when later enabled.
        foreach (var dsp in UnityEngine.Object.FindObjectsByType<WebRtcAudioDsp>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
            BypassProcessing(dsp);
    }

    private void Restore()
    {
        // Destroyed components fail Unity's bool check and are skipped.
        foreach (var dsp in changed)
            if (dsp) dsp.Bypass = false;
        changed.Clear();
    }

    /// <summary>
    /// Static Harmony postfix that reaches state through instance; destroyed entries are pruned
    /// before the new component is added.
    /// </summary>
    private static void OnDspAwake(WebRtcAudioDsp __instance)
    {
        if (instance is { enabled.Value: true } active)
        {
            active.changed.RemoveWhere(dsp => !dsp);
            active.BypassProcessing(__instance);
        }
    }

    private void BypassProcessing(WebRtcAudioDsp dsp)
    {
        // Components already bypassed are not recorded, so Restore leaves them alone.
        if (dsp.Bypass) return;
        changed.Add(dsp);
        dsp.Bypass = true;
    }
}
