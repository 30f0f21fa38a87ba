/*
 * Runs host and admin requests against players: revive (manual and automatic), heal, kill,
 * knockdown, stand up, kick, moves, bans and outfit copies. Each request first checks that the
 * current room is still the observed room, and any exception is caught and turned into a failed
 * result instead of being thrown. Most actions log the attempt and add an entry to the room
 * activity feed. Calls that change a player tell the owner, through the invalidation callback,
 * that its roster is stale. Admin requests come in through ApplyAdminAction, which finds the
 * target by actor number and passes the sender's name as the operator.
 */
using System;
using System.Collections.Generic;
using Photon.Realtime;
using RoomTools.Game;
using static RoomTools.Game.PlayerRoster;

namespace RoomTools.Features.Players;

/// <summary>Issues player requests against one observed room.</summary>
internal sealed class PlayerActions(
    ReviveRules reviveRules, RoomActivity activity, BepInEx.Logging.ManualLogSource logger,
    Func<Room> observedRoom, Action invalidateRoster)
{
    /// <summary>
    /// Reused buffer that ReadInto refills before bulk and admin actions. Its contents hold only
    /// until the next refill, so single-player actions never reread it.
    /// </summary>
    private readonly List<PlayerSummary> roster = [];

    internal void Reset()
    {
        // Clears revive timing together with the buffer, so a new room or session starts from a
        // clean state.
        reviveRules.Reset();
        roster.Clear();
    }

    internal bool PollAutomaticRevival()
    {
        // If automatic revive is off, the level forbids revives, or the room changed, the rules
        // are reset. Revive tracking then starts fresh once all three conditions hold again.
        if (!reviveRules.Automatic || !RoundControls.CanReviveInLevel || RoomControls.CurrentRoom != observedRoom())
        { reviveRules.Reset(); return false; }
        ReadInto(roster);
        // Unscaled time keeps revive timing running when the game's time scale changes. Tick
        // decides which players to revive and calls back with automatic set to true; its bool
        // result is returned unchanged.
        return reviveRules.Tick(roster, UnityEngine.Time.unscaledTime, player => RevivePlayer(player, true));
    }

    internal ReviveResult RevivePlayer(PlayerSummary player, bool automatic = false, string operatorName = null)
    {
        // A room mismatch returns before invalidation, logging or any activity entry.
        if (RoomControls.CurrentRoom != observedRoom()) return ReviveResult.PlayerUnavailable;
        // Invalidation happens before the attempt, so the roster is marked stale even if the
        // attempt throws.
        invalidateRoster();
        try
        {
            // Manual and automatic revives both use the health percent and location currently set
            // in the revive rules.
            var result = TryRevive(player, reviveRules.HealthPercent, reviveRules.Location);
            logger.LogInfo($"Revive actor={player.ActorNumber}, avatar={player.AvatarId}, " +
                $"automatic={automatic}, location={reviveRules.Location}, " +
                $"healthPercent={reviveRules.HealthPercent}, result={result}.");
            activity.Add(automatic
                         ? "activityAutoRevive" : "activityRevive", player.Name,
                         player.AccountId, result.ToString(),
                         operatorName: operatorName);
            return result;
        }
        catch (Exception error)
        {
            logger.LogError($"Revive actor={player.ActorNumber}, avatar={player.AvatarId} failed: {error}");
            activity.Add(automatic
                         ? "activityAutoRevive" : "activityRevive", player.Name,
                         player.AccountId, "activityFailed",
                         operatorName: operatorName);
            // A thrown exception is reported as Unconfirmed, not PlayerUnavailable, because the
            // request may have been partly sent.
            return ReviveResult.Unconfirmed;
        }
    }

    internal bool Heal(PlayerSummary player, string operatorName = null)
        => ApplyPlayerAction(player, "activityHeal", TryHeal, operatorName);

    internal bool Kill(PlayerSummary player, string operatorName = null)
        => ApplyPlayerAction(player, "activityKill", TryKillPlayer, operatorName);

    internal bool Knockdown(PlayerSummary player, string operatorName = null)
        => ApplyPlayerAction(player, "activityKnockdown", TryKnockdown, operatorName);

    internal bool StandUp(PlayerSummary player, string operatorName = null)
        => ApplyPlayerAction(player, "activityStandUp", TryStandUp, operatorName);

    internal bool Kick(PlayerSummary player, string operatorName = null)
        => ApplyPlayerAction(player, "activityKick", TryKick, operatorName);

    /// <summary>
    /// Shared path for bool-returning actions: room check, invalidation, the attempt, then a log
    /// line and an activity entry whose status is "activitySent" or "activityFailed".
    /// </summary>
    private bool ApplyPlayerAction(PlayerSummary player, string caption,
                                   Func<PlayerSummary, bool> apply,
                                   string operatorName = null)
    {
        if (RoomControls.CurrentRoom != observedRoom()) return false;
        invalidateRoster();
        try
        {
            // True only means the request was dispatched, not that it took effect.
            var result = apply(player);
            logger.LogInfo($"Player action={caption}, actor={player.ActorNumber}, dispatched={result}.");
            activity.Add(caption, player.Name, player.AccountId,
                         result ? "activitySent" : "activityFailed",
                         operatorName: operatorName);
            return result;
        }
        catch (Exception error)
        {
            logger.LogError($"Player action={caption}, actor={player.ActorNumber} failed: {error}");
            activity.Add(caption, player.Name, player.AccountId, "activityFailed",
                         operatorName: operatorName);
            return false;
        }
    }

    internal string MovePlayer(PlayerSummary player, Move action)
        => MovePlayer(player, action, teamLanding: null);

    /// <summary>Uses the same landing choice for the whole team.</summary>
    internal (int Moved, int Total) ReturnTeamToTruck()
    {
        // Requires a truck spawn point, the observed room, edit rights, and either an active round
        // or the shop. Otherwise (0, 0) is returned.
        var truck = TruckSafetySpawnPoint.instance;
        if (truck == null || RoomControls.CurrentRoom != observedRoom() ||
            !RoundControls.CanEdit || !IsActiveRound() && !SemiFunc.RunIsShop()) return (0, 0);
        ReadInto(roster);
        // FindAll builds a separate list, so later refills of the roster buffer cannot change the
        // loop.
        var eligible = roster.FindAll(CanReturnToTruck);
        if (eligible.Count == 0) return (0, 0);

        // One landing object is shared by every move, so the whole team gets the same landing
        // choice.
        var landing = new TeamTruckLanding(truck.transform.position);
        var moved = 0;
        foreach (var player in eligible)
            if (MovePlayer(player, Move.ToTruck, landing) == "playerMoveSent") moved++;
        return (moved, eligible.Count);
    }

    private string MovePlayer(PlayerSummary player, Move action, TeamTruckLanding teamLanding)
    {
        // A room mismatch returns before any activity entry. Unlike the other actions, moves
        // invalidate after the attempt and record no operator name.
        if (RoomControls.CurrentRoom != observedRoom()) return "playerActionUnavailable";
        string result;
        try { result = PlayerRoster.MovePlayer(player, action, teamLanding); }
        catch (Exception error)
        {
            logger.LogError($"Player move={action}, actor={player.ActorNumber} failed: {error}");
            result = "playerActionUnavailable";
        }
        // Any Move value other than ToPlayer or BringPlayer is captioned as a truck move.
        var caption = action == Move.ToPlayer ? "playerMoveTo"
                    : action == Move.BringPlayer ? "playerMoveHere"
                    : "playerMoveTruck";
        activity.Add(caption, player.Name, player.AccountId, result);
        invalidateRoster();
        return result;
    }

    internal bool ApplyAdminAction(Photon.Realtime.Player sender, int actor, RoomAdmins.Action action)
    {
        ReadInto(roster);
        // The roster is read fresh so the actor number resolves to current data. If the actor is
        // not found, nothing runs, even for team actions.
        var index = roster.FindIndex(player => player.ActorNumber == actor);
        if (index < 0) return false;
        var target = roster[index];
        // Falls back to "#" plus the actor number, for example "#7", when the sender's nickname is
        // blank.
        var operatorName = string.IsNullOrWhiteSpace(sender.NickName)
                           ? $"#{sender.ActorNumber}" : sender.NickName;
        // Each branch reduces its result to a bool. A revive counts only as Revived, a move only
        // as "playerMoveSent", and a team move only when at least one player moved.
        return action switch
        {
            RoomAdmins.Action.Heal => Heal(target, operatorName),
            RoomAdmins.Action.Revive => RevivePlayer(target, false, operatorName) == ReviveResult.Revived,
            RoomAdmins.Action.Kick => Kick(target, operatorName),
            RoomAdmins.Action.Kill => Kill(target, operatorName),
            RoomAdmins.Action.Knockdown => Knockdown(target, operatorName),
            RoomAdmins.Action.StandUp => StandUp(target, operatorName),
            RoomAdmins.Action.MoveToPlayer => MovePlayer(target, Move.ToPlayer) == "playerMoveSent",
            RoomAdmins.Action.BringPlayer => MovePlayer(target, Move.BringPlayer) == "playerMoveSent",
            RoomAdmins.Action.MoveToTruck => MovePlayer(target, Move.ToTruck) == "playerMoveSent",
            RoomAdmins.Action.BanRoom => Ban(target, permanent: false),
            RoomAdmins.Action.BanPermanent => Ban(target, permanent: true),
            RoomAdmins.Action.TeamHeal => TeamHeal(),
            RoomAdmins.Action.TeamRevive => TeamRevive(),
            RoomAdmins.Action.TeamToTruck => ReturnTeamToTruck().Item1 > 0,
            _ => false,
        };
    }

    private bool Ban(PlayerSummary target, bool permanent)
        => PlayerBans.Instance?.Ban(target, permanent) is "banApplied" or "banWaitingForKick";

    private bool TeamHeal()
    {
        ReadInto(roster);
        var applied = false;
        foreach (var player in roster)
            if (player.NeedsHealing) applied |= Heal(player);
        return applied;
    }

    private bool TeamRevive()
    {
        ReadInto(roster);
        var applied = false;
        foreach (var player in roster)
            if (player.CanRevive)
                applied |= RevivePlayer(player) == ReviveResult.Revived;
        return applied;
    }

    /// <summary>Copies the player's outfit and reports the local result.</summary>
    internal (bool Changed, int Equipped, int Skipped)? CopyPlayerOutfit(PlayerSummary player)
    {
        // Null means the room changed, the copy threw, or TryCopy could not confirm the local
        // outfit.
        if (RoomControls.CurrentRoom != observedRoom()) return null;
        try
        {
            (bool Changed, int Equipped, int Skipped)? result = PlayerOutfit.TryCopy(player);
            logger.LogInfo(result is { } copied
                ? $"Copy outfit actor={player.ActorNumber}, changed={copied.Changed}, equipped={copied.Equipped}, skipped={copied.Skipped}."
                : $"Copy outfit actor={player.ActorNumber}: could not confirm local outfit.");
            return result;
        }
        catch (Exception error)
        {
            logger.LogError($"Copy outfit actor={player.ActorNumber} failed: {error}");
            return null;
        }
    }
}
