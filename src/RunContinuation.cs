/*
 * Saves and restores an in-progress single-player trial run as a RunSnapshot. Tick autosaves every
 * 60 seconds or on Request, limited by nextAttempt. Each save writes either Capture's snapshot or,
 * during a stage transfer, the stored travel checkpoint through RunSaveStore. Begin loads the
 * latest snapshot into Pending and starts the world. TryRestore does nothing until the landing,
 * arena area and menu are ready, then validates and applies the snapshot, pausing under the menu
 * with AwaitingResume set until Resume. The Pending, Restoring, AwaitingResume and Closing flags
 * are shared with the menu and logout patches, block autosave while set, and are all cleared by
 * MainMenu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials;

internal static class RunContinuation
{
    /// <summary>
    /// Snapshot chosen at the main menu, held until TryRestore applies it or Begin's continue step
    /// fails.
    /// </summary>
    internal static RunSnapshot Pending;
    internal static bool AwaitingResume, Restoring, Closing;
    /// <summary>
    /// urgent makes the next Tick save regardless of the 60 second timer; recovered is
    /// RunSaveStore.Latest's flag, used only for the backup notice.
    /// </summary>
    static bool urgent, recovered;
    static float nextSave, nextAttempt;
    /// <summary>
    /// Last failure text: a repeated autosave error is not announced again, and while it is set
    /// TryRestore stops retrying.
    /// </summary>
    static string lastError;
    /// <summary>
    /// Snapshot read back right after the pre-travel save; while transferring, saves rewrite it
    /// instead of capturing.
    /// </summary>
    static RunSnapshot travelCheckpoint;
    static SagaHudQuiet resumeQuiet;
    internal static bool Holding => Pending != null || AwaitingResume || Restoring;

    /// <summary>
    /// Unlike CanSave, this ignores death, teleporting, transfers and restore state.
    /// </summary>
    internal static bool Trial
    {
        get
        {
            var mod = SurvivalPlugin.Instance;
            return mod && mod.Active && ArenaWorld.Here && ZNet.IsSinglePlayer;
        }
    }

    internal static bool CanSave
    {
        get
        {
            var mod = SurvivalPlugin.Instance;
            // && binds tighter than ||, so a teleport or transfer blocks saving unless a
            // checkpoint for the current party exists.
            return mod && mod.Active && mod.Viking && !mod.Viking.IsDead() &&
                ArenaWorld.Here &&
                ZNet.IsSinglePlayer && !Restoring && Pending == null &&
                (!ArenaStage.Transferring && !mod.Viking.IsTeleporting() || HasTravelCheckpoint);
        }
    }

    static bool HasTravelCheckpoint
    {
        get
        {
            var mod = SurvivalPlugin.Instance;
            return ArenaStage.Transferring && mod && travelCheckpoint != null &&
                travelCheckpoint.Run == mod.Party;
        }
    }

    /// <summary>
    /// Fails if the save fails or the latest stored snapshot belongs to a different run.
    /// </summary>
    internal static bool PrepareTravel()
    {
        if (!SaveNow()) return false;
        travelCheckpoint = RunSaveStore.Latest();
        return travelCheckpoint != null && travelCheckpoint.Run == SurvivalPlugin.Instance.Party;
    }

    /// <summary>
    /// Dropping the checkpoint and requesting a save makes the next Tick write a fresh capture at
    /// the new stage.
    /// </summary>
    internal static void FinishTravel()
    {
        travelCheckpoint = null;
        Request();
    }
    internal static void Request() => urgent = true;

    /// <summary>
    /// The sync steps run before player.Save, so the serialised player data reflects them.
    /// </summary>
    internal static RunSnapshot Capture()
    {
        var mod = SurvivalPlugin.Instance;
        var player = mod.Viking;
        RunMetrics.Snapshot();
        mod.Session.SyncStatistics(null);
        mod.SaveRun();
        TrialEquipmentSlots.Sync(player);
        TrialFood.FullStrength(player);
        var data = new ZPackage();
        player.Save(data);
        var profile = Game.instance.GetPlayerProfile();
        var snapshot = new RunSnapshot
        {
            Run = mod.Party,
            WorldId = ZNet.instance.GetWorldUID(),
            WorldName = ZNet.instance.GetWorld().m_name,
            Profile = profile.GetFilename(),
            PlayerName = profile.GetName(),
            PlayerId = player.GetPlayerID(),
            PlayerData = data.GetArray(),
            Position = RunSnapshot.Point(player.transform.position),
            Rotation = RunSnapshot.RotationOf(player.transform.rotation),
            Health = player.GetHealth(),
            Stamina = player.GetStamina(),
            Eitr = player.GetEitr(),
            Effects = RunNativeState.Effects(player),
            Progress = mod.Progress, Credited = mod.CreditedXp, Seconds = mod.Seconds,
            RewardingClear = mod.RewardingClear,
            Encounter = mod.Session.CaptureRun()
        };
        // Only timer names that exist on Player as float fields are captured; the others are
        // skipped.
        foreach (var name in timers)
        {
            var field = AccessTools.Field(typeof(Player), name);
            if (field != null && field.FieldType == typeof(float))
                snapshot.PlayerTimers[name] = (float)field.GetValue(player);
        }
        // The exception is caught and reported by SaveNow.
        if (snapshot.Encounter == null && !snapshot.RewardingClear)
            throw new InvalidOperationException("The encounter is not ready to save.");
        // RequiredItems collects inventory prefab names, food names and whatever CaptureWorld
        // adds, then drops empty names and duplicates; Validate checks each one on restore.
        snapshot.RequiredItems.AddRange(player.GetInventory().GetAllItems()
            .Select(Techniques.Prefab));
        snapshot.RequiredItems.AddRange(player.GetFoods().Select(f => f.m_name));
        RunNativeState.CaptureWorld(snapshot);
        snapshot.RequiredItems = snapshot.RequiredItems.Where(n => !string.IsNullOrEmpty(n))
            .Distinct().ToList();
        return snapshot;
    }

    internal static bool SaveNow(bool announce = false)
    {
        if (!CanSave)
        {
            if (announce) SurvivalPlugin.Notice("Your run is not ready to save yet.");
            return false;
        }
        try
        {
            // During a transfer the stored checkpoint is written again rather than capturing a
            // teleporting player.
            var transfer = HasTravelCheckpoint;
            RunSaveStore.Write(transfer ? travelCheckpoint : Capture());
            // A success pushes the next autosave 60 seconds out and allows another attempt after 1
            // second.
            nextSave = Time.unscaledTime + 60f; nextAttempt = Time.unscaledTime + 1f;
            urgent = false; lastError = null;
            if (announce) SurvivalPlugin.Notice(transfer
                ? "Run saved. Continue from the departure portal." : "Run saved.");
            return true;
        }
        catch (Exception exception)
        {
            // A failure backs off 10 seconds, e.g. a failure at t=100 means no autosave before
            // t=110 even when urgent.
            nextAttempt = Time.unscaledTime + 10f;
            var message = exception.GetBaseException().Message;
            if (announce || lastError != message)
                SurvivalPlugin.Notice("Run could not be saved: " + message);
            lastError = message;
            ZLog.LogWarning("Odin's Trials save: " + message);
            return false;
        }
    }

    internal static void Tick()
    {
        if (Holding || Closing || !CanSave || Time.unscaledTime < nextAttempt) return;
        if (urgent || Time.unscaledTime >= nextSave) SaveNow();
    }

    /// <summary>
    /// Quitting happens only after a successful save; Closing then lets the Logout prefix pass
    /// without saving twice.
    /// </summary>
    internal static void SaveAndQuit()
    {
        if (Closing) return;
        FoodReplacement.Hide();
        if (!SaveNow(true)) return;
        Closing = true; AwaitingResume = false;
        Game.Unpause(); Time.timeScale = 1f;
        Game.instance.Logout(true, true);
    }

    internal static void Begin(FejdStartup menu)
    {
        if (Pending != null) return;
        var snapshot = RunSaveStore.Latest(out recovered);
        if (snapshot == null) { Warn("No valid saved run was found. Your existing files have been kept."); return; }
        // Clearing Closing and lastError lets a run continued after an earlier failure try to save
        // and restore again.
        Pending = snapshot; Closing = false; AwaitingResume = false; lastError = null;
        try { ArenaWorld.Continue(menu, snapshot); }
        catch (Exception exception)
        {
            Pending = null;
            ArenaWorld.CancelChoice();
            Warn("Cannot continue this run: " + exception.GetBaseException().Message);
        }
    }

    internal static void PrepareWorld()
    {
        // The stage is set only when the loaded world is the one the snapshot was taken in.
        if (Pending != null && ZNet.instance && ZNet.instance.GetWorldUID() == Pending.WorldId)
            ArenaStage.Current = Pending.Progress.BiomeStage;
    }

    /// <summary>
    /// Returns false only with nothing pending; true means the pending run was handled, failed, or
    /// is still waiting for readiness.
    /// </summary>
    internal static bool TryRestore(SurvivalPlugin mod)
    {
        if (Pending == null) return false;
        if (!mod.LandingReady || !ZNetScene.instance.IsAreaReady(ArenaFloor.Center)
            || !Menu.instance) return true;
        if (lastError != null) return true;
        Restoring = true;
        try
        {
            var snapshot = Pending;
            var player = mod.Viking;
            if (ZNet.instance.GetWorldUID() != snapshot.WorldId ||
                player.GetPlayerID() != snapshot.PlayerId)
                throw new InvalidOperationException("The saved character and world do not match.");
            Validate(snapshot);
            // The menu is shown and time frozen so the restored run sits paused until Resume.
            RewardPicker.Hide(); FoodReplacement.Hide(); DifficultyPicker.Hide();
            Menu.instance.Show(); Game.Pause(); Time.timeScale = 0f;
            // Equipment is removed before Load replaces the player data.
            player.UnequipAllItems();
            player.Load(new ZPackage(snapshot.PlayerData));
            mod.RestoreSnapshot(snapshot);
            NativeArmorRules.Sync(player);
            TrialFood.FullStrength(player);
            AccessTools.Method(typeof(Player), "UpdateFood")
                .Invoke(player, new object[] { 0f, true });
            TrialEquipmentSlots.Sync(player);
            RunNativeState.Effects(player, snapshot.Effects);
            var position = RunSnapshot.Point(snapshot.Position);
            // Height is clamped to at least the arena floor plus 0.05, so a saved point below the
            // floor is lifted onto it.
            position.y = Math.Max(position.y, ArenaFloor.Elevation + .05f);
            var body = player.GetComponent<Rigidbody>();
            player.transform.SetPositionAndRotation(position, RunSnapshot.RotationOf(snapshot.Rotation));
            // The rigidbody is moved with the transform and its velocities zeroed, so no old
            // motion carries over.
            if (body) { body.position = position; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            ArenaSpawnSafety.Settle(player, false);
            player.SetHealth(snapshot.Health);
            AccessTools.Field(typeof(Player), "m_stamina").SetValue(player, snapshot.Stamina);
            AccessTools.Field(typeof(Player), "m_eitr").SetValue(player, snapshot.Eitr);
            // Only names in the timers list that are float fields are written, so a snapshot
            // cannot set any other field.
            foreach (var timer in snapshot.PlayerTimers)
                if (AccessTools.Field(typeof(Player), timer.Key) is FieldInfo field &&
                    field.FieldType == typeof(float) && Array.IndexOf(timers, timer.Key) >= 0)
                    field.SetValue(player, timer.Value);
            RunNativeState.RestoreWorld(snapshot);
            mod.Session.RestoreRun(snapshot);
            mod.SaveRun();
            ArenaWorld.RunStarted();
            // Success moves from Pending to AwaitingResume and restarts the autosave timer.
            Pending = null; AwaitingResume = true;
            nextSave = Time.unscaledTime + 60f; urgent = false;
            resumeQuiet = Menu.instance.m_menuDialog.GetComponent<SagaHudQuiet>()
                ?? Menu.instance.m_menuDialog.gameObject.AddComponent<SagaHudQuiet>();
            resumeQuiet.enabled = true;
            if (recovered) SurvivalPlugin.Notice("Run restored from an automatic backup.");
            SurvivalMenu.Refresh(Menu.instance);
        }
        catch (Exception exception)
        {
            lastError = exception.GetBaseException().Message;
            Warn("The run could not be restored. Your save and backups are unchanged. " + lastError);
        }
        finally { Restoring = false; }
        return true;
    }

    /// <summary>
    /// Throws on the first problem. It also writes NorthRosterQuota and LegacyNorthRoster into the
    /// snapshot's Progress, so it must run before RestoreSnapshot.
    /// </summary>
    internal static void Validate(RunSnapshot s)
    {
        foreach (var item in s.RequiredItems)
            if (!ObjectDB.instance.GetItemPrefab(item))
                throw new InvalidOperationException("Saved item is unavailable: " + item);
        // Position needs three finite floats, rotation four values, health above zero and exactly
        // five chest entries.
        if (s.Position == null || s.Position.Length != 3 || s.Position.Any(v => float.IsNaN(v) || float.IsInfinity(v)) ||
            s.Rotation == null || s.Rotation.Length != 4 || s.Health <= 0f || s.Chests == null ||
            s.Chests.Count != 5)
            throw new InvalidOperationException("The run snapshot is incomplete.");
        if (s.Encounter != null)
        {
            if (s.Progress.BiomeStage == 7 && s.Encounter.States != null)
            {
                // In hard mode the state count is halved, e.g. 60 states give 30, and with
                // revision 1 the quota becomes 0; 62 marks the legacy roster.
                var baseCount = s.Encounter.States.Length / (s.Progress.HardMode ? 2 : 1);
                if (s.Encounter.NorthRosterRevision < 0 || s.Encounter.NorthRosterRevision > 1)
                    throw new InvalidOperationException("This version cannot load the saved Deep North roster.");
                s.Progress.NorthRosterQuota = baseCount == 30 &&
                    s.Encounter.NorthRosterRevision == 1 ? 0 : baseCount;
                s.Progress.LegacyNorthRoster =
                    baseCount == 62;
            }
            var roster = new EncounterRoster(s.Progress.BiomeStage, s.Progress.HardMode,
                s.Progress.LegacyNorthRoster, s.Progress.NorthRosterQuota);
            // The state count must match the roster total and every state must be at most 3.
            if (s.Encounter.States==null || s.Encounter.States.Length!=roster.Total ||
                s.Encounter.States.Any(b=>b>3))
                throw new InvalidOperationException("This version has a different enemy roster.");
            foreach (var c in s.Encounter.Creatures)
                if (!ZNetScene.instance.GetPrefab(c.Prefab) || c.Slot >= roster.Total || c.Health <= 0f)
                    throw new InvalidOperationException("Saved creature is unavailable: " + c.Prefab);
        }
        // Effects from the player and from every saved creature are looked up by the stable hash
        // of their names.
        foreach (var e in s.Effects.Concat(
            s.Encounter == null ? new List<RunEffect>() : s.Encounter.Creatures.SelectMany(c=>c.Effects)))
            if (!ObjectDB.instance.GetStatusEffect(e.Name.GetStableHashCode()))
                throw new InvalidOperationException("Saved effect is unavailable: " + e.Name);
    }

    internal static void Resume()
    {
        AwaitingResume = false;
        if (resumeQuiet) resumeQuiet.enabled = false;
        Game.Unpause();
        SurvivalPlugin.Instance.RefreshHand();
    }

    internal static void MainMenu()
    {
        // The game is unpaused only if a restore or close was in progress.
        if (Holding || Closing) { Game.Unpause(); Time.timeScale = 1f; }
        Pending = null; travelCheckpoint = null; Closing = AwaitingResume = Restoring = urgent = false;
        lastError = null; nextAttempt = 0f; nextSave = Time.unscaledTime + 60f;
    }

    internal static void Warn(string message) => UnifiedPopup.Push(new WarningPopup(
        "Odin's Trials", message, UnifiedPopup.Pop, false));

    internal static void End(string run)
    {
        // A failure to close the save is logged, not thrown.
        try { RunSaveStore.End(run); }
        catch (Exception exception)
        {
            ZLog.LogWarning("Odin's Trials could not close the run save: " + exception.Message);
        }
    }

    /// <summary>
    /// Whitelist shared by Capture and TryRestore: only these fields are saved and restored.
    /// </summary>
    static readonly string[] timers = { "m_staminaRegenTimer", "m_eitrRegenTimer", "m_foodRegenTimer",
        "m_foodUpdateTimer", "m_timeSinceDeath", "m_guardianPowerCooldown" };
}
