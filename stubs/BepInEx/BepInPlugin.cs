// Stand-in for BepInEx's plug-in metadata: the [BepInPlugin] attribute and PluginInfo, the record of a loaded plug-in.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var version) ? version : null;
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; set; }
    public BaseUnityPlugin Instance { get; set; }
    /// <summary>The path of the assembly the plug-in was loaded from.</summary>
    public string Location { get; set; }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}
