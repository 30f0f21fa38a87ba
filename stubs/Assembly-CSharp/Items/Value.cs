// Stand-in for the game's Value preset: the range a valuable's or an item's price is drawn from.
using UnityEngine;

public partial class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;

    /// <summary>A price drawn from the range.</summary>
    public float Draw() => valueMin + (float)SemiFunc.StandInRandom.NextDouble() * (valueMax - valueMin);
}
