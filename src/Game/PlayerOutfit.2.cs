/*
 * Copies another player's equipped cosmetics and colours onto the local player and into the saved
 * profile. TryCopy reads both avatars' equipped lists through reflection and converts them to
 * catalog indexes, then keeps only cosmetics the local player owns. It applies the items and
 * colours to the local avatar and reads them back. The MetaManager profile lists are rewritten and
 * saved only when that check matches. A missing object or field, or colour arrays that disagree,
 * make it return null before anything is changed.
 */
using HarmonyLib;
using RoomTools.Features.Players;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RoomTools.Game;

internal static class PlayerOutfit
{
    private static readonly FieldInfo Equipped = AccessTools.Field(typeof(PlayerCosmetics), "cosmeticEquipped");
    private static readonly FieldInfo Asset = AccessTools.Field(typeof(Cosmetic), "cosmeticAsset");
    private static readonly FieldInfo Colors = AccessTools.Field(typeof(PlayerCosmetics), "colorsEquipped");
    private static readonly FieldInfo Unlocked = AccessTools.Field(typeof(MetaManager), "cosmeticUnlocks");
    private static readonly FieldInfo ProfileReady = AccessTools.Field(typeof(MetaManager), "saveReady");
    private static readonly FieldInfo ProfileItems = AccessTools.Field(typeof(MetaManager), "cosmeticEquipped");
    private static readonly FieldInfo ProfileColors = AccessTools.Field(typeof(MetaManager), "colorsEquipped");

    /// <summary>
    /// Requires being in a room, a nonzero avatar id, a positive actor number, and a player other
    /// than the local one.
    /// </summary>
    internal static bool CanSelect(PlayerSummary selected)
        => Photon.Pun.PhotonNetwork.InRoom && selected.AvatarId != 0 && selected.ActorNumber > 0
           && selected.ActorNumber != Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber;

    /// <summary>
    /// OwnedCount is the number of distinct owned items applied. RemovedCount is the source's
    /// entries minus that, so empty slots and duplicates count too. A source of [3, -1, 7, 3] with
    /// only 3 owned gives desired [3], OwnedCount 1 and RemovedCount 3.
    /// </summary>
    internal static (bool Changed, int OwnedCount, int RemovedCount)? TryCopy(PlayerSummary selected)
    {
        if (!CanSelect(selected))
            return null;
        PlayerAvatar source = PlayerRoster.ResolveAvatar(selected);
        PlayerAvatar local = SemiFunc.PlayerGetLocal();
        MetaManager meta = MetaManager.instance;
        // The local avatar must be owned by this client, and the profile must report saveReady
        // before anything is copied.
        if (!source || !source.playerCosmetics || !local || !local.photonView || !local.photonView.IsMine
            || !local.playerCosmetics || !meta || meta.cosmeticAssets is null || meta.colors is null
            || ReadEquipped(source.playerCosmetics, meta.cosmeticAssets) is not { } sourceCosmetics
            || ReadEquipped(local.playerCosmetics, meta.cosmeticAssets) is not { } originalItems
            || Colors?.GetValue(source.playerCosmetics) is not int[] sample
            || Colors.GetValue(local.playerCosmetics) is not { } localBoxed || localBoxed is not int[] original
            || Unlocked?.GetValue(meta) is not List<int> owned
            || ProfileReady?.GetValue(meta) is not true
            || ProfileItems?.GetValue(meta) is not List<int> profileItems
            || ProfileColors?.GetValue(meta) is not int[] profileColors)
            return null;
        // Source, local and profile colour arrays must share one nonzero length. Each source
        // colour must be a valid index into meta.colors, and a local array with every entry
        // negative is rejected.
        if (sample.Length == 0 || sample.Length != original.Length || sample.Length != profileColors.Length
            || original.All(color => color < 0)
            || sample.Any(color => color < 0 || color >= meta.colors.Count))
            return null;

        // Negative entries are empty slots; cosmetics the local player does not own are skipped.
        List<int> desired = [.. sourceCosmetics.Where(id => id >= 0 && owned.Contains(id)).Distinct()];
        // Cloned so nothing applied below shares the source avatar's array.
        int[] desiredColors = (int[])sample.Clone();
        // Live items are compared as sets, ignoring order and duplicates; the profile is compared
        // in order, so a reordering alone still triggers a save.
        bool itemsChanged = !new HashSet<int>(originalItems).SetEquals(desired);
        bool visualColorsChanged = !original.SequenceEqual(desiredColors);
        bool profileChanged = !profileItems.SequenceEqual(desired) || !profileColors.SequenceEqual(desiredColors);

        if (itemsChanged)
            local.playerCosmetics.SetupCosmetics(true, false, desired);
        // Colours are reapplied whenever the items change as well as when they differ.
        if (itemsChanged || visualColorsChanged)
            local.playerCosmetics.SetupColors(true, desiredColors);
        // The live items and colours must match before the saved profile is changed.
        if (ReadEquipped(local.playerCosmetics, meta.cosmeticAssets) is not { } installedItems
            || !new HashSet<int>(installedItems).SetEquals(desired)
            || Colors.GetValue(local.playerCosmetics) is not int[] installedColors
            || !installedColors.SequenceEqual(desiredColors))
            return null;
        if (profileChanged)
        {
            // Edits MetaManager's own list and array in place, since those are the objects the
            // reflected fields refer to; the preview refresh and Save follow.
            profileItems.Clear();
            profileItems.AddRange(desired);
            desiredColors.CopyTo(profileColors, 0);
            meta.CosmeticPreviewSet();
            meta.Save();
        }

        // Update the open preview avatar so it shows the copied outfit.
        PlayerExpressionsUI preview = PlayerExpressionsUI.instance;
        // Skipped when no expressions preview avatar exists.
        if (preview && preview.playerAvatarVisuals && preview.playerAvatarVisuals.playerCosmetics)
        {
            PlayerCosmetics previewCosmetics = preview.playerAvatarVisuals.playerCosmetics;
            previewCosmetics.SetupCosmetics(false, false, desired);
            previewCosmetics.SetupColors(false, desiredColors);
        }
        int skipped = sourceCosmetics.Count - desired.Count;
        return (itemsChanged || visualColorsChanged || profileChanged, desired.Count, skipped);
    }

    /// <summary>
    /// Returns null when either reflected field is unavailable. Destroyed cosmetics are left out; a
    /// missing asset, or one absent from the catalog, becomes -1.
    /// </summary>
    private static List<int> ReadEquipped(PlayerCosmetics cosmetics, List<CosmeticAsset> catalog)
    {
        if (Asset is null || Equipped?.GetValue(cosmetics) is not List<Cosmetic> equipped)
            return null;
        List<int> result = new(equipped.Count);
        foreach (Cosmetic cosmetic in equipped)
            if (cosmetic)
                result.Add(Asset.GetValue(cosmetic) is CosmeticAsset asset && asset
                    ? catalog.IndexOf(asset) : -1);
        return result;
    }
}
