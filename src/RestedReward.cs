/*
 * Grants or refreshes the game's Rested effect as a trial reward, lasting 5 minutes plus the biome
 * clamped to 0-7, so biome 3 gives 480 seconds. Only an effect added here is remembered, so Clear
 * removes that one and leaves a Rested effect that already existed.
 */
using UnityEngine;

namespace OdinsTrials;

internal static class RestedReward {
	private static StatusEffect granted;
	private static Player recipient;

	internal static int Minutes(int biome) => 5 + Mathf.Clamp(biome, 0, 7);

	internal static bool Eligible(Player player) {
		if (!player || !ObjectDB.instance || !ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode())) return false;
		var effect = player.GetSEMan().GetStatusEffect("Rested".GetStableHashCode());
		// A player is eligible when Rested is absent or has under two minutes left.
		return !effect || effect.GetRemaningTime() < 120f;
	}

	internal static bool Apply(Player player, int biome) {
		if (!Eligible(player)) return false;
		var manager = player.GetSEMan();
		var effect = manager.GetStatusEffect("Rested".GetStableHashCode());
		if (!effect) {
			effect = manager.AddStatusEffect(ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()), false, 0, 0f, -1);
			if (!effect) return false;
			granted = effect; recipient = player;
		}
		SetDuration(effect, biome);
		return true;
	}

	internal static void SetDuration(StatusEffect effect, int biome) {
		effect.m_ttl = Minutes(biome) * 60f;
		// Resetting the elapsed time makes the new duration count from now.
		HarmonyLib.AccessTools.Field(typeof(StatusEffect), "m_time").SetValue(effect, 0f);
	}

	internal static Sprite Icon() {
		var effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) : null;
		return effect ? effect.m_icon : null;
	}
	internal static void Clear() {
		if (recipient && granted) recipient.GetSEMan().RemoveStatusEffect(granted, true);
		recipient = null; granted = null;
	}
}
