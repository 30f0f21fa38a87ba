// Stand-in for the game's Item asset: what an equipment item is (name, type, shelf size, price range) and its prefab.
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName;
    public LocalizedAsset itemNameLocalized;
    public SemiFunc.itemType itemType;
    /// <summary>The shelf slot size the shop puts it on.</summary>
    public SemiFunc.itemVolume itemVolume;
    public PrefabRef prefab;
    /// <summary>The shop price range.</summary>
    public Value value;
    /// <summary>At most this many stand in the shop at once.</summary>
    public int maxAmountInShop = 2;
    public bool disabled;
}
