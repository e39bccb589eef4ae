/*
 * Creates runtime prefabs and registers them with the game. Clone instantiates copies under a
 * lazily created, inactive, DontDestroyOnLoad parent. The Register overloads add prefabs, items
 * and recipes to ZNetScene and ObjectDB, skipping any entry already present.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;

namespace BowsBeforeHoes.Util;

// Runtime prefabs get cloned under an inactive DontDestroyOnLoad parent with network view
// initialisation disabled, then registered with ZNetScene and ObjectDB.
[SuppressMessage("ReSharper", "StringLiteralTypo")]
[SuppressMessage("ReSharper", "CommentTypo")]
[SuppressMessage("ReSharper", "CheckNamespace")]
[SuppressMessage("ReSharper", "InconsistentNaming")]
internal static class Parking
{
  private static GameObject? lot;

  /// <summary>
  /// Because the parent is inactive, clones placed under it are inactive in the hierarchy and do
  /// not start running.
  /// </summary>
  internal static Transform Lot
  {
    get
    {
      if (lot != null) return lot.transform;

      lot = new GameObject("BowsBeforeHoes Runtime Prefabs");
      lot.SetActive(false);
      Object.DontDestroyOnLoad(lot);
      return lot.transform;
    }
  }

  internal static GameObject Clone(GameObject source, string name)
  {
    bool previousForceDisableInit = ZNetView.m_forceDisableInit;
    // Instantiating while m_forceDisableInit is set keeps each copied ZNetView from initialising.
    // The finally block restores the previous value even if Instantiate throws.
    ZNetView.m_forceDisableInit = true;
    try
    {
      GameObject clone = Object.Instantiate(source, Lot, false);
      clone.name = name;
      return clone;
    }
    finally
    {
      ZNetView.m_forceDisableInit = previousForceDisableInit;
    }
  }

  internal static void Register(ZNetScene scene, IEnumerable<GameObject> prefabs)
  {
    foreach (GameObject prefab in prefabs)
      Register(scene, prefab);
  }

  internal static void Register(ZNetScene scene, GameObject prefab)
  {
    // Lookups go by the stable hash of the name, so a second prefab with an existing name is left
    // out of m_namedPrefabs.
    int hash = prefab.name.GetStableHashCode();
    if (!scene.m_namedPrefabs.ContainsKey(hash)) scene.m_namedPrefabs.Add(hash, prefab);
    if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
  }

  internal static void Register(ObjectDB db, IEnumerable<GameObject> items, IEnumerable<Recipe> recipes)
  {
    foreach (GameObject item in items)
      if (db.m_items.All(existing => existing == null || existing.name != item.name))
        db.m_items.Add(item);

    foreach (Recipe recipe in recipes)
      if (db.m_recipes.All(existing => existing == null || existing.name != recipe.name))
        db.m_recipes.Add(recipe);

    db.UpdateRegisters();
  }
}
