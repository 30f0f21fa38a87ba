/*
 * Harmony transpiler over four game methods: the two module connection setters,
 * ExtractionPoint.StateSet and the round's completion check. It redirects each one's single
 * PhotonView.RPC call into Send, which can turn an All broadcast into AllBuffered so that Photon
 * replays it to players who join later. PatchedMethods records which methods were actually
 * rewritten. IsSupported and SupportsExtractionCompletion read that set, and Reset clears it.
 */
namespace RoomTools.Game;

using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

[HarmonyPatch]
internal static class LateJoinLevelPatches
{
    private static readonly MethodInfo? Connect
        = AccessTools.DeclaredMethod(typeof(Module), "ModuleConnectionSet");
    private static readonly MethodInfo? ConnectMega
        = AccessTools.DeclaredMethod(typeof(Module), "ModuleConnectionSetMega");
    private static readonly MethodInfo? ExtractionState
        = AccessTools.DeclaredMethod(typeof(ExtractionPoint), "StateSet");
    private static readonly MethodInfo? ExtractionFinished
        = AccessTools.DeclaredMethod(typeof(RoundDirector),
            "ExtractionCompletedAllCheck");
    private static readonly HashSet<MethodBase> PatchedMethods = new();

    internal static bool IsSupported => HasPatch(Connect) && HasPatch(ConnectMega);

    internal static bool SupportsExtractionCompletion
    {
        get { return HasPatch(ExtractionState) && HasPatch(ExtractionFinished); }
    }

    private static bool HasPatch(MethodInfo? method)
    {
        return method is not null && PatchedMethods.Contains(method);
    }

    internal static void Reset()
    {
        PatchedMethods.Clear();
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        // OfType drops lookups that returned null, so Harmony is only given methods that exist.
        return new MethodInfo?[] { Connect, ConnectMega, ExtractionState, ExtractionFinished }
            .OfType<MethodBase>();
    }

    /// <summary>
    /// Rewrites only when exactly one call to RPC(string, RpcTarget, object[]) is present;
    /// otherwise the code is returned untouched and the method is removed from the set so the
    /// support checks report false. The callvirt becomes a static call to Send, whose first
    /// parameter takes the PhotonView already on the stack, so the argument layout is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> source, MethodBase original)
    {
        var rpc = AccessTools.Method(typeof(PhotonView), "RPC",
            new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        var send = AccessTools.Method(typeof(LateJoinLevelPatches), nameof(Send));
        var list = source.ToList();
        if (list.Count(instruction => instruction.Calls(rpc)) != 1)
        {
            PatchedMethods.Remove(original);
            return list;
        }

        var call = list.Single(instruction => instruction.Calls(rpc));
        call.opcode = OpCodes.Call;
        call.operand = send;
        PatchedMethods.Add(original);
        return list;
    }

    /// <summary>
    /// Upgrades to AllBuffered only for an All broadcast on a view with an ID that the LateJoining
    /// context allows buffering for. The RPC must also be a module connection or, while a level
    /// runs, an extraction completion. Every other call is forwarded unchanged.
    /// </summary>
    private static void Send(PhotonView view, string method, RpcTarget target, object[] args)
    {
        bool level = target == RpcTarget.All && view.ViewID != 0
                     && LateJoining.Instance is { } context
                     && context.CanBufferLevelGeometry(view);
        bool eligible = level
                        && (method is "ModuleConnectionSetRPC" or "ModuleConnectionSetMegaRPC"
                            || SemiFunc.RunIsLevel() && IsExtractionCompletion(method, args));
        if (eligible)
        {
            target = RpcTarget.AllBuffered;
        }

        view.RPC(method, target, args);
    }

    /// <summary>
    /// Example: StateSetRPC with the single argument State.Complete matches, while StateSetRPC with
    /// HaulGoal does not.
    /// </summary>
    private static bool IsExtractionCompletion(string method, object[] args)
    {
        return method == "ExtractionCompletedAllRPC"
               || method == "StateSetRPC" && args.Length == 1
               && args[0] is ExtractionPoint.State.Complete;
    }
}
