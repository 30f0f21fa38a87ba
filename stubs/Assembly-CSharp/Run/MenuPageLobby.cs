// Stand-in for the game's MenuPageLobby: the lobby menu's page: the room's name, a row for each player's avatar (added as avatars appear, removed as they go), and the buttons to leave, customize, invite and (for the host) start the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class MenuPageLobby : MenuPage
{
    public static MenuPageLobby instance;

    public RectTransform playerListTransform;
    public MenuButton leaveButton;
    public MenuButton customizeButton;
    public MenuButton inviteButton;
    public MenuButton startButton;

    /// <summary>The room name label's rectangle; its text is roomName.</summary>
    private RectTransform roomNameText;
    public string roomName = string.Empty;

    public List<MenuPlayerListed> listObjects = new List<MenuPlayerListed>();

    protected override void Awake()
    {
        base.Awake();
        instance = this;
        headerText = "Lobby";
        roomNameText = MenuManager.StandInRect(transform, "Room Name", new Vector2(480f, 460f), new Vector2(400f, 30f), new Vector2(0.5f, 0.5f));
        playerListTransform = MenuManager.StandInRect(transform, "Player List", new Vector2(280f, 430f), new Vector2(400f, 320f), new Vector2(0f, 1f));
        leaveButton = Button("Leave", "Leave", new Vector2(160f, 40f), Leave);
        customizeButton = Button("Customize", "Customize", new Vector2(380f, 40f), null);
        inviteButton = Button("Invite", "Invite", new Vector2(600f, 40f), null);
        startButton = Button("Start", "Start Game", new Vector2(820f, 40f), StartGame);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        roomName = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : string.Empty;
        startButton.gameObject.SetActive(SemiFunc.IsMasterClientOrSingleplayer());
        for (int i = listObjects.Count - 1; i >= 0; i--)
        {
            if (listObjects[i] && listObjects[i].PlayerAvatar) continue;
            if (listObjects[i]) Destroy(listObjects[i].gameObject);
            listObjects.RemoveAt(i);
        }
        for (int i = 0; i < listObjects.Count; i++) listObjects[i].listIndex = i;
        if (!GameDirector.instance) return;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            if (avatar && !listObjects.Exists(row => row.PlayerAvatar == avatar)) PlayerAdd(avatar);
    }

    /// <summary>Adds a player's row at the end of the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAdd(PlayerAvatar player)
    {
        listObjects.Add(MenuPlayerListed.StandInCreate(playerListTransform, player, listObjects.Count));
    }

    /// <summary>The host takes the team to the truck.</summary>
    private void StartGame()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RunManager.instance) return;
        RunManager.instance.ChangeLevel(false, false);
    }

    private static void Leave()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }
}
