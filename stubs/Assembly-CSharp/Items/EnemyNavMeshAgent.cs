// Stand-in for the game's EnemyNavMeshAgent: walks the enemy straight to its destination at its speed;
// a stop holds it for a while.
using UnityEngine;

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 2.5f;
    private Vector3? destination;
    private float StopTimer;

    public bool HasPath => destination.HasValue;

    public void SetDestination(Vector3 target) => destination = target;

    public void Warp(Vector3 position)
    {
        transform.position = position;
        destination = null;
    }

    /// <summary>Holds the agent for the given seconds.</summary>
    public void Stop(float time)
    {
        if (time > StopTimer) StopTimer = time;
    }

    private void Update()
    {
        if (StopTimer > 0f)
        {
            StopTimer -= Time.deltaTime;
            return;
        }
        if (destination is not { } target) return;
        Vector3 offset = target - transform.position;
        float step = speed * Time.deltaTime;
        if (offset.magnitude <= step)
        {
            transform.position = target;
            destination = null;
        }
        else
        {
            transform.position += offset.normalized * step;
        }
    }
}
