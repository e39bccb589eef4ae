// Stand-in for BepInEx's Paths: the BepInEx folder and its config and plugins folders.
using System.IO;

namespace BepInEx;

public static class Paths
{
    static Paths() => SetRootPath(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));

    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    /// <summary>Called by the host to put the BepInEx folder somewhere else.</summary>
    public static void SetRootPath(string root)
    {
        BepInExRootPath = Path.GetFullPath(root);
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
    }
}
