// Stand-in for the game's EnemyValuable: marks an orb dropped by a killed enemy, which stays unbreakable for a moment after it drops.
using UnityEngine;

public partial class EnemyValuable : MonoBehaviour
{
    private void Start()
    {
        if (TryGetComponent(out PhysGrabObject physGrabObject)) physGrabObject.OverrideIndestructible(2f);
    }
}
