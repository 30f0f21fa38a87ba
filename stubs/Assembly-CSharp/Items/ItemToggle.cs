// Stand-in for the game's ItemToggle: an item's on/off switch and the player who last switched it.
using Photon.Pun;
using UnityEngine;

public partial class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    /// <summary>Set for one frame after the switch changes.</summary>
    public bool toggleImpulse;
    private int playerTogglePhotonID;
    private PhotonView photonView;

    private void Awake() => photonView = GetComponent<PhotonView>();

    /// <summary>Switches the item for everyone; player is the switching avatar's view ID.</summary>
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(ToggleItemRPC), RpcTarget.All, toggle, player);
        else
            ToggleItemRPC(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo _info = default)
    {
        toggleState = toggle;
        toggleImpulse = true;
        playerTogglePhotonID = player;
    }

    private void LateUpdate() => toggleImpulse = false;
}
