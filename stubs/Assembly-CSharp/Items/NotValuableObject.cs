// Stand-in for the game's NotValuableObject: a grabbable object that is worth nothing but has health;
// hard impacts lower it, and at none left the object breaks.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class NotValuableObject : MonoBehaviour
{
    /// <summary>Health a light, medium and heavy impact costs.</summary>
    private static readonly float[] ImpactDamage = { 0f, 10f, 25f, 50f };

    public float health = 100f;
    public int healthMax = 100;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        health = healthMax;
    }

    /// <summary>An impact of level 1 (light) to 3 (heavy) at a point; the master's call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Impact(int breakLevel, Vector3 contactPoint)
    {
        if (!physGrabObject || physGrabObject.dead || physGrabObject.Indestructible) return;
        float damage = ImpactDamage[Mathf.Clamp(breakLevel, 0, 3)];
        if (damage <= 0f) return;
        PhotonView view = physGrabObject.photonView;
        if (PhotonNetwork.InRoom && view && view.ViewID != 0)
            view.RPC(nameof(ImpactRPC), RpcTarget.All, damage);
        else
            ImpactRPC(damage);
        if (health > 0f) return;
        if (TryGetComponent(out CosmeticWorldObject box)) box.ExplodingSet();
        else physGrabObject.DestroyPhysGrabObject();
    }

    [PunRPC]
    public void ImpactRPC(float damage, PhotonMessageInfo _info = default) => health = Mathf.Max(0f, health - damage);
}
