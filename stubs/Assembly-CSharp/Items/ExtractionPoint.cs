// Stand-in for the game's ExtractionPoint: a delivery zone with a state machine. A player opens it (Idle
// to Active); while Active, HaulChecker adds up the valuables in the zone and, once the haul meets the
// goal for a moment, the point succeeds, warns, extracts (the tube comes down, the haul is taken and
// the valuables and cosmetic boxes in the zone are removed) and completes. A cancel returns it to
// Active. In the shop the point is the checkout: the items in the zone are bought when the team can
// pay for them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        None,
        Idle,
        Active,
        Success,
        Warning,
        Cancel,
        Extracting,
        Surplus,
        TaxReturn,
        Complete,
    }

    /// <summary>Seconds the haul must meet the goal before the point succeeds.</summary>
    private const float SuccessDelay = 1.5f;

    private State currentState = State.Idle;
    private State stateSetTo = State.None;
    private bool stateImpulse = true;
    private float stateTimer;
    private bool isLocked;
    private bool tubeHit;
    private bool haulGoalFetched;
    private int haulCurrent;
    public int haulGoal;
    private int haulSurplus;
    private float successDelay = SuccessDelay;
    private Vector3 rampStartPosition;
    public bool isShop;
    public Transform ramp;
    public Transform safetySpawn;
    /// <summary>The point's room volume: a trigger box on the RoomVolume layer that is the delivery zone.</summary>
    public GameObject roomVolume;
    public GameObject hurtColliders;
    /// <summary>The button a player presses to open the point.</summary>
    public Transform button;
    public PhotonView photonView;
    private readonly List<PhysGrabObject> inZone = new List<PhysGrabObject>();

    internal bool IsComplete => currentState == State.Complete || stateSetTo == State.Complete;

    /// <summary>True while the point waits for its haul.</summary>
    internal bool HaulGoalOpen => !isShop && currentState == State.Active && haulGoalFetched;

    /// <summary>What the haul still lacks of the goal.</summary>
    internal int Shortfall => Mathf.Max(0, haulGoal - haulCurrent);

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (ramp) rampStartPosition = ramp.localPosition;
    }

    private void Start()
    {
        if (hurtColliders) hurtColliders.SetActive(false);
        if (isShop && SemiFunc.IsMasterClientOrSingleplayer()) StateSet(State.Active);
    }

    /// <summary>A player pressed the point's button: an idle, unlocked point opens when no other is open.</summary>
    public void OnClick()
    {
        if (isShop || currentState != State.Idle || stateSetTo != State.None || isLocked || !RoundDirector.instance) return;
        RoundDirector.instance.ExtractionPointActivate(this);
    }

    /// <summary>The director opened this point with a goal (the master's call).</summary>
    internal void Activate(int goal)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(HaulGoalSetRPC), RpcTarget.All, goal);
        else
            HaulGoalSetRPC(goal);
        StateSet(State.Active);
    }

    internal void Lock(bool locked) => isLocked = locked;

    [PunRPC]
    public void HaulGoalSetRPC(int value, PhotonMessageInfo _info = default)
    {
        haulGoal = value;
        haulGoalFetched = true;
    }

    /// <summary>Asks everyone to move the point to a state; it takes effect on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (PhotonNetwork.InRoom)
            photonView.RPC(nameof(StateSetRPC), RpcTarget.All, newState);
        else
            StateSetRPC(newState);
    }

    [PunRPC]
    public void StateSetRPC(State state, PhotonMessageInfo _info = default) => stateSetTo = state;

    /// <summary>True while the shop's checkout is taking the team's money.</summary>
    public bool ShopExtractionInProgress() =>
        isShop && currentState is State.Success or State.Warning or State.Extracting or State.Surplus;

    private void Update()
    {
        if (stateSetTo != State.None)
        {
            currentState = stateSetTo;
            stateSetTo = State.None;
            stateImpulse = true;
            stateTimer = 0f;
        }
        ZoneScan();
        if (button && currentState == State.Idle && SemiFunc.InputDown(InputKey.Grab)
            && SemiFunc.PlayerAvatarLocal() is { } local && local
            && (local.transform.position - button.position).sqrMagnitude <= 2.25f)
            OnClick();
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        bool impulse = stateImpulse;
        stateImpulse = false;
        if (impulse) stateTimer = currentState switch { State.Success => 1f, State.Warning => 1f, State.Cancel => 0.5f, State.Surplus => 1f, State.Extracting => 1.5f, _ => 0f };
        else stateTimer -= Time.deltaTime;
        switch (currentState)
        {
            case State.Active:
                if (master) HaulChecker();
                break;
            case State.Success:
                if (master && stateTimer <= 0f) StateSet(State.Warning);
                break;
            case State.Warning:
                if (master && stateTimer <= 0f) StateSet(State.Extracting);
                break;
            case State.Cancel:
                if (impulse) tubeHit = false;
                if (master && stateTimer <= 0f) StateSet(State.Active);
                break;
            case State.Extracting:
                if (impulse) ExtractingStart();
                StateExtracting();
                break;
            case State.Surplus:
                if (master && stateTimer <= 0f) StateSet(isShop ? State.Active : State.Complete);
                break;
            case State.Complete:
                if (impulse) Completed();
                break;
        }
    }

    /// <summary>The grabbable objects in the delivery zone, refreshed every frame.</summary>
    private void ZoneScan()
    {
        inZone.Clear();
        BoxCollider zone = roomVolume ? roomVolume.GetComponent<BoxCollider>() : null;
        if (!zone) return;
        Vector3 center = zone.transform.TransformPoint(zone.center);
        Vector3 half = Vector3.Scale(zone.size, zone.transform.lossyScale) * 0.5f;
        foreach (Collider collider in Physics.OverlapBox(center, half, zone.transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject obj = collider.GetComponentInParent<PhysGrabObject>();
            if (!obj || obj.dead || inZone.Contains(obj)) continue;
            inZone.Add(obj);
            if (obj.TryGetComponent(out CosmeticWorldObject box)) box.InExtractionSet();
            if (obj.TryGetComponent(out ItemVehicle vehicle) && vehicle.valuableBox) vehicle.valuableBox.InExtractionSet();
        }
    }

    private IEnumerable<ValuableObject> ValuablesInZone() =>
        inZone.Select(obj => obj.GetComponent<ValuableObject>()).Where(valuable => valuable);

    private IEnumerable<ItemValuableBox> CargoInZone() =>
        inZone.Select(obj => obj.TryGetComponent(out ItemVehicle vehicle) ? vehicle.valuableBox : null).Where(box => box);

    private IEnumerable<ItemAttributes> ItemsInZone() =>
        inZone.Select(obj => obj.GetComponent<ItemAttributes>()).Where(item => item);

    /// <summary>Adds up the haul in the zone and, once it meets the goal for the success delay, succeeds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HaulChecker()
    {
        if (isShop)
        {
            ShopManager shop = ShopManager.instance;
            List<ItemAttributes> items = ItemsInZone().ToList();
            if (shop) shop.ShoppingListSet(items);
            haulCurrent = shop ? shop.totalCost : 0;
            haulGoal = haulCurrent;
            bool canPay = items.Count > 0 && SemiFunc.StatGetRunCurrency() >= haulCurrent;
            if (canPay) successDelay -= Time.deltaTime;
            else successDelay = SuccessDelay;
            if (canPay && successDelay <= 0f) StateSet(State.Success);
            return;
        }
        RoundDirector director = RoundDirector.instance;
        int haul = 0;
        foreach (ValuableObject valuable in ValuablesInZone())
        {
            haul += Mathf.RoundToInt(valuable.dollarValueCurrent);
            if (director && !director.dollarHaulList.Contains(valuable.gameObject)) HaulListSet(valuable, true);
        }
        if (director)
            foreach (GameObject listed in director.dollarHaulList.ToList())
                if (!listed || !listed.TryGetComponent(out PhysGrabObject obj) || !inZone.Contains(obj))
                {
                    if (listed && listed.TryGetComponent(out ValuableObject gone)) HaulListSet(gone, false);
                    else director.dollarHaulList.Remove(listed);
                }
        foreach (ItemValuableBox cargo in CargoInZone()) haul += Mathf.RoundToInt(cargo.CurrentValue);
        haulCurrent = haul;
        if (haulGoalFetched && haulCurrent >= haulGoal)
        {
            successDelay -= Time.deltaTime;
            if (successDelay <= 0f) StateSet(State.Success);
        }
        else
        {
            successDelay = SuccessDelay;
        }
    }

    private static void HaulListSet(ValuableObject valuable, bool listed)
    {
        PhotonView view = valuable.GetComponent<PhotonView>();
        string rpc = listed ? nameof(ValuableObject.AddToDollarHaulListRPC) : nameof(ValuableObject.RemoveFromDollarHaulListRPC);
        if (PhotonNetwork.InRoom && view && view.ViewID != 0) view.RPC(rpc, RpcTarget.All);
        else if (listed) valuable.AddToDollarHaulListRPC();
        else valuable.RemoveFromDollarHaulListRPC();
    }

    private void ExtractingStart()
    {
        tubeHit = false;
        if (hurtColliders) hurtColliders.SetActive(true);
        foreach (ValuableObject valuable in ValuablesInZone()) valuable.committedToExtraction = true;
    }

    /// <summary>The tube comes down; when it hits, the haul (or, in the shop, the purchase) is taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateExtracting()
    {
        if (tubeHit || stateTimer > 0f) return;
        tubeHit = true;
        if (hurtColliders) hurtColliders.SetActive(false);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (isShop)
        {
            if (ShopManager.instance) ShopManager.instance.ShoppingListBuy(ItemsInZone().ToList());
            StateSet(State.Active);
            return;
        }
        int haul = 0;
        foreach (PhysGrabObject obj in inZone.ToList())
        {
            if (obj.TryGetComponent(out CosmeticWorldObject box))
            {
                box.Extract();
                continue;
            }
            if (!obj.TryGetComponent(out ValuableObject valuable)) continue;
            haul += Mathf.RoundToInt(valuable.dollarValueCurrent);
            obj.DestroyPhysGrabObject();
        }
        foreach (ItemValuableBox cargo in CargoInZone().ToList()) haul += Mathf.RoundToInt(cargo.Extract());
        haulCurrent = haul;
        haulSurplus = Mathf.Max(0, haul - haulGoal);
        if (haul > 0) SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + haul);
        StateSet(haulSurplus > 0 ? State.Surplus : State.Complete);
    }

    private void Completed()
    {
        if (hurtColliders) hurtColliders.SetActive(false);
        if (RoundDirector.instance) RoundDirector.instance.ExtractionCompleted(this, haulCurrent);
    }
}
