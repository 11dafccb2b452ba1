/*
 * Builds, describes and applies reward cards that move one weapon per family along the per-stage
 * paths in WeaponPlan, either by raising its quality or by replacing it with the stage's weapon.
 * Add fills the card pool from the player's inventory, Name and Detail render a card, and Apply
 * resolves it. All of them find the weapon through Owned, so they agree on which item a card
 * refers to. Replacement goes through CanConvert and then Convert, which swaps the item in place
 * and rolls back if a step fails. Prepare raises the quality cap and tags the item, and a Harmony
 * postfix on inventory loading prepares tagged items again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials;

/// <summary>Complete chronological evolution of one configured weapon line per family.</summary>
internal static class WeaponProgression
{
	/// <summary>
	/// Custom-data key written by Prepare; the load postfix uses its presence to find items that
	/// need the raised cap again.
	/// </summary>
	internal const string Tag = "OdinsTrials.Weapon";
	/// <summary>
	/// Reflected MemberwiseClone, used to give one item its own shallow copy of its shared data.
	/// </summary>
	private static readonly MethodInfo clone = AccessTools.Method(typeof(object), "MemberwiseClone");
	/// <summary>
	/// Message from the latest Apply; it is reset to null at the start of each call and stays null
	/// whenever Apply returns false.
	/// </summary>
	internal static string LastResult;

	internal static bool IsCard(int id) => WeaponPlan.Decode(id, out _, out _, out _);
	internal static bool IsUpgrade(int id) => WeaponPlan.Decode(id, out _, out _, out bool u) && u;

	internal static void Prepare(ItemDrop.ItemData item)
	{
		// Items outside every weapon family are left untouched and untagged.
		if (item == null || WeaponPlan.Family(Techniques.Prefab(item)) < 0) return;
		if (item.m_shared.m_maxQuality != WeaponPlan.MaxQuality)
		{
			// A shallow copy is swapped in before the cap changes, so the object this item shared
			// before is not modified.
			item.m_shared = (ItemDrop.ItemData.SharedData)clone.Invoke(item.m_shared, null);
			item.m_shared.m_maxQuality = WeaponPlan.MaxQuality;
		}
		item.m_customData[Tag] = "1";
	}

	internal static ItemDrop.ItemData Owned(Inventory inv, int family, int stage)
	{
		// Returns null when no item of the family is in the inventory.
		var owned = inv.GetAllItems().Where(i => WeaponPlan.Family(Techniques.Prefab(i)) == family).ToArray();
		var current = WeaponPlan.Paths[stage][family];
		// Ranking order is: base prefab equal to this stage's path, then highest tier, then
		// equipped, then highest quality. For example, given a Q5 tier-1 item and a Q2 tier-2
		// item, neither on the path, the tier-2 item wins.
		return owned.OrderByDescending(i => WeaponPlan.Base(Techniques.Prefab(i)) == current)
			.ThenByDescending(i => WeaponPlan.Tier(Techniques.Prefab(i)))
			.ThenByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();
	}

	private static bool HasAmmo(Inventory inv, string ammoType) => inv.GetAllItems()
		.Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoType && i.m_stack > 0);

	/// <summary>
	/// A null old means a fresh grant that needs its own slot; otherwise old must still be in the
	/// inventory and the new weapon takes its slot.
	/// </summary>
	internal static bool CanConvert(Inventory inv, ItemDrop.ItemData old, string destination)
	{
		var pf = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(destination) : null;
		if (!pf || !pf.GetComponent<ItemDrop>() || (old != null && !inv.ContainsItem(old))) return false;
		var sd = pf.GetComponent<ItemDrop>().m_itemData.m_shared;
		// A bow counts as needing ammo only when no stack of its ammo type is present; Convert
		// then adds one ArrowWood.
		bool bow = sd.m_itemType == ItemDrop.ItemData.ItemType.Bow && !HasAmmo(inv, sd.m_ammoType);
		if (old == null && !inv.CanAddItem(pf, 1)) return false;
		if (bow)
		{
			var ammo = ObjectDB.instance.GetItemPrefab("ArrowWood");
			// Free slots needed: two for a fresh bow (bow plus arrows), one when replacing,
			// because the bow reuses the old slot.
			if (!ammo || !inv.CanAddItem(ammo, 1) || inv.GetEmptySlots() < (old == null ? 2 : 1)) return false;
		}
		return true;
	}

	internal static bool CanAcquire(Inventory inv, int stage, int family)
	{
		string path = WeaponPlan.Paths[stage][family];
		// A stage with no path for this family, and the stage 0 / family 2 pair, never offer a
		// new-weapon card.
		if (path == null || (stage == 0 && family == 2)) return false;
		var old = Owned(inv, family, stage);
		// If the inventory holds no weapon of this family but WorldWeaponOwnership reports one as
		// recoverable, no fresh weapon is offered.
		if (old == null && WorldWeaponOwnership.Recoverable(inv, family)) return false;
		if (old != null && WeaponPlan.Base(Techniques.Prefab(old)) == path) return false;
		// There is never a step down: an owned weapon of a higher tier than the path keeps its
		// place.
		if (old != null && WeaponPlan.Tier(Techniques.Prefab(old)) > WeaponPlan.Tier(path)) return false;
		return CanConvert(inv, old, path);
	}

	internal static void Add(Inventory inv, List<int> pool)
	{
		var plugin = SurvivalPlugin.Instance;
		if (!plugin || !plugin.Active || !ObjectDB.instance) return;
		int stage = plugin.Progress.BiomeStage;
		foreach (var item in inv.GetAllItems())
		{
			Prepare(item);
			// Every item is prepared and marked before the scan, so the quality checks below
			// compare against the raised cap.
			WorldWeaponOwnership.Mark(plugin.Viking, item);
		}
		// Nine families are scanned, and one family can add both an upgrade card and a new-weapon
		// card to the same pool.
		for (int f = 0; f < 9; f++)
		{
			if (WeaponPlan.Paths[stage][f] == null) continue;
			var owned = Owned(inv, f, stage);
			if (owned != null && owned.m_quality < WeaponPlan.MaxQuality) pool.Add(WeaponPlan.UpgradeId(stage, f));
			if (CanAcquire(inv, stage, f)) pool.Add(WeaponPlan.NewId(stage, f));
		}
	}

	internal static string Prefab(int id)
	{
		if (!WeaponPlan.Decode(id, out int stage, out int family, out bool upgrade)) return null;
		var plugin = SurvivalPlugin.Instance;
		// Upgrade cards name the weapon actually owned, which may be a variant prefab. New-weapon
		// cards, and upgrades with no owner found, fall back to the stage path.
		var owned = upgrade && plugin && plugin.Viking ? Owned(plugin.Viking.GetInventory(), family, stage) : null;
		return owned == null ? WeaponPlan.Paths[stage][family] : Techniques.Prefab(owned);
	}

	internal static string Name(int id) => ArmorPieces.Name(Prefab(id)) + (IsUpgrade(id) ? " +1 quality" : "");

	internal static string Detail(Inventory inv, int id)
	{
		if (!WeaponPlan.Decode(id, out int stage, out int family, out bool upgrade)) return "Unavailable.";
		var old = Owned(inv, family, stage);
		string next = WeaponPlan.Paths[stage][family];
		// The chance is for the next level, so a Q3 weapon uses UpgradeSuccessPercent(4); with no
		// owned weapon it stays 0.
		int successPercent = old == null ? 0 : WeaponPlan.UpgradeSuccessPercent(old.m_quality + 1);
		string detail = upgrade
			? old == null ? "Weapon unavailable." : $"{successPercent}% chance: Q{old.m_quality} → Q{old.m_quality + 1}. {(successPercent == 100 ? "Guaranteed upgrade." : "Failure keeps your weapon and Q.")} Uses this reward. Cap Q10."
			: old == null ? $"Receive Quality 1 {ArmorPieces.Name(next)}."
			: $"Evolve {ArmorPieces.Name(Techniques.Prefab(old))} into {ArmorPieces.Name(next)}. Keep Q{old.m_quality} and equipped state. Guaranteed; replaces previous weapon.";
		// At stage 7, an owned item whose prefab differs from its base prefab gets an extra note
		// when it evolves.
		if (!upgrade && stage == 7 && old != null && WeaponPlan.Base(Techniques.Prefab(old)) != Techniques.Prefab(old))
			detail += " Previous gem effect is replaced; select a North essence separately.";
		return detail + (family == 6 ? "\nUnlimited ammo; keeps your arrow type." : "");
	}

	internal static bool Apply(Player player, int id)
	{
		LastResult = null;
		var plugin = SurvivalPlugin.Instance;
		// Cards from a stage other than the current BiomeStage are refused.
		if (!plugin || !plugin.Active || player != plugin.Viking ||
			!WeaponPlan.Decode(id, out int stage, out int family, out bool upgrade) ||
			stage != plugin.Progress.BiomeStage) return false;
		var inv = player.GetInventory();
		var old = Owned(inv, family, stage);
		if (upgrade)
		{
			if (old == null || old.m_quality >= WeaponPlan.MaxQuality) return false;
			Prepare(old);
			int previous = old.m_quality;
			// The roll is derived from the run seed and the attempt counter, so each attempt uses
			// a fresh index even after a failure.
			bool success = WeaponPlan.QualitySucceeds(plugin.Progress.Seed, plugin.Progress.QualityAttempts, previous + 1);
			if (success)
			{
				old.m_quality++;
				old.m_durability = old.GetMaxDurability();
				Changed(inv);
			}
			// The counter advances on both outcomes, and a failed roll still returns true, which
			// consumes the card.
			plugin.Progress.QualityAttempts++;
			LastResult = success
				? $"{ArmorPieces.Name(Techniques.Prefab(old))}: Q{previous} → Q{old.m_quality}!"
				: $"Upgrade failed. {ArmorPieces.Name(Techniques.Prefab(old))} remains Q{previous} — weapon retained.";
			return true;
		}
		// Acquisition conditions are checked again at apply time rather than relied on from pool
		// building.
		if (!CanAcquire(inv, stage, family) || !Convert(player, old, WeaponPlan.Paths[stage][family])) return false;
		LastResult = old == null
			? $"Received {ArmorPieces.Name(WeaponPlan.Paths[stage][family])} at Q1."
			: $"Evolved to {ArmorPieces.Name(WeaponPlan.Paths[stage][family])} — Q{old.m_quality} preserved.";
		return true;
	}

	/// <summary>
	/// Calls the inventory's non-public Changed method through reflection with the arguments (true,
	/// false) after direct edits.
	/// </summary>
	internal static void Changed(Inventory inv) =>
		AccessTools.Method(typeof(Inventory), "Changed", null, null).Invoke(inv, new object[] { true, false });

	internal static bool Convert(Player player, ItemDrop.ItemData old, string destination)
	{
		var inv = player.GetInventory();
		if (!CanConvert(inv, old, destination)) return false;
		var pf = ObjectDB.instance.GetItemPrefab(destination);
		var item = pf.GetComponent<ItemDrop>().m_itemData.Clone();
		item.m_dropPrefab = pf; item.m_stack = 1;
		// Quality carries over clamped to 1..MaxQuality: an old Q0 becomes Q1, and a fresh grant
		// is always Q1.
		item.m_quality = old == null ? 1 : Math.Min(WeaponPlan.MaxQuality, Math.Max(1, old.m_quality));
		item.m_equipped = false;
		if (old != null)
		{
			// A new dictionary, so later edits to either item's custom data leave the other
			// untouched.
			item.m_customData = new Dictionary<string, string>(old.m_customData);
			item.m_crafterID = old.m_crafterID; item.m_crafterName = old.m_crafterName;
			item.m_worldLevel = old.m_worldLevel; item.m_gridPos = old.m_gridPos;
		}
		Prepare(item);
		WorldWeaponOwnership.Mark(player, item);
		// Durability is set after quality and Prepare, so the maximum matches the final quality.
		item.m_durability = item.GetMaxDurability();
		bool ammoNeeded = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && !HasAmmo(inv, item.m_shared.m_ammoType);
		// Snapshot of the equipped items, used by the rollback to re-equip anything that was lost.
		var oldEquipped = inv.GetAllItems().Where(i => i.m_equipped).ToArray();
		// A pending equip from TrialWeaponEquip counts as equipped, so the replacement inherits
		// it.
		bool oldWasEquipped = old != null && (old.m_equipped || TrialWeaponEquip.IsPending(old));
		ItemDrop.ItemData ammo = null;
		try
		{
			if (old != null)
			{
				// The weapon is unequipped before removal; if removal fails it is re-equipped and
				// nothing else has changed.
				if (oldWasEquipped) player.UnequipItem(old, false);
				if (!inv.RemoveItem(old))
				{
					if (oldWasEquipped) player.EquipItem(old, false);
					return false;
				}
			}
			bool added = old == null ? inv.AddItem(item) : inv.AddItem(item, old.m_gridPos);
			if (!added) throw new InvalidOperationException("Replacement slot unavailable");
			if (ammoNeeded)
			{
				var pa = ObjectDB.instance.GetItemPrefab("ArrowWood");
				ammo = pa.GetComponent<ItemDrop>().m_itemData.Clone();
				ammo.m_dropPrefab = pa; ammo.m_stack = 1;
				if (!inv.AddItem(ammo)) throw new InvalidOperationException("Ammo slot unavailable");
			}
			if (oldWasEquipped && !player.EquipItem(item, false))
			{
				// If equipping is refused while TrialWeaponEquip reports the player as locked, the
				// equip is queued instead of failing.
				if (!TrialWeaponEquip.Locked(player)) throw new InvalidOperationException("Unable to equip replacement");
				TrialWeaponEquip.Queue(player, item);
			}
			Changed(inv);
			return true;
		}
		catch (Exception)
		{
			// Rollback removes the new item and any added arrows, restores old at its grid
			// position, then re-equips snapshot items that lost their equipped state.
			if (item.m_equipped) player.UnequipItem(item, false);
			if (inv.ContainsItem(item)) inv.RemoveItem(item);
			if (ammo != null && inv.ContainsItem(ammo)) inv.RemoveItem(ammo);
			if (old != null && !inv.ContainsItem(old)) inv.AddItem(old, old.m_gridPos);
			foreach (var i in oldEquipped)
				if (inv.ContainsItem(i) && !i.m_equipped) player.EquipItem(i, false);
			Changed(inv);
			return false;
		}
	}

	/// <summary>Complementary preview text from the same configured paths used to evolve.</summary>
	internal static string Affinity(string prefab)
	{
		var plugin = SurvivalPlugin.Instance; int fam = WeaponPlan.Family(prefab);
		// Only families 0 through 7, and only from stage 1 on; otherwise the text is empty.
		if (!plugin || !plugin.Active || fam < 0 || fam >= 8 || plugin.Progress.BiomeStage == 0) return "";
		int stage = plugin.Progress.BiomeStage;
		// Maps a family to an armor role index; for example, family 3 reads role 0.
		int role = new[] { 2, 2, 1, 0, 2, 1, 0, 1 }[fam];
		// The bonus grows with the stage: at stage 3 the text shows +20.
		return $"\nSurvival: {ArmorPlan.SetNames[stage][role]} ({ArmorPlan.Roles[role]}) full path grants +{5 + 5 * stage} to this weapon's skill (cap 100).";
	}
}

[HarmonyPatch]
internal static class RestoreTrialWeaponQuality
{
	/// <summary>
	/// Patches every instance method named Load on Inventory, whatever its signature.
	/// </summary>
	private static IEnumerable<MethodBase> TargetMethods() =>
		typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			.Where(m => m.Name == "Load");

	private static void Postfix(Inventory __instance)
	{
		// Only items carrying the tag are prepared again.
		foreach (var item in __instance.GetAllItems())
			if (item.m_customData.ContainsKey(WeaponProgression.Tag)) WeaponProgression.Prepare(item);
	}
}
