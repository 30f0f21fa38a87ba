/*
 * Shows switches for the local player's unlimited stamina, invincibility, no-stagger and flight.
 * Every handler ends by calling Refresh, which re-reads the real state, so a rejected change snaps
 * its switch back. Refresh also runs on attach and every 500 milliseconds, finding the local
 * player in a fresh roster read and enabling each switch only when its change can currently be
 * made.
 */
using System;
using System.Linq;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class LocalAbilitiesPage : VisualElement
{
  private readonly UiText text;
  private readonly PlayerAbilities abilities;
  private readonly Toggle stamina;
  private readonly Toggle invincible;
  private readonly Toggle noStagger;
  private readonly Toggle flight;
  private readonly Action<string, bool> notify;
  /// <summary>
  /// Local player found by the latest Refresh; null when the roster has none.
  /// </summary>
  private PlayerSummary? local;

  internal LocalAbilitiesPage(UiText text, PlayerAbilities abilities, ShortcutCapture shortcutCapture, Action<string, bool> notify)
  {
    this.text = text;
    this.abilities = abilities;
    this.notify = notify;
    style.flexGrow = 1;
    style.minHeight = 0;
    SectionCard card = new(null);
    Add(card);
    stamina = ToggleFields.AddCompactSwitch(card.Body, text["playerUnlimitedStamina"], false,
      value => SetAbility(true, value));
    invincible = ToggleFields.AddCompactSwitch(card.Body, text["playerInvincible"], false,
      value => SetAbility(false, value));
    noStagger = ToggleFields.AddCompactSwitch(card.Body, text["playerNoStagger"], false, value =>
    {
      if (abilities.CanConfigure) abilities.SetNoStagger(value);
      Refresh();
    });
    noStagger.tooltip = text["playerNoStaggerHint"];
    ShortcutToggleRow flightRow = new(text["playerFlightToggle"], false, enabled =>
    {
      // ToggleFlight flips the current state, so a request that already matches it returns without
      // calling it.
      if (enabled == abilities.IsFlying) return;
      bool changed = abilities.ToggleFlight();
      // The started or stopped message is chosen from the state after the toggle, not from the
      // requested value.
      notify(text[changed
        ? abilities.IsFlying ? "playerFlightStarted" : "playerFlightStopped"
        : "playerActionUnavailable"], changed);
      Refresh();
    }, text["settingsShortcuts"], shortcutCapture.CreateFixedField(text["playerFlightShortcut"], abilities.FlightShortcut));
    card.AddContent(flightRow);
    flight = flightRow.Toggle;
    flight.tooltip = text["playerFlightProtection"] + "\n" + text["playerFlightControls"];
    Refresh();
    RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    schedule.Execute(Refresh).Every(500);
  }

  private void Refresh()
  {
    var players = new System.Collections.Generic.List<PlayerSummary>();
    PlayerRoster.ReadInto(players);
    local = players.FirstOrDefault(PlayerAbilities.IsLocal);
    // When the local player is missing or unreadable, the stamina and invincibility switches
    // receive null.
    var readable = local is { } row ? abilities.Read(row) : null;
    ToggleFields.SetSwitchValue(stamina, readable?.Stamina);
    ToggleFields.SetSwitchValue(invincible, readable?.Invincible);
    ToggleFields.SetSwitchValue(noStagger, abilities.NoStaggerValue);
    ToggleFields.SetSwitchValue(flight, abilities.IsFlying);
    bool ready = abilities.CanConfigure && readable.HasValue;
    // Stamina and invincibility also need readable local values and are locked while their
    // Assigned flag is set.
    stamina.SetControlEnabled(ready && !abilities.StaminaAssigned);
    invincible.SetControlEnabled(ready && !abilities.InvincibleAssigned);
    noStagger.SetControlEnabled(abilities.CanConfigure);
    // Flight stays enabled while flying, so it can always be turned off, and otherwise only when
    // CanFly allows starting.
    flight.SetControlEnabled(abilities.IsFlying || abilities.CanFly);
  }

  /// <summary>
  /// staminaAbility selects which ability to set: true for stamina, false for invincibility.
  /// </summary>
  private void SetAbility(bool staminaAbility, bool value)
  {
    // The failure notice covers both a missing local player and a false return from Set.
    if (local is not { } row || !abilities.Set(row, staminaAbility, value))
      notify(text["playerActionUnavailable"], false);
    Refresh();
  }
}
