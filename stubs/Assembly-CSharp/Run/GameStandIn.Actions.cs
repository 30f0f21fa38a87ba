// Not part of the game: what the game and its players do to the level on the example's and the tests' word: the local player switches an item, a weapon or a trap hurts an enemy, a remote player's client equips an item or takes a vehicle's seat, an object is put in the cart, a vehicle is knocked over.
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static partial class GameStandIn
{
    /// <summary>An item by its item name ("Tracker"), anything else by its object's name ("Valuable Vase").</summary>
    private static string NameOf(Component thing) =>
        thing.TryGetComponent(out ItemAttributes item) && item.item && !string.IsNullOrEmpty(item.item.itemName) ? item.item.itemName : Named(thing);

    /// <summary>The first object of the level with that name (as Describe prints it, or its object's name) that fits.</summary>
    private static T Find<T>(string name, Func<T, bool> fits = null) where T : Component => InLevel<T>().FirstOrDefault(found =>
        (string.Equals(NameOf(found), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Named(found), name, StringComparison.OrdinalIgnoreCase))
        && (fits == null || fits(found)));

    /// <summary>The local player switches the named item on or off, as the use key does on a held item; its
    /// new state, or null when there is no such item or no local player.</summary>
    public static bool? UseItem(string name)
    {
        ItemToggle item = Find<ItemToggle>(name);
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (!item || !local || !local.photonView) return null;
        item.ToggleItem(!item.toggleState, local.photonView.ViewID);
        return item.toggleState;
    }

    /// <summary>A weapon or a trap hurts the named enemy (the first one spawned); false when none is.</summary>
    public static bool HurtEnemy(string name, int damage)
    {
        EnemyParent enemy = InLevel<EnemyParent>().FirstOrDefault(found => found.StandInSpawned && string.Equals(found.enemyName, name, StringComparison.OrdinalIgnoreCase));
        EnemyHealth health = enemy ? enemy.GetComponentInChildren<EnemyHealth>(true) : null;
        if (!health) return false;
        health.Hurt(damage, Vector3.forward);
        return true;
    }

    /// <summary>A remote player's client puts the named item in their next free inventory spot; false when the
    /// player has no avatar here or the item is not free to take.</summary>
    public static bool Equip(string playerName, string itemName)
    {
        PlayerAvatar avatar = RemoteAvatar(playerName, out Player player);
        ItemEquippable item = Find<ItemEquippable>(itemName, found => !found.IsEquipped());
        if (!avatar || !item) return false;
        int spot = InLevel<ItemEquippable>().Count(other => other.IsEquipped() && other.OwnerView == avatar.photonView.ViewID);
        PhotonStandIn.ReceiveRpc(player, item.photonView.ViewID, "RPC_UpdateItemState", (int)ItemEquippable.ItemState.Equipped, spot, avatar.photonView.ViewID);
        return true;
    }

    /// <summary>A remote player's client takes the named vehicle's driver's seat, as its grab does; false when the
    /// player has no avatar here or there is no such vehicle.</summary>
    public static bool Seat(string playerName, string vehicleName)
    {
        PlayerAvatar avatar = RemoteAvatar(playerName, out Player player);
        ItemVehicle vehicle = Find<ItemVehicle>(vehicleName);
        if (!avatar || !vehicle) return false;
        PhotonStandIn.ReceiveRpc(player, vehicle.GetComponent<PhotonView>().ViewID, "SeatSetRPC", 0, avatar.photonView.ViewID);
        return true;
    }

    private static PlayerAvatar RemoteAvatar(string name, out Player player)
    {
        player = FindPlayer(name);
        return player == null || player.IsLocal ? null : AvatarOf(player.ActorNumber);
    }

    /// <summary>The named object (one not in a cart yet) is put in the level's hand cart; false without either.</summary>
    public static bool PutInCart(string name)
    {
        PhysGrabInCart volume = InLevel<PhysGrabInCart>().FirstOrDefault();
        PhysGrabObject thing = Find<PhysGrabObject>(name, found => !found.isCart && !(found.impactDetector && found.impactDetector.inCart));
        if (!volume || !thing) return false;
        thing.Teleport(volume.transform.position, volume.transform.rotation);
        return true;
    }

    /// <summary>The named vehicle is knocked over (tilted 60 degrees), resting on the ground; false when there is none.</summary>
    public static bool Tip(string name)
    {
        ItemVehicle vehicle = Find<ItemVehicle>(name);
        Collider body = vehicle ? vehicle.GetComponent<Collider>() : null;
        if (!body) return false;
        float bottom = body.bounds.min.y;
        vehicle.transform.rotation = Quaternion.AngleAxis(60f, vehicle.transform.forward) * vehicle.transform.rotation;
        vehicle.transform.position += Vector3.up * (bottom - body.bounds.min.y);
        return true;
    }
}
