// Stand-in for the engine's screen and cursor (UnityEngine.Screen, Cursor): a fixed 1920x1080 screen
// and a cursor whose visibility and lock are kept as set.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public static class Cursor
    {
        static Cursor() => StandInPlayer.ResetHooks += () =>
        {
            visible = true;
            lockState = CursorLockMode.None;
        };

        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
