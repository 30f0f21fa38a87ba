namespace Photon.Realtime { internal class __Placeholder {} }
