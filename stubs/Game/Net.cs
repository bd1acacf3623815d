// Stand-in for the game's networking and prefab registry (ZNet, ZRpc, ZDO, ZPackage, ZNetView, ZNetScene, ObjectDB). Plain, over one TCP socket per peer; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

    /// <summary>The values, for a peer: count, then hash, type and value each.</summary>
    public void Serialize(ZPackage pkg)
    {
        var values = _values.Where(v => v.Value is bool or byte[] or int or string).ToList();
        pkg.Write(values.Count);
        foreach (var (hash, value) in values)
        {
            pkg.Write(hash);
            switch (value)
            {
                case bool b: pkg.Write(0); pkg.Write(b); break;
                case byte[] a: pkg.Write(1); pkg.Write(a); break;
                case int i: pkg.Write(2); pkg.Write(i); break;
                case string t: pkg.Write(3); pkg.Write(t); break;
            }
        }
    }

    /// <summary>Takes a peer's values in place of these, at its revision.</summary>
    public void Deserialize(ZPackage pkg, uint revision)
    {
        _values.Clear();
        for (int n = pkg.ReadInt(), i = 0; i < n; i++)
        {
            int hash = pkg.ReadInt();
            _values[hash] = pkg.ReadInt() switch
            {
                0 => pkg.ReadBool(),
                1 => pkg.ReadByteArray(),
                2 => pkg.ReadInt(),
                _ => pkg.ReadString(),
            };
        }
        DataRevision = revision;
    }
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
    public long m_uid;
    readonly Socket _socket;
    byte[] _buffer = new byte[4096];
    int _length;

    /// <summary>A peer over a socket: each call goes as its length and its bytes.</summary>
    public ZNetPeer(Socket socket)
    {
        m_rpc = new ZRpc();
        _socket = socket;
        _socket.NoDelay = true;
        m_rpc.m_send = data =>
        {
            try { _socket.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray()); }
            catch (SocketException) { }
        };
    }

    /// <summary>Hands the whole calls that arrived to the rpc; false once the other end has closed.</summary>
    public bool Receive()
    {
        try
        {
            if (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0) return false;
            int n = _socket.Available;
            if (_length + n > _buffer.Length) Array.Resize(ref _buffer, _length + n);
            if (n > 0) _length += _socket.Receive(_buffer, _length, n, SocketFlags.None);
        }
        catch (SocketException) { return false; }
        int at = 0;
        while (_length - at >= 4 && _length - at - 4 >= BitConverter.ToInt32(_buffer, at))
        {
            int size = BitConverter.ToInt32(_buffer, at);
            m_rpc.Receive(_buffer.AsSpan(at + 4, size).ToArray());
            at += 4 + size;
        }
        Array.Copy(_buffer, at, _buffer, 0, _length - at);
        _length -= at;
        return true;
    }

    public void Close()
    {
        m_rpc.m_send = null;
        _socket?.Close();
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// The session as the host chose it before the world starts: with a port, a server listens at the address and
    /// a client joins it there; without, the world is a server of its own.
    /// </summary>
    public static string s_address;
    public static int s_port;
    public static bool s_client;
    static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);
    public bool m_isServer = true;
    readonly List<ZNetPeer> _peers = new();
    readonly Dictionary<ZDOID, GameObject> _remote = new();
    TcpListener _listener;
    long _nextTry;
    int _tries;
    uint _sentRevision;
    Vector3 _sentPos;
    Quaternion _sentRot;

    public static long GetUID() => s_uid;

    public void Awake()
    {
        instance = this;
        m_isServer = !s_client;
        if (s_port == 0 || s_client) return;
        _listener = new TcpListener(IPAddress.Parse(s_address), s_port);
        _listener.Start();
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => _peers;

    /// <summary>A connection opened: the peer is kept, and a client introduces itself.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        _sentRevision = uint.MaxValue;
        if (!IsServer()) SendPeerInfo(peer.m_rpc);
    }

    static void SendPeerInfo(ZRpc rpc)
    {
        var info = new ZPackage();
        info.Write(GetUID());
        rpc.Invoke("PeerInfo", info);
    }

    /// <summary>The other end's id; the server answers with its own.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = _peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        if (IsServer()) SendPeerInfo(rpc);
    }

    /// <summary>A peer's player: its object is made from the prefab the first time (as ZNetScene does), then follows.</summary>
    void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var id = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt());
        long owner = pkg.ReadLong();
        string prefab = pkg.ReadString();
        var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        var rot = new Quaternion(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        uint revision = (uint)pkg.ReadInt();
        if (!_remote.TryGetValue(id, out var go) || go == null)
        {
            if (ZNetScene.instance == null) return;
            go = _remote[id] = ZNetScene.instance.CreateObject(new ZDO(owner) { m_uid = id }, prefab, pos, rot);
            if (go == null) return;
        }
        go.transform.SetPositionAndRotation(pos, rot);
        var zdo = go.GetComponent<ZNetView>().GetZDO();
        if (zdo.DataRevision != revision) zdo.Deserialize(pkg, revision);
    }

    /// <summary>The local player's values, place and turn, to every peer when they changed.</summary>
    void SendPlayer()
    {
        var player = Player.m_localPlayer;
        var view = player != null ? player.GetComponent<ZNetView>() : null;
        if (_peers.Count == 0 || view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        var t = player.transform;
        if (zdo.DataRevision == _sentRevision && t.position == _sentPos && t.rotation.Equals(_sentRot)) return;
        _sentRevision = zdo.DataRevision;
        _sentPos = t.position;
        _sentRot = t.rotation;
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid.UserID);
        pkg.Write((int)zdo.m_uid.ID);
        pkg.Write(zdo.m_owner);
        pkg.Write(player.name.Replace("(Clone)", ""));
        foreach (float v in new[] { _sentPos.x, _sentPos.y, _sentPos.z, _sentRot.x, _sentRot.y, _sentRot.z, _sentRot.w }) pkg.Write(v);
        pkg.Write((int)zdo.DataRevision);
        zdo.Serialize(pkg);
        foreach (var peer in _peers) peer.m_rpc.Invoke("ZDOData", pkg);
    }

    /// <summary>A client tries to join twice a second, for half a minute.</summary>
    void Connect()
    {
        if (!s_client || s_port == 0 || _peers.Count > 0 || _tries >= 60 || Environment.TickCount64 < _nextTry) return;
        _tries++;
        _nextTry = Environment.TickCount64 + 500;
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try { socket.Connect(IPAddress.Parse(s_address), s_port); }
        catch (SocketException) { socket.Dispose(); return; }
        _tries = 60;
        OnNewConnection(new ZNetPeer(socket));
    }

    public void Update()
    {
        Connect();
        for (int i = 0; i < 8 && _listener != null && _listener.Pending(); i++)
            OnNewConnection(new ZNetPeer(_listener.AcceptSocket()));
        foreach (var peer in _peers.ToArray())
        {
            bool open = peer.Receive();
            peer.m_rpc.Update();
            if (open) continue;
            // The peer left: its player goes; a client whose server went ends its session, as the game's does.
            peer.Close();
            _peers.Remove(peer);
            foreach (var (id, go) in _remote.Where(r => r.Key.UserID == peer.m_uid || r.Value == null).ToList())
            {
                if (go != null) Destroy(go);
                _remote.Remove(id);
            }
            if (!IsServer()) Destroy(this);
        }
        SendPlayer();
    }

    public void OnDestroy()
    {
        foreach (var peer in _peers) peer.Close();
        _listener?.Stop();
        foreach (var go in _remote.Values) if (go != null) Destroy(go);
        if (instance == this) instance = null;
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO _zdo;

    /// <summary>A peer's ZDO for the view that wakes next, as ZNetScene hands it.</summary>
    public static ZDO m_initZDO;

    public void Awake()
    {
        if (!m_forceDisableInit) _zdo = m_initZDO ?? new ZDO(ZNet.GetUID());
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

    /// <summary>The object for a peer's ZDO, from its prefab.</summary>
    public GameObject CreateObject(ZDO zdo, string prefab, Vector3 pos, Quaternion rot)
    {
        var source = GetPrefab(prefab);
        if (source == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(source, pos, rot); }
        finally { ZNetView.m_initZDO = null; }
    }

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
