/*
 * Keeps room-only and permanent player bans for a room this client hosts, and kicks banned
 * players. Permanent bans are loaded from a config entry when the object is built and rewritten on
 * each permanent change; if the save fails, the change in memory is undone. Room-only bans live in
 * an AppDomain slot paired with the current Room, and RefreshRoom swaps them in when the room
 * changes. Harmony postfixes on NetworkManager's join and leave callbacks reach the object through
 * the static Instance. Refresh re-sweeps the room and sends a new kick to a banned player once two
 * seconds have passed. Revision rises on each change so readers can tell the lists have changed.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using RoomTools.Features.Players;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using PlayerSummary = RoomTools.Features.Players.PlayerSummary;

namespace RoomTools.Game;

internal sealed class PlayerBans
{
    private const string SessionKey = "alnoren.roomtools.bans.session";
    /// <summary>
    /// Maps account id to the display name stored with the ban; the ordinal comparer matches ids
    /// exactly, including case.
    /// </summary>
    private readonly Dictionary<string, string> permanent = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the earliest Time.unscaledTime at which Refresh may send that player another kick; it
    /// is cleared on a room change and when the player leaves.
    /// </summary>
    private readonly Dictionary<Player, float> nextKick = [];
    /// <summary>
    /// Not readonly because RefreshRoom replaces it with the dictionary stored for the current
    /// room.
    /// </summary>
    private Dictionary<string, string> session = new(StringComparer.Ordinal);
    /// <summary>
    /// Both remote dictionaries are replaced wholesale by AdoptRemoteBans and are only read once
    /// hasRemote is set.
    /// </summary>
    private readonly Dictionary<string, string> remoteSession = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> remotePermanent = new(StringComparer.Ordinal);
    private readonly ConfigEntry<string> savedBans;
    private readonly ManualLogSource logger;
    private readonly RoomActivity activity;
    private Room room;
    private bool hasRemote;

    internal static PlayerBans Instance { get; set; }
    internal int Revision { get; private set; }

    internal PlayerBans(ConfigFile config, ManualLogSource logger, RoomActivity activity)
    {
        this.logger = logger;
        this.activity = activity;
        // Each stored entry is base64(account) and base64(name) joined by ':', and entries are
        // joined by ';'. Base64 never contains either separator, so splitting is unambiguous.
        savedBans = config.Bind("Moderation", "PermanentBans", string.Empty, "Local permanent player bans.");
        foreach (string entry in savedBans.Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(':');
            // Malformed entries are skipped without a warning; only a bad base64 field is logged.
            if (parts.Length != 2)
                continue;
            try
            {
                // Convert.FromBase64String throws FormatException on invalid input, so only that
                // entry is dropped and loading continues. Blank accounts are ignored, and a
                // repeated account keeps the last name read.
                string account = Decode(parts[0]);
                if (!string.IsNullOrWhiteSpace(account))
                    permanent[account] = Decode(parts[1]);
            }
            catch (FormatException)
            { logger.LogWarning("Could not read a permanent ban entry."); }
        }
        // Binds the room-only set to whatever room is current when the object is built.
        RefreshRoom();
    }

    internal static void Install(Harmony harmony)
    {
        // Postfixes run after the game's handlers; the __0 parameters of PlayerEntered and
        // PlayerLeft bind to the first argument by position.
        harmony.Patch(AccessTools.Method(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom)),
            postfix: new HarmonyMethod(typeof(PlayerBans), nameof(PlayerEntered)));
        harmony.Patch(AccessTools.Method(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom)),
            postfix: new HarmonyMethod(typeof(PlayerBans), nameof(PlayerLeft)));
    }

    /// <summary>
    /// Returns null when there is no GameManager or the game is in localTest, so no ban can match
    /// there. Otherwise it prefers the Photon UserId and falls back to the Steam ID of the avatar
    /// whose PhotonView owner has the same actor number. A blank result becomes null.
    /// </summary>
    internal static string Account(Player player)
    {
        if (!GameManager.instance || GameManager.instance.localTest)
            return null;
        if (!string.IsNullOrWhiteSpace(player.UserId))
            return player.UserId;
        PlayerAvatar avatar = SemiFunc.PlayerGetAll()
            .FirstOrDefault(candidate => candidate
                && candidate.photonView
                && candidate.photonView.Owner?.ActorNumber == player.ActorNumber);
        string account = avatar ? SemiFunc.PlayerGetSteamID(avatar) : null;
        return string.IsNullOrWhiteSpace(account) ? null : account;
    }

    internal bool IsBanned(Player player)
    {
        RefreshRoom();
        // Bans apply only while the current room is the host room, and never to the local player.
        if (room is null || room != RoomControls.HostRoom || player.IsLocal)
            return false;
        string account = Account(player);
        // A player whose account cannot be resolved is never treated as banned.
        return account is not null && (session.ContainsKey(account) || permanent.ContainsKey(account));
    }

    internal IEnumerable<(string Account, string Name, bool Permanent)> ReadBans()
    {
        RefreshRoom();
        // While admin requests are possible and a remote list has arrived, the remote copy is
        // shown instead of the local one. Room-only entries come first, and an account banned in
        // both scopes appears twice, once per scope.
        return RoomAdmins.CanAdminRequest && hasRemote
            ? remoteSession.Select(entry => (entry.Key, entry.Value, false))
                .Concat(remotePermanent.Select(entry => (entry.Key, entry.Value, true)))
            : session.Select(entry => (entry.Key, entry.Value, false))
                .Concat(permanent.Select(entry => (entry.Key, entry.Value, true)));
    }

    internal void AdoptRemoteBans(string[] accounts, string[] names, bool[] permanent)
    {
        // Arrays of different lengths discard the whole update and keep the previous remote lists.
        // Empty accounts are skipped, null names become empty, and within one scope a repeated
        // account keeps the last name.
        if (accounts.Length != names.Length || accounts.Length != permanent.Length)
            return;
        remoteSession.Clear();
        remotePermanent.Clear();
        for (int index = 0; index < accounts.Length; index++)
        {
            if (string.IsNullOrEmpty(accounts[index]))
                continue;
            (permanent[index] ? remotePermanent : remoteSession)[accounts[index]] = names[index] ?? string.Empty;
        }
        hasRemote = true;
        Revision++;
    }

    internal bool CanBan(PlayerSummary selected)
        => ResolveTarget(selected) is not null;

    /// <summary>
    /// Unbanning is allowed while hosting, for permanent bans while in no room at all, or while a
    /// remote list is in use.
    /// </summary>
    internal bool CanUnban(bool isPermanent)
        => RoomControls.HostRoom is not null
            || isPermanent && RoomControls.CurrentRoom is null
            || RoomAdmins.CanAdminRequest && hasRemote;

    internal string Ban(PlayerSummary selected, bool isPermanent)
    {
        RefreshRoom();
        // ResolveTarget confirms that the live player at the selected actor number still has the
        // selected account.
        if (ResolveTarget(selected) is not { } player || Account(player) is not { } account)
            return "playerActionUnavailable";
        Dictionary<string, string> set = isPermanent ? permanent : session;
        // An account already in the set keeps its stored name and logs no new activity, but a kick
        // is still requested below.
        if (!set.ContainsKey(account))
        {
            set.Add(account, player.NickName ?? string.Empty);
            // Permanent bans are written to config immediately; if that fails, the entry is
            // removed again so memory and config agree.
            if (isPermanent && !SavePermanent())
            {
                set.Remove(account);
                activity.Add("activityBanPermanent", player.NickName, account, "activityFailed");
                return "banSaveFailed";
            }
            Revision++;
            activity.Add(isPermanent ? "activityBanPermanent" : "activityBanRoom", player.NickName, account, "activitySuccess");
        }
        return RequestKick(player) ? "banApplied" : "banWaitingForKick";
    }

    internal string Unban(string account, bool isPermanent)
    {
        RefreshRoom();
        Dictionary<string, string> set = isPermanent ? permanent : session;
        if (!CanUnban(isPermanent) || !set.TryGetValue(account, out string name))
            return "playerActionUnavailable";
        set.Remove(account);
        string action = isPermanent ? "activityUnbanPermanent" : "activityUnbanRoom";
        // The removal is saved first and restored if saving fails, so a failed unban leaves the
        // ban fully in place.
        if (isPermanent && !SavePermanent())
        {
            set.Add(account, name);
            activity.Add(action, name, account, "activityFailed");
            return "banSaveFailed";
        }
        Revision++;
        // After removal, any remaining entry must be in the other scope. For example, unbanning
        // the room-only ban of an account that is also permanently banned returns
        // banOtherScopeRemains.
        bool otherScope = permanent.ContainsKey(account) || session.ContainsKey(account);
        activity.Add(action, name, account, otherScope ? "banOtherScopeRemains" : "activitySuccess");
        return otherScope ? "banOtherScopeRemains" : "banRemoved";
    }

    // A room snapshot may reuse an actor number, so each sweep re-identifies
    // the occupant through persistent accountId/Steam ID before kicking.
    internal void Refresh()
    {
        RefreshRoom();
        // Kicks are sent only while this client hosts the current room.
        if (room is null || room != RoomControls.HostRoom)
            return;
        foreach (Player player in room.Players.Values)
        {
            if (player.IsInactive || !IsBanned(player))
                continue;
            // A kick goes out if none was sent yet or its retry time has passed. A kick sent at
            // 10.0 s blocks resends until 12.0 s.
            if (!nextKick.TryGetValue(player, out float retryAt) || Time.unscaledTime >= retryAt)
                RequestKick(player);
        }
    }

    /// <summary>
    /// Returns at once while the room is unchanged. On a change, it reuses the stored room-only set
    /// only if the slot's Room equals the new current room, and otherwise starts empty. It then
    /// writes the set back, clearing the slot when not in a room, and bumps Revision.
    /// </summary>
    private void RefreshRoom()
    {
        Room current = RoomControls.CurrentRoom;
        if (current == room)
            return;
        room = current;
        nextKick.Clear();
        session = AppDomain.CurrentDomain.GetData(SessionKey) is (Room owner, Dictionary<string, string> value) && owner == current
            ? value : new Dictionary<string, string>(StringComparer.Ordinal);
        AppDomain.CurrentDomain.SetData(SessionKey, current is null ? null : (current, session));
        Revision++;
    }

    /// <summary>
    /// Requires PlayerRoster.CanKick and a hosted room. The player's current account must equal the
    /// summary's AccountId, so a reused actor number cannot redirect a ban to someone else.
    /// </summary>
    private static Player ResolveTarget(PlayerSummary selected)
    {
        if (!PlayerRoster.CanKick(selected) || RoomControls.HostRoom?.GetPlayer(selected.ActorNumber) is not { } player)
            return null;
        string actual = Account(player);
        return actual is not null && actual == selected.AccountId ? player : null;
    }

    private bool RequestKick(Player player)
    {
        // Only the first attempt per player is logged; nextKick keeps that record until the room
        // changes or the player leaves.
        bool first = !nextKick.ContainsKey(player);
        // The retry time is set before dispatching, so failed attempts are also spaced two seconds
        // apart.
        nextKick[player] = Time.unscaledTime + 2.0f;
        try
        {
            if (!NetworkManager.instance)
                return false;
            NetworkManager.instance.KickPlayer(player);
            if (first) activity.Add("activityBanKick", player.NickName, Account(player), "activitySent");
            return true;
        }
        catch (Exception error)
        {
            logger.LogWarning($"Could not dispatch a ban kick: {error}");
            if (first) activity.Add("activityBanKick", player.NickName, Account(player), "activityFailed");
            return false;
        }
    }

    /// <summary>
    /// Rewrites the whole permanent set. If assigning the config value throws, it puts the previous
    /// text back; a failure while restoring is only logged.
    /// </summary>
    private bool SavePermanent()
    {
        string previous = savedBans.Value;
        try
        {
            savedBans.Value = string.Join(";", permanent.Select(entry => $"{Encode(entry.Key)}:{Encode(entry.Value)}"));
            return true;
        }
        catch (Exception error)
        {
            try { savedBans.Value = previous; }
            catch (Exception restoreError) { logger.LogWarning($"Could not restore the permanent ban configuration: {restoreError}"); }
            logger.LogWarning($"Could not save permanent bans: {error}");
            return false;
        }
    }

    private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    private static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

    /// <summary>
    /// Does nothing until Instance is set or while this client is not hosting. Otherwise it logs
    /// the join and immediately kicks a banned joiner.
    /// </summary>
    private static void PlayerEntered(Player __0)
    {
        if (Instance is not { } controller || RoomControls.HostRoom is null)
            return;
        controller.activity.Add("activityJoin", __0.NickName, Account(__0));
        if (controller.IsBanned(__0)) controller.RequestKick(__0);
    }

    private static void PlayerLeft(Player __0)
    {
        // Only players who leave for good lose their mute; inactive ones keep it. This runs before
        // the Instance check, so mutes are cleared even without a ban controller.
        if (!__0.IsInactive)
            PlayerMute.Forget(__0);
        if (Instance is not { } controller)
            return;
        // Removing the retry entry means a player who rejoins gets a fresh first kick, which is
        // logged again.
        controller.nextKick.Remove(__0);
        if (RoomControls.HostRoom is not null)
            controller.activity.Add("activityLeave", __0.NickName, Account(__0));
    }
}
