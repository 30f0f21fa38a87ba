/*
 * Remembers each remote player's death and health during a level so that a player who leaves and
 * rejoins gets them back. Observe refreshes a snapshot per connected Photon player, PlayerLeft
 * moves that snapshot into a table keyed by account, and on rejoin PrepareHealth writes the stored
 * health into StatsManager while RestoreDeath kills the new avatar again if the player had died.
 * PlayerSummary is an immutable per-player snapshot used for roster display.
 */
namespace RoomTools.Game;

using System.Collections.Generic;
using Steamworks;

internal readonly struct PlayerSummary(
	int actorNumber,
	int avatarId,
	string name,
	bool isHost,
	PlayerLife life,
	bool canRevive,
	bool deathHeadSeen,
	bool deathHeadAppearing,
	int? ping,
	(int Health, int MaxHealth)? health,
	string accountId,
	float? distance) {
	internal int ActorNumber { get; } = actorNumber;
	internal int AvatarId { get; } = avatarId;
	internal string Name { get; } = name;
	internal bool IsHost { get; } = isHost;
	internal PlayerLife Life { get; } = life;
	internal bool CanRevive { get; } = canRevive;
	internal bool DeathHeadSeen { get; } = deathHeadSeen;
	internal bool DeathHeadAppearing { get; } = deathHeadAppearing;
	internal int? Ping { get; } = ping;
	internal (int Health, int MaxHealth)? Health { get; } = health;
	internal string AccountId { get; } = accountId;
	internal float? Distance { get; } = distance;
	/// <summary>
	/// True only for a living player whose health is known and below maximum: (80, 100) gives true,
	/// (100, 100) or unknown health gives false.
	/// </summary>
	internal bool NeedsHealing => Life == PlayerLife.Alive && Health is { } health && health.Health < health.MaxHealth;
}

internal sealed class ReturningPlayerState {
	/// <summary>
	/// Latest state of each connected player, keyed by the Player object; Health is null when the
	/// record is a death.
	/// </summary>
	private readonly Dictionary<Photon.Realtime.Player, (bool Dead, int? Health)> observed = [];
	/// <summary>
	/// Keyed by account string, because a rejoining player arrives as a different Player object;
	/// holds the state captured at the moment of leaving.
	/// </summary>
	private readonly Dictionary<string, (bool Dead, int? Health)> departed = [];
	private static readonly HarmonyLib.AccessTools.FieldRef<PlayerAvatar, bool> Dead = HarmonyLib.AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
	private static readonly HarmonyLib.AccessTools.FieldRef<PlayerHealth, int> Health = HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, int>("health");
	private static readonly HarmonyLib.AccessTools.FieldRef<PlayerHealth, bool> HealthReady = HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, bool>("healthSet");

	internal void Clear() {
		observed.Clear();
		departed.Clear();
	}

	internal void Observe(Photon.Realtime.Player player, PlayerAvatar avatar) {
		if (!SemiFunc.RunIsLevel() || PlayerBans.Account(player) is null) return;
		var health = avatar.playerHealth;
		var dead = Dead(avatar);
		// Records only a death or an initialised health value, so a health field that was never
		// set cannot overwrite a good snapshot with a default.
		if (dead || (health && HealthReady(health))) observed[player] = (dead, dead ? null : Health(health));
	}

	internal void PlayerLeft(Photon.Realtime.Player player) {
		if (!observed.Remove(player, out var state) || PlayerBans.Account(player) is not { } account) return;
		// TryAdd keeps an earlier unconsumed record if the same account leaves twice before it is
		// restored.
		departed.TryAdd(account, state);
	}

	internal bool PrepareHealth(PlayerAvatar avatar) {
		var account = GetAccount(avatar);
		// Only positive stored health is applied; death records carry null health and skip this
		// step.
		if (account is not null && departed.TryGetValue(account, out var memory) && memory.Health is > 0 and var health) {
			var steam = SemiFunc.PlayerGetSteamID(avatar);
			if (string.IsNullOrEmpty(steam) || !StatsManager.instance) return false;
			// The departed entry stays in place here so RestoreDeath can still read the death
			// flag.
			StatsManager.instance.SetPlayerHealth(steam, health, false);
		}
		// Returns false only when a stored health exists but cannot be written yet; true when
		// nothing is stored.
		return true;
	}

	internal void RestoreDeath(PlayerAvatar avatar) {
		var account = GetAccount(avatar);
		if (account is null || !departed.TryGetValue(account, out var memory)) return;
		// A player who left dead and came back alive is killed again.
		if (memory.Dead && !Dead(avatar)) avatar.PlayerDeath(-1);
		// The entry is dropped once it needs no further action; if the avatar is not yet marked
		// dead, it stays so a later call can try again.
		if (!memory.Dead || Dead(avatar)) departed.Remove(account);
	}

	private static string? GetAccount(PlayerAvatar avatar) {
		var room = RoomControls.HostRoom;
		// Yields no account for the local player, inactive players, or an owner that is not the
		// host room's record for that actor number.
		if (room is null || !SemiFunc.RunIsLevel() || !avatar || !avatar.photonView ||
				avatar.photonView.Owner is not { } owner || owner.IsInactive || owner.IsLocal ||
				room.GetPlayer(owner.ActorNumber) != owner) {
			return null;
		}
		return PlayerBans.Account(owner);
	}
}
