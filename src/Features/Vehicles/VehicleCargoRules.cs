/*
 * Patches the game's cargo compartment logic on the host so enclosed vehicle cargo can scan a
 * larger, ground-reaching box, ignore size and value limits, and take in held or carted valuables,
 * each gated by the config entries bound in the constructor. Install applies every patch class
 * before publishing the instance that HostRules reads, and every patch falls back to the game's
 * behaviour while HostRules is null. The checker's Update is rewritten to call Scan, which
 * enlarges the box and, through ScanTravel, also sweeps from the pose remembered in scanHistory.
 * Limit changes made before state methods are undone in finalizers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using RoomTools.Game;

namespace RoomTools.Features.Vehicles;

/// <summary>Optional real-game changes for vehicle cargo.</summary>
internal sealed class VehicleCargoRules
{
    /// <summary>
    /// Upper bound of the accepted range for CargoRangeMultiplier; each extent is multiplied by it,
    /// so at 30 a half-extent of 0.5 becomes 15.
    /// </summary>
    internal const int MaximumCargoRangeMultiplier = 30;
    private static VehicleCargoRules? instance;
    /// <summary>
    /// Last scan pose per box checker, keyed by layer mask; the weak table does not keep a checker
    /// alive. The multiplier is stored so no sweep runs across a change of the range setting.
    /// </summary>
    private readonly ConditionalWeakTable<PhysGrabObjectComponentInsideBoxChecker, Dictionary<int, (Vector3 Center, Quaternion Rotation, float Time, int Multiplier)>> scanHistory = new();
    internal ConfigEntry<int> CargoRangeMultiplier { get; }
    internal ConfigEntry<bool> LimitSize { get; }
    internal ConfigEntry<bool> UseOriginalCargoValueLimit { get; }
    internal ConfigEntry<bool> AbsorbHeldItems { get; }
    internal ConfigEntry<bool> AbsorbCartItems { get; }

    internal VehicleCargoRules(ConfigFile config)
    {
        CargoRangeMultiplier = config.Bind("Vehicles", "CargoRangeMultiplier", 1, new ConfigDescription("Detection range multiplier for enclosed cargo compartments in all directions.", new AcceptableValueRange<int>(1, MaximumCargoRangeMultiplier)));
        LimitSize = config.Bind("Vehicles", "LimitCargoSize", true, "Use original cargo size checks.");
        UseOriginalCargoValueLimit = config.Bind("Vehicles", "UseOriginalCargoValueLimit", true, "Use the original cargo value limit.");
        AbsorbHeldItems = config.Bind("Vehicles", "AbsorbHeldItems", false, "Allow enclosed cargo to absorb items currently held by players.");
        AbsorbCartItems = config.Bind("Vehicles", "AbsorbCartItems", false, "Allow enclosed cargo to absorb items inside hand carts.");
    }

    /// <summary>
    /// Configuration is offered only for the installed instance, and only when not in a room, when
    /// this client hosts, or when it may send admin requests.
    /// </summary>
    internal bool CanConfigure => instance == this && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest);
    /// <summary>
    /// Non-null only when a GameManager exists, this client is master or single-player, and rules
    /// are installed.
    /// </summary>
    private static VehicleCargoRules? HostRules => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() ? instance : null;

    /// <summary>
    /// Patches are applied before instance is set, so none of them acts until all are in place.
    /// </summary>
    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(CargoRange));
        harmony.PatchAll(typeof(CargoRange.SizeFilter));
        harmony.PatchAll(typeof(Cargo));
        harmony.PatchAll(typeof(CargoIntake));
        harmony.PatchAll(typeof(CargoIntake.KeepHatchOpen));
        harmony.PatchAll(typeof(CargoCompletion));
        harmony.PatchAll(typeof(CargoFull));
        harmony.PatchAll(typeof(SuppressSoftLockForCargo));
        instance = this;
        SceneItems.VehicleMoved += ForgetScan;
    }

    internal void Uninstall() { SceneItems.VehicleMoved -= ForgetScan; instance = null; }

    /// <summary>
    /// Drops the moved vehicle's compartment history, so its next scan only records a fresh pose
    /// instead of sweeping from the old one.
    /// </summary>
    internal static void ForgetScan(PhysGrabObject obj)
    {
        var rules = instance;
        if (rules is not null && obj.TryGetComponent<ItemVehicle>(out var vehicle) && vehicle.valuableBox && vehicle.valuableBox.boxChecker)
            rules.scanHistory.Remove(vehicle.valuableBox.boxChecker);
    }

    [HarmonyPatch(typeof(PhysGrabObjectComponentInsideBoxChecker), "Update")]
    private static class CargoRange
    {
        private const float MovingScanInterval = .04f;
        private const float GroundClearance = .55f;
        private const float MaximumSweepDistance = 3f;
        private const float MaximumSweepAge = .2f;

        /// <summary>
        /// Finds the compartment that owns this checker: a parent ItemValuableBox first, otherwise
        /// a matching compartment under a parent vehicle. Returns null for any other checker, which
        /// keeps the patches off unrelated checkers.
        /// </summary>
        private static ItemValuableBox? CargoFor(PhysGrabObjectComponentInsideBoxChecker checker)
        {
            var cargo = checker.GetComponentInParent<ItemValuableBox>();
            if (cargo && cargo.boxChecker == checker) return cargo;
            var vehicle = checker.GetComponentInParent<ItemVehicle>();
            return vehicle ? vehicle.GetComponentsInChildren<ItemValuableBox>().FirstOrDefault(box => box.boxChecker == checker) : null;
        }

        /// <summary>
        /// The single call to four-argument OverlapBox becomes ldarg.0 plus a call to Scan, so the
        /// original arguments stay on the stack and the checker becomes Scan's fifth argument. Zero
        /// or several matching calls throw, so patching fails instead of changing the wrong site.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var original = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapBox), [typeof(Vector3), typeof(Vector3), typeof(Quaternion), typeof(int)]);
            var detour = AccessTools.Method(typeof(CargoRange), nameof(Scan));
            var instructions = source.ToList();
            var search = instructions.FindIndex(instruction => instruction.Calls(original));
            if (search < 0 || instructions.Count(instruction => instruction.Calls(original)) != 1)
                throw new InvalidOperationException("Could not find the native cargo scan.");
            instructions[search].opcode = OpCodes.Ldarg_0;
            instructions[search].operand = null;
            instructions.Insert(search + 1, new CodeInstruction(OpCodes.Call, detour));

            // After the checkInterval field load, the value and the checker are passed through
            // ScanInterval, which leaves the possibly shortened interval on the stack.
            var interval = AccessTools.Field(typeof(PhysGrabObjectComponentInsideBoxChecker.LayerMasks), "checkInterval");
            search = instructions.FindIndex(instruction => instruction.LoadsField(interval));
            if (search < 0) throw new InvalidOperationException("Could not find the native cargo scan interval.");
            instructions.InsertRange(search + 1, [
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CargoRange), nameof(ScanInterval)))
            ]);
            return instructions;
        }

        /// <summary>
        /// On the host, compartments scan at least every 0.04 seconds: an original 0.25 becomes
        /// 0.04, while a smaller original is kept.
        /// </summary>
        private static float ScanInterval(float original, PhysGrabObjectComponentInsideBoxChecker checker)
            => HostRules is not null && CargoFor(checker)
                ? Mathf.Min(original, MovingScanInterval)
                : original;

        private static Collider[] Scan(Vector3 center, Vector3 extents, Quaternion rotation, int mask, PhysGrabObjectComponentInsideBoxChecker checker)
        {
            if (HostRules is { } rules && CargoFor(checker) is { } cargo)
            {
                // Config range keeps this between 1 and 30; 1 leaves the extents unchanged.
                var multiplier = rules.CargoRangeMultiplier.Value;
                extents.x *= multiplier;
                extents.y *= multiplier;
                extents.z *= multiplier;

                // Stretch the box downward until its bottom sits a little below the
                // vehicle's lowest support point (centre of mass or wheels).
                var vehicle = cargo.GetComponentInParent<ItemVehicle>();
                if (vehicle is not null && vehicle.rb)
                {
                    var vertical = rotation * Vector3.up;
                    var supportHeight = Vector3.Dot(vehicle.rb.worldCenterOfMass, vertical);
                    if (vehicle.wheelFront) supportHeight = Mathf.Min(supportHeight, Vector3.Dot(vehicle.wheelFront.position, vertical));
                    if (vehicle.wheelBack) supportHeight = Mathf.Min(supportHeight, Vector3.Dot(vehicle.wheelBack.position, vertical));
                    // Heights are projections onto the box's up axis. Example: centre 2, lowest
                    // support 1, extents.y 0.6 give drop 2 - 1 + 0.55 - 0.6 = 0.95; the centre
                    // moves down 0.475 and extents.y grows to 1.075, so the bottom sits at 0.45,
                    // which is 0.55 below the support. A box already reaching that low gets drop
                    // 0.
                    var allowedDrop = Mathf.Max(0f, Vector3.Dot(center, vertical) - supportHeight + GroundClearance - extents.y);
                    center -= vertical * (allowedDrop * .5f);
                    extents.y += allowedDrop * .5f;
                    return ScanTravel(rules, checker, center, extents, rotation, mask, multiplier);
                }
            }
            // Reached for non-host calls and non-compartment checkers, and for compartments with
            // no parent vehicle or rigidbody, which still use the multiplied extents.
            return Physics.OverlapBox(center, extents, rotation, mask);
        }

        /// <summary>
        /// Also sweeps the box from its previous recent pose, so items the
        /// compartment passed over while moving are still detected.
        /// </summary>
        private static Collider[] ScanTravel(VehicleCargoRules rules, PhysGrabObjectComponentInsideBoxChecker checker, Vector3 center, Vector3 extents, Quaternion rotation, int mask, int multiplier)
        {
            var detected = Physics.OverlapBox(center, extents, rotation, mask);
            var history = rules.scanHistory.GetOrCreateValue(checker);
            // The first scan for a mask only records the pose; sweeping starts from the second
            // scan.
            if (history.TryGetValue(mask, out var previous))
            {
                var time = Time.time;
                // Pose is stored before the checks, so each sweep covers only the motion since the
                // previous scan.
                history[mask] = (center, rotation, time, multiplier);
                var delta = center - previous.Center;
                var distance = delta.magnitude;
                // Sweeps only with an unchanged multiplier, a previous scan at most 0.2 s old, and
                // movement above 0.01 and at most 3 units; the cast uses the current extents and a
                // rotation halfway between both poses.
                if (previous.Multiplier == multiplier && time - previous.Time <= MaximumSweepAge && distance > .01f && distance <= MaximumSweepDistance
                    && Physics.BoxCastAll(previous.Center, extents, delta / distance, Quaternion.Slerp(previous.Rotation, rotation, .5f), distance, mask) is { Length: > 0 } sweep)
                {
                    // Colliders hit along the path are merged with those in the current box,
                    // without duplicates.
                    return sweep.Select(hit => hit.collider).Concat(detected).Distinct().ToArray();
                }
            }
            else
            {
                history[mask] = (center, rotation, Time.time, multiplier);
            }
            return detected;
        }

        [HarmonyPatch(typeof(PhysGrabObjectComponentInsideBoxChecker), "MatchesValuableTypeFilter")]
        internal static class SizeFilter
        {
            /// <summary>
            /// With size limits off on the host, a compartment accepts any object carrying a
            /// ValuableObject and the game's type filter is skipped; otherwise the original method
            /// runs.
            /// </summary>
            private static bool Prefix(PhysGrabObjectComponentInsideBoxChecker __instance, PhysGrabObject __0, ref bool __result)
            {
                if ((HostRules?.LimitSize.Value ?? true) || !CargoFor(__instance)) return true;
                __result = __0.TryGetComponent<ValuableObject>(out _);
                return false;
            }
        }
    }

    [HarmonyPatch]
    private static class Cargo
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), "OnObjectsFound");
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateIdle");
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateOpen");
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateAbsorbing");
        }

        /// <summary>
        /// State stays null when nothing is changed, so the finalizer restores only what this
        /// prefix overwrote. Size limits off set the type limit to Extreme; the value limit off
        /// sets it to float.MaxValue for the duration of the call.
        /// </summary>
        private static void Prefix(ItemValuableBox __instance, out (float Limit, ValuableVolume.Type Type)? __state)
        {
            __state = null;
            var rules = HostRules;
            if (rules is null || (rules.LimitSize.Value && rules.UseOriginalCargoValueLimit.Value)) return;
            __state = (__instance.valueLimit, __instance.typeLimit);
            if (!rules.LimitSize.Value) __instance.typeLimit = ValuableVolume.Type.Extreme;
            if (!rules.UseOriginalCargoValueLimit.Value) __instance.valueLimit = float.MaxValue;
        }

        /// <summary>
        /// Runs even if the patched method throws, so the saved limits are always put back.
        /// </summary>
        private static void Finalizer(ItemValuableBox __instance, (float Limit, ValuableVolume.Type Type)? __state)
        {
            if (__state is { } state) { __instance.valueLimit = state.Limit; __instance.typeLimit = state.Type; }
        }
    }

    [HarmonyPatch(typeof(ItemValuableBox), "OnObjectsFound")]
    private static class CargoIntake
    {
        private static readonly Action<ItemValuableBox, PhysGrabObject> StartAbsorb =
            AccessTools.MethodDelegate<Action<ItemValuableBox, PhysGrabObject>>(AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StartAbsorb"));
        private static readonly Action<ItemValuableBox, ItemValuableBox.State> SetState =
            AccessTools.MethodDelegate<Action<ItemValuableBox, ItemValuableBox.State>>(AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateSet"));
        private static readonly FieldInfo ActiveAbsorptions = AccessTools.Field(typeof(ItemValuableBox), "activeAbsorptions");
        private static readonly FieldInfo PendingValue = AccessTools.Field(AccessTools.Inner(typeof(ItemValuableBox), "AbsorbingValuable"), "valueToAdd");
        private static readonly AccessTools.FieldRef<ValuableObject, float> CargoValue = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtraction = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
        private static readonly AccessTools.FieldRef<ValuableObject, bool> CommittedToExtraction = AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction");

        /// <summary>
        /// Runs after the game's OnObjectsFound and starts absorption for each remaining valid
        /// object, then empties the list. Nothing happens off-host, with an empty list, when the
        /// compartment or its room volume is in an extraction point, or in states other than idle,
        /// absorbing, open or full.
        /// </summary>
        private static void Postfix(ItemValuableBox __instance, List<PhysGrabObject> ___validObjectsInBox, HashSet<PhysGrabObject> ___claimedValuables, bool ___inExtractionPoint, RoomVolumeCheck ___roomVolumeCheck, float ___currentValue)
        {
            var rules = HostRules;
            if (rules is null || ___validObjectsInBox.Count == 0 || ___inExtractionPoint || (___roomVolumeCheck && InExtraction(___roomVolumeCheck))
                || __instance.currentState is not (ItemValuableBox.State.Idle or ItemValuableBox.State.Absorbing or ItemValuableBox.State.Open or ItemValuableBox.State.Full)) return;
            // Room left under the value limit minus value already queued: limit 1000, current 400
            // and one pending 250 leave 350. With the limit off it is infinite.
            var remaining = rules.UseOriginalCargoValueLimit.Value ? __instance.valueLimit - ___currentValue : float.PositiveInfinity;
            if (rules.UseOriginalCargoValueLimit.Value && ActiveAbsorptions.GetValue(__instance) is System.Collections.IList absorbing)
                foreach (var item in absorbing) remaining -= (float)PendingValue.GetValue(item)!;
            var started = false;
            // Each accepted object's value is deducted, so later objects must fit in what is left.
            for (var index = ___validObjectsInBox.Count - 1; index >= 0; index--)
            {
                var obj = ___validObjectsInBox[index];
                var held = obj && SceneItems.IsHeld(obj);
                // Held items need AbsorbHeldItems and items in a hand cart need AbsorbCartItems;
                // in multiplayer the object also needs a PhotonView with a non-zero ID.
                var inCart = obj && !held && !rules.AbsorbCartItems.Value && SceneItems.IsInPhysicalCart(obj);
                if (obj && !obj.dead && (!held || rules.AbsorbHeldItems.Value) && !inCart && obj.TryGetComponent<ValuableObject>(out var valuable)
                    && !CommittedToExtraction(valuable) && (!GameManager.Multiplayer() || obj.TryGetComponent<PhotonView>(out var view) && view.ViewID != 0))
                {
                    var value = CargoValue(valuable);
                    // claimedValuables.Add fails for objects already claimed, so none starts
                    // twice. If StartAbsorb throws, the claim is undone and no value is deducted.
                    if (value <= remaining && ___claimedValuables.Add(obj))
                    {
                        try { StartAbsorb(__instance, obj); }
                        catch { ___claimedValuables.Remove(obj); continue; }
                        remaining -= value;
                        started = true;
                    }
                }
            }
            ___validObjectsInBox.Clear();
            // Enters Absorbing only when at least one absorption began and the compartment is in
            // another state.
            if (started && __instance.currentState != ItemValuableBox.State.Absorbing) SetState(__instance, ItemValuableBox.State.Absorbing);
        }

        [HarmonyPatch(typeof(ItemValuableBox), "StateOpen")]
        internal static class KeepHatchOpen
        {
            /// <summary>
            /// While absorptions are active on the host, the minimum open duration is infinite for
            /// this call so the hatch stays open; the finalizer restores the saved value.
            /// </summary>
            private static void Prefix(ItemValuableBox __instance, out float __state)
            {
                __state = __instance.minimumOpenDuration;
                if (HostRules is not null && ActiveAbsorptions.GetValue(__instance) is System.Collections.IList { Count: > 0 })
                    __instance.minimumOpenDuration = float.PositiveInfinity;
            }
            private static void Finalizer(ItemValuableBox __instance, float __state) => __instance.minimumOpenDuration = __state;
        }
    }

    /// <summary>
    /// On the host, lifts the cargo value limit while queued absorptions are
    /// updated, then restores it.
    /// </summary>
    [HarmonyPatch(typeof(ItemValuableBox), "UpdateAbsorptions")]
    private static class CargoCompletion
    {
        /// <summary>
        /// Saved unconditionally so the finalizer always writes back the value it found.
        /// </summary>
        private static void Prefix(ItemValuableBox __instance, out float __state)
        {
            __state = __instance.valueLimit;
            if (HostRules is not null) __instance.valueLimit = float.MaxValue;
        }

        private static void Finalizer(ItemValuableBox __instance, float __state) => __instance.valueLimit = __state;
    }

    /// <summary>Returns a full cargo compartment to idle when the original value limit is off.</summary>
    [HarmonyPatch(typeof(ItemValuableBox), "StateFull")]
    private static class CargoFull
    {
        private static readonly MethodInfo SetState = AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateSet", [typeof(ItemValuableBox.State)]);
        /// <summary>
        /// Sets Idle after every StateFull call when the host has the original value limit off; if
        /// StateSet was not found, SetState is null and nothing happens.
        /// </summary>
        private static void Postfix(ItemValuableBox __instance)
        {
            if (HostRules?.UseOriginalCargoValueLimit.Value == false)
                SetState?.Invoke(__instance, [ItemValuableBox.State.Idle]);
        }
    }

    /// <summary>
    /// While any cargo compartment holds value, the soft-lock extraction check
    /// reports no soft lock.
    /// </summary>
    [HarmonyPatch(typeof(ValuableDirector), "SoftLockExtractionCheck")]
    private static class SuppressSoftLockForCargo
    {
        /// <summary>
        /// Searches the whole scene, inactive objects included, on every host call; returning false
        /// skips the original check with the result false.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (HostRules is not { }) return true;
            if (!UnityEngine.Object.FindObjectsByType<ItemValuableBox>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Any(box => box && box.CurrentValue > 0f)) return true;
            __result = false;
            return false;
        }
    }
}
