// Not part of the game: the stand-in's catalogue of item, valuable, enemy and level-object prefabs. It
// builds the prefab templates once (inactive, kept across scenes), registers them in the Photon prefab
// pool by resource path, fills the run's item dictionary and valuable presets, and spawns prefabs: a
// room object on the master in a room, a local copy with room view IDs outside one.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Every accessor, Template and Spawn first runs Ensure. Ensure rebuilds all templates when none
/// exist or any has been destroyed. It then fills only what is still absent: Photon pool entries
/// that are missing or destroyed, item dictionary keys, the three orb fields and preset entries
/// whose path is not listed yet. Repeated calls therefore add nothing twice. Build destroys the old
/// templates and clears every list before making new ones. ItemAsset and Ref look templates up by
/// path, so each holder must exist before the item or reference that names it.
/// </summary>
internal static class StandInItems
{
    internal const string SurplusPath = "Valuables/Surplus Valuable";
    internal const string RoundDirectorPath = "Level/Round Director";
    internal const string ValuableDirectorPath = "Level/Valuable Director";
    internal const string EnemyDirectorPath = "Level/Enemy Director";
    internal const string ExtractionPointPath = "Level/Extraction Point";
    internal const string ChargingStationPath = "Level/Charging Station";
    internal const string ShopManagerPath = "Level/Shop Manager";
    internal const string CosmeticShopMachinePath = "Level/Cosmetic Shop Machine";

    private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
    private static readonly List<Item> ItemList = new List<Item>();
    private static readonly List<PrefabRef> ValuableList = new List<PrefabRef>();
    private static readonly List<ValuableDirector.CosmeticWorldObjectSetup> CosmeticSetups = new List<ValuableDirector.CosmeticWorldObjectSetup>();
    private static EnemySetup enemySetup;

    /// <summary>The equipment items, one asset each.</summary>
    internal static IReadOnlyList<Item> Items
    {
        get
        {
            Ensure();
            return ItemList;
        }
    }

    internal static IReadOnlyList<ValuableDirector.CosmeticWorldObjectSetup> CosmeticWorldObjectSetups
    {
        get
        {
            Ensure();
            return CosmeticSetups;
        }
    }

    internal static EnemySetup Enemy
    {
        get
        {
            Ensure();
            return enemySetup;
        }
    }

    internal static Item ItemNamed(string name) => Items.FirstOrDefault(item => item.name == name);

    /// <summary>The path of the orb an enemy of this much health drops.</summary>
    internal static string OrbPath(int enemyHealth) =>
        "Valuables/Enemy Valuable - " + (enemyHealth <= 100 ? "Small" : enemyHealth <= 300 ? "Medium" : "Big");

    internal static GameObject Template(string path)
    {
        Ensure();
        return Templates.TryGetValue(path, out GameObject template) ? template : null;
    }

    /// <summary>Builds what is missing (after a reset of the engine) and registers everything where the run can find it.</summary>
    internal static void Ensure()
    {
        if (Templates.Count == 0 || Templates.Values.Any(template => !template)) Build();
        if (PhotonNetwork.PrefabPool is DefaultPool pool)
            foreach (var pair in Templates)
                if (!pool.ResourceCache.TryGetValue(pair.Key, out GameObject known) || !known) pool.ResourceCache[pair.Key] = pair.Value;
        if (StatsManager.instance)
            foreach (Item item in ItemList)
                if (!StatsManager.instance.itemDictionary.ContainsKey(item.name)) StatsManager.instance.itemDictionary[item.name] = item;
        if (AssetManager.instance)
        {
            if (!AssetManager.instance.enemyValuableSmall) AssetManager.instance.enemyValuableSmall = Templates[OrbPath(100)];
            if (!AssetManager.instance.enemyValuableMedium) AssetManager.instance.enemyValuableMedium = Templates[OrbPath(300)];
            if (!AssetManager.instance.enemyValuableBig) AssetManager.instance.enemyValuableBig = Templates[OrbPath(301)];
        }
        if (RunManager.instance)
            foreach (Level level in RunManager.instance.levels.Where(level => level))
                foreach (LevelValuables presets in level.ValuablePresets.Where(presets => presets))
                    FillPresets(presets);
    }

