// Stand-in for the game's ItemUpgrade: an upgrade item that, once a player switches it on, gives that player one level of the upgrade its ItemUpgradePlayer component names (a health upgrade also raises the player's health by 20) and is used up.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemUpgrade : MonoBehaviour
{
    /// <summary>The upgrade each component stands for, by the name the stats use (playerUpgrade + name).</summary>
    internal static readonly Dictionary<Type, string> Upgrades = new Dictionary<Type, string>
    {
        [typeof(ItemUpgradePlayerHealth)] = "Health",
        [typeof(ItemUpgradePlayerEnergy)] = "Stamina",
        [typeof(ItemUpgradePlayerGrabStrength)] = "Strength",
        [typeof(ItemUpgradePlayerSprintSpeed)] = "Speed",
        [typeof(ItemUpgradePlayerGrabRange)] = "Range",
        [typeof(ItemUpgradePlayerExtraJump)] = "ExtraJump",
        [typeof(ItemUpgradePlayerGrabThrow)] = "Throw",
        [typeof(ItemUpgradePlayerTumbleLaunch)] = "Launch",
        [typeof(ItemUpgradePlayerCrouchRest)] = "CrouchRest",
        [typeof(ItemUpgradePlayerTumbleClimb)] = "TumbleClimb",
        [typeof(ItemUpgradePlayerTumbleWings)] = "TumbleWings",
        [typeof(ItemUpgradeDeathHeadBattery)] = "DeathHeadBattery",
        [typeof(ItemUpgradeMapPlayerCount)] = "MapPlayerCount",
    };

    public bool isPlayerUpgrade = true;

    private ItemToggle itemToggle;
    private bool upgradeDone;

    private void Awake() => itemToggle = GetComponent<ItemToggle>();

    /// <summary>The upgrade this item gives; null when it carries no upgrade component.</summary>
    public string UpgradeName
    {
        get
        {
            foreach (var pair in Upgrades)
                if (GetComponent(pair.Key)) return pair.Value;
            return null;
        }
    }

    private void Update()
    {
        if (!upgradeDone && itemToggle && itemToggle.toggleState && SemiFunc.IsMasterClientOrSingleplayer()) PlayerUpgrade();
    }

    /// <summary>On the host: the player who switched the item on gets the upgrade, and the item is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerUpgrade()
    {
        if (upgradeDone || !itemToggle || !isPlayerUpgrade || !PunManager.instance) return;
        string upgrade = UpgradeName;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.PlayerTogglePhotonID);
        string steamId = SemiFunc.PlayerGetSteamID(player);
        if (upgrade == null || string.IsNullOrEmpty(steamId)) return;
        PunManager.instance.UpgradePlayer(upgrade, steamId);
        if (upgrade == "Health" && player.playerHealth)
        {
            int maximum = 100 + StatsManager.instance.GetPlayerMaxHealth(steamId);
            int health = Mathf.Min(player.playerHealth.health + 20, maximum);
            if (GameManager.Multiplayer() && player.photonView && player.photonView.ViewID != 0)
                player.photonView.RPC("UpdateHealthRPC", RpcTarget.All, health, maximum, false, false);
            else player.playerHealth.UpdateHealthRPC(health, maximum, false, false);
        }
        upgradeDone = true;
        if (GameManager.Multiplayer() && GetComponent<PhotonView>() is PhotonView view && view && view.ViewID != 0) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
