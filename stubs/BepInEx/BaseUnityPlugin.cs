// Stand-in for BepInEx's BaseUnityPlugin: the MonoBehaviour a plug-in derives from, with its metadata, log source and config file.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
        // The chainloader records the plug-in before creating it; created any other way, it gets a record of its own.
        if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance != null)
            info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
        info.Instance = this;
        Info = info;
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
    }

    public PluginInfo Info { get; }
    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
