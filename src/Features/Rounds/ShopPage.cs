/*
 * Builds a scrollable settings page with three cards (draw rules, team balance, and stock plus
 * shop choice), and wires each control to a config entry or game call. Callbacks write values only
 * while configuration is allowed. Refresh re-reads synced room state and game state to set
 * readouts, tooltips and enabled states, and it runs every time the page attaches to a panel. The
 * shop list is rebuilt only when the active shop or its candidates change. A reload or switch goes
 * through a confirmation overlay that captures origin, target and multiplier when it opens, and
 * any change to the slider or the selected shop dismisses it.
 */
using RoomTools.Game;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using RoomTools.UI;
using UnityEngine;
using UnityEngine.UIElements;
using static RoomTools.UI.Controls.Buttons;
using static RoomTools.UI.Styling.UiStyle;

namespace RoomTools.Features.Rounds;

internal sealed class ShopPage : ScrollView
{
    /// <summary>
    /// Minimum width for the apply and reload buttons.
    /// </summary>
    private const int ActionWidth = 112;

    /// <summary>
    /// The order of this array defines the token dropdown: choice i maps to TokenTypes[i]. A stored
    /// token that is not in the array gives IndexOf -1, which Math.Max turns into choice 0.
    /// </summary>
    private static readonly ShopDrawRules.TokenType[] TokenTypes =
    {
        ShopDrawRules.TokenType.Latest,
        ShopDrawRules.TokenType.Common,
        ShopDrawRules.TokenType.Uncommon,
        ShopDrawRules.TokenType.Rare,
        ShopDrawRules.TokenType.UltraRare
    };

    private readonly UiText text;
    private readonly ManualLogSource logger;
    private readonly Label balance;
    private readonly TextField targetBalance;
    private readonly Button applyBalance;
    private readonly SliderInt stock;
    private readonly Label stockValue;
    private readonly ConfigEntry<int> stockPercentage;
    private readonly DropdownField shopPicker;
    private readonly Button reload;
    private readonly ShopDrawRules drawRules;
    private readonly RoomActivity activity;
    private readonly Action<string, bool> notify;
    private readonly DropdownField drawCurrency;
    private readonly DropdownField drawToken;
    private readonly SliderInt drawQuantity;
    private readonly Toggle unlimitedDraws;
    private readonly Label drawQuantityValue;
    /// <summary>
    /// The active shop level at the last rebuild, or null when the current level is not a shop;
    /// RefreshShops compares against it to decide whether to keep the user's pick.
    /// </summary>
    private Level currentShop;
    /// <summary>
    /// Backs shopPicker's choices by index. While it is empty the picker shows a single placeholder
    /// and SelectedShop returns null.
    /// </summary>
    private Level[] shops = Array.Empty<Level>();

