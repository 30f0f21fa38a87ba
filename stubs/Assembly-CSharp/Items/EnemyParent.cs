// Stand-in for the game's EnemyParent: one enemy's life in the level. It spawns at a level point, stays
// for a while, despawns (dropping its orbs when it died) and respawns after its despawned time.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public LocalizedAsset enemyNameLocalized;
    public PhotonView photonView;
    /// <summary>The object holding the enemy's body; active while it is spawned.</summary>
    public GameObject EnableObject;
    private Enemy Enemy;
    private bool Spawned;
    private bool SetupDone;
    private LevelPoint firstSpawnPoint;
    private bool firstSpawnPointUsed;
    /// <summary>Seconds until it respawns while despawned, and until it leaves while spawned.</summary>
    public float DespawnedTimer;
    public float SpawnedTimer;
    private float spawnedTimerPause;
    public float SpawnedTimeMax = 300f;
    public float DespawnedTimeMax = 60f;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy) Enemy.EnemyParent = this;
        if (EnableObject) EnableObject.SetActive(false);
        if (EnemyDirector.instance && !EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    private void OnDestroy()
    {
        if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Remove(this);
    }

    private void Update()
    {
        if (!SetupDone || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            if (spawnedTimerPause > 0f) spawnedTimerPause -= Time.deltaTime;
            else SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f && !(Enemy && Enemy.Health && Enemy.Health.dead)) Despawn();
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    /// <summary>Holds the time left before the enemy leaves for the given seconds.</summary>
    public void SpawnedTimerPause(float time)
    {
        if (time > spawnedTimerPause) spawnedTimerPause = time;
    }

    /// <summary>Brings the enemy into the level at a level point (the master's call).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (Spawned) return;
        LevelPoint point = !firstSpawnPointUsed && firstSpawnPoint ? firstSpawnPoint : SpawnPointPick();
        firstSpawnPointUsed = true;
        if (point && Enemy) Enemy.EnemyTeleported(point.transform.position);
        if (photonView.Networked())
            photonView.RPC(nameof(SpawnRPC), RpcTarget.All);
        else
            SpawnRPC();
    }

    private LevelPoint SpawnPointPick()
    {
        LevelPoint[] points = SemiFunc.LevelPointsGetAll().Where(point => point && !point.Truck).ToArray();
        if (points.Length == 0) return firstSpawnPoint;
        return points[SemiFunc.StandInRandom.Next(points.Length)];
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(PhotonMessageInfo _info = default)
    {
        Spawned = true;
        SpawnedTimer = SpawnedTimeMax;
        if (EnableObject) EnableObject.SetActive(true);
        if (Enemy) Enemy.OnSpawn();
    }

    /// <summary>Takes the enemy out of the level; a dead one first drops its orbs (the master's call).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        if (EnableObject ? !EnableObject.activeSelf : !Spawned) return;
        EnemyHealth health = Enemy ? Enemy.Health : null;
        bool died = health && health.dead;
        if (died && health.spawnValuable && health.spawnValuableCurrent < health.spawnValuableMax)
        {
            health.spawnValuableCurrent++;
            Transform center = Enemy.CenterTransform ? Enemy.CenterTransform : Enemy.transform;
            StandInItems.Spawn(StandInItems.OrbPath(health.health), center.position, Quaternion.identity);
        }
        if (photonView.Networked())
            photonView.RPC(nameof(DespawnRPC), RpcTarget.All, died);
        else
            DespawnRPC(died);
    }

    [PunRPC]
    public void DespawnRPC(bool died, PhotonMessageInfo _info = default)
    {
        Spawned = false;
        DespawnedTimer = died ? DespawnedTimeMax * 2f : DespawnedTimeMax;
        if (Enemy) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject) EnableObject.SetActive(false);
    }

    /// <summary>The director placed the enemy: it spawns first at this point.</summary>
    internal void Setup(LevelPoint point)
    {
        firstSpawnPoint = point;
        SetupDone = true;
    }
}
