// Stand-in for PUN's PhotonTransformView (Photon.Pun): marks an object whose transform the network keeps in
// step; with every peer in one process there is nothing to send, so it holds no state.
namespace Photon.Pun
{
    public class PhotonTransformView : MonoBehaviourPun { }
}
