// The host's part: BepInEx's chainloader loads the built plug-in, the stand-in game starts, the
// local player spawns, and console lines run through the game's Terminal.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>Loads the plug-in with the BepInEx folder at root, starts the game and spawns the player.</summary>
    public static Player Start(string root)
    {
        Paths.SetRootPath(root);
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BowsBeforeHoes.dll"));
        World.Start();
        Player player = World.SpawnPlayer(Vector3.zero);
        Engine.Tick();
        return player;
    }

    /// <summary>Runs a typed line as the in-game console does, then lets the game run a moment.</summary>
    public static void Run(string line)
    {
        World.Console.TryRunCommand(line);
        Engine.Run(0.2f);
    }
}
