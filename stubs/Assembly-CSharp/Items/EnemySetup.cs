// Stand-in for the game's EnemySetup asset: the prefabs that make up one enemy group.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}
