// Stand-in for the game's SemiFunc helpers about players, input and cameras: lookups over the game director's player list, the local player, and the game's input actions read through InputManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

public static partial class SemiFunc
{
    /// <summary>How rare a cosmetic (or a cosmetic box, or a draw token) is, lowest first.</summary>
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        UltraRare,
    }

    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;

    public static PlayerAvatar PlayerGetLocal() => PlayerAvatar.instance;

    /// <summary>Every player's avatar in the level, dead ones included (GameDirector.PlayerList).</summary>
    public static List<PlayerAvatar> PlayerGetAll() =>
        GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static List<PlayerAvatar> PlayerGetList() => PlayerGetAll();

    public static string PlayerGetName(PlayerAvatar player) => player ? player.playerName : null;

    public static string PlayerGetSteamID(PlayerAvatar player) => player ? player.steamID : null;

    /// <summary>The avatar whose PhotonView has that view ID.</summary>
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonId)
    {
        foreach (PlayerAvatar player in PlayerGetAll())
            if (player && player.photonView && player.photonView.ViewID == photonId) return player;
        return null;
    }

    /// <summary>The avatar that the Photon player owns.</summary>
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player photonPlayer)
    {
        if (photonPlayer == null) return null;
        foreach (PlayerAvatar player in PlayerGetAll())
            if (player && player.photonView && player.photonView.OwnerActorNr == photonPlayer.ActorNumber) return player;
        return null;
    }

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamId)
    {
        if (string.IsNullOrEmpty(steamId)) return null;
        foreach (PlayerAvatar player in PlayerGetAll())
            if (player && player.steamID == steamId) return player;
        return null;
    }

    public static PlayerVoiceChat PlayerVoiceChatGetFromPhotonPlayer(Player photonPlayer)
    {
        PlayerAvatar player = PlayerAvatarGetFromPhotonPlayer(photonPlayer);
        return player && player.voiceChat ? player.voiceChat : null;
    }

    public static Camera MainCamera() => Camera.main;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(InputKey key) => InputManager.instance && InputManager.instance.KeyDown(key);

    public static bool InputHold(InputKey key) => InputManager.instance && InputManager.instance.KeyHold(key);

    public static float InputMouseX() => InputManager.instance ? InputManager.instance.GetMouseX() : 0f;

    public static float InputMouseY() => InputManager.instance ? InputManager.instance.GetMouseY() : 0f;
}
