// Stand-in for TextMeshPro: the plugin names its namespace in a using line and uses none of its types.
namespace TMPro { internal class NamespaceMarker {} }
