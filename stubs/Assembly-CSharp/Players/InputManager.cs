// Stand-in for the game's InputManager: the game's actions read from the stand-in keyboard and mouse (UnityEngine.Input), through one key binding per action. The stand-in has no gamepad and no scroll wheel, so their readings stay at rest.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;

    /// <summary>The key each action reads.</summary>
    public readonly Dictionary<InputKey, KeyCode> bindings = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Forward] = KeyCode.W,
        [InputKey.Back] = KeyCode.S,
        [InputKey.Left] = KeyCode.A,
        [InputKey.Right] = KeyCode.D,
        [InputKey.Jump] = KeyCode.Space,
        [InputKey.Crouch] = KeyCode.LeftControl,
        [InputKey.Sprint] = KeyCode.LeftShift,
        [InputKey.Grab] = KeyCode.Mouse0,
        [InputKey.Map] = KeyCode.Tab,
        [InputKey.Tab] = KeyCode.Tab,
        [InputKey.Esc] = KeyCode.Escape,
        [InputKey.Interact] = KeyCode.E,
    };

    /// <summary>Degrees of aim per pixel of mouse movement.</summary>
    public float mouseSensitivity = 0.1f;

    private Vector3 mousePositionPrevious;
    private Vector2 mouseDelta;

    private void Awake()
    {
        instance = this;
        mousePositionPrevious = Input.mousePosition;
    }

    private void Update()
    {
        Vector3 position = Input.mousePosition;
        mouseDelta = new Vector2(position.x - mousePositionPrevious.x, position.y - mousePositionPrevious.y);
        mousePositionPrevious = position;
    }

    /// <summary>True while the local player's input is disabled (PlayerController.InputDisable).</summary>
    private static bool Disabled(bool ignoreDisable) =>
        !ignoreDisable && PlayerController.instance && PlayerController.instance.InputDisabled;

    private KeyCode Key(InputKey key) => bindings.TryGetValue(key, out KeyCode code) ? code : KeyCode.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) => Input.GetKeyDown(Key(key));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyUp(InputKey key) => Input.GetKeyUp(Key(key));

    /// <summary>ignoreDisable reads the key even while the player's input is disabled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key, bool ignoreDisable = false) => !Disabled(ignoreDisable) && Input.GetKey(Key(key));

    private float Axis(InputKey negative, InputKey positive, bool ignoreDisable) =>
        (KeyHold(positive, ignoreDisable) ? 1f : 0f) - (KeyHold(negative, ignoreDisable) ? 1f : 0f);

    /// <summary>Walking sideways, -1 (left) to 1 (right); ignoreDisable reads it even while the player's
    /// input is disabled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementX(bool ignoreDisable = false) => Axis(InputKey.Left, InputKey.Right, ignoreDisable);

    /// <summary>Walking forward (1) or back (-1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementY(bool ignoreDisable = false) => Axis(InputKey.Back, InputKey.Forward, ignoreDisable);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetMovement() => new Vector2(GetMovementX(), GetMovementY());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseX() => mouseDelta.x * mouseSensitivity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseY() => mouseDelta.y * mouseSensitivity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetRawMouseDelta() => mouseDelta;

    /// <summary>The stand-in mouse has no wheel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetScrollY() => 0f;

    public bool AimIsGamepad() => false;

    /// <summary>The stand-in has no gamepad: its sticks are at rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GamepadAimDeltaGet() => Vector2.zero;

    /// <summary>Looking around while the grab beam holds the cursor: the mouse's movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GrabCursorLookGet() => new Vector2(GetMouseX(), GetMouseY());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float VehicleThrottleGet() => GetMovementY();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float VehicleSteeringGet() => GetMovementX();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float VehicleGamepadLookGet() => GamepadAimDeltaGet().x;

    /// <summary>Menu navigation with the arrow keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetUINavigate() => new Vector2(
        (Input.GetKeyDown(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1f : 0f),
        (Input.GetKeyDown(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKeyDown(KeyCode.DownArrow) ? 1f : 0f));

    /// <summary>A menu click made with the keyboard (Return) in this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUIClickFromKeyboardThisFrame() => Input.GetKeyDown(KeyCode.Return);
}
