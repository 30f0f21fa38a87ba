// Stand-in for the game's ItemVolume: a shelf slot of one size where the shop puts an item for sale.
using UnityEngine;

public partial class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}