    internal ShopPage(UiText text, ManualLogSource logger, ConfigEntry<int> stockPercentage,
        ShopDrawRules drawRules, RoomActivity activity, Action<string, bool> notify)
    {
        this.text = text;
        this.logger = logger;
        this.stockPercentage = stockPercentage;
        this.drawRules = drawRules;
        this.activity = activity;
        this.notify = notify;
        ListControls.StyleScrollView(this, true);

        var draws = new SectionCard(text["shopDrawRules"]);
        draws.style.flexShrink = 0f;
        Add(draws);
        var drawSwitch = MakeActionRow();
        drawSwitch.style.justifyContent = Justify.SpaceBetween;
        drawSwitch.style.marginBottom = 6f;
        draws.AddContent(drawSwitch);
        // The switch writes only when configuration is allowed but always refreshes, so a refused
        // change snaps back to the synced state.
        unlimitedDraws = ToggleFields.AddCompactSwitch(drawSwitch, text["shopDrawUnlimited"], drawRules.Unlimited.Value,
            value => { if (drawRules.CanConfigure) drawRules.Unlimited.Value = value; RefreshDrawRules(); });
        unlimitedDraws.style.marginRight = 0f;
        (drawQuantity, drawQuantityValue) = SliderFields.AddSliderRow(draws.Body, text["shopDrawQuantity"], drawRules.Quantity.Value,
            1, 100, amount => amount.ToString(), value =>
            {
                if (drawRules.CanConfigure) drawRules.Quantity.Value = value;
            });
        // The choice index is cast to Currency in both directions, so this list order must follow
        // the enum's numeric values.
        drawCurrency = DropdownFields.MakeDropdown(new List<string> { text["shopDrawTokens"], text["shopBalance"] },
            (int)drawRules.Payment.Value, 224);
        MakeControlRow(draws.Body, text["shopDrawCurrency"], false).Add(drawCurrency);
        drawCurrency.RegisterValueChangedCallback(_ =>
        {
            // Payment is left alone while draws are unlimited. An index of -1 occurs when
            // RefreshDrawRules has set the "—" placeholder.
            if (drawRules.CanConfigure && !drawRules.Unlimited.Value && drawCurrency.index >= 0)
                drawRules.Payment.Value = (ShopDrawRules.Currency)drawCurrency.index;
            RefreshDrawRules();
        });
        drawToken = DropdownFields.MakeDropdown(TokenTypes.Select(token => ShopDrawRules.TokenName(text, token)).ToList(),
            Math.Max(0, Array.IndexOf(TokenTypes, drawRules.Token.Value)), 224);
        MakeControlRow(draws.Body, text["shopDrawTokenType"], false).Add(drawToken);
        drawToken.RegisterValueChangedCallback(_ =>
        {
            // A token type only matters when paying with tokens, so it is stored only in that
            // case.
            if (drawRules.CanConfigure && !drawRules.Unlimited.Value &&
                drawRules.Payment.Value == ShopDrawRules.Currency.Tokens && drawToken.index >= 0)
                drawRules.Token.Value = TokenTypes[drawToken.index];
        });
        drawCurrency.tooltip = text["shopDrawHint"];

        var status = new SectionCard(text["shopBalance"]);
        status.style.flexShrink = 0f;
        Add(status);
        var balanceRow = MakeActionRow();
        balanceRow.style.justifyContent = Justify.SpaceBetween;
        balanceRow.style.marginBottom = 6f;
        balance = MakeLabel("—", 15, Ink);
        balanceRow.Add(balance);
        status.AddContent(balanceRow);
        var balancePanel = MakeBalancePanel(status, "shopSetBalance", 224);
        balancePanel.style.flexWrap = Wrap.NoWrap;
        targetBalance = TextFields.MakeTextField(104, TextAnchor.MiddleRight);
        targetBalance.style.minWidth = 0;
        targetBalance.style.flexShrink = 1f;
        targetBalance.tooltip = text["shopBalanceInputHint"];
        balancePanel.Add(targetBalance);
        // Stays disabled until RefreshBalanceEditor sees a valid amount that differs from the
        // current balance.
        applyBalance = MakeActionButton(balancePanel, "applyCapacityShort", () => ApplyBalance(), ButtonTone.Primary);
        targetBalance.RegisterValueChangedCallback(_ => RefreshBalanceEditor());

        var room = new SectionCard(text["shopInventoryAndMap"]);
        room.style.flexShrink = 0f;
        Add(room);
        (stock, stockValue) = SliderFields.AddSliderRow(room.Body, text["shopStock"], ShopStock.ToMultiplier(stockPercentage.Value), 1, 5,
            FormatMultiplier, value => { if (CanConfigure()) stockPercentage.Value = value * 100; }, true);
        // The open confirmation holds the old multiplier, so moving the slider dismisses it.
        stock.RegisterValueChangedCallback(_ => ResetConfirmation());

        var map = MakeBalancePanel(room, "shopMap", 320);
        shopPicker = DropdownFields.MakeDropdown(new List<string> { text["noMaps"] }, 0, 192);
        shopPicker.style.flexShrink = 1f;
        map.Add(shopPicker);
        reload = MakeActionButton(map, "shopReload", AskReload, ButtonTone.Caution);
        shopPicker.RegisterValueChangedCallback(_ => UpdateReloadButton());
        // Refreshes on every attach so the page never shows state from before it was hidden.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());

        // Creates a fixed-width, right-aligned panel inside a labelled row of the card and returns
        // it so callers can add controls.
        VisualElement MakeBalancePanel(SectionCard card, string key, int width)
        {
            var panel = MakeActionRow();
            panel.style.justifyContent = Justify.FlexEnd;
            panel.style.width = width;
            panel.style.maxWidth = Length.Percent(100f);
            panel.style.flexShrink = 0f;
            panel.style.marginLeft = StyleKeyword.Auto;
            MakeControlRow(card.Body, text[key], false).Add(panel);
            return panel;
        }

        Button MakeActionButton(VisualElement actions, string key, Action run, ButtonTone tone)
        {
            var button = Buttons.MakeButton(text[key], run, tone);
            button.style.minWidth = ActionWidth;
            button.style.flexShrink = 0f;
            button.style.marginLeft = 8f;
            button.style.marginRight = 0f;
            actions.Add(button);
            return button;
        }
    }

