// Stand-in for the game's StaticGrabObject: a fixed object players can grab (a screen, a lever), which keeps the grab beams holding it.
using System.Collections.Generic;
using UnityEngine;

public partial class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void GrabStarted(PhysGrabber grabber)
    {
        if (grabber && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }

    public void GrabEnded(PhysGrabber grabber) => playerGrabbing.Remove(grabber);

    private void Update() => playerGrabbing.RemoveAll(grabber => !grabber);
}
