// The host's part: BepInEx's chainloader loads the built plug-in, the stand-in game starts, the
// local player spawns, and console lines run through the game's Terminal.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>Loads the plug-in from the BepInEx folder under root, starts the game and spawns the player.</summary>
    public static void Start(string root)
    {
        Paths.SetRootPath(root);
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BowsBeforeHoes.dll"));
    }
}
