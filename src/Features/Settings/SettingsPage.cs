/*
 * Builds a scrolling settings page of section cards whose dropdowns, switch and shortcut field
 * write straight into their config entries as soon as the user changes them. Disk failures while
 * saving theme, language or scale are caught and reported by text key through the notification
 * callback, so they do not escape the UI callback. Scale changes are pushed to the caller before
 * the config write, and the restore button only hands the caller's restore action to a
 * confirmation overlay.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Settings;

/// <summary>
/// The "Settings" tool page: theme, language, interface scale, toggle shortcut,
/// microphone music mode and restoring the configuration defaults.
/// </summary>
internal sealed class SettingsPage : VisualElement
{
    internal const int DefaultScale = 100;
    /// <summary>
    /// The default comes first here, but the picker sorts these values, so the on-screen order is
    /// 70, 80, 90, 100, 110, 120, 125.
    /// </summary>
    internal static readonly int[] ScalePresets = [DefaultScale, 70, 80, 90, 110, 120, 125];

    internal SettingsPage(UiText text, ConfigEntry<KeyboardShortcut> shortcut, ShortcutCapture shortcutCapture,
        ConfigEntry<string> language, ConfigEntry<string> theme, ConfigEntry<int> interfaceScale,
        ConfigEntry<bool> microphoneMusicMode, System.Action<int> applyScale, System.Action<string> notifySaveFailure,
        System.Action restoreDefaults)
    {
        // Growing with a zero minimum height lets the page fill its host and leaves the overflow
        // to the inner scroll view.
        this.style.flexGrow = 1f;
        this.style.minHeight = 0;
        var scroll = ListControls.MakeScrollView(true);
        Add(scroll);

        SectionCard SectionCard(string caption)
        {
            var created = new SectionCard(text[caption]) { style = { flexShrink = 0 } };
            scroll.Add(created);
            return created;
        }

        VisualElement Row(SectionCard group, string caption)
        {
            // The last argument is true only for the first row of a card, since Body has no
            // children yet at that point.
            var row = UiStyle.MakeControlRow(group.Body, text[caption], group.Body.childCount == 0);
            // The row's first child is its caption label; letting it wrap and shrink from a 120
            // basis keeps long translations from pushing the control off the row.
            var label = (Label)row[0];
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexGrow = 1;
            label.style.flexBasis = 120;
            label.style.flexShrink = 1;
            return row;
        }

        var appearance = SectionCard("settingsAppearance");
        var shortcuts = SectionCard("settingsShortcuts");

        var themeRow = Row(appearance, "interfaceTheme");
        var themePicker = DropdownFields.MakeDropdown(UiTheme.Options.Select(option => text[option.Caption]).ToList(),
            UiTheme.IndexOf(theme.Value), 172);
        themeRow.Add(themePicker);
        themePicker.RegisterValueChangedCallback(_ =>
        {
            if (themePicker.index < 0) return;
            try
            {
                theme.Value = UiTheme.Options[themePicker.index].Key;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // On a failed save the picker is reset, without firing this callback again, to the
                // theme that the config still holds.
                themePicker.SetValueWithoutNotify(themePicker.choices[UiTheme.IndexOf(theme.Value)]);
                notifySaveFailure("themeSaveFailed");
            }
        });

        var languageRow = Row(appearance, "displayLanguage");
        string[] codes = UiLanguage.PreferenceIds;
        var languagePicker = DropdownFields.MakeDropdown(
            new[] { text["followGameLanguage"] }.Concat(UiLanguage.Options.Select(option => option.Caption)).ToList(),
            System.Math.Max(0, System.Array.IndexOf(codes, language.Value)), 172);
        languageRow.Add(languagePicker);
        languagePicker.RegisterValueChangedCallback(_ =>
        {
            if (languagePicker.index < 0) return;
            try
            {
                language.Value = codes[languagePicker.index];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                notifySaveFailure("languageSaveFailed");
            }
        });

        var scaleRow = Row(appearance, "interfaceScale");
        int[] scales = ScalePresets.OrderBy(percent => percent).ToArray();
        var scalePicker = DropdownFields.MakeDropdown(scales.Select(percent => $"{percent}%").ToList(),
            System.Array.IndexOf(scales, interfaceScale.Value), 172);
        scaleRow.Add(scalePicker);
        scalePicker.RegisterValueChangedCallback(_ =>
        {
            if (scalePicker.index < 0) return;
            int selected = scales[scalePicker.index];
            // The scale is applied before the write, so it takes effect for this session even when
            // saving then fails.
            applyScale(selected);
            try
            {
                interfaceScale.Value = selected;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                notifySaveFailure("scaleSaveFailed");
            }
        });

        var shortcutField = shortcutCapture.CreateFixedField(text["toggleShortcut"], shortcut, false);
        shortcutField.name = "edit-shortcut";
        Row(shortcuts, "toggleShortcut").Add(shortcutField);

        var voice = SectionCard("playerVoiceGroup");
        var modeToggle = ToggleFields.AddCompactSwitch(voice.Body, text["microphoneMusicMode"],
            microphoneMusicMode.Value, enabled => microphoneMusicMode.Value = enabled);
        modeToggle.tooltip = text["microphoneMusicModeScope"];
        var modeScope = UiStyle.MakeLabel(text["microphoneMusicModeScope"], 11, UiStyle.Muted);
        modeScope.style.whiteSpace = WhiteSpace.Normal;
        modeScope.style.marginTop = 6;
        voice.AddContent(modeScope);

        // Destructive action: a non-stretching caution button that asks for
        // confirmation, followed by a line describing what it resets.
        var configs = SectionCard("settingsConfiguration");
        var resetDefaults = Buttons.MakeButton(text["settingsRestoreDefaults"], null, Buttons.ButtonTone.Caution);
        resetDefaults.style.width = 152f;
        resetDefaults.style.flexGrow = 0;
        resetDefaults.style.alignSelf = Align.FlexStart;
        // A click only opens a confirmation overlay anchored to the button; restoreDefaults runs
        // from that overlay.
        resetDefaults.clicked += () => ConfirmationOverlay.Show(resetDefaults,
            text["settingsRestoreDefaultsConfirm"], restoreDefaults,
            text["settingsRestoreDefaultsHint"]);
        configs.AddContent(resetDefaults);
        var restoreScope = UiStyle.MakeLabel(text["settingsRestoreDefaultsScope"], 11, UiStyle.Muted);
        restoreScope.style.whiteSpace = WhiteSpace.Normal;
        restoreScope.style.marginTop = 6;
        configs.AddContent(restoreScope);
    }
}
