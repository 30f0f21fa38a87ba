/*
 * Reroutes the single PhotonView.RPC call inside four game methods through Send. These are the two
 * module-connection setters, the extraction-point state setter and the all-extractions-completed
 * check. Send upgrades certain All broadcasts to AllBuffered, so Photon replays them to players
 * who join later. A method is recorded only when its rewrite succeeds, and IsSupported and
 * SupportsExtractionCompletion read that record. This lets the late-join code refuse when the
 * game's methods no longer match.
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

namespace RoomTools.Game {
    [HarmonyPatch]
    internal static class LateJoinLevelPatches {
        private static readonly MethodInfo Connect = AccessTools.DeclaredMethod(
            typeof(Module), "ModuleConnectionSet");
        private static readonly MethodInfo ConnectMega = AccessTools.DeclaredMethod(
            typeof(Module), "ModuleConnectionSetMega");
        private static readonly MethodInfo ExtractionState = AccessTools.DeclaredMethod(
            typeof(ExtractionPoint), "StateSet");
        private static readonly MethodInfo ExtractionFinished = AccessTools.DeclaredMethod(
            typeof(RoundDirector), "ExtractionCompletedAllCheck");
        /// <summary>
        /// Holds the methods whose RPC call was rewritten; Reset empties it so a new patch pass
        /// starts unrecorded.
        /// </summary>
        private static readonly HashSet<MethodBase> PatchedMethods = new();

        internal static bool IsSupported => HasPatch(Connect) && HasPatch(ConnectMega);
        internal static bool SupportsExtractionCompletion => HasPatch(ExtractionState) &&
            HasPatch(ExtractionFinished);

        private static bool HasPatch(MethodInfo method) {
            return method != null && PatchedMethods.Contains(method);
        }

        internal static void Reset() {
            PatchedMethods.Clear();
        }

        private static IEnumerable<MethodBase> TargetMethods() {
            // OfType drops null lookups, so a renamed game method is never targeted and its
            // HasPatch stays false.
            return new[] { Connect, ConnectMega, ExtractionState, ExtractionFinished }
                .OfType<MethodInfo>();
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> source, MethodBase original) {
            MethodInfo rpc = AccessTools.Method(typeof(PhotonView), "RPC",
                new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
            MethodInfo replacement = AccessTools.Method(typeof(LateJoinLevelPatches),
                nameof(Send));
            var instructions = source.ToList();
            // Exactly one RPC(string, RpcTarget, object[]) call must match; zero or several leave
            // the method unrecorded.
            if (instructions.Count(instruction => instruction.Calls(rpc)) != 1) {
                // Returning identical IL is a no-op; never advertise a broken patch.
                PatchedMethods.Remove(original);
                return instructions;
            }
            CodeInstruction instruction =
                instructions.Single(instruction => instruction.Calls(rpc));
            // The stack already holds the view instance followed by the three arguments. That
            // matches Send's (PhotonView, string, RpcTarget, object[]), so swapping to a static
            // call needs no other IL change.
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
            PatchedMethods.Add(original);
            return instructions;
        }

        private static void Send(PhotonView view, string method,
            RpcTarget target, object[] args) {
            // Buffering applies only to an All broadcast from a registered view that LateJoining
            // approves. Module-connection RPCs are then always buffered, while extraction
            // completion is buffered only during a level run.
            bool buffered = target == RpcTarget.All && view.ViewID != 0 &&
                LateJoining.Instance?.CanBufferLevelGeometry(view) == true;
            bool completion = buffered &&
                (method == "ModuleConnectionSetRPC" || method == "ModuleConnectionSetMegaRPC" ||
                    SemiFunc.RunIsLevel() && IsExtractionCompletion(method, args));
            if (completion)
                target = RpcTarget.AllBuffered;
            // Everything else goes out with the original target, as the unpatched call would.
            view.RPC(method, target, args);
        }

        /// <summary>
        /// Completion means the all-completed RPC, or a StateSetRPC whose single argument is
        /// Completed. Other state changes stay unbuffered.
        /// </summary>
        private static bool IsExtractionCompletion(string method, object[] args) {
            if (method == "ExtractionCompletedAllRPC")
                return true;
            return method == "StateSetRPC" && args.Length == 1 &&
                args[0] is ExtractionPoint.State.Complete;
        }
    }
}
