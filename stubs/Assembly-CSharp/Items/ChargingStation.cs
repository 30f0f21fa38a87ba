// Stand-in for the game's ChargingStation (in the truck): charges the batteries of items in its charge
// area, spending its own charge for it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    /// <summary>The station's own charge, 0 to 1.</summary>
    private float chargeFloat = 1f;
    /// <summary>Station charge spent for each point of battery charged.</summary>
    private float batteryChargeCost = 0.002f;
    /// <summary>Battery points a second each item gets.</summary>
    public float chargeRate = 20f;
    /// <summary>The area: a box sized by this transform's scale.</summary>
    private Transform chargeArea;

    public float Charge => chargeFloat;

    private void Awake()
    {
        instance = this;
        if (!chargeArea) chargeArea = transform.Find("Charge Area");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) ChargeAreaCheck();
    }

    /// <summary>Charges every item battery in the area while the station has charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeAreaCheck()
    {
        if (!chargeArea || chargeFloat <= 0f) return;
        Vector3 scale = chargeArea.lossyScale;
        Vector3 half = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) * 0.5f;
        var charged = new HashSet<ItemBattery>();
        foreach (Collider collider in Physics.OverlapBox(chargeArea.position, half, chargeArea.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            ItemBattery battery = collider.GetComponentInParent<ItemBattery>();
            if (!battery || !charged.Add(battery) || battery.batteryLife >= 100f || battery.GetComponent<ItemVehicle>()) continue;
            float added = battery.ChargeBattery(chargeRate * Time.deltaTime);
            chargeFloat = Mathf.Max(0f, chargeFloat - added * batteryChargeCost);
            if (chargeFloat <= 0f) break;
        }
    }
}
