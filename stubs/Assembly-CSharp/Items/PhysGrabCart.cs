// Stand-in for the game's hand cart: players pull it by its handle, and every physics step it finds the
// objects in its volume and marks them as in the cart.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabCart : MonoBehaviour
{
    public Transform cartGrabPoint;
    private PhysGrabObject physGrabObject;
    private Rigidbody rb;
    private bool cartBeingPulled;
    private PhysGrabObjectGrabArea physGrabObjectGrabArea;
    /// <summary>The cart's volume: its local scale is the box's full size.</summary>
    private Transform inCart;
    private PhysGrabInCart physGrabInCart;

    public bool CartBeingPulled => cartBeingPulled;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
        physGrabObjectGrabArea = GetComponentInChildren<PhysGrabObjectGrabArea>(true);
        physGrabInCart = GetComponentInChildren<PhysGrabInCart>(true);
        if (physGrabInCart) inCart = physGrabInCart.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        cartBeingPulled = physGrabObjectGrabArea && physGrabObjectGrabArea.listOfAllGrabbers.Count > 0;
        if (!inCart) return;
        foreach (Collider collider in Physics.OverlapBox(inCart.position, inCart.localScale * 0.5f, inCart.rotation, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject obj = collider.GetComponentInParent<PhysGrabObject>();
            if (!obj || obj == physGrabObject || obj.dead) continue;
            if (obj.impactDetector) obj.impactDetector.CartScanned(this);
            if (physGrabInCart) physGrabInCart.Add(obj);
        }
    }
}
