using System;
using System.Collections.Generic;
using System.Linq;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.QuiverDisplay;
using UnityEngine;

namespace BowsBeforeHoes.Managers;

public class QuiverFiller : MonoBehaviour
{
  public List<LoadData> mLoadVis = new();

  // Arrow prefabs we know how to re-skin. Anything else keeps the quiver's own arrows.
  private static readonly HashSet<int> SwappableArrowVisuals = new()
    { "ArrowWood".GetStableHashCode(), "ArrowFlint".GetStableHashCode(),
      "ArrowCarapace".GetStableHashCode(), "ArrowObsidian".GetStableHashCode(),
      "ArrowFrost".GetStableHashCode(), "ArrowBloodGold".GetStableHashCode(),
      "FrostfireArrow".GetStableHashCode(), "ThunderbloodArrow".GetStableHashCode() };

  // Child names that usually hold an arrow prefab's model, tried in order.
  private static readonly string[] ModelNames =
    { "model", "default", "mesh" };

  private readonly List<ArrowVis> mArrows = new();
  private int mCurrentAmmo = -1; //Start as -1 so that our inital Set assigns correctly.
  private int mFill;
  private bool mShowArrows;

  public void Awake()
  {
    Transform loadtr = Utils.FindChild(gameObject.transform, "load");
    if (loadtr == null) return;

    // Without includeInactive this lists only active transforms, and it includes "load" itself, so
    // the count also holds non-arrow nodes.
    Transform[] children = loadtr.GetComponentsInChildren<Transform>();
    float incrementAmount = 0;
    foreach (Transform tr in children)
    {
      if (tr.gameObject.name.Contains("arrow"))
      {
        if (incrementAmount == 0)
          incrementAmount = 1f / children.Length;

        mLoadVis.Add(new LoadData
        {
          mGameobject = tr.gameObject,
          mMinPercentage = incrementAmount
        });
        // Thresholds are the first step plus 10 per arrow. With 11 transforms under "load" they
        // run 0.09, 10.09, 20.09 and so on, so the first arrow shows at any fill of 1 or more.
        incrementAmount += 10f;

        CacheArrow(tr);
      }
    }
  }

  // Remembers the arrow's first mesh and renderer so the ammo's look can be swapped in and back.
  private void CacheArrow(Transform arrow)
  {
    MeshFilter meshFilter = arrow.GetComponentInChildren<MeshFilter>(true);
    MeshRenderer meshRenderer = arrow.GetComponentInChildren<MeshRenderer>(true);

    // Arrows without both parts still follow the fill but never take on the ammo's look.
    if (meshFilter == null || meshRenderer == null) return;

    mArrows.Add(new ArrowVis
    {
      Filter = meshFilter,
      Renderer = meshRenderer,
      BaseMesh = meshFilter.sharedMesh,
      BaseMaterials = meshRenderer.sharedMaterials,
      BaseScale = meshFilter.transform.localScale,
      BaseRotation = meshFilter.transform.localRotation,
      BaseLength = LongestAxis(meshFilter.sharedMesh),
      BaseGirth = Girth(meshFilter.sharedMesh)
    });
  }

  // The largest side of the mesh bounds, or 0 without a mesh.
  private static float LongestAxis(Mesh mesh)
  {
    if (mesh == null) return 0f;

    Vector3 size = mesh.bounds.size;
    return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
  }

  // The middle side of the mesh bounds, or 0 without a mesh.
  private static float Girth(Mesh mesh)
  {
    if (mesh == null) return 0f;

    Vector3 size = mesh.bounds.size;
    float smallest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
    float largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
    // The sum minus the smallest and largest sides leaves the middle one, so (0.02, 0.9, 0.03)
    // gives 0.03.
    return size.x + size.y + size.z - smallest - largest;
  }

  public static int CalculateFillPercent(Player player)
  {
    Inventory quiver = player.GetQuiverBarInventory();
    if (quiver == null) return 0;

    ItemDrop.ItemData ammo = ActiveAmmo(player, quiver);
    // Without this, a max stack of 0 would divide by zero when it is the cap.
    if (ammo == null || ammo.m_shared.m_maxStackSize < 1) return 0;

    int cap = BowsBeforeHoesPlugin.WeightBaseSupport
      ? 100
      : ammo.m_shared.m_maxStackSize;

    // Example: 30 in a stack of 100 gives 30. With WeightBaseSupport the cap is fixed at 100, so a
    // stack of 150 yields 150.
    return Mathf.RoundToInt(ammo.m_stack / (float)cap * 100);
  }

