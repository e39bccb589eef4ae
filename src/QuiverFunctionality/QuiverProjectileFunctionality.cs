using System.Collections.Generic;
using System.Linq;
using BowsBeforeHoes.Util;
using HarmonyLib;
using UnityEngine;

// Infusions are ordinary crafted items, one per style. Each is made from a gemstone and flametal at the station
// of the matching Eldner mace recipe. Dragging one onto a quiver or bow sets that item's m_variant to the style.
namespace BowsBeforeHoes.QuiverFunctionality
{
  // Steers a projectile toward the enemy closest to its flight direction, within a cone and range.
  public class HiveHoming : MonoBehaviour
  {
    /// <summary>
    /// Targets farther than this are skipped; the check compares squared lengths, so 40 becomes
    /// 1600.
    /// </summary>
    const float Range = 40f;
    const float TurnRate = 45f; // degrees/second toward the target
    /// <summary>
    /// Half-angle in degrees around the current flight direction; characters outside it are never
    /// chosen.
    /// </summary>
    internal float m_cone = 12f;

    Projectile projectile;
    Character? target;
    float retarget;

    void Awake()
    {
      projectile = GetComponent<Projectile>();
    }

    void FixedUpdate()
    {
      // Steering runs only on the client that owns the projectile's network view, and stops once
      // it has hit.
      if (projectile.m_didHit || !projectile.m_nview.IsValid() || !projectile.m_nview.IsOwner()) return;

      if (Time.time >= retarget)
      {
        // Rescans five times a second rather than every physics step, because each scan walks
        // every character. A target that dies is still steered at until the next scan.
        retarget = Time.time + 0.2f;
        target = FindTarget();
      }

      if (target == null) return;

      Vector3 velocity = projectile.m_vel;
      // The desired vector keeps the current speed, so steering changes only direction.
      Vector3 desired = (target.GetCenterPoint() - transform.position).normalized * velocity.magnitude;
      // A magnitude delta of 0 keeps the speed unchanged. For example, with a 0.02 s step the turn
      // is at most 45 × 0.02 = 0.9 degrees.
      projectile.m_vel = Vector3.RotateTowards(velocity, desired, TurnRate * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
    }

    Character? FindTarget()
    {
      // With no owner there is no side to judge enemies by, so nothing is targeted.
      if (projectile.m_owner == null) return null;

      Character? best = null;
      // Smallest angle in degrees found so far. It starts at the cone, so only characters inside
      // it can win.
      float bestAngle = m_cone;
      Vector3 from = transform.position;
      foreach (Character character in Character.GetAllCharacters())
      {
        if (character == null || character.IsDead() || !BaseAI.IsEnemy(projectile.m_owner, character)) continue;
        Vector3 direction = character.GetCenterPoint() - from;
        if (direction.sqrMagnitude > Range * Range) continue;

        // Measured from the current velocity, so the cone follows the projectile as it turns. Ties
        // keep the first character found.
        float angle = Vector3.Angle(projectile.m_vel, direction);
        if (angle < bestAngle)
        {
          bestAngle = angle;
          best = character;
        }
      }

      return best;
    }
  }

  // The styles are built at runtime from the game's own Eldner mace prefabs, so the effects are the vanilla
  // ones but mounted on the quiver or bow visual.
  //   blood   ->   MaceEldnerBlood
  //   storm   ->   MaceEldnerLightning
  //   primal  ->   MaceEldnerNature
  // Adding another style is one entry in Names/Sources/Tints (style name, source item, icon tint).
  internal static class QuiverStyles
  {
    // Source item prefab per style; the plain style has none.
    internal static readonly string[] Names = { "plain", "blood", "storm", "primal" };
    /// <summary>
    /// Index-aligned with Names and Tints. The index is the style, which is the item's m_variant.
    /// </summary>
    private static readonly string[] Sources = { "", "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature" };
    private static readonly Color[] Tints =
    {
      Color.white,
      new Color(1.0f, 0.30f, 0.25f),
      new Color(0.45f, 0.70f, 1.0f),
      new Color(0.45f, 1.0f, 0.40f)
    };
    /// <summary>
    /// Filled in Setup. An entry stays null when the prefab or its attach/VFX child is missing, and
    /// Apply then does nothing for that style.
    /// </summary>
    private static readonly GameObject?[] Templates = new GameObject?[Sources.Length];
    /// <summary>
    /// Keyed by source material and target scale in thousandths.
    /// </summary>
    private static readonly Dictionary<(Material, int), Material> GlowCache = new Dictionary<(Material, int), Material>();

