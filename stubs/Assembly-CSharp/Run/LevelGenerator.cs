// Stand-in for the game's LevelGenerator: builds the current level in the level scene (the truck with its spawn points and screen, the rooms with their room volumes and level points, a death pit in a level that has one, the map), spawns every player's avatar, has the items and enemies placed (PopulateLevel / PopulateShop), gathers each client's ready reports, announces the end of generation (GenerateDone) and spawns the players at the truck.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class LevelGenerator : MonoBehaviour
{
    /// <summary>The generator's scene view ID, the same on every client.</summary>
    internal const int ViewId = 1;

    /// <summary>The first scene view ID of the rooms (one each).</summary>
    internal const int ModuleViewIdStart = 2;

    /// <summary>The truck screen's scene view ID.</summary>
    internal const int TruckScreenViewId = 90;

    /// <summary>The length of a room along the level.</summary>
    internal const float ModuleSize = 16f;

    public static LevelGenerator Instance;

    public Level Level;
    public PhotonView PhotonView;
    public bool Generated;

    /// <summary>The truck, with its room volume, level point, spawn points and screen.</summary>
    public GameObject Truck;
    public List<Transform> PlayerSpawnPoints = new List<Transform>();
    public List<Module> Modules = new List<Module>();

    /// <summary>The players whose client has built the rooms, placed the enemies, and spawned its player.</summary>
    private readonly List<Player> ModulesReadyPlayerList = new List<Player>();
    private readonly List<Player> EnemyReadyPlayerList = new List<Player>();
    private readonly List<Player> SpawnedReadyPlayerList = new List<Player>();

    private readonly List<Player> waitingFor = new List<Player>();
    private bool prefabsLoaded;
    private bool built;

    /// <summary>Places the level's items, valuables, enemies and extraction points (a run level).</summary>
    partial void PopulateLevel();

    /// <summary>Places the shop's items and its extraction point (a shop level).</summary>
    partial void PopulateShop();

    /// <summary>Not part of the game: the generator object the level scene holds.</summary>
    internal static LevelGenerator StandInCreate()
    {
        var holder = new GameObject("Level Generator");
        PhotonView view = holder.AddComponent<PhotonView>();
        view.ViewID = ViewId;
        return holder.AddComponent<LevelGenerator>();
    }

    private void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
        Level = RunManager.instance ? RunManager.instance.levelCurrent : null;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) StartCoroutine(Generate());
    }

    /// <summary>The players the level waits for: everyone active in the room, or the local player alone.</summary>
    private static List<Player> RoomPlayers()
    {
        var players = new List<Player>();
        if (!PhotonNetwork.InRoom) players.Add(PhotonNetwork.LocalPlayer);
        else
            foreach (Player player in PhotonNetwork.PlayerList)
                if (!player.IsInactive) players.Add(player);
        return players;
    }

    /// <summary>True once every player the generation waits for (those in the room when it began, and
    /// still there) is in the list.</summary>
    private bool AllIn(List<Player> ready)
    {
        List<Player> present = RoomPlayers();
        foreach (Player player in waitingFor)
            if (present.Contains(player) && !ready.Contains(player)) return false;
        return true;
    }

    /// <summary>A player left: nothing waits for them any more.</summary>
    internal void PlayerLeft(Player player)
    {
        waitingFor.Remove(player);
        ModulesReadyPlayerList.Remove(player);
        EnemyReadyPlayerList.Remove(player);
        SpawnedReadyPlayerList.Remove(player);
    }

    /// <summary>The master's generation, step by step.</summary>
    private IEnumerator Generate()
    {
        waitingFor.AddRange(RoomPlayers());
        yield return PrefabsPrepare();
        Build();
        PhotonView.RPC(nameof(ModulesReadyRPC), RpcTarget.MasterClient);
        yield return new WaitUntil(() => AllIn(ModulesReadyPlayerList));
        if (!SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu()) SpawnAvatars();
        if (SemiFunc.RunIsShop()) PopulateShop();
        else if (SemiFunc.RunIsLevel()) PopulateLevel();
        PhotonView.RPC(nameof(EnemyReadyRPC), RpcTarget.MasterClient);
        yield return new WaitUntil(() => AllIn(EnemyReadyPlayerList));
        PhotonView.RPC(nameof(GenerateDone), RpcTarget.AllBuffered);
        PlayerSpawn();
    }

    /// <summary>Has every client load the level's network prefabs, and loads them here.</summary>
    private IEnumerator PrefabsPrepare()
    {
        if (GameManager.Multiplayer()) PhotonView.RPC(nameof(PrefabsLoadRPC), RpcTarget.Others);
        prefabsLoaded = true;
        yield return null;
    }

    /// <summary>A client loads the prefabs, builds the rooms and reports both to the master.</summary>
    [PunRPC]
    private void PrefabsLoadRPC(PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        prefabsLoaded = true;
        Build();
        PhotonView.RPC(nameof(ModulesReadyRPC), RpcTarget.MasterClient);
        PhotonView.RPC(nameof(EnemyReadyRPC), RpcTarget.MasterClient);
        if (!SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu())
            PlayerAvatar.StandInSpawn(PhotonNetwork.LocalPlayer, SpawnPoint(0).position, SpawnPoint(0).rotation);
    }

    [PunRPC]
    private void ModulesReadyRPC(PhotonMessageInfo _info) => AddReady(ModulesReadyPlayerList, _info.Sender);

    [PunRPC]
    private void EnemyReadyRPC(PhotonMessageInfo _info) => AddReady(EnemyReadyPlayerList, _info.Sender);

    [PunRPC]
    private void PlayerSpawnedRPC(PhotonMessageInfo _info) => AddReady(SpawnedReadyPlayerList, _info.Sender);

    private static void AddReady(List<Player> list, Player player)
    {
        if (player != null && !list.Contains(player)) list.Add(player);
    }

    /// <summary>The level is complete on this client: gameplay can begin.</summary>
    [PunRPC]
    private void GenerateDone(PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        Generated = true;
    }

    /// <summary>Spawns every avatar of the player list not yet spawned at the truck: one spawn point each,
    /// beside the truck once the points run out. Each client then reports its own player spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        if (!Truck || GameDirector.instance.PlayerList.Count == 0) return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (!player || player.spawned) continue;
            int slot = GameDirector.instance.PlayerList.IndexOf(player);
            if (slot < PlayerSpawnPoints.Count)
                player.Spawn(PlayerSpawnPoints[slot].position, PlayerSpawnPoints[slot].rotation, false);
            else
                player.Spawn(Truck.transform.position + new Vector3(3f, 0f, slot - PlayerSpawnPoints.Count), Truck.transform.rotation, false);
            if (player.isLocal) PhotonView.RPC(nameof(PlayerSpawnedRPC), RpcTarget.MasterClient);
        }
    }

    /// <summary>Creates an avatar for every player in the room at the truck's spawn points.</summary>
    private void SpawnAvatars()
    {
        List<Player> players = RoomPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            Transform point = SpawnPoint(i);
            PlayerAvatar.StandInSpawn(players[i], point.position, point.rotation);
        }
    }

    /// <summary>The truck's spawn point for the n-th player (the points repeat when there are more
    /// players).</summary>
    internal Transform SpawnPoint(int index) => PlayerSpawnPoints[index % PlayerSpawnPoints.Count];

    /// <summary>Builds the truck and the rooms, on every client alike; on the master the rooms' connections
    /// are then sent to everyone.</summary>
    private void Build()
    {
        if (built) return;
        built = true;
        int roomLayer = LayerMask.NameToLayer("RoomVolume");
        Truck = new GameObject("Truck");
        RoomVolume truckVolume = RoomVolume.StandInCreate(Truck.transform, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 8f), roomLayer);
        truckVolume.Truck = true;
        Floor(Truck.transform, new Vector3(6f, 0.5f, 10f));
        LevelPoint.StandInCreate(Truck.transform, new Vector3(0f, 0f, 3f), truckVolume).Truck = true;
        for (int i = 0; i < 6; i++)
        {
            var point = new GameObject("Spawn Point " + (i + 1));
            point.transform.SetParent(Truck.transform, false);
            point.transform.localPosition = new Vector3(i % 2 == 0 ? -1f : 1f, 0f, -2.5f + i / 2 * 2f);
            point.AddComponent<SpawnPoint>();
            PlayerSpawnPoints.Add(point.transform);
        }
        var safety = new GameObject("Truck Safety Spawn Point");
        safety.transform.SetParent(Truck.transform, false);
        safety.transform.localPosition = new Vector3(0f, 0f, 1f);
        safety.AddComponent<TruckSafetySpawnPoint>();
        TruckScreenText.StandInCreate(Truck.transform, new Vector3(0f, 1.5f, 3.8f), TruckScreenViewId);

        if (SemiFunc.RunIsLevel()) new GameObject("Map").AddComponent<Map>();
        int modules = Level ? Level.ModuleAmount : 0;
        for (int i = 0; i < modules; i++)
        {
            var room = new GameObject("Module " + (i + 1));
            room.transform.position = new Vector3(0f, 0f, 4f + ModuleSize * (i + 0.5f));
            PhotonView view = room.AddComponent<PhotonView>();
            view.ViewID = ModuleViewIdStart + i;
            Module module = room.AddComponent<Module>();
            module.type = i == modules - 1 ? Module.Type.DeadEnd : Module.Type.Normal;
            RoomVolume volume = RoomVolume.StandInCreate(room.transform, new Vector3(0f, 2f, 0f), new Vector3(ModuleSize - 0.5f, 4f, ModuleSize - 0.5f), roomLayer);
            Floor(room.transform, new Vector3(ModuleSize, 0.5f, ModuleSize));
            LevelPoint.StandInCreate(room.transform, Vector3.zero, volume);
            LevelPoint.StandInCreate(room.transform, new Vector3(ModuleSize / 4f, 0f, ModuleSize / 4f), volume);
            Modules.Add(module);
        }
        if (Level && Level.StandInPit) Pit(modules);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        for (int i = 0; i < Modules.Count; i++)
            Modules[i].ModuleConnectionSet(i + 1 < Modules.Count, true, false, false, i == 0);
    }

    /// <summary>A death pit along the gap past the rooms' right edge, 32 wide, its top 4 below the floor.</summary>
    private static void Pit(int rooms)
    {
        var pit = new GameObject("Pit");
        pit.transform.position = new Vector3(ModuleSize / 2f + 16f, -7f, 4f + ModuleSize * rooms / 2f);
        BoxCollider zone = pit.AddComponent<BoxCollider>();
        zone.isTrigger = true;
        zone.size = new Vector3(32f, 6f, ModuleSize * rooms);
        pit.AddComponent<HurtCollider>().deathPit = true;
        pit.AddComponent<DeathPitForce>();
    }

    private static void Floor(Transform parent, Vector3 size)
    {
        var floor = new GameObject("Floor");
        floor.transform.SetParent(parent, false);
        floor.transform.localPosition = new Vector3(0f, -size.y / 2f, 0f);
        floor.AddComponent<BoxCollider>().size = size;
    }
}
