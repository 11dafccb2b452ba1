/*
 * Maps encoded late-stage gear reward ids to weapon prefabs for biome stages 5 to 7 and defers
 * naming, details and granting to WeaponProgression. An id decodes as code = -id - 1000: the
 * hundreds digit selects the stage row and the last two digits, 40–47 for a new weapon or 60–67
 * for an upgrade, select one of the eight weapon columns. A Harmony postfix adds a weapon's
 * affinity text to item tooltips once the run reaches stage 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OdinsTrials
{
	internal static class LateBiomePlan
	{
		/// <summary>
		/// Both tables take the rosters from the sixth entry on and keep, per row, its first
		/// element (Kinds) or its second (Counts).
		/// </summary>
		internal static readonly int[][] Kinds = SpawnPlan.Rosters.Skip(5).Select(b => b.Select(r => r[0]).ToArray()).ToArray();
		internal static readonly int[][] Counts = SpawnPlan.Rosters.Skip(5).Select(b => b.Select(r => r[1]).ToArray()).ToArray();
	}

	internal static class LateWeapons
	{
		/// <summary>
		/// One row per stage 5, 6 and 7, with the column order given in the comment below; Index
		/// maps into these columns.
		/// </summary>
		internal static readonly string[][] Prefabs = new[]
		{ // sword, mace, axe, spear, atgeir, knife, bow, fist
			new[] { "SwordMistwalker", "MaceNeedle", "AxeJotunBane", "SpearCarapace", "AtgeirHimminAfl", "KnifeSkollAndHati", "BowSpineSnap", "FistBjornUndeadClaw" },
			new[] { "SwordNiedhogg", "MaceEldner", "AxeBerzerkr", "SpearSplitner", "AtgeirHimminAfl", "KnifeSkollAndHati", "BowAshlands", "FistBjornUndeadClaw" },
			new[] { "SwordGold", "MaceGold", "AxeGold", "SpearGold", "AtgeirGold", "KnifeGold", "BowGold", "FistGold" },
		};

		private static readonly string[][] Titles = new[]
		{ new[] { "Mistwalker", "Demolisher", "Jotun bane", "Carapace spear", "Himmin afl", "Skoll and Hati", "Spinesnap", "Undead bear claws" },
			new[] { "Nidhogg", "Flametal mace", "Berserkir axes", "Splitnir", "Himmin afl", "Skoll and Hati", "Ashlands bow", "Undead bear claws" },
			new[] { "Gold sword", "Gold mace", "Gold axes", "Gold spear", "Gold atgeir", "Gold knives", "Gold bow", "Gold fists" } };
		private static readonly int[] Sets = { 2, 2, 1, 0, 2, 1, 0, 1 };

		private static int Code(int id) { return -id - 1000; }
		private static int Stage(int id) { return 5 + Code(id) / 100; }
		/// <summary>
		/// e.g. id -1045: code 45, stage 5, new weapon, index 45 - 40 = 5, so Prefab gives
		/// KnifeSkollAndHati; id -1160: code 160, stage 6, upgrade, index 0, SwordNiedhogg.
		/// </summary>
		private static int Index(int id) { return Code(id) % 100 - (IsNew(id) ? 40 : 60); }

		/// <summary>
		/// Accepts only codes 0–299, i.e. ids -1000 to -1299, whose last two digits fall in the
		/// eight-wide new-weapon window.
		/// </summary>
		internal static bool IsNew(int id) { var code = Code(id); return code >= 0 && code < 300 && code % 100 >= 40 && code % 100 < 48; }
		internal static bool IsUpgrade(int id) { var code = Code(id); return code >= 0 && code < 300 && code % 100 >= 60 && code % 100 < 68; }
		internal static bool IsGear(int id) { return IsNew(id) || IsUpgrade(id); }
		internal static string Name(int id) { return WeaponProgression.Name(id); }
		internal static string Prefab(int id) { return Prefabs[Stage(id) - 5][Index(id)]; }
		internal static string Affinity(string prefab)
		{
			var plugin = SurvivalPlugin.Instance;
			// Returns an empty string outside an active run or before stage 5, so tooltips gain
			// nothing.
			if (!plugin || !plugin.Active || plugin.Progress.BiomeStage < 5) return "";
			return WeaponProgression.Affinity(prefab);
		}

		private static ItemDrop.ItemData Owned(Inventory inv, string name)
		{
			// Among owned copies, an equipped one comes first, then the highest quality.
			return inv.GetAllItems().Where(i => Techniques.Prefab(i) == name).OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();
		}

		private static bool HasAmmo(Inventory inv)
		{
			return inv.GetAllItems().Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == "arrows" && i.m_stack > 0);
		}

		private static bool CanGrant(Inventory inv, int biome, int index)
		{
			if (!ObjectDB.instance) return false;
			var prefab = ObjectDB.instance.GetItemPrefab(Prefabs[biome][index]);
			if (!prefab || !inv.CanAddItem(prefab, 1)) return false;
			// Index 6 is the bow column; a bow without arrows in the inventory also needs room for
			// wooden arrows and at least two empty slots.
			if (index != 6 || HasAmmo(inv)) return true;
			var arrow = ObjectDB.instance.GetItemPrefab("ArrowWood");
			return arrow && inv.CanAddItem(arrow, 1) && inv.GetEmptySlots() >= 2;
		}

		internal static void Add(Inventory inv, List<int> pool)
		{
			var plugin = SurvivalPlugin.Instance;
			// Adds late gear to the pool only in an active run at stage 5 or later.
			if (plugin && plugin.Active && plugin.Progress.BiomeStage >= 5) WeaponProgression.Add(inv, pool);
		}


		internal static string Detail(Inventory inv, int id)
		{
			return WeaponProgression.Detail(inv, id);
		}

		/// <summary>
		/// Ids outside the late gear ranges are rejected before WeaponProgression sees them.
		/// </summary>
		internal static bool Apply(Player player, int id) { return IsGear(id) && WeaponProgression.Apply(player, id); }

	}

	[HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
	internal static class LateWeaponTooltip
	{
		private static void Postfix(ItemDrop.ItemData __0, ref string __result)
		{
			// __0 is the item passed to the static GetTooltip overload named in the patch
			// attribute.
			if (__0 != null) __result += LateWeapons.Affinity(Techniques.Prefab(__0));
		}
	}
}
