/*
 * Draws the quiver a character wears on a body joint and keeps it in step across the network. The
 * ZDO owner samples fill, ammo and style once a second in PushFill. SetQuiverItem sets the worn
 * item. All four setters write only changed values to the ZDO. UpdateQuiverVisual runs after
 * vanilla redraws equipment: it reads the ZDO values (or the local fields when there is no ZDO),
 * rebuilds the attached copy when the item or style changes, and passes fill and ammo to its
 * QuiverFiller. Rebuild and RebuildAll throw instances away so the next update creates them again.
 */
using BowsBeforeHoes.Managers;
using BowsBeforeHoes.Util;
using UnityEngine;

namespace BowsBeforeHoes.QuiverFunctionality;

public class QuiverVisual : MonoBehaviour
{
    /// <summary>
    /// These ZDO keys are hashed from fixed strings, so every client reads and writes the same
    /// entries.
    /// </summary>
    public static readonly int ZdoQuiverItem = "BBH_quiverItem".GetStableHashCode();
    public static readonly int ZdoQuiverFill = "BBH_quiverFill".GetStableHashCode();
    public static readonly int ZdoQuiverAmmo = "BBH_quiverAmmo".GetStableHashCode();
    public static readonly int ZdoQuiverStyle = "BBH_quiverStyle".GetStableHashCode();

    private VisEquipment m_visEquipment;

    private ZNetView m_nview;
    /// <summary>
    /// The last values set locally. The setters compare against them to skip redundant ZDO writes,
    /// and they are the fallback when there is no ZDO.
    /// </summary>
    private int m_quiverItem;
    private int m_quiverFill;
    private int m_quiverAmmo;
    private int m_quiverStyle;

    /// <summary>
    /// What the current instance was built for. Each update compares against these to decide
    /// whether to rebuild.
    /// </summary>
    private int m_currentItem;
    private int m_currentStyle;
    /// <summary>
    /// Starting at -1 means the first update pushes fill and ammo to a new filler.
    /// </summary>
    private int m_currentFill = -1;
    private int m_currentAmmo = -1;
    private GameObject m_instance;
    private QuiverFiller m_filler;
    /// <summary>
    /// Multiplied into the configured scale in Attach, so a configured scale of (1,1,1) becomes
    /// 0.95.
    /// </summary>
    public const float DefaultWorldScale = 0.95f;

    private void Awake()
    {
        this.m_visEquipment = GetComponent<VisEquipment>();
        // Uses the VisEquipment's override view when one is set, and otherwise the view on this
        // object.
        this.m_nview = this.m_visEquipment.m_nViewOverride != null ? this.m_visEquipment.m_nViewOverride : GetComponent<ZNetView>();
        // After a one-second delay, samples the quiver state once a second.
        InvokeRepeating(nameof(PushFill), 1f, 1f);
    }

    public void SetQuiverItem(int itemHash)
    {
        if (this.m_quiverItem == itemHash)
            return;
        // The local field is updated even without a view or ownership, so an object without a ZDO
        // still draws from it. Only the owner writes the ZDO.
        this.m_quiverItem = itemHash;
        if (this.m_nview == null || this.m_nview.GetZDO() == null || !this.m_nview.IsOwner())
            return;
        this.m_nview.GetZDO().Set(QuiverVisual.ZdoQuiverItem, itemHash);
    }

    public void SetQuiverFill(int percent)
    {
        if (this.m_quiverFill == percent)
            return;
        this.m_quiverFill = percent;
        if (this.m_nview == null || this.m_nview.GetZDO() == null || !this.m_nview.IsOwner())
            return;
        this.m_nview.GetZDO().Set(QuiverVisual.ZdoQuiverFill, percent);
    }

    public void SetQuiverStyle(int style)
    {
        if (this.m_quiverStyle == style)
            return;
        this.m_quiverStyle = style;
        if (this.m_nview == null || this.m_nview.GetZDO() == null || !this.m_nview.IsOwner())
            return;
        this.m_nview.GetZDO().Set(QuiverVisual.ZdoQuiverStyle, style);
    }

    public void SetQuiverAmmo(int ammoHash)
    {
        if (this.m_quiverAmmo == ammoHash)
            return;
        this.m_quiverAmmo = ammoHash;
        if (this.m_nview == null || this.m_nview.GetZDO() == null || !this.m_nview.IsOwner())
            return;
        this.m_nview.GetZDO().Set(QuiverVisual.ZdoQuiverAmmo, ammoHash);
    }

    private void PushFill()
    {
        // Non-owners skip sampling, because their values arrive through the ZDO. With no view or
        // no ZDO, sampling still runs and fills the local fields.
        if (this.m_nview != null && this.m_nview.GetZDO() != null && !this.m_nview.IsOwner())
            return;
        var player = m_visEquipment.GetComponent<Player>();
        if (player == null)
            return;
        SetQuiverFill(QuiverFiller.CalculateFillPercent(player));
        SetQuiverAmmo(QuiverFiller.GetEquippedAmmo(player));
        // A character with no worn quiver gets style 0.
        SetQuiverStyle(player.GetEquippedQuiver()?.m_variant ?? 0);
    }

