// Stand-in for the game's level contents (LevelGenerator's PopulateLevel and PopulateShop): the valuables,
// equipment, cart, vehicle, enemy, extraction points, charging station and cosmetic box of a run level,
// and the shelves, stock, checkout and cosmetic machine of the shop. Runs on the master after the rooms
// are built; what it places is networked, so the other clients receive it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class LevelGenerator
{
    partial void PopulateLevel()
    {
        StandInItems.Ensure();
        LocalObjectsEnsure();
        StandInItems.Spawn(StandInItems.RoundDirectorPath, Vector3.zero, Quaternion.identity);
        ValuableDirector valuables = Spawned<ValuableDirector>(StandInItems.ValuableDirectorPath, Vector3.zero);
        EnemyDirector enemies = Spawned<EnemyDirector>(StandInItems.EnemyDirectorPath, Vector3.zero);

        List<Vector3> centers = Modules.Where(module => module).Select(module => module.transform.position).ToList();
        if (centers.Count == 0) centers.Add(new Vector3(0f, 0f, 4f + ModuleSize / 2f));
        foreach (Vector3 center in centers)
        {
            ValuableVolumeAt(center + new Vector3(-5f, 0f, -5f), ValuableVolume.Type.Tiny);
            ValuableVolumeAt(center + new Vector3(-5f, 0f, -2f), ValuableVolume.Type.Small);
            ValuableVolumeAt(center + new Vector3(-5f, 0f, 2f), ValuableVolume.Type.Medium);
            ValuableVolumeAt(center + new Vector3(6f, 0f, 5f), ValuableVolume.Type.Big);
        }
        if (valuables) valuables.SetupHost(Level ? Level.ValuablePresets : null);

        Vector3 first = centers[0];
        StandInItems.Spawn("Valuables/Cosmetic World Object - " + SemiFunc.Rarity.Common, first + new Vector3(-2f, 0.02f, 6f), Quaternion.identity);
        float z = -4f;
        foreach (string name in new[] { "Item Tracker", "Item Drone Battery", "Item Gun Revolver", "Item Rubber Duck" })
        {
            StandInItems.Spawn("Items/" + name, new Vector3(2.3f, 0.02f, z), Quaternion.identity);
            z += 0.8f;
        }
        StandInItems.Spawn("Items/Item Cart Medium", new Vector3(1.8f, 0.02f, 3f), Quaternion.identity);
        StandInItems.Spawn("Items/Item Vehicle Kart", first + new Vector3(5f, 0.02f, -5f), Quaternion.identity);
        if (ItemManager.instance)
        {
            ItemManager.instance.GetPurchasedItems();
            z = -4f;
            int copies = 0;
            foreach (Item item in ItemManager.instance.purchasedItems)
            {
                if (item.prefab == null || string.IsNullOrEmpty(item.prefab.ResourcePath)) continue;
                GameObject owned = StandInItems.Spawn(item.prefab.ResourcePath, new Vector3(-2.3f, 0.02f + (z > 4f ? 1f : 0f), z > 4f ? z - 8.8f : z), Quaternion.identity);
                if (owned) owned.GetComponent<ItemAttributes>().InstanceNameSet(item.name + "/" + ++copies);
                z += 0.8f;
            }
        }
        StandInItems.Spawn(StandInItems.ChargingStationPath, new Vector3(-2.2f, 0f, 3.8f), Quaternion.identity);
        StandInItems.Spawn(StandInItems.ExtractionPointPath, first + new Vector3(-4f, 0f, 3f), Quaternion.identity);
        if (centers.Count > 1) StandInItems.Spawn(StandInItems.ExtractionPointPath, centers[centers.Count - 1] + new Vector3(-4f, 0f, 3f), Quaternion.identity);

        if (enemies && (!Level || Level.HasEnemies)) enemies.SetupHost();
        if (RoundDirector.instance) RoundDirector.instance.StartRound(0.5f);
    }

    partial void PopulateShop()
    {
        StandInItems.Ensure();
        LocalObjectsEnsure();
        StandInItems.Spawn(StandInItems.RoundDirectorPath, Vector3.zero, Quaternion.identity);
        Vector3 center = Modules.Count > 0 && Modules[0] ? Modules[0].transform.position : new Vector3(0f, 0f, 4f + ModuleSize / 2f);
        for (int i = 0; i < 4; i++) ItemVolumeAt(center + new Vector3(-6f, 0.02f, -6f + i * 1.5f), SemiFunc.itemVolume.small);
        for (int i = 0; i < 3; i++) ItemVolumeAt(center + new Vector3(-6f, 0.02f, 0.5f + i * 1.5f), SemiFunc.itemVolume.medium);
        ItemVolumeAt(center + new Vector3(6f, 0.02f, -5f), SemiFunc.itemVolume.cart);
        ItemVolumeAt(center + new Vector3(6f, 0.02f, -1f), SemiFunc.itemVolume.large);
        ExtractionPoint checkout = Spawned<ExtractionPoint>(StandInItems.ExtractionPointPath, center + new Vector3(0f, 0f, 4f));
        if (checkout) checkout.isShop = true;
        StandInItems.Spawn(StandInItems.CosmeticShopMachinePath, center + new Vector3(6f, 0f, 5f), Quaternion.Euler(0f, -90f, 0f));
        ShopManager shop = Spawned<ShopManager>(StandInItems.ShopManagerPath, Vector3.zero);
        if (shop)
        {
            if (checkout) shop.extractionPoint = checkout.transform;
            shop.ShopInitialize(new List<PunManager.ItemSpawn>());
        }
        if (RoundDirector.instance) RoundDirector.instance.StartRound(0f);
    }

    private static T Spawned<T>(string path, Vector3 position) where T : Component
    {
        GameObject spawned = StandInItems.Spawn(path, position, Quaternion.identity);
        return spawned ? spawned.GetComponent<T>() : null;
    }

    private void ValuableVolumeAt(Vector3 position, ValuableVolume.Type type)
    {
        var holder = new GameObject("Valuable Volume " + type);
        holder.transform.position = position + new Vector3(0f, 0.02f, 0f);
        holder.AddComponent<ValuableVolume>().VolumeType = type;
    }

    private void ItemVolumeAt(Vector3 position, SemiFunc.itemVolume size)
    {
        var holder = new GameObject("Item Volume " + size);
        holder.transform.position = position;
        holder.AddComponent<ItemVolume>().itemVolume = size;
    }

    /// <summary>The local player's own pieces: the item manager and inventory (kept across levels) and the
    /// level's discovery and cosmetic HUD.</summary>
    private static void LocalObjectsEnsure()
    {
        if (!ItemManager.instance)
        {
            var manager = new GameObject("Item Manager");
            DontDestroyOnLoad(manager);
            manager.AddComponent<ItemManager>();
        }
        if (!Inventory.instance)
        {
            var inventory = new GameObject("Inventory");
            DontDestroyOnLoad(inventory);
            inventory.AddComponent<Inventory>();
        }
        if (!ValuableDiscover.instance) new GameObject("Valuable Discover").AddComponent<ValuableDiscover>();
        if (!CosmeticWorldObjectUI.instance) new GameObject("Cosmetic World Object UI").AddComponent<CosmeticWorldObjectUI>();
        if (!CosmeticTokenUI.instance) new GameObject("Cosmetic Token UI").AddComponent<CosmeticTokenUI>();
    }
}
