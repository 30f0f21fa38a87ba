/*
 * Holds the revival settings bound to the BepInEx config, and the per-avatar death timers that
 * drive automatic revival. Tick is called repeatedly with the current player list and the clock.
 * It records when each revivable player was first seen and uses the trigger mode to decide whether
 * the countdown or the discovery has fired. It then calls the supplied revive delegate once for
 * each death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoomTools.Game;
using RoomTools.Localization;

namespace RoomTools.Features.Players;

sealed class ReviveRules
{
    public ConfigEntry<bool> AutoRevive { get; }
    public ConfigEntry<Mode> TriggerMode { get; }
    public ConfigEntry<int> Delay { get; }
    public ConfigEntry<RevivalLocation> RevivalPosition { get; }
    public ConfigEntry<int> RevivalHealth { get; }
    /// <summary>
    /// Maps an avatar id to the time its death was first seen; positive infinity marks a death
    /// already passed to the revive delegate, so it is skipped until the player stops being
    /// revivable.
    /// </summary>
    readonly Dictionary<int, float> deaths = new();

    public ReviveRules(ConfigFile config)
    {
        AutoRevive = config.Bind("Revival", "Automatic", false,
            "Revive dead players during an active level.");
        TriggerMode = config.Bind("Revival", "Mode", Mode.Countdown,
            "Automatic revival trigger.");
        Delay = config.Bind("Revival", "Delay", 5,
            new ConfigDescription("Seconds after the death head is ready.", new AcceptableValueRange<int>(0, 60)));
        RevivalPosition = config.Bind("Revival", "Location", RevivalLocation.Truck,
            "Revival location.");
        RevivalHealth = config.Bind("Revival", "HealthPercent", 50,
            new ConfigDescription("Percentage of maximum health after manual or automatic revival.",
                new AcceptableValueRange<int>(1, 100)));
        // Toggling automatic revival drops every timer, so countdowns restart on the next Tick
        // instead of firing at once for long-dead players.
        AutoRevive.SettingChanged += (_, _) => Reset();
    }

    public int HealthPercent => RevivalHealth.Value;
    public bool Automatic => AutoRevive.Value;
    /// <summary>
    /// An out-of-range stored value falls back to DeathHead, not to the bound default Truck.
    /// </summary>
    public RevivalLocation Location =>
        Enum.IsDefined(typeof(RevivalLocation), RevivalPosition.Value)
            ? RevivalPosition.Value : RevivalLocation.DeathHead;
    public Mode Trigger => Enum.IsDefined(typeof(Mode), TriggerMode.Value) ? TriggerMode.Value : Mode.Countdown;

    public bool UsesCountdown => Trigger is Mode.Countdown or Mode.Either;

    public bool UsesDiscovery => Trigger is Mode.Discovered or Mode.Either;

    public static bool CanConfigure()
        => RoomControls.CurrentRoom == null || RoomControls.HostRoom != null
            || RoomAdmins.CanAdminRequest;

    public bool CanEditOptions() => CanConfigure() && Automatic;

    /// <summary>
    /// Returns true while any countdown is pending or a revive succeeded this tick; with Mode.None
    /// both flags are false, so no revive is attempted. Example: with Delay 5 and a death first
    /// seen at now 10, the revive fires on the first tick where now reaches 15.
    /// </summary>
    public bool Tick(IReadOnlyList<PlayerSummary> players, float now, Func<PlayerSummary, ReviveResult> revive)
    {
        bool active = false;
        bool countdown = UsesCountdown;
        bool discovery = UsesDiscovery;
        foreach (var player in players)
            if (!player.CanRevive)
            {
                deaths.Remove(player.AvatarId);
                // Dropping the entry means a later death starts a fresh timer.
                active |= countdown && player.DeathHeadAppearing;
            }
            else
            {
                if (!deaths.TryGetValue(player.AvatarId, out var started))
                    deaths[player.AvatarId] = started = now;
                if (float.IsPositiveInfinity(started)) continue;
                bool discovered = discovery && player.DeathHeadSeen;
                bool elapsed = countdown && now - started >= Delay.Value;
                if (discovered || elapsed)
                {
                    deaths[player.AvatarId] = float.PositiveInfinity;
                    active |= revive(player) == ReviveResult.Revived;
                }
                else active |= countdown;
            }

        // Removes timers for avatars that are no longer listed; ToArray copies the keys first
        // because the dictionary cannot change while it is being enumerated.
        if (deaths.Count > 0)
            foreach (int id in deaths.Keys.Where(id => !players.Any(player => player.AvatarId == id)).ToArray())
                deaths.Remove(id);
        return active;
    }

    public void Reset() => deaths.Clear();

    public enum Mode
    {
        Countdown,
        Discovered,
        Either,
        None
    }
}
