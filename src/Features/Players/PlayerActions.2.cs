/*
 * Carries out host actions on individual players and on the whole team: revive, heal, kill,
 * knockdown, stand up, kick, move, ban and outfit copy. Each outcome is written to the logger and
 * the activity log. Before acting, each entry point checks that RoomControls.CurrentRoom is the
 * same object the observedRoom callback returns. If it is not, the entry point returns a failure
 * value without acting. Actions that change players call invalidateRoster so that cached roster
 * data is read again. Remote admin requests come in through ApplyAdminAction, which finds the
 * target by actor number and routes to these same methods.
 */
using BepInEx.Logging;
using Photon.Realtime;
using RoomTools.Game;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoomTools.Features.Players;

internal sealed class PlayerActions
{
    private readonly ReviveRules reviveRules;
    private readonly RoomActivity activity;
    private readonly ManualLogSource logger;
    private readonly Func<Room> observedRoom;
    private readonly Action invalidateRoster;
    /// <summary>
    /// One scratch list is shared by every pass over the team. PlayerRoster.ReadInto fills it
    /// before each walk, and Reset clears it.
    /// </summary>
    private readonly List<PlayerSummary> roster = new();

    internal PlayerActions(
        ReviveRules reviveRules,
        RoomActivity activity,
        ManualLogSource logger,
        Func<Room> observedRoom,
        Action invalidateRoster)
    {
        this.reviveRules = reviveRules;
        this.activity = activity;
        this.logger = logger;
        this.observedRoom = observedRoom;
        this.invalidateRoster = invalidateRoster;
    }

    internal void Reset()
    {
        reviveRules.Reset();
        roster.Clear();
    }

    /// <summary>
    /// Returns false and resets the revive rules whenever automatic revival is off, the level
    /// forbids revives, or the observed room is no longer current. Timing state therefore cannot
    /// carry over into a later room. Otherwise it returns whatever Tick reports, with RevivePlayer
    /// marked automatic as the callback.
    /// </summary>
    internal bool PollAutomaticRevival()
    {
        if (!reviveRules.Automatic ||
            !RoundControls.CanReviveInLevel ||
            !ReferenceEquals(RoomControls.CurrentRoom, observedRoom()))
        {
            reviveRules.Reset();
            return false;
        }

        PlayerRoster.ReadInto(roster);
        return reviveRules.Tick(
            roster,
            Time.unscaledTime,
            player => RevivePlayer(player, automatic: true));
    }

    /// <summary>
    /// Uses the HealthPercent and Location currently held by the revive rules. A room mismatch
    /// gives PlayerUnavailable. An exception gives Unconfirmed and an "activityFailed" entry
    /// instead of propagating, so a caller that revives many players keeps going.
    /// </summary>
    internal ReviveResult RevivePlayer(PlayerSummary player, bool automatic = false, string operatorName = null)
    {
        if (!ReferenceEquals(RoomControls.CurrentRoom, observedRoom()))
        {
            return ReviveResult.PlayerUnavailable;
        }

        // The roster is invalidated before the attempt, so even an attempt that throws forces the
        // next roster read to be fresh.
        invalidateRoster();
        try
        {
            var result = PlayerRoster.TryRevive(
                player,
                reviveRules.HealthPercent,
                reviveRules.Location);
            logger.LogInfo(
                $"Revive actor={player.ActorNumber}, avatar={player.AvatarId}, " +
                $"automatic={automatic}, location={reviveRules.Location}, " +
                $"healthPercent={reviveRules.HealthPercent}, result={result}.");
            // operatorName stays null for automatic runs and for calls made without an admin
            // sender, so those entries carry no operator.
            activity.Add(
                automatic ? "activityAutoRevive" : "activityRevive",
                player.Name,
                player.AccountId,
                result.ToString(),
                operator_: operatorName);
            return result;
        }
        catch (Exception exception)
        {
            logger.LogError(
                $"Revive actor={player.ActorNumber}, avatar={player.AvatarId} failed: {exception}");
            activity.Add(
                automatic ? "activityAutoRevive" : "activityRevive",
                player.Name,
                player.AccountId,
                "activityFailed",
                operator_: operatorName);
            return ReviveResult.Unconfirmed;
        }
    }

    internal bool Heal(PlayerSummary player, string operatorName = null) =>
        ApplyPlayerAction(player, "activityHeal", PlayerRoster.TryHeal, operatorName);

    internal bool Kill(PlayerSummary player, string operatorName = null) =>
        ApplyPlayerAction(player, "activityKill", PlayerRoster.TryKillPlayer, operatorName);

