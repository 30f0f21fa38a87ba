/*
 * Mutes selected remote players on this client only and reads or sets their voice volume through
 * reflected game fields. The muted set is keyed by Photon Player and stored in an AppDomain slot
 * paired with the current Room, so it is replaced whenever the room changes. A Harmony prefix on
 * PlayerVoiceChat.Update raises the voice chat's overrideVolumeMuteTimer to at least 0.1 each
 * frame while its owner is muted. Every request first goes through Resolve, which checks the live
 * room by actor number and account.
 */
using HarmonyLib;
using Photon.Realtime;
using RoomTools.Features.Players;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

// Local voice gain is the persisted 0-200 value over the game's 0-1 float.
internal static class PlayerMute
{
    internal const int DefaultVolume = 100;
    internal const int MaximumVolume = 200;
    private const string SessionKey = "alnoren.roomtools.mute";
    /// <summary>
    /// Any of these reflected fields may be null; each use checks first, so reads then return null
    /// and writes do nothing.
    /// </summary>
    private static readonly FieldInfo VoiceGain = AccessTools.Field(typeof(PlayerVoiceChat), "voiceGain");
    private static readonly FieldInfo AvatarVoice = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
    private static readonly FieldInfo AvatarAccount = AccessTools.Field(typeof(PlayerAvatar), "steamID");
    private static Room room;
    /// <summary>
    /// Replaced by Refresh with the set stored for the current room.
    /// </summary>
    private static HashSet<Player> muted = [];

    internal static void Install(Harmony harmony)
        => harmony.Patch(AccessTools.DeclaredMethod(typeof(PlayerVoiceChat), "Update"),
            prefix: new HarmonyMethod(typeof(PlayerMute), nameof(Apply)));

    internal static bool CanToggle(PlayerSummary selected) => Resolve(selected) is not null;

    internal static bool IsMuted(PlayerSummary selected)
        => Resolve(selected) is { } player && muted.Contains(player);

    /// <summary>
    /// Returns null when the player cannot be resolved; otherwise returns the new state, false
    /// after unmuting and true after muting.
    /// </summary>
    internal static bool? Toggle(PlayerSummary selected)
    {
        if (Resolve(selected) is not { } player)
            return null;
        if (muted.Remove(player))
            return false;
        muted.Add(player);
        return true;
    }

    internal static void Forget(Player player) => muted.Remove(player);

    /// <summary>
    /// Gain 0.5 reads as 100 and gain 1.0 as 200; out-of-range gains are clamped to 0..200.
    /// </summary>
    internal static int? ReadVolume(PlayerSummary selected)
        => ResolveVoice(selected, out _) is { } voice && VoiceGain?.GetValue(voice) is float gain
            ? Mathf.Clamp(Mathf.RoundToInt(gain * MaximumVolume), 0, MaximumVolume)
            : null;

    internal static void SetVolume(PlayerSummary selected, int volume)
    {
        if (VoiceGain is null || ResolveVoice(selected, out string account) is not { } voice)
            return;
        // Volume 50 becomes gain 0.25, and 250 is clamped to 200, giving gain 1.0.
        float gain = Mathf.Clamp(volume, 0, MaximumVolume) / (float)MaximumVolume;
        VoiceGain.SetValue(voice, gain);
        // Also store the gain as the account's microphone setting.
        if (!string.IsNullOrEmpty(account) && GameManager.instance)
            GameManager.instance.PlayerMicrophoneSettingSet(account, gain);
    }

    /// <summary>
    /// The account comes from the avatar's steamID field, or from Photon UserId if that is empty.
    /// The voice chat comes from the avatar's voiceChat field, or else from the SemiFunc lookup
    /// when a RunManager exists. The final check turns a destroyed Unity object into null.
    /// </summary>
    private static PlayerVoiceChat ResolveVoice(PlayerSummary selected, out string id)
    {
        id = null;
        if (Resolve(selected) is not { } player)
            return null;
        PlayerAvatar avatar = GameDirector.instance ? PlayerRoster.ResolveAvatar(selected) : null;
        id = avatar && AvatarAccount?.GetValue(avatar) is string account && account.Length > 0
            ? account : player.UserId;
        return (avatar && AvatarVoice?.GetValue(avatar) as PlayerVoiceChat is { } direct && direct
                    ? direct : RunManager.instance
                        ? SemiFunc.PlayerVoiceChatGetFromPhotonPlayer(player) : null) is { } result && result
            ? result : null;
    }

    private static Player Resolve(PlayerSummary selected)
    {
        Refresh();
        // Local and inactive players are never resolved. If the summary carries an account, it
        // must equal the player's current account; a summary without one matches by actor number
        // alone.
        return room?.GetPlayer(selected.ActorNumber) is not { } player || player.IsLocal || player.IsInactive
            || selected.AccountId is not null && selected.AccountId != PlayerBans.Account(player)
            ? null : player;
    }

    private static void Refresh()
    {
        Room current = RoomControls.CurrentRoom;
        if (current == room)
            return;
        room = current;
        muted = AppDomain.CurrentDomain.GetData(SessionKey) is (Room owner, HashSet<Player> stored)
            && owner == current
                ? stored : [];
        AppDomain.CurrentDomain.SetData(SessionKey, current is null ? null : (current, muted));
    }

    /// <summary>
    /// Called each frame, but Refresh returns immediately while the room is unchanged. Math.Max
    /// keeps any longer timer the game has already set.
    /// </summary>
    private static void Apply(PlayerAvatar ___playerAvatar, ref float ___overrideVolumeMuteTimer)
    {
        Refresh();
        if (muted.Count > 0 && ___playerAvatar && ___playerAvatar.photonView
            && ___playerAvatar.photonView.Owner is { } owner && muted.Contains(owner))
        {
            ___overrideVolumeMuteTimer = Math.Max(___overrideVolumeMuteTimer, 0.1f);
        }
    }
}