    public void UpdateQuiverVisual()
    {
        int itemHash = this.m_quiverItem;
        int fill = this.m_quiverFill;
        int ammo = this.m_quiverAmmo;
        int style = this.m_quiverStyle;
        ZDO zdo = this.m_nview != null ? this.m_nview.GetZDO() : null;
        if (zdo != null)
        {
            // ZDO values replace the local ones, so every client draws what the owner wrote.
            itemHash = zdo.GetInt(QuiverVisual.ZdoQuiverItem);
            fill = zdo.GetInt(QuiverVisual.ZdoQuiverFill);
            ammo = zdo.GetInt(QuiverVisual.ZdoQuiverAmmo);
            style = zdo.GetInt(QuiverVisual.ZdoQuiverStyle);
        }

        // the local player can hide their own worn quiver
        if (BowsBeforeHoesPlugin.HideOwnQuiver.Value == BowsBeforeHoesPlugin.Toggle.On
            && m_visEquipment.GetComponent<Player>() == Player.m_localPlayer)
            itemHash = 0;

        itemHash = EpiVanity.Resolve(m_visEquipment, itemHash);

        if (this.m_currentItem != itemHash || this.m_currentStyle != style)
        {
            // new item or new style: both want a fresh instance
            this.m_currentStyle = style;
            if (this.m_instance != null)
                Destroy(this.m_instance);
            this.m_instance = null;
            this.m_filler = null;
            this.m_currentItem = itemHash;
            // sentinels rather than 0, so the fresh instance always gets its fill and ammo
            this.m_currentFill = -1;
            this.m_currentAmmo = -1;
            // A hash of 0 means no quiver, so after the old instance is removed nothing is
            // attached.
            if (itemHash != 0)
                this.m_instance = Attach(itemHash, style);
        }

        // Attach returns no filler when the prefab, its attach child or the joint is missing, and
        // then fill and ammo are not applied.
        if (this.m_filler == null) return;
        if (this.m_currentAmmo != ammo) { this.m_currentAmmo = ammo; this.m_filler.SetAmmo(ammo); }
        if (this.m_currentFill == fill) return;
        this.m_currentFill = fill;
        this.m_filler.SetFill(fill);
    }

    /// drops every worn quiver instance so the next visual update builds it again
    public static void RebuildAll()
    {
        // FindObjectsOfTypeAll also finds inactive objects, so hidden characters are reset too.
        foreach (var visual in Resources.FindObjectsOfTypeAll<QuiverVisual>())
            visual.Rebuild();
    }

    public void Rebuild()
    {
        if (m_instance != null) Destroy(m_instance);
        m_instance = null;
        m_filler = null;
        // Zeroing m_currentItem makes the next update with a non-zero item attach a new copy.
        m_currentItem = 0; m_currentFill = -1; m_currentAmmo = -1;
    }

    private GameObject Attach(int itemHash, int style)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        // The prefab's child named "attach" is the model that gets copied. Without it nothing is
        // drawn.
        var source = prefab != null ? prefab.transform.Find("attach") : null;
        if (source == null) return null;

        var joint = Utils.FindChild(this.transform, BowsBeforeHoesPlugin.QuiverAttachPoint.Value);
        if (joint == null)
        {
            BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning($"Missing joint {BowsBeforeHoesPlugin.QuiverAttachPoint.Value} on {name}");
            return null;
        }

        // the configured position is world-relative, so undo the joint's scale on the way in
        var instance = new GameObject(prefab.name + "_Quiver");
        instance.transform.SetParent(joint);
        var parentScale = joint.lossyScale.x;
        // The configured offset is divided by the joint's x scale. A joint scale of 0.01 with (0,
        // 0.002, 0) gives a local (0, 0.2, 0). A zero scale falls back to the origin instead of
        // dividing by zero.
        instance.transform.localPosition = parentScale != 0f ? BowsBeforeHoesPlugin.QuiverPosition.Value / parentScale : Vector3.zero;
        instance.transform.localRotation = Quaternion.Euler(BowsBeforeHoesPlugin.QuiverRotation.Value);
        // A new object starts at unit scale, so this is the configured scale times 0.95.
        instance.transform.localScale = Vector3.Scale(instance.transform.localScale, BowsBeforeHoesPlugin.QuiverScale.Value * DefaultWorldScale);

        // With worldPositionStays false, the copy keeps the attach child's local pose under the
        // new holder.
        var shown = Instantiate(source.gameObject, instance.transform, false);
        shown.SetActive(true);
        Strip(shown);

        QuiverStyles.Apply(shown, style);

        // The filler goes on the holder, and UpdateQuiverVisual later passes fill and ammo to it.
        this.m_filler = instance.AddComponent<QuiverFiller>();
        return instance;
    }

    /// removes networking, LOD, lights and collisions from the shown copy
    private static void Strip(GameObject go)
    {
        // DestroyImmediate removes these components at once, before the copy runs a frame.
        // Colliders are only disabled, not destroyed.
        foreach (var t in go.GetComponentsInChildren<ZSyncTransform>(true)) DestroyImmediate(t);
        foreach (var net in go.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(net);
        foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) DestroyImmediate(lod);
        foreach (var light in go.GetComponentsInChildren<Light>(true)) DestroyImmediate(light);
        foreach (var col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;
    }
}
