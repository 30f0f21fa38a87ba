/*
 * Keeps player upgrade levels in line with team rules: an optional shared mode that gives every
 * player the same level per attribute, a personal cap per attribute stored in the config, and
 * temporary per-player overrides. Rules and overrides live in the rules array and the temporary
 * dictionary, and RefreshSession drops them when the room, the multiplayer mode or the
 * StatsManager changes. Edits made through Apply or RestoreRules go through SetTeamLevel and
 * SetPlayerLevel, which send Photon RPCs and write the StatsManager level dictionaries.
 * ReadPurchase must be called before an upgrade item is used and FinishPurchase after it. The
 * PreparePlayer paths and SyncFinishingArrival set levels for players who arrive later.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>
/// One instance holds all rule state. Edits are accepted only from the instance stored in Instance.
/// </summary>
internal sealed class TeamUpgrades
{
    private readonly BepInEx.Logging.ManualLogSource logger;
    private readonly BepInEx.Configuration.ConfigEntry<bool> shareUpgrades;
    /// <summary>
    /// Holds one config entry per Attributes element, in the same order. Each stores that
    /// attribute's personal cap.
    /// </summary>
    private readonly BepInEx.Configuration.ConfigEntry<int>[] savedLimits;
    /// <summary>
    /// The room, mode and StatsManager last seen by RefreshSession. A change in any of them
    /// triggers a reset.
    /// </summary>
    private Room room;
    private bool multiplayer;
    private StatsManager stats;
    /// <summary>
    /// The LevelGenerator that RestoreRules last ran for, so that the restore runs at most once per
    /// generated level.
    /// </summary>
    private LevelGenerator restoredScene;

    internal bool Shared => shareUpgrades.Value;

    /// <summary>
    /// CanEdit requires Instance to be this object, so a stale instance cannot edit.
    /// </summary>
    internal static TeamUpgrades Instance { get; set; }

    /// <summary>
    /// Holds one Rule per attribute, using the same index as Attributes and savedLimits.
    /// </summary>
    private readonly Rule[] rules = Array.ConvertAll(Attributes, _ => new Rule());

    /// <summary>
    /// Keyed by player id and attribute index. Original is the level from before the first
    /// temporary set and survives later sets, so clearing returns to it.
    /// </summary>
    private readonly Dictionary<(string Id, int Index), (int Original, int Level)> temporary =
        new Dictionary<(string Id, int Index), (int Original, int Level)>();

    internal TeamUpgrades(
        BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource logger)
    {
        this.logger = logger;
        shareUpgrades = config.Bind(
            "TeamUpgrades", "Shared", false, "Share player upgrades with the whole team.");
        // Each cap is limited to 0..Maximum. For MapPlayerCount, whose Maximum is 1, the cap can
        // only be 0 or 1.
        savedLimits = Array.ConvertAll(Attributes, attribute => config.Bind(
            "TeamUpgrades", $"{attribute.Name}Limit", 0,
            new BepInEx.Configuration.ConfigDescription(
                "Personal level cap. Zero is unlimited.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, attribute.Maximum))));
        // Copies the saved caps into the live rules so that they take effect before the first
        // session refresh.
        for (var index = 0; index < rules.Length; index++)
        {
            rules[index].Limit = savedLimits[index].Value;
        }
    }

    /// <summary>
    /// True only when all three private PlayerHealth and ItemToggle fields resolved by reflection
    /// were found.
    /// </summary>
    internal static bool HasRequiredFields =>
        Health != null && HealthSet != null && TogglePlayer != null;

    /// <summary>
    /// True while a run level, the shop or the lobby is the current level.
    /// </summary>
    internal static bool InRun =>
        RunManager.instance && RunManager.instance.levelCurrent
        && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());

    private static bool HasAuthority
    {
        get
        {
            if (!GameManager.instance)
            {
                return false;
            }
            // In multiplayer, authority depends on RoomControls.HostRoom being set. Otherwise it
            // is the master-client or singleplayer check.
            return GameManager.Multiplayer()
                ? RoomControls.HostRoom != null
                : SemiFunc.IsMasterClientOrSingleplayer();
        }
    }

    /// <summary>
    /// An admin request can stand in for both host authority and round edit permission. In
    /// multiplayer the PunManager PhotonView needs an assigned (non-zero) ViewID because every
    /// level change is sent through it as an RPC.
    /// </summary>
    internal bool CanEdit =>
        Instance == this
        && (HasAuthority || RoomAdmins.CanAdminRequest)
        && InRun
        && (RoundControls.CanEdit || RoomAdmins.CanAdminRequest)
        && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && StatsManager.instance && PunManager.instance
        && (!GameManager.Multiplayer()
            || PunManager.instance.TryGetComponent<PhotonView>(out var view) && view.ViewID != 0);

    /// <summary>
    /// Both branches forget team levels, temporary overrides and the restored scene. The first
    /// fires on a room or mode change, the second when only the StatsManager was replaced. Caps are
    /// reloaded from config on every call.
    /// </summary>
    internal void RefreshSession()
    {
        var currentRoom = RoomControls.CurrentRoom;
        var online = GameManager.instance && GameManager.Multiplayer();
        var currentStats = StatsManager.instance;
        if (!ReferenceEquals(room, currentRoom) || multiplayer != online)
        {
            room = currentRoom;
            multiplayer = online;
            foreach (var rule in rules)
            {
                rule.TeamLevel = null;
            }
            temporary.Clear();
            restoredScene = null;
        }
        else if (stats != currentStats)
        {
            ResetTeamLevels();
        }
        for (var index = 0; index < rules.Length; index++)
        {
            rules[index].Limit = savedLimits[index].Value;
        }
        stats = currentStats;
    }

    /// <summary>
    /// Clears only the decided team levels and overrides. The StatsManager dictionaries keep their
    /// values until the next restore or edit writes them.
    /// </summary>
    internal void ResetTeamLevels()
    {
        restoredScene = null;
        temporary.Clear();
        foreach (var rule in rules)
        {
            rule.TeamLevel = null;
        }
    }

    /// <summary>
    /// For a shared attribute without a team level, the team level becomes the highest connected
    /// player's level, clamped. For example, players at 2 and 5 with a cap of 4 give a team level
    /// of 4. A non-shared attribute with a cap only has its cap enforced.
    /// </summary>
    internal void RestoreRules()
    {
        var scene = LevelGenerator.Instance;
        // If editing is not possible yet or nobody is connected, restoredScene stays unchanged, so
        // a later call retries.
        if (restoredScene == scene || !CanEdit || !Players().Any())
        {
            return;
        }
        // Set before the work starts, so a failing restore is not repeated for the same level.
        restoredScene = scene;
        try
        {
            for (var index = 0; index < rules.Length; index++)
            {
                var rule = rules[index];
                if (Shared && !rule.TeamLevel.HasValue)
                {
                    SetTeamLevel(index, ClampLevel(Read(index).Highest, rule.Limit));
                }
                else if (rule.Limit > 0)
                {
                    ApplyIndividualCap(index);
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError($"Could not restore saved upgrade rules: {exception}");
        }
    }

    /// <summary>
    /// Returns the live Rule object, so changes a caller makes to it change this object's state.
    /// </summary>
    internal Rule GetRule(int index) => rules[index];

    /// <summary>
    /// Expects the share flag (0 or 1) followed by one cap per attribute in Attributes order, for
    /// example 14 values for 13 attributes. The whole array is checked before anything is written,
    /// so a single bad entry changes nothing.
    /// </summary>
    internal void AdoptHostRules(int[] values)
    {
        if (values.Length != Attributes.Length + 1 || values[0] is not (0 or 1))
        {
            return;
        }
        for (var index = 0; index < Attributes.Length; index++)
        {
            var limit = values[index + 1];
            if (limit < 0 || limit > Attributes[index].Maximum)
            {
                return;
            }
        }
        shareUpgrades.Value = values[0] == 1;
        for (var index = 0; index < Attributes.Length; index++)
        {
            var limit = values[index + 1];
            savedLimits[index].Value = limit;
            rules[index].Limit = limit;
        }
        // Team levels are dropped so that the next restore derives them again under the adopted
        // rules.
        ResetTeamLevels();
    }

    /// <summary>
    /// Returns 0 when there is no StatsManager or the player has no entry.
    /// </summary>
    internal int ReadPlayerLevel(int index, string id)
    {
        if (!StatsManager.instance)
        {
            return 0;
        }
        return Attributes[index].Levels(StatsManager.instance).GetValueOrDefault(id);
    }

    /// <summary>
    /// Returns null when the player has no override for this attribute.
    /// </summary>
    internal int? TemporaryLevel(int index, string id)
    {
        if (!temporary.TryGetValue((id, index), out var entry))
        {
            return null;
        }
        return entry.Level;
    }

    internal IEnumerable<(string, int, int)> TemporaryEntries =>
        temporary.Select(entry => (entry.Key.Id, entry.Key.Index, entry.Value.Level));

    /// <summary>
    /// For example, a player at level 3 set to 10 is stored as (3, 10). Setting 5 afterwards stores
    /// (3, 5), and clearing then returns the player to 3.
    /// </summary>
    internal bool SetTemporary(PlayerAvatar avatar, int index, int level)
    {
        if (!CanEdit || !avatar || index < 0 || index >= Attributes.Length)
        {
            return false;
        }
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }
        var attribute = Attributes[index];
        var current = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
        if (level < 0 || level > attribute.Maximum)
        {
            return false;
        }
        var original = temporary.TryGetValue((id, index), out var entry) ? entry.Original : current;
        temporary[(id, index)] = (original, level);
        // Applied immediately. SetTeamLevel later skips this player and attribute while the
        // override exists.
        SetPlayerLevel(attribute, avatar, id, current, level, null);
        logger.LogInfo(
            $"Temporary upgrade set: player={id}, attribute={attribute.Name}, level={level}.");
        return true;
    }

    /// <summary>
    /// The entry is removed even if the player has no avatar. In that case no level is written
    /// back.
    /// </summary>
    internal bool ClearTemporary(string id, int index)
    {
        if (!CanEdit || string.IsNullOrEmpty(id) || index < 0 || index >= Attributes.Length
            || !temporary.Remove((id, index), out var entry))
        {
            return false;
        }
        var attribute = Attributes[index];
        var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
        if (avatar)
        {
            var current = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
            SetPlayerLevel(
                attribute, avatar, id, current, Math.Min(entry.Original, attribute.Maximum), null);
        }
        logger.LogInfo($"Temporary upgrade cleared: player={id}, attribute={attribute.Name}.");
        return true;
    }

    internal bool ClearAllTemporary()
    {
        if (!CanEdit || temporary.Count == 0)
        {
            return false;
        }
        // Keys are copied first because ClearTemporary removes entries from the dictionary while
        // the loop runs.
        foreach (var (id, index) in temporary.Keys.ToArray())
        {
            ClearTemporary(id, index);
        }
        return true;
    }

    internal bool HasTemporary(int index, string id) => temporary.ContainsKey((id, index));

    /// <summary>
    /// True when any shared mode, cap, team level or override is in use. Each of these depends on
    /// per-player ids.
    /// </summary>
    internal bool RequiresPlayerIdentity =>
        Shared || temporary.Count > 0
        || rules.Any(rule => rule.Limit > 0 || rule.TeamLevel.HasValue);

    /// <summary>
    /// Scans connected players only, and a missing entry counts as level 0. For example, levels 1
    /// and 4 give (1, 4, 2). Returns (0, 0, 0) outside a run or when nobody is connected.
    /// </summary>
    internal (int Lowest, int Highest, int Count) Read(int index)
    {
        if (!InRun || !StatsManager.instance)
        {
            return default;
        }
        var levels = Attributes[index].Levels(StatsManager.instance);
        var lowest = int.MaxValue;
        var highest = 0;
        var count = 0;
        foreach (var (_, id) in Players())
        {
            var level = levels.GetValueOrDefault(id);
            lowest = Math.Min(lowest, level);
            highest = Math.Max(highest, level);
            count++;
        }
        return count == 0 ? default : (lowest, highest, count);
    }

    /// <summary>
    /// Each edit is a (level, cap) pair in Attributes order, where null means unchanged. All pairs
    /// are checked before any change is made.
    /// </summary>
    internal bool Apply(bool shared, (int?, int?)[] edits)
    {
        RefreshSession();
        if (!CanEdit || edits.Length != Attributes.Length || !Players().Any())
        {
            return false;
        }
        for (var index = 0; index < edits.Length; index++)
        {
            var maximum = Attributes[index].Maximum;
            var (level, limit) = edits[index];
            // A null level or cap passes these checks, because a lifted comparison with null is
            // false.
            if (level < 0 || level > maximum || limit < 0 || limit > maximum)
            {
                return false;
            }
        }
        // True only when this call switches shared mode on.
        var enteringShared = shared && !Shared;
        for (var index = 0; index < edits.Length; index++)
        {
            var (level, limit) = edits[index];
            var rule = rules[index];
            if (limit.HasValue)
            {
                rule.Limit = limit.Value;
            }
            // Checked in order: an explicit level, then a missing shared team level taken from the
            // host, then a recompute when entering shared mode or changing a shared cap, then a
            // cap-only enforcement. For example, entering shared mode with the host at 6 and a cap
            // of 4 sets every player to 4.
            if (level.HasValue)
            {
                SetTeamLevel(index, ClampLevel(level.Value, rule.Limit));
            }
            else if (shared && !rule.TeamLevel.HasValue)
            {
                SetTeamLevel(index, ClampLevel(HostLevel(index), rule.Limit));
            }
            else if (enteringShared || shared && limit.HasValue)
            {
                var teamLevel = enteringShared ? HostLevel(index) : rule.TeamLevel ?? HostLevel(index);
                SetTeamLevel(index, ClampLevel(teamLevel, rule.Limit));
            }
            else if (limit.HasValue)
            {
                ApplyIndividualCap(index);
            }
        }
        // Settings are persisted only after every level is applied, and only the edited caps are
        // saved.
        shareUpgrades.Value = shared;
        for (var index = 0; index < edits.Length; index++)
        {
            if (edits[index].Item2.HasValue)
            {
                savedLimits[index].Value = rules[index].Limit;
            }
        }
        var edited = edits.Count(edit => edit.Item1.HasValue || edit.Item2.HasValue);
        logger.LogInfo($"Team upgrade settings applied: shared={shared}, edited={edited}.");
        return true;
    }

    /// <summary>
    /// Also lowers a stored team level above the new cap. Connected players over the cap get the
    /// RPC path. Every dictionary entry, including players who are not connected, is then clamped
    /// directly.
    /// </summary>
    private void ApplyIndividualCap(int index)
    {
        var rule = rules[index];
        if (rule.TeamLevel is int teamLevel)
        {
            rule.TeamLevel = ClampLevel(teamLevel, rule.Limit);
        }
        if (rule.Limit == 0)
        {
            return;
        }
        var attribute = Attributes[index];
        var levels = attribute.Levels(StatsManager.instance);
        foreach (var (avatar, id) in Players())
        {
            var level = levels.GetValueOrDefault(id);
            if (level > rule.Limit)
            {
                SetPlayerLevel(attribute, avatar, id, level, rule.Limit, null);
            }
        }
        foreach (var key in levels.Keys.ToArray())
        {
            levels[key] = ClampLevel(levels[key], rule.Limit);
        }
    }

    /// <summary>
    /// A cap of 0 or less means no cap. For example, (7, 5) gives 5 and (7, 0) gives 7.
    /// </summary>
    internal static int ClampLevel(int level, int limit) =>
        limit <= 0 ? level : Math.Min(level, limit);

    /// <summary>
    /// The seen set handles each id once per call. Players with an override are skipped. The
    /// purchaser's pre-purchase health is passed on only when their level actually changes;
    /// otherwise only their stat is synced.
    /// </summary>
    private void SetTeamLevel(int index, int level, string purchaser = null, int? previousHealth = null)
    {
        var attribute = Attributes[index];
        var levels = attribute.Levels(StatsManager.instance);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (avatar, id) in Players())
        {
            if (!seen.Add(id) || HasTemporary(index, id))
            {
                continue;
            }
            var current = levels.GetValueOrDefault(id);
            if (current != level)
            {
                SetPlayerLevel(
                    attribute, avatar, id, current, level, id == purchaser ? previousHealth : null);
            }
            else if (id == purchaser)
            {
                PunManager.instance.UpdateStat(attribute.Stat, id, level);
            }
        }
        // Ids with no connected avatar, including names known to StatsManager but missing from
        // this dictionary, are written directly. When the level is 0, connected ids are written
        // here too.
        foreach (var key in levels.Keys.Union(StatsManager.instance.playerNames.Keys).ToArray())
        {
            if (!HasTemporary(index, key) && (!seen.Contains(key) || level == 0))
            {
                levels[key] = level;
            }
        }
        // Recorded last, after every player has been updated.
        rules[index].TeamLevel = level;
    }

    /// <summary>
    /// The upgrade command receives the difference between the previous level and the new one.
    /// Health instead receives an absolute maximum of 100 + 20 per level, for example 160 at level
    /// 3. Current health is capped at that maximum, with the pre-purchase health preferred when it
    /// is given.
    /// </summary>
    private void SetPlayerLevel(
        Attribute attribute, PlayerAvatar avatar, string id, int previous, int level, int? previousHealth)
    {
        var punManager = PunManager.instance;
        // Players still late joining get no effect RPCs, only the stat update and the dictionary
        // write below.
        var joining = multiplayer && (LateJoining.Instance?.IsJoining(avatar) ?? false);
        var change = level - previous;
        if (attribute.IsHealth)
        {
            // Health is changed only after the game has marked it as set and both reflected fields
            // were found.
            if (!joining && avatar.playerHealth
                && HealthSet?.GetValue(avatar.playerHealth) is true
                && Health?.GetValue(avatar.playerHealth) is int health)
            {
                var maximum = 100 + 20 * level;
                var current = Math.Min(previousHealth ?? health, maximum);
                if (multiplayer)
                {
                    avatar.photonView.RPC("UpdateHealthRPC", RpcTarget.All, current, maximum, false, false);
                }
                else
                {
                    avatar.playerHealth.UpdateHealthRPC(current, maximum, false, false, default);
                }
            }
        }
        else if (!joining)
        {
            if (multiplayer)
            {
                punManager.GetComponent<PhotonView>().RPC(
                    "TesterUpgradeCommandRPC", RpcTarget.All, id, attribute.Name, change);
            }
            else
            {
                punManager.TesterUpgradeCommandRPC(id, attribute.Name, change, default);
            }
        }
        // Runs for every attribute and for joining players too, so the stored level always matches
        // the target.
        punManager.UpdateStat(attribute.Stat, id, level);
        attribute.Levels(StatsManager.instance)[id] = level;
    }

    /// <summary>
    /// A lazy iterator, so it is evaluated again on every enumeration. Online, it skips avatars
    /// without a PhotonView or whose owner is missing or inactive. Avatars with an empty id are
    /// never yielded.
    /// </summary>
    private static IEnumerable<(PlayerAvatar, string)> Players()
    {
        if (!GameDirector.instance || !GameManager.instance)
        {
            yield break;
        }
        var online = GameManager.Multiplayer();
        foreach (var avatar in SemiFunc.PlayerGetAll())
        {
            if (!avatar)
            {
                continue;
            }
            if (online)
            {
                if (!avatar.photonView)
                {
                    continue;
                }
                var owner = avatar.photonView.Owner;
                if (owner == null || owner.IsInactive)
                {
                    continue;
                }
            }
            var id = SemiFunc.PlayerGetSteamID(avatar);
            if (!string.IsNullOrEmpty(id))
            {
                yield return (avatar, id);
            }
        }
    }

    /// <summary>
    /// Runs only with host authority and when a rule needs per-player ids. While a level is still
    /// generating, every attribute is processed; otherwise only shared attributes that have no team
    /// level yet.
    /// </summary>
    internal void PrepareNativeSnapshot()
    {
        if (!HasAuthority || !StatsManager.instance || !RequiresPlayerIdentity)
        {
            return;
        }
        RefreshSession();
        var generating = InRun && LevelGenerator.Instance && !LevelGenerator.Instance.Generated;
        var players = Players().ToArray();
        for (var index = 0; index < Attributes.Length; index++)
        {
            var rule = rules[index];
            if (!generating && (!Shared || rule.TeamLevel.HasValue))
            {
                continue;
            }
            var levels = Attributes[index].Levels(StatsManager.instance);
            if (Shared)
            {
                // With no team level, the highest stored value is used, or 0 if the dictionary is
                // empty. The result is clamped to the cap and written to every known id that has
                // no override.
                var level = ClampLevel(
                    rule.TeamLevel ?? levels.Values.DefaultIfEmpty().Max(), rule.Limit);
                rule.TeamLevel = level;
                foreach (var key in levels.Keys.Union(StatsManager.instance.playerNames.Keys).ToArray())
                {
                    if (!HasTemporary(index, key))
                    {
                        levels[key] = level;
                    }
                }
            }
            else if (rule.Limit > 0)
            {
                foreach (var key in levels.Keys.ToArray())
                {
                    levels[key] = ClampLevel(levels[key], rule.Limit);
                }
            }
            // The player list was captured once before the loop, so all attributes see the same
            // players.
            foreach (var (_, id) in players)
            {
                PreparePlayer(index, id, false);
            }
        }
    }

    /// <summary>
    /// Sets every attribute for one avatar's id without broadcasting. Host only, inside a run.
    /// </summary>
    internal void PreparePlayer(PlayerAvatar avatar)
    {
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (!HasAuthority || !InRun || !StatsManager.instance || string.IsNullOrEmpty(id))
        {
            return;
        }
        RefreshSession();
        for (var index = 0; index < Attributes.Length; index++)
        {
            PreparePlayer(index, id, false);
        }
    }

    /// <summary>
    /// Ignores banned, local and inactive players. Photon's UserId serves as the key into the level
    /// dictionaries, and every attribute is broadcast.
    /// </summary>
    internal void OnPlayerEntered(Player player)
    {
        if (PlayerBans.Instance?.IsBanned(player) ?? false)
        {
            return;
        }
        if (!HasAuthority || !InRun || !StatsManager.instance || !PunManager.instance
            || player.IsLocal || player.IsInactive || string.IsNullOrEmpty(player.UserId))
        {
            return;
        }
        if (!PunManager.instance.TryGetComponent<PhotonView>(out var view) || view.ViewID == 0)
        {
            return;
        }
        RefreshSession();
        for (var index = 0; index < Attributes.Length; index++)
        {
            PreparePlayer(index, player.UserId, true);
        }
    }

    /// <summary>
    /// Returns the local player's level, or 0 when there is no local avatar or id.
    /// </summary>
    private static int HostLevel(int index)
    {
        var levels = Attributes[index].Levels(StatsManager.instance);
        var avatar = SemiFunc.PlayerAvatarLocal();
        var id = avatar ? SemiFunc.PlayerGetSteamID(avatar) : string.Empty;
        return string.IsNullOrEmpty(id) ? 0 : levels.GetValueOrDefault(id);
    }

    /// <summary>
    /// The target is the override capped at Maximum. Otherwise it is the clamped host level in
    /// shared mode, the player's stored level if present, or else the team level (or 0). For
    /// example, in shared mode with the host at 5, a cap of 3 and an unknown player, the target is
    /// 3.
    /// </summary>
    private void PreparePlayer(int index, string id, bool broadcast)
    {
        var rule = rules[index];
        var attribute = Attributes[index];
        var levels = attribute.Levels(StatsManager.instance);
        var known = levels.TryGetValue(id, out var current);
        var level = temporary.TryGetValue((id, index), out var entry)
            ? Math.Min(entry.Level, attribute.Maximum)
            : ClampLevel(
                Shared ? HostLevel(index) : known ? current : rule.TeamLevel ?? current,
                rule.Limit);
        // Without broadcasting, an unchanged level needs no write. With broadcasting, the stat is
        // still sent when a team level exists or when a capped player is already known.
        if (level == current
            && (!broadcast || !rule.TeamLevel.HasValue && (!known || rule.Limit <= 0)))
        {
            return;
        }
        if (broadcast)
        {
            PunManager.instance.UpdateStat(attribute.Stat, id, level);
        }
        levels[id] = level;
    }

    /// <summary>
    /// Returns the first attribute whose item component is on the item, or -1 for items that are
    /// not player upgrades.
    /// </summary>
    private static int FindAttribute(ItemUpgrade item)
    {
        if (!item.isPlayerUpgrade)
        {
            return -1;
        }
        for (var index = 0; index < Attributes.Length; index++)
        {
            if (item.GetComponent(Attributes[index].ItemType))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Captures the attribute index, the player id, the level before use and, for health, the
    /// current health. FinishPurchase compares against these after the game applies the item.
    /// Returns null when no shared mode or relevant cap applies.
    /// </summary>
    internal (int, string, int, int?)? ReadPurchase(ItemUpgrade item, ItemToggle toggle)
    {
        if (!HasAuthority || !InRun || !StatsManager.instance || !PunManager.instance
            || !Shared && !rules.Any(rule => rule.Limit > 0))
        {
            return null;
        }
        RefreshSession();
        var index = FindAttribute(item);
        // The buyer comes from the toggle's reflected Photon id. A missing field also yields null.
        if (index < 0 || !Shared && rules[index].Limit == 0
            || TogglePlayer?.GetValue(toggle) is not int photonId)
        {
            return null;
        }
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(photonId);
        if (!avatar
            || multiplayer && (!avatar.photonView
                || avatar.photonView.Owner == null || avatar.photonView.Owner.IsInactive))
        {
            return null;
        }
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        var attribute = Attributes[index];
        var before = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
        int? health = attribute.IsHealth && avatar.playerHealth
            ? Health?.GetValue(avatar.playerHealth) as int?
            : null;
        return (index, id, before, health);
    }

    /// <summary>
    /// Does nothing unless the buyer's level rose, which means the game applied the item.
    /// </summary>
    internal void FinishPurchase(int index, string id, int before, int? health)
    {
        var levels = Attributes[index].Levels(StatsManager.instance);
        if (levels.GetValueOrDefault(id) <= before)
        {
            return;
        }
        var rule = rules[index];
        try
        {
            if (Shared)
            {
                // The team advances one step from its level, or from the buyer's previous level.
                // When the cap blocks the step, the buyer's previous health is passed so the
                // item's health gain is undone along with the level.
                var current = rule.TeamLevel ?? before;
                var next = NextSharedLevel(current, rule.Limit);
                SetTeamLevel(index, next, id, next != current ? null : health);
            }
            else if (rule.Limit > 0 && levels[id] > rule.Limit)
            {
                var avatar = SemiFunc.PlayerAvatarGetFromSteamID(id);
                if (avatar)
                {
                    SetPlayerLevel(Attributes[index], avatar, id, levels[id], rule.Limit, health);
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError($"Could not share {Attributes[index].Name} after item use: {exception}");
        }
    }

    /// <summary>
    /// For example, (4, 5) gives 5, (5, 5) stays 5 and (7, 0) gives 8. At int.MaxValue the value is
    /// returned unchanged instead of overflowing.
    /// </summary>
    internal static int NextSharedLevel(int current, int limit) =>
        (limit <= 0 || current < limit) && current != int.MaxValue ? current + 1 : current;

    /// <summary>
    /// Sets the arriving player's levels, then sends UpdateStatRPC to that player only, for
    /// attributes that have an active rule or an override.
    /// </summary>
    internal void SyncFinishingArrival(PlayerAvatar avatar, Player player)
    {
        if (!RequiresPlayerIdentity)
        {
            return;
        }
        var id = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        PreparePlayer(avatar);
        var view = PunManager.instance.GetComponent<PhotonView>();
        for (var index = 0; index < Attributes.Length; index++)
        {
            if (Shared || rules[index].TeamLevel.HasValue || rules[index].Limit != 0
                || HasTemporary(index, id))
            {
                var attribute = Attributes[index];
                var level = attribute.Levels(StatsManager.instance).GetValueOrDefault(id);
                view.RPC("UpdateStatRPC", player, attribute.Stat, id, level);
            }
        }
        logger.LogInfo(
            $"Team upgrade sync: actor={player.ActorNumber}, shared={Shared}, attributes={Attributes.Length}.");
    }

    /// <summary>
    /// Only drops the overrides. The levels they set stay in the dictionaries.
    /// </summary>
    internal void Dispose()
    {
        temporary.Clear();
    }

    /// <summary>
    /// This order sets the index used by rules, savedLimits, Apply edits and the AdoptHostRules
    /// array. Name is also the config key prefix and the stat name suffix.
    /// </summary>
    internal static readonly Attribute[] Attributes =
    {
        new Attribute("Health", typeof(ItemUpgradePlayerHealth), stats => stats.playerUpgradeHealth, 100),
        new Attribute("Stamina", typeof(ItemUpgradePlayerEnergy), stats => stats.playerUpgradeStamina, 100),
        new Attribute("Strength", typeof(ItemUpgradePlayerGrabStrength), stats => stats.playerUpgradeStrength, 100),
        new Attribute("Speed", typeof(ItemUpgradePlayerSprintSpeed), stats => stats.playerUpgradeSpeed, 100),
        new Attribute("Range", typeof(ItemUpgradePlayerGrabRange), stats => stats.playerUpgradeRange, 100),
        new Attribute("ExtraJump", typeof(ItemUpgradePlayerExtraJump), stats => stats.playerUpgradeExtraJump, 100),
        new Attribute("Throw", typeof(ItemUpgradePlayerGrabThrow), stats => stats.playerUpgradeThrow, 100),
        new Attribute("Launch", typeof(ItemUpgradePlayerTumbleLaunch), stats => stats.playerUpgradeLaunch, 100),
        new Attribute("CrouchRest", typeof(ItemUpgradePlayerCrouchRest), stats => stats.playerUpgradeCrouchRest, 100),
        new Attribute("TumbleClimb", typeof(ItemUpgradePlayerTumbleClimb), stats => stats.playerUpgradeTumbleClimb, 100),
        new Attribute("TumbleWings", typeof(ItemUpgradePlayerTumbleWings), stats => stats.playerUpgradeTumbleWings, 100),
        new Attribute("DeathHeadBattery", typeof(ItemUpgradeDeathHeadBattery), stats => stats.playerUpgradeDeathHeadBattery, 100),
        new Attribute("MapPlayerCount", typeof(ItemUpgradeMapPlayerCount), stats => stats.playerUpgradeMapPlayerCount, 1),
    };

    /// <summary>
    /// Private fields are looked up by name and may be null. Users access them with
    /// null-conditional calls.
    /// </summary>
    private static readonly FieldInfo Health = AccessTools.Field(typeof(PlayerHealth), "health");
    private static readonly FieldInfo HealthSet = AccessTools.Field(typeof(PlayerHealth), "healthSet");
    private static readonly FieldInfo TogglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");

    /// <summary>
    /// Describes one upgrade type: the item component that grants it and how to reach its
    /// per-player level dictionary.
    /// </summary>
    internal sealed class Attribute
    {
        internal readonly string Name;
        internal readonly Type ItemType;
        /// <summary>
        /// Selects the StatsManager dictionary that maps player id to level.
        /// </summary>
        internal readonly Func<StatsManager, Dictionary<string, int>> Levels;
        internal readonly int Maximum;

        internal Attribute(
            string name, Type itemType, Func<StatsManager, Dictionary<string, int>> levels, int maximum = 100)
        {
            Name = name;
            ItemType = itemType;
            Levels = levels;
            Maximum = maximum;
        }

        /// <summary>
        /// Forms the stat name sent with UpdateStat, for example playerUpgradeHealth.
        /// </summary>
        internal string Stat => "playerUpgrade" + Name;

        /// <summary>
        /// Health gets its own update path in SetPlayerLevel.
        /// </summary>
        internal bool IsHealth => Name == "Health";
    }

    /// <summary>
    /// A Limit of 0 means no cap. A null TeamLevel means no shared level has been decided yet.
    /// </summary>
    internal sealed class Rule
    {
        internal int Limit;
        internal int? TeamLevel;
    }
}
