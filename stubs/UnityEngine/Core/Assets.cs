// Stand-in for the engine's asset types (UnityEngine.Texture, Texture2D, RenderTexture, Sprite,
// Font, Mesh): sizes and settings kept as set; nothing is drawn.
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public abstract partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
            format = textureFormat;
        }

        public TextureFormat format { get; } = TextureFormat.RGBA32;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public partial class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }

        public int antiAliasing { get; set; } = 1;

        /// <summary>Marks the texture as made on the (absent) graphics device.</summary>
        public bool Create() => created = true;

        public void Release() => created = false;
    }

    public partial class Sprite : Object { }

    public partial class Font : Object { }

    /// <summary>Only the mesh's bounds are kept: a mesh collider stands as that box.</summary>
    public sealed partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
