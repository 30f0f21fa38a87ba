// Stand-in for the game's MetaManager: the player's profile across runs: the cosmetic catalog and colour palette, the cosmetics unlocked, the draw tokens held (one rarity each), the outfit and colours worn. The profile is saved in meta.txt under the persistent data folder (Application.persistentDataPath).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class MetaManager : MonoBehaviour
{
    public const string FileName = "meta.txt";

    public static MetaManager instance;

    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<Color> colors = new List<Color>();

    internal List<int> cosmeticUnlocks = new List<int>();
    internal List<int> cosmeticTokens = new List<int>();
    internal List<int> cosmeticEquipped = new List<int>();
    internal int[] colorsEquipped = new int[PlayerCosmetics.ColorSlots];
    /// <summary>True once the profile has been loaded.</summary>
    internal bool saveReady;
    /// <summary>True while the menu previews an outfit that is not saved.</summary>
    internal bool cosmeticPreview;

    public static string SavePath => Path.Combine(Application.persistentDataPath, FileName);

    private void Awake()
    {
        instance = this;
        BuildCatalog();
        Load();
    }

    private void BuildCatalog()
    {
        cosmeticAssets.Clear();
        Add("Top Hat", SemiFunc.Rarity.Common, false);
        Add("Bow Tie", SemiFunc.Rarity.Common, false);
        Add("Sunglasses", SemiFunc.Rarity.Common, false);
        Add("Scarf", SemiFunc.Rarity.Uncommon, false);
        Add("Headphones", SemiFunc.Rarity.Uncommon, false);
        Add("Crown", SemiFunc.Rarity.Rare, false);
        Add("Halo", SemiFunc.Rarity.UltraRare, false);
        Add("Antenna", SemiFunc.Rarity.Common, true);
        colors = new List<Color>
        {
            Color.white, Color.black, Color.red, Color.green, Color.blue, Color.yellow, Color.cyan, Color.magenta,
        };
    }

    private void Add(string name, SemiFunc.Rarity rarity, bool workInProgress)
    {
        var asset = ScriptableObject.CreateInstance<CosmeticAsset>();
        asset.name = name;
        asset.rarity = rarity;
        asset.workInProgress = workInProgress;
        cosmeticAssets.Add(asset);
    }

    /// <summary>The catalog indexes of the cosmetics of a rarity not unlocked yet, among the finished ones
    /// or (workInProgress) among those still in progress.</summary>
    public List<int> GetPossibleCosmetics(SemiFunc.Rarity rarity, bool workInProgress) =>
        Enumerable.Range(0, cosmeticAssets.Count)
            .Where(id => cosmeticAssets[id].rarity == rarity && cosmeticAssets[id].workInProgress == workInProgress
                && !cosmeticUnlocks.Contains(id))
            .ToList();

    public void CosmeticPreviewSet(bool preview) => cosmeticPreview = preview;

    /// <summary>A fresh profile owns the first two cosmetics and wears the first three colours.</summary>
    private void Load()
    {
        cosmeticUnlocks = new List<int> { 0, 1 };
        cosmeticTokens = new List<int>();
        cosmeticEquipped = new List<int>();
        colorsEquipped = Enumerable.Range(0, PlayerCosmetics.ColorSlots).ToArray();
        if (File.Exists(SavePath))
        {
            foreach (string line in File.ReadAllLines(SavePath))
            {
                int split = line.IndexOf('=');
                if (split < 0) continue;
                List<int> values = line.Substring(split + 1).Split(',').Where(part => part.Length > 0).Select(int.Parse).ToList();
                switch (line.Substring(0, split))
                {
                    case "unlocks": cosmeticUnlocks = values; break;
                    case "tokens": cosmeticTokens = values; break;
                    case "equipped": cosmeticEquipped = values; break;
                    case "colors": if (values.Count == PlayerCosmetics.ColorSlots) colorsEquipped = values.ToArray(); break;
                }
            }
        }
        saveReady = true;
    }

    public void Save()
    {
        File.WriteAllLines(SavePath, new[]
        {
            "unlocks=" + string.Join(",", cosmeticUnlocks),
            "tokens=" + string.Join(",", cosmeticTokens),
            "equipped=" + string.Join(",", cosmeticEquipped),
            "colors=" + string.Join(",", colorsEquipped),
        });
    }
}
