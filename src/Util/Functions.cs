/*
 * Shared helpers for the plugin. A per-humanoid map of quiver slot names to items answers "is a
 * quiver equipped". Prefabs become quiver items by carrying a QuiverSlot marker that holds their
 * slot name. A zoom state machine, driven frame by frame through plugin-wide timers, moves the
 * camera FOV between BaseFov and a zoomed value. Vanilla arrows get cloned projectiles that drop
 * the arrow item on hit, and later passes retune those drop chances from config. Also included are
 * an item table exporter, item filters, a quiver-bar width lookup and a trash routine for dragged
 * items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.Managers;
using BowsBeforeHoes.QuiverDisplay;
using UnityEngine;

namespace BowsBeforeHoes.Util
{
  [SuppressMessage("ReSharper", "InconsistentNaming")]
  [SuppressMessage("ReSharper", "RedundantNullableFlowAttribute")]
  public static class Functions
  {
    internal static void AutoDoc()
    {
      // Writes a markdown table with one row per plugin item and per DeepNorthArrows entry. Names
      // and descriptions are localized, and the file is named after ModGUID in the BepInEx config
      // folder.
      var doc = new StringBuilder("# BowsBeforeHoes items\n\n| Prefab | Name | Description |\n| --- | --- | --- |\n");
      foreach (GameObject item in BowsBeforeHoesPlugin.Items.Concat(DeepNorthArrows.All))
      {
        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        doc.AppendLine($"| {item.name} | {Localization.instance.Localize(shared.m_name)} | {Localization.instance.Localize(shared.m_description)} |");
      }
      Directory.CreateDirectory(Paths.ConfigPath);
      File.WriteAllText(Path.Combine(Paths.ConfigPath, BowsBeforeHoesPlugin.ModGUID + ".md"), doc.ToString());
    }

    #region QuiverSlot
    
    /// <summary>
    /// Maps each humanoid to its own slot-name-to-item map. SetQuiverSlot creates entries lazily,
    /// and GetQuiverSlot and GetEquippedQuiver read them.
    /// </summary>
    public static readonly Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>> customSlotItemData = new();

    /// <summary>
    /// Returns the quiver slot name stored on the item's drop prefab, or null if it has none.
    /// </summary>
    public static string? GetQuiverSlotName(this ItemDrop.ItemData? item)
    {
      if (item?.m_dropPrefab != null) return item.m_dropPrefab.GetComponent<QuiverSlot>()?.mSlotName;
      return null;
    }
    
    /// <summary>
    /// Uses Unity's implicit object-to-bool checks, so a missing drop prefab or a missing
    /// QuiverSlot component both give false.
    /// </summary>
    public static bool IsQuiverSlot(this ItemDrop.ItemData? item)
    {
      return item is not null && item.m_dropPrefab && item.m_dropPrefab.GetComponent<QuiverSlot>();
    }

    public static bool IsQuiverSlotAndEmpty(ItemDrop.ItemData? item)
    {
      // True only when a local player exists, the item is a quiver, and that player has no quiver
      // recorded in any slot.
      return Player.m_localPlayer != null && IsQuiverSlot(item) && !QuiverEquipped();
    }

    public static ItemDrop.ItemData? GetQuiverSlot(this Humanoid humanoid, string? slotName)
    {
      // Returns null for a null slot name, a humanoid with no map yet, or a slot never set.
      if (slotName == null ||
          !customSlotItemData.TryGetValue(humanoid, out var dictionary) ||
          !dictionary.TryGetValue(slotName, out ItemDrop.ItemData? itemData))
        return null;

      return itemData;
    }

    /// <summary>
    /// A null slot name is ignored. Otherwise any item already in that slot is overwritten.
    /// </summary>
    public static void SetQuiverSlot(this Humanoid humanoid, string? slotName, ItemDrop.ItemData item)
    {
      if (slotName == null)
        return;

      if (!customSlotItemData.TryGetValue(humanoid, out var dictionary))
      {
        dictionary = new Dictionary<string, ItemDrop.ItemData>();
        customSlotItemData[humanoid] = dictionary;
      }

      dictionary[slotName] = item;
    }

    public static bool AlreadyQuiverredUp(Humanoid humanoid, string? slotName)
    {
      return GetQuiverSlot(humanoid, slotName) != null;
    }

    internal static bool IsValidCustomSlotName(this string? customSlotName)
    {
      // The check is ordinal and case-sensitive. For example, "BBH_Eitr_Quiver" passes, while
      // "BBH_Eitr_Bow" and "bbh_Eitr_Quiver" fail.
      return !string.IsNullOrEmpty(customSlotName) &&
             customSlotName.StartsWith("BBH", StringComparison.Ordinal) &&
             customSlotName.EndsWith("_Quiver", StringComparison.Ordinal);
    }

    public static ItemDrop.ItemData? GetEquippedQuiver(this Humanoid humanoid)
    {
      if (!customSlotItemData.TryGetValue(humanoid, out var dictionary))
        return null;

      // Returns the first stored item the enumeration yields whose drop prefab carries a
      // QuiverSlot marker.
      foreach (KeyValuePair<string, ItemDrop.ItemData> pair in dictionary)
      {
        if (pair.Value is not null && IsQuiverSlot(pair.Value)) return pair.Value;
      }

      return null;
    }

    internal static bool QuiverEquipped()
    {
      return Player.m_localPlayer != null && GetEquippedQuiver(Player.m_localPlayer) != null;
    }

    internal static string? GetEquippedQuiverSlotName(Player p)
    {
      return GetQuiverSlotName(GetEquippedQuiver(p));
    }

    internal static void CreateQuiverSlot(ZNetScene? zNetScene, string prefabName)
    {
      if (zNetScene == null)
        return;

      // A null scene is ignored. Otherwise the named prefab is looked up and marked with its own
      // prefab name as the slot name.
      ApplyQuiverSlot(zNetScene.GetPrefab(prefabName), prefabName);
    }

    public static void ApplyQuiverSlot(GameObject prefab, string? slotName)
    {
      // Adding the marker only when it is missing means repeated calls just rename the slot.
      if (!prefab.GetComponent<QuiverSlot>()) prefab.AddComponent<QuiverSlot>();
      prefab.GetComponent<QuiverSlot>().mSlotName = slotName;

      if (prefab.TryGetComponent<ItemDrop>(out ItemDrop component))
        if (component.m_itemData is not null)
          component.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;

      BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug("Created " + slotName + " slot for " + prefab.name);
    }

    #endregion QuiverSlot
    
    #region ZoomStuff

    internal static void ZoomIn()
    {
      // Called every frame while zooming in. The timer accumulates and maps onto the FOV. Example:
      // with BowZoomConstantTime 1, ZoomInTimer 0.525 gives t = (0.525 - 0.05) / 0.95 = 0.5. With
      // BaseFov 65 and BowZoomFactor 2, that gives FOV 48.75, halfway to 32.5.
      BowsBeforeHoesPlugin.ZoomInTimer += Time.deltaTime;
      BowsBeforeHoesPlugin.ZoomState = BowsBeforeHoesPlugin.CurrentZoomState.ZoomingIn;
      // A zero or negative configured time falls back to one second.
      float lerpTime = BowsBeforeHoesPlugin.BowZoomConstantTime.Value <= 0 ? 1f : BowsBeforeHoesPlugin.BowZoomConstantTime.Value;
      float t = Mathf.InverseLerp(0.05f, lerpTime, BowsBeforeHoesPlugin.ZoomInTimer);
      float newFov = Mathf.Lerp(BowsBeforeHoesPlugin.BaseFov, BowsBeforeHoesPlugin.BaseFov / BowsBeforeHoesPlugin.BowZoomFactor.Value, t);
      // LastZoomFov records where zoom-in stopped, so zoom-out can lerp back from that value.
      BowsBeforeHoesPlugin.LastZoomFov = BowsBeforeHoesPlugin.NewZoomFov = GameCamera.instance.m_fov = newFov;
    }

    public static void ZoomOut()
    {
      // In Fixed state, only the else branch runs, snapping the FOV to BaseFov when it has drifted
      // by 0.1 or more.
      if (BowsBeforeHoesPlugin.ZoomState != BowsBeforeHoesPlugin.CurrentZoomState.Fixed)
      {
        if (BowsBeforeHoesPlugin.ZoomState == BowsBeforeHoesPlugin.CurrentZoomState.ZoomingIn)
        { // this needs doing otherwise it goes straight in, bypassing the lerp nicely.
          BowsBeforeHoesPlugin.ZoomState = BowsBeforeHoesPlugin.CurrentZoomState.ZoomingOut;
          BowsBeforeHoesPlugin.ZoomOutTimer = 0f;
          BowsBeforeHoesPlugin.ZoomInTimer = 0f;
        }
        else
        {
          // After the reset frame, the timer climbs. The lerp below reaches BaseFov at 0.3 s, and
          // after 1 s the state returns to Fixed and the delay timer resets.
          BowsBeforeHoesPlugin.ZoomOutTimer += Time.deltaTime;
          if (BowsBeforeHoesPlugin.ZoomOutTimer > 1)
          {
            GameCamera.instance.m_fov = BowsBeforeHoesPlugin.BaseFov;
            BowsBeforeHoesPlugin.ZoomState = BowsBeforeHoesPlugin.CurrentZoomState.Fixed;
            BowsBeforeHoesPlugin.ZoomOutDelayTimer = 0f;
            return;
          }
        }
        // Example: ZoomOutTimer 0.15 gives t = 0.5, so FOV sits midway between LastZoomFov and
        // BaseFov.
        float t = Mathf.InverseLerp(0f, 0.3f, BowsBeforeHoesPlugin.ZoomOutTimer);
        GameCamera.instance.m_fov = BowsBeforeHoesPlugin.NewZoomFov = Mathf.Lerp(BowsBeforeHoesPlugin.LastZoomFov, BowsBeforeHoesPlugin.BaseFov, t);
      }
      else
      {
        if (Math.Abs(GameCamera.instance.m_fov - BowsBeforeHoesPlugin.BaseFov) < 0.1) return;
        GameCamera.instance.m_fov = BowsBeforeHoesPlugin.BaseFov;
      }
    }

    internal static void ProcessZoomOutDelay()
    {
      // Once the delay passes StayInZoomTime, ZoomOut runs on every call. ZoomOut resets this
      // timer when it reaches Fixed.
      BowsBeforeHoesPlugin.ZoomOutDelayTimer += Time.deltaTime;
      if (BowsBeforeHoesPlugin.ZoomOutDelayTimer > BowsBeforeHoesPlugin.StayInZoomTime.Value)
        ZoomOut();
    }

    #endregion ZoomStuff

    #region UI

    public static void RecreateUI(Hud? hud = null)
    {
      // The Quiver steps run in this order: keybinds are registered and old bindings cleared
      // before the arrow bar is rebuilt. Grid texts and the visibility toggle are then applied to
      // the new bar.
      BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug("Recreating UI");
      Quiver.RegisterKeybinds();
      Quiver.ClearBindings();
      Quiver.CreateArrowBar(hud);
      Quiver.SetInventoryGridAndAddTexts();
      Quiver.ToggleQuiverVisUI();
    }

    /// <summary>
    /// Event-handler form; sender and e are ignored.
    /// </summary>
    public static void RecreateUI(object sender, EventArgs e)
    {
      RecreateUI();
    }
    
    
    public static bool IsItemFitsFilter(this ItemDrop.ItemData item, string? name, int quality = -1,
      bool matchWorldLevel = true)
    {
      // A null name matches any name, and a negative quality matches any quality. With
      // matchWorldLevel, items below the current world level are rejected; for example, item level
      // 1 fails in world level 2.
      if (name != null && item.m_shared.m_name != name) return false;
      if (quality >= 0 && quality != item.m_quality) return false;
      if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel) return false;

      return true;
    }

    public static bool IsItemFitsFilter(this ItemDrop.ItemData item, string ammoName, string? matchPrefabName = null)
    {
      // Only consumables and ammo types count, and only when their ammo type equals ammoName. A
      // null matchPrefabName then accepts any prefab.
      bool ammoTypeCheck = item.m_shared.m_itemType is
        ItemDrop.ItemData.ItemType.Consumable or 
        ItemDrop.ItemData.ItemType.Ammo or 
        ItemDrop.ItemData.ItemType.AmmoNonEquipable;
      if (ammoTypeCheck && item.m_shared.m_ammoType == ammoName)
        return matchPrefabName == null || item.m_dropPrefab?.name == matchPrefabName;

      return false;
    }

    #endregion UI

    #region MiscPlugin
    
    private static void ProcessArrow(ZNetScene zNetScene, string arrowName, string projectileName)
    {
      ItemDrop? arrowComponent = zNetScene.GetPrefab(arrowName)?.GetComponent<ItemDrop>();
      if (arrowComponent is null) return;
      ItemDrop.ItemData.SharedData shared = arrowComponent.m_itemData.m_shared;
      string newPrefabName = "bow_projectile_" + projectileName;
      // The name check makes this step run once per arrow. When the projectile is already the
      // renamed clone, cloning is skipped, but the clone is still registered with the scene.
      if (shared.m_attack.m_attackProjectile.name != newPrefabName)
      {
        GameObject newProjectile = Parking.Clone(shared.m_attack.m_attackProjectile, newPrefabName);

        Projectile projectilePrefabComponent = newProjectile.GetComponent<Projectile>();
        // The cloned projectile spawns the arrow's own item on hit, at the configured chance.
        projectilePrefabComponent.m_spawnOnHit =
          arrowComponent.gameObject;
        projectilePrefabComponent.m_spawnOnHitChance = BowsBeforeHoesPlugin.SpawnArrowChance.Value;
        shared.m_attack.m_attackProjectile = newProjectile;
      }

      Parking.Register(zNetScene, shared.m_attack.m_attackProjectile);
    }

    public static void CreateProjectiles(ZNetScene zNetSceneInstance)
    {
      ProcessArrow(zNetSceneInstance, "ArrowObsidian", "obsidianarrow");
      ProcessArrow(zNetSceneInstance, "ArrowSilver", "silverarrow");
      ProcessArrow(zNetSceneInstance, "ArrowFlint", "flintarrow");
      ProcessArrow(zNetSceneInstance, "ArrowBronze", "bronzearrow");
      ProcessArrow(zNetSceneInstance, "ArrowIron", "ironarrow");
      ProcessArrow(zNetSceneInstance, "ArrowCharred", "charredarrow");
    }

    public static void UpdateArrowChances(bool shouldUpdateGO = false)
    {
      // FindObjectsOfTypeAll also returns prefabs and inactive objects, so prefab arrows are
      // reached as well as live ones.
      foreach (ItemDrop itemDrop in Resources.FindObjectsOfTypeAll<ItemDrop>())
      {
        if (IsArrowItem(itemDrop))
        {
          Projectile? projectileComponent = GetProjectileComponent(itemDrop);
          if (projectileComponent == null) continue;
          
          bool isTwProjectile = IsTwProjectile(projectileComponent.gameObject);
          bool isExplosiveProjectile = IsExplosiveProjectile(projectileComponent.gameObject);
          
          // An item lying in the world has a valid ZNetView; only prefabs become the projectile's drop.
          if (shouldUpdateGO && (itemDrop.m_nview == null || !itemDrop.m_nview.IsValid()))
          {
            UpdateProjectileSpawnOnHit(projectileComponent, itemDrop, isTwProjectile, isExplosiveProjectile);
          }
          
          // Update spawn chance based on conditions
          if (SpecialArrows.SpentOnHit.Contains(Utils.GetPrefabName(itemDrop.gameObject)))
          {
            projectileComponent.m_spawnOnHitChance = 0;
          }
          else if (!isTwProjectile)
          {
            projectileComponent.m_spawnOnHitChance = BowsBeforeHoesPlugin.SpawnArrowChance.Value;
          }
        }
      }
    }

    internal static bool IsArrowItem(ItemDrop itemDrop)
    {
      // Case-sensitive substring match on the object name, so "ArrowIron" matches and "arrowiron"
      // does not.
      return itemDrop.gameObject.name.Contains("Arrow");
    }

    internal static Projectile? GetProjectileComponent(ItemDrop itemDrop)
    {
      return itemDrop.m_itemData.m_shared.m_attack.m_attackProjectile?.GetComponent<Projectile>();
    }

    private static bool IsTwProjectile(GameObject projectileGameObject)
    {
      string lowerCaseName = projectileGameObject.name.ToLower();
      // TWTW condition to avoid clone!
      return lowerCaseName.EndsWith("_tw") || lowerCaseName.EndsWith("_tw(clone)");
    }

    internal static bool IsExplosiveProjectile(GameObject projectileGameObject)
    {
      return projectileGameObject.name.ToLower().Contains("explosive"); 
    }

    private static void UpdateProjectileSpawnOnHit(Projectile projectile, ItemDrop arrowItemDrop, bool isTwProjectile, bool isExplosiveProjectile)
    {
      // Unless the projectile is both _tw and explosive, the arrow item is set as m_spawnOnHit.
      // When it is both, CustomProjectileBehaviour is reused or added and given the item instead,
      // and m_spawnOnHit is left untouched.
      if (!isTwProjectile || !isExplosiveProjectile)
      {
        projectile.m_spawnOnHit = arrowItemDrop.gameObject;
        return;
      }
      if (isExplosiveProjectile)
      {
        CustomProjectileBehaviour _customProjectileBehaviour;
        _customProjectileBehaviour = projectile.GetComponent<CustomProjectileBehaviour>() ??
                                     projectile.gameObject.AddComponent<CustomProjectileBehaviour>();
        _customProjectileBehaviour.SpawnItem = arrowItemDrop.gameObject;
      }
    }

    #endregion MiscPlugin

    #region AmmoHelpers

    public static int GetInvWidthToUse()
    {
      // Falls back to Quiver.DefaultSlotCount when there is no local player or no quiver bar
      // inventory.
      int invWidthToUse = Quiver.DefaultSlotCount;
      Player player = Player.m_localPlayer;
      if (player != null)
      {
        Inventory? bar = player.GetQuiverBarInventory();
        if (bar != null)
        {
          invWidthToUse = bar.GetWidth();
        }
      }

      return invWidthToUse;
    }

    #endregion AmmoHelpers

    #region TrashPatches

    /// <summary>
    /// The parameter names follow Harmony's injected-field convention, carrying the GUI's drag
    /// state.
    /// </summary>
    internal static void TrashItem(InventoryGui __instance, Inventory ___m_dragInventory,
      ItemDrop.ItemData ___m_dragItem, int ___m_dragAmount)
    {
      // Trashing the whole stack first drops any pending equip action and unequips the item, so
      // nothing stays equipped after removal. A partial drag removes only the dragged amount.
      if (___m_dragAmount == ___m_dragItem.m_stack)
      {
        Player.m_localPlayer.RemoveEquipAction(___m_dragItem);
        Player.m_localPlayer.UnequipItem(___m_dragItem);
        ___m_dragInventory.RemoveItem(___m_dragItem);
      }
      else
      {
        ___m_dragInventory.RemoveItem(___m_dragItem, ___m_dragAmount);
      }

      // Clearing the drag item, then refreshing the crafting panel and raising Changed, keeps the
      // GUI in step with the shrunken inventory.
      __instance.SetupDragItem(null, null, 0);
      __instance.UpdateCraftingPanel();
      ___m_dragInventory.Changed();
    }

    #endregion TrashPatches
  }

  /// <summary>
  /// Marker component placed on a drop prefab. Its slot name is how the quiver helpers recognise
  /// quiver items.
  /// </summary>
  internal class QuiverSlot : MonoBehaviour // used for readying prefab
  {
    public string? mSlotName;
  }
}
