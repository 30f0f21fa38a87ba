// Stand-in for the game's MainMenuOpen: the main menu scene's state: whether the player chose to play alone or online.
using UnityEngine;

public partial class MainMenuOpen : MonoBehaviour
{
    public enum MainMenuGameModeState
    {
        SinglePlayer,
        MultiPlayer,
    }

    public static MainMenuOpen instance;

    private MainMenuGameModeState mainMenuGameModeState;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void MainMenuSetState(int state) => mainMenuGameModeState = (MainMenuGameModeState)state;

    public MainMenuGameModeState MainMenuGetState() => mainMenuGameModeState;
}
