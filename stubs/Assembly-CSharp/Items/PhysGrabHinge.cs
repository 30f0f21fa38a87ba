// Stand-in for the game's PhysGrabHinge: a grabbable door on a hinge that is open or closed, breaks off
// its hinge, and can be destroyed.
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabHinge : MonoBehaviour
{
    private bool closed = true;
    private bool broken;
    private bool dead;

    public bool Closed => closed;
    public bool Broken => broken;

    [PunRPC]
    public void CloseImpulseRPC(bool heavy, bool silent, PhotonMessageInfo _info = default) => closed = true;

    [PunRPC]
    public void OpenImpulseRPC(PhotonMessageInfo _info = default) => closed = false;

    /// <summary>The door comes off its hinge: it no longer closes.</summary>
    [PunRPC]
    public void HingeBreakRPC(PhotonMessageInfo _info = default)
    {
        broken = true;
        closed = false;
    }

    [PunRPC]
    public void DestroyHingeRPC(PhotonMessageInfo _info = default)
    {
        dead = true;
        Destroy(gameObject);
    }
}
