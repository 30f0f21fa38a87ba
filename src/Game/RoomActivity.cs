/*
 * Keeps a record of room actions, capped at Limit, in AppDomain data so the list survives plugin
 * reloads within the same process. The constructor reuses a stored list of the current shape as
 * the same instance, or converts older tuple shapes into a new one and stores it back. Add
 * appends, evicts the oldest record, bumps Revision and logs. The helper methods map success flags
 * to result keys and build the target tuple, and AddOperation works out who acted.
 */
using RoomTools.UI;
using System;
using System.Collections.Generic;

namespace RoomTools.Game;

sealed class RoomActivity
{
  private const int Limit = 200;
  private const string HistoryKey = "alnoren.roomtools.activity";
  /// <summary>
  /// Each record carries an optional operator, target and upgrade changes; older records keep
  /// defaults for these.
  /// </summary>
  private readonly List<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds, string Operator, (Level Level, string Area, int Point, string Slot) Target, (string Id, string Kind, int From, int To, int Before, int ApplyFrom)[] Changes)> entries;
  private readonly BepInEx.Logging.ManualLogSource logger;
  internal RoomActivity(BepInEx.Logging.ManualLogSource logger)
  {
    this.logger = logger;
    var saved = System.AppDomain.CurrentDomain.GetData(HistoryKey);
    // A list of an older shape fails this cast, so a new list is created and filled below.
    entries = saved as List<(DateTime, string, string, string, string, string, int, string, (Level, string, int, string), (string, string, int, int, int, int)[])> ?? new(Limit);
    // 保留上一版本未包含操作详情的记录，界面仍显示原本的房间活动。
    if (saved is List<(DateTime, string, string, string, string, string, int)> oldActions)
      foreach (var action in oldActions)
        entries.Add((action.Item1, action.Item2, action.Item3, action.Item4, action.Item5, action.Item6, action.Item7, "", default, null));
    if (saved is List<(DateTime, string, string, string, string, string, int, string)> oldDetails)
      foreach (var action in oldDetails)
        entries.Add((action.Item1, action.Item2, action.Item3, action.Item4, action.Item5, action.Item6, action.Item7, action.Item8, default, null));
    if (saved is List<(DateTime, string, string, string, string, string, int, string, (Level, string, int))> oldTargets)
      foreach (var action in oldTargets)
        entries.Add((action.Item1, action.Item2, action.Item3, action.Item4, action.Item5, action.Item6, action.Item7, action.Item8, (action.Item9.Item1, action.Item9.Item2, action.Item9.Item3, null), null));
    // Stores the current shape so the next reload reuses this list directly.
    AppDomain.CurrentDomain.SetData(HistoryKey, entries);
  }

  /// <summary>
  /// Increments on each Add, so readers can compare it to detect new records.
  /// </summary>
  internal int Revision { get; private set; }
  internal IReadOnlyList<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds, string Operator, (Level Level, string Area, int Point, string Slot) Target, (string Id, string Kind, int From, int To, int Before, int ApplyFrom)[] Changes)> Entries => entries;

  internal void Add(string action, string name = null, string account = null,
    string result = "", string stage = "", int seconds = 0,
    string operatorName = null, (Level Level, string Area, int Point, string Slot) target = default,
    (string Id, string Kind, int From, int To, int Before, int ApplyFrom)[] changes = null)
  {
    // Drops the oldest record once the limit is reached.
    if (entries.Count == Limit) entries.RemoveAt(0);
    entries.Add((DateTime.Now, action, name ?? "", account ?? "", result, stage, seconds, operatorName ?? "", target, changes));
    Revision++;
    // Line breaks in names are flattened so each log entry stays on one line.
    logger.LogInfo($"Room activity {action}, player={name?.Replace('\n', ' ').Replace('\r', ' ')}, result={result}, stage={stage}, seconds={seconds}.");
  }

  internal void AddRoundAction(string action, bool accepted, Level map, string area = null, int point = 0, PlayerAvatar actor = null)
    => AddOperation(action, accepted ? "activityAccepted" : "activityFailed",
      (map, area, point, null), actor);

  /// <summary>
  /// Save actions have no level; Area carries the mode and Slot the save slot.
  /// </summary>
  internal void AddSaveAction(string action, bool applied, string slot, string mode = null)
    => AddOperation(action, applied ? "activitySuccess" : "activityFailed", (null, mode, 0, slot));

  internal void AddUpgradeAction(bool applied, (string Id, string Kind, int From, int To, int Before, int ApplyFrom)[] changes)
    => AddOperation("upgrades", applied ? "activitySuccess" : "activityFailed",
      (RunManager.instance ? RunManager.instance.levelCurrent : null, "roomLevel", 0, null),
      changes: changes);

  /// <summary>
  /// Outside a room the name comes from SemiFunc.PlayerGetName with no account. In a room it uses
  /// the actor's owner or the local player, and a blank nickname becomes "#" plus the ActorNumber,
  /// for example "#3".
  /// </summary>
  private void AddOperation(string action, string result, (Level Level, string Area, int Point, string Slot) target,
    PlayerAvatar actor = null, (string Id, string Kind, int From, int To, int Before, int ApplyFrom)[] changes = null)
  {
    Photon.Realtime.Player player = RoomControls.CurrentRoom == null ? null
      : actor && actor.photonView ? actor.photonView.Owner : Photon.Pun.PhotonNetwork.LocalPlayer;
    string name = player?.NickName;
    if (string.IsNullOrWhiteSpace(name) && player != null) name = $"#{player.ActorNumber}";
    if (player == null && actor) name = SemiFunc.PlayerGetName(actor);
    Add(action, name ?? "", player == null ? null : PlayerBans.Account(player), result,
      target: target, changes: changes);
  }
}
