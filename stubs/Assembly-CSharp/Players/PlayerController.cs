// Stand-in for the game's PlayerController: the local player's moving body. Each physics step it walks, sprints (spending energy), crouches, crawls under low ceilings and jumps from the game's input, turned to the camera's aim; the local avatar follows it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public const float WalkSpeed = 3f;
    public const float SprintSpeed = 5f;
    public const float CrouchSpeed = 1.5f;
    public const float JumpSpeed = 4.5f;
    /// <summary>Energy spent per second of sprinting, and regained per second otherwise.</summary>
    public const float EnergySprintDrain = 5f;
    public const float EnergyRegain = 2.5f;

    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;

    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    /// <summary>While set, sprinting spends no energy.</summary>
    public bool DebugEnergy;

    public bool Crouching;
    public bool Crawling;
    public bool sprinting;

    /// <summary>Velocity to add at the next physics step (a jump, a push).</summary>
    private Vector3 VelocityImpulse;
    private float inputDisableTimer;
    private bool down;

    public bool InputDisabled => inputDisableTimer > 0f;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
        EnergyCurrent = EnergyStart;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Ignores the player's own movement input for the given seconds.</summary>
    public void InputDisable(float time) => inputDisableTimer = Mathf.Max(inputDisableTimer, time);

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb && !rb.isKinematic)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>Tells every client the crouch and crawl state that Crouching and Crawling hold.</summary>
    public void ChangeState()
    {
        if (playerAvatarScript) playerAvatarScript.SetState(Crouching, Crawling);
    }

    private void Update()
    {
        if (inputDisableTimer > 0f) inputDisableTimer -= Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        PlayerAvatar avatar = playerAvatarScript;
        if (!rb || !avatar) return;
        // A tumbling or dead player's body is held where the tumble (or the death) left it.
        bool held = avatar.isTumbling || avatar.deadSet;
        if (held != down)
        {
            down = held;
            rb.isKinematic = held;
        }
        if (held)
        {
            if (avatar.isTumbling && avatar.tumble) rb.position = avatar.tumble.transform.position;
            return;
        }

        InputManager input = InputManager.instance;
        bool frozen = avatar.playerHealth && avatar.playerHealth.hurtFreeze;
        var move = input && !frozen ? new Vector2(input.GetMovementX(), input.GetMovementY()) : Vector2.zero;
        if (move.sqrMagnitude > 1f) move = move.normalized;
        avatar.InputDirectionRaw = new Vector3(move.x, 0f, move.y);

        bool crouching = input && input.KeyHold(InputKey.Crouch);
        bool crawling = crouching && Physics.CheckSphere(transform.position + Vector3.up * 2.1f, 0.2f,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        if (crouching != Crouching || crawling != Crawling)
        {
            Crouching = crouching;
            Crawling = crawling;
            ChangeState();
        }

        float step = Time.fixedDeltaTime;
        sprinting = !Crouching && input && input.KeyHold(InputKey.Sprint) && move.sqrMagnitude > 0f && EnergyCurrent > 0f;
        if (sprinting && !DebugEnergy) EnergyCurrent = Mathf.Max(0f, EnergyCurrent - EnergySprintDrain * step);
        else if (!sprinting) EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + EnergyRegain * step);

        float yaw = CameraAim.Instance ? CameraAim.Instance.transform.eulerAngles.y : transform.eulerAngles.y;
        Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
        float speed = Crouching ? CrouchSpeed : sprinting ? SprintSpeed : WalkSpeed;
        if (input && !frozen && !Crouching && input.KeyDown(InputKey.Jump) && Grounded())
            VelocityImpulse += Vector3.up * JumpSpeed;

        if (!rb.isKinematic)
        {
            Vector3 velocity = facing * new Vector3(move.x, 0f, move.y) * speed;
            velocity.y = rb.linearVelocity.y;
            rb.linearVelocity = velocity + VelocityImpulse;
        }
        VelocityImpulse = Vector3.zero;
        rb.rotation = facing;
    }

    private bool Grounded() => Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit _, 0.2f,
        LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
}
