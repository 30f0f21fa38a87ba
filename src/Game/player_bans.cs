/*
 * Lets the room host ban players for the current room or permanently, and lets the local player
 * mute other players or change their voice volume. PlayerBans keeps permanent bans in a config
 * string and room bans in a dictionary. The room-ban dictionary is parked in AppDomain data next
 * to the Room it belongs to, so it is reused while that room lasts. Harmony postfixes on
 * NetworkManager's join and leave callbacks reach the live object through the static Instance, and
 * they kick banned players. Retries are limited per player by a two-second timer. PlayerMute keeps
 * its muted set the same way, and a prefix on PlayerVoiceChat.Update keeps those players' voices
 * muted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoomTools.Game;

internal sealed class PlayerBans {
    /// <summary>
    /// AppDomain slot holding a (Room, dictionary) pair, so that room bans are picked up again for
    /// the same Room.
    /// </summary>
    private const string SessionKey = "alnoren.roomtools.bans.session";

    private readonly ConfigEntry<string> savedBans;
    private readonly ManualLogSource logger;
    private readonly RoomActivity activity;
    /// <summary>
    /// Maps account id to nickname. SavePermanent writes the whole dictionary into savedBans.
    /// </summary>
    private readonly Dictionary<string, string> permanent = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the earliest Time.unscaledTime at which each player may be kicked again. It is cleared
    /// whenever the room changes.
    /// </summary>
    private readonly Dictionary<Player, float> nextKick = new();
    /// <summary>
    /// Ban lists received through AdoptRemoteBans. In the shown code hasRemote only ever becomes
    /// true and is never reset.
    /// </summary>
    private readonly Dictionary<string, string> remoteSession = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> remotePermanent = new(StringComparer.Ordinal);
    private bool hasRemote;

    /// <summary>
    /// RefreshRoom swaps this dictionary whenever the current room changes.
    /// </summary>
    private Dictionary<string, string> session = new(StringComparer.Ordinal);
    private Room room;

    internal static PlayerBans Instance { get; set; }
    /// <summary>
    /// Bumped on every change to a ban list and on every room change.
    /// </summary>
    internal int Revision { get; private set; }

    internal PlayerBans(ConfigFile config, ManualLogSource logger, RoomActivity activity) {
        this.logger = logger;
        this.activity = activity;
        savedBans = config.Bind("Moderation", "PermanentBans", string.Empty,
            "Local permanent player bans.");
        // Each stored entry is "Base64(account):Base64(name)" and entries are separated by ';'. An
        // entry that does not split into exactly two parts is skipped silently. Invalid Base64
        // logs a warning and is skipped, and a blank account is dropped.
        foreach (string entry in savedBans.Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (entry.Split(':') is [string key, string name])
                try {
                    string account = Decode(key);
                    if (account.Trim().Length > 0) permanent[account] = Decode(name);
                } catch (FormatException) { logger.LogWarning("Could not read a permanent ban entry."); }
        // Binds session to the room that is current when the object is built.
        RefreshRoom();
    }

    internal static void Install(Harmony harmony) {
        harmony.Patch(AccessTools.Method(typeof(NetworkManager), "OnPlayerEnteredRoom"),
            postfix: new HarmonyMethod(typeof(PlayerBans), nameof(PlayerEntered)));
        harmony.Patch(AccessTools.Method(typeof(NetworkManager), "OnPlayerLeftRoom"),
            postfix: new HarmonyMethod(typeof(PlayerBans), nameof(PlayerLeft)));
    }

    /// <summary>
    /// Returns null when there is no GameManager or in a local test. The Photon UserId is used
    /// first, then the Steam id of the avatar whose photonView owner has the same actor number. A
    /// player whose account is null can never count as banned.
    /// </summary>
    internal static string Account(Player player) {
        if (!GameManager.instance || GameManager.instance.localTest) return null;
        if (!string.IsNullOrWhiteSpace(player.UserId)) return player.UserId;
        PlayerAvatar avatar = SemiFunc.PlayerGetAll().FirstOrDefault(candidate =>
            candidate && candidate.photonView
            && candidate.photonView.Owner?.ActorNumber == player.ActorNumber);
        string account = avatar ? SemiFunc.PlayerGetSteamID(avatar) : null;
        return string.IsNullOrWhiteSpace(account) ? null : account;
    }

    internal bool IsBanned(Player player) {
        RefreshRoom();
        // Bans are only enforced in the room this client hosts, and the local player is never
        // banned.
        if (room is null || room != RoomControls.HostRoom || player.IsLocal) return false;
        string account = Account(player);
        return account is not null && (session.ContainsKey(account) || permanent.ContainsKey(account));
    }

    internal IEnumerable<(string Account, string Name, bool Permanent)> ReadBans() {
        RefreshRoom();
        // When this client can send admin requests and a remote list has arrived, the remote lists
        // are shown instead of the local ones.
        if (RoomAdmins.CanAdminRequest && hasRemote)
            return remoteSession.Select(entry => (entry.Key, entry.Value, false))
                .Concat(remotePermanent.Select(entry => (entry.Key, entry.Value, true)));
        return session.Select(entry => (entry.Key, entry.Value, false))
            .Concat(permanent.Select(entry => (entry.Key, entry.Value, true)));
    }

    internal void AdoptRemoteBans(string[] accounts, string[] names, bool[] permanent) {
        // If the three arrays differ in length, the call is ignored and the previous remote lists
        // stay. Empty accounts are skipped, null names become empty, and for a duplicate account
        // the last entry wins.
        if (accounts.Length != names.Length || accounts.Length != permanent.Length) return;
        remoteSession.Clear();
        remotePermanent.Clear();
        for (int index = 0; index < accounts.Length; index++) {
            if (string.IsNullOrEmpty(accounts[index])) continue;
            (permanent[index] ? remotePermanent : remoteSession)[accounts[index]] =
                names[index] ?? string.Empty;
        }
        hasRemote = true;
        Revision++;
    }

    internal bool CanBan(PlayerSummary selected) => ResolveTarget(selected) is not null;
    /// <summary>
    /// &amp;&amp; binds tighter than ||. Unbanning is allowed while hosting, for permanent bans
    /// while in no room, or when a remote admin list is present.
    /// </summary>
    internal bool CanUnban(bool isPermanent) =>
        RoomControls.HostRoom is not null || isPermanent && RoomControls.CurrentRoom is null
        || RoomAdmins.CanAdminRequest && hasRemote;

    /// <summary>
    /// Returns a status key. If the account is already banned in that scope, nothing is added or
    /// logged, but the kick is still requested. A failed permanent save removes the entry again.
    /// </summary>
    internal string Ban(PlayerSummary selected, bool isPermanent) {
        RefreshRoom();
        Player target = ResolveTarget(selected);
        if (target is null || Account(target) is not { } account) return "playerActionUnavailable";
        Dictionary<string, string> bans = isPermanent ? permanent : session;
        if (!bans.ContainsKey(account)) {
            bans.Add(account, target.NickName ?? string.Empty);
            if (isPermanent && !SavePermanent()) {
                bans.Remove(account);
                activity.Add("activityBanPermanent", target.NickName, account, "activityFailed");
                return "banSaveFailed";
            }
            Revision++;
            activity.Add(isPermanent ? "activityBanPermanent" : "activityBanRoom",
                target.NickName, account, "activitySuccess");
        }
        // "banApplied" only means the kick call was made without an exception, not that the player
        // has left.
        return RequestKick(target) ? "banApplied" : "banWaitingForKick";
    }

    /// <summary>
    /// If saving fails the removal is undone. Removing a room ban while a permanent ban remains, or
    /// the other way round, returns "banOtherScopeRemains".
    /// </summary>
    internal string Unban(string account, bool isPermanent) {
        RefreshRoom();
        Dictionary<string, string> bans = isPermanent ? permanent : session;
        if (!CanUnban(isPermanent) || !bans.TryGetValue(account, out string name))
            return "playerActionUnavailable";
        bans.Remove(account);
        string key = isPermanent ? "activityUnbanPermanent" : "activityUnbanRoom";
        if (isPermanent && !SavePermanent()) {
            bans.Add(account, name);
            activity.Add(key, name, account, "activityFailed");
            return "banSaveFailed";
        }
        Revision++;
        bool remains = permanent.ContainsKey(account) || session.ContainsKey(account);
        activity.Add(key, name, account,
            remains ? "banOtherScopeRemains" : "activitySuccess");
        return remains ? "banOtherScopeRemains" : "banRemoved";
    }

    /// <summary>
    /// Re-kicks every active banned player in the hosted room, at most once every two seconds per
    /// player, as nextKick allows.
    /// </summary>
    internal void Refresh() {
        RefreshRoom();
        if (room is null || room != RoomControls.HostRoom) return;
        foreach (Player player in room.Players.Values)
            if (!player.IsInactive && IsBanned(player) && (!nextKick.TryGetValue(player, out float next)
                                                           || Time.unscaledTime >= next))
                RequestKick(player);
    }

    /// <summary>
    /// When the room changes, kick timers are dropped. The stored session dictionary is reused only
    /// if its saved owner equals the new room, otherwise a fresh one is made. The pair is then
    /// written back, or null is written when leaving.
    /// </summary>
    private void RefreshRoom() {
        Room current = RoomControls.CurrentRoom;
        if (current == room) return;
        room = current;
        nextKick.Clear();
        session = current is not null
            && AppDomain.CurrentDomain.GetData(SessionKey) is (Room owner, Dictionary<string, string> saved)
            && owner == current ? saved : new Dictionary<string, string>(StringComparer.Ordinal);
        AppDomain.CurrentDomain.SetData(SessionKey, current is null ? null : (current, session));
        Revision++;
    }

    /// <summary>
    /// The player must be kickable, present in the hosted room by actor number, and have an account
    /// equal to the summary's AccountId. This stops a reused actor number from pointing at someone
    /// else.
    /// </summary>
    private static Player ResolveTarget(PlayerSummary selected) => PlayerRoster.CanKick(selected)
        && RoomControls.HostRoom?.GetPlayer(selected.ActorNumber) is { } player
        && Account(player) is { } account && account == selected.AccountId ? player : null;

    /// <summary>
    /// The two-second timer is set before the attempt, so a failed kick is also retried no sooner.
    /// Activity is logged only on a player's first attempt since their timer was cleared, and any
    /// exception becomes false.
    /// </summary>
    private bool RequestKick(Player player) {
        bool first = !nextKick.ContainsKey(player);
        nextKick[player] = Time.unscaledTime + 2f;
        try {
            if (!NetworkManager.instance) return false;
            NetworkManager.instance.KickPlayer(player);
            if (first) {
                activity.Add("activityBanKick", player.NickName, Account(player),
                    "activitySent");
            }
            return true;
        } catch (Exception error) {
            logger.LogWarning($"Could not dispatch a ban kick: {error}");
            if (first) {
                activity.Add("activityBanKick", player.NickName, Account(player),
                    "activityFailed");
            }
            return false;
        }
    }

    /// <summary>
    /// Rewrites the full setting. On an exception it tries to put back the previous string, and a
    /// failing rollback is only logged.
    /// </summary>
    private bool SavePermanent() {
        string previous = savedBans.Value;
        try {
            savedBans.Value = string.Join(";", permanent.Select(entry =>
                Encode(entry.Key) + ":" + Encode(entry.Value)));
            return true;
        } catch (Exception error) {
            try { savedBans.Value = previous; }
            catch (Exception rollback) {
                logger.LogWarning($"Could not restore the permanent ban configuration: {rollback}");
            }
            logger.LogWarning($"Could not save permanent bans: {error}");
            return false;
        }
    }

    /// <summary>
    /// Base64 output never contains ':' or ';', so names holding those characters cannot break the
    /// stored format.
    /// </summary>
    private static string Encode(string value) => Convert.ToBase64String(
        System.Text.Encoding.UTF8.GetBytes(value));
    private static string Decode(string value) => System.Text.Encoding.UTF8.GetString(
        Convert.FromBase64String(value));

    /// <summary>
    /// Postfix. __0 is the first argument of the patched method. Joins are logged only while
    /// hosting, and a banned joiner is kicked at once.
    /// </summary>
    private static void PlayerEntered(Player __0) {
        PlayerBans instance = Instance;
        if (instance is null || RoomControls.HostRoom is null) return;
        instance.activity.Add("activityJoin", __0.NickName, Account(__0));
        if (instance.IsBanned(__0)) instance.RequestKick(__0);
    }

    /// <summary>
    /// Inactive players may come back, so their mute is kept. Their kick timer is always dropped.
    /// </summary>
    private static void PlayerLeft(Player __0) {
        if (!__0.IsInactive) PlayerMute.Forget(__0);
        PlayerBans instance = Instance;
        instance?.nextKick.Remove(__0);
        if (RoomControls.HostRoom is not null)
            instance?.activity.Add("activityLeave", __0.NickName, Account(__0));
    }
}

internal static class PlayerMute {
    /// <summary>
    /// Volume is a percent scale where 200 is a gain of 1.0. For example, the default of 100 equals
    /// a gain of 0.5.
    /// </summary>
    internal const int DefaultVolume = 100, MaximumVolume = 200;
    private static readonly System.Reflection.FieldInfo VoiceGain =
        AccessTools.Field(typeof(PlayerVoiceChat), "voiceGain");
    private static readonly System.Reflection.FieldInfo AvatarVoice =
        AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
    private static readonly System.Reflection.FieldInfo AvatarAccount =
        AccessTools.Field(typeof(PlayerAvatar), "steamID");
    private const string SessionKey = "alnoren.roomtools.mute";

    private static Room room;
    /// <summary>
    /// Keyed by Photon Player objects and stored in AppDomain next to the room, in the same way as
    /// the room bans.
    /// </summary>
    private static HashSet<Player> muted = new();

    internal static void Install(Harmony harmony) => harmony.Patch(
        AccessTools.DeclaredMethod(typeof(PlayerVoiceChat), "Update"),
        prefix: new HarmonyMethod(typeof(PlayerMute), nameof(Apply)));

    internal static bool CanToggle(PlayerSummary selected) => Resolve(selected) is not null;
    internal static bool IsMuted(PlayerSummary selected)
        => Resolve(selected) is { } player && muted.Contains(player);

    /// <summary>
    /// Returns true when the player is now muted, false when unmuted, and null when the player
    /// cannot be resolved.
    /// </summary>
    internal static bool? Toggle(PlayerSummary selected) {
        Player player = Resolve(selected);
        if (player is null) return null;
        if (!muted.Remove(player)) {
            muted.Add(player);
            return true;
        }
        return false;
    }

    internal static void Forget(Player player) => muted.Remove(player);

    /// <summary>
    /// Gain is scaled by 200, rounded and clamped. For example, a gain of 0.37 reads as 74.
    /// </summary>
    internal static int? ReadVolume(PlayerSummary selected) {
        PlayerVoiceChat voice = ResolveVoice(selected, out _);
        return voice is not null && VoiceGain?.GetValue(voice) is float gain
            ? Mathf.Clamp(Mathf.RoundToInt(gain * MaximumVolume), 0, MaximumVolume)
            : null;
    }

    /// <summary>
    /// The volume is clamped first, so 250 becomes 200, a gain of 1.0. When an id is known, the
    /// gain is also passed to GameManager.PlayerMicrophoneSettingSet for that id.
    /// </summary>
    internal static void SetVolume(PlayerSummary selected, int volume) {
        if (VoiceGain is null || ResolveVoice(selected, out string id) is not { } voice) return;
        float gain = Mathf.Clamp(volume, 0, MaximumVolume) / (float)MaximumVolume;
        VoiceGain.SetValue(voice, gain);
        if (id is { Length: > 0 } && GameManager.instance)
            GameManager.instance.PlayerMicrophoneSettingSet(id, gain);
    }

    /// <summary>
    /// The id prefers the avatar's steamID field and falls back to UserId. The voice comes from the
    /// avatar's voiceChat field, or else from the SemiFunc lookup when a RunManager exists. The
    /// extra "&amp;&amp; direct" and "&amp;&amp; fallback" tests reject destroyed Unity objects.
    /// </summary>
    private static PlayerVoiceChat ResolveVoice(PlayerSummary selected, out string id) {
        id = null;
        Player player = Resolve(selected);
        if (player is null) return null;
        PlayerAvatar avatar = GameDirector.instance
            ? PlayerRoster.ResolveAvatar(selected) : null;
        id = avatar ? AvatarAccount?.GetValue(avatar) as string is { Length: > 0 } account
            ? account : player.UserId : player.UserId;
        return avatar && AvatarVoice?.GetValue(avatar) is PlayerVoiceChat { } direct && direct
            ? direct
            : RunManager.instance
                ? SemiFunc.PlayerVoiceChatGetFromPhotonPlayer(player) is { } fallback && fallback
                    ? fallback
                    : null
                : null;
    }

    /// <summary>
    /// Gives null for missing, local or inactive players, and for a player whose current account
    /// differs from a non-null AccountId on the summary.
    /// </summary>
    private static Player Resolve(PlayerSummary selected) {
        Refresh();
        if (room?.GetPlayer(selected.ActorNumber) is not { } player || player.IsLocal
            || player.IsInactive || selected.AccountId is not null
            && selected.AccountId != PlayerBans.Account(player)) return null;
        return player;
    }

    /// <summary>
    /// Works like PlayerBans.RefreshRoom but for the muted set, and bumps no revision.
    /// </summary>
    private static void Refresh() {
        Room current = RoomControls.CurrentRoom;
        if (current == room) return;
        room = current;
        muted = current is not null
            && AppDomain.CurrentDomain.GetData(SessionKey) is (Room owner, HashSet<Player> saved)
            && owner == current ? saved : new HashSet<Player>();
        AppDomain.CurrentDomain.SetData(SessionKey, current is null ? null : (current, muted));
    }

    /// <summary>
    /// Runs before each voice Update. For muted owners it raises the mute timer to at least 0.1 and
    /// never shortens a longer value.
    /// </summary>
    private static void Apply(PlayerAvatar ___playerAvatar, ref float ___overrideVolumeMuteTimer) {
        Refresh();
        if (muted.Count > 0 && ___playerAvatar && ___playerAvatar.photonView
            && ___playerAvatar.photonView.Owner is { } owner && muted.Contains(owner))
            ___overrideVolumeMuteTimer = Math.Max(___overrideVolumeMuteTimer, 0.1f);
    }
}
