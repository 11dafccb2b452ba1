/*
 * Builds the tooltip text that shows what a Valhalla Path card or weapon infusion would change
 * before it is taken. Card decodes a card id through the weapon, armor, cape, wooden shield and
 * fire arrow plans to find the owned item and a freshly built target item. Compare turns that pair
 * into colored before-and-after rows. Target builds the result item from its prefab without
 * touching the inventory. UpgradePreviewFocus rebuilds the text each time its button is hovered or
 * selected, so the preview follows the player's current inventory and equipment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OdinsTrials {
// Focus a Valhalla Path card and read its exact result before spending.
internal static class UpgradePreview {
 /// <summary>
 /// Formats with at most one decimal and a dot separator in any locale, so 12.0 gives "12" and 7.46
 /// gives "7.5".
 /// </summary>
 internal static string Number(float n) => n.ToString("0.#", CultureInfo.InvariantCulture);
 /// <summary>
 /// Strips angle brackets so item names cannot open or close the rich-text color tags the rows are
 /// built with; null becomes an empty string.
 /// </summary>
 static string Escape(string text) => (text ?? "").Replace("<", "").Replace(">", "");
 static string ItemName(ItemDrop.ItemData item) => item == null ? "None" : Escape(ArmorPieces.Name(Techniques.Prefab(item))) + "  Q" + item.m_quality;
 /// <summary>
 /// Appends one "label: before → after" row, with % after each number when percent is set. Armor
 /// going from 10 to 12.5 adds "(+2.5)" in the increase colour, while 12.5 to 10 adds "(-2.5)" in
 /// the decrease colour, because Number supplies the minus sign itself.
 /// </summary>
 static void Stat(List<string> rows, string label, float before, float after, bool percent = false) {
  string unit = percent ? "%" : "";
  // A difference under 0.05 would print as zero after one-decimal rounding, so no delta is shown
  // for it.
  string delta = Math.Abs(after - before) < .05f ? ""
   : "  <color=" + (after > before ? "#9fdda7" : "#f29a91") + ">(" + (after > before ? "+" : "") + Number(after - before) + unit + ")</color>";
  rows.Add(label + ": " + Number(before) + unit + " → " + Number(after) + unit + delta);
 }
 /// <summary>
 /// Builds a detached preview item by cloning the prefab's item data at the given quality and
 /// carrying over the old item's world level, or 0 when there is no old item. Returns null when the
 /// prefab name is empty, the object database is not loaded, or no such prefab exists.
 /// </summary>
 internal static ItemDrop.ItemData Target(string prefab, int quality, ItemDrop.ItemData old = null) {
  if (string.IsNullOrEmpty(prefab)) return null;
  var prefabObject = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
  if (!prefabObject) return null;
  var item = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
  item.m_dropPrefab = prefabObject;
  item.m_quality = quality; item.m_worldLevel = old == null ? 0 : old.m_worldLevel;
  // Gives the clone a custom-data dictionary of its own, so entries written by the preparation
  // steps below land only in this item.
  item.m_customData = new Dictionary<string, string>(item.m_customData);
  item.m_equipped = false;
  // Plan weapons and all armor go through their progression preparation, so the shown stats
  // include whatever those steps add.
  if (WeaponPlan.Family(prefab) >= 0) WeaponProgression.Prepare(item);
  if (NativeArmorRules.IsArmor(item)) NativeArmorRules.Prepare(item, true);
  return item;
 }
 /// <summary>
 /// Returns the nine damage values in the same order as the labels in Compare. A null item yields
 /// an empty DamageTypes, so a new item is compared against zeros.
 /// </summary>
 static float[] Damage(ItemDrop.ItemData i) {
  var d = i == null ? new HitData.DamageTypes() : i.GetDamage();
  return new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
 }
 /// <summary>
 /// Names the effect shown as Lost or Gained. Gem variants map branch 0, 1 and 2 to Blood, Storm
 /// and Primal, and Essence variants map to Thunderblood or Frostfire. Any other item falls back to
 /// its localized attack status effect, or "None".
 /// </summary>
 static string Effect(ItemDrop.ItemData item) {
  if (item == null) return "None";
  var prefab = Techniques.Prefab(item);
  int family = WeaponPlan.Family(prefab);
  if (family >= 0) {
   for (int branch = 0; branch < 3; branch++)
    if (WeaponPlan.Variant(family, WeaponPlan.GemCard, branch) == prefab)
     return new[] { "Blood: damage at low health", "Storm: chain lightning", "Primal: poison and root" }[branch];
   for (int branch = 0; branch < 2; branch++)
    if (WeaponPlan.Variant(family, WeaponPlan.EssenceCard, branch) == prefab)
     return branch == 0 ? "Thunderblood" : "Frostfire";
  }
  var status = item.m_shared.m_attackStatusEffect;
  return !status || Localization.instance == null ? "None" : Escape(Localization.instance.Localize(status.m_name));
 }
 /// <summary>
 /// Predicts the set level for one role if next were equipped. It takes the equipped usable items,
 /// drops the one in next's item type, adds next, and keeps the highest amount found for each of
 /// the three parts. The minimum across parts is returned, so amounts 2, 3 and 2 give 2 and a
 /// missing part gives 0.
 /// </summary>
 static int PathAfter(Player player, int role, ItemDrop.ItemData next) {
  var count = new[] { 0, 0, 0 };
  IEnumerable<ItemDrop.ItemData> items = player.GetInventory().GetAllItems().Where(i => i.m_equipped && ArmorPieces.Usable(i) && i.m_shared.m_itemType != next.m_shared.m_itemType).Concat(new[] { next });
  foreach (var item in items) {
   var piece = ArmorPlan.Find(Techniques.Prefab(item));
   if (piece != null && piece.Role == role) count[piece.Part] = Math.Max(count[piece.Part], ArmorPieces.Amount(Techniques.Prefab(item)));
  }
  return count.Min();
 }
 /// <summary>
 /// A chance below 100 marks an upgrade that may fail; it adds an On success line near the top and
 /// a failure note at the end.
 /// </summary>
 internal static string Compare(Player player, ItemDrop.ItemData before, ItemDrop.ItemData after, string action, int chance = 100) {
  if (after == null) return "Item unavailable.";
  var rows = new List<string> { "<color=#edbd59>" + action + "</color>", ItemName(before) + "\n→ " + ItemName(after) };
  if (chance < 100) rows.Add("<color=#edbd59>On success · " + chance + "%</color>");
  // Plan armor pieces show bonus, set and role skill rows, while armor outside the plan shows its
  // CapeRewards stamina saving as a percent. Shields compare block power, each at its own quality.
  if (NativeArmorRules.IsArmor(after)) {
   Stat(rows, "Armor", before == null ? 0 : before.GetArmor(), after.GetArmor());
   string pieceText = Techniques.Prefab(after);
   var piece = ArmorPlan.Find(pieceText);
   if (piece != null) {
    int oldAmount = before == null ? 0 : ArmorPieces.Amount(Techniques.Prefab(before)), amount = ArmorPieces.Amount(pieceText);
    // Part 0 adds no bonus row, part 1 compares a health bonus and part 2 a stamina bonus.
    if (piece.Part != 0) Stat(rows, piece.Part == 1 ? "Health bonus" : "Stamina bonus", oldAmount, amount);
    rows.Add(ArmorProgression.SetDescription(pieceText));
    int equippedSet = ArmorProgression.EquippedCount(player, piece.Role, after), activeAfter = PathAfter(player, piece.Role, after);
    // Shows how many pieces of this role would count if equipped, and the level PathAfter
    // predicts, or "incomplete" when that level is 0.
    rows.Add("Set if equipped: " + equippedSet + "/3" + (activeAfter > 0 ? " · +" + activeAfter + " active" : " · incomplete"));
    // Checks all three roles and lists only those whose skill bonus would change, comparing the
    // current bonus with the predicted level.
    for (int part = 0; part < 3; part++) {
     int current = EquipmentBonuses.PathBonus(player, part), next = PathAfter(player, part, after);
     if (current != next) Stat(rows, ArmorPlan.Roles[part] + " skills if equipped", current, next);
    }
   } else Stat(rows, "Stamina saving", before == null ? 0 : CapeRewards.Reduction(Techniques.Prefab(before)), CapeRewards.Reduction(pieceText), true);
  } else if (after.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
   Stat(rows, "Block armor", before == null ? 0 : before.GetBlockPower(before.m_quality, 0f), after.GetBlockPower(after.m_quality, 0f));
  else {
   // Weapons compare the summed damage first, then each damage type that is non-zero on either
   // side.
   float[] b = Damage(before), a = Damage(after);
   Stat(rows, "Base damage", b.Sum(), a.Sum());
   var labels = new[] { "Pure", "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit" };
   for (int i = 0; i < a.Length; i++) if (b[i] > 0 || a[i] > 0) Stat(rows, labels[i], b[i], a[i]);
   string oldEffect = Effect(before), newEffect = Effect(after);
   // Effect rows appear only when the named effect changes, and "None" is never listed as lost or
   // gained.
   if (oldEffect != newEffect) {
    if (oldEffect != "None") rows.Add("<color=#f29a91>Lost: " + oldEffect + "</color>");
    if (newEffect != "None") rows.Add("<color=#9fdda7>Gained: " + newEffect + "</color>");
   }
   rows.Add(after.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
    ? "Native arrow damage."
    : "Before skill, attack and enemy modifiers."
      + (after.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? " Arrows excluded." : ""));
  }
  if (chance < 100) rows.Add("Failure keeps the current weapon and quality.");
  return string.Join("\n", rows.ToArray());
 }
 /// <summary>
 /// Tries the card id against the weapon and shield plan, then armor, new capes, the two wooden
 /// shield ids and fire arrows, in that order. Returns null when the mod is inactive, there is no
 /// player, the id matches none of these, or no target item can be built.
 /// </summary>
 internal static string Card(SurvivalPlugin mod, int id) {
  if (!mod || !mod.Active || !mod.Viking) return null;
  var player = mod.Viking;
  var inventory = player.GetInventory();
  ItemDrop.ItemData before = null, after = null;
  string action = null;
  int chance = 100;
  if (WeaponPlan.Decode(id, out int stage, out int family, out bool upgrade)) {
   before = WeaponProgression.Owned(inventory, family, stage);
   // An upgrade needs an owned item, while a new or evolution card may have none.
   if (upgrade && before == null) return null;
   string prefab = upgrade ? Techniques.Prefab(before) : WeaponPlan.Paths[stage][family];
   // An upgrade keeps the prefab and raises quality by one. An evolution switches to the stage's
   // path prefab at the current quality, or at 1 when nothing is owned. For example, an owned Q6
   // weapon upgrades to Q7, which has a 70% chance.
   int quality = before == null ? 1 : before.m_quality + (upgrade ? 1 : 0);
   after = Target(prefab, quality, before);
   action = upgrade ? "Quality upgrade" : family == 8 ? (before == null ? "New shield" : "Shield evolution") : (before == null ? "New weapon" : "Weapon evolution");
   if (upgrade) chance = WeaponPlan.UpgradeSuccessPercent(quality);
  } else if (ArmorPlan.Decode(id, out int role, out int part, out upgrade)) {
   before = ArmorProgression.Owned(inventory, role, part);
   after = Target(ArmorPlan.Prefabs[role][part], before == null ? 1 : before.m_quality + (upgrade ? 1 : 0), before);
   action = upgrade ? "Quality upgrade" : before == null ? "New armor · compare if equipped" : "Armor evolution";
   // When no piece is owned, the new armor is compared against whatever is equipped in the same
   // item type, so the rows show the change from equipping it.
   if (before == null && after != null) before = inventory.GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == after.m_shared.m_itemType);
  } else if (CapeRewards.IsNew(id)) {
   before = CapeRewards.Predecessor(inventory, mod.Progress.BiomeStage);
   after = Target(CapeRewards.Prefab(id), 1, before);
   action = before == null ? "New cape" : "Cape replacement";
  } else if (id == -105 || id == -115) {
   before = inventory.GetAllItems().FirstOrDefault(i => Techniques.Prefab(i) == "ShieldWood");
   after = Target("ShieldWood", before == null ? 1 : before.m_quality + (id == -115 ? 1 : 0), before);
   action = id == -115 ? "Quality upgrade" : "New shield";
  } else if (id == OdinsTrials.Card.FireAmmo) {
   // Fire arrows are compared at quality 1 against the ammo currently in use.
   before = player.GetAmmoItem(); after = Target(TrialAmmo.Prefab, 1); action = "Added arrow type · earlier types stay";
  }
  return after == null ? null : Compare(player, before, after, action, chance);
 }
 /// <summary>
 /// Needs a non-null old item because its quality is read. When the infusion has no result, Target
 /// returns null and Compare reports the item as unavailable.
 /// </summary>
 internal static string Infusion(Player player, ItemDrop.ItemData old, int id, int branch) =>
  Compare(player, old, Target(WeaponInfusions.Result(old, id, branch), old.m_quality, old), "Weapon infusion");
 /// <summary>
 /// Adds the focus component to the button and fills its tooltip once right away.
 /// </summary>
 internal static void Attach(Button button, SurvivalPlugin mod, int id) {
  var focus = button.gameObject.AddComponent<UpgradePreviewFocus>();
  focus.Mod = mod; focus.Id = id; focus.Refresh();
 }
}

/// <summary>
/// Keeps a button's tooltip current by rebuilding it on mouse hover and whenever the button becomes
/// the selected UI element.
/// </summary>
internal sealed class UpgradePreviewFocus : MonoBehaviour, IPointerEnterHandler, ISelectHandler {
 internal SurvivalPlugin Mod; internal int Id;
 internal void Refresh() {
  var tip = GetComponent<UITooltip>();
  // Cards that produce no preview fall back to the combat detail text. Nothing is written when the
  // tooltip component is missing or the mod is inactive.
  if (tip && Mod && Mod.Active) tip.m_text = UpgradePreview.Card(Mod, Id) ?? Mod.Combat.Detail(Id);
 }
 public void OnPointerEnter(PointerEventData e) => Refresh();
 public void OnSelect(BaseEventData e) => Refresh();
}
}
