// Stand-in for the game's RoomVolumeCheck: keeps, for the object it sits on, the room volumes it is in, and whether one of them is the truck or an extraction room.
using System.Collections.Generic;
using UnityEngine;

public partial class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    /// <summary>Where the check is made, relative to the object.</summary>
    public Vector3 CheckPosition = Vector3.zero;

    private bool inTruck;
    private bool inExtractionPoint;

    private void Update() => CheckSet();

    /// <summary>Finds the room volumes around the object now.</summary>
    public void CheckSet()
    {
        CurrentRooms.Clear();
        CurrentRooms.AddRange(SemiFunc.RoomVolumesAtPosition(transform.TransformPoint(CheckPosition)));
        inTruck = CurrentRooms.Exists(room => room.Truck);
        inExtractionPoint = CurrentRooms.Exists(room => room.Extraction);
    }
}
