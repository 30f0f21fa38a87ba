/*
 * Changes the main charging station on the host so it charges for free and periodically heals
 * players in its charge area. One Harmony patch on ChargeAreaCheck does the work. Its prefix
 * zeroes the per-item cost and makes sure the charge is positive, its postfix heals, and its
 * finalizer restores the saved values even if the original method throws. Healing state, meaning
 * the station being healed and the next tick time, lives on the installed instance and is reset
 * whenever healing is off or not allowed.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RoomTools.Game;

namespace RoomTools.Features.Items;

/// <summary>Owns host-only changes to vanilla charging-station behaviour.</summary>
internal sealed class ChargingStationRules {
    internal const int MinimumHealingPercent = 1;
    internal const int MaximumHealingPercent = 100;

    private static ChargingStationRules instance;
    /// <summary>
    /// The station whose healing timer is running; set to null whenever healing is refused, so
    /// switching healing back on waits a fresh second.
    /// </summary>
    private ChargingStation healingStation;
    private double nextHealingAt;

    internal ChargingStationRules(ConfigFile config) {
        FreeCharging = config.Bind("ChargingStation", "FreeCharging", false,
            "Recharge items without spending station charge.");
        StationHealing = config.Bind("ChargingStation", "HealPlayers", false,
            "Heal players in the charging area.");
        HealingPercentPerSecond = config.Bind("ChargingStation",
            "HealingPercentPerSecond", 10,
            new ConfigDescription(
                "Percent of max health restored per second to each player in the charging area.",
                new AcceptableValueRange<int>(MinimumHealingPercent,
                    MaximumHealingPercent)));
    }

    internal ConfigEntry<bool> FreeCharging { get; }
    internal ConfigEntry<bool> StationHealing { get; }
    internal ConfigEntry<int> HealingPercentPerSecond { get; }
    internal bool Available => instance == this;
    internal bool CanConfigure =>
        Available
        && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null
            || RoomAdmins.CanAdminRequest);

    private static ChargingStationRules HostRules => GameManager.instance
        && SemiFunc.IsMasterClientOrSingleplayer() ? instance : null;

    internal void Install(Harmony harmony) {
        harmony.PatchAll(typeof(Station));
        instance = this;
    }

    internal void Uninstall() => instance = null;

    /// <summary>
    /// Called on every ChargeAreaCheck but heals at most once per second. Example: if healing
    /// becomes allowed at time 10.0, the timer starts then, and the first heal lands on the first
    /// check at or after 11.0.
    /// </summary>
    private void HealAtStation(ChargingStation station, Transform area) {
        if (station != ChargingStation.instance) {
            // Only the level's main charging station heals.
            return;
        }
        if (!StationHealing.Value || !area || !RoundControls.CanEdit
                || SemiFunc.RunIsShop()) {
            healingStation = null;
            return;
        }
        double now = Time.timeAsDouble;
        if (healingStation != station) {
            healingStation = station;
            nextHealingAt = now + 1.0;
        }
        if (now < nextHealingAt) {
            return;
        }
        nextHealingAt = now + 1.0;

        // A player counts when inside the charge area's box, or just below
        // it within a short distance along the area's up axis.
        Vector3 dimensions = area.lossyScale;
        // The box is centred at zero in area-local space and sized by the absolute lossy scale, so
        // a mirrored (negative) scale still gives a valid size.
        Bounds footprint = new Bounds(Vector3.zero, new Vector3(
            Mathf.Abs(dimensions.x), Mathf.Abs(dimensions.y),
            Mathf.Abs(dimensions.z)));
        Quaternion inverseRotation = Quaternion.Inverse(area.rotation);
        // World up expressed in the area's local axes; a ray from a player below the box along it
        // hits the box, and that hit must be within 1.2 units.
        Vector3 localDown = inverseRotation * Vector3.up;
        int percentPerSecond = HealingPercentPerSecond.Value;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll()) {
            if (!player) {
                continue;
            }
            Vector3 localPosition = inverseRotation
                * (player.transform.position - area.position);
            bool inFootprint = footprint.Contains(localPosition)
                || footprint.IntersectRay(new Ray(localPosition, localDown),
                    out float depth) && depth <= 1.2f;
            // Only living players whose health can be read and is above zero and below max are
            // healed.
            if (!inFootprint || PlayerRoster.GetLife(player) != PlayerLife.Alive) {
                continue;
            }
            (int current, int max)? health = PlayerRoster.TryReadHealth(player);
            if (!health.HasValue || health.Value.current <= 0
                    || health.Value.current >= health.Value.max) {
                continue;
            }
            // Example: max 100 at 10 percent gives 10 per tick; max 30 at 1 percent gives 0.3,
            // which is rounded up to 1. The amount is then capped at the missing health, so a
            // player at 95 of 100 gets 5.
            int tick = Mathf.Max(MinimumHealingPercent, Mathf.CeilToInt(
                health.Value.max * percentPerSecond / 100.0f));
            player.playerHealth.HealOther(Mathf.Min(tick,
                health.Value.max - health.Value.current), true);
        }
    }

    [HarmonyPatch(typeof(ChargingStation), nameof(ChargingStation.ChargeAreaCheck))]
    private static class Station {
        /// <summary>
        /// Saves the original values in __state only when free charging is on, so otherwise the
        /// finalizer restores nothing. A zero or negative charge is raised to a small positive
        /// value.
        /// </summary>
        private static void Prefix(ref float ___chargeFloat,
                ref float ___batteryChargeCost,
                out (float charge, float cost)? __state) {
            __state = null;
            if (HostRules?.FreeCharging.Value != true) {
                return;
            }
            __state = (___chargeFloat, ___batteryChargeCost);
            ___chargeFloat = Mathf.Max(___chargeFloat, 0.0001f);
            ___batteryChargeCost = 0f;
        }

        private static void Postfix(ChargingStation __instance,
                Transform ___chargeArea) {
            // The null-conditional makes clients, and a state with no installed rules, skip
            // healing entirely.
            HostRules?.HealAtStation(__instance, ___chargeArea);
        }

        private static void Finalizer(ref float ___chargeFloat,
                ref float ___batteryChargeCost,
                (float charge, float cost)? __state) {
            // The pattern unpacks the saved tuple; null means the prefix changed nothing.
            if (__state is not (float charge, float cost)) {
                return;
            }
            ___chargeFloat = charge;
            ___batteryChargeCost = cost;
        }
    }
}
