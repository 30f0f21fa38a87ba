// Stand-in for the Input System package: the plugin names its UI namespace in a using line and uses none of its types.
namespace UnityEngine.InputSystem.UI { internal class NamespaceMarker {} }
