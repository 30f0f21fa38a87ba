/*
 * Makes enemy health readable on every peer: the host reads it straight from the component, while
 * a remote peer sends the host a Photon event and caches its reply. Requests carry a protocol
 * string, a nonzero request ID and the level's view ID; replies add a flat array of (view ID,
 * current, max) triples. Both sides throttle: requests every 1.5 s, replies per sender and
 * snapshot rebuilds every 0.5 s, and cached values expire 2 s after receipt. TrackLevel clears all
 * state whenever the room, the host or the generated level changes, and Dispose detaches the event
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

// Remote peers request one bulk, unreliable health snapshot from the host, keyed by enemy view ID.
internal sealed class EnemyHealthSync : IDisposable
{
    private const byte EventCode = 173;
    private const string Protocol = "modmaker.roomtools.enemyHealth.1";
    private const float UpdateInterval = 0.5f;
    private const int MaximumEnemies = 256;

    private static readonly FieldInfo Spawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
    private static readonly FieldInfo CurrentHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

    private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
    private readonly Dictionary<int, (int Health, int Max)> health = [];
    private readonly Dictionary<int, float> nextReply = [];
    private Room? room;
    private LevelGenerator? level;
    private int host;
    /// <summary>
    /// Request IDs count up from a random start, wrapping on overflow in C#'s default unchecked
    /// arithmetic.
    /// </summary>
    private int sequence = Guid.NewGuid().GetHashCode();
    private int request;
    private float nextQuery;
    private float expires;
    private float nextSnapshot;
    private int[] snapshot = [];

    internal EnemyHealthSync()
    {
        client.EventReceived += Receive;
    }

    internal static bool IsSpawned(EnemyParent? enemy) => enemy && Spawned?.GetValue(enemy) is true;

    // Hosts read health directly. Remote peers briefly keep the last answer from the host.
    internal (int Health, int Max)? Read(EnemyHealth? enemy)
    {
        if (GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()) return ReadLocal(enemy);

        // Only positive view IDs are cached, so an enemy without a view (ID 0) finds nothing and
        // yields null.
        return Time.unscaledTime < expires
               && health.TryGetValue(ViewId(enemy), out (int Health, int Max) cached) ? cached : null;
    }

    internal void Refresh(bool showHealth)
    {
        TrackLevel();
        float now = Time.unscaledTime;
        // No query goes out while health is hidden, outside a room, in the host room, without a
        // level or host, or before nextQuery.
        if (!showHealth || room is null || room == RoomControls.HostRoom || !level || host <= 0
            || now < nextQuery) return;
        request = ++sequence;
        // Zero is skipped because 0 means no request is outstanding and Receive rejects ID 0.
        if (request == 0) request = ++sequence;
        Send(host, request, level!.PhotonView.ViewID);
        nextQuery = now + 1.5f;
    }

    private void Receive(EventData data)
    {
        // Anything that is not a 3- or 4-element message with the protocol string, a nonzero int
        // ID and an int view ID is ignored.
        if (data.Code != EventCode || data.CustomData is not object[] message
            || message.Length is < 3 or > 4 || message[0] is not Protocol
            || message[1] is not int id || id == 0 || message[2] is not int view) return;

        TrackLevel();
        // The level view ID must match the local level, and the sender must be an active remote
        // player in this room.
        if (room is null || !level || level!.PhotonView.ViewID != view
            || room.GetPlayer(data.Sender) is not { IsInactive: false, IsLocal: false }) return;

        float now = Time.unscaledTime;
        if (room == RoomControls.HostRoom)
        {
            // The host answers only 3-element requests, at most once per UpdateInterval for each
            // sender.
            if (message.Length != 3 || nextReply.GetValueOrDefault(data.Sender) > now) return;
            nextReply[data.Sender] = now + UpdateInterval;
            // One snapshot is shared by all senders and rebuilt at most every UpdateInterval.
            if (now >= nextSnapshot)
            {
                snapshot = ReadSnapshot();
                nextSnapshot = now + UpdateInterval;
            }

            Send(data.Sender, id, view, snapshot);
        }
        else if (data.Sender == host && id == request && message.Length == 4
                 && message[3] is int[] snapshot && snapshot.Length % 3 == 0
                 && snapshot.Length <= MaximumEnemies * 3)
        {
            // A reply counts only from the current host for the outstanding request, in whole
            // triples and within MaximumEnemies; it replaces the whole cache, and bad triples are
            // dropped, e.g. (41, 120, 100) because current exceeds max.
            health.Clear();
            for (int index = 0; index < snapshot.Length; index += 3)
            {
                int viewId = snapshot[index];
                int current = snapshot[index + 1];
                int max = snapshot[index + 2];
                if (viewId > 0 && max > 0 && current >= 0 && current <= max) health[viewId] = (current, max);
            }

            // Clearing the request makes any duplicate reply fail the ID check.
            request = 0;
            expires = now + 2;
            nextQuery = now + UpdateInterval;
        }
    }

    private void TrackLevel()
    {
        Room? current = RoomControls.CurrentRoom;
        int currentHost = current?.MasterClientId ?? 0;
        LevelGenerator? currentLevel = LevelGenerator.Instance;
        // A level counts only once it is generated and has a view with a positive ID.
        if (!currentLevel || !currentLevel!.Generated || !currentLevel.PhotonView
            || currentLevel.PhotonView.ViewID <= 0)
        {
            currentLevel = null;
        }

        // State survives only while room, host and level are all unchanged.
        if (room == current && host == currentHost && ReferenceEquals(level, currentLevel)) return;
        room = current;
        host = currentHost;
        level = currentLevel;
        request = 0;
        nextQuery = expires = nextSnapshot = 0;
        health.Clear();
        nextReply.Clear();
    }

    private static int[] ReadSnapshot()
    {
        if (!EnemyDirector.instance) return [];
        List<int> values = [];
        foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
        {
            if (!IsSpawned(enemy) || enemy.GetComponentInChildren<Enemy>() is not { } characterEnemy
                || !characterEnemy || !characterEnemy.TryGetComponent<EnemyHealth>(out EnemyHealth health)
                || ReadLocal(health) is not { } value) continue;
            int viewId = ViewId(health);
            if (viewId <= 0) continue;
            values.Add(viewId);
            values.Add(value.Health);
            values.Add(value.Max);
            // The cap of 256 enemies (768 ints) matches the limit the receiver accepts.
            if (values.Count == MaximumEnemies * 3) break;
        }

        return values.ToArray();
    }

    private static (int Health, int Max)? ReadLocal(EnemyHealth? enemy)
    {
        // Current health is clamped into 0..max, so −5 with max 100 reads as (0, 100).
        return enemy && enemy!.health > 0 && CurrentHealth?.GetValue(enemy) is int health
            ? (Mathf.Clamp(health, 0, enemy.health), enemy.health) : null;
    }

    private static int ViewId(EnemyHealth? enemy) =>
        enemy && enemy!.TryGetComponent<PhotonView>(out PhotonView view) ? view.ViewID : 0;

    private static void Send(int actor, int id, int view, int[]? values = null)
    {
        const byte code = EventCode;
        object[] message = values == null
            ? [Protocol, id, view]
            : [Protocol, id, view, values];
        // Sent unreliably to one actor; a lost message is covered by the next query after
        // nextQuery.
        PhotonNetwork.RaiseEvent(code, message, new RaiseEventOptions { TargetActors = [actor] },
            SendOptions.SendUnreliable);
    }

    public void Dispose() => client.EventReceived -= Receive;
}
