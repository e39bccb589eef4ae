/*
 * Checks that both ends of a connection run the same mod version. On each new connection, both
 * sides register the version handler and send their ModVersion. On a mismatch, the handler stores
 * a message in ConnectionError, which the connect-error screen appends to its text, and a server
 * also calls the peer's Error RPC with code 3. On a match, a server adds the peer's rpc to
 * ValidatedPeers, and the Disconnect prefix removes it again.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace BowsBeforeHoes;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
static public class RegisterAndCheckVersion
{
    /// <summary>
    /// Runs before ZNet handles the new connection, so the handler is registered as this side sends
    /// its own version.
    /// </summary>
    static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogDebug("Registering version RPC handler");
        peer.m_rpc.Register<ZPackage>("BowsBeforeHoes_VersionCheck", new(RpcHandlers.RPC_BowsBeforeHoes_Version));

        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo("Invoking version check");
        ZPackage package = new();
        package.Write(BowsBeforeHoesPlugin.ModVersion);
        peer.m_rpc.Invoke("BowsBeforeHoes_VersionCheck", package);
    }
}



[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public class ShowConnectionError
{
    static void Postfix(FejdStartup __instance)
    {
        // The extra text is added only while the failure panel is open, and the font size range is
        // widened so the longer message fits.
        if (__instance.m_connectionFailedPanel.activeSelf)
        {
            __instance.m_connectionFailedError.fontSizeMax = 25f;
            __instance.m_connectionFailedError.fontSizeMin = 15f;
            __instance.m_connectionFailedError.text += "\n" + BowsBeforeHoesPlugin.ConnectionError;
        }
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
static public class RemoveDisconnectedPeerFromVerified
{
    static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        // Only the server keeps the validated list, so clients skip this step.
        if (!__instance.IsServer()) return;
        
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo("Peer ("+peer.m_rpc.m_socket.GetHostName()+") disconnected, removing from validated list");
        RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
    }
}

public static class RpcHandlers
{
    /// <summary>
    /// Server-side list of peers whose version matched. The version handler adds to it and the
    /// Disconnect prefix removes from it.
    /// </summary>
    public static readonly List<ZRpc> ValidatedPeers = new();

    public static void RPC_BowsBeforeHoes_Version(ZRpc rpc, ZPackage pkg)
    {
        string? version = pkg.ReadString();
        BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo($"Version check, local: {BowsBeforeHoesPlugin.ModVersion} remote: {version}");
        // The versions must match as exact strings, so "1.2" and "1.2.0" count as a mismatch.
        if (version != BowsBeforeHoesPlugin.ModVersion)
        {
            BowsBeforeHoesPlugin.ConnectionError = $"BowsBeforeHoes Installed: {BowsBeforeHoesPlugin.ModVersion}\n Needed: {version}";
            // On a mismatch, a client only records the message for the error screen; only the
            // server acts against the peer.
            if (ZNet.instance.IsServer()) // Server with mismatched version
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogWarning("Peer ("+rpc.m_socket.GetHostName()+") has incompatible version, disconnecting...");
                rpc.Invoke("Error", 3);
            }
        }
        else // Version check passed
        {
            if (ZNet.instance.IsServer()) // Server received client version, add them
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo("Adding peer ("+rpc.m_socket.GetHostName()+") to validated list");
                ValidatedPeers.Add(rpc);
            }
            else // Client received server version, do nothing
            {
                BowsBeforeHoesPlugin.BowsBeforeHoesLogger.LogInfo("Received same version from server!");
            }
        }
    }
}
