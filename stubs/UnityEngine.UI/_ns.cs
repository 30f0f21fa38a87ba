namespace UnityEngine.UI { internal class __Placeholder {} }
