/*
 * Keeps item and vehicle batteries full while the host turns on the matching config switches. The
 * constructor binds four switches. Install applies the nested Harmony patches and only then
 * publishes this object as the static instance. Every patch reads that instance through HostRules,
 * which gives null unless a game manager exists and this machine is master client or singleplayer.
 * UnlimitedBattery maps an item to one switch. The battery patches refill before updates and skip
 * drain calls, while the duck, revolver and vehicle patches cover paths outside those methods.
 * Uninstall clears the instance, which turns every patch into a pass-through.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RoomTools.Game;

namespace RoomTools.Features.Items;

/// <summary>Owns host-only exemptions from normal battery drain.</summary>
internal sealed class BatteryRules {
    /// <summary>
    /// Static so that Harmony's static patch methods can reach the installed rules; null before
    /// Install and after Uninstall.
    /// </summary>
    private static BatteryRules instance;

    internal BatteryRules(ConfigFile config) {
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
    /// True only for the object most recently installed; a BatteryRules that was constructed but
    /// never installed reports false.
    /// </summary>
    internal bool Available => instance == this;
    /// <summary>
    /// Allowed outside a room, in a host room, or when an admin request can be made; always false
    /// when this object is not the installed one.
    /// </summary>
    internal bool CanConfigure =>
        Available
        && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null
            || RoomAdmins.CanAdminRequest);

    private static BatteryRules HostRules => GameManager.instance
        && SemiFunc.IsMasterClientOrSingleplayer() ? instance : null;

    internal void Install(Harmony harmony) {
        harmony.PatchAll(typeof(Battery));
        harmony.PatchAll(typeof(BatteryDrain));
        harmony.PatchAll(typeof(RevolverBattery));
        harmony.PatchAll(typeof(DuckBattery));
        harmony.PatchAll(typeof(VehicleBattery));
        instance = this;
    }

    internal void Uninstall() => instance = null;

    /// <summary>
    /// Returns false on any non-host machine, so clients keep normal drain. Rubber ducks are
    /// checked first and follow the Weapons switch whatever their attributes say. Example: a
    /// tracker follows Tools, a pocket_cart follows Vehicles, and any item type not listed falls
    /// through to false.
    /// </summary>
    private static bool UnlimitedBattery(ItemBattery battery,
            ItemAttributes attributes) {
        BatteryRules rules = HostRules;
        if (rules == null) {
            return false;
        }
        if (battery.TryGetComponent(out ItemRubberDuck _)) {
            return rules.Weapons.Value;
        }
        if (!attributes || !attributes.item) {
            return false;
        }
        return attributes.item.itemType switch {
            SemiFunc.itemType.drone => rules.Drones.Value,
            SemiFunc.itemType.melee or SemiFunc.itemType.gun
                or SemiFunc.itemType.cart_cannon => rules.Weapons.Value,
            SemiFunc.itemType.cart
                or SemiFunc.itemType.pocket_cart
                or SemiFunc.itemType.vehicle => rules.Vehicles.Value,
            SemiFunc.itemType.orb
                or SemiFunc.itemType.tracker
                or SemiFunc.itemType.tool => rules.Tools.Value,
            _ => false
        };
    }

    [HarmonyPatch]
    private static class Battery {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery), "Update");
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery),
                "BatteryStateUpdate");
        }

        private static void Prefix(ItemBattery __instance,
                ItemAttributes ___itemAttributes, int ___batteryLifeInt) {
            // Skips the refill before the level has finished generating, and when the battery is
            // at 100 with the cached bar count matching batteryBars; a full life with a stale bar
            // count is still refilled so the bars line up.
            if (__instance.batteryLife >= 100f
                    && ___batteryLifeInt == __instance.batteryBars
                    || !LevelGenerator.Instance
                    || !LevelGenerator.Instance.Generated
                    || !UnlimitedBattery(__instance, ___itemAttributes)) {
                return;
            }
            SceneItems.RefillBattery(__instance);
        }
    }

    [HarmonyPatch]
    private static class BatteryDrain {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery),
                "DrainContinuous");
            yield return AccessTools.DeclaredMethod(typeof(ItemBattery),
                "RemoveFullBar");
        }

        /// <summary>
        /// Returning false makes Harmony skip the original drain method, so the battery keeps its
        /// charge whenever the rule applies to this item.
        /// </summary>
        private static bool Prefix(ItemBattery __instance,
                ItemAttributes ___itemAttributes)
            => !UnlimitedBattery(__instance, ___itemAttributes);
    }

    [HarmonyPatch(typeof(ItemRubberDuck), nameof(ItemRubberDuck.Quack))]
    private static class DuckBattery {
        /// <summary>
        /// __state records whether the rule was on before Quack ran, so the postfix restores full
        /// life only in that case, even if the setting changes during the call.
        /// </summary>
        private static void Prefix(ItemBattery ___itemBattery, out bool __state) {
            __state = false;
            if (!___itemBattery || HostRules?.Weapons.Value != true) {
                return;
            }
            __state = true;
            if (___itemBattery.batteryLife < 100f) {
                SceneItems.RefillBattery(___itemBattery);
            }
        }

        private static void Postfix(ItemBattery ___itemBattery, bool __state) {
            if (__state && ___itemBattery) {
                // Sets life to 100 after Quack, undoing whatever Quack spent during the call.
                ___itemBattery.batteryLife = 100f;
            }
        }
    }

    [HarmonyPatch(typeof(ItemGunRevolver), "TriggerPull")]
    private static class RevolverBattery {
        private static readonly AccessTools.FieldRef<RoundDirector, bool>
            NativeInfinite =
                AccessTools.FieldRefAccess<RoundDirector, bool>("debugInfiniteBattery");

        /// <summary>
        /// Overwrites previousBatteryRounds with -1 before TriggerPull reads it, whenever the
        /// weapons rule is on and the loaded chamber count differs from the checked value.
        /// </summary>
        private static void Prefix(ref int ___previousBatteryRounds,
                int ___loadedChambers) {
            if (HostRules?.Weapons.Value == true && ___loadedChambers != 63) {
                ___previousBatteryRounds = -1;
            }
        }

        /// <summary>
        /// Replaces every load of RoundDirector.debugInfiniteBattery in TriggerPull with a call to
        /// KeepChamberLoaded. The call takes the same RoundDirector reference that the field load
        /// would have used, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> source) {
            System.Reflection.FieldInfo field =
                AccessTools.Field(typeof(RoundDirector), "debugInfiniteBattery");
            System.Reflection.MethodInfo read = AccessTools.Method(
                typeof(RevolverBattery), nameof(KeepChamberLoaded));
            foreach (CodeInstruction instruction in source) {
                if (instruction.LoadsField(field)) {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = read;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Keeps the game's own debug flag working and adds the host's weapons rule on top of it.
        /// </summary>
        private static bool KeepChamberLoaded(RoundDirector director)
            => NativeInfinite(director) || HostRules?.Weapons.Value == true;
    }

    [HarmonyPatch(typeof(ItemVehicle), nameof(ItemVehicle.UpdateDestructionState))]
    private static class VehicleBattery {
        private static void Prefix(ItemBattery ___itemBattery,
                bool ___isFullyDestroyed) {
            // Refills only vehicles that are not fully destroyed, are below 100, and are in a
            // generated level, and only while the host's vehicle rule is on.
            if (!___isFullyDestroyed && ___itemBattery
                    && ___itemBattery.batteryLife < 100f
                    && LevelGenerator.Instance
                    && LevelGenerator.Instance.Generated
                    && HostRules?.Vehicles.Value == true) {
                SceneItems.RefillBattery(___itemBattery);
            }
        }
    }
}
