/*
 * Holds the automatic-revival settings and decides on each tick which dead players to revive. Tick
 * records when each revivable avatar was first seen, revives it once discovery or the countdown
 * allows, and then marks it so it is tried only once until it stops being revivable. It returns
 * whether a revival is still waiting or has just succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace RoomTools.Features.Players;

internal sealed class ReviveRules
{
    internal enum Mode { Countdown, Discovered, Either, None }
    /// <summary>
    /// Avatar id to the time the player was first seen revivable, or positive infinity once a
    /// revive has been attempted.
    /// </summary>
    private readonly Dictionary<int, float> deaths = new();
    internal ReviveRules(ConfigFile config)
    {
        AutoRevive = config.Bind("Revival", "Automatic", false, "Revive dead players during an active level.");
        TriggerMode = config.Bind("Revival", "Mode", Mode.Countdown, "Automatic revival trigger.");
        Delay = config.Bind("Revival", "Delay", 5, new ConfigDescription("Seconds after the death head is ready.", new AcceptableValueRange<int>(0, 60)));
        RevivalPosition = config.Bind("Revival", "Location", RevivalLocation.DeathHead, "Revival location.");
        RevivalHealth = config.Bind("Revival", "HealthPercent", 1, new ConfigDescription("Percentage of maximum health after manual or automatic revival.", new AcceptableValueRange<int>(1, 100)));
        // Switching automatic revival on or off clears tracked deaths so that countdowns start
        // fresh.
        AutoRevive.SettingChanged += (_, _) => Reset();
    }
    internal ConfigEntry<bool> AutoRevive { get; }
    internal ConfigEntry<Mode> TriggerMode { get; }
    internal ConfigEntry<int> Delay { get; }
    internal ConfigEntry<RevivalLocation> RevivalPosition { get; }
    internal ConfigEntry<int> RevivalHealth { get; }
    internal int HealthPercent => RevivalHealth.Value;
    internal bool Automatic => AutoRevive.Value;
    /// <summary>
    /// Enum values in the config that are not defined fall back to the default.
    /// </summary>
    internal RevivalLocation Location => Enum.IsDefined(typeof(RevivalLocation), RevivalPosition.Value) ? RevivalPosition.Value : RevivalLocation.DeathHead;
    internal Mode Trigger => Enum.IsDefined(typeof(Mode), TriggerMode.Value) ? TriggerMode.Value : Mode.Countdown;
    internal bool UsesCountdown => Trigger is Mode.Countdown or Mode.Either;
    internal bool UsesDiscovery => Trigger is Mode.Discovered or Mode.Either;
    internal static bool CanConfigure() => Game.RoomControls.CurrentRoom == null
        || Game.RoomControls.HostRoom != null
        || Game.RoomAdmins.CanAdminRequest;
    internal bool CanEditOptions() => CanConfigure() && Automatic;
    internal bool Tick(IReadOnlyList<PlayerSummary> players, float now, Func<PlayerSummary, ReviveResult> revive)
    {
        var pending = false;
        var countdown = UsesCountdown;
        var discovery = UsesDiscovery;
        foreach (var player in players)
        {
            if (!player.CanRevive)
            {
                // Dropping the entry lets a later death start a new timer.
                deaths.Remove(player.AvatarId);
                // In countdown modes, a death head that is still appearing counts as pending.
                pending |= countdown && player.DeathHeadAppearing;
                continue;
            }

            if (!deaths.TryGetValue(player.AvatarId, out var diedAt))
                deaths[player.AvatarId] = diedAt = now;
            // A revive was already attempted for this death, so no retry is made.
            if (float.IsPositiveInfinity(diedAt))
                continue;

            var discovered = discovery && player.DeathHeadSeen;
            // For example, with a Delay of 5, a death first seen at 10 is due at now = 15.
            var timed = countdown && now - diedAt >= Delay.Value;
            if (discovered || timed)
            {
                // The player is marked before the callback runs, so a failed attempt is not
                // repeated.
                deaths[player.AvatarId] = float.PositiveInfinity;
                pending |= revive(player) == ReviveResult.Revived;
            }
            else
            {
                // Waiting for a countdown counts as pending; in Discovered mode waiting does not.
                pending |= countdown;
            }
        }

        if (deaths.Count <= 0)
            return pending;
        // Entries for avatars no longer in the list are removed; ToArray takes a copy of the keys
        // first because the dictionary cannot change while it is being enumerated.
        foreach (var id in deaths.Keys
                     .Where(id => !players.Any(player => player.AvatarId == id))
                     .ToArray())
        {
            deaths.Remove(id);
        }
        return pending;
    }
    internal void Reset() => deaths.Clear();
}
