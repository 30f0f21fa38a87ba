// Stand-in for the game's PhysGrabObjectGrabArea: the handle of a cart and who holds the cart by it.
using System.Collections.Generic;
using UnityEngine;

public partial class PhysGrabObjectGrabArea : MonoBehaviour
{
    public List<PhysGrabber> listOfAllGrabbers = new List<PhysGrabber>();
    private PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = GetComponentInParent<PhysGrabObject>(true);

    private void Update()
    {
        listOfAllGrabbers.Clear();
        if (physGrabObject) listOfAllGrabbers.AddRange(physGrabObject.playerGrabbing);
    }
}
