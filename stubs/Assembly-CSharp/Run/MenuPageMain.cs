// Stand-in for the game's MenuPageMain: the main menu's page: play alone or host a game (both through the saves page), or go to the public server list.
using UnityEngine;

public partial class MenuPageMain : MenuPage
{
    protected override void Awake()
    {
        base.Awake();
        headerText = "Main Menu";
        Button("Singleplayer", "Singleplayer", new Vector2(480f, 300f), () => Open(MainMenuOpen.MainMenuGameModeState.SinglePlayer, MenuPageIndex.Saves));
        Button("Host", "Host Game", new Vector2(480f, 250f), () => Open(MainMenuOpen.MainMenuGameModeState.MultiPlayer, MenuPageIndex.SavesMulti));
        Button("Public", "Public Game", new Vector2(480f, 200f), () => Open(MainMenuOpen.MainMenuGameModeState.MultiPlayer, MenuPageIndex.ServerList));
    }

    private static void Open(MainMenuOpen.MainMenuGameModeState state, MenuPageIndex page)
    {
        if (MainMenuOpen.instance) MainMenuOpen.instance.MainMenuSetState((int)state);
        MenuManager.instance.PageOpenOnTop(page);
    }
}
