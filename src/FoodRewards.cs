/*
 * Turns negative reward ids into packs of three foods and grants them by replacing the player's
 * active foods. Ids from -200 downward pick packs from the first six-item list, and ids from -600
 * downward pick from the swamp list. Both ranges share Packs, which holds the 20 ascending index
 * triples over 0..5. Detail and Icons look up each prefab in ObjectDB to build text and sprites,
 * and fall back to the stored name or null when the lookup fails. Apply checks the id and then
 * calls Grant, which builds Player.Food entries, swaps them into the player's food list and
 * refreshes the food state.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials
{
    internal static class FoodRewards
    {
        internal static readonly string[] Prefabs = {
            "CookedMeat", "CookedDeerMeat", "NeckTailGrilled", "Raspberry", "Mushroom", "Honey"
        };
        private static readonly string[] Names = {
            "Cooked boar meat", "Cooked deer meat", "Grilled neck tail",
            "Raspberry", "Red mushroom", "Honey"
        };
        internal static readonly string[] SwampPrefabs = {
            "Sausages", "BlackSoup", "TurnipStew",
            "ShocklateSmoothie", "DeerStew", "CarrotSoup"
        };
        private static readonly string[] SwampNames = {
            "Sausages", "Black soup", "Turnip stew",
            "Muckshake", "Deer stew", "Carrot soup"
        };
        /// <summary>
        /// Built once from Combinations, so it has C(6,3) = 20 entries, and each food id range
        /// covers 20 ids.
        /// </summary>
        internal static readonly int[][] Packs = Combinations();
        /// <summary>
        /// For example, -203 gives 3 and -605 gives 5. Callers must pass an id that IsFood accepts,
        /// because an id between -220 and -599 would index past the end of Packs.
        /// </summary>
        private static int PackIndex(int id) { return (id <= -600 ? -600 : -200) - id; }
        private static string[] Items(int id)
        {
            return id <= -600 ? SwampPrefabs : Prefabs;
        }

        /// <summary>
        /// Triples come in lexicographic order: index 0 is {0,1,2}, 1 is {0,1,3}, 2 is {0,1,4} and
        /// 3 is {0,1,5}. So id -203 maps to cooked boar meat, cooked deer meat and honey.
        /// </summary>
        private static int[][] Combinations()
        {
            List<int[]> result = new List<int[]>();
            for (int a = 0; a < 6; a++)
                for (int b = a + 1; b < 6; b++)
                    for (int c = b + 1; c < 6; c++)
                        result.Add(new int[] { a, b, c });
            return result.ToArray();
        }

        internal static bool IsFood(int id)
        {
            // Accepts -200..-219 and -600..-619 and nothing else.
            return id <= -200 && id > -200 - Packs.Length
                || id <= -600 && id > -600 - Packs.Length;
        }

        internal static string FirstPrefab(int id)
        {
            return Items(id)[Packs[PackIndex(id)][0]];
        }

        internal static string Detail(int id)
        {
            return string.Join("\n", Packs[PackIndex(id)].Select(i => {
                // When ObjectDB is missing or has no such prefab, the line shows only the display
                // name with a count of 1, and the stats are left out.
                GameObject o = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Items(id)[i]) : null;
                if (!o)
                    return "1 × " + ((id <= -600 ? SwampNames : Names)[i]);
                ItemDrop.ItemData.SharedData s = o.GetComponent<ItemDrop>().m_itemData.m_shared;
                return (id <= -600 ? SwampNames : Names)[i] + "\n" + s.m_food + " HP / " + s.m_foodStamina + " stamina · 20 min";
            }).ToArray()) + "\nAuto-eat: replaces all 3 active foods.";
        }

        internal static Sprite[] Icons(int id)
        {
            // Always returns three entries in pack order. An entry is null when its prefab is
            // missing or has no icons, so callers must handle null sprites.
            return Assets(Packs[PackIndex(id)], Items(id)).Select(asset => {
                ItemDrop.ItemData item = asset ? asset.GetComponent<ItemDrop>().m_itemData : null;
                if (item == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length < 1)
                    return (Sprite)null;
                return item.GetIcon();
            }).ToArray();
        }

        private static GameObject[] Assets(int[] pack, string[] prefabs)
        {
            return pack.Select(i => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabs[i]) : null).ToArray();
        }

        private static bool Available(GameObject[] assets)
        {
            // Every prefab in the pack must exist, carry an ItemDrop and restore more than zero
            // health; otherwise Grant does nothing.
            return assets.All(a => a && a.GetComponent<ItemDrop>() && a.GetComponent<ItemDrop>().m_itemData.m_shared.m_food > 0f);
        }

        internal static void Add(Inventory inv, List<int> pool)
        {
        }

        private static bool Grant(Player player, int[] pack, string[] prefabs)
        {
            // A false result means nothing changed, because these checks and Available both run
            // before the food list is touched.
            if (!player || player.IsDead() || !TrialFood.Enabled(player))
                return false;
            GameObject[] assets = Assets(pack, prefabs);
            if (!Available(assets))
                return false;
            List<Player.Food> foods = new List<Player.Food>();
            foreach (GameObject asset in assets)
            {
                ItemDrop.ItemData item = TrialFood.WithDuration(asset.GetComponent<ItemDrop>().m_itemData);
                item.m_dropPrefab = asset;
                item.m_stack = 1;
                foods.Add(new Player.Food {
                    m_name = asset.name, m_item = item, m_time = TrialFood.Duration,
                    m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina,
                    m_eitr = item.m_shared.m_foodEitr
                });
            }

            // Clears and refills the list that GetFoods returns, so the pack takes the place of
            // every food that was active.
            List<Player.Food> active = player.GetFoods();
            active.Clear();
            active.AddRange(foods);
            // Calls the private UpdateFood through reflection with 0 and true, so the player's
            // stats are recomputed at once from the new foods.
            AccessTools.Method(typeof(Player), "UpdateFood").Invoke(player, new object[] { 0f, true });
            // Timers are set again after that update, so each food starts with the full
            // TrialFood.Duration.
            foreach (Player.Food food in active)
                food.m_time = TrialFood.Duration;
            TrialFood.FullStrength(player);
            return true;
        }

        internal static bool Apply(Player player, int id)
        {
            return IsFood(id) && Grant(player, Packs[PackIndex(id)], Items(id));
        }
    }
}
