/*
 * Copies another player's equipped cosmetics and colours onto the local avatar and into the saved
 * profile. Private game fields are read and written through reflection. Every required object and
 * field is checked before anything changes, and the new state is compared with the current one.
 * After applying, the result is read back to check it. Only then is the profile rewritten and
 * saved and the expressions preview updated. Any failed check returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoomTools.Game;

internal static class PlayerOutfit {
    private static readonly FieldInfo Equipped = AccessTools.Field(
        typeof(PlayerCosmetics), "cosmeticEquipped");
    private static readonly FieldInfo Asset = AccessTools.Field(typeof(Cosmetic), "cosmeticAsset");
    private static readonly FieldInfo Colors = AccessTools.Field(
        typeof(PlayerCosmetics), "colorsEquipped");
    private static readonly FieldInfo Unlocked = AccessTools.Field(
        typeof(MetaManager), "cosmeticUnlocks");
    private static readonly FieldInfo ProfileReady = AccessTools.Field(
        typeof(MetaManager), "saveReady");
    private static readonly FieldInfo ProfileItems = AccessTools.Field(
        typeof(MetaManager), "cosmeticEquipped");
    private static readonly FieldInfo ProfileColors = AccessTools.Field(
        typeof(MetaManager), "colorsEquipped");

    /// <summary>
    /// Requires being in a room, a nonzero avatar id and a positive actor number that is not the
    /// local player.
    /// </summary>
    internal static bool CanSelect(PlayerSummary selected) => PhotonNetwork.InRoom
                                                              && selected.AvatarId != 0
                                                              && selected.ActorNumber > 0
                                                              && selected.ActorNumber
                                                              != PhotonNetwork.LocalPlayer?.ActorNumber;

    /// <summary>
    /// Applied is true when anything differed. Skipped counts remote ids that were dropped. For
    /// example, remote [3,3,7,-1] with only 3 unlocked gives accessories [3] and Skipped 3.
    /// </summary>
    internal static (bool Applied, int Accessories, int Skipped)? TryCopy(
        PlayerSummary selected) {
        if (!CanSelect(selected)) return null;

        PlayerAvatar target = PlayerRoster.ResolveAvatar(selected);
        PlayerAvatar local = SemiFunc.PlayerGetLocal();
        MetaManager meta = MetaManager.instance;
        // Rejects the request before any change if an object or reflected field is missing, the
        // profile is not ready, the colour arrays are empty or differ in length, all local colours
        // are negative, or a remote colour index falls outside meta.colors.
        if (!target || !target.playerCosmetics || !local
            || !local.photonView || !local.photonView.IsMine
            || !local.playerCosmetics || !meta || meta.cosmeticAssets is null
            || meta.colors is null
            || ReadEquipped(target.playerCosmetics, meta.cosmeticAssets) is not { } remote
            || ReadEquipped(local.playerCosmetics, meta.cosmeticAssets) is not { } current
            || Colors?.GetValue(target.playerCosmetics) is not int[] remoteColors
            || Colors.GetValue(local.playerCosmetics) is not int[] currentColors
            || Unlocked?.GetValue(meta) is not List<int> unlocked
            || ProfileReady?.GetValue(meta) is not true
            || ProfileItems?.GetValue(meta) is not List<int> profileItems
            || ProfileColors?.GetValue(meta) is not int[] profileColors
            || remoteColors.Length == 0
            || remoteColors.Length != currentColors.Length
            || remoteColors.Length != profileColors.Length
            || currentColors.All(color => color < 0)
            || remoteColors.Any(color => color < 0 || color >= meta.colors.Count)) return null;

        // Keeps non-negative unlocked ids in their first-seen order and removes duplicates.
        List<int> accessories = remote.Where(id => id >= 0 && unlocked.Contains(id)).Distinct().ToList();
        // A cloned array, so later writes never touch the target's colour array.
        int[] colors = (int[])remoteColors.Clone();
        // Equipped items are compared as a set, but the profile is compared in order, so a mere
        // reordering still rewrites the profile.
        bool cosmetics = !new HashSet<int>(current).SetEquals(accessories);
        bool paint = !currentColors.SequenceEqual(colors);
        bool profile = !profileItems.SequenceEqual(accessories)
                       || !profileColors.SequenceEqual(colors);
        if (cosmetics) local.playerCosmetics.SetupCosmetics(true, false, accessories);
        // Colours are set again after any cosmetic change, even when the colour values are the
        // same.
        if (cosmetics || paint) local.playerCosmetics.SetupColors(true, colors);

        // The applied state is read back. On a mismatch the function returns null without touching
        // the profile, even though the avatar may already have changed.
        List<int> actual = ReadEquipped(local.playerCosmetics, meta.cosmeticAssets);
        if (actual is null || !new HashSet<int>(actual).SetEquals(accessories)
            || Colors.GetValue(local.playerCosmetics) is not int[] applied
            || !applied.SequenceEqual(colors)) return null;
        // The MetaManager's own list and array are overwritten in place before saving.
        if (profile) {
            profileItems.Clear();
            profileItems.AddRange(accessories);
            colors.CopyTo(profileColors, 0);
            meta.CosmeticPreviewSet(false);
            meta.Save();
        }
        PlayerExpressionsUI expressions = PlayerExpressionsUI.instance;
        if (expressions && expressions.playerAvatarVisuals
            && expressions.playerAvatarVisuals.playerCosmetics) {
            PlayerCosmetics visual = expressions.playerAvatarVisuals.playerCosmetics;
            visual.SetupCosmetics(false, false, accessories);
            visual.SetupColors(false, colors);
        }
        return ((cosmetics || paint || profile), accessories.Count,
            remote.Count - accessories.Count);
    }

    /// <summary>
    /// Turns each live installed Cosmetic into its index in the catalog, with -1 when the asset is
    /// missing or not listed. Destroyed entries are skipped, and null means the reflected fields
    /// are missing.
    /// </summary>
    private static List<int> ReadEquipped(
        PlayerCosmetics cosmetics, List<CosmeticAsset> catalog) {
        if (Equipped is null || Asset is null
            || Equipped.GetValue(cosmetics) is not List<Cosmetic> installed) return null;
        List<int> ids = new(installed.Count);
        foreach (Cosmetic item in installed) {
            if (!item) continue;
            ids.Add(Asset.GetValue(item) is CosmeticAsset { } asset && asset
                ? catalog.IndexOf(asset) : -1);
        }
        return ids;
    }
}
