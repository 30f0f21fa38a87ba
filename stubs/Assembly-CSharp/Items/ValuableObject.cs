// Stand-in for the game's ValuableObject: a valuable's value (drawn from its preset, lowered by impacts),
// its size, whether it was discovered, and its place on the round's haul list.
using Photon.Pun;
using UnityEngine;

public partial class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public ValuableVolume.Type volumeType;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool discovered;
    /// <summary>Set once an extraction has taken the valuable in; it can no longer be moved or merged.</summary>
    public bool committedToExtraction;
    public PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    private void Start()
    {
        if (!dollarValueSet) DollarValueSetLogic();
    }

    /// <summary>The master draws the value from the preset and tells everyone.</summary>
    public void DollarValueSetLogic()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        DollarValueSet(Mathf.Round(valuePreset ? valuePreset.Draw() : 100f));
    }

    /// <summary>Gives the valuable a value for everyone (the master's call).</summary>
    internal void DollarValueSet(float value)
    {
        PhotonView view = GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view && view.ViewID != 0)
            view.RPC(nameof(DollarValueSetRPC), RpcTarget.AllBuffered, value);
        else
            DollarValueSetRPC(value);
    }

    [PunRPC]
    public void DollarValueSetRPC(float value, PhotonMessageInfo _info = default)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    /// <summary>Marks the valuable as found and shows the discovery marker.</summary>
    public void Discover(ValuableDiscoverGraphic.State state)
    {
        if (discovered) return;
        PhotonView view = GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view && view.ViewID != 0)
            view.RPC(nameof(DiscoverRPC), RpcTarget.All);
        else
            DiscoverRPC();
        if (ValuableDiscover.instance) ValuableDiscover.instance.New(physGrabObject, state, null);
    }

    [PunRPC]
    public void DiscoverRPC(PhotonMessageInfo _info = default) => discovered = true;

    [PunRPC]
    public void AddToDollarHaulListRPC(PhotonMessageInfo _info = default)
    {
        if (RoundDirector.instance && !RoundDirector.instance.dollarHaulList.Contains(gameObject))
            RoundDirector.instance.dollarHaulList.Add(gameObject);
    }

    [PunRPC]
    public void RemoveFromDollarHaulListRPC(PhotonMessageInfo _info = default)
    {
        if (RoundDirector.instance) RoundDirector.instance.dollarHaulList.Remove(gameObject);
    }
}
