/*
 * Harmony prefixes on the game's input queries skip the original method and return a neutral
 * answer (false, 0 or a zero vector) whenever NativeMenu says the room window holds input. Most
 * groups test NativeMenu.BlocksGameInput, which is true on the frame stored in LastCloseFrame,
 * while the window blocks the mouse, while a shortcut is being captured, or while gameplay input
 * is owned. The movement and vehicle axes test only OwnsGameplayInput. The vanilla menu-control
 * group returns no value and simply does not run. Nothing takes effect until Install is called
 * with a Harmony instance.
 */
using HarmonyLib;
using RoomTools.UI.Menu;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace RoomTools.Game
{
    // Prevents the vanilla player from continuing to act while RoomTools has captured
    // the mouse. The UI layer handles its own local navigation state.
    internal static class ModalInputPatches
    {
        /// <summary>
        /// Every nested private class here is picked up, so a new patch class added below is
        /// installed without changing this method.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            foreach (var patchType in typeof(ModalInputPatches).GetNestedTypes(BindingFlags.NonPublic))
                harmony.PatchAll(patchType);
        }
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputDown))]
        private static class MenuInput
        {
            // Tab and Escape stay with the room while it is open or being opened.
            private static bool Prefix(InputKey __0, ref bool __result)
            {
                bool close = __0 == InputKey.Tab || __0 == InputKey.Esc;
                // The query passes through unless input is blocked, or the key is Tab/Esc while
                // the window is open or the opening shortcut reports true. Example: window closed,
                // nothing blocking, Esc pressed: IsOpen is not true and a null IsOpeningShortcut
                // yields null, so the original runs and the vanilla menu sees Esc.
                if (!NativeMenu.BlocksGameInput && (!close ||
                    (NativeMenu.Window?.IsOpen != true && NativeMenu.IsOpeningShortcut?.Invoke() != true)))
                    return true;

                // Returning false skips SemiFunc.InputDown, so the caller receives this false
                // instead of a key press.
                __result = false;
                return false;
            }
        }

        // Gameplay axes usually use a different method from menus. Clear them while
        // the room is open so typing in fields cannot walk, aim, steer, or look around.
        [HarmonyPatch]
        private static class GameplayFloatInput
        {
            /// <summary>
            /// DeclaredMethod looks only at methods declared on InputManager itself, and every
            /// method yielded here gets the same Prefix.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMovementX));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMovementY));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.VehicleThrottleGet));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.VehicleSteeringGet));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.VehicleGamepadLookGet));
            }

            private static bool Prefix(ref float __result)
            {
                // This checks OwnsGameplayInput alone, so the other blocking conditions (a
                // mouse-blocking window, a shortcut capture, the close frame) leave these axes
                // running.
                if (!NativeMenu.OwnsGameplayInput)
                    return true;

                __result = 0f;
                return false;
            }
        }

        [HarmonyPatch]
        private static class GameplayVectorInput
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMovement));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GamepadAimDeltaGet));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetRawMouseDelta));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GrabCursorLookGet));
            }

            private static bool Prefix(ref Vector2 __result)
            {
                // These vector reads are also zeroed while the window reports LoadingOwnsInput,
                // even when gameplay input is not owned.
                if (!NativeMenu.OwnsGameplayInput && NativeMenu.Window?.LoadingOwnsInput != true)
                    return true;

                __result = Vector2.zero;
                return false;
            }
        }

        [HarmonyPatch]
        private static class ButtonInput
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return DeclaredMethod(typeof(SemiFunc), nameof(SemiFunc.UIMouseHover));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.KeyDown));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.KeyUp));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.KeyHold));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.IsUIClickFromKeyboardThisFrame));
            }

            private static bool Prefix(ref bool __result)
            {
                // This covers key down, up and hold, keyboard UI clicks and UI hover, so one
                // blocked state silences every button-style query.
                if (!NativeMenu.BlocksGameInput)
                    return true;

                __result = false;
                return false;
            }
        }

        // Mouse axes use yet another branch.
        [HarmonyPatch]
        private static class MouseAxes
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetScrollY));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMouseX));
                yield return DeclaredMethod(typeof(InputManager), nameof(InputManager.GetMouseY));
            }

            private static bool Prefix(ref float __result)
            {
                // Zeroing scroll and the mouse axes keeps wheel and mouse movement over the window
                // from reaching the game.
                if (!NativeMenu.BlocksGameInput)
                    return true;

                __result = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetUINavigate))]
        private static class MenuNavigation
        {
            private static bool Prefix(ref Vector2 __result)
            {
                // A zero navigate vector stops vanilla menu selection from moving under the
                // window.
                if (!NativeMenu.BlocksGameInput)
                    return true;

                __result = Vector2.zero;
                return false;
            }
        }

        // The room tools own drag/scroll state, so native vanilla UI controls beneath
        // the panel must not receive those interactions as well.
        [HarmonyPatch]
        private static class NativeMenuControls
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return DeclaredMethod(typeof(MenuButton), "ButtonClicked");
                yield return DeclaredMethod(typeof(MenuButton), "OnSelect");
                yield return DeclaredMethod(typeof(MenuSlider), "PointerLogic");
                yield return DeclaredMethod(typeof(MenuScrollBox), "Update");
            }

            /// <summary>
            /// Returning false skips the native click, select, slider and scroll handlers entirely
            /// while input is blocked.
            /// </summary>
            private static bool Prefix() => !NativeMenu.BlocksGameInput;
        }
    }
}
