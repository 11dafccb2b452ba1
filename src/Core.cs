/*
 * Offers armor and cape rewards tied to the current biome stage, swaps or upgrades the player's
 * gear in place, and grants set and cape bonuses, alongside floating essence pickups and Harmony
 * patches on drops, tooltips and stamina. The Add methods turn reward ids into offers, Detail and
 * Hover describe them, and Apply carries them out. For new pieces Apply goes through
 * ArmorProgression.Replace, which tags a piece that was worn so Maintain can re-equip it once the
 * player is free to act. EssenceLedger.Write serialises drops in the order BloodstoneViews.Sync
 * reads them, and Sync keeps one spinning visual per live drop. AttackPaymentScope marks the melee
 * attack whose Update is running, so StaminaSpent can credit the stamina it scales to that swing.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OdinsTrials
{
    /// <summary>
    /// Armor rewards use 9 slots per stage: slot / 3 is the role (the set named in SkillNames) and
    /// slot % 3 is the part, so slot 5 is role 1, part 2.
    /// </summary>
    internal static class ArmorProgression
    {
        /// <summary>
        /// Custom-data key on a piece that should be worn but is not equipped yet; Replace copies
        /// the old item's custom data, so the mark carries over to its successor.
        /// </summary>
        private const string PendingTag = "OdinsTrials.PendingArmorEquip";
        /// <summary>
        /// Cached list of tagged items for pendingOwner, rebuilt by Maintain when dirty is set or
        /// the player changes.
        /// </summary>
        private static Player pendingOwner;
        private static bool dirty = true;
        private static readonly List<ItemDrop.ItemData> pending = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Ids that fail to decode are neither new, upgrade nor gear.
        /// </summary>
        internal static bool IsNew(int id) => ArmorPlan.Decode(id, out _, out _, out var upgrade) && !upgrade;
        internal static bool IsUpgrade(int id) => ArmorPlan.Decode(id, out _, out _, out var upgrade) && upgrade;
        internal static bool IsGear(int id) => ArmorPlan.Decode(id, out _, out _, out _);
        /// <summary>
        /// Prefabs is indexed by stage, then by slot.
        /// </summary>
        internal static string Prefab(int id) => ArmorPlan.Decode(id, out var stage, out var slot, out _) ? ArmorPlan.Prefabs[stage][slot] : null;
        internal static string Name(int id) => ArmorPieces.Name(Prefab(id));

        /// <summary>
        /// Finds the piece already held for the slot's role and part, counting only pieces whose
        /// First stage is at or below the given stage; highest tier for the stage wins, then an
        /// equipped item, then higher quality. Returns null when none match.
        /// </summary>
        internal static ItemDrop.ItemData Owned(Inventory inv, int stage, int slot)
        {
            var role = slot / 3; var part = slot % 3;
            return inv.GetAllItems().Where(i => { var p = ArmorPlan.Find(Techniques.Prefab(i)); return p != null && p.Role == role && p.Part == part && p.First <= stage; })
                .OrderByDescending(i => ArmorPlan.Tier(Techniques.Prefab(i), stage))
                .ThenByDescending(i => i.m_equipped)
                .ThenByDescending(i => i.m_quality).FirstOrDefault();
        }

        /// <summary>
        /// For each of the 9 slots, offers an upgrade when the best owned piece already is this
        /// stage's prefab and below quality 4; otherwise offers the new piece if there is an owned
        /// piece to replace or room for it. Stage 0 offers nothing, and a missing prefab skips its
        /// slot.
        /// </summary>
        internal static void Add(Inventory inv, List<int> pool)
        {
            var plugin = SurvivalPlugin.Instance;
            if (!plugin || !plugin.Active || !ObjectDB.instance) return;
            var stage = plugin.Progress.BiomeStage;
            if (stage == 0) return;
            for (var slot = 0; slot < 9; slot++)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(ArmorPlan.Prefabs[stage][slot]);
                if (!prefab) continue;
                var owned = Owned(inv, stage, slot);
                var same = owned != null && Techniques.Prefab(owned) == prefab.name;
                if (same)
                {
                    if (owned.m_quality < 4) pool.Add(ArmorPlan.Id(stage, slot, true));
                }
                else if (owned != null || inv.CanAddItem(prefab, 1))
                    pool.Add(ArmorPlan.Id(stage, slot, false));
            }
        }

        internal static string Detail(Inventory inv, int id)
        {
            // Undecodable ids give an empty string instead of a description.
            if (!ArmorPlan.Decode(id, out _, out _, out _)) return "";
            var prefab = Prefab(id);
            return ArmorPieces.Description(prefab) + "\n" + SetDescription(prefab);
        }

        internal static bool Apply(Player player, int id)
        {
            var plugin = SurvivalPlugin.Instance;
            // The offer is refused if the biome stage has moved on since it was made or the player
            // is not the plugin's Viking.
            if (!plugin || !plugin.Active || player != plugin.Viking || !ArmorPlan.Decode(id, out var stage, out var slot, out var upgrade) || plugin.Progress.BiomeStage != stage) return false;
            var inv = player.GetInventory();
            var old = Owned(inv, stage, slot);
            var prefab = Prefab(id);
            if (upgrade)
            {
                // The upgrade is checked again against the inventory as it is now, with quality 4
                // as the cap.
                if (old == null || Techniques.Prefab(old) != prefab || old.m_quality >= 4) return false;
                old.m_quality++;
                // Upgrading also refills durability to the maximum for the new quality.
                old.m_durability = old.GetMaxDurability();
                WeaponProgression.Changed(inv); 
                return true;
            }
            // A new piece keeps the predecessor's quality, capped at 4; with no predecessor it
            // starts at quality 1.
            if (old != null && Techniques.Prefab(old) == prefab) return false;
            return Replace(player, old, prefab, old == null ? 1 : Math.Min(4, old.m_quality));
        }

        /// <summary>
        /// Puts a fresh copy of the prefab's item data in place of old, taking over old's custom
        /// data and grid position, and queues re-equipping if old was worn or already waiting. On
        /// failure the inventory is restored and false is returned.
        /// </summary>
        internal static bool Replace(Player player, ItemDrop.ItemData old, string prefab, int quality)
        {
            var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!source) return false;
            var inv = player.GetInventory();
            // With no predecessor no slot is freed, so room is checked up front.
            if (old == null && !inv.CanAddItem(source, 1)) return false;
            var item = source.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = source;
            item.m_quality = quality;
            item.m_stack = 1;
            item.m_equipped = false;
            // Copying into a new dictionary keeps later tag changes on the new item off the old
            // one.
            if (old != null) item.m_customData = new Dictionary<string, string>(old.m_customData);
            // Counting the pending tag keeps a piece swapped twice before it could be equipped
            // queued for re-equipping.
            var wasEquipped = old != null && (old.m_equipped || old.m_customData.ContainsKey(PendingTag));
            if (wasEquipped) item.m_customData[PendingTag] = "1";
            item.m_durability = item.GetMaxDurability();
            NativeArmorRules.Prepare(item, true);
            try
            {
                if (old != null)
                {
                    // The new piece is added unequipped; Maintain puts it on through the pending
                    // tag.
                    if (old.m_equipped) player.UnequipItem(old, false);
                    // Failures throw so that the catch block is the single rollback path.
                    if (!inv.RemoveItem(old)) throw new InvalidOperationException("Predecessor unavailable");
                }
                if (!(old == null ? inv.AddItem(item) : inv.AddItem(item, old.m_gridPos))) throw new InvalidOperationException("No replacement slot");
                Maintain(player);
                WeaponProgression.Changed(inv);
                return true;
            }
            catch (Exception)
            {
                // Rollback removes the new item, puts the old one back at its grid position if it
                // is gone, and marks it for re-equipping when it had been worn.
                if (item.m_equipped) player.UnequipItem(item, false);
                if (inv.ContainsItem(item)) inv.RemoveItem(item);
                if (old != null)
                {
                    if (!inv.ContainsItem(old)) inv.AddItem(old, old.m_gridPos);
                    if (wasEquipped) { old.m_customData[PendingTag] = "1"; Maintain(player); }
                }
                WeaponProgression.Changed(inv);
                return false;
            }
        }

        /// <summary>
        /// Makes the next Maintain call rescan the inventory for tagged items.
        /// </summary>
        internal static void Changed() => dirty = true;

        /// <summary>
        /// Equips tagged pieces once the player can act, so it must be called repeatedly: it
        /// returns early while the player is attacking, dodging, in the intro, teleporting, dead,
        /// or swimming off the ground.
        /// </summary>
        internal static void Maintain(Player player)
        {
            // With no player or bonuses off, the cache is dropped and marked dirty so it is
            // rebuilt when they return.
            if (!player || !LeatherBonuses.Enabled(player)) { pending.Clear(); pendingOwner = null; dirty = true; return; }
            var inv = player.GetInventory();
            if (dirty || pendingOwner != player)
            {
                dirty = false;
                pendingOwner = player;
                pending.Clear();
                pending.AddRange(inv.GetAllItems().Where(i => i.m_customData.ContainsKey(PendingTag)));
            }
            // && binds tighter than ||, so swimming blocks only while the player is not on the
            // ground.
            if (pending.Count == 0 || player.InAttack() || player.InDodge() || player.InIntro() || player.IsTeleporting() || player.IsDead() || player.IsSwimming() && !player.IsOnGround()) return;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited; items no
            // longer in the inventory are dropped, and equipped ones lose the tag.
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                var item = pending[i];
                if (!inv.ContainsItem(item)) pending.RemoveAt(i);
                else if (item.m_equipped || player.EquipItem(item, false)) { item.m_customData.Remove(PendingTag); pending.RemoveAt(i); WeaponProgression.Changed(inv); }
            }
        }

        /// <summary>
        /// Roles 0 and 1 have their own lists; any other value gets the third.
        /// </summary>
        internal static string SkillNames(int role)
        {
            switch (role)
            {
                case 0: return "Bow, Spear and Run";
                case 1: return "Fist, Knife and Axe";
                default: return "Sword, Mace and Atgeir";
            }
        }

        internal static string SetDescription(string prefab)
        {
            var piece = ArmorPlan.Find(prefab);
            // Prefabs that are not armor pieces give an empty string.
            return piece == null ? "" : "Full set: +" + ArmorPieces.Amount(prefab) + " " + SkillNames(piece.Role);
        }

        /// <summary>
        /// Maps a skill to its set role in the same order as SkillNames; skills outside those nine
        /// give 0, as does every skill while LeatherBonuses is off.
        /// </summary>
        internal static int Bonus(Player player, Skills.SkillType skill)
        {
            if (!LeatherBonuses.Enabled(player)) return 0;
            var role = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Spears || skill == Skills.SkillType.Run ? 0
                : skill == Skills.SkillType.Unarmed || skill == Skills.SkillType.Knives || skill == Skills.SkillType.Axes ? 1
                : skill == Skills.SkillType.Swords || skill == Skills.SkillType.Clubs || skill == Skills.SkillType.Polearms ? 2 : -1;
            return role >= 0 ? EquipmentBonuses.PathBonus(player, role) : 0;
        }

        /// <summary>
        /// Counts distinct parts of the role among worn usable pieces. With next, the worn piece of
        /// next's item type is left out and next counted instead, previewing the result: wearing
        /// role 0 helmet and chest and previewing role 0 legs gives 3.
        /// </summary>
        internal static int EquippedCount(Player player, int role, ItemDrop.ItemData next = null)
        {
            if (!player) return 0;
            var items = player.GetInventory().GetAllItems().Where(i => i.m_equipped && ArmorPieces.Usable(i) && (next == null || i.m_shared.m_itemType != next.m_shared.m_itemType));
            if (next != null) items = items.Concat(new[] { next });
            // Distinct on Part means two pieces of the same part count once.
            return items.Select(i => ArmorPlan.Find(Techniques.Prefab(i))).Where(p => p != null && p.Role == role).Select(p => p.Part).Distinct().Count();
        }

        internal static string Hover(ItemDrop.ItemData item)
        {
            var prefab = Techniques.Prefab(item);
            var piece = ArmorPlan.Find(prefab);
            if (piece == null) return "";
            // Counts and bonus are always taken from the local player, whoever holds the item.
            var count = EquippedCount(Player.m_localPlayer, piece.Role);
            var active = EquipmentBonuses.PathBonus(Player.m_localPlayer, piece.Role);
            return "\n\n<color=#edbd59>" + ArmorPlan.Roles[piece.Role] + " set</color>" + ArmorPieces.Description(prefab) + "\n" + SetDescription(prefab) + "\nEquipped: " + count + "/3" + (active > 0 ? " · +" + active + " active" : " · inactive");
        }
    }

    internal static class ArmorScaling
    {
        /// <summary>
        /// Clamps the current stage into first..last and gives 5 per stage plus 5: first 1, last 3,
        /// stage 5 gives 20. With the plugin inactive, first is used.
        /// </summary>
        internal static int Amount(int first, int last)
        {
            var plugin = SurvivalPlugin.Instance;
            var stage = plugin && plugin.Active ? plugin.Progress.BiomeStage : first;
            return 5 + 5 * Math.Max(first, Math.Min(last, stage));
        }
    }

    internal sealed class EssenceLedger
    {
        /// <summary>
        /// Born and Final stay local; Write sends only position and XP per id.
        /// </summary>
        internal sealed class Drop { internal Vector3 Position; internal int XP; internal float Born; internal bool Final; }
        internal readonly Dictionary<ZDOID, Drop> Drops = new Dictionary<ZDOID, Drop>();

        internal void Add(ZDOID id, Vector3 pos, int xp, float time, bool final)
        {
            // A repeated id keeps its first entry.
            if (!Drops.ContainsKey(id)) Drops.Add(id, new Drop { Position = pos, XP = xp, Born = time, Final = final });
        }

        /// <summary>
        /// Take uses a fixed pickup radius of 2.8.
        /// </summary>
        internal bool Take(ZDOID id, Vector3 playerPosition, float now, out Drop result) => TakeWithin(id, playerPosition, now, 2.8f, out result);

        internal bool TakeWithin(ZDOID id, Vector3 playerPosition, float now, float radius, out Drop result)
        {
            // A drop can be taken only 0.55 s after Born and within radius; squared distances are
            // compared to skip a square root. It is removed only when both hold.
            if (!Drops.TryGetValue(id, out result) || now - result.Born < .55f || (playerPosition - result.Position).sqrMagnitude > radius * radius) return false;
            return Drops.Remove(id);
        }

        internal void Write(ZPackage p)
        {
            // Layout is the count, then id, position and XP for each drop, the order Sync reads.
            p.Write(Drops.Count);
            foreach (var drop in Drops) { p.Write(drop.Key); p.Write(drop.Value.Position); p.Write(drop.Value.XP); }
        }
    }

    internal sealed class BloodstoneViews
    {
        internal const string Prefab = "GemstoneRed";
        /// <summary>
        /// One spawned object per drop id currently shown.
        /// </summary>
        private readonly Dictionary<ZDOID, GameObject> visible = new Dictionary<ZDOID, GameObject>();

        /// <summary>
        /// Treats the packet as the full list of live drops: new ids get a visual, ids absent from
        /// it are destroyed, and existing visuals are not moved.
        /// </summary>
        internal void Sync(ZPackage p)
        {
            var count = p.ReadInt();
            // Counts outside 0..512 are rejected before any entry is read, leaving current visuals
            // as they are.
            if (count < 0 || count > 512) return;
            var live = new HashSet<ZDOID>();
            for (var i = 0; i < count; i++)
            {
                var id = p.ReadZDOID(); var pos = p.ReadVector3(); var xp = p.ReadInt(); live.Add(id);
                if (!visible.ContainsKey(id))
                {
                    var object3D = Create(pos, xp);
                    // When Create returns null the id is not recorded, so the next Sync tries
                    // again.
                    if (object3D) visible.Add(id, object3D);
                }
            }
            // ToArray snapshots the keys so entries can be removed inside the loop.
            foreach (var stale in visible.Keys.Where(id => !live.Contains(id)).ToArray()) { Object.Destroy(visible[stale]); visible.Remove(stale); }
        }

        /// <summary>
        /// Builds a visual-only copy of the item: each mesh and its materials from the prefab go
        /// onto a child of a new root raised 0.45 above the drop.
        /// </summary>
        internal static GameObject Create(Vector3 pos, int xp)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
            if (!prefab) return null;
            var meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
            var root = new GameObject("Bloodstone essence");
            root.transform.position = pos + Vector3.up * .45f;
            foreach (var filter in meshes)
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!renderer || !filter.sharedMesh) continue;
                var visual = new GameObject("Bloodstone mesh");
                visual.transform.SetParent(root.transform, false);
                // Child transforms are taken relative to the prefab root so the arrangement
                // survives under the new root; lossyScale folds in parent scales.
                visual.transform.localPosition = prefab.transform.InverseTransformPoint(filter.transform.position);
                visual.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * filter.transform.rotation;
                visual.transform.localScale = filter.transform.lossyScale;
                visual.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                visual.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            // With no usable meshes the item icon is shown as a sprite; with no icon either,
            // nothing is created and null is returned.
            if (root.transform.childCount == 0)
            {
                var drop = prefab.GetComponent<ItemDrop>();
                if (!drop || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0) { Object.Destroy(root); return null; }
                var renderer = root.AddComponent<SpriteRenderer>();
                renderer.sprite = drop.m_itemData.GetIcon();
            }
            // Drops worth 6 XP or more are drawn larger.
            root.transform.localScale = Vector3.one * (xp >= 6 ? 1.65f : 1.35f);
            // Origin is the raised position, the centre EssenceMotion bobs around.
            root.AddComponent<EssenceMotion>().Origin = root.transform.position;
            return root;
        }

        internal void Clear()
        {
            foreach (var item in visible.Values) if (item) Object.Destroy(item);
            visible.Clear();
        }
    }

    internal sealed class EssenceMotion : MonoBehaviour
    {
        internal Vector3 Origin;
        private void Update()
        {
            // Bobs 0.1 units up and down at 3 rad/s, phase-shifted by Origin.x so neighbouring
            // drops move out of step, and spins 60 degrees per second about world up.
            transform.position = Origin + Vector3.up * (.10f * Mathf.Sin(Time.time * 3.0f + Origin.x));
            transform.Rotate(Vector3.up, 60.0f * Time.deltaTime, Space.World);
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class TrialLoot
    {
        /// <summary>
        /// For trial-tagged creatures and event targets the whole drop list is replaced by the
        /// trophy of one of five bosses, or left empty; returning false skips the game's own list.
        /// Creatures without data or outside both groups keep normal drops.
        /// </summary>
        private static bool Prefix(Character ___m_character, ref List<KeyValuePair<GameObject, int>> __result)
        {
            var data = SurvivalPlugin.Data(___m_character);
            if (data == null) return true;
            var plugin = SurvivalPlugin.Instance;
            if (data.GetString(TrialCreatures.Tag, "").Length == 0 && (!plugin || !plugin.IsEventTarget(___m_character))) return true;
            __result = new List<KeyValuePair<GameObject, int>>();
            var trophy = data.GetPrefab() == "Eikthyr".GetStableHashCode() ? "TrophyEikthyr"
                : data.GetPrefab() == "gd_king".GetStableHashCode() ? "TrophyTheElder"
                : data.GetPrefab() == "Bonemass".GetStableHashCode() ? "TrophyBonemass"
                : data.GetPrefab() == "Dragon".GetStableHashCode() ? "TrophyDragonQueen"
                : data.GetPrefab() == "GoblinKing".GetStableHashCode() ? "TrophyGoblinKing" : null;
            var prefab = trophy != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(trophy) : null;
            if (prefab) __result.Add(new KeyValuePair<GameObject, int>(prefab, 1));
            return false;
        }
    }

    internal static class CapeRewards
    {
        /// <summary>
        /// The index is the stage that offers the cape and sets its bonus.
        /// </summary>
        internal static readonly string[] Prefabs = { "CapeDeerHide", "CapeTrollHide", "CapeLox", "CapeWolf", "CapeLinen", "CapeFeather", "CapeAsh", "CapeDeepNorth" };

        /// <summary>
        /// Cape ids run from -1300 down to -1307: id -1302 is index 2, CapeLox.
        /// </summary>
        internal static bool IsNew(int id) => id <= -1300 && id >= -1307;
        internal static bool IsUpgrade(int id) => false;
        internal static bool IsGear(int id) => IsNew(id) || IsUpgrade(id);
        /// <summary>
        /// Because IsUpgrade always returns false, valid ids always take the -1300 branch.
        /// </summary>
        private static int Index(int id) => (IsNew(id) ? -1300 : -1320) - id;
        internal static string Prefab(int id) => Prefabs[Index(id)];
        internal static string Name(int id) => ArmorPieces.Name(Prefab(id));
        /// <summary>
        /// Reduction is 3 plus the index in percent, 3 for CapeDeerHide to 10 for CapeDeepNorth;
        /// other items give 0.
        /// </summary>
        internal static int Reduction(string prefab)
        {
            var index = Array.IndexOf(Prefabs, prefab);
            return index >= 0 ? 3 + index : 0;
        }
        /// <summary>
        /// A multiplier of 1 leaves stamina costs as they are.
        /// </summary>
        internal static float Multiplier(Player player) => LeatherBonuses.Enabled(player) ? EquipmentBonuses.CapeMultiplier(player) : 1;

        private static ItemDrop.ItemData Owned(Inventory inv, string name)
        {
            return inv.GetAllItems().Where(i => Techniques.Prefab(i) == name).OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();
        }

        private static string Description(string prefab) => "\n-" + Reduction(prefab) + "% stamina usage";

        internal static string Hover(ItemDrop.ItemData item) => Reduction(Techniques.Prefab(item)) == 0 ? "" : "\n\n<color=#edbd59>Cape bonus</color>" + Description(Techniques.Prefab(item));
        internal static string Detail(Inventory inv, int id) => "-" + Reduction(Prefab(id)) + "% stamina usage";

        /// <summary>
        /// Offers the current stage's cape only if it is not owned, and only when an earlier cape
        /// can be swapped for it or there is room.
        /// </summary>
        internal static void Add(Inventory inv, List<int> pool)
        {
            var plugin = SurvivalPlugin.Instance;
            if (!plugin || !plugin.Active || !ObjectDB.instance) return;
            var stage = plugin.Progress.BiomeStage;
            if (Owned(inv, Prefabs[stage]) != null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(Prefabs[stage]);
            // The offer id -1300 - stage is the inverse of Index.
            if (prefab && (Predecessor(inv, stage) != null || inv.CanAddItem(prefab, 1))) pool.Add(-1300 - stage);
        }

        /// <summary>
        /// Picks the highest-stage cape below the given stage, preferring an equipped copy.
        /// </summary>
        internal static ItemDrop.ItemData Predecessor(Inventory inv, int stage)
        {
            return inv.GetAllItems().Where(i => { var index = Array.IndexOf(Prefabs, Techniques.Prefab(i)); return index >= 0 && index < stage; })
                .OrderByDescending(i => Array.IndexOf(Prefabs, Techniques.Prefab(i))).ThenByDescending(i => i.m_equipped).FirstOrDefault();
        }

        internal static bool Apply(Player player, int id)
        {
            var plugin = SurvivalPlugin.Instance;
            // A cape id is valid only for the current stage.
            if (!IsGear(id) || !plugin || !plugin.Active || plugin.Viking != player || plugin.Progress.BiomeStage != Index(id)) return false;
            var inv = player.GetInventory();
            if (Owned(inv, Prefab(id)) != null) return false;
            // The new cape always starts at quality 1; with no predecessor, Replace requires room.
            return ArmorProgression.Replace(player, Predecessor(inv, Index(id)), Prefab(id), 1);
        }
    }

    [HarmonyPatch(typeof(Player), "HaveStamina")]
    internal static class CapeStaminaRequirement
    {
        /// <summary>
        /// Applies the same cape multiplier as UseStamina, so HaveStamina checks the reduced cost;
        /// zero or negative amounts are left alone.
        /// </summary>
        private static void Prefix(Player __instance, ref float __0)
        {
            if (__0 > 0) __0 *= CapeRewards.Multiplier(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class CapeTooltip
    {
        // Non-cape items add nothing, since Hover returns an empty string for them.
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            if (__0 != null) __result += CapeRewards.Hover(__0);
        }
    }

    internal static class NativeAttack
    {
        /// <summary>
        /// Set only while Attack.Update runs for a melee attack of the local build's own character;
        /// StaminaSpent reads it.
        /// </summary>
        internal static Attack Paying;
        internal static Attack Melee;
        internal static Shot Flying;
        internal static bool Draw, Rolling;
        internal static bool IsMelee(Attack a) =>
            a.m_attackType == Attack.AttackType.Horizontal || a.m_attackType == Attack.AttackType.Vertical || a.m_attackType == Attack.AttackType.Area;
        /// <summary>
        /// ConditionalWeakTable attaches per-attack and per-projectile data without keeping those
        /// objects alive.
        /// </summary>
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, Swing> Swings = new System.Runtime.CompilerServices.ConditionalWeakTable<Attack, Swing>();
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, Shot> Shots = new System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, Shot>();
        internal sealed class Swing { internal string Weapon; internal bool Secondary, AxeRefund; internal float Paid; internal ZDOID AxeVictim; }
        internal sealed class Shot { internal Techniques Build; internal bool Full, Spear, Hit; internal ItemDrop.ItemData Item; }
    }

    [HarmonyPatch(typeof(Attack), "Update")]
    internal static class AttackPaymentScope
    {
        /// <summary>
        /// The outer value is saved in __state and the finalizer restores it whether or not Update
        /// throws, so no stale attack is left in Paying.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid ___m_character, out Attack __state)
        {
            __state = NativeAttack.Paying;
            var build = Techniques.Local;
            NativeAttack.Paying = build != null && build.Own(___m_character) && NativeAttack.IsMelee(__instance) ? __instance : null;
        }
        private static void Finalizer(Attack __state) => NativeAttack.Paying = __state;
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class CounterCost
    {
        /// <summary>
        /// A ready counter makes the local build's melee attacks cost 75%: 20 becomes 15.
        /// </summary>
        private static void Postfix(Attack __instance, Humanoid ___m_character, ref float __result)
        {
            var build = Techniques.Local;
            if (build != null && build.Own(___m_character) && build.CounterReady && NativeAttack.IsMelee(__instance)) __result *= .75f;
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class StaminaSpent
    {
        /// <summary>
        /// The cape multiplier applies to any player; the Endurance division only to the local
        /// build's character. Cost 10, multiplier 0.9, Endurance rank 4: 10 × 0.9 = 9, then 9 / 1.2
        /// = 7.5.
        /// </summary>
        private static void Prefix(Player __instance, ref float __0)
        {
            if (__0 > 0) __0 *= CapeRewards.Multiplier(__instance);
            var build = Techniques.Local;
            if (build == null || !build.Own(__instance) || __0 <= 0) return;
            __0 /= 1 + .05f * build.Rank(Card.Endurance);
            // The paid amount, scaled by Game.m_staminaRate, is stored on the running attack's
            // Swing, created on first payment; each payment overwrites Paid rather than adding to
            // it.
            if (NativeAttack.Paying != null) { NativeAttack.Swings.GetOrCreateValue(NativeAttack.Paying).Paid = __0 * Game.m_staminaRate; build.PaidMelee(); }
            // While Rolling is set, a payment also tells the build that a roll began.
            if (NativeAttack.Rolling) build.BeganRoll();
        }
    }
}
