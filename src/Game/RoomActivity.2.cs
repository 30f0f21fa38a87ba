/*
 * Keeps an in-memory log of room actions, capped at 200 entries and exposed through Entries and
 * Revision. The list is stored in the AppDomain under a fixed key, so an instance created again in
 * the same process reuses it. Lists of older tuple shapes found there are copied into the current
 * shape, with blank or default values for the missing fields. Typed helpers map outcomes to result
 * keys and build the target, and AddOperation picks the player to credit before Add appends, trims
 * and logs the entry.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace RoomTools.Game {
	// Process-local bounded history. It survives scene reloads and plugin reloads,
	// but intentionally disappears when the game process exits.
	internal sealed class RoomActivity {
		/// <summary>
		/// At 200 entries, Add drops index 0 before appending, so the count stays at 200.
		/// </summary>
		private const int Limit = 200;
		private const string HistoryKey = "alnoren.roomtools.activity";
		private readonly List<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds,
			string Operator, (Level Level, string Area, int Point, string Slot) Target, (string Category, string Option, int Current, int From, int To, int Maximum)[] Changes)> entries;
		private readonly ManualLogSource logger;

		internal RoomActivity(ManualLogSource logger) {
			this.logger = logger;
			// Keep the history when the plugin reloads inside an already-running game.
			var shared = AppDomain.CurrentDomain.GetData(HistoryKey);
			// The cast succeeds only when the stored object is a list of exactly the current tuple
			// type, and then the same instance is shared; otherwise a new list is started.
			entries = shared as List<(DateTime, string, string, string, string, string, int, string, (Level, string, int, string), (string, string, int, int, int, int)[])>
				?? new List<(DateTime, string, string, string, string, string, int, string, (Level, string, int, string), (string, string, int, int, int, int)[])>(Limit);
			// Tuple element names are not part of the runtime type, so each check matches on
			// element count and types. The three shapes differ, so at most one of these branches
			// matches.
			if (shared is List<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds)> legacy)
				foreach (var e in legacy) entries.Add((e.Time, e.Action, e.Name, e.Account, e.Result, e.Stage, e.Seconds, "", default, null));
			// Earlier same-process plugin versions stored the entry without change details.
			if (shared is List<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds, string Operator)> withOperator)
				foreach (var e in withOperator) entries.Add((e.Time, e.Action, e.Name, e.Account, e.Result, e.Stage, e.Seconds, e.Operator, default, null));
			if (shared is List<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds, string Operator, (Level Level, string Area, int Point) Target)> previous)
				foreach (var e in previous) entries.Add((e.Time, e.Action, e.Name, e.Account, e.Result, e.Stage, e.Seconds, e.Operator, (e.Target.Level, e.Target.Area, e.Target.Point, null), null));
			// Stores the current list so the next instance in this process finds the current
			// shape.
			AppDomain.CurrentDomain.SetData(HistoryKey, entries);
		}

		/// <summary>
		/// Incremented on every Add, so readers can spot new entries even when the count stays at
		/// the cap.
		/// </summary>
		internal int Revision { get; private set; }
		internal IReadOnlyList<(DateTime Time, string Action, string Name, string Account, string Result, string Stage, int Seconds,
			string Operator, (Level Level, string Area, int Point, string Slot) Target, (string Category, string Option, int Current, int From, int To, int Maximum)[] Changes)> Entries => entries;
		internal void Add(string action, string name = null, string account = null, string result = "", string stage = "",
			int seconds = 0, string operatorName = null, (Level Level, string Area, int Point, string Slot) target = default,
			(string Category, string Option, int Current, int From, int To, int Maximum)[] changes = null) {
			if (entries.Count == Limit) entries.RemoveAt(0);
			entries.Add((DateTime.Now, action, name ?? "", account ?? "", result, stage, seconds,
				operatorName ?? "", target, changes));
			Revision++;
			// Newlines in the name become spaces, so each entry stays on one log line.
			logger.LogInfo($"Room activity {action}, player={name?.Replace('\n', ' ').Replace('\r', ' ')}, result={result}, stage={stage}, seconds={seconds}.");
		}

		internal void AddRoundAction(string action, bool accepted, Level map, string area = null, int point = 0, PlayerAvatar actor = null)
			=> AddOperation(action, accepted ? "activityAccepted" : "activityFailed", (map, area, point, null), actor);
		/// <summary>
		/// Save actions carry no level; the area field holds the mode key and the slot has its own
		/// field.
		/// </summary>
		internal void AddSaveAction(string action, bool applied, string slot, string mode = null)
			=> AddOperation(action, applied ? "activitySuccess" : "activityFailed", (null, mode, 0, slot));
		internal void AddUpgradeAction(bool applied, (string Category, string Option, int Current, int From, int To, int Maximum)[] changes)
			=> AddOperation("upgrades", applied ? "activitySuccess" : "activityFailed", (RunManager.instance ? RunManager.instance.levelCurrent : null, "roomLevel", 0, null), changes: changes);
		private void AddOperation(string action, string result, (Level Level, string Area, int Point, string Slot) target, PlayerAvatar actor = null,
			(string Category, string Option, int Current, int From, int To, int Maximum)[] changes = null) {
			// Outside a room nobody is credited. Inside one, the actor's owner is credited when it
			// has a photon view, otherwise the local player is.
			var player = RoomControls.CurrentRoom == null ? null
				: actor && actor.photonView ? actor.photonView.Owner : PhotonNetwork.LocalPlayer;
			var name = player?.NickName;
			// A blank nickname falls back to the actor number, so actor 3 becomes "#3".
			if (string.IsNullOrWhiteSpace(name) && player != null) name = $"#{player.ActorNumber}";
			// With no player but an avatar, the game's player name is used and the account stays
			// empty.
			if (player == null && actor) name = SemiFunc.PlayerGetName(actor);
			Add(action, name ?? "", player == null ? null : PlayerBans.Account(player), result, "",
				target: target, changes: changes);
		}
	}
}
