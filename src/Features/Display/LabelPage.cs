/*
 * Builds one labels page for either the always-on or the scan mode, and each control writes
 * straight into its LabelSettings entry. A top card holds the mode switch, the scan-only shortcut,
 * duration and sharing options, the item filters and the height offset. A second card holds one
 * row per category, built from the mode's Categories in array order. Each row's own switch enables
 * or disables its detail and distance controls and closes its colour picker when turned off.
 * CloseColorPickers lets the owner close every picker at once.
 */
using System;
using BepInEx.Configuration;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Display;

/// <summary>
/// One mode page: the mode's switch, its shortcut and scan duration, item
/// filters, height offset, and each category's visibility, details,
/// distance and text color.
/// </summary>
internal sealed class LabelPage : VisualElement
{
	private const int CategoryWidth = 150;
	private const int DistanceWidth = 176;

	internal LabelPage(RoomTools.Localization.UiText text, LabelSettings settings, ShortcutCapture shortcuts, bool scanning)
	{
		// The scanning flag picks which Mode the page edits. HeightOffset is one shared entry, so
		// both pages edit the same value.
		var mode = scanning ? settings.Scan : settings.Always;
		style.flexGrow = 1f;
		style.minHeight = 0f;
		var page = ListControls.MakeScrollView();
		Add(page);
		var controls = new SectionCard(null);
		controls.style.flexShrink = 0f;
		page.Add(controls);
		var row = UiStyle.MakeActionRow();
		// One row for the mode switch and its inline options (shortcut, scan
		// duration).
		row.style.minHeight = 36f;
		controls.AddContent(row);
		AddSwitch(row, text[scanning ? "labelsEnableScan" : "labelsEnableAlways"], mode.Enabled);
		if (scanning)
		{
			var shortcutPair = AddLabeledControl(row, text["labelsScanShortcut"]);
			shortcutPair.style.marginRight = 16;
			shortcutPair.Add(shortcuts.CreateFixedField(text["labelsScanShortcut"], settings.ScanShortcut));
			// The 1 to 15 slider range matches the range the Duration entry accepts.
			AddLabeledControl(row, text["labelsDuration"]).AddSliderWithReadout(settings.ScanDuration.Value, 1, 15,
				value => text.Format("labelsSeconds", value), value => settings.ScanDuration.Value = value, DistanceWidth);
		}
		var filterGroup = UiStyle.MakeActionRow();
		filterGroup.style.borderTopWidth = 1f;
		filterGroup.style.borderTopColor = UiStyle.Divider;
		filterGroup.style.marginTop = 4;
		filterGroup.style.paddingTop = 5;
		controls.AddContent(filterGroup);
		AddSwitch(filterGroup, text["labelsHideTruckItems"], mode.HideTruckItems);
		AddSwitch(filterGroup, text["labelsHideCartItems"], mode.HideCartItems);
		if (scanning)
			AddSwitch(filterGroup, text["labelsShareDiscovery"], settings.ScanShareDiscovery);
		var heightRow = UiStyle.MakeActionRow();
		heightRow.style.marginTop = 4;
		controls.AddContent(heightRow);
		// The -100 to 200 slider range matches the range HeightOffset accepts.
		var (heightSlider, heightReadout) = AddLabeledControl(heightRow, text["labelsHeight"]).AddSliderWithReadout(
			settings.HeightOffset.Value, -100, 200, value => text.Format("labelsCentimeters", value),
			value => settings.HeightOffset.Value = value, DistanceWidth);
		// Reset writes the entry and then moves the slider and readout by hand, so all three show
		// 0.
		var heightReset = Buttons.MakeButton(text["labelsHeightReset"], () =>
		{
			settings.HeightOffset.Value = 0;
			heightSlider.SetSliderValue(0);
			heightReadout.text = text.Format("labelsCentimeters", 0);
		}, Buttons.ButtonTone.Standard);
		heightReset.style.marginLeft = 8;
		heightRow.Add(heightReset);
		var categories = new SectionCard(text["labelsTargets"]);
		categories.style.flexShrink = 0f;
		page.Add(categories);
		// The index is cast to Kind, which relies on Categories being ordered like the Kind enum:
		// index 4 becomes Kind.Enemy.
		for (var i = 0; i < mode.Categories.Length; i++)
			AddCategory(categories.Body, text, mode.Categories[i], (LabelSettings.Kind)i);
	}

	/// <summary>Close every open color picker on the page.</summary>
	internal void CloseColorPickers()
	{
		// Searches all descendants, so pickers inside every category row are closed.
		this.Query<ColorPicker>().ForEach(picker => picker.Close());
	}

