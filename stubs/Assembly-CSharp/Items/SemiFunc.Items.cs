// Stand-in for the game's SemiFunc helpers about items, valuables, enemies, extraction and the shop.
using System.Globalization;

public static partial class SemiFunc
{
    /// <summary>What an equipment item is; the plugin groups items and battery rules by it.</summary>
    public enum itemType
    {
        drone,
        orb,
        cart,
        item_upgrade,
        player_upgrade,
        power_crystal,
        grenade,
        melee,
        healthPack,
        gun,
        tracker,
        mine,
        pocket_cart,
        tool,
        cart_cannon,
        cart_laser,
        tool_launcher,
        vehicle,
    }

    /// <summary>The shelf slot sizes of the shop.</summary>
    public enum itemVolume
    {
        small,
        medium,
        large,
        large_wide,
        large_high,
        upgrade,
        healthPack,
        large_plus,
        power_crystal,
        cart,
        pocket_cart,
    }

    /// <summary>Not part of the game: the stand-in's one random source, seeded so runs repeat; GameStandIn.Reset seeds it again.</summary>
    internal static System.Random StandInRandom = new System.Random(1234);

    /// <summary>A whole amount with thousands separators: 12345 gives "12,345".</summary>
    public static string DollarGetString(int value) => value.ToString("#,0", CultureInfo.InvariantCulture);
}
