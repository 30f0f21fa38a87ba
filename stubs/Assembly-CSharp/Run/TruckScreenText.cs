// Stand-in for the game's TruckScreenText: the truck's screen and its chat box; a player grabbing the screen sends a chat message, which the screen types out for everyone and which starts the truck (leaving the truck for the next level, leaving the shop, or leaving a level whose extraction is complete).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class TruckScreenText : MonoBehaviourPun
{
    public enum PlayerChatBoxState
    {
        Idle,
        Typing,
        /// <summary>Locked while the truck leaves and those left outside are lost.</summary>
        LockedDestroySlackers,
        LockedStartingTruck,
    }

    public static TruckScreenText instance;

    /// <summary>Characters the screen types per second.</summary>
    public float typingSpeed = 40f;

    public StaticGrabObject staticGrabObject;

    /// <summary>The message being typed into the chat box.</summary>
    public string chatMessage = string.Empty;

    /// <summary>The lines shown on the screen, oldest first; the last one may still be typing out.</summary>
    public List<string> lines = new List<string>();

    private PlayerChatBoxState playerChatBoxState;
    /// <summary>True while the screen types out a message.</summary>
    private bool isTyping;
    private readonly Queue<string> pending = new Queue<string>();
    private string typingLine = string.Empty;
    private float typed;

    /// <summary>Not part of the game: the screen in a truck.</summary>
    internal static TruckScreenText StandInCreate(Transform truck, Vector3 localPosition, int viewId)
    {
        var holder = new GameObject("Truck Screen") { layer = LayerMask.NameToLayer("StaticGrabObject") };
        holder.transform.SetParent(truck, false);
        holder.transform.localPosition = localPosition;
        holder.AddComponent<PhotonView>().ViewID = viewId;
        TruckScreenText screen = holder.AddComponent<TruckScreenText>();
        holder.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 0.1f);
        screen.staticGrabObject = holder.AddComponent<StaticGrabObject>();
        return screen;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private bool Online => GameManager.Multiplayer() && photonView && photonView.ViewID != 0;

    /// <summary>Sends the typed chat message under a player's name; on the host, the truck then starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string playerName)
    {
        if (playerChatBoxState != PlayerChatBoxState.Idle && playerChatBoxState != PlayerChatBoxState.Typing) return;
        string message = chatMessage;
        chatMessage = string.Empty;
        MessageSendCustom(playerName, message, 0);
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RunManager.instance) return;
        if (SemiFunc.RunIsLevel() && !(RoundDirector.instance && RoundDirector.instance.AllExtractionPointsCompleted)) return;
        PlayerChatBoxStateUpdate(PlayerChatBoxState.LockedStartingTruck);
        RunManager.instance.ChangeLevel(SemiFunc.RunIsLevel(), false);
    }

    /// <summary>A guest's client sends what its player, holding the screen, typed: the master sends it under that player's name.</summary>
    [PunRPC]
    private void ChatMessageSendRPC(string message, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _info.Sender == null) return;
        PlayerAvatar sender = SemiFunc.PlayerGetList().Find(avatar => avatar && avatar.photonView && avatar.photonView.OwnerActorNr == _info.Sender.ActorNumber);
        if (!sender || !sender.physGrabber) return;
        staticGrabObject.GrabStarted(sender.physGrabber);
        chatMessage = message;
        ChatMessageSend(sender.playerName);
        staticGrabObject.GrabEnded(sender.physGrabber);
    }

    /// <summary>Has the screen type a message for everyone (typingSpeedIndex 0: the normal speed).</summary>
    public void MessageSendCustom(string playerName, string message, int typingSpeedIndex)
    {
        if (Online) photonView.RPC(nameof(MessageSendCustomRPC), RpcTarget.All, playerName, message, typingSpeedIndex);
        else MessageSendCustomRPC(playerName, message, typingSpeedIndex);
    }

    [PunRPC]
    private void MessageSendCustomRPC(string playerName, string message, int typingSpeedIndex)
    {
        pending.Enqueue(string.IsNullOrEmpty(playerName) ? message : playerName + ": " + message);
        isTyping = true;
    }

    public void PlayerChatBoxStateUpdate(PlayerChatBoxState state)
    {
        if (Online) photonView.RPC(nameof(PlayerChatBoxStateUpdateRPC), RpcTarget.All, state);
        else PlayerChatBoxStateUpdateRPC(state);
    }

    [PunRPC]
    private void PlayerChatBoxStateUpdateRPC(PlayerChatBoxState state) => playerChatBoxState = state;

    public void PlayerChatBoxStateUpdateToLockedDestroySlackers() => PlayerChatBoxStateUpdate(PlayerChatBoxState.LockedDestroySlackers);

    /// <summary>Types the queued messages out, one after the other.</summary>
    private void Update()
    {
        if (!isTyping) return;
        if (typingLine.Length == 0)
        {
            typingLine = pending.Dequeue();
            typed = 0f;
            lines.Add(string.Empty);
        }
        typed += typingSpeed * Time.deltaTime;
        int shown = Mathf.Min(typingLine.Length, Mathf.FloorToInt(typed));
        lines[lines.Count - 1] = typingLine.Substring(0, shown);
        if (shown < typingLine.Length) return;
        typingLine = string.Empty;
        isTyping = pending.Count > 0;
    }
}
