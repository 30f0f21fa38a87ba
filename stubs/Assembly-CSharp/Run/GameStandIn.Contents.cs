// Not part of the game: the game stand-in's description of a level's contents (enemies, items and valuables with their values, vehicles and carts, extraction points), for GameStandIn.Describe.
using System.Linq;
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

    /// <summary>The level's contents: enemies, items and valuables with their values, vehicles and carts,
    /// extraction points.</summary>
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
            text.Append("  ").Append(item.item && !string.IsNullOrEmpty(item.item.itemName) ? item.item.itemName : Named(item));
            text.Append(": ").Append(Dollars(item.Value));
            if (item.TryGetComponent(out ItemBattery battery)) text.Append(", battery ").Append(Mathf.RoundToInt(battery.batteryLife)).Append('%');
            text.AppendLine();
        }
        text.AppendLine("valuables:");
        foreach (ValuableObject valuable in InLevel<ValuableObject>())
            text.Append("  ").Append(Named(valuable)).Append(": ").Append(Dollars(valuable.dollarValueCurrent))
                .Append(" of ").Append(Dollars(valuable.dollarValueOriginal)).AppendLine();
        text.AppendLine("vehicles:");
        foreach (ItemVehicle vehicle in InLevel<ItemVehicle>())
        {
            PlayerAvatar driver = vehicle.seats?.FirstOrDefault(seat => seat != null && seat.seatedPlayer)?.seatedPlayer;
            text.Append("  ").Append(Named(vehicle)).Append(": health ").Append(Mathf.RoundToInt(vehicle.health));
            if (driver) text.Append(", driven by ").Append(driver.playerName);
            text.AppendLine();
        }
        foreach (PhysGrabCart cart in InLevel<PhysGrabCart>())
            text.Append("  ").Append(Named(cart)).AppendLine(": cart");
        text.AppendLine("extraction points:");
        foreach (ExtractionPoint point in InLevel<ExtractionPoint>())
            text.Append("  ").Append(Named(point)).Append(point.isShop ? " (shop)" : string.Empty).Append(": ").Append(point.StandInState)
                .Append(", haul ").Append(Dollars(point.StandInHaul)).Append(" of ").Append(Dollars(point.haulGoal)).AppendLine();
    }
}
