// Stand-in for the game's networking and prefab registry (ZNet, ZRpc, ZDO, ZPackage, ZNetView, ZNetScene, ObjectDB). Plain, in-process; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // A fixed string hash (two interleaved multiply-add streams), the same on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 < str.Length) b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
}

/// <summary>A networked object's values, by int hash or by name.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    readonly Dictionary<int, object> _values = new();
    static uint _next;

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID(owner == 0 ? 1 : owner, ++_next);
    }

    /// <summary>Raised by every Set, so a reader can poll for changes.</summary>
    public uint DataRevision { get; set; }

    public bool IsOwner() => m_owner == ZNet.GetUID();

    void Put(int hash, object value)
    {
        _values[hash] = value;
        DataRevision++;
    }

    T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
}

/// <summary>Values written and read back in order over a byte buffer.</summary>
public class ZPackage
{
    readonly MemoryStream _stream;
    readonly BinaryWriter _writer;
    readonly BinaryReader _reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(byte[] v)
    {
        _writer.Write(v.Length);
        _writer.Write(v);
    }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public bool ReadBool() => _reader.ReadBoolean();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>
/// Named remote calls over one connection. Invoke packs the call into bytes and hands them to m_send;
/// the other end queues them in Receive and runs the handler on its next Update.
/// </summary>
public class ZRpc
{
    public Action<byte[]> m_send;
    readonly Dictionary<int, Action<ZRpc, ZPackage>> _handlers = new();
    readonly Queue<byte[]> _inbox = new();

    /// <summary>Joins two in-process ends.</summary>
    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_send = b.Receive;
        b.m_send = a.Receive;
    }

    public bool IsConnected() => m_send != null;

    public void Register<T>(string name, Action<ZRpc, T> f) => _handlers[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        if (m_send == null) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters) WriteParameter(pkg, p);
        m_send(pkg.GetArray());
    }

    public void Receive(byte[] data) => _inbox.Enqueue(data);

    public void Update()
    {
        while (_inbox.Count > 0)
        {
            var pkg = new ZPackage(_inbox.Dequeue());
            if (_handlers.TryGetValue(pkg.ReadInt(), out var handler)) handler(this, pkg);
        }
    }

    static void WriteParameter(ZPackage pkg, object p)
    {
        switch (p)
        {
            case ZPackage z: pkg.Write(z); break;
            case int i: pkg.Write(i); break;
            case string s: pkg.Write(s); break;
            case bool b: pkg.Write(b); break;
            case long l: pkg.Write(l); break;
            case float f: pkg.Write(f); break;
            case byte[] a: pkg.Write(a); break;
            default: throw new ArgumentException("ZRpc: cannot send " + p?.GetType().Name);
        }
    }

    static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        throw new ArgumentException("ZRpc: cannot read " + t.Name);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_uid;
    readonly List<ZNetPeer> _peers = new();

    public static long GetUID() => instance != null ? instance.m_uid : 0;

    public void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => _peers;

    /// <summary>A connection opened: the peer is kept, and a client introduces itself.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!IsServer())
        {
            var info = new ZPackage();
            info.Write(m_uid);
            peer.m_rpc.Invoke("PeerInfo", info);
        }
    }

    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
    }

    public void Update()
    {
        foreach (var peer in _peers.ToArray()) peer.m_rpc.Update();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO _zdo;

    public void Awake()
    {
        if (!m_forceDisableInit) _zdo = new ZDO(ZNet.GetUID());
    }

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();
}

/// <summary>The prefabs of the world, by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The item prefabs and status effects, by name or name hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<StatusEffect> m_StatusEffects = new();

    public void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
