// Stand-in for the game's screens: the inventory window with its grids and container panel, the HUD, tooltips, map, messages, chat and title screen.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemDataManager;

// Builds the parts a screen needs when its scene object was set up without them.
internal static class GuiParts
{
    internal static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }
}

public partial class UIGroupHandler
{
    public int m_groupPriority;
    public bool m_active;
    public GameObject m_enableWhenActiveAndGamepad;

    public bool IsActive => m_active;

    public void SetActive(bool active)
    {
        m_active = active;
        if (m_enableWhenActiveAndGamepad != null) m_enableWhenActiveAndGamepad.SetActive(active && ZInput.IsGamepadActive());
    }
}

public partial class InventoryGrid
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public Image m_equiped;
        public UITooltip m_tooltip;

        public Transform transform => m_go.transform;
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 74f;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public Vector2i m_selected;

    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public readonly List<Element> m_elements = new();
    [NonSerialized] public int m_width;
    [NonSerialized] public int m_height;

    public Inventory GetInventory() => m_inventory;

    public void ResetView()
    {
        m_selected = new Vector2i(0, 0);
        if (m_gridRoot != null) m_gridRoot.anchoredPosition = Vector2.zero;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory?.GetWidth() ?? 0, height = inventory?.GetHeight() ?? 0;
        if (width != m_width || height != m_height || m_elements.Count != width * height) Rebuild(width, height);
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            if (element.m_icon != null)
            {
                element.m_icon.enabled = item != null;
                element.m_icon.sprite = item?.GetIcon();
                element.m_icon.color = item != null && item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            }

            if (element.m_amount != null)
                element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? $"{item.m_stack}/{item.m_shared.m_maxStackSize}" : "";
            if (element.m_equiped != null) element.m_equiped.enabled = item != null && item.m_equipped;
            if (element.m_tooltip == null) continue;
            if (item != null) CreateItemTooltip(item, element.m_tooltip);
            else element.m_tooltip.Set("", "");
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (Element element in m_elements)
            if (element.m_go != null)
                UnityEngine.Object.Destroy(element.m_go);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        if (m_elementPrefab == null) return;
        Transform root = m_gridRoot != null ? m_gridRoot : transform;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_elementPrefab, root);
            go.name = $"element ({x},{y})";
            go.transform.localPosition = new Vector3(x * m_elementSpace, -y * m_elementSpace, 0f);
            go.SetActive(true);
            m_elements.Add(new Element
            {
                m_pos = new Vector2i(x, y),
                m_go = go,
                m_icon = go.transform.Find("icon")?.GetComponent<Image>(),
                m_amount = go.transform.Find("amount")?.GetComponent<TMP_Text>(),
                m_equiped = go.transform.Find("equiped")?.GetComponent<Image>(),
                m_tooltip = go.GetComponent<UITooltip>()
            });
        }
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }

    // The item under a screen position: each element covers a square of the element spacing around its position.
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        if (m_inventory == null) return null;
        foreach (Element element in m_elements)
        {
            Vector3 p = element.transform.position;
            float half = m_elementSpace * element.transform.lossyScale.x / 2f;
            if (Math.Abs(cursorPosition.x - p.x) <= half && Math.Abs(cursorPosition.y - p.y) <= half)
                return m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
        }

        return null;
    }

    public ItemDrop.ItemData GetGamepadSelectedItem()
    {
        if (m_inventory == null || m_uiGroup != null && !m_uiGroup.IsActive) return null;
        return m_inventory.GetItemAt(m_selected.x, m_selected.y);
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        bool swap = target != null && amount == item.m_stack
                    && (target.m_shared.m_name != item.m_shared.m_name || target.m_quality != item.m_quality || target.m_shared.m_maxStackSize == 1);
        if (!swap) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);

        Vector2i from = item.m_gridPos;
        if (fromInventory == m_inventory)
        {
            target.m_gridPos = from;
            item.m_gridPos = pos;
            m_inventory.Changed();
            return true;
        }

        m_inventory.RemoveItem(target);
        fromInventory.RemoveItem(item);
        m_inventory.AddItem(item, pos);
        fromInventory.AddItem(target, from);
        return true;
    }

    // A left click on a slot; Shift splits the stack and Ctrl moves it to the other open inventory.
    public void OnLeftClick(Vector2i pos)
    {
        if (m_inventory == null) return;
        ItemDrop.ItemData item = m_inventory.GetItemAt(pos.x, pos.y);
        InventoryGui gui = InventoryGui.instance;
        if (item != null && gui != null && gui.m_dragGo != null && CanDropDragOntoItem != null && !CanDropDragOntoItem(item)) return;
        Modifier mod = Input.GetKey(KeyCode.LeftShift) ? Modifier.Split
            : Input.GetKey(KeyCode.LeftControl) ? Modifier.Move
            : Modifier.Select;
        m_onSelected?.Invoke(this, item, pos, mod);
    }

    public void OnRightClick(Vector2i pos)
    {
        if (m_inventory == null) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
}

