/*
 * Runs a Trials session from the title screen to the start of survival, and maps armor prefabs to
 * stage-based bonuses. BeginMode or Continue sets launching, provides the world and profile, and
 * calls OnCharacterStart. The patch on that method calls Launch, which picks the world, sets
 * starting and starts the world. Spawn then holds the spawn until the arena floor is ready, and
 * later calls to Enter either show the difficulty picker or start survival. ArmorPlan turns each
 * prefab into a stage range, role and body part; ArmorPieces and the helmet GetArmor patch turn
 * that into bonus amounts.
 */
namespace OdinsTrials
{
    using System;
    using System.Collections.Generic;
    using BepInEx;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    internal static class ArenaWorld
    {
        /// <summary>
        /// Only written: keeps the uid of the last generated arena world in the config file.
        /// </summary>
        static ConfigEntry<long> savedWorld;
        static World selected;
        /// <summary>
        /// launching lasts from BeginMode or Continue until Launch. starting lasts from Launch
        /// until the run is active or the state is cleared.
        /// </summary>
        static bool launching, starting, selectedHard;
        static long entry;
        static float nextCheck;
        internal static void Configure(ConfigFile config) => savedWorld =
            config.Bind("Arena", "World ID", 0L,
            "Most recently generated local Meadows arena. Start Trials always creates a fresh world and Viking.");
        /// <summary>
        /// A world counts as an arena by name prefix. Hard worlds also begin with "OdinsTrials_",
        /// so IsHard implies IsArena.
        /// </summary>
        internal static bool Here => ZNet.instance && IsArena(ZNet.instance.GetWorld());
        internal static bool IsArena(World world) => world != null && world.m_name != null &&
            world.m_name.StartsWith("OdinsTrials_", StringComparison.Ordinal);
        internal static bool IsHard(World world) => IsArena(world) &&
            world.m_name.StartsWith("OdinsTrials_Hard_", StringComparison.Ordinal);
        /// <summary>
        /// Both keys end in the loaded world's uid, or 0 when no network instance exists, so
        /// settings stay separate per world.
        /// </summary>
        static string ModeKey => "OdinsTrials.Mode." + (ZNet.instance ? ZNet.instance.GetWorldUID() : 0);
        static string SpeedKey => "OdinsTrials.SpawnSpeed." + (ZNet.instance ? ZNet.instance.GetWorldUID() : 0);

        internal static bool HasDifficulty => Player.m_localPlayer && Player.m_localPlayer.m_customData.ContainsKey(ModeKey);
        /// <summary>
        /// The value is taken in this order: the active plugin's progress, then the mode stored on
        /// the local player, then whether the world name is a hard one.
        /// </summary>
        internal static bool HardMode
        {
            get
            {
                SurvivalPlugin mod = SurvivalPlugin.Instance;
                if (mod != null && mod.Active) return mod.Progress.HardMode;
                string value;
                if (!Player.m_localPlayer || !Player.m_localPlayer.m_customData.TryGetValue(ModeKey, out value))
                    return ZNet.instance && IsHard(ZNet.instance.GetWorld());
                return value == "Hard";
            }
        }
        internal static void SelectDifficulty(bool hard) => SelectOptions(hard, false);
        /// <summary>
        /// Fast spawns are on only when an active plugin says so or the stored speed value is
        /// exactly "2". A missing value reads as normal speed.
        /// </summary>
        internal static bool FastSpawns
        {
            get
            {
                SurvivalPlugin mod = SurvivalPlugin.Instance;
                if (mod && mod.Active) return mod.Progress.FastSpawns;
                return Player.m_localPlayer && Player.m_localPlayer.m_customData.TryGetValue(SpeedKey, out string value) &&
                    value == "2";
            }
        }
        /// <summary>
        /// Works only inside an arena, with the plugin present, not yet active and ready to land.
        /// It then stores both choices on mod.Viking and starts survival.
        /// </summary>
        internal static void SelectOptions(bool hard, bool fast)
        {
            SurvivalPlugin mod = SurvivalPlugin.Instance;
            if (!Here || !mod || mod.Active || !mod.LandingReady) return;
            mod.Viking.m_customData[ModeKey] = hard ? "Hard" : "Normal";
            mod.Viking.m_customData[SpeedKey] = fast ? "2" : "1";
            DifficultyPicker.Hide();
            mod.StartSurvival();
            if (Menu.instance) Menu.instance.OnClose();
        }
        internal static void RunStarted() { if (Here) starting = false; }
        internal static void Reset()
        {
            DifficultyPicker.Hide();
            selectedHard = false;
            selected = null; launching = false; starting = false;
            entry = 0; nextCheck = 0; landedAt = -1f;
        }
        /// <summary>
        /// A saved run needs confirmation, and choosing yes abandons it first. Both paths begin in
        /// normal mode, so the world name never gets the hard prefix here.
        /// </summary>
        internal static void Begin(FejdStartup menu)
        {
            if (RunSaveStore.HasRun)
            {
                UnifiedPopup.Push(new YesNoPopup("Start new Trials?",
                    "This replaces your saved run and its recovery backups.", () =>
                {
                    UnifiedPopup.Pop();
                    RunSaveStore.Abandon();
                    BeginMode(menu, false);
                }, UnifiedPopup.Pop, true, false));
                return;
            }
            BeginMode(menu, false);
        }
        /// <summary>
        /// Unlike BeginMode, failures here throw instead of warning. The menu's private profile
        /// list is narrowed to the run's profile, so OnCharacterStart, and through its patch
        /// Launch, uses it with the saved local world.
        /// </summary>
        internal static void Continue(FejdStartup menu, RunSnapshot snapshot)
        {
            if (launching || starting) throw new InvalidOperationException("Another world is already loading.");
            PlayerProfile profile = new PlayerProfile(snapshot.Profile, FileHelpers.FileSource.Local);
            if (!profile.Load()) throw new InvalidOperationException("The run character is missing.");
            var worlds = SaveSystem.GetWorldList();
            selected = System.Linq.Enumerable.FirstOrDefault(worlds,
                w => w.m_uid == snapshot.WorldId && w.m_fileSource == FileHelpers.FileSource.Local);
            if (selected == null) throw new InvalidOperationException("The run world is missing.");
            launching = true;
            selectedHard = snapshot.Progress.HardMode;
            AccessTools.Field(typeof(FejdStartup), "m_profiles")
                .SetValue(menu, new List<PlayerProfile> { profile });
            AccessTools.Field(typeof(FejdStartup), "m_profileIndex").SetValue(menu, 0);
            AccessTools.Field(typeof(FejdStartup), "m_queuedJoinServer").SetValue(menu, ServerJoinData.None);
            menu.OnCharacterStart();
        }
        /// <summary>
        /// Any failure while creating the world or character clears both flags, so a later attempt
        /// is not blocked by the guard.
        /// </summary>
        internal static void BeginMode(FejdStartup menu, bool hardMode)
        {
            if (launching || starting) return;
            DifficultyPicker.Hide();
            selectedHard = hardMode;
            launching = true;
            try
            {
                selected = GetWorld();
                PlayerProfile profile = CreateCharacter();
                AccessTools.Field(typeof(FejdStartup), "m_profiles")
                    .SetValue(menu, new List<PlayerProfile> { profile });
                AccessTools.Field(typeof(FejdStartup), "m_profileIndex").SetValue(menu, 0);
                AccessTools.Field(typeof(FejdStartup), "m_queuedJoinServer").SetValue(menu, ServerJoinData.None);
                menu.OnCharacterStart();
            }
            catch (Exception error)
            {
                launching = starting = false;
                Warn("Could not start a fresh Survival run: " + error.GetBaseException().Message);
            }
        }
        internal static void CancelChoice()
        {
            if (!ZNet.instance) RunContinuation.MainMenu();
            DifficultyPicker.Hide();
            selectedHard = false;
            launching = false; selected = null;
        }
        /// <summary>
        /// Picks "odinstrial_" plus 12 hex digits, drawing again until no profile has that name.
        /// The display name uses the last six of those digits.
        /// </summary>
        static PlayerProfile CreateCharacter()
        {
            string name;
            do name = "odinstrial_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            while (PlayerProfile.HaveProfile(name));
            PlayerProfile profile = new PlayerProfile(name, FileHelpers.FileSource.Local);
            profile.SetName("Trial " + name.Substring(name.Length - 6));
            profile.m_firstSpawn = false;
            if (!profile.Save()) throw new InvalidOperationException("The fresh Viking could not be saved.");
            return profile;
        }
        /// <summary>
        /// The 10-hex-digit name is drawn until no world save has it. The save number is set to 0
        /// before writing the world metadata. A data error or a uid of 0 counts as failure.
        /// </summary>
        static World GetWorld()
        {
            string name;
            do name = (selectedHard ? "OdinsTrials_Hard_" : "OdinsTrials_") +
                Guid.NewGuid().ToString("N").Substring(0, 10);
            while (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out _));
            World world = new World(name, ArenaPreset.Seed){ m_fileSource = FileHelpers.FileSource.Local };
            SaveSystem.SetSaveNumber(0U); world.SaveWorldFWLData(DateTime.Now);
            if (world == null || world.m_dataError != World.SaveDataError.None || world.m_uid == 0)
                throw new InvalidOperationException("The arena world could not be created.");
            savedWorld.Value = world.m_uid;
            return world;
        }
        static void Warn(string message)
        {
            UnifiedPopup.Push(new WarningPopup("Odin's Trials", message, UnifiedPopup.Pop, false));
        }
        /// <summary>
        /// launching is cleared before any early exit, so one OnCharacterStart gets at most one
        /// launch attempt.
        /// </summary>
        internal static void Launch(FejdStartup menu, List<World> worlds)
        {
            if (!launching) return;
            launching = false;
            if (!menu.m_startGamePanel.activeSelf || selected == null) return;
            int index = worlds.FindIndex(w => w.m_uid == selected.m_uid &&
                w.m_fileSource == FileHelpers.FileSource.Local);
            if (index < 0) { Warn("The arena save could not be found in Valheim's world list."); return; }
            // OnSelectWorld is private, so it is called through reflection with the world's index
            // in the menu's own list.
            AccessTools.Method(typeof(FejdStartup), "OnSelectWorld").Invoke(menu, new object[] { index });
            // The open, public and crossplay toggles are turned off without firing their events,
            // so the world starts as a private local session.
            menu.m_openServerToggle.SetIsOnWithoutNotify(false);
            menu.m_publicServerToggle.SetIsOnWithoutNotify(false);
            menu.m_crossplayServerToggle.SetIsOnWithoutNotify(false);
            entry = selected.m_uid; starting = true;
            menu.OnWorldStart();
        }
        /// <summary>
        /// True only while a launch is pending and the loaded world is the same uid that Launch
        /// started.
        /// </summary>
        internal static bool Entry => starting && Here && entry == ZNet.instance.GetWorldUID();
        /// <summary>
        /// Inside an arena this always skips the original method. result is true only when the area
        /// is loaded, the ground height is within 0.2 of the floor center and
        /// ArenaFloor.TrySpawnPoint supplies a point. Setting the reference position first asks the
        /// network layer to load the area around the arrival point.
        /// </summary>
        internal static bool Spawn(ref Vector3 point, ref bool logout, ref bool result)
        {
            if (!Here) return true;
            RunContinuation.PrepareWorld();
            ZoneSystem zone = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            result = false; logout = false; point = Vector3.zero;
            if (!zone || !scene) return false;
            ArenaFloor.EnsureBoundary();
            point = ArenaFloor.Arrival + Vector3.up * .05f;
            ZNet.instance.SetReferencePosition(point);
            result = scene.IsAreaReady(point) && zone.GetGroundHeight(point, out float height) &&
                Mathf.Abs(height - ArenaFloor.Center.y) < .2f &&
                ArenaFloor.TrySpawnPoint(out point);
            return false;
        }
        static float landedAt = -1f;
        /// <summary>
        /// After LandingReady is first seen, nothing happens for 0.25 s, and later checks are
        /// spaced 0.25 s apart. For example, landing at t=10.0 gives a first check at or after
        /// 10.25, and the next one at or after 10.5. Losing LandingReady restarts the wait.
        /// </summary>
        internal static void Enter(SurvivalPlugin mod)
        {
            if (RunContinuation.Holding) return;
            if (!Entry) return;
            if (mod.Active) { starting = false; return; }
            if (!mod.LandingReady) { landedAt = -1f; return; }
            if (landedAt < 0f) landedAt = Time.unscaledTime;
            if (Time.unscaledTime - landedAt < .25f || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .25f;
            ArenaFloor.EnsureBoundary();
            if (!HasDifficulty) { DifficultyPicker.ShowInGame(mod); return; }
            mod.StartSurvival();
            // starting stays set if StartSurvival did not make the plugin active, so a later call
            // tries again.
            if (mod.Active) starting = false;
        }
    }

