/*
 * Lets the local, living player fly a free camera while their rigidbody is frozen in place.
 * Install patches three game methods and stores this object as the static instance that the static
 * patch methods read. Toggle starts or stops the mode. Refresh updates whether input may be read
 * and ends the mode once conditions fail. While Active, the aim-update prefix runs Apply instead
 * of the game's aim code, and the two postfixes hold the saved camera rotation on the local camera
 * and vision target. Every exit goes through Stop, which restores the saved aim, camera and body
 * state.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RoomTools.Game;

internal sealed class OutOfBodyCamera
{
    private const float MoveSpeed = 6f;
    private const float SprintSpeed = 12f;
    private const float LookScaleMouse = 2f;
    private const float LookScaleGamepad = 100f;
    /// <summary>
    /// The static patch methods reach the active object through this field, and Available compares
    /// against it, so an object that was never installed, or has been replaced, cannot toggle.
    /// </summary>
    private static OutOfBodyCamera instance;
    /// <summary>
    /// Writable reference to CameraPosition's private overridePositionTimer field; Stop zeroes it
    /// so the position override renewed by Apply ends at once.
    /// </summary>
    private static AccessTools.FieldRef<CameraPosition, float> overrideTimer;
    internal OutOfBodyCamera(ConfigFile config)
    {
        Enabled = config.Bind("OutOfBody", "Enabled", false, "Enable the out-of-body camera while alive.");
        Shortcut = config.Bind("Input", "ToggleOutOfBody",
            new KeyboardShortcut(KeyCode.G));
    }
    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<KeyboardShortcut> Shortcut { get; }
    internal bool Active { get; private set; }
    internal bool Available => instance == this;
    internal void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.DeclaredMethod(typeof(CameraAim), "Update"), prefix: new HarmonyMethod(typeof(OutOfBodyCamera), nameof(BeforeAimUpdate)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(PlayerLocalCamera), "LateUpdate"), postfix: new HarmonyMethod(typeof(OutOfBodyCamera), nameof(AfterLocalCamera)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(PlayerVisionTarget), "Update"), postfix: new HarmonyMethod(typeof(OutOfBodyCamera), nameof(AfterVisionTarget)));
        overrideTimer = AccessTools.FieldRefAccess<CameraPosition, float>("overridePositionTimer");
        instance = this;
    }
    /// <summary>
    /// Reset restores body and camera before the instance is cleared, after which the patches fall
    /// back to the game's own behaviour.
    /// </summary>
    internal void Uninstall()
    {
        Reset();
        if (instance == this)
            instance = null;
    }
    internal void Reset()
    {
        if (Active)
            Stop();
    }
    /// <summary>
    /// Returns false without changing anything when not installed, disabled or CanUse fails. Start
    /// can still return early without activating, yet Toggle reports true.
    /// </summary>
    internal bool Toggle()
    {
        if (!Available || !Enabled.Value || !CanUse)
            return false;
        if (Active)
            Stop();
        else
            Start();
        return true;
    }
    /// <summary>
    /// inputAllowed only gates whether Apply reads look and movement input; the camera and body are
    /// still held when input is blocked.
    /// </summary>
    internal void Refresh(bool canReadInput)
    {
        inputAllowed = canReadInput;
        if (Active && (!Enabled.Value || !CanUse))
            Stop();
    }
    /// <summary>
    /// The player must be the local avatar, active, alive and not in a vehicle. The game must be in
    /// its main state, with the map closed or its overlay active and the map key not held.
    /// </summary>
    private bool CanUse
    {
        get
        {
            var controller = PlayerController.instance;
            var player = controller ? controller.playerAvatarScript : null;
            return instance == this
                && player
                && player == PlayerAvatar.instance
                && player.gameObject.activeInHierarchy
                && player.localCamera
                && CameraAim.Instance
                && CameraPosition.instance
                && PlayerRoster.GetLife(player) == PlayerLife.Alive
                && GameDirector.instance
                && GameDirector.instance.currentState == GameDirector.gameState.Main
                && SceneItems.CanRead
                && (!Map.Instance || !Map.Instance.Active || MapOverlayState.Active)
                && !SemiFunc.InputHold(InputKey.Map)
                && !ItemVehicle.GetVehicleForPlayer(player);
        }
    }
    private void Start()
    {
        var aim = CameraAim.Instance;
        var avatar = PlayerController.instance.playerAvatarScript;
        var camera = avatar.localCamera;
        if (!aim || !camera)
            return;
        Active = true;
        // These saved values are what Stop restores.
        aimLocalPosition = aim.transform.localPosition;
        aimLocalRotation = aim.transform.localRotation;
        cameraRotation = camera.transform.rotation;
        position = Camera.main ? Camera.main.transform.position : aim.transform.position;
        var euler = (Camera.main ? Camera.main.transform.rotation : aim.transform.rotation).eulerAngles;
        yaw = euler.y;
        // Euler x runs 0..360, so a slight upward tilt of 350 becomes -10, giving the signed range
        // that Apply clamps.
        pitch = euler.x > 180f ? euler.x - 360f : euler.x;
        body = PlayerController.instance.rb;
        if (body)
        {
            bodyPosition = body.position;
            bodyRotation = body.rotation;
            bodyKinematic = body.isKinematic;
            bodyGravity = body.useGravity;
            // An already kinematic body keeps its settings; a dynamic one loses its motion before
            // it is frozen without gravity.
            if (!bodyKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            body.useGravity = false;
        }
    }
    private void Stop()
    {
        // A second call does nothing.
        if (!Active)
            return;
        Active = false;
        if (CameraPosition.instance)
            overrideTimer(CameraPosition.instance) = 0f;
        var aim = CameraAim.Instance;
        if (aim)
        {
            aim.SetPlayerAim(aimLocalRotation, true);
            aim.transform.localPosition = aimLocalPosition;
        }
        var avatar = PlayerAvatar.instance;
        var camera = avatar ? avatar.localCamera : null;
        if (camera)
            camera.transform.rotation = cameraRotation;
        if (Camera.main)
            Camera.main.transform.rotation = cameraRotation;
        if (body)
        {
            body.position = bodyPosition;
            body.rotation = bodyRotation;
            // A dynamic body is made non-kinematic before its velocities are cleared, then the
            // saved flags are restored.
            if (!bodyKinematic)
            {
                body.isKinematic = false;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = bodyKinematic;
            body.useGravity = bodyGravity;
            // Clearing body means Apply and a later Stop no longer touch it.
            body = null;
        }
    }
    private void Apply()
    {
        var aim = CameraAim.Instance;
        var avatar = PlayerAvatar.instance;
        if (!aim || !avatar || !Active)
            return;
        var input = InputManager.instance;
        if (inputAllowed && input)
        {
            var look = input.AimIsGamepad()
                ? input.GamepadAimDeltaGet()
                : new Vector2(SemiFunc.InputMouseX(), SemiFunc.InputMouseY());
            // Gamepad deltas are multiplied by 100 and mouse deltas by 2, both becoming degrees
            // for Quaternion.Euler.
            var scale = input.AimIsGamepad() ? LookScaleGamepad : LookScaleMouse;
            yaw += look.x * scale;
            // Pitch stays within -85..85 so the view never flips over the vertical.
            pitch = Mathf.Clamp(pitch - look.y * scale, -85f, 85f);
            var move = new Vector3(input.GetMovementX(true), 0f, input.GetMovementY(true));
            var fly = (input.KeyHold(InputKey.Jump, true) ? 1f : 0f) - (input.KeyHold(InputKey.Crouch, true) ? 1f : 0f);
            var direction = Quaternion.Euler(0f, yaw, 0f) * move + Vector3.up * fly;
            var speed = input.KeyHold(InputKey.Sprint, true) ? SprintSpeed : MoveSpeed;
            // ClampMagnitude caps the combined direction at length 1: forward plus up gives
            // (0,1,1), length 1.41, cut to 1, so the camera moves 6 units per second, or 12 when
            // sprinting. Unscaled time keeps this independent of the game's time scale.
            position += Vector3.ClampMagnitude(direction, 1f) * (speed * Time.unscaledDeltaTime);
        }
        var rotation = Quaternion.Euler(pitch, yaw, 0f);
        // The 0.05 s override, the 0.15 s self view and the 0.2 s input block are renewed every
        // frame, so they lapse shortly after Apply stops running.
        CameraPosition.instance.OverridePosition(position, 0.05f);
        if (Camera.main)
            Camera.main.transform.rotation = rotation;
        if (avatar.playerAvatarVisuals)
            avatar.playerAvatarVisuals.ShowSelfOverride(0.15f);
        if (body)
        {
            // 0.5625 is 0.75 squared. If something else moves the body over 0.75 units, the new
            // spot becomes the restore point and the mode ends rather than pulling the body back.
            if ((body.position - bodyPosition).sqrMagnitude > 0.5625f)
            {
                bodyPosition = body.position;
                bodyRotation = body.rotation;
                Stop();
                return;
            }
            body.position = bodyPosition;
            body.rotation = bodyRotation;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        if (PlayerController.instance)
            PlayerController.instance.InputDisable(0.2f);
    }
    /// <summary>
    /// Returning false skips the game's aim Update while active, with Apply running in its place.
    /// </summary>
    private static bool BeforeAimUpdate()
    {
        var camera = instance;
        if (camera == null || !camera.Active)
            return true;
        camera.Apply();
        return false;
    }
    /// <summary>
    /// The local camera keeps the rotation saved in Start while the main camera takes the
    /// free-camera rotation.
    /// </summary>
    private static void AfterLocalCamera(PlayerLocalCamera __instance)
    {
        var camera = instance;
        if (camera == null || !camera.Active)
            return;
        __instance.transform.rotation = camera.cameraRotation;
        if (Camera.main)
            Camera.main.transform.rotation = camera.Rotation;
    }
    /// <summary>
    /// Only the local player's vision transform keeps the saved rotation, so the body's look
    /// direction does not follow the free camera.
    /// </summary>
    private static void AfterVisionTarget(PlayerVisionTarget __instance)
    {
        var camera = instance;
        if (camera == null || !camera.Active)
            return;
        var player = PlayerAvatar.instance;
        if (!player || __instance.transform != player.transform || !__instance.VisionTransform)
            return;
        __instance.VisionTransform.rotation = camera.cameraRotation;
    }
    private Vector3 aimLocalPosition;
    private Quaternion aimLocalRotation;
    private Quaternion cameraRotation;
    private bool inputAllowed;
    private Vector3 bodyPosition;
    private Quaternion bodyRotation;
    private bool bodyKinematic;
    private bool bodyGravity;
    private Rigidbody body;
    private Vector3 position;
    private float yaw;
    private float pitch;
    private Quaternion Rotation => Quaternion.Euler(pitch, yaw, 0f);
}
