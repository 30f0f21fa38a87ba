// Stand-in for the game's PlayerVisionTarget: the point on an avatar that looks where the player looks (for the local player, along the camera's aim).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerVisionTarget : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    /// <summary>The avatar's eyes, turned toward where the player looks.</summary>
    public Transform VisionTransform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!VisionTransform || !playerAvatar || !playerAvatar.isLocal || !CameraAim.Instance) return;
        VisionTransform.rotation = CameraAim.Instance.transform.rotation;
    }
}
