// Stand-in for TextCore's font assets (UnityEngine.TextCore.Text.FontAsset, UnityEngine.TextCore.FaceInfo):
// an asset named after a system font family and face, with its weight and fallback tables kept as
// set; no glyphs are rasterised, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public float pointSize { get; set; }
    }
}

namespace UnityEngine.TextCore.Text
{
    public struct FontWeightPair
    {
        public FontAsset regularTypeface;
        public FontAsset italicTypeface;
    }

    public class FontAsset : ScriptableObject
    {
        private FontWeightPair[] weightTable = new FontWeightPair[10];

        public FaceInfo faceInfo { get; set; }

        /// <summary>One entry per weight, 100 to 900 in steps of 100 at indexes 1 to 9.</summary>
        public FontWeightPair[] fontWeightTable
        {
            get => weightTable;
            internal set => weightTable = value;
        }

        public List<FontAsset> fallbackFontAssetTable { get; set; } = new List<FontAsset>();

        public float boldStyleWeight { get; set; } = 0.75f;

        public float boldStyleSpacing { get; set; } = 7f;

        /// <summary>A dynamic asset for the family and face; null when either name is empty.</summary>
        public static FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            if (string.IsNullOrEmpty(familyName) || string.IsNullOrEmpty(styleName)) return null;
            var asset = CreateInstance<FontAsset>();
            asset.name = familyName + " - " + styleName;
            asset.faceInfo = new FaceInfo { familyName = familyName, styleName = styleName, pointSize = pointSize };
            return asset;
        }

        /// <summary>The engine rebuilds its glyph and weight lookups here; the stand-in reads the tables directly.</summary>
        public void ReadFontAssetDefinition() { }
    }
}
