using System.Collections.Generic;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game {
	// Keep the player's final state after PUN destroys the avatar, keyed by account,
	// so reconnecting to the same round restores death or non-zero health.
	internal sealed class ReturningPlayerState {
		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
		private static readonly AccessTools.FieldRef<PlayerHealth, int> Health = AccessTools.FieldRefAccess<PlayerHealth, int>("health");
		private static readonly AccessTools.FieldRef<PlayerHealth, bool> HealthReady = AccessTools.FieldRefAccess<PlayerHealth, bool>("healthSet");

		/// <summary>
		/// Latest known state per connected player, recorded only during a level and only for
		/// players with an account.
		/// </summary>
		private readonly Dictionary<Player, (bool Dead, int? Health)> observed = new();
		private readonly Dictionary<string, (bool Dead, int? Health)> departed = new();
		internal void Clear() { observed.Clear(); departed.Clear(); }

		internal void Observe(Player player, PlayerAvatar avatar) {
			// Health is null when the player is dead.
			if (!SemiFunc.RunIsLevel() || PlayerBans.Account(player) == null) return;
			var health = avatar.playerHealth;
			var isDead = Dead(avatar);
			// Before healthSet, the health field does not hold a usable value yet.
			if (isDead || (health && HealthReady(health)))
				observed[player] = (isDead, isDead ? null : Health(health));
		}

		internal void PlayerLeft(Player player) {
			// A player who was never observed leaves no state behind.
			if (!observed.Remove(player, out var state)) return;
			var account = PlayerBans.Account(player);
			// An earlier departure that has not been restored yet wins over a later one.
			if (account != null) departed.TryAdd(account, state);
		}

		internal bool PrepareHealth(PlayerAvatar avatar) {
			var account = GetAccount(avatar);
			// Death is restored separately; do not let an earlier full/zero health
			// value turn a returning dead player into an empty live avatar first.
			if (account == null || !departed.TryGetValue(account, out var state) || state.Health is not > 0) return true;
			// Returns false only when a positive health is stored but cannot be applied yet.
			var steamId = SemiFunc.PlayerGetSteamID(avatar);
			if (string.IsNullOrEmpty(steamId) || !StatsManager.instance) return false;
			// The entry is kept here. RestoreDeath removes it.
			StatsManager.instance.SetPlayerHealth(steamId, state.Health.Value, false);
			return true;
		}

		internal void RestoreDeath(PlayerAvatar avatar) {
			var account = GetAccount(avatar);
			if (account == null || !departed.TryGetValue(account, out var state)) return;
			if (state.Dead && !Dead(avatar)) avatar.PlayerDeath(-1);
			// If PlayerDeath did not take effect, the entry stays so a later call can retry.
			if (!state.Dead || Dead(avatar)) departed.Remove(account);
		}

		private static string GetAccount(PlayerAvatar avatar) {
			var room = RoomControls.HostRoom;
			// Only the host room during a level keeps returning state.
			if (room == null || !SemiFunc.RunIsLevel() || !avatar || !avatar.photonView) return null;
			var player = avatar.photonView.Owner;
			// PUN delivers the old room's avatar deletions after the local client
			// has joined the next room. Reject inactive or local players and an
			// owner with the same actor number from a different room.
			if (player == null || player.IsInactive || player.IsLocal || room.GetPlayer(player.ActorNumber, false) != player) return null;
			return PlayerBans.Account(player);
		}
	}
}
