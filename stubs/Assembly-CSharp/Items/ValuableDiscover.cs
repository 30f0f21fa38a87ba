// Stand-in for the game's ValuableDiscover HUD: the markers over valuables a player has found, each shown for a while.
using System.Collections.Generic;
using UnityEngine;

public partial class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;

    /// <summary>The markers shown now: the object, the kind and the time it stops showing.</summary>
    public List<(PhysGrabObject Target, ValuableDiscoverGraphic.State State, float Until)> shown =
        new List<(PhysGrabObject, ValuableDiscoverGraphic.State, float)>();

    private void Awake() => instance = this;

    public void New(PhysGrabObject target, ValuableDiscoverGraphic.State state, PlayerAvatar discoveredBy)
    {
        if (!target) return;
        shown.RemoveAll(entry => entry.Target == target);
        shown.Add((target, state, Time.time + 3f));
    }

    private void Update() => shown.RemoveAll(entry => !entry.Target || Time.time >= entry.Until);
}
