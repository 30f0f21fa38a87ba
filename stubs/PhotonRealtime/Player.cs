// Stand-in for Photon's Player (Photon.Realtime): one actor in the room, with its name, account and properties.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        internal Room RoomReference;

        internal Player(string nickName, int actorNumber, bool isLocal, string userId)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            UserId = userId;
        }

        public int ActorNumber { get; internal set; }

        public readonly bool IsLocal;

        public string NickName { get; set; }

        public string UserId { get; internal set; }

        /// <summary>True once the player left but the room keeps its slot.</summary>
        public bool IsInactive { get; internal set; }

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        public Hashtable CustomProperties { get; } = new Hashtable();

        public object TagObject;

        /// <summary>Merges the properties (a null value removes its key) and raises OnPlayerPropertiesUpdate.
        /// Fails when an expected value differs.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (propertiesToSet == null || !Room.Matches(CustomProperties, expectedValues)) return false;
            Hashtable changed = Room.Merge(CustomProperties, propertiesToSet);
            if (RoomReference != null && RoomReference.Client.CurrentRoom == RoomReference && changed.Count > 0)
                RoomReference.Client.Dispatch<IInRoomCallbacks>(target => target.OnPlayerPropertiesUpdate(this, changed));
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }
}
