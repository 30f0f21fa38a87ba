using BepInEx.Configuration;
using HarmonyLib;
using Photon.Voice.Unity;
using System;
using System.Collections.Generic;

namespace RoomTools.Game;

sealed class MicrophoneMusicMode(ConfigEntry<bool> enabled)
{
    static MicrophoneMusicMode instance;
    readonly ConfigEntry<bool> enabled = enabled;
    /// <summary>
    /// Holds only the DSPs this class switched to bypass, so Restore never re-enables one that was
    /// already bypassed.
    /// </summary>
    readonly HashSet<WebRtcAudioDsp> changed = [];

    internal void Install(Harmony harmony)
    {
        // The Awake postfix covers microphones created after installation. ApplySetting covers
        // those that already exist.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(WebRtcAudioDsp), "Awake"), postfix: new(typeof(MicrophoneMusicMode), nameof(OnDspAwake)));
        instance = this;
        enabled.SettingChanged += OnSettingChanged;
        ApplySetting();
    }

    internal void Dispose()
    {
        enabled.SettingChanged -= OnSettingChanged;
        if (instance == this)
        {
            instance = null;
        }
        // Restores on dispose whatever the setting is.
        Restore();
    }

    void OnSettingChanged(object sender, EventArgs args) => ApplySetting();

    void ApplySetting()
    {
        if (!enabled.Value)
        {
            Restore();
            return;
        }
        foreach (WebRtcAudioDsp dsp in UnityEngine.Object.FindObjectsByType<WebRtcAudioDsp>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
        {
            BypassProcessing(dsp);
        }
    }

    void Restore()
    {
        foreach (WebRtcAudioDsp dsp in changed)
        {
            if (dsp)
            {
                dsp.Bypass = false;
            }
        }
        changed.Clear();
    }

    static void OnDspAwake(WebRtcAudioDsp __instance)
    {
        if (instance is { enabled.Value: true } mode)
        {
            // Destroyed DSPs are pruned here, so the set does not grow as microphones come and go.
            mode.changed.RemoveWhere(dsp => !dsp);
            mode.BypassProcessing(__instance);
        }
    }

    void BypassProcessing(WebRtcAudioDsp dsp)
    {
        if (!dsp.Bypass)
        {
            changed.Add(dsp);
            dsp.Bypass = true;
        }
    }
}
