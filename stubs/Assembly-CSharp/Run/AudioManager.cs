// Stand-in for the game's AudioManager: the persistent sound settings (master, music and sound volumes, 0 to 1); nothing is played.
using UnityEngine;

public partial class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public float masterVolume = 1f;
    public float musicVolume = 1f;
    public float soundVolume = 1f;

    private void Awake() => StandInSingleton.Claim(ref instance, this);
}
