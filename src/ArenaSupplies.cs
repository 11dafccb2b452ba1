/*
 * Places five seeded supply chests per arena stage, keeps them from taking damage, and records
 * their contents into run snapshots. Each chest's ZDO carries the tag stage * 5 + slot + 1. Ensure
 * and Capture call Positions and Loot with the same seed and stage, so they agree on each slot's
 * default placement and contents. The built set decides whether Capture may fall back to freshly
 * rolled loot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials;

/// <summary>Supply chests: wooden <c>piece_chest_wood</c> chests placed around each arena stage.</summary>
internal static class ArenaSupplies
{
    /// <summary>
    /// A value above 0 under this key marks a supply chest; slots start at key 1.
    /// </summary>
    internal const string ChestTag = "OdinsTrials.SupplyChest";
    /// <summary>
    /// Holds the stages whose chests Ensure finished or MarkBuilt flagged; Clear empties it.
    /// </summary>
    private static readonly HashSet<int> built = new HashSet<int>();

    internal static readonly string[][] Potions = Enumerable.Range(0, 8).Select(SupplyPotions.Pool).ToArray();

    internal static void Clear() => built.Clear();
    internal static void MarkBuilt(int stage) => built.Add(stage);

    /// <summary>
    /// Reflects ZDOMan's private m_objectsByID dictionary so that every stored ZDO can be scanned
    /// by tag.
    /// </summary>
    private static Dictionary<ZDOID, ZDO> Stored =>
        (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);

    /// <summary>
    /// Stage 2 owns keys 11 to 15, so it takes tags above 10 and at most 15. Sorting by uid gives a
    /// stable order.
    /// </summary>
    private static ZDO[] Chests(int stage) => Stored.Values
        .Where(d => d.GetInt(ChestTag) > stage * 5 &&
                    d.GetInt(ChestTag) <= (stage + 1) * 5)
        .OrderBy(d => d.m_uid.ID).ThenBy(d => d.m_uid.UserID).ToArray();

    /// <summary>
    /// Slot i gets an angle of i * 72 degrees plus up to 39.6 degrees of jitter, and a distance of
    /// 27 to 37 from the stage centre, raised by 0.1.
    /// </summary>
    private static Vector3[] Positions(int seed, int stage)
    {
        var rng = new System.Random(seed + stage * 104729);
        var points = new Vector3[5];
        for (int i = 0; i < 5; i++)
        {
            float a = (float)((i + rng.NextDouble() * .55) * Math.PI * 2 / 5);
            float d = 27f + (float)rng.NextDouble() * 10;
            points[i] = ArenaStage.Position(stage) + new Vector3(Mathf.Sin(a) * d, .1f, Mathf.Cos(a) * d);
        }
        return points;
    }

    /// <summary>
    /// Food and potions each use their own RNG offset from the position seed. Each chest gets one
    /// food item and its slot's potions.
    /// </summary>
    private static Inventory[] Loot(int seed, int stage)
    {
        var food = SupplyFood.Roll(stage, new System.Random(seed + stage * 104729 + 7919));
        var potions = SupplyPotions.Roll(stage, new System.Random(seed + stage * 104729 + 15485863));
        var loot = new Inventory[5];
        for (int i = 0; i < 5; i++)
        {
            var inventory = loot[i] = new Inventory("Trial supplies", null, 5, 2);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab(food[i]), 1);
            foreach (string potion in potions[i]) inventory.AddItem(ObjectDB.instance.GetItemPrefab(potion), 1);
        }
        return loot;
    }

    internal static bool Protected(WearNTear wear)
    {
        if (!ArenaWorld.Here || !wear) return false;
        var view = wear.GetComponent<ZNetView>();
        return view && view.IsValid() && view.GetZDO().GetInt(ChestTag) > 0;
    }

    /// <summary>
    /// Records all five slots, even where a chest is absent. An existing chest gives its loaded
    /// inventory, or else the items saved on its ZDO, together with its stored placement. An absent
    /// chest on a stage that is not yet built gets the rolled loot. On a built stage, an absent
    /// chest is recorded as empty.
    /// </summary>
    internal static void Capture(RunSnapshot snapshot)
    {
        int stage = snapshot.Progress.BiomeStage;
        ZDO[] stored = Chests(stage);
        Vector3[] planned = Positions(snapshot.Progress.Seed, stage);
        Inventory[] fallback = null;
        for (int i = 0; i < 5; i++)
        {
            int key = stage * 5 + i + 1;
            ZDO source = stored.FirstOrDefault(d => d.GetInt(ChestTag) == key);
            var inventory = new Inventory("Trial supplies", null, 5, 2);
            Vector3 position = planned[i];
            Quaternion rotation = Quaternion.LookRotation(ArenaStage.Position(stage) - position);
            if (source != null)
            {
                GameObject loaded = ZNetScene.instance.FindInstance(source.m_uid);
                Container container = loaded ? loaded.GetComponent<Container>() : null;
                if (container) inventory = container.GetInventory();
                else
                {
                    byte[] items = source.GetByteArray(ZDOVars.s_items);
                    if (items != null) inventory.Load(new ZPackage(items));
                }
                position = source.GetPosition();
                rotation = source.GetRotation();
            }
            else if (!built.Contains(stage))
            {
                // Loot is rolled at most once per call, and only when a slot needs it.
                fallback ??= Loot(snapshot.Progress.Seed, stage);
                inventory = fallback[i];
            }

            var package = new ZPackage();
            inventory.Save(package);
            snapshot.Chests.Add(new RunChest
            {
                Key = key,
                Inventory = package.GetArray(),
                Position = RunSnapshot.Point(position),
                Rotation = RunSnapshot.RotationOf(rotation)
            });
            snapshot.RequiredItems.AddRange(inventory.GetAllItems().Select(Techniques.Prefab));
        }
    }

    internal static void Ensure(SurvivalPlugin mod)
    {
        // If any guard fails, the stage is left unbuilt, so a later call tries again.
        if (!ArenaWorld.Here || !mod.Active || ArenaStage.Transferring || !ZNetScene.instance || !ObjectDB.instance) return;
        int stage = ArenaStage.Current;
        if (built.Contains(stage)) return;
        Vector3 arena = ArenaFloor.Center;
        if (!ZNetScene.instance.IsAreaReady(arena)) return;
        var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
        if (!prefab) return;
        Vector3[] points = Positions(mod.Progress.Seed, stage);
        Inventory[] loot = Loot(mod.Progress.Seed, stage);
        // Keys that already have a ZDO are skipped, so chests are not duplicated when only some of
        // them exist.
        var present = new HashSet<int>(Chests(stage).Select(d => d.GetInt(ChestTag)));
        for (int i = 0; i < 5; i++)
        {
            Vector3 position = points[i];
            int key = stage * 5 + i + 1;
            if (present.Contains(key)) continue;
            GameObject chest = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(arena - position));
            var view = chest.GetComponent<ZNetView>();
            var container = chest.GetComponent<Container>();
            view.GetZDO().Set(ChestTag, key);
            view.GetZDO().Persistent = true;
            // The loot is copied through bytes into the container's inventory, and the private
            // Container.Save is invoked to write it to the ZDO.
            var package = new ZPackage();
            loot[i].Save(package);
            container.GetInventory().Load(new ZPackage(package.GetArray()));
            AccessTools.Method(typeof(Container), "Save").Invoke(container, null);
            WearNTear wear = chest.GetComponent<WearNTear>();
            if (wear) wear.enabled = false;
        }
        built.Add(stage);
    }
}

[HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
internal static class ProtectTrialSupplies
{
    /// <summary>
    /// For supply chests, skips ApplyDamage and returns false.
    /// </summary>
    private static bool Prefix(WearNTear __instance, ref bool __result)
    {
        if (!ArenaSupplies.Protected(__instance)) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(WearNTear), "Awake")]
internal static class RestoreTrialSupplyProtection
{
    /// <summary>
    /// Re-disables WearNTear on chests that wake from their ZDO, matching what Ensure does.
    /// </summary>
    private static void Postfix(WearNTear __instance)
    {
        if (ArenaSupplies.Protected(__instance)) __instance.enabled = false;
    }
}
