// Stand-in for the game's MenuPageSaves: the saves page: a row for each save slot on disk; the selected slot can be loaded, a new run started (up to maxSaveFiles slots), or the page left; a loaded or new run starts alone in the truck, or online in the lobby of a room the local player hosts.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuPageSaves : MenuPage
{
    public int maxSaveFiles = 10;

    private readonly List<MenuElementSaveFile> saveFiles = new List<MenuElementSaveFile>();
    private bool currentSaveFileValid;
    private string currentSaveFileName = string.Empty;
    private List<string> currentSaveFileBackups = new List<string>();

    public IReadOnlyList<MenuElementSaveFile> SaveFiles => saveFiles;

    protected override void Awake()
    {
        base.Awake();
        headerText = "Saves";
        Button("Back", "Back", new Vector2(160f, 40f), OnGoBack);
        Button("New", "New Game", new Vector2(600f, 40f), OnNewGame);
        Button("Load", "Load Game", new Vector2(820f, 40f), OnLoadGame);
        SaveFilesList();
    }

    /// <summary>Lists the save slots on disk, newest first.</summary>
    private void SaveFilesList()
    {
        foreach (MenuElementSaveFile row in saveFiles) if (row) Destroy(row.gameObject);
        saveFiles.Clear();
        if (!StatsManager.instance) return;
        string folder = Path.Combine(Application.persistentDataPath, "saves");
        foreach (string slot in StatsManager.instance.SaveFileGetAll())
        {
            RectTransform rect = MenuManager.StandInRect(transform, slot, new Vector2(280f, 430f - 40f * saveFiles.Count), new Vector2(400f, 36f), new Vector2(0f, 1f));
            MenuElementSaveFile row = rect.gameObject.AddComponent<MenuElementSaveFile>();
            row.parentPage = this;
            row.saveFileName = slot;
            row.saveFileTeamName = StatsManager.instance.SaveFileGetTeamName(slot);
            row.saveFileLevel = StatsManager.instance.SaveFileGetRunLevel(slot, string.Empty);
            row.saveFileBackups = StatsManager.instance.SaveFileGetBackups(slot, folder);
            saveFiles.Add(row);
        }
    }

    internal void SaveFileSelected(MenuElementSaveFile saveFile)
    {
        currentSaveFileName = saveFile.saveFileName;
        currentSaveFileBackups = saveFile.saveFileBackups;
        currentSaveFileValid = !string.IsNullOrEmpty(saveFile.saveFileLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLoadGame()
    {
        if (!currentSaveFileValid || string.IsNullOrEmpty(currentSaveFileName)) return;
        SemiFunc.SaveFileLoad(currentSaveFileName, currentSaveFileBackups);
        GameStart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewGame()
    {
        if (maxSaveFiles > 0 && saveFiles.Count >= maxSaveFiles)
        {
            MenuManager.instance.PagePopUp("Saves", Color.red, "Delete a save to start a new game.", "OK", false);
            return;
        }
        SemiFunc.SaveFileCreate();
        GameStart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGoBack()
    {
        MenuManager.instance.PageReactivatePageUnderThisPage(this);
        PageStateSet(PageState.Closing);
    }

    /// <summary>Starts the run: alone in the truck, or, in the main menu's multiplayer state, by hosting a
    /// private room.</summary>
    private void GameStart()
    {
        bool online = MainMenuOpen.instance && MainMenuOpen.instance.MainMenuGetState() == MainMenuOpen.MainMenuGameModeState.MultiPlayer;
        MenuManager.instance.PageCloseAll();
        if (online)
        {
            GameManager.instance.SetLobbyType(GameManager.LobbyTypes.StartPrivate);
            GameManager.instance.SetConnectRandom(false);
            if (string.IsNullOrEmpty(DataDirector.instance.NetworkServerName)) DataDirector.instance.NetworkServerNameSet(StatsManager.instance.teamName);
            new GameObject("Network Connect").AddComponent<NetworkConnect>();
            return;
        }
        GameManager.instance.SetGameMode(0);
        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.None);
        RunManager.instance.ChangeLevel(false, false);
    }
}
