using System;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Display;

/// <summary>
/// Settings page for one label mode. The scan page also shows the scan shortcut and duration, which
/// only scanning uses.
/// </summary>
internal sealed class LabelPage : VisualElement
{
    private const int CategoryWidth = 150;
    private const int DistanceWidth = 176;

    internal LabelPage(UiText text, LabelSettings settings, ShortcutCapture shortcuts, bool scanning)
    {
        // Each page edits only its own mode's entries; height offset and scan duration are shared
        // settings outside the mode.
        LabelSettings.Mode mode = scanning ? settings.Scan : settings.Always;
        style.flexGrow = 1;
        style.minHeight = 0;
        ScrollView scroll = ListControls.MakeScrollView(true);
        Add(scroll);

        VisualElement card = UiStyle.MakeCard();
        card.style.flexShrink = 0;
        scroll.Add(card);
        VisualElement topRow = UiStyle.MakeActionRow();
        topRow.style.minHeight = 36;
        card.Add(topRow);
        AddSwitch(topRow, text[scanning ? "labelsEnableScan" : "labelsEnableAlways"], mode.Enabled);
        if (scanning)
        {
            VisualElement shortcut = AddLabeledControl(topRow, text["labelsScanShortcut"]);
            shortcut.style.marginRight = 16;
            shortcut.Add(shortcuts.CreateFixedField(text["labelsScanShortcut"], settings.ScanShortcut, false));
            // The 1 to 15 range matches the AcceptableValueRange bound on ScanDuration.
            SliderFields.AddSliderWithReadout(AddLabeledControl(topRow, text["labelsDuration"]), settings.ScanDuration.Value, 1, 15, value => text.Format("labelsSeconds", value), value => settings.ScanDuration.Value = value, DistanceWidth);
        }

        VisualElement switches = UiStyle.MakeActionRow();
        switches.style.borderTopWidth = 1;
        switches.style.borderTopColor = UiStyle.Divider;
        switches.style.marginTop = 4;
        switches.style.paddingTop = 5;
        card.Add(switches);
        AddSwitch(switches, text["labelsHideTruckItems"], mode.HideTruckItems);
        AddSwitch(switches, text["labelsHideCartItems"], mode.HideCartItems);

        VisualElement heightRow = UiStyle.MakeActionRow();
        heightRow.style.marginTop = 4;
        card.Add(heightRow);
        (SliderInt heightSlider, Label heightReadout) = SliderFields.AddSliderWithReadout(AddLabeledControl(heightRow, text["labelsHeight"]), settings.HeightOffset.Value, -100, 200, value => text.Format("labelsCentimeters", value), value => settings.HeightOffset.Value = value, DistanceWidth);
        // The setting is written directly, so the slider is moved without notify to avoid a second
        // write. That also skips any change handling, so the readout text must be set by hand or
        // it keeps showing the old value.
        Button reset = Buttons.MakeButton(text["labelsHeightReset"], () => { settings.HeightOffset.Value = 0; heightSlider.SetValueWithoutNotify(0); heightReadout.text = text.Format("labelsCentimeters", 0); }, Buttons.ButtonTone.Standard);
        reset.style.marginLeft = 8;
        heightRow.Add(reset);

        VisualElement groups = UiStyle.MakeCard();
        groups.style.flexShrink = 0;
        scroll.Add(groups);
        groups.Add(UiStyle.MakeHeading(text["labelsTargets"], 15));
        // The index is cast to Kind, so Categories must stay in the same order as the Kind enum.
        for (int i = 0; i < mode.Categories.Length; i++)
            AddCategory(groups, text, mode.Categories[i], (LabelSettings.Kind)i);
    }

    /// <summary>
    /// Closes every picker anywhere in this page, including pickers of categories whose rows are
    /// still enabled.
    /// </summary>
    internal void CloseColorPickers()
    {
        this.Query<ColorPicker>().ForEach(picker => picker.Close());
    }

