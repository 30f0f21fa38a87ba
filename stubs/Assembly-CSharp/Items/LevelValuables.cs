// Stand-in for the game's LevelValuables preset: a level's valuable prefabs by size.
using System.Collections.Generic;
using UnityEngine;

public partial class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();

    /// <summary>The list for a volume size (Extreme: every list).</summary>
    internal List<PrefabRef> For(ValuableVolume.Type type) => type switch
    {
        ValuableVolume.Type.Tiny => tiny,
        ValuableVolume.Type.Small => small,
        ValuableVolume.Type.Medium => medium,
        ValuableVolume.Type.Big => big,
        ValuableVolume.Type.Wide => wide,
        ValuableVolume.Type.Tall => tall,
        ValuableVolume.Type.VeryTall => veryTall,
        _ => new List<PrefabRef>(),
    };
}
