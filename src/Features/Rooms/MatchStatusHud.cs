/*
 * Draws a click-through corner panel stacking an optional join/leave notice, a room summary line
 * and a list of player rows. The join and leave calls only record the notice text and when it
 * began. Refresh, which the host calls repeatedly, does the real work: it re-reads the settings,
 * places the panel in its corner, expires the notice, rebuilds the room line and player rows, and
 * hides the whole panel when no section has content. Player rows are pooled labels that are grown
 * or trimmed to match the roster count each time.
 */
using System.Collections.Generic;
using Photon.Realtime;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

/// <summary>
/// In-match corner overlay: ongoing-match room details plus edge notices. Kept as a thin,
/// non-interactive panel so it never obscures gameplay.
/// </summary>
internal sealed class MatchStatusHud : VisualElement
{
    private readonly UiText _text;
    private readonly MatchStatusSettings _settings;
    private readonly Label _notice;
    private readonly Label _room;
    private readonly VisualElement _playerList;
    /// <summary>
    /// Pooled row labels where index i shows _roster[i]. SetRowCount keeps this list and
    /// _playerList's children in the same order and count.
    /// </summary>
    private readonly List<Label> _rows = [];
    /// <summary>
    /// Reused buffer that is cleared and refilled on every refresh instead of being reallocated.
    /// </summary>
    private readonly List<PlayerSummary> _roster = [];
    /// <summary>
    /// Pending notice, where null means there is none. The start time uses the unscaled clock, so a
    /// paused or slowed game does not stretch how long a notice stays up.
    /// </summary>
    private string? _noticeText;
    private float _noticeStarted;

    private static TextShadow Shadow => new()
    {
        offset = new Vector2(0f, 1f),
        blurRadius = 1f,
        color = new Color(0f, 0f, 0f, 0.75f),
    };

    // Row tint for a dying or dead player.
    private static readonly Color DownColor = new Color32(255, 92, 92, 255);

    internal MatchStatusHud(UiText text, MatchStatusSettings settings)
    {
        _text = text;
        _settings = settings;
        // Ignoring picking lets clicks fall through the overlay to the game underneath.
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.bottom = 16f;
        style.maxWidth = Length.Percent(46f);
        style.flexDirection = FlexDirection.Column;
        // Starts hidden until the first Refresh finds something to show.
        style.display = DisplayStyle.None;

        _notice = UiStyle.MakeLabel(string.Empty, 14, Color.white);
        _notice.style.textShadow = Shadow;
        _notice.style.whiteSpace = WhiteSpace.Normal;
        _notice.style.marginBottom = 4f;
        _notice.style.display = DisplayStyle.None;
        Add(_notice);

        _room = UiStyle.MakeLabel(string.Empty, 14, Color.white);
        _room.style.textShadow = Shadow;
        _room.style.whiteSpace = WhiteSpace.Normal;
        Add(_room);

        _playerList = new VisualElement { pickingMode = PickingMode.Ignore };
        _playerList.style.flexDirection = FlexDirection.Column;
        _playerList.style.marginTop = 4f;
        _playerList.style.display = DisplayStyle.None;
        Add(_playerList);

        // Default corner only; ApplyCorner overrides it on every Refresh.
        style.left = 16f;
    }

    internal void ShowPlayerJoined(string name)
        => ShowNotice(_text.Format("playerJoinedNotice", name));

    internal void ShowPlayerLeft(string name)
        => ShowNotice(_text.Format("playerLeftNotice", name));

