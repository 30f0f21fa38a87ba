// Not part of the game: the stand-in's network prefabs for a player (the avatar with its parts, and the voice chat), registered in Photon's prefab pool and the local player's controller and camera rig.
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

/// <summary>
/// Builds the player's two network prefabs as inactive templates that survive scene loads and puts
/// them in Photon's DefaultPool resource cache under PlayerAvatar's prefab names, so they must be
/// registered before Photon instantiates a player by those names; a template is rebuilt only when
/// its cache entry is missing or destroyed. BuildAvatar makes every part (health, grabber,
/// cosmetics, a kinematic tumble body with its collider off, a hidden death head) and links each to
/// the avatar and to each other, with the head's cosmetics mirroring the avatar's. CreateLocalRig
/// reuses or builds the controller and camera rig, then points both at the given avatar.
/// </summary>
internal static class PlayerPrefabs
{
    /// <summary>Builds the prefabs once per prefab pool (a reset of the engine or of Photon drops them).</summary>
    internal static void Register()
    {
        var pool = (DefaultPool)PhotonNetwork.PrefabPool;
        if (!pool.ResourceCache.TryGetValue(PlayerAvatar.PrefabName, out GameObject avatar) || !avatar)
            pool.ResourceCache[PlayerAvatar.PrefabName] = BuildAvatar();
        if (!pool.ResourceCache.TryGetValue(PlayerAvatar.VoicePrefabName, out GameObject voice) || !voice)
            pool.ResourceCache[PlayerAvatar.VoicePrefabName] = BuildVoice();
    }

    private static GameObject Template(string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        return root;
    }

    private static GameObject BuildAvatar()
    {
        GameObject root = Template("Player Avatar");
        root.AddComponent<PhotonView>();
        PlayerAvatar avatar = root.AddComponent<PlayerAvatar>();
        PlayerHealth health = root.AddComponent<PlayerHealth>();
        PhysGrabber grabber = root.AddComponent<PhysGrabber>();
        PlayerVisionTarget vision = root.AddComponent<PlayerVisionTarget>();
        PlayerCosmetics cosmetics = root.AddComponent<PlayerCosmetics>();
        CapsuleCollider body = root.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.3f;

        GameObject visualsObject = StandInItems.Child(root, "Visuals", Vector3.zero);
        PlayerAvatarVisuals visuals = visualsObject.AddComponent<PlayerAvatarVisuals>();
        PlayerAvatarRightArm arm = StandInItems.Child(visualsObject, "Right Arm", new Vector3(0.25f, 1.3f, 0f)).AddComponent<PlayerAvatarRightArm>();
        Transform topHead = StandInItems.Child(visualsObject, "Top Head", new Vector3(0f, 1.45f, 0f)).transform;
        PlayerLocalCamera localCamera = StandInItems.Child(root, "Local Camera", new Vector3(0f, 1.5f, 0f)).AddComponent<PlayerLocalCamera>();
        Transform eyes = StandInItems.Child(root, "Vision", new Vector3(0f, 1.5f, 0f)).transform;
        Transform grabPoint = StandInItems.Child(root, "Grab Point", new Vector3(0f, 1.5f, 1f)).transform;

        GameObject tumbleObject = StandInItems.Child(root, "Tumble", Vector3.zero);
        tumbleObject.AddComponent<PhotonView>();
        Rigidbody tumbleBody = tumbleObject.AddComponent<Rigidbody>();
        tumbleBody.isKinematic = true;
        CapsuleCollider tumbleShape = tumbleObject.AddComponent<CapsuleCollider>();
        tumbleShape.center = new Vector3(0f, 0.5f, 0f);
        tumbleShape.height = 1f;
        tumbleShape.radius = 0.3f;
        tumbleShape.enabled = false;
        PhysGrabObject tumbleGrab = tumbleObject.AddComponent<PhysGrabObject>();
        PlayerTumble tumble = tumbleObject.AddComponent<PlayerTumble>();

        GameObject headObject = StandInItems.Child(root, "Death Head", new Vector3(0f, 0.5f, 0f));
        headObject.SetActive(false);
        headObject.AddComponent<PhotonView>();
        headObject.AddComponent<Rigidbody>();
        headObject.AddComponent<SphereCollider>().radius = 0.2f;
        PhysGrabObject headGrab = headObject.AddComponent<PhysGrabObject>();
        PlayerDeathHead head = headObject.AddComponent<PlayerDeathHead>();
        PlayerCosmetics headCosmetics = headObject.AddComponent<PlayerCosmetics>();

        avatar.playerHealth = health;
        avatar.physGrabber = grabber;
        avatar.localCamera = localCamera;
        avatar.playerAvatarVisuals = visuals;
        avatar.playerCosmetics = cosmetics;
        avatar.playerCollider = body;
        avatar.playerTransform = root.transform;
        avatar.tumble = tumble;
        avatar.playerDeathHead = head;
        health.playerAvatar = avatar;
        grabber.playerAvatar = avatar;
        grabber.physGrabPoint = grabPoint;
        vision.playerAvatar = avatar;
        vision.VisionTransform = eyes;
        cosmetics.playerAvatar = avatar;
        visuals.playerAvatar = avatar;
        visuals.playerAvatarRightArm = arm;
        visuals.playerCosmetics = cosmetics;
        visuals.attachPointTopHeadMiddle = topHead;
        localCamera.playerAvatar = avatar;
        tumble.playerAvatar = avatar;
        tumble.physGrabObject = tumbleGrab;
        tumble.rb = tumbleBody;
        tumble.tumbleCollider = tumbleShape;
        head.playerAvatar = avatar;
        head.physGrabObject = headGrab;
        head.playerCosmetics = headCosmetics;
        headCosmetics.playerAvatar = avatar;
        cosmetics.deathHeadCosmetics = headCosmetics;
        return root;
    }

