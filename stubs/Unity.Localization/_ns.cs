namespace UnityEngine.Localization { internal class __Placeholder {} }
namespace UnityEngine.Localization.Settings { internal class __Placeholder {} }
