// Stand-in for the game's PlayerHealth: a player's health and maximum (100 plus the run's health upgrades), kept in the run's stats; damage down to death, heals up to the maximum, and the short freeze a hit gives. Changes reach every client through UpdateHealthRPC.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerHealth : MonoBehaviourPun
{
    public const int BaseHealth = 100;
    public const float HurtFreezeTime = 0.1f;

    public PlayerAvatar playerAvatar;

    internal int health = BaseHealth;
    internal int maxHealth = BaseHealth;
    /// <summary>True once health has been read from the run's stats (or set by the host).</summary>
    internal bool healthSet;
    /// <summary>A hit holds the player still until the timer runs out.</summary>
    internal bool hurtFreeze;
    internal float hurtFreezeTimer;

    private void Start()
    {
        if (healthSet) return;
        string id = playerAvatar ? playerAvatar.steamID : null;
        StatsManager stats = StatsManager.instance;
        if (stats && !string.IsNullOrEmpty(id))
        {
            maxHealth = BaseHealth + stats.GetPlayerMaxHealth(id);
            int stored = stats.GetPlayerHealth(id);
            health = stored > 0 ? Mathf.Min(stored, maxHealth) : maxHealth;
        }
        healthSet = true;
    }

    private void Update()
    {
        if (!hurtFreeze) return;
        hurtFreezeTimer -= Time.deltaTime;
        if (hurtFreezeTimer <= 0f)
        {
            hurtFreeze = false;
            hurtFreezeTimer = 0f;
        }
    }

    /// <summary>Takes damage; at zero the player dies, unless savingGrace leaves one point the first time
    /// a hit would kill from above one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || !playerAvatar || playerAvatar.deadSet || !healthSet) return;
        int left = health - damage;
        if (left <= 0 && savingGrace && health > 1) left = 1;
        HurtFreezeOverride(HurtFreezeTime);
        SetHealth(Mathf.Max(0, left), maxHealth, true);
        if (left <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    /// <summary>Holds the player still (no walking) for the given seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtFreezeOverride(float time)
    {
        hurtFreeze = true;
        hurtFreezeTimer = Mathf.Max(hurtFreezeTimer, time);
    }

    /// <summary>Someone else heals this player (the host, a station, an item): health rises by amount, up to
    /// the maximum. A dead player is not healed.</summary>
    public void HealOther(int amount, bool effect)
    {
        if (amount <= 0 || !playerAvatar || playerAvatar.deadSet || !healthSet) return;
        SetHealth(Mathf.Min(maxHealth, health + amount), maxHealth, effect);
    }

    private void SetHealth(int value, int maximum, bool effect)
    {
        if (photonView && photonView.ViewID != 0) photonView.RPC(nameof(UpdateHealthRPC), RpcTarget.All, value, maximum, effect, false);
        else UpdateHealthRPC(value, maximum, effect, false);
    }

    /// <summary>Sets health and maximum on this client; the host also keeps health in the run's stats.</summary>
    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool fromDeath)
    {
        maxHealth = Mathf.Max(1, healthMax);
        health = Mathf.Clamp(healthNew, 0, maxHealth);
        healthSet = true;
        string id = playerAvatar ? playerAvatar.steamID : null;
        if (!fromDeath && SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance && !string.IsNullOrEmpty(id))
            StatsManager.instance.SetPlayerHealth(id, health, false);
    }

    /// <summary>PlayerDeathRPC: no health left.</summary>
    internal void SetDead()
    {
        health = 0;
        hurtFreeze = false;
        hurtFreezeTimer = 0f;
    }

    /// <summary>ReviveRPC: back with one point of health.</summary>
    internal void SetRevived() => health = 1;
}
