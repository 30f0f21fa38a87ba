/*
 * Lets the host pick a save before a public room is created from the server list. CreateRoom
 * raises a flag while the Create click runs, so RoomNamePrompt wraps only that name dialog. Its
 * confirm opens the native save page as a picker, and that page's load, new and back handlers are
 * redirected here. Choosing a save sets pendingLoad, so the game's save creation is swapped for
 * loading that slot, and the native room confirm records pendingRoom. Photon's join,
 * create-failure and disconnect callbacks then consume pendingRoom to log the outcome and, on
 * success, remember the typed name as the next default.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game {
	internal static class PublicRoomSaves {
		/// <summary>
		/// Reads the page that a menu page was opened over; Close uses it to find a page stacked on
		/// the picker.
		/// </summary>
		private static readonly AccessTools.FieldRef<MenuPage, MenuPage> PageUnder =
			AccessTools.FieldRefAccess<MenuPage, MenuPage>("pageUnderThisPage");
		/// <summary>
		/// Set while the save page acts as a room picker: the opened page, the typed room name, the
		/// callback that starts the room, and the main-menu state to restore on close.
		/// </summary>
		private static (MenuPage root, string roomName, Action<string, string> confirm, int state)? picker;
		/// <summary>
		/// Non-null only during ConfirmRoom's confirm call; LoadInsteadOfCreate consumes it.
		/// </summary>
		private static (string slot, List<string> backups)? pendingLoad;
		/// <summary>
		/// Holds the typed name, the name sent to Photon (possibly late-join prefixed) and the
		/// slot, from confirm until Photon reports a join or a failure.
		/// </summary>
		private static (string original, string roomName, string slot)? pendingRoom;
		private static ConfigEntry<string> lastRoomName;
		/// <summary>
		/// True only while the server list's Create button handler runs.
		/// </summary>
		private static bool openingPublicRoomPrompt;
		private static ManualLogSource logger;
		private static RoomActivity activity;
		private static Func<RoomTools.Localization.UiText> getText;

		internal static void Install(Harmony harmony, ConfigFile config, ManualLogSource log, RoomActivity records, Func<RoomTools.Localization.UiText> text) {
			harmony.PatchAll(typeof(CreateRoom));
			harmony.PatchAll(typeof(RoomNamePrompt));
			harmony.PatchAll(typeof(LoadGame));
			harmony.PatchAll(typeof(NewGame));
			harmony.PatchAll(typeof(GoBack));
			harmony.PatchAll(typeof(LoadInsteadOfCreate));
			harmony.PatchAll(typeof(RoomCreationResult));
			lastRoomName = config.Bind("Room", "LastPublicRoomName", string.Empty,
				"The original name entered for the last successfully created public room.");
			logger = log;
			activity = records;
			getText = text;
		}
		/// <summary>
		/// Closes any page opened on top of the picker first, then the picker itself, reactivating
		/// the page beneath each so the menu stack stays consistent. It then restores the main menu
		/// state captured when the picker opened, and clears picker even if the page is already
		/// gone.
		/// </summary>
		private static void Close() {
			if (picker is var current && current.HasValue) {
				if (current.Value.root && MenuManager.instance) {
					var page = NativeMenu.GetCurrentPage();
					if (page && PageUnder(page) == current.Value.root) {
						MenuManager.instance.PageReactivatePageUnderThisPage(page);
						page.PageStateSet(MenuPage.PageState.Closing);
						page = current.Value.root;
					}
					if (page == current.Value.root) MenuManager.instance.PageReactivatePageUnderThisPage(current.Value.root);
					current.Value.root.PageStateSet(MenuPage.PageState.Closing);
				}
				if (MainMenuOpen.instance) MainMenuOpen.instance.MainMenuSetState(current.Value.state);
			}
			picker = null;
		}
		internal static void Uninstall() {
			Close();
			pendingRoom = null;
			lastRoomName = null;
			getText = null; logger = null; activity = null;
		}
		private static bool IsPicker(MenuPageSaves page) => picker is var current && current.HasValue &&
			current.Value.root && page.gameObject == current.Value.root.gameObject;
		private static void ConfirmRoom(string slot, List<string> backups) {
			// Ignores clicks while another page sits on top of the picker.
			if (picker is var current && current.HasValue && !ReferenceEquals(NativeMenu.GetCurrentPage(), current.Value.root)) return;
			try {
				if (slot != null) {
					// A save removed since it was listed is reported through the catch below
					// instead of being loaded.
					if (!RoomTools.Features.Saves.SaveFiles.HasCheckpoint(Application.persistentDataPath, slot))
						throw new InvalidOperationException("The selected save is no longer available.");
					// Any SaveFileCreate run during confirm becomes a load of this slot in
					// LoadInsteadOfCreate; the finally clears it so later creations are untouched.
					pendingLoad = (slot, backups ?? new List<string>());
				}
				current.Value.confirm(current.Value.roomName, slot);
				picker = null;
				if (MenuManager.instance) MenuManager.instance.PageCloseAll();
				logger?.LogInfo(slot == null ? "Creating a public room with a new save." : $"Creating a public room from save {slot}.");
			} catch (Exception e) {
				// Dropping pendingRoom here keeps the Photon callbacks from recording this failure
				// a second time.
				pendingRoom = null; RecordFailure(slot);
				logger?.LogWarning($"Could not start a public room from the save picker: {e}");
				if (MenuManager.instance) { var text = getText?.Invoke(); if (text != null) MenuManager.instance.PagePopUp(text["room"], Color.red, text["saveActionFailed"], text["close"], false); }
			} finally { pendingLoad = null; }
		}
		/// <summary>
		/// The mode key tells a fresh save (null slot) apart from an existing one in the activity
		/// log.
		/// </summary>
		private static void RecordFailure(string slot) => activity?.AddSaveAction("activityPublicRoomSave", false, slot,
			slot == null ? "activityNewSave" : "roomPublic");
		[HarmonyPatch(typeof(MenuPageServerList), nameof(MenuPageServerList.ButtonCreateNew))]
		private static class CreateRoom {
			/// <summary>
			/// Saves the previous flag in __state so the finalizer restores it even if the native
			/// handler throws. The flag is raised only when text is available, which the picker
			/// needs.
			/// </summary>
			private static void Prefix(out bool __state) {
				__state = openingPublicRoomPrompt;
				openingPublicRoomPrompt = getText != null;
			}
			private static void Finalizer(bool __state) { openingPublicRoomPrompt = __state; }
		}

		// Intercept only the player-name dialog opened by the Create button.
		[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.PagePopUpTextInput))]
		private static class RoomNamePrompt {
			private static void Prefix(MenuManager __instance, ref string defaultText, ref UnityEngine.Events.UnityAction<string> confirmEvent) {
				// Both the flag and the server-list check must hold, so other text dialogs are
				// left alone.
				if (!openingPublicRoomPrompt || confirmEvent == null) return;
				var serverList = NativeMenu.GetCurrentPage();
				if (serverList is null || serverList.menuPageIndex != MenuPageIndex.ServerList) return;
				// Drops any pending room left from an earlier attempt.
				pendingRoom = null;
				var savedName = lastRoomName?.Value;
				if (!string.IsNullOrEmpty(savedName)) defaultText = savedName;
				var nativeConfirm = confirmEvent;
				confirmEvent = roomName => {
					// Ignores a confirm that arrives after the manager is destroyed or the menu
					// has left the server list.
					if (!__instance || NativeMenu.GetCurrentPage() != serverList) return;
					// Without text, the main menu or the stats manager, skips the picker and
					// creates the room with a new save.
					if (getText == null || !MainMenuOpen.instance || !StatsManager.instance) {
						Confirm(roomName, null);
						return;
					}
					// Captured before switching to multiplayer so Close can put the main menu
					// back.
					var state = (int)MainMenuOpen.instance.MainMenuGetState();
					SemiFunc.MainMenuSetMultiplayer();
					var saves = __instance.PageOpenOnTop(MenuPageIndex.Saves);
					picker = (saves, roomName, Confirm, state);
				};
				void Confirm(string roomName, string slot) {
					var joinedName = roomName;
					// The prefix goes only into the name sent to Photon; pendingRoom keeps the
					// typed name, so typing "Lobby" stores "Lobby" while Photon receives the
					// prefixed form.
					if (LateJoining.Instance?.PrefixPublicRoomName.Value ?? false) {
						var text = getText?.Invoke();
						if (text != null) joinedName = text.WithLateJoinPrefix(roomName);
					}
					nativeConfirm(joinedName);
					pendingRoom = (roomName, joinedName, slot);
				}
			}
		}

		[HarmonyPatch]
		private static class RoomCreationResult {
			[HarmonyPostfix, HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
			private static void RememberName() {
				var created = pendingRoom; pendingRoom = null;
				// pendingRoom is cleared whatever the result. Success is recorded only when there
				// is a pending entry, a bound config, a hosted random-connect room, and a
				// requested name that ordinally equals the name sent, so joining some other room
				// records nothing.
				if (created is not var (original, roomName, slot) ||
					lastRoomName == null || RoomControls.HostRoom == null ||
					GameManager.instance == null || !ConnectRandom(GameManager.instance) ||
					DataDirector.instance == null || !string.Equals(RequestedRoomName(DataDirector.instance), roomName, StringComparison.Ordinal)) return;
				// A new save has a null slot, so the slot the game made active is logged instead.
				var actualSlot = slot ?? (StatsManager.instance ? SaveProtectionPatch.ActiveSlot(StatsManager.instance) : null);
				activity?.AddSaveAction("activityPublicRoomSave", true, actualSlot, actualSlot == null ? "activityNewSave" : "roomPublic");
				// Stores the unprefixed name, so the next dialog's default does not collect a
				// second prefix.
				try { lastRoomName.Value = original; }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { logger?.LogWarning($"Could not remember the public room name: {e.Message}"); }
			}
			// Keep the remembered name only after Photon confirms creation.
			[HarmonyPostfix, HarmonyPatch(typeof(NetworkConnect), "OnCreateRoomFailed")]
			private static void OnFailed() {
				if (pendingRoom is var failed && failed.HasValue) RecordFailure(failed.Value.slot);
				pendingRoom = null;
			}
			[HarmonyPostfix, HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnDisconnected))]
			private static void OnDisconnected(DisconnectCause __0) { if (__0 != DisconnectCause.DisconnectByDisconnectMessage) OnFailed(); }
			private static readonly AccessTools.FieldRef<DataDirector, string> RequestedRoomName =
				AccessTools.FieldRefAccess<DataDirector, string>("networkServerName");
			private static readonly AccessTools.FieldRef<GameManager, bool> ConnectRandom =
				AccessTools.FieldRefAccess<GameManager, bool>("connectRandom");
		}

		// Make the native save-selection page do two jobs: create or load a save
		// for a public room, or fall back to the native behaviour.
		[HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnLoadGame))]
		private static class LoadGame {
			/// <summary>
			/// While picking, clicks on an invalid or unnamed save are swallowed, and returning
			/// false keeps the native load from running on the picker.
			/// </summary>
			private static bool Prefix(MenuPageSaves __instance, bool ___currentSaveFileValid, string ___currentSaveFileName, List<string> ___currentSaveFileBackups) {
				if (!IsPicker(__instance)) return true;
				if (___currentSaveFileValid && !string.IsNullOrEmpty(___currentSaveFileName))
					ConfirmRoom(___currentSaveFileName, ___currentSaveFileBackups);
				return false;
			}
		}

		[HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnNewGame))]
		private static class NewGame {
			private static bool Prefix(MenuPageSaves __instance, List<MenuElementSaveFile> ___saveFiles) {
				// At the save limit the native handler runs instead; a maxSaveFiles of 0 applies
				// no limit, while 5 files against a limit of 5 goes native.
				if (!IsPicker(__instance) || (__instance.maxSaveFiles > 0 && ___saveFiles.Count >= __instance.maxSaveFiles)) return true;
				ConfirmRoom(null, null);
				return false;
			}
		}

		[HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnGoBack))]
		private static class GoBack {
			private static bool Prefix(MenuPageSaves __instance) {
				// Back closes the picker and restores the main menu state instead of running
				// native navigation.
				if (!IsPicker(__instance)) return true;
				Close();
				return false;
			}
		}

		[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.SaveFileCreate))]
		private static class LoadInsteadOfCreate {
			private static bool Prefix() {
				if (pendingLoad is not var (slot, backups)) return true;
				// Cleared before loading, so any SaveFileCreate reached during the load runs
				// natively.
				pendingLoad = null;
				SemiFunc.SaveFileLoad(slot, backups);
				// Because pendingLoad is set only inside ConfirmRoom's try, this exception reaches
				// its catch, which reports the failure.
				if (!StatsManager.instance || SaveProtectionPatch.ActiveSlot(StatsManager.instance) != slot)
					throw new InvalidOperationException("The game did not load the selected save.");
				return false;
			}
		}
	}
}
