// Stand-in for Valheim (assembly_valheim.dll): the network and world types (ZDO, ZNetView, ZNet, RPCs, zones), one process being server and client both.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps each networked object's values in one dictionary per value type, keyed by the stable hash
/// of the key name, and ZDOMan holds these objects by ZDOID, numbering new ones under the session
/// id. ZNetScene puts a ZDO in ZNetView.m_initZDO just before it instantiates that ZDO's prefab,
/// and the ZNetView's Awake takes it, or makes a new ZDO when none is waiting, and registers itself
/// as that ZDO's instance. ZNetScene.Update creates instances for ZDOs in loaded zones and destroys
/// instances whose ZDO has gone invalid. ZRoutedRpc runs a call addressed to everybody or to this
/// session's own id straight away in the same process, and hands a call carrying a ZDOID to the
/// view that holds that ZDO. ZNet.Awake builds the ZDOMan, ZRoutedRpc and WorldGenerator from the
/// static role and world, so SetServer has to run before it for those values to apply.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ID.GetHashCode();
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>The networked data of one object: values stored by key hash, owner, prefab and transform.</summary>
public class ZDO
{
    public enum ObjectType : sbyte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public bool m_valid = true;

    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
        {
            return;
        }
        values[hash] = value;
        IncreaseDataRevision();
    }

    private static T Read<T>(Dictionary<int, T> values, int hash, T defaultValue)
    {
        return values.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    public void IncreaseDataRevision()
    {
        DataRevision++;
    }

    public bool IsValid()
    {
        return m_valid;
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        Store(m_floats, hash, value);
    }

    public void Set(string name, Vector3 value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Vector3 value)
    {
        Store(m_vec3, hash, value);
    }

    public void Set(string name, Quaternion value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Quaternion value)
    {
        Store(m_quats, hash, value);
    }

    public void Set(string name, int value, bool okForNotOwner = false)
    {
        Set(name.GetStableHashCode(), value, okForNotOwner);
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        Store(m_ints, hash, value);
    }

    public void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    public void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        Store(m_longs, hash, value);
    }

    public void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, string value)
    {
        Store(m_strings, hash, value ?? "");
    }

    public void Set(string name, byte[] value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
        IncreaseDataRevision();
    }

    public void Set(string name, ZDOID value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, ZDOID value)
    {
        Store(m_zdoids, hash, value);
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return Read(m_floats, hash, defaultValue);
    }

    public Vector3 GetVec3(string name, Vector3 defaultValue)
    {
        return GetVec3(name.GetStableHashCode(), defaultValue);
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return Read(m_vec3, hash, defaultValue);
    }

    public Quaternion GetQuaternion(string name, Quaternion defaultValue)
    {
        return GetQuaternion(name.GetStableHashCode(), defaultValue);
    }

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue)
    {
        return Read(m_quats, hash, defaultValue);
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return Read(m_ints, hash, defaultValue);
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return Read(m_longs, hash, defaultValue);
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return Read(m_strings, hash, defaultValue);
    }

    public byte[] GetByteArray(string name, byte[] defaultValue = null)
    {
        return GetByteArray(name.GetStableHashCode(), defaultValue);
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return Read(m_byteArrays, hash, defaultValue);
    }

    public ZDOID GetZDOID(string name)
    {
        return GetZDOID(name.GetStableHashCode());
    }

    public ZDOID GetZDOID(int hash)
    {
        return Read(m_zdoids, hash, ZDOID.None);
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
        {
            return;
        }
        m_owner = uid;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public override string ToString()
    {
        return m_uid.ToString();
    }
}

/// <summary>All ZDOs of the world, by id; hands out new ids under this session.</summary>
public class ZDOMan
{
    public static ZDOMan s_instance;
    public static long m_sessionID;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance;

    public ZDOMan()
    {
        s_instance = this;
        if (m_sessionID == 0L)
        {
            m_sessionID = Utils.GenerateUID();
        }
    }

