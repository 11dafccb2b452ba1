/*
 * Handles a set of eight weapon cards: ids -440..-447 grant a new weapon and -460..-467 upgrade
 * one, and both ranges index the same prefab table. Naming, details, pool filling and applying go
 * to WeaponProgression. Pool filling and affinity text happen only while a run is active at biome
 * stage 2, and a Harmony postfix appends that text to every item tooltip.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GuiUtils.source.OptionsElements;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using Newtonsoft.Json;
using StackFrame = System.Diagnostics.StackFrame;
using StackTrace = System.Diagnostics.StackTrace;

namespace OdinsTrials;

static class SwampWeapons
{
  internal static readonly string[] Prefabs =
    ["SwordIron", "MaceIron", "AxeIron", "SpearElderbark", "AtgeirIron", "KnifeChitin", "BowHuntsman", "FistBjornClaw"];
  static readonly string[] Titles =
    ["Iron sword", "Iron mace", "Iron axe", "Ancient bark spear", "Iron atgeir", "Abyssal razor", "Huntsman bow", "Paws of the Bear"];
  static readonly int[] Sets = [2, 2, 1, 0, 2, 1, 0, 1];
  internal static bool IsNew(int id) => id <= -440 && id >= -447;
  internal static bool IsUpgrade(int id) => id <= -460 && id >= -467;
  internal static bool IsGear(int id) => IsNew(id) || IsUpgrade(id);
  /// <summary>
  /// Both ranges map to 0..7: -440 and -460 give 0, -447 and -467 give 7.
  /// </summary>
  static int Index(int id) => (IsNew(id) ? -440 : -460) - id;
  internal static string Name(int id) => WeaponProgression.Name(id);
  internal static string Prefab(int id) => Prefabs[Index(id)];
  internal static string Affinity(string prefab)
  {
    var plugin = SurvivalPlugin.Instance;
    // Outside stage 2 the empty string leaves tooltips unchanged.
    return plugin && plugin.Active && plugin.Progress.BiomeStage == 2 ? WeaponProgression.Affinity(prefab) : "";
  }
  /// <summary>
  /// An equipped copy is preferred, then the highest quality.
  /// </summary>
  static ItemDrop.ItemData? Owned(Inventory inv, string name) =>
    inv.GetAllItems().Where(i => Techniques.Prefab(i) == name).OrderByDescending(i => i.m_equipped)
      .ThenByDescending(i => i.m_quality).FirstOrDefault();

  static bool HasAmmo(Inventory inv) => inv.GetAllItems().Any(i =>
    i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == "arrows" && i.m_stack > 0);
  static bool CanGrant(Inventory inv, int index)
  {
    if (!ObjectDB.instance) return false;
    var item = ObjectDB.instance.GetItemPrefab(Prefabs[index]);
    if (!item || !inv.CanAddItem(item, 1)) return false;
    // Entry 6 is BowHuntsman. Without arrows it also needs room for ArrowWood and at least two
    // empty slots.
    if (index != 6 || HasAmmo(inv)) return true;
    var ammo = ObjectDB.instance.GetItemPrefab("ArrowWood");
    return ammo && inv.CanAddItem(ammo, 1) && inv.GetEmptySlots() >= 2;
  }
  internal static void Add(Inventory inv, List<int> pool)
  {
    var plugin = SurvivalPlugin.Instance;
    if (plugin && plugin.Active && plugin.Progress.BiomeStage == 2) WeaponProgression.Add(inv, pool);
  }
  internal static string Detail(Inventory inv, int id) => WeaponProgression.Detail(inv, id);
  internal static bool Apply(Player player, int id) => IsGear(id) && WeaponProgression.Apply(player, id);
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
static class SwampWeaponTooltip
{
  static void Postfix(ItemDrop.ItemData __0, ref string __result)
  {
    if (__0 is not null) __result += SwampWeapons.Affinity(Techniques.Prefab(__0));
  }
}
