// Stand-in for the game's rubber duck: each squeeze (switching it on) quacks, which costs a battery bar.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemRubberDuck : MonoBehaviour
{
    public int quacks;
    private ItemBattery itemBattery;
    private ItemToggle itemToggle;

    private void Awake()
    {
        itemBattery = GetComponent<ItemBattery>();
        itemToggle = GetComponent<ItemToggle>();
    }

    private void Update()
    {
        if (itemToggle && itemToggle.toggleImpulse && itemToggle.toggleState && SemiFunc.IsMasterClientOrSingleplayer()) Quack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Quack()
    {
        if (!itemBattery || itemBattery.batteryLife <= 0f) return;
        quacks++;
        itemBattery.RemoveFullBar(1);
    }
}
