// Stand-in for the game's SemiFunc helpers about the run, levels, saves, menus and the network: which kind of level is current, who has authority, the run's money, save slots, level points and room volumes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static partial class SemiFunc
{
    /// <summary>The prefix of every save slot's name; the rest is the time the slot was made.</summary>
    internal const string SaveFilePrefix = "REPO_SAVE_";

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    /// <summary>True alone, or on the master client of the room.</summary>
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>True when an RPC may be obeyed: alone, or sent by the master client.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !GameManager.Multiplayer() || info.Sender != null && info.Sender == PhotonNetwork.MasterClient;

    private static Level CurrentLevel => RunManager.instance ? RunManager.instance.levelCurrent : null;

    /// <summary>True for a run level (not a menu, the truck, a shop or the arena).</summary>
    public static bool RunIsLevel() => RunIsLevel(CurrentLevel);

    public static bool RunIsLevel(Level level) => level && RunManager.instance && RunManager.instance.levels.Contains(level);

    public static bool RunIsShop() => IsLevelShop(CurrentLevel);

    public static bool IsLevelShop(Level level) => level && RunManager.instance && RunManager.instance.levelShop.Contains(level);

    /// <summary>True in the truck between levels.</summary>
    public static bool RunIsLobby() => CurrentLevel && CurrentLevel == RunManager.instance.levelLobby;

    public static bool RunIsLobbyMenu() => CurrentLevel && CurrentLevel == RunManager.instance.levelLobbyMenu;

    public static bool RunIsArena() => IsLevelArena(CurrentLevel);

    public static bool IsLevelArena(Level level) => level && RunManager.instance && level == RunManager.instance.levelArena;

    /// <summary>True in the main menu and the lobby menu.</summary>
    public static bool MenuLevel() =>
        CurrentLevel && (CurrentLevel == RunManager.instance.levelMainMenu || CurrentLevel == RunManager.instance.levelLobbyMenu);

    public static int StatGetRunCurrency() => StatsManager.instance ? StatsManager.instance.GetRunStatCurrency() : 0;

    /// <summary>Sets the run's money (on every client when online) and returns the amount now held.</summary>
    public static int StatSetRunCurrency(int value)
    {
        if (!StatsManager.instance) return 0;
        if (GameManager.Multiplayer() && PunManager.instance) PunManager.instance.SetRunStatSet("currency", value);
        else StatsManager.instance.runStats["currency"] = value;
        return StatsManager.instance.GetRunStatCurrency();
    }

    /// <summary>Makes a new save slot for a new run, named after the current time (a second later while that
    /// name is taken), and makes it current.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveFileCreate()
    {
        if (!StatsManager.instance) return;
        List<string> taken = StatsManager.instance.SaveFileGetAll();
        DateTime time = DateTime.Now;
        string name;
        while (taken.Contains(name = SaveFilePrefix + time.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture)) || name == StatsManager.instance.SaveFileCurrent)
            time = time.AddSeconds(1);
        StatsManager.instance.SaveFileCreate(name, true);
    }

    /// <summary>Loads a save slot (falling back on its backups) into the run.</summary>
    public static void SaveFileLoad(string saveFileName, List<string> saveFileBackups)
    {
        if (StatsManager.instance) StatsManager.instance.LoadGame(saveFileName, saveFileBackups);
    }

    /// <summary>Puts the main menu in its multiplayer state.</summary>
    public static void MainMenuSetMultiplayer()
    {
        if (MainMenuOpen.instance) MainMenuOpen.instance.MainMenuSetState((int)MainMenuOpen.MainMenuGameModeState.MultiPlayer);
    }

    public static List<LevelPoint> LevelPointsGetAll() => UnityEngine.Object.FindObjectsOfType<LevelPoint>().ToList();

    /// <summary>The room volume a position is in, and the position in that volume's space.</summary>
    public static bool GetRoomVolumeAtPosition(Vector3 position, out RoomVolume roomVolume, out Vector3 localPosition)
    {
        roomVolume = RoomVolumesAtPosition(position).FirstOrDefault();
        localPosition = roomVolume ? roomVolume.transform.InverseTransformPoint(position) : Vector3.zero;
        return roomVolume;
    }

    /// <summary>Every active room volume whose trigger box holds the position.</summary>
    internal static List<RoomVolume> RoomVolumesAtPosition(Vector3 position)
    {
        var rooms = new List<RoomVolume>();
        foreach (RoomVolume room in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
        {
            foreach (BoxCollider box in room.GetComponents<BoxCollider>())
            {
                if (!box.enabled) continue;
                Vector3 local = box.transform.InverseTransformPoint(position) - box.center;
                Vector3 half = box.size * 0.5f;
                if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z) continue;
                rooms.Add(room);
                break;
            }
        }
        return rooms;
    }

    /// <summary>Screen pixels per menu unit.</summary>
    private static float MenuToScreen => Screen.width / 960f;

    /// <summary>Where a menu rectangle is on the screen: its lower left corner (with withPivot), or its pivot.</summary>
    public static Vector2 UIGetRectTransformPositionOnScreen(RectTransform rectTransform, bool withPivot = true)
    {
        Vector2 position = rectTransform.position;
        if (withPivot) position += Vector2.Scale(rectTransform.rect.min, rectTransform.lossyScale);
        return position * MenuToScreen;
    }

    /// <summary>True when the mouse is over a rectangle of the current menu page (widened by the paddings).</summary>
    public static bool UIMouseHover(MenuPage parentPage, RectTransform rectTransform, string menuID, float xPadding = 0f, float yPadding = 0f)
    {
        if (!parentPage || !rectTransform || !MenuManager.instance || MenuManager.instance.CurrentPage != parentPage) return false;
        Vector2 corner = UIGetRectTransformPositionOnScreen(rectTransform);
        Vector2 size = Vector2.Scale(rectTransform.rect.size, rectTransform.lossyScale) * MenuToScreen;
        Vector3 mouse = Input.mousePosition;
        return mouse.x >= corner.x - xPadding && mouse.x <= corner.x + size.x + xPadding
            && mouse.y >= corner.y - yPadding && mouse.y <= corner.y + size.y + yPadding;
    }

    /// <summary>True while no menu text field takes typing.</summary>
    public static bool NoTextInputsActive() => !MenuManager.instance || !MenuManager.instance.textInputActive;
}
