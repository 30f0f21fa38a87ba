// Stand-in for the game's PlayerVoiceChat: the voice of one player as this client plays it, at the volume set for that player (voiceGain), or silent while a mute timer runs. No audio is played: volume is what the voice would play at.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerVoiceChat : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
    /// <summary>The listener's volume for this player, 0 to 1 (0.5 by default).</summary>
    internal float voiceGain = 0.5f;
    /// <summary>While above zero the voice is silent.</summary>
    internal float overrideVolumeMuteTimer;
    /// <summary>The volume the voice plays at in this frame.</summary>
    public float volume;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (overrideVolumeMuteTimer > 0f)
        {
            overrideVolumeMuteTimer -= Time.deltaTime;
            volume = 0f;
            return;
        }
        volume = voiceGain;
    }
}
