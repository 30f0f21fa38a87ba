// Stand-in for the game's CosmeticAsset: one cosmetic of the catalog (its name, rarity, and whether it is still a work in progress).
using UnityEngine;

public partial class CosmeticAsset : ScriptableObject
{
    public SemiFunc.Rarity rarity;
    public bool workInProgress;
}
