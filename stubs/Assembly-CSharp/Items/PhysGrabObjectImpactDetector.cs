// Stand-in for the game's PhysGrabObjectImpactDetector: turns hard collisions into damage (a valuable
// loses value, a non-valuable such as a cosmetic box loses health), heals value back, and keeps the
// in-cart flag that carts set.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>Impact speeds (m/s) of a light, medium and heavy hit.</summary>
    private const float LightImpact = 3.5f, MediumImpact = 6f, HeavyImpact = 9f;
    /// <summary>Share of the original value that a light, medium and heavy hit costs.</summary>
    private static readonly float[] ValueLossShare = { 0f, 0.05f, 0.15f, 0.35f };

    private PhysGrabObject physGrabObject;
    private ValuableObject valuableObject;
    private NotValuableObject notValuableObject;
    public bool isValuable;
    public bool isNotValuable;
    /// <summary>Set while a cart's volume holds the object.</summary>
    public bool inCart;
    private PhysGrabCart currentCart;
    private float inCartTimer;
    private Vector3 previousVelocity;
    private float impactCooldown;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        valuableObject = GetComponent<ValuableObject>();
        notValuableObject = GetComponent<NotValuableObject>();
        isValuable = valuableObject;
        isNotValuable = notValuableObject;
    }

    private void FixedUpdate()
    {
        // The velocity before this step's contacts, so a collision can tell how hard it was.
        if (physGrabObject && physGrabObject.rb) previousVelocity = physGrabObject.rb.linearVelocity;
    }

    private void Update()
    {
        if (impactCooldown > 0f) impactCooldown -= Time.deltaTime;
        if (inCartTimer > 0f)
        {
            inCartTimer -= Time.deltaTime;
            if (inCartTimer <= 0f) SetInCart(false);
        }
    }

    /// <summary>A cart's scan found the object in its volume; the flag holds while scans keep finding it.</summary>
    internal void CartScanned(PhysGrabCart cart)
    {
        currentCart = cart;
        inCartTimer = 0.25f;
        if (!inCart) SetInCart(true);
    }

    private void SetInCart(bool value)
    {
        if (!value) currentCart = null;
        if (PhotonNetwork.InRoom && physGrabObject && physGrabObject.photonView && physGrabObject.photonView.ViewID != 0)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) physGrabObject.photonView.RPC(nameof(InCartRPC), RpcTarget.All, value);
        }
        else
        {
            InCartRPC(value);
        }
    }

    [PunRPC]
    public void InCartRPC(bool inCartState, PhotonMessageInfo _info = default) => inCart = inCartState;

    private void OnCollisionEnter(Collision collision) => ImpactCheck(collision);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision) => ImpactCheck(collision);

    private void ImpactCheck(Collision collision)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !physGrabObject || physGrabObject.dead || impactCooldown > 0f) return;
        float speed = previousVelocity.magnitude;
        Rigidbody other = collision.collider ? collision.collider.attachedRigidbody : null;
        if (other && other != physGrabObject.rb) speed = Mathf.Max(speed, other.linearVelocity.magnitude);
        int level = speed >= HeavyImpact ? 3 : speed >= MediumImpact ? 2 : speed >= LightImpact ? 1 : 0;
        if (level == 0) return;
        impactCooldown = 0.25f;
        Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        if (valuableObject)
            Break(valuableObject.dollarValueOriginal * ValueLossShare[level], point, level, false);
        else if (notValuableObject)
            notValuableObject.Impact(level, point);
    }

    /// <summary>A hit that costs the valuable valueLost; at no value left it breaks apart. Skipped while
    /// the object is indestructible unless forced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel, bool forceBreak)
    {
        if (!valuableObject || !physGrabObject || physGrabObject.dead || valueLost <= 0f) return;
        if (physGrabObject.Indestructible && !forceBreak) return;
        if (PhotonNetwork.InRoom && physGrabObject.photonView && physGrabObject.photonView.ViewID != 0)
            physGrabObject.photonView.RPC(nameof(BreakRPC), RpcTarget.All, valueLost, contactPoint, breakLevel);
        else
            BreakRPC(valueLost, contactPoint, breakLevel);
        if (valuableObject.dollarValueCurrent <= 0f) physGrabObject.DestroyPhysGrabObject();
    }

    [PunRPC]
    public void BreakRPC(float valueLost, Vector3 contactPoint, int breakLevel, PhotonMessageInfo _info = default)
    {
        if (!valuableObject) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        ImpactEffectRPC(contactPoint, _info);
    }

    /// <summary>Gives back lost value: healPercent of the original, at most what was lost. Returns the amount given.</summary>
    public float Heal(float healPercent, Vector3 healingPoint)
    {
        if (!valuableObject || !physGrabObject || physGrabObject.dead) return 0f;
        float amount = Mathf.Min(valuableObject.dollarValueOriginal - valuableObject.dollarValueCurrent,
            valuableObject.dollarValueOriginal * healPercent);
        if (amount <= 0f) return 0f;
        if (PhotonNetwork.InRoom && physGrabObject.photonView && physGrabObject.photonView.ViewID != 0)
            physGrabObject.photonView.RPC(nameof(HealRPC), RpcTarget.All, amount, healingPoint);
        else
            HealRPC(amount, healingPoint);
        return amount;
    }

    [PunRPC]
    public void HealRPC(float amount, Vector3 healingPoint, PhotonMessageInfo _info = default)
    {
        if (valuableObject)
            valuableObject.dollarValueCurrent = Mathf.Min(valuableObject.dollarValueOriginal, valuableObject.dollarValueCurrent + amount);
    }

    /// <summary>The impact's sparks and sound; nothing is drawn or played in the stand-in.</summary>
    [PunRPC]
    public void ImpactEffectRPC(Vector3 position, PhotonMessageInfo _info)
    {
    }
}
