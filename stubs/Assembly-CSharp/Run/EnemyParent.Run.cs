// The run's additions to the game's EnemyParent (Items/EnemyParent.cs): whether the enemy is spawned, for GameStandIn's description.
public partial class EnemyParent
{
    internal bool StandInSpawned => Spawned;
}
