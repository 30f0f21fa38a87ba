// Stand-in for the game's PunManager: the run's network view, through which the master sends stat changes (one entry, a run stat, every dictionary, or what changed since the last sync), upgrades and item names to the other clients.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PunManager : MonoBehaviourPun
{
    /// <summary>One shop item placement: the item and the shelf slot it fills.</summary>
    public partial class ItemSpawn
    {
        public string itemName;
        public Vector3 position;
        public Quaternion rotation;
    }

    public static PunManager instance;

    /// <summary>The dictionaries as last sent, for the delta sync.</summary>
    private readonly Dictionary<string, Dictionary<string, int>> lastSynced = new Dictionary<string, Dictionary<string, int>>();

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    private static bool Online => GameManager.Multiplayer() && PhotonNetwork.InRoom;

    /// <summary>Sets one entry of a stats dictionary here and, online, on every other client.</summary>
    public void UpdateStat(string dictionaryName, string key, int value)
    {
        ApplyStat(dictionaryName, key, value);
        if (Online && SemiFunc.IsMasterClientOrSingleplayer()) photonView.RPC(nameof(UpdateStatRPC), RpcTarget.Others, dictionaryName, key, value);
    }

    [PunRPC]
    public void UpdateStatRPC(string dictionaryName, string key, int value, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        ApplyStat(dictionaryName, key, value);
    }

    private static void ApplyStat(string dictionaryName, string key, int value)
    {
        if (StatsManager.instance && StatsManager.instance.dictionaryOfDictionaries.TryGetValue(dictionaryName, out var dictionary))
            dictionary[key] = value;
    }

    /// <summary>Sets a run stat (currency, charge, ...) here and, online, on every other client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunStatSet(string statName, int value)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        UpdateStat("runStats", statName, value);
    }

    /// <summary>Sends every stats dictionary to the other clients (buffered for later joiners when asked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAllDictionaries(bool _buffered = false)
    {
        if (!StatsManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var pair in StatsManager.instance.dictionaryOfDictionaries)
        {
            if (Online) SendDictionary(pair.Key, pair.Value, _buffered ? RpcTarget.OthersBuffered : RpcTarget.Others);
            lastSynced[pair.Key] = new Dictionary<string, int>(pair.Value);
        }
    }

    /// <summary>Sends the entries changed since the last sync to the other clients.</summary>
    public void SyncAllDictionariesDelta()
    {
        if (!StatsManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var pair in StatsManager.instance.dictionaryOfDictionaries)
        {
            lastSynced.TryGetValue(pair.Key, out var before);
            var changed = new Dictionary<string, int>();
            foreach (var entry in pair.Value)
                if (before == null || !before.TryGetValue(entry.Key, out int old) || old != entry.Value) changed[entry.Key] = entry.Value;
            if (changed.Count > 0 && Online) SendDictionary(pair.Key, changed, RpcTarget.Others);
            lastSynced[pair.Key] = new Dictionary<string, int>(pair.Value);
        }
    }

    private void SendDictionary(string name, Dictionary<string, int> dictionary, RpcTarget target)
    {
        var keys = new string[dictionary.Count];
        var values = new int[dictionary.Count];
        int index = 0;
        foreach (var entry in dictionary)
        {
            keys[index] = entry.Key;
            values[index++] = entry.Value;
        }
        photonView.RPC(nameof(ReceiveSyncData), target, name, keys, values);
    }

    [PunRPC]
    private void ReceiveSyncData(string dictionaryName, string[] keys, int[] values, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        for (int i = 0; i < keys.Length && i < values.Length; i++) ApplyStat(dictionaryName, keys[i], values[i]);
    }

    /// <summary>Raises (or lowers) one of a player's upgrades by an amount, on the client that runs it.</summary>
    [PunRPC]
    public void TesterUpgradeCommandRPC(string _steamID, string _upgradeName, int _upgradeNum)
    {
        if (!StatsManager.instance || string.IsNullOrEmpty(_steamID)) return;
        if (!StatsManager.instance.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + _upgradeName, out var levels)) return;
        levels[_steamID] = Mathf.Max(0, (levels.TryGetValue(_steamID, out int level) ? level : 0) + _upgradeNum);
    }

    /// <summary>Gives a player one more level of an upgrade, on every client.</summary>
    public void UpgradePlayer(string _upgradeName, string _steamID)
    {
        if (Online) photonView.RPC(nameof(TesterUpgradeCommandRPC), RpcTarget.All, _steamID, _upgradeName, 1);
        else TesterUpgradeCommandRPC(_steamID, _upgradeName, 1);
    }
}
