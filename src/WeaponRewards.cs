/*
 * Routes reward-card ids to the gear subsystems and handles the nine starter items itself. Name,
 * Prefab, Detail and Apply each ask the subsystems in a fixed order and use the first one that
 * claims the id, falling through to the local Prefabs table. Add gathers cards from only four of
 * those subsystems. Icon picks an item icon for gear, food, infusion and several named cards, and
 * falls back to a skill icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
	/// <summary>Cards for the starter weapons and armor.</summary>
	internal static class WeaponRewards
	{
		// Reward IDs: -100 - index = new gear;
		// -110 - index = quality upgrade.
		private const int NewBase = -100;
		/// <summary>
		/// With nine prefabs, new ids run from -100 to -108 and upgrade ids from -110 to -118, so
		/// the two ranges never overlap.
		/// </summary>
		private const int UpgradeBase = NewBase - 10;
		/// <summary>
		/// True for any subsystem's new-gear id, or for a local id from -100 down to -108.
		/// </summary>
		internal static bool IsNew(int id) => (WeaponProgression.IsCard(id) && !WeaponProgression.IsUpgrade(id)) || ArmorProgression.IsNew(id) || Card.IsAxeHead(id) || CapeRewards.IsNew(id) || LateWeapons.IsNew(id) || PlainsWeapons.IsNew(id) || MountainWeapons.IsNew(id) || SwampWeapons.IsNew(id) || ForestWeapons.IsNew(id) || (id <= NewBase && id > NewBase - Prefabs.Length);
		internal static bool IsUpgrade(int id) => WeaponProgression.IsUpgrade(id) || ArmorProgression.IsUpgrade(id) || id == Card.EarlyAxesUpgrade || CapeRewards.IsUpgrade(id) || LateWeapons.IsUpgrade(id) || PlainsWeapons.IsUpgrade(id) || MountainWeapons.IsUpgrade(id) || SwampWeapons.IsUpgrade(id) || ForestWeapons.IsUpgrade(id) || (id <= UpgradeBase && id > UpgradeBase - Prefabs.Length);

		internal static bool IsGear(int id) => IsNew(id) || IsUpgrade(id);

		/// <summary>
		/// Turns a local id back into its table index: -104 gives 4 (Bow) and -112 gives 2
		/// (AxeFlint).
		/// </summary>
		private static int Index(int id) => (IsNew(id) ? NewBase : UpgradeBase) - id;

		internal static string Name(int id)
		{
			// The first subsystem whose predicate accepts the id answers, so ArmorProgression is
			// consulted before WeaponProgression.
			if (ArmorProgression.IsGear(id)) return ArmorProgression.Name(id);
			if (WeaponProgression.IsCard(id)) return WeaponProgression.Name(id);
			if (EarlyAxes.IsGear(id)) return EarlyAxes.Name(id);
			if (CapeRewards.IsGear(id)) return CapeRewards.Name(id);
			if (LateWeapons.IsGear(id)) return LateWeapons.Name(id);
			if (PlainsWeapons.IsGear(id)) return PlainsWeapons.Name(id);
			if (MountainWeapons.IsGear(id)) return MountainWeapons.Name(id);
			if (SwampWeapons.IsGear(id)) return SwampWeapons.Name(id);
			if (ForestWeapons.IsGear(id)) return ForestWeapons.Name(id);
			return ArmorPieces.Name(Prefab(id));
		}

		internal static string Prefab(int id)
		{
			if (ArmorProgression.IsGear(id)) return ArmorProgression.Prefab(id);
			if (WeaponProgression.IsCard(id)) return WeaponProgression.Prefab(id);
			if (EarlyAxes.IsGear(id)) return EarlyAxes.Prefab(id);
			if (CapeRewards.IsGear(id)) return CapeRewards.Prefab(id);
			if (LateWeapons.IsGear(id)) return LateWeapons.Prefab(id);
			if (PlainsWeapons.IsGear(id)) return PlainsWeapons.Prefab(id);
			if (MountainWeapons.IsGear(id)) return MountainWeapons.Prefab(id);
			if (SwampWeapons.IsGear(id)) return SwampWeapons.Prefab(id);
			if (ForestWeapons.IsGear(id)) return ForestWeapons.Prefab(id);
			return Prefabs[Index(id)];
		}

		/// <summary>
		/// The delegate is bound once to the non-public Inventory.Changed method, avoiding a
		/// reflection lookup on every use.
		/// </summary>
		private static readonly Action<Inventory, bool, bool> changed = (Action<Inventory, bool, bool>)
			Delegate.CreateDelegate(typeof(Action<Inventory, bool, bool>),
				AccessTools.Method(typeof(Inventory), "Changed"));

		/// <summary>
		/// Picks a copy of the prefab still below its own max quality, preferring equipped items,
		/// then higher quality; returns null when every copy is capped or absent.
		/// </summary>
		private static ItemDrop.ItemData Target(Inventory inv, string name) =>
			inv.GetAllItems().Where(i => Techniques.Prefab(i) == name && i.m_quality < i.m_shared.m_maxQuality)
				.OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();

		private static bool CanGrant(Inventory inv, int index)
		{
			var ob = ObjectDB.instance;
			if (!ob) return false;
			var prefab = ob.GetItemPrefab(Prefabs[index]);
			if (!prefab || !inv.CanAddItem(prefab, 1)) return false;
			// A bow also needs room for ArrowWood: either two free slots or space on an existing
			// arrow stack.
			if (Prefabs[index] != "Bow") return true;
			var ammo = ob.GetItemPrefab("ArrowWood");
			if (!ammo || !inv.CanAddItem(ammo, 1)) return false;
			var wood = ammo.GetComponent<ItemDrop>().m_itemData;
			return inv.GetEmptySlots() >= 2 || inv.FindFreeStackSpace(wood.m_shared.m_name, wood.m_worldLevel) >= 1;
		}

		internal static void Add(Inventory inv, List<int> pool)
		{
			EarlyAxes.Add(inv, pool);
			WeaponProgression.Add(inv, pool);
			CapeRewards.Add(inv, pool);
			ArmorProgression.Add(inv, pool);
		}

		internal static string Detail(Inventory inv, int id)
		{
			if (ArmorProgression.IsGear(id)) return ArmorProgression.Detail(inv, id);
			if (WeaponProgression.IsCard(id)) return WeaponProgression.Detail(inv, id);
			if (EarlyAxes.IsGear(id)) return EarlyAxes.Detail(inv, id);
			if (CapeRewards.IsGear(id)) return CapeRewards.Detail(inv, id);
			if (LateWeapons.IsGear(id)) return LateWeapons.Detail(inv, id);
			if (PlainsWeapons.IsGear(id)) return PlainsWeapons.Detail(inv, id);
			if (MountainWeapons.IsGear(id)) return MountainWeapons.Detail(inv, id);
			if (SwampWeapons.IsGear(id)) return SwampWeapons.Detail(inv, id);
			if (ForestWeapons.IsGear(id)) return ForestWeapons.Detail(inv, id);
			// Local new ids describe a fresh Q1 item, and the bow text mentions the bundled wood
			// ammo.
			if (IsNew(id))
				return (Prefab(id) == "Bow" ? "Quality 1 crude bow + unlimited wood ammo." : "Quality 1. Added to inventory.") + LeatherBonuses.CardDescription(Prefab(id), 1);
			// Upgrade text follows Target, so when every copy is capped it reports maximum
			// quality.
			var it = Target(inv, Prefab(id));
			return it == null ? "Already at maximum quality."
				: "Quality " + it.m_quality + " → " + (it.m_quality + 1) + ". Full repair." + LeatherBonuses.CardDescription(Prefab(id), it.m_quality + 1);
		}

		internal static bool Apply(Player player, int id)
		{
			// Removed cards are rejected before any dispatch.
			if (Card.Removed(id)) return false;
			if (ArmorProgression.IsGear(id)) return ArmorProgression.Apply(player, id);
			if (WeaponProgression.IsCard(id)) return WeaponProgression.Apply(player, id);
			if (EarlyAxes.IsGear(id)) return EarlyAxes.Apply(player, id);
			if (CapeRewards.IsGear(id)) return CapeRewards.Apply(player, id);
			if (LateWeapons.IsGear(id)) return LateWeapons.Apply(player, id);
			if (PlainsWeapons.IsGear(id)) return PlainsWeapons.Apply(player, id);
			if (MountainWeapons.IsGear(id)) return MountainWeapons.Apply(player, id);
			if (SwampWeapons.IsGear(id)) return SwampWeapons.Apply(player, id);
			if (ForestWeapons.IsGear(id)) return ForestWeapons.Apply(player, id);
			var inv = player.GetInventory(); int index = Index(id);
			if (IsUpgrade(id))
			{
				var it = Target(inv, Prefabs[index]);
				if (it == null) return false;
				// Quality rises by exactly one and durability refills to the new maximum.
				it.m_quality++; it.m_durability = it.GetMaxDurability();
				changed(inv, true, false); return true;
			}
			// Holding the starter item at any quality blocks a second copy.
			if (inv.GetAllItems().Any(i => Techniques.Prefab(i) == Prefabs[index]) || !CanGrant(inv, index)) return false;
			var ob = ObjectDB.instance;
			var pf = ob.GetItemPrefab(Prefabs[index]);
			var item = pf.GetComponent<ItemDrop>().m_itemData.Clone();
			item.m_dropPrefab = pf; item.m_quality = 1; item.m_stack = 1; item.m_durability = item.GetMaxDurability();
			if (!inv.AddItem(item)) return false;
			// If the arrows cannot be added, the bow is taken back, so the grant is all or
			// nothing.
			if (Prefabs[index] == "Bow" && !inv.AddItem(ob.GetItemPrefab("ArrowWood"), 1)) { inv.RemoveItem(item); return false; }
			return true;
		}

		internal static UnityEngine.Sprite Icon(Player p, int id)
		{
			if (id == Card.Rested) return RestedReward.Icon();
			// Infusions show their first material, gear its prefab, and food its first prefab.
			string prefab = WeaponPlan.IsInfusion(id) ? WeaponInfusions.Materials(id)[0]
				: IsGear(id) ? Prefab(id)
				: FoodRewards.IsFood(id) ? FoodRewards.FirstPrefab(id) : null;
			// Non-negative ids are used directly as skill types; Guard, Evasion and all other
			// negative ids map to fixed values.
			Skills.SkillType skill = (Skills.SkillType)(id >= 0 ? id : id == Card.Guard ? 6 : id == Card.Evasion ? 108 : 102);
			// These named cards override the prefab with a representative item.
			if (id == Card.Retrieval) prefab = "SpearFlint";
			if (id == Card.Focus) prefab = "Bow";
			if (id == Card.FollowThrough) prefab = "Club";
			if (id == Card.Cleave) prefab = "AxeFlint";
			if (id == Card.Leap) prefab = "KnifeFlint";
			if (id == Card.Counter) prefab = "ShieldWood";
			if (id == Card.Brace) prefab = "ShieldWoodTower";
			if (id == Card.Leather) prefab = "ArmorLeatherChest";
			if (id == Card.Sidestep) prefab = "ArmorRagsChest";
			if (id == Card.Arrows) prefab = "ArrowWood";
			if (id == Card.FireAmmo) prefab = TrialAmmo.Prefab;

			var itemPrefab = prefab != null && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
			if (itemPrefab)
			{
				var data = itemPrefab.GetComponent<ItemDrop>().m_itemData;
				// The item icon is used only when the prefab has at least one; otherwise the
				// matching skill's icon is returned, or null.
				if (data.m_shared.m_icons != null && data.m_shared.m_icons.Length > 0)
					return data.GetIcon();
			}
			var s = p ? p.GetSkills() : null;
			var def = s && s.m_skills != null ? s.m_skills.FirstOrDefault(d => d.m_skill == skill) : null;
			return def != null ? def.m_icon : null;
		}

		// Prefab per gear index: club, spear, axe, knife, bow, shield, helmet, chest, legs.
		internal static readonly string[] Prefabs =
			{ "Club", "SpearFlint", "AxeFlint", "KnifeFlint", "Bow", "ShieldWood", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" };

		// Display title per gear index.
		private static readonly string[] Titles = { "Club", "Flint spear", "Flint axe", "Flint knife",
			"Crude bow", "Wood shield", "Leather helmet", "Leather tunic", "Leather pants" };
	}
}
