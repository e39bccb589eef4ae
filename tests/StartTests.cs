/*
 * Checks what the plug-in sets up when the host starts. That covers its BepInEx registration, a
 * config file listing each static setting and the Harmony patches from each patch class. It also
 * covers the items, recipes and generated item table, and the bbh_arrowtest console command. Each
 * test calls Session.Start first, so all of them share the host started once for the run and the
 * state earlier tests left.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BowsBeforeHoes;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void ThePluginLoadsBindsEverySettingAndAppliesEveryPatch()
    {
        Session.Start();

        var info = Chainloader.PluginInfos[BowsBeforeHoesPlugin.ModGUID];
        Assert.Same(BowsBeforeHoesPlugin.Context, info.Instance);
        string config = File.ReadAllText(Path.Combine(Session.Root, "config", BowsBeforeHoesPlugin.ModGUID + ".cfg"));
        // Reflection gathers each static ConfigEntryBase field of the plug-in class; each key must
        // appear in the .cfg at the start of a line, followed by " = ".
        var entries = typeof(BowsBeforeHoesPlugin).GetFields(AccessTools.all)
            .Where(f => f.IsStatic && typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        Assert.Equal(26, entries.Count);
        Assert.All(entries, e => Assert.Contains($"\n{e.Key} = ", config));

        // A type counts as a patch class when it carries HarmonyPatch itself; each one must own at
        // least one applied prefix, postfix, transpiler or finalizer under the plug-in's GUID.
        var patchClasses = typeof(BowsBeforeHoesPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToHashSet();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == BowsBeforeHoesPlugin.ModGUID)
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Projecting to full names makes a failure list the classes whose patches weren't applied.
        Assert.Empty(patchClasses.Except(applied).Select(t => t.FullName));
    }

    [Fact]
    public void TheGameWakesWithTheItemsTheirTextAndTheCraftedArrows()
    {
        Session.Start();

        Assert.Equal(11, BowsBeforeHoesPlugin.QuiverList.Count);
        Assert.Equal("BBH_Eitr_Bow", Assert.Single(BowsBeforeHoesPlugin.BowList).name);
        foreach (string name in new[] { "BBH_Frostbound_Quiver", "BBH_Eitr_Bow", "SignalArrow", "TorchArrow", "EitrArrow", "BBH_InfusionStorm", "FrostfireArrow", "ThunderbloodArrow" })
        {
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(name));
            Assert.NotNull(ZNetScene.instance.GetPrefab(name));
        }

        Recipe frostfire = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_FrostfireArrow");
        // One craft yields 20 frostfire arrows and takes a frost-fire orb among its ingredients.
        Assert.Equal(20, frostfire.m_amount);
        Assert.Contains(frostfire.m_resources, r => r.m_resItem.name == "OrbFrostFire");
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == "BBH_InfusionStorm");

        string doc = File.ReadAllText(Path.Combine(Session.Root, "config", BowsBeforeHoesPlugin.ModGUID + ".md"));
        string bowName = Localization.instance.Localize("$item_bbh_eitr_bow");
        // The localized name must contain no leftover $ token, showing the bow's text was loaded.
        Assert.DoesNotContain("$", bowName);
        // The .md file in the config folder lists each prefab name next to its localized name in a
        // table row.
        Assert.Contains($"| BBH_Eitr_Bow | {bowName} |", doc);
        Assert.Contains("| FrostfireArrow |", doc);
    }

    [Fact]
    public void ArrowTestHandsOutTheKitNamesWhatHasNoRoomAndClearsItsSpawns()
    {
        Player player = Session.Start();
        Inventory bag = player.GetInventory();
        bag.m_inventory.Clear();

        // The command hands out 20 signal arrows and the eitr bow, turns effect logging on and
        // spawns a tamed wolf.
        Host.Run("bbh_arrowtest");

        Assert.Equal(20, bag.CountItems("$item_signalarrow"));
        Assert.Equal(1, bag.CountItems("$item_bbh_eitr_bow"));
        Assert.Equal(BowsBeforeHoesPlugin.Toggle.On, BowsBeforeHoesPlugin.LogArrowEffects.Value);
        Assert.NotNull(UnityEngine.GameObject.Find("Wolf(Clone)"));
        Assert.True(UnityEngine.GameObject.Find("Wolf(Clone)").GetComponent<Character>().m_tamed);

        // The clear argument removes what the command spawned.
        Host.Run("bbh_arrowtest clear");
        Assert.Null(UnityEngine.GameObject.Find("Wolf(Clone)"));

        bag.m_inventory.Clear();
        // Adds stacks of 100 until AddItem fails, so the bag has no free slot left.
        while (bag.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 100)) { }
        Host.Run("bbh_arrowtest");
        // With no room left, the command writes the name of the arrow it couldn't hand out to the
        // console.
        Assert.Contains("No room for SignalArrow", World.Console.m_chatBuffer);
        Host.Run("bbh_arrowtest clear");
        bag.m_inventory.Clear();
        // The command leaves logging on, so it is switched off again for later tests.
        BowsBeforeHoesPlugin.LogArrowEffects.Value = BowsBeforeHoesPlugin.Toggle.Off;
    }
}
