// Stand-in for the game's HurtCollider: a zone that hurts what is in it, each target at most once per
// cooldown: players lose health, enemies are hurt, objects are hit. A death pit kills players and
// destroys objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HurtCollider : MonoBehaviour
{
    public enum HitType
    {
        Player,
        Enemy,
        Phys,
        DeathPit,
    }

    /// <summary>The enemy this collider belongs to, which it never hurts.</summary>
    public Enemy enemyHost;
    public bool deathPit;
    public bool playerLogic = true;
    public bool enemyLogic;
    public bool physLogic = true;
    public int playerDamage = 10;
    public int enemyDamage = 10;
    /// <summary>Value a hit takes from a valuable.</summary>
    public float physDamage = 100f;
    public float hitCooldown = 0.5f;
    private readonly Dictionary<GameObject, float> hitTimes = new Dictionary<GameObject, float>();
    private Collider zone;

    private void Awake() => zone = GetComponent<Collider>();

    /// <summary>True when the target may be hit now; a hit starts its cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHit(GameObject hitObject, HitType hitType)
    {
        if (!hitObject) return false;
        if (enemyHost && hitObject.transform.IsChildOf(enemyHost.EnemyParent ? enemyHost.EnemyParent.transform : enemyHost.transform)) return false;
        if (hitTimes.TryGetValue(hitObject, out float last) && Time.time - last < hitCooldown) return false;
        hitTimes[hitObject] = Time.time;
        return true;
    }

    private void Update()
    {
        if (!zone || !zone.enabled || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Bounds bounds = zone.bounds;
        if (playerLogic)
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                if (player && !player.isDisabled && bounds.Contains(player.transform.position + Vector3.up * 0.5f)
                    && CanHit(player.gameObject, HitType.Player))
                    player.playerHealth.Hurt(deathPit ? 999 : playerDamage, !deathPit);
        var handled = new HashSet<GameObject>();
        foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        {
            if (other == zone) continue;
            if (enemyLogic && other.GetComponentInParent<Enemy>() is { } enemy && enemy != enemyHost && handled.Add(enemy.gameObject))
            {
                if (enemy.Health && CanHit(enemy.gameObject, HitType.Enemy))
                    enemy.Health.Hurt(deathPit ? enemy.Health.health : enemyDamage, transform.forward);
                continue;
            }
            if (!physLogic || other.GetComponentInParent<PhysGrabObject>() is not { } obj || obj.dead || obj.isEnemy || !handled.Add(obj.gameObject)) continue;
            if (!CanHit(obj.gameObject, HitType.Phys)) continue;
            if (deathPit) obj.DestroyPhysGrabObject();
            else if (obj.impactDetector && obj.isValuable) obj.impactDetector.Break(physDamage, obj.centerPoint, 3, false);
        }
    }
}
