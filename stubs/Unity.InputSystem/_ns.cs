namespace UnityEngine.InputSystem.UI { internal class __Placeholder {} }
