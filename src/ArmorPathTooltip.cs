/*
 * Adjusts armor tooltips: the shown item is swapped for the NativeArmorRules preview, and when
 * leather bonuses apply, its movement penalty is hidden and ArmorProgression hover text is
 * appended.
 */
namespace OdinsTrials;

[HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class ArmorPathTooltip {
	private static void Prefix(ref ItemDrop.ItemData __0) {
		__0 = NativeArmorRules.Preview(__0);
		if (__0 != null && __0.m_shared.m_movementModifier < 0f && LeatherBonuses.Enabled(Player.m_localPlayer)) {
			__0 = __0.Clone();
			// The clone gets its own SharedData copy, so zeroing the modifier leaves the original
			// item's SharedData object untouched.
			__0.m_shared = (ItemDrop.ItemData.SharedData)HarmonyLib.AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(__0.m_shared, null);
			__0.m_shared.m_movementModifier = 0f;
		}
	}

	private static void Postfix(ItemDrop.ItemData __0, ref string __result) {
		if (__0 != null && LeatherBonuses.Enabled(Player.m_localPlayer))
			__result += ArmorProgression.Hover(__0);
	}
}
