using HarmonyLib;
using UnityEngine;

namespace RoomTools.Game
{
    // Small shared state and helpers for the native escape-menu integration.
    internal static class NativeMenu
    {
        private static readonly AccessTools.FieldRef<MenuManager, MenuPage> CurrentPage =
            AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");

        internal static UI.Menu.RoomToolsWindow Window { get; set; }
        internal static System.Func<bool> IsCapturingShortcut { get; set; }
        internal static System.Func<bool> IsOpeningShortcut { get; set; }
        /// <summary>
        /// -1 never matches Time.frameCount, so nothing is blocked before the first close.
        /// </summary>
        internal static int LastCloseFrame { get; set; } = -1;
        internal static bool OwnsGameplayInput { get; set; }
        internal static bool BlocksGameInput
        {
            get
            {
                // Input stays blocked for the whole frame in which the window closed, so code
                // polled later in that frame cannot act on the closing key or click. A null window
                // or delegate counts as not blocking.
                return LastCloseFrame == Time.frameCount || OwnsGameplayInput ||
                    Window?.BlocksMouseInput() == true || IsCapturingShortcut?.Invoke() == true;
            }
        }

        internal static MenuPage GetCurrentPage()
        {
            if (!MenuManager.instance)
                return null;

            return CurrentPage.Invoke(MenuManager.instance);
        }

        internal static bool IsAvailablePage(MenuPage page)
        {
            if (!page || !page.isActiveAndEnabled)
                return false;
            // Main is always usable, Lobby and Esc only once a GameManager exists, and any other
            // page never.
            if (page.menuPageIndex == MenuPageIndex.Main)
                return true;

            return (page.menuPageIndex == MenuPageIndex.Lobby || page.menuPageIndex == MenuPageIndex.Esc) &&
                GameManager.instance;
        }

        internal static bool CanOpenInRun()
        {
            // Requires that no vanilla menu page is current, so this is false while any native
            // menu page is showing.
            bool inRun = MenuManager.instance && !GetCurrentPage() &&
                RunManager.instance && RunManager.instance.levelCurrent &&
                GameManager.instance && GameDirector.instance && CursorManager.instance &&
                GameDirector.instance.currentState is GameDirector.gameState.Main or
                    GameDirector.gameState.Menu;

            return inRun && !SemiFunc.MenuLevel();
        }

        internal static void ShowRoomToolsCursor(bool duringLoading = false)
        {
            // Some vanilla systems (grab, drives, menu capture, etc.) leave the real
            // cursor locked/hidden even while RoomTools is open. Unlock through the
            // game's cursor manager when it is safe, but also force the concrete
            // Unity Cursor state so no room panel can remain mouse-locked.
            if (!duringLoading && CursorManager.instance)
                CursorManager.instance.Unlock(0.1f);
            else
                Cursor.lockState = CursorLockMode.None;

            // MenuCursor disables its visual while playing, even if the cursor is unlocked.
            if (MenuCursor.instance)
                MenuCursor.instance.OverrideHide(0.1f);
            Cursor.visible = true;
        }

        internal static void RestoreGameCursor(bool wasVisible, CursorLockMode lockMode)
        {
            // Expects the lock mode and visibility saved before ShowRoomToolsCursor. The
            // MenuCursor override is reset first either way.
            if (MenuCursor.instance)
                MenuCursor.instance.OverrideHideReset();
            Cursor.lockState = lockMode;
            Cursor.visible = wasVisible;
        }

    }
}
