// Stand-in for the game's ItemBattery: an item's charge (0 to 100) shown as a number of bars. Tools and
// drones drain it while switched on (their switch runs them), weapons spend whole bars, a charging station
// fills it back up.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    /// <summary>The bars a full battery shows.</summary>
    public int batteryBars = 6;
    /// <summary>The bars shown now.</summary>
    private int batteryLifeInt = 6;
    /// <summary>Charge used per second while the item is on.</summary>
    public float batteryDrainRate = 1f;
    public bool batteryActive;

    /// <summary>The bars shown now.</summary>
    internal int BarsShown => batteryLifeInt;
    private ItemAttributes itemAttributes;
    private ItemToggle itemToggle;
    private PhotonView photonView;

    private void Awake()
    {
        itemAttributes = GetComponent<ItemAttributes>();
        itemToggle = GetComponent<ItemToggle>();
        photonView = GetComponent<PhotonView>();
        batteryLifeInt = BatteryBarsGet();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        BatteryStateUpdate();
        // A tool or drone (a battery that drains while on) runs while its switch is on.
        if (itemToggle && itemToggle.toggleImpulse && batteryDrainRate > 0f && SemiFunc.IsMasterClientOrSingleplayer()) BatteryToggle(itemToggle.toggleState);
        if (batteryActive && SemiFunc.IsMasterClientOrSingleplayer()) DrainContinuous(batteryDrainRate * Time.deltaTime);
    }

    /// <summary>Keeps the bars in step with the charge; the master tells everyone when the count changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BatteryStateUpdate()
    {
        int bars = BatteryBarsGet();
        if (bars != batteryLifeInt && SemiFunc.IsMasterClientOrSingleplayer()) BatteryFullPercentChange(bars, bars > batteryLifeInt, false);
    }

    /// <summary>The bars the charge fills: a partly used bar still shows.</summary>
    private int BatteryBarsGet() => Mathf.Clamp(Mathf.CeilToInt(batteryLife / (100f / batteryBars) - 0.001f), 0, batteryBars);

    /// <summary>Uses up charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainContinuous(float amount)
    {
        batteryLife = Mathf.Max(0f, batteryLife - amount);
        if (batteryLife <= 0f && batteryActive) BatteryToggle(false);
    }

    /// <summary>Spends whole bars (a shot, a quack).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFullBar(int bars)
    {
        batteryLife = Mathf.Max(0f, batteryLife - bars * (100f / batteryBars));
        BatteryStateUpdate();
    }

    /// <summary>Adds charge (a charging station); returns what was added.</summary>
    public float ChargeBattery(float amount)
    {
        float added = Mathf.Min(amount, 100f - batteryLife);
        if (added <= 0f) return 0f;
        batteryLife += added;
        BatteryStateUpdate();
        return added;
    }

    /// <summary>Tells everyone the bars shown and the charge (the master's call).</summary>
    private void BatteryFullPercentChange(int batteryLifeBars, bool charge, bool noSound)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(BatteryFullPercentChangeRPC), RpcTarget.All, batteryLifeBars, charge, batteryLife, noSound);
        else
            BatteryFullPercentChangeRPC(batteryLifeBars, charge, batteryLife, noSound);
    }

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int batteryLifeBars, bool charge, float life, bool noSound, PhotonMessageInfo _info = default)
    {
        batteryLifeInt = batteryLifeBars;
        batteryLife = life;
    }

    /// <summary>Switches the item on or off for everyone; an empty battery cannot be switched on.</summary>
    public void BatteryToggle(bool on)
    {
        if (on && batteryLife <= 0f) return;
        if (photonView.Networked())
            photonView.RPC(nameof(BatteryToggleRPC), RpcTarget.All, on);
        else
            BatteryToggleRPC(on);
    }

    [PunRPC]
    public void BatteryToggleRPC(bool on, PhotonMessageInfo _info = default) => batteryActive = on;
}
