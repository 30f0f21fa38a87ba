// Stand-in for the game's NetworkConnect: made when the local player starts an online game; once connected it creates the room the lobby settings describe (a named public room from the server list, or a private lobby's room), then takes the run to the lobby menu, or back to the main menu when the room could not be made or the connection dropped.
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class NetworkConnect : MonoBehaviourPunCallbacks
{
    private bool roomRequested;

    private void Start()
    {
        if (PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom) CreateRoom();
    }

    public override void OnConnectedToMaster()
    {
        if (!PhotonNetwork.InRoom) CreateRoom();
    }

    private void CreateRoom()
    {
        if (roomRequested || !GameManager.instance || !DataDirector.instance) return;
        roomRequested = true;
        string name = DataDirector.instance.NetworkServerName;
        bool listed = GameManager.instance.GetLobbyType() == GameManager.LobbyTypes.Public;
        var options = new RoomOptions { MaxPlayers = GameManager.instance.maxPlayers, IsVisible = listed };
        if (listed) options.CustomRoomProperties = new Hashtable { ["server_name"] = name };
        PhotonNetwork.CreateRoom(name, options);
    }

    /// <summary>The room is joined: the game is online and, on the host, moves to the lobby menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinedRoom()
    {
        PhotonNetwork.AutomaticallySyncScene = true;
        GameManager.instance.SetGameMode(1);
        if (PhotonNetwork.IsMasterClient)
        {
            if (SteamLobbyManager.instance) SteamLobbyManager.instance.RoomCreated(PhotonNetwork.CurrentRoom);
            if (RunManager.instance) RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        }
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCreateRoomFailed(short returnCode, string message)
    {
        Debug.LogWarning("Could not create the room: " + message);
        PhotonNetwork.Disconnect();
    }

    /// <summary>Offline again: the game returns to the main menu in single player mode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDisconnected(DisconnectCause cause)
    {
        if (GameManager.instance) GameManager.instance.SetGameMode(0);
        if (RunManager.instance && RunManager.instance.levelCurrent != RunManager.instance.levelMainMenu)
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
        Destroy(gameObject);
    }
}
