using BepInEx.Configuration;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Saves;

// Save protection and reset options in the settings panel.
// Values persist immediately when a switch changes.
internal sealed class SaveSettingsPage : ScrollView
{
    internal SaveSettingsPage(
        UiText text,
        ConfigEntry<bool> preventDeletion,
        ConfigEntry<bool> restartAfterWipe)
    {
        // The card is not allowed to shrink, so this view scrolls rather than compressing its
        // switches.
        ListControls.StyleScrollView(this, true);
        var card = UiStyle.MakeCard();
        card.style.flexShrink = 0;
        Add(card);
        AddRow(text["savePreventAutomaticDeletion"], preventDeletion,
            SaveProtectionPatch.Available);
        AddRow(text["saveRestartAfterWipe"], restartAfterWipe,
            WipeRestartPatch.Available);

        // A switch bound to a boolean setting, disabled when its patch is unavailable.
        void AddRow(string caption, ConfigEntry<bool> setting, bool available)
        {
            // Each change is written to the setting straight away; there is no separate save step.
            var toggle = ToggleFields.AddCompactSwitch(
                card, caption, setting.Value, value => setting.Value = value);
            // The switch still shows the stored value but cannot be changed while its patch is
            // unavailable.
            UiStyle.SetControlEnabled(toggle, available);
        }
    }
}
