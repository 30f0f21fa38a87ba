// Stand-in for the game's CameraAim: turns the local camera by the mouse (yaw, and pitch held within 85 degrees up or down).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    private float aimHorizontal;
    private float aimVertical;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        aimHorizontal += SemiFunc.InputMouseX();
        aimVertical = Mathf.Clamp(aimVertical - SemiFunc.InputMouseY(), -85f, 85f);
        transform.localRotation = Quaternion.Euler(aimVertical, aimHorizontal, 0f);
    }

    /// <summary>Aims along rotation from now on; setRotation also turns the camera there at once.</summary>
    public void SetPlayerAim(Quaternion rotation, bool setRotation)
    {
        Vector3 euler = rotation.eulerAngles;
        aimHorizontal = euler.y;
        aimVertical = Mathf.Clamp(euler.x > 180f ? euler.x - 360f : euler.x, -85f, 85f);
        if (setRotation) transform.localRotation = Quaternion.Euler(aimVertical, aimHorizontal, 0f);
    }
}
