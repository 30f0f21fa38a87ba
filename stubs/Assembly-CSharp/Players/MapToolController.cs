// Stand-in for the game's MapToolController: the local player's map tool: while the map key is held by a living, standing player, the tool is out (Active) and shows the level's map; putting it away hides the map.
using UnityEngine;

public partial class MapToolController : MonoBehaviour
{
    public static MapToolController instance;

    public PlayerAvatar playerAvatar;
    internal bool Active;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        bool held = playerAvatar && !playerAvatar.deadSet && !playerAvatar.isTumbling && SemiFunc.InputHold(InputKey.Map);
        if (held == Active) return;
        Active = held;
        if (Map.Instance) Map.Instance.ActiveSet(held);
    }
}
