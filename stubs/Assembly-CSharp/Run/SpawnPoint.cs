// Stand-in for the game's SpawnPoint: a place in the truck where a player is spawned (a debug point is for testing only).
using UnityEngine;

public partial class SpawnPoint : MonoBehaviour
{
    public bool debug;
}
