// Stand-in for the game's ValuableDirector: places the level's valuables in its valuable volumes (from
// the level's presets, by size), lists the cosmetic box prefabs, and watches for a soft lock: when the
// valuables left cannot meet the open point's goal, a money bag with the shortfall is placed there.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ValuableDirector : MonoBehaviour
{
    [System.Serializable]
    public class CosmeticWorldObjectSetup
    {
        public SemiFunc.Rarity rarity;
        public PrefabRef prefab;
    }

    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    /// <summary>What the placed valuables were worth together.</summary>
    public float totalCurrentValue;
    public int valuableSpawnAmount;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Fills every valuable volume with a valuable of its size from the presets (the master's call).</summary>
    internal void SetupHost(List<LevelValuables> presets)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || presets == null) return;
        foreach (ValuableVolume volume in FindObjectsOfType<ValuableVolume>())
        {
            List<PrefabRef> candidates = presets.Where(preset => preset)
                .SelectMany(preset => volume.VolumeType == ValuableVolume.Type.Extreme
                    ? preset.tiny.Concat(preset.small).Concat(preset.medium).Concat(preset.big)
                    : preset.For(volume.VolumeType))
                .Where(prefab => prefab != null && prefab.Prefab).ToList();
            if (candidates.Count == 0) continue;
            PrefabRef chosen = candidates[SemiFunc.StandInRandom.Next(candidates.Count)];
            GameObject spawned = StandInItems.Spawn(chosen.ResourcePath, volume.transform.position, volume.transform.rotation);
            if (!spawned || !spawned.TryGetComponent(out ValuableObject valuable)) continue;
            valuable.DollarValueSetLogic();
            totalCurrentValue += valuable.dollarValueCurrent;
            valuableSpawnAmount++;
        }
    }

    /// <summary>True when all valuables left in the level are worth less than the open point still needs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SoftLockExtractionCheck()
    {
        RoundDirector director = RoundDirector.instance;
        ExtractionPoint point = director ? FindObjectsOfType<ExtractionPoint>().FirstOrDefault(entry => entry.HaulGoalOpen) : null;
        if (!point) return false;
        float left = FindObjectsOfType<ValuableObject>()
            .Where(valuable => !valuable.committedToExtraction && valuable.physGrabObject && !valuable.physGrabObject.dead)
            .Sum(valuable => valuable.dollarValueCurrent);
        return left < point.haulGoal;
    }

    /// <summary>Places a money bag worth the amount at the point's safety spawn.</summary>
    internal void SurplusSpawn(ExtractionPoint point, int amount)
    {
        if (amount <= 0 || !point) return;
        Transform at = point.safetySpawn ? point.safetySpawn : point.transform;
        GameObject bag = StandInItems.Spawn(StandInItems.SurplusPath, at.position + Vector3.up * 0.5f, Quaternion.identity);
        if (bag && bag.TryGetComponent(out ValuableObject valuable)) valuable.DollarValueSet(amount);
    }
}
