// Stand-in for the game's worlds: saved worlds and characters, the world generator, terrain tiles
// generated per zone (Heightmap, ZoneSystem) with their vegetation, locations, grass and natural
// spawns, and Game, which spawns, pauses, saves and logs the player out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Saves live under Utils.GameFolder as key=value text lines. ZoneSystem.Update builds zones around
/// the player, and each Heightmap samples WorldGenerator, which must therefore exist before zones
/// load, or CreateZone discards them. Game waits each frame until the ground under the origin has
/// loaded and then spawns the player from the profile. On death it copies the player's data into
/// the profile, and it writes the profile file on quit, or on logout when save is set.
/// </summary>
public static class FileHelpers
{
    public enum FileSource { Auto, Legacy, Local, Cloud }
}

public enum SaveDataType { World, Character }
public class SaveWithBackups { public string m_name; }
public class ServerJoinData { public static readonly ServerJoinData None = new ServerJoinData(); }
public class AltBiomeWorldData { }

public static class Utils
{
    /// <summary>The game's folder; the start program sets it.</summary>
    public static string GameFolder = Directory.GetCurrentDirectory();
    /// <summary>
    /// The source is ignored, so every save goes to one local folder; the game keeps cloud saves in
    /// a separate place.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource source) => Path.Combine(GameFolder, "saves");
    internal static string Folder(string name) { var path = Path.Combine(GetSaveDataPath(FileHelpers.FileSource.Local), name); Directory.CreateDirectory(path); return path; }
    internal static Dictionary<string, string> ReadFields(string file) => File.ReadAllLines(file).Where(l => l.Contains('='))
        .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
}

public class World
{
    public enum SaveDataError { None, BadVersion, LoadError, Corrupt, MissingMeta, MissingDB }
    public string m_name, m_seedName;
    public int m_seed;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public SaveDataError m_dataError;
    public World(string name, string seed)
    {
        m_name = name; m_seedName = seed; m_seed = seed.GetStableHashCode();
        m_uid = new System.Random().Next(1, int.MaxValue) * 1000L + new System.Random().Next(1, 1000);
    }
    internal static string PathOf(string name) => Path.Combine(Utils.Folder("worlds_local"), name + ".fwl");
    public void SaveWorldFWLData(DateTime time) =>
        File.WriteAllLines(PathOf(m_name), new[] { "name=" + m_name, "seed=" + m_seedName, "uid=" + m_uid, "saved=" + time.ToString("o") });
    internal static World Load(string file)
    {
        var f = Utils.ReadFields(file);
        return new World(f["name"], f["seed"]) { m_uid = long.Parse(f["uid"]) };
    }
}

public static class SaveSystem
{
    public static List<World> GetWorldList() => Directory.GetFiles(Utils.Folder("worlds_local"), "*.fwl").OrderBy(f => f).Select(World.Load).ToList();
    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        save = File.Exists(dataType == SaveDataType.World ? World.PathOf(name) : PlayerProfile.PathOf(name)) ? new SaveWithBackups { m_name = name } : null;
        return save != null;
    }
    public static void SetSaveNumber(uint number) { }
}

/// <summary>A character: its name, id and the player's saved state.</summary>
public class PlayerProfile
{
    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    string m_playerName = "Stranger";
    long m_playerID = new System.Random().Next(1, int.MaxValue);
    byte[] m_playerData;
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto) { m_filename = filename; m_fileSource = fileSource; }
    internal static string PathOf(string name) => Path.Combine(Utils.Folder("characters_local"), name + ".fch");
    public static bool HaveProfile(string name) => File.Exists(PathOf(name));
    internal static List<PlayerProfile> All() => Directory.GetFiles(Utils.Folder("characters_local"), "*.fch").OrderBy(f => f)
        .Select(f => new PlayerProfile(Path.GetFileNameWithoutExtension(f), FileHelpers.FileSource.Local)).Where(p => p.Load()).ToList();
    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;
    public string GetFilename() => m_filename;
    public bool Save()
    {
        File.WriteAllLines(PathOf(m_filename), new[] { "name=" + m_playerName, "id=" + m_playerID, "firstSpawn=" + m_firstSpawn,
            "data=" + (m_playerData == null ? "" : Convert.ToBase64String(m_playerData)) });
        return true;
    }
    public bool Load()
    {
        if (!HaveProfile(m_filename)) return false;
        var f = Utils.ReadFields(PathOf(m_filename));
        m_playerName = f["name"]; m_playerID = long.Parse(f["id"]); m_firstSpawn = bool.Parse(f["firstSpawn"]);
        m_playerData = f["data"] == "" ? null : Convert.FromBase64String(f["data"]);
        return true;
    }
    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

