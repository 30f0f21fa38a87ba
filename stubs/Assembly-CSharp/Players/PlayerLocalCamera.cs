// Stand-in for the game's PlayerLocalCamera: the avatar's view point at its eyes, which turns with the local camera's aim; the grab beam starts from it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerLocalCamera : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!playerAvatar || !playerAvatar.isLocal || !CameraAim.Instance) return;
        transform.rotation = CameraAim.Instance.transform.rotation;
    }

    /// <summary>The transform that aims the player's view: this one.</summary>
    public Transform GetOverrideTransform() => transform;
}
