// Stand-in for the game's PlayerExpressionsUI: the menu's preview of the local player's avatar.
using UnityEngine;

public partial class PlayerExpressionsUI : MonoBehaviour
{
    public static PlayerExpressionsUI instance;

    public PlayerAvatarVisuals playerAvatarVisuals;

    private void Awake() => instance = this;
}
