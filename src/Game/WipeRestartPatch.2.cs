/*
 * Intercepts RunManager.ChangeLevel when a normal level change is failing and in-level revival is
 * allowed. A pending automatic revival cancels the change. Otherwise, when enabled, a checkpoint
 * is restored and the change proceeds as not failed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace RoomTools.Game;

/// <summary>
/// Optionally restarts the current level after a wipe instead of failing it.
/// </summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
internal static class WipeRestartPatch
{
    /// <summary>
    /// Assigned from outside; when left null, that step is skipped.
    /// </summary>
    internal static Func<bool> PollAutomaticRevival;
    internal static Action<RunManager> RestoreCheckpoint;
    internal static ConfigEntry<bool> RestartAfterWipe;

    internal static bool Available => RestartAfterWipe is not null;
    internal static bool RestartingAfterWipe { get; private set; }

    private static bool Prefix(
        RunManager __instance,
        bool _completedLevel,
        ref bool _levelFailed,
        RunManager.ChangeLevelType _changeLevelType,
        out bool __state)
    {
        __state = false;
        if (_completedLevel
            || !_levelFailed
            || _changeLevelType
                != RunManager.ChangeLevelType.Normal
            || !RoundControls.CanReviveInLevel)
        {
            return true;
        }
        if (PollAutomaticRevival?.Invoke() == true)
        {
            return false;
        }
        if (RestartAfterWipe?.Value != true)
        {
            return true;
        }
        RestoreCheckpoint?.Invoke(__instance);
        _levelFailed = false;
        // RestartingAfterWipe stays true while the original ChangeLevel runs. The finalizer clears
        // it afterwards, even if that call throws.
        return RestartingAfterWipe = __state = true;
    }

    private static void Finalizer(bool __state)
    {
        if (__state)
        {
            RestartingAfterWipe = false;
        }
    }
}