    public static long GetSessionID()
    {
        return m_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id))
        {
            id = new ZDOID(m_sessionID, m_nextUid++);
        }
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    /// <summary>Collects the ZDOs of one prefab; the whole world is one sector here, so one call completes.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // A second call, with index above 0, adds nothing and ends the walk at once. Valheim's
        // method instead searches sector by sector over many calls and returns false until it has
        // searched the last sector.
        if (index > 0)
        {
            return true;
        }
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index = 1;
        return true;
    }
}

/// <summary>The stand-in world's key hashes for ZDO values the game itself writes.</summary>
public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

/// <summary>A registered RPC handler; arguments arrive as objects and are converted to the handler's types.</summary>
public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, object[] parameters);

    public static T Arg<T>(object[] parameters, int index)
    {
        object value = index < parameters.Length ? parameters[index] : null;
        if (value is T same)
        {
            if (value is ZPackage package)
            {
                // A package crosses the wire as bytes: the receiver reads a copy from its start.
                return (T)(object)new ZPackage(package.GetArray());
            }
            return same;
        }
        if (value == null)
        {
            return typeof(T) == typeof(string) ? (T)(object)"" : default(T);
        }
        if (typeof(T).IsEnum)
        {
            return (T)Enum.ToObject(typeof(T), value);
        }
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}

public class RoutedMethod : RoutedMethodBase
{
    public Action<long> m_action;

    public RoutedMethod(Action<long> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender);
    }
}

public class RoutedMethod<T> : RoutedMethodBase
{
    public Action<long, T> m_action;

    public RoutedMethod(Action<long, T> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, Arg<T>(parameters, 0));
    }
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    public Action<long, T, U> m_action;

    public RoutedMethod(Action<long, T, U> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, Arg<T>(parameters, 0), Arg<U>(parameters, 1));
    }
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    public Action<long, T, U, V> m_action;

    public RoutedMethod(Action<long, T, U, V> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, Arg<T>(parameters, 0), Arg<U>(parameters, 1), Arg<V>(parameters, 2));
    }
}

public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    public Action<long, T, U, V, B> m_action;

    public RoutedMethod(Action<long, T, U, V, B> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, Arg<T>(parameters, 0), Arg<U>(parameters, 1), Arg<V>(parameters, 2), Arg<B>(parameters, 3));
    }
}

public class RoutedMethod<T, U, V, B, K> : RoutedMethodBase
{
    public Action<long, T, U, V, B, K> m_action;

    public RoutedMethod(Action<long, T, U, V, B, K> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, Arg<T>(parameters, 0), Arg<U>(parameters, 1), Arg<V>(parameters, 2), Arg<B>(parameters, 3),
            Arg<K>(parameters, 4));
    }
}

public class RoutedMethod<T, U, V, B, K, M> : RoutedMethodBase
{
    public Action<long, T, U, V, B, K, M> m_action;

    public RoutedMethod(Action<long, T, U, V, B, K, M> action)
    {
        m_action = action;
    }

    public override void Invoke(long sender, object[] parameters)
    {
        m_action(sender, Arg<T>(parameters, 0), Arg<U>(parameters, 1), Arg<V>(parameters, 2), Arg<B>(parameters, 3),
            Arg<K>(parameters, 4), Arg<M>(parameters, 5));
    }
}

/// <summary>Routed RPCs: handlers by name; a call for everybody, the server or this peer runs here.</summary>
public class ZRoutedRpc
{
    public static long Everybody = 0L;
    public static ZRoutedRpc s_instance;

    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public bool m_server;

    public static ZRoutedRpc instance => s_instance;

    public ZRoutedRpc(bool server)
    {
        s_instance = this;
        m_server = server;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);
    }

    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B, K>(f);
    }

    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B, K, M>(f);
    }

    public long GetServerPeerID()
    {
        if (m_server)
        {
            return ZNet.GetUID();
        }
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    /// <summary>
    /// Runs the call in this process when it is meant for everybody or for this peer (which is also the
    /// server); a call for another peer has no one here to reach.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID != Everybody && targetPeerID != self)
        {
            return;
        }
        HandleRoutedRPC(self, targetZDO, methodName.GetStableHashCode(), parameters ?? new object[0]);
    }

    public void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, object[] parameters)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodHash, out RoutedMethodBase method))
            {
                method.Invoke(sender, parameters);
            }
            return;
        }

        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null)
        {
            view.HandleRoutedRPC(sender, methodHash, parameters);
        }
    }
}

