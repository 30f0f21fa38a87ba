// Stand-in for the game's Cosmetic: one cosmetic worn by an avatar (or a death head), made from its asset.
using UnityEngine;

public partial class Cosmetic : MonoBehaviour
{
    internal CosmeticAsset cosmeticAsset;
}
