/*
 * Runs a survival trial mode's gear, enemy roster, run statistics, equipment bonus lookups and a
 * food swap dialog. EarlyAxes offers two axe-head cards that together yield an Early Axes weapon.
 * EncounterRoster builds a biome's enemy list and moves each entry through waiting, reserved,
 * alive and dead. EquipmentBonuses keeps a per-player list of equipped items that is rebuilt at
 * most once per frame, and two Harmony patches mark it stale when equipment or the local inventory
 * changes. A ConsumeItem prefix opens the FoodReplacement dialog when three foods are active;
 * confirming calls ConsumeItem again with the Committing flag set, so the prefix lets the original
 * run.
 */
namespace OdinsTrials
{
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    /// <summary>
    /// Card flow: Add decides which axe-head cards may be offered, and Apply runs Add again so a
    /// card that is no longer valid is refused.
    /// </summary>
    internal static class EarlyAxes
    {
        internal const string Weapon = "AxeEarly";
        internal static bool IsGear(int id) => Card.IsAxeHead(id) || id == Card.EarlyAxesUpgrade;
        /// <summary>
        /// Any id other than the two heads, including the upgrade card, maps to the weapon prefab.
        /// </summary>
        internal static string Prefab(int id) => id == Card.AxeHead1 ? "AxeHead1" : id == Card.AxeHead2 ? "AxeHead2" : Weapon;
        internal static string Name(int id) => ArmorPieces.Name(Prefab(id));
        /// <summary>
        /// Returns the equipped copy first, then the one with the highest quality; null if the
        /// player has no Early Axes.
        /// </summary>
        static ItemDrop.ItemData Owned(Inventory inv) => inv.GetAllItems().Where(i => Techniques.Prefab(i) == Weapon).OrderByDescending(i => i.m_equipped).ThenByDescending(i => i.m_quality).FirstOrDefault();
        /// <summary>
        /// Any id that is not AxeHead1 maps to AxeHead1.
        /// </summary>
        static int Other(int id) => id == Card.AxeHead1 ? Card.AxeHead2 : Card.AxeHead1;
        /// <summary>
        /// False when ObjectDB or the weapon prefab is missing, or when the inventory has no room
        /// for one weapon.
        /// </summary>
        static bool CanComplete(Inventory inv)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Weapon) : null;
            return prefab && inv.CanAddItem(prefab, 1);
        }
        internal static void Add(Inventory inv, List<int> pool)
        {
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            if (!plugin || !plugin.Active || !ObjectDB.instance) return;
            SurvivalProgress progress = plugin.Progress;
            ItemDrop.ItemData owned = Owned(inv);
            // Heads are offered only in the first biome stage, outside Starter runs, and while no
            // Early Axes is held.
            if (progress.BiomeStage != 0 || progress.Starter || owned != null) return;
            // A head is offered if it is not yet taken and its prefab exists. The first head needs
            // no slot, but the second must leave room for the weapon. Example: AxeHead1 rank 1,
            // AxeHead2 rank 0, full inventory gives no AxeHead2.
            foreach (int id in new[] { Card.AxeHead1, Card.AxeHead2 })
                if (progress.Rank(id) == 0 && ObjectDB.instance.GetItemPrefab(Prefab(id)) && (progress.Rank(Other(id)) == 0 || CanComplete(inv))) pool.Add(id);
        }
        internal static string Detail(Inventory inv, int id)
        {
            if (id == Card.EarlyAxesUpgrade) return WeaponProgression.Detail(inv, id);
            if (Card.IsAxeHead(id))
            {
                // The wording depends on whether this card would be the second head.
                bool complete = SurvivalPlugin.Instance.Progress.Rank(Other(id)) > 0;
                return complete ? "Second axe head: immediately receive Quality 1 Early Axes. No crafting or materials needed." : "Collect this head, then select the other axe-head card to receive Early Axes automatically. Progress saved for this run; no inventory slot needed for this piece.";
            }
            ItemDrop.ItemData owned = Owned(inv);
            return owned != null ? "Quality " + owned.m_quality + " → " + (owned.m_quality + 1) + ". Full repair." : "Early Axes unavailable.";
        }
        /// <summary>
        /// Returns whether the card took effect; the upgrade card goes straight to
        /// WeaponProgression.
        /// </summary>
        internal static bool Apply(Player player, int id)
        {
            if (id == Card.EarlyAxesUpgrade) return WeaponProgression.Apply(player, id);
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            // Only the active plugin's own Viking may apply gear cards.
            if (!plugin || !plugin.Active || plugin.Viking != player || !IsGear(id)) return false;
            Inventory inv = player.GetInventory();
            List<int> valid = new List<int>();
            Add(inv, valid);
            if (!valid.Contains(id)) return false;
            if (Card.IsAxeHead(id))
            {
                // First head: counts as success, but nothing enters the inventory.
                if (plugin.Progress.Rank(Other(id)) == 0) return true;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(Weapon);
                // The weapon is built from the prefab's item data at stack 1, quality 1 and full
                // durability, then passed to WeaponProgression.Prepare.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
                WeaponProgression.Prepare(item);
                // The AddItem result is returned; Add already checked for room through
                // CanComplete.
                return inv.AddItem(item);
            }
            ItemDrop.ItemData owned = Owned(inv);
            owned.m_quality++;
            owned.m_durability = owned.GetMaxDurability();
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { true, false });
            return true;
        }
    }
    /// <summary>
    /// Enemy list for one biome run. Indexes returned by Reserve are passed back to Spawned, Retry
    /// and Kill.
    /// </summary>
    internal sealed class EncounterRoster
    {
        internal sealed class Entry
        {
            internal int Kind;
            internal int Phase;
            internal int Level;
            internal int StarUnlock;
            internal byte State; // 0 waiting, 1 reserved, 2 alive, 3 dead
            /// <summary>
            /// One-based form of the zero-based Phase.
            /// </summary>
            internal int Group => Phase + 1;
            /// <summary>
            /// Scales the kind's base XP by Level over its native level, with integer division.
            /// Example: base 30, Level 2, native 1 gives 60.
            /// </summary>
            internal int Xp => WavePlan.Xp(Kind) * Level / SpawnPlan.NativeLevel(Kind);
        }
        internal readonly List<Entry> Entries = new List<Entry>();
        internal readonly bool HardMode;
        internal readonly bool LegacyNorth;
        internal readonly bool PreviousNorth;
        internal readonly bool UnswappedNorth;
        /// <summary>
        /// Each row is {kind, count, one-based phase}, as the constructor reads them.
        /// </summary>
        internal static readonly int[][] LegacyNorthRows = { new[] { 36, 34, 1 }, new[] { 62, 18, 2 }, new[] { 63, 3, 3 }, new[] { 64, 2, 4 }, new[] { 65, 1, 5 }, new[] { 66, 2, 6 }, new[] { 40, 2, 7 } };
        internal static readonly int[][] PreviousNorthRows = { new[] { 62, 6, 1 }, new[] { 63, 10, 2 }, new[] { 64, 2, 3 }, new[] { 40, 4, 4 }, new[] { 66, 6, 5 }, new[] { 65, 4, 6 } };
        internal static readonly int[][] UnswappedNorthRows = { new[] { 62, 6, 1 }, new[] { 63, 10, 2 }, new[] { 64, 2, 3 }, new[] { 40, 6, 4 }, new[] { 66, 4, 5 }, new[] { 65, 2, 6 } };
        internal int Total => Entries.Count;
        /// <summary>
        /// Enumerable.Max throws on an empty roster.
        /// </summary>
        internal int MaxGroup => Entries.Max(e => e.Group);
        internal int Killed => Entries.Count(e => e.State == 3);
        /// <summary>
        /// An empty roster never counts as complete.
        /// </summary>
        internal bool Complete => Total > 0 && Killed == Total;
        internal EncounterRoster(int biome, bool hardMode = false) : this(biome, hardMode, false) { }
        internal EncounterRoster(int biome, bool hardMode, bool legacyNorth) : this(biome, hardMode, legacyNorth, 0) { }
        /// <summary>
        /// For biome 7, the legacy flag or quota 62 picks the legacy rows, and that choice
        /// overrides the others; quota 32 or 30 picks the other two tables. Any other case uses
        /// SpawnPlan.Rosters[biome].
        /// </summary>
        internal EncounterRoster(int biome, bool hardMode, bool legacyNorth, int northQuota)
        {
            HardMode = hardMode;
            LegacyNorth = biome == 7 && (legacyNorth || northQuota == 62);
            PreviousNorth = biome == 7 && !LegacyNorth && northQuota == 32;
            UnswappedNorth = biome == 7 && !LegacyNorth && northQuota == 30;
            foreach (int[] row in LegacyNorth ? LegacyNorthRows : PreviousNorth ? PreviousNorthRows : UnswappedNorth ? UnswappedNorthRows : SpawnPlan.Rosters[biome])
                for (int i = 0; i < row[1] * (hardMode ? 2 : 1); i++) Entries.Add(new Entry { Kind = row[0], Phase = row[2] - 1, Level = SpawnPlan.NativeLevel(row[0]) });
            // StarPlan.Apply runs after every entry exists.
            StarPlan.Apply(this, biome);
        }
        /// <summary>
        /// StarUnlock is a kill percentage. Example: Total 40 and StarUnlock 25 needs 40*25/100 =
        /// 10 kills; 0 means unlocked from the start.
        /// </summary>
        internal bool StarUnlocked(Entry entry) => Killed * 100 >= Total * entry.StarUnlock;
        /// <summary>
        /// Claims the lowest-index waiting entry whose kind passes the filter; returns -1 if none
        /// does.
        /// </summary>
        internal int Reserve(Func<int, bool> allowed)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].State == 0 && allowed(Entries[i].Kind)) { Entries[i].State = 1; return i; }
            return -1;
        }
        /// <summary>
        /// Only a reserved entry can become alive.
        /// </summary>
        internal bool Spawned(int index) { if (index < 0 || index >= Total || Entries[index].State != 1) return false; Entries[index].State = 2; return true; }
        /// <summary>
        /// Puts any entry that is not dead, whether reserved or alive, back to waiting; bad indexes
        /// are ignored.
        /// </summary>
        internal void Retry(int index) { if (index >= 0 && index < Total && Entries[index].State != 3) Entries[index].State = 0; }
        /// <summary>
        /// Only an alive entry can die, so a repeated Kill returns false and is not counted twice.
        /// </summary>
        internal bool Kill(int index) { if (index < 0 || index >= Total || Entries[index].State != 2) return false; Entries[index].State = 3; return true; }
    }
    public sealed class BiomeRunStats
    {
        public int Biome;
        public int Killed;
        public int Total;
        public int Seconds;
        public string Outcome = "In progress";
        public bool HardMode;
        public bool FastSpawns;
        public bool BossKilled;
        public bool Ended;
        public bool Skipped;
        public bool MetricsRecorded;
        public bool PartialMetrics;
        public float DamageDealt;
        public float DamageTaken;
        public int PotionsUsed;
        public Dictionary<string, int> PotionTypes = new Dictionary<string, int>();
        public int UpgradeSuccesses;
        public int UpgradeFailures;
        public List<string> EquipmentRewards = new List<string>();
        public List<string> Equipment = new List<string>();
        public BiomeRunStats Copy()
        {
            // MemberwiseClone is shallow, so the three collections are rebuilt here to keep the
            // copy from sharing them; a null collection becomes an empty one.
            BiomeRunStats result = (BiomeRunStats)MemberwiseClone();
            result.PotionTypes = PotionTypes == null ? new Dictionary<string, int>() : new Dictionary<string, int>(PotionTypes);
            result.EquipmentRewards = EquipmentRewards == null ? new List<string>() : new List<string>(EquipmentRewards);
            result.Equipment = Equipment == null ? new List<string>() : new List<string>(Equipment);
            return result;
        }
    }
    /// <summary>
    /// Answers bonus queries from one snapshot of equipped items per player, rebuilt at most once
    /// per frame.
    /// </summary>
    internal static class EquipmentBonuses
    {
        /// <summary>
        /// Caches the resolved prefab name so Techniques.Prefab runs only when the item or its drop
        /// prefab changes.
        /// </summary>
        private sealed class Entry
        {
            internal ItemDrop.ItemData Item;
            internal UnityEngine.GameObject Prefab;
            internal string Name;
        }
        private sealed class Snapshot
        {
            internal int Count;
            /// <summary>
            /// -1 marks the snapshot stale, since no real frame count matches it.
            /// </summary>
            internal int Frame = -1;
            internal Entry[] Entries = new Entry[8];
            internal Snapshot() { for (int i = 0; i < Entries.Length; i++) Entries[i] = new Entry(); }
        }
        /// <summary>
        /// ConditionalWeakTable entries do not keep a Player alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, Snapshot> cache = new System.Runtime.CompilerServices.ConditionalWeakTable<Player, Snapshot>();
        /// <summary>
        /// One delegate is reused for every GetValue call.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, Snapshot>.CreateValueCallback create = p => new Snapshot();
        /// <summary>
        /// Only an existing snapshot is marked stale; a null or destroyed player is ignored.
        /// </summary>
        internal static void Invalidate(Player player) { if (player && cache.TryGetValue(player, out Snapshot snapshot)) snapshot.Frame = -1; }
        private static Snapshot Read(Player player)
        {
            Snapshot snapshot = cache.GetValue(player, create);
            // Repeated queries in the same frame reuse the list unless Invalidate reset Frame.
            if (snapshot.Frame == Time.frameCount) return snapshot;
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            int count = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (!item.m_equipped) continue;
                // The array doubles when full, for example 8 to 16, and the new slots get fresh
                // Entry objects.
                if (count == snapshot.Entries.Length)
                {
                    int old = snapshot.Entries.Length;
                    System.Array.Resize(ref snapshot.Entries, old * 2);
                    for (int j = old; j < snapshot.Entries.Length; j++) snapshot.Entries[j] = new Entry();
                }
                Entry entry = snapshot.Entries[count++];
                if (entry.Item != item || entry.Prefab != item.m_dropPrefab) { entry.Item = item; entry.Prefab = item.m_dropPrefab; entry.Name = Techniques.Prefab(item); }
            }
            // Clears the slots past the new count so they no longer reference removed items.
            for (int i = count; i < snapshot.Count; i++) { snapshot.Entries[i].Item = null; snapshot.Entries[i].Prefab = null; snapshot.Entries[i].Name = null; }
            snapshot.Count = count;
            snapshot.Frame = Time.frameCount;
            return snapshot;
        }
        /// <summary>
        /// Checks m_equipped again because a snapshot can be up to a frame old.
        /// </summary>
        private static bool Usable(Entry entry) => entry.Item != null && entry.Item.m_equipped && ArmorPieces.Usable(entry.Item);
        internal static ItemDrop.ItemData Find(Player player, string name)
        {
            if (!player) return null;
            Snapshot snapshot = Read(player);
            for (int i = 0; i < snapshot.Count; i++)
                if (snapshot.Entries[i].Name == name && Usable(snapshot.Entries[i])) return snapshot.Entries[i].Item;
            return null;
        }
        /// <summary>
        /// Best quality among usable matches, clamped to 1–4; a quality of 6 counts as 4 and 0
        /// counts as 1. Returns 0 when nothing matches.
        /// </summary>
        internal static int Quality(Player player, string name) { if (!player) return 0; Snapshot snapshot = Read(player); int result = 0; for (int i = 0; i < snapshot.Count; i++) { Entry entry = snapshot.Entries[i]; if (entry.Name == name && Usable(entry)) result = Math.Max(result, Math.Min(4, Math.Max(1, entry.Item.m_quality))); } return result; }
        /// <summary>
        /// Counts how many of names[start] to names[start+2] are worn, each at most once; names
        /// must hold at least start+3 entries.
        /// </summary>
        internal static int Pieces(Player player, string[] names, int start) { if (!player) return 0; Snapshot snapshot = Read(player); int found = 0; for (int n = start; n < start + 3; n++) for (int i = 0; i < snapshot.Count; i++) if (snapshot.Entries[i].Name == names[n] && Usable(snapshot.Entries[i])) { found++; break; } return found; }
        internal static int PieceBonus(Player player, ItemDrop.ItemData.ItemType type)
        {
            // Returns the largest ArmorPieces.Amount among usable equipped items of the given
            // type.
            if (!LeatherBonuses.Enabled(player)) return 0;
            Snapshot snapshot = Read(player);
            int result = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                Entry entry = snapshot.Entries[i];
                if (entry.Item.m_shared.m_itemType == type && Usable(entry)) result = Math.Max(result, ArmorPieces.Amount(entry.Name));
            }
            return result;
        }
        /// <summary>
        /// Pieces of the given role are grouped by Part: 0 is chest, 1 is legs, and anything else
        /// is accessory.
        /// </summary>
        internal static int PathBonus(Player player, int role)
        {
            if (!LeatherBonuses.Enabled(player)) return 0;
            Snapshot snapshot = Read(player);
            int chest = 0, legs = 0, accessory = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                Entry entry = snapshot.Entries[i];
                if (!Usable(entry)) continue;
                ArmorPlan.Piece piece = ArmorPlan.Find(entry.Name);
                if (piece == null || piece.Role != role) continue;
                int amount = ArmorPieces.Amount(entry.Name);
                if (piece.Part == 0) chest = Math.Max(chest, amount);
                else if (piece.Part == 1) legs = Math.Max(legs, amount);
                else accessory = Math.Max(accessory, amount);
            }
            // The weakest part sets the bonus, so all three parts are needed. Example: chest 3,
            // legs 2, accessory 4 gives 2.
            return Math.Min(chest, Math.Min(legs, accessory));
        }
        internal static float MovementRefund(Player player)
        {
            if (!LeatherBonuses.Enabled(player)) return 0;
            Snapshot snapshot = Read(player);
            float refund = 0;
            // Adds up only negative movement modifiers as a positive refund. Example: -0.05, -0.1
            // and +0.02 give 0.15.
            for (int i = 0; i < snapshot.Count; i++) if (Usable(snapshot.Entries[i])) refund -= Math.Min(0, snapshot.Entries[i].Item.m_shared.m_movementModifier);
            return refund;
        }
        internal static float CapeMultiplier(Player player)
        {
            if (!LeatherBonuses.Enabled(player)) return 1;
            Snapshot snapshot = Read(player);
            int best = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                Entry entry = snapshot.Entries[i];
                if (entry.Item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && Usable(entry)) best = Math.Max(best, CapeRewards.Reduction(entry.Name));
            }
            // The best cape reduction is a percent; 20 gives 0.8. Returns 1 while the bonuses are
            // disabled.
            return 1 - best * .01f;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "SetupEquipment")] internal static class EquipmentSnapshotChanged
    {
        /// <summary>
        /// Marked stale both before and after the original; a non-Player Humanoid casts to null and
        /// is ignored.
        /// </summary>
        static void Prefix(Humanoid __instance) => EquipmentBonuses.Invalidate(__instance as Player);
        static void Postfix(Humanoid __instance) => EquipmentBonuses.Invalidate(__instance as Player);
    }
    [HarmonyPatch(typeof(Inventory), "Changed")] internal static class EquipmentInventoryChanged
    {
        /// <summary>
        /// Only the local player's own inventory invalidates the snapshot.
        /// </summary>
        static void Prefix(Inventory __instance) { Player player = Player.m_localPlayer; if (player && player.GetInventory() == __instance) EquipmentBonuses.Invalidate(player); }
        static void Postfix(Inventory __instance) { Player player = Player.m_localPlayer; if (player && player.GetInventory() == __instance) EquipmentBonuses.Invalidate(player); }
    }
    /// <summary>
    /// Static state allows a single dialog at a time; Hide resets it all.
    /// </summary>
    internal static class FoodReplacement
    {
        static readonly UnityEngine.UI.Image[] glows = new UnityEngine.UI.Image[3];
        static RectTransform panel;
        static CanvasGroup underlying;
        static float alpha;
        static bool interact, raycasts;
        static bool opening, committing;
        static Player player;
        static Inventory inventory;
        static ItemDrop.ItemData incoming;
        internal static Player.Food Selected;
        internal static UnityEngine.UI.Button Current;
        static UnityEngine.UI.Button confirm;
        static TMPro.TMP_Text preview;
        /// <summary>
        /// opening covers the time before the panel exists, so Show cannot open a second dialog
        /// during construction.
        /// </summary>
        internal static bool Visible => opening || panel;
        internal static bool Committing => committing;
        /// <summary>
        /// Eitr is shown only when it is above zero.
        /// </summary>
        internal static string Values(ItemDrop.ItemData item) { ItemDrop.ItemData.SharedData shared = item.m_shared; return UpgradePreview.Number(shared.m_food) + " HP / " + UpgradePreview.Number(shared.m_foodStamina) + " stamina" + (shared.m_foodEitr > 0 ? " / " + UpgradePreview.Number(shared.m_foodEitr) + " eitr" : ""); }
        internal static void Show(Player owner, Inventory source, ItemDrop.ItemData item)
        {
            // Does nothing if a dialog is already up, the menu is missing, or the item has left
            // the source inventory.
            if (Visible || !Menu.instance || !source.ContainsItem(item)) return;
            player = owner; inventory = source; incoming = item; Selected = null; opening = true;
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            RewardPicker.Hide();
            Menu menu = Menu.instance; menu.Show();
            Transform dialog = menu.m_menuDialog;
            Transform parent = dialog ? dialog.parent : menu.m_continueButton.transform.parent;
            // The menu's own dialog is hidden through a CanvasGroup, and its earlier alpha and
            // input flags are saved for Hide to restore.
            if (dialog) { underlying = dialog.GetComponent<CanvasGroup>() ?? dialog.gameObject.AddComponent<CanvasGroup>(); alpha = underlying.alpha; interact = underlying.interactable; raycasts = underlying.blocksRaycasts; underlying.alpha = 0; underlying.interactable = false; underlying.blocksRaycasts = false; }
            panel = SagaArt.Shell("OdinsTrials_FoodReplacement", parent, "REPLACE A FOOD"); opening = false;
            TMPro.TMP_Text template = menu.m_continueButton.GetComponentInChildren<TMPro.TMP_Text>(true);
            SagaArt.Label(panel, template, "Incoming food", ArmorPieces.Name(Techniques.Prefab(item)) + " · " + Values(item), 20, new Vector2(850, 30), SagaArt.Point(836, 310), SagaArt.Cream, false);
            // Reads three foods; the ConsumeItem prefix opens this only when the player has at
            // least three.
            Player.Food[] foods = owner.GetFoods().ToArray(); UnityEngine.UI.Button[] buttons = new UnityEngine.UI.Button[3];
            for (int i = 0; i < 3; i++)
            {
                // Copies made in each pass so every click handler keeps its own food and slot.
                int slot = i; Player.Food food = foods[i];
                buttons[i] = SagaArt.Card(panel, template, i, 3, ArmorPieces.Name(Techniques.Prefab(food.m_item)), Values(food.m_item), food.m_item.GetIcon(), () => Select(food, slot), out glows[i]);
                buttons[i].name = "OdinsTrials_FoodSlot" + i; glows[i].enabled = false;
                buttons[i].GetComponent<RewardFocus>().Selected = () => Current = buttons[slot];
            }
            preview = SagaArt.Label(panel, template, "Food comparison", "Choose the food to replace", 18, new Vector2(870, 38), SagaArt.Point(836, 699), SagaArt.Cream, false);
            confirm = SagaArt.Button(panel, template, "OdinsTrials_ReplaceFood", "REPLACE", new Vector2(265, 64), SagaArt.Point(990, 752), true, () => Confirm()); confirm.interactable = false;
            UnityEngine.UI.Button cancel = SagaArt.Button(panel, template, "OdinsTrials_CancelFood", "CANCEL", new Vector2(265, 64), SagaArt.Point(682, 752), false, Close);
            // Left and right wrap around, so slot 0 moves left to slot 2 and slot 2 moves right to
            // slot 0.
            for (int i = 0; i < 3; i++) buttons[i].navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit, selectOnLeft = buttons[(i + 2) % 3], selectOnRight = buttons[(i + 1) % 3], selectOnDown = cancel };
            cancel.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit, selectOnRight = confirm, selectOnUp = buttons[0] };
            confirm.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit, selectOnLeft = cancel, selectOnUp = buttons[2] };
            SagaArt.Label(panel, template, "Food rule", "Full bonuses · No expiry", 20, new Vector2(360, 28), SagaArt.Point(836, 837), SagaArt.Cream, false);
            Current = buttons[0]; Current.Select();
            // The attached component closes the dialog if the player dies or trial food is turned
            // off.
            panel.gameObject.AddComponent<FoodReplacementLifetime>();
        }
        internal static void Select(Player.Food food, int slot)
        {
            // Ignores a food that expired or changed since the dialog opened.
            if (!panel || !player || !player.GetFoods().Contains(food)) return;
            Selected = food;
            for (int i = 0; i < 3; i++) glows[i].enabled = i == slot;
            confirm.interactable = true;
            preview.text = ArmorPieces.Name(Techniques.Prefab(food.m_item)) + " → " + ArmorPieces.Name(Techniques.Prefab(incoming)) + "\n" + Values(food.m_item) + " → " + Values(incoming);
        }
        internal static bool Confirm()
        {
            // Everything is checked again because the inventory or foods may have changed while
            // the dialog was open.
            if (!panel || !player || player.IsDead() || !TrialFood.Enabled(player) || inventory == null || incoming == null || !inventory.ContainsItem(incoming) || incoming.m_stack < 1 || Selected == null || !player.GetFoods().Contains(Selected)) return false;
            // While committing is set, the ConsumeItem prefix lets the original run; finally
            // clears the flag even if an exception is thrown.
            committing = true;
            bool result;
            try { result = player.ConsumeItem(inventory, incoming, false); }
            finally { committing = false; }
            // The dialog stays open when the consume fails.
            if (result) Close();
            return result;
        }
        /// <summary>
        /// Unlike Hide, also closes the pause menu that Show opened.
        /// </summary>
        internal static void Close() { Hide(); if (Menu.instance) Menu.instance.OnClose(); }
        internal static void Hide()
        {
            if (underlying) { underlying.alpha = alpha; underlying.interactable = interact; underlying.blocksRaycasts = raycasts; }
            if (panel) { panel.gameObject.SetActive(false); UnityEngine.Object.Destroy(panel.gameObject); }
            panel = null; underlying = null; opening = false; Selected = null; player = null; inventory = null; incoming = null; confirm = null; Current = null;
        }
    }
    /// <summary>
    /// Runs each frame on the panel and is destroyed with it.
    /// </summary>
    internal sealed class FoodReplacementLifetime : MonoBehaviour
    {
        void Update()
        {
            Player live = Player.m_localPlayer;
            if (!live || live.IsDead() || !TrialFood.Enabled(live)) FoodReplacement.Close();
        }
    }
    [HarmonyPatch(typeof(Player), "ConsumeItem")] internal static class ChooseFoodBeforeConsuming
    {
        /// <summary>
        /// Returning true runs the original ConsumeItem. Non-food items and disabled trial food
        /// pass straight through.
        /// </summary>
        static bool Prefix(Player __instance, Inventory __0, ItemDrop.ItemData __1, ref bool __result)
        {
            if (!TrialFood.Enabled(__instance) || __1 == null || __1.m_shared.m_food <= 0) return true;
            List<Player.Food> foods = __instance.GetFoods();
            // Blocked with a false result for a dead player or a missing item, or when a food with
            // the same shared name is already active.
            if (__instance.IsDead() || __0 == null || !__0.ContainsItem(__1) || foods.Any(f => f.m_item.m_shared.m_name == __1.m_shared.m_name)) { __result = false; return false; }
            // With fewer than three active foods the original adds the new one normally.
            if (foods.Count < 3) return true;
            // The Confirm path: consuming is allowed only for a selection that is still active.
            if (FoodReplacement.Committing && FoodReplacement.Selected != null && foods.Contains(FoodReplacement.Selected)) return true;
            // Otherwise the dialog opens and this consume is cancelled.
            FoodReplacement.Show(__instance, __0, __1);
            __result = false; return false;
        }
    }
}
