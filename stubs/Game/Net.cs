// Stand-in for the game's networking: connections, RPCs between two in-process ends, network views, ZDOs, packages, zones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The hash values from this method differ from the game's own string hash, so they match only
    /// names hashed by this stub and not hashes saved or sent by the game.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }

            return (int)hash;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => $"{UserID}:{ID}";
}

public partial class ZDO
{
    private static uint s_nextID;

    public ZDOID m_uid;
    public long m_owner;
    public bool m_persistent;

    private readonly Dictionary<int, object> m_values = new();

    public ZDO()
    {
        m_owner = ZNet.GetUID();
        m_uid = new ZDOID(m_owner, ++s_nextID);
    }

    public bool IsOwner() => m_owner == ZNet.GetUID();

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, int value) => m_values[hash] = value;

    public void Set(int hash, float value) => m_values[hash] = value;

    public void Set(int hash, long value) => m_values[hash] = value;

    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;

    public void Set(int hash, string value) => m_values[hash] = value;

    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
}

public partial class ZNetView
{
    public static bool m_forceDisableInit;

    public bool m_persistent;

    [NonSerialized] public ZDO m_zdo;

    [NonSerialized] private readonly Dictionary<int, Action<long, object[]>> m_functions = new();

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO { m_persistent = m_persistent };
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

}

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public byte[] GetArray() => m_stream.ToArray();

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public int Size() => (int)m_stream.Length;

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int data) => m_writer.Write(data);

    public void Write(uint data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector2i data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
    }

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public void Write(Quaternion data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
        m_writer.Write(data.w);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public float ReadSingle() => m_reader.ReadSingle();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public Vector2i ReadVector2i() => new(m_reader.ReadInt32(), m_reader.ReadInt32());

}

public partial class ZSocket
{
    public string m_hostName;
    public bool m_connected = true;

    public ZSocket(string hostName) => m_hostName = hostName;

    public string GetHostName() => m_hostName;

    public bool IsConnected() => m_connected;

    public void Close() => m_connected = false;
}

public partial class ZRpc
{
    public ZSocket m_socket;
    public ZRpc m_remote;

    private readonly Dictionary<int, Action<ZRpc, object[]>> m_functions = new();
    private readonly Queue<(int Hash, object[] Args)> m_inbox = new();

    public ZRpc(ZSocket socket) => m_socket = socket;

    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (rpc, args) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = (rpc, args) => f(rpc, (T)args[0]);

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, args) => f(rpc, (T)args[0], (U)args[1]);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null || !m_socket.IsConnected()) return;
        // Arguments reach the other end as the same objects, except ZPackages, which are copied.
        // The game serializes every argument, but here a receiver that changes an object also
        // changes the sender's copy.
        object[] args = parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray();
        m_remote.m_inbox.Enqueue((method.GetStableHashCode(), args));
    }

    public void Update()
    {
        while (m_inbox.Count > 0)
        {
            (int hash, object[] args) = m_inbox.Dequeue();
            if (m_functions.TryGetValue(hash, out var f)) f(this, args);
        }
    }
}

public partial class ZNetPeer
{
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}

public partial class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected
    }

    public static ZNet instance;
    public static long m_sessionID = 1;
    public static ConnectionStatus m_connectionStatus;

    public bool m_isServer = true;

    [NonSerialized] public List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Two ZNets in one process stand for two games: each is the instance while it reads its peers.
    private void Update()
    {
        ZNet main = instance;
        instance = this;
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
        instance = main;
    }

    /// <summary>
    /// Every ZDO and ZDO.IsOwner check in the process reads this one static session ID, 1 unless
    /// m_sessionID is changed. As a result, every ZDO made while it is unchanged counts as owned.
    /// In the game, each client has its own ID.
    /// </summary>
    public static long GetUID() => m_sessionID;

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (!m_isServer) m_connectionStatus = ConnectionStatus.Connected;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket.Close();
    }

    public void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        if (GetPeer(rpc) is { } peer) Disconnect(peer);
    }
}

public partial class ZoneSystem
{
    public static ZoneSystem instance;

    public float m_groundHeight;
    // The sea's surface: below the ground unless a lake is made.
    public float m_waterLevel = -10f;
    [NonSerialized] public bool m_started;

    private void Awake() => instance = this;

    private void Start() => m_started = true;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The ground here is flat at m_groundHeight wherever p is, unlike the game, which samples the
    /// terrain height at p.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public float GetSolidHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, ~0) ? hit.point.y : m_groundHeight;
}
