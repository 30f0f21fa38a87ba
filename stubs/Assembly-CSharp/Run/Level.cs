// Stand-in for the game's Level asset: one map of the run (or a menu, the truck, a shop, the arena), with its display name, how many rooms it is built from, whether enemies spawn in it and the valuables it can hold.
using System.Collections.Generic;
using UnityEngine;

public partial class Level : ScriptableObject
{
    /// <summary>The name shown to players; the asset name when empty.</summary>
    public string NarrativeName = string.Empty;

    public LocalizedAsset NarrativeNameLocalized;

    public bool HasEnemies = true;

    /// <summary>How many rooms LevelGenerator builds beyond the truck.</summary>
    public int ModuleAmount = 3;

    /// <summary>The valuables that can spawn in this level, by size.</summary>
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();

    /// <summary>Not part of the game: the stand-in builds a death pit beside this level's first room.</summary>
    internal bool StandInPit;

    /// <summary>Not part of the game: a level asset as the stand-in's run catalogue creates it.</summary>
    internal static Level StandInCreate(string name, string narrativeName, int modules, bool enemies, bool pit = false)
    {
        var level = CreateInstance<Level>();
        level.name = name;
        level.NarrativeName = narrativeName;
        level.ModuleAmount = modules;
        level.HasEnemies = enemies;
        level.StandInPit = pit;
        var presets = CreateInstance<LevelValuables>();
        presets.name = "Valuables - " + narrativeName;
        level.ValuablePresets.Add(presets);
        return level;
    }
}