    /// <summary>
    /// Called from both the title screen and every ObjectDB Awake, so it must be repeatable.
    /// Templates are only filled while null, and icons are only rebuilt when their count is wrong.
    /// </summary>
    internal static void Setup(ObjectDB db)
    {
      // Templates[0] stays null: the plain style has no effects.
      for (int i = 1; i < Sources.Length; i++)
        if (Templates[i] == null) Templates[i] = db.GetItemPrefab(Sources[i])?.transform.Find("attach/VFX")?.gameObject;

      // Give every quiver and bow one icon per style, tinted from its plain icon. Done once at load,
      // before any inventory draws them.
      foreach (GameObject item in BowsBeforeHoesPlugin.QuiverList.Concat(BowsBeforeHoesPlugin.BowList))
      {
        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        // Skips items that already have one icon per style, or that have no plain icon to tint.
        if (shared.m_icons.Length != Names.Length && shared.m_icons.Length != 0 && shared.m_icons[0] != null)
        {
          Sprite plain = shared.m_icons[0];
          shared.m_icons = Enumerable.Range(0, Names.Length)
            .Select(i => i == 0 ? plain : StyledIcon(plain, Tints[i]))
            .ToArray();
        }
        shared.m_variants = 0;
      }
    }

    internal static void Apply(GameObject visual, int style)
    {
      // Style 0, out-of-range styles and styles without a template leave the visual unchanged.
      if (style <= 0 || style >= Templates.Length || Templates[style] is not GameObject template) return;

      MeshRenderer? body = FindBody(visual);
      if (body == null) return;

      // Two layers: a copy of the body drawn with the source's glow material, and the source's effect
      // children, parented to the body.
      Mesh mesh = body.GetComponent<MeshFilter>().sharedMesh;
      // Read before any children are added.
      Vector3 bodyScale = body.transform.lossyScale;

      // The glow layer is added only when the VFX root itself has a mesh renderer with a material.
      if (template.GetComponent<MeshRenderer>() is MeshRenderer sourceRenderer && sourceRenderer.sharedMaterial is Material sourceMaterial)
      {
        GameObject glow = new GameObject("BBH_StyleGlow");
        // Keeps local coordinates, so the glow mesh overlays the body exactly.
        glow.transform.SetParent(body.transform, false);
        glow.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Only the x components of both scales feed the vertex push.
        glow.AddComponent<MeshRenderer>().sharedMaterial = GlowMaterial(sourceMaterial, template.transform.lossyScale.x, bodyScale.x);
      }

      // The wrapper carries inverse scale so the effects keep their source scale on the body.
      GameObject fx = new GameObject("BBH_StyleFx");
      fx.transform.SetParent(body.transform, false);
      fx.transform.localPosition = mesh.bounds.center;
      fx.transform.localRotation = Quaternion.identity;
      // Undoes the body's world scale. For example, a body at 0.5 gives the wrapper 2, so copied
      // effects keep their own size. The 0.0001 floor avoids dividing by zero.
      fx.transform.localScale = new Vector3(
        1f / Mathf.Max(bodyScale.x, 0.0001f),
        1f / Mathf.Max(bodyScale.y, 0.0001f),
        1f / Mathf.Max(bodyScale.z, 0.0001f));
      foreach (Transform child in template.transform)
      {
        // Only children with a particle system or light somewhere beneath them are copied.
        if (child.GetComponentInChildren<ParticleSystem>(true) == null && child.GetComponentInChildren<Light>(true) == null) continue;

        GameObject layer = Object.Instantiate(child.gameObject, fx.transform, false);
        layer.transform.localPosition = Vector3.zero;
        layer.transform.localRotation = Quaternion.identity;
        layer.transform.localScale = Vector3.one;
        foreach (ParticleSystem ps in layer.GetComponentsInChildren<ParticleSystem>(true))
        {
          ParticleSystem.ShapeModule shape = ps.shape;
          // Mesh-shaped emitters are pointed at the body renderer, so particles come from the
          // quiver or bow surface rather than the mace mesh.
          if (shape.shapeType is ParticleSystemShapeType.Mesh or ParticleSystemShapeType.MeshRenderer or ParticleSystemShapeType.SkinnedMeshRenderer)
          {
            shape.shapeType = ParticleSystemShapeType.MeshRenderer;
            shape.meshRenderer = body;
          }
          // Applies to every shape type, so all emitters start at the wrapper origin.
          shape.position = Vector3.zero;
        }
      }
    }

