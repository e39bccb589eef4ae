// Stand-in for the game's player: the local player, input handling, the hotbar, the walk toggle, jumping, dodging, auto pickup, build mode and loading a save.
using System.Linq;
using UnityEngine;

public partial class Player
{
    public static Player m_localPlayer;

    public Skills m_skills;
    public PieceTable m_buildPieces;
    public bool m_isLoading;
    public bool m_inDodge;
    public bool m_teleporting;
    public bool m_attached;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_dodgeDuration = 0.5f;

    public Vector3 m_moveDir;
    public bool m_walk;
    public bool m_blocking;

    private bool m_queuedDodge;
    private float m_dodgeTimer;

    public override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        m_skills = GetComponent<Skills>();
    }

    public override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public override bool IsPlayer() => true;

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;

    // The local player's messages show on the HUD; others are only logged.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else Debug.Log($"[{type}] {msg}" + (amount > 0 ? $" x{amount}" : ""));
    }

    public void Update()
    {
        if (this != m_localPlayer || IsDead()) return;

        if (TakeInput())
        {
            for (int i = 1; i <= 8; i++)
                if (Input.GetKeyDown(KeyCode.Alpha0 + i))
                    UseHotbarItem(i);

            if (ZInput.GetButtonDown("Dodge")) m_queuedDodge = true;
            if (ZInput.GetButtonDown("ToggleWalk")) SetWalk(!GetWalk());

            // The move direction passed here is always zero, so keys never move the player.
            // SetControls also ignores secondaryAttack, run and autoRun, while the game reads
            // movement and uses these.
            SetControls(Vector3.zero,
                ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
                ZInput.GetButtonDown("SecondaryAttack"),
                ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
                ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false);
        }

        UpdateDodge(Time.deltaTime);
        AutoPickup(Time.deltaTime);
    }

    public bool TakeInput() => !InventoryGui.IsVisible();

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun)
    {
        m_moveDir = movedir;
        m_crouchToggled = crouch;
        m_blocking = blockHold;
        if (jump) Jump();
        UpdateAttack(attack, attackHold, blockHold, Time.deltaTime);
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        // Equipping happens at once here, so no action is ever pending.
    }

    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;

    public void UpdateDodge(float dt)
    {
        if (m_inDodge)
        {
            m_dodgeTimer -= dt;
            if (m_dodgeTimer <= 0f) m_inDodge = false;
        }
        else if (m_queuedDodge && IsOnGround())
        {
            // A queued dodge here needs only ground contact and uses no stamina, unlike the game,
            // which also checks stamina and the player's state before dodging.
            m_inDodge = true;
            m_dodgeTimer = m_dodgeDuration;
        }

        m_queuedDodge = false;
    }

    public void AutoPickup(float dt)
    {
        if (IsTeleporting()) return;
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            if (drop != null && Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange
                && m_inventory.CanAddItem(drop.m_itemData))
                Pickup(drop.gameObject);
    }

    public bool GetWalk() => m_walk;

    public void SetWalk(bool walk) => m_walk = walk;

    public bool IsTeleporting() => m_teleporting;

    public bool IsTeleportable(bool showMessage)
    {
        bool teleportable = m_inventory.IsTeleportable();
        if (!teleportable && showMessage) Message(MessageHud.MessageType.Center, "$msg_noteleport");
        return teleportable;
    }

    public bool IsAttached() => m_attached;

    public bool InCutscene() => false;

    public bool InInterior() => transform.position.y > 3000f;

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public void Load(ZPackage pkg)
    {
        // Only the inventory is read from the package here, unlike the game's player save, which
        // also holds a version and the player's other data.
        m_isLoading = true;
        UnequipAllItems();
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems().ToList())
            EquipItem(item, false);
        m_isLoading = false;
    }
}
