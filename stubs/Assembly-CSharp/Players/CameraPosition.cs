// Stand-in for the game's CameraPosition: places the local camera rig at the player's eyes (the player transform plus an offset), or, while an override is running, at the position the override names.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;

    /// <summary>The transform the camera follows: the local player controller.</summary>
    public Transform playerTransform;

    /// <summary>From the player transform to the eyes.</summary>
    public Vector3 playerOffset = new Vector3(0f, 1.5f, 0f);

    private bool overridePositionActive;
    private Vector3 overridePositionTarget;
    private float overridePositionTimer;

    private void Awake() => instance = this;

    /// <summary>Holds the camera at position for the given seconds; each call renews the override.</summary>
    public void OverridePosition(Vector3 position, float time)
    {
        overridePositionTarget = position;
        overridePositionTimer = time;
        overridePositionActive = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (overridePositionTimer > 0f)
        {
            overridePositionTimer -= Time.deltaTime;
            overridePositionActive = true;
            transform.position = overridePositionTarget;
            return;
        }
        overridePositionActive = false;
        if (!playerTransform) return;
        transform.position = playerTransform.parent
            ? playerTransform.parent.TransformPoint(playerTransform.localPosition + playerOffset)
            : playerTransform.position + playerOffset;
    }
}
