/*
 * Shrinks objects resting in hand carts, kills enemies that get into a cart, and resizes alive
 * players who crouch in a cart for a set time. All resizing is done by calling the ScalerCore
 * plugin through reflection. Refresh is the polling entry point and runs at most once every
 * quarter second. Each pass it builds the wanted percent for each object in `desired`, restores
 * objects that dropped out, and applies new sizes; `scaled` and `scaledAt` record what this class
 * resized. Install sets the static instance that the Harmony cart-contact postfix reads. Every
 * ScalerCore call goes through UseScalerCore, and only the authority (offline, or the master
 * client) changes sizes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using RoomTools.Features;
using RoomTools.Features.Enemies;
using RoomTools.Features.Players;
using RoomTools.UI;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>
/// A single live instance is reached from the static Harmony callbacks through `instance`, so the
/// per-instance collections below act as shared state between those callbacks and Refresh.
/// </summary>
internal sealed class CartCargoScaling
{
    /// <summary>
    /// Plugin GUID looked up in Chainloader.PluginInfos, both when binding in Available and when
    /// patching the player animation.
    /// </summary>
    internal const string ScalerCoreId = "Vippy.ScalerCore";

    /// <summary>
    /// Lower bound of every shrink percent range. Together with MaximumPercent it keeps shrink
    /// settings between 10 and 95, so a shrink never reaches full size.
    /// </summary>
    internal const int MinimumPercent = 10;

    internal const int MaximumPercent = 95;

    /// <summary>
    /// Lower bound of the teammate growth range (105 to 200), so a growth always enlarges the
    /// player.
    /// </summary>
    internal const int MinimumGrowthPercent = 105;

    internal const int MaximumGrowthPercent = 200;

    /// <summary>
    /// Upper bound of the crouch time setting, whose lower bound is 1 second.
    /// </summary>
    internal const int MaximumCrouchSeconds = 10;

    /// <summary>
    /// Written to both Speed and RestoreSpeed of the shared options. IsCartScale also recognises a
    /// cart-driven player scale by this exact value, so changing it here changes both.
    /// </summary>
    private const float CartScaleSpeed = 0.9f;

    /// <summary>
    /// Length of the eased player transition in SmoothPlayerScale.
    /// </summary>
    private const float PlayerScaleSeconds = 0.65f;

    /// <summary>
    /// Height above the top of the cart volume that CartRegionContains still counts as inside, so
    /// stacked cargo is included.
    /// </summary>
    private const float CartTopMargin = 1f;

    /// <summary>
    /// Private game field read to find the enemy behind a grabbed object. It is also one of the
    /// three fields CanCrush requires.
    /// </summary>
    private static readonly FieldInfo GrabEnemy = AccessTools.Field(typeof(PhysGrabObject), "enemyRigidbody");

    private static readonly FieldInfo EnemySpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");

    private static readonly FieldInfo EnemyBody = AccessTools.Field(typeof(EnemyParent), "Enemy");

    /// <summary>
    /// Collider used by FeetPosition. If it is missing or disabled, FeetPosition falls back to the
    /// transform position.
    /// </summary>
    private static readonly FieldInfo PlayerCollider = AccessTools.Field(typeof(PlayerAvatar), "playerCollider");

    /// <summary>
    /// Crouch flag read for players other than the local one, whose crouch comes from
    /// PlayerController.
    /// </summary>
    private static readonly FieldInfo PlayerCrouching = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");

    /// <summary>
    /// Set by Install and read by the static Harmony callbacks. Uninstall clears it only while it
    /// still points at the instance being uninstalled.
    /// </summary>
    private static CartCargoScaling? instance;

    /// <summary>
    /// These ScalerCore controller members are bound by InstallPlayerAnimation. Some may be set
    /// even when binding fails, but the patches that read them are applied only after all of them
    /// have been found.
    /// </summary>
    private static FieldInfo? playerScaleOptions;

    private static FieldInfo? playerScaleSpeed;

    private static FieldInfo? playerScaleLocked;

    private static FieldInfo? scaleTransitioning;

    private static FieldInfo? playerScaleCoroutine;

    private readonly ManualLogSource logger;

    /// <summary>
    /// Objects this class has resized, mapped to the percent it applied.
    /// </summary>
    private readonly Dictionary<GameObject, int> scaled = new();

    /// <summary>
    /// Unscaled time of the last apply per object. Refresh uses it to skip reapplying the same
    /// percent within half a second.
    /// </summary>
    private readonly Dictionary<GameObject, float> scaledAt = new();

    /// <summary>
    /// Rebuilt on every authoritative Refresh pass: each object that should be scaled right now,
    /// with its target percent.
    /// </summary>
    private readonly Dictionary<GameObject, int> desired = new();

    /// <summary>
    /// Scratch list for keys to remove, because a dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<GameObject> leaving = new();

    private readonly List<EnemyHealth> enemies = new();

    /// <summary>
    /// Enemies already passed to TryCrush this pass. This stops the same enemy from being crushed
    /// by both the contents scan and the centre test, or by two carts.
    /// </summary>
    private readonly HashSet<EnemyHealth> crushTargets = new();

    /// <summary>
    /// StartedAt uses Time.time. Completed blocks any further change until the entry is removed,
    /// which happens when the player stands up, leaves the cart, or dies.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, (PhysGrabCart? Cart, float StartedAt, bool Completed)> crouching = new();

    /// <summary>
    /// OriginalPercent holds the percent this class applied. OriginalHealth is updated on each
    /// pass, so only damage taken since the last pass triggers a restore.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, (int OriginalPercent, int? OriginalHealth)> resizedPlayers = new();

    /// <summary>
    /// Players whose next completed crouch enlarges them instead of shrinking them. A player is
    /// added after a restore that undid a shrink below 100 percent.
    /// </summary>
    private readonly HashSet<PlayerAvatar> growOnNextCrouch = new();

    private readonly List<PlayerAvatar> trackedPlayers = new();

    /// <summary>
    /// Set as soon as a ScalerCore plugin instance is seen, so binding is attempted once even if it
    /// fails. While the plugin is absent, each read of Available tries again.
    /// </summary>
    private bool bindingAttempted;

    /// <summary>
    /// Limits the UseScalerCore failure warning to one per instance.
    /// </summary>
    private bool reportedFailure;

    private float nextCheck;

    /// <summary>
    /// Delegates and members bound by Available. `options` is a single ScaleOptions object that
    /// ApplyScale edits in place before every call.
    /// </summary>
    private MethodInfo? apply;

    private MethodInfo? rescale;

    private Func<GameObject, bool>? isScaled;

    private Action<GameObject>? restore;

    private Func<bool>? nativeSync;

    private Action<bool>? setNativeSync;

    private Func<bool>? allowDeadHeads;

    private Action<bool>? setAllowDeadHeads;

    private FieldInfo? scaleFactor;

    private object? options;

    private FieldInfo? ignoreBonk;

    /// <summary>
    /// Binds every config entry. The local Size helper creates an Enabled and Percent pair under
    /// "CartShrink", with a default of 40 percent and a 10 to 95 range unless another value is
    /// passed.
    /// </summary>
    internal CartCargoScaling(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        Enabled = config.Bind("Vehicles", "ShrinkCartCargo", false, "Shrink cargo in hand carts using ScalerCore.");
        CrushEnemies = config.Bind("Vehicles", "CartCrushEnemies", false, "Kill enemies that enter a hand cart.");
        // TryGetCargoPercent indexes this array by the numeric valuable volumeType, so the entry
        // order must follow that enum's values.
        ValuableSizes =
        [
            Size("Tiny", "spawnTiny", true),
            Size("Small", "spawnSmall", true),
            Size("Medium", "spawnMedium", true),
            Size("Big", "spawnBig", true),
            Size("Wide", "spawnWide", true),
            Size("Tall", "spawnTall", true),
            Size("VeryTall", "spawnVeryTall", true)
        ];
        Orbs = Size("Orbs", "sceneItemsOrbs", true);
        MoneyBags = Size("MoneyBags", "itemCartMoneyBags", true);
        Equipment = Size("Equipment", "sceneItemsEquipment", true);
        CosmeticBoxes = Size("CosmeticBoxes", "sceneItemsCosmetics", false);
        // Death heads and teammates default to off at 50 percent, while the other cargo kinds
        // default to 40 percent.
        DeathHeads = Size("DeathHeads", "itemCartDeathHeads", false, 50);
        Teammates = Size("Teammates", "labelsTeammates", false, 50);
        TeammateGrowthPercent = config.Bind("CartShrink", "TeammatesGrowthPercent", 150, new ConfigDescription(
            "Percent of original player size when enlarged.", new AcceptableValueRange<int>(
                MinimumGrowthPercent, MaximumGrowthPercent)));
        TeammateCrouchSeconds = config.Bind("CartShrink", "TeammatesCrouchSeconds", 2,
            new ConfigDescription("Seconds a player must crouch in the cart to change size.",
                new AcceptableValueRange<int>(1, MaximumCrouchSeconds)));
        TeammateRestoreOnDamage = config.Bind("CartShrink", "TeammatesRestoreOnDamage", true);
        // The same tuples as the private properties, exposed as one array. Teammates is kept
        // separate because it is handled by UpdatePlayers.
        SpecialCargo = [Orbs, MoneyBags, Equipment, CosmeticBoxes, DeathHeads];

        (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) Size(
            string key, string caption, bool enabled, int percent = 40) =>
            (caption,
                Enabled: config.Bind("CartShrink", key + "Enabled", enabled, (ConfigDescription?)null),
                Percent: config.Bind("CartShrink", key + "Percent", percent,
                    new ConfigDescription("Percent of original size.",
                        new AcceptableValueRange<int>(MinimumPercent, MaximumPercent))));
    }

    internal ConfigEntry<bool> Enabled { get; }

    internal ConfigEntry<bool> CrushEnemies { get; }

    internal (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent)[] ValuableSizes { get; }

    internal (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent)[] SpecialCargo { get; }

    internal (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) Teammates { get; }

    internal ConfigEntry<int> TeammateGrowthPercent { get; }

    internal ConfigEntry<int> TeammateCrouchSeconds { get; }

    internal ConfigEntry<bool> TeammateRestoreOnDamage { get; }

    private (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) Orbs { get; }

    private (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) MoneyBags { get; }

    private (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) Equipment { get; }

    private (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) CosmeticBoxes { get; }

    private (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) DeathHeads { get; }

    /// <summary>
    /// Crushing needs all three reflected enemy fields plus the kill support reported by
    /// EnemyControls.
    /// </summary>
    internal static bool CanCrush => GrabEnemy is not null
                                && EnemySpawned is not null
                                && EnemyBody is not null
                                && EnemyControls.KillAvailable;

    /// <summary>
    /// Lazily binds ScalerCore the first time its plugin instance exists. `apply` is assigned last,
    /// so any missing member throws before it is set and leaves Available false, even if earlier
    /// delegates were bound.
    /// </summary>
    internal bool Available
    {
        get
        {
            if (!bindingAttempted
                && Chainloader.PluginInfos.TryGetValue(ScalerCoreId, out var info)
                && info.Instance)
            {
                bindingAttempted = true;
                try
                {
                    var assembly = info.Instance.GetType().Assembly;
                    var manager = assembly.GetType("ScalerCore.ScaleManager", true)!;
                    var optionsType = assembly.GetType("ScalerCore.ScaleOptions", true)!;
                    // The Default options object is kept in `options` and edited in place. The
                    // flags set below stay fixed, while Factor and IgnoreBonkExpand are rewritten
                    // on every ApplyScale.
                    var values = optionsType.GetProperty("Default")!.GetValue(null);
                    ignoreBonk = optionsType.GetField("IgnoreBonkExpand")
                        ?? throw new MissingFieldException(optionsType.FullName, "IgnoreBonkExpand");
                    optionsType.GetField("PreserveMass")!.SetValue(values, true);
                    optionsType.GetField("RejectExternalApply")!.SetValue(values, true);
                    optionsType.GetField("Speed")!.SetValue(values, CartScaleSpeed);
                    optionsType.GetField("RestoreSpeed")!.SetValue(values, CartScaleSpeed);
                    optionsType.GetField("SuppressImpactFlash")!.SetValue(values, true);
                    optionsType.GetField("SuppressCameraShake")!.SetValue(values, true);
                    scaleFactor = optionsType.GetField("Factor")
                        ?? throw new MissingFieldException(optionsType.FullName, "Factor");
                    var deadHeadProperty = manager.GetProperty("AllowDeadHeads")!;
                    allowDeadHeads = (Func<bool>)deadHeadProperty.GetMethod!
                        .CreateDelegate(typeof(Func<bool>));
                    setAllowDeadHeads = (Action<bool>)deadHeadProperty.SetMethod!
                        .CreateDelegate(typeof(Action<bool>));
                    var native = manager.GetProperty("NativeSync")!;
                    nativeSync = (Func<bool>)native.GetMethod!.CreateDelegate(typeof(Func<bool>));
                    setNativeSync = (Action<bool>)native.SetMethod!.CreateDelegate(typeof(Action<bool>));
                    restore = (Action<GameObject>)manager
                        .GetMethod("ForceRestore", [typeof(GameObject)])!
                        .CreateDelegate(typeof(Action<GameObject>));
                    isScaled = (Func<GameObject, bool>)manager
                        .GetMethod("IsScaled", [typeof(GameObject)])!
                        .CreateDelegate(typeof(Func<GameObject, bool>));
                    rescale = manager.GetMethod("ForceApply", [typeof(GameObject), optionsType])
                        ?? throw new MissingMethodException(manager.FullName, "ForceApply");
                    options = values;
                    apply = manager.GetMethod("ApplyIfNotScaled", [typeof(GameObject), optionsType])
                        ?? throw new MissingMethodException(manager.FullName, "ApplyIfNotScaled");
                    logger.LogInfo($"Cart cargo scaling connected to ScalerCore {info.Metadata.Version}.");
                }
                catch (Exception exception)
                {
                    logger.LogWarning(
                        $"Cart cargo scaling could not connect to ScalerCore: {exception.Message}");
                }
            }

            return apply is not null;
        }
    }

    /// <summary>
    /// Settings may be changed when not in a room, when hosting, or when an admin request is
    /// possible.
    /// </summary>
    internal static bool CanConfigure =>
        RoomControls.CurrentRoom is null
        || RoomControls.HostRoom is not null
        || RoomAdmins.CanAdminRequest;

    /// <summary>
    /// True offline, or for the master client of a joined room, as long as GameManager exists.
    /// </summary>
    private static bool IsAuthority =>
        GameManager.instance
        && (!GameManager.Multiplayer()
            || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient));

    /// <summary>
    /// Sets the static instance, then patches cart contact. If PhysGrabInCart.Add is not found, no
    /// patch is made and crushing relies only on Refresh polling.
    /// </summary>
    internal void Install(Harmony harmony)
    {
        instance = this;
        try
        {
            var method = AccessTools.Method(typeof(PhysGrabInCart), "Add", [typeof(PhysGrabObject)]);
            if (method is not null)
            {
                harmony.Patch(original: method,
                    postfix: new HarmonyMethod(typeof(CartCargoScaling), nameof(OnCartContact)));
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not observe native cart contact: {exception.GetBaseException().Message}");
        }

        InstallPlayerAnimation(harmony);
    }

    /// <summary>
    /// Patches ScalerCore's player ApplyScale with a postfix and its screen effects with a prefix.
    /// Every member is checked before either patch, so a missing member leaves both unpatched and
    /// only logs a warning.
    /// </summary>
    private void InstallPlayerAnimation(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue(ScalerCoreId, out var info) || !info.Instance)
        {
            return;
        }

        try
        {
            var assembly = info.Instance.GetType().Assembly;
            var controller = assembly.GetType("ScalerCore.ScaleController", true)!;
            var handler = assembly.GetType("ScalerCore.Handlers.PlayerHandler", true)!;
            var animation = AccessTools.DeclaredMethod(controller, "ApplyScale", [typeof(Vector3)]);
            var effects = AccessTools.DeclaredMethod(
                handler, "PlayerShrinkScreenEffects", [controller, typeof(bool)]);
            playerScaleOptions = AccessTools.DeclaredField(controller, "_options");
            playerScaleSpeed = playerScaleOptions?.FieldType.GetField("Speed");
            playerScaleLocked = playerScaleOptions?.FieldType.GetField("RejectExternalApply");
            scaleTransitioning = AccessTools.DeclaredField(controller, "_transitioning");
            playerScaleCoroutine = AccessTools.DeclaredField(controller, "_playerBounceAnim");
            if (animation is null || effects is null || playerScaleSpeed is null
                || playerScaleLocked is null || scaleTransitioning?.FieldType != typeof(bool)
                || playerScaleCoroutine?.FieldType != typeof(Coroutine))
            {
                throw new MissingMemberException("ScalerCore player animation members");
            }

            harmony.Patch(original: animation, postfix: new HarmonyMethod(
                typeof(CartCargoScaling), nameof(UseSmoothPlayerAnimation)));
            harmony.Patch(original: effects, prefix: new HarmonyMethod(
                typeof(CartCargoScaling), nameof(ShowPlayerScaleEffects)));
            logger.LogInfo("Cart player scale animation connected to ScalerCore.");
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                "Could not customize ScalerCore cart player animation: "
                + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// A player scale counts as cart-driven when its options have RejectExternalApply true and
    /// Speed exactly equal to CartScaleSpeed. The boxed float is compared with a constant pattern.
    /// </summary>
    private static bool IsCartScale(Component controller)
    {
        var options = playerScaleOptions!.GetValue(controller);
        return playerScaleLocked!.GetValue(options) is true
               && playerScaleSpeed!.GetValue(options) is CartScaleSpeed;
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original, so screen effects are suppressed only
    /// for cart-driven scales.
    /// </summary>
    private static bool ShowPlayerScaleEffects(Component __0) => !IsCartScale(__0);

    /// <summary>
    /// Harmony postfix. __0 is the target scale, and the triple-underscore parameters are the
    /// controller's private _t, _animScale and _playerBounceAnim. For a cart-driven scale it
    /// replaces the running bounce coroutine with the eased one and writes it back through the ref
    /// parameter.
    /// </summary>
    private static void UseSmoothPlayerAnimation(MonoBehaviour __instance, Vector3 __0, Transform ____t,
        Vector3 ____animScale, ref Coroutine? ____playerBounceAnim)
    {
        if (____playerBounceAnim is null || !IsCartScale(__instance))
        {
            return;
        }

        __instance.StopCoroutine(____playerBounceAnim);
        ____playerBounceAnim = __instance.StartCoroutine(
            SmoothPlayerScale(__instance, ____t, ____animScale, __0));
    }

    /// <summary>
    /// Eases from the start scale to the target over PlayerScaleSeconds with SmoothStep. For
    /// example, at elapsed 0.325 progress is SmoothStep(0, 1, 0.5) = 0.5. It then snaps to the
    /// target and clears the controller's _transitioning flag and coroutine field.
    /// </summary>
    private static IEnumerator SmoothPlayerScale(Component controller, Transform target, Vector3 from, Vector3 to)
    {
        var elapsed = 0f;
        while (target && elapsed < PlayerScaleSeconds)
        {
            var progress = Mathf.SmoothStep(0f, 1f, elapsed / PlayerScaleSeconds);
            target.localScale = Vector3.Lerp(from, to, progress);
            yield return null;
            elapsed += Time.deltaTime;
        }

        if (target)
        {
            target.localScale = to;
        }

        if (controller)
        {
            scaleTransitioning!.SetValue(controller, false);
            playerScaleCoroutine!.SetValue(controller, null);
        }
    }

    /// <summary>
    /// Harmony postfix on a cart registering an object (__0). It crushes on contact instead of
    /// waiting for the next Refresh, with the same CanCrushNow gate.
    /// </summary>
    private static void OnCartContact(PhysGrabInCart __instance, PhysGrabObject? __0)
    {
        var feature = instance;
        if (feature is null || !feature.CrushEnemies.Value || !__0 || !feature.CanCrushNow)
        {
            return;
        }

        // Uses the cart field when set, otherwise the nearest PhysGrabCart among the parents.
        var cart = __instance.cart ? __instance.cart : __instance.GetComponentInParent<PhysGrabCart>();
        if (cart)
        {
            feature.TryCrush(EnemyFromCartObject(__0!)!, cart!);
        }
    }

    /// <summary>
    /// Crushing also needs authority, an editable round and a level run, so it never runs in the
    /// shop or on clients.
    /// </summary>
    private bool CanCrushNow => CrushEnemies.Value
                                && CanCrush
                                && IsAuthority
                                && RoundControls.CanEdit
                                && SemiFunc.RunIsLevel();

    /// <summary>
    /// Returns immediately before the next check time, or when every feature is off and nothing is
    /// tracked. In that second case nextCheck is not advanced.
    /// </summary>
    internal void Refresh()
    {
        if (Time.unscaledTime < nextCheck
            || (!Enabled.Value && !CrushEnemies.Value && scaled.Count == 0 && resizedPlayers.Count == 0
                && crouching.Count == 0))
        {
            return;
        }

        nextCheck = Time.unscaledTime + 0.25f;
        // Clients only drop destroyed entries and clear crouch timers. They never call ScalerCore.
        if (!IsAuthority)
        {
            ForgetDestroyed();
            crouching.Clear();
            ForgetMissingPlayers();
            return;
        }

        // When scene items cannot be read, everything is put back to normal size.
        if (!SceneItems.CanRead)
        {
            RestoreAll();
            RestorePlayers();
            return;
        }

        var cargoEnabled = Enabled.Value && Available;
        var contactCrush = CanCrushNow;
        if (!cargoEnabled && !contactCrush)
        {
            RestoreAll();
            RestorePlayers();
            return;
        }

        desired.Clear();
        crushTargets.Clear();
        enemies.Clear();
        var now = Time.unscaledTime;
        // Only enemies whose Spawned flag is true and whose Enemy has an EnemyHealth component are
        // candidates for the centre test.
        if (contactCrush && EnemyDirector.instance)
        {
            foreach (var child in EnemyDirector.instance.enemiesSpawned)
            {
                if (!child || EnemySpawned.GetValue(child) is not true
                    || EnemyBody.GetValue(child) is not Enemy body || !body
                    || !body.TryGetComponent(out EnemyHealth health))
                {
                    continue;
                }

                enemies.Add(health);
            }
        }

        // Carts are found once per pass and shared by the player, cargo and crush steps.
        var cartObjects = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
        UpdatePlayers(cartObjects, cargoEnabled && Teammates.Enabled.Value);
        // Players are still updated in the shop, but cargo is restored and crushing is skipped.
        if (SemiFunc.RunIsShop())
        {
            RestoreAll();
            return;
        }

        foreach (var cart in cartObjects)
        {
            var volume = SceneItems.GetCartVolume(cart);
            if (volume is null)
            {
                continue;
            }

            if (cargoEnabled)
            {
                ReadCargo(cart, volume);
            }

            if (contactCrush)
            {
                // First the objects the cart reports it holds, then any spawned enemy whose centre
                // is inside the volume with 0.2 of vertical tolerance.
                foreach (var held in SceneItems.ObjectsIn(cart))
                {
                    var health = EnemyFromCartObject(held);
                    if (health && crushTargets.Add(health!))
                    {
                        TryCrush(health!, cart);
                    }
                }

                foreach (var health in enemies)
                {
                    if (!health || crushTargets.Contains(health))
                    {
                        continue;
                    }

                    var enemy = health.GetComponent<Enemy>();
                    var center = enemy && enemy.CenterTransform
                        ? enemy.CenterTransform.position
                        : health.transform.position;
                    if (Contains(volume, center, 0.2f) && crushTargets.Add(health))
                    {
                        TryCrush(health, cart);
                    }
                }
            }
        }

        // Keeps items already scaled that ReadCargo did not collect but that are still in some
        // cart, as long as their setting still gives the applied percent. A changed setting lets
        // them restore instead.
        leaving.Clear();
        if (cargoEnabled)
        {
            foreach (var (item, percent) in scaled)
            {
                if (!item || desired.ContainsKey(item) || !InsideAnyCart(cartObjects, item)
                    || !item.TryGetComponent<PhysGrabObject>(out var cargo)
                    || !TryGetCargoPercent(cargo, out var current) || current != percent)
                {
                    continue;
                }

                desired[item] = percent;
            }
        }

        // Every scaled object that is destroyed or not wanted this pass is restored, whatever the
        // round state.
        foreach (var item in scaled.Keys)
        {
            if (!item || !desired.ContainsKey(item))
            {
                leaving.Add(item);
            }
        }

        foreach (var item in leaving)
        {
            Restore(item);
        }

        leaving.Clear();

        // New or changed scales need an editable round, but the restores above do not.
        if (!RoundControls.CanEdit)
        {
            return;
        }

        foreach (var (item, percent) in desired)
        {
            // In multiplayer an object needs a PhotonView with a non-zero ViewID to be scaled.
            if (!item || GameManager.Multiplayer()
                && (!item.TryGetComponent<PhotonView>(out var view) || view.ViewID == 0))
            {
                continue;
            }

            // Skips objects already scaled by something else, or already at the target percent. An
            // object this class scaled at a different percent falls through and is rescaled.
            var active = isScaled!(item);
            if (active && (!scaled.TryGetValue(item, out var current) || current == percent))
            {
                continue;
            }

            // Covers an apply that ScalerCore does not report yet. For example, if it was applied
            // at 10.0 and is still unscaled at 10.25, it is skipped, and at 10.5 it is applied
            // again.
            if (scaled.TryGetValue(item, out var activePercent) && activePercent == percent
                && now - scaledAt.GetValueOrDefault(item) < 0.5f)
            {
                continue;
            }

            // Dead heads skip the move-block check. Other objects are left alone while
            // MoveBlockReason gives a reason.
            var deadHead = item.TryGetComponent<PlayerDeathHead>(out _);
            if (!deadHead && item.TryGetComponent<PhysGrabObject>(out var held)
                && SceneItems.MoveBlockReason(held, true, true, false) is not null)
            {
                continue;
            }

            if (!ApplyScale(item, percent, active, deadHead))
            {
                continue;
            }

            scaled[item] = percent;
            scaledAt[item] = now;
            if (item.TryGetComponent<PhysGrabObject>(out var handled) && SceneItems.IsHeld(handled))
            {
                logger.LogDebug($"Cart cargo began scaling to {percent}% while held: {handled.name}.");
            }
        }
    }

    /// <summary>
    /// Gathers cargo with two boxes: the volume's own oriented box, unfiltered, and a world-aligned
    /// box raised by 0.5 with 0.5 more half height, filtered by CartRegionContains. The first
    /// percent recorded for an object wins across both boxes and all carts.
    /// </summary>
    private void ReadCargo(PhysGrabCart cart, Transform volume)
    {
        void Add(Vector3 center, Vector3 halfSize, Quaternion rotation, bool filter)
        {
            foreach (var item in SceneItems.ObjectsInCartBox(cart, center, halfSize, rotation))
            {
                if (filter && !CartRegionContains(volume, item.transform.position))
                {
                    continue;
                }

                var root = item.gameObject;
                if (!desired.ContainsKey(root) && TryGetCargoPercent(item, out var cargoPercent))
                {
                    desired[root] = cargoPercent;
                }
            }
        }

        // For an unrotated volume of scale (1, 1, 2), the first box has half size (0.5, 0.5, 1).
        // The second box spans from 0.5 below to 1.5 above the volume position, matching
        // CartRegionContains' top limit of 0.5 + 1.
        var half = volume.localScale * 0.5f;
        Add(volume.position, half, volume.rotation, false);
        var top = CartHalfExtents(volume);
        var center = volume.position + Vector3.up * 0.5f;
        top.y += 0.5f;
        Add(center, top, Quaternion.identity, true);
    }

    /// <summary>
    /// World-axis-aligned half size of the rotated volume, made from the absolute axis components.
    /// For example, turned 90 degrees about y, the x extent becomes half.z and the z extent becomes
    /// half.x.
    /// </summary>
    private static Vector3 CartHalfExtents(Transform volume)
    {
        var half = volume.localScale * 0.5f;
        var right = volume.right;
        var up = volume.up;
        var forward = volume.forward;
        return new Vector3(
            (Mathf.Abs(right.x) * half.x) + (Mathf.Abs(up.x) * half.y) + (Mathf.Abs(forward.x) * half.z),
            (Mathf.Abs(right.y) * half.x) + (Mathf.Abs(up.y) * half.y) + (Mathf.Abs(forward.y) * half.z),
            (Mathf.Abs(right.z) * half.x) + (Mathf.Abs(up.z) * half.y) + (Mathf.Abs(forward.z) * half.z));
    }

    /// <summary>
    /// Horizontal bounds are tested in the volume's local frame, but height is the world y
    /// difference. It runs from 0.3 below the bottom to CartTopMargin above the top.
    /// </summary>
    private static bool CartRegionContains(Transform volume, Vector3 point)
    {
        var local = Quaternion.Inverse(volume.rotation) * (point - volume.position);
        var half = volume.localScale * 0.5f;
        var height = point.y - volume.position.y;
        return Mathf.Abs(local.x) <= half.x
               && Mathf.Abs(local.z) <= half.z
               && height >= -half.y - 0.3f
               && height <= half.y + CartTopMargin;
    }

    /// <summary>
    /// Tries the reflected enemyRigidbody field, then an EnemyRigidbody among the parents, then an
    /// EnemyHealth among the parents. The result may be null.
    /// </summary>
    private static EnemyHealth? EnemyFromCartObject(PhysGrabObject item)
    {
        var body = GrabEnemy?.GetValue(item) as EnemyRigidbody;
        if (!body)
        {
            body = item.GetComponentInParent<EnemyRigidbody>();
        }

        if (body && body!.enemy && body.enemy.TryGetComponent(out EnemyHealth grabbed))
        {
            return grabbed;
        }

        return item.GetComponentInParent<EnemyHealth>();
    }

    /// <summary>
    /// Exceptions are logged and swallowed, and a success is logged only when TryKill reports one.
    /// </summary>
    private void TryCrush(EnemyHealth health, PhysGrabCart cart)
    {
        try
        {
            if (EnemyControls.TryKill(health))
            {
                logger.LogInfo($"Cart crushed {health.name} in {cart.name}.");
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Cart crush failed: {exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// When teammate scaling is off, every resized player is restored and crouch state is cleared.
    /// </summary>
    private void UpdatePlayers(PhysGrabCart[] carts, bool enabled)
    {
        if (!enabled)
        {
            RestorePlayers();
            return;
        }

        ForgetMissingPlayers();
        if (!GameDirector.instance)
        {
            return;
        }

        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (!player)
            {
                continue;
            }

            // Players who are not alive lose all crouch state and are restored.
            if (PlayerRoster.GetLife(player) != PlayerLife.Alive)
            {
                crouching.Remove(player);
                growOnNextCrouch.Remove(player);
                RestorePlayer(player);
                continue;
            }

            var snapshot = PlayerRoster.TryReadHealth(player);
            int? health = snapshot?.Item1;
            var tracked = resizedPlayers.TryGetValue(player, out var resized);
            // The local player's crouch is read from PlayerController, and other players' crouch
            // from the reflected isCrouching field.
            var crouched = (PlayerController.instance && PlayerController.instance!.playerAvatarScript == player
                               ? PlayerController.instance.Crouching
                               : PlayerCrouching?.GetValue(player) as bool? == true);
            // Example: with 100 health stored and 80 now, the player is restored. If they are
            // still crouching, the entry is marked completed so they are not resized again until
            // they stand up.
            if (tracked && TeammateRestoreOnDamage.Value
                && health is { } current && resized.OriginalHealth is { } originalHealth
                && current < originalHealth)
            {
                growOnNextCrouch.Remove(player);
                RestorePlayer(player);
                if (crouched)
                {
                    crouching[player] = (null, 0f, true);
                }
                else
                {
                    crouching.Remove(player);
                }

                continue;
            }

            if (tracked)
            {
                // Refreshes the stored health so healing raises the baseline for the next damage
                // check.
                resizedPlayers[player] = (resized.OriginalPercent, health);
            }

            if (!crouched || !RoundControls.CanEdit)
            {
                crouching.Remove(player);
                continue;
            }

            // A completed crouch waits for the player to stand up, which removes the entry above.
            if (crouching.TryGetValue(player, out var state) && state.Completed)
            {
                continue;
            }

            // The first cart whose volume holds the feet, with 0.25 of vertical tolerance, is the
            // one used.
            var feet = FeetPosition(player);
            PhysGrabCart? occupied = null;
            foreach (var cart in carts)
            {
                var volume = SceneItems.GetCartVolume(cart);
                if (volume is not null && Contains(volume, feet, 0.25f))
                {
                    occupied = cart;
                    break;
                }
            }

            if (!occupied)
            {
                crouching.Remove(player);
                continue;
            }

            var now = Time.time;
            // With no entry, the default state has a null cart, so the first pass starts the
            // timer. Moving to another cart restarts it.
            if (state.Cart != occupied)
            {
                crouching[player] = (occupied, now, false);
                continue;
            }

            // Example: with 2 seconds required and a start at 5.0, the player still waits at 6.9
            // and acts at 7.0.
            if (now - state.StartedAt < TeammateCrouchSeconds.Value)
            {
                continue;
            }

            // The crouch is marked completed before acting. Crouching again cycles shrink,
            // restore, grow, restore, shrink, because undoing a shrink below 100 queues a growth.
            crouching[player] = (occupied, state.StartedAt, true);
            if (tracked)
            {
                if (RestorePlayer(player) && resized.OriginalPercent < 100)
                {
                    growOnNextCrouch.Add(player);
                }

                continue;
            }

            var percent = growOnNextCrouch.Contains(player)
                ? TeammateGrowthPercent.Value
                : Teammates.Percent.Value;
            if (GameManager.Multiplayer() && (!player.photonView || player.photonView.ViewID == 0))
            {
                continue;
            }

            if (ApplyScale(player.gameObject, percent, false))
            {
                resizedPlayers[player] = (percent, health);
                growOnNextCrouch.Remove(player);
                logger.LogInfo($"Cart player scale set to {percent}% for {player.name}.");
            }
        }
    }

    /// <summary>
    /// Sets Factor to percent / 100 (40 becomes 0.4) and IgnoreBonkExpand on the shared options. It
    /// uses ApplyIfNotScaled for new targets, and ForceApply for targets already scaled, where
    /// IsScaled afterwards gives the result.
    /// </summary>
    private bool ApplyScale(GameObject target, int percent, bool active, bool deadHead = false)
    {
        return UseScalerCore(() =>
        {
            scaleFactor!.SetValue(options, percent / 100f);
            ignoreBonk!.SetValue(options, true);
            var args = new[] { target, options! };
            if (!active)
            {
                return apply!.Invoke(null, args) is true;
            }

            rescale!.Invoke(null, args);
            return isScaled!(target);
        }, deadHead);
    }

    /// <summary>
    /// Returns false when the player is not tracked or the ScalerCore call threw. On failure the
    /// entry stays, so a later pass retries.
    /// </summary>
    private bool RestorePlayer(PlayerAvatar player)
    {
        if (!resizedPlayers.ContainsKey(player) || !UseScalerCore(() =>
            {
                restore!(player.gameObject);
                return true;
            }))
        {
            return false;
        }

        resizedPlayers.Remove(player);
        logger.LogInfo($"Cart player size restored for {player.name}.");
        return true;
    }

    /// <summary>
    /// Drops destroyed players, which compare equal to null in Unity, from all player collections.
    /// The keys go through the scratch list first.
    /// </summary>
    private void ForgetMissingPlayers()
    {
        growOnNextCrouch.RemoveWhere(player => !player);
        trackedPlayers.Clear();
        foreach (var player in resizedPlayers.Keys)
        {
            if (!player)
            {
                trackedPlayers.Add(player);
            }
        }

        foreach (var player in trackedPlayers)
        {
            resizedPlayers.Remove(player);
        }

        trackedPlayers.Clear();
        foreach (var player in crouching.Keys)
        {
            if (!player)
            {
                trackedPlayers.Add(player);
            }
        }

        foreach (var player in trackedPlayers)
        {
            crouching.Remove(player);
        }

        trackedPlayers.Clear();
    }

    /// <summary>
    /// Crouch state is cleared on every machine, but only the authority calls ScalerCore. Keys are
    /// copied first because RestorePlayer removes them from resizedPlayers.
    /// </summary>
    private void RestorePlayers()
    {
        crouching.Clear();
        growOnNextCrouch.Clear();
        ForgetMissingPlayers();
        if (!IsAuthority)
        {
            return;
        }

        trackedPlayers.AddRange(resizedPlayers.Keys);
        foreach (var player in trackedPlayers)
        {
            RestorePlayer(player);
        }

        trackedPlayers.Clear();
    }

    internal void Reset()
    {
        RestoreAll();
        RestorePlayers();
    }

    /// <summary>
    /// The finally block clears the static instance even when restoring throws, but only if it is
    /// still this instance.
    /// </summary>
    internal void Uninstall()
    {
        try
        {
            Reset();
        }
        finally
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }
    }

    /// <summary>
    /// Death heads are checked first. Other objects use SceneItems.Classify, and valuables are
    /// split into money bags and size classes; anything else reports false.
    /// </summary>
    private bool TryGetCargoPercent(PhysGrabObject item, out int percent)
    {
        percent = 0;
        if (item.dead || !item.isActiveAndEnabled)
        {
            return false;
        }

        (string Caption, ConfigEntry<bool> Enabled, ConfigEntry<int> Percent) setting;
        if (item.TryGetComponent<PlayerDeathHead>(out _))
        {
            percent = DeathHeads.Percent.Value;
            return DeathHeads.Enabled.Value;
        }

        var kind = SceneItems.Classify(item, out _);
        if (kind is SceneItems.Kind.Orb)
        {
            setting = Orbs;
        }
        else if (kind is SceneItems.Kind.CosmeticBox)
        {
            setting = CosmeticBoxes;
        }
        else if (kind is SceneItems.Kind.Equipment)
        {
            setting = Equipment;
        }
        else if (kind is SceneItems.Kind.Valuable)
        {
            if (item.TryGetComponent<SurplusValuable>(out _))
            {
                setting = MoneyBags;
            }
            else if (item.TryGetComponent<ValuableObject>(out var valuable)
                     && (uint)valuable.volumeType < (uint)ValuableSizes.Length)
            {
                setting = ValuableSizes[(int)valuable.volumeType];
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        if (setting.Enabled is null || !setting.Enabled.Value)
        {
            return false;
        }

        percent = setting.Percent.Value;
        return true;
    }

    /// <summary>
    /// A full local-frame box test. The tolerance extends the volume both above and below.
    /// </summary>
    private static bool Contains(Transform volume, Vector3 position, float verticalTolerance)
    {
        var local = Quaternion.Inverse(volume.rotation) * (position - volume.position);
        var half = volume.localScale * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z
                                            && Mathf.Abs(local.y) <= half.y + verticalTolerance;
    }

    /// <summary>
    /// The impact detector's inCart flag is trusted only when carts exist. Otherwise the position
    /// is tested against each cart region.
    /// </summary>
    private static bool InsideAnyCart(PhysGrabCart[] carts, GameObject item)
    {
        if (!item || !item.TryGetComponent<PhysGrabObject>(out var physical))
        {
            return false;
        }

        if (carts.Length > 0 && physical.TryGetComponent<PhysGrabObjectImpactDetector>(out var detector)
                             && detector.inCart)
        {
            return true;
        }

        foreach (var cart in carts)
        {
            if (cart)
            {
                var volume = SceneItems.GetCartVolume(cart);
                if (volume is not null && CartRegionContains(volume, physical.transform.position))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the bottom centre of the collider bounds, falling back to playerTransform and then to
    /// the avatar's own transform.
    /// </summary>
    private static Vector3 FeetPosition(PlayerAvatar avatar)
    {
        if (PlayerCollider?.GetValue(avatar) is Collider collider && collider && collider.enabled)
        {
            var bounds = collider.bounds;
            return new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        }

        return avatar.playerTransform
            ? avatar.playerTransform.position
            : avatar.transform.position;
    }

    /// <summary>
    /// Removes destroyed objects from tracking without calling ScalerCore.
    /// </summary>
    private void ForgetDestroyed()
    {
        leaving.Clear();
        foreach (var item in scaled.Keys)
        {
            if (!item)
            {
                leaving.Add(item);
            }
        }

        foreach (var item in leaving)
        {
            scaled.Remove(item);
            scaledAt.Remove(item);
        }

        leaving.Clear();
    }

    /// <summary>
    /// Authority only. Keys are copied because Restore removes entries while the list is being
    /// walked.
    /// </summary>
    internal void RestoreAll()
    {
        if (scaled.Count == 0 || !IsAuthority)
        {
            return;
        }

        leaving.Clear();
        leaving.AddRange(scaled.Keys);
        foreach (var item in leaving)
        {
            Restore(item);
        }

        leaving.Clear();
    }

    /// <summary>
    /// Destroyed objects are simply forgotten. Live ones are forgotten only when the ScalerCore
    /// restore did not throw.
    /// </summary>
    private void Restore(GameObject item)
    {
        if (!item || UseScalerCore(() =>
            {
                restore!(item);
                return true;
            }))
        {
            scaled.Remove(item);
            scaledAt.Remove(item);
        }
    }

    /// <summary>
    /// Turns NativeSync off for the whole call and turns AllowDeadHeads on only for dead heads. The
    /// finally block puts both back. Only the first failure is logged, and every failure returns
    /// false.
    /// </summary>
    private bool UseScalerCore(Func<bool> action, bool deadHead = false)
    {
        var wasNativeEnabled = nativeSync!();
        var deadHeadsWereEnabled = allowDeadHeads!();
        setNativeSync!(false);
        if (deadHead)
        {
            setAllowDeadHeads!(true);
        }
        try { return action(); }
        catch (Exception exception)
        {
            if (!reportedFailure)
            {
                reportedFailure = true;
                logger.LogWarning($"ScalerCore cart cargo operation failed: {exception.GetBaseException().Message}");
            }

            return false;
        }
        finally
        {
            setNativeSync!(wasNativeEnabled);
            if (deadHead)
            {
                setAllowDeadHeads!(deadHeadsWereEnabled);
            }
        }
    }
}
