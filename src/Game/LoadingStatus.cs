/*
 * Tracks every player's real loading stage while a level starts, reading the game's ready-player
 * lists through reflection. Refresh runs each tick: it first settles pending kicks, resets all
 * state when the room or active generator instance changes, and drops players who left. It then
 * gives each active player a Stage keyed by ActorNumber and times each stage. Non-hosts may
 * overlay the host's progress, which comes as flat triples that ReadHostProgress builds on the
 * host. Delays, bottlenecks and kick results go to the host's performance log and to RoomActivity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoomTools.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoomTools.Game;

// 只读追踪所有人的真实加载步骤；状态由各自客户端根据本地数据与结构化事件产生，不依赖展示文字。
internal sealed class LoadingStatus
{
  /// <summary>
  /// Order matters: UpdateBottlenecks compares stages with &lt;, and the values index StageKeys and
  /// are sent as ints in host progress (Pending=0 … Intro=6).
  /// </summary>
  internal enum Stage
  {
    Pending,
    Avatar,
    Rooms,
    Enemies,
    Ready,
    LocalReady,
    Intro
  }

  /// <summary>
  /// Per-player record. Started stays fixed from first sight; StageStarted moves each time the
  /// locally observed stage changes.
  /// </summary>
  internal sealed class Entry
  {
    internal float StageStarted;
    /// <summary>
    /// ObservedPhase is what this client saw, while Phase may be overwritten by host progress, so
    /// stage changes are always timed from local observation.
    /// </summary>
    internal Stage ObservedPhase;
    internal Stage Phase;
    internal int Seconds;
    /// <summary>
    /// ReportedDelay fires once per entry for the activity list, while LoggedStageDelay is cleared
    /// on every stage change so each stalled stage is logged once.
    /// </summary>
    internal bool ReportedDelay;
    internal bool LoggedStageDelay;
    internal bool SuspectedBottleneck;
    internal Photon.Realtime.Player Player { get; }
    internal float Started { get; }
    internal string StageKey => StageKeys[(int)Phase];
    /// <summary>
    /// LocalReady counts as ready, so a client waiting only on its own spawn is not treated as
    /// stalled.
    /// </summary>
    internal bool Ready => Phase is (Stage.Ready or Stage.LocalReady);
    internal string KickStatus = string.Empty;
    internal Entry(Photon.Realtime.Player player, float started, Stage phase)
    {
      Player = player;
      Started = StageStarted = started;
      ObservedPhase = phase;
    }
  }
  internal const int DelayedAfterSeconds = 20;
  internal RoomActivity Activity { private get; set; }
  /// <summary>
  /// Keyed by ActorNumber; departed collects keys during enumeration because the dictionary cannot
  /// be modified inside the foreach.
  /// </summary>
  private readonly Dictionary<int, Entry> players = [];
  private readonly List<int> departed = [];
  internal List<Entry> Roster { get; } = [];
  internal int ReadyCount { get; private set; }
  internal bool HasHostProgress { get; private set; }
  /// <summary>
  /// The scene generator fallback is not passed here, so an empty tracked generator always blocks
  /// the panel.
  /// </summary>
  internal bool CanShow => Roster.Count > 0 && ReadPanelBlockers(RoomControls.CurrentRoom) == 0;
  private Photon.Realtime.Room observedRoom;
  private LevelGenerator generator;
  private bool rosterIsHost;
  private const int MaxBottlenecks = 3;
  private const float KickTimeout = 5f;
  private readonly List<Entry> candidates = [];
  private readonly HashSet<int> loggedBottlenecks = [];
  private bool loggedSharedDelay;
  internal bool SharedDelay { get; private set; }
  // 直接检查正式的游戏房间，不引入额外的加入时机变量。
  [Flags]
  private enum PanelBlocker
  {
    None = 0,
    EmptyRoster = 1 << 0,
    MissingGenerator = 1 << 1,
    RoomMismatch = 1 << 2,
    GeneratedInactive = 1 << 3,
  }

  private PanelBlocker? lastPanelBlockers;

  /// <summary>
  /// Combines independent flags; for example, an empty roster with a destroyed generator gives
  /// EmptyRoster|MissingGenerator = 3. The scene generator is used only when the tracked one is
  /// gone. GeneratedInactive marks a generator that finished generating but is no longer the active
  /// one.
  /// </summary>
  private PanelBlocker ReadPanelBlockers(Photon.Realtime.Room room, LevelGenerator sceneGenerator = null)
  {
    var blockers = (Roster.Count == 0 ? PanelBlocker.EmptyRoster : PanelBlocker.None)
      | (generator ? PanelBlocker.None : PanelBlocker.MissingGenerator)
      | (observedRoom != room ? PanelBlocker.RoomMismatch : PanelBlocker.None);
    LevelGenerator g = generator ? generator : sceneGenerator;
    if (g != null && g && g.Generated && g != ActiveGenerator())
      blockers |= PanelBlocker.GeneratedInactive;
    return blockers;
  }

  /// <summary>
  /// Logs only when the blocker set changes; passing null forgets the last set, so the next real
  /// logger writes again. RuntimeHelpers.GetHashCode tells apart room objects that would otherwise
  /// look equal.
  /// </summary>
  internal void LogPanelState(Action<string> log)
  {
    if (log == null)
    {
      lastPanelBlockers = null;
      return;
    }
    var room = RoomControls.CurrentRoom;
    var blockers = ReadPanelBlockers(room, LevelGenerator.Instance);
    if (lastPanelBlockers == blockers) return;
    lastPanelBlockers = blockers;
    var level = RunManager.instance ? RunManager.instance.levelCurrent : null;
    var director = GameDirector.instance;
    var id = room == null ? "none" : RuntimeHelpers.GetHashCode(room).ToString("X8");
    log($"[Loading Debug] event=panel canShow={blockers == 0} blockers={blockers} roomInstance={id} level={level?.name ?? SceneManager.GetActiveScene().name} state={(director ? director.currentState.ToString() : "none")} roster={Roster.Count}");
  }
  /// <summary>
  /// Returns the generator only outside the menu level and while the director is in Load or Start;
  /// otherwise null.
  /// </summary>
  internal static LevelGenerator ActiveGenerator()
  {
    var level = LevelGenerator.Instance;
    return level && RunManager.instance && !SemiFunc.MenuLevel()
      && GameDirector.instance
      && GameDirector.instance.currentState is GameDirector.gameState.Load or GameDirector.gameState.Start
      ? level : null;
  }
  /// <summary>
  /// Each request keeps a snapshot of stage and seconds taken at click time, so later progress does
  /// not change the logged result.
  /// </summary>
  private readonly List<(Photon.Realtime.Room Room, Photon.Realtime.Player Player, Entry Entry, float Time, string StageKey, int Seconds)> kicks = [];
  internal void Refresh(float now, IReadOnlyDictionary<int, (Stage Phase, int Seconds)> hostProgress, Action<string> logPerformance)
  {
    var room = RoomControls.CurrentRoom;
    bool isHost = RoomControls.HostRoom != null;
    // Dropping the logger on clients makes performance logs host-only.
    if (!isHost) logPerformance = null;
    // Runs before the room-change reset so kicks from a previous room resolve as unconfirmed
    // instead of being lost.
    RefreshKicks(now);
    var active = ActiveGenerator();
    if (room != observedRoom)
    {
      ResetLoading();
      observedRoom = room;
    }
    // A player counts as departed when their ActorNumber no longer maps to the same Player object
    // in the room.
    if (room != null && generator)
    {
      // 离场时保留开始和阶段，快速重进会接续；确认回场前不把旧当前加载归给本次结果。
      foreach (var item in players)
      {
        var entry = item.Value;
        if (room.GetPlayer(item.Key) == entry.Player) continue;
        // Players already confirmed as kicked are skipped so one departure is not recorded twice.
        if (isHost && !entry.Ready && entry.KickStatus != "loadKickLeft")
          Activity?.Add("activityLoadInterrupted", entry.Player.NickName,
            PlayerBans.Account(entry.Player), "", entry.StageKey, Mathf.FloorToInt(now - entry.Started));
        departed.Add(item.Key);
      }
      foreach (var id in departed) players.Remove(id);
      departed.Clear();
    }
    // 同一 generator 跨局重用也会重建流程队列，必须跟随实例重建观察基线。
    if (generator != active)
    {
      ResetLoading();
      generator = active;
    }
    Roster.Clear();
    ReadyCount = 0;
    HasHostProgress = false;
    // With no room or generator the roster stays empty, and UpdateBottlenecks(false) clears
    // SharedDelay and every bottleneck flag.
    if (room == null || !generator)
    {
      UpdateBottlenecks(false, logPerformance);
      return;
    }
    rosterIsHost = isHost;
    // 只做只读引用，完全保留原版加载顺序和房间本身的等待逻辑。
    var manager = NetworkManager.instance;
    // Avatar and spawn lists are read only on the host; a client instead reads its own avatar's
    // spawnImpulse to detect LocalReady. A missing reflected field yields a null list, which means
    // no player reached that stage.
    var avatars = isHost && (bool)manager ? AvatarsReady?.GetValue(manager) as List<Photon.Realtime.Player> : null;
    var modules = Modules?.GetValue(generator) as List<Photon.Realtime.Player>;
    var enemies = Enemies?.GetValue(generator) as List<Photon.Realtime.Player>;
    var spawned = isHost ? Spawn?.GetValue(generator) as List<Photon.Realtime.Player> : null;
    var localAvatar = isHost ? null : SemiFunc.PlayerAvatarLocal();
    // GameDirector.instance exists here because generator equals ActiveGenerator(), which requires
    // it.
    bool intro = GameDirector.instance.currentState == GameDirector.gameState.Start;
    HashSet<int> completedIntros = null;
    if (intro)
    {
      // 两个动画状态在玩家完成后仍可能被新的 AI 输出重开。PlayerAvatarVisuals
      // 原版只用每名玩家一次的完成标记判断最终显示，这里只复制该稳定信号。
      completedIntros = [];
      foreach (var other in SemiFunc.PlayerGetAll())
        if (other && other.photonView && LateJoinIntro.OwnAnimationCompleted(other))
          completedIntros.Add(other.photonView.OwnerActorNr);
    }
    // True only when the field exists and reads false; a missing field never yields LocalReady.
    bool localWaitingForSpawn = localAvatar
      && ((bool?)SpawnImpulse?.GetValue(localAvatar) == false);
    foreach (var player in room.Players.Values)
    {
      if (player.IsInactive) continue;
      // The furthest list wins, so a player in both the modules and enemies lists gets Enemies.
      var phase = intro ? Stage.Intro
        : spawned?.Contains(player) == true ? Stage.Ready
        : player.IsLocal && localWaitingForSpawn ? Stage.LocalReady
        : enemies?.Contains(player) == true ? Stage.Enemies
        : modules?.Contains(player) == true ? Stage.Rooms
        : avatars?.Contains(player) == true ? Stage.Avatar
        : Stage.Pending;
      if (intro) phase = completedIntros.Contains(player.ActorNumber) ? Stage.Ready : Stage.Intro;
      // 名字会变，必须按 ActorNumber 维护开始时间；顶替的新玩家不能继承旧进度。
      if (!players.TryGetValue(player.ActorNumber, out var entry) || entry.Player != player)
        players[player.ActorNumber] = entry = new Entry(player, now, phase);
      else if (entry.ObservedPhase != phase)
      {
        // 网络晚到时允许从实际首见时间记录更真实的阶段时间。
        logPerformance?.Invoke($"[Loading Perf] event=stage actor={player.ActorNumber} from={entry.ObservedPhase} to={phase} stageSeconds={Mathf.FloorToInt(now - entry.StageStarted)} totalSeconds={Mathf.FloorToInt(now - entry.Started)}");
        entry.ObservedPhase = phase;
        entry.StageStarted = now;
        entry.LoggedStageDelay = false;
      }
      entry.Phase = phase;
      // Seconds measures the current stage only, not the total load time.
      entry.Seconds = Mathf.FloorToInt(now - entry.StageStarted);
      Roster.Add(entry);
      if (entry.Ready)
      {
        ReadyCount++;
      }
      else if (entry.Seconds >= DelayedAfterSeconds)
      {
        if (logPerformance != null && !entry.LoggedStageDelay)
        {
          entry.LoggedStageDelay = true;
          logPerformance($"[Loading Perf] event=delay actor={player.ActorNumber} stage={phase} stageSeconds={entry.Seconds} totalSeconds={Mathf.FloorToInt(now - entry.Started)}");
        }
        if (isHost && !entry.ReportedDelay)
        {
          entry.ReportedDelay = true;
          Activity?.Add("activityLoadDelay", player.NickName, PlayerBans.Account(player),
            "", entry.StageKey, entry.Seconds);
        }
      }
    }
    // 完整主持进度缺一个也不采用，避免把不同客户端的时间混成虚假进度。
    if (!isHost && hostProgress != null && Roster.TrueForAll(entry => hostProgress.ContainsKey(entry.Player.ActorNumber)))
    {
      HasHostProgress = true;
      ReadyCount = 0;
      foreach (var entry in Roster)
      {
        var progress = hostProgress[entry.Player.ActorNumber];
        entry.Phase = progress.Phase;
        entry.Seconds = progress.Seconds;
        if (entry.Ready) ReadyCount++;
      }
    }
    // Bottlenecks need phases from one source: either the host itself or complete host progress.
    UpdateBottlenecks(isHost || HasHostProgress, logPerformance);
    // Sorting happens after bottleneck detection, putting the master first, then the local player,
    // then earlier Started, then lower ActorNumber.
    Roster.Sort(ComparePlayers);
  }

  /// <summary>
  /// Flat triples of actor, phase and seconds; two players give six ints, for example [1, 4, 0, 2,
  /// 2, 25].
  /// </summary>
  internal int[] ReadHostProgress(LevelGenerator level)
  {
    // 生成器订阅的其他客户端不能作为主持进度权威；权限一丢失即不下发。
    if (!rosterIsHost || observedRoom != RoomControls.HostRoom || level != generator || Roster.Count == 0)
      return [];
    var progress = new int[Roster.Count * 3];
    for (int i = 0; i < Roster.Count; i++)
    {
      var entry = Roster[i];
      progress[i * 3] = entry.Player.ActorNumber;
      progress[i * 3 + 1] = (int)entry.Phase;
      progress[i * 3 + 2] = entry.Seconds;
    }
    return progress;
  }

  private static int ComparePlayers(Entry first, Entry second)
  {
    int value = CompareIdentity(first.Player, second.Player);
    if (value != 0) return value;
    value = first.Started.CompareTo(second.Started);
    return value == 0 ? first.Player.ActorNumber.CompareTo(second.Player.ActorNumber) : value;
  }

  /// <summary>
  /// The arguments are reversed so that true sorts before false.
  /// </summary>
  internal static int CompareIdentity(Photon.Realtime.Player first, Photon.Realtime.Player second)
  {
    int value = second.IsMasterClient.CompareTo(first.IsMasterClient);
    return value == 0 ? second.IsLocal.CompareTo(first.IsLocal) : value;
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
  /// <summary>
  /// Finds the lowest stage among unready players, and candidates are those who have stayed at it
  /// for at least DelayedAfterSeconds. If no one is ready and all share that stage, the stall is
  /// room-wide: three players in Rooms with two over 20s gives SharedDelay false and no candidates.
  /// </summary>
  private void UpdateBottlenecks(bool confirmedProgress, Action<string> log)
  {
    candidates.Clear();
    if (!confirmedProgress || Roster.Count <= 1)
    {
      SharedDelay = false;
    }
    else
    {
      SharedDelay = false;
      Stage? lowest = null;
      int lowestCount = 0;
      foreach (var entry in Roster)
      {
        if (entry.Ready) continue;
        if (lowest == null || entry.Phase < lowest.Value)
        {
          lowest = entry.Phase;
          lowestCount = 0;
          candidates.Clear();
        }
        if (entry.Phase != lowest) continue;
        lowestCount++;
        if (entry.Seconds >= DelayedAfterSeconds) candidates.Add(entry);
      }
      // 共享长停顿是房间级状态，单人长停顿仍保留为玩家候选。
      if (lowestCount == Roster.Count)
      {
        SharedDelay = candidates.Count == Roster.Count;
        candidates.Clear();
      }
    }
    // 停顿越久优先；找不到具体剩余工作时结果可为空。
    if (candidates.Count > MaxBottlenecks)
    {
      candidates.Sort(CompareBottlenecks);
      candidates.RemoveRange(MaxBottlenecks, candidates.Count - MaxBottlenecks);
    }
    foreach (var entry in Roster) entry.SuspectedBottleneck = candidates.Contains(entry);
    // Without a logger the logged state is cleared, so the next host summary is written in full.
    if (log == null)
    {
      loggedBottlenecks.Clear();
      loggedSharedDelay = false;
      return;
    }
    // Skips the summary when the shared flag and the candidate set are unchanged.
    if (SharedDelay == loggedSharedDelay && candidates.Count == loggedBottlenecks.Count
      && candidates.TrueForAll(entry => loggedBottlenecks.Contains(entry.Player.ActorNumber)))
      return;
    loggedSharedDelay = SharedDelay;
    loggedBottlenecks.Clear();
    foreach (var entry in candidates) loggedBottlenecks.Add(entry.Player.ActorNumber);
    log($"[Loading Perf] event=summary sharedDelay={SharedDelay} suspectedActors=[{string.Join(",", loggedBottlenecks)}]");
  }

  /// <summary>
  /// Longest stall first; ties go to the lower ActorNumber.
  /// </summary>
  private static int CompareBottlenecks(Entry first, Entry second)
  {
    int value = second.Seconds.CompareTo(first.Seconds);
    return value == 0 ? first.Player.ActorNumber.CompareTo(second.Player.ActorNumber) : value;
  }

  internal bool IsKickPending(Photon.Realtime.Player player) => kicks.Exists(kick => kick.Player == player);

  /// <summary>
  /// Rejects the request outside the host room, when a kick is already pending, when the entry
  /// belongs to another player, or when PlayerRoster.TryKick refuses. Only accepted requests are
  /// recorded.
  /// </summary>
  internal bool TryKick(Photon.Realtime.Room room, Photon.Realtime.Player player, Entry entry, float now)
  {
    RefreshKicks(now);
    // 重复点击只保留一次旧同局请求，避免点击时机改变日志内容。
    if (room != RoomControls.HostRoom || IsKickPending(player)
      || (entry != null && entry.Player != player) || !PlayerRoster.TryKick(player))
      return false;
    kicks.Add((room, player, entry, now, entry?.StageKey ?? "", entry?.Seconds ?? 0));
    return true;
  }

  /// <summary>
  /// Iterates backwards so RemoveAt is safe. A kick stays pending while the room is the same, the
  /// player is present and less than KickTimeout has passed. For example, a kick at 10.0 with the
  /// player still present at 15.0 resolves as loadKickUnconfirmed. The KickStatus it sets stops
  /// Refresh from also recording an interrupted load.
  /// </summary>
  private void RefreshKicks(float now)
  {
    for (int i = kicks.Count - 1; i >= 0; i--)
    {
      var (room, player, entry, time, stageKey, seconds) = kicks[i];
      bool sameRoom = room == RoomControls.CurrentRoom, departed = sameRoom && room.GetPlayer(player.ActorNumber) != player;
      if (sameRoom && !departed && now - time < KickTimeout) continue;
      string status = departed ? "loadKickLeft" : "loadKickUnconfirmed";
      if (entry != null) entry.KickStatus = status;
      Activity?.Add(entry != null ? "activityLoadKick" : "activityKick", player.NickName,
        PlayerBans.Account(player), status, stageKey, seconds);
      kicks.RemoveAt(i);
    }
  }

  // 保留原版阶段顺序，客户端不显示原版没有公开的阶段子文本。
  private static readonly string[] StageKeys = ["loadPending", "loadAvatar", "loadRooms", "loadEnemies", "loadReady", "loadLocalReady", "midRunAwaitIntro"];
  internal static readonly System.Reflection.FieldInfo AvatarsReady = AccessTools.Field(typeof(NetworkManager), "instantiatedPlayerAvatarsList");
  internal static readonly System.Reflection.FieldInfo Modules = AccessTools.Field(typeof(LevelGenerator), "ModulesReadyPlayerList");
  private static readonly System.Reflection.FieldInfo Enemies = AccessTools.Field(typeof(LevelGenerator), "EnemyReadyPlayerList");
  // 原版打开地上的关卡面板前就会等待所有出生队列，更早也无法复现房间加载状态。
  internal static readonly System.Reflection.FieldInfo Spawn = AccessTools.Field(typeof(LevelGenerator), "SpawnedReadyPlayerList");
  /// <summary>
  /// Read only for the local avatar on clients.
  /// </summary>
  private static readonly System.Reflection.FieldInfo SpawnImpulse = AccessTools.Field(typeof(PlayerAvatar), "spawnImpulse");
}
