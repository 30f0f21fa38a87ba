// Stand-in for the game's CosmeticWorldObjectUI: the HUD list of cosmetic boxes extracted this round.
using System.Collections.Generic;
using UnityEngine;

public partial class CosmeticWorldObjectUI : MonoBehaviour
{
    public static CosmeticWorldObjectUI instance;
    public List<SemiFunc.Rarity> shown = new List<SemiFunc.Rarity>();

    private void Awake() => instance = this;

    public void Add(SemiFunc.Rarity rarity) => shown.Add(rarity);
}
