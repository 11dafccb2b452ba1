/*
 * Keeps a late boss's own table from dropping its stage reward, stages 5 to 7, and spawns those
 * reward items inside the arena instead.
 */
using System.Linq;
using UnityEngine;

namespace OdinsTrials
{
	internal static class LateBossRewards
	{
		private static string[] Items(int stage)
		{
			if (stage == 5) return new[] { "TrophySeekerQueen" };
			if (stage == 6) return new[] { "TrophyFader" };
			if (stage == 7) return new[] { "FrozenKingDrop", "CrownJewel" };
			return new string[0];
		}

		internal static void Prepare(Character boss)
		{
			var drops = boss.GetComponent<CharacterDrop>();
			if (!drops || ArenaStage.Current < 5) return;
			var rewards = Items(ArenaStage.Current);
			// Keeps drop entries with no prefab; removes only those whose prefab name is a reward
			// for the current stage.
			drops.m_drops = drops.m_drops.Where(d => !d.m_prefab || !rewards.Contains(d.m_prefab.name)).ToList();
		}

		internal static void Drop(int stage, Vector3 position)
		{
			if (!ArenaWorld.Here || !ZNetScene.instance) return;
			// Items are raised one unit above the chosen point and placed one unit apart along x
			// so they do not overlap.
			var names = Items(stage); position = MountainRewards.Point(position) + Vector3.up;
			for (var i = 0; i < names.Length; i++)
			{
				var prefab = ZNetScene.instance.GetPrefab(names[i]); if (!prefab) continue;
				Object.Instantiate(prefab, position + Vector3.right * i, Quaternion.identity);
			}
		}
	}
}