    private static void FillPresets(LevelValuables presets)
    {
        foreach (PrefabRef valuable in ValuableList)
        {
            ValuableVolume.Type size = valuable.Prefab.GetComponent<ValuableObject>().volumeType;
            List<PrefabRef> list = presets.For(size);
            if (!list.Any(entry => entry != null && entry.ResourcePath == valuable.ResourcePath)) list.Add(valuable);
        }
    }

    /// <summary>Spawns a registered prefab for everyone; null for a client that is not the master.</summary>
    internal static GameObject Spawn(string path, Vector3 position, Quaternion rotation)
    {
        Ensure();
        if (PhotonNetwork.InRoom)
            return PhotonNetwork.IsMasterClient ? PhotonNetwork.InstantiateRoomObject(path, position, rotation) : null;
        GameObject instance = PhotonNetwork.PrefabPool.Instantiate(path, position, rotation);
        if (!instance) return null;
        foreach (PhotonView view in instance.GetComponentsInChildren<PhotonView>(true)) PhotonNetwork.AllocateRoomViewID(view);
        instance.SetActive(true);
        return instance;
    }

    private static void Build()
    {
        foreach (GameObject template in Templates.Values)
            if (template) Object.DestroyImmediate(template);
        Templates.Clear();
        ItemList.Clear();
        ValuableList.Clear();
        CosmeticSetups.Clear();

        Valuable("Valuable Ring", ValuableVolume.Type.Tiny, 0.15f, 300f, 800f);
        Valuable("Valuable Vase", ValuableVolume.Type.Small, 0.35f, 1000f, 2000f);
        Valuable("Valuable Clock", ValuableVolume.Type.Medium, 0.6f, 2000f, 4000f);
        Valuable("Valuable Statue", ValuableVolume.Type.Big, 1f, 5000f, 9000f);
        Valuable("Valuable Sofa", ValuableVolume.Type.Wide, 1.1f, 6000f, 10000f);
        Orb("Small", ValuableVolume.Type.Tiny, 1000f, 2000f);
        Orb("Medium", ValuableVolume.Type.Small, 3000f, 5000f);
        Orb("Big", ValuableVolume.Type.Medium, 8000f, 12000f);
        GameObject surplus = Grabbable(SurplusPath, new Vector3(0.4f, 0.4f, 0.4f), 2f);
        ValuableObject bag = surplus.AddComponent<ValuableObject>();
        bag.volumeType = ValuableVolume.Type.Small;
        bag.dollarValueSet = true;
        surplus.AddComponent<SurplusValuable>();
        foreach (SemiFunc.Rarity rarity in new[] { SemiFunc.Rarity.Common, SemiFunc.Rarity.Uncommon, SemiFunc.Rarity.Rare, SemiFunc.Rarity.UltraRare })
            CosmeticBox(rarity);

        Equipment("Item Tracker", SemiFunc.itemType.tracker, SemiFunc.itemVolume.small, 2000f, 3000f, battery: 2f);
        Equipment("Item Drone Battery", SemiFunc.itemType.drone, SemiFunc.itemVolume.medium, 4000f, 6000f, battery: 1.5f);
        Equipment("Item Gun Revolver", SemiFunc.itemType.gun, SemiFunc.itemVolume.small, 5000f, 7000f, battery: 0f)
            .AddComponent<ItemGunRevolver>();
        Equipment("Item Rubber Duck", SemiFunc.itemType.melee, SemiFunc.itemVolume.small, 1000f, 2000f, battery: 0f)
            .AddComponent<ItemRubberDuck>();
        Cart();
        Vehicle();
        Upgrade("Item Upgrade Player Health").AddComponent<ItemUpgradePlayerHealth>();

        EnemyPrefab();
        LevelObjects();
    }

    private static GameObject NewTemplate(string path)
    {
        var holder = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        holder.SetActive(false);
        holder.StandInPrefab = true;
        Object.DontDestroyOnLoad(holder);
        holder.AddComponent<PhotonView>();
        Templates[path] = holder;
        return holder;
    }

