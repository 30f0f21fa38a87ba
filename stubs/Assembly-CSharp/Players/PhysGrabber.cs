// Stand-in for the game's PhysGrabber: the local player's grab beam. While the grab key is held it casts from the avatar's view along its aim, takes the nearest grabbable object in reach (a player's body for a player) and pulls it toward a point held in front of the view; letting go, or a release, drops it.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabber : MonoBehaviourPun
{
    /// <summary>The local player's grab beam.</summary>
    public static PhysGrabber instance;

    /// <summary>How fast a held object closes the gap to the held point, per metre of gap.</summary>
    public const float PullStrength = 10f;
    public const float PullSpeedMaximum = 10f;

    public PlayerAvatar playerAvatar;
    public float grabRange = 4f;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    /// <summary>Where the beam holds the object, on the object.</summary>
    public Transform physGrabPoint;
    /// <summary>Where the beam pulls that point to, in front of the view.</summary>
    public Vector3 physGrabPointPullerPosition;

    /// <summary>The layers the beam sees.</summary>
    internal LayerMask mask;
    private Vector3 grabLocalPoint;
    private float grabDistance;
    /// <summary>No grab until this runs out.</summary>
    private float grabDisableTimer;
    private int overrideGrabReleaseViewID = -1;
    private float overrideGrabReleaseTimer;

    private void Awake() => mask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");

    private void Start()
    {
        if (playerAvatar && playerAvatar.isLocal) instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (overrideGrabReleaseTimer > 0f) overrideGrabReleaseTimer -= Time.deltaTime;
        if (!playerAvatar || !playerAvatar.isLocal) return;
        if (playerAvatar.deadSet || playerAvatar.isTumbling)
        {
            if (grabbed) ReleaseObject(-1, 0f);
            return;
        }
        bool held = SemiFunc.InputHold(InputKey.Grab);
        if (grabbed && (!grabbedPhysGrabObject || !held)) ReleaseObject(-1, 0.1f);
        else if (!grabbed && held && grabDisableTimer <= 0f) RayCheck(true);
        if (!grabbed) return;
        Transform view = playerAvatar.localCamera.GetOverrideTransform();
        physGrabPointPullerPosition = view.position + view.forward * grabDistance;
        physGrabPoint.position = grabbedPhysGrabObject.transform.TransformPoint(grabLocalPoint);
    }

    private void FixedUpdate()
    {
        if (!grabbed || !grabbedPhysGrabObject) return;
        Rigidbody body = grabbedPhysGrabObject.GetComponent<Rigidbody>();
        if (!body || body.isKinematic) return;
        Vector3 point = grabbedPhysGrabObject.transform.TransformPoint(grabLocalPoint);
        body.linearVelocity = Vector3.ClampMagnitude((physGrabPointPullerPosition - point) * PullStrength, PullSpeedMaximum);
    }

    /// <summary>Casts the beam from the view along its aim; with grab, takes hold of what it finds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool grab)
    {
        // The view is kept in a local (it is read again below) and aims the beam along its forward.
        Transform origin = playerAvatar.localCamera.GetOverrideTransform();
        Vector3 direction = origin.forward;
        RaycastHit[] hits = Physics.RaycastAll(origin.position, direction, grabRange, mask, QueryTriggerInteraction.Ignore);
        Rigidbody own = PlayerController.instance && PlayerController.instance.playerAvatarScript == playerAvatar
            ? PlayerController.instance.rb : null;
        foreach (RaycastHit hit in hits.OrderBy(hit => hit.distance))
        {
            PlayerAvatar player = hit.collider.GetComponentInParent<PlayerAvatar>();
            if (player == playerAvatar || own && hit.collider.attachedRigidbody == own) continue;
            PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (!target && player && player.tumble) target = player.tumble.physGrabObject;
            if (!target) return;
            PhotonView view = target.GetComponent<PhotonView>();
            if (overrideGrabReleaseTimer > 0f && view && view.ViewID == overrideGrabReleaseViewID) return;
            if (grab) StartGrab(target, hit.point, Vector3.Distance(origin.position, hit.point));
            return;
        }
    }

    private void StartGrab(PhysGrabObject target, Vector3 point, float distance)
    {
        grabbed = true;
        grabbedPhysGrabObject = target;
        grabLocalPoint = target.transform.InverseTransformPoint(point);
        grabDistance = distance;
        physGrabPoint.position = point;
        physGrabPointPullerPosition = point;
        target.GrabStarted(this);
        // The object refused the grab (it did not count this beam among its grabbers).
        if (!target.playerGrabbing.Contains(this)) Release();
    }

    /// <summary>Drops what the beam holds (only that view, unless photonViewID is -1) and grabs nothing for
    /// disableTimer seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        if (!grabbed) return;
        PhotonView view = grabbedPhysGrabObject ? grabbedPhysGrabObject.GetComponent<PhotonView>() : null;
        if (photonViewID != -1 && (!view || view.ViewID != photonViewID)) return;
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        Release();
        grabDisableTimer = Mathf.Max(grabDisableTimer, disableTimer);
    }

    private void Release()
    {
        grabbed = false;
        grabbedPhysGrabObject = null;
    }

    /// <summary>Drops that object if held, and keeps the beam off it for the given seconds.</summary>
    public void OverrideGrabRelease(int photonViewID, float time)
    {
        overrideGrabReleaseViewID = photonViewID;
        overrideGrabReleaseTimer = time;
        ReleaseObject(photonViewID, 0f);
    }
}
