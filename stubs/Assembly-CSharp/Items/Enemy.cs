// Stand-in for the game's Enemy: the enemy's body and mind. While spawned it roams between level points
// and chases a living player that comes near; a freeze or a stun holds it in place.
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class Enemy : MonoBehaviour
{
    /// <summary>A living player closer than this is chased.</summary>
    private const float ChaseRange = 8f;

    public EnemyParent EnemyParent;
    public PhotonView photonView;
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Spawn;
    public float FreezeTimer;
    public EnemyStateStunned StateStunned;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    private PlayerAvatar chaseTarget;


    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        StateStunned = GetComponent<EnemyStateStunned>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Health = GetComponent<EnemyHealth>();
        Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        if (Rigidbody) Rigidbody.enemy = this;
        if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>(true);
    }

    /// <summary>Stops the enemy for the given seconds.</summary>
    public void Freeze(float time)
    {
        if (time > FreezeTimer) FreezeTimer = time;
        if (NavMeshAgent) NavMeshAgent.Stop(time);
    }

    /// <summary>The enemy was placed somewhere else: its body and path start there.</summary>
    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        if (NavMeshAgent) NavMeshAgent.Warp(teleportPosition);
    }

    internal void OnSpawn()
    {
        CurrentState = EnemyState.Spawn;
        chaseTarget = null;
        FreezeTimer = 0f;
        if (Health) Health.OnSpawn();
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || CurrentState == EnemyState.Despawn || Health && Health.dead) return;
        if (FreezeTimer > 0f)
        {
            FreezeTimer -= Time.deltaTime;
            return;
        }
        if (StateStunned && StateStunned.Stunned)
        {
            CurrentState = EnemyState.Stunned;
            return;
        }
        Vector3 position = transform.position;
        chaseTarget = SemiFunc.PlayerGetAll()
            .Where(player => player && !player.isDisabled && (player.transform.position - position).sqrMagnitude < ChaseRange * ChaseRange)
            .OrderBy(player => (player.transform.position - position).sqrMagnitude)
            .FirstOrDefault();
        if (!NavMeshAgent) return;
        if (chaseTarget)
        {
            CurrentState = EnemyState.Chase;
            NavMeshAgent.SetDestination(chaseTarget.transform.position);
            return;
        }
        if (CurrentState != EnemyState.Roam || !NavMeshAgent.HasPath)
        {
            CurrentState = EnemyState.Roam;
            LevelPoint[] points = SemiFunc.LevelPointsGetAll().Where(point => point && !point.Truck).ToArray();
            if (points.Length > 0) NavMeshAgent.SetDestination(points[SemiFunc.StandInRandom.Next(points.Length)].transform.position);
        }
    }
}