public partial class InventoryGui
{
    public static InventoryGui instance;

    public Animator m_animator;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public EffectList m_moveItemEffects = new();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public bool m_firstContainerUpdate = true;
    [NonSerialized] public float m_containerHoldTime;
    [NonSerialized] public int m_containerHoldState;
    [NonSerialized] public int m_activeGroup = 1;
    [NonSerialized] public GameObject m_dragGo;
    [NonSerialized] public ItemDrop.ItemData m_dragItem;
    [NonSerialized] public Inventory m_dragInventory;
    [NonSerialized] public int m_dragAmount = 1;
    [NonSerialized] public readonly List<Recipe> m_availableRecipes = new();

    public void Awake()
    {
        instance = this;
        if (m_animator == null) m_animator = GetComponent<Animator>();
        if (m_animator == null) m_animator = gameObject.AddComponent<Animator>();
        if (m_playerGrid == null) m_playerGrid = CreateGrid(transform, "PlayerGrid");
        if (m_container == null) m_container = GuiParts.Child<RectTransform>(transform, "Container");
        if (m_containerGrid == null) m_containerGrid = CreateGrid(m_container, "ContainerGrid");
        if (m_containerName == null) m_containerName = GuiParts.Child<TextMeshProUGUI>(m_container, "Name");
        if (m_containerWeight == null) m_containerWeight = GuiParts.Child<TextMeshProUGUI>(m_container, "Weight");
        if (m_takeAllButton == null) m_takeAllButton = GuiParts.Child<Button>(m_container, "TakeAll");
        if (m_stackAllButton == null) m_stackAllButton = GuiParts.Child<Button>(m_container, "StackAll");
        if (m_playerGrid.m_elementPrefab == null) m_playerGrid.m_elementPrefab = CreateElementPrefab();
        if (m_containerGrid.m_elementPrefab == null) m_containerGrid.m_elementPrefab = m_playerGrid.m_elementPrefab;
        if (m_uiGroups.Length == 0) m_uiGroups = new[] { m_containerGrid.m_uiGroup, m_playerGrid.m_uiGroup }.Where(g => g != null).ToArray();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_container.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static InventoryGrid CreateGrid(Transform parent, string name)
    {
        var grid = GuiParts.Child<InventoryGrid>(parent, name);
        grid.m_gridRoot = GuiParts.Child<RectTransform>(grid.transform, "Root");
        grid.m_tooltipAnchor = (RectTransform)grid.transform;
        grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
        return grid;
    }

    private GameObject CreateElementPrefab()
    {
        var prefab = new GameObject("InventoryElement", typeof(RectTransform));
        prefab.SetActive(false);
        prefab.transform.SetParent(transform, false);
        GuiParts.Child<Image>(prefab.transform, "icon");
        GuiParts.Child<TextMeshProUGUI>(prefab.transform, "amount");
        GuiParts.Child<Image>(prefab.transform, "equiped");
        GuiParts.Child<TextMeshProUGUI>(prefab.transform, "binding");
        prefab.AddComponent<UITooltip>();
        return prefab;
    }

    public static bool IsVisible() => instance != null && instance.m_animator.GetBool("visible");

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (ZInput.GetButtonDown("Inventory"))
        {
            if (IsVisible()) Hide();
            else if (player != null) Show(null);
        }

        if (player == null || !IsVisible()) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateContainerWeight(player);
        if (ZInput.GetButtonDown("Use"))
        {
            Vector3 mouse = Input.mousePosition;
            ItemDrop.ItemData item = m_playerGrid.GetItem(new Vector2i(Mathf.RoundToInt(mouse.x), Mathf.RoundToInt(mouse.y)));
            if (item != null) OnRightClickItem(m_playerGrid, item, item.m_gridPos);
        }
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_animator.SetBool("visible", true);
        SetActiveGroup(activeGroup, false);
        if (container == null) return;
        m_currentContainer = container;
        m_firstContainerUpdate = true;
    }

