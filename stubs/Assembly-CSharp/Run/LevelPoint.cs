// Stand-in for the game's LevelPoint: a navigation point of a level, in a room (or in the truck), where enemies and players can be placed.
using UnityEngine;

public partial class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;

    /// <summary>Not part of the game: a level point at a place under a parent, in a room.</summary>
    internal static LevelPoint StandInCreate(Transform parent, Vector3 localPosition, RoomVolume room)
    {
        var holder = new GameObject("Level Point");
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = localPosition;
        LevelPoint point = holder.AddComponent<LevelPoint>();
        point.Room = room;
        return point;
    }
}
