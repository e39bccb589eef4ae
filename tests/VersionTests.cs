using BowsBeforeHoes;
using UnityEngine;
using Xunit;

public class VersionTests
{
    private const string Rpc = "BowsBeforeHoes_VersionCheck";

    // A second game in this process: a client's ZNet, the session's ZNet staying the instance.
    private static ZNet Client()
    {
        ZNet server = ZNet.instance;
        var go = new GameObject("ZNet (client)");
        go.SetActive(false);
        var client = go.AddComponent<ZNet>();
        client.m_isServer = false;
        go.SetActive(true);
        ZNet.instance = server;
        return client;
    }

    // A game that runs another version of the plug-in at the other end of the peer's connection; it answers the error code.
    private static void OtherVersion(ZNet net, ZNetPeer peer, string version, System.Action<int> onError)
    {
        var other = new ZRpc(new ZSocket("other"));
        other.Register<int>("Error", (_, code) => onError(code));
        ZRpc.Connect(peer.m_rpc, other);
        net.OnNewConnection(peer);
        var package = new ZPackage();
        package.Write(version);
        other.Invoke(Rpc, package);
        Engine.Tick();
        other.Update();
    }

    [Fact]
    public void PeersOfOneVersionConnectAndTheServerKeepsTheClientUntilItLeaves()
    {
        Session.Start();
        ZNet server = ZNet.instance, client = Client();
        var toClient = new ZNetPeer(new ZSocket("client"), false);
        var toServer = new ZNetPeer(new ZSocket("server"), true);
        ZRpc.Connect(toClient.m_rpc, toServer.m_rpc);

        server.OnNewConnection(toClient);
        client.OnNewConnection(toServer);
        Engine.Tick();

        Assert.Equal(new[] { toClient.m_rpc }, RpcHandlers.ValidatedPeers);
        Assert.Equal("", BowsBeforeHoesPlugin.ConnectionError);
        server.Disconnect(toClient);
        Assert.Empty(RpcHandlers.ValidatedPeers);

        client.Disconnect(toServer);
        Object.Destroy(client.gameObject);
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
    }

    [Fact]
    public void AnotherVersionGetsTheErrorFromTheServerAndShowsOnTheClientsFailedPanel()
    {
        Session.Start();
        ZNet server = ZNet.instance, client = Client();
        int serverError = 0, clientError = 0;
        var toOldClient = new ZNetPeer(new ZSocket("old client"), false);
        OtherVersion(server, toOldClient, "1.0.0", code => serverError = code);
        Assert.Equal(3, serverError);
        Assert.DoesNotContain(toOldClient.m_rpc, RpcHandlers.ValidatedPeers);

        var toOldServer = new ZNetPeer(new ZSocket("old server"), true);
        OtherVersion(client, toOldServer, "1.5.0", code => clientError = code);
        Assert.Equal(0, clientError);
        var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        menu.ShowConnectError();
        Assert.EndsWith("\nBowsBeforeHoes Installed: 2.0.2\n Needed: 1.5.0", menu.m_connectionFailedError.text);
        Assert.Equal((15f, 25f), (menu.m_connectionFailedError.fontSizeMin, menu.m_connectionFailedError.fontSizeMax));

        Object.Destroy(menu.gameObject);
        server.Disconnect(toOldClient);
        client.Disconnect(toOldServer);
        Object.Destroy(client.gameObject);
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
        BowsBeforeHoesPlugin.ConnectionError = "";
    }
}
