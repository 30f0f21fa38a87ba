// Stand-in for the game's TruckSafetySpawnPoint: the place in the truck where a player who got lost is put back.
using UnityEngine;

public partial class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
