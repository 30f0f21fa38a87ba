// Stand-in for the game's CursorManager: locks and hides the cursor during gameplay and frees it while a menu is open or for a while after Unlock.
using UnityEngine;

public partial class CursorManager : MonoBehaviour
{
    public static CursorManager instance;

    private float unlockTimer;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>Frees the cursor for a time.</summary>
    public void Unlock(float time) => unlockTimer = Mathf.Max(unlockTimer, time);

    private void Update()
    {
        if (unlockTimer > 0f) unlockTimer -= Time.unscaledDeltaTime;
        bool free = unlockTimer > 0f || SemiFunc.MenuLevel() || MenuManager.instance && MenuManager.instance.CurrentPage;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
