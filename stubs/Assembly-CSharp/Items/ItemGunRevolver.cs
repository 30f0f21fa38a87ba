// Stand-in for the game's revolver: six chambers loaded from its battery (one bar a round); a trigger
// pull fires a loaded chamber down the barrel, hurting the first enemy in line, and spends a bar.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemGunRevolver : MonoBehaviour
{
    public int damage = 50;
    public float range = 30f;
    public int shotsFired;
    private ItemBattery itemBattery;
    private ItemToggle itemToggle;
    /// <summary>One bit a chamber, set while it holds a round (63: all six).</summary>
    private int loadedChambers = 63;
    /// <summary>The battery's bars when the chambers were last loaded from it; -1 reloads them.</summary>
    private int previousBatteryRounds = -1;

    private void Awake()
    {
        itemBattery = GetComponent<ItemBattery>();
        itemToggle = GetComponent<ItemToggle>();
    }

    private void Update()
    {
        if (itemToggle && itemToggle.toggleImpulse && itemToggle.toggleState && SemiFunc.IsMasterClientOrSingleplayer()) TriggerPull();
    }

    /// <summary>Fires the next loaded chamber; the chambers follow the battery's bars.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerPull()
    {
        if (!itemBattery) return;
        int rounds = itemBattery.BarsShown;
        if (rounds != previousBatteryRounds)
        {
            loadedChambers = (1 << Mathf.Clamp(rounds, 0, 6)) - 1;
            previousBatteryRounds = rounds;
        }
        if (loadedChambers == 0) return;
        int chamber = 0;
        while ((loadedChambers & (1 << chamber)) == 0) chamber++;
        loadedChambers &= ~(1 << chamber);
        shotsFired++;
        if (Physics.Raycast(transform.position + transform.forward * 0.3f, transform.forward, out RaycastHit hit, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<Enemy>() is { } enemy && enemy.Health)
            enemy.Health.Hurt(damage, transform.forward);
        if (!(RoundDirector.instance && RoundDirector.instance.debugInfiniteBattery))
        {
            itemBattery.RemoveFullBar(1);
            previousBatteryRounds = itemBattery.BarsShown;
        }
    }
}
