// Stand-in for the game's Trap: a level trap that has either not been set off yet or has started.
using Photon.Pun;
using UnityEngine;

public partial class Trap : MonoBehaviour
{
    public bool trapStart;

    [PunRPC]
    public void TrapActivateSyncRPC(PhotonMessageInfo _info = default) => trapStart = true;
}
