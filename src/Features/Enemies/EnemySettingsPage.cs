/*
 * Builds the enemy settings page: a spawn-multiplier slider and two orb-drop switches, each
 * writing its config entry only when the game side allows it. Refresh runs on every attach to a
 * panel and after each switch click. It re-reads the values through RoomStateSync and sets enabled
 * state and tooltips, so the controls show the room's values rather than only what was clicked.
 */
using RoomTools.Features.Items;
using RoomTools.Game;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Enemies;

internal sealed class EnemySettingsPage : VisualElement
{
	private readonly SliderInt multiplier;
	private readonly Label multiplierValue;
	private readonly Toggle merge;
	private readonly Toggle removeDropCap;
	private readonly RoomTools.Localization.UiText text;
	private readonly BepInEx.Configuration.ConfigEntry<int> spawnMultiplier;
	private readonly EnemyOrbRules orbs;

	internal EnemySettingsPage(RoomTools.Localization.UiText text, BepInEx.Configuration.ConfigEntry<int> spawnMultiplier, EnemyOrbRules orbs)
	{
		this.text = text;
		this.spawnMultiplier = spawnMultiplier;
		this.orbs = orbs;
		style.flexGrow = 1f;
		style.minHeight = 0f;
		var appearance = new SectionCard(text["enemySpawnRules"]);
		Add(appearance);
		var (spawnSlider, spawnReadout) = appearance.Body.AddSliderRow(text["enemySpawnMultiplier"], spawnMultiplier.Value, 1, 5, FormatMultiplier, value =>
		{
			// The slider can also be enabled when only a request is possible, but the entry is
			// written only when configuration is allowed here.
			if (EnemyControls.SpawnMultiplier != null && EnemyControls.CanConfigure)
				spawnMultiplier.Value = value;
		}, true);
		multiplier = spawnSlider;
		multiplierValue = spawnReadout;
		multiplier.tooltip = text["enemySpawnNextLevel"];
		var hint = UiStyle.MakeLabel(text["enemySpawnNextLevel"], 11, UiStyle.Muted);
		hint.style.whiteSpace = WhiteSpace.Normal;
		appearance.AddContent(hint);
		var orbRules = new SectionCard(text["enemyOrbRules"]);
		Add(orbRules);
		merge = orbRules.Body.AddCompactSwitch(text["orbMerge"], orbs.Merge.Value,
			enabled => { if (orbs.BlockReason(orbs.Merge) == null) orbs.Merge.Value = enabled; Refresh(); });
		removeDropCap = orbRules.Body.AddCompactSwitch(text["orbDropCap"], orbs.RemoveDropCap.Value,
			enabled => { if (orbs.BlockReason(orbs.RemoveDropCap) == null) orbs.RemoveDropCap.Value = enabled; Refresh(); });
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
	}

	internal void Refresh()
	{
		multiplier.SetControlEnabled(EnemyControls.SpawnMultiplier != null && (EnemyControls.CanConfigure ||
			RoomTools.Game.RoomAdmins.Instance?.CanRequest == true));
		// The readout shows the value read through RoomStateSync, not necessarily the slider's
		// last position.
		multiplier.SetSliderReadout(multiplierValue, RoomStateSync.Read(spawnMultiplier), FormatMultiplier);
        RefreshOrbToggle(merge, orbs.Merge, "orbMerge");
        RefreshOrbToggle(removeDropCap, orbs.RemoveDropCap, "orbDropCap");
    }

    private void RefreshOrbToggle(Toggle toggle, BepInEx.Configuration.ConfigEntry<bool> setting, string captionKey)
    {
        var value = RoomStateSync.Read(setting);
        var reason = orbs.BlockReason(setting);
        toggle.SetSwitchValue(value);
        // A switch is usable only when nothing blocks it and its synced value is not null.
        toggle.SetControlEnabled(reason == null && value != null);
        // A "midRunHostOnly" reason with a null value shows "roomSettingsPending". Any other
        // reason shows that reason's key, and no reason shows the caption key.
        toggle.tooltip = text[reason == "midRunHostOnly" && value == null ? "roomSettingsPending" : reason ?? captionKey];
    }

	/// <summary>
	/// An amount of 3 becomes "×3".
	/// </summary>
	private static string FormatMultiplier(int amount) => $"×{amount}";
}
