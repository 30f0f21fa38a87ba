// Stand-in for the game's EnemyHealth: an enemy's health; hurts lower it and at none left the enemy dies,
// which makes its parent despawn it (dropping its orbs).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemyHealth : MonoBehaviour
{
    /// <summary>The most health the enemy has.</summary>
    public int health = 100;
    private int healthCurrent;
    public bool dead;
    private bool deadImpulse;
    private float deadImpulseTimer;
    /// <summary>Whether the enemy drops orbs when it dies, and how many it may drop in the level.</summary>
    public bool spawnValuable = true;
    public int spawnValuableMax = 3;
    public int spawnValuableCurrent;
    private Enemy enemy;
    private PhotonView photonView;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        healthCurrent = health;
    }

    internal void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
        deadImpulse = false;
    }

    /// <summary>Lowers health by damage; at none left the enemy dies (the master's call).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || deadImpulse || _damage <= 0) return;
        if (photonView.Networked())
            photonView.RPC(nameof(HurtRPC), RpcTarget.All, _damage);
        else
            HurtRPC(_damage);
        if (healthCurrent <= 0 && SemiFunc.IsMasterClientOrSingleplayer()) Death(_hurtDirection);
    }

    [PunRPC]
    public void HurtRPC(int _damage, PhotonMessageInfo _info = default) => healthCurrent = Mathf.Max(0, healthCurrent - _damage);

    private void Death(Vector3 _deathDirection)
    {
        if (dead || deadImpulse) return;
        if (photonView.Networked())
            photonView.RPC(nameof(DeathRPC), RpcTarget.All);
        else
            DeathRPC();
    }

    [PunRPC]
    public void DeathRPC(PhotonMessageInfo _info = default)
    {
        healthCurrent = 0;
        deadImpulse = true;
        deadImpulseTimer = 0.5f;
    }

    private void Update()
    {
        if (!deadImpulse) return;
        deadImpulseTimer -= Time.deltaTime;
        if (deadImpulseTimer > 0f) return;
        deadImpulse = false;
        dead = true;
        if (enemy) enemy.CurrentState = EnemyState.Despawn;
        if (enemy && enemy.EnemyParent && SemiFunc.IsMasterClientOrSingleplayer()) enemy.EnemyParent.Despawn();
    }
}
