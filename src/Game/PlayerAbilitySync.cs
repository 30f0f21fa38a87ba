/*
 * Exchanges ability state over a Photon custom event between a host and guests that run the same
 * protocol tag. Guests send a report of their own three config values to the master client every
 * 1.5 s. The host records the sender as a Peer with an expiry and replies with that peer's
 * assignment encoded as bytes. The guest keeps the reply for ValidFor seconds. All state belongs
 * to the current room and master client, and TrackRoom wipes it when either changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Features.Players;
using UnityEngine;

namespace RoomTools.Game;

// Host-operated assignment of this mod's own local abilities.
internal sealed class PlayerAbilitySync {
    /// <summary>
    /// Messages with another event code or protocol string are ignored in Receive.
    /// </summary>
    const byte EventCode = 177;
    const string Protocol = "alnoren.roomtools.playerAbilities.2";
    /// <summary>
    /// With reports every 1.5 s and replies spaced at least 0.5 s apart, several reports can be
    /// lost before an assignment or peer expires.
    /// </summary>
    const float ValidFor = 6f;

    readonly ConfigEntry<bool> stamina;
    readonly ConfigEntry<bool> invincible;
    readonly ConfigEntry<bool> noStagger;
    LoadBalancingClient client;
    Room room;
    int host;
    float nextPoll;
    float expires;
    (bool? stamina, bool? invincible) assigned;
    readonly Dictionary<int, Peer> peers = [];

    internal PlayerAbilitySync(ConfigEntry<bool> stamina, ConfigEntry<bool> invincible, ConfigEntry<bool> noStagger) {
        this.stamina = stamina;
        this.invincible = invincible;
        this.noStagger = noStagger;
    }

    /// <summary>
    /// True only on a guest still in the same room under the same master, before the last reply
    /// expires.
    /// </summary>
    bool HasAssignment => room != null && room == RoomControls.CurrentRoom && room != RoomControls.HostRoom &&
        host == room.MasterClientId && Time.unscaledTime < expires;

    internal bool? Stamina => HasAssignment ? assigned.stamina : null;
    internal bool? Invincible => HasAssignment ? assigned.invincible : null;

    internal void Install() {
        client = PhotonNetwork.NetworkingClient;
        client.EventReceived += Receive;
    }
    internal void Dispose() {
        if (client != null) client.EventReceived -= Receive;
        peers.Clear();
        room = null;
        client = null;
    }

    // A guest reports its own settings to the host at a fixed cadence.
    internal void Refresh(float now) {
        // TrackRoom runs first, so a room or host change clears state before anything is sent.
        TrackRoom();
        if (room == null || client == null || now < nextPoll) return;
        nextPoll = now + 1.5f;
        // Hosts send no reports, and neither does a client when there is no master.
        if (room != RoomControls.HostRoom && host > 0)
            Send(host, [Protocol, stamina.Value, invincible.Value, noStagger.Value]);
    }

    internal (bool unlimitedStamina, bool invincible)? Read(PlayerSummary selected) {
        var peer = FindPeer(selected);
        if (peer == null) return null;
        // The host's assignment wins; the guest's own reported setting fills any unassigned half.
        return (peer.Stamina ?? peer.LocalStamina, peer.Invincible ?? peer.LocalInvincible);
    }

    // The guest's own reported no-stagger setting, honoured while its report is fresh.
    internal bool NoStaggerFor(PlayerAvatar avatar) {
        // Peers are filled only in Receive's host branch, so on a guest this returns false.
        if (avatar == null || avatar.photonView == null || avatar.photonView.Owner == null ||
            room == null || room != RoomControls.CurrentRoom || host != room.MasterClientId) return false;
        return peers.TryGetValue(avatar.photonView.Owner.ActorNumber, out var peer) &&
            Time.unscaledTime < peer.Expires && peer.LocalNoStagger;
    }

    // A fresh report proves the peer runs this mod.
    internal bool HasPeer(int actor)
        => actor > 0 && peers.TryGetValue(actor, out var peer) && Time.unscaledTime < peer.Expires && peer.Player is { IsInactive: false };

    /// <summary>
    /// The other half keeps its stored value, and local state changes only if RaiseEvent reports
    /// success.
    /// </summary>
    internal bool Set(PlayerSummary selected, bool isStamina, bool enabled) {
        var peer = FindPeer(selected);
        if (peer == null) return false;
        var stamina = isStamina ? enabled : peer.Stamina;
        var invincible = isStamina ? peer.Invincible : enabled;
        if (!SendAssignment(selected.ActorNumber, stamina, invincible)) return false;
        peer.Stamina = stamina;
        peer.Invincible = invincible;
        return true;
    }

    /// <summary>
    /// A null AccountId on the row skips the account comparison.
    /// </summary>
    Peer FindPeer(PlayerSummary selected) {
        var hosted = RoomControls.HostRoom;
        // Same live host room, membership, account and unexpired liveness authenticate the peer.
        return hosted != null && hosted == room && hosted.MasterClientId == host &&
            peers.TryGetValue(selected.ActorNumber, out var peer) && Time.unscaledTime < peer.Expires &&
            peer.Player is { IsInactive: false } && hosted.GetPlayer(selected.ActorNumber) == peer.Player &&
            (selected.AccountId == null || selected.AccountId == PlayerBans.Account(peer.Player)) ? peer : null;
    }

    void Receive(EventData data) {
        if (data.Code != EventCode || data.CustomData is not object[] message || message.Length != 4 ||
            message[0] is not string protocol || protocol != Protocol) return;
        TrackRoom();
        var player = room?.GetPlayer(data.Sender);
        // Senders outside the room, inactive senders and this client itself are ignored.
        if (player == null || player.IsLocal || player.IsInactive) return;
        // Local real time: the sender's timestamp is not a network-safe clock.
        var now = Time.unscaledTime;
        if (room == RoomControls.HostRoom) {
            if (message[1] is not bool localStamina || message[2] is not bool localInvincible || message[3] is not bool localNoStagger) return;
            // A new Peer replaces the old one when the actor number now maps to a different Player
            // object. A repeat report inside 0.5 s is dropped without refreshing the expiry.
            if (!peers.TryGetValue(data.Sender, out var peer) || peer.Player != player) peers[data.Sender] = peer = new Peer(player);
            else if (now < peer.NextReply) return;
            peer.LocalStamina = localStamina;
            peer.LocalInvincible = localInvincible;
            peer.LocalNoStagger = localNoStagger;
            peer.NextReply = now + .5f;
            peer.Expires = now + ValidFor;
            // Replies on every accepted report, even when nothing is assigned, which then encodes
            // as 0.
            SendAssignment(data.Sender, peer.Stamina, peer.Invincible);
        } else if (data.Sender == host && message[1] is byte computedStamina && computedStamina <= 2 &&
            message[2] is byte computedInvincible && computedInvincible <= 2 &&
            message[3] is byte verificationStatus && verificationStatus <= 2) {
            assigned = (Decode(computedStamina), Decode(computedInvincible));
            expires = now + ValidFor;
        }
    }

    void TrackRoom() {
        var current = RoomControls.CurrentRoom;
        var currentHost = current?.MasterClientId ?? 0;
        if (current == room && currentHost == host) return;
        room = current;
        host = currentHost;
        peers.Clear();
        expires = 0;
        nextPoll = 0;
    }

    static bool SendAssignment(int actor, bool? stamina, bool? invincible)
        => Send(actor, [Protocol, Encode(stamina), Encode(invincible), (byte)0]);
    /// <summary>
    /// null→0, false→1, true→2, and Decode reverses it, so 1 gives false and 0 gives null.
    /// </summary>
    static byte Encode(bool? value) => value == null ? (byte)0 : value.Value ? (byte)2 : (byte)1;
    static bool? Decode(byte value) => value == 0 ? null : value == 2;
    /// <summary>
    /// Reliable and targeted at one actor, returning RaiseEvent's result.
    /// </summary>
    static bool Send(int actor, object[] message) => PhotonNetwork.RaiseEvent(EventCode, message,
        new RaiseEventOptions { TargetActors = [actor] }, SendOptions.SendReliable);

    /// <summary>
    /// The Local fields are the guest's reported config, and Stamina and Invincible are the host's
    /// assignment for it.
    /// </summary>
    sealed class Peer(Player player) {
        internal readonly Player Player = player;
        internal bool LocalStamina;
        internal bool LocalInvincible;
        internal bool LocalNoStagger;
        internal bool? Stamina;
        internal bool? Invincible;
        internal float Expires;
        internal float NextReply; // cadence bound against repeated traffic
    }
}