    private static GameObject BuildVoice()
    {
        GameObject root = Template("Voice");
        root.AddComponent<PhotonView>();
        root.AddComponent<PlayerVoiceChat>();
        return root;
    }

    /// <summary>The local player's controller (its moving body, on the Ignore Raycast layer, with the map
    /// tool) and the camera rig that follows it; an existing pair in the scene is reused.</summary>
    internal static void CreateLocalRig(PlayerAvatar avatar, Vector3 position, Quaternion rotation)
    {
        PlayerController controller = PlayerController.instance;
        if (!controller)
        {
            var controllerObject = new GameObject("Player Controller") { layer = 2 };
            controllerObject.transform.SetPositionAndRotation(position, rotation);
            Rigidbody body = controllerObject.AddComponent<Rigidbody>();
            body.constraints = RigidbodyConstraints.FreezeRotation;
            CapsuleCollider shape = controllerObject.AddComponent<CapsuleCollider>();
            shape.center = new Vector3(0f, 0.9f, 0f);
            shape.height = 1.8f;
            shape.radius = 0.3f;
            controller = controllerObject.AddComponent<PlayerController>();
            controllerObject.AddComponent<MapToolController>();
        }
        controller.playerAvatarScript = avatar;
        MapToolController.instance.playerAvatar = avatar;
        controller.Teleport(position, rotation);

        if (!CameraPosition.instance)
        {
            var rig = new GameObject("Camera Rig");
            rig.AddComponent<CameraPosition>();
            var aim = new GameObject("Camera Aim");
            aim.transform.SetParent(rig.transform, false);
            aim.AddComponent<CameraAim>();
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.transform.SetParent(aim.transform, false);
            view.AddComponent<Camera>();
        }
        CameraPosition.instance.playerTransform = controller.transform;
        CameraPosition.instance.transform.position = position + CameraPosition.instance.playerOffset;
        if (CameraAim.Instance) CameraAim.Instance.SetPlayerAim(rotation, true);
    }

    /// <summary>The local player's microphone, on its voice chat object.</summary>
    internal static void AddMicrophone(GameObject voice)
    {
        if (!voice.GetComponent<WebRtcAudioDsp>()) voice.AddComponent<WebRtcAudioDsp>();
    }
}
