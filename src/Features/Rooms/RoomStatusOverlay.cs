/*
 * Draws a non-interactive box pinned to the bottom-left of the screen. The box holds a temporary
 * join or leave notice above a one-line summary of the current room. ShowNotice sets the notice
 * text and an expiry ten seconds of unscaled time ahead. Refresh must be called repeatedly: it
 * hides the notice once expired, and it shows the box while a notice is live or while a room is
 * present with status display on. The static helpers build the occupancy and room-name strings.
 */
using Photon.Realtime;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

internal sealed class RoomStatusOverlay : VisualElement
{
    private readonly UiText text;
    private readonly Label room;
    private readonly Label notice;
    private float noticeUntil;
    private string? noticeText;

    internal RoomStatusOverlay(UiText text)
    {
        this.text = text;
        // Ignoring picking lets clicks pass through the overlay to the UI beneath it.
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.left = style.bottom = 16f;
        style.maxWidth = Length.Percent(42f);
        style.unityFontStyleAndWeight = FontStyle.Normal;
        // Starts hidden; Refresh decides visibility on each call.
        style.display = DisplayStyle.None;
        notice = UiStyle.MakeLabel(string.Empty, 14, Color.white);
        notice.style.textShadow = new StyleTextShadow(new TextShadow
        {
            offset = new Vector2(0f, 1f), blurRadius = 1f,
            color = new Color(0f, 0f, 0f, .75f)
        });
        notice.style.whiteSpace = WhiteSpace.Normal;
        notice.style.marginBottom = 4f;
        notice.style.display = DisplayStyle.None;
        Add(notice);
        room = UiStyle.MakeLabel(string.Empty, 14, Color.white);
        room.style.textShadow = new StyleTextShadow(new TextShadow
        {
            offset = new Vector2(0f, 1f), blurRadius = 1f,
            color = new Color(0f, 0f, 0f, .75f)
        });
        room.style.whiteSpace = WhiteSpace.Normal;
        Add(room);
    }

    internal void ShowPlayerJoined(string name) => ShowNotice(text.Format("playerJoinedNotice", name));
    internal void ShowPlayerLeft(string name) => ShowNotice(text.Format("playerLeftNotice", name));

    private void ShowNotice(string message)
    {
        noticeText = message;
        notice.text = message;
        notice.style.display = DisplayStyle.Flex;
        // A notice shown at 100 s stays visible while the unscaled time is below 110 s. A newer
        // notice replaces it and restarts the timer.
        noticeUntil = Time.unscaledTime + 10f;
    }

    internal void Refresh(Room? current, bool showStatus)
    {
        bool hasNotice = noticeText is not null && Time.unscaledTime < noticeUntil;
        if (!hasNotice)
        {
            noticeText = null;
            notice.style.display = DisplayStyle.None;
        }

        bool visible = current is not null && showStatus;
        // The box stays visible for a live notice even with no room, while the room line is
        // cleared below.
        style.display = hasNotice || visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (!visible)
        {
            room.text = string.Empty;
            return;
        }

        // The parts are joined with spaced dots, for example occupancy, then room type, then join
        // status.
        string suffix = DescribeOccupancy(text, current) +
            "  ·  " + text[RoomControls.RoomTypeKey(current)] +
            "  ·  " + text[RoomControls.JoinStatusKey(current)];
        room.text = DescribeRoomName(current, suffix);
    }

    internal static string DescribeOccupancy(UiText text, Room current)
        => current.MaxPlayers > 0
            ? text.Format("roomOccupancy", current.PlayerCount, current.MaxPlayers)
            : text.Format("roomOccupancyUnlimited", current.PlayerCount);

    internal static string DescribeRoomName(Room current, string status)
    {
        string name = RoomControls.PublicRoomName(current);
        // A blank public name leaves only the status text, without a leading separator.
        return string.IsNullOrWhiteSpace(name) ? status : name + "  ·  " + status;
    }
}
