// Stand-in for the game's InventorySpot: one of the local player's inventory slots; its key equips the
// held item into it or takes the item out.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public ItemEquippable CurrentItem;

    public bool IsOccupied() => CurrentItem;

    internal void Hold(ItemEquippable item) => CurrentItem = item;

    internal void Release(ItemEquippable item)
    {
        if (CurrentItem == item) CurrentItem = null;
    }

    /// <summary>The slot's key: an empty slot takes the item the local player holds, a full one gives its item back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInput()
    {
        if (IsOccupied())
        {
            CurrentItem.RequestUnequip();
            return;
        }
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (!local || !local.photonView) return;
        foreach (ItemEquippable item in FindObjectsOfType<ItemEquippable>())
            if (!item.IsEquipped() && item.TryGetComponent(out PhysGrabObject obj) && obj.grabbedLocal)
            {
                item.RequestEquip(inventorySpotIndex, local.photonView.ViewID);
                return;
            }
    }
}
