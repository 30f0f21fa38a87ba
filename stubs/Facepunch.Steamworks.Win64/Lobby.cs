// Stand-in for Facepunch.Steamworks' Lobby (Steamworks.Data): a handle to a Steam lobby, whose state (owner,
// members, type, joinability, data) SteamStandIn keeps. Only the owner may change it.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }

        public Lobby(SteamId id) => Id = id;

        private SteamStandIn.LobbyState State => SteamStandIn.StateOf(Id);

        private bool Owned => State != null && SteamClient.IsValid && State.Owner == SteamClient.SteamId.Value;

        public Friend Owner => new Friend(State?.Owner ?? 0);

        public bool IsOwnedBy(SteamId k) => State != null && State.Owner == k.Value;

        public int MaxMembers
        {
            get => State?.MaxMembers ?? 0;
            set { if (Owned) State.MaxMembers = value; }
        }

        public int MemberCount => State?.Members.Count ?? 0;

        public IEnumerable<Friend> Members => State?.Members.Select(id => new Friend(id)) ?? Enumerable.Empty<Friend>();

        public string GetData(string key) => State != null && State.Data.TryGetValue(key, out string value) ? value : string.Empty;

        public bool SetData(string key, string value)
        {
            if (!Owned) return false;
            State.Data[key] = value;
            return true;
        }

        public bool DeleteData(string key) => Owned && State.Data.Remove(key);

        public bool SetJoinable(bool b) => Set(state => state.Joinable = b);

        public bool SetPublic() => Set(state => state.Type = SteamStandIn.LobbyType.Public);

        public bool SetPrivate() => Set(state => state.Type = SteamStandIn.LobbyType.Private);

        public bool SetFriendsOnly() => Set(state => state.Type = SteamStandIn.LobbyType.FriendsOnly);

        public bool SetInvisible() => Set(state => state.Type = SteamStandIn.LobbyType.Invisible);

        /// <summary>Leaves the lobby; the next member becomes owner.</summary>
        public void Leave()
        {
            if (SteamClient.IsValid) SteamStandIn.RemoveLobbyMember(this, SteamClient.SteamId);
        }

        private bool Set(System.Action<SteamStandIn.LobbyState> change)
        {
            if (!Owned) return false;
            change(State);
            return true;
        }

        public override string ToString() => Id.ToString();
    }
}
