// Stand-in for the game's shop keycard door: the shop's back door, locked until a keycard opens it.
using Photon.Pun;
using UnityEngine;

public partial class ShopKeycardDoor : MonoBehaviour
{
    public enum State
    {
        Locked,
        Unlocking,
        Unlocked,
    }

    public static ShopKeycardDoor instance;
    private State currentState = State.Locked;

    public State CurrentState => currentState;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [PunRPC]
    public void StateSetRPC(int state, PhotonMessageInfo _info = default) => currentState = (State)state;
}
