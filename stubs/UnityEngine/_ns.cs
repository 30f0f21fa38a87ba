namespace UnityEngine.UIElements { internal class __Placeholder {} }
namespace UnityEngine.TextCore.Text { internal class __Placeholder {} }