/// <summary>Binary writer/reader: values are read back in the order they were written.</summary>
public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String ?? ""))
    {
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(long data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(double data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64()
    {
        return Convert.ToBase64String(GetArray());
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }
}

/// <summary>The network face of a GameObject: its ZDO, its RPC handlers, its ownership.</summary>
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    [NonSerialized]
    public ZDO m_zdo;
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    /// <summary>Takes the ZDO the scene prepared, or makes a new one; without a ZDOMan or while init is disabled it stays invalid.</summary>
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }

        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale)
            {
                m_zdo.Set("scale", transform.localScale);
            }
        }
        else
        {
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }

        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    /// <summary>
    /// Destroyed without <see cref="ZNetScene.Destroy"/>: the instance leaves the scene; a temporary (not persistent)
    /// object of this peer goes with its ZDO, a persistent one stays in the world and is created again.
    /// </summary>
    public void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
        if (!m_zdo.Persistent && m_zdo.IsOwner() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    public string GetPrefabName()
    {
        return Utils.GetPrefabName(gameObject);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    /// <summary>To the owner of this object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(long sender, int methodHash, object[] parameters)
    {
        if (m_functions.TryGetValue(methodHash, out RoutedMethodBase method))
        {
            method.Invoke(sender, parameters);
        }
    }

    /// <summary>Removes the object from the world: its ZDO too, when this peer owns it.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

/// <summary>The prefab table and the live instance of every ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Update()
    {
        CreateObjects();
        RemoveObjects();
    }

    /// <summary>An instance whose ZDO was destroyed (by whoever owned it) goes with it.</summary>
    public void RemoveObjects()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (!pair.Key.IsValid())
            {
                m_instances.Remove(pair.Key);
                if (pair.Value != null)
                {
                    pair.Value.ResetZDO();
                    UnityEngine.Object.Destroy(pair.Value.gameObject);
                }
            }
        }
    }

    /// <summary>Every ZDO in a loaded zone gets its instance.</summary>
    public void CreateObjects()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
        {
            if (m_instances.ContainsKey(zdo))
            {
                continue;
            }
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(zdo.GetPosition()))
            {
                continue;
            }
            CreateObject(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            Debug.LogWarning("Missing prefab " + zdo.GetPrefab());
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        if (ZNetView.m_initZDO != null)
        {
            // No active ZNetView took the ZDO: the copy cannot stand for it.
            Debug.LogWarning("ZDO " + zdo.m_uid + " not used when creating object " + prefab.name);
            ZNetView.m_initZDO = null;
            UnityEngine.Object.Destroy(go);
            return null;
        }
        return go;
    }

    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == nview)
        {
            m_instances.Remove(zdo);
        }
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Destroys the object and, when this peer owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
    }
}

public enum OnlineBackendType
{
    Steamworks,
    PlayFab,
    CustomSocket
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public string m_fileName = "";

    public World(string name, string seed)
    {
        m_name = name;
        m_fileName = name;
        m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = name.GetStableHashCode() + Utils.GenerateUID();
    }

    public string GetDBPath()
    {
        // The file goes under the system temp folder, not Valheim's own save folder for local
        // worlds.
        return Path.Combine(Path.GetTempPath(), "valheim_standin", "worlds_local", m_fileName + ".db");
    }
}

public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString()
    {
        return m_major + "." + m_minor + "." + m_patch;
    }
}

public class Version
{
    public static GameVersion CurrentVersion = new GameVersion(0, 220, 5);

    /// <summary>Format versions of the saved item data.</summary>
    public static class Item
    {
        public const int Current = 106;
    }
}

