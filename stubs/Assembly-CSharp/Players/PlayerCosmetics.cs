// Stand-in for the game's PlayerCosmetics: the cosmetics an avatar (or its death head) wears, by catalog index (MetaManager.cosmeticAssets), and its colours, by palette index (MetaManager.colors). The owner sends them to the other clients; the death head wears what the avatar wears.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class PlayerCosmetics : MonoBehaviourPun
{
    /// <summary>Body parts that take a colour.</summary>
    public const int ColorSlots = 3;

    public PlayerAvatar playerAvatar;
    internal PlayerCosmetics deathHeadCosmetics;
    internal List<Cosmetic> cosmeticEquipped = new List<Cosmetic>();
    internal int[] colorsEquipped = new int[0];

    /// <summary>Wears the cosmetics with these catalog indexes (unknown ones are skipped); sync sends them
    /// to the other clients, save also makes them the profile's outfit.</summary>
    public void SetupCosmetics(bool sync, bool save, List<int> cosmetics)
    {
        MetaManager meta = MetaManager.instance;
        foreach (Cosmetic worn in cosmeticEquipped)
            if (worn) Destroy(worn.gameObject);
        cosmeticEquipped = new List<Cosmetic>();
        List<int> ids = cosmetics.Distinct().Where(id => meta && id >= 0 && id < meta.cosmeticAssets.Count).ToList();
        foreach (int id in ids)
        {
            CosmeticAsset asset = meta.cosmeticAssets[id];
            var item = new GameObject("Cosmetic " + asset.name);
            item.transform.SetParent(transform, false);
            Cosmetic cosmetic = item.AddComponent<Cosmetic>();
            cosmetic.cosmeticAsset = asset;
            cosmeticEquipped.Add(cosmetic);
        }
        if (save && meta)
        {
            meta.cosmeticEquipped.Clear();
            meta.cosmeticEquipped.AddRange(ids);
            meta.Save();
        }
        if (sync && photonView.Networked())
            photonView.RPC(nameof(SetupCosmeticsRPC), RpcTarget.OthersBuffered, ids.ToArray());
        if (deathHeadCosmetics) deathHeadCosmetics.SetupCosmetics(false, false, ids);
    }

    [PunRPC]
    private void SetupCosmeticsRPC(int[] cosmetics) => SetupCosmetics(false, false, cosmetics.ToList());

    /// <summary>Wears these palette colours; sync sends them to the other clients.</summary>
    public void SetupColors(bool sync, int[] colors)
    {
        colorsEquipped = (int[])colors.Clone();
        if (sync && photonView.Networked())
            photonView.RPC(nameof(SetupColorsRPC), RpcTarget.OthersBuffered, colorsEquipped);
        if (deathHeadCosmetics) deathHeadCosmetics.SetupColors(false, colorsEquipped);
    }

    [PunRPC]
    private void SetupColorsRPC(int[] colors) => SetupColors(false, colors);

    /// <summary>The local player wears the profile's outfit and colours.</summary>
    internal void LoadFromProfile()
    {
        MetaManager meta = MetaManager.instance;
        if (!meta) return;
        SetupCosmetics(true, false, meta.cosmeticEquipped.Where(meta.cosmeticUnlocks.Contains).ToList());
        SetupColors(true, meta.colorsEquipped);
    }

    /// <summary>A player's colours before their client sends its own: a palette run starting at the actor
    /// number.</summary>
    internal static int[] DefaultColors(int actorNumber)
    {
        int palette = MetaManager.instance ? MetaManager.instance.colors.Count : 0;
        var colors = new int[ColorSlots];
        for (int slot = 0; slot < ColorSlots; slot++) colors[slot] = palette > 0 ? (actorNumber + slot) % palette : 0;
        return colors;
    }
}
