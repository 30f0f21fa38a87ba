// Stand-in for Photon's Room (Photon.Realtime): the room the local client is in, its players, master and properties.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Room
    {
        internal readonly LoadBalancingClient Client;
        internal int NextActorNumber = 1;

        internal Room(LoadBalancingClient client, string name, RoomOptions options)
        {
            Client = client;
            Name = name;
            MaxPlayers = options?.MaxPlayers ?? 0;
            IsOpen = options?.IsOpen ?? true;
            IsVisible = options?.IsVisible ?? true;
            if (options?.CustomRoomProperties != null) Merge(CustomProperties, options.CustomRoomProperties);
        }

        public string Name { get; }

        /// <summary>0 means no limit.</summary>
        public int MaxPlayers { get; set; }

        public bool IsOpen { get; set; }

        public bool IsVisible { get; set; }

        public int PlayerCount => Players.Count;

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int MasterClientId { get; internal set; }

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>The player with that actor number, or null; with findMaster, 0 finds the master client.</summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out Player player) ? player : null;
        }

        /// <summary>Merges the properties (a null value removes its key) and raises OnRoomPropertiesUpdate.
        /// Fails when an expected value differs.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || !Matches(CustomProperties, expectedProperties)) return false;
            Hashtable changed = Merge(CustomProperties, propertiesToSet);
            if (changed.Count > 0 && Client.CurrentRoom == this)
                Client.Dispatch<IInRoomCallbacks>(target => target.OnRoomPropertiesUpdate(changed));
            return true;
        }

        /// <summary>Makes another active player the master client and raises OnMasterClientSwitched.</summary>
        public bool SetMasterClient(Player masterClientPlayer)
        {
            if (masterClientPlayer == null || GetPlayer(masterClientPlayer.ActorNumber) != masterClientPlayer
                || masterClientPlayer.IsInactive) return false;
            if (masterClientPlayer.ActorNumber == MasterClientId) return true;
            MasterClientId = masterClientPlayer.ActorNumber;
            if (Client.CurrentRoom == this)
                Client.Dispatch<IInRoomCallbacks>(target => target.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        internal Player AddPlayer(string nickName, string userId, bool isLocal)
        {
            var player = new Player(nickName, NextActorNumber++, isLocal, userId) { RoomReference = this };
            Players[player.ActorNumber] = player;
            return player;
        }

        /// <summary>Takes a player out (or marks it inactive); the lowest active actor becomes master if the master left.
        /// Returns the new master when it changed.</summary>
        internal Player RemovePlayer(Player player, bool keepInactive)
        {
            if (keepInactive) player.IsInactive = true;
            else Players.Remove(player.ActorNumber);
            if (player.ActorNumber != MasterClientId) return null;
            Player next = Players.Values.Where(p => !p.IsInactive).OrderBy(p => p.ActorNumber).FirstOrDefault();
            MasterClientId = next?.ActorNumber ?? 0;
            return next;
        }

        internal static bool Matches(Hashtable current, Hashtable expected) =>
            expected == null || expected.All(pair => Equals(current[pair.Key], pair.Value));

        /// <summary>Applies the values to the table and returns those that changed it.</summary>
        internal static Hashtable Merge(Hashtable table, Hashtable values)
        {
            var changed = new Hashtable();
            foreach (KeyValuePair<object, object> pair in values)
            {
                if (pair.Value == null ? !table.Remove(pair.Key) : Equals(table[pair.Key], pair.Value)) continue;
                if (pair.Value != null) table[pair.Key] = pair.Value;
                changed[pair.Key] = pair.Value;
            }
            return changed;
        }

        public override string ToString() => $"Room: '{Name}' {(IsVisible ? "visible" : "hidden")},{(IsOpen ? "open" : "closed")} {PlayerCount}/{MaxPlayers} players.";
    }
}