    internal bool Knockdown(PlayerSummary player, string operatorName = null) =>
        ApplyPlayerAction(player, "activityKnockdown", PlayerRoster.TryKnockdown, operatorName);

    internal bool StandUp(PlayerSummary player, string operatorName = null) =>
        ApplyPlayerAction(player, "activityStandUp", PlayerRoster.TryStandUp, operatorName);

    internal bool Kick(PlayerSummary player, string operatorName = null) =>
        ApplyPlayerAction(player, "activityKick", PlayerRoster.TryKick, operatorName);

    /// <summary>
    /// This is the shared body of Heal, Kill, Knockdown, StandUp and Kick. A true result from apply
    /// is logged as "activitySent" and false as "activityFailed". A thrown exception is logged and
    /// returns false, so callers only ever see a boolean.
    /// </summary>
    private bool ApplyPlayerAction(
        PlayerSummary player, string caption, Func<PlayerSummary, bool> apply,
        string operatorName = null)
    {
        if (!ReferenceEquals(RoomControls.CurrentRoom, observedRoom()))
        {
            return false;
        }

        invalidateRoster();
        try
        {
            var dispatched = apply(player);
            logger.LogInfo(
                $"Player action={caption}, actor={player.ActorNumber}, dispatched={dispatched}.");
            activity.Add(caption, player.Name, player.AccountId, dispatched ? "activitySent" : "activityFailed", operator_: operatorName);
            return dispatched;
        }
        catch (Exception exception)
        {
            logger.LogError(
                $"Player action={caption}, actor={player.ActorNumber} failed: {exception}");
            activity.Add(caption, player.Name, player.AccountId, "activityFailed", operator_: operatorName);
            return false;
        }
    }

    /// <summary>
    /// Passes null as the team landing, so a single move gets no shared destination from this
    /// class.
    /// </summary>
    internal string MovePlayer(PlayerSummary player, PlayerRoster.Move action) =>
        MovePlayer(player, action, null);

    /// <summary>
    /// Returns (0, 0) when there is no truck spawn point, the room does not match, editing or the
    /// active round is not allowed, or no player qualifies. Sent counts only moves that answered
    /// "playerMoveSent". For example, with four targets where one move throws, the result is (3,
    /// 4).
    /// </summary>
    internal (int Sent, int Total) ReturnTeamToTruck()
    {
        var truck = TruckSafetySpawnPoint.instance;
        // Unity's boolean conversion on the spawn point also treats a destroyed instance as
        // missing.
        if (!truck ||
            !ReferenceEquals(RoomControls.CurrentRoom, observedRoom()) ||
            !RoundControls.CanEdit || !PlayerRoster.IsActiveRound())
        {
            return (0, 0);
        }

        PlayerRoster.ReadInto(roster);
        var targets = roster.FindAll(PlayerRoster.CanReturnToTruck);
        if (targets.Count == 0)
        {
            return (0, 0);
        }

        // One landing is built from the truck position and shared by every target in this pass.
        var landing = new PlayerRoster.TeamTruckLanding(truck.transform.position);
        var sent = 0;
        foreach (var player in targets)
        {
            // Dispatch each translocation separately. A send failure on one
            // player must not suppress the rest of the team's movement.
            if (MovePlayer(player, PlayerRoster.Move.ToTruck, landing) == "playerMoveSent")
            {
                sent++;
            }
        }
        return (sent, targets.Count);
    }

    /// <summary>
    /// Unlike the other actions, this one invalidates the roster after the move, and it still
    /// records activity when the move threw. Any move other than ToPlayer or BringPlayer is
    /// captioned as a truck move. No operator name is recorded here, even for admin requests.
    /// </summary>
    private string MovePlayer(
        PlayerSummary player, PlayerRoster.Move action,
        PlayerRoster.TeamTruckLanding teamLanding)
    {
        if (!ReferenceEquals(RoomControls.CurrentRoom, observedRoom()))
        {
            return "playerActionUnavailable";
        }

        string result;
        try
        {
            result = PlayerRoster.MovePlayer(player, action, teamLanding);
        }
        catch (Exception exception)
        {
            logger.LogError(
                $"Player move={action}, actor={player.ActorNumber} failed: {exception}");
            result = "playerActionUnavailable";
        }
        var caption = action switch
        {
            PlayerRoster.Move.ToPlayer => "playerMoveTo",
            PlayerRoster.Move.BringPlayer => "playerMoveHere",
            _ => "playerMoveTruck"
        };
        activity.Add(caption, player.Name, player.AccountId, result);
        invalidateRoster();
        return result;
    }

