// Stand-in for the game's MenuPageIndex: names each kind of menu page the menu manager opens.
public enum MenuPageIndex
{
    Main,
    Lobby,
    Esc,
    Saves,
    SavesMulti,
    ServerList,
    PopUp,
    TextInput,
}
