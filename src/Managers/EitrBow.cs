/*
 * Gives eitr-bow prefabs a tinted, see-through look and handles how eitr arrows are fired and
 * drawn. Ghost and Setup only collect prefabs into Ghosted, and ApplyLook later swaps their
 * renderers' materials in one pass. Prefabs collected after a successful pass are not restyled.
 * The UseAmmo prefix picks eitr arrows for weapons that fire them and lets the quiver pay with
 * eitr for other ammo. The StartDraw postfix cancels a successful draw when eitr is short or a
 * Bulwark arrow is recharging.
 */
using System.Collections.Generic;
using System.Linq;
using BowsBeforeHoes.QuiverFunctionality;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.Managers;

/// <summary>
/// The Eitr bow and its arrows: the registered prefabs get a transparent,
/// eitr-blue look once a suitable shader is found.
/// </summary>
internal static class EitrBow
{
  internal const string BowName = "BBH_Eitr_Bow";
  internal const string ArrowName = "EitrArrow";
  internal const string AmmoType = "$ammo_eitrarrows";

  private const string GhostShader = "Lux Lit Particles/ Bumped";
  /// <summary>
  /// The alpha of 0.405 sets how see-through the restyled materials are.
  /// </summary>
  private static readonly Color Tint = new(0.45f, 0.35f, 1f, 0.405f);
  private static readonly List<GameObject> Ghosted = [];
  /// <summary>
  /// Each original material maps to a single copy, so renderers sharing a material also share its
  /// eitr version.
  /// </summary>
  private static readonly Dictionary<Material, Material> Cache = [];
  /// <summary>
  /// This is set only after the shader is found, so a call made before the shader loads can be
  /// retried.
  /// </summary>
  private static bool applied;

  internal static void Ghost(GameObject prefab)
  {
    Ghosted.Add(prefab);
  }

  internal static void Setup(GameObject bow, GameObject arrow)
  {
    Ghosted.Add(bow);
    Ghosted.Add(arrow);
    GameObject? attack = arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
    // The fired projectile is restyled too, so the arrow in flight matches the one in hand.
    if (attack is not null) { Ghosted.Add(attack); }
  }

  internal static void ApplyLook()
  {
    if (applied) { return; }
    // This looks through all loaded shaders, not only those in the scene, and skips any the
    // current hardware doesn't support.
    Shader? shader = Resources.FindObjectsOfTypeAll<Shader>()
      .FirstOrDefault(s => s.name == GhostShader && s.isSupported);
    if (shader == null)
    {
      BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning(
        $"{GhostShader} not found, the eitr bow is gonna look like a stick");
      return;
    }

    foreach (GameObject root in Ghosted)
    {
      // Passing true includes inactive children, so parts that are hidden at that moment are
      // restyled as well.
      foreach (Renderer renderer in root.GetComponentsInChildren<MeshRenderer>(true).Cast<Renderer>()
              .Concat(root.GetComponentsInChildren<SkinnedMeshRenderer>(true)))
      {
        // Empty slots stay null so each material keeps its slot index.
        renderer.sharedMaterials = renderer.sharedMaterials
          .Select(m => m == null ? null : Ghost(m, shader)).ToArray();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      }
    }
    applied = true;
  }

  private static Material Ghost(Material original, Shader shader)
  {
    if (Cache.TryGetValue(original, out Material? cached)) { return cached; }
    Material ghost = new(original)
    {
      name = original.name + " (Eitr)"
    };
    ghost.SetOverrideTag("RenderType", "Transparent");
    ghost.shader = shader;
    ghost.color = Tint;
    ghost.EnableKeyword("_EMISSION");
    ghost.DisableKeyword("DIRECTIONAL");
    if (ghost.HasProperty("_EmissionColor"))
    {
      // The emission color is the tint without alpha, times 1.5, which gives (0.675, 0.525, 1.5).
      ghost.SetColor("_EmissionColor", new Color(Tint.r, Tint.g, Tint.b) * 1.5f);
    }
    Cache[original] = ghost;
    return ghost;
  }

