/*
 * Builds a UI Toolkit page that lists the enemies spawned in the current level and offers kill,
 * freeze, protect and go-to actions per row and in bulk, plus a slider for the next level's spawn
 * multiplier. Refresh rebuilds a snapshot of eligible enemies from the enemy director and works
 * out each entry's permissions. Filter narrows that snapshot by the search text into the list that
 * backs a virtualized ListView, whose recycled rows are filled by BindRow and cleared by
 * UnbindRow. When a room admin request is possible, each action is first sent by Photon view id;
 * otherwise it acts locally after checking the target is still spawned. Each action then refreshes
 * the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
using static RoomTools.UI.Controls.Buttons;
using Buttons = RoomTools.UI.Controls.Buttons;
using UiStyle = RoomTools.UI.Styling.UiStyle;

namespace RoomTools.Features.Enemies;

internal sealed class EnemiesPage : VisualElement
{
    /// <summary>
    /// Width of the action column, shared by the header and every row through MakeColumns, and part
    /// of the 260 + ActionWidth threshold at which the layout stacks.
    /// </summary>
    const int ActionWidth = 456;
    readonly UiText text;
    readonly SliderInt multiplier;
    readonly TextField search;
    readonly Button killAll;
    readonly Button freezeAll;
    readonly Label count;
    readonly ListView list;
    readonly EnemyHealthSync healthSync;
    readonly ManualLogSource logger;
    readonly Action<string, bool> notify;
    /// <summary>
    /// Filtered items the ListView draws. BindRow indexes into it directly, so its contents change
    /// only together with list.RefreshItems in Filter.
    /// </summary>
    readonly List<(EnemyParent Target, Enemy Body, EnemyHealth Health, string Name,
        string HealthText, int? Distance, bool CanKill, bool CanProtect, bool Protected,
        bool CanFreeze, bool Frozen)> entries = [];
    /// <summary>
    /// Every eligible enemy from the last Refresh, before search filtering. The bulk actions read
    /// this list, so they also reach enemies that the search hides.
    /// </summary>
    readonly List<(EnemyParent Target, Enemy Body, EnemyHealth Health, string Name,
        string HealthText, int? Distance, bool CanKill, bool CanProtect, bool Protected,
        bool CanFreeze, bool Frozen)> snapshot = [];
    /// <summary>
    /// Layout chosen by the header's FitToList callback; BindRow applies it to rows as they are
    /// recycled.
    /// </summary>
    bool compact;

    internal EnemiesPage(UiText text, ConfigEntry<int> spawnMultiplier,
        EnemyHealthSync healthSync, ManualLogSource logger, Action<string, bool> notify)
    {
        this.text = text;
        this.healthSync = healthSync;
        this.logger = logger;
        this.notify = notify;
        style.flexGrow = 1;
        style.minHeight = 0;
        var card = UiStyle.MakeCard();
        card.style.flexShrink = 0;
        Add(card);
        (multiplier, var valueLabel) = card.AddSliderRow(text["enemySpawnMultiplier"],
            spawnMultiplier.Value, 1, 5, LevelCountText, value =>
            {
                // Drops the slider value unless a multiplier exists and the local player may
                // configure it.
                if (EnemyControls.SpawnMultiplier != null && EnemyControls.CanConfigure)
                    spawnMultiplier.Value = value;
            });
        multiplier.tooltip = text["enemySpawnNextLevel"];
        // The readout is redrawn every 500 ms from RoomStateSync.Read, so it can show the room's
        // value rather than the slider's local value.
        multiplier.schedule.Execute(() =>
            multiplier.SetSliderReadout(valueLabel, RoomStateSync.Read(spawnMultiplier),
                LevelCountText)).Every(500);
        var footnote = UiStyle.MakeLabel(text["enemySpawnNextLevel"], 11, UiStyle.Muted);
        footnote.style.whiteSpace = WhiteSpace.Normal;
        card.Add(footnote);
        var page = UiStyle.MakeCard();
        page.style.flexGrow = 1;
        page.style.minHeight = 0;
        page.style.marginBottom = 0;
        Add(page);
        var bulk = UiStyle.MakeActionRow();
        bulk.style.flexShrink = 0;
        bulk.style.marginBottom = 4;
        page.Add(bulk);
        search = bulk.AddSearch(text["enemySearch"]);
        search.style.minWidth = 130;
        search.style.marginRight = 8;
        search.style.marginBottom = 4;
        freezeAll = MakeButton(text["enemyFreezeAll"], ToggleFreezeAll,
            UiStyle.Surface, UiStyle.Accent);
        freezeAll.style.marginBottom = 4;
        freezeAll.tooltip = text["enemyFreezeAllHint"];
        bulk.Add(freezeAll);
        // This button has no direct action: a click opens a confirmation overlay that calls
        // KillAll. ResetConfirmation dismisses the overlay when the search changes or nothing is
        // killable.
        killAll = MakeButton(text["enemyKillAll"], null, ButtonTone.Destructive);
        killAll.style.marginBottom = 4;
        killAll.style.marginLeft = 8;
        killAll.tooltip = text["enemyKillAllHint"];
        killAll.clicked += () => ConfirmationOverlay.Show(killAll, text["enemyConfirmKillAll"],
            KillAll, text["enemyKillAllHint"], false);
        bulk.Add(killAll);
        count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        count.style.marginBottom = 6;
        page.Add(count);
        var header = MakeColumns(text, true);
        page.Add(header);
        list = new ListView
        {
            itemsSource = entries,
            fixedItemHeight = 39,
            selectionType = SelectionType.None,
            makeItem = () => new EnemyRow(text, kill: row => KillOne(row.Target, row.TargetHealth),
                protect: row => ToggleProtection(row.Target, row.TargetHealth),
                freeze: ToggleFreeze, goTo: GoTo),
            bindItem = BindRow,
            unbindItem = UnbindRow
        };
        list.style.flexGrow = 1;
        list.style.minHeight = 0;
        list.StyleListView();
        page.Add(list);
        // When the width no longer fits 260 + ActionWidth, the callback stores the stacked state
        // and rearranges the rows already created; rows bound later pick it up in BindRow.
        header.FitToList(list, 260 + ActionWidth, stacked =>
        {
            compact = stacked;
            list.Query<EnemyRow>().ForEach(row => row.Cells.Arrange(compact));
        });
        // A new search dismisses any pending kill-all confirmation and scrolls back to the first
        // match, if there is one.
        search.RegisterValueChangedCallback(_ =>
        {
            ResetConfirmation();
            Filter();
            if (entries.Count > 0) list.ScrollToItem(0);
        });
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    /// <summary>
    /// Header and rows share these widths (72 for health, 65 for distance) so the columns line up.
    /// With heading false, the captions are empty.
    /// </summary>
    static ObjectListColumns MakeColumns(UiText text, bool heading) => new(ActionWidth, heading,
        heading ? text["sceneObjectName"] : string.Empty,
        heading ? text["sceneObjectActions"] : string.Empty,
        (72, heading ? text["labelsHealth"] : string.Empty),
        (65, heading ? text["sceneObjectDistance"] : string.Empty));

    internal void Refresh()
    {
        // The slider stays usable for admins who can only send requests, even when local
        // configuration is not allowed.
        multiplier.SetControlEnabled(EnemyControls.SpawnMultiplier != null &&
            (EnemyControls.CanConfigure || RoomAdmins.Instance?.CanRequest == true));
        var admin = RoomAdmins.Instance?.CanRequest == true;
        // An admin request flag turns on every permission flag below, whatever the per-enemy
        // checks return.
        var directControls = EnemyControls.CanKillInLevel || admin;
        var director = EnemyDirector.instance;
        var local = SceneItems.CanRead ? SemiFunc.PlayerAvatarLocal() : null;
        snapshot.Clear();
        // Enemies are listed only when the scene is readable, the run is in a level and a director
        // exists; otherwise the snapshot stays empty.
        if (SceneItems.CanRead && SemiFunc.RunIsLevel() && director)
            foreach (var parent in director.enemiesSpawned)
            {
                // The `is not {} body || !body` pair rejects both a C# null and a destroyed Unity
                // object.
                if (!EnemyHealthSync.IsSpawned(parent) || !parent.isActiveAndEnabled ||
                    parent.GetComponentInChildren<Enemy>() is not {} body || !body) continue;
                body.TryGetComponent(out EnemyHealth health);
                if (EnemyControls.IsDyingOrDead(health)) continue;
                var origin = body.CenterTransform ? body.CenterTransform : body.transform;
                // Distance is the straight-line world distance rounded to an integer (12.6 becomes
                // 13). It is null when there is no local avatar and then shows as "—".
                int? distance = !local ? null
                    : Mathf.RoundToInt(Vector3.Distance(local.transform.position, origin.position));
                var point = health ? healthSync.Read(health) : null;
                // The two health values read from the sync are joined as "a/b", e.g. (40, 100)
                // gives "40/100". "—" is used when the enemy has no health component or no
                // reading.
                var healthText = point is {} value ? $"{value.Item1}/{value.Item2}" : "—";
                snapshot.Add((parent, body, health, text.EnemyName(parent,
                    parent.gameObject.name), healthText, distance,
                    (directControls && EnemyControls.CanKill(health)) || admin,
                    (directControls && EnemyControls.CanProtect(health)) || admin,
                    EnemyControls.IsProtected(health),
                    (directControls && EnemyControls.CanFreeze(parent, body, health)) || admin,
                    EnemyControls.IsFrozen(body)));
            }
        // Dismisses the kill-all confirmation when no enemy is killable any more, so the
        // confirmation cannot act on an empty set.
        if (!snapshot.Any(entry => entry.CanKill)) ResetConfirmation();
        killAll.SetControlEnabled(snapshot.Any(entry => entry.CanKill));
        bool anyTarget = snapshot.Any(entry => entry.CanFreeze);
        // True only if something is freezable and every freezable entry is frozen. With three
        // freezable entries of which two are frozen, it is false and the button offers Freeze all.
        bool allFrozen = anyTarget && !snapshot.Any(entry =>
            entry.CanFreeze && !entry.Frozen);
        freezeAll.text = text[allFrozen ? "enemyUnfreezeAll" : "enemyFreezeAll"];
        freezeAll.SetButtonSelected(allFrozen, UiStyle.Surface, UiStyle.AccentBackground);
        freezeAll.SetControlEnabled(anyTarget);
        Filter();
    }

    void Filter()
    {
        var query = search.value?.Trim() ?? string.Empty;
        // Matches the localized display name with the current culture, or the internal enemyName
        // ordinally; both ignore case.
        var filtered = query.Length == 0 ? snapshot : snapshot.Where(entry =>
            entry.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            (entry.Target.enemyName?.Contains(query, StringComparison.OrdinalIgnoreCase) ??
             false)).ToList();
        // Value tuples compare field by field, so the rows are rebound only when a shown value,
        // permission or reference actually changed.
        if (!entries.SequenceEqual(filtered))
        {
            entries.Clear();
            entries.AddRange(filtered);
            list.RefreshItems();
        }
        // Separates an empty level from a search with no matches before showing the count.
        count.text = snapshot.Count == 0 ? text["enemyListEmpty"]
            : entries.Count == 0 ? text["enemySearchEmpty"]
            : text.Format("enemyListCount", entries.Count);
    }

    /// <summary>
    /// Rows are recycled, so every text, tooltip and enabled state is set on each bind. The target
    /// references are copied in so the row's buttons act on this entry.
    /// </summary>
    void BindRow(VisualElement element, int index)
    {
        var row = (EnemyRow)element;
        var data = entries[index];
        row.Target = data.Target;
        row.TargetBody = data.Body;
        row.TargetHealth = data.Health;
        row.Cells.Arrange(compact);
        row.Cells.NameLabel.text = row.Cells.NameLabel.tooltip = data.Name;
        row.Cells.Metrics[0].text = data.HealthText;
        row.Cells.Metrics[0].tooltip = text["labelsEnemyHealth"];
        row.Cells.Metrics[1].text = data.Distance is {} distance
            ? text.Format("sceneItemDistance", distance) : "—";
        row.Freeze.text = text[data.Frozen ? "enemyUnfreeze" : "enemyFreeze"];
        row.Freeze.tooltip = row.Freeze.text;
        row.Freeze.SetButtonSelected(data.Frozen, UiStyle.Surface, UiStyle.AccentBackground);
        row.Freeze.SetControlEnabled(data.CanFreeze);
        row.Protection.SetButtonSelected(data.Protected, UiStyle.Surface,
            UiStyle.AccentBackground);
        row.Protection.SetControlEnabled(data.CanProtect);
        row.Protection.tooltip = text[data.Protected
            ? "enemyRemoveProtection" : "sceneItemInvincible"];
        // Go-to is checked at bind time rather than stored in the snapshot. Admins can always
        // request it.
        bool action = PlayerRoster.CanMoveNear(data.Body) ||
            RoomAdmins.Instance?.CanRequest == true;
        row.GoTo.SetControlEnabled(action);
        row.GoTo.tooltip = text[action ? "sceneObjectGoTo" : "playerActionUnavailable"];
        row.Kill.SetControlEnabled(data.CanKill);
        row.Kill.tooltip = data.Protected ? text["enemyRemoveProtection"] : row.Kill.text;
    }

    /// <summary>
    /// Clears the references so a recycled or hidden row does not keep a destroyed enemy alive or
    /// act on it.
    /// </summary>
    static void UnbindRow(VisualElement element, int _)
    {
        var row = (EnemyRow)element;
        row.Target = null;
        row.TargetBody = null;
        row.TargetHealth = null;
    }

    /// <summary>
    /// An admin request takes over when possible. Otherwise TryMoveNear returns an error text key,
    /// or null on success, which reports "playerMoveSent".
    /// </summary>
    void GoTo(EnemyRow row)
    {
        if (SendAdmin(row, RoomAdmins.WorldAction.EnemyGoTo)) return;
        var error = PlayerRoster.TryMoveNear(row.TargetBody);
        notify(text[error ?? "playerMoveSent"], error == null);
        Refresh();
    }

    void ToggleProtection(EnemyParent target, EnemyHealth health)
    {
        // Passing a null body means the view id can come only from the parent.
        if (SendAdmin(target, null, RoomAdmins.WorldAction.EnemyProtect)) return;
        var protect = !EnemyControls.IsProtected(health);
        // The short-circuit calls SetProtected only while the target is still editable, so a stale
        // row reports "unavailable".
        var changed = CanEditTarget(target) && EnemyControls.SetProtected(health, protect);
        var key = changed ? protect ? "enemyProtected" : "enemyProtectionRemoved"
            : "enemyProtectionUnavailable";
        notify(text[key], changed);
        Refresh();
    }

    void ToggleFreeze(EnemyRow row)
    {
        if (SendAdmin(row, RoomAdmins.WorldAction.EnemyFreeze)) return;
        var freeze = !EnemyControls.IsFrozen(row.TargetBody);
        var changed = CanEditTarget(row.Target) && EnemyControls.SetFrozen(row.Target,
            row.TargetBody, row.TargetHealth, freeze);
        // A single freeze reports a count of 1 through the same format string as the bulk action.
        notify(changed ? text.Format(freeze ? "enemiesFrozen" : "enemiesUnfrozen", 1)
            : text["enemyFreezeUnavailable"], changed);
        Refresh();
    }

    void ToggleFreezeAll()
    {
        // Refreshing first makes the direction and the id list reflect current state rather than
        // the last bind.
        Refresh();
        if (RoomAdmins.Instance is { CanRequest: true } admin)
        {
            // The direction is freeze if any freezable enemy is unfrozen, otherwise unfreeze all.
            bool freeze = snapshot.Any(entry => entry.CanFreeze && !entry.Frozen);
            // Entries without a Photon view give id 0 and are dropped from the batch.
            var ids = snapshot.Where(entry => entry.CanFreeze)
                .Select(entry => EnemyViewId(entry.Target, entry.Body))
                .Where(id => id > 0).ToArray();
            var key = admin.SendWorldBatch(ids, freeze
                ? RoomAdmins.WorldAction.EnemyFreeze : RoomAdmins.WorldAction.EnemyUnfreeze);
            notify(text[key], key == "adminRequestSent");
            return;
        }
        bool freezeTargets = snapshot.Any(entry => entry.CanFreeze && !entry.Frozen);
        int changed = 0;
        foreach (var entry in snapshot)
            if (entry.CanFreeze && entry.Frozen != freezeTargets && EnemyControls.SetFrozen(
                    entry.Target, entry.Body, entry.Health, freezeTargets)) changed++;
        notify(changed > 0 ? text.Format(freezeTargets ? "enemiesFrozen" : "enemiesUnfrozen",
            changed) : text["enemyFreezeUnavailable"], changed > 0);
        Refresh();
    }

    void KillOne(EnemyParent target, EnemyHealth health)
    {
        if (SendAdmin(target, null, RoomAdmins.WorldAction.EnemyKill)) return;
        bool killed = TryKill(target, health);
        notify(text[killed ? "enemyKilled" : "enemyKillUnavailable"], killed);
        Refresh();
    }

    /// <summary>
    /// Prefers the parent's PhotonView, then the body's. A result of 0 means no view, which callers
    /// treat as no admin route.
    /// </summary>
    static int EnemyViewId(EnemyParent parent, Enemy body)
    {
        if (parent && parent.TryGetComponent<Photon.Pun.PhotonView>(out var view))
            return view.ViewID;
        return body && body.TryGetComponent<Photon.Pun.PhotonView>(out var bodyView)
            ? bodyView.ViewID : 0;
    }

    bool SendAdmin(EnemyRow row, RoomAdmins.WorldAction action) =>
        SendAdmin(row.Target, row.TargetBody, action);

    /// <summary>
    /// Returns true whenever a request was sent, even if the admin layer answers with a refusal
    /// key. False lets the caller act locally.
    /// </summary>
    bool SendAdmin(EnemyParent parent, Enemy body, RoomAdmins.WorldAction action)
    {
        if (RoomAdmins.Instance is not {} admin || !admin.CanRequest) return false;
        var viewId = EnemyViewId(parent, body);
        if (viewId == 0) return false;
        var key = admin.SendWorld(viewId, action);
        notify(text[key], key == "adminRequestSent");
        Refresh();
        return true;
    }

    void KillAll()
    {
        // Refreshes before collecting ids or killing, so only currently killable enemies are
        // targeted.
        Refresh();
        if (RoomAdmins.Instance is { CanRequest: true } admin)
        {
            var ids = snapshot.Where(entry => entry.CanKill).Select(entry =>
                EnemyViewId(entry.Target, entry.Body)).Where(id => id > 0).ToArray();
            var key = admin.SendWorldBatch(ids, RoomAdmins.WorldAction.EnemyKill);
            notify(text[key], key == "adminRequestSent");
            return;
        }
        int killed = 0;
        // Each kill is attempted on its own; failures are skipped and only successes are counted
        // for the notice.
        foreach (var entry in snapshot)
            if (entry.CanKill && TryKill(entry.Target, entry.Health)) killed++;
        notify(killed > 0 ? text.Format("enemiesKilled", killed) : text["enemyKillUnavailable"], killed > 0);
        Refresh();
    }

    /// <summary>
    /// PreventRespawnAfterMenuKill runs only after a successful kill. Any exception is logged as a
    /// warning and reported as a failed kill rather than propagating into the UI callback.
    /// </summary>
    bool TryKill(EnemyParent target, EnemyHealth health)
    {
        if (!CanEditTarget(target)) return false;
        try
        {
            if (!EnemyControls.TryKill(health)) return false;
            EnemyControls.PreventRespawnAfterMenuKill(target);
            return true;
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not kill {target.name}: {exception.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Guards against stale rows: killing must be allowed in the level, and the target must still
    /// exist, count as spawned and remain in the director's spawned list.
    /// </summary>
    static bool CanEditTarget(EnemyParent target) =>
        EnemyControls.CanKillInLevel && target &&
        EnemyHealthSync.IsSpawned(target) && EnemyDirector.instance &&
        EnemyDirector.instance.enemiesSpawned.Contains(target);

    void ResetConfirmation() => ConfirmationOverlay.Dismiss(killAll);

    /// <summary>
    /// Formats the slider readout, e.g. 3 becomes "×3".
    /// </summary>
    internal static string LevelCountText(int amount) => $"×{amount}";

    /// <summary>
    /// Recycled ListView row that holds the enemy references its buttons act on; the references are
    /// set in BindRow and cleared in UnbindRow.
    /// </summary>
    sealed class EnemyRow : VisualElement
    {
        internal readonly ObjectListColumns Cells;
        internal readonly Button GoTo, Kill, Protection, Freeze;
        internal EnemyParent Target;
        internal Enemy TargetBody;
        internal EnemyHealth TargetHealth;

        internal EnemyRow(UiText text, Action<EnemyRow> kill,
            Action<EnemyRow> protect, Action<EnemyRow> freeze, Action<EnemyRow> goTo)
        {
            Cells = MakeColumns(text, false);
            Cells.style.flexGrow = 1;
            Add(Cells);
            GoTo = MakeButton(text["sceneObjectGoTo"], () => goTo(this), ButtonTone.Primary);
            Freeze = MakeButton(text["enemyFreeze"], () => freeze(this),
                UiStyle.Surface, UiStyle.Accent);
            Protection = MakeButton(text["sceneItemInvincible"], () => protect(this),
                UiStyle.Surface, UiStyle.Accent);
            Kill = MakeButton(text["enemyKill"], () => kill(this), ButtonTone.Destructive);
            // Slots are added in this order, so the action column reads go-to, freeze, protect,
            // kill.
            Cells.Actions.AddListActionSlot(GoTo);
            Cells.Actions.AddListActionSlot(Freeze);
            Cells.Actions.AddListActionSlot(Protection);
            Cells.Actions.AddListActionSlot(Kill);
        }
    }
}
