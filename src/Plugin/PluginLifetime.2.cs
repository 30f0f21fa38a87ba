// Deterministic plugin teardown for Harmony patches and native UI.

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace RoomTools.Plugin;

// Keeps patch and native-UI install/remove pairs adjacent and tears them down in reverse order.
// Dependency modules register themselves independently so an API mismatch can degrade gracefully.
internal sealed class PluginLifetime : IDisposable
{
    private readonly string pluginId;
    private readonly ManualLogSource logger;
    /// <summary>
    /// A stack so that teardown runs in reverse order of registration.
    /// </summary>
    private readonly Stack<Action> cleanup = new();

    internal PluginLifetime(string pluginId, ManualLogSource logger)
    {
        this.pluginId = pluginId;
        this.logger = logger;
    }

    // Registers a release action; releases run in reverse registration order on Dispose.
    internal void Add(Action release) => cleanup.Push(release);

    // Returns false when a dependency-specific hook signature does not match the installed game.
    internal bool Install(string name, Action<Harmony> install, Action release = null)
    {
        // A separate Harmony ID per group means UnpatchSelf removes only this group's hooks.
        var harmony = new Harmony($"{pluginId}.{name}");
        void Release()
        {
            try
            {
                release?.Invoke();
            }
            catch (Exception releaseError)
            {
                logger.LogWarning($"Could not release RoomTools patch group {name}: {releaseError}");
            }
            finally
            {
                // Always unpatch last, after group-specific release, and even if release
                // itself threw — a release error must not orphan the patch group's hooks.
                try
                {
                    harmony.UnpatchSelf();
                }
                catch (Exception unpatchError)
                {
                    logger.LogWarning($"Could not unpatch RoomTools group {name}: {unpatchError}");
                }
            }
        }
        try
        {
            install(harmony);
            // Queued only after a successful install. A failed install is released below instead,
            // so no group is ever released twice.
            cleanup.Push(Release);
            return true;
        }
        catch (Exception e)
        {
            logger.LogWarning($"RoomTools patch group {name} is unavailable: {e}");
            // Install may have applied some hooks before throwing, so `release` must tolerate a
            // partially installed group.
            Release();
            return false;
        }
    }

    public void Dispose()
    {
        // A failing release does not stop the rest. The stack is emptied as it goes, so a second
        // Dispose does nothing.
        while (cleanup.TryPop(out var release))
            try
            {
                release();
            }
            catch (Exception error)
            {
                logger.LogWarning($"Could not unload a RoomTools module: {error}");
            }
    }
}