    // The body is the largest enabled mesh on the item outside any "load" subtree.
    private static MeshRenderer? FindBody(GameObject visual)
    {
      MeshRenderer? best = null;
      float bestSize = 0f;
      foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
      {
        // Only the renderer's own object is checked; an inactive parent does not exclude it.
        if (!renderer.enabled || !renderer.gameObject.activeSelf) continue;
        Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh is null || UnderLoad(renderer.transform, visual.transform)) continue;

        // Squared diagonal of the world-scaled bounds. For example, bounds 1 × 2 × 0.1 at scale
        // 0.5 give 0.25 + 1 + 0.0025 = 1.2525. Ties keep the first renderer found.
        float size = Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale).sqrMagnitude;
        if (size <= bestSize) continue;

        bestSize = size;
        best = renderer;
      }

      return best;
    }

    private static bool UnderLoad(Transform t, Transform root)
    {
      // Walks up to the root but not including it, and matches the name exactly.
      for (Transform c = t; c != null && c != root; c = c.parent)
        if (c.name == "load") return true;
      return false;
    }

    // Copies the source material and rescales its vertex push from the source's scale to the target's.
    // Cached per material and target scale.
    private static Material GlowMaterial(Material source, float sourceScale, float targetScale)
    {
      // Quantised so tiny float differences hit the same entry; 0.5 and 0.5004 both become 500.
      int quantizedScale = Mathf.RoundToInt(targetScale * 1000f);
      if (GlowCache.TryGetValue((source, quantizedScale), out Material? cached)) return cached;

      Material m = new Material(source);
      if (m.HasProperty("_VertPush"))
        m.SetFloat("_VertPush", source.GetFloat("_VertPush") * Mathf.Max(sourceScale, 0.0001f) / Mathf.Max(targetScale, 0.0001f));

      GlowCache[(source, quantizedScale)] = m;
      return m;
    }

    // Icon for an infusion item; style 0 (cleanse) gets a pale tint.
    internal static Sprite GlowIcon(Sprite source, int style)
    {
      // Styles past the last tint clamp to it.
      return StyledIcon(source, style == 0 ? new Color(0.9f, 0.95f, 1f) : Tints[Mathf.Clamp(style, 0, Tints.Length - 1)]);
    }

    // The source is tinted and recolored in place where it has any coverage, and the space around it gets a
    // tinted aura that fades with distance from the outline.
    private static Sprite StyledIcon(Sprite source, Color tint)
    {
      // Only the sprite's own rectangle is read, since the texture may hold other sprites.
      Rect rect = source.textureRect;
      int width = (int)rect.width;
      int height = (int)rect.height;

      // The source texture may not be readable, so read a copy of it out through a render texture.
      RenderTexture blit = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
      Graphics.Blit(source.texture, blit);
      RenderTexture previous = RenderTexture.active;
      // ReadPixels reads from the active render texture; the previous one is restored right after.
      RenderTexture.active = blit;
      Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
      copy.ReadPixels(rect, 0, 0);
      RenderTexture.active = previous;
      RenderTexture.ReleaseTemporary(blit);
      Color[] pixels = copy.GetPixels();
      Color[] result = new Color[pixels.Length];

      // Aura radius in pixels grows with icon width and is at least 2. For example, 64 px gives 2
      // and 128 px gives 5.
      int reach = Mathf.Max(2, width / 24);
      for (int y = 0; y < height; y++)
      for (int x = 0; x < width; x++)
      {
        Color p = pixels[y * width + x];
        float aura = 0f;
        // Stops once a fully opaque neighbour has given the maximum aura of 1.
        for (int dy = -reach; dy <= reach && aura < 1f; dy++)
        for (int dx = -reach; dx <= reach; dx++)
        {
          int nx = x + dx, ny = y + dy;
          if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
          // Linear falloff from 1 at the pixel to 0 at reach + 1. Corners past that distance are
          // skipped, which makes the aura round.
          float falloff = 1f - Mathf.Sqrt(dx * dx + dy * dy) / (reach + 1f);
          if (falloff <= 0f) continue;
          aura = Mathf.Max(aura, pixels[ny * width + nx].a * falloff);
        }

        // Keeps 55% of the original colour and blends in 45% of a brightened tint.
        Color inner = Color.Lerp(p, p * tint * 1.25f, 0.45f);
        // Colour multiplication also scales alpha, so the source alpha is put back.
        inner.a = p.a;
        Color outer = tint;
        // The aura is at most 85% opaque.
        outer.a = aura * 0.85f;
        // Blend the tinted source over the aura, then divide the color back out by the combined alpha.
        result[y * width + x] = inner * inner.a + outer * (outer.a * (1f - inner.a));
        result[y * width + x].a = inner.a + outer.a * (1f - inner.a);
        // Fully transparent pixels are left as they are, which avoids dividing by zero.
        if (result[y * width + x].a > 0f)
        {
          float a = result[y * width + x].a;
          result[y * width + x] = new Color(result[y * width + x].r / a, result[y * width + x].g / a, result[y * width + x].b / a, a);
        }
      }

      copy.SetPixels(result);
      copy.Apply();
      return Sprite.Create(copy, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
    }
  }

