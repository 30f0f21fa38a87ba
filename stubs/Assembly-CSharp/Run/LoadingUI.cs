// Stand-in for the game's LoadingUI: the loading screen shown while a level loads, which then plays the level animation of the intro; it draws nothing and keeps only whether the animation started and completed.
using System.Runtime.CompilerServices;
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

    private void Awake()
    {
        if (instance && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>A new level loads: the screen shows again and the animation waits for the intro.</summary>
    internal void LevelLoad()
    {
        levelAnimationStarted = false;
        levelAnimationCompleted = false;
        levelAnimationTimer = 0f;
    }

    /// <summary>Starts the level animation when the intro begins, and completes it once it has played.</summary>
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
        if (levelAnimationTimer >= levelAnimationTime) levelAnimationCompleted = true;
    }
}