    internal static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static PrefabRef Ref(string path)
    {
        var reference = new PrefabRef();
        reference.SetPrefab(Templates[path], path);
        return reference;
    }

    /// <summary>A grabbable physics object: a body, a solid box resting on its pivot, grab and impact logic.</summary>
    private static GameObject Grabbable(string path, Vector3 size, float mass)
    {
        GameObject holder = NewTemplate(path);
        holder.AddComponent<Rigidbody>().mass = mass;
        BoxCollider box = holder.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        holder.AddComponent<RoomVolumeCheck>().CheckPosition = box.center;
        holder.AddComponent<PhysGrabObject>();
        holder.AddComponent<PhysGrabObjectImpactDetector>();
        holder.AddComponent<PhotonTransformView>();
        return holder;
    }

    private static Value Range(string name, float min, float max)
    {
        Value value = ScriptableObject.CreateInstance<Value>();
        value.name = name;
        value.valueMin = min;
        value.valueMax = max;
        return value;
    }

    private static void Valuable(string name, ValuableVolume.Type size, float extent, float min, float max)
    {
        string path = "Valuables/" + name;
        GameObject holder = Grabbable(path, Vector3.one * extent, 1f + extent * 4f);
        ValuableObject valuable = holder.AddComponent<ValuableObject>();
        valuable.volumeType = size;
        valuable.valuePreset = Range("Value - " + name, min, max);
        ValuableList.Add(Ref(path));
    }

    private static void Orb(string size, ValuableVolume.Type volume, float min, float max)
    {
        string path = "Valuables/Enemy Valuable - " + size;
        GameObject holder = Grabbable(path, Vector3.one * 0.3f, 1f);
        ValuableObject valuable = holder.AddComponent<ValuableObject>();
        valuable.volumeType = volume;
        valuable.valuePreset = Range("Value - Enemy Orb " + size, min, max);
        holder.AddComponent<EnemyValuable>();
    }