  // Which arrow shows in the rig: the active quiver slot when there is a quiver,
  // else the equipped ammo.
  public static int GetEquippedAmmo(Player player)
  {
    Inventory quiver = player.GetQuiverBarInventory();
    ItemDrop.ItemData ammo = quiver != null ? ActiveAmmo(player, quiver) : player.m_ammoItem;
    // The hash of the drop prefab name is the key used by SwappableArrowVisuals and GetItemPrefab.
    return ammo?.m_dropPrefab != null ? ammo.m_dropPrefab.name.GetStableHashCode() : 0;
  }

  private static ItemDrop.ItemData ActiveAmmo(Player player, Inventory quiver) =>
    QuiverAmmo.Active(quiver) ?? player.m_ammoItem;

  public void SetFill(int percent)
  {
    mFill = percent;
    ApplyFill();
  }

  private void ApplyFill()
  {
    foreach (LoadData arrow in mLoadVis)
      arrow.mGameobject.SetActive(mShowArrows && mFill >= arrow.mMinPercentage);
  }

  // Swaps in the ammo's own mesh and materials when the mod's setting allows it.
  public void SetAmmo(int ammoHash)
  {
    // A change of the QuiverArrowVisuals setting alone is picked up only when the ammo hash next
    // changes.
    if (mCurrentAmmo == ammoHash) return;
    mCurrentAmmo = ammoHash;
    // Hash 0 means no ammo, which hides every arrow whatever the fill.
    mShowArrows = ammoHash != 0;
    ApplyFill();

    BowsBeforeHoesPlugin.ArrowVisMode mode = BowsBeforeHoesPlugin.QuiverArrowVisuals.Value;
    Material[] ammoMaterials = null;
    Mesh ammoMesh = null;
    if (SwappableArrowVisuals.Contains(ammoHash) && mode != BowsBeforeHoesPlugin.ArrowVisMode.ModArrow
          && ObjectDB.instance != null)
    {
      GameObject prefab = ObjectDB.instance.GetItemPrefab(ammoHash);
      MeshFilter shaft = prefab != null ? PickArrowMesh(prefab) : null;
      if (shaft != null)
      {
        MeshRenderer source = shaft.GetComponent<MeshRenderer>();
        if (source != null) ammoMaterials = source.sharedMaterials;
        // Materials are borrowed in every mode but ModArrow. The mesh is borrowed only in
        // MeshAndMaterial.
        if (mode == BowsBeforeHoesPlugin.ArrowVisMode.MeshAndMaterial) ammoMesh = shaft.sharedMesh;
      }

      BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug(
        $"quiver ammo {(prefab != null ? prefab.name : "?")} mode={mode} " +
        "picked=" + (shaft != null ? PathOf(shaft.transform) : "NOTHING") + " " +
        $"submeshes={(shaft != null && shaft.sharedMesh != null ? shaft.sharedMesh.subMeshCount : 0)} " +
        $"mats={(ammoMaterials != null ? ammoMaterials.Length : 0)} " +
        "bounds=" + (shaft != null && shaft.sharedMesh != null
          ? shaft.sharedMesh.bounds.size.ToString("F3")
          : "-"));
    }

    foreach (ArrowVis arrow in mArrows)
    {
      if (arrow.Filter == null || arrow.Renderer == null) continue;

      Mesh mesh = ammoMesh ?? arrow.BaseMesh;
      arrow.Renderer.sharedMaterials = Match(ammoMaterials, arrow.BaseMaterials, mesh);
      // Restoring the cached mesh, scale and rotation undoes an earlier swap when the new ammo has
      // no mesh to lend.
      if (ammoMesh == null)
      {
        arrow.Filter.sharedMesh = arrow.BaseMesh;
        arrow.Filter.transform.localScale = arrow.BaseScale;
        arrow.Filter.transform.localRotation = arrow.BaseRotation;
      }
      else
      {
        arrow.Filter.sharedMesh = ammoMesh;
        arrow.Filter.transform.localRotation = arrow.BaseRotation * AlignLong(ammoMesh, arrow.BaseMesh);
        float ammoLength = LongestAxis(ammoMesh);
        float ammoGirth = Girth(ammoMesh);
        float byLength = ammoLength > 0f && arrow.BaseLength > 0f
          ? arrow.BaseLength / ammoLength
          : 1f;
        // Without a usable girth on either side, the length fit decides alone.
        float byGirth = ammoGirth > 0f && arrow.BaseGirth > 0f
          ? arrow.BaseGirth * GirthAllowance / ammoGirth
          : byLength;
        // One uniform factor keeps the ammo's proportions, and the tighter of the two fits wins.
        // Base length 0.8 over ammo length 1.6 gives 0.5, and base girth 0.02 × 1.25 over 0.1
        // gives 0.25, so the scale is 0.25 times the base.
        arrow.Filter.transform.localScale =
          arrow.BaseScale * Mathf.Clamp(Mathf.Min(byLength, byGirth), 0.05f, 20f);
      }
    }
  }

