// Stand-in for the game's EnemyStateStunned: keeps the enemy stunned for a while.
using UnityEngine;

public partial class EnemyStateStunned : MonoBehaviour
{
    private float stunTimer;

    public bool Stunned => stunTimer > 0f;

    /// <summary>Stuns the enemy for the given seconds (the longer of the running and new time).</summary>
    public void Set(float time)
    {
        if (time > stunTimer) stunTimer = time;
    }

    private void Update()
    {
        if (stunTimer > 0f) stunTimer -= Time.deltaTime;
    }
}
