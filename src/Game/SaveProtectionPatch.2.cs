/*
 * Adds Harmony patches around saving. They can block automatic save deletion and move to a fresh
 * save slot after an arena reset. They also adjust the saved lobby types during a save write and
 * restore them afterwards, and keep the charging total unchanged during a wipe restart. Install
 * checks the reflected fields, applies the four patch classes and only then stores the preference.
 * Uninstall only clears the preference, so deletion runs again while the other patches stay
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Realtime;
using RoomTools.Features.Saves;
using UnityEngine;

namespace RoomTools.Game;

internal static class SaveProtectionPatch {
  private static readonly FieldInfo ActiveSave = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
  private static readonly FieldInfo LobbyType = AccessTools.Field(typeof(GameManager), "lobbyType");
  private static readonly FieldInfo PreviousLevel = AccessTools.Field(typeof(RunManager), "levelPrevious");
  /// <summary>
  /// Also serves as the installed flag read by Available.
  /// </summary>
  private static ConfigEntry<bool> preventDeletion;

  internal static bool Available => preventDeletion != null;

  internal static string ActiveSlot(StatsManager stats) =>
    ActiveSave?.GetValue(stats) as string;

  internal static void Install(Harmony harmony, ConfigEntry<bool> preference) {
    // Throws before any patch is applied, so a missing field leaves nothing half-installed.
    if (ActiveSave == null || LobbyType == null || PreviousLevel == null) {
      throw new MissingFieldException("Save slot, lobby type or previous level field unavailable.");
    }

    harmony.PatchAll(typeof(PreventAutomaticDeletion));
    harmony.PatchAll(typeof(CheckpointWrite));
    harmony.PatchAll(typeof(KeepCheckpointCharge));
    harmony.PatchAll(typeof(SeparateRunAfterArena));
    preventDeletion = preference;
  }

  internal static void Uninstall() => preventDeletion = null;

  [HarmonyPatch(typeof(DataDirector), "SaveDeleteCheck", new[] { typeof(bool) })]
  private static class PreventAutomaticDeletion {
    // Skips the original deletion check only while the preference exists and is set to true.
    private static bool Prefix() => preventDeletion?.Value != true;
  }

  [HarmonyPatch(typeof(RunManager), "ResetProgress")]
  private static class SeparateRunAfterArena {
    private static void Postfix() {
      StatsManager stats = StatsManager.instance;
      string previousSlot;
      // Acts only after a reset in the arena, as host or in single player, with a non-empty active
      // slot.
      if (!stats ||
          !RunManager.instance ||
          !SemiFunc.RunIsArena() ||
          !SemiFunc.IsMasterClientOrSingleplayer() ||
          (previousSlot = ActiveSlot(stats)) is not { Length: > 0 }) {
        return;
      }

      try {
        if (!SaveFiles.HasCheckpoint(Application.persistentDataPath, previousSlot)) {
          return;
        }

        // Names are stamped from local time to the second. Each clash with the previous slot or an
        // existing checkpoint moves the stamp forward one second until a free name is found.
        DateTime candidateAt = DateTime.Now;
        string candidate;
        do {
          candidate = "REPO_SAVE_" + candidateAt.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
          candidateAt = candidateAt.AddSeconds(1);
        } while (candidate == previousSlot ||
          SaveFiles.HasCheckpoint(Application.persistentDataPath, candidate));
        stats.SaveFileCreate(candidate, false);
      } catch (Exception exception) {
        // Errors are logged rather than rethrown, so the reset itself still completes.
        Debug.LogWarning($"RoomTools could not reserve a new save slot after the arena: {exception}");
      }
    }
  }

  [HarmonyPatch(typeof(StatsManager), "SaveFileSave")]
  private static class CheckpointWrite {
    /// <summary>
    /// When restarting after an arena or a wipe, the current lobby type is removed while saving.
    /// For a private lobby that has a public room name and is not yet listed, the type is added
    /// instead. __state keeps the list, type and original index for Finalizer.
    /// </summary>
    private static void Prefix(
      StatsManager __instance,
      out (List<GameManager.LobbyTypes> LobbyTypes, GameManager.LobbyTypes LobbyType, int Index)? __state
    ) {
      __state = null;
      if (!GameManager.instance ||
          LobbyType?.GetValue(GameManager.instance) is not GameManager.LobbyTypes lobbyType ||
          __instance.savedLobbyTypes is not { } savedLobbyTypes) {
        return;
      }

      int index = savedLobbyTypes.IndexOf(lobbyType);
      bool restartingLevel = RunManager.instance && (
        SemiFunc.RunIsArena() ||
        PreviousLevel?.GetValue(RunManager.instance) is Level previousLevel &&
        previousLevel &&
        SemiFunc.IsLevelArena(previousLevel)
      ) || WipeRestartPatch.RestartingAfterWipe;

      if (restartingLevel && index >= 0) {
        savedLobbyTypes.RemoveAt(index);
        __state = (savedLobbyTypes, lobbyType, index);
        return;
      }

      if (!restartingLevel &&
          index < 0 &&
          lobbyType == GameManager.LobbyTypes.Private &&
          RoomControls.HostRoom != null &&
          !string.IsNullOrEmpty(RoomControls.PublicRoomName(RoomControls.HostRoom))) {
        savedLobbyTypes.Add(lobbyType);
        __state = (savedLobbyTypes, lobbyType, index);
      }
    }

    /// <summary>
    /// Runs even if the save throws. A negative index means the type was added, so it is removed;
    /// otherwise it is reinserted at its old place, so [A, B] saved as [A] becomes [A, B] again.
    /// </summary>
    private static void Finalizer((List<GameManager.LobbyTypes> LobbyTypes, GameManager.LobbyTypes LobbyType, int Index)? __state) {
      if (__state is not { } capturedState) {
        return;
      }

      if (capturedState.Index < 0) {
        capturedState.LobbyTypes.Remove(capturedState.LobbyType);
      } else {
        capturedState.LobbyTypes.Insert(capturedState.Index, capturedState.LobbyType);
      }
    }
  }

  [HarmonyPatch(typeof(PunManager), "SetRunStatSet")]
  private static class KeepCheckpointCharge {
    private static void Prefix(string statName, ref int value) {
      // During a wipe restart, the incoming charge total is replaced with the current run stat, so
      // the write leaves the value unchanged.
      if (WipeRestartPatch.RestartingAfterWipe &&
          statName == "chargingStationChargeTotal" &&
          StatsManager.instance &&
          StatsManager.instance.runStats.TryGetValue(statName, out int charge)) {
        value = charge;
      }
    }
  }
}
