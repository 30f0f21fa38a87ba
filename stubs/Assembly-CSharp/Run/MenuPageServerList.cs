// Stand-in for the game's MenuPageServerList: the public server list page, from which the local player creates a named public room: a text pop-up asks for the name, then the room is created with a new save.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuPageServerList : MenuPage
{
    protected override void Awake()
    {
        base.Awake();
        headerText = "Public Servers";
        Button("Back", "Back", new Vector2(160f, 40f), () =>
        {
            MenuManager.instance.PageReactivatePageUnderThisPage(this);
            PageStateSet(PageState.Closing);
        });
        Button("Create", "Create New", new Vector2(820f, 40f), ButtonCreateNew);
    }

    /// <summary>Asks for the new room's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonCreateNew()
    {
        MenuManager.instance.PagePopUpTextInput("Create Server", Color.white, "Name the server", string.Empty, CreateRoomConfirm);
    }

    /// <summary>Creates the named public room with a new save.</summary>
    private static void CreateRoomConfirm(string roomName)
    {
        if (string.IsNullOrWhiteSpace(roomName)) return;
        DataDirector.instance.NetworkServerNameSet(roomName);
        GameManager.instance.SetConnectRandom(true);
        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
        SemiFunc.SaveFileCreate();
        MenuManager.instance.PageCloseAll();
        new GameObject("Network Connect").AddComponent<NetworkConnect>();
    }
}
