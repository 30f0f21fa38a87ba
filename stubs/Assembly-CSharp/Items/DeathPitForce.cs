// Stand-in for the game's DeathPitForce: pulls whatever falls into a pit down into it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DeathPitForce : MonoBehaviour
{
    public float force = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        Rigidbody body = other ? other.attachedRigidbody : null;
        if (body && !body.isKinematic) body.AddForce(Vector3.down * force, ForceMode.VelocityChange);
    }
}
