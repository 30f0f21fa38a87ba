/*
 * Declares the two bottom corner choices, left and right, for match status.
 */
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms
{
    internal enum MatchStatusCorner
    {
        BottomLeft,
        BottomRight
    }
}