	private void AddCategory(VisualElement parent, RoomTools.Localization.UiText text, LabelSettings.Category category, LabelSettings.Kind kind)
	{
		var row = UiStyle.MakeActionRow();
		row.style.alignItems = Align.FlexStart;
		row.style.flexShrink = 0f;
		row.style.borderTopWidth = 1f;
		row.style.borderTopColor = UiStyle.Divider;
		row.style.paddingTop = row.style.paddingBottom = 5f;
		parent.Add(row);
		var categoryNames = UiStyle.MakeActionRow();
		categoryNames.style.flexWrap = Wrap.NoWrap;
		categoryNames.style.width = CategoryWidth;
		categoryNames.style.maxWidth = Length.Percent(100);
		categoryNames.style.flexShrink = 0f;
		categoryNames.style.paddingRight = 16;
		row.Add(categoryNames);
		var label = UiStyle.MakeLabel(text[category.Caption], 12, UiStyle.Ink);
		label.style.flexGrow = 1f;
		label.tooltip = label.text;
		label.Truncate();
		categoryNames.Add(label);
		// The switch has an empty caption because the separate label beside it carries the name
		// and truncates.
		var toggle = ToggleFields.MakeSwitch(string.Empty, category.Enabled.Value, value => category.Enabled.Value = value);
		toggle.tooltip = label.text;
		categoryNames.Add(toggle);
		var displayFields = new VisualElement();
		displayFields.style.flexGrow = 1f;
		displayFields.style.flexBasis = 300f;
		displayFields.style.maxWidth = Length.Percent(100);
		displayFields.style.minWidth = 0f;
		row.Add(displayFields);
		var details = UiStyle.MakeActionRow();
		displayFields.Add(details);
		AddSwitch(details, text["labelsThroughWalls"], category.ThroughWalls);
		// Only the details this category declares get switches; Cosmetics, for example, shows just
		// Distance.
		foreach (var (field, setting) in category.Details)
		{
			var detailSwitch = AddSwitch(details, text[field switch
			{
				LabelSettings.Detail.Health => "labelsHealth",
				LabelSettings.Detail.Status => "labelsStatus",
				LabelSettings.Detail.Value => "labelsValue",
				LabelSettings.Detail.Battery => "itemBattery",
				_ => "labelsDistance"
			}], setting);
			if (kind == LabelSettings.Kind.Enemy && field == LabelSettings.Detail.Health)
				detailSwitch.tooltip = text["labelsEnemyHealthHint"];
		}
		var controls = UiStyle.MakeActionRow();
		controls.style.marginTop = 3;
		displayFields.Add(controls);
		var distanceControl = AddLabeledControl(controls, text["labelsMaxDistance"]);
		distanceControl.style.marginRight = 14;
		// The slider spans 5 to CategoryWidth, which is 150, the same upper bound as the Distance
		// entry's accepted range.
		var (distanceSlider, _) = distanceControl.AddSliderWithReadout(category.Distance.Value, 5, CategoryWidth,
			value => text.Format("sceneItemDistance", value), value => category.Distance.Value = value, DistanceWidth);
		distanceSlider.tooltip = text["labelsMaxDistance"];
		// The entry's default colour string gives the picker's fallback; if it does not parse,
		// TryReadColor leaves white.
		LabelSettings.Category.TryReadColor((string)category.TextColor.DefaultValue, out var fallback);
		var colorPicker = new ColorPicker(text, this, text["labelsTextColor"], category.Tint, fallback, color =>
		{
			// ToHtmlStringRGB yields six uppercase hex digits, and the entry is written only when
			// the colour differs ignoring case, so a stored "#ffd16b" is not rewritten as
			// "#FFD16B". Writing raises SettingChanged, which updates the category's Tint.
			var value = "#" + ColorUtility.ToHtmlStringRGB(color);
			if (!string.Equals(category.TextColor.Value, value, StringComparison.OrdinalIgnoreCase))
				category.TextColor.Value = value;
		});
		colorPicker.style.flexShrink = 0f;
		colorPicker.style.maxWidth = Length.Percent(100);
		controls.Add(colorPicker);
		// Turning the category off disables its detail row and its distance and colour row, and
		// closes an open picker so none stays usable on a disabled row.
		void UpdateAvailability(bool value)
		{
			details.SetControlEnabled(value);
			controls.SetControlEnabled(value);
			if (!value) colorPicker.Close();
		}
		// Applied once for the saved state, then again on every switch change.
		UpdateAvailability(toggle.value);
		toggle.RegisterValueChangedCallback(change => UpdateAvailability(change.newValue));
	}

	private static VisualElement AddLabeledControl(VisualElement parent, string caption)
	{
		var pair = UiStyle.MakeActionRow();
		pair.style.flexWrap = Wrap.NoWrap;
		pair.style.maxWidth = Length.Percent(100);
		pair.style.minHeight = 32f;
		var label = UiStyle.MakeLabel(caption, 12, UiStyle.Ink);
		label.style.marginRight = 8;
		label.tooltip = caption;
		label.Truncate();
		pair.Add(label);
		parent.Add(pair);
		return pair;
	}

	/// <summary>
	/// The switch starts from the entry's current value and writes the entry on each change.
	/// </summary>
	private static Toggle AddSwitch(VisualElement parent, string caption, ConfigEntry<bool> setting) =>
		parent.AddCompactSwitch(caption, setting.Value, value => setting.Value = value);
}
