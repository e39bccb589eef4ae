/*
 * Checks the plug-in's work with Epic Loot: whether a quiver may become a magic item, the socket
 * hint on its tooltip, and that Use with LeftAlt does not open it. The constructor leaves the bag
 * holding only a runed quiver; tests needing Epic Loot call LoadEpicLoot first, and Dispose puts
 * back the player, mouse, loot config, plug-in list and Harmony patches.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BowsBeforeHoes;
using BowsBeforeHoes.QuiverFunctionality;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static ItemDrop.ItemData.ItemType;

// The run has no EpicLoot: a test loads the EpicLoot stand-in after the plug-in, as BepInEx orders them, and Unity
// then starts the plug-in; disposing takes both back.
public class EpicLootTests : IDisposable
{
    /// <summary>
    /// Epic Loot's socket hint as added under a tooltip; the whole tooltip is passed through
    /// Localization before comparing.
    /// </summary>
    private const string Hint = "\n<color=#ADD8E6><b>$KEY_Use</b> Sockets</color>";

    private readonly Player player = Session.Start();
    private readonly ItemDrop.ItemData quiver;
    /// <summary>
    /// xUnit builds a new instance per test, so this holds the mouse position from before each
    /// test.
    /// </summary>
    private readonly Vector3 mouse = Input.mousePosition;

    public EpicLootTests()
    {
        player.GetInventory().m_inventory.Clear();
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BBH_Runed_Quiver"), 1);
        quiver = player.GetInventory().GetAllItems().Single();
    }

    public void Dispose()
    {
        player.UnequipItem(quiver);
        player.GetInventory().m_inventory.Clear();
        InventoryGui.instance.Hide();
        Input.mousePosition = mouse;
        LootRoller.Config = new LootConfig();
        if (Chainloader.PluginInfos.Remove(EpicLootCompat.Guid, out PluginInfo epicLoot)) UnityEngine.Object.Destroy(epicLoot.Instance);
        Harmony harmony = BowsBeforeHoesPlugin.Context._harmony;
        foreach (MethodBase method in Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Assembly == typeof(LootRoller).Assembly).ToList())
            harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
        AccessTools.Property(typeof(EpicLootCompat), nameof(EpicLootCompat.OwnsTooltip)).SetValue(null, false);
        AccessTools.Field(typeof(EpicLootCompat), "_socketOverlayModifier").SetValue(null, null);
    }

    private static void LoadEpicLoot()
    {
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "EpicLoot.dll"));
        // Start runs again by hand so the plug-in finds Epic Loot now listed and patches it.
        BowsBeforeHoesPlugin.Context.Start();
    }

    private static void Press(string button)
    {
        ZInput.Press(button);
        Engine.Tick();
        ZInput.Release(button);
    }

    private InventoryGrid.Element Element() =>
        InventoryGui.instance.m_playerGrid.m_elements.Single(e => e.m_pos.x == quiver.m_gridPos.x && e.m_pos.y == quiver.m_gridPos.y);

    [Fact]
    public void TheWornQuiverIsMagicGearAndEpicLootsTooltipOpensIt()
    {
        LoadEpicLoot();
        player.EquipItem(quiver);
        Press("Inventory");

        Assert.True(EpicLoot.EpicLoot.CanBeMagicItem(quiver));
        Assert.Contains(quiver, player.GetEquipment());
        // With keyboard and mouse the hint's key reads LeftAlt + the use key, after the quiver's
        // tooltip and its open prompt.
        string tooltip = quiver.GetTooltip() + "\n\n" + QuiverContainerGui.OpenPrompt() + Hint.Replace("$KEY_Use", "LeftAlt + $KEY_Use");
        Assert.Equal(Localization.instance.Localize(tooltip), Element().m_tooltip.m_text);
    }

    [Fact]
    public void AQuiverIsMagicWithAnIconAndNoStackingUnlessEpicLootRestrictsIt()
    {
        LoadEpicLoot();
        GameObject prefab = quiver.m_dropPrefab;
        ItemDrop.ItemData Item(GameObject drop, int icons = 1, int stack = 1, ItemDrop.ItemData.ItemType type = Misc) => new()
        {
            m_dropPrefab = drop,
            m_shared = new() { m_name = quiver.m_shared.m_name, m_icons = new Sprite[icons], m_maxStackSize = stack, m_itemType = type }
        };

        // One icon, a stack of 1 and type Misc qualify; no icon, a stack of 2 or an arrow's prefab
        // do not, though a stack of 2 passes as Utility.
        Assert.True(EpicLoot.EpicLoot.CanBeMagicItem(Item(prefab)));
        Assert.False(EpicLoot.EpicLoot.CanBeMagicItem(Item(prefab, icons: 0)));
        Assert.False(EpicLoot.EpicLoot.CanBeMagicItem(Item(prefab, stack: 2)));
        Assert.False(EpicLoot.EpicLoot.CanBeMagicItem(Item(ObjectDB.instance.GetItemPrefab("ArrowWood"))));
        Assert.True(EpicLoot.EpicLoot.CanBeMagicItem(Item(prefab, stack: 2, type: Utility)));

        // Naming either the prefab or the shared item name in RestrictedItems keeps the quiver
        // from being magic.
        LootRoller.Config.RestrictedItems = new() { prefab.name };
        Assert.False(EpicLoot.EpicLoot.CanBeMagicItem(Item(prefab)));
        LootRoller.Config.RestrictedItems = new() { quiver.m_shared.m_name };
        Assert.False(EpicLoot.EpicLoot.CanBeMagicItem(Item(prefab)));
    }

    [Fact]
    public void OnAGamepadTheHintKeepsItsKeyAndTheUseKeyWithTheModifierLeavesTheQuiverClosed()
    {
        LoadEpicLoot();
        ZInput.SetGamepadActive(true);
        string prompt = QuiverContainerGui.OpenPrompt(), hint = MagicTooltipPatches.GetSocketOpenHint(quiver);
        ZInput.SetGamepadActive(false);
        // On a gamepad the hint keeps the plain use key, and an empty item gets the hint without
        // the open prompt.
        Assert.Equal("\n\n" + prompt + Hint, hint);
        Assert.Equal(Hint, MagicTooltipPatches.GetSocketOpenHint(new ItemDrop.ItemData()));

        Press("Inventory");
        Input.mousePosition = Element().transform.position;
        Input.SetKey(KeyCode.LeftAlt, true);
        Press("Use");
        Input.SetKey(KeyCode.LeftAlt, false);
        Assert.False(InventoryGui.instance.IsContainerOpen());
    }

    [Fact]
    public void WithoutEpicLootItsPartStartsWithNothingToPatch()
    {
        // Init without Epic Loot loaded must neither take the tooltip nor leave any patch owner on
        // its assembly.
        EpicLootCompat.Init();

        Assert.False(EpicLootCompat.OwnsTooltip);
        Assert.Empty(Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Assembly == typeof(LootRoller).Assembly).SelectMany(m => Harmony.GetPatchInfo(m).Owners));
    }
}
