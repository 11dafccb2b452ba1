/*
 * Keeps native armor rules in step for the local player: rules are synced before equipping and
 * before equipment effects are recomputed, and the item being equipped is prepared first.
 */
namespace OdinsTrials;

[HarmonyLib.HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class ArmorEquipPreparation {
	private static void Prefix(Humanoid __instance, ItemDrop.ItemData item) {
		if (__instance is Player player && player == Player.m_localPlayer) {
			NativeArmorRules.Sync(player);
			NativeArmorRules.Prepare(item, LeatherBonuses.Enabled(player));
		}
	}
}

[HarmonyLib.HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
internal static class ArmorEffectPreparation {
	private static void Prefix(Humanoid __instance) {
		if (__instance is Player player && player == Player.m_localPlayer) {
			NativeArmorRules.Sync(player);
		}
	}
}

[HarmonyLib.HarmonyPatch(typeof(Player), "GetEquipmentModifier")]
internal static class SurvivalMovementRefund {
	private static void Postfix(Player __instance, int __0, ref float __result) {
		// This applies to any Player, not only the local one, and only modifier index 0 gets the
		// refund added.
		if (__0 == 0)
			__result += EquipmentBonuses.MovementRefund(__instance);
	}
}
