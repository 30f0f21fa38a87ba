/*
 * Builds the settings page as a scroll view of cards: appearance, shortcuts and voice, shown in
 * the order they are created. The theme, language and scale dropdowns each write their choice
 * straight to a config entry. An IO or access failure during that write is caught and passed to
 * notifySaveFailure as a text key. The scale change is applied through applyScale before it is
 * saved, so it takes effect on screen even if the save fails. The shortcut field and microphone
 * switch write their own settings.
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

// Appearance, interface language, interface scale, the toggle hotkey and voice options.
internal sealed class SettingsPage : VisualElement
{
    internal const int DefaultScale = 100;

    // Selectable interface scales, as whole percentages.
    internal static readonly int[] ScalePresets = [100, 70, 80, 90, 110, 120, 125];

    internal SettingsPage(
        UiText text,
        ConfigEntry<KeyboardShortcut> shortcut,
        ShortcutCapture shortcutCapture,
        ConfigEntry<string> language,
        ConfigEntry<string> theme,
        ConfigEntry<int> interfaceScale,
        ConfigEntry<bool> microphoneMusicMode,
        Action<int> applyScale,
        Action<string> notifySaveFailure)
    {
        style.flexGrow = 1;
        // Content-sized: a scale shrink must reach the scroll viewport, where ZoomRoot
        // enforces it.
        style.minHeight = 0;
        var scroll = ListControls.MakeScrollView(true);
        Add(scroll);

        // Each card starts with its heading and is appended to the scroll view, so the order of
        // MakeCard calls fixes the order of cards on the page.
        VisualElement MakeCard(string captionKey)
        {
            var card = UiStyle.MakeCard();
            card.style.flexShrink = 0;
            card.Add(UiStyle.MakeHeading(text[captionKey], 15));
            scroll.Add(card);
            return card;
        }

        var interfaceCard = MakeCard("settingsAppearance");
        var controlsCard = MakeCard("settingsShortcuts");

        VisualElement MakeRow(VisualElement group, string caption)
        {
            // A card's only child is its heading until its first row is added, so the last
            // argument is true just for the first row in each group.
            var control = UiStyle.MakeControlRow(group, text[caption], group.childCount == 1);
            var label = (Label)control[0];
            // Two fixed columns inside a responsive card: long translations wrap inside the
            // label instead of being clipped by its row.
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexGrow = 1;
            label.style.flexBasis = 120;
            label.style.flexShrink = 1;
            return control;
        }

        var themeRow = MakeRow(interfaceCard, "interfaceTheme");
        var themePicker = DropdownFields.MakeDropdown(
            UiTheme.Options.Select(option => text[option.Caption]).ToList(),
            UiTheme.IndexOf(theme.Value), 172);
        themeRow.Add(themePicker);
        themePicker.RegisterValueChangedCallback(_ =>
        {
            // An index below zero means nothing valid is selected, so nothing is written.
            if (themePicker.index < 0) return;
            try { theme.Value = UiTheme.Options[themePicker.index].Key; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Puts the picker back on the option for theme.Value as it reads after the failed
                // write, without raising this callback again.
                themePicker.SetValueWithoutNotify(themePicker.choices[UiTheme.IndexOf(theme.Value)]);
                notifySaveFailure("themeSaveFailed");
            }
        });

        var languageRow = MakeRow(interfaceCard, "displayLanguage");
        var codes = UiLanguage.PreferenceIds;
        // The first choice is the follow-game entry, so codes must line up with this list one for
        // one; an unknown stored code falls back to index 0.
        var languagePicker = DropdownFields.MakeDropdown(
            new[] { text["followGameLanguage"] }
                .Concat(UiLanguage.Options.Select(option => option.Caption)).ToList(),
            Math.Max(0, Array.IndexOf(codes, language.Value)), 172);
        languageRow.Add(languagePicker);
        languagePicker.RegisterValueChangedCallback(_ =>
        {
            if (languagePicker.index < 0) return;
            try { language.Value = codes[languagePicker.index]; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Unlike the theme picker, the language picker keeps the new choice on screen
                // after a failed save.
                notifySaveFailure("languageSaveFailed");
            }
        });

        var scaleRow = MakeRow(interfaceCard, "interfaceScale");
        // The presets are sorted here, so the picker lists 70, 80, 90, 100, 110, 120 and 125, and
        // 100 sits at index 3.
        var scales = ScalePresets.OrderBy(percent => percent).ToArray();
        // A stored scale that is not one of the presets gives IndexOf a result of -1.
        var scalePicker = DropdownFields.MakeDropdown(
            scales.Select(percent => $"{percent}%").ToList(),
            Array.IndexOf(scales, interfaceScale.Value), 172);
        scaleRow.Add(scalePicker);
        scalePicker.RegisterValueChangedCallback(_ =>
        {
            if (scalePicker.index < 0) return;
            var percent = scales[scalePicker.index];
            // The scale is applied before it is saved, so a failed write still leaves the new
            // scale on screen until the next load.
            applyScale(percent);
            try { interfaceScale.Value = percent; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                notifySaveFailure("scaleSaveFailed");
            }
        });

        var shortcutField = shortcutCapture.CreateFixedField(text["toggleShortcut"], shortcut, false);
        shortcutField.name = "edit-shortcut";
        MakeRow(controlsCard, "toggleShortcut").Add(shortcutField);

        var voiceCard = MakeCard("playerVoiceGroup");
        var microphoneMusicToggle = ToggleFields.AddCompactSwitch(
            voiceCard,
            text["microphoneMusicMode"],
            microphoneMusicMode.Value,
            enabled => microphoneMusicMode.Value = enabled);
        // The tooltip repeats the scope text that is also shown as the muted label under the
        // switch.
        microphoneMusicToggle.tooltip = text["microphoneMusicModeScope"];

        var microphoneMusicScope = UiStyle.MakeLabel(
            text["microphoneMusicModeScope"],
            11,
            UiStyle.Muted);
        microphoneMusicScope.style.whiteSpace = WhiteSpace.Normal;
        microphoneMusicScope.style.marginTop = 6;
        voiceCard.Add(microphoneMusicScope);
    }
}
