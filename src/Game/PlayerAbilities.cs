/*
 * Keeps the local player's ability switches in BepInEx config entries and enforces them through
 * Harmony patches on the player controller, avatar, health and tumble methods. Every patch goes
 * through the static instance, which only Install sets, so a copy that was built but never
 * installed stays inert and cannot write settings. Stamina and invincibility first take any fresh
 * host assignment from the sync object and fall back to the local config. Flight starts in
 * ToggleFlight: it captures the local controller, stands the body up, clears freeze and tumble,
 * and turns its collisions off. The FixedUpdate postfix then drives the body on each physics step,
 * and StopFlight or Refresh restores collisions.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using RoomTools.Features.Players;
using UnityEngine;
namespace RoomTools.Game;

// Player toggles: stamina, invincibility, no-stagger and local flight.
// Stamina and invincibility may be assigned by a host running the same mod; flight stays local.
internal sealed class PlayerAbilities {
    /// <summary>
    /// Units per second along a direction clamped to length 1. With full forward input and a 0.02 s
    /// physics step the body moves 0.12 per step, or 0.24 while sprinting.
    /// </summary>
    const float FlightSpeed = 6f;
    const float SprintFlightSpeed = 12f;
    static PlayerAbilities instance;

    /// <summary>
    /// Shares the same three config entries, so the reports a guest sends always carry the current
    /// local values.
    /// </summary>
    readonly PlayerAbilitySync sync;
    internal PlayerAbilities(ConfigFile config) {
        Stamina = config.Bind("PlayerAbilities", "UnlimitedStamina", false);
        Invincible = config.Bind("PlayerAbilities", "Invincible", false);
        NoStagger = config.Bind("PlayerAbilities", "NoStagger", false);
        FlightShortcut = config.Bind("Input", "ToggleFlight", new KeyboardShortcut(KeyCode.H));
        sync = new PlayerAbilitySync(Stamina, Invincible, NoStagger);
    }

    readonly ConfigEntry<bool> Stamina;
    readonly ConfigEntry<bool> Invincible;
    readonly ConfigEntry<bool> NoStagger;
    /// <summary>
    /// Reads the local config only and never a host assignment.
    /// </summary>
    internal bool NoStaggerValue => NoStagger.Value;
    /// <summary>
    /// Returns false without writing when this copy is not the installed instance.
    /// </summary>
    internal bool SetNoStagger(bool enabled) {
        if (!CanConfigure) return false;
        NoStagger.Value = enabled;
        return true;
    }
    internal ConfigEntry<KeyboardShortcut> FlightShortcut { get; }

    // A second active copy must not write state.
    internal bool CanConfigure => instance == this;
    /// <summary>
    /// True while the host's assignment for that half is fresh, and then the local config for it is
    /// ignored.
    /// </summary>
    internal bool StaminaAssigned => sync.Stamina != null;
    internal bool InvincibleAssigned => sync.Invincible != null;
    /// <summary>
    /// A null half from the host falls back to the local config value.
    /// </summary>
    bool HasUnlimitedStamina => sync.Stamina ?? Stamina.Value;
    bool HasInvincibility => sync.Invincible ?? Invincible.Value;
    internal bool IsFlying => flying != null;

    /// <summary>
    /// Refresh checks this on each call, so flight ends as soon as the controller, its body or its
    /// avatar goes away.
    /// </summary>
    internal bool CanFly => instance == this && SceneItems.CanRead && PlayerController.instance &&
        PlayerController.instance.isActiveAndEnabled && PlayerController.instance.rb &&
        PlayerController.instance.playerAvatarScript;

    // Authentication comes only from local Photon state; list ordering gives no permission.
    internal static bool IsLocal(PlayerSummary selected) => RoomControls.CurrentRoom != null
        ? selected.ActorNumber == PhotonNetwork.LocalPlayer?.ActorNumber
        : selected.ActorNumber == 0;
    /// <summary>
    /// Returns null when this client is not hosting, because only the host receives the reports
    /// that prove a peer.
    /// </summary>
    internal bool? HasRoomTools(PlayerSummary selected) {
        if (IsLocal(selected)) return true;
        return RoomControls.HostRoom == null ? null : sync.HasPeer(selected.ActorNumber); // host-proven row
    }

    // No ability instance means unknown.
    internal static bool? RoomToolsInstalled(PlayerSummary selected) => instance?.HasRoomTools(selected);
    // No active ability means no protection.
    internal static bool StaggerImmune(PlayerAvatar avatar) => instance?.IsStaggerImmune(avatar) ?? false;

    /// <summary>
    /// Remote rows return null unless sync can authenticate them as a peer of this host. The local
    /// row reports the effective values, including any host assignment.
    /// </summary>
    internal (bool Stamina, bool Invincible)? Read(PlayerSummary selected) {
        if (!IsLocal(selected)) return sync.Read(selected);
        return (HasUnlimitedStamina, HasInvincibility);
    }

    internal bool Set(PlayerSummary selected, bool isStamina, bool enabled) {
        if (!CanConfigure) return false; // an inert second activation never owns either ability
        if (!IsLocal(selected)) return sync.Set(selected, isStamina, enabled);
        // A half the host currently assigns cannot be changed locally, so the call reports
        // failure.
        if (isStamina ? StaminaAssigned : InvincibleAssigned) return false;
        (isStamina ? Stamina : Invincible).Value = enabled;
        return true;
    }

    internal void Install(Harmony harmony) {
        // These field references are resolved before any patch is applied, because StandForFlight,
        // StopFlight and ToggleFlight read and write through them.
        isTumbling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
        tumble = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
        tumbleActive = AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");
        harmony.PatchAll(typeof(Movement));
        harmony.PatchAll(typeof(StandingFlight));
        harmony.PatchAll(typeof(Damage));
        harmony.PatchAll(typeof(DirectDeath));
        harmony.PatchAll(typeof(Tumble));
        harmony.PatchAll(typeof(NoStaggerTumbleSet));
        harmony.PatchAll(typeof(NoStaggerTumbleForce));
        harmony.PatchAll(typeof(NoStaggerTumbleTorque));
        harmony.PatchAll(typeof(NoStaggerGrab));
        harmony.PatchAll(typeof(NoStaggerHurtFreeze));
        harmony.PatchAll(typeof(NoStaggerTumbleStun));
        harmony.PatchAll(typeof(NoStaggerTumbleOverride));
        harmony.PatchAll(typeof(NoStaggerTumbleOverrideTime));
        sync.Install();
        // Set last, so that until the references and event handler are ready the patches see a
        // null instance and let the original methods run.
        instance = this;
    }

    /// <summary>
    /// Forwards the time to sync, which uses it to pace its reports.
    /// </summary>
    internal void RefreshRoom(float now) => sync.Refresh(now);

    internal void Refresh(bool canReadInput) {
        if (instance != this) return;
        // Stored for MoveFlightBody, which runs in FixedUpdate. When it is false the direction
        // stays zero and the body hovers in place.
        flightInput = canReadInput;
        // Scene exits must never retain a body whose collisions were turned off.
        if (flying && (flying != PlayerController.instance || !CanFly)) StopFlight();
    }

    /// <summary>
    /// Returns false only when flight cannot start. Stopping always succeeds.
    /// </summary>
    internal bool ToggleFlight() {
        if (IsFlying) {
            StopFlight();
            return true;
        }
        if (!CanFly) return false;
        flying = PlayerController.instance;
        // This mask is used by the clearance capsule in FlightPositionClear.
        flightTerrain = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        var avatar = flying.playerAvatarScript;
        // If the avatar is in a vehicle and has a grabber, the object it holds is released first.
        if (ItemVehicle.GetVehicleForPlayer(avatar) && avatar.physGrabber) avatar.physGrabber.ReleaseObject(-1, 0f);
        StandForFlight(flying, true);
        ClearNegativeEffects(tumble(avatar), avatar);
        UseFlightBody(flying.rb);
        return true;
    }

    /// <summary>
    /// Remote avatars depend on their own no-stagger reports, which only the host collects. The
    /// local avatar is immune through its config or while it flies.
    /// </summary>
    internal bool IsStaggerImmune(PlayerAvatar avatar) {
        if (!avatar) return false;
        if (avatar != PlayerAvatar.instance) return sync.NoStaggerFor(avatar);
        return NoStagger.Value || flying && flying.playerAvatarScript == avatar;
    }

    /// <summary>
    /// The hurt-freeze fields are found by reflection and skipped if missing. The master or single
    /// player ends the tumble directly, while others can only request it.
    /// </summary>
    static void ClearNegativeEffects(PlayerTumble current, PlayerAvatar avatar) {
        if (avatar && avatar.playerHealth) {
            HurtFreeze?.SetValue(avatar.playerHealth, false);
            HurtFreezeTimer?.SetValue(avatar.playerHealth, 0f);
        }
        if (!current) return;
        current.TumbleOverrideTime(0f);
        if (SemiFunc.IsMasterClientOrSingleplayer()) {
            current.TumbleSet(false, false, true);
            return;
        }
        current.TumbleRequest(false, false);
    }

    /// <summary>
    /// Runs at start and from every avatar Update. The standRequested field makes the stand-up
    /// request go out once per tumble, while the avatar's isTumbling flag is cleared on every call.
    /// </summary>
    void StandForFlight(PlayerController controller, bool starting) {
        var avatar = controller.playerAvatarScript;
        var current = tumble(avatar);
        if (!current || !tumbleActive(current)) {
            standRequested = null;
            return;
        }
        if (current != standRequested) {
            // Only at start, the body is moved to the tumble's position lowered by 0.3.
            if (starting) controller.rb.position = current.transform.position - Vector3.up * 0.3f;
            controller.Crawling = false;
            controller.Crouching = false;
            controller.ChangeState();
            standRequested = current;
            if (SemiFunc.IsMasterClientOrSingleplayer()) current.TumbleSet(false, false, false);
            else current.TumbleRequest(false, false);
        }
        isTumbling(avatar) = false;
    }

    /// <summary>
    /// Calling it again with the same body does nothing. Switching bodies restores the old one
    /// first, then records the new body's collision flag and position.
    /// </summary>
    void UseFlightBody(Rigidbody body) {
        if (flightBody == body) return;
        RestoreFlightBody();
        flightBody = body;
        lastClearPosition = body.position;
        previousCollisions = body.detectCollisions;
        body.detectCollisions = false;
    }

    void RestoreFlightBody() {
        if (flightBody) {
            // A body that collided before is put back at the last clear position if it now
            // overlaps terrain, so it does not come out of flight inside geometry.
            if (previousCollisions && !FlightPositionClear(flightBody)) flightBody.position = lastClearPosition;
            if (!flightBody.isKinematic) flightBody.linearVelocity = Vector3.zero;
            flightBody.detectCollisions = previousCollisions;
        }
        flightBody = null;
    }

    internal void StopFlight() {
        RestoreFlightBody();
        // If the tumble that was stood up is still active, the avatar's flag is set back so it
        // matches the tumble.
        if (flying && flying.playerAvatarScript && standRequested && tumbleActive(standRequested))
            isTumbling(flying.playerAvatarScript) = true;
        standRequested = null;
        flying = null;
    }

    /// <summary>
    /// Flight is stopped first, so collisions come back before the instance is released.
    /// </summary>
    internal void Dispose() {
        StopFlight();
        sync.Dispose();
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Covers only the local avatar, while it flies or is invincible, with any host assignment
    /// taking priority.
    /// </summary>
    bool Protects(PlayerAvatar avatar) => avatar && SceneItems.CanRead && PlayerController.instance &&
        avatar == PlayerController.instance.playerAvatarScript &&
        (flying == PlayerController.instance || HasInvincibility);

    bool FlightPositionClear(Rigidbody body) {
        var position = body.position;
        // The capsule runs from 0.32 to 1.1 above the body position with radius 0.3 and ignores
        // triggers. For a body at y=10 it tests y=10.32 to y=11.1.
        return !Physics.CheckCapsule(position + Vector3.up * 0.32f, position + Vector3.up * 1.1f, 0.3f,
            flightTerrain, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Camera-relative horizontal input plus jump minus crouch is clamped to length 1. Forward plus
    /// jump with no camera rotation gives (0, 0.71, 0.71).
    /// </summary>
    void MoveFlightBody(Rigidbody body) {
        UseFlightBody(body);
        var direction = Vector3.zero;
        var speed = FlightSpeed;
        var input = InputManager.instance;
        if (flightInput && input) {
            var camera = SemiFunc.MainCamera();
            var move = new Vector3(input.GetMovementX(true), 0f, input.GetMovementY(true));
            var rotation = camera ? camera.transform.rotation : Quaternion.identity;
            var vertical = (input.KeyHold(InputKey.Jump, true) ? 1f : 0f) - (input.KeyHold(InputKey.Crouch, true) ? 1f : 0f);
            direction = Vector3.ClampMagnitude(rotation * move + Vector3.up * vertical, 1f);
            if (input.KeyHold(InputKey.Sprint, true)) speed = SprintFlightSpeed;
        }
        // The clear position is recorded before moving, for RestoreFlightBody to fall back on.
        if (FlightPositionClear(body)) lastClearPosition = body.position;
        var delta = Time.fixedDeltaTime;
        var velocity = direction * speed;
        if (body.isKinematic) {
            body.MovePosition(body.position + velocity * delta);
            return;
        }
        // Forces that have built up are cancelled, and the velocity is set ahead of the gravity
        // this step will add, so the net motion equals the flight velocity.
        body.AddForce(-body.GetAccumulatedForce(delta), ForceMode.Force);
        body.linearVelocity = velocity - (body.useGravity ? Physics.gravity * delta : Vector3.zero);
    }

    static bool Immune(PlayerTumble tumble)
        => tumble && tumble.playerAvatar && (instance?.IsStaggerImmune(tumble.playerAvatar) ?? false);

    PlayerController flying;
    Rigidbody flightBody;
    bool previousCollisions;
    Vector3 lastClearPosition;
    int flightTerrain;
    bool flightInput;

    AccessTools.FieldRef<PlayerAvatar, bool> isTumbling;
    AccessTools.FieldRef<PlayerAvatar, PlayerTumble> tumble;
    AccessTools.FieldRef<PlayerTumble, bool> tumbleActive;

    PlayerTumble standRequested;   // the tumble flight has most recently asked to stand

    /// <summary>
    /// Either field may be null, so ClearNegativeEffects calls them with null-conditional access.
    /// </summary>
    static readonly FieldInfo HurtFreeze = AccessTools.Field(typeof(PlayerHealth), "hurtFreeze");
    static readonly FieldInfo HurtFreezeTimer = AccessTools.Field(typeof(PlayerHealth), "hurtFreezeTimer");

    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    static class Movement {
        /// <summary>
        /// __state keeps the original DebugEnergy. Only the local, living controller in the Main
        /// game state gets full energy.
        /// </summary>
        static void Prefix(PlayerController __instance, out bool __state) {
            __state = __instance.DebugEnergy;
            var abilities = instance;
            if (abilities == null || !abilities.HasUnlimitedStamina || __instance != PlayerController.instance ||
                !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main ||
                PlayerRoster.GetLife(__instance.playerAvatarScript) != PlayerLife.Alive) return;
            __instance.DebugEnergy = true;
            __instance.EnergyCurrent = __instance.EnergyStart;
        }

        /// <summary>
        /// Runs after the game's FixedUpdate and replaces the body's motion. It also discards any
        /// velocity impulse stored this step.
        /// </summary>
        static void Postfix(PlayerController __instance, ref Vector3 ___VelocityImpulse) {
            var abilities = instance;
            if (abilities == null || abilities.flying != __instance || !__instance.rb || !__instance.playerAvatarScript) return;
            abilities.MoveFlightBody(__instance.rb);
            ___VelocityImpulse = Vector3.zero;
        }

        /// <summary>
        /// A finalizer restores DebugEnergy even if FixedUpdate throws.
        /// </summary>
        static void Finalizer(PlayerController __instance, bool __state) => __instance.DebugEnergy = __state;
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Update")]
    static class StandingFlight {
        /// <summary>
        /// Repeats the stand-up on each Update, so the flying avatar's tumble flag keeps getting
        /// cleared.
        /// </summary>
        static void Postfix(PlayerAvatar __instance) {
            var abilities = instance;
            if (abilities != null && abilities.flying && abilities.flying.playerAvatarScript == __instance)
                abilities.StandForFlight(abilities.flying, false);
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    static class Damage {
        /// <summary>
        /// Hurt is skipped only when Protects is true. With no instance, the original method runs.
        /// </summary>
        static bool Prefix(PlayerAvatar ___playerAvatar) => instance?.Protects(___playerAvatar) != true;
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
    static class DirectDeath {
        static bool Prefix(PlayerAvatar __instance) => instance?.Protects(__instance) != true;
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
    static class Tumble {
        /// <summary>
        /// Only start requests for the local avatar are filtered. Flying blocks all of them, and
        /// no-stagger blocks them unless the second argument is true.
        /// </summary>
        static bool Prefix(bool __0, bool __1, PlayerAvatar ___playerAvatar) {
            var abilities = instance;
            if (!__0 || abilities == null || ___playerAvatar != PlayerAvatar.instance) return true;
            if (abilities.flying && abilities.flying.playerAvatarScript == ___playerAvatar) return false;
            return !abilities.NoStagger.Value || __1;
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
    static class NoStaggerTumbleSet {
        /// <summary>
        /// Only enabling is blocked, so a tumble can still be ended.
        /// </summary>
        static bool Prefix(bool __0, PlayerTumble __instance) => !__0 || !Immune(__instance);
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleForce")]
    static class NoStaggerTumbleForce {
        static bool Prefix(PlayerTumble __instance) => !Immune(__instance);
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleTorque")]
    static class NoStaggerTumbleTorque {
        static bool Prefix(PlayerTumble __instance) => !Immune(__instance);
    }

    [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
    static class NoStaggerGrab {
        /// <summary>
        /// Blocks grabbing a body that carries an immune player's tumble.
        /// </summary>
        static bool Prefix(PhysGrabObject __instance) {
            var current = __instance.GetComponent<PlayerTumble>();
            return !current || !Immune(current);
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "HurtFreezeOverride")]
    static class NoStaggerHurtFreeze {
        /// <summary>
        /// A missing parent avatar makes IsStaggerImmune false, so the original runs.
        /// </summary>
        static bool Prefix(PlayerHealth __instance)
            => instance?.IsStaggerImmune(__instance.GetComponentInParent<PlayerAvatar>()) != true;
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleStunTime")]
    static class NoStaggerTumbleStun {
        static bool Prefix(PlayerTumble __instance) => !Immune(__instance);
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleOverride")]
    static class NoStaggerTumbleOverride {
        static bool Prefix(bool __0, PlayerTumble __instance) => !__0 || !Immune(__instance);
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleOverrideTime")]
    static class NoStaggerTumbleOverrideTime {
        /// <summary>
        /// Zero or negative times pass, which lets ClearNegativeEffects reset the override time.
        /// </summary>
        static bool Prefix(float __0, PlayerTumble __instance) => __0 <= 0f || !Immune(__instance);
    }
}