/// <summary>The session: server role, peers, network time, the world, saving and shutdown.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet m_instance;
    public static World m_world;
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static bool m_openServer = true;
    public static bool m_publicServer;
    public static string m_ServerName = "";
    public static string m_serverPassword = "";
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public double m_netTime = 2040.0;
    public bool m_shuttingDown;

    public static ZNet instance => m_instance;

    public static World World => m_world;

    /// <summary>What the start menu does before the game scene wakes: the role, listing, name, password and world to host.</summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_ServerName = serverName;
        m_serverPassword = password;
        m_world = world;
    }

    public void Awake()
    {
        m_instance = this;
        m_zdoMan = ZDOMan.instance ?? new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        new WorldGenerator(m_world);
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (IsServer())
        {
            return null;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_server)
            {
                return peer;
            }
        }
        return null;
    }

    public bool IsAdmin(string hostName)
    {
        return m_adminList.Contains(hostName);
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * 1000.0 * 10000.0));
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public World GetWorld()
    {
        return m_world;
    }

    public string GetWorldName()
    {
        return m_world != null ? m_world.m_name : null;
    }

    /// <summary>The server writes every persistent ZDO of the world to the world's .db file.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // All three flags are ignored here, and the file is written at once on the calling thread.
        if (!IsServer() || m_world == null || ZDOMan.instance == null)
        {
            return;
        }

        ZPackage pkg = new ZPackage();
        pkg.Write(m_netTime);
        List<ZDO> zdos = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo.Persistent)
            {
                zdos.Add(zdo);
            }
        }
        pkg.Write(zdos.Count);
        foreach (ZDO zdo in zdos)
        {
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.GetPrefab());
            pkg.Write(zdo.GetPosition());
            pkg.Write(zdo.GetRotation());
            // Only floats, ints, longs, strings and Vector3 values are written. Quaternion,
            // byte-array and ZDOID values, and the owner, do not reach the file, while Valheim's
            // world save also keeps other kinds of ZDO data.
            pkg.Write(zdo.m_floats.Count);
            foreach (KeyValuePair<int, float> pair in zdo.m_floats)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(zdo.m_ints.Count);
            foreach (KeyValuePair<int, int> pair in zdo.m_ints)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(zdo.m_longs.Count);
            foreach (KeyValuePair<int, long> pair in zdo.m_longs)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(zdo.m_strings.Count);
            foreach (KeyValuePair<int, string> pair in zdo.m_strings)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(zdo.m_vec3.Count);
            foreach (KeyValuePair<int, Vector3> pair in zdo.m_vec3)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        string path = m_world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, pkg.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save)
        {
            Save(true);
        }
        m_shuttingDown = true;
        m_peers.Clear();
    }
}

/// <summary>Zones and ground: the zones players come near are loaded, and the ground is flat at height 0 unless terrain colliders say otherwise.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem m_instance;

    /// <summary>The sea lies at the flat ground's height: land everywhere, water deeper only where a test lowers the ground or raises this.</summary>
    public float m_waterLevel;
    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();

    public static ZoneSystem instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public Vector2i GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize);
        int y = Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize);
        return new Vector2i(x, y);
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return IsZoneLoaded(GetZone(point));
    }

    /// <summary>Every zone while there is no player yet; then the zones loaded around the players.</summary>
    public bool IsZoneLoaded(Vector2i zoneID)
    {
        Update();
        return Player.s_players.Count == 0 || m_loadedZones.Contains(zoneID);
    }

    /// <summary>Loads the zones within the active area of each player; none unloads, as the stand-in removes nothing standing in one.</summary>
    public void Update()
    {
        foreach (Player player in Player.s_players)
        {
            Vector2i zone = GetZone(player.transform.position);
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                for (int y = -m_activeArea; y <= m_activeArea; y++)
                {
                    m_loadedZones.Add(new Vector2i(zone.x + x, zone.y + y));
                }
            }
        }
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    /// <summary>The highest terrain collider below the sky at the point, else the flat ground at 0.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Vector3 from = new Vector3(p.x, p.y + 2000f, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 4000f, LayerMask.GetMask("terrain")))
        {
            height = hit.point.y;
            return true;
        }
        // With no terrain hit this stub still returns true and gives height 0. Valheim's method
        // returns false when its ray finds no ground.
        height = 0f;
        return true;
    }
}

