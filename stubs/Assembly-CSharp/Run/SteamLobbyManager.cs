// Stand-in for the game's SteamLobbyManager: the Steam lobby that goes with the room the local player hosts, named after the room (its "RoomName" data) and sized like it.
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public partial class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;

    private Lobby currentLobby;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>Steam reports the lobby the local player created or joined.</summary>
    public void OnLobbyEntered(Lobby lobby) => currentLobby = lobby;

    /// <summary>The hosted room exists: the lobby takes its name and size.</summary>
    internal void RoomCreated(Room room)
    {
        if (!currentLobby.Id.IsValid || !currentLobby.IsOwnedBy(SteamClient.SteamId)) return;
        currentLobby.SetData("RoomName", room.Name);
        if (room.MaxPlayers > 0) currentLobby.MaxMembers = room.MaxPlayers;
    }

    public void SetMaxMembers(int max)
    {
        if (currentLobby.Id.IsValid) currentLobby.MaxMembers = max;
    }

    public void SetJoinable(bool joinable)
    {
        if (currentLobby.Id.IsValid) currentLobby.SetJoinable(joinable);
    }

    public void LeaveLobby()
    {
        if (currentLobby.Id.IsValid) currentLobby.Leave();
        currentLobby = default;
    }
}