/// <summary>Biomes lie in 1000 m rings around the world centre; the ground rolls gently, and mountains stand high.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    static readonly Heightmap.Biome[] rings = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
    readonly float offsetX, offsetZ;
    public WorldGenerator(World world)
    {
        instance = this;
        var random = new System.Random(world.m_seed);
        offsetX = random.Next(-1000, 1000); offsetZ = random.Next(-1000, 1000);
    }
    public Heightmap.Biome GetBiome(Vector3 p) => GetBiome(p.x, p.z);
    public Heightmap.Biome GetBiome(float x, float z) => rings[Math.Min(rings.Length - 1, (int)(Mathf.Sqrt(x * x + z * z) / 1000f))];
    /// <summary>
    /// The ground here always lies between 31 and 49 m, or 60 m higher in the Mountain ring, so it
    /// stays above the 30 m water level and there is no sea, unlike the game's noise-based terrain.
    /// </summary>
    public float GetHeight(float x, float z) =>
        40f + 6f * Mathf.Sin((x + offsetX) * .02f) * Mathf.Cos((z + offsetZ) * .017f) + 3f * Mathf.Sin((x - z) * .05f)
        + (GetBiome(x, z) == Heightmap.Biome.Mountain ? 60f : 0f);
}

public class BiomeSector
{
    public Heightmap.Biome m_biome;
    public AltBiomeWorldData m_data;
    public BiomeSector(AltBiomeWorldData data, Heightmap.Biome biome) { m_data = data; m_biome = biome; }
}

/// <summary>A terrain tile: (m_width+1)² heights, relative to the tile's position, and its corners' biomes.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    public int m_width = 32;
    public float m_scale = 2f;
    bool m_isDistantLod;
    BiomeSector[] m_cornerBiomes;
    float[] m_heights;

    public bool Generate()
    {
        var generator = WorldGenerator.instance;
        if (generator == null) return false;
        Vector3 o = transform.position; float edge = m_width * m_scale * .5f;
        m_heights = new float[(m_width + 1) * (m_width + 1)];
        for (int row = 0; row <= m_width; row++)
            for (int column = 0; column <= m_width; column++)
                m_heights[row * (m_width + 1) + column] = generator.GetHeight(o.x - edge + column * m_scale, o.z - edge + row * m_scale) - o.y;
        m_cornerBiomes = new[] { -1, 1 }.SelectMany(z => new[] { -1, 1 }.Select(x => new BiomeSector(null, generator.GetBiome(o.x + x * edge, o.z + z * edge)))).ToArray();
        return true;
    }
    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];
    public void SetHeight(int x, int y, float h) => m_heights[y * (m_width + 1) + x] = h;

    internal float WorldHeight(Vector3 p)
    {
        Vector3 o = transform.position; float edge = m_width * m_scale * .5f;
        float fx = Mathf.Clamp((p.x - o.x + edge) / m_scale, 0, m_width), fz = Mathf.Clamp((p.z - o.z + edge) / m_scale, 0, m_width);
        int x = Math.Min(m_width - 1, (int)fx), z = Math.Min(m_width - 1, (int)fz);
        float tx = fx - x, tz = fz - z;
        float a = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), tx), b = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        return Mathf.Lerp(a, b, tz) + o.y;
    }
    /// <summary>The biome of the tile's nearest corner.</summary>
    internal Biome CornerBiome(Vector3 p)
    {
        Vector3 o = transform.position;
        return m_cornerBiomes[(p.z >= o.z ? 2 : 0) + (p.x >= o.x ? 1 : 0)].m_biome;
    }
    public static Biome GetBiome(Vector3 point, float oceanLevel = .02f, bool waterAlwaysOcean = false)
    {
        // oceanLevel and waterAlwaysOcean are ignored, and Ocean is never returned because the
        // rings hold none; the game uses these arguments to tell sea from land.
        var tile = ZoneSystem.instance ? ZoneSystem.instance.Tile(point) : null;
        return tile ? tile.CornerBiome(point) : WorldGenerator.instance?.GetBiome(point) ?? Biome.None;
    }
    public static Biome FindBiome(Vector3 point) => GetBiome(point, .02f, false);
    /// <summary>The Ashlands' ground is lava.</summary>
    public static float GetLava(Vector3 point) => FindBiome(point) == Biome.AshLands ? 1f : 0f;
}

