/*
 * Intercepts failed level changes while revival in the level is possible. An automatic revival
 * reported by the poll cancels the change. Otherwise, when restart after wipe is on, the
 * checkpoint is restored and the change goes ahead as not failed, with RestartingAfterWipe true
 * during ChangeLevel for the save patches.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace RoomTools.Game;

[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
internal static class WipeRestartPatch
{
    internal static Func<bool> PollAutomaticRevival;
    internal static Action<RunManager> RestoreCheckpoint;
    internal static ConfigEntry<bool> RestartAfterWipe;
    internal static bool Available => RestartAfterWipe is not null;
    internal static bool RestartingAfterWipe { get; private set; }

    private static bool Prefix(
        RunManager __instance, bool _completedLevel, ref bool _levelFailed,
        RunManager.ChangeLevelType _changeLevelType, out bool __state)
    {
        __state = false;
        // Only a failed, non-completed level change of the Normal type is handled; everything else
        // runs natively.
        if (_completedLevel || !_levelFailed || _changeLevelType != RunManager.ChangeLevelType.Normal
            || !RoundControls.CanReviveInLevel)
        {
            return true;
        }

        if (PollAutomaticRevival?.Invoke() == true)
            return false;
        if (RestartAfterWipe?.Value != true)
            return true;

        RestoreCheckpoint?.Invoke(__instance);
        _levelFailed = false;
        RestartingAfterWipe = __state = true;
        return true;
    }

    /// <summary>
    /// __state marks the call that raised the flag, so only that call clears it, even if
    /// ChangeLevel throws.
    /// </summary>
    private static void Finalizer(bool __state)
    {
        if (__state)
            RestartingAfterWipe = false;
    }
}