  internal static bool IsEitrAmmo(ItemDrop.ItemData? item)
  {
    // A null item gives a null ammo type here, which never equals AmmoType, so the result is
    // false.
    return item?.m_shared.m_ammoType == AmmoType;
  }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
internal static class AttackUseAmmoEitrPatch
{
  /// <summary>
  /// A weapon that fires eitr arrows takes the equipped eitr arrows, or else the
  /// first ones in the inventory. Any other ammo may be paid for by the quiver.
  /// </summary>
  private static bool Prefix(Attack __instance, out ItemDrop.ItemData? ammoItem, ref bool __result)
  {
    ammoItem = null;
    if (__instance.m_weapon.m_shared.m_ammoType != EitrBow.AmmoType)
    {
      // A true from EitrQuiverPays means the shot is paid, and the vanilla method is skipped.
      // Otherwise vanilla runs as usual.
      return !EitrQuiverPays(__instance, ref ammoItem, ref __result);
    }

    Humanoid holder = __instance.m_character;
    ammoItem = holder.GetAmmoItem();
    // The equipped ammo counts only if it is an eitr arrow still in the inventory. Otherwise the
    // first eitr arrows found are used.
    if (!EitrBow.IsEitrAmmo(ammoItem) || !holder.GetInventory().ContainsItem(ammoItem))
    {
      ammoItem = holder.GetInventory().GetAmmoItem(EitrBow.AmmoType);
    }
    __instance.m_ammoItem = ammoItem;
    if (ammoItem == null)
    {
      holder.Message(MessageHud.MessageType.Center, $"$msg_outof {EitrBow.AmmoType}");
    }
    // Vanilla is always skipped for eitr weapons, and the result is false when no arrows were
    // found.
    __result = ammoItem != null;
    return false;
  }

  /// <summary>
  /// Lets the local player's quiver pay for the shot with eitr; when it does,
  /// the ammo is chosen here and the vanilla method is skipped.
  /// </summary>
  private static bool EitrQuiverPays(Attack attack, ref ItemDrop.ItemData? ammoItem, ref bool result)
  {
    string type = attack.m_weapon.m_shared.m_ammoType;
    // Only the local player's shots with a non-blank ammo type qualify.
    if (string.IsNullOrWhiteSpace(type)
      || attack.m_character is not Player player || player != Player.m_localPlayer)
    {
      return false;
    }

    ItemDrop.ItemData? ammo = player.GetAmmoItem();
    // This uses the same fallback as above, matched to the weapon's own ammo type.
    if (ammo == null || !player.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != type)
    {
      ammo = player.GetInventory().GetAmmoItem(type);
    }
    if (!QuiverPerks.PayWithEitr(player, ammo)) { return false; }
    ammoItem = ammo;
    attack.m_ammoItem = ammo;
    result = true;
    return true;
  }
}

/// <summary>
/// Refuses to draw an eitr bow without eitr to pay the full drain, and
/// recovering a Bulwark arrow stops the draw outright until its timer's up.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.StartDraw))]
internal static class AttackStartDrawGatePatch
{
  private static void Postfix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
  {
    // The check runs only when the vanilla draw succeeded, and only for the local player.
    if (!__result || character is not Player player || player != Player.m_localPlayer) { return; }

    ItemDrop.ItemData? ammo = player.GetAmmoItem();
    if (weapon.m_shared.m_ammoType == EitrBow.AmmoType)
    {
      Attack attack = weapon.m_shared.m_attack;
      // Draw time falls from the minimum to 20% of it as skill rises. With a minimum of 2 and a
      // skill factor of 0.5, the draw time is 1.2.
      float drawDuration = Mathf.Lerp(
        attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f,
        player.GetSkillFactor(weapon.m_shared.m_skillType));
      // The full cost is the attack's eitr plus the drain times the draw time. With an attack cost
      // of 10, a drain of 5 and a draw time of 1.2, the cost is 16.
      float cost = attack.GetAttackEitr(player, weapon) + weapon.GetDrawEitrDrain() * drawDuration;
      if (player.GetEitr() >= cost) { return; }
      Hud.instance?.EitrBarEmptyFlash();
      player.Message(MessageHud.MessageType.Center, "$msg_bbh_eitrbow_noeitr");
      __result = false;
    }
    else if (ammo?.m_dropPrefab != null && ammo.m_dropPrefab.name == SpecialArrows.Bulwark
            && player.GetSEMan().HaveStatusEffect(SpecialArrows.BulwarkSpentHash))
    {
      player.Message(MessageHud.MessageType.Center, "$msg_bbh_bulwark_recharging");
      __result = false;
    }
  }
}
