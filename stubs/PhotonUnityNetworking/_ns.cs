namespace Photon.Pun { internal class __Placeholder {} }
