/*
 * Builds a UIElements overlay with a header (title, count, progress bar), a row of column headings
 * and a scroll list of per-player rows, and keeps them in sync on each Refresh call. Refresh reads
 * from one of three sources: the loading roster while loading status can be shown, the room's
 * active players otherwise, or a single local row when there is no room. Rows are cached by actor
 * number and reused, moved to their index when it differs, and any row at or past the current
 * member count is detached afterwards. A row's kick button opens a confirmation that re-checks
 * state before asking the loading status to kick. Hide drops all rows, and ShortcutHeld reports
 * whether the configured shortcut is held.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Realtime;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

internal sealed class LoadingPanel : VisualElement
{
    /// <summary>
    /// Rows shrink so at most MaxVisibleRows fit in MaxListHeight: with 20 or more rows each is
    /// min(46, 740/20) = 37 high, while 10 rows keep 46 each for a 460-high list.
    /// </summary>
    private const int DefaultRowHeight = 46;
    private const int MaxVisibleRows = 20;
    private const int MaxListHeight = 740;
    private const int RoleWidth = 88;
    private const int DistanceWidth = 52;
    private const int PingWidth = 54;
    private const int KickWidth = 60;
    /// <summary>
    /// Horizontal padding shared by the heading row and every data row, so their cells start at the
    /// same offset.
    /// </summary>
    private const int RowInset = 14;
    private readonly UiText text;
    private readonly LoadingStatus loading;
    private readonly ConfigEntry<KeyboardShortcut> shortcut;
    private readonly Label title, count;
    private readonly VisualElement track, fill;
    private readonly ScrollView list;
    /// <summary>
    /// Cached rows keyed by actor number; the placeholder row with no player uses key 0.
    /// </summary>
    private readonly Dictionary<int, Row> rows = new();
    /// <summary>
    /// Scratch list of keys to drop, filled while enumerating the dictionary and applied afterwards
    /// because the dictionary cannot change during enumeration.
    /// </summary>
    private readonly List<int> removed = new();
    private readonly List<Player> members = new();
    /// <summary>
    /// The room and mode last drawn; a change in either makes Refresh tear down all rows first.
    /// </summary>
    private Room displayedRoom;
    private bool displayedLoading;
    /// <summary>
    /// Number of rows drawn in the last refresh; rows whose list index is at or beyond it are
    /// detached.
    /// </summary>
    private int memberCount;
    private int rowHeight;

    /// <summary>
    /// Derived from the display style, so only Refresh and Hide change visibility.
    /// </summary>
    internal bool Visible => style.display == DisplayStyle.Flex;
    /// <summary>
    /// Whether the last refresh allowed input; AskKick and its confirmation callback both check it.
    /// </summary>
    internal bool Interactive { get; private set; }

    internal LoadingPanel(UiText text, LoadingStatus loading, ConfigEntry<KeyboardShortcut> shortcut)
    {
        this.text = text;
        this.loading = loading;
        this.shortcut = shortcut;
        style.position = Position.Absolute;
        style.top = style.right = 18f;
        style.width = 518f;
        style.maxWidth = UnityEngine.UIElements.Length.Percent(92f);
        style.backgroundColor = UiStyle.Surface;
        style.overflow = Overflow.Hidden;
        UiStyle.Round(this, 10);
        UiStyle.Outline(this);
        var header = new VisualElement();
        header.style.paddingLeft = header.style.paddingRight = 14f;
        header.style.paddingTop = 10f;
        header.style.paddingBottom = 9f;
        header.style.borderBottomWidth = 1f;
        header.style.borderBottomColor = UiStyle.Divider;
        header.style.backgroundColor = UiStyle.Surface;
        Add(header);
        var titleRow = UiStyle.MakeActionRow();
        titleRow.style.flexWrap = Wrap.NoWrap;
        header.Add(titleRow);
        title = UiStyle.MakeLabel(string.Empty, 15, UiStyle.Ink);
        title.style.flexGrow = 1f;
        titleRow.Add(title);
        count = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Positive);
        count.style.flexShrink = 0f;
        titleRow.Add(count);
        track = new VisualElement();
        track.style.height = 4f;
        track.style.marginTop = 7f;
        track.style.backgroundColor = UiStyle.Divider;
        track.style.overflow = Overflow.Hidden;
        UiStyle.Round(track, 2);
        header.Add(track);
        fill = new VisualElement();
        fill.style.height = UnityEngine.UIElements.Length.Percent(100f);
        fill.style.backgroundColor = UiStyle.Accent;
        track.Add(fill);
        var columns = UiStyle.MakeActionRow();
        columns.style.flexWrap = Wrap.NoWrap;
        columns.style.paddingLeft = columns.style.paddingRight = RowInset;
        columns.style.borderBottomWidth = 1f;
        columns.style.borderBottomColor = UiStyle.Divider;
        ListControls.StyleTableHeader(columns);

        Label Header(string caption, int width)
        {
            var label = ListControls.MakeTableHeaderLabel(caption);
            SizeColumn(label, width);
            columns.Add(label);
            return label;
        }
        // Width 0 makes the name and status columns split the space left after the fixed-width
        // columns.
        Header(text["guest"], 0);
        Header(text["loadRole"], RoleWidth);
        Header(text["labelsStatus"], 0);
        Header(text["loadDistance"], DistanceWidth);
        Header(text["loadPing"], PingWidth);
        // The last column drops the 8-pixel right margin, matching the kick cell in each row.
        Header(text["loadKick"], KickWidth).style.marginRight = 0f;
        Add(columns);
        list = ListControls.MakeScrollView(false);
        list.style.flexGrow = list.style.flexShrink = 0f;
        list.contentViewport.parent.style.flexBasis = 0f;
        list.contentContainer.style.flexShrink = 0f;
        // Keeps the header columns aligned with the rows when a vertical scrollbar takes space.
        list.contentViewport.RegisterCallback<GeometryChangedEvent>(evt =>
            columns.style.paddingRight = RowInset + Mathf.Max(0f, list.layout.width - evt.newRect.xMax));
        Add(list);
        // The panel starts hidden and first appears when Refresh runs.
        style.display = DisplayStyle.None;
    }
    internal void Refresh(Room room, LateJoining lateJoining, bool expanded, bool allowInput, bool refreshRoster)
    {
        bool show = loading.CanShow;
        // When loading details cannot be shown and the panel is not expanded, it is hidden and
        // nothing else updates.
        if (!show && !expanded) { Hide(); return; }
        bool authoritative = RoomControls.HostRoom != null;
        bool interactive = allowInput;
        // Skips work only in the room-players view when nothing relevant changed; the loading view
        // never takes this path, so it redraws on every call.
        if (Visible && !refreshRoster && !show && displayedRoom == room && displayedLoading == show && Interactive == interactive)
            return;
        // Switching room or mode clears all rows and resets the scroll position before the new
        // source is drawn.
        if (displayedRoom != room || displayedLoading != show) Hide();
        displayedRoom = room; displayedLoading = show;
        style.display = DisplayStyle.Flex;
        Interactive = interactive;
        list.SetEnabled(allowInput);
        // Without input, any open confirmation is closed and focus is taken off elements inside
        // the panel.
        if (!Interactive)
        {
            ConfirmationOverlay.Dismiss(this);
            if (focusController?.focusedElement is VisualElement focused && Contains(focused)) focused.Blur();
        }
        title.text = text[show ? "loadingDiagnostics" : "loadRoomPlayers"];
        // Progress counts and the bar appear only to a host room or when the loading status has
        // host progress; otherwise only the number of observed players is shown.
        bool hostView = authoritative || loading.HasHostProgress;
        track.style.display = show && hostView ? DisplayStyle.Flex : DisplayStyle.None;
        count.style.color = show && loading.SharedDelay ? UiStyle.Warning : UiStyle.Positive;
        if (show)
        {
            int total = loading.Roster.Count;
            SetHeight(total);
            count.text = hostView
                ? text.Format(loading.SharedDelay ? "loadSharedDelay" : "loadProgress", loading.ReadyCount, total)
                : text.Format("loadObserved", total);
            // For example, 3 of 4 ready gives a bar 75 percent wide.
            if (hostView) fill.style.width = UnityEngine.UIElements.Length.Percent(100f * loading.ReadyCount / total);
            for (int i = 0; i < total; i++)
            {
                var entry = loading.Roster[i];
                // Ready entries pass no wait time, which makes the row show a positive, non-stuck
                // stage.
                UpdateRow(i, entry.Player, entry.Player.NickName, entry.StageKey,
                    entry.Ready ? null : entry.Seconds, entry);
            }
        }
        else if (room != null)
        {
            // Inactive players are left out of the room list and the count.
            members.Clear();
            foreach (var player in room.Players.Values)
                if (!player.IsInactive) members.Add(player);
            // Identity and actor number break ties so the same member stays in the same place.
            members.Sort((first, second) =>
            {
                int comparison = LoadingStatus.CompareIdentity(first, second);
                return comparison == 0 ? first.ActorNumber.CompareTo(second.ActorNumber) : comparison;
            });
            SetHeight(members.Count);
            count.text = text.Format("count", members.Count);
            for (int i = 0; i < members.Count; i++)
            {
                var player = members[i];
                // Players with no matching late-join entry, or an entry without a stage, show the
                // connected stage and no wait time.
                var progress = lateJoining.Progress.Find(progress => progress.Player == player);
                UpdateRow(i, player, player.NickName,
                    progress.Stage ?? "loadConnected",
                    progress.Player == null ? null : progress.Seconds);
            }
        }
        else
        {
            // With no room, one placeholder row with a null player shows the local avatar's name,
            // or an empty one that becomes the "you" label.
            var local = SemiFunc.PlayerAvatarLocal();
            string name = local ? SemiFunc.PlayerGetName(local) : "";
            SetHeight(1); count.text = text.Format("count", 1);
            UpdateRow(0, null, name, "loadConnected", null);
        }
        foreach (var pair in rows)
        {
            // Rows not in the list, or left at an index past this refresh's count, are removed
            // from the tree and from the cache.
            int index = list.IndexOf(pair.Value.Root);
            if (index < 0 || index >= memberCount) { pair.Value.Root.RemoveFromHierarchy(); removed.Add(pair.Key); }
        }
        foreach (int id in removed) rows.Remove(id);
        removed.Clear();
    }
    private void SetHeight(int count)
    {
        // Dropping from a scrolling list to one that fits resets the offset, since the scrollbar
        // becomes hidden and the content would otherwise stay shifted.
        if (memberCount > MaxVisibleRows && count <= MaxVisibleRows) list.scrollOffset = Vector2.zero;
        memberCount = count;
        int visibleRows = Mathf.Min(count, MaxVisibleRows);
        rowHeight = visibleRows == 0 ? DefaultRowHeight : Mathf.Min(DefaultRowHeight, MaxListHeight / visibleRows);
        list.style.height = visibleRows * rowHeight;
        // The vertical scrollbar is shown only when there are more rows than fit.
        list.verticalScrollerVisibility = count > MaxVisibleRows
            ? ScrollerVisibility.Auto : ScrollerVisibility.Hidden;
    }
    private void UpdateRow(int index, Player player, string name, string stage, int? seconds, LoadingStatus.Entry entry = null)
    {
        int key = player?.ActorNumber ?? 0;
        // A row is created on first sight of an actor number and then reused, keeping its button
        // and any confirmation attached to it.
        if (!rows.TryGetValue(key, out var row)) { row = new Row(this); rows.Add(key, row); }
        row.Root.style.height = rowHeight;
        // Moves the row only when its position differs, so unchanged order does no tree work.
        if (list.IndexOf(row.Root) != index) { row.Root.RemoveFromHierarchy(); list.Insert(index, row.Root); }
        // A confirmation opened for one player or entry is closed once the row shows another, so
        // it cannot apply to the wrong one.
        if (row.Player != player || row.Entry != entry) ConfirmationOverlay.Dismiss(row.Kick);
        row.Player = player;
        row.Entry = entry;
        // A null player is the placeholder row and is treated as both local and host.
        bool local = player?.IsLocal ?? true;
        bool isHost = player?.IsMasterClient ?? true;
        row.Name.text = string.IsNullOrWhiteSpace(name) ? text[local ? "loadYou" : "unnamed"] : name;
        row.Name.tooltip = row.Name.text;
        // Four role labels: local host, host, you, or teammate; host or local rows use the accent
        // colours.
        row.Identity.text = isHost ? local ? text["loadLocalHost"] : text["host"] : local ? text["loadYou"] : text["loadTeammate"];
        row.Identity.style.color = isHost || local ? UiStyle.Accent : UiStyle.Muted;
        row.Identity.style.backgroundColor = isHost || local ? UiStyle.AccentBackground : UiStyle.WindowBackground;
        var internalStage = stage;
        bool held = seconds.HasValue;
        // Stuck means waiting 20 seconds or more in any stage but midRunAwaitRejoin; with no wait
        // time the lifted comparison is false, so ready rows are never stuck.
        bool stuck = internalStage != "midRunAwaitRejoin" && seconds >= 20;
        bool kickUnconfirmed = held && entry?.KickStatus == "loadKickUnconfirmed";
        // The bottleneck hint needs a stuck row without an unconfirmed kick and an entry flagged
        // as a suspected bottleneck.
        bool bottleneck = stuck && !kickUnconfirmed && (entry?.SuspectedBottleneck ?? false);
        row.Stage.text = kickUnconfirmed ? text["loadKickUnconfirmed"] : text[internalStage];
        row.Stage.tooltip = row.Stage.text;
        // Danger colours for stuck or unconfirmed-kick rows, muted while still waiting under the
        // threshold, positive when ready.
        row.Stage.style.color = kickUnconfirmed || stuck ? UiStyle.Danger : (held ? UiStyle.Muted : UiStyle.Positive);
        row.Stage.style.backgroundColor = kickUnconfirmed || stuck ? UiStyle.DangerBackground : (held ? UiStyle.WindowBackground : UiStyle.AccentBackground);
        // A stuck row at 25 seconds shows the wait text formatted with 25, worded as a bottleneck
        // when flagged; other rows leave the time hidden and empty.
        row.Time.text = stuck && seconds.HasValue ? text.Format(bottleneck ? "loadBottleneck" : "loadWaitLong", seconds.Value) : "";
        row.Time.tooltip = bottleneck ? text["loadBottleneckHint"] : row.Time.text;
        row.Time.style.color = bottleneck ? UiStyle.Warning : UiStyle.Danger;
        row.Time.style.display = stuck ? DisplayStyle.Flex : DisplayStyle.None;
        var (distance, ping) = PlayerRoster.ReadDistanceAndPing(player);
        // Distance is rounded to a whole number, and a dash stands in when distance or ping is
        // unknown.
        row.Distance.text = distance.HasValue ? text.Format("sceneItemDistance", Mathf.RoundToInt(distance.Value)) : "—";
        row.Ping.text = ping.HasValue ? text.Format("playerMilliseconds", ping.Value) : "—";
        bool pending = player != null && loading.IsKickPending(player);
        // Kicking needs the loading view, input, no pending kick, a real player and PlayerRoster
        // allowing it; otherwise any open confirmation for the row is closed.
        bool canKick = displayedLoading && Interactive && !pending && player != null && PlayerRoster.CanKick(player);
        if (!canKick) ConfirmationOverlay.Dismiss(row.Kick);
        row.Kick.text = text[pending ? "loadKickPending" : "loadKick"];
        row.Kick.tooltip = canKick ? text["loadKickHint"] : text["loadKickBlocked"];
        row.Kick.style.backgroundColor = canKick ? UiStyle.DangerBackground : UiStyle.WindowBackground;
        row.Kick.style.color = canKick ? UiStyle.Danger : UiStyle.Muted;
        UiStyle.SetControlEnabled(row.Kick, canKick);
    }
    internal void Hide()
    {
        // Does nothing when already hidden, so rows and scroll state only reset on a
        // visible-to-hidden change.
        if (!Visible) return;
        Interactive = false;
        ConfirmationOverlay.Dismiss(this);
        list.Clear();
        rows.Clear();
        list.scrollOffset = Vector2.zero;
        style.display = DisplayStyle.None;
    }
    private void AskKick(Row row)
    {
        // Re-checks input, window focus, the button's enabled state and that a room and player are
        // shown before opening the prompt.
        if (!Interactive || !Application.isFocused || !row.Kick.enabledInHierarchy || displayedRoom == null || row.Player == null) return;
        // Room, player and entry are captured now so the confirmation acts on what was shown when
        // it opened, and is dropped if the row has since been reused for another player.
        var room = displayedRoom;
        var player = row.Player;
        var entry = row.Entry;
        ConfirmationOverlay.Show(row.Kick, text["confirmKick"], () =>
        {
            if (!Interactive || !Application.isFocused || row.Player != player ||
                !loading.TryKick(room, player, entry, Time.unscaledTime)) return;
            // On a successful request the button shows pending and is disabled at once instead of
            // waiting for the next refresh.
            row.Kick.text = text["loadKickPending"];
            row.Kick.style.backgroundColor = UiStyle.WindowBackground;
            row.Kick.style.color = UiStyle.Muted;
            UiStyle.SetControlEnabled(row.Kick, false);
        }, text.Format("kickPrompt", $"{row.Name.text} · #{player.ActorNumber}"), false);
    }
    private sealed class Row
    {
        /// <summary>
        /// Root holds the cells in the same order and widths as the column headings.
        /// </summary>
        internal readonly VisualElement Root = new();
        internal readonly Label Name, Identity, Stage, Time, Distance, Ping;
        internal readonly Button Kick;
        internal Player Player;
        internal LoadingStatus.Entry Entry;
        internal Row(LoadingPanel panel)
        {
            ListControls.StyleListRow(Root);
            Root.style.paddingTop = Root.style.paddingBottom = 1f;
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.alignItems = Align.Center;
            Root.style.paddingLeft = Root.style.paddingRight = RowInset;
            Name = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Ink);
            UiStyle.Truncate(Name);
            SizeColumn(Name, 0);
            Root.Add(Name);
            var roleCell = new VisualElement();
            SizeColumn(roleCell, RoleWidth);
            Identity = UiStyle.MakeStatusBadge();
            roleCell.Add(Identity);
            Root.Add(roleCell);
            var stageCell = new VisualElement();
            SizeColumn(stageCell, 0);
            Stage = UiStyle.MakeStatusBadge();
            stageCell.Add(Stage);
            Time = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
            UiStyle.Truncate(Time);
            Time.style.marginLeft = 5f;
            stageCell.Add(Time);
            Root.Add(stageCell);
            Distance = MakeReadout(string.Empty, DistanceWidth);
            Ping = MakeReadout(string.Empty, PingWidth);
            Root.Add(Distance);
            Root.Add(Ping);
            // The click handler passes this row so AskKick reads its current player and entry.
            Kick = Buttons.MakeButton(panel.text["loadKick"], () => panel.AskKick(this), UiStyle.DangerBackground, UiStyle.Danger);
            SizeColumn(Kick, KickWidth);
            Kick.style.marginRight = 0f;
            Kick.style.height = 24f;
            Kick.style.paddingLeft = Kick.style.paddingRight = 4f;
            Kick.style.fontSize = 11f;
            Root.Add(Kick);
        }
    }
    private static Label MakeReadout(string caption, int width)
    {
        var label = UiStyle.MakeLabel(caption, 11, UiStyle.Muted);
        SizeColumn(label, width);
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        UiStyle.Truncate(label);
        return label;
    }
    /// <summary>
    /// Width 0 makes the element share leftover space and shrink to nothing if needed; any other
    /// width is fixed and never shrinks.
    /// </summary>
    private static void SizeColumn(VisualElement column, int width)
    {
        column.style.marginRight = 8f;
        if (width == 0) { column.style.flexBasis = 0f; column.style.flexGrow = 1f; column.style.minWidth = 0f; }
        else { column.style.width = width; column.style.flexShrink = 0f; }
    }
    internal bool ShortcutHeld()
    {
        var value = shortcut.Value;
        // An unfocused game window or a shortcut with no main key never counts as held.
        if (!Application.isFocused || value.MainKey == KeyCode.None) return false;
        var input = BepInEx.UnityInput.Current;
        bool mainDown = value.MainKey switch
        {
            KeyCode.RightAlt or KeyCode.LeftAlt =>
                input.GetKey(KeyCode.LeftAlt) || input.GetKey(KeyCode.RightAlt),
            _ => input.GetKey(value.MainKey)
        };
        if (!mainDown) return false;
        // Every configured modifier must also be held; keys outside the shortcut are not checked.
        foreach (var modifier in value.Modifiers) if (!input.GetKey(modifier)) return false;
        return true;
    }
}
