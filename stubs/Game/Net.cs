// Stand-in for the game's network layer: a single-player ZNet that is its own server, network objects
// (ZDO, ZDOMan, ZNetView, ZNetScene), routed calls delivered in process, and ZPackage, plus the
// game's small helpers (stable string hashes, logging, keyboard input, localization).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps session state in process-wide singletons: ZNet.Open creates ZDOMan and ZRoutedRpc, each
/// ZNetView asks ZDOMan for a ZDO when it wakes and is then listed by ZNetScene, and ZNet.Shutdown
/// clears the singletons again, so objects that wake after that get no network state.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text ?? "") { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class ZLog
{
    public static readonly List<string> Lines = new List<string>();
    /// <summary>
    /// Lines are only kept in this list; the game's ZLog writes them to Unity's log instead.
    /// </summary>
    public static void Log(object text) => Lines.Add(text?.ToString());
    public static void LogWarning(object text) => Lines.Add("Warning: " + text);
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object's state: values by key hash, its prefab, pose and owner.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    internal ZNetView view;
    int prefab;
    long owner;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => view ? view.transform.position : position;
    public void SetPosition(Vector3 p) => position = p;
    public Quaternion GetRotation() => view ? view.transform.rotation : rotation;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.GetUID();

    public void Set(int hash, object value) => values[hash] = value;
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, ZDOID value) => Set(key.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => values[hash] = value;
    T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out var v) && v is T t ? t : fallback;
    public string GetString(string key, string fallback = "") => Get(key.GetStableHashCode(), fallback);
    public int GetInt(string key, int fallback = 0) => Get(key.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
    public bool GetBool(string key, bool fallback = false) => Get(key.GetStableHashCode(), fallback);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);
    public byte[] GetByteArray(int hash) => Get<byte[]>(hash, null);
}

public class ZDOMan
{
    public static ZDOMan instance;
    uint next;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan() { instance = this; }
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++next) };
        zdo.SetPosition(position); zdo.SetPrefab(prefab); zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    internal IEnumerable<ZDO> All() => m_objectsByID.Values.ToArray();
}

/// <summary>Gives a game object its network state when it wakes in a running world.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject).GetStableHashCode());
        m_zdo.view = this;
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }
    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
        if (m_zdo != null) { m_zdo.SetPosition(transform.position); m_zdo.view = null; }
    }
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    readonly Dictionary<int, GameObject> named = new Dictionary<int, GameObject>();
    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) named[p.name.GetStableHashCode()] = p;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    internal static string PrefabName(GameObject g) => g.name.Replace("(Clone)", "");
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => named.TryGetValue(hash, out var p) ? p : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
    /// <summary>Removes a network object: its state and its game object.</summary>
    public void Destroy(GameObject g)
    {
        var view = g.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(g);
    }
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(point);
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName;
}

/// <summary>The session: here always a single player hosting its own world.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly long uid = new System.Random().Next(1, int.MaxValue);
    World m_world;
    Vector3 m_referencePosition;
    public static long GetUID() => uid;
    public static bool IsSinglePlayer => instance && instance.m_peers.Count == 0;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal void Open(World world)
    {
        instance = this; m_world = world;
        new ZDOMan(); new ZRoutedRpc();
    }
    /// <summary>
    /// Always true, since this stub hosts its own world; the game returns false on a client
    /// connected to another host.
    /// </summary>
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long peer) => m_peers.FirstOrDefault(p => p.m_uid == peer);
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public void SetReferencePosition(Vector3 p) => m_referencePosition = p;
    public Vector3 GetReferencePosition() => m_referencePosition;
    /// <summary>Closes the session and its network objects.</summary>
    public void Shutdown(bool save = true)
    {
        // The save flag is ignored and nothing is written here; the game saves a hosted world on
        // shutdown when save is true.
        ZRoutedRpc.instance = null; ZDOMan.instance = null; m_world = null;
        if (instance == this) instance = null;
    }
    void OnDestroy() { if (instance == this) Shutdown(); }
}

/// <summary>Routed calls: in a single-player session every call is delivered at once, in process.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler) => handlers[name] = handler;
    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        if (target != Everybody && target != ZNet.GetUID() || !handlers.TryGetValue(method, out var handler)) return;
        var args = new object[] { ZNet.GetUID() }.Concat(parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p)).ToArray();
        handler.DynamicInvoke(args);
    }
}

/// <summary>A byte package written and read in order.</summary>
public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0;
        writer = new BinaryWriter(stream); reader = new BinaryReader(stream);
    }
    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() => stream.ToArray();
    public void SetPos(int pos) => stream.Position = pos;
    public int Size() => (int)stream.Length;
}

/// <summary>Keys pressed this frame; the start program presses them.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Pressed.Contains(key);
    /// <summary>
    /// Buttons are never reported pressed and no gamepad is ever active here, unlike the game,
    /// which reads its bound inputs.
    /// </summary>
    public static bool GetButtonDown(string name) => false;
    public static bool IsExclusiveGamepadActive() => false;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>
    /// Only these few English words are known here; the game loads full translation tables for each
    /// language.
    /// </summary>
    static readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["menu_continue"] = "Continue", ["menu_logout"] = "Logout", ["menu_save"] = "Save",
        ["item_quality"] = "Quality", ["item_durability"] = "Durability", ["item_armor"] = "Armor",
        ["item_blockpower"] = "Block armor", ["item_damage"] = "Damage", ["item_food_health"] = "Health",
        ["item_food_stamina"] = "Stamina", ["item_food_eitr"] = "Eitr", ["item_food_duration"] = "Duration",
        ["item_movement_modifier"] = "Movement", ["item_seteffect"] = "Set effect",
    };
    /// <summary>Replaces each $token with its words; unknown tokens stay.</summary>
    public string Localize(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$([a-z_]+)",
        m => words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}
