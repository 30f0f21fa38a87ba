/*
 * Immutable per-player snapshot that revival logic reads to decide who is dead, revivable or hurt.
 */
namespace RoomTools.Features.Players;

internal readonly record struct PlayerSummary(
    int ActorNumber,
    int AvatarId,
    string Name,
    bool IsHost,
    PlayerLife Life,
    bool CanRevive,
    bool DeathHeadSeen,
    bool DeathHeadAppearing,
    int? Ping,
    (int Current, int Maximum)? Health,
    string AccountId)
{
    /// <summary>
    /// True only for living players whose known current health is below the maximum.
    /// </summary>
    internal bool NeedsHealing => Life == PlayerLife.Alive && Health is var (current, maximum) && current < maximum;
}
