// The run's additions to the game's EnemyHealth (Items/EnemyHealth.cs): the enemy's health now, for GameStandIn's description.
public partial class EnemyHealth
{
    internal int StandInHealth => healthCurrent;
}
