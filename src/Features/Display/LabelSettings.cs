/*
 * Binds every label setting into a BepInEx config file. There are two Mode objects under
 * "Labels.Always" and "Labels.Scan", each with a master switch, two item filters and one Category
 * per target kind, plus scan and height entries shared by both. A Category caches its parsed text
 * colour in Tint and re-parses it whenever the colour entry changes. Mode.Includes answers whether
 * a kind, or one of its details, should be shown.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RoomTools.Features.Display;

/// <summary>
/// Label configuration: the always-on and scan modes, each with its own
/// categories and filters, plus the shared scan duration, discovery sharing,
/// height offset and scan shortcut.
/// </summary>
internal sealed class LabelSettings
{
	/// <summary>
	/// Mode.Categories is indexed by (int)Kind, so this enum and the array in Mode must list kinds
	/// in the same order.
	/// </summary>
	internal enum Kind { Teammate, Equipment, Valuable, Cosmetics, Enemy, Vehicle, Extraction, Truck }
	internal enum Detail { Distance, Health, Status, Value, Battery }

	internal LabelSettings(ConfigFile config)
	{
		Always = new Mode(config, "Labels.Always");
		Scan = new Mode(config, "Labels.Scan");
		// Shares the "Labels.Scan" section with the scan Mode, but its keys differ from the Mode's
		// keys, so no entry collides.
		ScanDuration = config.Bind("Labels.Scan", "Duration", 3,
			new ConfigDescription("How long scanned labels remain visible in seconds.", new AcceptableValueRange<int>(1, 15)));
		ScanShareDiscovery = config.Bind("Labels.Scan", "ShareDiscovery", true,
			"Mark a scanned valuable as discovered for the whole team so it appears on everyone's native map.");
		HeightOffset = config.Bind("Labels", "HeightOffset", 0, new ConfigDescription(
			"Vertical label offset in centimetres.", new AcceptableValueRange<int>(-100, 200)));
		ScanShortcut = config.Bind("Input", "ScanLabels", new KeyboardShortcut(KeyCode.F),
			"Keyboard shortcut to scan for nearby targets.");
	}

	internal Mode Always { get; }
	internal Mode Scan { get; }
	internal ConfigEntry<int> ScanDuration { get; }
	internal ConfigEntry<bool> ScanShareDiscovery { get; }
	internal ConfigEntry<int> HeightOffset { get; }
	internal ConfigEntry<KeyboardShortcut> ScanShortcut { get; }

	/// <summary>One mode's switch, options, and its categories' settings.</summary>
	internal sealed class Mode
	{
		internal Mode(ConfigFile config, string section)
		{
			Enabled = config.Bind(section, "Enabled", false);
			// Each tuple pairs a detail with its default and is reused by several categories
			// below.
			var distance = (Detail.Distance, false);
			var health = (Detail.Status, false);
			var battery = (Detail.Battery, false);
			HideTruckItems = config.Bind(section, "HideTruckItems", false,
				"Hide item and vehicle labels inside the truck.");
			HideCartItems = config.Bind(section, "HideCartItems", false,
				"Hide item labels inside handcarts.");
			// Entry keys join the category key and the setting: "Teammates" gives
			// TeammatesEnabled, TeammatesDistance, TeammatesColor and TeammatesShowHealth in this
			// mode's section.
			Categories =
			[
				new(config, section, "Teammates", "labelsTeammates", "#8FE9AD", distance, (Detail.Health, false), health),
				new(config, section, "Equipment", "sceneItemsEquipment", "#90C9FF", distance, battery),
				new(config, section, "Valuables", "sceneItemsValuables", "#FFD16B", distance, (Detail.Value, false)),
				new(config, section, "Cosmetics", "sceneItemsCosmetics", "#FF9FF3", distance),
				new(config, section, "Enemies", "spawnEnemies", "#FF4D4D", distance, (Detail.Health, true)),
				new(config, section, "Vehicles", "sceneItemsVehicles", "#79E4E6", distance, battery, (Detail.Value, true)),
				new(config, section, "Extraction", "extractionPoints", "#D5AEFF", distance, health),
				new(config, section, "Truck", "roomTruck", "#F5EDC3", distance)
			];
		}

		internal ConfigEntry<bool> Enabled { get; }
		internal ConfigEntry<bool> HideTruckItems { get; }
		internal ConfigEntry<bool> HideCartItems { get; }
		internal Category[] Categories { get; }

		/// <summary>
		/// A kind is included only when both the mode switch and that category's switch are on.
		/// </summary>
		internal bool Includes(Kind kind) => Enabled.Value && Categories[(int)kind].Enabled.Value;

		/// <summary>
		/// A detail also needs its own switch on; details a category never declared count as off.
		/// </summary>
		internal bool Includes(Kind kind, Detail field) => Includes(kind) && Categories[(int)kind].Shows(field);
	}

	/// <summary>
	/// Label visibility, range, text color, and the fields worth showing for
	/// one target category, each independently switchable.
	/// </summary>
	internal sealed class Category
	{
		private readonly Dictionary<Detail, ConfigEntry<bool>> details = [];

		internal Category(ConfigFile config, string section, string key, string caption, string defaultColor,
			params (Detail Field, bool Default)[] fields)
		{
			Caption = caption;
			Enabled = config.Bind(section, key + "Enabled", true);
			Distance = config.Bind(section, key + "Distance", 35, new ConfigDescription(
				"Maximum label distance in metres.", new AcceptableValueRange<int>(5, 150)));
			ThroughWalls = config.Bind(section, key + "ThroughWalls", true);
			TextColor = config.Bind(section, key + "Color", defaultColor, "Label color in #RRGGBB format.");
			foreach (var (field, byDefault) in fields)
				details.Add(field, config.Bind(section, key + "Show" + field, byDefault));
			// Subscribing before the first UpdateTint keeps Tint in step with every later change
			// of the entry.
			TextColor.SettingChanged += (_, _) => UpdateTint();
			UpdateTint();
		}

		internal string Caption { get; }
		internal ConfigEntry<bool> Enabled { get; }
		internal ConfigEntry<int> Distance { get; }
		internal ConfigEntry<bool> ThroughWalls { get; }
		internal ConfigEntry<string> TextColor { get; }
		internal Color Tint { get; private set; }

		/// <summary>
		/// The fields worth showing for this category and their switches.
		/// </summary>
		internal IReadOnlyDictionary<Detail, ConfigEntry<bool>> Details => details;

		internal bool Shows(Detail field) => details.TryGetValue(field, out var setting) && setting.Value;

		internal static bool TryReadColor(string value, out Color color)
		{
			color = Color.white;
			// Only the exact "#RRGGBB" form passes: "#FFD16B" parses, while "#FFF" or "#FFD16B80"
			// fail the length check before TryParseHtmlString and leave white.
			return value.Length == 7 && value[0] == '#' && ColorUtility.TryParseHtmlString(value, out color);
		}

		private void UpdateTint() =>
			Tint = TryReadColor(TextColor.Value, out var color) || TryReadColor((string)TextColor.DefaultValue!, out color) ? color : Color.white;
	}
}
