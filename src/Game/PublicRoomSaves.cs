/*
 * Adds a save picker to creating a public room from the server list. The room name prompt is
 * prefilled with the last remembered name, and its confirm is wrapped so that it opens the
 * multiplayer saves page, whose load, new and back buttons are routed here instead. Picking a save
 * puts it in pendingLoad, so the game's save creation loads that save instead when it runs during
 * the native confirm. The entered name, the applied name and the slot wait in pendingRoom until
 * Photon reports a join, a failure or a disconnect; that records the outcome and, on success,
 * remembers the entered name.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoomTools.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RoomTools.Game;

internal static class PublicRoomSaves
{
    /// <summary>
    /// Reads the menu page recorded beneath a page; Close uses it to find a page opened on top of
    /// the picker.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuPage, MenuPage> PageUnder = AccessTools.FieldRefAccess<MenuPage, MenuPage>("pageUnderThisPage");
    /// <summary>
    /// Holds the open picker page, the name typed into the prompt, the continuation that finishes
    /// creation, and the main menu state to restore on close. It is null when no picker is open.
    /// </summary>
    private static (MenuPage Page, string RoomName, Action<string, string> Confirm, int MenuState)? picker;
    /// <summary>
    /// The save chosen in the picker. It is set only for the length of the confirm call, so that
    /// LoadInsteadOfCreate can consume it.
    /// </summary>
    private static (string Slot, List<string> Backups)? pendingLoad;
    /// <summary>
    /// The name as entered, the name after any late-join prefix, and the chosen slot. These are
    /// kept from confirm until a room result callback takes them.
    /// </summary>
    private static (string OriginalName, string AppliedName, string Slot)? pendingRoom;
    private static ConfigEntry<string> lastRoomName;
    /// <summary>
    /// True only while ButtonCreateNew runs, so RoomNamePrompt ignores text prompts opened from
    /// anywhere else.
    /// </summary>
    private static bool openingPublicRoomPrompt;
    private static ManualLogSource logger;
    private static RoomActivity activity;
    private static Func<UiText> getText;

    internal static void Install(
        Harmony harmony,
        ConfigFile config,
        ManualLogSource log,
        RoomActivity records,
        Func<UiText> text)
    {
        harmony.PatchAll(typeof(CreateRoom));
        harmony.PatchAll(typeof(RoomNamePrompt));
        harmony.PatchAll(typeof(LoadGame));
        harmony.PatchAll(typeof(NewGame));
        harmony.PatchAll(typeof(GoBack));
        harmony.PatchAll(typeof(LoadInsteadOfCreate));
        harmony.PatchAll(typeof(RoomCreationResult));
        // Stores the name as entered, without the prefix, so reusing the remembered name does not
        // prefix it twice.
        lastRoomName = config.Bind(
            "Room",
            "LastPublicRoomName",
            string.Empty,
            "The original name entered for the last successfully created public room.");
        logger = log;
        activity = records;
        getText = text;
    }

    /// <summary>
    /// Takes down the picker and restores the main menu state saved when it opened. If another page
    /// sits on top of the picker, that page is closed first and the picker is treated as current.
    /// The page under the picker is reactivated only when the picker is current, and then the
    /// picker itself closes. picker is cleared even if its page is already gone.
    /// </summary>
    private static void Close()
    {
        if (picker is { } value)
        {
            if (value.Page && MenuManager.instance)
            {
                var current = NativeMenu.GetCurrentPage();
                if (current && PageUnder(current) == value.Page)
                {
                    MenuManager.instance.PageReactivatePageUnderThisPage(current);
                    current.PageStateSet(MenuPage.PageState.Closing);
                    current = value.Page;
                }

                if (current == value.Page)
                    MenuManager.instance.PageReactivatePageUnderThisPage(value.Page);
                value.Page.PageStateSet(MenuPage.PageState.Closing);
            }

            if (MainMenuOpen.instance)
                MainMenuOpen.instance.MainMenuSetState(value.MenuState);
        }

        picker = null;
    }

    internal static void Uninstall()
    {
        // Closes any open picker first, then drops the references. With getText null, CreateRoom
        // leaves the prompt flag false, so no prompt is wrapped.
        Close();
        pendingRoom = null;
        lastRoomName = null;
        getText = null;
        logger = null;
        activity = null;
    }

    /// <summary>
    /// Matches the picker by game object rather than by component reference.
    /// </summary>
    private static bool IsPicker(MenuPageSaves page) =>
        picker is { } value && value.Page && page.gameObject == value.Page.gameObject;

    /// <summary>
    /// Finishes creation from the picker, with a save slot or with null for a new save. It does
    /// nothing unless the picker is the current page. Any failure, including LoadInsteadOfCreate
    /// throwing, clears pendingRoom, records a failure and shows a popup.
    /// </summary>
    private static void ConfirmRoom(string slot, List<string> backups)
    {
        if (picker is not { } value || !ReferenceEquals(NativeMenu.GetCurrentPage(), value.Page))
            return;

        try
        {
            if (slot is not null)
            {
                if (!SaveFiles.HasCheckpoint(Application.persistentDataPath, slot))
                    throw new InvalidOperationException("The selected save is no longer available.");
                // Must be set before Confirm, because the native confirm is where SaveFileCreate
                // can run. A null backup list becomes an empty one.
                pendingLoad = (slot, backups ?? []);
            }
            value.Confirm(value.RoomName, slot);
            // Cleared before PageCloseAll, so the saves page that closes along with it is no
            // longer seen as the picker.
            picker = null;
            if (MenuManager.instance)
                MenuManager.instance.PageCloseAll();
            logger?.LogInfo(slot is null
                ? "Creating a public room with a new save."
                : $"Creating a public room from save {slot}.");
        }
        catch (Exception ex)
        {
            pendingRoom = null;
            RecordFailure(slot);
            logger?.LogWarning($"Could not start a public room from the save picker: {ex}");
            if (MenuManager.instance && getText?.Invoke() is { } text)
            {
                MenuManager.instance.PagePopUp(
                    text["room"],
                    Color.red,
                    text["saveActionFailed"],
                    text["close"],
                    false);
            }
        }
        finally
        {
            // Always cleared, so any SaveFileCreate outside this confirm runs natively.
            pendingLoad = null;
        }
    }

    /// <summary>
    /// Uses the same activity key as the success record; the detail key tells a new save apart from
    /// a chosen one.
    /// </summary>
    private static void RecordFailure(string slot) =>
        activity?.AddSaveAction("activityPublicRoomSave", false, slot, slot is null ? "activityNewSave" : "roomPublic");

    [HarmonyPatch(typeof(MenuPageServerList), "ButtonCreateNew")]
    private static class CreateRoom
    {
        /// <summary>
        /// __state keeps the previous flag, so the finalizer puts it back even when ButtonCreateNew
        /// throws. The flag is raised only while installed.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            __state = openingPublicRoomPrompt;
            openingPublicRoomPrompt = getText is not null;
        }

        private static void Finalizer(bool __state) => openingPublicRoomPrompt = __state;
    }

    [HarmonyPatch(typeof(MenuManager), "PagePopUpTextInput")]
    private static class RoomNamePrompt
    {
        private static void Prefix(
            MenuManager __instance,
            ref string defaultText,
            ref UnityEngine.Events.UnityAction<string> confirmEvent)
        {
            // Only a prompt opened by ButtonCreateNew while the server list is the current page is
            // changed.
            if (!openingPublicRoomPrompt || confirmEvent is null)
                return;
            var serverList = NativeMenu.GetCurrentPage();
            if (serverList is null || serverList.menuPageIndex != MenuPageIndex.ServerList)
                return;

            // A new prompt drops any earlier room attempt that never finished.
            pendingRoom = null;
            var remembered = lastRoomName?.Value;
            if (!string.IsNullOrEmpty(remembered))
                defaultText = remembered;

            var nativeConfirm = confirmEvent;

            // Completes creation. It applies the late-join prefix when that option is on and text
            // is available, hands the name to the game's own confirm, and then stores both names
            // and the slot. Because pendingRoom is set after nativeConfirm, a throwing confirm
            // leaves no pending attempt behind.
            void Continue(string roomName, string slot)
            {
                var actual = roomName;
                if (LateJoining.Instance?.PrefixPublicRoomName.Value == true)
                {
                    var text = PublicRoomSaves.getText?.Invoke();
                    if (text is not null)
                        actual = text.WithLateJoinPrefix(roomName);
                }

                nativeConfirm(actual);
                PublicRoomSaves.pendingRoom = (roomName, actual, slot);
            }

            confirmEvent = roomName =>
            {
                // Ignores a confirm that arrives after the server list stopped being current or
                // after the menu manager is gone.
                if (!__instance || NativeMenu.GetCurrentPage() != serverList)
                    return;
                // Without text, the main menu or StatsManager the picker cannot be used, so the
                // room is created at once with a new save.
                if (getText is null || !MainMenuOpen.instance || !StatsManager.instance)
                {
                    Continue(roomName, null);
                    return;
                }

                // The state is read before switching to multiplayer, so Close can put it back.
                var menuState = (int)MainMenuOpen.instance.MainMenuGetState();
                SemiFunc.MainMenuSetMultiplayer();
                var picker = __instance.PageOpenOnTop(MenuPageIndex.SavesMulti);
                PublicRoomSaves.picker = (picker, roomName, Continue, menuState);
            };
        }
    }

    [HarmonyPatch]
    private static class RoomCreationResult
    {
        private static readonly AccessTools.FieldRef<DataDirector, string> RequestedRoomName =
            AccessTools.FieldRefAccess<DataDirector, string>("networkServerName");
        private static readonly AccessTools.FieldRef<GameManager, bool> ConnectRandom =
            AccessTools.FieldRefAccess<GameManager, bool>("connectRandom");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
        private static void RememberName()
        {
            // pendingRoom is consumed on every join, so a stale attempt cannot match a later room.
            var pending = PublicRoomSaves.pendingRoom;
            PublicRoomSaves.pendingRoom = null;
            // Success counts only when this client hosts a room joined with connectRandom set and
            // the game's requested room name equals the applied name exactly (ordinal comparison).
            if (pending is not { } value
                || PublicRoomSaves.lastRoomName is not { } configured
                || RoomControls.HostRoom is null
                || !GameManager.instance || !ConnectRandom(GameManager.instance)
                || !DataDirector.instance
                || !string.Equals(RequestedRoomName(DataDirector.instance), value.AppliedName, StringComparison.Ordinal))
            {
                return;
            }

            // A new save brings no slot from the picker, so the slot now active is recorded
            // instead.
            var slot = value.Slot ?? (StatsManager.instance ? SaveProtectionPatch.ActiveSlot(StatsManager.instance) : null);
            PublicRoomSaves.activity?.AddSaveAction(
                "activityPublicRoomSave",
                true,
                slot,
                slot is null ? "activityNewSave" : "roomPublic");
            // A failed config write is logged, and the success record stays.
            try
            {
                configured.Value = value.OriginalName;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                PublicRoomSaves.logger?.LogWarning("Could not remember the public room name: " + ex.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NetworkConnect), "OnCreateRoomFailed")]
        private static void OnFailed()
        {
            // Records a failure only for an attempt that is still pending, then clears it.
            if (PublicRoomSaves.pendingRoom is { } value)
                PublicRoomSaves.RecordFailure(value.Slot);
            PublicRoomSaves.pendingRoom = null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NetworkConnect), "OnDisconnected")]
        private static void OnDisconnected(Photon.Realtime.DisconnectCause __0)
        {
            // Any disconnect cause other than 17 is treated as a failed creation of a pending
            // attempt.
            if (__0 != (Photon.Realtime.DisconnectCause)17)
                OnFailed();
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), "OnLoadGame")]
    private static class LoadGame
    {
        private static bool Prefix(
            MenuPageSaves __instance,
            bool ___currentSaveFileValid,
            string ___currentSaveFileName,
            List<string> ___currentSaveFileBackups)
        {
            if (!IsPicker(__instance))
                return true;
            // For the picker the native load never runs. An invalid or unnamed selection does
            // nothing, and the picker stays open.
            if (___currentSaveFileValid && !string.IsNullOrEmpty(___currentSaveFileName))
                ConfirmRoom(___currentSaveFileName, ___currentSaveFileBackups);
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), "OnNewGame")]
    private static class NewGame
    {
        private static bool Prefix(
            MenuPageSaves __instance,
            List<MenuElementSaveFile> ___saveFiles)
        {
            // When maxSaveFiles is positive and the list has already reached it, the native
            // handler runs instead of creating the room.
            if (!IsPicker(__instance) || __instance.maxSaveFiles > 0 && ___saveFiles.Count >= __instance.maxSaveFiles)
                return true;

            ConfirmRoom(null, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), "OnGoBack")]
    private static class GoBack
    {
        private static bool Prefix(MenuPageSaves __instance)
        {
            if (!IsPicker(__instance))
                return true;
            Close();
            return false;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "SaveFileCreate")]
    private static class LoadInsteadOfCreate
    {
        /// <summary>
        /// Replaces the game's new-save creation with a single load of the picked save. pendingLoad
        /// exists only inside ConfirmRoom, so a mismatch of the loaded slot throws into
        /// ConfirmRoom's catch.
        /// </summary>
        private static bool Prefix()
        {
            if (pendingLoad is not { } value)
                return true;
            pendingLoad = null;
            SemiFunc.SaveFileLoad(value.Slot, value.Backups);
            if (!StatsManager.instance || SaveProtectionPatch.ActiveSlot(StatsManager.instance) != value.Slot)
                throw new InvalidOperationException("The game did not load the selected save.");
            return false;
        }
    }
}
