// Stand-in for the game's RoomVolume: a room's space in a level, a trigger box on the RoomVolume layer, marked when it is the truck or an extraction room.
using UnityEngine;

public partial class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;

    /// <summary>Not part of the game: a room volume under a parent, its trigger box centred and sized in the
    /// parent's space.</summary>
    internal static RoomVolume StandInCreate(Transform parent, Vector3 center, Vector3 size, int layer)
    {
        var holder = new GameObject("Room Volume") { layer = layer };
        holder.transform.SetParent(parent, false);
        RoomVolume volume = holder.AddComponent<RoomVolume>();
        BoxCollider box = holder.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = center;
        box.size = size;
        return volume;
    }
}
