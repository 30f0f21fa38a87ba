/*
 * Checks whether a save slot has its checkpoint file at saves/<slot>/<slot>.es3 under the game
 * data folder. Slot names that lack the REPO_SAVE_ prefix or are not a single plain file name
 * throw InvalidDataException; they never return false.
 */
using System;
using System.IO;

namespace RoomTools.Game;

internal static class SaveFiles
{
    internal static bool HasCheckpoint(string gameData, string slot) =>
        File.Exists(Path.Combine(SlotPath(gameData, slot), slot + ".es3"));

    private static string SlotPath(string gameData, string slot)
    {
        if (!slot.StartsWith("REPO_SAVE_", StringComparison.Ordinal) || !IsFileName(slot))
            throw new InvalidDataException("Invalid save slot name.");
        return Path.Combine(gameData, "saves", slot);
    }

    private static bool IsFileName(string name) =>
        !string.IsNullOrEmpty(name)
        && name == Path.GetFileName(name)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !name.EndsWith(".", StringComparison.Ordinal)
        && !name.EndsWith(" ", StringComparison.Ordinal);
}
