/*
 * Checks the plug-in's version handshake between a server and a client ZNet running in one
 * process, joined by paired RPC endpoints. The constructor makes both nets and Dispose drops every
 * peer and resets the static connection state, so each test starts unconnected. Matching versions
 * must leave the server's peer in the validated list until it disconnects; a mismatched peer on
 * the server side gets an error call and is not validated, and on the client side the
 * failed-connection panel shows both versions.
 */
using System;
using System.Linq;
using BowsBeforeHoes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class VersionTests : IDisposable
{
    private const string Rpc = "BowsBeforeHoes_VersionCheck";

    private readonly ZNet server, client;

    // The session's ZNet is the server; a second game in this process is a client, the server staying the instance.
    public VersionTests()
    {
        Session.Start();
        server = ZNet.instance;
        // The object is inactive while the ZNet is added, so its Awake waits until activation and
        // sees m_isServer already set to false.
        var go = new GameObject("ZNet (client)");
        go.SetActive(false);
        client = go.AddComponent<ZNet>();
        client.m_isServer = false;
        go.SetActive(true);
        ZNet.instance = server;
    }

    public void Dispose()
    {
        // Peers are copied to a list first because disconnecting removes them from the list being
        // walked.
        foreach (ZNet net in new[] { server, client })
        foreach (ZNetPeer peer in net.GetPeers().ToList())
            net.Disconnect(peer);
        Object.Destroy(client.gameObject);
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
        // ConnectionError is static, so it is cleared here so no message carries over into the
        // next test.
        BowsBeforeHoesPlugin.ConnectionError = "";
    }

    // A game with another version of the plug-in at the other end of the peer's connection; returns the version the net sent.
    private static string OtherVersion(ZNet net, ZNetPeer peer, string version, Action<int> onError)
    {
        string sent = null;
        var other = new ZRpc(new ZSocket("other"));
        other.Register<ZPackage>(Rpc, (_, package) => sent = package.ReadString());
        other.Register<int>("Error", (_, code) => onError(code));
        // Linking the fake endpoint to the peer's RPC and then announcing the peer makes the net
        // register its handlers and send its own version, which the handler above records.
        ZRpc.Connect(peer.m_rpc, other);
        net.OnNewConnection(peer);
        var package = new ZPackage();
        package.Write(version);
        other.Invoke(Rpc, package);
        Engine.Tick();
        // The tick lets the net handle the version it received; Update then delivers whatever the
        // net sent back to the fake endpoint.
        other.Update();
        return sent;
    }

    [Fact]
    public void PeersOfOneVersionConnectAndTheServerKeepsTheClientUntilItLeaves()
    {
        var toClient = new ZNetPeer(new ZSocket("client"), false);
        var toServer = new ZNetPeer(new ZSocket("server"), true);
        ZRpc.Connect(toClient.m_rpc, toServer.m_rpc);

        server.OnNewConnection(toClient);
        client.OnNewConnection(toServer);
        Engine.Tick();

        // Only the server's side of the link is expected in the validated list; the client does
        // not record the server.
        Assert.Equal(new[] { toClient.m_rpc }, RpcHandlers.ValidatedPeers);
        Assert.Equal("", BowsBeforeHoesPlugin.ConnectionError);
        server.Disconnect(toClient);
        Assert.Empty(RpcHandlers.ValidatedPeers);
    }

    [Fact]
    public void AnotherVersionGetsTheErrorFromTheServerAndShowsOnTheClientsFailedPanel()
    {
        int serverError = 0, clientError = 0;
        var toOldClient = new ZNetPeer(new ZSocket("old client"), false);
        Assert.Equal("2.0.2", OtherVersion(server, toOldClient, "1.0.0", code => serverError = code));
        // The server answers a peer with another version with an error call carrying code 3 and
        // leaves it unvalidated.
        Assert.Equal(3, serverError);
        Assert.DoesNotContain(toOldClient.m_rpc, RpcHandlers.ValidatedPeers);

        var toOldServer = new ZNetPeer(new ZSocket("old server"), true);
        Assert.Equal("2.0.2", OtherVersion(client, toOldServer, "1.5.0", code => clientError = code));
        // A client meeting an older server gets no error call; instead the mismatch is expected on
        // the failed-connection panel, with both the installed and the needed version.
        Assert.Equal(0, clientError);
        var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        menu.ShowConnectError();
        Assert.EndsWith("\nBowsBeforeHoes Installed: 2.0.2\n Needed: 1.5.0", menu.m_connectionFailedError.text);
        Assert.Equal((15f, 25f), (menu.m_connectionFailedError.fontSizeMin, menu.m_connectionFailedError.fontSizeMax));

        Object.Destroy(menu.gameObject);
    }
}
