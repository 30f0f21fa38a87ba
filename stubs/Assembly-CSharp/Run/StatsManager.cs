// Stand-in for the game's StatsManager: the run's stats (level, money, charge), each player's health and upgrade levels by Steam ID, the items bought and owned, the equipped inventory slots, and the save slots on disk (Application.persistentDataPath/saves/<slot>/<slot>.es3, with numbered backups), written only for the lobby types that keep saves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>Backups kept per slot, newest first.</summary>
    public const int BackupsMax = 3;

    public Dictionary<string, int> runStats = new Dictionary<string, int>();

    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();

    /// <summary>Each player's three inventory slots: the hash of the equipped item's instance name.</summary>
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();

    /// <summary>The item definitions, by name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>How many of each item the team has bought and carries from level to level.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    /// <summary>The items the team owns: instance name to item name.</summary>
    public Dictionary<string, string> item = new Dictionary<string, string>();

    /// <summary>Every int dictionary by name, as the network sync and the save files name them.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();

    /// <summary>The lobby types whose runs are saved.</summary>
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes>
    {
        GameManager.LobbyTypes.None,
        GameManager.LobbyTypes.StartPrivate,
    };

    /// <summary>The current save slot; empty when the run has none.</summary>
    private string saveFileCurrent = string.Empty;

    public string teamName = "Team";

    private void Awake()
    {
        if (!StandInSingleton.Claim(ref instance, this)) return;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerUpgradeHealth"] = playerUpgradeHealth;
        dictionaryOfDictionaries["playerUpgradeStamina"] = playerUpgradeStamina;
        dictionaryOfDictionaries["playerUpgradeStrength"] = playerUpgradeStrength;
        dictionaryOfDictionaries["playerUpgradeSpeed"] = playerUpgradeSpeed;
        dictionaryOfDictionaries["playerUpgradeRange"] = playerUpgradeRange;
        dictionaryOfDictionaries["playerUpgradeExtraJump"] = playerUpgradeExtraJump;
        dictionaryOfDictionaries["playerUpgradeThrow"] = playerUpgradeThrow;
        dictionaryOfDictionaries["playerUpgradeLaunch"] = playerUpgradeLaunch;
        dictionaryOfDictionaries["playerUpgradeCrouchRest"] = playerUpgradeCrouchRest;
        dictionaryOfDictionaries["playerUpgradeTumbleClimb"] = playerUpgradeTumbleClimb;
        dictionaryOfDictionaries["playerUpgradeTumbleWings"] = playerUpgradeTumbleWings;
        dictionaryOfDictionaries["playerUpgradeDeathHeadBattery"] = playerUpgradeDeathHeadBattery;
        dictionaryOfDictionaries["playerUpgradeMapPlayerCount"] = playerUpgradeMapPlayerCount;
        dictionaryOfDictionaries["playerInventorySpot1"] = playerInventorySpot1;
        dictionaryOfDictionaries["playerInventorySpot2"] = playerInventorySpot2;
        dictionaryOfDictionaries["playerInventorySpot3"] = playerInventorySpot3;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        RunStatsDefault();
    }

    private void RunStatsDefault()
    {
        runStats["level"] = 0;
        runStats["currency"] = 0;
        runStats["lives"] = 3;
        runStats["chargingStationCharge"] = 100;
        runStats["chargingStationChargeTotal"] = 100;
        runStats["totalHaul"] = 0;
    }

    /// <summary>Registers a player (by Steam ID) with every per-player stat.</summary>
    public void PlayerAdd(string steamID, string playerName)
    {
        if (string.IsNullOrEmpty(steamID)) return;
        playerNames[steamID] = playerName;
        foreach (var pair in dictionaryOfDictionaries)
            if (pair.Key.StartsWith("player", StringComparison.Ordinal) && !pair.Value.ContainsKey(steamID))
                pair.Value[steamID] = 0;
    }

    /// <summary>The player's health as last stored; 0 when none is stored.</summary>
    public int GetPlayerHealth(string steamID) =>
        !string.IsNullOrEmpty(steamID) && playerHealth.TryGetValue(steamID, out int health) ? health : 0;

    /// <summary>The player's extra maximum health: 20 per health upgrade.</summary>
    public int GetPlayerMaxHealth(string steamID) =>
        !string.IsNullOrEmpty(steamID) && playerUpgradeHealth.TryGetValue(steamID, out int level) ? level * 20 : 0;

    /// <summary>Stores the player's health; on the master of an online game, on every client.</summary>
    public void SetPlayerHealth(string steamID, int health, bool setInShop)
    {
        if (string.IsNullOrEmpty(steamID)) return;
        if (setInShop && !SemiFunc.RunIsShop()) return;
        playerHealth[steamID] = Mathf.Max(0, health);
        if (GameManager.Multiplayer() && SemiFunc.IsMasterClientOrSingleplayer() && PunManager.instance)
            PunManager.instance.UpdateStat("playerHealth", steamID, playerHealth[steamID]);
    }

    public int GetRunStatCurrency() => runStats.TryGetValue("currency", out int currency) ? currency : 0;

    /// <summary>Fills one inventory slot (0 to 2) of a player with an item, or empties it (empty name).</summary>
    public void PlayerInventoryUpdate(string steamID, string itemName, int spot, bool sync)
    {
        Dictionary<string, int> slots = spot switch
        {
            0 => playerInventorySpot1,
            1 => playerInventorySpot2,
            2 => playerInventorySpot3,
            _ => null,
        };
        if (slots == null || string.IsNullOrEmpty(steamID)) return;
        int value = string.IsNullOrEmpty(itemName) ? 0 : itemName.GetHashCode();
        slots[steamID] = value;
        if (sync && GameManager.Multiplayer() && SemiFunc.IsMasterClientOrSingleplayer() && PunManager.instance)
            PunManager.instance.UpdateStat("playerInventorySpot" + (spot + 1), steamID, value);
    }

    /// <summary>Drops an owned item (by instance name) and one of its purchases.</summary>
    public void ItemRemove(string instanceName)
    {
        if (!item.TryGetValue(instanceName, out string itemName)) return;
        item.Remove(instanceName);
        if (itemsPurchased.TryGetValue(itemName, out int count))
        {
            if (count > 1) itemsPurchased[itemName] = count - 1;
            else itemsPurchased.Remove(itemName);
        }
    }

    /// <summary>Records one more purchase of an item.</summary>
    public void ItemPurchase(string itemName) =>
        itemsPurchased[itemName] = (itemsPurchased.TryGetValue(itemName, out int count) ? count : 0) + 1;

    /// <summary>Back to a new run: no progress, no money, no upgrades, no items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        foreach (var pair in dictionaryOfDictionaries)
        {
            if (pair.Key == "runStats") continue;
            foreach (string key in pair.Value.Keys.ToList()) pair.Value[key] = 0;
        }
        itemsPurchased.Clear();
        item.Clear();
        runStats.Clear();
        RunStatsDefault();
        if (RunManager.instance) RunManager.instance.levelsCompleted = 0;
    }

    // --- Save slots ---

    /// <summary>The saves folder: "saves" in the engine's persistent data folder, which the environment variable
    /// UNITY_PERSISTENT_DATA_PATH names (see StandInApplication).</summary>
    private static string SavesFolder => Path.Combine(Application.persistentDataPath, "saves");

    private static string SlotFile(string slot, string fileName) => Path.Combine(SavesFolder, slot, fileName + ".es3");

    /// <summary>Makes a new slot current; with _resetStats the run starts over in it.</summary>
    public void SaveFileCreate(string _saveFileName, bool _resetStats)
    {
        saveFileCurrent = _saveFileName;
        if (_resetStats) ResetAllStats();
    }

    /// <summary>Writes the run into the current slot, keeping the former file as a backup; nothing is written
    /// without a slot, or for a lobby type that keeps no saves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileSave()
    {
        if (string.IsNullOrEmpty(saveFileCurrent) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        GameManager.LobbyTypes lobby = GameManager.instance ? GameManager.instance.GetLobbyType() : GameManager.LobbyTypes.None;
        if (!savedLobbyTypes.Contains(lobby)) return;
        string folder = Path.Combine(SavesFolder, saveFileCurrent);
        Directory.CreateDirectory(folder);
        string file = SlotFile(saveFileCurrent, saveFileCurrent);
        if (File.Exists(file))
        {
            for (int index = BackupsMax; index > 1; index--)
            {
                string older = SlotFile(saveFileCurrent, BackupName(saveFileCurrent, index - 1));
                if (File.Exists(older)) File.Copy(older, SlotFile(saveFileCurrent, BackupName(saveFileCurrent, index)), true);
            }
            File.Copy(file, SlotFile(saveFileCurrent, BackupName(saveFileCurrent, 1)), true);
        }
        File.WriteAllText(file, Serialize());
    }

    private static string BackupName(string slot, int index) => slot + "_BACKUP" + index;

    private string Serialize()
    {
        var text = new StringBuilder();
        text.Append("meta\tteamName\t").Append(teamName).Append('\n');
        text.Append("meta\tdateAndTime\t").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var pair in playerNames) text.Append("playerNames\t").Append(pair.Key).Append('\t').Append(pair.Value).Append('\n');
        foreach (var pair in item) text.Append("item\t").Append(pair.Key).Append('\t').Append(pair.Value).Append('\n');
        foreach (var dictionary in dictionaryOfDictionaries)
            foreach (var pair in dictionary.Value)
                text.Append(dictionary.Key).Append('\t').Append(pair.Key).Append('\t').Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return text.ToString();
    }

    /// <summary>The lines of a save file: (section, key, value); null when the file is missing or damaged.</summary>
    private static List<(string Section, string Key, string Value)> Read(string path)
    {
        if (!File.Exists(path)) return null;
        var entries = new List<(string, string, string)>();
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.Length == 0) continue;
            string[] parts = line.Split('\t');
            if (parts.Length != 3) return null;
            entries.Add((parts[0], parts[1], parts[2]));
        }
        return entries.Any(entry => entry.Item1 == "runStats" && entry.Item2 == "level") ? entries : null;
    }

    /// <summary>Loads a slot into the run and makes it current; when its file is missing or damaged, the first
    /// readable backup is loaded instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> backupList)
    {
        var entries = Read(SlotFile(fileName, fileName));
        if (entries == null && backupList != null)
            foreach (string backup in backupList)
                if ((entries = Read(SlotFile(fileName, backup))) != null) break;
        if (entries == null)
        {
            Debug.LogWarning("The save " + fileName + " could not be loaded.");
            return;
        }
        ResetAllStats();
        playerNames.Clear();
        foreach ((string section, string key, string value) in entries)
        {
            if (section == "meta" && key == "teamName") teamName = value;
            else if (section == "playerNames") playerNames[key] = value;
            else if (section == "item") item[key] = value;
            else if (dictionaryOfDictionaries.TryGetValue(section, out var dictionary)
                     && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                dictionary[key] = number;
        }
        saveFileCurrent = fileName;
        if (RunManager.instance) RunManager.instance.levelsCompleted = runStats.TryGetValue("level", out int level) ? level : 0;
    }

    /// <summary>The run level a slot (or one of its backups) holds, as text; null when it cannot be read.</summary>
    public string SaveFileGetRunLevel(string fileName, string backupName)
    {
        var entries = Read(SlotFile(fileName, string.IsNullOrEmpty(backupName) ? fileName : backupName));
        return entries?.Find(entry => entry.Section == "runStats" && entry.Key == "level").Value;
    }

    /// <summary>The team name a slot holds; null when it cannot be read.</summary>
    public string SaveFileGetTeamName(string fileName) =>
        Read(SlotFile(fileName, fileName))?.Find(entry => entry.Section == "meta" && entry.Key == "teamName").Value;

    /// <summary>The backups of a slot in a saves folder, newest first.</summary>
    public List<string> SaveFileGetBackups(string fileName, string savesFolder)
    {
        var backups = new List<string>();
        for (int index = 1; index <= BackupsMax; index++)
        {
            string name = BackupName(fileName, index);
            if (File.Exists(Path.Combine(savesFolder, fileName, name + ".es3"))) backups.Add(name);
        }
        return backups;
    }

    /// <summary>Every save slot on disk, newest first.</summary>
    public List<string> SaveFileGetAll()
    {
        if (!Directory.Exists(SavesFolder)) return new List<string>();
        return Directory.GetDirectories(SavesFolder)
            .Select(Path.GetFileName)
            .Where(name => name.StartsWith(SemiFunc.SaveFilePrefix, StringComparison.Ordinal) && File.Exists(SlotFile(name, name)))
            .OrderByDescending(name => name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Deletes a slot with its backups; the run keeps no slot when it was the current one.</summary>
    public void SaveFileDelete(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return;
        string folder = Path.Combine(SavesFolder, fileName);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        if (saveFileCurrent == fileName) saveFileCurrent = string.Empty;
    }

    /// <summary>The current slot; empty when none.</summary>
    public string SaveFileCurrent => saveFileCurrent;
}