    private static void CosmeticBox(SemiFunc.Rarity rarity)
    {
        string path = "Valuables/Cosmetic World Object - " + rarity;
        GameObject holder = Grabbable(path, new Vector3(0.5f, 0.5f, 0.5f), 2f);
        holder.AddComponent<NotValuableObject>();
        CosmeticWorldObject box = holder.AddComponent<CosmeticWorldObject>();
        box.rarity = rarity;
        box.blinkSetups.Add(new CosmeticWorldObject.BlinkSetup { type = CosmeticWorldObject.BlinkType.Health });
        box.blinkSetups.Add(new CosmeticWorldObject.BlinkSetup { type = CosmeticWorldObject.BlinkType.Extract });
        GameObject display = Child(holder, "Health Display", new Vector3(0f, 0.25f, 0.26f));
        box.health = display.AddComponent<CosmeticWorldObjectHealth>();
        box.health.forwardTransform = display.transform;
        CosmeticSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup { rarity = rarity, prefab = Ref(path) });
    }

    /// <summary>An equipment item: its asset, its prefab with attributes, inventory and a switch; battery drain
    /// per second when it has a continuous battery, whole bars per use otherwise.</summary>
    private static GameObject Equipment(string name, SemiFunc.itemType type, SemiFunc.itemVolume volume, float min, float max, float battery)
    {
        string path = "Items/" + name;
        GameObject holder = Grabbable(path, new Vector3(0.25f, 0.2f, 0.4f), 1f);
        Item item = ItemAsset(name, type, volume, path, min, max);
        holder.AddComponent<ItemAttributes>().item = item;
        holder.AddComponent<ItemEquippable>();
        holder.AddComponent<ItemToggle>();
        ItemBattery charge = holder.AddComponent<ItemBattery>();
        charge.batteryDrainRate = battery;
        return holder;
    }

    /// <summary>A player upgrade item: switched on, it gives its player the upgrade its component names.</summary>
    private static GameObject Upgrade(string name)
    {
        string path = "Items/" + name;
        GameObject holder = Grabbable(path, new Vector3(0.3f, 0.3f, 0.3f), 1f);
        holder.AddComponent<ItemAttributes>().item = ItemAsset(name, SemiFunc.itemType.player_upgrade, SemiFunc.itemVolume.upgrade, path, 4000f, 6000f);
        holder.AddComponent<ItemToggle>();
        holder.AddComponent<ItemUpgrade>();
        return holder;
    }

    private static Item ItemAsset(string name, SemiFunc.itemType type, SemiFunc.itemVolume volume, string path, float min, float max)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = name.StartsWith("Item ") ? name.Substring(5) : name;
        item.itemType = type;
        item.itemVolume = volume;
        item.value = Range("Value - " + name, min, max);
        item.prefab = new PrefabRef();
        item.prefab.SetPrefab(Templates[path], path);
        ItemList.Add(item);
        return item;
    }

    private static void Cart()
    {
        const string name = "Item Cart Medium";
        string path = "Items/" + name;
        GameObject holder = Grabbable(path, new Vector3(1.2f, 0.2f, 1.6f), 10f);
        holder.AddComponent<ItemAttributes>().item = ItemAsset(name, SemiFunc.itemType.cart, SemiFunc.itemVolume.cart, path, 3000f, 5000f);
        PhysGrabCart cart = holder.AddComponent<PhysGrabCart>();
        GameObject handle = Child(holder, "Cart Grab Point", new Vector3(0f, 0.9f, -0.9f));
        handle.AddComponent<PhysGrabObjectGrabArea>();
        cart.cartGrabPoint = handle.transform;
        GameObject volume = Child(holder, "In Cart", new Vector3(0f, 0.5f, 0f));
        volume.transform.localScale = new Vector3(1.1f, 0.6f, 1.5f);
        volume.AddComponent<PhysGrabInCart>().cart = cart;
    }

    private static void Vehicle()
    {
        const string name = "Item Vehicle Kart";
        string path = "Items/" + name;
        GameObject holder = Grabbable(path, new Vector3(1.4f, 0.6f, 2.2f), 40f);
        holder.AddComponent<ItemAttributes>().item = ItemAsset(name, SemiFunc.itemType.cart, SemiFunc.itemVolume.large, path, 15000f, 20000f);
        ItemBattery battery = holder.AddComponent<ItemBattery>();
        battery.batteryDrainRate = 0f;
        ItemVehicle vehicle = holder.AddComponent<ItemVehicle>();
        vehicle.seats[0].seatTransform = Child(holder, "Seat", new Vector3(0f, 0.7f, 0.3f)).transform;
        vehicle.wheelFront = Child(holder, "Wheel Front", new Vector3(0f, 0.05f, 0.9f)).transform;
        vehicle.wheelBack = Child(holder, "Wheel Back", new Vector3(0f, 0.05f, -0.9f)).transform;
        GameObject cargo = Child(holder, "Cargo", new Vector3(0f, 1f, -0.6f));
        cargo.AddComponent<PhotonView>();
        vehicle.valuableBox = cargo.AddComponent<ItemValuableBox>();
        GameObject checker = Child(cargo, "Checker", Vector3.zero);
        PhysGrabObjectComponentInsideBoxChecker boxChecker = checker.AddComponent<PhysGrabObjectComponentInsideBoxChecker>();
        boxChecker.boxSize = new Vector3(1.2f, 0.8f, 1f);
        vehicle.valuableBox.boxChecker = boxChecker;
    }

    private static void EnemyPrefab()
    {
        const string path = "Enemies/Enemy - Hunter";
        GameObject root = NewTemplate(path);
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Hunter";
        GameObject enable = Child(root, "Enable", Vector3.zero);
        parent.EnableObject = enable;
        GameObject body = Child(enable, "Enemy", Vector3.zero);
        body.AddComponent<PhotonView>();
        body.AddComponent<EnemyNavMeshAgent>();
        body.AddComponent<EnemyStateStunned>();
        body.AddComponent<EnemyHealth>().health = 200;
        Enemy enemy = body.AddComponent<Enemy>();
        enemy.CenterTransform = Child(body, "Center", new Vector3(0f, 1f, 0f)).transform;
        GameObject grab = Child(body, "Rigidbody", Vector3.zero);
        grab.AddComponent<PhotonView>();
        grab.AddComponent<Rigidbody>().isKinematic = true;
        CapsuleCollider capsule = grab.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        capsule.radius = 0.4f;
        capsule.height = 2f;
        grab.AddComponent<EnemyRigidbody>();
        grab.AddComponent<PhysGrabObject>();
        GameObject hurt = Child(body, "Hurt Collider", new Vector3(0f, 1f, 0.5f));
        SphereCollider reach = hurt.AddComponent<SphereCollider>();
        reach.isTrigger = true;
        reach.radius = 0.8f;
        HurtCollider bite = hurt.AddComponent<HurtCollider>();
        bite.enemyHost = enemy;
        bite.physLogic = false;
        enemySetup = ScriptableObject.CreateInstance<EnemySetup>();
        enemySetup.name = "Enemy - Hunter";
        enemySetup.spawnObjects.Add(Ref(path));
    }

    private static void LevelObjects()
    {
        NewTemplate(RoundDirectorPath).AddComponent<RoundDirector>();
        NewTemplate(ValuableDirectorPath).AddComponent<ValuableDirector>().cosmeticWorldObjectSetups = CosmeticSetups;
        NewTemplate(EnemyDirectorPath).AddComponent<EnemyDirector>().enemiesDifficulty1.Add(enemySetup);
        ShopManager shop = NewTemplate(ShopManagerPath).AddComponent<ShopManager>();
        // Each category lists an item once for every copy the shop may stand.
        shop.potentialItems.AddRange(ItemList.Where(item => item.itemType != SemiFunc.itemType.melee && item.itemType != SemiFunc.itemType.player_upgrade)
            .SelectMany(item => Enumerable.Repeat(item, item.maxAmountInShop)));
        shop.potentialItemConsumables.AddRange(ItemList.Where(item => item.itemType == SemiFunc.itemType.melee)
            .SelectMany(item => Enumerable.Repeat(item, item.maxAmountInShop)));

        GameObject point = NewTemplate(ExtractionPointPath);
        ExtractionPoint extraction = point.AddComponent<ExtractionPoint>();
        RoomVolume zone = RoomVolume.StandInCreate(point.transform, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f), LayerMask.NameToLayer("RoomVolume"));
        zone.Extraction = true;
        extraction.roomVolume = zone.gameObject;
        extraction.ramp = Child(point, "Ramp", new Vector3(0f, 0f, 2.5f)).transform;
        extraction.safetySpawn = Child(point, "Safety Spawn", new Vector3(0f, 0.1f, 3.5f)).transform;
        extraction.button = Child(point, "Button", new Vector3(1.8f, 1f, 2.2f)).transform;
        GameObject hurt = Child(point, "Hurt Colliders", new Vector3(0f, 1.5f, 0f));
        BoxCollider tube = hurt.AddComponent<BoxCollider>();
        tube.isTrigger = true;
        tube.size = new Vector3(3.8f, 3f, 3.8f);
        HurtCollider crush = hurt.AddComponent<HurtCollider>();
        crush.physLogic = false;
        crush.playerDamage = 25;
        extraction.hurtColliders = hurt;

        GameObject station = NewTemplate(ChargingStationPath);
        station.AddComponent<ChargingStation>();
        GameObject area = Child(station, "Charge Area", new Vector3(0f, 0.6f, 0f));
        area.transform.localScale = new Vector3(1.5f, 1.2f, 1.5f);

        GameObject machine = NewTemplate(CosmeticShopMachinePath);
        GameObject prompt = Child(machine, "Info Text Trigger", new Vector3(0f, 1f, 0.8f));
        BoxCollider reach = prompt.AddComponent<BoxCollider>();
        reach.isTrigger = true;
        reach.size = new Vector3(1.5f, 2f, 1f);
        prompt.AddComponent<InfoTextTrigger>();
        machine.AddComponent<CosmeticShopMachine>();
    }
}
