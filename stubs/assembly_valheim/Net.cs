// Stand-in for the game's networking core (ZNet, ZNetPeer, ZRoutedRpc, ZPackage): one local process that is
// server and client at once; routed calls go to local handlers, packages really read and write bytes.
// Shaped by the plug-in's callers; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;
    public static ZNet instance => s_instance;
    // The world this session runs; the host sets it before ZNet wakes.
    public static World World;

    public bool m_isServer = true;
    public bool m_isDedicated;
    // Used when there is no local player.
    public Vector3 m_referencePosition;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;
    private static readonly DateTime s_epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private void Awake()
    {
        s_instance = this;
        if (World == null) World = new World();
        WorldGenerator.Initialize(World);
        // A new session: a fresh object database and router.
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
    }

    // The session ends (the world is left or the game quits): the network scene shuts down with it.
    private void OnDestroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Shutdown();
        if (s_instance == this) s_instance = null;
    }

    public void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public DateTime GetTime() => s_epoch.AddSeconds(m_netTime);

    public Vector3 GetReferencePosition()
        => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        RPC_PeerInfo(peer, null);
    }

    // A peer told us who it is and where it stands.
    private void RPC_PeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        if (pkg == null) return;
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        ZoneSystem zs = ZoneSystem.instance;
        return zs != null ? new SimulationDistance(zs.m_activeArea, zs.m_activeDistantArea, false) : new SimulationDistance(2, 2, false);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;
    private readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    private long GetServerPeerID() => ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    // Everybody and this process are the only peers: the handler runs here at once, and a package
    // argument arrives as a fresh copy read from its start.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != Everybody && targetPeerID != self) return;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = self;
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        f.DynamicInvoke(args);
    }

    // Calls aimed at an object have no handler in the stand-in; they are dropped.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
    }
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;
}
