/*
 * Tracks how far each player in the current room has got in loading the active level, for display,
 * logging and host kicks. Refresh is called repeatedly with a time value. It first resolves
 * expired kicks, then clears everything when the room or active generator changes, and logs
 * players who left before being ready. It then rebuilds Roster by placing each active player in a
 * Stage, using ready lists read from the game through reflection. On the host, ReadHostProgress
 * flattens the roster into integer triples; on a client, Refresh can replace its own estimates
 * with such triples from the host.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoomTools.Game;

internal sealed class LoadingStatus
{
    internal const int DelayedAfterSeconds = 20;
    /// <summary>
    /// Seconds a kick waits for the player to leave before it is logged as unconfirmed.
    /// </summary>
    private const float KickTimeout = 5f;
    private Photon.Realtime.Room observedRoom;
    private LevelGenerator generator;
    private bool rosterIsHost;
    /// <summary>
    /// Optional log sink; when it is null, nothing is recorded.
    /// </summary>
    internal RoomActivity Activity { private get; set; }

    /// <summary>
    /// Started is when the player was first seen, StageStarted when the current stage began, and
    /// Seconds the whole seconds spent in the current stage.
    /// </summary>
    internal sealed class Entry
    {
        internal Photon.Realtime.Player Player { get; }
        internal float Started { get; }
        internal float StageStarted;
        internal Stage Phase;
        /// <summary>
        /// Indexes StageKeys by the enum's numeric value, so both must keep the same order.
        /// </summary>
        internal string StageKey => StageKeys[(int)Phase];
        /// <summary>
        /// LocalReady counts as ready even though the local spawn impulse has not happened yet.
        /// </summary>
        internal bool Ready => Phase is Stage.Ready or Stage.LocalReady;
        internal string KickStatus = "";
        internal int Seconds;
        internal bool ReportedDelay;
        internal Entry(Photon.Realtime.Player player, float started) { Player = player; Started = StageStarted = started; }
    }

    internal List<Entry> Roster { get; } = new();
    internal int ReadyCount { get; private set; }
    internal bool HasHostProgress { get; private set; }
    /// <summary>
    /// On a client the roster shows whenever it is non-empty. On the host it shows only while at
    /// least one player is not ready.
    /// </summary>
    internal bool CanShow => Roster.Count > 0 && generator && generator == ActiveGenerator() &&
        observedRoom == RoomControls.CurrentRoom && (RoomControls.HostRoom == null || Roster.Count > ReadyCount);

    internal static LevelGenerator ActiveGenerator()
    {
        LevelGenerator level = LevelGenerator.Instance;
        // A generator counts only outside the menu level while the game director is in Load or
        // Start.
        bool active = level && RunManager.instance && !SemiFunc.MenuLevel() && GameDirector.instance &&
            GameDirector.instance.currentState is GameDirector.gameState.Load or GameDirector.gameState.Start;
        return active ? level : null;
    }

    internal void Refresh(float now, IReadOnlyDictionary<int, (Stage State, int Seconds)> hostProgress = null)
    {
        Photon.Realtime.Room room = RoomControls.CurrentRoom;
        bool hostingRoom = RoomControls.HostRoom != null;
        RefreshKicks(now);
        LevelGenerator active = ActiveGenerator();
        // A new room, including leaving to none, discards every entry so stale players cannot
        // carry over.
        if (room != observedRoom) { ResetLoading(); observedRoom = room; }
        // The departure pass still uses the previous generator, so leavers are logged before a
        // generator change resets the state.
        if (room != null && generator)
            foreach (var item in players)
            {
                Entry entry = item.Value;
                if (room.GetPlayer(item.Key) != entry.Player)
                {
                    // Leaving after a confirmed load kick is already logged as a kick, so it is
                    // not logged again as an interruption.
                    if (hostingRoom && !entry.Ready && entry.KickStatus != "loadKickLeft")
                        Activity?.Add("activityLoadInterrupted", entry.Player.NickName, PlayerBans.Account(entry.Player),
                            "", entry.StageKey, Mathf.FloorToInt(now - entry.Started));
                    departed.Add(item.Key);
                }
            }
        // Removal is deferred because the dictionary cannot be changed while it is being
        // enumerated.
        foreach (int actor in departed) players.Remove(actor);
        departed.Clear();
        if (generator != active) { ResetLoading(); generator = active; }
        Roster.Clear();
        ReadyCount = 0;
        HasHostProgress = false;
        if (room == null || !generator) return;
        rosterIsHost = hostingRoom;
        NetworkManager network = NetworkManager.instance;
        // The avatar and spawned lists are read only when hosting, so on a client no player
        // reaches Avatar, and only the intro check can give Ready.
        List<Photon.Realtime.Player> avatars = hostingRoom && network ? AvatarsReady?.GetValue(network) as List<Photon.Realtime.Player> : null;
        List<Photon.Realtime.Player> modules = Modules?.GetValue(generator) as List<Photon.Realtime.Player>;
        List<Photon.Realtime.Player> enemies = Enemies?.GetValue(generator) as List<Photon.Realtime.Player>;
        List<Photon.Realtime.Player> spawned = hostingRoom ? Spawn?.GetValue(generator) as List<Photon.Realtime.Player> : null;
        PlayerAvatar localAvatar = hostingRoom ? null : SemiFunc.PlayerAvatarLocal();
        bool lateJoinIntro = GameDirector.instance.currentState == GameDirector.gameState.Start;
        HashSet<int> pendingIntro = null;
        // In the Start state, stages depend only on the intro animation: actors in the set are
        // Ready and everyone else is Intro.
        if (lateJoinIntro)
        {
            pendingIntro = new();
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetAll())
                if (avatar && avatar.photonView && LateJoinIntro.OwnAnimationCompleted(avatar))
                    pendingIntro.Add(avatar.photonView.OwnerActorNr);
        }
        // The local player's intro counts as pending while spawnImpulse reads false.
        bool localIntroPending = localAvatar && SpawnImpulse?.GetValue(localAvatar) is bool impulsed && !impulsed;
        foreach (Photon.Realtime.Player player in room.Players.Values)
        {
            if (player.IsInactive) continue;
            if (!players.TryGetValue(player.ActorNumber, out Entry entry) || entry.Player != player)
                players[player.ActorNumber] = entry = new Entry(player, now);
            // Later lists take precedence: a player in both the modules and enemies lists is shown
            // as Enemies, and one in the spawned list is Ready whatever else holds.
            Stage stage = pendingIntro != null
                ? pendingIntro.Contains(player.ActorNumber) ? Stage.Ready : Stage.Intro
                : spawned?.Contains(player) == true ? Stage.Ready :
                    player.IsLocal && localIntroPending ? Stage.LocalReady :
                    enemies?.Contains(player) == true ? Stage.Enemies :
                    modules?.Contains(player) == true ? Stage.Rooms :
                    avatars?.Contains(player) == true ? Stage.Avatar : Stage.Pending;
            // StageStarted is reset only when the stage changes, so Seconds measures time in the
            // current stage, not in total.
            if (entry.Phase != stage) { entry.Phase = stage; entry.StageStarted = now; }
            entry.Seconds = Mathf.FloorToInt(now - entry.StageStarted);
            Roster.Add(entry);
            if (entry.Ready) ReadyCount++;
            else if (hostingRoom && !entry.ReportedDelay && entry.Seconds >= DelayedAfterSeconds)
            {
                entry.ReportedDelay = true;
                Activity?.Add("activityLoadDelay", player.NickName, PlayerBans.Account(player),
                    "", entry.StageKey, entry.Seconds);
            }
        }
        // The host's data replaces local stages only if it covers every roster entry; otherwise
        // the local estimates are kept as they are.
        if (!hostingRoom && hostProgress != null && Roster.TrueForAll(entry => hostProgress.ContainsKey(entry.Player.ActorNumber)))
        {
            HasHostProgress = true;
            ReadyCount = 0;
            foreach (Entry entry in Roster)
            {
                (Stage State, int Seconds) progress = hostProgress[entry.Player.ActorNumber];
                entry.Phase = progress.State;
                entry.Seconds = progress.Seconds;
                if (entry.Ready) ReadyCount++;
            }
        }
        Roster.Sort(ComparePlayers);
    }

    /// <summary>
    /// Returns empty unless this roster was built while hosting this room and this generator. Two
    /// players give six ints: actor, stage number, seconds, then the same for the second player.
    /// </summary>
    internal int[] ReadHostProgress(LevelGenerator level)
    {
        if (!rosterIsHost || observedRoom != RoomControls.HostRoom || level != generator || Roster.Count == 0)
            return Array.Empty<int>();
        int[] progress = new int[Roster.Count * 3];
        for (int index = 0; index < Roster.Count; index++)
        {
            Entry entry = Roster[index];
            progress[index * 3] = entry.Player.ActorNumber;
            progress[index * 3 + 1] = (int)entry.Phase;
            progress[index * 3 + 2] = entry.Seconds;
        }
        return progress;
    }

    private static int ComparePlayers(Entry first, Entry second)
    {
        // Master client first, then the local player, then the earliest first-seen time, with
        // actor number breaking ties.
        int identity = CompareIdentity(first.Player, second.Player);
        return identity != 0 ? identity : first.Started.CompareTo(second.Started) is 0 ?
            first.Player.ActorNumber.CompareTo(second.Player.ActorNumber) : first.Started.CompareTo(second.Started);
    }

    internal static int CompareIdentity(Photon.Realtime.Player first, Photon.Realtime.Player second)
    {
        // The arguments are reversed so that true sorts before false.
        int host = second.IsMasterClient.CompareTo(first.IsMasterClient);
        return host != 0 ? host : second.IsLocal.CompareTo(first.IsLocal);
    }

    internal bool IsKickPending(Photon.Realtime.Player player) =>
        kicks.Exists(kick => kick.Player == player);

    internal bool TryKick(Photon.Realtime.Room room, Photon.Realtime.Player player, Entry entry, float now)
    {
        RefreshKicks(now);
        // Fails when not hosting this room, when a kick is already pending, when the entry belongs
        // to another player, or when the roster kick is refused.
        if (room != RoomControls.HostRoom || IsKickPending(player) ||
            entry != null && entry.Player != player || !PlayerRoster.TryKick(player)) return false;
        // The stage and seconds at kick time are kept, so the later log shows where the player was
        // stuck.
        kicks.Add((room, player, entry, now, entry?.StageKey ?? "", entry?.Seconds ?? 0));
        return true;
    }

    private void RefreshKicks(float now)
    {
        // Iterates backwards so RemoveAt does not skip elements.
        for (int index = kicks.Count - 1; index >= 0; index--)
        {
            (Photon.Realtime.Room room, Photon.Realtime.Player player, Entry entry, float started, string key, int seconds) = kicks[index];
            bool current = room == RoomControls.CurrentRoom;
            bool left = current && room.GetPlayer(player.ActorNumber) != player;
            // Leaving the room, or the five-second timeout, counts as unconfirmed; only the player
            // actually leaving the room that is still current gives loadKickLeft.
            if (!current || left || now - started >= KickTimeout)
            {
                string status = left ? "loadKickLeft" : "loadKickUnconfirmed";
                if (entry != null) entry.KickStatus = status;
                Activity?.Add(entry != null ? "activityLoadKick" : "activityKick",
                    player.NickName, PlayerBans.Account(player), status, key, seconds);
                kicks.RemoveAt(index);
            }
        }
    }

    private void ResetLoading()
    {
        generator = null;
        players.Clear();
        Roster.Clear();
        ReadyCount = 0;
        HasHostProgress = false;
        rosterIsHost = false;
    }

    internal enum Stage
    {
        /// <summary>
        /// These numeric values are sent in host progress triples and index StageKeys, so their
        /// order matters.
        /// </summary>
        Pending, Avatar, Rooms, Enemies, Ready, LocalReady, Intro
    }

    private static readonly string[] StageKeys =
    {
        "loadPending", "loadAvatar", "loadRooms", "loadEnemies", "loadReady", "loadLocalReady", "midRunAwaitIntro"
    };
    internal static readonly FieldInfo AvatarsReady = AccessTools.Field(typeof(NetworkManager), "instantiatedPlayerAvatarsList");
    internal static readonly FieldInfo Modules = AccessTools.Field(typeof(LevelGenerator), "ModulesReadyPlayerList");
    private static readonly FieldInfo Enemies = AccessTools.Field(typeof(LevelGenerator), "EnemyReadyPlayerList");
    internal static readonly FieldInfo Spawn = AccessTools.Field(typeof(LevelGenerator), "SpawnedReadyPlayerList");
    private static readonly FieldInfo SpawnImpulse = AccessTools.Field(typeof(PlayerAvatar), "spawnImpulse");
    /// <summary>
    /// Keyed by actor number; an entry is replaced when the room returns a different Player
    /// instance for that number.
    /// </summary>
    private readonly Dictionary<int, Entry> players = new();
    private readonly List<int> departed = new();
    private readonly List<(Photon.Realtime.Room Room, Photon.Realtime.Player Player, Entry Entry, float Started, string Stage, int Seconds)> kicks = new();
}
