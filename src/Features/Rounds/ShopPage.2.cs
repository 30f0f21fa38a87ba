/*
 * Builds a scrollable page with three cards: shop draw rules, the team shop balance, and shop
 * stock with a map picker for reloading or switching shops. Control callbacks write to config
 * entries only when configuration is allowed. `Refresh`, which runs on attach to a panel and after
 * every balance or reload action, re-reads synchronized room state to set readouts and enable or
 * disable controls. A reload goes from `AskReload` through a confirmation overlay into
 * `ReloadShop`, which either sends an admin request or reloads directly. `RefreshShops` keeps
 * `shops` and `currentShop` in step with the run, and the picker index points into `shops`.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rounds;

internal sealed class ShopPage : ScrollView
{
    /// <summary>
    /// The order here is the index mapping for the token dropdown: `drawToken.index` is read
    /// straight back into this array.
    /// </summary>
    private static readonly ShopDrawRules.TokenType[] TokenTypes =
    [
        ShopDrawRules.TokenType.Latest,
        ShopDrawRules.TokenType.Common,
        ShopDrawRules.TokenType.Uncommon,
        ShopDrawRules.TokenType.Rare,
        ShopDrawRules.TokenType.UltraRare
    ];

    /// <summary>
    /// The button minimum width; the balance row is twice this and its text field is this minus 8.
    /// </summary>
    private const int ActionWidth = 112;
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
    /// The run's current level when it is one of the configured shop levels, otherwise null;
    /// `RefreshShops` compares against it to decide whether to rebuild the picker.
    /// </summary>
    private Level currentShop;
    /// <summary>
    /// Index-aligned with the picker choices whenever it is non-empty; when it is empty the picker
    /// shows a single placeholder that maps to no level.
    /// </summary>
    private Level[] shops = [];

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

        // Makes a fixed-width, right-aligned, non-shrinking row inside a labelled control row of
        // the card, and returns the row so callers can fill it.
        static VisualElement MakeAction(VisualElement card, UiText text, string key, int width)
        {
            var actions = UiStyle.MakeActionRow();
            actions.style.justifyContent = Justify.FlexEnd;
            actions.style.width = width;
            actions.style.maxWidth = Length.Percent(100);
            actions.style.flexShrink = 0;
            actions.style.marginLeft = StyleKeyword.Auto;
            UiStyle.MakeControlRow(card, text[key], false).Add(actions);
            return actions;
        }
        static Button MakeButton(VisualElement actions, UiText text, string key, Action run, Buttons.ButtonTone tone)
        {
            var button = Buttons.MakeButton(text[key], run, tone);
            button.style.minWidth = ActionWidth;
            button.style.flexShrink = 0;
            button.style.marginLeft = 8;
            button.style.marginRight = 0;
            actions.Add(button);
            return button;
        }

        var drawCard = UiStyle.MakeCard();
        drawCard.style.flexShrink = 0;
        Add(drawCard);
        var drawControls = UiStyle.MakeActionRow();
        drawControls.style.justifyContent = Justify.SpaceBetween;
        drawControls.style.marginBottom = 6;
        var drawTitle = UiStyle.MakeHeading(text["shopDrawRules"], 15);
        drawTitle.style.marginBottom = 0;
        drawTitle.style.marginRight = 12;
        drawControls.Add(drawTitle);
        drawCard.Add(drawControls);
        // Writes only when configuration is allowed, but always refreshes so a refused change is
        // replaced by the synchronized value.
        unlimitedDraws = ToggleFields.AddCompactSwitch(drawControls, text["shopDrawUnlimited"], drawRules.Unlimited.Value,
            value =>
            {
                if (drawRules.CanConfigure) drawRules.Unlimited.Value = value;
                RefreshDrawRules();
            });
        unlimitedDraws.style.marginRight = 0;
        (drawQuantity, drawQuantityValue) = SliderFields.AddSliderRow(drawCard, text["shopDrawQuantity"], drawRules.Quantity.Value, 1, 100,
            amount => amount.ToString(), value =>
            {
                if (drawRules.CanConfigure) drawRules.Quantity.Value = value;
            }, false);
        // The dropdown index and the Currency value are cast into each other, so these choices
        // must follow the enum's numeric order.
        drawCurrency = DropdownFields.MakeDropdown([text["shopDrawTokens"], text["shopBalance"]], (int)drawRules.Payment.Value, 224);
        UiStyle.MakeControlRow(drawCard, text["shopDrawCurrency"], false).Add(drawCurrency);
        drawCurrency.RegisterValueChangedCallback(_ =>
        {
            // The payment currency is stored only while draws are limited, because it has no
            // meaning in unlimited mode.
            if (drawRules.CanConfigure && !drawRules.Unlimited.Value && drawCurrency.index >= 0) drawRules.Payment.Value = (ShopDrawRules.Currency)drawCurrency.index;
            RefreshDrawRules();
        });
        // If the stored token is not in TokenTypes, `IndexOf` gives -1 and `Math.Max` falls back
        // to the first entry.
        drawToken = DropdownFields.MakeDropdown(TokenTypes.Select(token => ShopDrawRules.TokenName(text, token)).ToList(),
            Math.Max(0, Array.IndexOf(TokenTypes, drawRules.Token.Value)), 224);
        UiStyle.MakeControlRow(drawCard, text["shopDrawTokenType"], false).Add(drawToken);
        drawToken.RegisterValueChangedCallback(_ =>
        {
            // The token type is stored only when the stored payment is tokens; in every other case
            // the selection is ignored.
            if (drawRules.CanConfigure && !drawRules.Unlimited.Value &&
                drawRules.Payment.Value == ShopDrawRules.Currency.Tokens && drawToken.index >= 0)
                drawRules.Token.Value = TokenTypes[drawToken.index];
        });
        drawCurrency.tooltip = text["shopDrawHint"];

        var statusCard = UiStyle.MakeCard();
        statusCard.style.flexShrink = 0;
        Add(statusCard);
        var balanceRow = UiStyle.MakeActionRow();
        balanceRow.style.justifyContent = Justify.SpaceBetween;
        balanceRow.style.marginBottom = 6;
        var balanceTitle = UiStyle.MakeHeading(text["shopBalance"], 15);
        balanceTitle.style.marginBottom = 0;
        balanceTitle.style.marginRight = 12;
        balanceRow.Add(balanceTitle);
        // The dash stays until `Refresh` finds a currency value.
        balance = UiStyle.MakeLabel("—", 15, UiStyle.Ink);
        balanceRow.Add(balance);
        statusCard.Add(balanceRow);

        var balanceActions = MakeAction(statusCard, text, "shopSetBalance", ActionWidth * 2);
        balanceActions.style.flexWrap = Wrap.NoWrap;
        targetBalance = TextFields.MakeTextField(ActionWidth - 8, TextAnchor.MiddleRight);
        targetBalance.style.minWidth = 0;
        targetBalance.style.flexShrink = 1;
        targetBalance.tooltip = text["shopBalanceInputHint"];
        balanceActions.Add(targetBalance);
        applyBalance = MakeButton(balanceActions, text, "applyCapacityShort", ApplyBalance, Buttons.ButtonTone.Primary);
        // Each edit re-checks whether the typed amount can be applied.
        targetBalance.RegisterValueChangedCallback(_ => RefreshBalanceEditor());

        var shopCard = UiStyle.MakeCard();
        shopCard.style.flexShrink = 0;
        shopCard.Add(UiStyle.MakeHeading(text["shopInventoryAndMap"], 15));
        // The slider works in whole multipliers from 1 to 5 and stores percent, so a slider value
        // of 3 is stored as 300.
        Add(shopCard);
        (stock, stockValue) = SliderFields.AddSliderRow(shopCard, text["shopStock"],
            ShopStock.ToMultiplier(stockPercentage.Value), 1, 5,
            FormatMultiplier, value => { if (CanConfigure()) stockPercentage.Value = value * 100; }, true);
        // The confirmation captures the multiplier when it opens, so moving the slider dismisses
        // it rather than letting a stale value be confirmed.
        stock.RegisterValueChangedCallback(_ => ResetConfirmation());
        var mapActions = MakeAction(shopCard, text, "shopMap", 320);
        // This placeholder stays until `RefreshShops` finds shop levels.
        shopPicker = DropdownFields.MakeDropdown([text["noMaps"]], 0, 192);
        shopPicker.style.flexShrink = 1;
        mapActions.Add(shopPicker);
        reload = MakeButton(mapActions, text, "shopReload", AskReload, Buttons.ButtonTone.Caution);
        shopPicker.RegisterValueChangedCallback(_ => UpdateReloadButton());
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
    }

    internal void Refresh()
    {
        balance.text = RoundControls.Currency is { } currency ? text.Format("shopBalanceAmount", SemiFunc.DollarGetString(currency)) : "—";
        RefreshBalanceEditor();
        bool editable = CanConfigure();
        stock.SetControlEnabled(editable);
        // Unavailability takes priority over missing host rights when choosing the tooltip.
        stock.tooltip = text[!ShopStock.Available ? "shopStockUnavailable" :
            !editable ? "midRunHostOnly" : "shopStockHint"];
        // The readout shows the synchronized room value; null is passed when no percentage can be
        // read.
        SliderFields.SetSliderReadout(stock, stockValue,
            RoomStateSync.Read(stockPercentage) is { } percentage ? ShopStock.ToMultiplier(percentage) : null,
            FormatMultiplier);
        RefreshShops();
        // Reloading needs either local reload rights or admin request rights, and a live selected
        // level; the picker only unlocks when there is more than one shop to choose from.
        var canReload = (RoundControls.CanReloadShop || RoomAdmins.CanAdminRequest) && SelectedShop;
        shopPicker.SetControlEnabled(canReload && shops.Length > 1);
        reload.SetControlEnabled(canReload);
        if (!canReload) ResetConfirmation();
        RefreshDrawRules();
    }

    private void RefreshDrawRules()
    {
        bool editable = drawRules.CanConfigure;
        // The synchronized setting wins; without it, the local fallback decides.
        bool local = RoomStateSync.Read(drawRules.Unlimited) ?? drawRules.UnlimitedForLocal;
        // With no synchronized value, the switch shows on when the local fallback is unlimited and
        // null otherwise.
        unlimitedDraws.SetSwitchValue(RoomStateSync.Read(drawRules.Unlimited) ?? (local ? true : default(bool?)));
        unlimitedDraws.SetControlEnabled(editable);
        // The bounds check makes a currency value outside the choices show a dash instead of
        // throwing.
        drawCurrency.SetValueWithoutNotify(RoomStateSync.Read(drawRules.Payment) is { } currency &&
            (int)currency < drawCurrency.choices.Count ? drawCurrency.choices[(int)currency] : "—");
        drawToken.SetValueWithoutNotify(RoomStateSync.Read(drawRules.Token) is { } token
            ? ShopDrawRules.TokenName(text, token) : "—");
        drawCurrency.SetControlEnabled(editable && !local);
        // This reads the local Payment entry, not the synchronized one, to decide whether tokens
        // can be picked.
        drawToken.SetControlEnabled(editable && !local && drawRules.Payment.Value == ShopDrawRules.Currency.Tokens);
        drawQuantity.SetControlEnabled(editable);
        SliderFields.SetSliderReadout(drawQuantity, drawQuantityValue,
            RoomStateSync.Read(drawRules.Quantity), amount => amount.ToString());
    }

    /// <summary>
    /// Null for the placeholder choice, because the index 0 the picker is set to has no entry in an
    /// empty `shops`.
    /// </summary>
    private Level SelectedShop =>
        shopPicker.index >= 0 && shopPicker.index < shops.Length ? shops[shopPicker.index] : null;

    private void RefreshShops()
    {
        var run = RunManager.instance;
        var configured = run ? run.levelShop : null;
        // This is only the current level if it is in the configured shop list, so outside a shop
        // it stays null.
        var current = run && run.levelCurrent && configured?.Contains(run.levelCurrent) == true ? run.levelCurrent : null;
        // Only built while in a shop: null or destroyed levels and nameless ones are dropped, and
        // repeats are removed.
        var available = current && configured != null
            ? configured.Where(level => level && !string.IsNullOrEmpty(level.name)).Distinct().ToArray()
            : [];
        // Returning early keeps the user's current picker choice when nothing has changed.
        if (current == currentShop && shops.SequenceEqual(available)) return;
        // While the run stays in the same shop the user's choice is kept; after a move the new
        // current shop is preselected.
        var selected = current == currentShop ? SelectedShop : current;
        currentShop = current;
        shops = available;
        var choices = shops.Select(text.MapName).ToList();
        // Repeated display names get a 1-based position suffix, e.g. two "Shop" entries at
        // positions 0 and 2 become "Shop (1)" and "Shop (3)".
        var duplicates = choices.GroupBy(name => name).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        for (int index = 0; index < choices.Count; index++)
            if (duplicates.Contains(choices[index])) choices[index] = $"{choices[index]} ({index + 1})";
        shopPicker.choices = choices.Count > 0 ? choices : [text["noMaps"]];
        // If the kept choice has gone, selection falls back to the current shop, then to the first
        // entry.
        int selectedIndex = Array.IndexOf(shops, selected);
        if (selectedIndex < 0) selectedIndex = Array.IndexOf(shops, current);
        shopPicker.index = Math.Max(0, selectedIndex);
        UpdateReloadButton();
    }

    private void UpdateReloadButton()
    {
        ResetConfirmation();
        // Reads "switch" only when a different level than the current shop is selected.
        reload.text = text[SelectedShop && SelectedShop != currentShop ? "shopSwitch" : "shopReload"];
    }

    /// <summary>
    /// Needs the stock feature, and then either no room at all, hosting the room, or admin request
    /// rights.
    /// </summary>
    private static bool CanConfigure() => ShopStock.Available &&
        (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest);

    private static string FormatMultiplier(int multiplier) => $"×{multiplier}";

    private void RefreshBalanceEditor()
    {
        bool editable = RoundControls.CanSetShopCurrency;
        targetBalance.SetControlEnabled(editable);
        // Apply unlocks only for a parsable amount that differs from the current balance.
        applyBalance.SetControlEnabled(editable && TryReadBalance(out int requested) &&
            requested != RoundControls.Currency);
    }

    /// <summary>
    /// `NumberStyles.None` accepts digits only, so "1,000", " 5" or "-5" fail, as do values above
    /// `int.MaxValue`.
    /// </summary>
    private bool TryReadBalance(out int amount) =>
        int.TryParse(targetBalance.value, NumberStyles.None, CultureInfo.InvariantCulture, out amount);

    private void ApplyBalance()
    {
        // Checked again because the button state may be out of date when it is clicked.
        if (!TryReadBalance(out int amount) || amount == RoundControls.Currency) return;
        bool accepted = false;
        // A throwing setter is logged and counted as a rejection.
        try { accepted = RoundControls.TrySetShopCurrency(amount); }
        catch (Exception exception) { logger.LogWarning($"Could not set team shop balance: {exception}"); }
        // The input is cleared only on success, so a rejected amount stays in the field for
        // correction.
        if (accepted) targetBalance.SetValueWithoutNotify(string.Empty);
        notify(text[accepted ? "shopBalanceApplied" : "shopBalanceRejected"], accepted);
        Refresh();
    }

    private void AskReload()
    {
        if (!RoundControls.CanReloadShop && !RoomAdmins.CanAdminRequest) return;
        // The origin is captured now so `ReloadShop` can tell if the run moved on before
        // confirmation.
        var origin = RunManager.instance.levelCurrent;
        var target = SelectedShop;
        // The second test catches a level object that Unity has destroyed but that is not yet
        // null.
        if (target == null || !target) return;
        var multiplier = stock.value;
        ConfirmationOverlay.Show(reload,
            text[target == origin ? "shopConfirmReload" : "shopConfirmSwitch"], () => ReloadShop(origin, target, multiplier),
            text.Format("shopReloadPrompt", shopPicker.value, multiplier), true);
    }

    private void ReloadShop(Level origin, Level target, int multiplier)
    {
        // With admin request rights, the transition is sent by level name and the returned key is
        // used as the message; only "adminRequestSent" counts as success, and the stock multiplier
        // is not applied here.
        if (RoomAdmins.Instance is { CanRequest: true } admins)
        {
            var request = admins.SendTransition(target == origin ? "shopReload" : "shopSwitch", target.name);
            notify(text[request], request == "adminRequestSent");
            return;
        }
        string action = target == origin ? "shopReload" : "shopSwitch";
        bool accepted = false;
        try
        {
            // If the run has left the origin level since the prompt, nothing is loaded and the
            // action is reported as rejected.
            if (RoundControls.CanReloadShop && RunManager.instance.levelCurrent == origin)
            {
                // Stock is written before the reload so the new shop uses it; it stays written
                // even if the reload is refused.
                stockPercentage.Value = multiplier * 100;
                accepted = RoundControls.TryReloadShop(origin, target);
            }
        }
        catch (Exception exception) { logger.LogWarning($"Could not load the selected shop: {exception}"); }
        // The activity log records the attempt whether or not it was accepted.
        activity.AddRoundAction(action, accepted, target, "roomShop", 0, null);
        if (accepted) logger.LogInfo($"Shop load requested for {target.name} with stock multiplier {FormatMultiplier(multiplier)}.");
        notify(text[accepted ? "roundTransitionRequested" : "shopReloadRejected"], accepted);
        Refresh();
    }

    private void ResetConfirmation() => ConfirmationOverlay.Dismiss(reload);

    /// <summary>
    /// Clearing `currentShop` makes the next `RefreshShops` treat a current shop as newly entered
    /// and preselect it.
    /// </summary>
    internal void Reset()
    {
        currentShop = null;
        targetBalance.SetValueWithoutNotify(string.Empty);
    }
}
