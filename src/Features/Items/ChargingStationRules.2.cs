/*
 * Adds two host-side rules to the game's charging station: free recharging, and periodic healing
 * of players standing in its charge area. Install patches ChargingStation.ChargeAreaCheck and
 * stores this object as the static instance. The patch reaches that instance through HostRules,
 * which returns it only on the master client or in singleplayer while a GameManager exists. Around
 * each call, the prefix swaps in a zero battery cost, the finalizer puts the real values back, and
 * the postfix runs the healing pass.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RoomTools.Features.Players;
using RoomTools.Game;

namespace RoomTools.Features.Items;

internal sealed class ChargingStationRules
{
    internal const int MinimumHealingPercent = 1;
    internal const int MaximumHealingPercent = 100;
    private static ChargingStationRules instance;
    private ChargingStation healingStation;
    /// <summary>
    /// Time.timeAsDouble value before which no healing pass runs; it is set one second ahead
    /// whenever a pass runs or the tracked station changes.
    /// </summary>
    private double nextHealingAt;

    internal ConfigEntry<bool> FreeCharging { get; }
    internal ConfigEntry<bool> StationHealing { get; }
    internal ConfigEntry<int> HealingPercentPerSecond { get; }
    /// <summary>
    /// True only while this object is the installed instance, so Uninstall turns it false.
    /// </summary>
    internal bool Available => ReferenceEquals(instance, this);
    internal bool CanConfigure => Available && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest);
    private static ChargingStationRules HostRules => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() ? instance : null;

    internal ChargingStationRules(ConfigFile config)
    {
        FreeCharging = config.Bind("ChargingStation", "FreeCharging", false, "Recharge items without spending station charge.");
        StationHealing = config.Bind("ChargingStation", "HealPlayers", false, "Heal players in the charging area.");
        HealingPercentPerSecond = config.Bind("ChargingStation", "HealingPercentPerSecond", 10, new ConfigDescription("Percent of max health restored per second to each player in the charging area.", new AcceptableValueRange<int>(MinimumHealingPercent, MaximumHealingPercent)));
    }

    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(Station));
        instance = this;
    }

    internal void Uninstall() => instance = null;

    private void HealAtStation(ChargingStation station, Transform area)
    {
        // Only the station held in ChargingStation.instance heals, so other stations never touch
        // the shared timer.
        if (!ReferenceEquals(station, ChargingStation.instance)) return;
        if (!StationHealing.Value || !area || !RoundControls.CanEdit || SemiFunc.RunIsShop())
        {
            // Forgetting the station makes the next enabled pass wait a full second instead of
            // healing at once.
            healingStation = null;
            return;
        }

        var now = Time.timeAsDouble;
        if (!ReferenceEquals(healingStation, station))
        {
            healingStation = station;
            nextHealingAt = now + 1.0;
        }
        if (now < nextHealingAt) return;
        nextHealingAt = now + 1.0;

        // The box is centred on the origin and sized by the area's absolute world scale; player
        // positions are rotated into the area's frame so that an axis-aligned test fits a rotated
        // area.
        var scale = area.lossyScale;
        var bounds = new Bounds(Vector3.zero, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        var inverseRotation = Quaternion.Inverse(area.rotation);
        var localUp = inverseRotation * Vector3.up;
        var percent = HealingPercentPerSecond.Value;
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (!player) continue;
            var local = inverseRotation * (player.transform.position - area.position);
            // A player outside the box still counts if a ray cast along the area's up axis enters
            // the box within 1.2 units, such as a player standing just below it.
            if (!bounds.Contains(local) && (!bounds.IntersectRay(new Ray(local, localUp), out var hit) || hit > 1.2f)) continue;
            if (PlayerRoster.GetLife(player) != PlayerLife.Alive) continue;

            var health = PlayerRoster.TryReadHealth(player);
            if (!health.HasValue) continue;
            var (current, max) = health.Value;
            if (current <= 0 || current >= max) continue;
            // Example: at 10 percent, max 100 heals ceil(10) = 10 and max 25 heals ceil(2.5) = 3;
            // the amount is never below 1 and the next line caps it at the missing health.
            var amount = Mathf.Max(MinimumHealingPercent, Mathf.CeilToInt(max * percent / 100f));
            player.playerHealth.HealOther(Mathf.Min(amount, max - current), true);
        }
    }

    [HarmonyPatch(typeof(ChargingStation), "ChargeAreaCheck")]
    private static class Station
    {
        /// <summary>
        /// __state stays null unless free charging changed the fields, so the finalizer knows
        /// whether to restore them.
        /// </summary>
        private static void Prefix(ref float ___chargeFloat, ref float ___batteryChargeCost, out (float Charge, float BatteryCost)? __state)
        {
            __state = null;
            if (HostRules?.FreeCharging.Value != true) return;
            __state = (___chargeFloat, ___batteryChargeCost);
            // Lifting an empty charge to a tiny positive value with zero cost lets the original
            // call charge as if power remained.
            ___chargeFloat = Mathf.Max(___chargeFloat, 0.0001f);
            ___batteryChargeCost = 0f;
        }

        private static void Postfix(ChargingStation __instance, Transform ___chargeArea) => HostRules?.HealAtStation(__instance, ___chargeArea);

        /// <summary>
        /// Harmony runs a finalizer even when the original throws, so the station's real charge and
        /// cost are restored either way.
        /// </summary>
        private static void Finalizer(ref float ___chargeFloat, ref float ___batteryChargeCost, (float Charge, float BatteryCost)? __state)
        {
            if (__state is { } state)
            {
                ___chargeFloat = state.Charge;
                ___batteryChargeCost = state.BatteryCost;
            }
        }
    }
}
