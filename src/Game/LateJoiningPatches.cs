/*
 * Rewrites several game methods with Harmony so that players who join late are routed through
 * LateJoining.Instance during spawning, level loading and scene restarts. Each transpiler first
 * counts the exact instructions it expects. Only when every count matches does it swap them for
 * static forwarders here and set its installed flag; otherwise it returns the method unchanged.
 * Every forwarder falls back to the game's own call when LateJoining.Instance is null or declines,
 * and IsSupported combines all four flags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

internal static class LateJoiningPatches
{
    /// <summary>
    /// Each flag is set by one transpiler below while patching, and stays false if that method's
    /// expected instruction pattern was not matched exactly.
    /// </summary>
    private static bool RosterHookInstalled;
    private static bool SpawnHookInstalled;
    private static bool PrefabHookInstalled;
    private static bool SceneHookInstalled;

    internal static void Install(Harmony harmony)
    {
        // Patches every private nested class here by its own HarmonyPatch attribute, so adding a
        // nested class adds a patch without touching this loop.
        foreach (var type in typeof(LateJoiningPatches).GetNestedTypes(BindingFlags.NonPublic))
            harmony.PatchAll(type);
        LateJoinIntro.Install(harmony);
    }

    /// <summary>
    /// True only when all four transpilers matched; DeferSpawn checks it so that spawns are never
    /// queued unless the roster, prefab and scene hooks are also in place.
    /// </summary>
    internal static bool IsSupported
        => RosterHookInstalled && SpawnHookInstalled && PrefabHookInstalled && SceneHookInstalled;

    [HarmonyPatch(typeof(RunManager), "RestartScene")]
    private static class SceneRestart
    {
        /// <summary>
        /// Runs before RestartScene's body, so the transition has already begun when the outro wait
        /// and the level load inside it execute.
        /// </summary>
        private static void Prefix() => LateJoining.Instance?.BeginTransition();

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var load = AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), [typeof(string)]);
            var replacement = AccessTools.Method(typeof(SceneRestart), nameof(Load));
            var outroDone = AccessTools.Field(typeof(PlayerAvatar), "outroDone");
            var skippable = AccessTools.Method(typeof(SceneRestart), nameof(IsOutroDone));
            var instructions = source.ToList();
            // Requires exactly one LoadLevel(string) call and exactly one read of outroDone; zero
            // or several matches leave the method untouched and the flag false.
            SceneHookInstalled = instructions.Count(instruction => instruction.Calls(load)) == 1 &&
                outroDone != null && instructions.Count(instruction => instruction.LoadsField(outroDone)) == 1;
            if (!SceneHookInstalled) return instructions;

            instructions.Single(instruction => instruction.Calls(load)).operand = replacement;
            var wait = instructions.Single(instruction => instruction.LoadsField(outroDone));
            // The ldfld already has the avatar on the stack, which is IsOutroDone's only argument,
            // so replacing it with a static call keeps the stack balanced and still leaves a bool.
            wait.opcode = OpCodes.Call;
            wait.operand = skippable;
            return instructions;
        }

        /// <summary>
        /// Keeps the game's own outroDone result and also lets LateJoining end the wait for this
        /// avatar, using unscaled time so the decision does not depend on Time.timeScale.
        /// </summary>
        private static bool IsOutroDone(PlayerAvatar avatar) => OutroDone(avatar) ||
            LateJoining.Instance?.CanSkipOutro(avatar, Time.unscaledTime) == true;

        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> OutroDone =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("outroDone");

        private static void Load(string scene)
        {
            // Only a load of the scene named "Reload" prepares the scene cache first; every scene,
            // including that one, is then loaded through PhotonNetwork.LoadLevel as before.
            if (scene == "Reload") LateJoining.Instance?.PrepareSceneCache();
            PhotonNetwork.LoadLevel(scene);
        }
    }

    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom))]
    private static class PlayerEntered
    {
        /// <summary>
        /// __0 binds OnPlayerEnteredRoom's first parameter by position; registration happens after
        /// the game has handled the new player.
        /// </summary>
        private static void Postfix(Player __0) => LateJoining.Instance?.Register(__0);
    }

    [HarmonyPatch(typeof(LevelGenerator), "PrefabsPrepare", MethodType.Enumerator)]
    private static class PrefabPreparation
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var rpc = AccessTools.Method(typeof(PhotonView), nameof(PhotonView.RPC),
                [typeof(string), typeof(RpcTarget), typeof(object[])]);
            var replacement = AccessTools.Method(typeof(PrefabPreparation), nameof(Send));
            var instructions = source.ToList();
            // Expects exactly one PhotonView.RPC(string, RpcTarget, object[]) call in the
            // PrefabsPrepare coroutine body.
            PrefabHookInstalled = instructions.Count(instruction => instruction.Calls(rpc)) == 1;
            if (!PrefabHookInstalled) return instructions;

            var instruction = instructions.Single(instruction => instruction.Calls(rpc));
            // An instance call's stack holds the view followed by its three arguments, matching
            // Send's parameters, so changing callvirt to a static call needs no other edits.
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
            return instructions;
        }

        private static void Send(PhotonView view, string method, RpcTarget target, object[] arguments)
        {
            // Only PrefabsLoadRPC lets BufferPrefabPreparation choose the target; a null instance
            // or a null result keeps the original target, and all other RPCs pass straight
            // through.
            if (method == "PrefabsLoadRPC") target = LateJoining.Instance?.BufferPrefabPreparation(view, target) ?? target;
            view.RPC(method, target, arguments);
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    private static class DeferSpawn
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var spawn = AccessTools.Method(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn));
            var replacement = AccessTools.Method(typeof(DeferSpawn), nameof(Spawn));
            var instructions = source.ToList();
            SpawnHookInstalled = instructions.Count(instruction => instruction.Calls(spawn)) == 1;
            if (!SpawnHookInstalled) return instructions;

            // The original call consumed the LevelGenerator already on the stack; ldarg.0 now
            // pushes the PlayerAvatar this Start runs on, and the inserted call passes both values
            // to Spawn.
            var index = instructions.FindIndex(instruction => instruction.Calls(spawn));
            instructions[index].opcode = OpCodes.Ldarg_0;
            instructions[index].operand = null;
            instructions.Insert(index + 1, new CodeInstruction(OpCodes.Call, replacement));
            return instructions;
        }

        private static void Spawn(LevelGenerator scene, PlayerAvatar avatar)
        {
            // Spawns at once unless all hooks are installed and QueueSpawn returns true; a null
            // instance or a false result both fall back to the game's normal PlayerSpawn.
            if (!IsSupported || LateJoining.Instance?.QueueSpawn(scene, avatar) != true)
                scene.PlayerSpawn();
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
    private static class SpawnRoster
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var roster = AccessTools.Field(typeof(GameDirector), nameof(GameDirector.PlayerList));
            var players = AccessTools.Method(typeof(SpawnRoster), nameof(GetPlayers));
            var avatarSpawn = AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.Spawn));
            var spawn = AccessTools.Method(typeof(SpawnRoster), nameof(Spawn));
            var instructions = source.ToList();
            // Expects three reads of GameDirector.PlayerList and two PlayerAvatar.Spawn calls; any
            // other count leaves PlayerSpawn unpatched.
            RosterHookInstalled = instructions.Count(instruction => instruction.LoadsField(roster)) == 3 &&
                instructions.Count(instruction => instruction.Calls(avatarSpawn)) == 2;
            if (!RosterHookInstalled) return instructions;

            foreach (var instruction in instructions.Where(instruction => instruction.LoadsField(roster)))
            {
                // A field load pops the GameDirector and pushes a list, which is exactly what
                // GetPlayers takes and returns, so all three reads go through it.
                instruction.opcode = OpCodes.Call;
                instruction.operand = players;
            }
            foreach (var instruction in instructions.Where(instruction => instruction.Calls(avatarSpawn)))
            {
                // The instance call's stack of avatar, position, rotation and effects flag matches
                // the static Spawn below.
                instruction.opcode = OpCodes.Call;
                instruction.operand = spawn;
            }
            return instructions;
        }

        private static List<PlayerAvatar> GetPlayers(GameDirector director)
            => LateJoining.Instance?.GetSpawnPlayers(director) ?? director.PlayerList;

        private static void Spawn(PlayerAvatar avatar, Vector3 position, Quaternion rotation, bool spawnEffects)
        {
            // Uses the arrival truck spawn only when LateJoining requests it for this avatar and
            // one is found; otherwise the position and rotation chosen by the game are kept, and
            // the effects flag passes through either way.
            if (LateJoining.Instance?.UseTruckSpawn(avatar) == true &&
                PlayerRoster.FindArrivalTruckSpawn(avatar) is { } spawn)
                avatar.Spawn(spawn.Position, spawn.Rotation, spawnEffects);
            else avatar.Spawn(position, rotation, spawnEffects);
        }
    }
}
