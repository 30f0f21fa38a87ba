/*
 * Patches the game's save handling. Automatic deletion of a save can be blocked by a preference,
 * and an arena reset as host reserves a fresh timestamped slot. SaveFileSave edits savedLobbyTypes
 * only for the length of the write, and a wipe restart keeps the stored charging station total.
 * The fields are read by reflection; ActiveSlot returns the current slot name, or null when that
 * field holds no string.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Realtime;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

internal static class SaveProtectionPatch
{
    private static readonly FieldInfo ActiveSave = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
    private static readonly FieldInfo LobbyType = AccessTools.Field(typeof(GameManager), "lobbyType");
    private static readonly FieldInfo PreviousLevel =
        AccessTools.Field(typeof(RunManager), "levelPrevious");
    private static ConfigEntry<bool> preventDeletion;

    internal static bool Available => preventDeletion is not null;

    internal static string ActiveSlot(StatsManager stats) => ActiveSave?.GetValue(stats) as string;

    internal static void Install(Harmony harmony, ConfigEntry<bool> preference)
    {
        // Checked before any patch is applied, so a missing field leaves the game unpatched and
        // Available false.
        if (ActiveSave is null || LobbyType is null || PreviousLevel is null)
            throw new MissingFieldException("Save slot, lobby type or previous level field unavailable.");
        harmony.PatchAll(typeof(PreventAutomaticDeletion));
        harmony.PatchAll(typeof(CheckpointWrite));
        harmony.PatchAll(typeof(KeepCheckpointCharge));
        harmony.PatchAll(typeof(SeparateRunAfterArena));
        preventDeletion = preference;
    }

    internal static void Uninstall() => preventDeletion = null;

    [HarmonyPatch(typeof(DataDirector), nameof(DataDirector.SaveDeleteCheck), typeof(bool))]
    private static class PreventAutomaticDeletion
    {
        /// <summary>
        /// Skips SaveDeleteCheck only while the preference is true. Before install or after
        /// uninstall, the check runs.
        /// </summary>
        private static bool Prefix() => preventDeletion?.Value != true;
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ResetProgress))]
    private static class SeparateRunAfterArena
    {
        private static void Postfix()
        {
            var stats = StatsManager.instance;
            string slot;
            // Runs only in the arena, as master client or in singleplayer, and only with a current
            // slot name.
            if (stats && RunManager.instance && SemiFunc.RunIsArena() && SemiFunc.IsMasterClientOrSingleplayer()
                && !string.IsNullOrEmpty(slot = ActiveSlot(stats)))
            {
                try
                {
                    // Nothing is reserved when the current slot has no checkpoint yet.
                    if (!SaveFiles.HasCheckpoint(Application.persistentDataPath, slot))
                        return;
                    var timestamp = DateTime.Now;
                    string next;
                    // Names are built from local time to the second. A clash with the current slot
                    // or with an existing checkpoint steps one second ahead, so a taken name
                    // ending in _59 is followed by the next minute's _00.
                    do
                    {
                        next = "REPO_SAVE_" + timestamp.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
                        timestamp = timestamp.AddSeconds(1);
                    } while (next == slot || SaveFiles.HasCheckpoint(Application.persistentDataPath, next));

                    stats.SaveFileCreate(next, false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"RoomTools could not reserve a new save slot after the arena: {ex}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileSave))]
    private static class CheckpointWrite
    {
        /// <summary>
        /// Changes savedLobbyTypes only for this write. At a run boundary (in the arena now, or
        /// coming from an arena level) or during a wipe restart, the current lobby type is removed.
        /// Otherwise, in a public lobby with a named public host room, it is added when absent.
        /// __state holds the list, the lobby and the original index, and stays null when nothing
        /// changed.
        /// </summary>
        private static void Prefix(
            StatsManager __instance,
            out (List<GameManager.LobbyTypes> List, GameManager.LobbyTypes Lobby, int Index)? __state)
        {
            __state = null;
            if (!GameManager.instance
                || LobbyType?.GetValue(GameManager.instance) is not GameManager.LobbyTypes lobby
                || __instance.savedLobbyTypes is not { } list)
                return;

            var originalIndex = list.IndexOf(lobby);
            var currentRun = RunManager.instance;
            var runBoundary = currentRun
                && (SemiFunc.RunIsArena()
                    || PreviousLevel?.GetValue(currentRun) is Level previousLevel && previousLevel && SemiFunc.IsLevelArena(previousLevel));
            var leavingCheckpoint = runBoundary || WipeRestartPatch.RestartingAfterWipe;
            if (leavingCheckpoint && originalIndex >= 0)
            {
                list.RemoveAt(originalIndex);
                __state = (list, lobby, originalIndex);
            }
            else if (!leavingCheckpoint && originalIndex < 0 && lobby == GameManager.LobbyTypes.Public
                     && RoomControls.HostRoom is { } room && !string.IsNullOrEmpty(RoomControls.PublicRoomName(room)))
            {
                list.Add(lobby);
                __state = (list, lobby, originalIndex);
            }
        }

        /// <summary>
        /// As a finalizer, it restores the list even when SaveFileSave throws.
        /// </summary>
        private static void Finalizer((List<GameManager.LobbyTypes> List, GameManager.LobbyTypes Lobby, int Index)? __state)
        {
            if (__state is not { } value)
                return;
            // An index below zero means the lobby was added, so it is removed again; otherwise it
            // goes back at its old index. For example, [A, Public, B] with Public removed at 1 is
            // [A, B] for the write and [A, Public, B] afterwards.
            if (value.Index < 0)
                value.List.Remove(value.Lobby);
            else
                value.List.Insert(value.Index, value.Lobby);
        }
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetRunStatSet))]
    private static class KeepCheckpointCharge
    {
        /// <summary>
        /// During a wipe restart, the charging station total sent to SetRunStatSet is replaced by
        /// the value already in runStats.
        /// </summary>
        private static void Prefix(string statName, ref int value)
        {
            if (WipeRestartPatch.RestartingAfterWipe && statName == "chargingStationChargeTotal"
                && StatsManager.instance && StatsManager.instance.runStats.TryGetValue(statName, out var saved))
            {
                value = saved;
            }
        }
    }
}
