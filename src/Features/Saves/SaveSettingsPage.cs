/*
 * Builds a scrolling page with one untitled card that holds two compact switches bound to
 * save-protection config entries, each greyed out when its patch reports that it is unavailable.
 */
using BepInEx.Configuration;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Saves;

/// <summary>
/// The "Save Settings" page: toggles for preventing automatic save deletion and
/// restarting after a wipe, each disabled when its patch is unavailable.
/// </summary>
internal sealed class SaveSettingsPage : ScrollView
{
    internal SaveSettingsPage(UiText text, ConfigEntry<bool> preventDeletion, ConfigEntry<bool> restartAfterWipe)
    {
        ListControls.StyleScrollView(this, true);
        var card = new SectionCard(null, null) { style = { flexShrink = 0 } };
        Add(card);

        Compact(text["savePreventAutomaticDeletion"], preventDeletion, SaveProtectionPatch.Available);
        Compact(text["saveRestartAfterWipe"], restartAfterWipe, WipeRestartPatch.Available);

        void Compact(string caption, ConfigEntry<bool> setting, bool available)
        {
            // A disabled switch still shows the stored value, and any toggle writes the config
            // entry at once with no handling for a failed save.
            UiStyle.SetControlEnabled(
                ToggleFields.AddCompactSwitch(card.Body, caption, setting.Value, value => setting.Value = value),
                available);
        }
    }
}
