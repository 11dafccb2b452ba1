/*
 * Collects per-biome statistics for a single-player trial run: damage dealt and taken, potions
 * drunk, equipped gear and reward outcomes. Harmony patches on ApplyDamage and ConsumeItem feed
 * damage and potion use, while reward code calls Before ahead of applying a card and Claimed
 * afterwards so the change can be measured. All recording goes through Row, which returns null
 * when Tracking is false, so every entry point does nothing outside a run.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace OdinsTrials;

internal static class RunMetrics {
    /// <summary>
    /// Item and Quality hold the owned weapon and its quality before a quality attempt; Target is
    /// the prefab that is looked up again after the claim.
    /// </summary>
    internal sealed class Reward { internal bool QualityAttempt; internal int Quality; internal ItemDrop.ItemData Item; internal string Name; internal string Target; }
    private static readonly HashSet<string> potions = new(ArenaSupplies.Potions.SelectMany(row => row));
    internal static bool Tracking => SurvivalPlugin.Instance is var m && m && m.Active && ArenaWorld.Here && ZNet.IsSinglePlayer;
    /// <summary>
    /// Finds or creates the current biome's row. The first time a row passes through here,
    /// PartialMetrics marks it if it already had kills or seconds, meaning its numbers cover only
    /// part of the biome. Null collections are replaced so callers can add to them without checks.
    /// </summary>
    internal static BiomeRunStats Row() {
        var m = SurvivalPlugin.Instance; if (!Tracking) return null;
        m.Progress.Stats ??= [];
        var row = m.Progress.Stats.FirstOrDefault(r => r.Biome == m.Progress.BiomeStage);
        if (row == null) { row = new() { Biome = m.Progress.BiomeStage, Total = m.Session.Required, HardMode = m.Progress.HardMode, FastSpawns = m.Progress.FastSpawns }; m.Progress.Stats.Add(row); }
        if (!row.MetricsRecorded) { row.PartialMetrics = row.Killed > 0 || row.Seconds > 0; row.MetricsRecorded = true; }
        row.PotionTypes ??= []; row.Equipment ??= []; row.EquipmentRewards ??= []; return row;
    }
    internal static void Snapshot() {
        var row = Row();
        if (row == null) return;
        var m = SurvivalPlugin.Instance;
        // Equipped items are ordered by item type, each shown as name plus quality, for example
        // "<name> · Q3"; ammo gets no quality suffix.
        row.Equipment = [.. m.Viking.GetInventory().GetAllItems().Where(i => i.m_equipped).OrderBy(i => (int)i.m_shared.m_itemType).Select(i => ArmorPieces.Name(Techniques.Prefab(i)) + (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ? "" : " · Q" + i.m_quality))];
    }
    /// <summary>
    /// Returns null when not tracking, when Card.Removed is true for the id, or when the id matches
    /// no reward kind. An infusion takes precedence over the id's own meaning.
    /// </summary>
    internal static Reward Before(int id, ItemDrop.ItemData infusion = null, int branch = 0) {
        var m = SurvivalPlugin.Instance;
        if (!Tracking || Card.Removed(id)) return null;
        var result = new Reward();
        if (infusion != null) {
            var infused = WeaponInfusions.Result(infusion, id, branch);
            if (infused == null) return null;
            result.Name = "Infused " + ArmorPieces.Name(infused) + " · Q" + infusion.m_quality;
            return result;
        }
        // Keeps the owned weapon of that family and stage so that Claimed can compare its quality
        // afterwards.
        if (WeaponPlan.Decode(id, out int stage, out int family, out bool quality)) {
            result.Item = WeaponProgression.Owned(m.Viking.GetInventory(), family, stage);
            result.Quality = result.Item?.m_quality ?? 1;
            result.QualityAttempt = quality;
            result.Target = quality && result.Item != null ? Techniques.Prefab(result.Item) : WeaponPlan.Paths[stage][family];
            result.Name = (quality ? "Quality: " : result.Item == null ? "Received " : "Evolved ") + ArmorPieces.Name(result.Target);
            return result;
        }
        if (WeaponRewards.IsGear(id)) { result.Target = WeaponRewards.Prefab(id); result.Name = (WeaponRewards.IsUpgrade(id) ? "Upgraded " : "Received / evolved ") + ArmorPieces.Name(result.Target); return result; }
        if (id == Card.FireAmmo) { result.Name = "Added " + ArmorPieces.Name(TrialAmmo.Prefab); return result; }
        return null;
    }
    internal static void Claimed(Reward reward) {
        var row = Row();
        if (row == null) return;
        if (reward != null) {
            string item = reward.Name;
            if (reward.QualityAttempt) {
                // Reads the same item object after the claim: Q2 before and Q3 now counts as a
                // success and logs "· Q2 → Q3"; no item, or no rise in quality, counts as a
                // failure.
                bool succeeded = reward.Item is { } improved && improved.m_quality > reward.Quality;
                if (succeeded) row.UpgradeSuccesses++; else row.UpgradeFailures++;
                item += " · Q" + reward.Quality + (succeeded ? " → Q" + reward.Item.m_quality : " unchanged (failed)");
            } else if (reward.Target != null) {
                var match = SurvivalPlugin.Instance.Viking.GetInventory().GetAllItems()
                    .Where(i => Techniques.Prefab(i) == reward.Target).OrderByDescending(i => i.m_quality).FirstOrDefault();
                if (match != null) item += " · Q" + match.m_quality;
            }
            row.EquipmentRewards.Add(item);
        }
        Snapshot();
    }
    internal struct DamageState { internal BiomeRunStats Row; internal float Health; internal bool Dealt; internal bool Taken; }
    internal static DamageState BeforeDamage(Character target, HitData hit) {
        var result = new DamageState();
        var m = SurvivalPlugin.Instance;
        // Only hits that land while tracking, outside a reward clear, on a live character this
        // client owns are measured.
        if (!Tracking || m.RewardingClear || target == null || hit == null || target.IsDead()) return result;
        var data = SurvivalPlugin.Data(target);
        if (data == null || !data.IsOwner()) return result;
        result.Taken = target == m.Viking;
        // Dealt needs the player as the attacker and an event target as the victim.
        result.Dealt = !result.Taken && hit.GetAttacker() == m.Viking && m.IsEventTarget(target);
        if (!result.Taken && !result.Dealt) return result;
        result.Row = Row();
        result.Health = Math.Max(0f, target.GetHealth());
        return result;
    }
    internal static void AfterDamage(Character target, DamageState state) {
        if (state.Row == null || target == null) return;
        // Health lost across ApplyDamage, with both readings floored at zero: 100 before and -20
        // after records 100, and a heal records 0.
        float damage = Math.Max(0f, state.Health - Math.Max(0f, target.GetHealth()));
        if (state.Dealt) state.Row.DamageDealt += damage;
        if (state.Taken) state.Row.DamageTaken += damage;
    }
    internal static void Potion(ItemDrop.ItemData item) {
        if (item == null || !potions.Contains(Techniques.Prefab(item))) return;
        var row = Row();
        if (row == null) return;
        string name = ArmorPieces.Name(Techniques.Prefab(item));
        row.PotionTypes.TryGetValue(name, out int count);
        row.PotionTypes[name] = count + 1;
        row.PotionsUsed++;
    }
}
[HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")] internal static class RunDamageMetrics {
    private static void Prefix(Character __instance, HitData __0, out RunMetrics.DamageState __state) => __state = RunMetrics.BeforeDamage(__instance, __0);
    private static void Postfix(Character __instance, RunMetrics.DamageState __state) => RunMetrics.AfterDamage(__instance, __state);
}
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))] internal static class RunPotionMetrics {
    /// <summary>
    /// __1 is the consumed item; only a successful use by the local player counts.
    /// </summary>
    private static void Postfix(Player __instance, ItemDrop.ItemData __1, bool __result) { if (__result && __instance == Player.m_localPlayer) RunMetrics.Potion(__1); }
}
