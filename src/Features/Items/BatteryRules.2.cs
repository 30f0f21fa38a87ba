/*
 * Keeps item batteries full in host or single-player sessions according to four config switches,
 * by installing Harmony patches on the game's battery, revolver, rubber duck and vehicle code.
 * Install applies the patches and then stores the instance in a static field. Every patch reads
 * that field through HostRules, which yields it only while a GameManager exists and the local side
 * is master client or single-player, so Uninstall makes the patches do nothing without unpatching
 * them. UnlimitedBattery maps an item to one of the switches, and the patches refill a battery
 * before it updates, skip drain methods, or override revolver and duck state.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Items;

internal sealed class BatteryRules
{
    /// <summary>
    /// The single instance the static patches consult; Install sets it last and Uninstall clears
    /// it.
    /// </summary>
    private static BatteryRules? instance;
    internal BatteryRules(ConfigFile config)
    {
        Tools = config.Bind("Items", "UnlimitedToolBattery", false, "Keep tool batteries charged.");
        Weapons = config.Bind("Items", "UnlimitedWeaponBattery", false, "Keep weapon batteries charged.");
        Drones = config.Bind("Items", "UnlimitedDroneBattery", false, "Keep drone batteries charged.");
        Vehicles = config.Bind("Vehicles", "UnlimitedBattery", false, "Keep vehicle batteries charged.");
    }
    internal ConfigEntry<bool> Tools { get; }
    internal ConfigEntry<bool> Weapons { get; }
    internal ConfigEntry<bool> Drones { get; }
    internal ConfigEntry<bool> Vehicles { get; }
    /// <summary>
    /// True only for the object most recently installed and not yet uninstalled; installing a
    /// second BatteryRules makes the first one report false.
    /// </summary>
    internal bool Available => instance == this;
    /// <summary>
    /// Editing is allowed outside a room, when a host room exists, or when an admin request is
    /// possible, and only while this instance is installed.
    /// </summary>
    internal bool CanConfigure => Available
        && (Game.RoomControls.CurrentRoom == null
            || Game.RoomControls.HostRoom != null
            || Game.RoomAdmins.CanAdminRequest);

    internal void Install(Harmony harmony)
    {
        // The instance is stored only after every PatchAll call returns, so if one throws,
        // Available stays false.
        harmony.PatchAll(typeof(Battery));
        harmony.PatchAll(typeof(BatteryDrain));
        harmony.PatchAll(typeof(RevolverBattery));
        harmony.PatchAll(typeof(DuckBattery));
        harmony.PatchAll(typeof(VehicleBattery));
        instance = this;
    }
    internal void Uninstall() => instance = null;
    /// <summary>
    /// Null on a non-master client or without a GameManager, and every patch treats null as "leave
    /// the game's behaviour unchanged".
    /// </summary>
    private static BatteryRules? HostRules => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
        ? instance : null;
    private static bool UnlimitedBattery(ItemBattery battery, ItemAttributes attributes)
    {
        var rules = HostRules;
        if (rules == null)
            return false;
        // Rubber ducks are matched by component before the item type is examined and always follow
        // the weapon switch.
        if (battery.TryGetComponent<ItemRubberDuck>(out _))
            return rules.Weapons.Value;
        // Without attributes or an item definition the type is unknown, so the battery drains
        // normally.
        if (attributes == null || attributes.item == null)
            return false;
        // For example, an itemCart follows the Vehicles switch and a wandProjectile follows Tools;
        // any type not listed returns false.
        return attributes.item.itemType switch
        {
            SemiFunc.itemType.drone => rules.Drones.Value,
            SemiFunc.itemType.gun or SemiFunc.itemType.meleeWithBattery or SemiFunc.itemType.gunGrenadeLauncher => rules.Weapons.Value,
            SemiFunc.itemType.vehicle or SemiFunc.itemType.itemCart or SemiFunc.itemType.itemBaseCart => rules.Vehicles.Value,
            SemiFunc.itemType.pocketItem or SemiFunc.itemType.tool or SemiFunc.itemType.wandProjectile => rules.Tools.Value,
            _ => false
        };
    }
    [HarmonyPatch]
    private static class Battery
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery), "Update");
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery), "BatteryStateUpdate");
        }
        /// <summary>
        /// Runs before both Update and BatteryStateUpdate; Harmony injects the private
        /// itemAttributes and batteryLifeInt fields by their triple-underscore names.
        /// </summary>
        private static void Prefix(ItemBattery __instance, ItemAttributes ___itemAttributes, int ___batteryLifeInt)
        {
            // Work is skipped when the battery is at 100 and the private bar count already equals
            // batteryBars, so a full, in-sync battery costs only this comparison.
            if (__instance.batteryLife < 100f || ___batteryLifeInt != __instance.batteryBars)
            {
                // Refills begin only once the level has finished generating.
                if (LevelGenerator.Instance && LevelGenerator.Instance.Generated
                    && UnlimitedBattery(__instance, ___itemAttributes))
                {
                    SceneItems.RefillBattery(__instance);
                }
            }
        }
    }
    [HarmonyPatch]
    private static class BatteryDrain
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery), "DrainContinuous");
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery), "RemoveFullBar");
        }
        /// <summary>
        /// Returning false skips the original DrainContinuous or RemoveFullBar, so the charge is
        /// left as it was while the matching switch is on.
        /// </summary>
        private static bool Prefix(ItemBattery __instance, ItemAttributes ___itemAttributes)
            => !UnlimitedBattery(__instance, ___itemAttributes);
    }
    [HarmonyPatch(typeof(ItemGunRevolver), "TriggerPull")]
    private static class RevolverBattery
    {
        /// <summary>
        /// Direct accessor for the game's own debugInfiniteBattery flag, so KeepChamberLoaded can
        /// still honour it after the transpiler replaces its reads.
        /// </summary>
        private static readonly AccessTools.FieldRef<RoundDirector, bool> NativeInfinite =
            AccessTools.FieldRefAccess<RoundDirector, bool>("debugInfiniteBattery");
        private static void Prefix(ref int ___previousBatteryRounds, int ___loadedChambers)
        {
            // With the host weapon switch on and loadedChambers not equal to 63,
            // previousBatteryRounds is set to -1 before the original TriggerPull runs.
            if (HostRules?.Weapons.Value == true && ___loadedChambers != 63)
                ___previousBatteryRounds = -1;
        }
        /// <summary>
        /// Replaces each ldfld of RoundDirector.debugInfiniteBattery in TriggerPull with a call to
        /// KeepChamberLoaded; the field load pops a RoundDirector and pushes a bool, and so does
        /// the static call, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var field = AccessTools.Field(typeof(RoundDirector), "debugInfiniteBattery");
            var read = AccessTools.Method(typeof(RevolverBattery), nameof(KeepChamberLoaded));
            foreach (var instruction in source)
            {
                if (instruction.LoadsField(field))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = read;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// True when the game's flag is already set or the host weapon switch is on.
        /// </summary>
        private static bool KeepChamberLoaded(RoundDirector director)
            => NativeInfinite(director) || HostRules?.Weapons.Value == true;
    }
    [HarmonyPatch(typeof(ItemRubberDuck), "Quack")]
    private static class DuckBattery
    {
        /// <summary>
        /// __state passes to the postfix whether the rule applied when Quack started, so the
        /// postfix acts only on calls the prefix handled.
        /// </summary>
        private static void Prefix(ItemBattery ___itemBattery, out bool __state)
        {
            __state = false;
            if (!___itemBattery || HostRules?.Weapons.Value != true)
                return;
            __state = true;
            // Refills before quacking when the charge is below full.
            if (___itemBattery.batteryLife < 100f)
                SceneItems.RefillBattery(___itemBattery);
        }
        private static void Postfix(ItemBattery ___itemBattery, bool __state)
        {
            // Sets batteryLife back to 100 after Quack, whatever Quack changed it to.
            if (__state && ___itemBattery)
                ___itemBattery.batteryLife = 100f;
        }
    }
    [HarmonyPatch(typeof(ItemVehicle), "UpdateDestructionState")]
    private static class VehicleBattery
    {
        private static void Prefix(ItemBattery ___itemBattery, bool ___isFullyDestroyed)
        {
            // Destroyed vehicles, missing or full batteries, and levels still generating are left
            // alone.
            if (___isFullyDestroyed || !___itemBattery || ___itemBattery.batteryLife >= 100f
                || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
                return;
            if (HostRules?.Vehicles.Value == true)
                SceneItems.RefillBattery(___itemBattery);
        }
    }
}