    /// <summary>
    /// A target must be found in a fresh roster read even for team actions, which then ignore it.
    /// Results are turned into booleans: a revive counts only when the result is Revived, and a
    /// move counts only when it returns "playerMoveSent".
    /// </summary>
    internal bool ApplyAdminAction(
        Player sender, int actor, RoomAdmins.Action action)
    {
        PlayerRoster.ReadInto(roster);
        var index = roster.FindIndex(player => player.ActorNumber == actor);
        if (index < 0)
        {
            // Presence already tells an absent target, so name cannot be
            // trusted as a weaker alternate identity key.
            return false;
        }
        var target = roster[index];

        // A blank nickname falls back to the actor number; for example, sender actor 7 is recorded
        // as "#7".
        var senderName = string.IsNullOrWhiteSpace(sender.NickName)
            ? $"#{sender.ActorNumber}"
            : sender.NickName;
        return action switch
        {
            RoomAdmins.Action.Heal => Heal(target, senderName),
            RoomAdmins.Action.Revive =>
                RevivePlayer(target, operatorName: senderName) ==
                    ReviveResult.Revived,
            RoomAdmins.Action.Kick => Kick(target, senderName),
            RoomAdmins.Action.Kill => Kill(target, senderName),
            RoomAdmins.Action.Knockdown => Knockdown(target, senderName),
            RoomAdmins.Action.StandUp => StandUp(target, senderName),
            RoomAdmins.Action.MoveToPlayer =>
                MovePlayer(target, PlayerRoster.Move.ToPlayer) == "playerMoveSent",
            RoomAdmins.Action.BringPlayer =>
                MovePlayer(target, PlayerRoster.Move.BringPlayer) == "playerMoveSent",
            RoomAdmins.Action.MoveToTruck =>
                MovePlayer(target, PlayerRoster.Move.ToTruck) == "playerMoveSent",
            RoomAdmins.Action.BanRoom => Ban(target, false),
            RoomAdmins.Action.BanPermanent => Ban(target, true),
            RoomAdmins.Action.TeamHeal => TeamHeal(),
            RoomAdmins.Action.TeamRevive => TeamRevive(),
            RoomAdmins.Action.TeamToTruck => ReturnTeamToTruck().Sent > 0,
            _ => false
        };
    }

    /// <summary>
    /// When PlayerBans.Instance is null, the result is treated as "playerActionUnavailable" and
    /// returns false. Both an applied ban and one waiting for the kick count as success.
    /// </summary>
    private bool Ban(PlayerSummary target, bool permanent)
    {
        var result = PlayerBans.Instance?.Ban(target, permanent) ?? "playerActionUnavailable";
        return result is "banApplied" or "banWaitingForKick";
    }

    /// <summary>
    /// Only players flagged NeedsHealing are tried. Because |= does not short-circuit, every
    /// eligible player is attempted, and the result is true when at least one heal was dispatched.
    /// These heals carry no operator name.
    /// </summary>
    private bool TeamHeal()
    {
        PlayerRoster.ReadInto(roster);
        var sent = false;
        foreach (var player in roster)
        {
            if (player.NeedsHealing)
            {
                sent |= Heal(player);
            }
        }
        return sent;
    }

    /// <summary>
    /// Each revivable player is attempted. The result is true only if at least one revive came back
    /// as Revived; a result of Unconfirmed does not count.
    /// </summary>
    private bool TeamRevive()
    {
        PlayerRoster.ReadInto(roster);
        var confirmed = false;
        foreach (var player in roster)
        {
            if (player.CanRevive)
            {
                confirmed |= RevivePlayer(player) == ReviveResult.Revived;
            }
        }
        return confirmed;
    }

    /// <summary>
    /// Returns null on a room mismatch, on an exception, or when TryCopy itself yields null; the
    /// log message tells these last two cases apart. The roster is not invalidated here.
    /// </summary>
    internal (bool Changed, int Equipped, int Skipped)? CopyPlayerOutfit(
        PlayerSummary player)
    {
        if (!ReferenceEquals(RoomControls.CurrentRoom, observedRoom()))
        {
            return null;
        }

        try
        {
            var result = PlayerOutfit.TryCopy(player);
            logger.LogInfo(
                result is { } copied
                    ? $"Copy outfit actor={player.ActorNumber}, changed={copied.Changed}, " +
                      $"equipped={copied.Equipped}, skipped={copied.Skipped}."
                    : $"Copy outfit actor={player.ActorNumber}: could not confirm local outfit.");
            return result;
        }
        catch (Exception exception)
        {
            logger.LogError(
                $"Copy outfit actor={player.ActorNumber} failed: {exception}");
            return null;
        }
    }
}
