/*
 * Remembers which generated level has already been checked for a first checkpoint, creating a save
 * slot and an initial save once per level, and reloads that slot when its saved run level matches
 * the run's progress. EnsureFirstCheckpoint can be called repeatedly and returns early until every
 * game condition holds; Reset clears the remembered level so that a new round is checked again.
 * Both operations log and swallow exceptions instead of throwing.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Photon.Realtime;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Saves;

/// <summary>
/// The run's level checkpointing: an immediate first checkpoint for each
/// generated level, and <see cref="RestoreCheckpoint"/> to reload the active
/// save slot at the start of the current level.
/// </summary>
internal sealed class RunCheckpoints
{
    private readonly ManualLogSource logger;
    /// <summary>
    /// Compared by reference with the current LevelGenerator, so a newly generated level instance
    /// triggers a fresh check.
    /// </summary>
    private LevelGenerator checkpointCheckedFor;

    internal RunCheckpoints(ManualLogSource logger, bool available)
    {
        this.logger = logger;
        Available = available;
    }

    internal bool Available { get; }

    /// <summary>New round: forget which level already got its first checkpoint.</summary>
    internal void Reset()
    {
        checkpointCheckedFor = null;
    }

    /// <summary>
    /// Once per generated level of an active round with a living player, make sure the
    /// run has a save slot (in multiplayer only when the host room has a public name)
    /// and save a checkpoint for it if none exists yet.
    /// </summary>
    internal void EnsureFirstCheckpoint()
    {
        LevelGenerator level = LevelGenerator.Instance;
        StatsManager stats = StatsManager.instance;
        // The comparison uses Unity's object equality operator, which LevelGenerator inherits.
        if (!(Available && level && level.Generated && level != checkpointCheckedFor
              && RoundControls.CanEdit && PlayerRoster.IsActiveRound() && stats && PlayerRoster.HasLivingPlayer()))
        {
            return;
        }

        // The level is marked before the try, so a level whose check returns early or throws is
        // not checked again.
        checkpointCheckedFor = level;
        try
        {
            string slot = SaveProtectionPatch.ActiveSlot(stats);
            if (string.IsNullOrEmpty(slot))
            {
                if (GameManager.Multiplayer() && (RoomControls.HostRoom is not { } room || RoomControls.PublicRoomName(room) == null))
                {
                    // Returning here still leaves this level marked as checked.
                    return;
                }

                SemiFunc.SaveFileCreate();
                slot = SaveProtectionPatch.ActiveSlot(stats);
            }

            if (string.IsNullOrEmpty(slot)) return;
            string persistentData = Application.persistentDataPath;
            if (!SaveFiles.HasCheckpoint(persistentData, slot)) stats.SaveFileSave();
            // The second HasCheckpoint call reports whether this save actually produced a
            // checkpoint.
            logger.LogInfo($"Active save slot={slot}, checkpointExists={SaveFiles.HasCheckpoint(persistentData, slot)}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not establish the first checkpoint: {exception}");
        }
    }

    /// <summary>
    /// Reloads the active save slot when it holds a checkpoint whose run level equals
    /// the run's completed level count, i.e. the start of the current level.
    /// Otherwise logs a warning and leaves the live run stats in place.
    /// </summary>
    internal void RestoreCheckpoint(RunManager run)
    {
        string slot;
        if (!(Available && StatsManager.instance && (slot = SaveProtectionPatch.ActiveSlot(StatsManager.instance)) is { Length: > 0 }))
        {
            return;
        }

        try
        {
            string persistentData = Application.persistentDataPath;
            // For example, with two levels completed, a checkpoint whose run level parses to 2 is
            // reloaded and logged as level 3; a missing or unparsable run level, or any other
            // number, leads to the warning.
            if (!(SaveFiles.HasCheckpoint(persistentData, slot)
                  && int.TryParse(StatsManager.instance.SaveFileGetRunLevel(slot, string.Empty), out int checkpointLevel)
                  && checkpointLevel == run.levelsCompleted))
            {
                logger.LogWarning(
                    $"No checkpoint for level {run.levelsCompleted + 1} in {slot}. Restarting the current map with live run stats.");
                return;
            }

            StatsManager.instance.LoadGame(
                slot,
                StatsManager.instance.SaveFileGetBackups(slot, Path.Combine(persistentData, "saves")));
            logger.LogInfo($"Restored save slot={slot}, restarting {run.levelCurrent.name}, level={checkpointLevel + 1}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not restore checkpoint {slot}: {exception}");
        }
    }
}
