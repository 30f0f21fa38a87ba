// Stand-in for the game's LoadingUI: the loading screen shown while a level loads, which then plays the level animation of the intro (after which the local player's avatar reports its animation done); it draws nothing and keeps only whether the animation started and completed.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

    /// <summary>Seconds the level animation plays.</summary>
    public float levelAnimationTime = 1f;

    private bool levelAnimationStarted;
    private bool levelAnimationCompleted;
    private float levelAnimationTimer;

    public bool LevelAnimationCompleted => levelAnimationCompleted;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>A new level loads: the screen shows again and the animation waits for the intro.</summary>
    internal void LevelLoad()
    {
        levelAnimationStarted = false;
        levelAnimationCompleted = false;
        levelAnimationTimer = 0f;
    }

    /// <summary>Starts the level animation when the intro begins, and completes it once it has played, which
    /// the local player's avatar tells everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        GameDirector director = GameDirector.instance;
        if (!director) return;
        if (!levelAnimationStarted)
        {
            if (director.currentState != GameDirector.gameState.Start) return;
            levelAnimationStarted = true;
            levelAnimationTimer = 0f;
        }
        if (levelAnimationCompleted) return;
        levelAnimationTimer += Time.deltaTime;
        if (levelAnimationTimer < levelAnimationTime) return;
        levelAnimationCompleted = true;
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (local && local.photonView && local.photonView.ViewID != 0) local.photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
    }
}
