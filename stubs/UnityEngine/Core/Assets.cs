// Stand-in for the engine's asset types (UnityEngine.Texture, Texture2D, RenderTexture, Sprite,
// Font): sizes and pixels kept as set; nothing is drawn.
namespace UnityEngine
{
    public abstract partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }
    }

    public partial class Sprite : Object { }

    public partial class Font : Object { }
}
