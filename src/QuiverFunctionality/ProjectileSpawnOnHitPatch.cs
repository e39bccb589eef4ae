using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

/// <summary>
/// Patch fires only for Tri-Whittler arrows since those are identified by name
/// </summary>
[HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
static class ProjectileSpawnOnHitPatch
{
    static void Postfix(Projectile __instance, GameObject go, Collider collider)
    {
        if (__instance.m_spawnOnHit == null)
        {
            return;
        }

        //Tri-Whittler arrows are named "ProjectileArrow_TW", so we identify them by name
        if (__instance.name.ToLower().EndsWith("_tw(clone)") && Functions.IsExplosiveProjectile(__instance.gameObject))
        {
            var customBehaviour = __instance.GetComponent<CustomProjectileBehaviour>();
            customBehaviour.CustomSpawnOnHit(__instance, go, collider);
        }
    }
}
