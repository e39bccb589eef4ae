// Starts the example's host once for the whole run: the plug-in, the stand-in game and the player.
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Session
{
    private static Player? player;

    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "bbh-tests-" + System.Environment.ProcessId);

    internal static Player Start() => player ??= Host.Start(Root);
}
