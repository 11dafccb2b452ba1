/*
 * Weapon rewards for biome stage 1. Ids -340..-347 are new weapons and ids -360..-367 are
 * upgrades, and both ranges index the same eight prefabs. Naming, detail text, pool filling and
 * granting are handed to WeaponProgression, and pool filling and Affinity only act while the
 * plugin is active at stage 1. The remaining helpers check the inventory (owned copies, arrows,
 * free room, successors of early weapons) and read weapon skill types from ObjectDB prefabs. A
 * Harmony postfix adds the affinity text to every item tooltip.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OdinsTrials
{
    internal static class ForestWeapons
    {
        internal static readonly string[] Prefabs = {
            "SwordBronze", "MaceBronze", "AxeEarly", "SpearBronze",
            "AtgeirBronze", "KnifeCopper", "BowFineWood", "FistBjornClaw"
        };
        private static readonly string[] Titles = {
            "Bronze sword", "Bronze mace", "Bronze axe", "Bronze spear",
            "Bronze atgeir", "Copper knife", "Finewood bow", "Paws of the Bear"
        };
        private static readonly int[] Sets = { 2, 2, 1, 0, 2, 1, 0, 1 };
        internal static bool IsNew(int id) { return id <= -340 && id >= -347; }
        internal static bool IsUpgrade(int id) { return id <= -360 && id >= -367; }
        internal static bool IsGear(int id) { return IsNew(id) || IsUpgrade(id); }
        /// <summary>
        /// For example, -343 gives 3 (SpearBronze) and -365 gives 5 (KnifeCopper). An id outside
        /// both ranges gives an index outside Prefabs.
        /// </summary>
        private static int Index(int id)
        {
            return (IsNew(id) ? -340 : -360) - id;
        }

        internal static string Name(int id)
        {
            return WeaponProgression.Name(id);
        }
        internal static string Prefab(int id) { return Prefabs[Index(id)]; }

        internal static string Affinity(string prefab)
        {
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            // Returns an empty string outside stage 1 or when no plugin is active, so the tooltip
            // postfix then adds nothing.
            if (!plugin || !plugin.Active || plugin.Progress.BiomeStage != 1)
                return "";
            return WeaponProgression.Affinity(prefab);
        }

        private static ItemDrop.ItemData Owned(Inventory inv, string name)
        {
            // Among copies with this prefab name, an equipped one comes first, then the one with
            // the highest quality. Returns null when none is held.
            return inv.GetAllItems().Where(i => Techniques.Prefab(i) == name)
                .OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();
        }

        private static bool HasAmmo(Inventory inv)
        {
            return inv.GetAllItems().Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && i.m_shared.m_ammoType == "arrows" && i.m_stack > 0);
        }

        /// <summary>
        /// The bow is index 6. If the player has no arrows yet, there must also be room for
        /// ArrowWood and at least two empty slots, one for the bow and one for the arrows.
        /// </summary>
        private static bool CanGrant(Inventory inv, int index)
        {
            if (!ObjectDB.instance)
                return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Prefabs[index]);
            if (!prefab || !inv.CanAddItem(prefab, 1))
                return false;
            if (index != 6 || HasAmmo(inv))
                return true;
            GameObject arrows = ObjectDB.instance.GetItemPrefab("ArrowWood");
            return arrows && inv.CanAddItem(arrows, 1) && inv.GetEmptySlots() >= 2;
        }

        internal static bool HasReplacement(Inventory inv, string old)
        {
            // Only five early weapons have a successor here, for example Club maps to MaceBronze.
            // Any other name gives null and therefore false.
            string next = old == "Club" ? "MaceBronze" : old == "SpearFlint" ? "SpearBronze"
                : old == "AxeFlint" ? "AxeEarly" : old == "KnifeFlint" ? "KnifeCopper"
                : old == "Bow" ? "BowFineWood" : null;
            return next != null && Owned(inv, next) != null;
        }

        internal static void Add(Inventory inv, List<int> pool)
        {
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            if (plugin && plugin.Active && plugin.Progress.BiomeStage == 1)
                WeaponProgression.Add(inv, pool);
        }

        internal static string Detail(Inventory inv, int id)
        {
            return WeaponProgression.Detail(inv, id);
        }

        internal static bool Apply(Player player, int id)
        {
            return IsGear(id) && WeaponProgression.Apply(player, id);
        }

        private static bool IsWeaponOfSkill(string name, Skills.SkillType skill)
        {
            // Returns false when ObjectDB is not loaded, when the prefab is unknown, when it has
            // no ItemDrop or when the item is not a weapon.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab && prefab.GetComponent<ItemDrop>()
                && prefab.GetComponent<ItemDrop>().m_itemData.IsWeapon()
                && prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType == skill;
        }

        internal static bool IsBow(string name) { return IsWeaponOfSkill(name, Skills.SkillType.Bows); }
        internal static bool IsSpear(string name) { return IsWeaponOfSkill(name, Skills.SkillType.Spears); }
        internal static bool IsAxe(string name) { return IsWeaponOfSkill(name, Skills.SkillType.Axes); }
        internal static bool IsKnife(string name) { return IsWeaponOfSkill(name, Skills.SkillType.Knives); }
        internal static bool IsClub(string name) { return IsWeaponOfSkill(name, Skills.SkillType.Clubs); }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ForestWeaponTooltip
    {
        // __0 is the item whose tooltip is being built.
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            if (__0 != null) __result += ForestWeapons.Affinity(Techniques.Prefab(__0));
        }
    }
}
