/*
 * Builds a scrollable enemy table inside a section card and fills it from the live spawned-enemy
 * list. Each row or toolbar action goes one of two ways: as a world request when the local client
 * can send admin requests, or as a direct edit through EnemyControls. Refresh gathers every
 * qualifying enemy into snapshot, with its permissions and state already worked out. Filter then
 * copies the matching subset into entries, the ListView's item source, and redraws only when that
 * subset changes. Every action ends with Refresh, and the bulk actions also call it first so they
 * act on current data rather than on what was last shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace RoomTools.Features.Enemies;

internal sealed class EnemiesPage : VisualElement
{
    /// <summary>
    /// Pixel width of the action column, passed to both header and rows through MakeColumns so
    /// their columns line up.
    /// </summary>
    private const int ActionWidth = 456;
    private readonly UiText text;
    private readonly EnemyHealthSync healthSync;
    private readonly ManualLogSource logger;
    private readonly Action<string, bool> notify;
    private readonly TextField search;
    private readonly Button killAll;
    private readonly Button freezeAll;
    private readonly Label count;
    private readonly ListView list;
    /// <summary>
    /// Rows currently shown, in snapshot order; the ListView binds straight to this list, so it
    /// changes only inside Filter, followed by RefreshItems.
    /// </summary>
    private readonly List<(EnemyParent Target, Enemy TargetBody, EnemyHealth TargetHealth, string Name, string Health, int? Distance, bool CanKill, (bool CanProtect, bool Protected, bool CanFreeze, bool Frozen) Controls)> entries = [];
    /// <summary>
    /// Every enemy found by the last Refresh, before the search filter; the bulk actions read this
    /// list, so they ignore the search text.
    /// </summary>
    private readonly List<(EnemyParent Target, Enemy TargetBody, EnemyHealth TargetHealth, string Name, string Health, int? Distance, bool CanKill, (bool CanProtect, bool Protected, bool CanFreeze, bool Frozen) Controls)> snapshot = [];
    /// <summary>
    /// Whether the header reported a stacked layout; rows bound later read it so they match the
    /// header.
    /// </summary>
    private bool compact;

    internal EnemiesPage(UiText text, EnemyHealthSync healthSync, ManualLogSource logger, Action<string, bool> notify)
    {
        this.text = text;
        this.healthSync = healthSync;
        this.logger = logger;
        this.notify = notify;
        style.flexGrow = 1;
        // minHeight 0 lets this flex child shrink below its content so the list scrolls instead of
        // overflowing.
        style.minHeight = 0;

        SectionCard card = new(text["enemyList"]) { style = { flexGrow = 1, minHeight = 0, marginBottom = 0 } };
        card.FillBody();
        Add(card);

        ActionToolbar toolbar = new();
        card.AddContent(toolbar);

        search = SearchFilters.AddSearch(toolbar, text["enemySearch"]);
        search.style.minWidth = 130;
        search.style.marginRight = 8;
        search.style.marginBottom = 4;

        freezeAll = Buttons.MakeButton(text["enemyFreezeAll"], ToggleFreezeAll, UiStyle.Surface, UiStyle.Accent);
        freezeAll.style.marginBottom = 4;
        freezeAll.tooltip = text["enemyFreezeAllHint"];
        toolbar.AddControl(freezeAll);

        // Created without a click handler, so a click only opens a confirmation; KillAll runs only
        // once the user confirms.
        killAll = Buttons.MakeButton(text["enemyKillAll"], null, Buttons.ButtonTone.Destructive);
        killAll.style.marginBottom = 4;
        killAll.style.marginLeft = 8;
        killAll.tooltip = text["enemyKillAllHint"];
        killAll.clicked += () => ConfirmationOverlay.Show(killAll, text["enemyConfirmKillAll"], KillAll, text["enemyKillAllHint"], false);
        toolbar.AddControl(killAll);

        count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        count.style.marginBottom = 6;
        card.AddContent(count);

        ObjectListColumns tableHeader = MakeColumns(text, heading: true);
        card.AddContent(tableHeader);

        // Rows are recycled: makeItem wires each row's buttons once, and BindRow/UnbindRow swap
        // the target fields, so a click acts on whatever the row is bound to at that moment.
        list = new()
        {
            itemsSource = entries,
            fixedItemHeight = 39,
            selectionType = SelectionType.None,
            makeItem = () => new EnemyRow(
                text,
                row => KillOne(row.Target, row.TargetHealth),
                row => ToggleProtection(row.Target, row.TargetHealth),
                ToggleFreeze,
                GoTo),
            bindItem = BindRow,
            unbindItem = UnbindRow
        };
        list.style.flexGrow = 1;
        list.style.minHeight = 0;
        ListControls.StyleListView(list);
        card.AddContent(list);

        // compact is stored before rearranging, so rows bound later also pick up the new layout;
        // every live row is rearranged immediately.
        tableHeader.FitToList(
            list,
            716,
            stacked =>
            {
                compact = stacked;
                list.Query<EnemyRow>().ForEach(row => row.Cells.Arrange(compact));
            });

        // Editing the search dismisses a pending kill-all confirmation, refilters, and scrolls to
        // the top only when at least one row remains.
        search.RegisterValueChangedCallback(_ =>
        {
            ResetConfirmation();
            Filter();
            if (entries.Count > 0) { list.ScrollToItem(0); }
        });
        // Rebuilds the data whenever the page is attached to a panel, so reopening it never shows
        // stale rows.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    /// <summary>
    /// Heading cells get localized titles, while row cells start empty and get their text in
    /// BindRow; the metric columns are health (72) then distance (65), matching Metrics[0] and
    /// Metrics[1].
    /// </summary>
    private static ObjectListColumns MakeColumns(UiText text, bool heading) => new(
        ActionWidth, heading, heading ? text["sceneObjectName"] : "", heading ? text["sceneObjectActions"] : "",
        (72, heading ? text["labelsHealth"] : ""), (65, heading ? text["sceneObjectDistance"] : ""));

    internal void Refresh()
    {
        // A client that can send admin requests gets every control enabled, and the per-enemy
        // checks below are skipped for it.
        bool staffCanKill = RoomAdmins.Instance?.CanRequest == true;
        bool canBypassReadLimit = EnemyControls.CanKillInLevel || staffCanKill;
        // Without a readable local player, distance stays null and shows as a dash.
        PlayerAvatar localPlayer = SceneItems.CanRead ? SemiFunc.PlayerAvatarLocal() : null;
        snapshot.Clear();
        // Outside a level, or without a director, snapshot stays empty and the count label shows
        // the empty-list message.
        if (SceneItems.CanRead && SemiFunc.RunIsLevel() && EnemyDirector.instance)
        {
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (!EnemyHealthSync.IsSpawned(parent) || !parent.isActiveAndEnabled) { continue; }
                Enemy enemy = parent.GetComponentInChildren<Enemy>();
                // The is-null test catches a true null, and !enemy also catches a destroyed Unity
                // object.
                if (enemy is null || !enemy) { continue; }
                // health stays null when the component is absent; the health text then falls back
                // to a dash.
                enemy.TryGetComponent(out EnemyHealth health);
                if (EnemyControls.IsDyingOrDead(health)) { continue; }
                Transform anchor = enemy.CenterTransform ? enemy.CenterTransform : enemy.transform;
                // Example: player at (0,0,0) and anchor at (3,0,4) give a distance of 5.
                int? distance = localPlayer ? Mathf.RoundToInt(Vector3.Distance(localPlayer.transform.position, anchor.position)) : null;
                // A successful Read deconstructs into a pair, so (40, 100) becomes "40/100";
                // otherwise the text is a dash.
                string health_text = health && healthSync.Read(health) is (int current, int max) ? $"{current}/{max}" : "—";
                // Each permission requires both the read-limit bypass and the per-enemy check, or
                // is forced true for request-capable staff; Protected and Frozen record actual
                // state regardless of permission.
                snapshot.Add((parent, enemy, health, text.EnemyName(parent, parent.gameObject.name), health_text, distance,
                    (canBypassReadLimit && EnemyControls.CanKill(health)) || staffCanKill,
                    ((canBypassReadLimit && EnemyControls.CanProtect(health)) || staffCanKill,
                        EnemyControls.IsProtected(health),
                        (canBypassReadLimit && EnemyControls.CanFreeze(parent, enemy, health)) || staffCanKill,
                        EnemyControls.IsFrozen(enemy))));
            }
        }
        bool killable = snapshot.Any(entry => entry.CanKill);
        // With nothing killable, an open confirmation is dismissed so it cannot fire against a
        // stale list.
        if (!killable) { ResetConfirmation(); }
        UiStyle.SetControlEnabled(killAll, killable);
        bool freezable = snapshot.Any(entry => entry.Controls.CanFreeze);
        // True only if at least one enemy is freezable and none of those is still unfrozen; three
        // freezable with two frozen gives false, so the button offers Freeze All.
        bool allFrozen = freezable && !snapshot.Any(entry => entry.Controls.CanFreeze && !entry.Controls.Frozen);
        freezeAll.text = text[allFrozen ? "enemyUnfreezeAll" : "enemyFreezeAll"];
        Buttons.SetButtonSelected(freezeAll, allFrozen, UiStyle.Surface, UiStyle.AccentBackground);
        UiStyle.SetControlEnabled(freezeAll, freezable);
        Filter();
    }

    private void Filter()
    {
        string query = search.value?.Trim() ?? string.Empty;
        // With no query, filtered is snapshot itself. Otherwise it matches the displayed name
        // case-insensitively in the current culture, or the raw enemyName ordinally.
        List<(EnemyParent Target, Enemy TargetBody, EnemyHealth TargetHealth, string Name, string Health, int? Distance, bool CanKill, (bool CanProtect, bool Protected, bool CanFreeze, bool Frozen) Controls)> filtered = query.Length == 0
            ? snapshot
            : snapshot.Where(entry => entry.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (entry.Target.enemyName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        // Tuples compare element-wise, so an unchanged refresh skips Clear and RefreshItems; any
        // change in a row's target, text, distance or flags rebuilds the view.
        if (!entries.SequenceEqual(filtered))
        {
            entries.Clear();
            entries.AddRange(filtered);
            list.RefreshItems();
        }
        // Three cases: no enemies at all, enemies but no search match, or the count of visible
        // rows.
        count.text = snapshot.Count == 0 ? text["enemyListEmpty"]
            : entries.Count == 0 ? text["enemySearchEmpty"] : text.Format("enemyListCount", entries.Count);
    }

    private void BindRow(VisualElement element, int index)
    {
        EnemyRow row = (EnemyRow)element;
        (EnemyParent target, Enemy body, EnemyHealth health, string name, string health_text, int? distance, bool can_kill, var controls) = entries[index];
        row.Target = target;
        row.TargetBody = body;
        row.TargetHealth = health;
        row.Cells.Arrange(compact);
        row.Cells.NameLabel.text = row.Cells.NameLabel.tooltip = name;
        row.Cells.Metrics[0].text = health_text;
        row.Cells.Metrics[0].tooltip = text["labelsEnemyHealth"];
        row.Cells.Metrics[1].text = distance is { } meters ? text.Format("sceneItemDistance", meters) : "—";
        row.Freeze.text = text[controls.Frozen ? "enemyUnfreeze" : "enemyFreeze"];
        row.Freeze.tooltip = row.Freeze.text;
        Buttons.SetButtonSelected(row.Freeze, controls.Frozen, UiStyle.Surface, UiStyle.AccentBackground);
        UiStyle.SetControlEnabled(row.Freeze, controls.CanFreeze);
        Buttons.SetButtonSelected(row.Protection, controls.Protected, UiStyle.Surface, UiStyle.AccentBackground);
        UiStyle.SetControlEnabled(row.Protection, controls.CanProtect);
        row.Protection.tooltip = text[controls.Protected ? "enemyRemoveProtection" : "sceneItemInvincible"];
        // GoTo is enabled when the local player can move near the body, or when requests can be
        // sent.
        bool canMove = PlayerRoster.CanMoveNear(body) || RoomAdmins.Instance?.CanRequest == true;
        UiStyle.SetControlEnabled(row.GoTo, canMove);
        row.GoTo.tooltip = text[canMove ? "sceneObjectGoTo" : "playerActionUnavailable"];
        UiStyle.SetControlEnabled(row.Kill, can_kill);
        // A protected enemy's Kill tooltip shows the remove-protection hint instead of the button
        // text.
        row.Kill.tooltip = controls.Protected ? text["enemyRemoveProtection"] : row.Kill.text;
    }

    private static void UnbindRow(VisualElement element, int _)
    {
        // Clearing the targets leaves unused recycled rows holding no enemy references.
        EnemyRow row = (EnemyRow)element;
        row.Target = null;
        row.TargetBody = null;
        row.TargetHealth = null;
    }

    private void GoTo(EnemyRow row)
    {
        // TryMoveNear yields null on success or a text key describing the problem, which becomes
        // the notice.
        string warning = PlayerRoster.TryMoveNear(row.TargetBody);
        notify(text[warning ?? "playerMoveSent"], warning == null);
        Refresh();
    }

    private void KillOne(EnemyParent target, EnemyHealth health)
    {
        // No body is passed, so the view ID comes only from the parent's PhotonView; when
        // SendAdmin handles the action it has already notified and refreshed.
        if (SendAdmin(target, null, RoomAdmins.WorldAction.EnemyKill)) { return; }
        bool killed = TryKill(target, health);
        notify(text[killed ? "enemyKilled" : "enemyKillUnavailable"], killed);
        Refresh();
    }

    private void ToggleProtection(EnemyParent target, EnemyHealth health)
    {
        if (SendAdmin(target, null, RoomAdmins.WorldAction.EnemyProtect)) { return; }
        bool protect = !EnemyControls.IsProtected(health);
        // CanEditTarget short-circuits, so SetProtected is never called for an enemy that has left
        // the spawned list.
        bool changed = CanEditTarget(target) && EnemyControls.SetProtected(health, protect);
        string key = changed ? protect ? "enemyProtected" : "enemyProtectionRemoved" : "enemyProtectionUnavailable";
        notify(text[key], changed);
        Refresh();
    }

    private void ToggleFreeze(EnemyRow row)
    {
        if (SendAdmin(row, RoomAdmins.WorldAction.EnemyFreeze)) { return; }
        bool freeze = !EnemyControls.IsFrozen(row.TargetBody);
        bool changed = CanEditTarget(row.Target) && EnemyControls.SetFrozen(row.Target, row.TargetBody, row.TargetHealth, freeze);
        notify(changed ? text.Format(freeze ? "enemiesFrozen" : "enemiesUnfrozen", 1) : text["enemyFreezeUnavailable"], changed);
        Refresh();
    }

    private void ToggleFreezeAll()
    {
        // Requests and the direct host both choose the visible switch target
        // from the freshly rebuilt snapshot.
        Refresh();
        if (RoomAdmins.Instance is { CanRequest: true } admin_actions)
        {
            // A mixed set is frozen; only a fully frozen set is unfrozen.
            bool freeze = snapshot.Any(entry => entry.Controls.CanFreeze && !entry.Controls.Frozen);
            int[] ids = snapshot.Where(entry => entry.Controls.CanFreeze)
                .Select(entry => EnemyViewId(entry.Target, entry.TargetBody))
                .Where(id => id > 0).ToArray();
            string result = admin_actions.SendWorldBatch(
                ids, freeze ? RoomAdmins.WorldAction.EnemyFreezeOn : RoomAdmins.WorldAction.EnemyFreezeOff);
            // SendWorldBatch returns a text key, and only "adminRequestSent" counts as success.
            notify(text[result], result == "adminRequestSent");
            return;
        }
        bool freeze_all = snapshot.Any(entry => entry.Controls.CanFreeze && !entry.Controls.Frozen);
        int changed = 0;
        foreach ((EnemyParent target, Enemy body, EnemyHealth health, _, _, _, _, var controls) in snapshot)
        {
            if (controls.CanFreeze && controls.Frozen != freeze_all
                && EnemyControls.SetFrozen(target, body, health, freeze_all)) { changed++; }
        }
        // Example: freezing two of three enemies with one failure reports a count of 1; zero
        // successes shows the unavailable message.
        notify(changed > 0 ? text.Format(freeze_all ? "enemiesFrozen" : "enemiesUnfrozen", changed) : text["enemyFreezeUnavailable"], changed > 0);
        Refresh();
    }

    private void KillAll()
    {
        // A confirmation can outlive the state that enabled it: a remote stage
        // change may destroy enemies, or an unseen request may clear. Revalidate
        // immediately before sending the capability request/local batch.
        Refresh();
        if (RoomAdmins.Instance is { CanRequest: true } admin_actions)
        {
            int[] ids = snapshot.Where(entry => entry.CanKill)
                .Select(entry => EnemyViewId(entry.Target, entry.TargetBody))
                .Where(id => id > 0).ToArray();
            string result = admin_actions.SendWorldBatch(ids, RoomAdmins.WorldAction.EnemyKill);
            notify(text[result], result == "adminRequestSent");
            return;
        }
        int killed = 0;
        foreach ((EnemyParent target, _, EnemyHealth health, _, _, _, bool can_kill, _) in snapshot)
        {
            // can_kill comes from the snapshot, but TryKill still checks CanEditTarget for each
            // target.
            if (can_kill && TryKill(target, health)) { killed++; }
        }
        notify(killed > 0 ? text.Format("enemiesKilled", killed) : text["enemyKillUnavailable"], killed > 0);
        Refresh();
    }

    /// <summary>
    /// Prefers the parent's PhotonView, then the body's, and returns 0 when neither exists; callers
    /// treat 0 as "no target".
    /// </summary>
    private static int EnemyViewId(EnemyParent parent, Enemy body)
    {
        if (parent && parent.TryGetComponent(out PhotonView view)) { return view.ViewID; }
        return body && body.TryGetComponent(out PhotonView body_view) ? body_view.ViewID : 0;
    }

    private bool SendAdmin(EnemyRow row, RoomAdmins.WorldAction action)
        => SendAdmin(row.Target, row.TargetBody, action);

    /// <summary>
    /// Returns true whenever a request was sent, whatever its result, so callers skip the local
    /// path. With no request rights, or a view ID of 0, it returns false and the local path with
    /// its CanEditTarget check runs instead.
    /// </summary>
    private bool SendAdmin(EnemyParent parent, Enemy body, RoomAdmins.WorldAction action)
    {
        if (RoomAdmins.Instance is not { CanRequest: true } admins) { return false; }
        int id = EnemyViewId(parent, body);
        if (id == 0) { return false; }
        string result = admins.SendWorld(id, action);
        notify(text[result], result == "adminRequestSent");
        Refresh();
        return true;
    }

    /// <summary>
    /// Respawn prevention runs only after a successful kill. Exceptions are logged and reported as
    /// a failed kill, so a bulk kill carries on with the next enemy.
    /// </summary>
    private bool TryKill(EnemyParent target, EnemyHealth health)
    {
        if (!CanEditTarget(target)) { return false; }
        try
        {
            if (!EnemyControls.TryKill(health)) { return false; }
            EnemyControls.PreventRespawnAfterMenuKill(target);
            return true;
        }
        catch (Exception exception)
        {
            // GetBaseException reports the innermost exception's message.
            logger.LogWarning($"Could not kill {target.name}: {exception.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Gate for direct edits: the level must allow them, and the target must still exist and be in
    /// the director's spawned list, so a row left over from an earlier refresh is not edited.
    /// </summary>
    private static bool CanEditTarget(EnemyParent target) => EnemyControls.CanKillInLevel
        && target && EnemyHealthSync.IsSpawned(target)
        && EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned.Contains(target);

    private void ResetConfirmation() => ConfirmationOverlay.Dismiss(killAll);

    private sealed class EnemyRow : VisualElement
    {
        internal readonly ObjectListColumns Cells;
        internal readonly Button GoTo;
        internal readonly Button Kill;
        internal readonly Button Protection;
        internal readonly Button Freeze;
        internal EnemyParent Target;
        internal Enemy TargetBody;
        internal EnemyHealth TargetHealth;

        internal EnemyRow(UiText text, Action<EnemyRow> kill, Action<EnemyRow> protect, Action<EnemyRow> freeze, Action<EnemyRow> goTo)
        {
            Cells = MakeColumns(text, false);
            Cells.style.flexGrow = 1;
            Add(Cells);
            GoTo = Buttons.MakeButton(text["sceneObjectGoTo"], () => goTo(this), Buttons.ButtonTone.Primary);
            Freeze = Buttons.MakeButton(text["enemyFreeze"], () => freeze(this), UiStyle.Surface, UiStyle.Accent);
            Protection = Buttons.MakeButton(text["sceneItemInvincible"], () => protect(this), UiStyle.Surface, UiStyle.Accent);
            Kill = Buttons.MakeButton(text["enemyKill"], () => kill(this), Buttons.ButtonTone.Destructive);
            ListControls.AddListActionSlot(Cells.Actions, GoTo);
            ListControls.AddListActionSlot(Cells.Actions, Freeze);
            ListControls.AddListActionSlot(Cells.Actions, Protection);
            ListControls.AddListActionSlot(Cells.Actions, Kill);
        }
    }
}
