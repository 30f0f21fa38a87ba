/*
 * Builds lists of spawnable objects from the game's live singletons, with one entry per distinct
 * prefab, each tagged with a kind and a category string. Read passes the kind to a reader that
 * walks the item dictionary, the run levels, the asset manager, the valuable director or the enemy
 * director. Every reader is a lazy iterator, so the singletons are read only when the result is
 * enumerated. A missing singleton gives an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RoomTools.Localization;
using UnityEngine;

namespace RoomTools.Game;

internal static class SpawnCatalog
{
    public enum Kind { Equipment, Vehicles, Valuables, Enemies }

    /// <summary>
    /// Holds one spawnable object. Item is set only for equipment and vehicles. Prefabs has a
    /// single prefab except for enemies, whose setup may list several spawn objects.
    /// </summary>
    public sealed class Entry(Kind kind, string name, string category, PrefabRef[] prefabs, Item? item = null)
    {
        public Kind Kind { get; } = kind;
        public string Name { get; } = name;
        public string Category { get; } = category;
        public PrefabRef[] Prefabs { get; } = prefabs;
        public Item? Item { get; } = item;
        /// <summary>
        /// Picks the first prefab whose loaded asset has an EnemyParent and otherwise falls back to
        /// the first prefab. For prefabs [A, B] where only B has one, B's path is returned.
        /// </summary>
        public string EnemyType => Prefabs.FirstOrDefault(prefab => prefab.Prefab && prefab.Prefab.GetComponent<EnemyParent>())?.ResourcePath ?? Prefabs[0].ResourcePath;
        public string DisplayName(UiText text)
        {
            // Enemy names come from the first loaded prefab with an EnemyParent, which may be
            // null, with Name passed alongside.
            if (Kind != Kind.Enemies) return text.ItemName(Name, Item);
            return text.EnemyName(Prefabs.Select(prefab => prefab.Prefab).Where(asset => asset).Select(asset => asset.GetComponent<EnemyParent>()).Where(parent => parent).FirstOrDefault(), Name);
        }
    }

    public static IEnumerable<Entry> Read(Kind kind) => kind switch
    {
        Kind.Equipment => ReadEquipment(), Kind.Vehicles => ReadVehicles(),
        Kind.Valuables => ReadValuables(), _ => ReadEnemies()
    };
    /// <summary>
    /// Re-runs the equipment scan and keeps only cart-type items, so these also stay in the
    /// equipment list, recreated here with the Vehicles kind.
    /// </summary>
    private static IEnumerable<Entry> ReadVehicles()
    {
        foreach (var entry in ReadEquipment())
            if (entry.Category == "sceneItemsVehicles")
                yield return new Entry(Kind.Vehicles, entry.Name, entry.Category, entry.Prefabs, entry.Item);
    }

    private static IEnumerable<Entry> ReadEquipment()
    {
        var stats = StatsManager.instance;
        if (!stats) yield break;
        if (stats.itemDictionary is null) yield break;
        // Duplicate paths are dropped regardless of case, so two items sharing a prefab path give
        // one entry, named from the first. Items with no prefab or an empty path are skipped
        // before their path is recorded.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in stats.itemDictionary.Values)
            if (item && item.prefab is not null && !string.IsNullOrEmpty(item.prefab.ResourcePath) && seen.Add(item.prefab.ResourcePath))
                yield return new Entry(Kind.Equipment, item.prefab.PrefabName, item.itemType switch
                {
                    SemiFunc.itemType.healthPack => "spawnMedical",
                    SemiFunc.itemType.gun => "spawnGuns", SemiFunc.itemType.melee => "spawnMelee",
                    SemiFunc.itemType.cart_cannon => "spawnLaunchers", SemiFunc.itemType.grenade => "spawnGrenades",
                    SemiFunc.itemType.mine => "spawnMines", SemiFunc.itemType.drone => "itemBatteryDrones",
                    SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade => "spawnUpgrades", SemiFunc.itemType.cart or SemiFunc.itemType.pocket_cart or SemiFunc.itemType.cart_laser => "sceneItemsVehicles",
                    SemiFunc.itemType.power_crystal => "spawnPower", _ => "itemBatteryTools"
                }, new[] { item.prefab }, item);
    }

    private static IEnumerable<Entry> ReadValuables()
    {
        if (!RunManager.instance) yield break;
        if (RunManager.instance.levels is null) yield break;
        // One set covers all three sources in order: orb assets, cosmetic boxes, then level
        // presets. A path already seen keeps the earlier source's category. The run's levels must
        // exist even for orbs and boxes.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assets = AssetManager.instance;
        if (assets)
            foreach (var asset in new[] { assets.enemyValuableSmall, assets.enemyValuableMedium, assets.enemyValuableBig })
                if (asset && asset.TryGetComponent<EnemyValuable>(out _))
                {
                    // Orb references are built here with the path "Valuables/" plus the asset
                    // name.
                    var prefab = new PrefabRef(); prefab.SetPrefab(asset, "Valuables/" + asset.name);
                    if (seen.Add(prefab.ResourcePath)) yield return new Entry(Kind.Valuables, prefab.PrefabName, "sceneItemsOrbs", new[] { prefab });
                }
        foreach (var cosmetic in ReadCosmeticBoxes())
        {
            var prefab = cosmetic.prefab;
            if (seen.Add(prefab.ResourcePath)) yield return new Entry(Kind.Valuables, prefab.PrefabName, "spawnCosmeticBoxes", new[] { prefab });
        }
        // A preset shared by several levels is listed once, under the size category where its path
        // first appears.
        foreach (var level in RunManager.instance.levels)
        {
            if (!level || level.ValuablePresets is null) continue;
            foreach (var presets in level.ValuablePresets)
            {
                if (!presets) continue;
                foreach (var (category, list) in new[] { ("spawnTiny", presets.tiny), ("spawnSmall", presets.small), ("spawnMedium", presets.medium), ("spawnBig", presets.big), ("spawnWide", presets.wide), ("spawnTall", presets.tall), ("spawnVeryTall", presets.veryTall) })
                {
                    if (list is null) continue;
                    foreach (var prefab in list)
                        if (prefab is not null && !string.IsNullOrEmpty(prefab.ResourcePath) && seen.Add(prefab.ResourcePath))
                            yield return new Entry(Kind.Valuables, prefab.PrefabName, category, new[] { prefab });
                }
            }
        }
    }

    private static IEnumerable<Entry> ReadEnemies()
    {
        var director = EnemyDirector.instance;
        if (!director) yield break;
        // Dedupes by setup object, not by path. Tiers are read low, then medium, then high, so a
        // setup in several tiers is listed under the lowest.
        var seen = new HashSet<EnemySetup>();
        foreach (var (category, setups) in new[] { ("spawnEnemyLow", director.enemiesDifficulty1), ("spawnEnemyMedium", director.enemiesDifficulty2), ("spawnEnemyHigh", director.enemiesDifficulty3) })
        {
            if (setups is null) continue;
            foreach (var setup in setups)
            {
                if (!setup || !seen.Add(setup)) continue;
                // Skipping empty setups guarantees every enemy entry has a prefab for EnemyType's
                // fallback.
                var prefabs = setup.spawnObjects; if (prefabs is null || prefabs.Count == 0) continue;
                yield return new Entry(Kind.Enemies, setup.name, category, prefabs.ToArray());
            }
        }
    }

    public static IEnumerable<ValuableDirector.CosmeticWorldObjectSetup> ReadCosmeticBoxes()
    {
        // Yields only setups whose prefab asset is loaded and has a CosmeticWorldObject, and skips
        // null setups or references.
        if (!ValuableDirector.instance || ValuableDirector.instance.cosmeticWorldObjectSetups is null) yield break;
        foreach (var setup in ValuableDirector.instance.cosmeticWorldObjectSetups)
            if (setup?.prefab?.Prefab is { } asset && asset && asset.TryGetComponent<CosmeticWorldObject>(out _)) yield return setup;
    }
}
