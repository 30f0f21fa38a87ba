// Stand-in for the game's GameManager: the persistent game mode (single player or online), the kind of lobby being played, the room's player limit, per-player microphone levels and the work-in-progress switches.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    /// <summary>How the current session was started: alone, a private (friends) lobby, a public lobby,
    /// a named public room from the server list, or a lobby carried over from a public one.</summary>
    public enum LobbyTypes
    {
        None,
        StartPrivate,
        StartPublic,
        Public,
        Transition,
    }

    public static GameManager instance;

    /// <summary>0: single player, 1: online.</summary>
    public int gameMode;

    /// <summary>The most players a room may ever hold.</summary>
    public int maxPlayersPhoton = 20;

    /// <summary>The room's current player limit.</summary>
    public int maxPlayers = 6;

    /// <summary>True for a test session without accounts.</summary>
    public bool localTest;

    /// <summary>True when the room was created or joined from the public server list.</summary>
    private bool connectRandom;

    private LobbyTypes lobbyType;

    private readonly Dictionary<string, float> playerMicrophoneSettings = new Dictionary<string, float>();

    /// <summary>The work-in-progress features switched on.</summary>
    public List<DebugCommandHandler.WIPTypes> wipTypesActive = new List<DebugCommandHandler.WIPTypes>();

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    public static bool Multiplayer() => instance && instance.gameMode == 1;

    public void SetGameMode(int mode) => gameMode = mode;

    public void SetConnectRandom(bool value) => connectRandom = value;

    public void SetLobbyType(LobbyTypes type) => lobbyType = type;

    public LobbyTypes GetLobbyType() => lobbyType;

    /// <summary>Sets the player limit (1 to maxPlayersPhoton) of the room this client hosts and of its
    /// Steam lobby.</summary>
    public void SetMaxPlayers(int max)
    {
        maxPlayers = Mathf.Clamp(max, 1, maxPlayersPhoton);
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.CurrentRoom.MaxPlayers = maxPlayers;
        if (SteamLobbyManager.instance) SteamLobbyManager.instance.SetMaxMembers(maxPlayers);
    }

    public void PlayerMicrophoneSettingSet(string playerId, float gain) => playerMicrophoneSettings[playerId] = gain;

    /// <summary>The microphone gain saved for a player; 0.5 (the default level) when none is saved.</summary>
    public float PlayerMicrophoneSettingGet(string playerId) =>
        playerMicrophoneSettings.TryGetValue(playerId, out float gain) ? gain : 0.5f;

    public bool IsWIPActive(DebugCommandHandler.WIPTypes type) => wipTypesActive.Contains(type);
}
