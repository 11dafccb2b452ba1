/*
 * Runs a chain of boss arenas inside one dedicated world. There are eight stage centres on a grid,
 * and the current one gets a flat 100-unit square floor, invisible edge and foundation colliders,
 * stone walls and stage decoration. Harmony patches reshape terrain and biome answers near those
 * centres and turn off vegetation, locations, grass, wildlife spawns, lava heat and mist there,
 * but only while ArenaWorld.Here is set. ArenaStage holds the shared current-stage index and
 * transfer state. Begin starts a portal trip, Tick finishes or rolls it back on later calls, and
 * ArenaSpawnSafety then holds the arriving player on the floor for three seconds. Every ArenaFloor
 * position is read from ArenaStage.Current, so after Current changes, Close and then
 * EnsureBoundary must run to move the colliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using OdinsTrials;

namespace OdinsTrials
{
    /// <summary>
    /// Added to the player after arrival for a short window. On each physics step it overwrites the
    /// stored fall altitude, and it pulls the player back onto the floor if they have sunk below
    /// it.
    /// </summary>
    internal sealed class ArenaSpawnSafety : MonoBehaviour
    {
        private Player player;
        /// <summary>
        /// Resolved once through reflection because the field is not public. Settle writes the
        /// player's current height into it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo altitude =
            AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// Seconds of protection left. FixedUpdate subtracts fixedDeltaTime each step and removes
        /// the component at zero or below.
        /// </summary>
        private float remaining = 3f;

        /// <summary>
        /// Reuses a component that is already there, so a repeated call restarts the three-second
        /// window rather than stacking a second copy. It also places the player right away.
        /// </summary>
        internal static void Attach(Player player)
        {
            ArenaSpawnSafety safety = player.GetComponent<ArenaSpawnSafety>()
                ?? player.gameObject.AddComponent<ArenaSpawnSafety>();
            safety.player = player;
            safety.remaining = 3f;
            Settle(player, true);
        }

        /// <summary>
        /// With place set, puts both the transform and the rigidbody at the arrival point 0.05
        /// above the floor and clears both velocities, so the two positions agree and no leftover
        /// momentum carries over. It always resets the stored altitude, whether or not it placed
        /// the player.
        /// </summary>
        internal static void Settle(Player player, bool place)
        {
            if (!player) return;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (place)
            {
                Vector3 safe = ArenaFloor.Arrival + Vector3.up * 0.05f;
                player.transform.position = safe;
                if (body)
                {
                    body.position = safe;
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            // Replace the landing altitude the teleport stored so the first
            // frame cannot measure a fall from its old high position.
            altitude.SetValue(player, player.transform.position.y);
        }

        /// <summary>
        /// Removes itself once the player is gone or dead, or the world is no longer an arena. The
        /// player is only moved when they are more than 0.2 below the floor. With Elevation 40, y =
        /// 39.7 gets moved and y = 39.9 gets only the altitude reset.
        /// </summary>
        private void FixedUpdate()
        {
            if (!player || !ArenaWorld.Here || player.IsDead())
            {
                Destroy(this);
                return;
            }
            Settle(player, player.transform.position.y < ArenaFloor.Elevation - 0.2f);
            remaining -= Time.fixedDeltaTime;
            if (remaining <= 0f) Destroy(this);
        }
    }

    /// <summary>
    /// Within 60 units (square distance) of any stage centre, lava reads as zero and the original
    /// method is skipped. That covers the 50-unit half-floor with 10 units to spare.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetLava))]
    internal static class ArenaNoTerrainLava
    {
        private static bool Prefix(Vector3 __0, ref float __result)
        {
            if (!ArenaWorld.Here || ArenaStage.ArenaDistance(__0) > 60f)
                return true;
            __result = 0f;
            return false;
        }
    }

    // Skip lava heat for players inside an arena.
    [HarmonyPatch(typeof(Character), "UpdateLava")]
    internal static class ArenaNoAmbientHeat
    {
        /// <summary>
        /// Returning false skips UpdateLava. That only happens for players within 60 units of a
        /// stage centre; every other character runs the original.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return !ArenaWorld.Here || !(__instance is Player) ||
                   ArenaStage.ArenaDistance(__instance.transform.position) > 60f;
        }
    }

    // Inside an arena no position counts as being in mist.
    [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.IsInMist))]
    internal static class ArenaMistVisibility
    {
        /// <summary>
        /// Uses the same 60-unit square around every stage centre as the lava patches.
        /// </summary>
        private static bool Prefix(Vector3 __0, ref bool __result)
        {
            if (!ArenaWorld.Here || ArenaStage.ArenaDistance(__0) > 60f)
                return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Geometry of the current stage's floor. Each property below reads ArenaStage.Current again
    /// every time it is used, so all of them move together when the stage changes.
    /// </summary>
    internal static class ArenaFloor
    {
        /// <summary>
        /// Half-width of the floor, making it 100 units square. The edge colliders sit 0.25 beyond
        /// it.
        /// </summary>
        internal const float Half = 50f;
        /// <summary>
        /// Root for the colliders, stone walls and decoration. Close destroys it, and
        /// EnsureBoundary only builds a new one when this is empty.
        /// </summary>
        private static GameObject walls;
        internal static float Elevation => Center.y;
        internal static Vector3 Center => ArenaStage.Position(ArenaStage.Current);
        /// <summary>
        /// 15 units toward -z from the centre. Players arrive here, and the boss spawns 47 units
        /// away across the floor.
        /// </summary>
        internal static Vector3 Arrival => Center + Vector3.back * 15f;

        /// <summary>
        /// Square (Chebyshev) distance measured in x and z only, so distances of equal value form
        /// squares around the centre.
        /// </summary>
        internal static float Distance(Vector3 p) => Mathf.Max(Mathf.Abs(p.x - Center.x), Mathf.Abs(p.z - Center.z));

        /// <summary>
        /// Blends from floor height to the terrain's own height. At a square distance of 50 or less
        /// it returns Elevation, at 62 or more it returns native, and it is linear in between. At
        /// distance 56, InverseLerp gives 0.5, so the result is halfway between the two.
        /// </summary>
        internal static float Sample(float x, float z, float native)
        {
            float distance = Mathf.Max(Mathf.Abs(x - Center.x), Mathf.Abs(z - Center.z));
            return Mathf.Lerp(Elevation, native, Mathf.InverseLerp(Half, 62f, distance));
        }

        /// <summary>
        /// Skips a tile when even its nearest edge is farther than 62 from the centre. GetHeight
        /// and SetHeight work relative to the tile origin, so origin.y is added before Sample and
        /// taken off again afterwards.
        /// </summary>
        internal static void Level(Heightmap tile)
        {
            Vector3 origin = tile.transform.position;
            float edge = tile.m_width * tile.m_scale * 0.5f;
            if (Distance(origin) > 62f + edge) return;

            // Both loops run up to m_width inclusive, which covers the vertices on both edges of
            // the tile. Vertices beyond 62 keep their height.
            for (int row = 0; row <= tile.m_width; row++)
            {
                for (int column = 0; column <= tile.m_width; column++)
                {
                    float x = origin.x - edge + column * tile.m_scale;
                    float z = origin.z - edge + row * tile.m_scale;
                    if (Mathf.Max(Mathf.Abs(x - Center.x), Mathf.Abs(z - Center.z)) > 62f)
                        continue;
                    float native = tile.GetHeight(column, row) + origin.y;
                    tile.SetHeight(column, row, Sample(x, z, native) - origin.y);
                }
            }
        }

        /// <summary>
        /// Records whether the stone walls were built, so later EnsureBoundary calls do not build
        /// them again. Close resets it.
        /// </summary>
        private static bool _stoneBuilt;
        /// <summary>
        /// Can be called again. When the root already exists it only retries the stone step. Walls
        /// 0 and 1 sit at x = ±50.25 and run along z; walls 2 and 3 sit at z = ±50.25. Each is 7
        /// tall with its centre at 3.5, so its base is at floor level. Each is 101 long, so
        /// neighbouring walls overlap at the corners.
        /// </summary>
        internal static void EnsureBoundary()
        {
            if (walls) { EnsureStone(); return; }
            walls = new GameObject("Odin's Trials - 100m arena bounds");
            walls.transform.position = Center;
            for (int wall = 0; wall < 4; wall++)
            {
                GameObject side = new GameObject("Arena edge");
                side.transform.SetParent(walls.transform, false);
                bool northSouth = wall < 2;
                float direction = wall % 2 == 0 ? 1f : -1f;
                side.transform.localPosition = new Vector3(
                    northSouth ? direction * (Half + 0.25f) : 0f,
                    3.5f,
                    northSouth ? 0f : direction * (Half + 0.25f));
                side.AddComponent<BoxCollider>().size = northSouth
                    ? new Vector3(0.5f, 7f, 2f * Half + 1f)
                    : new Vector3(2f * Half + 1f, 7f, 0.5f);
            }

            // A 1-unit-thick slab centred 0.55 below the floor, so its top is at -0.05. It is on
            // the terrain layer and keeps the player from falling through if the heightmap is not
            // level yet.
            GameObject foundation = new GameObject("Arena safety foundation");
            foundation.layer = LayerMask.NameToLayer("terrain");
            foundation.transform.SetParent(walls.transform, false);
            foundation.transform.localPosition = new Vector3(0f, -0.55f, 0f);
            foundation.AddComponent<BoxCollider>().size = new Vector3(2f * Half, 1f, 2f * Half);

            EnsureStone();
            // Pushes the new collider transforms into physics now, so raycasts such as
            // TrySpawnPoint can hit them before the next simulation step.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Needs ZNetScene. Once the stone walls exist, a call only rebuilds the altars, which
        /// replace their old group. If ArenaStoneWalls.Build fails, _stoneBuilt stays false and the
        /// next EnsureBoundary call tries again.
        /// </summary>
        private static void EnsureStone()
        {
            if (!ZNetScene.instance) return;
            if (_stoneBuilt) { ArenaAltars.Build(walls.transform); return; }
            GameObject stone = ZNetScene.instance.GetPrefab("stone_wall_4x2");
            if (!stone) return;
            _stoneBuilt = ArenaStoneWalls.Build(walls.transform, stone);
            if (_stoneBuilt)
            {
                ArenaStage.Decorate(walls.transform);
                ArenaAltars.Build(walls.transform);
            }
        }

        /// <summary>
        /// Casts a ray 3 units long from 2 units above Arrival, so it reaches 1 unit below the
        /// floor. It succeeds only on a near-flat hit (normal y of 0.9 or more) within 0.15 of
        /// Elevation. On failure, point still holds the default Arrival plus 0.05.
        /// </summary>
        internal static bool TrySpawnPoint(out Vector3 point)
        {
            point = Arrival + Vector3.up * 0.05f;
            if (!Physics.Raycast(Arrival + Vector3.up * 2f, Vector3.down, out RaycastHit hit,
                                  3f, ~0, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.9f || Mathf.Abs(hit.point.y - Elevation) > 0.15f)
                return false;
            point.y = hit.point.y + 0.05f;
            return true;
        }

        /// <summary>
        /// Unity's Destroy waits until the end of the frame, but walls is cleared at once. A
        /// following EnsureBoundary therefore builds a new root at the current Center, even in the
        /// same frame.
        /// </summary>
        internal static void Close() { if (walls) UnityEngine.Object.Destroy(walls); walls = null; _stoneBuilt = false; }

        /// <summary>
        /// Places the boss 32 units toward +z and 0.5 up, facing -z toward the arrival side. It
        /// returns ZDOID.None when the scene is missing, the area is not ready or the prefab is not
        /// found. If the new instance has no ZDO, it is destroyed and None is returned. phase, when
        /// given, replaces the current stage's prefab name.
        /// </summary>
        internal static ZDOID SpawnBoss(string run, string phase = null)
        {
            ZNetScene scene = ZNetScene.instance;
            Vector3 point = Center + Vector3.forward * 32f + Vector3.up * 0.5f;
            if (!scene || !scene.IsAreaReady(point)) return ZDOID.None;
            GameObject prefab = scene.GetPrefab(phase ?? ArenaStage.BossPrefabs[ArenaStage.Current]);
            if (!prefab) return ZDOID.None;
            GameObject boss = UnityEngine.Object.Instantiate(prefab, point,
                Quaternion.LookRotation(Vector3.back));
            ZDO zdo = SurvivalPlugin.Data(boss.GetComponent<Character>());
            if (zdo == null) { scene.Destroy(boss); return ZDOID.None; }
            Character character = boss.GetComponent<Character>();
            character.m_boss = true;
            LateBossRewards.Prepare(character);
            // The run tag ties the boss to this run. The ZDO is marked non-persistent.
            zdo.Set(TrialCreatures.Tag, run);
            zdo.Persistent = false;
            BaseAI ai = boss.GetComponent<BaseAI>();
            if (ai)
            {
                ai.SetHuntPlayer(true);
                ai.Alert();
            }
            return zdo.m_uid;
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Generate))]
    internal static class ArenaTerrain
    {
        /// <summary>
        /// Runs only after a successful Generate on a tile that reaches the current floor's blend
        /// area. All corner biomes are set to the one sector found at the tile centre. The field is
        /// given a new cloned array rather than having the existing one changed in place.
        /// </summary>
        private static void Postfix(Heightmap __instance, bool __result,
            bool ___m_isDistantLod, ref BiomeSector[] ___m_cornerBiomes)
        {
            if (!__result || !ArenaWorld.Here) return;
            float edge = __instance.m_width * __instance.m_scale * 0.5f;
            if (ArenaFloor.Distance(__instance.transform.position) > 62f + edge)
                return;
            ArenaFloor.Level(__instance);
            if (___m_cornerBiomes == null) return;
            BiomeSector[] clone = (BiomeSector[])___m_cornerBiomes.Clone();
            for (int corner = 0; corner < clone.Length; corner++)
                clone[corner] = ArenaStage.Sector(__instance.transform.position.x,
                    __instance.transform.position.z);
            ___m_cornerBiomes = clone;
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetBiome),
        new Type[] { typeof(Vector3), typeof(float), typeof(bool) })]
    internal static class ArenaBiome
    {
        // Within the 50-unit half-floor of the current stage, the biome comes from ArenaStage's
        // region grid rather than the world generator.
        private static bool Prefix(Vector3 __0, ref Heightmap.Biome __result)
        {
            if (!ArenaWorld.Here || ArenaFloor.Distance(__0) > ArenaFloor.Half)
                return true;
            __result = ArenaStage.Biome(__0.x, __0.z);
            return false;
        }
    }

    // The arena is floor plus an encircling boundary. Do not let the ordinary
    // overworld vegetation, grass and location systems mix other biomes into it.
    [HarmonyPatch]
    internal static class EmptyArenaZones
    {
        /// <summary>
        /// Both ZoneSystem methods share the Prefix below.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
            yield return AccessTools.Method(typeof(ZoneSystem), "PlaceLocations");
        }

        /// <summary>
        /// Skips the call when its second argument lies within 82 units of any stage centre.
        /// </summary>
        private static bool Prefix(Vector3 __1) => !ArenaWorld.Here || ArenaStage.ArenaDistance(__1) > 82f;
    }

    [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GeneratePatch))]
    internal static class ClearArenaGrass
    {
        /// <summary>
        /// The limit adds half a grass patch to the half-floor, so any patch whose centre is close
        /// enough to reach the floor is skipped. With a patch size of 10 the limit is 55.
        /// </summary>
        private static bool Prefix(ClutterSystem __instance, Vector2Int __1)
        {
            return !ArenaWorld.Here || ArenaStage.ArenaDistance(__instance.GetVegPatchCenter(__1)) >
                   ArenaFloor.Half + __instance.m_grassPatchSize * 0.5f;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    internal static class ArenaWildlife
    {
        /// <summary>
        /// In an arena world every spawn is skipped, wherever it is.
        /// </summary>
        private static bool Prefix(Vector3 __1) => !ArenaWorld.Here;
    }

    // In an arena world no overworld locations are generated; report completion at once.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations))]
    internal static class ArenaLocations
    {
        /// <summary>
        /// Marks generation as finished with progress 1 and a completion time of now. It sets
        /// LocationsGenerated through its property setter by reflection, then skips the original.
        /// </summary>
        private static bool Prefix(ZoneSystem __instance, ref float ___m_generateLocationsProgress,
            ref System.DateTime ___m_estimatedGenerateLocationsCompletionTime)
        {
            if (!ArenaWorld.Here) return true;
            ___m_generateLocationsProgress = 1f;
            ___m_estimatedGenerateLocationsCompletionTime = System.DateTime.Now;
            AccessTools.PropertySetter(typeof(ZoneSystem), "LocationsGenerated")
                .Invoke(__instance, new object[] { true });
            ZLog.Log("Odin's Trials: arena location generation complete (no overworld locations).");
            return false;
        }
    }

    /// <summary>
    /// Eight offsets at 45° steps on a ring of about 32 units (23 ≈ 32·cos 45°). Index 0 is +z and
    /// index 2 is +x.
    /// </summary>
    internal static class ArenaPreset
    {
        internal const string Seed = "OTMeadow1";
        internal const string Name = "Meadows World 1";
        internal static readonly Vector3[] SpawnOffsets =
        {
            new Vector3(0, 0, 32), new Vector3(23, 0, 23), new Vector3(32, 0, 0),
            new Vector3(23, 0, -23), new Vector3(0, 0, -32),
            new Vector3(-23, 0, -23), new Vector3(-32, 0, 0), new Vector3(-23, 0, 23)
        };

        /// <summary>
        /// Rounds the bearing to the nearest of eight 45° sectors. C# % can return a negative
        /// number, so 8 is added: -π/4 gives -1, which becomes 7. Attempts spread out on
        /// alternating sides: 0→0, 1→+1, 2→-1, 3→+2, 4→-2. For a bearing of π/2 at attempt 2,
        /// compass 2 plus shift -1 gives ring 1, the offset (23, 0, 23).
        /// </summary>
        internal static Vector3 SpawnPoint(float bearing, int pack, int attempt)
        {
            int compass = (int)Math.Round(bearing / (Math.PI / 4.0)) % 8;
            compass = (compass + 8) % 8;
            int shift = attempt == 0 ? 0 : ((attempt + 1) / 2) *
                                         (attempt % 2 == 1 ? 1 : -1);
            int ring = (compass + shift + SpawnOffsets.Length) % SpawnOffsets.Length;
            return ArenaFloor.Center + SpawnOffsets[ring];
        }
    }

    /// <summary>
    /// Stage index 0 to 7 indexes every array here. Centres are 1536 units apart, and each owns a
    /// 768-unit square region (±384) on the region grid.
    /// </summary>
    internal static class ArenaStage
    {
        internal const int LastStage = 7;
        /// <summary>
        /// Shared current stage. Position clamps it, but Name and BossName index the arrays
        /// directly.
        /// </summary>
        internal static int Current;
        /// <summary>
        /// Set by Begin and cleared when Tick completes the trip or Rollback runs. While it is set,
        /// Begin refuses to start another trip.
        /// </summary>
        internal static bool Transferring;
        internal static readonly Vector3 Meadows = new Vector3(512f, 40f, 512f);
        internal static readonly Vector3 Forest = new Vector3(2048f, 40f, 512f);
        internal static readonly Vector3 Swamp = new Vector3(3584f, 40f, 512f);
        /// <summary>
        /// Mountains and Deep North sit at 200, matching the plateau that Height returns around
        /// them.
        /// </summary>
        internal static readonly Vector3 Mountains = new Vector3(5120f, 200f, 512f);
        internal static readonly Vector3 Plains = new Vector3(6656f, 40f, 512f);
        internal static readonly Vector3 Mistlands = new Vector3(512f, 40f, 2048f);
        internal static readonly Vector3 Ashlands = new Vector3(2048f, 40f, 2048f);
        internal static readonly Vector3 DeepNorth = new Vector3(3584f, 200f, 2048f);
        internal static readonly string[] Names =
        {
            "Meadows", "Black Forest", "Swamp", "Mountains", "Plains",
            "Mistlands", "Ashlands", "Deep North"
        };
        internal static readonly string[] Bosses =
        {
            "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth",
            "The Queen", "Fader", "The Frozen King"
        };
        /// <summary>
        /// Prefab names that SpawnBoss looks up in ZNetScene, kept in the same order as Bosses.
        /// </summary>
        internal static readonly string[] BossPrefabs =
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
            "SeekerQueen", "Fader", "FrozenKing"
        };
        private static readonly Vector3[] positions =
        {
            Meadows, Forest, Swamp, Mountains, Plains, Mistlands, Ashlands, DeepNorth
        };
        private static readonly Heightmap.Biome[] biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        /// <summary>
        /// One BiomeSector per biome, built once and kept in the same order as biomes, so Region's
        /// index selects both.
        /// </summary>
        private static readonly BiomeSector[] sectors = biomes
            .Select(biome => new BiomeSector((AltBiomeWorldData)null, biome)).ToArray();
        private static GameObject portal;
        /// <summary>
        /// Unscaled start time of the current trip, used for Tick's 20-second limit.
        /// </summary>
        private static float started;
        /// <summary>
        /// Stage to return to if Rollback runs.
        /// </summary>
        private static int previous;

        internal static Vector3 Position(int stage) => positions[Math.Max(0, Math.Min(LastStage, stage))];
        /// <summary>
        /// Clamped, so at the last stage it names that stage again.
        /// </summary>
        internal static string NextName => Names[Math.Min(LastStage, Current + 1)];
        private static bool Inside(float x, float z, Vector3 c)
            => Math.Abs(x - c.x) <= 384f &&
               Math.Abs(z - c.z) <= 384f;
        internal static bool IsPlains(float x, float z) => Inside(x, z, Plains);
        internal static bool IsMountain(float x, float z) => Inside(x, z, Mountains);
        internal static bool IsSwamp(float x, float z) => Inside(x, z, Swamp);
        internal static bool IsForest(float x, float z) => Inside(x, z, Forest);
        /// <summary>
        /// Returns 200 within 384 of the Mountains or Deep North centre and falls linearly to 40 at
        /// 512. At distance 448, InverseLerp gives 0.5 and the height is 120.
        /// </summary>
        internal static float Height(float x, float z)
        {
            float distance = Math.Min(Math.Max(Math.Abs(x - Mountains.x),
                Math.Abs(z - Mountains.z)), Math.Max(Math.Abs(x - DeepNorth.x),
                Math.Abs(z - DeepNorth.z)));
            if (distance <= 384f) return 200f;
            return Mathf.Lerp(200f, 40f, Mathf.InverseLerp(384f, 512f, distance));
        }
        /// <summary>
        /// Stage 0 is the fallback, so any point outside the other seven squares counts as Meadows,
        /// including points far from every centre.
        /// </summary>
        private static int Region(float x, float z)
        {
            for (int stage = 1; stage < positions.Length; stage++)
                if (Inside(x, z, positions[stage])) return stage;
            return 0;
        }
        internal static Heightmap.Biome Biome(float x, float z) => biomes[Region(x, z)];
        internal static BiomeSector Sector(float x, float z) => sectors[Region(x, z)];
        internal static string Name => Names[Current];
        internal static string BossName => Bosses[Current];
        /// <summary>
        /// Takes the nearest of all eight centres, not only the current one, so the patches that
        /// use it apply around every arena.
        /// </summary>
        internal static float ArenaDistance(Vector3 p) => positions.Min(c => Distance(p, c));
        private static float Distance(Vector3 p, Vector3 c) =>
            Mathf.Max(Mathf.Abs(p.x - c.x), Mathf.Abs(p.z - c.z));

        /// <summary>
        /// Only one portal at a time. It is placed 22 units toward -z, 7 beyond Arrival. The ZDO
        /// flag is what IsPortal checks, and WearNTear is disabled on it.
        /// </summary>
        internal static void OpenPortal()
        {
            if (portal || !ZNetScene.instance) return;
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (!prefab) return;
            portal = UnityEngine.Object.Instantiate(prefab,
                Position(Current) + new Vector3(0f, 0f, -22f), Quaternion.identity);
            ZNetView view = portal.GetComponent<ZNetView>();
            view.GetZDO().Set("OdinsTrials.StagePortal", true);
            view.GetZDO().Persistent = false;
            WearNTear structure = portal.GetComponent<WearNTear>();
            if (structure) structure.enabled = false;
        }

        internal static bool IsPortal(TeleportWorld gate)
        {
            ZNetView view = gate ? gate.GetComponent<ZNetView>() : null;
            return ArenaWorld.Here && view && view.IsValid() &&
                   view.GetZDO().GetBool("OdinsTrials.StagePortal", false);
        }

        /// <summary>
        /// Refuses while a trip is already under way, for anyone but the living local player, when
        /// the session may not advance, while rewards are pending, or when PrepareTravel fails.
        /// Current is increased and the boundary rebuilt before the teleport, so the colliders
        /// already wait at the destination. A true result only means the trip has started; Tick
        /// finishes it.
        /// </summary>
        internal static bool Begin(Player player)
        {
            SurvivalPlugin mod = SurvivalPlugin.Instance;
            if (Transferring || !player || player != Player.m_localPlayer || !mod ||
                !mod.Active || !mod.Session.CanEnterNext || player.IsDead()) return false;
            if (mod.Progress.Pending > 0)
            {
                SurvivalPlugin.Notice("Choose your remaining rewards before entering the next stage.");
                return false;
            }
            if (!RunContinuation.PrepareTravel()) return false;
            Transferring = true;
            started = Time.unscaledTime;
            previous = Current;
            Current++;
            ArenaFloor.Close();
            ArenaFloor.EnsureBoundary();
            if (!player.TeleportTo(ArenaFloor.Arrival + Vector3.up * 0.05f, Quaternion.identity, true))
            {
                Rollback();
                return false;
            }
            SurvivalPlugin.Notice("Travelling to " + Name + ". Your level and rewards carry over.");
            return true;
        }

        /// <summary>
        /// Puts back the previous stage, rebuilds its boundary and releases the travel preparation.
        /// </summary>
        private static void Rollback()
        {
            Transferring = false;
            Current = previous;
            ArenaFloor.Close();
            ArenaFloor.EnsureBoundary();
            RunContinuation.FinishTravel();
        }

        /// <summary>
        /// Keeps the protection and supplies in place on every call. With no trip under way, it
        /// opens the portal once advancing is allowed. A trip ends when the player is within 10
        /// units of Arrival and the area is ready. After 20 unscaled seconds without that, it rolls
        /// back instead.
        /// </summary>
        internal static void Tick(SurvivalPlugin mod)
        {
            MountainProtection.Ensure(mod);
            ArenaSupplies.Ensure(mod);
            if (!Transferring)
            {
                if (mod.Active && mod.Session.CanEnterNext) OpenPortal();
                return;
            }
            Player player = mod.Viking;
            if (!player || player.IsDead()) { Rollback(); return; }
            // Nothing is checked while the teleport is still running.
            if (player.IsTeleporting()) return;
            if (Vector3.Distance(player.transform.position, ArenaFloor.Arrival) < 10f &&
                ZNetScene.instance.IsAreaReady(Position(Current)))
            {
                ArenaSpawnSafety.Attach(player);
                mod.Session.EnterNext();
                Transferring = false;
                if (portal) ZNetScene.instance.Destroy(portal);
                portal = null;
                RunContinuation.FinishTravel();
            }
            else if (Time.unscaledTime - started > 20f)
            {
                Rollback();
                // Runs after Rollback has restored Current, so the player is placed at the
                // previous stage's arrival point.
                ArenaSpawnSafety.Attach(player);
                SurvivalPlugin.Notice("Portal travel did not complete. Try the portal again.");
            }
        }

        internal static void RemovePortal()
        {
            if (portal && ZNetScene.instance) ZNetScene.instance.Destroy(portal);
            portal = null;
        }

        /// <summary>
        /// Clears the portal, supplies, protection and transfer state, and returns to stage 0. The
        /// floor is not closed here.
        /// </summary>
        internal static void Close()
        {
            RemovePortal();
            ArenaSupplies.Clear();
            MountainProtection.Clear();
            Transferring = false;
            Current = 0;
        }

        /// <summary>
        /// Does nothing at stage 0. Stage 5 gets a demister with an 85-unit force field and mist
        /// banks, and stage 6 gets embers. Every other stage gets only the tree ring.
        /// </summary>
        internal static void Decorate(Transform root)
        {
            if (Current == 0 || !ZNetScene.instance) return;
            if (Current == 5)
            {
                GameObject mistClearance = new GameObject("Arena mist clearance");
                mistClearance.transform.SetParent(root, false);
                Demister demister = mistClearance.AddComponent<Demister>();
                demister.m_forceField = mistClearance.AddComponent<ParticleSystemForceField>();
                mistClearance.GetComponent<ParticleSystemForceField>().endRange = 85f;
                ArenaMistBanks.Build(root);
            }
            if (Current == 6) ArenaAshEmbers.Build(root);
            // Stages 1 and 3 use FirTree as the fallback.
            GameObject treePrefab = ZNetScene.instance.GetPrefab(
                Current == 5 ? "YggaShoot1" : Current == 6 ? "AshlandsTree1" : Current == 4 ? "Birch1" :
                Current == 2 ? "SwampTree1" : "FirTree");
            if (!treePrefab) return;
            // A low ring hides each stage edge while keeping combat space clear,
            // and its materials belong to that stage's overworld biome.
            for (int tree = 0; tree < 16; tree++)
            {
                // Sixteen clumps at 22.5° steps, 46 units out, so they stand just inside the
                // 50.25-unit edge colliders. Turning each one by 137° makes neighbours look
                // different.
                float angle = tree * Mathf.PI / 8f;
                GameObject clump = new GameObject(Current >= 5 ? Name + " border" : Current == 4 ? "Plains birch" :
                    Current == 3 ? "Mountain fir" : Current == 2 ? "Swamp tree" :
                    "Black Forest fir");
                clump.transform.SetParent(root, false);
                clump.transform.localPosition = new Vector3(
                    Mathf.Sin(angle) * 46f, 0f, Mathf.Cos(angle) * 46f);
                clump.transform.localRotation = Quaternion.Euler(0f, tree * 137f, 0f);
                ArenaVisuals.Geometry(treePrefab.transform, clump.transform, false);
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class StagePortalTravel
    {
        /// <summary>
        /// Stage portals skip the original teleport and start a stage trip instead.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player __0)
        {
            if (!ArenaStage.IsPortal(__instance)) return true;
            ArenaStage.Begin(__0);
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.TargetFound))]
    internal static class StagePortalTarget
    {
        /// <summary>
        /// Claims a target exists, so a stage portal behaves as connected without a partner.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, ref bool __result)
        {
            if (!ArenaStage.IsPortal(__instance)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.HaveTarget))]
    internal static class StagePortalConnection
    {
        /// <summary>
        /// Same reasoning as StagePortalTarget.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, ref bool __result)
        {
            if (!ArenaStage.IsPortal(__instance)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class StagePortalLabel
    {
        private static bool Prefix(TeleportWorld __instance, ref string __result)
        {
            if (!ArenaStage.IsPortal(__instance)) return true;
            __result = ArenaStage.NextName + "\n[<color=yellow><b>E</b></color>] Enter next stage";
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class StagePortalInteract
    {
        /// <summary>
        /// When the second boolean argument is true, it returns false without starting a trip.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (!ArenaStage.IsPortal(__instance)) return true;
            __result = !__1 && ArenaStage.Begin(__0 as Player);
            return false;
        }
    }

    /// <summary>
    /// Holds the meshes built at runtime by ArenaVisuals.Box and destroys them together with the
    /// component.
    /// </summary>
    internal sealed class ArenaStoneMeshes : MonoBehaviour
    {
        internal readonly List<Mesh> Owned = new List<Mesh>();
        private void OnDestroy()
        {
            foreach (Mesh mesh in Owned) if (mesh) Destroy(mesh);
            Owned.Clear();
        }
    }

    /// <summary>
    /// Copies of a prefab's meshes for the arena's decoration: visual only, with no colliders.
    /// </summary>
    internal static class ArenaVisuals
    {
        /// <summary>
        /// Takes every MeshFilter that has a mesh and a MeshRenderer. Inactive ones are included
        /// only when includeInactive is set. Meshes and materials are assigned as shared
        /// references.
        /// </summary>
        internal static void Geometry(Transform prefab, Transform parent, bool includeInactive)
        {
            foreach (MeshFilter source in prefab.GetComponentsInChildren<MeshFilter>(true)
                     .Where(m => m.sharedMesh && m.GetComponent<MeshRenderer>() &&
                                 (includeInactive || m.gameObject.activeSelf)))
            {
                GameObject child = new GameObject("Fir mesh");
                child.transform.SetParent(parent.transform, false);
                // Each mesh keeps its pose relative to the prefab root, so the copy matches
                // the prefab under the parent.
                child.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
                child.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
                // Scale is read from the prefab-relative matrix, so scaling along the child chain
                // is included.
                child.transform.localScale = (prefab.transform.worldToLocalMatrix *
                                              source.transform.localToWorldMatrix).lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
            }
        }

        /// <summary>
        /// 36 indices, 12 triangles, indexing the eight vertices that Box builds from the bits of
        /// i: bit 4 chooses x, bit 2 chooses y and bit 1 chooses z.
        /// </summary>
        private static readonly int[] faces =
        {
            0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1,
            2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3
        };

        /// <summary>
        /// A box of the given size centred on position, with a mesh of its own that the owner destroys
        /// with itself.
        /// </summary>
        internal static GameObject Box(Transform parent, string name, Vector3 position, Vector3 size, ArenaStoneMeshes owner)
        {
            Vector3 half = size * 0.5f;
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3(
                (i & 4) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 1) == 0 ? -half.z : half.z)).ToArray();
            mesh.triangles = faces;
            // Sets bounds from the new vertices, which rendering uses to decide visibility.
            mesh.RecalculateBounds();
            owner.Owned.Add(mesh);
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>();
            return part;
        }

        /// <summary>
        /// Replaces the group of this name under root with a new, empty one that owns its meshes.
        /// </summary>
        internal static ArenaStoneMeshes Group(Transform root, string name)
        {
            Transform old = root.Find(name);
            if (old)
            {
                // Detached first, so the new group is the only one under root before Destroy ends
                // the frame.
                old.SetParent(null, false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            GameObject group = new GameObject(name);
            group.transform.SetParent(root, false);
            return group.AddComponent<ArenaStoneMeshes>();
        }
    }

    /// <summary>
    /// Two stone altars flanking the point where the boss enters, 32 units north of the centre.
    /// </summary>
    internal static class ArenaAltars
    {
        /// <summary>
        /// Places the altars at x = ±6 on the line z = 32, where SpawnBoss puts the boss. They use
        /// the stone wall prefab scaled to 0.5 × 0.6 × 1.
        /// </summary>
        internal static void Build(Transform root)
        {
            GameObject stone = ZNetScene.instance ? ZNetScene.instance.GetPrefab("stone_wall_4x2") : null;
            if (!stone) return;
            // Each call replaces the altars built before.
            Transform group = ArenaVisuals.Group(root, "Arena altars").transform;
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject altar = new GameObject("Arena altar");
                altar.transform.SetParent(group, false);
                altar.transform.localPosition = new Vector3(side * 6f, 0f, 32f);
                altar.transform.localScale = new Vector3(0.5f, 0.6f, 1f);
                ArenaVisuals.Geometry(stone.transform, altar.transform, false);
            }
        }
    }

    /// <summary>
    /// Banks of mist along the outside of the four walls, so the Mistlands edge fades from view.
    /// </summary>
    internal static class ArenaMistBanks
    {
        /// <summary>
        /// Uses the same side pattern as the edge colliders. Each bank is centred 58 out and 8
        /// thick, so it spans 54 to 62, outside the 50.25 edge. At 124 long, the banks meet at the
        /// corners.
        /// </summary>
        internal static void Build(Transform root)
        {
            ArenaStoneMeshes banks = ArenaVisuals.Group(root, "Arena mist banks");
            for (int side = 0; side < 4; side++)
            {
                bool northSouth = side < 2;
                float edge = (side % 2 == 0 ? 1f : -1f) * 58f;
                ArenaVisuals.Box(banks.transform, "Arena mist bank",
                    new Vector3(northSouth ? edge : 0f, 2f, northSouth ? 0f : edge),
                    northSouth ? new Vector3(8f, 4f, 124f) : new Vector3(124f, 4f, 8f), banks);
            }
        }
    }

    /// <summary>
    /// Embers drifting over the Ashlands floor edge: 24 small glowing motes at rising heights.
    /// </summary>
    internal static class ArenaAshEmbers
    {
        internal static void Build(Transform root)
        {
            ArenaStoneMeshes embers = ArenaVisuals.Group(root, "Arena ash embers");
            for (int ember = 0; ember < 24; ember++)
            {
                // Motes at 15° steps. Their distance cycles through 40, 44 and 48, and their
                // height through 1 to 4.
                float angle = ember * Mathf.PI / 12f, distance = 40f + ember % 3 * 4f;
                ArenaVisuals.Box(embers.transform, "Arena ember",
                    new Vector3(Mathf.Sin(angle) * distance, 1f + ember % 4, Mathf.Cos(angle) * distance),
                    Vector3.one * 0.3f, embers);
            }
        }
    }
}
