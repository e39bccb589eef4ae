/*
 * In Awake, searches all loaded ItemDrops for an arrow whose projectile name appears in this
 * object's name, and keeps that prefab. CustomSpawnOnHit first applies the original projectile's
 * hit filters and the spawn-chance setting. It then creates that arrow at the projectile's spawn
 * offset and rotation, sets it up with the original owner, velocity and ammo, and plays the
 * spawn-on-hit effects.
 */
using UnityEngine;

namespace BowsBeforeHoes.Util;

/// <summary>
/// Spawns the arrow item whose projectile matches this one when it hits, reusing the original Projectile's
/// spawn settings and m_spawnOnHitEffects.
/// </summary>
public class CustomProjectileBehaviour : MonoBehaviour
{
    /// <summary>
    /// Null when no arrow matched, in which case a hit only plays the effects.
    /// </summary>
    internal GameObject? SpawnItem;

    public void Awake()
    {
        SpawnItem = FindArrowItem();
    }

    private GameObject? FindArrowItem()
    {
        // Resources.FindObjectsOfTypeAll also returns prefab assets, and the first match wins.
        foreach (var item in Resources.FindObjectsOfTypeAll<ItemDrop>())
        {
            if (Functions.IsArrowItem(item) && MatchesCurrentProjectile(item))
                return item.gameObject;
        }

        return null;
    }

    private bool MatchesCurrentProjectile(ItemDrop itemDrop)
    {
        var projectile = Functions.GetProjectileComponent(itemDrop);
        // Substring test: "ProjectileArrow_TW(Clone)" contains "ProjectileArrow_TW".
        return projectile != null && gameObject.name.Contains(projectile.name);
    }

    public void CustomSpawnOnHit(Projectile originalProjectile, GameObject go, Collider collider)
    {
        if (originalProjectile == null) return;

        // With a chance of 0.25, the hit returns early whenever Random.value is above 0.25; a
        // chance of 1 or more always passes.
        if ((originalProjectile.m_groundHitOnly && go.GetComponent<Heightmap>() == null) ||
            (originalProjectile.m_staticHitOnly &&
             ((collider && collider.attachedRigidbody != null) ||
              (go && go.GetComponent<IDestructible>() is not null))) ||
            (BowsBeforeHoesPlugin.SpawnArrowChance.Value < 1 && Random.value > BowsBeforeHoesPlugin.SpawnArrowChance.Value))
            return;

        var t = transform;
        var spawnPos = transform.position + t.TransformDirection(originalProjectile.m_spawnOffset);
        var spawnRot = t.rotation;
        if (originalProjectile.m_spawnRandomRotation)
            spawnRot = Quaternion.Euler(0, Random.Range(0, 360), 0);
        // Checked after the random rotation, so facing rotation wins when both flags are set.
        if (originalProjectile.m_spawnFacingRotation)
            spawnRot = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);

        if (originalProjectile.m_spawnOnHit != null && SpawnItem != null)
        {
            var spawn = Instantiate(SpawnItem, spawnPos, spawnRot);
            var iproj = spawn.GetComponent<IProjectile>();
            iproj?.Setup(originalProjectile.m_owner, originalProjectile.m_vel,
                originalProjectile.m_hitNoise, null, null, originalProjectile.m_ammo);
        }

        // The effects play even when no arrow was created.
        originalProjectile.m_spawnOnHitEffects.Create(spawnPos, Quaternion.identity);
    }
}
