// Stand-in for the game's Map: the level's map, which the player's map tool shows (Active) and hides; it draws nothing.
using UnityEngine;

public partial class Map : MonoBehaviour
{
    public static Map Instance;

    public bool Active;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ActiveSet(bool active) => Active = active;
}
