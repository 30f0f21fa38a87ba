/*
 * Samples the local driver's up/down lift keys and, on a non-host client, sends them to the master
 * client as a reliable Photon event; the host validates each received event and keeps the latest
 * direction per sender actor until it expires. Read must run every frame to sample and send, while
 * Install and Dispose hook and unhook Receive on the networking client. DirectionFor answers for a
 * vehicle and driver from the local sample or the stored remote entries. A change of room, found
 * by TrackRoom, clears all remote state.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using RoomTools.Game;

namespace RoomTools.Features.Vehicles;

/// <summary>
/// Carries each in-vehicle driver's up/down lift request to the host
/// through a RoomTools Photon event.  The host keeps the latest request
/// per player for a short time.
/// </summary>
internal sealed class VehicleLiftInput : IDisposable
{
    private const byte EventCode = 174;
    private const string Protocol = "alnoren.roomtools.vehicleLift.1";
    /// <summary>
    /// Seconds: a held direction is resent every 0.12, one event per sender is accepted per 0.08,
    /// and a remote request lapses 0.6 after its last refresh, so a held key stays current.
    /// </summary>
    private const float SendInterval = .12f;
    private const float ReceiveInterval = .08f;
    private const float InputTimeout = .6f;

    private readonly VehicleRules rules;
    private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
    /// <summary>
    /// Keyed by sender actor number: host room, target vehicle, direction of -1 or 1, and expiry
    /// time.
    /// </summary>
    private readonly Dictionary<int, (Room Room, ItemVehicle Vehicle, int Direction, float Expires)> remote = new();
    private readonly Dictionary<int, float> nextReceive = new();
    private Room? observedRoom;
    private ItemVehicle? localVehicle;
    private int localDirection;
    /// <summary>
    /// Last vehicle view ID, direction and master actor sent; all zero means nothing is held toward
    /// the host.
    /// </summary>
    private int sentVehicle;
    private int sentDirection;
    private int sentHost;
    private float nextSend;

    internal VehicleLiftInput(VehicleRules rules) => this.rules = rules;

    internal void Install() => client.EventReceived += Receive;
    public void Dispose() => client.EventReceived -= Receive;

    internal void Read(bool canRead)
    {
        TrackRoom();
        localVehicle = null;
        localDirection = 0;
        var room = RoomControls.CurrentRoom;
        // No room counts as host, so single-player reads keys only when DrivingLift is on.
        var isHost = room is null || room == RoomControls.HostRoom;
        if (canRead && rules.Available && SceneItems.CanRead
            && (!isHost || rules.DrivingLift.Value)
            && BepInEx.UnityInput.Current is var input)
        {
            var up = input.GetKey(KeyCode.Space);
            var down = input.GetKey(KeyCode.LeftControl) || input.GetKey(KeyCode.RightControl);
            // Space with a Control key, or neither, gives no direction.
            if (up != down)
            {
                var player = SemiFunc.PlayerAvatarLocal();
                var vehicle = ItemVehicle.GetVehicleForPlayer(player);
                if (player && vehicle && Driver(vehicle) == player)
                {
                    localVehicle = vehicle;
                    localDirection = up ? 1 : -1;
                }
            }
        }

        if (isHost || room is null)
        {
            sentVehicle = sentDirection = sentHost = 0;
            return;
        }

        // A stop goes to the current vehicle, or to the last one sent when the
        // driver is no longer seated, so the host drops the held request.
        var view = localVehicle ? localVehicle.GetComponent<PhotonView>() : null;
        var vehicleID = view ? view.ViewID : 0;
        var master = room.MasterClientId;
        var now = Time.unscaledTime;
        var direction = vehicleID > 0 ? localDirection : 0;
        if (direction == 0)
        {
            if (sentDirection == 0 || master != sentHost)
            {
                sentVehicle = sentDirection = sentHost = 0;
                return;
            }
        }
        // An unchanged request to the same host is resent only once per SendInterval; a stop or
        // any change is sent at once.
        if (direction != 0 && direction == sentDirection && vehicleID == sentVehicle && master == sentHost && now < nextSend) return;
        // Payload is protocol, vehicle view ID and direction; if RaiseEvent fails, the sent state
        // is kept so the next frame retries.
        if (!PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, vehicleID > 0 ? vehicleID : sentVehicle, direction },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable))
            return;
        sentVehicle = vehicleID;
        sentDirection = direction;
        sentHost = master;
        nextSend = now + SendInterval;
    }

    /// <summary>Intent must be host-tracked, seated, frame-fresh and still current.</summary>
    internal int DirectionFor(ItemVehicle vehicle, PlayerAvatar driver)
    {
        // The local driver's own sample is used directly. Others need an unexpired entry for the
        // driver's owner naming this vehicle, in the current host room, from a player still
        // present and active; anything else gives 0.
        if (vehicle == localVehicle && driver == SemiFunc.PlayerAvatarLocal()) return localDirection;
        if (!driver.photonView || !remote.TryGetValue(driver.photonView.OwnerActorNr, out var input)
            || input.Vehicle != vehicle || Time.unscaledTime >= input.Expires || input.Room != RoomControls.HostRoom)
            return 0;
        var player = input.Room.GetPlayer(driver.photonView.OwnerActorNr);
        return player is null || player.IsInactive ? 0 : input.Direction;
    }

    private void Receive(EventData data)
    {
        if (data.Code != EventCode) return;
        TrackRoom();
        // Payload must match what Read sends: positive vehicle ID and direction -1, 0 or 1.
        if (data.CustomData is not object[] { Length: 3 } values || values[0] as string != Protocol
            || values[1] is not int vehicleID || vehicleID <= 0
            || values[2] is not int direction || direction is < -1 or > 1)
            return;
        var room = RoomControls.HostRoom;
        if (room is null || !rules.CanLift || room.GetPlayer(data.Sender) is not { IsInactive: false, IsLocal: false }) return;
        var now = Time.unscaledTime;
        if (nextReceive.GetValueOrDefault(data.Sender) > now) return;
        nextReceive[data.Sender] = now + ReceiveInterval;
        var view = PhotonView.Find(vehicleID);
        if (!view || !view.TryGetComponent<ItemVehicle>(out var vehicle)) return;
        var driver = Driver(vehicle);
        // Only the seated driver's owner may steer; a stop removes the entry and any other
        // direction refreshes its expiry.
        if (!driver || !driver.photonView || driver.photonView.OwnerActorNr != data.Sender) return;
        if (direction == 0) remote.Remove(data.Sender);
        else remote[data.Sender] = (room, vehicle, direction, now + InputTimeout);
    }

    private void TrackRoom()
    {
        var room = RoomControls.CurrentRoom;
        if (ReferenceEquals(observedRoom, room)) return;
        observedRoom = room;
        remote.Clear();
        nextReceive.Clear();
    }

    internal void Reset()
    {
        localVehicle = null;
        localDirection = sentVehicle = sentDirection = sentHost = 0;
        remote.Clear();
        nextReceive.Clear();
        // Recording the current room keeps the next TrackRoom from clearing again.
        observedRoom = RoomControls.CurrentRoom;
    }

    internal static PlayerAvatar? Driver(ItemVehicle vehicle)
    {
        // The driver sits in the first seat of an active, enabled vehicle, and only while
        // PlayerRoster reports them alive.
        var seated = vehicle.isActiveAndEnabled && vehicle.seats is { Length: > 0 } seats ? seats[0].seatedPlayer : null;
        return seated && RoomTools.Game.PlayerRoster.GetLife(seated) == PlayerLife.Alive ? seated : null;
    }
}
