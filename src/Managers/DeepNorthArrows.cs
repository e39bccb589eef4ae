/*
 * Builds the two special arrows out of the ArrowBloodGold item and hands them to Parking for the
 * scene and the ObjectDB. Register(ZNetScene) finds the template and calls Create once per
 * definition. Create clones the item and its projectile, links them to each other, copies hit
 * effects from a staff and builds a recipe. The three static dictionaries keep the results, so
 * later Register calls reuse the same prefabs. Register(ObjectDB) does nothing until Create has
 * filled Items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BowsBeforeHoes.Util;
using UnityEngine;

namespace BowsBeforeHoes.Managers;

/// <summary>
/// The Frostfire and Thunderblood arrows: copies of ArrowBloodGold with their
/// own damage mix, the hit effects and visual of a staff's projectile, and a
/// recipe that adds the matching orb to the ArrowBloodGold recipe.
/// </summary>
internal static class DeepNorthArrows
{
  private sealed class ArrowDefinition(
    string prefabName,
    string name,
    string description,
    string effectItem,
    string orbItem,
    float pierce,
    float fire,
    float frost,
    float lightning
  )
  {
    internal readonly string PrefabName = prefabName;
    internal readonly string Name = name;
    internal readonly string Description = description;
    internal readonly string EffectItem = effectItem;
    internal readonly string OrbItem = orbItem;
    internal readonly float Pierce = pierce;
    internal readonly float Fire = fire;
    internal readonly float Frost = frost;
    internal readonly float Lightning = lightning;
  }

  /// <summary>
  /// Both arrows total 115 damage on 65 pierce: Frostfire splits its other 50 as 25 fire and 25
  /// frost, and Thunderblood puts all 50 into lightning.
  /// </summary>
  private static readonly ArrowDefinition[] Definitions = [
    new("FrostfireArrow", "$item_arrow_frostfire", "$item_arrow_frostfire_description", "StaffFrostOrbs", "OrbFrostFire", 65f, 25f, 25f, 0f),
    new("ThunderbloodArrow", "$item_arrow_thunderblood", "$item_arrow_thunderblood_description", "StaffThunderBlood", "OrbThunderBlood", 65f, 0f, 0f, 50f)
  ];

  /// <summary>
  /// All three maps are keyed by PrefabName. Create adds to Items and Projectiles together, so the
  /// Projectiles lookup in Register finds an entry once Items has one.
  /// </summary>
  private static readonly Dictionary<string, GameObject> Items = [];
  private static readonly Dictionary<string, GameObject> Projectiles = [];
  /// <summary>
  /// An arrow has no entry here when MakeRecipe found no template recipe or no orb.
  /// </summary>
  private static readonly Dictionary<string, Recipe> Recipes = [];

  internal static IEnumerable<GameObject> All => Items.Values;

  internal static void Register(ZNetScene scene)
  {
    ObjectDB db = ObjectDB.instance;
    if (db == null) { return; }
    // The ObjectDB copy is preferred, and the scene copy is the fallback.
    GameObject arrowTemplate = db.GetItemPrefab("ArrowBloodGold") ?? scene.GetPrefab("ArrowBloodGold");
    if (arrowTemplate == null) { return; }

    foreach (ArrowDefinition definition in Definitions)
    {
      // Create runs only on the first call for each arrow. Later calls only register the stored
      // prefabs again.
      if (!Items.ContainsKey(definition.PrefabName)) { Create(definition, arrowTemplate, db); }
      Parking.Register(scene, Projectiles[definition.PrefabName]);
      Parking.Register(scene, Items[definition.PrefabName]);
    }
    Register(db);
  }

  internal static void Register(ObjectDB db)
  {
    if (Items.Count > 0)
    {
      Parking.Register(db, Items.Values, Recipes.Values);
    }
  }

  private static void Create(ArrowDefinition definition, GameObject sourceItem, ObjectDB db)
  {
    GameObject prefab = Parking.Clone(sourceItem, definition.PrefabName);
    ItemDrop item = prefab.GetComponent<ItemDrop>();
    ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
    // The drop prefab is the clone itself, so picking up or dropping the item yields the new arrow
    // and not the template.
    item.m_itemData.m_dropPrefab = prefab;
    shared.m_name = definition.Name;
    shared.m_description = definition.Description;
    shared.m_maxStackSize = 100;
    shared.m_damages.m_pierce = definition.Pierce;
    shared.m_damages.m_fire = definition.Fire;
    shared.m_damages.m_frost = definition.Frost;
    shared.m_damages.m_lightning = definition.Lightning;

    // The projectile's name is built from the lower-cased prefab name, for example
    // "bow_projectile_frostfirearrow".
    GameObject projectilePrefab = Parking.Clone(shared.m_attack.m_attackProjectile, "bow_projectile_" + definition.PrefabName.ToLowerInvariant());
    Projectile projectile = projectilePrefab.GetComponent<Projectile>();
    // A hit can spawn the arrow item back, with the chance taken from the plugin's config.
    projectile.m_spawnOnHit = prefab;
    projectile.m_spawnOnHitChance = BowsBeforeHoesPlugin.SpawnArrowChance.Value;
    AddEffects(projectile, db.GetItemPrefab(definition.EffectItem));
    // The new arrow's attack now fires the cloned projectile that carries the links and effects
    // set above.
    shared.m_attack.m_attackProjectile = projectilePrefab;

    Items.Add(definition.PrefabName, prefab);
    Projectiles.Add(definition.PrefabName, projectilePrefab);

    // The arrow is already stored, so it stays registered even if no recipe can be built.
    Recipe? recipe = MakeRecipe(definition, item, db);
    if (recipe != null) { Recipes.Add(definition.PrefabName, recipe); }
  }

  /// <summary>
  /// Copies the hit effects of the effect item's projectile onto the arrow
  /// projectile and adds a copy of its visual under the arrow's visual.
  /// </summary>
  private static void AddEffects(Projectile projectile, GameObject? effectItem)
  {
    // A missing link anywhere in this chain gives null, and the projectile then keeps the effects
    // it was cloned with.
    Projectile? effect = effectItem?.GetComponent<ItemDrop>()
      ?.m_itemData.m_shared.m_attack.m_attackProjectile?.GetComponent<Projectile>();
    if (effect == null) { return; }

    projectile.m_hitEffects = effect.m_hitEffects;
    projectile.m_hitWaterEffects = effect.m_hitWaterEffects;
    projectile.m_spawnOnHitEffects = effect.m_spawnOnHitEffects;

    if (effect.m_visual == null || projectile.m_visual == null) { return; }
    // If the staff's visual is its root object, copying it would duplicate the whole projectile,
    // so no visual is added.
    if (effect.m_visual == effect.gameObject) { return; }
    GameObject visual = UnityEngine.Object.Instantiate(effect.m_visual, projectile.m_visual.transform);
    visual.name = "effect_" + effect.m_visual.name;
    // This resets the copy to sit at the arrow visual's own origin and orientation.
    visual.transform.localPosition = Vector3.zero;
    visual.transform.localRotation = Quaternion.identity;
  }

  private static Recipe? MakeRecipe(ArrowDefinition definition, ItemDrop item, ObjectDB db)
  {
    // The first recipe whose item is named ArrowBloodGold becomes the template.
    Recipe? template = db.m_recipes.FirstOrDefault(recipe => recipe?.m_item?.gameObject.name == "ArrowBloodGold");
    ItemDrop? orb = db.GetItemPrefab(definition.OrbItem)?.GetComponent<ItemDrop>();
    if (template == null || orb == null) { return null; }
    Recipe recipe = UnityEngine.Object.Instantiate(template);
    recipe.name = "Recipe_" + definition.PrefabName;
    recipe.m_item = item;
    // One craft yields 20 arrows.
    recipe.m_amount = 20;
    // Concat builds a new array, so the template keeps its own list. If the template needs N
    // resources, the new recipe needs N + 1, the last being one orb.
    recipe.m_resources = template.m_resources.Concat(
      [new Piece.Requirement()
      {
        m_resItem = orb,
        m_amount = 1
      }]).ToArray();
    return recipe;
  }
}
