// Stand-in for Photon Voice's WebRtcAudioDsp (Photon.Voice.Unity): the microphone's voice processing
// stage (echo cancelling, gain control, noise suppression), which Bypass switches off. No audio is
// processed in the stand-in: it keeps the switches as set.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class WebRtcAudioDsp : MonoBehaviour
    {
        /// <summary>True to pass the microphone's audio through unprocessed.</summary>
        public bool Bypass { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            // The processing stage comes up with its settings as they stand; there is no audio device to open.
        }
    }
}
