// Stand-in for the game's drivable vehicle: a player who grabs it takes the driver's seat (interact leaves
// it); the driver's forward and back keys drive it and the left and right keys steer it while its wheels
// touch the ground and its battery has charge (driving drains it). Hard crashes wear it down until it is fully destroyed. It carries a
// valuable cargo box.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemVehicle : MonoBehaviour
{
    [System.Serializable]
    public class VehicleSeat
    {
        public Transform seatTransform;
        public PlayerAvatar seatedPlayer;
    }

    public Rigidbody rb;
    public VehicleSeat[] seats = { new VehicleSeat() };
    public ItemValuableBox valuableBox;
    public Transform wheelFront;
    public Transform wheelBack;
    public float acceleration = 12f;
    /// <summary>Degrees a second the vehicle turns while steered and driven.</summary>
    public float turnSpeed = 90f;
    public float batteryDrainRate = 2f;
    public float health = 100f;
    private PhysGrabObject physGrabObject;
    private ItemBattery itemBattery;
    private PhotonView photonView;
    private bool isFullyDestroyed;
    private float inputY;
    private float sentInputY;
    private float inputX;
    private float sentInputX;
    private bool isFrontGrounded;
    private bool isBackGrounded;
    private Vector3 previousVelocity;

    private void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemBattery = GetComponent<ItemBattery>();
        photonView = GetComponent<PhotonView>();
        if (!valuableBox) valuableBox = GetComponentInChildren<ItemValuableBox>(true);
    }

    /// <summary>The vehicle whose seat holds the player, or null.</summary>
    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player)
    {
        if (!player) return null;
        return FindObjectsOfType<ItemVehicle>().FirstOrDefault(vehicle => vehicle.seats != null && vehicle.seats.Any(seat => seat != null && seat.seatedPlayer == player));
    }

    private void Update()
    {
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (!local || !local.photonView) return;
        int seat = System.Array.FindIndex(seats, entry => entry.seatedPlayer == local);
        if (seat < 0)
        {
            if (!isFullyDestroyed && physGrabObject && physGrabObject.grabbedLocal && !seats[0].seatedPlayer && !GetVehicleForPlayer(local))
                SeatSet(0, local.photonView.ViewID);
            return;
        }
        if (SemiFunc.InputDown(InputKey.Interact))
        {
            ClearSeat(seat);
            return;
        }
        if (seat != 0) return;
        float input = SemiFunc.InputHold(InputKey.Forward) ? 1f : SemiFunc.InputHold(InputKey.Back) ? -1f : 0f;
        float steer = SemiFunc.InputHold(InputKey.Right) ? 1f : SemiFunc.InputHold(InputKey.Left) ? -1f : 0f;
        if (SemiFunc.IsMasterClientOrSingleplayer()) (inputY, inputX) = (input, steer);
        else if ((input != sentInputY || steer != sentInputX) && photonView && photonView.ViewID != 0)
        {
            (sentInputY, sentInputX) = (input, steer);
            photonView.RPC(nameof(InputRPC), RpcTarget.MasterClient, input, steer);
        }
    }

    private void LateUpdate()
    {
        // The seated local player rides along.
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        foreach (VehicleSeat seat in seats)
            if (seat.seatedPlayer && seat.seatedPlayer == local)
                local.transform.position = seat.seatTransform ? seat.seatTransform.position : transform.position + Vector3.up;
    }

    [PunRPC]
    public void InputRPC(float y, float x, PhotonMessageInfo _info = default) => (inputY, inputX) = (Mathf.Clamp(y, -1f, 1f), Mathf.Clamp(x, -1f, 1f));

    private void SeatSet(int seat, int playerViewId)
    {
        if (photonView.Networked())
            photonView.RPC(nameof(SeatSetRPC), RpcTarget.All, seat, playerViewId);
        else
            SeatSetRPC(seat, playerViewId);
    }

    [PunRPC]
    public void SeatSetRPC(int seat, int playerViewId, PhotonMessageInfo _info = default)
    {
        if (seat < 0 || seat >= seats.Length) return;
        seats[seat].seatedPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
    }

    /// <summary>Empties a seat for everyone.</summary>
    public void ClearSeat(int seat) => SeatSet(seat, -1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!rb || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        PerformGroundCheck();
        UpdateDestructionState();
        if (!seats[0].seatedPlayer) inputY = inputX = 0f;
        if (!isFullyDestroyed && inputY != 0f && (isFrontGrounded || isBackGrounded) && itemBattery && itemBattery.batteryLife > 0f)
        {
            if (inputX != 0f) rb.rotation = Quaternion.AngleAxis(inputX * inputY * turnSpeed * Time.fixedDeltaTime, Vector3.up) * rb.rotation;
            rb.AddForce(transform.forward * (inputY * acceleration), ForceMode.Acceleration);
            itemBattery.DrainContinuous(batteryDrainRate * Time.fixedDeltaTime);
        }
        previousVelocity = rb.linearVelocity;
    }

    /// <summary>Casts down from each wheel: a wheel is grounded over a surface within half a metre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PerformGroundCheck()
    {
        isFrontGrounded = Grounded(wheelFront);
        isBackGrounded = Grounded(wheelBack);
    }

    private bool Grounded(Transform wheel)
    {
        if (!wheel) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(wheel.position + Vector3.up * 0.2f, Vector3.down, 0.7f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (hit.rigidbody != rb) return true;
        return false;
    }

    /// <summary>A vehicle with no health left is fully destroyed: it throws its riders out and no longer drives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDestructionState()
    {
        if (isFullyDestroyed || health > 0f) return;
        isFullyDestroyed = true;
        for (int i = 0; i < seats.Length; i++)
            if (seats[i].seatedPlayer) ClearSeat(i);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || physGrabObject && physGrabObject.Indestructible) return;
        float speed = previousVelocity.magnitude;
        if (speed >= 8f) health -= (speed - 7f) * 10f;
    }
}
