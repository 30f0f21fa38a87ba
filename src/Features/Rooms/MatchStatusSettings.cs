/*
 * Binds the overlay's eight preferences to the "MatchStatus" section of the BepInEx config file.
 * By default everything is on, the panel sits bottom left and notices last 10 s. Each property is
 * the live config entry: the page writes to it, the overlay reads it on every refresh, and BepInEx
 * stores the value in the file.
 */
using BepInEx.Configuration;

namespace RoomTools.Features.Rooms;

/// <summary>
/// Persisted in-match overlay preferences. The overlay reads these live on each refresh.
/// </summary>
internal sealed class MatchStatusSettings
{
    internal MatchStatusSettings(ConfigFile config)
    {
        Enabled = config.Bind("MatchStatus", "Enabled", true,
            "Show the match status HUD during gameplay.");
        Corner = config.Bind("MatchStatus", "Corner", MatchStatusCorner.BottomLeft,
            "Screen corner for the match status HUD.");
        Room = config.Bind("MatchStatus", "Room", true,
            "Show room name, occupancy and join status.");
        Players = config.Bind("MatchStatus", "Players", true,
            "Show the player list with health or life state.");
        PlayerHealth = config.Bind("MatchStatus", "PlayerHealth", true,
            "Show each player's current HP in the player list.");
        PlayerDistance = config.Bind("MatchStatus", "PlayerDistance", true,
            "Show each player's distance from you in the player list.");
        Notices = config.Bind("MatchStatus", "Notices", true,
            "Show player join and leave notices.");
        // The acceptable range makes BepInEx keep the value between 1 and 30, the same bounds as
        // the page's slider.
        NoticeSeconds = config.Bind("MatchStatus", "NoticeSeconds", 10,
            new ConfigDescription(
                "How long join and leave notices stay visible, in seconds.",
                new AcceptableValueRange<int>(1, 30)));
    }

    /// <summary>
    /// Get-only; each entry is bound once in the constructor.
    /// </summary>
    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<MatchStatusCorner> Corner { get; }
    internal ConfigEntry<bool> Room { get; }
    internal ConfigEntry<bool> Players { get; }
    internal ConfigEntry<bool> PlayerHealth { get; }
    internal ConfigEntry<bool> PlayerDistance { get; }
    internal ConfigEntry<bool> Notices { get; }
    internal ConfigEntry<int> NoticeSeconds { get; }
}
