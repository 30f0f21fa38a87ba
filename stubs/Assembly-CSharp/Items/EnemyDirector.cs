// Stand-in for the game's EnemyDirector: the level's enemy setups by difficulty, how many roamers and
// hunters a level gets (more as the run goes on), and the enemies placed in the level.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>Every enemy placed in the level, spawned or not.</summary>
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    /// <summary>The setups chosen for this level.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    private int currentRoamerAmount;
    private int currentHunterAmount;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Works out how many roamers (easy setups) and hunters (harder setups) the level gets and picks them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        int completed = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        currentRoamerAmount = 1;
        currentHunterAmount = 0;
        if (completed >= 2)
        {
            currentRoamerAmount = 1 + completed / 2;
            currentHunterAmount = completed / 3;
        }
        enemyList.Clear();
        for (int i = 0; i < currentRoamerAmount; i++) PickEnemy(enemiesDifficulty1);
        for (int i = 0; i < currentHunterAmount; i++) PickEnemy(enemiesDifficulty3.Count > 0 ? enemiesDifficulty3 : enemiesDifficulty2);
    }

    private void PickEnemy(List<EnemySetup> setups)
    {
        List<EnemySetup> candidates = setups.Where(setup => setup && setup.spawnObjects.Count > 0).ToList();
        if (candidates.Count > 0) enemyList.Add(candidates[SemiFunc.StandInRandom.Next(candidates.Count)]);
    }

    /// <summary>Places the chosen enemies at level points away from the truck (the master's call).</summary>
    internal void SetupHost()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        AmountSetup();
        LevelPoint[] points = SemiFunc.LevelPointsGetAll().Where(point => point && !point.Truck).ToArray();
        if (points.Length == 0) return;
        int index = 0;
        foreach (EnemySetup setup in enemyList)
        {
            LevelPoint point = points[index++ % points.Length];
            foreach (PrefabRef prefab in setup.spawnObjects)
            {
                GameObject spawned = StandInItems.Spawn(prefab.ResourcePath, point.transform.position, Quaternion.identity);
                if (spawned && spawned.TryGetComponent(out EnemyParent parent)) parent.Setup(point);
            }
        }
    }
}
