/*
 * Lets a non-master client that joins mid-level finish the level intro, then tells the master once
 * it reaches gameplay. Receive validates the master's message and either replies at once, if the
 * director is already in Main, or stores a pending room, scene and master tuple. A
 * LoadingUI.LateUpdate postfix marks the loading screen's animation complete once the local
 * avatar's own intro has finished. A GameDirector.gameStateStart postfix consumes the tuple and
 * sends the ready report when the state is Main.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game
{
    internal static class LateJoinIntro
    {
        /// <summary>
        /// Shared by Receive and both postfixes; null means no intro is pending. The snapshot lets
        /// the patches detect a later change of room, master or scene.
        /// </summary>
        private static (Room room, LevelGenerator scene, int sender)? pending;

        internal static void Install(Harmony harmony)
        {
            harmony.PatchAll(typeof(FinishLocalIntro));
            harmony.PatchAll(typeof(ReportGameplay));
        }

        /// <summary>
        /// Returns false when the reflected field is missing or its value is not a true bool.
        /// </summary>
        internal static bool OwnAnimationCompleted(PlayerAvatar avatar)
        {
            var value = AvatarCompleted?.GetValue(avatar);
            return value is bool completed && completed;
        }

        internal static void Receive(int sender, int viewId)
        {
            var scene = LevelGenerator.Instance;
            var room = RoomControls.CurrentRoom;
            // Only a non-master client acts, only on a message from the current master, and only
            // when it names the live level generator's view; anything else is ignored without
            // logging.
            if (room == null ||
                PhotonNetwork.IsMasterClient ||
                sender != room.MasterClientId ||
                viewId <= 0 ||
                scene == null ||
                scene.PhotonView == null ||
                scene.PhotonView.ViewID != viewId)
            {
                return;
            }

            // Already in gameplay: report ready now and store nothing.
            if (GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main)
            {
                RoomStateSync.SendLateJoinReady(sender, viewId);
                return;
            }

            // Replaces any earlier pending entry.
            pending = (room, scene, sender);
            Debug.Log($"RoomTools late join intro received: view={viewId}.");
        }

        /// <summary>
        /// A missing field leaves the handle null, and the ?. reads then count as not started or
        /// not completed.
        /// </summary>
        private static readonly FieldInfo AvatarCompleted =
            AccessTools.Field(typeof(PlayerAvatar), "levelAnimationCompleted");

        private static readonly FieldInfo AnimationStarted =
            AccessTools.Field(typeof(LoadingUI), "levelAnimationStarted");

        private static readonly FieldInfo AnimationCompleted =
            AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted");

        [HarmonyPatch(typeof(LoadingUI), "LateUpdate")]
        private static class FinishLocalIntro
        {
            private static void Postfix(LoadingUI __instance)
            {
                if (!(pending is { } current)) return;
                var (room, scene, sender) = current;
                // The room, master or scene changed since receipt, so the entry is discarded.
                if (!ReferenceEquals(RoomControls.CurrentRoom, room) ||
                    room.MasterClientId != sender ||
                    scene == null ||
                    scene != LevelGenerator.Instance)
                {
                    pending = null;
                    return;
                }

                var director = GameDirector.instance;
                // Until the level is generated, a director exists and the loading animation has
                // started, keep the entry and retry on the next frame.
                if (!scene.Generated || director == null ||
                    !(AnimationStarted?.GetValue(__instance) is bool started && started)) return;

                var local = SemiFunc.PlayerAvatarLocal();
                // Acts only in Start while the screen still reads incomplete, and only when the
                // locally owned avatar has finished its own animation. The entry stays pending for
                // ReportGameplay.
                if (director.currentState == GameDirector.gameState.Start &&
                    AnimationCompleted?.GetValue(__instance) is bool completed && !completed &&
                    local != null &&
                    local.photonView != null &&
                    ReferenceEquals(local.photonView.Owner, PhotonNetwork.LocalPlayer) &&
                    OwnAnimationCompleted(local))
                {
                    AnimationCompleted.SetValue(__instance, true);
                }
            }
        }

        [HarmonyPatch(typeof(GameDirector), "gameStateStart")]
        private static class ReportGameplay
        {
            private static void Postfix(GameDirector __instance)
            {
                // Runs after every gameStateStart call but acts only once the state is Main.
                if (__instance.currentState != GameDirector.gameState.Main || !(pending is { } current)) return;
                var (room, scene, sender) = current;
                // Cleared before validation, so a stale entry is dropped even when the checks
                // below fail.
                pending = null;
                if (!ReferenceEquals(RoomControls.CurrentRoom, room) ||
                    room.MasterClientId != sender ||
                    scene == null ||
                    scene != LevelGenerator.Instance ||
                    scene.PhotonView == null) return;

                var viewId = scene.PhotonView.ViewID;
                if (RoomStateSync.SendLateJoinReady(sender, viewId))
                    Debug.Log($"RoomTools late join entered gameplay: view={viewId}.");
                else
                    Debug.LogWarning($"RoomTools could not report late join gameplay: view={viewId}.");
            }
        }
    }
}
