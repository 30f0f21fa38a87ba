/*
 * Keeps each player's upgrade levels, which are stored by player id in the stat dictionaries, in
 * line with host rules: one team level per attribute that every player is moved to, or a personal
 * cap, plus temporary per-player overrides that remember the level to restore. Every level change
 * goes through SetPlayerLevel, which adjusts health or sends the upgrade delta and then writes the
 * stat and the dictionary. A purchase is handled in two steps: ReadPurchase records the level and
 * health before an item is used, and FinishPurchase reconciles afterwards. RefreshSession runs
 * before edits so that rules from an earlier room or stats instance are dropped, and joining
 * players are brought to the required levels by PreparePlayer and SyncFinishingArrival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

internal sealed class TeamUpgrades
{
    /// <summary>
    /// One upgradable stat: the item component that identifies its purchase, a getter for its
    /// per-player level dictionary, and the highest level that edits, limits and config values may
    /// use.
    /// </summary>
    internal sealed class Attribute
    {
        internal readonly string Name;
        internal readonly Type ItemType;
        internal readonly Func<StatsManager, Dictionary<string, int>> Levels;
        /// <summary>
        /// Bounds every team level, limit and temporary level for this attribute; it is 100 unless
        /// a caller passes another value, and MapPlayerCount passes 1.
        /// </summary>
        internal readonly int Maximum;

        internal Attribute(string name, Type itemType, Func<StatsManager, Dictionary<string, int>> levels, int maximum = 100)
        {
            Name = name;
            ItemType = itemType;
            Levels = levels;
            Maximum = maximum;
        }

        /// <summary>
        /// Stat key passed to UpdateStat and the stat RPCs, built from the name, for example
        /// "playerUpgradeHealth".
        /// </summary>
        internal string Stat => "playerUpgrade" + Name;
        internal bool IsHealth => Name == "Health";
    }

    /// <summary>
    /// Host rule for one attribute, held at the same index as its Attribute.
    /// </summary>
    internal sealed class Rule
    {
        /// <summary>
        /// Personal cap, where zero or less means unlimited, as ClampLevel treats it.
        /// </summary>
        internal int Limit;
        /// <summary>
        /// Level every player is held to while sharing is on; null means no team level has been
        /// fixed yet, so the next restore or edit will work one out.
        /// </summary>
        internal int? TeamLevel;
    }

    internal static readonly Attribute[] Attributes =
    [
        new("Health", typeof(ItemUpgradePlayerHealth), stats => stats.playerUpgradeHealth),
        new("Stamina", typeof(ItemUpgradePlayerEnergy), stats => stats.playerUpgradeStamina),
        new("Strength", typeof(ItemUpgradePlayerGrabStrength), stats => stats.playerUpgradeStrength),
        new("Speed", typeof(ItemUpgradePlayerSprintSpeed), stats => stats.playerUpgradeSpeed),
        new("Range", typeof(ItemUpgradePlayerGrabRange), stats => stats.playerUpgradeRange),
        new("ExtraJump", typeof(ItemUpgradePlayerExtraJump), stats => stats.playerUpgradeExtraJump),
        new("Throw", typeof(ItemUpgradePlayerGrabThrow), stats => stats.playerUpgradeThrow),
        new("Launch", typeof(ItemUpgradePlayerTumbleLaunch), stats => stats.playerUpgradeLaunch),
        new("CrouchRest", typeof(ItemUpgradePlayerCrouchRest), stats => stats.playerUpgradeCrouchRest),
        new("TumbleClimb", typeof(ItemUpgradePlayerTumbleClimb), stats => stats.playerUpgradeTumbleClimb),
        new("TumbleWings", typeof(ItemUpgradePlayerTumbleWings), stats => stats.playerUpgradeTumbleWings),
        new("DeathHeadBattery", typeof(ItemUpgradeDeathHeadBattery), stats => stats.playerUpgradeDeathHeadBattery),
        new("MapPlayerCount", typeof(ItemUpgradeMapPlayerCount), stats => stats.playerUpgradeMapPlayerCount, 1)
    ];

    /// <summary>
    /// Private game fields found by name, any of which may be null; health correction and cached
    /// upgrade refreshes check for null before using them.
    /// </summary>
    private static readonly FieldInfo Health = AccessTools.Field(typeof(PlayerHealth), "health");
    private static readonly FieldInfo MaxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
    private static readonly FieldInfo HealthSet = AccessTools.Field(typeof(PlayerHealth), "healthSet");
    private static readonly FieldInfo TogglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
    private static readonly FieldInfo CrouchRest = AccessTools.Field(typeof(PlayerAvatar), "upgradeCrouchRest");
    private static readonly FieldInfo TumbleWings = AccessTools.Field(typeof(PlayerAvatar), "upgradeTumbleWings");
    private static readonly FieldInfo TumbleClimb = AccessTools.Field(typeof(PlayerAvatar), "upgradeTumbleClimb");
    private static readonly FieldInfo DeathHeadBattery = AccessTools.Field(typeof(PlayerAvatar), "upgradeDeathHeadBattery");
    private static readonly FieldInfo MapPlayerCount = AccessTools.Field(typeof(PlayerAvatar), "upgradeMapPlayerCount");
    /// <summary>
    /// Static time stamp that limits health corrections to one per second across all avatars and
    /// instances.
    /// </summary>
    private static float nextHealthFix;

    private readonly ManualLogSource logger;
    private readonly ConfigEntry<bool> shareUpgrades;
    private readonly ConfigEntry<int>[] savedLimits;
    /// <summary>
    /// One rule per attribute, in the same order as Attributes; limits start from the saved config
    /// values.
    /// </summary>
    private readonly Rule[] rules = Array.ConvertAll(Attributes, _ => new Rule());
    /// <summary>
    /// Temporary overrides keyed by player id and attribute index: Original is the level before the
    /// first override and Level is the level currently forced.
    /// </summary>
    private readonly Dictionary<(string Id, int Attribute), (int Original, int Level)> temporary = [];
    private Room? room;
    private bool multiplayer;
    private StatsManager? stats;
    private LevelGenerator? restoredScene;

    internal TeamUpgrades(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        shareUpgrades = config.Bind("TeamUpgrades", "Shared", true,
            "Share player upgrades with the whole team.");
        // One limit entry per attribute, its range bounded by that attribute's Maximum, so
        // MapPlayerCount accepts only 0 or 1.
        savedLimits = Array.ConvertAll(Attributes, attribute => config.Bind("TeamUpgrades", attribute.Name + "Limit", 0,
            new ConfigDescription("Personal level cap. Zero is unlimited.", new AcceptableValueRange<int>(0, attribute.Maximum))));
        for (var index = 0; index < rules.Length; index++) rules[index].Limit = savedLimits[index].Value;
    }

    internal bool Shared => shareUpgrades.Value;
    internal static TeamUpgrades? Instance { get; set; }

    internal static bool HasRequiredFields =>
        Health is not null && HealthSet is not null && TogglePlayer is not null;

    internal static bool InRun =>
        RunManager.instance && RunManager.instance.levelCurrent && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());

    /// <summary>
    /// In multiplayer, authority requires RoomControls.HostRoom to be set; otherwise it falls back
    /// to master client or single player.
    /// </summary>
    private static bool HasAuthority =>
        GameManager.instance &&
        (GameManager.Multiplayer() ? RoomControls.HostRoom is not null : SemiFunc.IsMasterClientOrSingleplayer());

    /// <summary>
    /// Edits need this instance to be the active one, a caller with authority or admin rights, a
    /// run in a level, shop or lobby, a generated level, and, online, a PunManager with an assigned
    /// PhotonView id so that RPCs can be sent.
    /// </summary>
    internal bool CanEdit =>
        Instance == this && (HasAuthority || RoomAdmins.CanAdminRequest) && InRun &&
        (RoundControls.CanEdit || RoomAdmins.CanAdminRequest) &&
        LevelGenerator.Instance && LevelGenerator.Instance.Generated && StatsManager.instance && PunManager.instance &&
        (!GameManager.Multiplayer() || PunManager.instance.TryGetComponent<PhotonView>(out var photonView) &&
         photonView.ViewID != 0);

    /// <summary>
    /// Call before acting on rules. A change of room or of multiplayer mode drops all team levels,
    /// temporaries and the restored-scene marker; a new StatsManager in the same room does the same
    /// through ResetTeamLevels. Limits are always reloaded from config.
    /// </summary>
    internal void RefreshSession()
    {
        var currentRoom = RoomControls.CurrentRoom;
        var currentMultiplayer = GameManager.instance != null && GameManager.Multiplayer();
        var currentStats = StatsManager.instance;
        if (!ReferenceEquals(room, currentRoom) || multiplayer != currentMultiplayer)
        {
            room = currentRoom;
            multiplayer = currentMultiplayer;
            foreach (var rule in rules) rule.TeamLevel = null;
            temporary.Clear();
            restoredScene = null;
        }
        else if (stats != currentStats) ResetTeamLevels();
        for (var index = 0; index < rules.Length; index++) rules[index].Limit = savedLimits[index].Value;
        stats = currentStats;
    }

    internal void ResetTeamLevels()
    {
        restoredScene = null;
        temporary.Clear();
        foreach (var rule in rules) rule.TeamLevel = null;
    }

    /// <summary>
    /// Reapplies rules once per LevelGenerator instance. The scene is recorded before the try, so a
    /// failure is logged and not retried for the same scene. With sharing on and no team level, the
    /// team level becomes the highest current player level, clamped: players at 1, 3 and 2 with
    /// limit 2 all go to 2. Otherwise a set limit caps each player.
    /// </summary>
    internal void RestoreRules()
    {
        var scene = LevelGenerator.Instance;
        if (restoredScene == scene || !CanEdit || !Players().Any()) return;
        restoredScene = scene;

        try
        {
            for (var index = 0; index < rules.Length; index++)
            {
                var rule = rules[index];
                if (Shared && rule.TeamLevel is null) SetTeamLevel(index, ClampLevel(Read(index).Maximum, rule.Limit));
                else if (rule.Limit > 0) ApplyIndividualCap(index);
            }
        }
        catch (Exception ex) { logger.LogError($"Could not restore saved upgrade rules: {ex}"); }
    }

    internal Rule GetRule(int index) => rules[index];

    /// <summary>
    /// Expects the host's layout: index 0 is the shared flag (0 or 1) and each following index is
    /// the limit of the attribute one position earlier. Any out-of-range value rejects the whole
    /// array before anything is written. Team levels are then dropped so that they are recomputed
    /// under the new rules.
    /// </summary>
    internal void AdoptHostRules(int[] values)
    {
        if (values.Length != Attributes.Length + 1 || values[0] is not (0 or 1) ||
            values.Skip(1).Where((value, index) => value < 0 || value > Attributes[index].Maximum).Any())
            return;
        shareUpgrades.Value = values[0] == 1;
        for (var index = 0; index < Attributes.Length; index++)
        {
            var limit = values[index + 1];
            savedLimits[index].Value = limit;
            rules[index].Limit = limit;
        }
        ResetTeamLevels();
    }

    /// <summary>
    /// True when any rule or temporary override is active, which means levels depend on knowing
    /// which player is which.
    /// </summary>
    internal bool RequiresPlayerIdentity =>
        Shared || temporary.Count > 0 || rules.Any(rule => rule.Limit > 0 || rule.TeamLevel is not null);

    /// <summary>
    /// Yields live avatars that have a non-empty player id; online, avatars with no PhotonView or
    /// an inactive or missing owner are left out.
    /// </summary>
    private static IEnumerable<(PlayerAvatar Avatar, string Id)> Players()
    {
        if (!GameDirector.instance || !GameManager.instance) yield break;
        var online = GameManager.Multiplayer();
        foreach (var avatar in SemiFunc.PlayerGetAll())
        {
            if (!avatar) continue;
            if (online && (!avatar.photonView || avatar.photonView.Owner is not { IsInactive: false })) continue;
            var id = SemiFunc.PlayerGetSteamID(avatar);
            if (!string.IsNullOrEmpty(id)) yield return (avatar, id);
        }
    }

    /// <summary>
    /// Returns the lowest and highest level among current players and their count, with a missing
    /// entry counted as 0. With no run, no stats or no players it returns (0, 0, 0), which keeps
    /// int.MaxValue from leaking out as a minimum.
    /// </summary>
    internal (int Minimum, int Maximum, int Count) Read(int index)
    {
        if (!InRun || !StatsManager.instance) return default;
        var levels = Attributes[index].Levels(StatsManager.instance);
        var minimum = int.MaxValue;
        var maximum = 0;
        var count = 0;
        foreach (var player in Players())
        {
            var level = levels.GetValueOrDefault(player.Id);
            minimum = Math.Min(minimum, level);
            maximum = Math.Max(maximum, level);
            count++;
        }
        return count == 0 ? default : (minimum, maximum, count);
    }

    /// <summary>
    /// Each edit holds an optional team level and an optional limit per attribute. All edits are
    /// range-checked before any is applied, so a single bad value rejects the whole call with no
    /// changes.
    /// </summary>
    internal bool Apply(bool shared, (int? Team, int? Limit)[] edits)
    {
        RefreshSession();
        if (!CanEdit || edits.Length != Attributes.Length || !Players().Any()) return false;
        for (var index = 0; index < edits.Length; index++)
        {
            var maximum = Attributes[index].Maximum;
            if (edits[index].Team is { } team && (team < 0 || team > maximum) ||
                edits[index].Limit is { } limit && (limit < 0 || limit > maximum)) return false;
        }

        // True only when this call turns sharing on; every attribute is then moved to the host's
        // level, clamped to its limit.
        var converting = shared && !Shared;
        for (var index = 0; index < edits.Length; index++)
        {
            var (team, limit) = edits[index];
            var rule = rules[index];
            if (limit is { } value) rule.Limit = value;
            // An explicit team level wins, clamped to the limit. Otherwise, sharing with no team
            // level yet uses the host's level. Turning sharing on, or changing a limit while
            // shared, re-clamps: for example team level 5 with a new limit 3 becomes 3. A limit
            // change while not shared caps individual players.
            if (team is { } value2) SetTeamLevel(index, ClampLevel(value2, rule.Limit));
            else if (shared && rule.TeamLevel is null) SetTeamLevel(index, ClampLevel(HostLevel(index), rule.Limit));
            else if (converting || (shared && limit is not null))
                SetTeamLevel(index, ClampLevel(converting ? HostLevel(index) : rule.TeamLevel ?? HostLevel(index), rule.Limit));
            else if (limit is not null) ApplyIndividualCap(index);
        }

        // Saved only after the levels are applied, so that Shared above still reports the old mode
        // while converting.
        shareUpgrades.Value = shared;
        for (var index = 0; index < edits.Length; index++)
            if (edits[index].Limit is not null) savedLimits[index].Value = rules[index].Limit;
        logger.LogInfo($"Team upgrade settings applied: shared={shared}, edited={edits.Count(edit => edit.Team is not null || edit.Limit is not null)}.");
        return true;
    }

    /// <summary>
    /// Caps a stored team level and every current player above the limit through SetPlayerLevel,
    /// then clamps every stored entry, including players who are not present. A limit of 0 only
    /// leaves the team level as it was.
    /// </summary>
    private void ApplyIndividualCap(int index)
    {
        var rule = rules[index];
        if (rule.TeamLevel is { } limit) rule.TeamLevel = ClampLevel(limit, rule.Limit);
        if (rule.Limit == 0) return;
        var attribute = Attributes[index];
        var levels = attribute.Levels(StatsManager.instance);
        foreach (var (avatar, id) in Players())
        {
            var previous = levels.GetValueOrDefault(id);
            if (previous > rule.Limit) SetPlayerLevel(attribute, avatar, id, previous, rule.Limit, null);
        }
        foreach (var id in levels.Keys.ToArray()) levels[id] = ClampLevel(levels[id], rule.Limit);
    }

    /// <summary>
    /// A limit of zero or less leaves the level unchanged; otherwise it caps it, so level 7 with
    /// limit 5 gives 5.
    /// </summary>
    internal static int ClampLevel(int level, int limit) => limit <= 0 ? level : Math.Min(level, limit);

    internal void Dispose() => temporary.Clear();

    /// <summary>
    /// Matches a player upgrade item to the first attribute whose item component it carries;
    /// returns -1 for anything else.
    /// </summary>
    private static int FindAttribute(ItemUpgrade item)
    {
        if (!item.isPlayerUpgrade) return -1;
        for (var index = 0; index < Attributes.Length; index++)
            if (item.GetComponent(Attributes[index].ItemType)) return index;
        return -1;
    }

    /// <summary>
    /// Runs before an upgrade item is used and returns the data FinishPurchase needs: attribute
    /// index, buyer id, level before use and, for Health, current health. It returns null when no
    /// rule would affect the purchase, when the item is not a player upgrade, when the toggle's
    /// player id cannot be read, or when the buyer is missing, inactive or has no id.
    /// </summary>
    internal (int Attribute, string Id, int Before, int? Health)? ReadPurchase(ItemUpgrade item, ItemToggle toggle)
    {
        if (!HasAuthority || !InRun || !StatsManager.instance || !PunManager.instance ||
            (!Shared && !rules.Any(rule => rule.Limit > 0))) return null;
        RefreshSession();
        var index = FindAttribute(item);
        if (index < 0 || !Shared && rules[index].Limit == 0 ||
            TogglePlayer?.GetValue(toggle) is not int photonId) return null;
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(photonId);
        if (avatar == null || !avatar || multiplayer && (!avatar.photonView ||
            avatar.photonView.Owner is not { IsInactive: false })) return null;
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(id)) return null;
        var attribute = Attributes[index];
        var before = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
        var health = attribute.IsHealth && avatar.playerHealth ? Health?.GetValue(avatar.playerHealth) as int? : null;
        return (index, id, before, health);
    }

    /// <summary>
    /// Does nothing unless the buyer's level rose above the recorded one. Shared: the team advances
    /// one step from its level and everyone follows it. When the limit stops the step, the buyer is
    /// set back down, and passing the saved health restores it, capped at the lower maximum. Not
    /// shared: a buyer over the limit is set back to the limit with the saved health.
    /// </summary>
    internal void FinishPurchase(int index, string id, int before, int? health)
    {
        var levels = Attributes[index].Levels(StatsManager.instance);
        if (levels.GetValueOrDefault(id) <= before) return;
        var rule = rules[index];
        try
        {
            if (Shared)
            {
                var previous = rule.TeamLevel ?? before;
                var next = NextSharedLevel(previous, rule.Limit);
                // Example: limit 3, team level 3, the buyer rises from 3 to 4; next stays 3, so
                // the buyer is returned to 3 with health at min(saved, 160).
                SetTeamLevel(index, next, id, next != previous ? null : health);
            }
            else if (rule.Limit > 0 && levels[id] > rule.Limit && SemiFunc.PlayerAvatarGetFromSteamID(id) is { } avatar && avatar)
                SetPlayerLevel(Attributes[index], avatar, id, levels[id], rule.Limit, health);
        }
        catch (Exception ex) { logger.LogError($"Could not share {Attributes[index].Name} after item use: {ex}"); }
    }

    /// <summary>
    /// Advances by one only while below a positive limit, or always when unlimited, and never past
    /// int.MaxValue: (2, 3) gives 3, (3, 3) gives 3, (9, 0) gives 10.
    /// </summary>
    internal static int NextSharedLevel(int current, int limit) =>
        limit <= 0 || current < limit ? current == int.MaxValue ? current : current + 1 : current;

    internal int ReadPlayerLevel(int index, string id) =>
        StatsManager.instance ? Attributes[index].Levels(StatsManager.instance).GetValueOrDefault(id) : 0;

    internal int? TemporaryLevel(int index, string id) =>
        temporary.TryGetValue((id, index), out var value) ? value.Level : null;

    internal IEnumerable<(string Id, int Attribute, int Level)> TemporaryEntries =>
        temporary.Select(entry => (entry.Key.Id, entry.Key.Attribute, entry.Value.Level));

    /// <summary>
    /// Forces one player's level while keeping the level they had before the first override: 2 set
    /// to 5 and then to 7 still restores to 2. Team levels skip players who have an override.
    /// </summary>
    internal bool SetTemporary(PlayerAvatar avatar, int index, int level)
    {
        if (!CanEdit || !avatar || (uint)index >= Attributes.Length) return false;
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(id)) return false;
        var attribute = Attributes[index];
        var current = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
        if (level < 0 || level > attribute.Maximum) return false;
        var original = temporary.TryGetValue((id, index), out var value) ? value.Original : current;
        temporary[(id, index)] = (original, level);
        SetPlayerLevel(attribute, avatar, id, current, level, null);
        logger.LogInfo($"Temporary upgrade set: player={id}, attribute={attribute.Name}, level={level}.");
        return true;
    }

    /// <summary>
    /// Removes the override and, if the player is still present, restores the original level capped
    /// at Maximum; an absent player keeps whatever level is stored.
    /// </summary>
    internal bool ClearTemporary(string? id, int index)
    {
        if (!CanEdit || string.IsNullOrEmpty(id) || (uint)index >= Attributes.Length ||
            !temporary.Remove((id!, index), out var value)) return false;
        var attribute = Attributes[index];
        if (SemiFunc.PlayerAvatarGetFromSteamID(id) is { } avatar && avatar)
        {
            var current = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
            SetPlayerLevel(attribute, avatar, id, current, Math.Min(value.Original, attribute.Maximum), null);
        }
        logger.LogInfo($"Temporary upgrade cleared: player={id}, attribute={attribute.Name}.");
        return true;
    }

    internal bool ClearAllTemporary()
    {
        if (!CanEdit || temporary.Count == 0) return false;
        // Copies the keys first because ClearTemporary removes entries during the loop.
        foreach (var entry in temporary.Keys.ToArray()) ClearTemporary(entry.Id, entry.Attribute);
        return true;
    }

    internal bool HasTemporary(int index, string id) => temporary.ContainsKey((id, index));

    /// <summary>
    /// The local player's level, or 0 when there is no local avatar or id; used as the starting
    /// team level when sharing begins.
    /// </summary>
    private static int HostLevel(int index)
    {
        var levels = Attributes[index].Levels(StatsManager.instance);
        var local = SemiFunc.PlayerAvatarLocal();
        var id = local ? SemiFunc.PlayerGetSteamID(local) : string.Empty;
        return string.IsNullOrEmpty(id) ? 0 : levels.GetValueOrDefault(id);
    }

    /// <summary>
    /// Sets every current player without an override to the level, using seen to handle each id
    /// once. The purchaser receives previousHealth, or a resent stat when already at the level.
    /// Stored entries for players who are absent, and all non-override entries when the level is 0,
    /// are written directly.
    /// </summary>
    private void SetTeamLevel(int index, int level, string? purchaser = null, int? previousHealth = null)
    {
        var attribute = Attributes[index];
        var levels = attribute.Levels(StatsManager.instance);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (avatar, id) in Players())
        {
            if (!seen.Add(id) || HasTemporary(index, id)) continue;
            var previous = levels.GetValueOrDefault(id);
            if (previous != level)
                SetPlayerLevel(attribute, avatar, id, previous, level,
                    id == purchaser ? previousHealth : null);
            else if (id == purchaser) PunManager.instance.UpdateStat(attribute.Stat, id, level);
        }
        // The union with playerNames also covers known players who have no entry yet, so players
        // who return later start at the team level.
        foreach (var id in levels.Keys.Union(StatsManager.instance.playerNames.Keys).ToArray())
            if (!HasTemporary(index, id) && (!seen.Contains(id) || level == 0)) levels[id] = level;
        rules[index].TeamLevel = level;
    }

    /// <summary>
    /// Normalises the stored levels before the game's own snapshot. While a run is being prepared
    /// (level not generated) every attribute is processed; otherwise only shared attributes still
    /// lacking a team level are. With sharing on, the team level comes from the rule or the highest
    /// stored level, or 0 when the dictionary is empty.
    /// </summary>
    internal void PrepareNativeSnapshot()
    {
        if (!HasAuthority || !StatsManager.instance || !RequiresPlayerIdentity) return;
        RefreshSession();
        var preparingRun = InRun && LevelGenerator.Instance && !LevelGenerator.Instance.Generated;
        var players = Players().ToArray();
        for (var index = 0; index < Attributes.Length; index++)
        {
            var rule = rules[index];
            if (!preparingRun && !(Shared && rule.TeamLevel is null)) continue;
            var levels = Attributes[index].Levels(StatsManager.instance);
            if (Shared)
            {
                var level = ClampLevel(rule.TeamLevel ?? levels.Values.DefaultIfEmpty().Max(), rule.Limit);
                rule.TeamLevel = level;
                foreach (var id in levels.Keys.Union(StatsManager.instance.playerNames.Keys).ToArray())
                    if (!HasTemporary(index, id)) levels[id] = level;
            }
            else if (rule.Limit > 0)
                foreach (var id in levels.Keys.ToArray())
                    levels[id] = ClampLevel(levels[id], rule.Limit);
            // No broadcast here; values are only written into the local dictionaries.
            foreach (var (_, id) in players) PreparePlayer(index, id, false);
        }
    }

    internal void PreparePlayer(PlayerAvatar avatar)
    {
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (!HasAuthority || !InRun || !StatsManager.instance || string.IsNullOrEmpty(id)) return;
        RefreshSession();
        for (var index = 0; index < Attributes.Length; index++) PreparePlayer(index, id, false);
    }

    /// <summary>
    /// For a remote player who has just entered during a run, pushes the required level of every
    /// attribute. Banned players, local or inactive players, players without an id, and a
    /// PunManager without a PhotonView id are skipped.
    /// </summary>
    internal void OnPlayerEntered(Player player)
    {
        if (PlayerBans.Instance?.IsBanned(player) == true) return;
        if (!HasAuthority || !InRun || !StatsManager.instance || !PunManager.instance ||
            player.IsLocal || player.IsInactive || string.IsNullOrEmpty(player.UserId) ||
            !PunManager.instance.TryGetComponent<PhotonView>(out var photonView) || photonView.ViewID == 0) return;
        RefreshSession();
        for (var index = 0; index < Attributes.Length; index++) PreparePlayer(index, player.UserId, true);
    }

    /// <summary>
    /// The required level is the temporary level capped at Maximum if one exists. Otherwise, when
    /// shared, it is the team level, or the host's level when none is fixed; when not shared, it is the stored value, or, with no entry,
    /// the team level or 0. The result is clamped to the limit: not shared, limit 5, stored 8 gives
    /// 5.
    /// </summary>
    private void PreparePlayer(int index, string id, bool broadcast)
    {
        var rule = rules[index];
        var attribute = Attributes[index];
        var levels = attribute.Levels(StatsManager.instance);
        var hadValue = levels.TryGetValue(id, out var current);
        var required = temporary.TryGetValue((id, index), out var fixedLevel)
            ? Math.Min(fixedLevel.Level, attribute.Maximum)
            : ClampLevel(Shared ? rule.TeamLevel ?? HostLevel(index) : hadValue ? current : rule.TeamLevel ?? current, rule.Limit);
        // Returns early when nothing changes, unless broadcasting with a team level set, or with a
        // limit set and an entry already stored, in which case the unchanged value is still sent.
        if (required == current && (!broadcast || rule.TeamLevel is null && (!hadValue || rule.Limit <= 0))) return;
        if (broadcast) PunManager.instance.UpdateStat(attribute.Stat, id, required);
        levels[id] = required;
    }

    /// <summary>
    /// Brings the joining player's levels in line with the rules, then sends that player only the
    /// stats of attributes with an active rule or override, and refreshes the avatar's cached
    /// upgrade fields.
    /// </summary>
    internal void SyncFinishingArrival(PlayerAvatar avatar, Player player)
    {
        if (!RequiresPlayerIdentity) return;
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(id)) return;
        PreparePlayer(avatar);
        var view = PunManager.instance.GetComponent<PhotonView>();
        var sent = 0;
        for (var index = 0; index < Attributes.Length; index++)
        {
            if (!Shared && rules[index].TeamLevel is null && rules[index].Limit == 0 && !HasTemporary(index, id)) continue;
            var attribute = Attributes[index];
            var level = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
            view.RPC("UpdateStatRPC", player, attribute.Stat, id, level);
            sent++;
        }
        ApplyCachedUpgrades(avatar, id);
        LateJoining.Instance?.Diag($"Late join upgrade sync: actor={player.ActorNumber}, shared={Shared}, " +
                     $"sent={sent}, attributes={Attributes.Length}.");
    }

    internal void RefreshArrivalState(PlayerAvatar avatar)
    {
        if (!RequiresPlayerIdentity || !avatar) return;
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (!string.IsNullOrEmpty(id)) ApplyCachedUpgrades(avatar, id);
    }

    internal void RefreshPlayerState()
    {
        if (!HasAuthority || !InRun || !StatsManager.instance) return;
        foreach (var (avatar, id) in Players()) ApplyCachedUpgrades(avatar, id);
    }

    /// <summary>
    /// Checks the avatar's max health against 100 + 20 per Health level (level 3 gives 160) and, at
    /// most once a second, sends the corrected maximum with current health capped to it. It then
    /// copies the stored levels of five upgrades into the avatar's own fields.
    /// </summary>
    private void ApplyCachedUpgrades(PlayerAvatar? avatar, string id)
    {
        var stats = StatsManager.instance;
        if (!avatar || !stats) return;
        if (Health is not null && MaxHealth is not null && HealthSet is not null && avatar.playerHealth && avatar.photonView)
        {
            if (HealthSet.GetValue(avatar.playerHealth) is true &&
                MaxHealth.GetValue(avatar.playerHealth) is int current)
            {
                var required = 100 + 20 * stats.playerUpgradeHealth.GetValueOrDefault(id);
                if (current != required && Time.unscaledTime >= nextHealthFix)
                {
                    nextHealthFix = Time.unscaledTime + 1f;
                    var health = Health.GetValue(avatar.playerHealth) is int value ? Math.Min(value, required) : required;
                    logger.LogInfo($"Late join health corrected: id={id}, max={current}->{required}, current={health}.");
                    avatar.photonView.RPC("UpdateHealthRPC", RpcTarget.All, health, required, false, false);
                }
            }
        }
        SetCached(avatar, CrouchRest, stats.playerUpgradeCrouchRest.GetValueOrDefault(id));
        SetCached(avatar, TumbleWings, stats.playerUpgradeTumbleWings.GetValueOrDefault(id));
        SetCached(avatar, TumbleClimb, stats.playerUpgradeTumbleClimb.GetValueOrDefault(id));
        SetCached(avatar, DeathHeadBattery, stats.playerUpgradeDeathHeadBattery.GetValueOrDefault(id));
        SetCached(avatar, MapPlayerCount, stats.playerUpgradeMapPlayerCount.GetValueOrDefault(id));
    }

    /// <summary>
    /// The avatar fields may be int or float; a float field counts as matching within 0.01, so
    /// unchanged values are not written again.
    /// </summary>
    private static void SetCached(PlayerAvatar avatar, FieldInfo? field, int level)
    {
        if (field == null) return;
        if (field.FieldType == typeof(int))
        {
            if (field.GetValue(avatar) is int value && value == level) return;
            field.SetValue(avatar, level);
            return;
        }
        if (field.GetValue(avatar) is float current && Math.Abs(current - level) < 0.01f) return;
        field.SetValue(avatar, (float)level);
    }

    /// <summary>
    /// Applies one player's change. Health resets max health to 100 + 20 * level with health capped
    /// to it; other attributes send the level delta, for example 2 to 5 sends +3. Players who are
    /// still late-joining get neither and only have the stat and the dictionary updated.
    /// </summary>
    private void SetPlayerLevel(Attribute attribute, PlayerAvatar avatar, string id, int previous, int level,
        int? previousHealth)
    {
        var punManager = PunManager.instance;
        var lateJoin = multiplayer && LateJoining.Instance?.IsJoining(avatar) == true;
        var delta = level - previous;
        if (attribute.IsHealth && !lateJoin && avatar.playerHealth)
        {
            if (HealthSet?.GetValue(avatar.playerHealth) is true && Health?.GetValue(avatar.playerHealth) is int current)
            {
                var maximum = 100 + 20 * level;
                // previousHealth, when given, replaces current health, so health saved before a
                // purchase is restored after a rollback.
                var health = Math.Min(previousHealth ?? current, maximum);
                if (multiplayer)
                    avatar.photonView.RPC("UpdateHealthRPC", RpcTarget.All, health, maximum, false, false);
                else
                    avatar.playerHealth.UpdateHealthRPC(health, maximum, false, false);
            }
        }
        if (!lateJoin && !attribute.IsHealth)
        {
            if (multiplayer)
                punManager.GetComponent<PhotonView>().RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, attribute.Name, delta);
            else
                punManager.TesterUpgradeCommandRPC(id, attribute.Name, delta);
        }
        punManager.UpdateStat(attribute.Stat, id, level);
        attribute.Levels(StatsManager.instance)[id] = level;
    }
}
