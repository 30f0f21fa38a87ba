// Stand-in for the game's NetworkManager: the persistent handler of the room's comings and goings: it records whose avatar has been instantiated in the level, sends a newcomer the run's stats, forgets a player who leaves, takes the local player back to the main menu when they leave, and lets the host kick a player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;

    /// <summary>The players whose avatar exists in the current level.</summary>
    private readonly List<Player> instantiatedPlayerAvatarsList = new List<Player>();

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>A new level scene: no avatar is there yet.</summary>
    internal void LevelLoad() => instantiatedPlayerAvatarsList.Clear();

    private void Update()
    {
        if (!GameDirector.instance) return;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            Player owner = avatar && avatar.photonView ? avatar.photonView.Owner : null;
            if (owner != null && !instantiatedPlayerAvatarsList.Contains(owner)) instantiatedPlayerAvatarsList.Add(owner);
        }
    }

    /// <summary>A player joins: the host sends them the run's stats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (PhotonNetwork.IsMasterClient && PunManager.instance) PunManager.instance.SyncAllDictionaries();
    }

    /// <summary>A player leaves: the level stops waiting for them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        instantiatedPlayerAvatarsList.Remove(otherPlayer);
        if (LevelGenerator.Instance) LevelGenerator.Instance.PlayerLeft(otherPlayer);
    }

    /// <summary>The local player left the room: the game is offline again and returns to the main menu.</summary>
    public override void OnLeftRoom()
    {
        PhotonNetwork.AutomaticallySyncScene = false;
        if (GameManager.instance) GameManager.instance.SetGameMode(0);
        if (SteamLobbyManager.instance) SteamLobbyManager.instance.LeaveLobby();
        if (RunManager.instance) RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
    }

    /// <summary>The host removes a player from the room.</summary>
    public void KickPlayer(Player player)
    {
        if (player == null || player.IsLocal || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.CloseConnection(player);
    }
}
