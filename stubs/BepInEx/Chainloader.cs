// Stand-in for BepInEx's chainloader: loads plug-in assemblies, creates each plug-in on a manager GameObject and records it in PluginInfos.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

    /// <summary>The loaded plug-ins by GUID.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    /// <summary>The GameObject that holds every plug-in.</summary>
    public static GameObject ManagerObject { get; private set; }

    /// <summary>Loads the assemblies at the given paths and their plug-ins, in order.</summary>
    public static List<PluginInfo> LoadPlugins(params string[] dllPaths) =>
        dllPaths.SelectMany(path => LoadPlugin(Assembly.LoadFrom(path))).ToList();

    /// <summary>Creates every [BepInPlugin] BaseUnityPlugin in the assembly whose GUID isn't loaded yet; returns the ones loaded.</summary>
    public static List<PluginInfo> LoadPlugin(Assembly assembly)
    {
        var loaded = new List<PluginInfo>();
        foreach (var type in TypesOf(assembly).Where(t => t is { IsAbstract: false } && t.IsSubclassOf(typeof(BaseUnityPlugin))))
        {
            if (type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                Log.LogWarning($"Skipping {metadata.Name}: a plug-in with GUID {metadata.GUID} is already loaded");
                continue;
            }

            var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
            PluginInfos[metadata.GUID] = info;
            try
            {
                if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
                ManagerObject.AddComponent(type);
                Log.LogInfo($"Loaded {metadata.Name} {metadata.Version}");
                loaded.Add(info);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                Log.LogError($"Error loading {metadata.Name}: {e}");
            }
        }
        return loaded;
    }

    private static IEnumerable<Type> TypesOf(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }
}
