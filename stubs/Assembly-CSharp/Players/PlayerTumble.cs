// Stand-in for the game's PlayerTumble: a player knocked off their feet. The tumbling body is a physics object (pushed by forces, grabbable); the host decides when it starts and ends: a tumble lasts at least a second, then the player gets up unless a stun or an override holds them down. Grabbing a standing player knocks them over.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerTumble : MonoBehaviourPun
{
    public const float MinimumTumbleTime = 1f;

    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public Collider tumbleCollider;
    internal PhysGrabObject physGrabObject;

    internal bool isTumbling;
    /// <summary>While on, the player cannot get up by themselves.</summary>
    internal bool tumbleOverride;
    internal float tumbleOverrideTimer;
    internal float tumbleStunTimer;
    internal float tumbleTime;

    private bool Overridden => tumbleOverride || tumbleOverrideTimer > 0f;

    private void Update()
    {
        if (tumbleOverrideTimer > 0f) tumbleOverrideTimer = Mathf.Max(0f, tumbleOverrideTimer - Time.deltaTime);
        if (tumbleStunTimer > 0f) tumbleStunTimer = Mathf.Max(0f, tumbleStunTimer - Time.deltaTime);
        if (!playerAvatar) return;
        if (!isTumbling)
        {
            transform.SetPositionAndRotation(playerAvatar.transform.position, playerAvatar.transform.rotation);
            if (SemiFunc.IsMasterClientOrSingleplayer() && !playerAvatar.deadSet && physGrabObject
                && physGrabObject.playerGrabbing.Count > 0)
                TumbleSet(true, false, false);
            return;
        }
        tumbleTime += Time.deltaTime;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !Overridden && tumbleStunTimer <= 0f && tumbleTime >= MinimumTumbleTime
            && (!physGrabObject || physGrabObject.playerGrabbing.Count == 0))
            TumbleSet(false, false, false);
    }

    /// <summary>Asks the host to start or end the tumble (the host decides at once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(isTumbling, playerInput, false);
        else photonView.RPC(nameof(TumbleRequestRPC), RpcTarget.MasterClient, isTumbling, playerInput);
    }

    [PunRPC]
    private void TumbleRequestRPC(bool isTumbling, bool playerInput)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(isTumbling, playerInput, false);
    }

    /// <summary>The host starts or ends the tumble on every client. Ending it is refused while an override
    /// holds the player down, unless forced (which also lifts the override).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool isTumbling, bool playerInput, bool forced)
    {
        if (!playerAvatar || isTumbling && playerAvatar.deadSet) return;
        if (!isTumbling && Overridden)
        {
            if (!forced) return;
            tumbleOverride = false;
            tumbleOverrideTimer = 0f;
        }
        if (isTumbling == this.isTumbling) return;
        photonView.RPC(nameof(TumbleSetRPC), RpcTarget.All, isTumbling, playerInput);
    }

    [PunRPC]
    private void TumbleSetRPC(bool isTumbling, bool playerInput)
    {
        if (isTumbling == this.isTumbling) return;
        if (isTumbling) StartTumbling();
        else StopTumbling();
    }

    private void StartTumbling()
    {
        isTumbling = true;
        tumbleTime = 0f;
        transform.SetPositionAndRotation(playerAvatar.transform.position, playerAvatar.transform.rotation);
        if (tumbleCollider) tumbleCollider.enabled = true;
        if (rb)
        {
            rb.isKinematic = false;
            rb.linearVelocity = Vector3.zero;
        }
        if (playerAvatar.physGrabber) playerAvatar.physGrabber.ReleaseObject(-1, 0f);
        playerAvatar.SetTumbling(true);
    }

    /// <summary>Ends the tumble on this client: the player stands up where the body lies.</summary>
    internal void StopTumbling()
    {
        if (!isTumbling) return;
        isTumbling = false;
        if (rb)
        {
            rb.linearVelocity = Vector3.zero;
            rb.isKinematic = true;
        }
        if (tumbleCollider) tumbleCollider.enabled = false;
        tumbleStunTimer = 0f;
        if (playerAvatar) playerAvatar.SetTumbling(false);
    }

    /// <summary>Holds the player down (true) or lets them get up again (false).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleOverride(bool active) => tumbleOverride = active;

    /// <summary>Holds the player down for the given seconds; zero ends the hold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = Mathf.Max(0f, time);

    /// <summary>Stuns a tumbling player for the given seconds: they stay down until it ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleStunTime(float time) => tumbleStunTimer = Mathf.Max(0f, time);

    /// <summary>Pushes the tumbling body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleForce(Vector3 force)
    {
        if (isTumbling && rb && !rb.isKinematic) rb.AddForce(force, ForceMode.Impulse);
    }

    /// <summary>Spins the tumbling body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleTorque(Vector3 torque)
    {
        if (isTumbling && rb && !rb.isKinematic) rb.AddTorque(torque, ForceMode.Impulse);
    }
}