    public void Hide()
    {
        if (!m_animator.GetBool("visible")) return;
        m_animator.SetBool("visible", false);
        CloseContainer();
        SetupDragItem(null, null, 1);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    public void CloseContainer()
    {
        if (m_currentContainer != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_firstContainerUpdate = true;
        m_containerGrid.UpdateInventory(null, null, null);
        m_container.gameObject.SetActive(false);
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_container.gameObject.SetActive(false);
            return;
        }

        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
        if (m_firstContainerUpdate)
        {
            m_containerGrid.ResetView();
            m_firstContainerUpdate = false;
            m_containerHoldTime = 0f;
            m_containerHoldState = 0;
        }
    }

    public void UpdateContainerWeight(Player player)
    {
        if (m_currentContainer == null) return;
        m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
    }

    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.GetInventory().StackAll(player.GetInventory(), true);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            UnityEngine.Object.Destroy(m_dragGo);
            m_dragGo = null;
        }

        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        m_dragGo.AddComponent<Image>().sprite = item.GetIcon();
    }

    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
        for (int i = 0; i < m_uiGroups.Length; i++)
            if (m_uiGroups[i] != null)
                m_uiGroups[i].SetActive(i == index);
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragGo != null)
        {
            bool whole = m_dragAmount >= m_dragItem.m_stack;
            if (whole && m_dragItem.m_equipped && m_dragInventory != grid.GetInventory()) player.UnequipItem(m_dragItem);
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }

        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer == null) return;
                Inventory from = grid.GetInventory();
                Inventory container = m_currentContainer.GetInventory();
                Inventory to = from == container ? player.GetInventory() : container;
                if (item.m_equipped) player.UnequipItem(item);
                to.MoveItemToThis(from, item);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
                break;
            case InventoryGrid.Modifier.Split:
                SetupDragItem(item, grid.GetInventory(), Math.Max(1, item.m_stack / 2));
                break;
            default:
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
                break;
        }
    }

    // Using an item from the window: equipable items are worn or taken off.
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (player == null || item == null || grid.GetInventory() != player.GetInventory() || !item.IsEquipable()) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    // Crafts the chosen recipe, or with an item to upgrade raises that item's quality by one, up to its maximum.
    public void DoCrafting(Player player)
    {
        // Upgrading here costs nothing, and neither path checks for a crafting station or its
        // level. The game's crafting consumes the recipe's upgrade resources and needs the right
        // station nearby.
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null)
        {
            if (upgrade.m_quality >= upgrade.m_shared.m_maxQuality) return;
            // The item-data library notes the quality before and hands the upgrade to the item's data after.
            upgrade.Data();
            upgrade.m_quality++;
            upgrade.Data();
            player.GetInventory().Changed();
            return;
        }

        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null) return;
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem != null && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
                return;
        if (!inventory.CanAddItem(recipe.m_item.m_itemData, recipe.m_amount)) return;
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem != null)
                inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        UpdateCraftingPanel();
    }

    public void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        Inventory inventory = player.GetInventory();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null
                && recipe.m_resources.All(r => r.m_resItem == null || inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount))
                m_availableRecipes.Add(recipe);
    }
}

public partial class UITooltip
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = Localization.instance.Localize(topic ?? "");
        m_text = Localization.instance.Localize(text ?? "");
        m_anchor = anchor;
    }
}

public partial class GuiScaler
{
    public static float m_guiScale = 1f;

    [NonSerialized] public float m_scale = -1f;

    private void Start() => SetScale(m_guiScale);

    private void Update()
    {
        if (m_scale != m_guiScale) SetScale(m_guiScale);
    }

    public void SetScale(float scale)
    {
        m_scale = scale;
        transform.localScale = new Vector3(scale, scale, scale);
    }
}

public partial class Hud
{
    public static Hud instance;

    public GameObject m_rootObject;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public bool m_userHidden;

    [NonSerialized] public float m_eitrBarFlashTime = -1f;

