using System;
using System.IO;
using BepInEx.Logging;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Saves;

// Per-level save checkpoints for runs.
internal sealed class RunCheckpoints(ManualLogSource logger, bool available)
{
    // When false, checkpoints are neither created nor restored.
    internal bool Available { get; } = available;

    // Forget the per-level marker between runs.
    internal void Reset() => checkpointCheckedFor = null;

    // Once per generated level: creates the active save slot when none exists
    // and writes its first checkpoint if the slot has none yet.
    internal void EnsureFirstCheckpoint()
    {
        // The Unity object truth checks below also treat destroyed instances as missing.
        var generator = LevelGenerator.Instance;
        var stats = StatsManager.instance;
        if (!Available
            || !generator
            || !generator.Generated
            || generator == checkpointCheckedFor
            || !RoundControls.CanEdit
            || !PlayerRoster.IsActiveRound()
            || !stats
            || !PlayerRoster.HasLivingPlayer())
            return;
        // Set before the try, so a level is attempted once even if creating or saving throws.
        checkpointCheckedFor = generator;
        try
        {
            var slot = SaveProtectionPatch.ActiveSlot(stats);
            if (string.IsNullOrEmpty(slot))
            {
                // In multiplayer a slot is only created for a hosted public room.
                if (GameManager.Multiplayer()
                    && (RoomControls.HostRoom is not { } currentRoom
                        || RoomControls.PublicRoomName(currentRoom) is null))
                {
                    return;
                }
                // Creating the slot can still leave no active slot, which the next check handles.
                SemiFunc.SaveFileCreate();
                slot = SaveProtectionPatch.ActiveSlot(stats);
            }
            if (string.IsNullOrEmpty(slot))
                return;
            // An existing checkpoint is kept; only a slot without one gets its first save.
            if (!SaveFiles.HasCheckpoint(Application.persistentDataPath, slot))
                stats.SaveFileSave();
            logger.LogInfo(
                $"Active save slot={slot}, checkpointExists="
                + $"{SaveFiles.HasCheckpoint(Application.persistentDataPath, slot)}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not establish the first checkpoint: {exception}");
        }
    }

    // Loads the active slot's checkpoint when it belongs to the current level;
    // otherwise the current map restarts with live run stats.
    internal void RestoreCheckpoint(RunManager run)
    {
        var stats = StatsManager.instance;
        string? slot;
        // The slot is read only when checkpoints are available and stats exist.
        if (!Available || !stats || string.IsNullOrEmpty(slot = SaveProtectionPatch.ActiveSlot(stats)))
            return;
        try
        {
            var gameData = Application.persistentDataPath;
            // The checkpoint must record the current completed-level count. With levelsCompleted
            // 2, the stored run level must be 2, and the log calls it level 3.
            if (!SaveFiles.HasCheckpoint(gameData, slot)
                || !int.TryParse(stats.SaveFileGetRunLevel(slot, string.Empty), out var checkpointLevel)
                || checkpointLevel != run.levelsCompleted)
            {
                logger.LogWarning(
                    $"No checkpoint for level {run.levelsCompleted + 1} in {slot}. "
                    + "Restarting the current map with live run stats.");
                return;
            }
            // Backups are listed from the game's saves folder for this slot.
            stats.LoadGame(
                slot,
                stats.SaveFileGetBackups(slot, Path.Combine(gameData, "saves")));
            logger.LogInfo(
                $"Restored save slot={slot}, restarting {run.levelCurrent.name}, level={checkpointLevel + 1}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not restore checkpoint {slot}: {exception}");
        }
    }

    private readonly ManualLogSource logger = logger;
    private LevelGenerator? checkpointCheckedFor;
}