    /// <summary>
    /// Notices only expire here, so the panel must be refreshed regularly. Example: with
    /// NoticeSeconds at 10 and a notice started at t=100, it shows while unscaledTime is below 110
    /// and is cleared at 110. Turning off the HUD or notices also discards the pending text, so it
    /// cannot reappear when they are turned back on.
    /// </summary>
    internal void Refresh(Room? current)
    {
        var showHud = _settings.Enabled.Value;
        ApplyCorner();
        var showNotice = showHud && _settings.Notices.Value && _noticeText != null
            && Time.unscaledTime - _noticeStarted < _settings.NoticeSeconds.Value;
        if (!showNotice)
            _noticeText = null;
        else
            _notice.text = _noticeText;
        _notice.style.display = showNotice ? DisplayStyle.Flex : DisplayStyle.None;

        var showRoom = showHud && _settings.Room.Value && current != null;
        _room.style.display = showRoom ? DisplayStyle.Flex : DisplayStyle.None;
        if (showRoom)
        {
            // Occupancy, room type and join status are joined with middle dots, and
            // DescribeRoomName may then prefix the public name.
            var status = DescribeOccupancy(_text, current!) + "  ·  "
                + _text[RoomControls.RoomTypeKey(current!)] + "  ·  "
                + _text[RoomControls.JoinStatusKey(current!)];
            _room.text = DescribeRoomName(current!, status);
        }

        // Because of short-circuiting, ShowPlayers runs, and rows are rebuilt, only when both the
        // HUD and the player list are on. Otherwise the old rows stay in place but hidden.
        var showPlayers = showHud && _settings.Players.Value && ShowPlayers();
        _playerList.style.display = showPlayers ? DisplayStyle.Flex : DisplayStyle.None;

        // Hiding the panel when every section is off keeps an empty positioned box off screen.
        style.display = showHud && (showNotice || showRoom || showPlayers)
            ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Returns false for an empty roster, after trimming the rows to zero.
    /// </summary>
    private bool ShowPlayers()
    {
        _roster.Clear();
        PlayerRoster.ReadInto(_roster);
        SetRowCount(_roster.Count);
        var showHealth = _settings.PlayerHealth.Value;
        var showDistance = _settings.PlayerDistance.Value;
        for (var index = 0; index < _roster.Count; index++)
        {
            var player = _roster[index];
            // Both dead and dying players get the red tint.
            var down = player.Life is PlayerLife.Dead or PlayerLife.Dying;
            _rows[index].text = DescribePlayer(player, showHealth, showDistance);
            _rows[index].style.color = down ? DownColor : Color.white;
        }

        return _roster.Count > 0;
    }

    /// <summary>
    /// A dead or dying state replaces health and distance entirely. Otherwise health is shown only
    /// when the setting is on and the value is known, and distance is appended rounded, so 12.6
    /// becomes 13.
    /// </summary>
    private string DescribePlayer(PlayerSummary player, bool showHealth, bool showDistance)
    {
        if (player.Life == PlayerLife.Dead)
            return _text.Format("matchStatusPlayerDead", player.Name);
        if (player.Life == PlayerLife.Dying)
            return _text.Format("matchStatusPlayerDown", player.Name);
        var summary = showHealth && player.Health.HasValue
            ? _text.Format("matchStatusPlayerHealth", player.Name, player.Health.Value.Item1)
            : player.Name;
        if (showDistance && player.Distance.HasValue)
            summary += "  " + _text.Format("matchStatusPlayerDistance",
                Mathf.RoundToInt(player.Distance.Value));
        return summary;
    }

    /// <summary>
    /// Grows by appending styled labels and shrinks from the end, so the surviving rows keep their
    /// indices. Example: with 5 rows and a count of 3, indices 4 and then 3 are removed.
    /// </summary>
    private void SetRowCount(int count)
    {
        while (_rows.Count < count)
        {
            var row = UiStyle.MakeLabel(string.Empty, 14, Color.white);
            row.style.textShadow = Shadow;
            row.style.whiteSpace = WhiteSpace.Normal;
            _rows.Add(row);
            _playerList.Add(row);
        }

        for (var index = _rows.Count - 1; index >= count; index--)
        {
            _playerList.Remove(_rows[index]);
            _rows.RemoveAt(index);
        }
    }

    /// <summary>
    /// Dropped while the HUD or notices are off. A new notice replaces the current one and restarts
    /// its timer.
    /// </summary>
    private void ShowNotice(string message)
    {
        if (!_settings.Enabled.Value || !_settings.Notices.Value)
            return;
        _noticeText = message;
        _noticeStarted = Time.unscaledTime;
    }

    /// <summary>
    /// Exactly one side is pinned and the other is set to Auto; leaving both set after a switch
    /// would stretch the panel between the two edges.
    /// </summary>
    private void ApplyCorner()
    {
        if (_settings.Corner.Value == MatchStatusCorner.BottomRight)
        {
            style.left = StyleKeyword.Auto;
            style.right = 16f;
            return;
        }

        style.left = 16f;
        style.right = StyleKeyword.Auto;
    }

    /// <summary>
    /// A MaxPlayers of 0 means no limit in Photon. Example: 3 of 4 uses the "roomOccupancy" format,
    /// while 3 with MaxPlayers 0 uses the unlimited format with just 3.
    /// </summary>
    internal static string DescribeOccupancy(UiText text, Room current)
        => current.MaxPlayers > 0
            ? text.Format("roomOccupancy", current.PlayerCount, current.MaxPlayers)
            : text.Format("roomOccupancyUnlimited", current.PlayerCount);

    /// <summary>
    /// A blank or whitespace-only public name yields the status alone.
    /// </summary>
    internal static string DescribeRoomName(Room current, string status)
    {
        var name = RoomControls.PublicRoomName(current);
        return string.IsNullOrWhiteSpace(name) ? status : name + "  ·  " + status;
    }
}