/// <summary>Loads terrain zones around the player or the reference point and fills them.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f, m_zoneSize = 64f;
    public int m_activeArea = 1;
    float m_generateLocationsProgress;
    DateTime m_estimatedGenerateLocationsCompletionTime;
    public bool LocationsGenerated { get; private set; }
    readonly Dictionary<Vector2i, Heightmap> m_zones = new Dictionary<Vector2i, Heightmap>();
    readonly Dictionary<Vector2i, string> m_locations = new Dictionary<Vector2i, string>();
    readonly Dictionary<Vector2i, Vector3> m_locationPoints = new Dictionary<Vector2i, Vector3>();

    void Awake() { instance = this; Physics.Ground = TerrainHeight; }
    void Start() => GenerateLocations();
    void OnDestroy() { if (instance == this) { instance = null; Physics.Ground = p => null; } }

    /// <summary>The world's one location: Eikthyr's altar, a short walk from the spawn point.</summary>
    public void GenerateLocations()
    {
        var point = new Vector3(24f, 0, 30f);
        m_locations[Zone(point)] = "Eikthyrnir"; m_locationPoints[Zone(point)] = point;
        m_generateLocationsProgress = 1f;
        m_estimatedGenerateLocationsCompletionTime = DateTime.Now;
        LocationsGenerated = true;
    }

    internal Vector2i Zone(Vector3 p) => new Vector2i(Mathf.FloorToInt(p.x / m_zoneSize + .5f), Mathf.FloorToInt(p.z / m_zoneSize + .5f));
    internal Heightmap Tile(Vector3 p) => m_zones.TryGetValue(Zone(p), out var tile) && tile ? tile : null;
    public bool IsZoneLoaded(Vector3 p) => Tile(p);
    internal float? TerrainHeight(Vector3 p) { var tile = Tile(p); return tile ? tile.WorldHeight(p) : (float?)null; }

    void Update()
    {
        var player = Player.m_localPlayer;
        var center = player ? player.transform.position : ZNet.instance ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        var zone = Zone(center);
        for (int z = -m_activeArea; z <= m_activeArea; z++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                if (!m_zones.ContainsKey(new Vector2i(zone.x + x, zone.y + z))) CreateZone(new Vector2i(zone.x + x, zone.y + z));
    }

    void CreateZone(Vector2i id)
    {
        var root = new GameObject("Zone " + id);
        root.transform.position = new Vector3(id.x * m_zoneSize, 0, id.y * m_zoneSize);
        var tile = root.AddComponent<Heightmap>();
        tile.m_width = (int)(m_zoneSize / tile.m_scale);
        if (!tile.Generate()) { Object.Destroy(root); return; }
        m_zones[id] = tile;
        PlaceLocations(id, root.transform.position, root.transform);
        PlaceVegetation(id, root.transform.position, root.transform, tile);
    }

    void PlaceLocations(Vector2i zoneID, Vector3 zoneCenterPos, Transform parent)
    {
        if (!m_locations.TryGetValue(zoneID, out var name) || !ZNetScene.instance) return;
        var point = m_locationPoints[zoneID];
        point.y = TerrainHeight(point) ?? point.y;
        var proxy = Object.Instantiate(ZNetScene.instance.GetPrefab("LocationProxy"), point, Quaternion.identity);
        proxy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, name.GetStableHashCode());
        Object.Instantiate(ZNetScene.instance.GetPrefab(name), proxy.transform, false);
    }

    /// <summary>Two trees of the zone's biome at points chosen by the zone.</summary>
    void PlaceVegetation(Vector2i zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap)
    {
        if (!ZNetScene.instance) return;
        var random = new System.Random(zoneID.GetHashCode());
        for (int i = 0; i < 2; i++)
        {
            var p = zoneCenterPos + new Vector3(random.Next(-28, 28), 0, random.Next(-28, 28));
            var biome = Heightmap.FindBiome(p);
            var prefab = ZNetScene.instance.GetPrefab(biome == Heightmap.Biome.Swamp ? "SwampTree1" : biome == Heightmap.Biome.Plains ? "Birch1" :
                biome == Heightmap.Biome.Mistlands ? "YggaShoot1" : biome == Heightmap.Biome.AshLands ? "AshlandsTree1" : "FirTree");
            p.y = hmap.WorldHeight(p);
            Object.Instantiate(prefab, p, Quaternion.identity).transform.SetParent(parent, true);
        }
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        var h = TerrainHeight(p);
        height = h ?? 0f;
        return h.HasValue;
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Tile(p);
        biome = Heightmap.FindBiome(p); biomeArea = Heightmap.BiomeArea.Median; normal = Vector3.up;
        if (!hmap) return;
        float here = hmap.WorldHeight(p), east = TerrainHeight(p + Vector3.right) ?? here, north = TerrainHeight(p + Vector3.forward) ?? here;
        normal = Vector3.Cross(new Vector3(0, north - here, 1), new Vector3(1, east - here, 0)).normalized;
        p.y = here;
    }

    /// <summary>A point is blocked where a solid box other than ground stands over it.</summary>
    public bool IsBlocked(Vector3 p) => Physics.Raycast(new Vector3(p.x, p.y + 50f, p.z), Vector3.down, out RaycastHit hit, 60f,
        ~(1 << LayerMask.NameToLayer("terrain")), QueryTriggerInteraction.Ignore);
}

