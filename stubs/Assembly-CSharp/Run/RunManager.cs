// Stand-in for the game's RunManager: the run's level catalogue (menus, truck, shops, arena, run levels), the current and previous level, the completed level count, and the change of level: the master picks the next level, opens the room to joiners in the lobby menu only, tells the other clients, plays the outro and reloads the level scene, in which LevelGenerator builds the new level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType
    {
        /// <summary>The run's own next level: the shop after a completed level, the truck after the shop,
        /// a run level after the truck, the same level again when it was neither completed nor failed.</summary>
        Normal,
        /// <summary>A run level.</summary>
        RunLevel,
        Shop,
        LobbyMenu,
        MainMenu,
    }

    /// <summary>The scene every level is built in.</summary>
    internal const string LevelScene = "Level";

    /// <summary>The empty scene loaded between two levels.</summary>
    internal const string ReloadScene = "Reload";

    public static RunManager instance;

    public Level levelMainMenu;
    public Level levelLobbyMenu;
    /// <summary>The truck, where a run starts and players gather between levels.</summary>
    public Level levelLobby;
    public Level levelArena;
    public List<Level> levelShop = new List<Level>();
    /// <summary>The run levels.</summary>
    public List<Level> levels = new List<Level>();

    public Level levelCurrent;
    private Level levelPrevious;
    public int levelsCompleted;

    /// <summary>When set, the next run level (or a restart) is this one.</summary>
    private Level debugLevel;

    /// <summary>True from a change of level until the new level scene has loaded.</summary>
    private bool restarting;
    /// <summary>True once the outro is over and the reload has been issued.</summary>
    private bool restartingDone;
    /// <summary>True on a client that was told the next level and waits for the master's scene.</summary>
    private bool waitToChangeScene;
    private bool reloadPending;

    private RunManagerPUN runManagerPUN;

    /// <summary>True while the run hands over from one scene to the next.</summary>
    private bool SceneHandoffActive => restarting || waitToChangeScene || reloadPending;

    private void Awake()
    {
        if (!StandInSingleton.Claim(ref instance, this)) return;
        runManagerPUN = GetComponent<RunManagerPUN>();
        levelMainMenu = Level.StandInCreate("Level - Main Menu", "Main Menu", 0, false);
        levelLobbyMenu = Level.StandInCreate("Level - Lobby Menu", "Lobby", 0, false);
        levelLobby = Level.StandInCreate("Level - Lobby", "Truck", 0, false);
        levelArena = Level.StandInCreate("Level - Arena", "Arena", 1, false);
        levelShop.Add(Level.StandInCreate("Level - Shop", "Shop", 1, false));
        levelShop.Add(Level.StandInCreate("Level - Shop Outlet", "Outlet", 1, false));
        levels.Add(Level.StandInCreate("Level - Warehouse", "Warehouse", 3, true));
        levels.Add(Level.StandInCreate("Level - Museum", "Museum", 4, true));
        levels.Add(Level.StandInCreate("Level - Harbor", "Harbor", 3, true, pit: true));
        levelCurrent = levelMainMenu;
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    private void OnDestroy() => SceneManager.activeSceneChanged -= OnActiveSceneChanged;

    /// <summary>Every level the run knows, for lookups by name.</summary>
    internal IEnumerable<Level> AllLevels()
    {
        yield return levelMainMenu;
        yield return levelLobbyMenu;
        yield return levelLobby;
        yield return levelArena;
        foreach (Level level in levelShop) yield return level;
        foreach (Level level in levels) yield return level;
    }

    internal Level FindLevel(string name)
    {
        foreach (Level level in AllLevels())
            if (level && level.name == name) return level;
        return null;
    }

    /// <summary>Starts the run's levels from the current one: loads the level scene.</summary>
    internal void LoadCurrentLevel()
    {
        restarting = true;
        restartingDone = true;
        PhotonNetwork.LoadLevel(LevelScene);
    }

    /// <summary>Moves the run to another level. On the master (or alone) it picks the level, tells the
    /// other clients and starts the outro; the scene reloads once every player's outro is done. A failed
    /// run level ends the run: its save is dropped, the progress reset and the team goes to the arena.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (restarting || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool gameOver = _levelFailed && SemiFunc.RunIsLevel();
        if (_completedLevel && SemiFunc.RunIsLevel()) SetLevelsCompleted(levelsCompleted + 1);
        Level next = gameOver ? levelArena : NextLevel(_completedLevel, _changeLevelType);
        levelPrevious = levelCurrent;
        levelCurrent = next;
        if (gameOver)
        {
            if (DataDirector.instance) DataDirector.instance.SaveDeleteCheck(false);
            ResetProgress();
        }
        RoomAccessSet(levelCurrent == levelLobbyMenu);
        if (GameManager.Multiplayer() && runManagerPUN && runManagerPUN.photonView.ViewID != 0)
            runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.Others, levelCurrent.name, levelsCompleted, gameOver);
        if ((SemiFunc.RunIsShop() || SemiFunc.RunIsLobby()) && StatsManager.instance) StatsManager.instance.SaveFileSave();
        BeginRestart();
    }

    /// <summary>Players join a hosted room in the lobby menu only: the room and its Steam lobby close when the
    /// run leaves the lobby menu and open again when it returns.</summary>
    private static void RoomAccessSet(bool open)
    {
        if (!GameManager.Multiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.CurrentRoom.IsOpen = open;
        if (SteamLobbyManager.instance) SteamLobbyManager.instance.SetJoinable(open);
    }

    private Level NextLevel(bool completed, ChangeLevelType type)
    {
        switch (type)
        {
            case ChangeLevelType.RunLevel:
                return debugLevel ? debugLevel : NextRunLevel();
            case ChangeLevelType.Shop:
                return levelShop[0];
            case ChangeLevelType.LobbyMenu:
                return levelLobbyMenu;
            case ChangeLevelType.MainMenu:
                return levelMainMenu;
        }
        if (debugLevel) return debugLevel;
        if (completed) return levelShop[0];
        if (SemiFunc.RunIsShop() || SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsArena()) return levelLobby;
        if (levelCurrent == levelMainMenu && !GameManager.Multiplayer()) return levelLobby;
        if (SemiFunc.RunIsLobby()) return NextRunLevel();
        if (SemiFunc.RunIsLevel()) return levelCurrent;
        return levelLobbyMenu;
    }

    /// <summary>The run levels take turns: the level after n completed ones is levels[n mod count].</summary>
    private Level NextRunLevel() => levels[levelsCompleted % levels.Count];

    private void BeginRestart()
    {
        restarting = true;
        restartingDone = false;
        if (GameDirector.instance) GameDirector.instance.OutroStart();
    }

    /// <summary>A client learns the master's next level: it waits for the master's scene, playing the outro
    /// first when it is in a level.</summary>
    internal void UpdateLevel(string levelName, int completed, bool gameOver)
    {
        Level level = FindLevel(levelName);
        if (!level) return;
        if (gameOver) ResetProgress();
        SetLevelsCompleted(completed);
        levelPrevious = levelCurrent;
        levelCurrent = level;
        waitToChangeScene = true;
        if (SceneManager.GetActiveScene().name == LevelScene) BeginRestart();
    }

    private void Update()
    {
        if (reloadPending)
        {
            reloadPending = false;
            if (SemiFunc.IsMasterClientOrSingleplayer()) PhotonNetwork.LoadLevel(LevelScene);
        }
        if (restarting && !restartingDone) RestartScene();
    }

    /// <summary>Waits until every player's outro is done, then (on the master, or alone) reloads: the
    /// reload scene, and from it the level scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RestartScene()
    {
        if (GameDirector.instance)
        {
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                if (player && !player.outroDone) return;
        }
        restartingDone = true;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PhotonNetwork.LoadLevel(ReloadScene);
    }

    private void OnActiveSceneChanged(Scene previous, Scene next)
    {
        if (next.name == ReloadScene)
        {
            reloadPending = true;
            return;
        }
        if (next.name != LevelScene) return;
        restarting = false;
        restartingDone = false;
        waitToChangeScene = false;
        if (GameDirector.instance) GameDirector.instance.LevelLoad();
        if (LoadingUI.instance) LoadingUI.instance.LevelLoad();
        if (NetworkManager.instance) NetworkManager.instance.LevelLoad();
        LevelGenerator.StandInCreate();
        if (MenuManager.instance) MenuManager.instance.LevelLoaded();
    }

    /// <summary>Ends the run's progress: no level completed and the run's stats back to a new run's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
        SetLevelsCompleted(0);
        if (StatsManager.instance) StatsManager.instance.ResetAllStats();
    }

    internal void SetLevelsCompleted(int completed)
    {
        levelsCompleted = completed;
        if (StatsManager.instance) StatsManager.instance.runStats["level"] = completed;
    }

    /// <summary>Not part of the game: true while the run moves to another level.</summary>
    internal bool StandInChanging => SceneHandoffActive;

    /// <summary>Not part of the game: the stand-in's entry that makes one level the next run level.</summary>
    internal void StandInSetDebugLevel(Level level) => debugLevel = level;
}
