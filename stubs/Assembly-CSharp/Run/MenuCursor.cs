// Stand-in for the game's MenuCursor: the menus' own cursor, shown over menus unless hidden for a while.
using UnityEngine;

public partial class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    public bool shown;
    private float overrideHideTimer;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>Hides the menu cursor for a time.</summary>
    public void OverrideHide(float time) => overrideHideTimer = Mathf.Max(overrideHideTimer, time);

    public void OverrideHideReset() => overrideHideTimer = 0f;

    private void Update()
    {
        if (overrideHideTimer > 0f) overrideHideTimer -= Time.unscaledDeltaTime;
        shown = overrideHideTimer <= 0f && MenuManager.instance && MenuManager.instance.CurrentPage;
    }
}