/// <summary>Grass patches around the player.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_grassPatchSize = 10f;
    readonly Dictionary<Vector2Int, GameObject> m_patches = new Dictionary<Vector2Int, GameObject>();
    void Awake() => instance = this;
    public Vector3 GetVegPatchCenter(Vector2Int p) => new Vector3(p.x * m_grassPatchSize, 0, p.y * m_grassPatchSize);
    void Update()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var pos = player.transform.position;
        int px = Mathf.FloorToInt(pos.x / m_grassPatchSize), pz = Mathf.FloorToInt(pos.z / m_grassPatchSize);
        for (int z = -2; z <= 2; z++)
            for (int x = -2; x <= 2; x++)
            {
                var patch = new Vector2Int(px + x, pz + z);
                if (!m_patches.ContainsKey(patch)) m_patches[patch] = GeneratePatch(pos, patch);
            }
    }
    public GameObject GeneratePatch(Vector3 camPos, Vector2Int p)
    {
        // Returns an empty object with no grass on it, and patches are never removed as the player
        // moves on; the game builds grass meshes here and drops distant patches.
        var grass = new GameObject("Grass patch");
        grass.transform.position = GetVegPatchCenter(p);
        grass.transform.SetParent(transform, true);
        return grass;
    }
}

/// <summary>Every 20 seconds a deer wanders in 30 m from the player.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable] public class SpawnData { public GameObject m_prefab; }
    public SpawnData m_critter = new SpawnData();
    float m_timer;
    void Update()
    {
        var player = Player.m_localPlayer;
        if (!player || !ZNetScene.instance || (m_timer += Time.deltaTime) < 20f) return;
        m_timer = 0;
        if (!m_critter.m_prefab) m_critter.m_prefab = ZNetScene.instance.GetPrefab("Deer");
        var point = player.transform.position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, 1f).normalized * 30f;
        if (ZoneSystem.instance.GetGroundHeight(point, out float height)) { point.y = height; Spawn(m_critter, point, false); }
    }
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) => Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_staminaRate = 1f;
    internal PlayerProfile m_playerProfile;
    float m_respawnWait;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool WaitingForRespawn() => !Player.m_localPlayer || Player.m_localPlayer.IsDead();

    void Update()
    {
        var player = Player.m_localPlayer;
        if (player && player.IsDead())
        {
            if ((m_respawnWait += Time.deltaTime) < 3f) return;
            m_respawnWait = 0;
            m_playerProfile.SavePlayerData(player);
            ZNetScene.instance.Destroy(player.gameObject);
            return;
        }
        if (!player && FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) SpawnPlayer(point, m_playerProfile.m_firstSpawn);
    }

    /// <summary>The world's spawn point, once its ground has loaded.</summary>
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        // Always the ground at the world origin: logout points, beds and custom spawns, which the
        // game checks first, are not used, and dt is ignored.
        usedLogoutPoint = false;
        point = Vector3.zero;
        ZNet.instance.SetReferencePosition(point);
        if (!ZoneSystem.instance.GetGroundHeight(point, out float height)) return false;
        point.y = height;
        return true;
    }

    Player SpawnPlayer(Vector3 spawnPoint, bool firstSpawn)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        if (player.GetHealth() <= 0) player.SetHealth(player.GetMaxHealth());
        if (firstSpawn) { player.m_introTimer = 3f; m_playerProfile.m_firstSpawn = false; }
        ZNet.instance.SetReferencePosition(spawnPoint);
        return player;
    }

    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// <summary>Leaves the world: the session closes, the character is saved, and the title screen loads.</summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (ZNet.instance) ZNet.instance.Shutdown(save);
        if (save) SavePlayerProfile();
        if (changeToStartScene) Host.EndOfFrame(Boot.TitleScene);
    }

    void OnApplicationQuit() { if (Player.m_localPlayer) SavePlayerProfile(); }

    public static void Pause() => Time.timeScale = 0f;
    public static void Unpause() => Time.timeScale = 1f;
}