    internal void Refresh()
    {
        // The balance readout falls back to "—" while no currency value is available.
        balance.text = RoundControls.Currency is { } amount ? text.Format("shopBalanceAmount", SemiFunc.DollarGetString(amount)) : "—";
        RefreshBalanceEditor();
        bool configure = CanConfigure();
        stock.SetControlEnabled(configure);
        // Tooltip precedence: stock unavailable first, then missing permission, then the normal
        // hint.
        stock.tooltip = text[!ShopStock.Available ? "shopStockUnavailable" : !configure ? "midRunHostOnly" : "shopStockHint"];
        // Shows the synced percentage as a multiplier, or passes null when the room has no synced
        // value.
        SliderFields.SetSliderReadout(stock, stockValue,
            RoomStateSync.Read(stockPercentage) is { } percent ? ShopStock.ToMultiplier(percent) : null,
            FormatMultiplier);
        RefreshShops();
        // RefreshShops must run before this line, because SelectedShop depends on the rebuilt
        // shops array. The picker needs more than one shop to be worth enabling, and losing reload
        // rights closes any open confirmation.
        bool reloadable = (RoundControls.CanReloadShop || RoomAdmins.CanAdminRequest) && SelectedShop;
        shopPicker.SetControlEnabled(reloadable && shops.Length > 1);
        reload.SetControlEnabled(reloadable);
        if (!reloadable)
            ConfirmationOverlay.Dismiss(reload);
        RefreshDrawRules();
    }

    private void RefreshDrawRules()
    {
        bool configure = drawRules.CanConfigure;
        // The synced value wins. When nothing is synced, the switch is set on only if the local
        // flag is on; otherwise it is passed null rather than false.
        bool? unlimited = RoomStateSync.Read(drawRules.Unlimited);
        bool value = unlimited ?? drawRules.UnlimitedForLocal;
        unlimitedDraws.SetSwitchValue(unlimited ?? (value ? true : (bool?)null));
        unlimitedDraws.SetControlEnabled(configure);
        ShopDrawRules.Currency? currency = RoomStateSync.Read(drawRules.Payment);
        // The uint casts reject negative and too-large values in one comparison; for example, a
        // value of 5 with two choices shows "—".
        drawCurrency.SetValueWithoutNotify(currency is { } selected && (uint)selected < (uint)drawCurrency.choices.Count
            ? drawCurrency.choices[(int)selected]
            : "—");
        ShopDrawRules.TokenType? token = RoomStateSync.Read(drawRules.Token);
        drawToken.SetValueWithoutNotify(token is { } type ? ShopDrawRules.TokenName(text, type) : "—");
        // The effective unlimited flag disables both payment controls. Token enabling reads the
        // local Payment entry, not the synced one.
        drawCurrency.SetControlEnabled(configure && !value);
        drawToken.SetControlEnabled(configure && !value && drawRules.Payment.Value == ShopDrawRules.Currency.Tokens);
        drawQuantity.SetControlEnabled(configure);
        SliderFields.SetSliderReadout(drawQuantity, drawQuantityValue, RoomStateSync.Read(drawRules.Quantity), amount => amount.ToString());
    }

    /// <summary>
    /// Returns null whenever the index falls outside shops, including index 0 while shops is empty.
    /// </summary>
    private Level SelectedShop => shopPicker.index is >= 0 && shopPicker.index < shops.Length ? shops[shopPicker.index] : null;

    private void RefreshShops()
    {
        // The Unity object truth checks also treat destroyed objects as absent.
        RunManager manager = RunManager.instance;
        List<Level> activeShops = manager ? manager.levelShop : null;
        // The active shop is set only when the current level is one of the run's shop levels.
        Level activeShop = manager && manager.levelCurrent && activeShops?.Contains(manager.levelCurrent) == true
            ? manager.levelCurrent
            : null;
        // Candidates drop destroyed or unnamed levels and duplicates; the list is empty unless a
        // shop is active.
        Level[] candidates = activeShop && activeShops != null
            ? activeShops.Where(level => level && !string.IsNullOrEmpty(level.name)).Distinct().ToArray()
            : Array.Empty<Level>();
        // When nothing changed, the early return keeps the user's selection and any open
        // confirmation.
        if (activeShop == currentShop && candidates.SequenceEqual(shops))
            return;
        // For the same shop, the user's pick is kept; when the active shop changed, the new active
        // shop is selected by default.
        Level selected = activeShop == currentShop ? SelectedShop : activeShop;
        currentShop = activeShop;
        shops = candidates;
        var names = shops.Select(text.MapName).ToList();
        // Display names that repeat get a 1-based position suffix: A, B, A becomes "A (1)", B, "A
        // (3)".
        var duplicates = names.GroupBy(name => name).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        for (int index = 0; index < names.Count; index++)
            if (duplicates.Contains(names[index]))
                names[index] = $"{names[index]} ({index + 1})";

        shopPicker.choices = names.Count > 0 ? names : new List<string> { text["noMaps"] };
        // If the previous pick is gone, the active shop is selected, and failing that, index 0.
        int selectedIndex = Array.IndexOf(shops, selected);
        if (selectedIndex < 0) selectedIndex = Array.IndexOf(shops, activeShop);
        shopPicker.index = Math.Max(0, selectedIndex);
        UpdateReloadButton();
    }