    private void AddCategory(VisualElement parent, UiText text, LabelSettings.Category category, LabelSettings.Kind kind)
    {
        VisualElement row = UiStyle.MakeActionRow();
        row.style.alignItems = Align.FlexStart;
        row.style.flexShrink = 0;
        row.style.borderTopWidth = 1;
        row.style.borderTopColor = UiStyle.Divider;
        row.style.paddingTop = row.style.paddingBottom = 5;
        parent.Add(row);
        VisualElement switches = UiStyle.MakeActionRow();
        switches.style.flexWrap = Wrap.NoWrap;
        switches.style.width = CategoryWidth;
        switches.style.maxWidth = Length.Percent(100);
        switches.style.flexShrink = 0;
        switches.style.paddingRight = 16;
        row.Add(switches);
        Label group = UiStyle.MakeLabel(text[category.Caption], 12, UiStyle.Ink);
        group.style.flexGrow = 1;
        // The label may be truncated, so the tooltip keeps the full caption.
        group.tooltip = group.text;
        UiStyle.Truncate(group);
        switches.Add(group);
        // The switch has no caption of its own; the group label beside it names it.
        Toggle main = ToggleFields.MakeSwitch(string.Empty, category.Enabled.Value, value => category.Enabled.Value = value);
        main.tooltip = group.text;
        switches.Add(main);

        VisualElement editor = new VisualElement();
        editor.style.flexGrow = 1;
        editor.style.flexBasis = 300;
        editor.style.maxWidth = Length.Percent(100);
        editor.style.minWidth = 0;
        row.Add(editor);

        VisualElement details = UiStyle.MakeActionRow();
        editor.Add(details);
        AddSwitch(details, text["labelsThroughWalls"], category.ThroughWalls);
        foreach (var (field, setting) in category.Details)
        {
            // Every detail without its own arm, in practice Distance, falls through to the
            // distance caption.
            string key = field switch
            {
                LabelSettings.Detail.Health => "labelsHealth",
                LabelSettings.Detail.Status => "labelsStatus",
                LabelSettings.Detail.Value => "labelsValue",
                LabelSettings.Detail.Battery => "itemBattery",
                _ => "labelsDistance"
            };
            Toggle detail = AddSwitch(details, text[key], setting);
            // Only the enemy health switch gets a hint; other categories' health switches keep no
            // tooltip.
            if (kind == LabelSettings.Kind.Enemy && field == LabelSettings.Detail.Health)
                detail.tooltip = text["labelsEnemyHealthHint"];
        }

        VisualElement controls = UiStyle.MakeActionRow();
        controls.style.marginTop = 3;
        editor.Add(controls);
        VisualElement slider = AddLabeledControl(controls, text["labelsMaxDistance"]);
        slider.style.marginRight = 14;
        // The 5 to 150 range matches the bound on each category's Distance entry.
        SliderFields.AddSliderWithReadout(slider, category.Distance.Value, 5, 150, value => text.Format("sceneItemDistance", value), value => category.Distance.Value = value, DistanceWidth).Item1.tooltip = text["labelsMaxDistance"];
        // The result is ignored: if the default cannot be parsed, defaultColor stays white.
        LabelSettings.Category.TryReadColor(category.TextColor.DefaultValue as string, out Color defaultColor);
        ColorPicker color = new ColorPicker(text, this, text["labelsTextColor"], category.Tint, defaultColor, value =>
        {
            // ToHtmlStringRGB drops alpha, so pure red becomes "#FF0000", the 7-character form
            // TryReadColor accepts.
            string cssColor = "#" + ColorUtility.ToHtmlStringRGB(value);
            // A value differing only in letter case, such as "#ff4d4d" against "#FF4D4D", is not
            // rewritten, which avoids raising SettingChanged for the same colour.
            if (!string.Equals(category.TextColor.Value, cssColor, StringComparison.OrdinalIgnoreCase))
                category.TextColor.Value = cssColor;
        });
        color.style.flexShrink = 0;
        color.style.maxWidth = Length.Percent(100);
        controls.Add(color);
        // Applies the saved state before listening, so a disabled category opens with its controls
        // greyed out.
        Update(main.value);
        main.RegisterValueChangedCallback(change => Update(change.newValue));

        // The main switch itself stays enabled so the category can be turned back on. An open
        // picker is closed so it does not stay over a disabled row.
        void Update(bool value)
        {
            UiStyle.SetControlEnabled(details, value);
            UiStyle.SetControlEnabled(controls, value);
            if (!value) color.Close();
        }
    }

    /// <summary>
    /// Returns the row so the caller appends its control after the caption.
    /// </summary>
    private static VisualElement AddLabeledControl(VisualElement parent, string caption)
    {
        VisualElement row = UiStyle.MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        row.style.maxWidth = Length.Percent(100);
        row.style.minHeight = 32;
        Label label = UiStyle.MakeLabel(caption, 12, UiStyle.Ink);
        label.style.marginRight = 8;
        label.tooltip = caption;
        UiStyle.Truncate(label);
        row.Add(label);
        parent.Add(row);
        return row;
    }

    private static Toggle AddSwitch(VisualElement parent, string caption, BepInEx.Configuration.ConfigEntry<bool> setting)
    {
        return ToggleFields.AddCompactSwitch(parent, caption, setting.Value, value => setting.Value = value);
    }
}
