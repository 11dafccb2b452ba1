/*
 * Saves and restores a trial run. RunSnapshot is the serialized state. RunSaveStore writes it as
 * JSON inside an envelope that carries a SHA-256 of the payload, rotates an active file and two
 * backups, and keeps the current run id in slot.id; it reads a save back only after hash, identity
 * and field checks. RunNativeState fills and applies the game-side parts: status effects copied
 * field by field through reflection, arena creatures, ground drops and supply chests. Read rejects
 * any save whose Run differs from slot.id, so closing the slot hides every save of that run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using static UnityEngine.Mathf;
namespace OdinsTrials {
internal sealed class RunSnapshot {
    public int Schema = 1; public long Generation; public long WorldId; public long PlayerId;
    public string Run, Profile, PlayerName, WorldName, SavedUtc; public byte[] PlayerData;
    public float[] Position, Rotation; public float Health, Stamina, Eitr;
    public SurvivalProgress Progress;
    public int Credited, Seconds; public bool RewardingClear;
    public Dictionary<string, float> PlayerTimers = [];
    public List<RunEffect> Effects = [];
    public RunEncounter Encounter;
    public List<RunChest> Chests = []; public List<RunDrop> Drops = []; public List<string> RequiredItems = [];
    /// <summary>
    /// Vectors and quaternions are stored as plain float arrays of 3 and 4 elements. The array
    /// overloads index them directly, so a shorter array throws.
    /// </summary>
    internal static float[] Point(Vector3 v) => [v.x, v.y, v.z];
    internal static Vector3 Point(float[] v) => new(v[0], v[1], v[2]);
    internal static float[] RotationOf(Quaternion v) => [v.x, v.y, v.z, v.w];
    internal static Quaternion RotationOf(float[] v) => new(v[0], v[1], v[2], v[3]);
}
internal static class RunSaveStore {
    internal static string Folder => Path.Combine(Utils.GetSaveDataPath((FileHelpers.FileSource)2), "OdinsTrials");
    private static readonly string[] files = ["active.run", "backup-1.run", "backup-2.run"];
    private static string PathFor(string file) => Path.Combine(Folder, file);
    private static string Hash(string value) { using var h = SHA256.Create(); return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(value))); }
    /// <summary>
    /// Writes to a sibling .tmp file and flushes it to disk, then swaps it in with File.Replace or
    /// File.Move, so an interrupted write leaves the earlier file in place.
    /// </summary>
    private static void Atomic(string path, string content) {
        Directory.CreateDirectory(Folder);
        string temp = path + ".tmp";
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
            byte[] bytes = Encoding.UTF8.GetBytes(content); file.Write(bytes, 0, bytes.Length); file.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    /// <summary>
    /// slot.id holds the live run id. After End or Abandon it holds a closed marker instead.
    /// </summary>
    private static string Identity() => File.Exists(PathFor("slot.id")) ? File.ReadAllText(PathFor("slot.id")) : "";
    /// <summary>
    /// Returns null rather than throwing for any problem: a missing file, one over 16 MiB, an
    /// envelope hash mismatch, the wrong schema, a run id other than slot.id, a stage out of range,
    /// empty player data, zero ids, a profile with directory parts, a world name without the
    /// OdinsTrials_ prefix, or no encounter unless a reward clear was in progress.
    /// </summary>
    internal static RunSnapshot Read(string file) {
        try {
            string path = PathFor(file); if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024) return null;
            var env = JsonConvert.DeserializeObject<Envelope>(File.ReadAllText(path));
            if (env == null || env.Payload == null || env.Sha256 != Hash(env.Payload)) return null;
            var snap = JsonConvert.DeserializeObject<RunSnapshot>(env.Payload);
            if (snap == null || snap.Schema != 1 || string.IsNullOrEmpty(snap.Run) || snap.Run != Identity() ||
                snap.Progress == null || snap.Progress.BiomeStage < 0 || snap.Progress.BiomeStage > ArenaStage.LastStage ||
                snap.PlayerData == null || snap.PlayerData.Length == 0 || snap.WorldId == 0 || snap.PlayerId == 0 ||
                string.IsNullOrEmpty(snap.Profile) || Path.GetFileName(snap.Profile) != snap.Profile ||
                snap.WorldName == null || !snap.WorldName.StartsWith("OdinsTrials_", StringComparison.Ordinal) || (snap.Encounter == null && !snap.RewardingClear)) return null;
            return snap;
        } catch (Exception) { return null; }
    }
    /// <summary>
    /// The active file wins when it is valid. Otherwise the backup with the highest generation is
    /// used and recovered is set; for example, a bad active file with backups at 4 and 5 returns 5.
    /// </summary>
    internal static RunSnapshot Latest(out bool recovered) {
        var snap = Read(files[0]); if (snap != null) { recovered = false; return snap; }
        var all = files.Skip(1).Select(Read).Where(s => s != null).OrderByDescending(s => s.Generation).ToArray();
        recovered = all.Length > 0; return all.FirstOrDefault();
    }
    internal static RunSnapshot Latest() => Latest(out _);
    internal static bool HasRun => Latest() != null;
    /// <summary>
    /// Only valid saves of the same run count, one per generation, newest first. With active at 5
    /// and backup-1 at 4, the new save becomes 6, backup-2 gets the text of 4 and backup-1 the text
    /// of 5. Both texts are read into memory before any file is overwritten. slot.id is written
    /// before the check read because Read compares each save's run with it, and a mismatched reread
    /// throws.
    /// </summary>
    internal static void Write(RunSnapshot snapshot) {
        var current = files.Select(f => new {File = f, Save = Read(f)}).Where(x => x.Save != null && x.Save.Run == snapshot.Run)
            .OrderByDescending(x => x.Save.Generation).GroupBy(x => x.Save.Generation).Select(g => g.First()).ToArray();
        snapshot.Generation = current.Length == 0 ? 1 : current[0].Save.Generation + 1;
        snapshot.SavedUtc = DateTime.UtcNow.ToString("o");
        string payload = JsonConvert.SerializeObject(snapshot);
        string env = JsonConvert.SerializeObject(new Envelope { Payload = payload, Sha256 = Hash(payload) });
        string newest = current.Length > 0 ? File.ReadAllText(PathFor(current[0].File)) : null;
        string old = current.Length > 1 ? File.ReadAllText(PathFor(current[1].File)) : null;
        if (old != null) Atomic(PathFor(files[2]), old);
        if (newest != null) Atomic(PathFor(files[1]), newest);
        Atomic(PathFor(files[0]), env); Atomic(PathFor("slot.id"), snapshot.Run);
        var check = Read(files[0]); if (check == null || check.Generation != snapshot.Generation) throw new IOException("Run save verification failed.");
    }
    /// <summary>
    /// Closes the slot only if it still names this run, so ending an older run leaves a newer one
    /// open.
    /// </summary>
    internal static void End(string run) { if (!string.IsNullOrEmpty(run) && Identity() == run) Atomic(PathFor("slot.id"), "closed:" + run); }
    internal static void Abandon() => Atomic(PathFor("slot.id"), "closed");
    private sealed class Envelope { public string Sha256, Payload; }
}
internal static class RunNativeState {
    /// <summary>
    /// Captures each status effect that ObjectDB knows under its name with "(Clone)" removed.
    /// Walking from the runtime type up through StatusEffect, every declared writable primitive or
    /// enum field is stored as invariant text under "TypeFullName|field", so same-named fields of
    /// base and derived classes stay apart.
    /// </summary>
    internal static List<RunEffect> Effects(Character c) {
        var rows = new List<RunEffect>();
        foreach (var status in c.GetSEMan().GetStatusEffects()) {
            string name = status.name.Replace("(Clone)", "").Trim();
            if (!ObjectDB.instance.GetStatusEffect(name.GetStableHashCode())) continue;
            var row = new RunEffect { Name = name };
            for (var type = status.GetType(); type != null && typeof(StatusEffect).IsAssignableFrom(type); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!field.IsInitOnly && (field.FieldType.IsPrimitive || field.FieldType.IsEnum))
                        row.Fields[type.FullName + "|" + field.Name] = Convert.ToString(field.GetValue(status), CultureInfo.InvariantCulture);
            rows.Add(row);
        }
        return rows;
    }
    /// <summary>
    /// Clears all current effects, then re-adds each saved one and writes back the fields whose
    /// keys match; fields without a saved value keep what AddStatusEffect gave them. A missing
    /// prefab or a failed add throws instead of being skipped.
    /// </summary>
    internal static void Effects(Character c, List<RunEffect> rows) {
        c.GetSEMan().RemoveAllStatusEffects(false);
        foreach (var saved in rows) {
            var prefab = ObjectDB.instance.GetStatusEffect(saved.Name.GetStableHashCode());
            if (!prefab) throw new InvalidOperationException("Missing saved status effect: " + saved.Name);
            var status = c.GetSEMan().AddStatusEffect(prefab, false, 0, 0f);
            if (!status) throw new InvalidOperationException("Cannot restore status effect: " + saved.Name);
            for (var type = status.GetType(); type != null && typeof(StatusEffect).IsAssignableFrom(type); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!field.IsInitOnly && (field.FieldType.IsPrimitive || field.FieldType.IsEnum) && saved.Fields.TryGetValue(type.FullName + "|" + field.Name, out var text))
                        field.SetValue(status, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text) : Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
        }
    }
    internal static RunCreature Creature(Character c, int slot, int kind, bool boss) {
        var z = SurvivalPlugin.Data(c); var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
        return new RunCreature { Prefab = prefab.name, Slot = slot, Kind = kind, Boss = boss, Level = c.GetLevel(), Health = c.GetHealth(), MaxHealth = c.GetMaxHealth(), Position = RunSnapshot.Point(c.transform.position), Rotation = RunSnapshot.RotationOf(c.transform.rotation), Effects = Effects(c) };
    }
    internal static Character Creature(RunCreature s, string run) {
        var prefab = ZNetScene.instance.GetPrefab(s.Prefab);
        if (!prefab) throw new InvalidOperationException("Missing saved creature: " + s.Prefab);
        // SpawningKind is swapped in only for the Instantiate call and restored in finally, so a
        // spawn that throws cannot leave it set.
        int oldKind = TrialCreatures.SpawningKind; TrialCreatures.SpawningKind = s.Kind;
        GameObject g; try { g = UnityEngine.Object.Instantiate(prefab, RunSnapshot.Point(s.Position), RunSnapshot.RotationOf(s.Rotation)); } finally { TrialCreatures.SpawningKind = oldKind; }
        var c = g.GetComponent<Character>(); var z = SurvivalPlugin.Data(c);
        if (z == null) throw new InvalidOperationException("Creature has no network state.");
        // Tags the creature with this run and its saved kind, and marks its ZDO non-persistent.
        z.Set(TrialCreatures.Tag, run); z.Set("OdinsTrials.MobKind", s.Kind); z.Persistent = false;
        c.SetLevel(s.Level); c.SetMaxHealth(s.MaxHealth); c.SetHealth(s.Health); c.m_boss = s.Boss; if (s.Boss) LateBossRewards.Prepare(c); Effects(c, s.Effects);
        var ai = g.GetComponent<BaseAI>(); if (ai) { ai.SetHuntPlayer(true); ai.Alert(); } return c;
    }
    /// <summary>
    /// Box test around the arena centre: within 66 on x and z, and less than 200 away vertically.
    /// </summary>
    private static bool Nearby(Vector3 p) { var c = ArenaFloor.Center; return Abs(p.x - c.x) <= 66f && Abs(p.z - c.z) <= 66f && Abs(p.y - c.y) < 200f; }
    /// <summary>
    /// Serializes one item by saving a 1x1 inventory that holds a clone of it; RestoreWorld reads
    /// it back the same way.
    /// </summary>
    private static byte[] Item(ItemDrop.ItemData item) {
        var inv = new Inventory("Saved drop", null, 1, 1); inv.AddItem(item.Clone()); var pkg = new ZPackage(); inv.Save(pkg); return pkg.GetArray();
    }
    /// <summary>
    /// Records supplies first, then every valid networked ground item and every projectile inside
    /// the box that carries a spawn item, adding each prefab name to RequiredItems. A projectile
    /// becomes a drop under where it was, at floor elevation plus 0.3 with no rotation.
    /// </summary>
    internal static void CaptureWorld(RunSnapshot s) {
        ArenaSupplies.Ensure(SurvivalPlugin.Instance);
        ArenaSupplies.Capture(s);
        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Nearby(item.transform.position) && item.GetComponent<ZNetView>() && item.GetComponent<ZNetView>().IsValid()) {
                s.Drops.Add(new RunDrop { Inventory = Item(item.m_itemData), Position = RunSnapshot.Point(item.transform.position), Rotation = RunSnapshot.RotationOf(item.transform.rotation) });
                s.RequiredItems.Add(Techniques.Prefab(item.m_itemData));
            }
        foreach (var arrow in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
            if (arrow.m_spawnItem != null && Nearby(arrow.transform.position)) {
                s.Drops.Add(new RunDrop { Inventory = Item(arrow.m_spawnItem), Position = RunSnapshot.Point(new Vector3(arrow.transform.position.x, ArenaFloor.Elevation + .3f, arrow.transform.position.z)), Rotation = RunSnapshot.RotationOf(Quaternion.identity) });
                s.RequiredItems.Add(Techniques.Prefab(arrow.m_spawnItem));
            }
    }
    internal static void RestoreWorld(RunSnapshot s) {
        // Reflection reaches ZDOMan's object table so that ZDOs without a loaded instance are
        // cleared too.
        var objects = (Dictionary<ZDOID, ZDO>)HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
        foreach (var z in objects.Values.ToArray()) if (Nearby(z.GetPosition())) {
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab()); int supply = z.GetInt(ArenaSupplies.ChestTag);
            // Removes item drops, and chests tagged for the current stage with keys stage*5+1 to
            // stage*5+5; at stage 2 that is keys 11 to 15. Untagged objects that are not drops
            // read 0 and are kept.
            if ((!prefab || !prefab.GetComponent<ItemDrop>()) && (supply <= s.Progress.BiomeStage * 5 || supply > (s.Progress.BiomeStage + 1) * 5)) continue;
            // Takes ownership before destroying. A loaded instance is destroyed through ZNetScene;
            // otherwise the ZDO itself is destroyed.
            z.SetOwner(ZNet.GetUID()); var component = ZNetScene.instance.FindInstance(z.m_uid);
            if (component) ZNetScene.instance.Destroy(component); else ZDOMan.instance.DestroyZDO(z);
        }
        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (Nearby(item.transform.position) && item.GetComponent<ZNetView>() && item.GetComponent<ZNetView>().IsValid()) ZNetScene.instance.Destroy(item.gameObject);
        foreach (var projectile in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)) if (Nearby(projectile.transform.position)) ZNetScene.instance.Destroy(projectile.gameObject);
        foreach (var old in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) {
            var z = old.GetComponent<ZNetView>();
            if (z && z.IsValid()) { int supply = z.GetZDO().GetInt(ArenaSupplies.ChestTag); if (supply > s.Progress.BiomeStage * 5 && supply <= (s.Progress.BiomeStage + 1) * 5) ZNetScene.instance.Destroy(old.gameObject); }
        }
        // Rebuilds each saved chest as a wood chest with its key and inventory, then invokes
        // Container's non-public Save to persist the loaded inventory. WearNTear is disabled on
        // the rebuilt chest.
        foreach (var saved in s.Chests) {
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), RunSnapshot.Point(saved.Position), RunSnapshot.RotationOf(saved.Rotation));
            var container = chest.GetComponent<Container>(); var z = chest.GetComponent<ZNetView>();
            z.GetZDO().Set(ArenaSupplies.ChestTag, saved.Key); z.GetZDO().Persistent = true;
            container.GetInventory().Load(new ZPackage(saved.Inventory));
            HarmonyLib.AccessTools.Method(typeof(Container), "Save").Invoke(container, null);
            var wear = chest.GetComponent<WearNTear>(); if (wear) wear.enabled = false;
        }
        ArenaSupplies.MarkBuilt(s.Progress.BiomeStage);
        foreach (var saved in s.Drops) {
            var inv = new Inventory("Saved drop", null, 1, 1); inv.Load(new ZPackage(saved.Inventory));
            foreach (var item in inv.GetAllItems()) ItemDrop.DropItem(item, item.m_stack, RunSnapshot.Point(saved.Position), RunSnapshot.RotationOf(saved.Rotation));
        }
    }
}
}
