/*
 * Catalog of eight mountain weapons. New-weapon ids run from -740 to -747 and upgrade ids from
 * -760 to -767, both mapping onto indexes 0 to 7. Naming, detail, granting and applying go to
 * WeaponProgression. Affinity and Add do anything only while the mod is active at biome stage 3. A
 * tooltip patch appends the affinity text to every item tooltip.
 */
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace OdinsTrials
{
    internal static class MountainWeapons
    {
        internal static readonly string[] Prefabs = {
            "SwordSilver","MaceSilver","AxeIron","SpearWolfFang",
            "AtgeirIron","KnifeSilver","BowDraugrFang","FistFenrirClaw"};
        private static readonly string[] Titles = {
            "Silver sword","Frostner","Crystal battleaxe","Fang spear",
            "Iron atgeir","Silver knife","Draugr fang","Flesh rippers"};
        private static readonly int[] Sets = {2,2,1,0,2,1,0,1};
        /// <summary>
        /// Exactly eight ids each: -740 down to -747, and -760 down to -767.
        /// </summary>
        internal static bool IsNew(int id) { return id <= -740 && id > -748; }
        internal static bool IsUpgrade(int id) { return id <= -760 && id > -768; }
        internal static bool IsGear(int id) { return IsNew(id) || IsUpgrade(id); }
        /// <summary>
        /// Only valid for gear ids: -742 gives 2 and -765 gives 5.
        /// </summary>
        private static int Index(int id) { return (IsNew(id) ? -740 : -760) - id; }
        internal static string Name(int id) { return WeaponProgression.Name(id); }
        internal static string Prefab(int id) { return Prefabs[Index(id)]; }
        internal static string Affinity(string prefab)
        { SurvivalPlugin mod = SurvivalPlugin.Instance; return mod && mod.Active && mod.Progress.BiomeStage == 3 ? WeaponProgression.Affinity(prefab) : ""; }
        /// <summary>
        /// Returns the equipped copy first, then the highest quality, or null if none is held.
        /// </summary>
        private static ItemDrop.ItemData Owned(Inventory inv, string name) { return inv.GetAllItems().Where(i => Techniques.Prefab(i) == name)
            .OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault(); }
        private static bool HasAmmo(Inventory inv) { return inv.GetAllItems().Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == "arrows" && i.m_stack > 0); }
        /// <summary>
        /// Needs room for the weapon. The bow at index 6 also needs arrows on hand, or room for one
        /// ArrowWood and at least two empty slots.
        /// </summary>
        private static bool CanGrant(Inventory inv, int index)
        {
            if (!ObjectDB.instance) return false;
            GameObject item = ObjectDB.instance.GetItemPrefab(Prefabs[index]);
            if (!item || !inv.CanAddItem(item, 1)) return false;
            if (index != 6 || HasAmmo(inv)) return true;
            GameObject arrow = ObjectDB.instance.GetItemPrefab("ArrowWood");
            return arrow && inv.CanAddItem(arrow, 1) && inv.GetEmptySlots() >= 2;
        }
        internal static void Add(Inventory inv, System.Collections.Generic.List<int> pool)
        { SurvivalPlugin mod = SurvivalPlugin.Instance; if (mod && mod.Active && mod.Progress.BiomeStage == 3) WeaponProgression.Add(inv, pool); }
        internal static string Detail(Inventory inv, int id) { return WeaponProgression.Detail(inv, id); }
        internal static bool Apply(Player player, int id) { return IsGear(id) && WeaponProgression.Apply(player, id); }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class MountainWeaponTooltip
    {
        // Affinity returns an empty string outside biome stage 3, so other tooltips are unchanged.
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        { if (__0 != null) __result += MountainWeapons.Affinity(Techniques.Prefab(__0)); }
    }
}
