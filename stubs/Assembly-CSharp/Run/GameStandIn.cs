// Not part of the game: the game stand-in's own entry, for the example and the tests: it starts the game (Boot), hosts a room or joins one as a guest, lets remote players join and leave, moves the run between levels, answers for the remote players' clients, describes the game's state, and resets everything.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public static partial class GameStandIn
{
    /// <summary>The local account's Steam ID and name.</summary>
    public const ulong LocalSteamId = 76561190000000001UL;
    public const string LocalName = "Host";

    /// <summary>Frames a wait for the game gives up after.</summary>
    public const int WaitFrames = 3000;

    private static ulong nextRemoteSteamId = LocalSteamId + 1;
    private static int outboxSeen;
    private static bool hooked;
    private static Lobby lobby;

    /// <summary>Remote players whose client (played by the stand-in) answers the host: loads the level,
    /// instantiates its avatar and reports ready (the remote host's client, on a guest, as RemoteHostLoads
    /// says). A player added with responsive false never answers.</summary>
    private static readonly Dictionary<int, bool> RemoteClients = new Dictionary<int, bool>();

    /// <summary>The Steam ID each remote player's name was given, so a player who comes back keeps their account.</summary>
    private static readonly Dictionary<string, ulong> RemoteAccounts = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts the game as its executable does: signs the local account in to Steam and Photon, creates the
    /// persistent managers (game, data, run, director, stats, network, menus, loading screen, assets,
    /// audio, languages, input, profile) and loads the main menu. Returns once the main menu is up.
    /// </summary>
    public static void Boot()
    {
        if (!hooked)
        {
            hooked = true;
            StandInPlayer.FrameStarted += AnswerRemoteClients;
        }
        if (!SteamClient.IsValid) SteamStandIn.SignIn(LocalSteamId, LocalName);
        if (!PhotonNetwork.IsConnected) PhotonStandIn.Connect(SteamClient.Name, SteamClient.SteamId.Value.ToString(CultureInfo.InvariantCulture), "eu");
        if (RunManager.instance) return;
        Persistent("Game Manager", typeof(GameManager), typeof(DataDirector), typeof(SteamLobbyManager), typeof(InputManager), typeof(MetaManager));
        GameObject run = Persistent("Run Manager", typeof(PhotonView));
        run.GetComponent<PhotonView>().ViewID = 991;
        run.AddComponent<RunManagerPUN>();
        run.AddComponent<RunManager>();
        Persistent("Game Director", typeof(GameDirector));
        Persistent("Stats Manager", typeof(StatsManager));
        GameObject pun = Persistent("Pun Manager", typeof(PhotonView));
        pun.GetComponent<PhotonView>().ViewID = 992;
        pun.AddComponent<PunManager>();
        Persistent("Network Manager", typeof(NetworkManager));
        Persistent("Menu Manager", typeof(MenuManager), typeof(MenuCursor), typeof(CursorManager));
        Persistent("Loading UI", typeof(LoadingUI));
        Persistent("Asset Manager", typeof(AssetManager));
        Persistent("Audio Manager", typeof(AudioManager));
        Persistent("Localization Manager", typeof(LocalizationManager));
        RunManager.instance.LoadCurrentLevel();
        WaitForLevel();
    }

    private static GameObject Persistent(string name, params Type[] components)
    {
        var holder = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        foreach (Type type in components) holder.AddComponent(type);
        return holder;
    }

    /// <summary>
    /// Hosts a room from the main menu: a Steam lobby named after the room and a Photon room of that name,
    /// with a new save; a public room is listed under its name (as the server list creates it), a private
    /// one is a friends lobby. Returns the room once the lobby menu is up.
    /// </summary>
    public static Room HostRoom(string name, bool publicRoom = false)
    {
        Boot();
        if (PhotonNetwork.InRoom) throw new InvalidOperationException("The local player is already in a room.");
        lobby = SteamStandIn.CreateLobby(GameManager.instance.maxPlayers);
        if (publicRoom) lobby.SetPublic();
        SteamLobbyManager.instance.OnLobbyEntered(lobby);
        if (MainMenuOpen.instance) MainMenuOpen.instance.MainMenuSetState((int)MainMenuOpen.MainMenuGameModeState.MultiPlayer);
        GameManager.instance.SetLobbyType(publicRoom ? GameManager.LobbyTypes.Public : GameManager.LobbyTypes.StartPrivate);
        GameManager.instance.SetConnectRandom(publicRoom);
        DataDirector.instance.NetworkServerNameSet(name);
        SemiFunc.SaveFileCreate();
        if (MenuManager.instance) MenuManager.instance.PageCloseAll();
        new GameObject("Network Connect").AddComponent<NetworkConnect>();
        Wait(() => PhotonNetwork.InRoom);
        WaitForLevel();
        return PhotonNetwork.CurrentRoom;
    }

    /// <summary>
    /// Joins, from the main menu, a room that a remote player (hostName, its master client) hosts and waits
    /// in its lobby menu: the host's client tells the newcomer its level, loads the scenes, which the guest's
    /// client follows, and has the lobby generated (RemoteHostLoads). Returns the room once the lobby menu is up.
    /// </summary>
    public static Room JoinRoom(string name, string hostName = "Room Host")
    {
        Boot();
        if (PhotonNetwork.InRoom) throw new InvalidOperationException("The local player is already in a room.");
        new GameObject("Network Connect").AddComponent<NetworkConnect>();
        Room room = PhotonStandIn.JoinRoom(name, GameManager.instance.maxPlayers, hostName, RemoteAccount(hostName).ToString(CultureInfo.InvariantCulture));
        RemoteClients[room.MasterClientId] = true;
        RemoteHostLoads(RunManager.instance.levelLobbyMenu);
        Wait(() => MenuPageLobby.instance);
        return room;
    }

    private static bool Guest => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

    /// <summary>
    /// The remote host's client moves the run to a level, as a guest's client sees it: it names the level, ends
    /// the level being played (its player's outro is answered with the other remote players'), loads the
    /// scenes, has this client load the level's prefabs, reports the level generated and spawns the local
    /// player. What the host places in a run level or the shop (items, enemies) is not played.
    /// </summary>
    private static bool RemoteHostLoads(Level level)
    {
        Room room = PhotonNetwork.CurrentRoom;
        Player master = room.GetPlayer(room.MasterClientId);
        PhotonStandIn.ReceiveRpc(master, RunManager.instance.GetComponent<PhotonView>().ViewID,
            "UpdateLevelRPC", level.name, RunManager.instance.levelsCompleted, false);
        Wait(() => GameDirector.instance.PlayerList.All(avatar => !avatar || avatar.outroDone));
        foreach (string scene in new[] { RunManager.ReloadScene, RunManager.LevelScene })
        {
            StandInPlayer.Frame();
            // PUN's room property naming the master's scene.
            room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["curScn"] = scene });
        }
        StandInPlayer.Frame();
        PhotonStandIn.ReceiveRpc(master, LevelGenerator.ViewId, "PrefabsLoadRPC");
        PhotonStandIn.ReceiveRpc(master, LevelGenerator.ViewId, "GenerateDone");
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (local) PhotonStandIn.ReceiveRpc(master, local.photonView.ViewID, "SpawnRPC", local.transform.position, local.transform.rotation, false);
        return WaitForLevel();
    }

    /// <summary>
    /// A remote player joins the room, as a real client could: not while the room is closed or full (null
    /// then); a player who was here before comes back with the same account. Their client then plays along: it loads the current level, instantiates the player's avatar
    /// and reports ready, unless responsive is false, in which case it never answers.
    /// </summary>
    public static Player AddRemotePlayer(string name, bool responsive = true)
    {
        Room room = PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("Host a room first.");
        if (!room.IsOpen || room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers) return null;
        ulong steamId = RemoteAccount(name);
        if (lobby.Id.IsValid) SteamStandIn.AddLobbyMember(lobby, steamId, name);
        Player player = PhotonStandIn.AddRemotePlayer(name, steamId.ToString(CultureInfo.InvariantCulture));
        RemoteClients[player.ActorNumber] = responsive;
        return player;
    }

    private static ulong RemoteAccount(string name) => FindPlayer(name) == null && RemoteAccounts.TryGetValue(name, out ulong known)
        ? known : RemoteAccounts[name] = nextRemoteSteamId++;

    /// <summary>A remote player (by name) leaves the room; false when no such player is in it.</summary>
    public static bool RemoveRemotePlayer(string name)
    {
        Player player = FindPlayer(name);
        if (player == null || player.IsLocal) return false;
        RemoteClients.Remove(player.ActorNumber);
        if (lobby.Id.IsValid && ulong.TryParse(player.UserId, out ulong steamId)) SteamStandIn.RemoveLobbyMember(lobby, steamId);
        PhotonStandIn.RemoveRemotePlayer(player);
        return true;
    }

    public static Player FindPlayer(string name) => PhotonNetwork.PlayerList.FirstOrDefault(player =>
        !player.IsInactive && string.Equals(player.NickName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Moves the run to a level of its catalogue by asset or display name ("Museum", "Level - Shop",
    /// "Truck", "Arena", ...), or to the next run level when name is empty; false when no level has that
    /// name. On a guest the remote host moves it (RemoteHostLoads). Returns once the level is played.</summary>
    public static bool GoToLevel(string name = null)
    {
        RunManager run = RunManager.instance;
        if (string.IsNullOrEmpty(name))
        {
            run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            return WaitForLevel();
        }
        Level level = run.AllLevels().FirstOrDefault(candidate =>
            string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.NarrativeName, name, StringComparison.OrdinalIgnoreCase));
        if (!level) return false;
        if (Guest) return RemoteHostLoads(level);
        run.StandInSetDebugLevel(level);
        try
        {
            run.ChangeLevel(false, false);
        }
        finally
        {
            run.StandInSetDebugLevel(null);
        }
        return WaitForLevel();
    }

    public static bool GoToShop()
    {
        if (Guest) return RemoteHostLoads(RunManager.instance.levelShop[0]);
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        return WaitForLevel();
    }

    /// <summary>Back to the lobby menu, where the room waits between runs.</summary>
    public static bool GoToLobby()
    {
        if (Guest) return RemoteHostLoads(RunManager.instance.levelLobbyMenu);
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        return WaitForLevel();
    }

    /// <summary>Runs frames until the level being loaded is generated and played (or the wait gives up);
    /// true when it is.</summary>
    public static bool WaitForLevel() => Wait(() =>
        RunManager.instance && !RunManager.instance.StandInChanging && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main);

    /// <summary>Runs frames until the condition holds, at most WaitFrames; true when it held.</summary>
    public static bool Wait(Func<bool> condition)
    {
        for (int frame = 0; frame < WaitFrames; frame++)
        {
            if (condition()) return true;
            StandInPlayer.Frame();
        }
        return condition();
    }

    /// <summary>Destroys the game and clears Steam, Photon and the engine: a fresh start for the next test.</summary>
    public static void Reset()
    {
        StandInPlayer.Reset();
        SteamStandIn.Reset();
        RemoteClients.Clear();
        RemoteAccounts.Clear();
        outboxSeen = 0;
        lobby = default;
        nextRemoteSteamId = LocalSteamId + 1;
        SemiFunc.StandInRandom = new System.Random(1234);
    }

    /// <summary>
    /// Plays the remote players' clients, once a frame: each answers what the host sent it as a client
    /// would (the level's prefab load with its rooms and enemies ready, the level's start with its player's
    /// intro done, its own spawn with a spawned report), its player's outro is done when the level ends, and a player who joined during a level
    /// instantiates their avatar there.
    /// </summary>
    private static void AnswerRemoteClients()
    {
        if (!PhotonNetwork.InRoom) return;
        var replies = new List<Action>();
        IReadOnlyList<PhotonStandIn.Message> outbox = PhotonStandIn.Outbox;
        if (outbox.Count < outboxSeen) outboxSeen = 0;
        for (; outboxSeen < outbox.Count; outboxSeen++)
        {
            PhotonStandIn.Message message = outbox[outboxSeen];
            foreach (int actor in message.TargetActors)
            {
                Player player = PhotonNetwork.CurrentRoom.GetPlayer(actor);
                if (player == null || !RemoteClients.TryGetValue(actor, out bool responsive) || !responsive) continue;
                int view = message.ViewID;
                if (message.Rpc == "PrefabsLoadRPC")
                {
                    replies.Add(() => PhotonStandIn.ReceiveRpc(player, view, "ModulesReadyRPC"));
                    replies.Add(() => PhotonStandIn.ReceiveRpc(player, view, "EnemyReadyRPC"));
                }
                else if (message.Rpc == "GenerateDone" && AvatarOf(actor) is PlayerAvatar own)
                    replies.Add(() => PhotonStandIn.ReceiveRpc(player, own.photonView.ViewID, "LoadingLevelAnimationCompletedRPC"));
                else if (message.Rpc == "SpawnRPC" && PhotonView.Find(view) is PhotonView avatar && avatar && avatar.OwnerActorNr == actor)
                    replies.Add(() => PhotonStandIn.ReceiveRpc(player, LevelGenerator.ViewId, "PlayerSpawnedRPC"));
            }
        }
        LevelGenerator level = LevelGenerator.Instance;
        bool outro = GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Outro;
        bool playing = level && level.Generated && !outro && RunManager.instance && !RunManager.instance.StandInChanging
            && (!SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu());
        foreach (var client in RemoteClients)
        {
            Player player = PhotonNetwork.CurrentRoom.GetPlayer(client.Key);
            if (!client.Value || player == null || player.IsInactive) continue;
            PlayerAvatar avatar = AvatarOf(client.Key);
            if (outro && avatar && !avatar.outroDone)
                replies.Add(() => PhotonStandIn.ReceiveRpc(player, avatar.photonView.ViewID, "OutroDoneRPC"));
            else if (playing && !avatar)
            {
                Transform point = level.SpawnPoint(GameDirector.instance.PlayerList.Count);
                replies.Add(() => PlayerAvatar.StandInSpawn(player, point.position, point.rotation));
            }
        }
        foreach (Action reply in replies) reply();
    }

    private static PlayerAvatar AvatarOf(int actor) => GameDirector.instance
        ? GameDirector.instance.PlayerList.FirstOrDefault(avatar => avatar && avatar.photonView && avatar.photonView.OwnerActorNr == actor)
        : null;

    /// <summary>The game's state as text: the level, the room, the run's money, each player with health and life, and
    /// the level's contents.</summary>
    public static string Describe()
    {
        var text = new StringBuilder();
        RunManager run = RunManager.instance;
        Level level = run ? run.levelCurrent : null;
        text.Append("level: ").Append(level ? (string.IsNullOrEmpty(level.NarrativeName) ? level.name : level.NarrativeName) : "none");
        if (run) text.Append(" (").Append(run.levelsCompleted).Append(" completed)");
        if (GameDirector.instance) text.Append(", ").Append(GameDirector.instance.currentState);
        text.AppendLine();
        if (PhotonNetwork.InRoom)
            text.Append("room: ").Append(PhotonNetwork.CurrentRoom.Name).Append(", ").Append(PhotonNetwork.CurrentRoom.PlayerCount)
                .Append('/').Append(PhotonNetwork.CurrentRoom.MaxPlayers).Append(PhotonNetwork.CurrentRoom.IsOpen ? ", open" : ", closed").AppendLine();
        text.Append("funds: $").Append(SemiFunc.DollarGetString(SemiFunc.StatGetRunCurrency())).AppendLine("K");
        text.AppendLine("players:");
        if (GameDirector.instance)
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (!avatar) continue;
                PlayerHealth health = avatar.playerHealth;
                text.Append("  ").Append(avatar.playerName);
                if (health) text.Append(": health ").Append(health.health).Append('/').Append(health.maxHealth);
                text.Append(avatar.deadSet ? ", dead" : ", alive").AppendLine();
            }
        DescribeContents(text);
        return text.ToString();
    }
}
