/*
 * Can block sends from the truck screen's chat (which the setting describes as starting the truck)
 * by patching TruckScreenText.ChatMessageSend with a Harmony prefix. When the setting is on and
 * this client hosts a multiplayer game, a send goes through only if someone grabbing the screen is
 * the host or a room admin. On a denial the chat box is locked, and then a coroutine resets it to
 * Idle, waits for typing to finish and posts a localized explanation. The static instance connects
 * the patch to the active gate: Install sets it, and Uninstall clears it so that every send is
 * allowed again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Localization;
using UnityEngine;
using static GameManager;

namespace RoomTools.Game;

internal sealed class DepartureGate
{
    /// <summary>
    /// Fields and methods found by reflection are null if missing, in which case Allow lets the
    /// send through and ResetChatState does nothing.
    /// </summary>
    private static readonly FieldInfo Grabber = AccessTools.Field(
        typeof(TruckScreenText), "staticGrabObject");
    private static readonly FieldInfo Typing = AccessTools.Field(
        typeof(TruckScreenText), "isTyping");
    private static readonly FieldInfo ChatState = AccessTools.Field(
        typeof(TruckScreenText), "playerChatBoxState");
    private static readonly MethodInfo SetChatState = AccessTools.Method(
        typeof(TruckScreenText), "PlayerChatBoxStateUpdate");
    /// <summary>
    /// Delay before the locked chat box is reset.
    /// </summary>
    private const float FlashSeconds = 0.6f;
    /// <summary>
    /// Minimum gap between notices to the same actor.
    /// </summary>
    private const float NoticeInterval = 1.5f;
    /// <summary>
    /// Longest time to wait for typing to stop before posting.
    /// </summary>
    private const float NoticeWait = 6;
    private static DepartureGate instance;
    private readonly Func<UiText> text;
    /// <summary>
    /// Maps an actor number to the unscaled time before which further notices to that actor are
    /// suppressed.
    /// </summary>
    private readonly Dictionary<int, float> nextNotice = [];

    internal ConfigEntry<bool> HostOnlyDeparture { get; }

    /// <summary>
    /// Null when not in a room, when this client hosts, or when it may send admin requests.
    /// Otherwise it gives the localization key.
    /// </summary>
    internal string BlockReason => RoomControls.CurrentRoom is null ||
        RoomControls.HostRoom is not null ||
        RoomAdmins.CanAdminRequest
            ? null
            : "midRunHostOnly";

    internal DepartureGate(ConfigFile config, Func<UiText> text)
    {
        this.text = text;
        HostOnlyDeparture = config.Bind("Round", "HostOnlyDeparture", false,
            "Only the host or a room administrator can start the truck.");
    }

    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(ChatMessages));
        // Clearing this stops old throttle times from an earlier install from suppressing notices.
        nextNotice.Clear();
        instance = this;
    }

    internal void Uninstall() => instance = null;

    private static bool Allow(TruckScreenText screen, string playerName)
    {
        // Returning true lets the original method run. This covers every case where the gate does
        // not apply: no installed gate, the setting off, not the host, single-player, or nobody
        // grabbing.
        if (instance is not { HostOnlyDeparture.Value: true } ||
            !SemiFunc.IsMasterClientOrSingleplayer() ||
            !SemiFunc.IsMultiplayer() ||
            Grabber?.GetValue(screen) is not StaticGrabObject { playerGrabbing.Count: > 0 } grabber)
        {
            return true;
        }

        var first = 0;
        foreach (var grabbing in grabber.playerGrabbing)
        {
            if (!grabbing || !grabbing.playerAvatar || !grabbing.playerAvatar.photonView)
            {
                continue;
            }

            var actor = grabbing.playerAvatar.photonView.OwnerActorNr;
            if (actor <= 0)
            {
                continue;
            }

            // Remembers the first valid actor to receive the notice. For grabbers with actors 0, 4
            // and 7, actor 0 is skipped and 4 is notified if neither 4 nor 7 is privileged.
            first = first == 0 ? actor : first;
            if (IsHost(actor) || RoomAdmins.Instance?.IsAdmin(actor) == true)
            {
                return true;
            }
        }

        // If no grabber had a usable view and actor number, the send is allowed.
        if (first <= 0)
        {
            return true;
        }

        instance.Deny(screen, first, playerName);
        return false;
    }

    private static bool IsHost(int actor) => PhotonNetwork.MasterClient is { } master &&
        master.ActorNumber == actor;

    private void Deny(TruckScreenText screen, int actor, string playerName)
    {
        var now = Time.unscaledTime;
        // For example, a denial at 10.0 sets the next allowed time to 11.5. A retry at 11.0
        // returns here with no lock and no notice, but Allow still blocks the send.
        if (nextNotice.TryGetValue(actor, out var next) && now < next)
        {
            return;
        }

        nextNotice[actor] = now + NoticeInterval;
        screen.PlayerChatBoxStateUpdateToLockedDestroySlackers();
        screen.StartCoroutine(Explain(screen, playerName));
    }

    private IEnumerator Explain(TruckScreenText screen, string playerName)
    {
        // Waits before undoing the lock that Deny applied.
        yield return new WaitForSeconds(FlashSeconds);
        ResetChatState(screen);
        var deadline = Time.unscaledTime + NoticeWait;
        while (Typing?.GetValue(screen) is true && Time.unscaledTime < deadline)
        {
            yield return null;
        }
        // The screen may have been destroyed during the waits.
        if (!screen)
        {
            yield break;
        }
        screen.MessageSendCustom(playerName ?? string.Empty,
            text()["departureDenied"], 0);
    }

    private static void ResetChatState(TruckScreenText screen)
    {
        // The reset happens only when the current state's name is LockedDestroySlackers and the
        // update method takes a single parameter, whose enum type supplies the Idle value.
        if (ChatState?.GetValue(screen)?.ToString() !=
                "LockedDestroySlackers" ||
            SetChatState?.GetParameters() is not
            { Length: 1 } state)
        {
            return;
        }
        SetChatState.Invoke(screen, [Enum.Parse(state[0].ParameterType, "Idle")]);
    }

    [HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.ChatMessageSend))]
    private static class ChatMessages
    {
        /// <summary>
        /// A false result from this prefix makes Harmony skip the original ChatMessageSend.
        /// </summary>
        private static bool Prefix(TruckScreenText __instance, string playerName) => Allow
            (__instance, playerName);
    }
}