    internal static class ArmorPieces
    {
        /// <summary>
        /// An explicit alias wins. Otherwise the localized item name is used, or the raw prefab
        /// name when ObjectDB or localization is not available.
        /// </summary>
        internal static string Name(string prefab)
        {
            string alias = ArmorPlan.Alias(prefab);
            if (alias != null) return alias;
            GameObject prefabObject = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return prefabObject && Localization.instance != null
                ? Localization.instance.Localize(prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
                : prefab;
        }
        /// <summary>
        /// The bonus is 5 + 5 × tier, and 0 for prefabs not in the plan. Outside an active run,
        /// stage 0 is clamped up to the piece's first stage. HelmetBerserkerHood (stages 2–3) gives
        /// 15 at stage 0 and 20 at stage 5.
        /// </summary>
        internal static int Amount(string prefab)
        {
            SurvivalPlugin mod = SurvivalPlugin.Instance;
            int stage = mod && mod.Active ? mod.Progress.BiomeStage : 0;
            int tier = ArmorPlan.Tier(prefab, stage);
            return tier == 0 ? 0 : 5 + 5 * tier;
        }
        internal static readonly string[] Leather = { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" };
        /// <summary>
        /// Items without durability always count. Items with durability count only while it is
        /// above 0.
        /// </summary>
        internal static bool Usable(ItemDrop.ItemData item)
        {
            return item != null && (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }
        internal static int Equipped(Player player, ItemDrop.ItemData.ItemType type)
        {
            if (!LeatherBonuses.Enabled(player)) return 0;
            return EquipmentBonuses.PieceBonus(player, type);
        }
        internal static string Description(string prefab)
        {
            int amount = Amount(prefab);
            if (amount == 0) return "";
            // Helmet-named prefabs give armor, Part 1 (chest) gives health, and the rest give
            // stamina. Amount is non-zero only for known prefabs, so Find succeeds here.
            string stat = prefab.StartsWith("Helmet") ? "armor" :
                ArmorPlan.Find(prefab) is { } found && found.Part == 1 ? "health" : "stamina";
            return "\nPiece: +" + amount + " " + stat;
        }
        internal static string CardDescription(string prefab)
        {
            int amount = Amount(prefab);
            if (amount == 0) return "";
            string stat = prefab.StartsWith("Helmet") ? "armor" :
                ArmorPlan.Find(prefab) is { } found && found.Part == 1 ? "max health" : "max stamina";
            return "\nPiece: +" + amount + " " + stat + ".";
        }
        /// <summary>
        /// Equipped chest pieces raise the food health total and leg pieces raise the stamina
        /// total. Helmets instead add armor through the GetArmor patch.
        /// </summary>
        internal static void FoodStats(Player player, ref float health, ref float stamina)
        {
            health += Equipped(player, ItemDrop.ItemData.ItemType.Chest);
            stamina += Equipped(player, ItemDrop.ItemData.ItemType.Legs);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new Type[] { typeof(int), typeof(float) })]
    static class TrialHelmetArmor
    {
        // Adds the helmet's stage bonus to the armor value returned for the (int, float) GetArmor
        // overload. Broken helmets and disabled bonuses add nothing.
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!LeatherBonuses.Enabled(Player.m_localPlayer) || !ArmorPieces.Usable(__instance)) return;
            if (__instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                __result += ArmorPieces.Amount(Techniques.Prefab(__instance));
        }
    }

    internal static class ArmorPlan
    {
        /// <summary>
        /// First and Last are the lowest and highest stages listing the prefab. Role is slot / 3
        /// (an index into Roles) and Part is slot % 3 (0 helmet, 1 chest, 2 legs).
        /// </summary>
        internal sealed class Piece { internal int First, Last, Role, Part; }

        internal static readonly string[] Roles = { "Range", "Melee", "Heavy" };
        /// <summary>
        /// Indexed by stage like Prefabs, with one set name per role. Stage 0 is empty.
        /// </summary>
        internal static readonly string[][] SetNames =
        {
            Array.Empty<string>(),
            new[] { "Troll leather", "Leather", "Bronze" },
            new[] { "Root", "Bear", "Iron" },
            new[] { "Fenris", "Bear", "Wolf" },
            new[] { "Lox fur", "Vilebone", "Padded" },
            new[] { "Mistweave", "Vilebone", "Carapace" },
            new[] { "Embla", "Ask", "Flametal" },
            new[] { "Caller", "Vanguard", "Protector" }
        };
        /// <summary>
        /// Each stage row holds nine prefabs: three parts for each of the roles Range, Melee and
        /// Heavy. A prefab may repeat across stages.
        /// </summary>
        internal static readonly string[][] Prefabs =
        {
            Array.Empty<string>(),
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs",
                "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs",
                "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
            new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs",
                "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs",
                "HelmetIron", "ArmorIronChest", "ArmorIronLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs",
                "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs",
                "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
            new[] { "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs",
                "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs",
                "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs",
                "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs",
                "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
            new[] { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands",
                "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs",
                "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" },
            new[] { "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs",
                "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs",
                "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs" }
        };
        static readonly Dictionary<string, Piece> pieces = Build();
        /// <summary>
        /// The first stage that lists a prefab sets its First, Role and Part. Each later listing
        /// only moves Last forward.
        /// </summary>
        static Dictionary<string, Piece> Build()
        {
            Dictionary<string, Piece> result = new Dictionary<string, Piece>();
            for (int stage = 1; stage < Prefabs.Length; stage++)
                for (int slot = 0; slot < 9; slot++)
                {
                    if (!result.TryGetValue(Prefabs[stage][slot], out Piece piece))
                        result[Prefabs[stage][slot]] = piece = new Piece { First = stage,
                            Role = slot / 3, Part = slot % 3 };
                    piece.Last = stage;
                }
            return result;
        }
        internal static Piece Find(string prefab) =>
            prefab != null && pieces.TryGetValue(prefab, out Piece piece) ? piece : null;
        /// <summary>
        /// Clamps the stage into [First, Last]. For example, a piece spanning stages 2–3 returns 2
        /// for stages 0–2 and 3 for stage 3 and above.
        /// </summary>
        internal static int Tier(string prefab, int stage) =>
            Find(prefab) is { } piece ? Math.Max(piece.First, Math.Min(piece.Last, stage)) : 0;
        /// <summary>
        /// Stage 2, slot 4, quality gives -1600 - 80 - 4 - 20 = -1704.
        /// </summary>
        internal static int Id(int stage, int slot, bool quality) =>
            -1600 - stage * 40 - slot - (quality ? 20 : 0);
        /// <summary>
        /// For -1704, value is 104, stage 2 and local 24, so quality is true and slot is 4. Stages
        /// outside 1–7 and local values 9–19 or 29–39 fail the check.
        /// </summary>
        internal static bool Decode(int id, out int stage, out int slot, out bool quality)
        {
            int value = -id - 1600;
            stage = value / 40;
            int local = value % 40;
            quality = local >= 20;
            slot = local - (quality ? 20 : 0);
            return value >= 40 && stage < 8 && slot >= 0 && slot < 9;
        }
        /// <summary>
        /// Gives fixed names for the three Mistweave prefabs and null otherwise. Name checks it
        /// before localization.
        /// </summary>
        internal static string Alias(string prefab)
        {
            return prefab switch
            {
                "HelmetMage" => "Mistweave Hood",
                "ArmorMageChest" => "Mistweave Robe",
                "ArmorMageLegs" => "Mistweave Trousers",
                _ => null
            };
        }
    }
}
