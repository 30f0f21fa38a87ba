// Stand-in for the game's EnemyFloaterHalloweenState: the instantiation data an enemy prefab is spawned
// with over the network; only the seasonal variant carries any, and the stand-in has none.
using UnityEngine;

public partial class EnemyFloaterHalloweenState : MonoBehaviour
{
    public static object[] SpawnData(PrefabRef prefab) => null;
}
