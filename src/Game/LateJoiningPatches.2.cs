/*
 * Rewrites the IL of the scene restart, prefab preparation, avatar start and player spawn routines
 * so they route through LateJoining.Instance. Each transpiler first counts the exact calls or
 * field loads it expects and rewrites only on a match, recording the result in a flag. IsSupported
 * needs all four flags. When LateJoining.Instance is null, each redirected helper falls back to
 * the original behaviour: the same LoadLevel, RPC target, spawn list or spawn position.
 * Player-entered registration is simply skipped. Install also adds the late-join intro patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game
{
    internal static class LateJoiningPatches
    {
        /// <summary>
        /// Set by the transpilers at patch time; each stays false if its transpiler did not run or
        /// met unexpected IL.
        /// </summary>
        private static bool RosterHookInstalled;
        private static bool SpawnHookInstalled;
        private static bool PrefabHookInstalled;
        private static bool SceneHookInstalled;

        internal static void Install(Harmony harmony)
        {
            // Applies every private nested patch class; the intro patches are installed
            // afterwards.
            foreach (var type in typeof(LateJoiningPatches).GetNestedTypes(BindingFlags.NonPublic))
            {
                harmony.PatchAll(type);
            }

            LateJoinIntro.Install(harmony);
        }

        /// <summary>
        /// DeferSpawn hands spawns to LateJoining only when all four rewrites succeeded, because
        /// queued spawns depend on the other hooks.
        /// </summary>
        internal static bool IsSupported =>
            RosterHookInstalled && SpawnHookInstalled && PrefabHookInstalled && SceneHookInstalled;

        [HarmonyPatch(typeof(RunManager), nameof(RunManager.RestartScene))]
        private static class SceneRestart
        {
            private static void Prefix()
            {
                RoomTools.Game.LateJoining.Instance?.BeginTransition();
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> source)
            {
                var load = AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel),
                    new[] { typeof(string) });
                var verify = AccessTools.Method(typeof(SceneRestart), nameof(Load));
                var outroDone = AccessTools.Field(typeof(PlayerAvatar), "outroDone");
                var deadOutro = AccessTools.Method(typeof(SceneRestart), nameof(IsOutroDone));

                var instructions = source.ToList();
                // Requires exactly one LoadLevel(string) call and exactly one outroDone load; any
                // other count leaves the method untouched.
                SceneHookInstalled =
                    instructions.Count(instruction => instruction.Calls(load)) == 1 &&
                    outroDone != null &&
                    instructions.Count(instruction => instruction.LoadsField(outroDone)) == 1;
                if (!SceneHookInstalled) return instructions;

                // Load has the same string parameter and void return, so only the call target
                // changes.
                instructions.Single(instruction => instruction.Calls(load)).operand = verify;
                var outroCheck = instructions.Single(instruction => instruction.LoadsField(outroDone));
                // ldfld pops the avatar and pushes a bool. A static call taking PlayerAvatar and
                // returning bool has the same stack effect, so only the opcode and operand change.
                outroCheck.opcode = OpCodes.Call;
                outroCheck.operand = deadOutro;

                return instructions;
            }

            private static readonly AccessTools.FieldRef<PlayerAvatar, bool> OutroDone =
                AccessTools.FieldRefAccess<PlayerAvatar, bool>("outroDone");

            /// <summary>
            /// True when the avatar really finished its outro, or when LateJoining lets it be
            /// skipped at the current unscaled time.
            /// </summary>
            private static bool IsOutroDone(PlayerAvatar avatar)
            {
                return OutroDone(avatar) ||
                       (RoomTools.Game.LateJoining.Instance?.CanSkipOutro(avatar, Time.unscaledTime) ?? false);
            }

            private static void Load(string scene)
            {
                // Only the "Reload" scene name prepares the scene cache before loading.
                if (scene == "Reload") RoomTools.Game.LateJoining.Instance?.PrepareSceneCache();
                PhotonNetwork.LoadLevel(scene);
            }
        }

        [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom))]
        private static class PlayerEntered
        {
            private static void Postfix(Player __0)
            {
                // __0 is the player who entered.
                RoomTools.Game.LateJoining.Instance?.Register(__0);
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), "PrefabsPrepare", MethodType.Enumerator)]
        private static class PrefabPreparation
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> source)
            {
                var rpc = AccessTools.Method(typeof(PhotonView), nameof(PhotonView.RPC),
                    new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
                var send = AccessTools.Method(typeof(PrefabPreparation), nameof(Send));
                var instructions = source.ToList();
                // Requires exactly one PhotonView.RPC(string, RpcTarget, object[]) call.
                PrefabHookInstalled = instructions.Count(instruction => instruction.Calls(rpc)) == 1;
                if (!PrefabHookInstalled) return instructions;

                var preload = instructions.Single(instruction => instruction.Calls(rpc));
                // The instance call becomes a static one: the receiver view already on the stack
                // becomes Send's first argument, followed by the original three.
                preload.opcode = OpCodes.Call;
                preload.operand = send;
                return instructions;
            }

            private static void Send(
                PhotonView view,
                string method,
                RpcTarget target,
                object[] arguments)
            {
                // Only PrefabsLoadRPC may be retargeted; BufferPrefabPreparation's return replaces
                // the target, and other RPCs pass through unchanged.
                if (method == "PrefabsLoadRPC")
                {
                    var late = RoomTools.Game.LateJoining.Instance;
                    if (late != null) target = late.BufferPrefabPreparation(view, target);
                }

                view.RPC(method, target, arguments);
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        private static class DeferSpawn
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> source)
            {
                var spawn = AccessTools.Method(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn));
                var defer = AccessTools.Method(typeof(DeferSpawn), nameof(Spawn));
                var instructions = source.ToList();
                // Requires exactly one LevelGenerator.PlayerSpawn call in Start.
                SpawnHookInstalled = instructions.Count(instruction => instruction.Calls(spawn)) == 1;
                if (!SpawnHookInstalled) return instructions;

                var index = instructions.FindIndex(instruction => instruction.Calls(spawn));
                // The generator instance is already on the stack. Replacing the call with ldarg.0
                // pushes the avatar (this), giving [scene, avatar], which the inserted static call
                // consumes.
                instructions[index].opcode = OpCodes.Ldarg_0;
                instructions[index].operand = null;
                instructions.Insert(index + 1, new CodeInstruction(OpCodes.Call, defer));
                return instructions;
            }

            /// <summary>
            /// Spawns immediately unless every hook is installed and LateJoining accepted the
            /// avatar into its queue.
            /// </summary>
            private static void Spawn(LevelGenerator scene, PlayerAvatar avatar)
            {
                if (!IsSupported ||
                    RoomTools.Game.LateJoining.Instance?.QueueSpawn(scene, avatar) != true)
                {
                    scene.PlayerSpawn();
                }
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
        private static class SpawnRoster
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> source)
            {
                var roster = AccessTools.Field(typeof(GameDirector), nameof(GameDirector.PlayerList));
                var players = AccessTools.Method(typeof(SpawnRoster), nameof(GetPlayers));
                var spawn = AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.Spawn));
                var moveToTruck = AccessTools.Method(typeof(SpawnRoster), nameof(Spawn));

                var instructions = source.ToList();
                // Requires exactly three GameDirector.PlayerList loads and two PlayerAvatar.Spawn
                // calls; a different body leaves the method untouched.
                RosterHookInstalled =
                    instructions.Count(instruction => instruction.LoadsField(roster)) == 3 &&
                    instructions.Count(instruction => instruction.Calls(spawn)) == 2;
                if (!RosterHookInstalled) return instructions;

                foreach (var instruction in instructions.Where(instruction => instruction.LoadsField(roster)))
                {
                    // ldfld on the director becomes a static call taking the director and
                    // returning a list, which has the same stack effect.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = players;
                }

                foreach (var instruction in instructions.Where(instruction => instruction.Calls(spawn)))
                {
                    // The instance Spawn(position, rotation, effects) becomes a static call whose
                    // first argument is the avatar that was the receiver.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = moveToTruck;
                }

                return instructions;
            }

            private static List<PlayerAvatar> GetPlayers(GameDirector director)
            {
                // Uses LateJoining's list when it returns one; a null result or missing instance
                // falls back to the director's own list.
                return RoomTools.Game.LateJoining.Instance?.GetSpawnPlayers(director) ??
                       director.PlayerList;
            }

            private static void Spawn(
                PlayerAvatar avatar,
                Vector3 position,
                Quaternion rotation,
                bool spawnEffects)
            {
                // When LateJoining asks for a truck spawn and PlayerRoster finds a spot, the
                // avatar spawns there with the original effects flag. Otherwise it uses the
                // position the level chose.
                if (RoomTools.Game.LateJoining.Instance?.UseTruckSpawn(avatar) == true)
                {
                    var found = PlayerRoster.FindArrivalTruckSpawn(avatar);
                    if (found != null)
                    {
                        var spawn = found.GetValueOrDefault();
                        avatar.Spawn(spawn.Item1, spawn.Item2, spawnEffects);
                        return;
                    }
                }

                avatar.Spawn(position, rotation, spawnEffects);
            }
        }
    }
}
