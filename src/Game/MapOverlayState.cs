/*
 * MapOverlayState.Active is one static flag, shared process-wide, starting false.
 */
namespace RoomTools.Game
{
    internal static class MapOverlayState
    {
        internal static bool Active;
    }
}
