using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.Util;

/// <summary>
/// After a projectile's spawn-on-hit, lets explosive "_TW" projectiles spawn their matching arrow through
/// CustomProjectileBehaviour.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
static class ProjectileSpawnOnHitPatch
{
    static void Postfix(Projectile __instance, GameObject go, Collider collider)
    {
        //Tri-Whittler arrows are named "ProjectileArrow_TW", so we identify them by name
        // Only explosive projectiles with a spawn-on-hit, whose lowercased name ends in
        // "_tw(clone)", take this path.
        if (__instance.m_spawnOnHit == null || !__instance.name.ToLower().EndsWith("_tw(clone)") ||
            !Functions.IsExplosiveProjectile(__instance.gameObject))
            return;

        __instance.GetComponent<CustomProjectileBehaviour>()?.CustomSpawnOnHit(__instance, go, collider);
    }
}
