// Stand-in for the engine's image decoding (UnityEngine.ImageConversion): LoadImage reads the size
// from a PNG header and keeps the bytes on the texture; no pixels are decoded, nothing is drawn.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>False, with the texture unchanged, when the data is not a PNG with an IHDR chunk.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data is null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = ReadBigEndian(data, 16), height = ReadBigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.width = width;
            tex.height = height;
            tex.encodedImage = (byte[])data.Clone();
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset) =>
            data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }
}
