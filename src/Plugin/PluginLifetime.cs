/*
 * Collects undo actions for the plugin's features and runs them in reverse order when disposed.
 * Install gives each named patch group its own Harmony instance and runs the group's setup. On
 * success it queues a release that runs the group's own cleanup and then removes that instance's
 * patches. On failure it runs the same cleanup at once and returns false, so one broken group does
 * not stop the others. Add queues plain cleanup actions on the same stack, so everything unwinds
 * last-in, first-out.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace RoomTools.Plugin;

internal sealed class PluginLifetime : IDisposable
{
    private readonly string pluginId;
    private readonly ManualLogSource logger;
    /// <summary>
    /// Last-in, first-out, so Dispose undoes work in the reverse of the order it was registered.
    /// </summary>
    private readonly Stack<Action> cleanup = new();

    internal PluginLifetime(string pluginId, ManualLogSource logger)
    {
        this.pluginId = pluginId;
        this.logger = logger;
    }

    internal void Add(Action release) => cleanup.Push(release);

    internal bool Install(string name, Action<Harmony> install, Action release = null)
    {
        // The Harmony id is the plugin id plus the group name: a plugin id P and the name "bans"
        // give "P.bans". UnpatchSelf therefore removes only this group's patches.
        Harmony harmony = new(pluginId + "." + name);
        try
        {
            install(harmony);
            // Queued only after install returns without throwing. The finally block still attempts
            // UnpatchSelf when the group's own release throws.
            cleanup.Push(() =>
            {
                try
                {
                    release?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.LogWarning($"Could not release RoomTools patch group {name}: {ex}");
                }
                finally
                {
                    try
                    {
                        harmony.UnpatchSelf();
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning($"Could not unpatch RoomTools group {name}: {ex}");
                    }
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            // Install may have applied some patches or set state before throwing, so the same
            // release and unpatch run here immediately instead of being queued.
            logger.LogWarning($"RoomTools patch group {name} is unavailable: {ex}");
            try
            {
                release?.Invoke();
            }
            catch (Exception releaseFailure)
            {
                logger.LogWarning($"Could not release RoomTools patch group {name}: {releaseFailure}");
            }
            finally
            {
                try
                {
                    harmony.UnpatchSelf();
                }
                catch (Exception releaseFailure)
                {
                    logger.LogWarning($"Could not unpatch RoomTools group {name}: {releaseFailure}");
                }
            }
            return false;
        }
    }

    public void Dispose()
    {
        // TryPop empties the stack, so a second Dispose does nothing. An action that throws is
        // logged and the loop moves on to the next one.
        while (cleanup.TryPop(out Action release))
        {
            try
            {
                release();
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Could not unload a RoomTools module: {ex}");
            }
        }
    }
}
