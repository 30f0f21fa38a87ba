/*
 * Lets a client see enemy health when the host also runs this code: the host answers requests with
 * a shared snapshot of enemy health. A client sends a small request to the master client. The host
 * replies to that sender with a flat list of (view id, current, maximum) triples. The client
 * caches the reply briefly and serves reads from it. The master client or a singleplayer game
 * reads the values directly instead. Room, host and level are tracked together, and any change to
 * them discards pending requests, timers and cached values. Dispose must be called to detach the
 * event handler.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game
{
    internal sealed class EnemyHealthSync : IDisposable
    {
        /// <summary>
        /// Subscribes at construction, so Dispose must run before the object is dropped, or the
        /// networking client keeps calling Receive on it.
        /// </summary>
        internal EnemyHealthSync()
            => client.EventReceived += Receive;

        /// <summary>
        /// Reads the private Spawned flag by reflection; false when the field was not found or the
        /// enemy object is destroyed.
        /// </summary>
        internal static bool IsSpawned(EnemyParent enemy)
            => enemy && Spawned?.GetValue(enemy) is true;

        /// <summary>
        /// Returns null once the cached reply is older than its two-second lifetime, or when the
        /// enemy's view id had no valid entry.
        /// </summary>
        internal (int, int)? Read(EnemyHealth enemy)
        {
            if (GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer())
                return ReadLocal(enemy);
            return Time.unscaledTime < expires && health.TryGetValue(ViewId(enemy), out var value)
                ? value : null;
        }

        /// <summary>
        /// Sends no request when this player is the host, there is no host or level, or the retry
        /// timer has not run out.
        /// </summary>
        internal void Refresh(bool showHealth)
        {
            TrackLevel();
            var now = Time.unscaledTime;
            if (!showHealth || room == null || room == RoomControls.HostRoom
                || !level || host <= 0 || now < nextQuery) return;
            // Zero marks "no request pending" and is rejected by Receive, so wrapping skips it: a
            // sequence of -1 increments to 0 and then to 1.
            request = ++sequence == 0 ? ++sequence : sequence;
            Send(host, request, level.PhotonView.ViewID);
            // Retries after 1.5 seconds if no reply arrives; a valid reply moves the next query to
            // 0.5 seconds instead.
            nextQuery = now + 1.5f;
        }

        /// <summary>
        /// The same event carries both kinds of message: three elements for a request, four for a
        /// reply. Anything with another shape, protocol tag or id 0 is ignored.
        /// </summary>
        private void Receive(EventData data)
        {
            if (data.Code != EventCode || data.CustomData is not object[] payload
                || payload.Length is not (3 or 4)
                || payload[0] is not string protocol || protocol != Protocol
                || payload[1] is not int id || id == 0
                || payload[2] is not int viewId) return;
            TrackLevel();
            // Drops messages tagged with another level's view id, or sent by an unknown, inactive
            // or local player.
            if (room == null || !level || level.PhotonView.ViewID != viewId
                || room.GetPlayer(data.Sender) is not { IsInactive: false, IsLocal: false })
                return;
            var now = Time.unscaledTime;
            if (room == RoomControls.HostRoom)
            {
                // The host answers only requests, and at most one per sender every 0.5 seconds.
                if (payload.Length != 3 || nextReply.GetValueOrDefault(data.Sender) > now)
                    return;
                nextReply[data.Sender] = now + UpdateInterval;
                // One snapshot is shared by all requesters and rebuilt at most every 0.5 seconds.
                if (now >= nextSnapshot)
                {
                    snapshot = ReadSnapshot();
                    nextSnapshot = now + UpdateInterval;
                }
                Send(data.Sender, id, viewId, snapshot);
                return;
            }
            // Accepts only a reply from the current host that matches the outstanding request id,
            // holding whole triples for at most 256 enemies (768 ints).
            if (data.Sender != host || id != request || payload.Length != 4
                || payload[3] is not int[] values || values.Length % 3 != 0
                || values.Length > MaximumEnemies * 3)
                return;
            // Each reply replaces the cache. A triple [1001, 40, 100] stores 1001 → (40, 100),
            // while [1002, 120, 100] fails the range check and is skipped.
            health.Clear();
            for (var offset = 0; offset < values.Length; offset += 3)
            {
                var value = values[offset + 1];
                var total = values[offset + 2];
                if (values[offset] > 0 && total > 0 && value >= 0 && value <= total)
                    health[values[offset]] = (value, total);
            }
            // Clearing the request makes a duplicate or late copy of this reply fail the id check.
            request = 0; expires = now + 2f; nextQuery = now + UpdateInterval;
        }

        private void TrackLevel()
        {
            // A level counts only once it is generated and has a positive view id, so replies
            // cannot match a level that is still loading.
            var room = RoomControls.CurrentRoom;
            var host = room?.MasterClientId ?? 0;
            var level = LevelGenerator.Instance;
            if (!level || !level.Generated || !level.PhotonView || level.PhotonView.ViewID <= 0)
                level = null;
            if (this.room == room && this.host == host && this.level == level) return;
            this.room = room; this.host = host; this.level = level;
            request = 0; nextQuery = expires = nextSnapshot = 0f;
            health.Clear(); nextReply.Clear();
        }

        /// <summary>
        /// Builds the flat triple list, skipping enemies that are not spawned, lack health or a
        /// view, and stopping at 256 enemies.
        /// </summary>
        private static int[] ReadSnapshot()
        {
            if (!EnemyDirector.instance) return Array.Empty<int>();
            var values = new List<int>();
            foreach (var parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (!IsSpawned(parent) || parent.GetComponentInChildren<Enemy>() is not { } enemy
                    || !enemy || !enemy.TryGetComponent(out EnemyHealth health)
                    || ReadLocal(health) is not { } state)
                    continue;
                var viewId = ViewId(health);
                if (viewId <= 0) continue;
                values.Add(viewId); values.Add(state.Item1); values.Add(state.Item2);
                if (values.Count == MaximumEnemies * 3) break;
            }
            return [.. values];
        }

        /// <summary>
        /// Null for a destroyed enemy, a non-positive maximum or an unreadable current value. The
        /// current value is clamped: -5 of 100 gives (0, 100).
        /// </summary>
        private static (int, int)? ReadLocal(EnemyHealth enemy) => !enemy || enemy.health <= 0
            || CurrentHealth?.GetValue(enemy) is not int current
                ? null : (Mathf.Clamp(current, 0, enemy.health), enemy.health);

        private static int ViewId(EnemyHealth enemy) => enemy && enemy.TryGetComponent(out PhotonView view)
            ? view.ViewID : 0;

        /// <summary>
        /// A call without values builds the three-element request. Both kinds go unreliably to a
        /// single actor, which is why the client retries.
        /// </summary>
        private static void Send(int actor, int id, int view, int[] values = null)
            => PhotonNetwork.RaiseEvent(EventCode, values == null ? new object[] { Protocol, id, view }
                    : new object[] { Protocol, id, view, values },
                new RaiseEventOptions { TargetActors = [actor] }, SendOptions.SendUnreliable);

        public void Dispose()
            => client.EventReceived -= Receive;

        private const byte EventCode = 0xAD;
        private const string Protocol = "alnoren.roomtools.enemyHealth.1";
        private const float UpdateInterval = 0.5f;
        private const int MaximumEnemies = 256;
        private static readonly FieldInfo Spawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo CurrentHealth = AccessTools.Field(typeof(EnemyHealth),
            "healthCurrent");
        private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
        private readonly Dictionary<int, (int, int)> health = [];
        private readonly Dictionary<int, float> nextReply = [];
        private Room room; private LevelGenerator level; private int host, request;
        /// <summary>
        /// A random starting point makes the request ids of separate sessions unlikely to line up.
        /// </summary>
        private int sequence = Guid.NewGuid().GetHashCode();
        private float nextQuery, expires, nextSnapshot;
        private int[] snapshot = [];
    }
}
