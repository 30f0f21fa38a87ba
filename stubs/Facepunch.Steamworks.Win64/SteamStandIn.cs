// Not part of Facepunch.Steamworks: the Steam stand-in's own entry, for the example and the tests. It signs
// the local account in and keeps the lobbies (owner, members, type, joinability, data) in this process.
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamStandIn
    {
        public enum LobbyType { Private, FriendsOnly, Public, Invisible }

        public sealed class LobbyState
        {
            internal LobbyState(ulong owner, int maxMembers)
            {
                Owner = owner;
                MaxMembers = maxMembers;
                Members.Add(owner);
            }

            public ulong Owner { get; internal set; }
            public int MaxMembers { get; internal set; }
            public List<ulong> Members { get; } = new List<ulong>();
            public LobbyType Type { get; internal set; } = LobbyType.Private;
            public bool Joinable { get; internal set; } = true;
            public Dictionary<string, string> Data { get; } = new Dictionary<string, string>();
        }

        private static readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();
        private static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        private static ulong nextLobbyId = 109775240000000001UL;

        /// <summary>Signs the local account in: SteamClient.IsValid, SteamId and Name.</summary>
        public static void SignIn(ulong steamId, string name)
        {
            names[steamId] = name;
            SteamClient.SteamId = steamId;
            SteamClient.Name = name;
            SteamClient.IsValid = true;
        }

        /// <summary>Creates a private, joinable lobby owned by the signed-in account.</summary>
        public static Lobby CreateLobby(int maxMembers)
        {
            if (!SteamClient.IsValid) throw new InvalidOperationException("Sign in first.");
            return NewLobby(SteamClient.SteamId, maxMembers);
        }

        /// <summary>Joins, as a member, a lobby that another account owns.</summary>
        public static Lobby JoinLobby(ulong ownerId, string ownerName, int maxMembers)
        {
            if (!SteamClient.IsValid) throw new InvalidOperationException("Sign in first.");
            names[ownerId] = ownerName;
            Lobby lobby = NewLobby(ownerId, maxMembers);
            AddLobbyMember(lobby, SteamClient.SteamId, SteamClient.Name);
            return lobby;
        }

        public static void AddLobbyMember(Lobby lobby, ulong steamId, string name)
        {
            names[steamId] = name;
            LobbyState state = StateOf(lobby.Id);
            if (state != null && !state.Members.Contains(steamId)) state.Members.Add(steamId);
        }

        /// <summary>A member leaves; when the owner leaves, the next member owns the lobby, and the last one
        /// leaving closes it.</summary>
        public static void RemoveLobbyMember(Lobby lobby, ulong steamId)
        {
            LobbyState state = StateOf(lobby.Id);
            if (state == null || !state.Members.Remove(steamId)) return;
            if (state.Members.Count == 0) lobbies.Remove(lobby.Id.Value);
            else if (state.Owner == steamId) state.Owner = state.Members[0];
        }

        /// <summary>The lobby's state as Steam keeps it (null once it is closed).</summary>
        public static LobbyState StateOf(SteamId lobbyId) => lobbies.TryGetValue(lobbyId.Value, out LobbyState state) ? state : null;

        /// <summary>Signs out and closes every lobby.</summary>
        public static void Reset()
        {
            lobbies.Clear();
            names.Clear();
            SteamClient.IsValid = false;
            SteamClient.SteamId = default;
            SteamClient.Name = null;
        }

        internal static string NameOf(SteamId id) => names.TryGetValue(id.Value, out string name) ? name : "[unknown]";

        private static Lobby NewLobby(ulong owner, int maxMembers)
        {
            ulong id = nextLobbyId++;
            lobbies[id] = new LobbyState(owner, maxMembers);
            return new Lobby(id);
        }
    }
}
