using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RoomTools.Features.Display;

/// <summary>
/// Config entries for both label modes. Each mode binds the same keys in its own section, so
/// "Labels.Always" and "Labels.Scan" never collide.
/// </summary>
internal sealed class LabelSettings
{
    internal Mode Always { get; }
    internal Mode Scan { get; }
    internal ConfigEntry<int> ScanDuration { get; }
    internal ConfigEntry<int> HeightOffset { get; }
    internal ConfigEntry<KeyboardShortcut> ScanShortcut { get; }

    internal LabelSettings(ConfigFile config)
    {
        Always = new Mode(config, "Labels.Always");
        Scan = new Mode(config, "Labels.Scan");
        ScanDuration = config.Bind("Labels.Scan", "Duration", 5,
            new ConfigDescription("How long scanned labels remain visible in seconds.",
                new AcceptableValueRange<int>(1, 15)));
        // One height offset is shared by both modes.
        HeightOffset = config.Bind("Labels", "HeightOffset", 0,
            new ConfigDescription("Vertical label offset in centimetres.",
                new AcceptableValueRange<int>(-100, 200)));
        ScanShortcut = config.Bind("Input", "ScanLabels", new KeyboardShortcut(KeyCode.F),
            "Keyboard shortcut to scan for nearby targets.");
    }

    /// <summary>
    /// Kind values index Mode.Categories, so their order must match the array.
    /// </summary>
    internal enum Kind { Teammate, Equipment, Valuable, Enemy, Vehicle, Extraction, Truck }
    internal enum Detail { Distance, Health, Status, Value, Battery }

    internal sealed class Category
    {
        /// <summary>
        /// Holds only the details passed to the constructor; any other detail is never shown.
        /// </summary>
        private readonly Dictionary<Detail, ConfigEntry<bool>> details = new();
        internal string Caption { get; }
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<int> Distance { get; }
        internal ConfigEntry<bool> ThroughWalls { get; }
        internal ConfigEntry<string> TextColor { get; }
        internal Color Tint { get; private set; }
        internal IReadOnlyDictionary<Detail, ConfigEntry<bool>> Details => details;

        internal Category(ConfigFile config, string section, string key, string caption, string defaultColor,
            params (Detail field, bool value)[] fields)
        {
            Caption = caption;
            // Keys join the category key and a suffix, such as "TeammatesEnabled".
            Enabled = config.Bind(section, key + "Enabled", true);
            Distance = config.Bind(section, key + "Distance", 35,
                new ConfigDescription("Maximum label distance in metres.", new AcceptableValueRange<int>(5, 150)));
            ThroughWalls = config.Bind(section, key + "ThroughWalls", true);
            TextColor = config.Bind(section, key + "Color", defaultColor, "Label color in #RRGGBB format.");
            foreach (var (field, value) in fields)
                details.Add(field, config.Bind(section, key + "Show" + field, value));
            // Tint follows every change to the entry, including ones made outside this page.
            TextColor.SettingChanged += (_, _) => RefreshTint();
            RefreshTint();

            // Falls back from the stored value to the category default, then to white.
            void RefreshTint() => Tint = TryReadColor(TextColor.Value, out Color color) || TryReadColor(defaultColor, out color) ? color : Color.white;
        }

        internal bool Shows(Detail field) => details.TryGetValue(field, out ConfigEntry<bool> value) && value.Value;
        internal static bool TryReadColor(string value, out Color color)
        {
            color = Color.white;
            // Only "#RRGGBB" passes; short, alpha or named forms are rejected even though
            // TryParseHtmlString accepts them.
            return value.Length == 7 && value[0] == '#' && ColorUtility.TryParseHtmlString(value, out color);
        }
    }

    internal sealed class Mode
    {
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<bool> HideTruckItems { get; }
        internal ConfigEntry<bool> HideCartItems { get; }
        internal Category[] Categories { get; }

        internal Mode(ConfigFile config, string section)
        {
            Enabled = config.Bind(section, "Enabled", false);
            // Shared defaults are off; only enemy health starts on.
            var position = (Detail.Distance, false);
            var health = (Detail.Health, false);
            var status = (Detail.Status, false);
            var value = (Detail.Value, false);
            var battery = (Detail.Battery, false);
            HideTruckItems = config.Bind(section, "HideTruckItems", false, "Hide item and vehicle labels inside the truck.");
            HideCartItems = config.Bind(section, "HideCartItems", false, "Hide item labels inside handcarts.");
            // Order must follow Kind: Teammate, Equipment, Valuable, Enemy, Vehicle, Extraction,
            // Truck.
            Categories = new[]
            {
                new Category(config, section, "Teammates", "labelsTeammates", "#8FE9AD", position, health, status),
                new Category(config, section, "Equipment", "sceneItemsEquipment", "#90C9FF", position, battery),
                new Category(config, section, "Valuables", "sceneItemsValuables", "#FFD16B", position, value),
                new Category(config, section, "Enemies", "spawnEnemies", "#FF4D4D", position, (Detail.Health, true)),
                new Category(config, section, "Vehicles", "sceneItemsVehicles", "#79E4E6", position, battery),
                new Category(config, section, "Extraction", "extractionPoints", "#D5AEFF", position, status),
                new Category(config, section, "Truck", "roomTruck", "#F5EDC3", position)
            };
        }

        /// <summary>
        /// A kind shows only when both the mode switch and its category switch are on.
        /// </summary>
        internal bool Includes(Kind kind) => Enabled.Value && Categories[(int)kind].Enabled.Value;
        /// <summary>
        /// A detail also needs the category to offer it and its own switch to be on.
        /// </summary>
        internal bool Includes(Kind kind, Detail field) => Includes(kind) && Categories[(int)kind].Shows(field);
    }
}