  [HarmonyPatch(typeof(FejdStartup), "Start")]
  internal static class FejdStartupQuiverStylesPatch
  {
    private static void Postfix()
    {
      // ObjectDB may not exist yet on the title screen. The ObjectDB Awake patch covers that case.
      if (ObjectDB.instance != null) QuiverStyles.Setup(ObjectDB.instance);
    }
  }

  [HarmonyPatch(typeof(ObjectDB), "Awake")]
  internal static class ObjectDBAwakeQuiverStylesPatch
  {
    private static void Postfix(ObjectDB __instance) => QuiverStyles.Setup(__instance);
  }

  // An item whose variant has no icon of its own falls back to its first icon.
  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
  internal static class ItemDataGetIconStylePatch
  {
    private static bool Prefix(ItemDrop.ItemData __instance, ref Sprite __result)
    {
      Sprite[] icons = __instance.m_shared.m_icons;
      // Returning true runs the game's own GetIcon when the variant has its own icon or there are
      // no icons.
      if (__instance.m_variant < icons.Length || icons.Length == 0) return true;

      __result = icons[0];
      return false;
    }
  }

  [HarmonyPatch(typeof(ItemDrop), "Start")]
  internal static class ItemDropStartStylePatch
  {
    private static void Postfix(ItemDrop __instance)
    {
      if (__instance.m_itemData.m_variant <= 0 || !QuiverInfusions.CanInfuse(__instance.m_itemData)) return;

      // Effects mount on the attach child when there is one, otherwise on the whole drop.
      Transform attach = __instance.transform.Find("attach");
      QuiverStyles.Apply(attach != null ? attach.gameObject : __instance.gameObject, __instance.m_itemData.m_variant);
    }
  }

