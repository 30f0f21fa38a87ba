/*
 * Restores health once per second to players who crouch or crawl, on the master client or in
 * singleplayer, during the main state of a level. The avatar flags are read by reflection from
 * private fields, and any missing or non-boolean field reads as false. Tick is driven by the
 * caller with the current time.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Players;

internal sealed class CrouchHealRules
{
  private static readonly System.Reflection.FieldInfo Crouching = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
  private static readonly System.Reflection.FieldInfo Crawling = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
  private static readonly System.Reflection.FieldInfo Tumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
  private static readonly System.Reflection.FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
  private static readonly System.Reflection.FieldInfo Dead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
  /// <summary>
  /// Time of the next allowed heal; 0 lets the next eligible Tick heal at once.
  /// </summary>
  private float nextTick;

  internal CrouchHealRules(ConfigFile config)
  {
    Enabled = config.Bind("CrouchHeal", "Enabled", false,
      "Heal players over time while they crouch or crawl. Host only.");
    PercentPerSecond = config.Bind("CrouchHeal", "PercentPerSecond", 2,
      new ConfigDescription("Percent of maximum health restored per second.", new AcceptableValueRange<int>(1, 100)));
  }

  internal ConfigEntry<bool> Enabled { get; }
  internal ConfigEntry<int> PercentPerSecond { get; }

  internal static bool CanConfigure()
  {
    // Configuration is allowed outside any room, when hosting, or when admin requests can be sent.
    return RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest;
  }

  private static bool CanRun => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
    && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
    && SemiFunc.RunIsLevel();

  internal void Tick(float now)
  {
    // Resetting nextTick means healing starts immediately once the feature is enabled or the game
    // state becomes eligible again.
    if (!Enabled.Value || !CanRun) { nextTick = 0; return; }
    if (now < nextTick) return;
    nextTick = now + 1f;
    int percent = Mathf.Clamp(PercentPerSecond.Value, 1, 100);
    foreach (PlayerAvatar avatar in SemiFunc.PlayerGetAll())
    {
      if (!avatar || !avatar.playerHealth || Read(Dead, avatar) || Read(Disabled, avatar) || Read(Tumbling, avatar)
        || (!Read(Crouching, avatar) && !Read(Crawling, avatar))) continue;
      var current = PlayerRoster.TryReadHealth(avatar);
      // Skips avatars whose health can't be read, is zero or below, or is already at maximum
      // (Item1 current, Item2 maximum).
      if (current is not { Item1: > 0 } health || health.Item1 >= health.Item2) continue;
      // Rounds up with a floor of 1; for example, maximum 30 at 2 percent gives 0.6, which becomes
      // 1.
      int restore = Mathf.Max(1, Mathf.CeilToInt(health.Item2 * percent / 100f));
      // The heal is capped at the missing amount: at 99 of 100 with a restore of 2, only 1 is
      // healed.
      avatar.playerHealth.HealOther(Mathf.Min(restore, health.Item2 - health.Item1), true);
    }
  }

  private static bool Read(System.Reflection.FieldInfo field, PlayerAvatar avatar)
  {
    object? value = field?.GetValue(avatar);
    return value is bool state && state;
  }
}
