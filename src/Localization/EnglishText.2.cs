/*
 * Holds the English UI string table. It serves both as the strings of UiLanguage.English and as
 * the fallback the UiText indexer reads whenever the active language lacks a key.
 */
using System.Collections.Generic;

namespace RoomTools.Localization;

internal static class EnglishText {
    /// <summary>
    /// Every key a caller asks for must exist here or in the active table, since the fallback
    /// lookup throws KeyNotFoundException otherwise. The description embeds Unity rich-text color
    /// and bold tags, so it relies on rich-text rendering. midRunRoomNamePrefix is also used by
    /// WithLateJoinPrefix to recognise names that already carry a prefix. If the same key appears
    /// twice, the type fails to initialize.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Strings = new Dictionary<string, string>
    {
        ["description"] = "\nRoom-owner controls for single spawning and gentle match pacing.\nToggle: <color=#FFD700><b>F8</b></color>\n\nCreated by Altetro\nFuture updates by Obsazo and Veldadex",
        ["pages"] = "RoomTools features",
        ["level"] = "Level",
        ["loading"] = "Generating level",
        ["enemies"] = "Enemies",
        ["items"] = "Items",
        ["late"] = "Lag",
        ["colorCaption"] = "Color:",
        ["selectColor"] = "Select Color",
        ["rain"] = "Apocalypse Module",
        ["noPermission"] = "- No Permission -",
        ["notSet"] = "Not set",
        ["midRunRoomNamePrefix"] = "[Mid-run]",

        ["spawnTitle"] = "Spawning",
        ["enemiesTab"] = "Enemy",
        ["itemsTab"] = "Items",
        ["quickSearch"] = "Quick search",
        ["destinationField"] = "DESTINATION",
        ["destinationHost"] = "Near the host's current position",
        ["destinationCamera"] = "In front of the host camera's current position",
        ["destinationPlayer"] = "Near teammate's position",
        ["toggleSparkle"] = "Sparkle effect",
        ["toggleFreeze"] = "Frozen",
        ["toggleGroupSpawn"] = "Random spawning (ZalneZo)",
        ["groupSpawnPreview"] = "Random rate ~ 20%",
        ["toggleRepeat"] = "Repeat",
        ["toggleAddToRun"] = "Add to current run",
        ["toggleFriendly"] = "Friendly",
        ["teammateField"] = "TEAMMATE",
        ["noTeammate"] = "None",

        ["sceneItemOrb"] = "Orb",
        ["sceneItemCosmeticBox"] = "Cosmetic box",
        ["itemDriveableVehicles"] = "Driveable vehicle",
        ["itemHandCarts"] = "Hand cart",

        ["playersTitle"] = "Quick player controls",
        ["groupVolume"] = "GROUP VOLUME",
        ["groupVolumeMode"] = "Applies to new voice versions about 5 seconds later",
        ["volumeOverlay"] = "Volume overlay",
        ["volumeMaximum"] = "Maximum volume",
        ["volumeDisable"] = "Disabled",
        ["volumeDontHear"] = "Don't hear self",
    };
}
