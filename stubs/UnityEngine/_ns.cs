namespace UnityEngine.Networking { internal class __Placeholder {} }
