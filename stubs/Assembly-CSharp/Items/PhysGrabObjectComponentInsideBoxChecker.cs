// Stand-in for the game's inside-box checker: scans a box on the object at each layer mask's interval
// and hands the valuables found in it (that pass the box's size filter) to its valuable box.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabObjectComponentInsideBoxChecker : MonoBehaviour
{
    [System.Serializable]
    public class LayerMasks
    {
        public LayerMask layerMask = ~0;
        public float checkInterval = 0.25f;
        public float checkTimer;
    }

    public List<LayerMasks> layerMasks = new List<LayerMasks> { new LayerMasks() };
    /// <summary>The box, centred on the checker, in its local space.</summary>
    public Vector3 boxSize = Vector3.one;
    private ItemValuableBox valuableBox;

    private void Awake() => valuableBox = GetComponentInParent<ItemValuableBox>(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (LayerMasks mask in layerMasks)
        {
            mask.checkTimer -= Time.deltaTime;
            if (mask.checkTimer > 0f) continue;
            mask.checkTimer = mask.checkInterval;
            Collider[] hits = Physics.OverlapBox(transform.position, Vector3.Scale(boxSize, transform.lossyScale) * 0.5f, transform.rotation, mask.layerMask);
            var found = new List<PhysGrabObject>();
            foreach (Collider hit in hits)
            {
                PhysGrabObject obj = hit.GetComponentInParent<PhysGrabObject>();
                if (obj && !obj.dead && !found.Contains(obj) && !obj.transform.IsChildOf(transform.root) && MatchesValuableTypeFilter(obj)) found.Add(obj);
            }
            if (valuableBox) valuableBox.OnObjectsFound(found);
        }
    }

    /// <summary>True for a valuable no larger than the box takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MatchesValuableTypeFilter(PhysGrabObject obj) =>
        obj.TryGetComponent(out ValuableObject valuable) && (!valuableBox || valuable.volumeType <= valuableBox.typeLimit);
}
