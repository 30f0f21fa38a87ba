/*
 * Finishes the loading animation for a client that joined mid-level, then tells the host once it
 * reaches gameplay. Receive accepts a message from the current master naming the level generator's
 * view. It answers at once if play has already begun, and otherwise records the request as
 * pending. Each LoadingUI.LateUpdate drops a stale entry, or marks the animation complete once the
 * level is generated and the local avatar has finished its own animation. When the director enters
 * Play, the entry is cleared and SendLateJoinReady reports the view back to the sender.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

internal static class LateJoinIntro
{
    /// <summary>
    /// Looked up by name once; a missing field gives null here, and the null-conditional reads
    /// below then treat it as not set.
    /// </summary>
    private static readonly FieldInfo AvatarCompleted = AccessTools.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
    private static readonly FieldInfo AnimationStarted = AccessTools.Field(typeof(LoadingUI), "levelAnimationStarted");
    private static readonly FieldInfo AnimationCompleted = AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted");
    /// <summary>
    /// The single pending intro, holding the room, generator and master id it was received for, so
    /// that a room change or master switch can be detected each frame.
    /// </summary>
    private static (Room Room, LevelGenerator Generator, int Sender)? pending;
    private static float waitStarted;
    private static float lastWaitLog;

    internal static void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(FinishLocalIntro));
        harmony.PatchAll(typeof(ReportGameplay));
    }

    internal static bool OwnAnimationCompleted(PlayerAvatar avatar)
        => AvatarCompleted?.GetValue(avatar) is true;

    internal static void Receive(int sender, int viewId)
    {
        var generator = LevelGenerator.Instance;
        var room = RoomControls.CurrentRoom;
        // Ignores the message on the master itself, from anyone but the current master, or naming
        // a view other than the current generator's; a viewId of zero or less is rejected
        // outright.
        if (room == null || PhotonNetwork.IsMasterClient || sender != room.MasterClientId ||
            viewId <= 0 || !generator || !generator.PhotonView || generator.PhotonView.ViewID != viewId) return;
        if (GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Play)
        {
            RoomStateSync.SendLateJoinReady(sender, viewId);
            return;
        }
        // Overwrites any earlier pending entry and restarts both timers, so only the latest
        // request is tracked.
        pending = (room, generator, sender);
        waitStarted = Time.unscaledTime;
        lastWaitLog = 0f;
        Debug.Log($"RoomTools late join intro received: view={viewId}.");
    }

    [HarmonyPatch(typeof(LoadingUI), "LateUpdate")]
    private static class FinishLocalIntro
    {
        private static void Postfix(LoadingUI __instance)
        {
            if (pending is not { } intro) return;
            // Any change of room, master or generator since Receive makes the entry stale, so it
            // is discarded without reporting.
            if (RoomControls.CurrentRoom != intro.Room || intro.Room.MasterClientId != intro.Sender ||
                !intro.Generator || intro.Generator != LevelGenerator.Instance)
            {
                pending = null;
                return;
            }

            var director = GameDirector.instance;
            if (!intro.Generator.Generated || !director || AnimationStarted?.GetValue(__instance) is not true)
            {
                ReportWait(intro, __instance, director);
                return;
            }

            var avatar = SemiFunc.PlayerAvatarLocal();
            // Forces completion only in the Start state while the UI has not completed on its own
            // and the local player's avatar has finished; the is false test fails when the field
            // was not found, so SetValue is never reached with a null field.
            if (director.currentState == GameDirector.gameState.Start &&
                AnimationCompleted?.GetValue(__instance) is false &&
                avatar && avatar.photonView &&
                avatar.photonView.Owner == PhotonNetwork.LocalPlayer &&
                OwnAnimationCompleted(avatar)) AnimationCompleted.SetValue(__instance, true);
            else ReportWait(intro, __instance, director);
        }
    }

    [HarmonyPatch(typeof(GameDirector), nameof(GameDirector.gameStateStart))]
    private static class ReportGameplay
    {
        private static void Postfix(GameDirector __instance)
        {
            if (__instance.currentState != GameDirector.gameState.Play || pending is not { } intro) return;
            // Cleared before the checks, so a stale entry is dropped rather than retried on a
            // later state change, and a failed send is not retried either.
            pending = null;
            if (RoomControls.CurrentRoom != intro.Room || intro.Room.MasterClientId != intro.Sender ||
                !intro.Generator || intro.Generator != LevelGenerator.Instance ||
                !intro.Generator.PhotonView) return;
            var view = intro.Generator.PhotonView.ViewID;
            if (RoomStateSync.SendLateJoinReady(intro.Sender, view))
                Debug.Log($"RoomTools late join entered gameplay: view={view}.");
            else
                Debug.LogWarning($"RoomTools could not report late join gameplay: view={view}.");
        }
    }

    private static void ReportWait((Room Room, LevelGenerator Generator, int Sender) intro, LoadingUI ui,
        GameDirector? director)
    {
        var now = Time.unscaledTime;
        // Stays quiet for the first 10 seconds of waiting and then logs at most once every 10
        // seconds; since Receive resets lastWaitLog to 0, the first line is written on the first
        // check at least 10 s after Receive.
        if (now - waitStarted < 10f || now - lastWaitLog < 10f) return;
        lastWaitLog = now;
        var avatar = SemiFunc.PlayerAvatarLocal();
        var plugin = LateJoining.Instance;
        if (plugin == null) return;
        plugin.Diag(
            $"Late join intro waiting: view={(intro.Generator.PhotonView ? intro.Generator.PhotonView.ViewID : 0)}, " +
            $"seconds={Mathf.FloorToInt(now - waitStarted)}, generated={intro.Generator.Generated}, " +
            $"animStarted={AnimationStarted?.GetValue(ui) is true}, animDone={AnimationCompleted?.GetValue(ui) is true}, " +
            $"state={(director ? director.currentState.ToString() : "none")}, avatar={(avatar && avatar.photonView)}.");
    }
}