    public void Awake()
    {
        instance = this;
        if (m_rootObject == null) m_rootObject = GuiParts.Child<RectTransform>(transform, "hudroot").gameObject;
        if (m_crosshair == null) m_crosshair = GuiParts.Child<Image>(m_rootObject.transform, "crosshair");
        if (m_crosshairBow == null) m_crosshairBow = GuiParts.Child<Image>(m_rootObject.transform, "crosshair_bow");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player, player.GetAttackDrawPercentage());
    }

    public bool IsVisible() => !m_userHidden && m_rootObject != null && m_rootObject.activeInHierarchy;

    public void EitrBarEmptyFlash() => m_eitrBarFlashTime = Time.time;

    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_crosshair.enabled = !InventoryGui.IsVisible();
        m_crosshairBow.enabled = bowDrawPercentage > 0f;
        if (bowDrawPercentage > 0f)
        {
            float size = Mathf.Lerp(2f, 1f, bowDrawPercentage);
            m_crosshairBow.transform.localScale = new Vector3(size, size, size);
        }
    }
}

public partial class Container
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Sprite m_bkg;

    [NonSerialized] public Inventory m_inventory;

    /// <summary>
    /// Awake builds a new, empty inventory, and nothing is loaded or saved. The game's container
    /// restores and stores its contents through the network object's data. GetInventory also builds
    /// an inventory if Awake has not run.
    /// </summary>
    private void Awake() => m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, m_bkg, m_width, m_height);
}

public partial class Minimap
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public readonly PinData ParentPin;

        public PinNameData(PinData pin) => ParentPin = pin;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public List<SpriteData> m_icons = new();
    public float m_exploreCellSize = 12f;

    [NonSerialized] public List<PinData> m_pins = new();
    [NonSerialized] public bool m_pinUpdateRequired;
    [NonSerialized] public HashSet<Vector2i> m_explored = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public Sprite GetSprite(PinType type) => m_icons.FirstOrDefault(icon => icon.m_name == type)?.m_icon;

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) m_pinUpdateRequired = true;
    }

    public void Explore(Vector3 p, float radius)
    {
        // Explored ground is kept as a set of grid cells of m_exploreCellSize and is never saved.
        // The game's map keeps exploration as fog over a texture and stores it with the player's
        // data.
        int reach = Mathf.CeilToInt(radius / m_exploreCellSize);
        Vector2i center = Cell(p);
        for (int y = -reach; y <= reach; y++)
        for (int x = -reach; x <= reach; x++)
        {
            var offset = new Vector3(x * m_exploreCellSize, 0f, y * m_exploreCellSize);
            if (offset.magnitude <= radius) m_explored.Add(new Vector2i(center.x + x, center.y + y));
        }
    }

    public bool IsExplored(Vector3 p) => m_explored.Contains(Cell(p));

    private Vector2i Cell(Vector3 p) => new(Mathf.RoundToInt(p.x / m_exploreCellSize), Mathf.RoundToInt(p.z / m_exploreCellSize));
}

public partial class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    [NonSerialized] public readonly List<(MessageType Type, string Text)> m_messages = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // In this stub, messages are only collected in m_messages and written to the console, and
        // the icon is ignored. The game's message HUD shows them on screen.
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        m_messages.Add((type, shown));
        System.Console.WriteLine($"[{type}] {shown}");
    }
}

public partial class FejdStartup
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    private void Awake()
    {
        instance = this;
        if (m_mainMenu == null) m_mainMenu = GuiParts.Child<RectTransform>(transform, "Menu").gameObject;
        if (m_connectionFailedPanel == null) m_connectionFailedPanel = GuiParts.Child<RectTransform>(transform, "ConnectionFailed").gameObject;
        if (m_connectionFailedError == null) m_connectionFailedError = GuiParts.Child<TextMeshProUGUI>(m_connectionFailedPanel.transform, "Error");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Start()
    {
        m_connectionFailedPanel.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    public void OnCharacterStart()
    {
        m_mainMenu.SetActive(false);
    }

    public void ShowConnectError(string error = "$error_failedconnect")
    {
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = Localization.instance.Localize(error);
    }
}

public partial class Game
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public partial class Chat
{
    public static Chat instance;

    [NonSerialized] public readonly List<Vector3> m_pings = new();

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SendPing(Vector3 position)
    {
        // The ping is only recorded locally and added as a chat line. The game's chat sends pings
        // to the other players over the network.
        m_pings.Add(position);
        AddString($"Ping at ({position.x:0}, {position.z:0})");
    }
}
