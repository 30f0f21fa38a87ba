// Stand-in for the game's ItemAttributes: which Item an equipment object is, its instance name in the
// run's inventory, and in the shop whether it is for sale and at what price.
using Photon.Pun;
using UnityEngine;

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string instanceName;
    /// <summary>In the shop: the item stands for sale.</summary>
    private bool shopItem;
    /// <summary>The shop price.</summary>
    private int value;
    /// <summary>Set when the item must not be bought or handed in any more (removed from the shop).</summary>
    private bool blockExtraction;

    public string InstanceName => instanceName;
    public bool ShopItem => shopItem;
    public int Value => value;
    public bool BlockExtraction => blockExtraction;

    private void Start()
    {
        if (ItemManager.instance && !ItemManager.instance.spawnedItems.Contains(this)) ItemManager.instance.spawnedItems.Add(this);
    }

    private void OnDestroy()
    {
        if (ItemManager.instance) ItemManager.instance.spawnedItems.Remove(this);
    }

    /// <summary>Names the item in the run's inventory (the instance name ties it to the saved stats).</summary>
    internal void InstanceNameSet(string name)
    {
        instanceName = name;
        if (StatsManager.instance && !string.IsNullOrEmpty(name) && item) StatsManager.instance.item[name] = item.name;
    }

    /// <summary>Puts the item up for sale at a price drawn from its value range (the master's call).</summary>
    internal void ShopItemSet()
    {
        shopItem = true;
        int price = Mathf.Max(1, Mathf.RoundToInt(item && item.value ? item.value.Draw() : 1f));
        PhotonView view = GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view && view.ViewID != 0) view.RPC(nameof(GetValueRPC), RpcTarget.AllBuffered, price);
        else GetValueRPC(price);
    }

    [PunRPC]
    public void GetValueRPC(int _value, PhotonMessageInfo _info = default)
    {
        value = _value;
        shopItem = true;
    }
}
