// Stand-in for uGUI's image (UnityEngine.UI.Image): a component whose colour and click-blocking
// flag are kept as set; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        /// <summary>Whether the image takes pointer clicks.</summary>
        public bool raycastTarget { get; set; } = true;
    }
}
