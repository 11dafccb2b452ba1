/*
 * Gives leather armor its run bonuses: a helmet that widens the Bloodstone pickup radius by 15–30%
 * with quality, and a full-set effect that restores 2 health and 2 stamina on pickup at most once
 * every 2 seconds. The helmet quality is published on the player's ZDO so other clients can
 * compute that player's radius. Two Harmony postfixes add the hover text to item tooltips and pass
 * food totals through ArmorPieces.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OdinsTrials
{
	[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] {
		typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
	internal static class LeatherHoverTooltip
	{
		private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
		{
			// __1 is the quality argument of GetTooltip, used for the helmet's percentage.
			__result += LeatherBonuses.Hover(__0, __1);
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
	internal static class LeatherFoodStats
	{
		/// <summary>
		/// Lets ArmorPieces change the health and stamina totals that GetTotalFoodValue produced.
		/// </summary>
		private static void Postfix(Player __instance, ref float __0, ref float __1)
		{
			LeatherBonuses.FoodStats(__instance, ref __0, ref __1);
		}
	}

	internal static class LeatherBonuses
	{
		/// <summary>
		/// ZDO key holding the published helmet quality, 0 when inactive.
		/// </summary>
		private const string HelmetKey = "OdinsTrials.LeatherHelmet.5";
		private static Player lastCollector;
		private static string lastParty;
		private static float recoveryAt;

		internal static int Quality(Player p, string prefab)
		{
			if (!p) return 0;
			return EquipmentBonuses.Quality(p, prefab);
		}

		internal static bool Enabled(Player p)
		{
			var plugin = SurvivalPlugin.Instance;
			// Only the run's own player gets bonuses, and not while a clear is being rewarded.
			return plugin && plugin.Active && !plugin.RewardingClear && plugin.Viking == p;
		}

		internal static bool FullSet(Player p)
		{
			return Quality(p, "HelmetLeather") > 0 && Quality(p, "ArmorLeatherChest") > 0
				&& Quality(p, "ArmorLeatherLegs") > 0;
		}

		internal static float Radius(int quality)
		{
			// Quality 0 keeps the base 2.8; quality 1 gives 2.8 × 1.15 = 3.22; quality 4 or higher
			// caps at 2.8 × 1.3 = 3.64.
			return 2.8f * (quality > 0 ? 1.1f + 0.05f * Math.Min(4, quality) : 1f);
		}

		internal static string Description(string prefab, int quality)
		{
			// Clamped to 1–4 so the text matches Radius, e.g. quality 1 reads +15%, quality 4 or
			// more +30%.
			quality = Math.Min(4, Math.Max(1, quality));
			if (Array.IndexOf(ArmorPieces.Leather, prefab) < 0) return "";
			var radius = prefab == "HelmetLeather"
				? "\n+" + (10 + 5 * quality) + "% Bloodstone pickup radius." : "";
			return ArmorPieces.Description(prefab) + radius
				+ "\nFull set: pickups restore 2 health and 2 stamina (2s cooldown).";
		}

		internal static string CardDescription(string prefab, int quality)
		{
			if (Array.IndexOf(ArmorPieces.Leather, prefab) < 0) return "";
			return ArmorPieces.CardDescription(prefab) + (prefab == "HelmetLeather"
				? " +" + (10 + 5 * Math.Min(4, Math.Max(1, quality))) + "% pickup radius." : "")
				+ "\nSet: pickups restore 2 HP / 2 stamina (2s cooldown).";
		}

		internal static string Hover(ItemDrop.ItemData item, int quality)
		{
			if (item == null) return "";
			var prefab = Techniques.Prefab(item);
			if (!Enabled(Player.m_localPlayer) || Array.IndexOf(ArmorPieces.Leather, prefab) < 0) return "";
			return (prefab == "HelmetLeather" ? "\n+" + (10 + 5 * Math.Min(4, Math.Max(1, quality))) + "% pickup radius" : "")
				+ "\nLeather set: pickups restore 2 HP / 2 stamina (2s)";
		}

		internal static void Publish(Player p, bool active)
		{
			var zdo = SurvivalPlugin.Data(p);
			// Only the ZDO owner writes, and only when the value changed, to avoid needless
			// network updates.
			if (zdo == null || !zdo.IsOwner()) return;
			var quality = active ? Quality(p, "HelmetLeather") : 0;
			if (zdo.GetInt(HelmetKey, 0) != quality) zdo.Set(HelmetKey, quality);
		}

		internal static float PeerRadius(long peer)
		{
			// The local player's radius comes straight from equipped gear rather than from the
			// published value.
			if (peer == ZNet.GetUID()) return Radius(Quality(Player.m_localPlayer, "HelmetLeather"));
			var remote = ZNet.instance.GetPeer(peer);
			var zdo = remote == null ? null : ZDOMan.instance.GetZDO(remote.m_characterID);
			// A missing peer or ZDO falls back to quality 0, the base radius; published values are
			// clamped to 0–4.
			return Radius(zdo == null ? 0 : Mathf.Clamp(zdo.GetInt(HelmetKey, 0), 0, 4));
		}

		internal static void Recover(Player p)
		{
			if (!Enabled(p) || !FullSet(p)) return;
			var party = SurvivalPlugin.Instance.Party;
			// The cooldown restarts when a different player collects or the party value changes,
			// so the first pickup after that always heals.
			if (lastCollector != p || lastParty != party)
			{
				lastCollector = p; lastParty = party; recoveryAt = 0f;
			}
			if (Time.time < recoveryAt) return;
			// The next restore is allowed 2 seconds after this one.
			recoveryAt = Time.time + 2f;
			p.Heal(2f, true); p.AddStamina(2f);
		}

		internal static void FoodStats(Player p, ref float health, ref float stamina)
		{
			ArmorPieces.FoodStats(p, ref health, ref stamina);
		}
	}
}
