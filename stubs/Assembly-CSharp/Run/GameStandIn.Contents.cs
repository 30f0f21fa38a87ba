// Not part of the game: the game stand-in's description of a level's contents (enemies, items and valuables with their values, vehicles and carts, extraction points, the charging station, cosmetic boxes, the local camera and microphone), for GameStandIn.Describe.
using System.Globalization;
using System.Linq;
using Photon.Voice.Unity;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameStandIn
{
    /// <summary>The objects of a type in the level (prefab templates left out).</summary>
    private static T[] InLevel<T>() where T : Component =>
        Object.FindObjectsOfType<T>().Where(found => found.gameObject.scene == SceneManager.GetActiveScene()).ToArray();

    private static string Named(Object thing) => thing.name.Replace("(Clone)", string.Empty).Trim();

    private static string Dollars(float value) => "$" + SemiFunc.DollarGetString(Mathf.RoundToInt(value));

    private static string Place(Vector3 position) =>
        string.Join(",", new[] { position.x, position.y, position.z }.Select(axis => axis.ToString("0.0", CultureInfo.InvariantCulture)));

    private static string InCart(Component thing) =>
        thing.TryGetComponent(out PhysGrabObjectImpactDetector detector) && detector.inCart ? ", in a cart" : string.Empty;

    /// <summary>The level's contents: enemies, items and valuables with their values, vehicles and carts,
    /// extraction points, the charging station, cosmetic boxes; then the local camera and microphone.</summary>
    private static void DescribeContents(StringBuilder text)
    {
        text.AppendLine("enemies:");
        foreach (EnemyParent enemy in InLevel<EnemyParent>())
        {
            EnemyHealth health = enemy.GetComponentInChildren<EnemyHealth>(true);
            text.Append("  ").Append(string.IsNullOrEmpty(enemy.enemyName) ? Named(enemy) : enemy.enemyName);
            if (health) text.Append(": health ").Append(health.StandInHealth).Append('/').Append(health.health).Append(health.dead ? ", dead" : string.Empty);
            text.Append(enemy.StandInSpawned ? ", spawned" : ", despawned").AppendLine();
        }
        text.AppendLine("items:");
        foreach (ItemAttributes item in InLevel<ItemAttributes>())
        {
            text.Append("  ").Append(NameOf(item)).Append(": ").Append(Dollars(item.Value));
            if (item.TryGetComponent(out ItemBattery battery)) text.Append(", battery ").Append(Mathf.RoundToInt(battery.batteryLife)).Append('%');
            if (item.TryGetComponent(out ItemToggle toggle) && toggle.toggleState) text.Append(", on");
            if (item.TryGetComponent(out ItemEquippable gear) && gear.IsEquipped())
                text.Append(", equipped by ").Append(SemiFunc.PlayerAvatarGetFromPhotonID(gear.OwnerView) is PlayerAvatar owner && owner ? owner.playerName : "a player who left");
            text.Append(InCart(item)).Append(", at ").AppendLine(Place(item.transform.position));
        }
        text.AppendLine("valuables:");
        foreach (ValuableObject valuable in InLevel<ValuableObject>())
            text.Append("  ").Append(Named(valuable)).Append(": ").Append(Dollars(valuable.dollarValueCurrent))
                .Append(" of ").Append(Dollars(valuable.dollarValueOriginal)).Append(valuable.discovered ? ", discovered" : string.Empty)
                .Append(InCart(valuable)).Append(", at ").AppendLine(Place(valuable.transform.position));
        text.AppendLine("vehicles:");
        foreach (ItemVehicle vehicle in InLevel<ItemVehicle>())
        {
            PlayerAvatar driver = vehicle.seats?.FirstOrDefault(seat => seat != null && seat.seatedPlayer)?.seatedPlayer;
            text.Append("  ").Append(Named(vehicle)).Append(": health ").Append(Mathf.RoundToInt(vehicle.health));
            if (driver) text.Append(", driven by ").Append(driver.playerName);
            if (vehicle.valuableBox) text.Append(", cargo ").Append(Dollars(vehicle.valuableBox.CurrentValue));
            float tilt = Vector3.Angle(vehicle.transform.up, Vector3.up);
            if (tilt >= 1f) text.Append(", tilted ").Append(Mathf.RoundToInt(tilt)).Append('°');
            text.Append(", at ").AppendLine(Place(vehicle.transform.position));
        }
        foreach (PhysGrabCart cart in InLevel<PhysGrabCart>())
            text.Append("  ").Append(Named(cart)).Append(": cart, at ").AppendLine(Place(cart.transform.position));
        text.AppendLine("extraction points:");
        foreach (ExtractionPoint point in InLevel<ExtractionPoint>())
            text.Append("  ").Append(Named(point)).Append(point.isShop ? " (shop)" : string.Empty).Append(": ").Append(point.StandInState)
                .Append(", haul ").Append(Dollars(point.StandInHaul)).Append(" of ").Append(Dollars(point.haulGoal)).AppendLine();
        foreach (ChargingStation station in InLevel<ChargingStation>())
            text.Append("charging station: charge ").Append(Mathf.RoundToInt(station.Charge * 100f)).Append("%, at ").AppendLine(Place(station.transform.position));
        text.AppendLine("cosmetic boxes:");
        foreach (NotValuableObject box in InLevel<NotValuableObject>())
            text.Append("  ").Append(Named(box)).Append(": health ").Append(Mathf.RoundToInt(box.health)).Append('/').Append(box.healthMax).Append(", at ").AppendLine(Place(box.transform.position));
        if (CameraAim.Instance && CameraPosition.instance)
        {
            Vector3 aim = CameraAim.Instance.transform.eulerAngles;
            text.Append("camera: at ").Append(Place(CameraPosition.instance.transform.position)).Append(", turned ").Append(Mathf.RoundToInt(aim.y))
                .Append("°, pitch ").Append(Mathf.RoundToInt(aim.x > 180f ? aim.x - 360f : aim.x)).AppendLine("°");
        }
        foreach (WebRtcAudioDsp microphone in Object.FindObjectsOfType<WebRtcAudioDsp>())
            text.Append("microphone: ").AppendLine(microphone.Bypass ? "processing bypassed" : "processing on");
    }
}