  private const float GirthAllowance = 1.25f;

  // Grow the mesh's material list to what the arrow expects: one entry just becomes an entry
  // per submesh, and extras reuse the last one.
  private static Material[] Match(Material[] wanted, Material[] fallback, Mesh mesh)
  {
    if (wanted == null || wanted.Length == 0) return fallback;

    // Without a mesh the wanted list is kept as it is. Wanted materials beyond the submesh count
    // are dropped.
    int needed = mesh != null ? Mathf.Max(1, mesh.subMeshCount) : wanted.Length;
    if (wanted.Length == needed) return wanted;

    Material[] matched = new Material[needed];
    for (int i = 0; i < needed; i++)
      matched[i] = wanted[Mathf.Min(i, wanted.Length - 1)];

    return matched;
  }

  // Name fragments that mark effect meshes rather than the arrow itself.
  private static readonly string[] EffectHints =
    { "particle", "sphere", "glow", "vfx", "sfx", "trail", "sparc", "light",
      "flame", "smoke", "mist", "cloud" };

  private static MeshFilter PickArrowMesh(GameObject prefab)
  {
    foreach (string name in ModelNames)
    {
      // Find with a plain name looks only at direct children.
      Transform model = prefab.transform.Find(name);
      if (model == null) continue;

      MeshFilter usable = Usable(model.GetComponent<MeshFilter>());
      if (usable != null) return usable;

      foreach (string sub in ModelNames)
      {
        Transform child = model.Find(sub);
        if (child == null) continue;

        MeshFilter deep = Usable(child.GetComponent<MeshFilter>());
        if (deep != null) return deep;
      }

      MeshFilter biggest = Biggest(model.GetComponentsInChildren<MeshFilter>(true));
      if (biggest != null) return biggest;
    }

    // This is reached only when none of the named models yields a usable mesh.
    return Biggest(prefab.GetComponentsInChildren<MeshFilter>(true));
  }

  private static string PathOf(Transform t)
  {
    string name = t.name;
    while (t.parent != null)
    {
      t = t.parent;
      name = t.name + "/" + name;
    }

    return name;
  }

  // The filter when it has a mesh and a renderer beside it, else null.
  private static MeshFilter Usable(MeshFilter filter)
  {
    if (filter == null || filter.sharedMesh == null) return null;
    if (filter.GetComponent<MeshRenderer>() == null) return null;

    return filter;
  }

  // The mesh with the largest extent in world scale wins; LOD copies and effect
  // meshes are skipped.
  private static MeshFilter Biggest(MeshFilter[] filters)
  {
    MeshFilter best = null;
    float bestSize = -1;
    foreach (MeshFilter mf in filters)
    {
      if (Usable(mf) == null) continue; //Score only the arrows we can use.
      string name = mf.name.ToLowerInvariant();
      if (name.EndsWith("_lod1") || name.EndsWith("_lod2")) continue;
      if (EffectHints.Any(hint => name.Contains(hint))) continue;

      Vector3 size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
      float score = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
      // On a tie the filter found first stays.
      if (score <= bestSize) continue;

      bestSize = score;
      best = mf;
    }

    return best;
  }

  // Turns the new mesh's longest axis onto the longest axis of the original arrow.
  private static Quaternion AlignLong(Mesh from, Mesh to)
  {
    if (to == null) return Quaternion.identity;

    return Quaternion.FromToRotation(AxisOf(from), AxisOf(to));
  }

  private static Vector3 AxisOf(Mesh m)
  {
    Vector3 s = m.bounds.size;
    // Ties go to x, then y, so a cube counts as x.
    return s.x >= s.y && s.x >= s.z ? Vector3.right : s.y >= s.z ? Vector3.up : Vector3.forward;
  }

#pragma warning disable 649
  [Serializable]
  public class LoadData
  {
    public GameObject mGameobject;
    public float mMinPercentage;
  }
#pragma warning restore 649

  // One arrow in the quiver: its mesh filter, its renderer and the look it started with.
  private class ArrowVis
  {
    public MeshFilter Filter;
    public MeshRenderer Renderer;
    public Material[] BaseMaterials = Array.Empty<Material>();
    public Mesh BaseMesh;
    public Vector3 BaseScale;
    public Quaternion BaseRotation;
    public float BaseLength;
    public float BaseGirth;
  }
}
