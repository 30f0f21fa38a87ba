/*
 * Free-flying camera for the living local player: the view moves while the body's rigidbody stays
 * frozen where it stood. Start saves the aim, camera and body poses and makes the body kinematic
 * without gravity, and Stop puts them all back. While Active, a prefix replaces CameraAim.Update
 * with Apply, which moves a stored position from input, overrides camera position and rotation,
 * and pins the body. A postfix on PlayerLocalCamera.LateUpdate then reapplies the rotation.
 * Refresh must be called regularly to set whether input is read and to stop the camera once it can
 * no longer be used.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Features.Players;
using UnityEngine;

namespace RoomTools.Game
{
    // Detaches only the final local camera while keeping the body in place.
    internal sealed class OutOfBodyCamera
    {
        /// <summary>
        /// Speeds are world units per second, applied with unscaled delta time. The look scales
        /// turn each frame's mouse or gamepad delta into degrees of yaw and pitch.
        /// </summary>
        private const float MoveSpeed = 6f, SprintSpeed = 12f, LookScaleMouse = 2f, LookScaleGamepad = 100f;
        private static OutOfBodyCamera instance;
        /// <summary>
        /// Install sets this. Stop writes 0 to end the position override at once instead of letting
        /// the last 0.05 s run out.
        /// </summary>
        private static AccessTools.FieldRef<CameraPosition, float> overrideTimer;
        private Vector3 aimLocalPosition, position, bodyPosition;
        private Quaternion aimLocalRotation, cameraRotation, bodyRotation;
        private bool inputAllowed, bodyKinematic, bodyGravity;
        private Rigidbody body;
        private float yaw, pitch;

        internal OutOfBodyCamera(ConfigFile config)
        {
            Enabled = config.Bind("OutOfBody", "Enabled", false, "Enable the out-of-body camera while alive.");
            Shortcut = config.Bind("Input", "ToggleOutOfBody", new KeyboardShortcut(KeyCode.G));
        }
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<KeyboardShortcut> Shortcut { get; }
        internal bool Active { get; private set; }
        internal bool Available => instance == this && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null);

        internal void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(CameraAim), "Update"),
                prefix: new HarmonyMethod(typeof(OutOfBodyCamera), nameof(BeforeAimUpdate)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PlayerLocalCamera), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(OutOfBodyCamera), nameof(AfterLocalCamera)));
            overrideTimer = AccessTools.FieldRefAccess<CameraPosition, float>("overridePositionTimer");
            instance = this;
        }
        internal void Uninstall()
        {
            Reset();
            if (instance == this) instance = null;
        }
        internal void Reset()
        {
            if (Active) Stop();
        }
        internal bool Toggle()
        {
            // Returns false and changes nothing when the feature is unavailable, disabled or not
            // usable right now.
            if (!Available || !Enabled.Value || !CanUse) return false;
            if (Active) Stop(); else Start();
            return true;
        }
        internal void Refresh(bool canReadInput)
        {
            inputAllowed = canReadInput;
            if (Active && (!Enabled.Value || !CanUse)) Stop();
        }

        private bool CanUse
        {
            get
            {
                var controller = PlayerController.instance;
                var avatar = controller ? controller.playerAvatarScript : null;
                // All of these must hold: the controller's avatar is the active local avatar with
                // a local camera, it is alive, the game is in its Main state, SceneItems.CanRead
                // is true, the map is not open, Aim is not held, and the player is in no vehicle.
                return instance == this && avatar && avatar == PlayerAvatar.instance && avatar.gameObject.activeInHierarchy &&
                    avatar.localCamera && CameraAim.Instance && CameraPosition.instance &&
                    PlayerRoster.GetLife(avatar) == PlayerLife.Alive && GameDirector.instance &&
                    GameDirector.instance.currentState == GameDirector.gameState.Main && SceneItems.CanRead &&
                    !(Map.Instance && Map.Instance.Active) && !SemiFunc.InputHold(InputKey.Aim) &&
                    !ItemVehicle.GetVehicleForPlayer(avatar);
            }
        }

        private void Start()
        {
            var aim = CameraAim.Instance;
            var localCamera = PlayerController.instance.playerAvatarScript.localCamera;
            if (!aim || !localCamera) return;
            Active = true;
            aimLocalPosition = aim.transform.localPosition;
            aimLocalRotation = aim.transform.localRotation;
            cameraRotation = localCamera.transform.rotation;
            position = UnityEngine.Camera.main ? UnityEngine.Camera.main.transform.position : aim.transform.position;
            var current = (UnityEngine.Camera.main ? UnityEngine.Camera.main.transform.rotation : aim.transform.rotation).eulerAngles;
            yaw = current.y;
            // eulerAngles.x lies in 0..360. Values above 180 are folded to negatives (350 becomes
            // -10) so the ±85 clamp in Apply works.
            pitch = current.x > 180f ? current.x - 360f : current.x;

            // Reuse vanilla CameraAim ownership for face rotation and normal camera
            // state. The body simply stops reacting while its actual rigidbody stays
            // exactly where it is; this avoids a second movement/look fight with
            // CameraAim and drags from pushing the player.
            body = PlayerController.instance.rb;
            if (body)
            {
                bodyPosition = body.position;
                bodyRotation = body.rotation;
                bodyKinematic = body.isKinematic;
                bodyGravity = body.useGravity;
                if (!bodyKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.isKinematic = true;
                body.useGravity = false;
            }
        }

        private void Stop()
        {
            if (!Active) return;
            Active = false;
            if (CameraPosition.instance) overrideTimer(CameraPosition.instance) = 0f;
            var aim = CameraAim.Instance;
            if (aim)
            {
                aim.SetPlayerAim(aimLocalRotation, true);
                aim.transform.localPosition = aimLocalPosition;
            }
            var avatar = PlayerAvatar.instance;
            var localCamera = avatar ? avatar.localCamera : null;
            if (localCamera) localCamera.transform.rotation = cameraRotation;
            if (UnityEngine.Camera.main) UnityEngine.Camera.main.transform.rotation = cameraRotation;
            if (body)
            {
                body.position = bodyPosition;
                body.rotation = bodyRotation;
                // A body that was dynamic is briefly made non-kinematic so its velocities can be
                // zeroed, and then it gets its saved flags back.
                if (!bodyKinematic) { body.isKinematic = false; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.isKinematic = bodyKinematic;
                body.useGravity = bodyGravity;
                body = null;
            }
        }

        private void Apply()
        {
            var aim = CameraAim.Instance;
            var avatar = PlayerAvatar.instance;
            if (!aim || !avatar || !Active) return;
            var input = InputManager.instance;
            // Input is read only when the last Refresh allowed it. Otherwise the camera holds
            // still, but its pose is still applied.
            if (inputAllowed && input)
            {
                Vector2 look = input.AimIsGamepad() ? input.GamepadAimDeltaGet() :
                    new Vector2(SemiFunc.InputMouseX(), SemiFunc.InputMouseY());
                float scale = input.AimIsGamepad() ? LookScaleGamepad : LookScaleMouse;
                yaw += look.x * scale;
                pitch = Mathf.Clamp(pitch - look.y * scale, -85f, 85f);
                // These InputManager reads go through the ModalInputPatches prefixes, so they
                // return zero or false while NativeMenu blocks or owns that input.
                var movement = new Vector3(input.GetMovementX(true), 0f, input.GetMovementY(true));
                float vertical = (input.KeyHold(InputKey.Jump, true) ? 1f : 0f) - (input.KeyHold(InputKey.Crouch, true) ? 1f : 0f);
                // Horizontal input is turned by yaw only, so looking up or down never tilts the
                // flight. Jump and Crouch add straight world up or down.
                movement = Quaternion.Euler(0f, yaw, 0f) * movement + Vector3.up * vertical;
                float speed = input.KeyHold(InputKey.Sprint, true) ? SprintSpeed : MoveSpeed;
                // ClampMagnitude stops combined keys from speeding up. Forward, strafe and jump
                // together give length √3 ≈ 1.73, which is cut to 1, so the camera still moves 6
                // (or 12 when sprinting) units per second.
                position += Vector3.ClampMagnitude(movement, 1f) * (speed * Time.unscaledDeltaTime);
            }
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            // The position override, the self-visibility override and the input disable below are
            // each renewed on every Apply call.
            CameraPosition.instance.OverridePosition(position, 0.05f);
            if (UnityEngine.Camera.main) UnityEngine.Camera.main.transform.rotation = rotation;
            if (avatar.localCamera) avatar.localCamera.transform.rotation = rotation;
            if (avatar.playerAvatarVisuals) avatar.playerAvatarVisuals.ShowSelfOverride(0.15f);
            if (body)
            {
                // Another mod or game system still owns the actual body. Do not let
                // our previous saved pose teleport it when that ownership ends.
                if ((body.position - bodyPosition).sqrMagnitude > 0.75f * 0.75f)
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
            // This is intended to apply after PlayerController.Update, so control is
            // suspended in both keyboard/mouse and gamepad-capable cursor paths.
            if (PlayerController.instance)
                PlayerController.instance.InputDisable(0.2f);
        }
        private static bool BeforeAimUpdate()
        {
            var camera = instance;
            // Returning false skips CameraAim.Update while active, so Apply alone drives aim and
            // camera.
            if (camera == null || !camera.Active) return true;
            camera.Apply();
            return false;
        }
        private static void AfterLocalCamera(PlayerLocalCamera __instance)
        {
            var camera = instance;
            // Runs after the vanilla LateUpdate and overwrites the rotation it set this frame.
            if (camera != null && camera.Active) __instance.transform.rotation = camera.Rotation;
        }
        private Quaternion Rotation => Quaternion.Euler(pitch, yaw, 0f);
    }
}
