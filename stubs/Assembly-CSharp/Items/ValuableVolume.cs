// Stand-in for the game's ValuableVolume: a spot in a room where the valuable director places a valuable of one size.
using UnityEngine;

public partial class ValuableVolume : MonoBehaviour
{
    /// <summary>Valuable sizes, smallest first; Extreme takes any size.</summary>
    public enum Type
    {
        Tiny,
        Small,
        Medium,
        Big,
        Wide,
        Tall,
        VeryTall,
        Extreme,
    }

    public Type VolumeType;
}
