// Stand-in for the game's network layer: ZDO records, ZDOMan, ZNet, ZNetView, ZNetScene, ZRoutedRpc, ZPackage and hashing helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// FNV-1a over the characters: the same number on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        // These hashes differ from the game's own GetStableHashCode, which uses a different
        // algorithm, so keys hashed here will not match keys the real game stores.
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// One network record: typed values by hashed key, plus owner, pose and prefab.
public class ZDO
{
    public ZDOID m_uid;
    internal bool m_destroyed;
    private readonly Dictionary<(int, Type), object> m_values = new();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;

    public uint DataRevision { get; set; }
    /// False for records that live only as long as their instance (the player's body).
    public bool Persistent { get; set; } = true;

    public bool IsValid() => !m_destroyed;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((hash, typeof(T)), out object v) ? (T)v : defaultValue;

    private void Put<T>(int hash, T value)
    {
        m_values[(hash, typeof(T))] = value;
        DataRevision++;
    }

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
}

/// Every record of the world. It outlives ZNet, so a restart in the same process finds the saved world.
public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// The session ID is a fixed constant here, while the game gives each session its own generated
    /// ID, so every record made here has the same owner and user part in its ZDOID.
    /// </summary>
    private const long SessionID = 1001L;
    private uint m_nextID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => SessionID;
    public IEnumerable<ZDO> GetAllZDOs() => m_objects.Values.ToList();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(SessionID, ++m_nextID) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(SessionID);
        m_objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_destroyed = true;
        m_objects.Remove(zdo.m_uid);
    }

    /// A client's note that it changed a record; the single process is the server, so nothing is sent.
    public void ClientChanged(ZDOID id) { }

    /// Adds the records of that prefab to the list; true once the whole world was gone through (at once here).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // The game walks only a bounded slice of the records per call and returns false until it
        // is done. Here a single call adds every match and sets index to the record count.
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objects.Values.Where(z => z.GetPrefab() == hash));
        index = m_objects.Count;
        return true;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
}

/// The session: this process is the server and the local player, with no remote peers.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static string m_worldName = "Testbay";
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake()
    {
        instance = this;
        new ZRoutedRpc(true);
        if (ZDOMan.instance == null) new ZDOMan();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
    }

    /// <summary>
    /// Always true in this stub. In the game it is true only on the hosting or dedicated server.
    /// </summary>
    public bool IsServer() => true;
    public string GetWorldName() => m_worldName;
    /// World time: the game clock the host advances.
    public double GetTimeSeconds() => Time.time;
    /// <summary>
    /// Nothing ever adds to this list here, so GetPeers is always empty and GetPeer always returns
    /// null.
    /// </summary>
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

/// RPC handlers by name; arguments cross "the wire" as a ZPackage, other objects by reference.
internal sealed class RpcTable
{
    private readonly Dictionary<int, (Type[] types, Action<long, object[]> call)> m_handlers = new();

    public void Add(string name, Type[] types, Action<long, object[]> call) => m_handlers[name.GetStableHashCode()] = (types, call);
    public void Remove(string name) => m_handlers.Remove(name.GetStableHashCode());

    public void Deliver(long sender, string name, object[] args)
    {
        if (!m_handlers.TryGetValue(name.GetStableHashCode(), out var handler)) return;
        if (args.Length != handler.types.Length)
        {
            Debug.LogError("RPC " + name + " takes " + handler.types.Length + " arguments, got " + args.Length);
            return;
        }
        var pkg = new ZPackage();
        for (int i = 0; i < args.Length; i++) pkg.WriteObject(handler.types[i], args[i]);
        var received = new ZPackage(pkg.GetArray());
        var values = new object[args.Length];
        for (int i = 0; i < args.Length; i++) values[i] = received.ReadObject(handler.types[i]) ?? args[i];
        handler.call(sender, values);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly RpcTable m_functions = new();

    public ZRoutedRpc(bool server) { instance = this; }

    public long GetServerPeerID() => ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions.Add(name, Type.EmptyTypes, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    /// Delivered at once when it is for everybody or for this process; other peers do not exist.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // In the game, calls for everybody or for another peer go over the network. Here a call
        // for everybody runs only locally, and a call for any other peer ID is dropped without
        // notice.
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
        {
            m_functions.Deliver(ZDOMan.GetSessionID(), methodName, parameters);
        }
    }
}

/// Binds a GameObject to its record.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    /// The record ZNetScene is loading; the next ZNetView to wake binds it instead of making its own.
    internal static ZDO s_initZDO;
    public bool m_persistent = true;
    public ZDO m_zdo;
    private readonly RpcTable m_functions = new();

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo, this);
        if (!m_zdo.Persistent && m_zdo.IsValid()) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions.Add(name, Type.EmptyTypes, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    /// Goes to the record's owner, which is always this process.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZDOMan.GetSessionID(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // The game routes these calls to the record's owner over the network. This stub delivers
        // them straight into this view's own handler table and drops calls for any other target.
        if (!IsValid() || (targetID != Everybody && targetID != ZDOMan.GetSessionID())) return;
        m_functions.Deliver(ZDOMan.GetSessionID(), method, parameters);
    }
}

/// The prefabs, and an instance for every record near the local player.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public const float LoadRadius = 500f, UnloadRadius = 600f;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        m_instances.Clear();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    /// Destroys the object and its record for good.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// Makes the instance of a record now, posed as the record says.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    /// Once a frame, from the host: owned instances write their pose into their records, then records
    /// within 500 m of the player get an instance and instances beyond 600 m are unloaded.
    public void Tick(Vector3 playerPos)
    {
        foreach (var (zdo, view) in m_instances.ToList())
        {
            if (view == null) { m_instances.Remove(zdo); continue; }
            if (!zdo.IsValid()) { m_instances.Remove(zdo); UnityEngine.Object.Destroy(view.gameObject); continue; }
            if (zdo.IsOwner())
            {
                zdo.SetPosition(view.transform.position);
                zdo.SetRotation(view.transform.rotation);
            }
            else view.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
            // Only what can be loaded again is unloaded: persistent records of a known prefab.
            if (Flat(zdo.GetPosition(), playerPos) > UnloadRadius && zdo.Persistent && GetPrefab(zdo.GetPrefab()) != null)
            {
                m_instances.Remove(zdo);
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!m_instances.ContainsKey(zdo) && Flat(zdo.GetPosition(), playerPos) <= LoadRadius) CreateObject(zdo);
        }
    }

    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

/// A binary buffer with the game's encoding: little-endian numbers, length-prefixed strings and arrays.
public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    /// RPC arguments by the handler's parameter type; other types are not carried (false / null).
    internal void WriteObject(Type type, object value)
    {
        if (type == typeof(int)) Write(Convert.ToInt32(value));
        else if (type == typeof(uint)) Write(Convert.ToUInt32(value));
        else if (type == typeof(long)) Write(Convert.ToInt64(value));
        else if (type == typeof(float)) Write(Convert.ToSingle(value));
        else if (type == typeof(double)) Write(Convert.ToDouble(value));
        else if (type == typeof(bool)) Write((bool)value);
        else if (type == typeof(string)) Write((string)value);
        else if (type == typeof(byte[])) Write((byte[])value);
        else if (type == typeof(ZPackage)) Write((ZPackage)value);
        else if (type == typeof(ZDOID)) Write((ZDOID)value);
        else if (type == typeof(Vector3)) Write((Vector3)value);
        else if (type == typeof(Quaternion)) Write((Quaternion)value);
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        return null;
    }
}
