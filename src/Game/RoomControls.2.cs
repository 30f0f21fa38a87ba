/*
 * Gives the host checks and setters for the current Photon room, plus short string keys that
 * describe it. Capacity changes are allowed only to the master client, either on the active lobby
 * menu page or while RoundControls.CanEdit holds, and they go through the game's own
 * SetMaxPlayers. Private game fields are read by reflection to find the Steam lobby and the lobby
 * type.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;

namespace RoomTools.Game;

/// <summary>Live room controls that preserve the game's control-plane availability rules.</summary>
internal static class RoomControls
{
    internal const string PublicRoomNameKey = "server_name";
    internal static Room? CurrentRoom => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
    /// <summary>
    /// Null unless the local client is in a room and is its master client, so any comparison with
    /// HostRoom also checks host status.
    /// </summary>
    internal static Room? HostRoom => CurrentRoom is { } room && PhotonNetwork.IsMasterClient ? room : null;
    private static readonly FieldInfo CurrentLobby =
        AccessTools.Field(typeof(SteamLobbyManager), "currentLobby");
    private static readonly FieldInfo LobbyType =
        AccessTools.Field(typeof(GameManager), "lobbyType");

    private static bool IsLobby(Room room) =>
        room == HostRoom && GameManager.instance && RunManager.instance && SemiFunc.RunIsLobbyMenu() && MenuPageLobby.instance && MenuPageLobby.instance.isActiveAndEnabled;

    internal static bool CanSetCapacity(Room room) => IsLobby(room) || room == HostRoom && RoundControls.CanEdit;
    /// <summary>
    /// Zero when there is no GameManager, so SetCapacity then rejects every value.
    /// </summary>
    internal static int CapacityLimit => GameManager.instance ? GameManager.instance.maxPlayersPhoton : 0;
    /// <summary>Sets the resettable maximum through the game's live Photon and Steam handling.</summary>
    internal static bool SetCapacity(Room room, int capacity)
    {
        // Capacity may not go below the players already present or below 1. With 3 players and a
        // limit of 6, only 3 to 6 pass, and an empty room still needs 1.
        if (!CanSetCapacity(room) || capacity < Math.Max(1, room.PlayerCount) || capacity > CapacityLimit) return false;
        GameManager.instance.SetMaxPlayers(capacity);
        // Reads the value back, so success means Photon's room now reports the new maximum.
        return room.MaxPlayers == capacity;
    }

    /// <summary>Finds the host's Steam lobby from the same singleton used by the game.</summary>
    internal static Lobby? GetSteamLobby(Room room)
    {
        var manager = SteamLobbyManager.instance;
        // A lobby matches when its RoomName data equals the room name. When that data is empty, it
        // matches if the room name parses to the lobby id, so a room named 12345 matches lobby id
        // 12345.
        if (manager && CurrentLobby?.GetValue(manager) is Lobby { Id: { IsValid: true } } lobby
            && (lobby.GetData("RoomName") == room.Name || string.IsNullOrEmpty(lobby.GetData("RoomName"))
                && ulong.TryParse(room.Name, out var id) && id == lobby.Id.Value)) return lobby;
        return null;
    }

    /// <summary>Keeps joinable private Steam lobbies readable by friends; public rooms are left unchanged.</summary>
    internal static bool SetSteamJoinable(Room room, Lobby lobby, bool joinable) =>
        !joinable || RoomTypeKey(room) != "roomPrivate" || lobby.SetFriendsOnly() ? lobby.SetJoinable(joinable) : false;

    /// <summary>
    /// A public name property always wins. Otherwise the game's lobbyType decides, and a missing
    /// GameManager, a missing field or any other enum value gives roomTypeUnknown.
    /// </summary>
    internal static string RoomTypeKey(Room room) => PublicRoomName(room) != null ? "roomPublic"
        : (GameManager.instance ? LobbyType?.GetValue(GameManager.instance) : null) is GameManager.LobbyTypes value
            ? value switch { GameManager.LobbyTypes.SteamPrivate => "roomPrivate", GameManager.LobbyTypes.SteamPublic or GameManager.LobbyTypes.SteamPublicMaxPlayers => "roomPublic", _ => "roomTypeUnknown" }
            : "roomTypeUnknown";
    internal static string? PublicRoomName(Room room) =>
        room.CustomProperties.TryGetValue(PublicRoomNameKey, out var name) ? name as string : null;

    /// <summary>
    /// A MaxPlayers of 0 means no limit, so such a room is never full.
    /// </summary>
    private static bool IsFull(Room room) => room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers;
    internal static string JoinStatusKey(Room room) => !room.IsOpen ? "roomClosed" : IsFull(room) ? "roomFull" : "roomJoinable";

    internal static string PhaseKey()
    {
        if (!RunManager.instance || !RunManager.instance.levelCurrent) return "roomTransition";
        if (SemiFunc.RunIsLobbyMenu()) return "roomLobby";
        // Any director state other than Start or Finished counts as a transition, even inside the
        // truck, shop or a level.
        if (GameDirector.instance && GameDirector.instance.currentState is not GameDirector.gameState.Start and not GameDirector.gameState.Finished) return "roomTransition";
        if (SemiFunc.RunIsLobby()) return "roomTruck";
        if (SemiFunc.RunIsShop()) return "roomShop";
        return SemiFunc.RunIsLevel() ? "roomLevel" : "roomTransition";
    }
}