    private void UpdateReloadButton()
    {
        ResetConfirmation();
        Level selected = SelectedShop;
        // The button reads as a switch only when the selected shop differs from the one currently
        // loaded.
        reload.text = text[selected && selected != currentShop ? "shopSwitch" : "shopReload"];
    }

    /// <summary>
    /// Requires shop stock support, plus either no room, hosting the room, or the ability to send
    /// admin requests.
    /// </summary>
    private static bool CanConfigure() => ShopStock.Available && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest);

    private static string FormatMultiplier(int multiplier) => $"×{multiplier}";

    private void RefreshBalanceEditor()
    {
        bool available = RoundControls.CanSetShopCurrency;
        targetBalance.SetControlEnabled(available);
        // Currency is nullable, so when the balance is unknown any valid amount enables apply.
        applyBalance.SetControlEnabled(available && TryReadBalance(out int requested) && requested != RoundControls.Currency);
    }

    /// <summary>
    /// Empty text, any sign or whitespace, and values above int.MaxValue all fail to parse.
    /// </summary>
    private bool TryReadBalance(out int amount) =>
        // NumberStyles.None: plain non-negative digits only.
        int.TryParse(targetBalance.value, NumberStyles.None, CultureInfo.InvariantCulture, out amount);

    private void ApplyBalance()
    {
        // Checks again because the input may have changed since the button state was last set.
        if (!TryReadBalance(out int amount) || amount == RoundControls.Currency)
            return;
        bool success = false;
        try
        {
            // An exception is logged and treated as a rejection. The input is cleared only on
            // success, and Refresh then updates the readout and buttons.
            success = RoundControls.TrySetShopCurrency(amount);
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not set team shop balance: {exception}");
        }
        if (success)
            targetBalance.SetValueWithoutNotify(string.Empty);
        notify(text[success ? "shopBalanceApplied" : "shopBalanceRejected"], success);
        Refresh();
    }

    private void AskReload()
    {
        // The permission check is repeated because state may change between refreshes.
        if (!RoundControls.CanReloadShop && !RoomAdmins.CanAdminRequest)
            return;
        // Origin and multiplier are captured now and passed to ReloadShop, which is why later
        // slider or selection changes dismiss the overlay.
        Level origin = RunManager.instance.levelCurrent;
        Level target = SelectedShop;
        // Checks both a true null and a destroyed Unity object.
        if (target == null || !target) return;
        int multiplier = stock.value;
        ConfirmationOverlay.Show(reload,
            text[target == origin ? "shopConfirmReload" : "shopConfirmSwitch"],
            () => ReloadShop(origin, target, multiplier),
            text.Format("shopReloadPrompt", shopPicker.value, multiplier),
            true);
    }

    private void ReloadShop(Level origin, Level target, int multiplier)
    {
        // When admin requests are possible, the transition is sent as a request instead of
        // reloading locally. The returned status is a text key, and only "adminRequestSent" counts
        // as success.
        var admins = RoomAdmins.Instance;
        if (admins != null && admins.CanRequest)
        {
            string status = admins.SendTransition(target == origin ? "shopReload" : "shopSwitch", target.name);
            notify(text[status], status == "adminRequestSent");
            return;
        }
        string kind = target == origin ? "shopReload" : "shopSwitch";
        bool requested = false;
        try
        {
            // Reloads only if the level is still the one seen when confirmation opened; otherwise
            // requested stays false and the rejection message is shown.
            if (RoundControls.CanReloadShop && RunManager.instance.levelCurrent == origin)
            {
                // Persist the chosen shop stock so the regenerating shop uses it.
                stockPercentage.Value = multiplier * 100;
                requested = RoundControls.TryReloadShop(origin, target);
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not load the selected shop: {exception}");
        }
        // Every attempt is recorded in the activity log, whether it succeeded or failed.
        activity.AddRoundAction(kind, requested, target, "roomShop");
        if (requested)
            logger.LogInfo($"Shop load requested for {target.name} with stock multiplier {FormatMultiplier(multiplier)}.");
        notify(text[requested ? "roundTransitionRequested" : "shopReloadRejected"], requested);
        Refresh();
    }

    private void ResetConfirmation() => ConfirmationOverlay.Dismiss(reload);

    /// <summary>
    /// Clearing currentShop forces the next RefreshShops to rebuild the list and select the active
    /// shop.
    /// </summary>
    internal void Reset()
    {
        currentShop = null;
        targetBalance.SetValueWithoutNotify(string.Empty);
    }
}
