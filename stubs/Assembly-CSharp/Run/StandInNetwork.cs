// Not part of the game: the test that the stand-in's objects share before they send an RPC rather than act locally.
using Photon.Pun;

internal static class StandInNetwork
{
    /// <summary>True when the object's view has an ID in a room, so an RPC reaches the others.</summary>
    internal static bool Networked(this PhotonView view) => PhotonNetwork.InRoom && view && view.ViewID != 0;
}
