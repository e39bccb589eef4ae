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
        var entries = typeof(BowsBeforeHoesPlugin).GetFields(AccessTools.all)
            .Where(f => f.IsStatic && typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        Assert.Equal(26, entries.Count);
        Assert.All(entries, e => Assert.Contains($"\n{e.Key} = ", config));

        var patchClasses = typeof(BowsBeforeHoesPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToHashSet();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == BowsBeforeHoesPlugin.ModGUID)
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        Assert.Empty(patchClasses.Except(applied).Select(t => t.FullName));
    }
}
