/*
 * Handles Gem and Essence infusion cards, which turn a stage 6 or stage 7 path weapon into one of
 * its branch variants while keeping its quality. Eligible and Add offer a card only at the exact
 * matching biome stage. Targets lists the convertible inventory weapons at that stage or later,
 * and Apply checks the chosen weapon against that same list before converting it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OdinsTrials {
internal static class WeaponInfusions {
 internal static string Name(int id) => id == WeaponPlan.GemCard ? "Gem infusion" : "Essence infusion";
 internal static string[] Materials(int id) => id == WeaponPlan.GemCard ? WeaponPlan.Gems : WeaponPlan.Essences;
 internal static string Detail(int id) => (id == WeaponPlan.GemCard
    ? "Choose Bloodstone, Iolite or Jade."
    : "Choose Thunderblood or Frostfire Essence.")
   + " Store it in your inventory and right-click when ready to infuse a compatible weapon.";
 /// <summary>
 /// Returns the variant for this branch, or null when the item is off the plan, its base is not
 /// that card's stage weapon, or it already is that variant. An infused weapon can still move to
 /// another branch, because Base maps variants back to their base weapon.
 /// </summary>
 internal static string Result(ItemDrop.ItemData item, int id, int branch) {
  if (item == null || !WeaponPlan.IsInfusion(id)) return null;
  string prefab = Techniques.Prefab(item);
  int family = WeaponPlan.Family(prefab);
  if (family < 0 || WeaponPlan.Base(prefab) != WeaponPlan.Paths[id == WeaponPlan.GemCard ? 6 : 7][family]) return null;
  string result = WeaponPlan.Variant(family, id, branch);
  return result == prefab ? null : result;
 }
 internal static List<ItemDrop.ItemData> Targets(Player player, int id, int branch) {
  var mod = SurvivalPlugin.Instance;
  if (!mod || !mod.Active || !player || player != mod.Viking || !WeaponPlan.IsInfusion(id)
      || mod.Progress.BiomeStage < (id == WeaponPlan.GemCard ? 6 : 7)) return new List<ItemDrop.ItemData>();
  var inv = player.GetInventory();
  // Sorted by family, with equipped weapons first and then higher quality first.
  return inv.GetAllItems().Where(i => { string r = Result(i, id, branch); return r != null && WeaponProgression.CanConvert(inv, i, r); })
   .OrderBy(i => WeaponPlan.Family(Techniques.Prefab(i))).ThenByDescending(i => i.m_equipped)
   .ThenByDescending(i => i.m_quality).ToList();
 }
 internal static bool HasTargets(Player player, int id) =>
  WeaponPlan.IsInfusion(id) && Enumerable.Range(0, Materials(id).Length).Any(b => Targets(player, id, b).Count > 0);
 internal static bool Eligible(Player player, int id) {
  var mod = SurvivalPlugin.Instance;
  return mod && mod.Active && player && player == mod.Viking
   && WeaponPlan.IsInfusion(id) && mod.Progress.BiomeStage == (id == WeaponPlan.GemCard ? 6 : 7);
 }
 internal static void Add(Player player, List<int> pool) {
  foreach (int id in new[] { WeaponPlan.GemCard, WeaponPlan.EssenceCard })
   if (Eligible(player, id)) pool.Add(id);
 }
 internal static bool Apply(Player player, int id, int branch, ItemDrop.ItemData target) {
  // Rebuilding the list rejects a target that no longer qualifies or is not in this player's
  // inventory.
  if (!Targets(player, id, branch).Contains(target)) return false;
  string result = Result(target, id, branch);
  int quality = target.m_quality;
  if (!WeaponProgression.Convert(player, target, result)) return false;
  WeaponProgression.LastResult = ArmorPieces.Name(result) + " — Q" + quality + " preserved!";
  return true;
 }
}
}
