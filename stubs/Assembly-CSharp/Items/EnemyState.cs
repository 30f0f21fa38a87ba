// Stand-in for the game's EnemyState: what an enemy is doing.
public enum EnemyState
{
    None,
    Spawn,
    Roam,
    Chase,
    Stunned,
    Despawn,
}