  // Bow visuals attached to a character show their style too.
  [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
  internal static class VisEquipmentAttachItemStylePatch
  {
    private static void Postfix(int itemHash, int variant, GameObject? __result)
    {
      if (__result == null || variant <= 0 || ObjectDB.instance?.GetItemPrefab(itemHash) is not GameObject prefab) return;
      // Only bows are styled on a character; prefabs are matched by name.
      if (!BowsBeforeHoesPlugin.BowList.Any(b => b.name == prefab.name)) return;

      QuiverStyles.Apply(__result, variant);
    }
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
  internal static class ItemDataGetTooltipBowStylePatch
  {
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
      // Range-checked before indexing Names. The plain style adds no tooltip line.
      if (item?.m_dropPrefab == null || item.m_variant <= 0 || item.m_variant >= QuiverStyles.Names.Length) return;
      if (BowsBeforeHoesPlugin.BowList.All(b => b.name != item.m_dropPrefab.name)) return;

      __result += "\n$bbh_quiver_style: <color=yellow>$bbh_style_" + QuiverStyles.Names[item.m_variant] + "</color>";
    }
  }

  internal static class QuiverInfusions
  {
    /// <summary>
    /// Flametal used per infusion crafted.
    /// </summary>
    private const int FlametalCost = 3;

    // Prefab name, source item, recipe whose crafting station is used, style.
    private static readonly (string Name, string Source, string StationRecipe, int Style)[] Defs =
    {
      ("BBH_InfusionBlood", "GemstoneRed", "Recipe_MaceEldner_Blood", 1),
      ("BBH_InfusionStorm", "GemstoneBlue", "Recipe_MaceEldner_Lightning", 2),
      ("BBH_InfusionPrimal", "GemstoneGreen", "Recipe_MaceEldner_Nature", 3),
      ("BBH_InfusionCleanse", "Crystal", "Recipe_MaceEldner_Blood", 0)
    };
    private static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, Recipe> Recipes = new Dictionary<string, Recipe>();
    /// <summary>
    /// Keyed by the shared name token, so any item carrying that name counts as that infusion.
    /// </summary>
    private static readonly Dictionary<string, int> StyleByName = new Dictionary<string, int>();

    internal static bool StyleOf(ItemDrop.ItemData? item, out int style)
    {
      return StyleByName.TryGetValue(item?.m_shared.m_name ?? "", out style);
    }

    internal static bool CanInfuse(ItemDrop.ItemData? item)
    {
      GameObject? prefab = item?.m_dropPrefab;
      return prefab != null
        && (BowsBeforeHoesPlugin.QuiverList.Any(q => q.name == prefab.name)
        || BowsBeforeHoesPlugin.BowList.Any(b => b.name == prefab.name));
    }

    internal static void Register(ZNetScene scene)
    {
      Parking.Register(scene, Items.Values);
    }

    internal static void Register(ObjectDB db)
    {
      foreach ((string Name, string Source, string StationRecipe, int Style) def in Defs)
        if (!Items.ContainsKey(def.Name)) Create(db, def);

      Parking.Register(db, Items.Values, Recipes.Values);
      if (ZNetScene.instance != null) Register(ZNetScene.instance);
    }

    private static void Create(ObjectDB db, (string Name, string Source, string StationRecipe, int Style) def)
    {
      GameObject? source = db.GetItemPrefab(def.Source);
      Recipe? stationRecipe = db.m_recipes.FirstOrDefault(r => r != null && r.name == def.StationRecipe);
      ItemDrop? flametal = db.GetItemPrefab("FlametalNew")?.GetComponent<ItemDrop>();
      // If the gem, station recipe or flametal is missing, that infusion gets no item and no
      // recipe.
      if (source == null || stationRecipe == null || flametal == null) return;

      GameObject item = Parking.Clone(source, def.Name);
      ItemDrop drop = item.GetComponent<ItemDrop>();
      // Points at the clone itself, so dropped or stacked copies are the infusion rather than the
      // source gem.
      drop.m_itemData.m_dropPrefab = item;
      string key = def.Style == 0 ? "bbh_infusion_cleanse" : "bbh_infusion_" + QuiverStyles.Names[def.Style];
      drop.m_itemData.m_shared.m_name = "$item_" + key;
      drop.m_itemData.m_shared.m_description = "$item_" + key + "_description";
      drop.m_itemData.m_shared.m_maxStackSize = 10;
      drop.m_itemData.m_shared.m_icons = new[] { QuiverStyles.GlowIcon(source.GetComponent<ItemDrop>().m_itemData.GetIcon(), def.Style) };
      Items[def.Name] = item;
      StyleByName[drop.m_itemData.m_shared.m_name] = def.Style;

      Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
      recipe.name = "Recipe_" + def.Name;
      recipe.m_item = drop;
      recipe.m_amount = 1;
      recipe.m_enabled = true;
      recipe.m_craftingStation = stationRecipe.m_craftingStation;
      // Same station and level as the matching mace recipe.
      recipe.m_minStationLevel = stationRecipe.m_minStationLevel;
      recipe.m_resources = new[]
      {
        new Piece.Requirement { m_resItem = source.GetComponent<ItemDrop>(), m_amount = 1 },
        new Piece.Requirement { m_resItem = flametal, m_amount = FlametalCost }
      };
      Recipes[def.Name] = recipe;
    }
  }

  // Dropping a dragged infusion onto a quiver or bow applies its style and uses up one infusion.
  [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
  internal static class InventoryGuiOnSelectedItemInfusePatch
  {
    private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
    {
      // Returning true leaves normal drag-and-drop alone. Only a dragged item dropped onto a
      // different item is intercepted.
      if (__instance.m_dragGo == null || item == null || __instance.m_dragItem == null || item == __instance.m_dragItem) return true;
      if (!QuiverInfusions.StyleOf(__instance.m_dragItem, out int style) || !QuiverInfusions.CanInfuse(item)) return true;

      Player player = Player.m_localPlayer;
      if (player is null) return true;

      // Re-applying the current style only shows a message; no infusion is used up.
      if (item.m_variant == style)
      {
        player.Message(MessageHud.MessageType.Center, style == 0 ? "$msg_bbh_infusion_none" : "$msg_bbh_infusion_same");
        return false;
      }

      item.m_variant = style;
      Functions.TrashItem(__instance, __instance.m_dragInventory, __instance.m_dragItem, 1);
      player.Message(MessageHud.MessageType.Center, style == 0 ? "$msg_bbh_infusion_cleansed" : "$msg_bbh_infusion_applied");
      // The equipped visual is rebuilt so the new style shows at once.
      if (item.m_equipped) player.SetupVisEquipment(player.m_visEquipment, false);
      return false;
    }
  }
}
