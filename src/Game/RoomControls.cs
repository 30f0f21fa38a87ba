/*
 * Reads and adjusts the local player's Photon room. It builds string keys for the room's type,
 * join status and run phase, sets the player capacity, and finds the matching Steam lobby so its
 * joinability can be toggled. Most operations act only when this client is master of the current
 * room, which HostRoom expresses as a null check. Private game fields are read through reflection,
 * and every read is null-conditional, so a field that cannot be found gives a fallback result
 * instead of an exception.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using static GameManager;

namespace RoomTools.Game;

internal static class RoomControls
{
    private static readonly FieldInfo CurrentLobby = AccessTools.Field(
        typeof(SteamLobbyManager), "currentLobby");
    private static readonly FieldInfo LobbyType = AccessTools.Field(
        typeof(GameManager), "lobbyType");

    internal const string PublicRoomNameKey = "server_name";

    internal static Room CurrentRoom => PhotonNetwork.InRoom
        ? PhotonNetwork.CurrentRoom
        : null;

    internal static Room HostRoom => CurrentRoom is { } room && PhotonNetwork.IsMasterClient
        ? room
        : null;

    /// <summary>
    /// True only when the given room is the host's room and the lobby menu page is active.
    /// </summary>
    private static bool IsLobby(Room room) => room == HostRoom &&
        GameManager.instance &&
        RunManager.instance &&
        SemiFunc.RunIsLobbyMenu() &&
        MenuPageLobby.instance &&
        MenuPageLobby.instance.isActiveAndEnabled;

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so the second branch means the host's room while
    /// RoundControls.CanEdit holds.
    /// </summary>
    internal static bool CanSetCapacity(Room room) => IsLobby(room) ||
        room == HostRoom && RoundControls.CanEdit;

    internal static int CapacityLimit => GameManager.instance
        ? GameManager.instance.maxPlayersPhoton
        : 0;

    internal static bool SetCapacity(Room room, int capacity)
    {
        // The lower bound is the current player count, but at least 1. For example, with 3 players
        // and a limit of 6, only values 3 to 6 are accepted.
        if (!CanSetCapacity(room) ||
            capacity < Math.Max(1, room.PlayerCount) ||
            capacity > CapacityLimit)
        {
            return false;
        }

        GameManager.instance.SetMaxPlayers(capacity);
        // Success is judged by reading MaxPlayers back after the call, not by the call itself.
        return room.MaxPlayers == capacity;
    }

    /// <summary>
    /// The lobby matches when its "RoomName" data equals the room name, or, when that data is
    /// empty, when the room name parses as the lobby's numeric id. Any other case gives null.
    /// </summary>
    internal static Lobby? GetSteamLobby(Room room) => SteamLobbyManager.instance &&
        CurrentLobby?.GetValue(SteamLobbyManager.instance) is Lobby lobby &&
        lobby.Id.IsValid &&
        lobby.GetData("RoomName") is var name && (name == room.Name ||
        string.IsNullOrEmpty(name) && ulong.TryParse(room.Name, out var id) &&
        id == lobby.Id.Value)
        ? lobby
        : null;

    internal static bool SetSteamJoinable(Room room, Lobby lobby, bool joinable)
    {
        // A private room is first switched to friends-only before it is made joinable. If that
        // switch fails, joinability is left unchanged and false is returned.
        if (joinable && RoomTypeKey(room) == "roomPrivate" && !lobby.SetFriendsOnly())
        {
            return false;
        }

        return lobby.SetJoinable(joinable);
    }

    /// <summary>
    /// A public room name property takes priority over the stored lobby type. Transition counts as
    /// public, and a missing manager or field gives roomTypeUnknown.
    /// </summary>
    internal static string RoomTypeKey(Room room) => PublicRoomName(room) is not null
        ? "roomPublic"
        : (GameManager.instance ? LobbyType?.GetValue(GameManager.instance) : null) switch
        {
            LobbyTypes.StartPrivate => "roomPrivate",
            LobbyTypes.StartPublic or LobbyTypes.Transition => "roomPublic",
            _ => "roomTypeUnknown",
        };

    /// <summary>
    /// Gives null when the key is absent or its value is not a string.
    /// </summary>
    internal static string PublicRoomName(Room room) =>
        room.CustomProperties.TryGetValue(PublicRoomNameKey, out var name)
            ? name as string
            : null;

    /// <summary>
    /// A MaxPlayers of 0 is treated as having no limit, so the room never counts as full.
    /// </summary>
    private static bool IsFull(Room room) => room.MaxPlayers > 0 &&
        room.PlayerCount >= room.MaxPlayers;

    internal static string JoinStatusKey(Room room) => room.IsOpen
        ? IsFull(room) ? "roomFull" : "roomJoinable"
        : "roomClosed";

    internal static string PhaseKey()
    {
        if (!RunManager.instance || !RunManager.instance.levelCurrent)
        {
            return "roomTransition";
        }

        // Order matters here: the lobby menu is checked before the game state, and any
        // GameDirector state other than Main or Shop reports a transition even inside a level.
        return SemiFunc.RunIsLobbyMenu()
            ? "roomLobby"
            : GameDirector.instance &&
                GameDirector.instance.currentState is not
                    GameDirector.gameState.Main and not
                    GameDirector.gameState.Shop
                ? "roomTransition"
                : SemiFunc.RunIsLobby()
                    ? "roomTruck"
                    : SemiFunc.RunIsShop()
                        ? "roomShop"
                        : SemiFunc.RunIsLevel()
                            ? "roomLevel"
                            : "roomTransition";
    }
}
