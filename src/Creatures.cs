/*
 * Spawns trial creatures around an origin, or at arena spawn points, and tags each one's ZDO with
 * its party, pack and kind. Remove and CleanOrphans later find creatures by those tags, and
 * CleanOrphans destroys any whose party no longer belongs to a player. SpawningKind is set only
 * while Instantiate runs, so the GiveDefaultItems prefix can narrow weapons before the kind is
 * written to the ZDO. NativeOffering holds an Eikthyr bowl's id while DelayedSpawnBoss runs.
 * AltarBossCreated copies that id onto the Eikthyr it creates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
    internal static class TrialCreatures
    {
        internal const string Tag = "OdinsTrials.Creature", BossAltar = "OdinsTrials.BossAltar", PackKey = "OdinsTrials.Pack";
        /// <summary>
        /// Indexed by kind, so order matters and duplicates are deliberate slots: 44 and 45 are
        /// Skeleton_NoArcher, 9 and 49 are Draugr, and 19 and 52 to 54 are Goblin, each given
        /// different weapons by TrialMobEquipment.
        /// </summary>
        internal static readonly string[] Prefabs =
        {
            "Greyling","Neck","Boar","Boar","Greydwarf","Skeleton",
            "Greydwarf_Shaman","Greydwarf_Elite","Troll","Draugr","Blob","Draugr_Elite",
            "Wraith","Abomination","Wolf","Hatchling","Fenring","StoneGolem",
            "Fenring_Cultist","Goblin","Deathsquito","GoblinShaman","GoblinBrute","Lox",
            "Seeker","Tick","SeekerBrute","Gjall","Charred_Twitcher","Charred_Melee",
            "Charred_Archer","Charred_Mage","Asksvin","Morgen_NonSleeping","FallenValkyrie","Volture",
            "Greydwarf_Frozen","Greydwarf_Shaman_Frozen","Ulv","BlobFrost","JotunWarrior","TrollFrost",
            "Unbjorn","Boar",
            "Skeleton_NoArcher","Skeleton_NoArcher","Greydwarf","Greydwarf_Shaman","Greydwarf_Elite","Draugr",
            "Draugr_Elite","Wolf","Goblin","Goblin","Goblin","Tick",
            "Seeker","Tick","Seeker","Charred_Melee",
            "Greydwarf_Frozen","Ulv","Elaking","Moose","ElakingMole","Barka",
            "JotunWitch"};
        /// <summary>
        /// Holds -1 except inside Spawn's Instantiate call, where it holds the kind being created.
        /// </summary>
        internal static int SpawningKind = -1;
        /// <summary>
        /// Unscaled time at which an owned tagged creature was first found with no matching player
        /// party.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> missingSince = new System.Collections.Generic.Dictionary<ZDOID, float>();
        /// <summary>
        /// Returns the nearest Eikthyr bowl within 60 m (3600 is 60 squared), or null; on a tie,
        /// the bowl found later wins because of the &lt;= test.
        /// </summary>
        internal static OfferingBowl NearAltar(Vector3 pos)
        {
            OfferingBowl found = null; float best = 3600f;
            foreach (OfferingBowl bowl in UnityEngine.Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None))
                if (IsEikthyrBowl(bowl))
                {
                    float d = (pos - bowl.transform.position).sqrMagnitude;
                    if (d <= best) { found = bowl; best = d; }
                }
            return found;
        }
        internal static bool IsEikthyrBowl(OfferingBowl bowl)
        { return bowl && bowl.m_bossPrefab && bowl.m_bossPrefab.name == "Eikthyr"; }
        /// <summary>
        /// For each roster entry that SpawnPlan marks special, asks for a path from every loaded
        /// arena offset to the origin with that prefab's agent type; the HavePath results are
        /// discarded.
        /// </summary>
        internal static void PrepareHeavyRoutes(int biome, Vector3 origin)
        {
            if (!ZNetScene.instance || !Pathfinding.instance) return;
            foreach (int[] r in SpawnPlan.Rosters[biome].Where(r=>SpawnPlan.IsSpecial(biome,r[2])))
            {
                GameObject pf = ZNetScene.instance.GetPrefab(Prefabs[r[0]]);
                BaseAI ai = pf ? pf.GetComponent<BaseAI>() : null;
                if (!ai) continue;
                foreach (Vector3 offset in ArenaPreset.SpawnOffsets)
                {
                    Vector3 p = origin + offset;
                    if (ZNetScene.instance.IsAreaReady(p)) Pathfinding.instance.HavePath(p, origin, ai.m_pathAgentType);
                }
            }
        }
        /// <summary>
        /// Tries up to 16 random points, or three passes over the arena offsets. It returns the new
        /// creature's ZDO id, or ZDOID.None if every point fails or a prefab or ZDO is missing.
        /// </summary>
        internal static ZDOID Spawn(string party, Vector3 origin, float bearing, int kind, int pack, int level = 0)
        {
            ZoneSystem zonesys = ZoneSystem.instance; ZNetScene zns = ZNetScene.instance; Player viking = Player.m_localPlayer;
            if (!zonesys || !zns || !viking || !Pathfinding.instance) return ZDOID.None;
            bool arena = ArenaWorld.Here;
            int attempts = arena ? ArenaPreset.SpawnOffsets.Length * 3 : 16;
            for (int a = 0; a < attempts; a++)
            {
                // The integer a / 4 adds a quarter turn every four attempts: attempts 0 to 3 aim
                // at the bearing ±0.38 rad, and attempts 4 to 7 aim a quarter turn further round,
                // so 16 attempts cover all four directions.
                float angle = bearing + UnityEngine.Random.Range(-0.38f, .38f) + a / 4 * Mathf.PI * .5f;
                Vector3 p = arena ? ArenaPreset.SpawnPoint(bearing, pack, a % ArenaPreset.SpawnOffsets.Length)
                    : origin + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * UnityEngine.Random.Range(21f, 35f);
                if (arena)
                {
                    // Pass 0 uses the offsets as given, pass 1 pulls them to 75% of their distance
                    // from the arena center, and pass 2 pushes them to 115%.
                    int ring = a / ArenaPreset.SpawnOffsets.Length;
                    p = ArenaFloor.Center + (p - ArenaFloor.Center) * (ring == 2 ? 1.15f : ring == 1 ? .75f : 1f);
                }
                if (!zns.IsAreaReady(p)) continue;
                zonesys.GetGroundData(ref p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea _, out Heightmap hmap);
                // Rejects unloaded ground, non-Meadows ground outside the arena, slopes with
                // normal.y below 0.79, points within 0.35 m of water level, blocked or no-monster
                // points, and points with a player within 14 m (arena) or 9 m.
                if (!hmap || (!ArenaWorld.Here && biome != Heightmap.Biome.Meadows) || normal.y < .79f || p.y <= zonesys.m_waterLevel + .35f || zonesys.IsBlocked(p) || EffectArea.IsPointInsideNoMonsterArea(p) || Player.IsPlayerInRange(p, arena ? 14f : 9f)) continue;
                // In the arena, points closer than 20 m (400 = 20 squared) that lie behind the
                // player's facing are skipped.
                if (arena && ((p - viking.transform.position).sqrMagnitude < 400f && Vector3.Dot(viking.transform.forward, p - viking.transform.position) < 0f)) continue;
                // Skips points within 8 m (64 = 8 squared) of any tamed creature.
                if (Character.GetAllCharacters().Exists(c=>c && (c.transform.position - p).sqrMagnitude < 64f && c.IsTamed())) continue;
                // Outside the arena, a Neck (kind 1) chosen for ground more than 4 m above water
                // becomes a Greyling (kind 0).
                int effective = kind == 1 && !ArenaWorld.Here && p.y > zonesys.m_waterLevel + 4f ? 0 : kind;
                GameObject prefab = zns.GetPrefab(Prefabs[effective]); if (!prefab) return ZDOID.None;
                float radius = SpawnSpacing.Radius(prefab, level > 0 ? level : SpawnPlan.NativeLevel(effective));
                if (!SpawnSpacing.Clear(p, radius)) continue;
                Pathfinding.AgentType routingType = prefab.GetComponent<BaseAI>().m_pathAgentType;
                if (!Pathfinding.instance.HavePath(p, viking.transform.position, routingType)
                    && !Pathfinding.instance.HavePath(p, origin, routingType)) continue;
                // The previous value is restored in finally, so a throwing Instantiate or a nested
                // spawn cannot leave SpawningKind set.
                int previous = SpawningKind;
                GameObject go; try { SpawningKind = effective; go = UnityEngine.Object.Instantiate(prefab, p + Vector3.up * .2f, Quaternion.identity); }
                finally { SpawningKind = previous; }
                Character ch = go.GetComponent<Character>(); ZDO z = SurvivalPlugin.Data(ch);
                // A creature without a ZDO cannot be tagged or tracked, so it is destroyed and the
                // spawn gives up.
                if (z == null) { zns.Destroy(go); return ZDOID.None; }
                SpawnSpacing.Reserve(p, radius);
                // Non-persistent ZDOs are not kept when saved; an explicit level is clamped to
                // 1..3, otherwise the kind's native level is used.
                z.Persistent = false; z.Set(Tag, party); z.Set(PackKey, pack); z.Set("OdinsTrials.MobKind", effective); ch.SetLevel(level > 0 ? Mathf.Clamp(level, 1, 3) : SpawnPlan.NativeLevel(effective));
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai) { ai.SetHuntPlayer(true); ai.Alert(); }
                return z.m_uid;
            }
            return ZDOID.None;
        }
        /// <summary>
        /// Does nothing unless the ZDO exists and carries this exact party tag. It takes ownership
        /// first, then destroys the live instance, or the bare ZDO when nothing is instantiated.
        /// </summary>
        internal static void Remove(ZDOID id, string party)
        {
            if (ZDOMan.instance == null || !ZNetScene.instance || !ZNet.instance) return;
            ZDO old = ZDOMan.instance.GetZDO(id); if (old == null || old.GetString(Tag) != party) return;
            old.SetOwner(ZNet.GetUID()); var go = ZNetScene.instance.FindInstance(id);
            if (go) ZNetScene.instance.Destroy(go); else ZDOMan.instance.DestroyZDO(old);
        }
        /// <summary>
        /// A tagged creature owned here whose party matches no player's party is timed from its
        /// first such scan, and it is removed on the first scan at least 45 s later; for example,
        /// first seen at 100 s, it goes at 145 s or after.
        /// </summary>
        internal static void CleanOrphans()
        {
            var valid = new System.Collections.Generic.HashSet<string>();
            foreach (Player p in Player.GetAllPlayers()) { ZDO z = SurvivalPlugin.Data(p); if (z != null) valid.Add(z.GetString(SurvivalPlugin.PartyKey)); }
            var seen = new System.Collections.Generic.HashSet<ZDOID>();
            var expired = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ZDOID,string>>();
            foreach (Character c in Character.GetAllCharacters())
            {
                ZDO z = SurvivalPlugin.Data(c); if (z == null || !z.IsOwner()) continue;
                // An empty tag means a creature this code did not spawn, and a matching party
                // means a valid one; either way any running timer is dropped.
                string party = z.GetString(Tag); if (party.Length == 0 || valid.Contains(party)) { missingSince.Remove(z.m_uid); continue; }
                seen.Add(z.m_uid); if (!missingSince.TryGetValue(z.m_uid, out float first)) missingSince[z.m_uid] = Time.unscaledTime;
                else if (Time.unscaledTime - first >= 45f) expired.Add(new System.Collections.Generic.KeyValuePair<ZDOID,string>(z.m_uid, party));
            }
            foreach (var dead in expired) Remove(dead.Key, dead.Value);
            // Timers for creatures not seen this scan are dropped, so a creature that unloads or
            // changes owner starts over; the keys are copied because a Dictionary cannot be
            // changed while it is enumerated.
            foreach (ZDOID id in new System.Collections.Generic.List<ZDOID>(missingSince.Keys)) if (!seen.Contains(id)) missingSince.Remove(id);
        }
    }

    /// <summary>
    /// Before default items are given, narrows the random weapon pool of trial creatures by kind.
    /// The name check skips instances whose prefab does not match the kind.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    internal static class TrialMobEquipment
    {
        private static void Prefix(Humanoid __instance, ref GameObject[] ___m_randomWeapon)
        {
            ZDO z = SurvivalPlugin.Data(__instance);
            // During Spawn the kind comes from SpawningKind; on later calls it is read back from
            // the ZDO, and -1 there means an untagged creature.
            int kind = TrialCreatures.SpawningKind >= 0 ? TrialCreatures.SpawningKind
                : (z == null ? -1 : z.GetInt("OdinsTrials.MobKind", -1));
            if (kind < 0 || !__instance.name.StartsWith(TrialCreatures.Prefabs[kind])) return;
            // Kinds 44 and 45 get only the meadows skeleton sword, and keep their own pool if that
            // prefab is missing.
            if (kind == 44 || kind == 45)
            {
                GameObject sword = ObjectDB.instance.GetItemPrefab("skeleton_sword_meadows");
                if (sword) ___m_randomWeapon = new[] { sword };
            }
            else if (kind == 9 || kind == 49)
                ___m_randomWeapon = ___m_randomWeapon.Where(o=>o && o.name.Contains("bow")==(kind==49)).ToArray();
            else if (kind == 19 || kind == 52 || kind == 53 || kind == 54)
                ___m_randomWeapon = ___m_randomWeapon.Where(o=>o && (o.name == "GoblinSpear")==(kind==52)).ToArray();
        }
    }

    /// <summary>
    /// Sets Altar to the bowl's ZDO id while DelayedSpawnBoss runs for an Eikthyr bowl, and to None
    /// for other bowls. The Finalizer restores the previous value even if the method throws.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
    internal static class NativeOffering
    {
        internal static ZDOID Altar;
        private static void Prefix(OfferingBowl __instance, ZNetView ___m_nview, out ZDOID __state)
        { __state = Altar; Altar = TrialCreatures.IsEikthyrBowl(__instance) && ___m_nview && ___m_nview.IsValid() ? ___m_nview.GetZDO().m_uid : ZDOID.None; }
        private static void Finalizer(ZDOID __state) { Altar = __state; }
    }
    /// <summary>
    /// Marks an owned Eikthyr with the current altar id, which happens only when SetPatrolPoint
    /// runs while NativeOffering.Altar is set.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "SetPatrolPoint", new System.Type[0])]
    internal static class AltarBossCreated
    {
        private static void Postfix(BaseAI __instance)
        {
            if (NativeOffering.Altar == ZDOID.None) return;
            ZDO z = SurvivalPlugin.Data(__instance.GetComponent<Character>());
            if (z != null && z.IsOwner() && z.GetPrefab()==StringExtensionMethods.GetStableHashCode("Eikthyr"))
                z.Set(TrialCreatures.BossAltar, NativeOffering.Altar);
        }
    }
}
