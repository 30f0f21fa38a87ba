// Stand-in for the game's EnemyRigidbody: the grabbable body of an enemy.
using UnityEngine;

public partial class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        if (!enemy) enemy = GetComponentInParent<Enemy>(true);
    }
}
