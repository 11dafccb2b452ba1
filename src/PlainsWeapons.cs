/*
 * Maps plains weapon reward ids to prefabs and forwards names, details, pool entries and
 * application to WeaponProgression. Affinity text and pool additions happen only while the trial
 * is active at biome stage 4, and the tooltip patch appends that affinity text to item tooltips.
 */
using System.Linq;

namespace OdinsTrials;

internal static class PlainsWeapons {
	internal static readonly string[] Prefabs = { "SwordBlackmetal", "MaceNeedle", "AxeBlackMetal", "SpearWolfFang", "AtgeirBlackmetal", "KnifeBlackMetal", "BowDraugrFang", "FistFenrirClaw" };
	private static readonly string[] Titles = { "Blackmetal sword", "Porcupine", "Blackmetal axe", "Fang spear", "Blackmetal atgeir", "Blackmetal knife", "Draugr fang", "Flesh rippers" };
	private static readonly int[] Sets = { 2, 2, 1, 0, 2, 1, 0, 1 };

	/// <summary>
	/// New-weapon ids run from -840 to -847 and upgrade ids from -860 to -867, one per Prefabs
	/// entry.
	/// </summary>
	internal static bool IsNew(int id) => id <= -840 && id >= -847;
	internal static bool IsUpgrade(int id) => id <= -860 && id >= -867;
	internal static bool IsGear(int id) => IsNew(id) || IsUpgrade(id);
	/// <summary>
	/// For example, -843 gives -840 - (-843) = 3, and -863 likewise gives 3, the SpearWolfFang
	/// entry.
	/// </summary>
	private static int Index(int id) => (IsNew(id) ? -840 : -860) - id;
	internal static string Name(int id) => WeaponProgression.Name(id);
	internal static string Prefab(int id) => Prefabs[Index(id)];
	internal static string Affinity(string prefab) {
		// Returning an empty string outside stage 4 leaves tooltips unchanged there.
		var survival = SurvivalPlugin.Instance; if (!survival || !survival.Active || survival.Progress.BiomeStage != 4) return "";
		return WeaponProgression.Affinity(prefab);
	}

	private static ItemDrop.ItemData Owned(Inventory inv, string name) =>
		inv.GetAllItems().Where(i => Techniques.Prefab(i) == name).OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();

	private static bool HasAmmo(Inventory inv) =>
		inv.GetAllItems().Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == "arrows" && i.m_stack > 0);

	private static bool CanGrant(Inventory inv, int index) {
		if (!ObjectDB.instance) return false;
		var item = ObjectDB.instance.GetItemPrefab(Prefabs[index]);
		if (!item || !inv.CanAddItem(item, 1)) return false;
		if (index != 6 || HasAmmo(inv)) return true;
		var wood = ObjectDB.instance.GetItemPrefab("ArrowWood");
		return wood && inv.CanAddItem(wood, 1) && inv.GetEmptySlots() >= 2;
	}

	internal static void Add(Inventory inv, System.Collections.Generic.List<int> pool) {
		// Leaves the pool untouched outside an active stage-4 trial.
		var survival = SurvivalPlugin.Instance; if (!survival || !survival.Active || survival.Progress.BiomeStage != 4) return;
		WeaponProgression.Add(inv, pool);
	}

	internal static string Detail(Inventory inv, int id) => WeaponProgression.Detail(inv, id);
	/// <summary>
	/// Non-gear ids return false without reaching WeaponProgression.
	/// </summary>
	internal static bool Apply(Player player, int id) => IsGear(id) && WeaponProgression.Apply(player, id);
}

[HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class PlainsWeaponTooltip {
	private static void Postfix(ItemDrop.ItemData __0, ref string __result) {
		// The prefab name, not the display name, selects the affinity.
		if (__0 != null)
			__result += PlainsWeapons.Affinity(Techniques.Prefab(__0));
	}
}
