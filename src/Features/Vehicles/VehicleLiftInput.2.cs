/*
 * Carries a vehicle driver's lift direction from non-host clients to the host. Read samples the
 * keys each frame and, in a shared room, sends changes and timed repeats as a Photon event to the
 * master client. On the host, Receive checks each event against the room, the sender and the
 * vehicle's current driver, and keeps one expiring entry per sender. DirectionFor answers the
 * local driver from the value just read and other drivers from those entries.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;

namespace RoomTools.Features.Vehicles;

/// <summary>Sends only the driving player's stable raw lift input through an existing exception-protected Photon callback.</summary>
internal sealed class VehicleLiftInput : System.IDisposable
{
    private const byte EventCode = 174;
    private const string Protocol = "alnoren.roomtools.vehicleLift.1";
    /// <summary>
    /// Repeats every 0.12 seconds stay well inside the 0.6-second expiry the host gives each input,
    /// so a client that stops sending stops lifting within 0.6 seconds.
    /// </summary>
    private const float SendInterval = 0.12f;
    private const float InputTimeout = 0.6f;

    private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
    private readonly VehicleRules rules;
    private readonly Dictionary<int, (Room Room, ItemVehicle Vehicle, int Direction, float Expires)> remote = [];
    private ItemVehicle? localVehicle;
    private int localDirection;
    /// <summary>
    /// The last sent view ID, direction and master client id. All zero means no release is owed.
    /// </summary>
    private int sentVehicle, sentDirection, sentHost;
    private float nextSend;

    internal VehicleLiftInput(VehicleRules rules) => this.rules = rules;

    internal void Install() => client.EventReceived += Receive;

    public void Dispose() => client.EventReceived -= Receive;

    internal void Read(bool canRead)
    {
        localVehicle = null;
        localDirection = 0;
        Room? room = Game.RoomControls.CurrentRoom;
        // solo means there is no room or this client hosts it. Input is then used locally, never
        // sent, and reading also requires DrivingLift.
        bool solo = room is null || ReferenceEquals(room, Game.RoomControls.HostRoom);
        if (canRead && rules.Available && Game.SceneItems.CanRead && (!solo || rules.DrivingLift.Value))
        {
            BepInEx.IInputSystem input = BepInEx.UnityInput.Current;
            bool vertical = input.GetKey(KeyCode.Space);
            bool horizontal = input.GetKey(KeyCode.LeftControl) || input.GetKey(KeyCode.RightControl);
            // Exactly one key must be down: Space alone gives +1, Ctrl alone gives -1, and both or
            // neither give 0.
            if (vertical != horizontal)
            {
                PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
                ItemVehicle? vehicle = ItemVehicle.GetVehicleForPlayer(local);
                if (local && vehicle && ReferenceEquals(Driver(vehicle), local)) (localVehicle, localDirection) = (vehicle, vertical ? 1 : -1);
            }
        }
        if (solo || room is null)
        {
            sentVehicle = sentDirection = sentHost = 0;
            return;
        }
        var view = localVehicle ? localVehicle.GetComponent<PhotonView>() : null;
        int viewID = view ? view.ViewID : 0, owner = room.MasterClientId;
        float now = Time.unscaledTime;
        int direction = viewID > 0 ? localDirection : 0;
        // With no input, a release is sent only if a direction was last sent to the same host.
        // After a host change the state is simply dropped.
        if (direction == 0 && (sentDirection == 0 || owner != sentHost)) { sentVehicle = sentDirection = sentHost = 0; return; }
        if (direction != 0 && direction == sentDirection && viewID == sentVehicle && owner == sentHost && now < nextSend) return;
        // A release after the view is lost reuses the last sent ID, because the host rejects IDs
        // of zero or below.
        var content = new object[] { Protocol, viewID > 0 ? viewID : sentVehicle, direction };
        // A failed RaiseEvent leaves the sent state as it was, so the next Read tries again.
        if (!PhotonNetwork.RaiseEvent(EventCode, content, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable)) return;
        sentVehicle = viewID; sentDirection = direction; sentHost = owner; nextSend = now + SendInterval;
    }

    /// <summary>The latest host-validated input wins; each vehicle separately refuses to lift while its live driver is air-borne.</summary>
    internal int DirectionFor(ItemVehicle vehicle, PlayerAvatar driver)
    {
        if (ReferenceEquals(vehicle, localVehicle) && ReferenceEquals(driver, SemiFunc.PlayerAvatarLocal())) return localDirection;
        // Other drivers get a direction only from an unexpired entry for their owning actor that
        // names this vehicle and this host room, and only while that player is present and active.
        if (!driver.photonView || !remote.TryGetValue(driver.photonView.OwnerActorNr, out var seen) || !ReferenceEquals(seen.Vehicle, vehicle) || Time.unscaledTime >= seen.Expires || !ReferenceEquals(seen.Room, Game.RoomControls.HostRoom)) return 0;
        Player? player = seen.Room.GetPlayer(driver.photonView.OwnerActorNr);
        return player is null || player.IsInactive ? 0 : seen.Direction;
    }

    private void Receive(EventData data)
    {
        // Rejects any payload that is not this protocol's three parts with a positive view ID and
        // a direction of -1, 0 or 1. It also rejects events when there is no host room or CanLift
        // is false, and events whose sender is not the active remote owner of the vehicle's
        // current driver.
        if (data.Code != EventCode || data.CustomData is not object[] { Length: 3 } content || content[0] is not string protocol || protocol != Protocol || content[1] is not int vehicleID || vehicleID <= 0 || content[2] is not int direction || direction is < -1 or > 1 || Game.RoomControls.HostRoom is not { } room || !rules.CanLift || room.GetPlayer(data.Sender) is not { IsInactive: false, IsLocal: false } || PhotonView.Find(vehicleID) is not { } view || !view || !view.TryGetComponent(out ItemVehicle vehicle) || Driver(vehicle) is not { } driver || !driver.photonView || driver.photonView.OwnerActorNr != data.Sender) return;
        // Zero removes the sender's entry. Any other direction replaces it with a fresh 0.6-second
        // expiry.
        if (direction == 0) remote.Remove(data.Sender);
        else remote[data.Sender] = (room, vehicle, direction, Time.unscaledTime + InputTimeout);
    }

    internal void Reset()
    {
        localVehicle = null;
        localDirection = sentVehicle = sentDirection = sentHost = 0;
        remote.Clear();
    }

    /// <summary>Only a live ItemVehicle reports a driver, and POV XZ input waits until the player returns to the vehicle.</summary>
    internal static PlayerAvatar? Driver(ItemVehicle vehicle)
    {
        // Seat zero's occupant counts as the driver only while the vehicle component is active and
        // enabled and the player is alive.
        PlayerAvatar? driver = vehicle.isActiveAndEnabled && vehicle.seats is { Length: > 0 } seats ? seats[0].seatedPlayer : null;
        return driver && Game.PlayerRoster.GetLife(driver) == Players.PlayerLife.Alive ? driver : null;
    }
}
