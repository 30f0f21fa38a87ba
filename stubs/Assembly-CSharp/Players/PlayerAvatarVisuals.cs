// Stand-in for the game's PlayerAvatarVisuals: an avatar's visible body, hidden from its own player's camera except while something (a third-person view) asks to show it.
using UnityEngine;

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;
    internal PlayerAvatarRightArm playerAvatarRightArm;
    /// <summary>The middle of the top of the head.</summary>
    public Transform attachPointTopHeadMiddle;
    /// <summary>Seconds the local player still sees their own body.</summary>
    internal float showSelfTimer;

    /// <summary>Shows the local player's own body for the given seconds.</summary>
    public void ShowSelfOverride(float time) => showSelfTimer = Mathf.Max(showSelfTimer, time);

    /// <summary>True where this body is drawn on the screen: always for others' avatars, and for the local
    /// player's own only while shown.</summary>
    public bool Visible => playerAvatar && (!playerAvatar.isLocal || showSelfTimer > 0f);

    private void Update()
    {
        if (showSelfTimer > 0f) showSelfTimer = Mathf.Max(0f, showSelfTimer - Time.deltaTime);
    }
}
