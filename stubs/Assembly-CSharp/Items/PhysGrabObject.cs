// Stand-in for the game's PhysGrabObject: a grabbable physics object with its body, its grabbers, its
// indestructible and kinematic overrides, and teleporting, position sync and removal over the network.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    /// <summary>Below this height an object has fallen out of the level and goes back where it was placed.</summary>
    private const float FallLimit = -60f;

    public Rigidbody rb;
    public PhotonView photonView;
    public bool dead;
    /// <summary>Anybody holds it; grabbedLocal: the local player does.</summary>
    public bool grabbed;
    public bool grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    /// <summary>The middle of its solid colliders, refreshed every frame.</summary>
    public Vector3 centerPoint;
    /// <summary>The transforms of its colliders.</summary>
    public List<Transform> colliders = new List<Transform>();
    public bool isValuable;
    public bool isNonValuable;
    public bool isEnemy;
    public bool isCart;
    public PhysGrabObjectImpactDetector impactDetector;
    public Vector3 spawnPosition;
    public Quaternion spawnRotation = Quaternion.identity;

    private float timerAlterIndestructible;
    private float overrideKinematicTimer;
    private bool kinematicBeforeOverride;
    private float overrideDeactivateResetTimer;
    private RoomVolumeCheck roomVolumeCheck;
    private EnemyRigidbody enemyRigidbody;

    /// <summary>True while an indestructible override runs: impacts do no damage.</summary>
    internal bool Indestructible => timerAlterIndestructible > 0f;

    private void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        enemyRigidbody = GetComponent<EnemyRigidbody>();
        isValuable = GetComponent<ValuableObject>();
        isNonValuable = GetComponent<NotValuableObject>();
        isEnemy = enemyRigidbody;
        isCart = GetComponent<PhysGrabCart>();
        colliders.Clear();
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            if (!collider.isTrigger) colliders.Add(collider.transform);
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
    }

    private void Update()
    {
        float step = Time.deltaTime;
        if (timerAlterIndestructible > 0f) timerAlterIndestructible -= step;
        if (overrideDeactivateResetTimer > 0f) overrideDeactivateResetTimer -= step;
        if (overrideKinematicTimer > 0f)
        {
            overrideKinematicTimer -= step;
            if (overrideKinematicTimer <= 0f && rb) rb.isKinematic = kinematicBeforeOverride;
        }
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
        playerGrabbing.RemoveAll(grabber => !grabber);
        grabbed = playerGrabbing.Count > 0;
        if (!grabbed) grabbedLocal = false;
        if (!dead && transform.position.y < FallLimit && overrideDeactivateResetTimer <= 0f && SemiFunc.IsMasterClientOrSingleplayer())
            Teleport(spawnPosition, spawnRotation);
    }

    /// <summary>Keeps impacts from doing damage for the given seconds (the longer of the running and new time).</summary>
    public void OverrideIndestructible(float time = 0.1f)
    {
        if (time > timerAlterIndestructible) timerAlterIndestructible = time;
    }

    /// <summary>Holds the body kinematic for the given seconds, then gives it back its own setting.</summary>
    public void OverrideKinematic(float time = 0.1f)
    {
        if (!rb) return;
        if (overrideKinematicTimer <= 0f) kinematicBeforeOverride = rb.isKinematic;
        rb.isKinematic = true;
        if (time > overrideKinematicTimer) overrideKinematicTimer = time;
    }

    /// <summary>Keeps the object where it is for the given seconds even below the level (no reset to its spawn).</summary>
    public void OverrideDeactivateReset(float time = 1f)
    {
        if (time > overrideDeactivateResetTimer) overrideDeactivateResetTimer = time;
    }

    /// <summary>Called by a grabber that starts holding this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!player || dead || playerGrabbing.Contains(player)) return;
        playerGrabbing.Add(player);
        grabbed = true;
        if (player.photonView ? player.photonView.IsMine : !PhotonNetwork.InRoom) grabbedLocal = true;
    }

    /// <summary>Called by a grabber that lets go of this object.</summary>
    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
        if (player && (player.photonView ? player.photonView.IsMine : !PhotonNetwork.InRoom)) grabbedLocal = false;
    }

    /// <summary>Moves the object for everyone (the master's call).</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(SetPositionRPC), RpcTarget.All, position, rotation);
        else
            SetPositionLogic(position, rotation);
    }

    [PunRPC]
    public void SetPositionRPC(Vector3 position, Quaternion rotation, PhotonMessageInfo _info = default) => SetPositionLogic(position, rotation);

    /// <summary>Puts the object and its body at the pose and stops it.</summary>
    public void SetPositionLogic(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (!rb) return;
        rb.position = position;
        rb.rotation = rotation;
        if (!rb.isKinematic)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
        centerPoint = rb.worldCenterOfMass;
    }

    /// <summary>Removes the object for everyone (the master's call).</summary>
    public void DestroyPhysGrabObject()
    {
        if (dead && !this) return;
        dead = true;
        if (RoundDirector.instance) RoundDirector.instance.dollarHaulList.Remove(gameObject);
        if (photonView.Networked())
            PhotonNetwork.Destroy(gameObject);
        else
            Destroy(gameObject);
    }
}
