/*
 * Lets the host widen vehicle cargo scans and relax or keep the valuable box size and value
 * limits, using Harmony patches that act only while HostRules returns the installed instance. The
 * checker's Update has its single OverlapBox call rerouted to Scan. For vehicles, Scan scales and
 * lowers the box and adds a box cast along the path moved since the previous scan, which is kept
 * per checker and mask in scanHistory. The CargoIntake postfix then claims found valuables against
 * the remaining value capacity and starts their absorption. The other patches change limits or
 * hatch timing for one call and restore them in finalizers.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoomTools.Features.Vehicles;

/// <summary>Applies host-owned valuable cargo rules to vehicle cargo compartments without changing hand cart absorption.</summary>
internal sealed class VehicleCargoRules
{
    /// <summary>
    /// Upper bound of CargoRangeMultiplier. Scan multiplies every half-extent by the chosen value,
    /// so 30 makes the box 30 times as large on each axis.
    /// </summary>
    internal const int MaximumCargoRangeMultiplier = 30;
    /// <summary>
    /// Set by Install and cleared by Uninstall. While it is null, every patch falls through to the
    /// game's own behaviour.
    /// </summary>
    private static VehicleCargoRules? instance;
    internal ConfigEntry<int> CargoRangeMultiplier { get; }
    internal ConfigEntry<bool> LimitSize { get; }
    internal ConfigEntry<bool> UseOriginalCargoValueLimit { get; }
    internal ConfigEntry<bool> AbsorbHeldItems { get; }
    internal ConfigEntry<bool> AbsorbCartItems { get; }
    /// <summary>
    /// Last scan per checker, keyed by layer mask, with its centre, rotation, time and multiplier,
    /// which ScanTravel uses to sweep between scans. The weak table drops an entry once its checker
    /// is collected.
    /// </summary>
    private readonly ConditionalWeakTable<PhysGrabObjectComponentInsideBoxChecker, Dictionary<int, (Vector3 Center, Quaternion Rotation, float Time, int Multiplier)>> scanHistory = new();

    internal VehicleCargoRules(ConfigFile config)
    {
        CargoRangeMultiplier = config.Bind("Vehicles", "CargoRangeMultiplier", 1, new ConfigDescription("Detection range multiplier for enclosed cargo compartments in all directions.", new AcceptableValueRange<int>(1, MaximumCargoRangeMultiplier)));
        LimitSize = config.Bind("Vehicles", "LimitCargoSize", true, "Use original cargo size checks.");
        UseOriginalCargoValueLimit = config.Bind("Vehicles", "UseOriginalCargoValueLimit", true, "Use the original cargo value limit.");
        AbsorbHeldItems = config.Bind("Vehicles", "AbsorbHeldItems", false, "Allow enclosed cargo to absorb items currently held by players.");
        AbsorbCartItems = config.Bind("Vehicles", "AbsorbCartItems", false, "Allow enclosed cargo to absorb items inside hand carts.");
    }

    /// <summary>Only the live installed instance may configure the singleplayer host or current shared-room rules.</summary>
    internal bool CanConfigure => ReferenceEquals(instance, this) && (Game.RoomControls.CurrentRoom == null || Game.RoomControls.HostRoom != null || Game.RoomAdmins.CanAdminRequest);

    /// <summary>
    /// Non-null only when a GameManager exists and this client is master or singleplayer, so on
    /// other clients the game's logic runs unchanged.
    /// </summary>
    private static VehicleCargoRules? HostRules => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() ? instance : null;

    /// <summary>
    /// The instance is set only after every PatchAll returns. If one throws, for example when the
    /// transpiler cannot find its targets, instance stays null and the patches already applied fall
    /// through.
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
        instance = this;
    }

    internal void Uninstall() => instance = null;

    /// <summary>
    /// Removing the samples means the next ScanTravel for this vehicle has no previous position and
    /// uses the plain overlap.
    /// </summary>
    internal static void ForgetScan(PhysGrabObject obj)
    {
        VehicleCargoRules? rules = instance;
        if (rules is not null && obj.TryGetComponent(out ItemVehicle vehicle) && vehicle.valuableBox && vehicle.valuableBox.boxChecker)
            rules.scanHistory.Remove(vehicle.valuableBox.boxChecker);
    }

    /// <summary>Extends only the configured-cargo scans owned by vehicles and marks its scan callers to sweep moving bounds.</summary>
    [HarmonyPatch(typeof(PhysGrabObjectComponentInsideBoxChecker), "Update")]
    private static class CargoRange
    {
        private const float MovingScanInterval = 0.04f;
        private const float GroundClearance = 0.55f;
        private const float MaximumSweepDistance = 3f;
        private const float MaximumSweepAge = 0.2f;

        /// <summary>
        /// Finds the box whose boxChecker is this checker: first the nearest ItemValuableBox
        /// parent, otherwise any box under the parent vehicle. Null means the scan patches leave
        /// this checker alone.
        /// </summary>
        private static ItemValuableBox? CargoFor(PhysGrabObjectComponentInsideBoxChecker checker)
        {
            ItemValuableBox? valuableBox = checker.GetComponentInParent<ItemValuableBox>();
            if (valuableBox && valuableBox.boxChecker == checker) return valuableBox;
            ItemVehicle? vehicle = checker.GetComponentInParent<ItemVehicle>();
            return vehicle ? (vehicle.GetComponentsInChildren<ItemValuableBox>().FirstOrDefault(box => box.boxChecker == checker)) : null;
        }

        /// <summary>
        /// Throws unless Update contains exactly one OverlapBox(Vector3, Vector3, Quaternion, int)
        /// call, so Install fails rather than patching the wrong scan. That call becomes ldarg_0
        /// followed by a call to Scan, which leaves the four original arguments on the stack and
        /// adds the checker as Scan's fifth. After the first load of checkInterval, ScanInterval is
        /// called to replace the loaded value.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            MethodInfo? original = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapBox), [typeof(Vector3), typeof(Vector3), typeof(Quaternion), typeof(int)]);
            MethodInfo replacement = AccessTools.Method(typeof(CargoRange), nameof(Scan))!;
            List<CodeInstruction> instructions = [.. source];
            int call = instructions.FindIndex(instruction => instruction.Calls(original));
            if (call < 0 || instructions.Count(instruction => instruction.Calls(original)) != 1)
                throw new InvalidOperationException("Could not find the native cargo scan.");
            instructions[call].opcode = OpCodes.Ldarg_0;
            instructions[call].operand = null;
            instructions.Insert(call + 1, new CodeInstruction(OpCodes.Call, replacement));
            FieldInfo interval = AccessTools.Field(typeof(PhysGrabObjectComponentInsideBoxChecker.LayerMasks), nameof(PhysGrabObjectComponentInsideBoxChecker.LayerMasks.checkInterval));
            call = instructions.FindIndex(instruction => instruction.LoadsField(interval));
            if (call < 0) throw new InvalidOperationException("Could not find the native cargo scan interval.");
            instructions.InsertRange(call + 1, [new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CargoRange), nameof(ScanInterval)))]);
            return instructions;
        }

        /// <summary>
        /// Cargo checkers on the host scan at least every 0.04 seconds: a native interval of 0.25
        /// becomes 0.04, while 0.02 stays 0.02.
        /// </summary>
        private static float ScanInterval(float original, PhysGrabObjectComponentInsideBoxChecker checker) => HostRules is null || !CargoFor(checker) ? original : Mathf.Min(original, MovingScanInterval);

        private static Collider[] Scan(Vector3 center, Vector3 extents, Quaternion rotation, int mask, PhysGrabObjectComponentInsideBoxChecker checker)
        {
            VehicleCargoRules? rules = HostRules;
            if (rules is not null && CargoFor(checker) is ItemValuableBox cargo)
            {
                // With a multiplier of 3, extents (0.5, 0.4, 0.6) become (1.5, 1.2, 1.8).
                int multiplier = rules.CargoRangeMultiplier.Value;
                extents.x *= multiplier;
                extents.y *= multiplier;
                extents.z *= multiplier;
                // Only boxes on a vehicle with a Rigidbody get the downward extension and the
                // swept scan. Other cargo boxes use the scaled overlap alone.
                if (cargo.GetComponentInParent<ItemVehicle>() is ItemVehicle vehicle && vehicle.rb)
                {
                    Vector3 up = rotation * Vector3.up;
                    // Heights are measured along the box's up axis. Bottom is the lowest of the
                    // centre of mass and whichever wheels exist.
                    float bottom = Vector3.Dot(vehicle.rb.worldCenterOfMass, up);
                    if (vehicle.wheelFront) bottom = Mathf.Min(bottom, Vector3.Dot(vehicle.wheelFront.position, up));
                    if (vehicle.wheelBack) bottom = Mathf.Min(bottom, Vector3.Dot(vehicle.wheelBack.position, up));
                    // raise is how far the lower face must drop to sit GroundClearance below that
                    // bottom. Halving it into the centre and extents.y moves only the lower face.
                    // For example, centre height 2, bottom 1 and extents.y 0.5 give raise 1.05,
                    // centre 1.475 and extents.y 1.025, so the lower face moves to 0.45 and the
                    // top stays at 2.5.
                    float raise = Mathf.Max(0f, Vector3.Dot(center, up) - bottom + GroundClearance - extents.y);
                    center -= up * (raise * 0.5f);
                    extents.y += raise * 0.5f;
                    return ScanTravel(rules, checker, center, extents, rotation, mask, multiplier);
                }
            }
            return Physics.OverlapBox(center, extents, rotation, mask);
        }

        /// <summary>
        /// Joins the current overlap with a box cast from the previous sample's centre to the
        /// current one, so colliders passed between two scans are also returned.
        /// </summary>
        private static Collider[] ScanTravel(VehicleCargoRules rules, PhysGrabObjectComponentInsideBoxChecker checker, Vector3 center, Vector3 extents, Quaternion rotation, int mask, int multiplier)
        {
            Collider[] current = Physics.OverlapBox(center, extents, rotation, mask);
            Dictionary<int, (Vector3 Center, Quaternion Rotation, float Time, int Multiplier)> history = rules.scanHistory.GetOrCreateValue(checker);
            bool previous = history.TryGetValue(mask, out (Vector3 Center, Quaternion Rotation, float Time, int Multiplier) sample);
            float now = Time.time;
            // The sample is stored before the checks below, so a scan that is not swept still
            // becomes the baseline for the next one.
            history[mask] = (center, rotation, now, multiplier);
            Vector3 delta = center - sample.Center;
            float distance = delta.magnitude;
            // A sweep happens only if a previous sample exists with the same multiplier, is at
            // most 0.2 seconds old and lies more than 0.01 and at most 3 units away. A 5-unit
            // jump, for instance, returns only the overlap.
            if (!previous || sample.Multiplier != multiplier || now - sample.Time > MaximumSweepAge || distance <= 0.01f || distance > MaximumSweepDistance) return current;
            Quaternion middle = Quaternion.Slerp(sample.Rotation, rotation, 0.5f);
            RaycastHit[] swept = Physics.BoxCastAll(sample.Center, extents, delta / distance, middle, distance, mask);
            // The cast uses the current extents and the rotation halfway between the two samples,
            // and Distinct removes colliders that both queries found.
            return swept.Length == 0 ? current : [.. swept.Select(hit => hit.collider).Concat(current).Distinct()];
        }

        /// <summary>Exposes only valuables past configured filtering so an enabled cargo size limit continues to reject items after intake ends.</summary>
        [HarmonyPatch(typeof(PhysGrabObjectComponentInsideBoxChecker), "MatchesValuableTypeFilter")]
        internal static class SizeFilter
        {
            /// <summary>
            /// A null HostRules or an enabled size limit makes the pattern true and runs the
            /// original. Otherwise a cargo checker accepts any object that has a ValuableObject.
            /// </summary>
            private static bool Prefix(PhysGrabObjectComponentInsideBoxChecker __instance, PhysGrabObject __0, ref bool __result)
            {
                if (HostRules?.LimitSize.Value is not false || !CargoFor(__instance)) return true;
                __result = __0.TryGetComponent(out ValuableObject _);
                return false;
            }
        }
    }

    /// <summary>Accepts physically absorbed cargo valuables without weakening cart-only absorption.</summary>
    [HarmonyPatch]
    private static class Cargo
    {
        private static IEnumerable<MethodBase?> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), nameof(ItemValuableBox.OnObjectsFound));
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), nameof(ItemValuableBox.StateIdle));
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), nameof(ItemValuableBox.StateOpen));
            yield return AccessTools.DeclaredMethod(typeof(ItemValuableBox), nameof(ItemValuableBox.StateAbsorbing));
        }

        /// <summary>
        /// State stays null, and nothing changes, when there are no host rules or both original
        /// limits are kept. Otherwise the limits are saved, then the size limit is raised to
        /// VeryTall and/or the value limit to float.MaxValue.
        /// </summary>
        private static void Prefix(ItemValuableBox __instance, out (float, ValuableVolume.Type)? __state)
        {
            __state = null;
            VehicleCargoRules? rules = HostRules;
            if (rules is null || rules.LimitSize.Value && rules.UseOriginalCargoValueLimit.Value) return;
            __state = (__instance.valueLimit, __instance.typeLimit);
            if (!rules.LimitSize.Value) __instance.typeLimit = ValuableVolume.Type.VeryTall;
            if (!rules.UseOriginalCargoValueLimit.Value) __instance.valueLimit = float.MaxValue;
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so a saved pair is written back in
        /// every case.
        /// </summary>
        private static void Finalizer(ItemValuableBox __instance, (float Limit, ValuableVolume.Type SizeLimit)? __state)
        {
            if (__state is not null) (__instance.valueLimit, __instance.typeLimit) = __state.Value;
        }
    }

    [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.OnObjectsFound))]
    private static class CargoIntake
    {
        /// <summary>
        /// Reflection handles for private box and valuable members. The delegates let StartAbsorb
        /// and StateSet be called on a given box.
        /// </summary>
        private static readonly System.Action<ItemValuableBox, PhysGrabObject> StartAbsorb = AccessTools.MethodDelegate<System.Action<ItemValuableBox, PhysGrabObject>>(AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StartAbsorb"))!;
        private static readonly System.Action<ItemValuableBox, ItemValuableBox.State> SetState = AccessTools.MethodDelegate<System.Action<ItemValuableBox, ItemValuableBox.State>>(AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateSet"))!;
        private static readonly FieldInfo ActiveAbsorptions = AccessTools.Field(typeof(ItemValuableBox), "activeAbsorptions");
        private static readonly FieldInfo PendingValue = AccessTools.Field(AccessTools.Inner(typeof(ItemValuableBox), nameof(ItemValuableBox.AbsorbingValuable)), "valueToAdd");
        private static readonly AccessTools.FieldRef<ValuableObject, float> CargoValue = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtraction = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
        private static readonly AccessTools.FieldRef<ValuableObject, bool> CommittedToExtraction = AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction");

        private static void Postfix(ItemValuableBox __instance, List<PhysGrabObject> ___validObjectsInBox, HashSet<PhysGrabObject> ___claimedValuables, bool ___inExtractionPoint, RoomVolumeCheck ___roomVolumeCheck, float ___currentValue)
        {
            VehicleCargoRules? rules = HostRules;
            // Skips the pass when there are no host rules or no objects, when the box or its room
            // check is in an extraction point, or when the state is not Idle, Absorbing, Open or
            // Closing.
            if (rules is null || ___validObjectsInBox.Count == 0 || ___inExtractionPoint || ___roomVolumeCheck && InExtraction(___roomVolumeCheck) || __instance.currentState is not (ItemValuableBox.State.Idle or ItemValuableBox.State.Absorbing or ItemValuableBox.State.Open or ItemValuableBox.State.Closing)) return;
            // Capacity is the value limit minus stored and in-flight value. With valueLimit 1000,
            // currentValue 600 and 150 still pending, capacity is 250. A 200 valuable then starts
            // and leaves 50, and a later 100 valuable is skipped. With the original limit off,
            // capacity is infinite.
            float capacity = rules.UseOriginalCargoValueLimit.Value ? __instance.valueLimit - ___currentValue : float.PositiveInfinity;
            if (rules.UseOriginalCargoValueLimit.Value && ActiveAbsorptions.GetValue(__instance) is System.Collections.IList absorbing)
                foreach (object absorption in absorbing)
                    capacity -= (float)PendingValue.GetValue(absorption)!;
            bool started = false;
            for (int index = ___validObjectsInBox.Count - 1; index >= 0; index--)
            {
                PhysGrabObject item = ___validObjectsInBox[index];
                // Cart membership is checked only for items that are not held and only while
                // AbsorbCartItems is off. AbsorbHeldItems alone decides for held items.
                bool held = item && Game.SceneItems.IsHeld(item), physicalCart = item && !held && !rules.AbsorbCartItems.Value && Game.SceneItems.IsInPhysicalCart(item);
                if (item && !item.dead && (!held || rules.AbsorbHeldItems.Value) && !physicalCart && item.TryGetComponent(out ValuableObject valuable) && !CommittedToExtraction(valuable) && (!GameManager.Multiplayer() || (item.TryGetComponent(out PhotonView view) && view.ViewID != 0)))
                {
                    float value = CargoValue(valuable);
                    // Add fails for an item that is already claimed, so no valuable starts
                    // absorbing twice.
                    if (value <= capacity && ___claimedValuables.Add(item))
                    {
                        // If StartAbsorb throws, the claim is withdrawn and no value is deducted,
                        // so a later pass can retry the item.
                        try { StartAbsorb(__instance, item); }
                        catch { ___claimedValuables.Remove(item); continue; }
                        capacity -= value;
                        started = true;
                    }
                }
            }
            ___validObjectsInBox.Clear();
            // Switches to Absorbing only if at least one absorption began and the box is not
            // already in that state.
            if (started && __instance.currentState != ItemValuableBox.State.Absorbing) SetState(__instance, ItemValuableBox.State.Absorbing);
        }

        [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.StateOpen))]
        internal static class KeepHatchOpen
        {
            /// <summary>
            /// While the host has any active absorption, this StateOpen call sees an infinite
            /// minimum open duration. The finalizer restores the saved value.
            /// </summary>
            private static void Prefix(ItemValuableBox __instance, out float __state)
            {
                __state = __instance.minimumOpenDuration;
                if (HostRules is not null && ActiveAbsorptions.GetValue(__instance) is System.Collections.IList active && active.Count > 0)
                    __instance.minimumOpenDuration = float.PositiveInfinity;
            }

            private static void Finalizer(ItemValuableBox __instance, float __state)
            {
                __instance.minimumOpenDuration = __state;
            }
        }
    }

    [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.UpdateAbsorptions))]
    private static class CargoCompletion
    {
        /// <summary>
        /// On the host, absorptions are processed with no value limit, and the saved limit is
        /// restored afterwards.
        /// </summary>
        private static void Prefix(ItemValuableBox __instance, out float __state)
        {
            __state = __instance.valueLimit;
            if (HostRules is not null) __instance.valueLimit = float.MaxValue;
        }

        private static void Finalizer(ItemValuableBox __instance, float __state)
        {
            __instance.valueLimit = __state;
        }
    }

    /// <summary>Returns an uncapped Full cargo box to receiving.</summary>
    [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.StateFull))]
    private static class CargoFull
    {
        private static readonly MethodInfo? SetState = AccessTools.DeclaredMethod(typeof(ItemValuableBox), "StateSet", [typeof(ItemValuableBox.State)]);

        private static void Postfix(ItemValuableBox __instance)
        {
            // Only when the original value limit is off does a box that reached Full return to
            // Idle. The reflected StateSet is skipped if it was not found.
            if (HostRules?.UseOriginalCargoValueLimit.Value == false)
                SetState?.Invoke(__instance, [ItemValuableBox.State.Idle]);
        }
    }
}
