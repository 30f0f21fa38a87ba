// Stand-in for the game's AssetManager: shared assets of the run (the orbs enemies drop, by size), the place disabled physics objects are parked, and the physics impact effect, which draws nothing and records where it last played.
using UnityEngine;

public partial class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    /// <summary>The orb prefabs a killed enemy drops, by its size.</summary>
    public GameObject enemyValuableSmall;
    public GameObject enemyValuableMedium;
    public GameObject enemyValuableBig;

    /// <summary>Far below every level: where disabled physics objects wait.</summary>
    private Vector3 physDisabledPosition = new Vector3(0f, -1000f, 0f);

    /// <summary>Where the impact effect last played, and how often it played.</summary>
    public Vector3 lastImpactEffectPosition;
    public int impactEffectCount;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>Plays the impact of two physics objects at a position.</summary>
    public void PhysImpactEffect(Vector3 position)
    {
        lastImpactEffectPosition = position;
        impactEffectCount++;
    }
}
