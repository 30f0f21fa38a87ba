namespace Photon.Voice.Unity { internal class __Placeholder {} }
