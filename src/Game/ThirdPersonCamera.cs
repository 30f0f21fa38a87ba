/*
 * Gives the local player an over-the-shoulder view by taking over CameraPosition's position
 * override each frame from a prefix on its Update, and bends PhysGrabber's ray so grabbing targets
 * the screen centre rather than the player's forward. Install must run first: it binds the field
 * accessors, applies both patches and sets the static instance that the static patch methods route
 * through. Ownership of the override is tracked by ownedCamera and lastTarget, so the camera
 * yields whenever another system sets its own override.
 */
namespace RoomTools.Game;

using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

internal sealed class ThirdPersonCamera {
	/// <summary>
	/// Distances are in tenths of a metre: the default 30 means 3 m.
	/// </summary>
	internal const int MinimumDistance = 10;
	internal const int MaximumDistance = 45;
	private const float CameraRadius = 0.18f;
	private const float MinimumClearDistance = 0.4f;
	private static ThirdPersonCamera? instance;
	private static AccessTools.FieldRef<CameraPosition, bool> overrideActive = null!;
	private static AccessTools.FieldRef<CameraPosition, Vector3> overrideTarget = null!;
	private static AccessTools.FieldRef<CameraPosition, float> overrideTimer = null!;
	private static AccessTools.FieldRef<PhysGrabber, LayerMask> grabMask = null!;
	private static AccessTools.FieldRef<PlayerAvatarVisuals, PlayerAvatarRightArm> rightArm = null!;
	private CameraPosition? ownedCamera;
	private Vector3 lastTarget;
	private float clearDistance;
	private bool active;
	private readonly int terrain = LayerMask.GetMask("Default", "Ground", "Wall", "StaticGrabObject", "PhysGrabObjectHinge");
	/// <summary>
	/// Reused hit buffer for the grab raycast; hits beyond 24 are dropped.
	/// </summary>
	private readonly RaycastHit[] selectionHits = new RaycastHit[24];
	internal ThirdPersonCamera(ConfigFile config) {
		Enabled = config.Bind("ThirdPerson", "Enabled", false, "Allow the third-person shortcut during gameplay.");
		Distance = config.Bind("ThirdPerson", "DistanceDecimeters", 30,
			new ConfigDescription("Third-person camera distance in tenths of a meter.",
				new AcceptableValueRange<int>(MinimumDistance, MaximumDistance)));
		Shortcut = config.Bind("Input", "ToggleThirdPerson", new KeyboardShortcut(KeyCode.V));
	}
	internal ConfigEntry<bool> Enabled { get; }
	internal ConfigEntry<int> Distance { get; }
	internal ConfigEntry<KeyboardShortcut> Shortcut { get; }
	internal bool Active => active;
	internal bool Available => instance == this;
	internal void SetEnabled(bool enabled) {
		Enabled.Value = enabled;
		if (!enabled) {
			active = false;
			Reset();
		}
	}
	/// <summary>
	/// Returns whether the toggle took effect, not the new state.
	/// </summary>
	internal bool Toggle() {
		if (!Available || !Enabled.Value || !CanUse(CameraPosition.instance)) return false;
		active = !active;
		if (!active) Reset();
		return true;
	}
	internal void Install(Harmony harmony) {
		overrideActive = AccessTools.FieldRefAccess<CameraPosition, bool>("overridePositionActive");
		overrideTarget = AccessTools.FieldRefAccess<CameraPosition, Vector3>("overridePositionTarget");
		overrideTimer = AccessTools.FieldRefAccess<CameraPosition, float>("overridePositionTimer");
		grabMask = AccessTools.FieldRefAccess<PhysGrabber, LayerMask>("mask");
		rightArm = AccessTools.FieldRefAccess<PlayerAvatarVisuals, PlayerAvatarRightArm>("playerAvatarRightArm");
		harmony.Patch(original: AccessTools.DeclaredMethod(typeof(CameraPosition), "Update"),
			prefix: new HarmonyMethod(typeof(ThirdPersonCamera), nameof(BeforeCameraUpdate)));
		harmony.Patch(original: AccessTools.DeclaredMethod(typeof(PhysGrabber), "RayCheck", new[] { typeof(bool) }),
			transpiler: new HarmonyMethod(typeof(ThirdPersonCamera), nameof(AlignGrabRay)));
		instance = this;
	}
	internal void Reset() {
		// The override timer is zeroed only while the override is still this camera's, so another
		// system's override is left alone.
		if (Owns(ownedCamera)) overrideTimer(ownedCamera!) = 0f;
		ownedCamera = null;
		clearDistance = 0f;
	}
	internal void Uninstall() {
		Reset();
		if (instance == this) instance = null;
	}
	private bool Owns(CameraPosition? camera) =>
		camera && camera == ownedCamera && overrideActive(camera) && overrideTarget(camera).Equals(lastTarget);
	private static void BeforeCameraUpdate(CameraPosition __instance) => instance?.UpdateCamera(__instance);
	private static bool CanUse(CameraPosition camera) {
		var controller = PlayerController.instance;
		var avatar = controller ? controller.playerAvatarScript : null;
		var aim = CameraAim.Instance;
		var playerTransform = camera ? camera.playerTransform : null;
		// Requires a living local avatar in the main game state, with the map closed or only shown
		// as the overlay, the Map input not held and no vehicle in use.
		return instance is not null && camera && camera.isActiveAndEnabled && aim && playerTransform &&
			SceneItems.CanRead && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main &&
			avatar && avatar == PlayerAvatar.instance && PlayerRoster.GetLife(avatar) == PlayerLife.Alive &&
			avatar.localCamera && avatar.playerAvatarVisuals && rightArm(avatar.playerAvatarVisuals) &&
			AudioManager.instance && LevelGenerator.Instance && (!Map.Instance || !Map.Instance.Active || MapOverlayState.Active) &&
			!SemiFunc.InputHold(InputKey.Map) && !ItemVehicle.GetVehicleForPlayer(avatar);
	}
	private void UpdateCamera(CameraPosition camera) {
		if (camera != CameraPosition.instance) return;
		if (!Enabled.Value || !active || !CanUse(camera)) {
			Reset();
			return;
		}
		var avatar = PlayerAvatar.instance;
		var aim = CameraAim.Instance;
		var playerTransform = camera.playerTransform;
		// Another system overrode the camera, so give way.
		if (overrideActive(camera) && !Owns(camera)) {
			Reset();
			return;
		}
		// Pivot point: the player transform plus the camera offset, converted through the parent
		// when there is one.
		var start = playerTransform.parent
			? playerTransform.parent.TransformPoint(playerTransform.localPosition + camera.playerOffset)
			: playerTransform.position + camera.playerOffset;
		// Back along the aim by the configured distance plus 0.4 m to the right; for 30 that is 3
		// m back, about 3.03 m in total.
		var desired = -aim.transform.forward * (Distance.Value * 0.1f) + aim.transform.right * MinimumClearDistance;
		var direction = desired.normalized;
		var distance = desired.magnitude;
		// If the pivot sphere already overlaps terrain there is no room, so the distance becomes 0
		// and the next check resets.
		if (Physics.CheckSphere(start, CameraRadius, terrain, QueryTriggerInteraction.Ignore))
			distance = 0f;
		else if (Physics.SphereCast(start, CameraRadius, direction, out var hit, distance, terrain,
				QueryTriggerInteraction.Ignore)) {
			// Stops 0.08 m short of the hit so the sphere does not rest against the surface.
			distance = Mathf.Max(0f, hit.distance - 0.08f);
		}
		if (distance < MinimumClearDistance) {
			Reset();
			return;
		}
		// While owned, the distance grows toward the free space at 7 m per unscaled second but
		// snaps inward at once when a wall is closer; a fresh start opens at no more than 0.7 m.
		// Example: clear 1.0, free 3.03, frame time 0.02 gives 1.14.
		clearDistance = Owns(camera) ? Mathf.Min(distance, Mathf.MoveTowards(clearDistance, distance, Time.unscaledDeltaTime * 7f))
			: Mathf.Min(distance, 0.7f);
		lastTarget = start + direction * clearDistance;
		camera.OverridePosition(lastTarget, 0.12f);
		// Recorded after writing the override so Owns matches on the next frame.
		ownedCamera = camera;
		avatar.playerAvatarVisuals.ShowSelfOverride(0.12f);
	}
	/// <summary>
	/// Finds the call to GetOverrideTransform and expects the Transform.forward getter three
	/// instructions later. That getter becomes ldarg.0, pushing the grabber beside the Transform
	/// already on the stack, and the inserted GrabDirection call consumes both and leaves a Vector3
	/// exactly as forward did. A missing pattern throws so patching fails rather than emitting a
	/// broken method.
	/// </summary>
	private static IEnumerable<CodeInstruction> AlignGrabRay(IEnumerable<CodeInstruction> source) {
		var instructions = source.ToList();
		var cameraOrigin = AccessTools.Method(typeof(PlayerLocalCamera), nameof(PlayerLocalCamera.GetOverrideTransform));
		var getForward = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));
		var match = instructions.FindIndex(instruction => instruction.Calls(cameraOrigin));
		var direction = match + 3;
		if (match < 0 || direction >= instructions.Count || !instructions[direction].Calls(getForward))
			throw new System.InvalidOperationException("Could not locate the native grab ray direction.");
		var replacement = instructions[direction];
		replacement.opcode = OpCodes.Ldarg_0;
		replacement.operand = null;
		instructions.Insert(direction + 1, CodeInstruction.Call(typeof(ThirdPersonCamera), nameof(GrabDirection)));
		return instructions;
	}
	private static Vector3 GrabDirection(Transform origin, PhysGrabber grabber) {
		var server = instance;
		// Native forward is kept unless this camera owns the view and the grabber is the local
		// one.
		if (server is null || !server.Owns(CameraPosition.instance) || !server.Enabled.Value || grabber != PhysGrabber.instance) return origin.forward;
		var camera = Camera.main;
		if (!camera) return origin.forward;
		var view = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
		// Moves the ray start forward to the point level with the grab origin, clamped at 0, so
		// objects between the camera and the player are not picked.
		var travel = Mathf.Max(0f, Vector3.Dot(origin.position - view.origin, view.direction));
		var aim = view.GetPoint(travel);
		var range = Mathf.Max(10f, grabber.grabRange);
		var count = Physics.RaycastNonAlloc(new Ray(aim, view.direction), server.selectionHits, range, grabMask(grabber),
			QueryTriggerInteraction.Ignore);
		var target = aim + view.direction * range;
		// RaycastNonAlloc returns hits in no particular order, so the loop keeps the nearest hit
		// that is not the grabber's own avatar.
		for (var index = 0; index < count; index++) {
			var hit = server.selectionHits[index];
			if (hit.distance >= range || hit.collider.GetComponentInParent<PlayerAvatar>() == grabber.playerAvatar) continue;
			range = hit.distance;
			target = hit.point;
		}
		var aimed = target - origin.position;
		// Aims from the grab origin to the chosen point; under 1 cm apart, the native forward is
		// used.
		return aimed.sqrMagnitude > 0.0001f ? aimed.normalized : origin.forward;
	}
}
