// Stand-in for the game's PlayerAvatar: one player's body in a level, with its parts (health, grab beam, tumble, death head, voice chat, visuals, cosmetics), its spawn, crouch, tumble, death and revival, each sent as an RPC to every client; StandInSpawn creates one for a player.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviourPun
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public bool isLocal;
    public string playerName;
    public string steamID;

    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public Collider playerCollider;
    /// <summary>Where the player's body is.</summary>
    public Transform playerTransform;
    internal PlayerTumble tumble;
    internal PlayerDeathHead playerDeathHead;
    internal PlayerVoiceChat voiceChat;

    internal bool spawned;
    /// <summary>False until the avatar has been spawned at its place in the level.</summary>
    internal bool spawnImpulse;
    internal Vector3 spawnPosition;
    internal Quaternion spawnRotation = Quaternion.identity;

    internal bool deadSet;
    /// <summary>Set once a death has run its course: the body is gone and the death head is out.</summary>
    internal bool isDisabled;
    internal bool isTumbling;
    internal bool isCrouching;
    internal bool isCrawling;

    /// <summary>The local player's movement input (x sideways, z forward).</summary>
    internal Vector3 InputDirectionRaw;
    /// <summary>Round trip to the server in milliseconds, as the owner last reported it.</summary>
    internal int playerPing;

    /// <summary>The level's opening animation has finished on this player's screen.</summary>
    internal bool levelAnimationCompleted;
    /// <summary>The player's outro (the level's end) has finished.</summary>
    internal bool outroDone;

    internal int upgradeCrouchRest;
    internal int upgradeTumbleWings;
    internal int upgradeTumbleClimb;
    internal int upgradeDeathHeadBattery;
    internal int upgradeMapPlayerCount;

    private void Awake()
    {
        if (tumble) tumble.transform.SetParent(null, true);
        if (playerDeathHead) playerDeathHead.transform.SetParent(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) AddToStatsManagerForced();
        // The host places every player that has arrived.
        if (SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
            LevelGenerator.Instance.PlayerSpawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (deadSet && !isDisabled) PlayerDeathDone();
        PlayerController controller = isLocal ? PlayerController.instance : null;
        if (isTumbling && tumble)
            transform.position = tumble.transform.position;
        else if (controller && controller.playerAvatarScript == this && !deadSet)
            transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
        if (!isLocal) return;
        if (PhotonNetwork.InRoom) playerPing = PhotonNetwork.GetPing();
        if (!levelAnimationCompleted && LoadingUI.instance && LoadingUI.instance.LevelAnimationCompleted)
            photonView.RPC(nameof(LoadingLevelAnimationCompletedRPC), RpcTarget.All);
    }

    private void OnDestroy()
    {
        if (tumble) Destroy(tumble.gameObject);
        if (playerDeathHead) Destroy(playerDeathHead.gameObject);
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    /// <summary>Places the avatar (and, for the local player, the controller's body) at once.</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        PlayerController controller = isLocal ? PlayerController.instance : null;
        if (controller && controller.playerAvatarScript == this) controller.Teleport(position, rotation);
        if (tumble && !isTumbling) tumble.transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>The host places the avatar in the level, on every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, Quaternion rotation, bool spawnEffects) =>
        photonView.RPC(nameof(SpawnRPC), RpcTarget.All, position, rotation, spawnEffects);

    [PunRPC]
    private void SpawnRPC(Vector3 position, Quaternion rotation, bool spawnEffects)
    {
        Teleport(position, rotation);
        spawnPosition = position;
        spawnRotation = rotation;
        spawned = true;
        spawnImpulse = true;
    }

    /// <summary>Registers the player with the run's stats (health, upgrades) under its Steam ID.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToStatsManagerForced()
    {
        if (StatsManager.instance && !string.IsNullOrEmpty(steamID)) StatsManager.instance.PlayerAdd(steamID, playerName);
    }

    /// <summary>The player dies, on every client; enemyIndex names the enemy that killed them (-1: none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        photonView.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerDeathRPC(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        if (playerHealth) playerHealth.SetDead();
        if (tumble) tumble.StopTumbling();
        if (physGrabber) physGrabber.ReleaseObject(-1, 0f);
    }

    /// <summary>The frame after a death: the body goes and the death head comes out where it fell.</summary>
    private void PlayerDeathDone()
    {
        isDisabled = true;
        isCrouching = isCrawling = false;
        if (playerAvatarVisuals) playerAvatarVisuals.gameObject.SetActive(false);
        if (playerCollider) playerCollider.enabled = false;
        if (playerDeathHead) playerDeathHead.Appear(transform.position + Vector3.up * 0.5f, transform.rotation);
    }

    /// <summary>Brings a dead player back, on every client, standing where the death head lies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool effect)
    {
        if (!deadSet) return;
        photonView.RPC(nameof(ReviveRPC), RpcTarget.All, effect);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReviveRPC(bool effect)
    {
        if (!deadSet) return;
        Vector3 position = playerDeathHead && playerDeathHead.gameObject.activeSelf
            ? playerDeathHead.transform.position - Vector3.up * 0.5f
            : transform.position;
        deadSet = false;
        isDisabled = false;
        if (playerDeathHead) playerDeathHead.Hide();
        if (playerAvatarVisuals) playerAvatarVisuals.gameObject.SetActive(true);
        if (playerCollider) playerCollider.enabled = !isLocal;
        Teleport(position, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
        if (playerHealth) playerHealth.SetRevived();
    }

    /// <summary>The owner's crouch and crawl state, on every client.</summary>
    public void SetState(bool crouching, bool crawling)
    {
        if (crouching == isCrouching && crawling == isCrawling) return;
        photonView.RPC(nameof(UpdateStateRPC), RpcTarget.All, crouching, crawling);
    }

    [PunRPC]
    private void UpdateStateRPC(bool crouching, bool crawling)
    {
        isCrouching = crouching;
        isCrawling = crawling;
    }

    /// <summary>The tumble turned on or off (PlayerTumble.TumbleSetRPC).</summary>
    internal void SetTumbling(bool tumbling)
    {
        isTumbling = tumbling;
        if (!tumbling && tumble) Teleport(tumble.transform.position, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
    }

    /// <summary>The owner links its voice chat object (by view ID) to this avatar.</summary>
    [PunRPC]
    public void UpdateMyPlayerVoiceChat(int photonViewID, PhotonMessageInfo info)
    {
        if (info.Sender != null && photonView.Owner != null && info.Sender.ActorNumber != photonView.OwnerActorNr) return;
        PhotonView view = PhotonView.Find(photonViewID);
        PlayerVoiceChat chat = view ? view.GetComponent<PlayerVoiceChat>() : null;
        if (!chat) return;
        voiceChat = chat;
        chat.playerAvatar = this;
    }

    /// <summary>The player's opening animation finished on their screen.</summary>
    [PunRPC]
    private void LoadingLevelAnimationCompletedRPC() => levelAnimationCompleted = true;

    /// <summary>The player's outro finished on their screen.</summary>
    [PunRPC]
    private void OutroDoneRPC() => outroDone = true;

    /// <summary>Not part of the game: the player has died (for the game director's team wipe).</summary>
    internal bool StandInIsDead => deadSet;

    // --- The stand-in's own entry (not part of the game) ---

    public const string PrefabName = "PlayerAvatar";
    public const string VoicePrefabName = "Voice";

    /// <summary>
    /// Not part of the game: creates a player's avatar at a place, as the game's network instantiation
    /// does: the local player's through PhotonNetwork.Instantiate (with the local controller and camera
    /// rig), a remote player's as received from that player (PhotonStandIn.ReceiveInstantiate), and,
    /// outside a room, a single player's with room view IDs. In a room it also creates the player's
    /// voice chat and links it. The avatar is added to GameDirector.PlayerList and returned; it is
    /// spawned (PlayerAvatar.Spawn) by the level's PlayerSpawn when its Start runs.
    /// </summary>
    public static PlayerAvatar StandInSpawn(Player owner, Vector3 position, Quaternion rotation)
    {
        PlayerPrefabs.Register();
        bool online = PhotonNetwork.InRoom && owner != null;
        bool local = owner == null || owner.IsLocal;
        GameObject created;
        if (!online)
        {
            created = PhotonNetwork.PrefabPool.Instantiate(PrefabName, position, rotation);
            foreach (PhotonView view in created.GetComponentsInChildren<PhotonView>(true)) PhotonNetwork.AllocateViewID(view);
        }
        else
        {
            created = local
                ? PhotonNetwork.Instantiate(PrefabName, position, rotation)
                : PhotonStandIn.ReceiveInstantiate(owner, PrefabName, position, rotation);
        }
        PlayerAvatar avatar = created.GetComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.playerName = owner != null && !string.IsNullOrEmpty(owner.NickName) ? owner.NickName : Steamworks.SteamClient.Name;
        avatar.steamID = owner != null && !string.IsNullOrEmpty(owner.UserId) ? owner.UserId
            : Steamworks.SteamClient.SteamId.Value != 0 ? Steamworks.SteamClient.SteamId.Value.ToString() : null;
        avatar.spawnPosition = position;
        avatar.spawnRotation = rotation;
        if (local)
        {
            instance = avatar;
            if (avatar.playerCollider) avatar.playerCollider.enabled = false;
            PlayerPrefabs.CreateLocalRig(avatar, position, rotation);
        }
        if (!created.activeSelf) created.SetActive(true);
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(avatar)) GameDirector.instance.PlayerList.Add(avatar);
        if (online)
        {
            GameObject voice = local
                ? PhotonNetwork.Instantiate(VoicePrefabName, position, rotation)
                : PhotonStandIn.ReceiveInstantiate(owner, VoicePrefabName, position, rotation);
            if (local) PlayerPrefabs.AddMicrophone(voice);
            int voiceView = voice.GetComponent<PhotonView>().ViewID;
            if (local) avatar.photonView.RPC(nameof(UpdateMyPlayerVoiceChat), RpcTarget.AllBuffered, voiceView);
            else PhotonStandIn.ReceiveRpc(owner, avatar.photonView.ViewID, nameof(UpdateMyPlayerVoiceChat), voiceView);
        }
        if (local) avatar.playerCosmetics.LoadFromProfile();
        else avatar.playerCosmetics.SetupColors(false, PlayerCosmetics.DefaultColors(owner?.ActorNumber ?? 0));
        return avatar;
    }
}
