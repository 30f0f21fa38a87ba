// Stand-in for the game's valuable cargo box (on a vehicle): it opens when its checker finds valuables,
// takes them in one by one (each absorption pulls the valuable in and adds its value) up to its value
// limit and size limit, none held or in a cart, is full at the limit, and hands its value over when its
// vehicle is extracted.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemValuableBox : MonoBehaviour
{
    public enum State
    {
        Idle,
        Open,
        Absorbing,
        Full,
        Extraction,
        Animation,
        Vacuum,
    }

    private class AbsorbingValuable
    {
        public PhysGrabObject physGrabObject;
        public float valueToAdd;
        public float timer;
    }

    public PhysGrabObjectComponentInsideBoxChecker boxChecker;
    public State currentState = State.Idle;
    public float valueLimit = 20000f;
    public ValuableVolume.Type typeLimit = ValuableVolume.Type.Big;
    public float minimumOpenDuration = 2f;
    public float absorbDuration = 0.5f;
    private List<PhysGrabObject> validObjectsInBox = new List<PhysGrabObject>();
    private HashSet<PhysGrabObject> claimedValuables = new HashSet<PhysGrabObject>();
    private List<AbsorbingValuable> activeAbsorptions = new List<AbsorbingValuable>();
    private bool inExtractionPoint;
    private float inExtractionTimer;
    private RoomVolumeCheck roomVolumeCheck;
    private float currentValue;
    private bool stateImpulse = true;
    private float stateTimer;
    private PhotonView photonView;

    public float CurrentValue => currentValue;
    public bool InExtractionPoint => inExtractionPoint;

    private void Awake()
    {
        if (!boxChecker) boxChecker = GetComponentInChildren<PhysGrabObjectComponentInsideBoxChecker>(true);
        roomVolumeCheck = GetComponentInParent<RoomVolumeCheck>(true);
        photonView = GetComponentInParent<PhotonView>(true);
    }

    /// <summary>The checker's find: the valuables not yet claimed that fit are taken in; the rest stay listed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnObjectsFound(List<PhysGrabObject> objects)
    {
        validObjectsInBox.Clear();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || inExtractionPoint) return;
        if (currentState is not (State.Idle or State.Open or State.Absorbing)) return;
        float pending = 0f;
        foreach (AbsorbingValuable absorbing in activeAbsorptions) pending += absorbing.valueToAdd;
        foreach (PhysGrabObject obj in objects)
        {
            if (!obj || obj.dead || claimedValuables.Contains(obj) || !obj.TryGetComponent(out ValuableObject valuable) || valuable.committedToExtraction) continue;
            if (currentValue + pending + valuable.dollarValueCurrent > valueLimit || obj.grabbed || obj.impactDetector && obj.impactDetector.inCart)
            {
                validObjectsInBox.Add(obj);
                continue;
            }
            claimedValuables.Add(obj);
            StartAbsorb(obj);
            pending += valuable.dollarValueCurrent;
        }
        if (activeAbsorptions.Count > 0 && currentState != State.Absorbing) StateSet(State.Absorbing);
    }

    /// <summary>Starts pulling a valuable in.</summary>
    private void StartAbsorb(PhysGrabObject obj)
    {
        obj.TryGetComponent(out ValuableObject valuable);
        activeAbsorptions.Add(new AbsorbingValuable { physGrabObject = obj, valueToAdd = valuable ? valuable.dollarValueCurrent : 0f, timer = absorbDuration });
        obj.OverrideKinematic(absorbDuration + 0.1f);
        obj.OverrideIndestructible(absorbDuration + 0.1f);
    }

    /// <summary>Moves the valuables being taken in; a finished one adds its value (up to the limit) and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAbsorptions()
    {
        for (int i = activeAbsorptions.Count - 1; i >= 0; i--)
        {
            AbsorbingValuable absorbing = activeAbsorptions[i];
            PhysGrabObject obj = absorbing.physGrabObject;
            if (!obj || obj.dead)
            {
                activeAbsorptions.RemoveAt(i);
                claimedValuables.Remove(obj);
                continue;
            }
            absorbing.timer -= Time.deltaTime;
            obj.transform.position = Vector3.Lerp(obj.transform.position, transform.position, 0.5f);
            if (absorbing.timer > 0f) continue;
            activeAbsorptions.RemoveAt(i);
            claimedValuables.Remove(obj);
            if (currentValue + absorbing.valueToAdd > valueLimit) continue;
            ValueSet(currentValue + absorbing.valueToAdd);
            obj.DestroyPhysGrabObject();
        }
    }

    private void ValueSet(float value)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(ValueSetRPC), RpcTarget.All, value);
        else
            ValueSetRPC(value);
    }

    [PunRPC]
    public void ValueSetRPC(float value, PhotonMessageInfo _info = default) => currentValue = value;

    /// <summary>An extraction point holds the box this frame.</summary>
    internal void InExtractionSet()
    {
        inExtractionPoint = true;
        inExtractionTimer = 0.25f;
    }

    /// <summary>The extraction took the cargo: the box empties (the master's call). Returns the value handed over.</summary>
    internal float Extract()
    {
        float value = currentValue;
        if (value <= 0f) return 0f;
        ValueSet(0f);
        StateSet(State.Vacuum);
        return value;
    }

    private void StateSet(State state)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(StateSetRPC), RpcTarget.All, state);
        else
            StateSetRPC(state);
    }

    [PunRPC]
    public void StateSetRPC(State state, PhotonMessageInfo _info = default)
    {
        currentState = state;
        stateImpulse = true;
        stateTimer = 0f;
    }

    private void Update()
    {
        if (inExtractionTimer > 0f)
        {
            inExtractionTimer -= Time.deltaTime;
            if (inExtractionTimer <= 0f) inExtractionPoint = false;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool impulse = stateImpulse;
        stateImpulse = false;
        stateTimer = impulse ? 0f : stateTimer + Time.deltaTime;
        switch (currentState)
        {
            case State.Idle: StateIdle(); break;
            case State.Open: StateOpen(); break;
            case State.Absorbing: StateAbsorbing(); break;
            case State.Full: StateFull(); break;
            case State.Vacuum:
            case State.Animation:
            case State.Extraction:
                if (stateTimer >= 1f) StateSet(State.Idle);
                break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateIdle()
    {
        if (inExtractionPoint && currentValue > 0f) StateSet(State.Extraction);
        else if (currentValue >= valueLimit) StateSet(State.Full);
    }

    /// <summary>The hatch stays open at least minimumOpenDuration and while valuables are coming in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateOpen()
    {
        UpdateAbsorptions();
        if (stateTimer >= minimumOpenDuration && activeAbsorptions.Count == 0) StateSet(currentValue >= valueLimit ? State.Full : State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateAbsorbing()
    {
        UpdateAbsorptions();
        if (activeAbsorptions.Count == 0) StateSet(currentValue >= valueLimit ? State.Full : State.Open);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateFull()
    {
        if (currentValue < valueLimit) StateSet(State.Idle);
    }
}
