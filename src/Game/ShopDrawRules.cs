/*
 * Replaces the shop's cosmetic machine interaction with configurable draws. The host pays in
 * tokens or team funds, or draws for free. Guests can only ask the host for a free draw.
 * `RefreshRoom` runs on the host and keeps broadcasting the free-draw quantity. `Receive` stores
 * that policy on guests, throttles and range-checks guest requests on the host, and matches the
 * host's approvals to the guest's single pending request. Harmony prefixes on the machine's idle
 * state and on the info trigger swap in the new interaction and prompt. All of them stay inert
 * while `instance` is null or the configured rules are the defaults.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Localization;
using UnityEngine;

namespace RoomTools.Game;

[HarmonyPatch]
internal sealed class ShopDrawRules
{
    internal enum Currency
    {
        Tokens,
        TeamFunds,
    }

    internal enum TokenType
    {
        Latest = -1,
        Common,
        Uncommon,
        Rare,
        UltraRare,
    }

    /// <summary>
    /// Caps both the config range and every quantity accepted from the network, so a peer can never
    /// award more than this per draw.
    /// </summary>
    internal const int MaximumQuantity = 100;

    private const int TeamFundsPrice = 1;
    private const string Protocol = "alnoren.roomtools.shopDraw.2";
    private const byte EventCode = 175;
    /// <summary>
    /// Message layouts: Policy is [Protocol, 1, quantity], Request is [Protocol, 2, viewId, id],
    /// and Approval is [Protocol, 3, viewId, id, quantity].
    /// </summary>
    private const byte Policy = 1, Request = 2, Approval = 3;
    /// <summary>
    /// The host republishes a nonzero policy this often, and guests treat it as valid for three
    /// intervals (6 seconds).
    /// </summary>
    private const float PolicyInterval = 2f;
    private const float RequestTimeout = 4f;
    /// <summary>
    /// Minimum gap between two requests handled from the same sender, so a guest spamming the
    /// button costs the host at most two checks per second.
    /// </summary>
    private const float ApprovalInterval = .5f;
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Tokens =
        AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticTokens");
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Unlocks =
        AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticUnlocks");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, InfoTextTrigger> Trigger =
        AccessTools.FieldRefAccess<CosmeticShopMachine, InfoTextTrigger>("infoTextTrigger");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, CosmeticShopMachine.State> State =
        AccessTools.FieldRefAccess<CosmeticShopMachine, CosmeticShopMachine.State>("stateCurrent");
    private static readonly AccessTools.FieldRef<InfoTextTrigger, bool> TriggerActive =
        AccessTools.FieldRefAccess<InfoTextTrigger, bool>("active");
    /// <summary>
    /// Bound once to the game's method, which here returns a list of cosmetic ids for a rarity,
    /// with the bool choosing whether work-in-progress items are included.
    /// </summary>
    private static readonly Func<MetaManager, SemiFunc.Rarity, bool, List<int>> GetLockedCosmetics =
        AccessTools.MethodDelegate<Func<MetaManager, SemiFunc.Rarity, bool, List<int>>>(
            AccessTools.DeclaredMethod(typeof(MetaManager), "GetPossibleCosmetics"));

    /// <summary>
    /// Only the installed object counts as live; the static patches reach the rules through this
    /// field.
    /// </summary>
    private static ShopDrawRules instance;

    private readonly Func<UiText> getText;
    private readonly Action<string, bool> notify;
    private readonly Func<bool> acceptsInput;
    private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
    private readonly Dictionary<int, float> nextApproval = new();
    /// <summary>
    /// Last free-draw policy received from the host; it is meaningful only while the room object,
    /// the master client and the expiry all still match.
    /// </summary>
    private (Room Room, int Host, int Quantity, float Expires)? remotePolicy;
    /// <summary>
    /// The guest's single outstanding free-draw request, tagged with an id so that an approval can
    /// be matched to exactly this request.
    /// </summary>
    private (Room Room, int Sender, CosmeticShopMachine Machine, int Id, float Expires)? request;
    private Room observedRoom, publishedRoom;
    /// <summary>
    /// The request counter starts at a random value so ids differ between sessions; `++` on it
    /// wraps around on overflow instead of throwing.
    /// </summary>
    private int publishedQuantity, nextRequest = Guid.NewGuid().GetHashCode();
    private float nextPublish;

    internal ConfigEntry<Currency> Payment { get; }
    internal ConfigEntry<TokenType> Token { get; }
    internal ConfigEntry<int> Quantity { get; }
    internal ConfigEntry<bool> Unlimited { get; }

    internal ShopDrawRules(ConfigFile config, Func<UiText> getText, Action<string, bool> notify,
        Func<bool> acceptsInput)
    {
        this.getText = getText;
        this.notify = notify;
        this.acceptsInput = acceptsInput;
        Payment = config.Bind("ShopDraw", nameof(Currency), Currency.Tokens,
            "Currency for the host's cosmetic draws.");
        Token = config.Bind("ShopDraw", "TokenType", TokenType.Latest,
            "Rarity of the cosmetic token to spend per interaction.");
        Quantity = config.Bind("ShopDraw", nameof(Quantity), 1,
            new ConfigDescription("Number of cosmetics awarded per interaction.",
                new AcceptableValueRange<int>(1, MaximumQuantity)));
        Unlimited = config.Bind("ShopDraw", nameof(Unlimited), false,
            "Allow free draws at the cosmetic machine.");
    }

    /// <summary>
    /// `instance` is set last, so the patches stay inert until the network handler is attached.
    /// </summary>
    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(ShopDrawRules));
        client.EventReceived += Receive;
        instance = this;
    }

    /// <summary>
    /// The Harmony patches stay applied, but every one of them passes through to the original once
    /// `instance` is null, because `Active` then returns null.
    /// </summary>
    internal void Uninstall()
    {
        client.EventReceived -= Receive;
        nextApproval.Clear();
        observedRoom = null;
        instance = null;
    }

    internal bool CanConfigure => ReferenceEquals(instance, this) && (!RoomStateSync.IsGuest || RoomAdmins.CanAdminRequest);
    /// <summary>
    /// Nonzero only while the cached policy was sent by the current master of the current room and
    /// has not expired; any other case reads as 0 (no free draws).
    /// </summary>
    private int SharedFreeQuantity =>
        remotePolicy is var (room, host, quantity, expires)
        && ReferenceEquals(room, RoomControls.CurrentRoom)
        && room.MasterClientId == host
        && Time.unscaledTime < expires
            ? quantity
            : 0;
    /// <summary>
    /// The host and admins use their own setting, while plain guests follow whatever the host last
    /// published.
    /// </summary>
    internal bool UnlimitedForLocal => CanConfigure ? Unlimited.Value : SharedFreeQuantity > 0;

    private static bool InShop =>
        GameManager.instance && RunManager.instance && SemiFunc.RunIsShop()
        && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
        && MetaManager.instance;

    /// <summary>
    /// Non-null only in the shop's main state, and only when free draws apply or the configured
    /// rules differ from the defaults. With default paid settings the original machine runs
    /// unchanged.
    /// </summary>
    private static ShopDrawRules Active =>
        instance is { } drawRules && InShop
        && (drawRules.UnlimitedForLocal || (drawRules.CanConfigure
            && (drawRules.Payment.Value != Currency.Tokens || drawRules.Quantity.Value != 1
                || drawRules.Token.Value != TokenType.Latest)))
            ? drawRules
            : null;

    /// <summary>
    /// `Latest` and any unlisted value fall back to the generic token name.
    /// </summary>
    internal static string TokenName(UiText text, TokenType token) => text[token switch
    {
        TokenType.Common => "shopDrawTokenCommon",
        TokenType.Uncommon => "shopDrawTokenUncommon",
        TokenType.Rare => "shopDrawTokenRare",
        TokenType.UltraRare => "shopDrawTokenUltraRare",
        _ => "shopDrawTokenLatest",
    }];

    /// <summary>
    /// Called repeatedly. First it expires the guest's pending request, then, if hosting, it
    /// republishes the policy.
    /// </summary>
    internal void RefreshRoom()
    {
        if (!ReferenceEquals(instance, this)) return;
        float now = Time.unscaledTime;
        if (request is var (requestRoom, host, machine, id, expires))
        {
            // A request whose room, host or machine is gone is dropped without a message; only a
            // real timeout tells the player it was not approved.
            if (!ReferenceEquals(requestRoom, RoomControls.CurrentRoom) || host != requestRoom.MasterClientId || !machine)
                request = null;
            else if (now >= expires)
            {
                request = null;
                notify(getText()["shopDrawNotApproved"], false);
            }
        }

        Room room = RoomControls.HostRoom;
        if (room == null)
        {
            publishedRoom = null;
            return;
        }
        // A quantity of 0 is the signal that free draws are off.
        int quantity = Unlimited.Value ? Quantity.Value : 0;
        // A zero policy is sent once per room or change, because guests clear theirs on receipt. A
        // nonzero one is resent every 2 seconds to keep guests' 6-second expiry fresh.
        if (ReferenceEquals(room, publishedRoom) && quantity == publishedQuantity
            && (quantity == 0 || now < nextPublish))
            return;
        // The published state only advances when the send succeeds, so a failed send is retried on
        // the next call.
        if (Send(new object[] { Protocol, Policy, quantity }, new() { Receivers = ReceiverGroup.Others }))
        {
            publishedRoom = room;
            publishedQuantity = quantity;
            nextPublish = now + PolicyInterval;
        }
    }

    private static bool Send(object[] payload, RaiseEventOptions options) =>
        PhotonNetwork.RaiseEvent(EventCode, payload, options, SendOptions.SendReliable);

    private void Receive(EventData data)
    {
        // Drops anything that is not this protocol's message from an active remote player in the
        // current room.
        if (data.Code != EventCode || data.CustomData is not object[] { Length: >= 2 } message
            || message[0] is not string text || text != Protocol || message[1] is not byte code
            || RoomControls.CurrentRoom is not { } room || room.GetPlayer(data.Sender, false) is not { IsInactive: false, IsLocal: false })
            return;
        // Throttle entries are actor numbers, which are only meaningful within one room, so they
        // are reset whenever the room changes.
        if (!ReferenceEquals(observedRoom, room))
        {
            observedRoom = room;
            nextApproval.Clear();
        }
        if (code == Policy && message.Length == 3 && data.Sender == room.MasterClientId
            && message[2] is int quantity && quantity is >= 0 and <= MaximumQuantity)
        {
            // A zero quantity clears the policy. Otherwise it stays valid for three publish
            // intervals, so two missed broadcasts are tolerated.
            remotePolicy = quantity <= 0 ? null : (room, data.Sender, quantity, Time.unscaledTime + PolicyInterval * 3);
            return;
        }

        // Requests and approvals must name this shop's machine by its PhotonView id, so messages
        // about a stale or different machine are ignored.
        if (CosmeticShopMachine.instance is not { } machine
            || !InShop || !machine || !machine.TryGetComponent(out PhotonView view)
            || message.Length < 4 || message[2] is not int viewId || viewId <= 0
            || viewId != view.ViewID
            || message[3] is not int id)
            return;
        // Only handled when the local client hosts the room; the timestamp is stored before
        // checking, so rejected attempts still consume the throttle slot.
        if (code == Request && message.Length == 4 && ReferenceEquals(room, RoomControls.HostRoom))
        {
            float now = Time.unscaledTime;
            if (nextApproval.GetValueOrDefault(data.Sender) > now)
                return;
            nextApproval[data.Sender] = now + ApprovalInterval;
            AcceptFreeDraw(machine, data.Sender, viewId, id);
        }
        else if (code == Approval && message.Length == 5 && data.Sender == room.MasterClientId
            && message[4] is int awardQuantity && awardQuantity is >= 1 and <= MaximumQuantity
            && request is var (requestRoom, host, requestMachine, requestId, awardExpires)
            && ReferenceEquals(requestRoom, room) && host == data.Sender && requestMachine == machine
            && requestId == id && Time.unscaledTime < awardExpires)
        {
            request = null;
            // The award uses the host's quantity and is always free for the guest.
            if (PlayerController.instance && PlayerRoster.GetLife(SemiFunc.PlayerGetLocal()) == PlayerLife.Alive)
                AwardDraw(awardQuantity, true);
        }
    }

    /// <summary>
    /// The host approves only while free draws are enabled, the machine is idle and the sender's
    /// living avatar stands near the trigger. A rejected request gets no reply, so the guest times
    /// out.
    /// </summary>
    private void AcceptFreeDraw(CosmeticShopMachine machine, int actor, int viewId, int id)
    {
        if (Unlimited.Value && State(machine) == CosmeticShopMachine.State.Idle
            && Trigger(machine) is { maxDistance: > 0 } trigger && trigger)
        {
            Collider colliderComponent = trigger.GetComponent<Collider>();
            // The reach is padded by 1.5 to absorb network position lag. For example, maxDistance
            // 2 gives radius 3.5, and points within a squared distance of 12.25 pass.
            float radius = trigger.maxDistance + 1.5f;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
                if (player && player.photonView && player.photonView.OwnerActorNr == actor
                    && PlayerRoster.GetLife(player) == PlayerLife.Alive)
                {
                    Vector3 point = player.transform.position;
                    // Measures to the nearest point of an enabled collider, otherwise to the
                    // trigger's origin.
                    Vector3 target = colliderComponent && colliderComponent.enabled
                        ? colliderComponent.ClosestPoint(point)
                        : trigger.transform.position;
                    if ((point - target).sqrMagnitude <= radius * radius)
                        Send(new object[] { Protocol, Approval, viewId, id, Quantity.Value },
                            new() { TargetActors = new[] { actor } });
                    // Stops at the sender's first matching avatar whether or not it was in range.
                    break;
                }
        }
    }

    private void RequestFreeDraw(CosmeticShopMachine machine)
    {
        // Only one request can be pending, and it is recorded only after a successful send, so the
        // 4-second timeout covers just requests that were actually sent.
        if (!request.HasValue && RoomControls.CurrentRoom is { } room
            && machine.TryGetComponent(out PhotonView view) && view.ViewID > 0)
        {
            int id = ++nextRequest;
            int host = room.MasterClientId;
            if (Send(new object[] { Protocol, Request, view.ViewID, id }, new() { TargetActors = new[] { host } }))
                request = (room, host, machine, id, Time.unscaledTime + RequestTimeout);
        }
    }

    /// <summary>
    /// Chooses the rewards first and charges only after they exist, so an empty pool costs nothing.
    /// </summary>
    private void AwardDraw(int quantity, bool free)
    {
        UiText text = getText();
        MetaManager meta = MetaManager.instance;
        List<int> tokenCounts = Tokens(meta);
        // The token list holds one rarity value per token. `Latest` spends the last token; a
        // specific type spends the last token of that rarity, and an empty list or no match gives
        // -1.
        bool paid = !free && Payment.Value == Currency.Tokens;
        int tokenIndex = -1;
        if (paid)
            tokenIndex = Token.Value == TokenType.Latest
                ? tokenCounts.Count - 1
                : tokenCounts.LastIndexOf((int)Token.Value);
        if (paid && tokenIndex < 0)
        {
            notify(text["shopDrawInsufficient"], false);
            return;
        }

        bool workInProgress = GameManager.instance.IsWIPActive(DebugCommandHandler.WIPTypes.Cosmetics);
        HashSet<int> rewards = new();
        // A HashSet keeps the ids distinct, and filling stops at `quantity`. If the
        // work-in-progress pool is empty, it falls back to the regular pool.
        void AddRewards(SemiFunc.Rarity rarity)
        {
            List<int> candidates = GetLockedCosmetics(meta, rarity, workInProgress);
            if (candidates.Count == 0 && workInProgress)
                candidates = GetLockedCosmetics(meta, rarity, false);
            candidates.Shuffle();
            for (int index = 0; index < candidates.Count && rewards.Count < quantity; index++)
                rewards.Add(candidates[index]);
        }

        // Paid draws use only the spent token's rarity. Free and team-funds draws fill upward
        // through the rarities, e.g. quantity 3 with 2 locked Common items gives 2 Common and 1
        // Uncommon.
        if (paid)
            AddRewards((SemiFunc.Rarity)tokenCounts[tokenIndex]);
        else
            for (int rarity = (int)SemiFunc.Rarity.Common; rarity <= (int)SemiFunc.Rarity.UltraRare && rewards.Count < quantity; rarity++)
                AddRewards((SemiFunc.Rarity)rarity);

        if (rewards.Count == 0)
        {
            notify(text["shopDrawPoolEmpty"], false);
            return;
        }
        // The team-funds branch: it deducts the fixed price, failing if the balance is too low or
        // cannot be written.
        if (!free && !paid)
        {
            if (!RoundControls.CanSetShopCurrency)
            {
                notify(text["shopDrawBalanceUnavailable"], false);
                return;
            }
            int currentBalance = SemiFunc.StatGetRunCurrency();
            if (currentBalance < TeamFundsPrice || !RoundControls.TrySetShopCurrency(currentBalance - TeamFundsPrice))
            {
                notify(text["shopDrawInsufficient"], false);
                return;
            }
        }
        // Spends the token, records the unlocks, saves, and then refreshes the token display.
        if (paid)
            tokenCounts.RemoveAt(tokenIndex);
        Unlocks(meta).AddRange(rewards);
        meta.Save();
        if (paid && CosmeticTokenUI.instance)
            CosmeticTokenUI.instance.Setup();
        notify(text.Format("shopDrawAwarded", rewards.Count), true);
    }

    /// <summary>
    /// Takes over the machine's idle state while the rules are active. The first frame
    /// (`stateImpulse`) still runs the original so the state initialises.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CosmeticShopMachine), nameof(CosmeticShopMachine.StateIdle))]
    private static bool TryCustomInteraction(CosmeticShopMachine __instance,
        ref float ___stateTimer, bool ___stateImpulse)
    {
        if (Active is not { } drawRules || ___stateImpulse)
            return true;
        ___stateTimer -= Time.deltaTime;
        InfoTextTrigger trigger = Trigger(__instance);
        // Returning false here skips the original idle logic, so the vanilla purchase can never
        // run while the rules are active.
        if (___stateTimer > 0 || !trigger || !TriggerActive(trigger)
            || !drawRules.acceptsInput() || !SemiFunc.InputDown(InputKey.Grab)
            || !PlayerController.instance || PlayerRoster.GetLife(SemiFunc.PlayerGetLocal()) != PlayerLife.Alive)
            return false;
        // A one-second cooldown between presses.
        ___stateTimer = 1;
        // Guests can only ask for a free draw, while the host's draw is free exactly when its own
        // Unlimited setting is on.
        if (RoomStateSync.IsGuest)
            drawRules.RequestFreeDraw(__instance);
        else
            drawRules.AwardDraw(drawRules.Quantity.Value, drawRules.Unlimited.Value);
        return false;
    }

    /// <summary>
    /// Skipping the original logic while idle keeps the prompt showing our text instead of the
    /// machine's own handling of it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CosmeticShopMachine), "InfoTextTriggerLogic")]
    private static bool KeepPromptVisible(CosmeticShopMachine __instance) =>
        Active == null || State(__instance) != CosmeticShopMachine.State.Idle;

    /// <summary>
    /// Swaps the prompt text only for the duration of `Update`, saving the original text in
    /// `__state` for the finalizer.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InfoTextTrigger), nameof(InfoTextTrigger.Update))]
    private static void ShowPrice(InfoTextTrigger __instance,
        ref string ___infoTextLocalized, ref bool ___localizedAssetFetched,
        ref bool ___inputDisplayReplaceTagsFetched, out (string Text, bool Fetched)? __state)
    {
        __state = null;
        if (TriggerActive(__instance) && CosmeticShopMachine.instance is { } machine && machine
            && ReferenceEquals(Trigger(machine), __instance)
            && State(machine) == CosmeticShopMachine.State.Idle
            && Active is { } drawRules)
        {
            __state = (___infoTextLocalized, ___localizedAssetFetched);
            UiText text = drawRules.getText();
            // Price is one unit of the chosen currency; a specific token rarity is appended by
            // name.
            string price = drawRules.UnlimitedForLocal ? text["shopDrawFree"]
                : drawRules.Payment.Value == Currency.TeamFunds
                    ? text.Format("shopBalanceAmount", TeamFundsPrice)
                    : text.Format("shopDrawTokenCost", TeamFundsPrice);
            if (!drawRules.UnlimitedForLocal && drawRules.Payment.Value == Currency.Tokens
                && drawRules.Token.Value != TokenType.Latest)
                price = text.Format("shopDrawTypedPrice", price,
                    TokenName(text, drawRules.Token.Value));
            // Guests show the host's published quantity rather than their own config.
            int quantityForCurrentView = drawRules.CanConfigure
                ? drawRules.Quantity.Value
                : drawRules.SharedFreeQuantity;
            ___infoTextLocalized = text.Format("shopDrawPrompt", price, quantityForCurrentView);
            ___localizedAssetFetched = true;
            // Clearing this flag makes the trigger resolve input tags again for the swapped text.
            ___inputDisplayReplaceTagsFetched = false;
        }
    }

    /// <summary>
    /// A finalizer runs even if `Update` throws, so the trigger's stored text is always restored
    /// and its tags are re-resolved for the original text.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(InfoTextTrigger), nameof(InfoTextTrigger.Update))]
    private static void RestorePrompt(ref string ___infoTextLocalized,
        ref bool ___localizedAssetFetched, ref bool ___inputDisplayReplaceTagsFetched, (string Text, bool Fetched)? __state)
    {
        if (__state is var (text, fetched))
        {
            ___infoTextLocalized = text;
            ___localizedAssetFetched = fetched;
            ___inputDisplayReplaceTagsFetched = false;
        }
    }
}
