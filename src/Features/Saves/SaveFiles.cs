using System;
using System.IO;

namespace RoomTools.Features.Saves;

// Checks for save slot checkpoint files.
internal static class SaveFiles
{
    internal static bool HasCheckpoint(string gameData, string slot)
        => File.Exists(Path.Combine(SlotPath(gameData, slot), $"{slot}.es3"));

    private static string SlotPath(string gameData, string slot)
    {
        // This also rejects injected path syntax.
        if (!slot.StartsWith("REPO_SAVE_", StringComparison.Ordinal) || !IsFileName(slot))
            throw new InvalidDataException("Invalid save slot name.");
        return Path.Combine(gameData, "saves", slot);
    }

    // Cross-platform file name with no separator or relative/path syntax.
    private static bool IsFileName(string name) => !string.IsNullOrEmpty(name)
        && name == Path.GetFileName(name)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !name.EndsWith(".", StringComparison.Ordinal)
        && !name.EndsWith(" ", StringComparison.Ordinal);
}
