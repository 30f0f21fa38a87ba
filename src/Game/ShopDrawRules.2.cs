/*
 * Replaces the cosmetic machine's idle interaction with configurable draws, paid with a chosen
 * token rarity or with team funds, or made free, and shares free draws with guests over Photon
 * events. Harmony prefixes take over the machine's idle state and swap its prompt text, and a
 * finalizer puts the original text back after each update. The host broadcasts a free-draw policy
 * that guests cache for a short time. A guest's press sends a request that the host checks against
 * the machine state and the player's distance before approving a quantity, which the guest then
 * unlocks locally. Install must run before the patches act, and RefreshRoom must be called
 * repeatedly to publish the policy and expire stale requests.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Features.Players;
using RoomTools.Localization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>
/// Configurable cosmetic draws at the shop's cosmetic machine.
/// At default settings the vanilla interaction is unchanged.
/// </summary>
[HarmonyPatch]
internal sealed class ShopDrawRules
{
    /// <summary>
    /// Upper bound for the configured quantity, and for any quantity accepted from a received
    /// policy or approval.
    /// </summary>
    internal const int MaximumQuantity = 100;
    const int TeamFundsPrice = 1;
    /// <summary>
    /// Every payload starts with this string and a kind byte, and Receive drops any event on this
    /// code whose first two entries don't match.
    /// </summary>
    const string Protocol = "alnoren.roomtools.shopDraw.2";
    const byte EventCode = 175;
    const byte Policy = 1, Request = 2, Approval = 3;
    /// <summary>
    /// Seconds of unscaled time. The host republishes a nonzero policy every PolicyInterval, guests
    /// trust it for three intervals, and a pending guest request lapses after RequestTimeout.
    /// </summary>
    const float PolicyInterval = 2, RequestTimeout = 4;
    internal enum Currency { Tokens, TeamFunds }
    /// <summary>
    /// Latest spends the last token in the list, and the other values pick the last token whose
    /// stored value equals the enum value.
    /// </summary>
    internal enum TokenType { Latest = -1, Common = 0, Uncommon = 1, Rare = 2, UltraRare = 3 }
    /// <summary>
    /// Set by Install and cleared by Uninstall. The static patches reach the settings through it,
    /// and CanConfigure and RefreshRoom do nothing for any other object.
    /// </summary>
    static ShopDrawRules instance;
    /// <summary>
    /// Reflection accessors for private game fields. Tokens holds one rarity value per owned token,
    /// and Unlocks receives the awarded cosmetic ids.
    /// </summary>
    static readonly AccessTools.FieldRef<MetaManager, List<int>> Tokens = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticTokens");
    static readonly AccessTools.FieldRef<MetaManager, List<int>> Unlocks = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticUnlocks");
    static readonly AccessTools.FieldRef<CosmeticShopMachine, InfoTextTrigger> Trigger =
        AccessTools.FieldRefAccess<CosmeticShopMachine, InfoTextTrigger>("infoTextTrigger");
    static readonly AccessTools.FieldRef<CosmeticShopMachine, CosmeticShopMachine.State> State =
        AccessTools.FieldRefAccess<CosmeticShopMachine, CosmeticShopMachine.State>("stateCurrent");
    static readonly AccessTools.FieldRef<InfoTextTrigger, bool> TriggerActive =
        AccessTools.FieldRefAccess<InfoTextTrigger, bool>("active");
    /// <summary>
    /// AwardDraw uses this private method's result as the pool for one rarity, and the bool chooses
    /// the work-in-progress pool.
    /// </summary>
    static readonly Func<MetaManager, SemiFunc.Rarity, bool, List<int>> GetLockedCosmetics =
        AccessTools.MethodDelegate<Func<MetaManager, SemiFunc.Rarity, bool, List<int>>>(
            AccessTools.DeclaredMethod(typeof(MetaManager), "GetPossibleCosmetics"));
    readonly Func<UiText> getText;
    readonly Action<string, bool> notify;
    readonly Func<bool> acceptsInput;
    readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
    /// <summary>
    /// Request ids start at a random value and rise by one per request. An approval must echo the
    /// id of the single pending request, which is held below next to the host's last policy.
    /// </summary>
    int nextRequest = Guid.NewGuid().GetHashCode();
    (Room room, int actor, int quantity, float expires)? remotePolicy;
    (Room room, int host, CosmeticShopMachine machine, int id, float expires)? request;
    /// <summary>
    /// Host-side record of the last successful policy broadcast, so RefreshRoom resends only on a
    /// change or after the interval.
    /// </summary>
    Room publishedRoom;
    int publishedQuantity;
    float nextPublish;
    internal ConfigEntry<Currency> Payment { get; }
    internal ConfigEntry<TokenType> Token { get; }
    internal ConfigEntry<int> Quantity { get; }
    internal ConfigEntry<bool> Unlimited { get; }
    /// <summary>
    /// At the defaults (tokens, latest token, one cosmetic, not unlimited), Active treats a
    /// configurer as having changed nothing.
    /// </summary>
    internal ShopDrawRules(ConfigFile config, Func<UiText> getText, Action<string, bool> notify,
        Func<bool> acceptsInput)
    {
        this.getText = getText;
        this.notify = notify;
        this.acceptsInput = acceptsInput;
        Payment = config.Bind("ShopDraw", "Currency", Currency.Tokens, "Currency for the host's cosmetic draws.");
        Token = config.Bind("ShopDraw", "TokenType", TokenType.Latest,
            "Rarity of the cosmetic token to spend per interaction.");
        Quantity = config.Bind("ShopDraw", "Quantity", 1, new ConfigDescription(
            "Number of cosmetics awarded per interaction.",
            new AcceptableValueRange<int>(1, MaximumQuantity)));
        Unlimited = config.Bind("ShopDraw", "Unlimited", false, "Allow free draws at the cosmetic machine.");
    }
    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(ShopDrawRules));
        // Events are handled only between Install and Uninstall.
        client.EventReceived += Receive;
        instance = this;
    }
    internal void Uninstall()
    {
        client.EventReceived -= Receive;
        instance = null;
    }
    /// <summary>
    /// True only for the installed instance, and only when the local player is the host or a guest
    /// whose admin requests are allowed.
    /// </summary>
    internal bool CanConfigure => instance == this && (!RoomStateSync.IsGuest || RoomAdmins.CanAdminRequest);
    int SharedFreeQuantity
    {
        get
        {
            // The host's policy counts only if it came from the current room's present master
            // client and has not expired; otherwise the value is zero.
            if (remotePolicy is var (room, actor, quantity, expires) && room == RoomControls.CurrentRoom
                && room.MasterClientId == actor && Time.unscaledTime < expires) return quantity;
            return 0;
        }
    }
    /// <summary>
    /// Configurers use their own Unlimited setting, and everyone else depends on a live host
    /// policy.
    /// </summary>
    internal bool UnlimitedForLocal => CanConfigure ? Unlimited.Value : SharedFreeQuantity > 0;
    static bool InShop => GameManager.instance && RunManager.instance && SemiFunc.RunIsShop()
        && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
        && MetaManager.instance;
    static bool Send(object[] payload, RaiseEventOptions options)
        => PhotonNetwork.RaiseEvent(EventCode, payload, options, SendOptions.SendReliable);
    void Receive(EventData data)
    {
        // Ends here on a wrong event code, data that is not an array, a wrong protocol string or a
        // kind that is not a byte.
        if (data.Code != EventCode || !(data.CustomData is object[] payload) || payload.Length < 2
            || !(payload[0] is string protocol) || protocol != Protocol || !(payload[1] is byte kind)) return;
        var currentRoom = RoomControls.CurrentRoom;
        // Ignores senders that are absent, inactive or the local player.
        if (currentRoom == null || currentRoom.GetPlayer(data.Sender, false) is not { IsInactive: false, IsLocal: false }) return;
        // A policy must come from the master client with a quantity from 0 to 100. Zero clears the
        // cache. Example: a policy received at t=10 stays valid until t=16.
        if (kind == Policy && payload.Length == 3 && data.Sender == currentRoom.MasterClientId
            && payload[2] is int quantity && quantity >= 0 && quantity <= MaximumQuantity)
        {
            remotePolicy = quantity > 0
                ? (currentRoom, data.Sender, quantity, Time.unscaledTime + PolicyInterval * 3) : null;
            return;
        }
        var machine = CosmeticShopMachine.instance;
        // Requests and approvals name the machine's PhotonView id, which must match the local
        // machine, so messages aimed at another machine are dropped.
        if (!InShop || !machine || !machine.TryGetComponent<PhotonView>(out var view) || payload.Length < 4
            || !(payload[2] is int viewId) || viewId <= 0 || view.ViewID != viewId
            || !(payload[3] is int id)) return;
        // Only the host room handles requests.
        if (kind == Request && payload.Length == 4 && currentRoom == RoomControls.HostRoom)
        {
            AcceptFreeDraw(machine, data.Sender, viewId, id);
            return;
        }
        // The approval must match the pending request's room, host, machine and id before it
        // expires. The request is cleared before awarding, so a repeated approval does nothing.
        if (kind == Approval && payload.Length == 5 && data.Sender == currentRoom.MasterClientId
            && payload[4] is int awarded && awarded is >= 1 and <= MaximumQuantity
            && request is var (requestedRoom, host, requestedMachine, requestId, expires)
            && requestedRoom == currentRoom && host == data.Sender && requestedMachine == machine
            && requestId == id && Time.unscaledTime < expires)
        {
            request = null;
            if (PlayerController.instance && PlayerRoster.GetLife(SemiFunc.PlayerGetLocal()) == PlayerLife.Alive)
                AwardDraw(awarded, true);
        }
    }
    /// <summary>
    /// The reply goes only to the requesting actor and carries the host's Quantity, so a guest
    /// never chooses its own amount.
    /// </summary>
    void AcceptFreeDraw(CosmeticShopMachine machine, int actor, int viewId, int id)
    {
        // The host revalidates ownership and distance; the client cannot grant itself rewards.
        if (!Unlimited.Value || State(machine) != CosmeticShopMachine.State.Idle) return;
        var prompt = Trigger(machine);
        if (!prompt || prompt.maxDistance <= 0) return;
        var volume = prompt.GetComponent<Collider>();
        // Reach is the prompt distance plus 1.5 units. Example: a maxDistance of 2 allows 3.5
        // units, compared as the squared value 12.25.
        float maximumDistance = prompt.maxDistance + 1.5f;
        // Only the first living player owned by the actor is tested, and the method returns after
        // it whether or not that player is in reach.
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player || !player.photonView || player.photonView.OwnerActorNr != actor
                || PlayerRoster.GetLife(player) != PlayerLife.Alive) continue;
            var playerPosition = player.transform.position;
            var machinePosition = volume && volume.enabled ? volume.ClosestPoint(playerPosition)
                : prompt.transform.position;
            if ((playerPosition - machinePosition).sqrMagnitude <= maximumDistance * maximumDistance)
                Send([Protocol, Approval, viewId, id, Quantity.Value],
                    new RaiseEventOptions { TargetActors = [actor] });
            return;
        }
    }
    /// <summary>
    /// Yields null, which leaves the vanilla machine in charge, unless the run is in the shop and
    /// either draws are free locally or a configurer changed a default.
    /// </summary>
    static ShopDrawRules Active =>
        instance is { } rules && InShop
        && (rules.UnlimitedForLocal
        || (rules.CanConfigure
        && (rules.Payment.Value != Currency.Tokens || rules.Quantity.Value != 1 || rules.Token.Value != TokenType.Latest))) ? rules : null;
    [HarmonyPrefix, HarmonyPatch(typeof(CosmeticShopMachine), "StateIdle")]
    static bool TryCustomInteraction(CosmeticShopMachine __instance, ref float ___stateTimer, bool ___stateImpulse)
    {
        // The vanilla machine is otherwise untouched while configuration is ignored.
        if (Active is not { } rules || ___stateImpulse) return true;

        // Any failed check returns false, so the vanilla idle logic is skipped for as long as the
        // rules are active.
        ___stateTimer -= Time.deltaTime;
        var prompt = Trigger(__instance);
        if (___stateTimer > 0 || !prompt || !TriggerActive(prompt) || !rules.acceptsInput()
            || !SemiFunc.InputDown(InputKey.Interact) || !PlayerController.instance
            || PlayerRoster.GetLife(SemiFunc.PlayerGetLocal()) != PlayerLife.Alive) return false;

        // One second of cooldown between draws.
        ___stateTimer = 1;
        // Guests only ask the host, while the host draws free or pays according to its own
        // settings.
        if (RoomStateSync.IsGuest) rules.RequestFreeDraw(__instance);
        else rules.AwardDraw(rules.Quantity.Value, rules.Unlimited.Value);
        return false;
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CosmeticShopMachine), "InfoTextTriggerLogic")]
    static bool KeepPromptVisible(CosmeticShopMachine __instance) =>
        Active == null || State(__instance) != CosmeticShopMachine.State.Idle;
    [HarmonyPrefix, HarmonyPatch(typeof(InfoTextTrigger), "Update")]
    static void ShowPrice(InfoTextTrigger __instance, ref string ___infoTextLocalized,
        ref bool ___localizedAssetFetched, ref bool ___inputDisplayReplaceTagsFetched, out (string text, bool fetched)? __state)
    {
        __state = null;
        // The prompt is replaced only while a non-default configuration decides what
        // the interaction gives. The original text is restored in a finalizer.
        if (!TriggerActive(__instance) || !CosmeticShopMachine.instance
            || Trigger(CosmeticShopMachine.instance) != __instance
            || State(CosmeticShopMachine.instance) != CosmeticShopMachine.State.Idle
            || Active is not { } rules) return;
        // The original text and fetched flag travel in __state to the finalizer.
        __state = (___infoTextLocalized, ___localizedAssetFetched);
        var text = rules.getText();
        // The price is free, one unit of team funds or one token, and a chosen token rarity is
        // named inside it.
        string price = rules.UnlimitedForLocal ? text["shopDrawFree"]
            : rules.Payment.Value == Currency.TeamFunds ? text.Format("shopBalanceAmount", TeamFundsPrice)
            : text.Format("shopDrawTokenCost", 1);
        if (!rules.UnlimitedForLocal && rules.Payment.Value == Currency.Tokens && rules.Token.Value != TokenType.Latest)
            price = text.Format("shopDrawTypedPrice", price, TokenName(text, rules.Token.Value));
        // Configurers see their own quantity, and others see the host's shared quantity.
        int interactionQuantity = rules.CanConfigure ? rules.Quantity.Value : rules.SharedFreeQuantity;
        ___infoTextLocalized = text.Format("shopDrawPrompt", price, interactionQuantity);
        ___localizedAssetFetched = true;
        ___inputDisplayReplaceTagsFetched = false;
    }
    /// <summary>
    /// Harmony runs finalizers even when Update throws, so the saved text is always put back
    /// whenever __state holds it.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(InfoTextTrigger), "Update")]
    static void RestorePrompt(ref string ___infoTextLocalized, ref bool ___localizedAssetFetched,
        ref bool ___inputDisplayReplaceTagsFetched, (string text, bool fetched)? __state)
    {
        if (!__state.HasValue) return;
        ___infoTextLocalized = __state.Value.text;
        ___localizedAssetFetched = __state.Value.fetched;
        ___inputDisplayReplaceTagsFetched = false;
    }
    void RequestFreeDraw(CosmeticShopMachine machine)
    {
        // At most one request can be pending. It is stored only if the send succeeded, so a failed
        // send leaves nothing to time out.
        if (request.HasValue || RoomControls.CurrentRoom is not { } room
            || !machine.TryGetComponent<PhotonView>(out var view) || view.ViewID <= 0) return;
        int id = ++nextRequest, host = room.MasterClientId;
        if (Send([Protocol, Request, view.ViewID, id], new RaiseEventOptions { TargetActors = [host] }))
            request = (room, host, machine, id, Time.unscaledTime + RequestTimeout);
    }
    /// <summary>
    /// Picks up to quantity distinct cosmetics, charges the payment, then unlocks and saves. Every
    /// early return happens before anything is changed.
    /// </summary>
    void AwardDraw(int quantity, bool free)
    {
        var text = getText();
        MetaManager meta = MetaManager.instance;
        var tokenBalances = Tokens(meta);
        bool usesTokens = !free && Payment.Value == Currency.Tokens;
        int tokenSource = -1;
        if (usesTokens)
            tokenSource = Token.Value == TokenType.Latest ? tokenBalances.Count - 1 : tokenBalances.LastIndexOf((int)Token.Value);
        // Fails when no token of the wanted rarity exists, or when the list is empty for Latest.
        if (usesTokens && tokenSource < 0) { notify(text["shopDrawInsufficient"], false); return; }

        bool workInProgress = GameManager.instance.IsWIPActive(DebugCommandHandler.WIPTypes.AllCosmetics);
        var rewards = new HashSet<int>();
        void AddRewards(SemiFunc.Rarity rarity)
        {
            var available = GetLockedCosmetics(meta, rarity, workInProgress);
            // An empty work-in-progress pool falls back to the regular pool for that rarity.
            if (available.Count == 0 && workInProgress) available = GetLockedCosmetics(meta, rarity, false);
            available.Shuffle();
            // The shared set keeps duplicates out of one draw.
            for (int i = 0; i < available.Count && rewards.Count < quantity; i++) rewards.Add(available[i]);
        }
        // A token draws only from its own rarity. Other draws walk the rarities upward, so with 5
        // wanted, 3 common and 10 uncommon left, they give 3 common and 2 uncommon.
        if (usesTokens) AddRewards((SemiFunc.Rarity)tokenBalances[tokenSource]);
        else
            for (int i = (int)SemiFunc.Rarity.Common; i <= (int)SemiFunc.Rarity.UltraRare && rewards.Count < quantity; i++)
                AddRewards((SemiFunc.Rarity)i);
        // Nothing is charged when every pool is empty. A partly filled draw still costs the full
        // price.
        if (rewards.Count == 0) { notify(text["shopDrawPoolEmpty"], false); return; }

        if (!free && !usesTokens)
        {
            // Unlock only after debiting; a failed debit leaves the balance unchanged.
            if (!RoundControls.CanSetShopCurrency) { notify(text["shopDrawBalanceUnavailable"], false); return; }
            int balance = SemiFunc.StatGetRunCurrency();
            if (balance < TeamFundsPrice || !RoundControls.TrySetShopCurrency(balance - TeamFundsPrice))
            {
                notify(text["shopDrawInsufficient"], false);
                return;
            }
        }
        // The token is removed only after the rewards are known.
        if (usesTokens) tokenBalances.RemoveAt(tokenSource);
        Unlocks(meta).AddRange(rewards);
        meta.Save();
        // Setup refreshes the token display after a token is spent.
        if (usesTokens && CosmeticTokenUI.instance) CosmeticTokenUI.instance.Setup();
        notify(text.Format("shopDrawAwarded", rewards.Count), true);
    }
    /// <summary>
    /// Any value without its own key, including Latest, uses the latest-token text.
    /// </summary>
    internal static string TokenName(UiText text, TokenType token) => text[token switch
    {
        TokenType.Common => "shopDrawTokenCommon",
        TokenType.Uncommon => "shopDrawTokenUncommon",
        TokenType.Rare => "shopDrawTokenRare",
        TokenType.UltraRare => "shopDrawTokenUltraRare",
        _ => "shopDrawTokenLatest",
    }];
    internal void RefreshRoom()
    {
        if (instance != this) return;
        float now = Time.unscaledTime;
        // A request is dropped quietly when the room, the host or the machine is gone, and it is
        // reported to the player only when it simply timed out.
        if (request is var (requestedRoom, host, machine, _, expires))
        {
            if (requestedRoom != RoomControls.CurrentRoom || host != requestedRoom.MasterClientId || !machine)
                request = null;
            else if (now >= expires)
            {
                request = null;
                notify(getText()["shopDrawNotApproved"], false);
            }
        }
        var room = RoomControls.HostRoom;
        if (room == null)
        {
            // Clearing this forces a fresh broadcast if this client becomes host again.
            publishedRoom = null;
            return;
        }
        int sharedFreeQuantity = Unlimited.Value ? Quantity.Value : 0;
        // A zero policy is sent once per change, while a nonzero policy repeats every interval so
        // that guest caches stay alive.
        if (room == publishedRoom && sharedFreeQuantity == publishedQuantity
            && (sharedFreeQuantity == 0 || now < nextPublish)) return;

        // Zero is authoritative too: it revokes an obsolete policy.
        if (Send([Protocol, Policy, sharedFreeQuantity], new RaiseEventOptions { Receivers = ReceiverGroup.Others }))
        {
            publishedRoom = room;
            publishedQuantity = sharedFreeQuantity;
            nextPublish = now + PolicyInterval;
        }
    }
}
