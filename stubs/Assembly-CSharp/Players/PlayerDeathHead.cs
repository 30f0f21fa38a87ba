// Stand-in for the game's PlayerDeathHead: what is left of a dead player, a grabbable head that comes out (in half a second) where the player fell; the host marks it seen once a living teammate comes near it.
using UnityEngine;

public partial class PlayerDeathHead : MonoBehaviour
{
    public const float SeenDistance = 8f;
    /// <summary>Seconds the head takes to come out.</summary>
    public const float AppearTime = 0.5f;

    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;
    internal PhysGrabObject physGrabObject;
    /// <summary>A living teammate has seen the head (the host decides).</summary>
    internal bool serverSeen;
    /// <summary>Seconds left until the head is fully out (ready to revive from); zero once it is.</summary>
    internal float triggeredTimer;

    /// <summary>PlayerAvatar's death: the head appears at the place.</summary>
    internal void Appear(Vector3 position, Quaternion rotation)
    {
        serverSeen = false;
        triggeredTimer = AppearTime;
        transform.SetPositionAndRotation(position, rotation);
        gameObject.SetActive(true);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body && !body.isKinematic) body.linearVelocity = Vector3.zero;
    }

    /// <summary>PlayerAvatar's revival: the head goes away.</summary>
    internal void Hide() => gameObject.SetActive(false);

    private void Update()
    {
        if (triggeredTimer > 0f) triggeredTimer = Mathf.Max(0f, triggeredTimer - Time.deltaTime);
        if (serverSeen || !playerAvatar || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Vector3 head = transform.position;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            if (!player || player == playerAvatar || player.deadSet || player.isDisabled) continue;
            Vector3 eyes = player.transform.position + Vector3.up * 1.5f;
            if ((eyes - head).sqrMagnitude > SeenDistance * SeenDistance) continue;
            serverSeen = true;
            return;
        }
    }
}