/// <summary>The world's terrain function: flat at 0.</summary>
public class WorldGenerator
{
    public static WorldGenerator m_instance;

    public World m_world;

    public static WorldGenerator instance => m_instance;

    public WorldGenerator(World world)
    {
        m_instance = this;
        m_world = world;
    }

    public float GetHeight(float wx, float wy)
    {
        return 0f;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // Every point gives Meadows here, while Valheim's generator works out the biome from the
        // point's position and the world's seed.
        return Heightmap.Biome.Meadows;
    }
}

/// <summary>
/// Named buttons and the mouse buttons. There is no device here: a button's state is what was set on it, and
/// "down" means it went down in the current frame (its m_downFrame is this frame).
/// </summary>
public class ZInput
{
    public class ButtonDef
    {
        public string m_name = "";
        public bool m_held;
        public int m_downFrame = -1;
    }

    public static Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    public static ButtonDef[] m_mouseButtons = { new ButtonDef { m_name = "Mouse0" }, new ButtonDef { m_name = "Mouse1" }, new ButtonDef { m_name = "Mouse2" } };

    public static bool GetButton(string name)
    {
        return m_buttons.TryGetValue(name, out ButtonDef def) && def.m_held;
    }

    public static bool GetMouseButtonDown(int button)
    {
        return button >= 0 && button < m_mouseButtons.Length && m_mouseButtons[button].m_downFrame == Time.frameCount;
    }
}

/// <summary>The owner writes its transform into the ZDO; others take theirs from it.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition)
            {
                zdo.SetPosition(transform.position);
            }
            if (m_syncRotation)
            {
                zdo.SetRotation(transform.rotation);
            }
            if (m_syncScale)
            {
                zdo.Set("scale", transform.localScale);
            }
        }
        else
        {
            if (m_syncPosition)
            {
                transform.position = zdo.GetPosition();
            }
            if (m_syncRotation)
            {
                transform.rotation = zdo.GetRotation();
            }
            if (m_syncScale)
            {
                transform.localScale = zdo.GetVec3("scale", transform.localScale);
            }
        }
    }
}

/// <summary>Animator parameters set through the network: applied to the animator here and kept in the ZDO by the owner.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public const int ZDOSalt = 438569;

    public Animator m_animator;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name)
    {
        return Animator.StringToHash(name);
    }

    private ZDO OwnedZDO()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;
    }

    public void SetBool(string name, bool value)
    {
        SetBool(GetHash(name), value);
    }

    public void SetBool(int hash, bool value)
    {
        if (m_animator != null)
        {
            m_animator.SetBool(hash, value);
        }
        OwnedZDO()?.Set(ZDOSalt + hash, value);
    }

    public void SetFloat(string name, float value)
    {
        SetFloat(GetHash(name), value);
    }

    public void SetFloat(int hash, float value)
    {
        if (m_animator != null)
        {
            m_animator.SetFloat(hash, value);
        }
        OwnedZDO()?.Set(ZDOSalt + hash, value);
    }

    /// <summary>
    /// In this stub a trigger reaches only this local animator and is not kept in the ZDO, while
    /// Valheim passes triggers to the other peers.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetSpeed(float speed)
    {
        if (m_animator != null)
        {
            m_animator.speed = speed;
        }
        OwnedZDO()?.Set("anim_speed", speed);
    }
}

public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking m_instance;

    public Steamworks.CSteamID m_myLobby = Steamworks.CSteamID.Nil;

    public static ZSteamMatchmaking instance => m_instance;
}

public class ZPlayFabMatchmaking
{
    public static string JoinCode { get; set; } = "";
}

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0UL);

        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public override bool Equals(object obj)
        {
            return obj is CSteamID other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public static bool operator ==(CSteamID a, CSteamID b)
        {
            return a.m_SteamID == b.m_SteamID;
        }

        public static bool operator !=(CSteamID a, CSteamID b)
        {
            return a.m_SteamID != b.m_SteamID;
        }

        public override string ToString()
        {
            return m_SteamID.ToString(CultureInfo.InvariantCulture);
        }
    }
}
