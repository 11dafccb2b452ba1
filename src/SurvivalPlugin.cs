/*
 * Runs a timed survival event for the local player. A run starts by sending a "start" request
 * through the session, then follows the host's periodic State updates for time, boss and shared
 * XP, and turns level-ups and boss kills into reward hands the player picks from. A run exists
 * while Progress is set. It is serialized as JSON into the player's custom data under a per-world
 * key, so a relog or reconnect can resume it. Update drives the loop each frame, Finish and Reset
 * tear a run down, and two Harmony prefixes pass character deaths to EnemyDied and the local
 * player's death to Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OdinsTrials
{
    [BepInPlugin("com.fenrovan.odinstrials", "Odin's Trials", "0.24.7")]
    public sealed class SurvivalPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Key on the player's networked ZDO: it is set to the run's group id when a run starts or
        /// is restored, and set back to an empty string on reset, on a winning clear and when the
        /// world key is first built.
        /// </summary>
        internal const string PartyKey = "OdinsTrials.Participating";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the Harmony prefixes do nothing while it is null.
        /// </summary>
        internal static SurvivalPlugin Instance;
        internal SurvivalProgress Progress;
        internal SurvivalSession Session;
        internal Techniques Combat;
        /// <summary>
        /// Elapsed run time as last reported by the host. EnterStage sets it to 0, and it holds the
        /// clear time while RewardingClear is set.
        /// </summary>
        internal int Seconds;
        /// <summary>
        /// Set after a won run that still has rewards pending. While set, Stop is ignored, the
        /// death, teleport and lost-contact checks in Update are skipped, and taking the last
        /// reward finishes the run as a win.
        /// </summary>
        internal bool RewardingClear;
        internal string Party;
        /// <summary>
        /// Known altar and boss ids, used by IsEventTarget to recognise the boss; ZDOID.None means
        /// not known yet.
        /// </summary>
        internal ZDOID Altar, Boss;
        internal Vector3 Origin;
        private Player bound;
        private Harmony harmony;
        private ConfigEntry<KeyCode> shortcut;
        private string worldKey;
        /// <summary>
        /// Unscaled-time marks: lastState is the last host update, pendingStart the deadline for a
        /// reply to "start" (0 when none), reconnectAt the next reconnect try, and scan the next
        /// boss search. cleanup sums scaled delta time instead.
        /// </summary>
        private float lastState, cleanup, scan, pendingStart, reconnectAt;
        /// <summary>
        /// Total XP already applied to Progress. State applies only the part of the host's total
        /// above this, so repeated updates with the same total grant nothing.
        /// </summary>
        private int credited;
        /// <summary>
        /// Asks for the reward menu to open once the player can see it; it is cleared when the menu
        /// is shown or nothing is pending.
        /// </summary>
        private bool prompt = false, warnedFinal;
        internal bool Active { get { return Progress != null; } }
        internal Player Viking { get { return Player.m_localPlayer; } }
        internal int CreditedXp { get { return credited; } }

        /// <summary>
        /// Rebuilds a run from a snapshot without waiting for the host. Origin is recomputed from
        /// the stored stage and the altar and boss ids are cleared. lastState is set to now so the
        /// 12-second lost-contact check starts fresh. The snapshot's Progress must be set, because
        /// its stage is read.
        /// </summary>
        internal void RestoreSnapshot(RunSnapshot s)
        {
            Progress = s.Progress; Party = s.Run; credited = s.Credited; Seconds = s.Seconds;
            RewardingClear = s.RewardingClear;
            Origin = ArenaStage.Position(Progress.BiomeStage);
            Altar = Boss = ZDOID.None;
            Combat = new Techniques(this);
            prompt = Progress.Pending > 0;
            warnedFinal = false;
            lastState = Time.unscaledTime;
            Data(Viking).Set(PartyKey, Party);
        }

        /// <summary>
        /// Creates the session, binds the arena and shortcut settings (default F8), and patches
        /// every Harmony patch class in this assembly.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Session = new SurvivalSession(this);
            ArenaWorld.Configure(Config);
            shortcut = Config.Bind("Controls", "Open trial", KeyCode.F8, "Open Meadows survival.");
            harmony = new Harmony("com.fenrovan.odinstrials");
            harmony.PatchAll(typeof(SurvivalPlugin).Assembly);
            Logger.LogInfo("Odin's Trials 0.24.7 ready.");
        }

        /// <summary>
        /// Gives the character's networked ZDO, or null when the character is gone, has no
        /// ZNetView, or the view is not valid; callers only need one null check.
        /// </summary>
        internal static ZDO Data(Character c)
        {
            if (!c)
                return null;
            ZNetView view = c.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
                return null;
            return view.GetZDO();
        }

        /// <summary>
        /// Shows a centre-screen message, and silently does nothing when there is no local player
        /// or message HUD yet.
        /// </summary>
        internal static void Notice(string text)
        {
            if (Player.m_localPlayer && MessageHud.instance)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        internal readonly BloodstoneViews Stones = new BloodstoneViews();
        internal string Roster = "";
        /// <summary>
        /// Time the starter player was first seen landed, or -1 while not; RewardPromptReady needs
        /// 0.25 s of continuous landing.
        /// </summary>
        private float starterGroundedAt = -1f;

        /// <summary>
        /// Refused while a continuation is held, a run is active, the player is missing or dead, or
        /// an earlier request is still inside its 5-second window. Update shows the "no reply"
        /// notice if that window passes; Response and State clear it.
        /// </summary>
        internal void StartSurvival()
        {
            Player viking = Viking;
            if (RunContinuation.Holding || Active || !viking || viking.IsDead() ||
                pendingStart > Time.unscaledTime)
                return;
            if (!Session.Ready || !worldReady()) {
                Notice("Wait for your world to finish loading.");
                return;
            }
            // Inside the arena a difficulty must be chosen first, and the request carries
            // ZDOID.None instead of an altar id.
            if (ArenaWorld.Here && ArenaFloor.Distance(viking.transform.position) <= ArenaFloor.Half) {
                if (!ArenaWorld.HasDifficulty) {
                    // The picker opens only once the player has landed; before that the request is
                    // dropped without a notice.
                    if (LandingReady)
                        DifficultyPicker.ShowInGame(this);
                    return;
                }
                RunSummary.Clear();
                pendingStart = Time.unscaledTime + 5f;
                Session.Send("start", q => q.Write(ZDOID.None));
                return;
            }
            if (viking.InIntro() || viking.InCutscene() || viking.IsTeleporting() ||
                viking.IsAttached() || viking.InBed() || viking.InInterior() ||
                viking.GetCurrentBiome() != Heightmap.Biome.Meadows) {
                Notice("Stand outdoors near Eikthyr's Meadows altar.");
                return;
            }
            // The altar's id comes from the ZNetView on the bowl or one of its parents; without a
            // valid view there is nothing to send.
            OfferingBowl altar = TrialCreatures.NearAltar(viking.transform.position);
            ZNetView view = altar ? altar.GetComponentInParent<ZNetView>() : null;
            if (!view || !view.IsValid()) {
                Notice("Find Eikthyr's altar, then start within 60 metres of it.");
                return;
            }
            RunSummary.Clear();
            pendingStart = Time.unscaledTime + 5f;
            Session.Send("start", q => q.Write(view.GetZDO().m_uid));
        }

        /// <summary>
        /// True only after Update has built worldKey for the currently bound local player; every
        /// save read and write checks this first.
        /// </summary>
        private bool worldReady() { return worldKey != null && Viking && bound == Viking; }
        /// <summary>
        /// Host reply to "start": clearing the deadline stops the "no reply" notice.
        /// </summary>
        internal void Response(string text) { pendingStart = 0f; Notice(text); }

        internal void Stop(string reason)
        {
            if (!Active || RewardingClear)
                return;
            // Copied before Finish, because Reset inside Finish sets Party to null.
            string group = Party;
            // Finished before "leave" is sent: on the host the reply ends the run at once, with
            // the host's reason in place of this one.
            Finish(false, Seconds, reason);
            if (Session.Ready)
                Session.Send("leave", q => q.Write(group));
        }

        /// <summary>
        /// Host update. A group different from Party means a new or rejoined run: local state is
        /// reset, and Progress is taken from the save only when it names this group and credited no
        /// more XP than the host total. Otherwise a new progress starts with one pending starter
        /// reward. Then time, boss and roster are copied, and new XP is applied.
        /// </summary>
        internal void State(string group, ZDOID altar, Vector3 origin, int seconds,
                            int total, ZDOID boss, string roster)
        {
            // Ignored until the world is bound and while the player is dead, so a dead player's
            // run is not rebuilt.
            if (!worldReady() || Viking.IsDead()) return;
            ArenaWorld.RunStarted();
            pendingStart = 0f;
            lastState = Time.unscaledTime;
            if (group != Party) {
                Reset();
                Party = group;
                Altar = altar;
                Origin = origin;
                credited = 0;
                Save saved = ReadSave();
                if (saved != null && saved.Party == group && saved.Progress != null && saved.Credited <= total) {
                    Progress = saved.Progress;
                    credited = saved.Credited;
                } else
                    Progress = new SurvivalProgress(System.Guid.NewGuid().GetHashCode()) {
                        Pending = 1, Starter = true, HardMode = ArenaWorld.HardMode,
                        FastSpawns = ArenaWorld.FastSpawns,
                        BiomeStage = ArenaWorld.Here ? ArenaStage.Current : 0 };
                Combat = new Techniques(this);
                ZDO data = Data(Viking);
                if (data != null) data.Set(PartyKey, Party);
                Deal();
                prompt = Progress.Pending > 0;
                Notice("Choose your starting reward. Collect red Bloodstones for XP.");
                SaveRun();
            }
            Origin = origin; Seconds = seconds; Boss = boss; Roster = roster;
            // The final warning fires once per stage: in the arena when the host reports a boss
            // id, elsewhere when Seconds reaches BossTime. The heads-up below only fires while
            // seconds is 580 or 581, so only updates landing in that two-second window show it.
            if (!warnedFinal && (ArenaWorld.Here ? boss != ZDOID.None : seconds >= SurvivalProgress.BossTime)) {
                warnedFinal = true;
                Notice(ArenaWorld.Here ? ArenaStage.BossName + " enters the arena!" : "Offer two deer trophies at Eikthyr's altar.");
            } else if (!ArenaWorld.Here && seconds >= 580 && seconds < 582 && !warnedFinal)
                Notice("Final push. " + ArenaStage.BossName + " arrives in 20 seconds!");
            // Example: credited 40, total 55 gives Gain(15), and credited becomes 55; a total of
            // 55 or less changes nothing.
            if (total <= credited) return;
            int before = Progress.Level;
            Progress.Gain(total - credited);
            credited = total;
            // A level change deals a fresh hand and asks for the menu; if the menu is already open
            // it is redrawn in place.
            if (Progress.Level != before) {
                Deal();
                prompt = true;
                Notice("Level " + Progress.Level + "  |  Choose one of three upgrades.");
                if (Menu.instance && Menu.IsActive())
                    SurvivalMenu.Refresh(Menu.instance);
            }
            SaveRun();
        }


        /// <summary>
        /// A character counts when its ZDO tag equals the current group. Once Seconds reaches
        /// BossTime, a boss-prefab creature also counts if it is the known Boss or, while no boss
        /// id is known, if it is linked to this run's altar.
        /// </summary>
        internal bool IsEventTarget(Character c)
        {
            if (!Active) return false;
            ZDO data = Data(c);
            return data != null && (data.GetString(TrialCreatures.Tag, "") == Party ||
                   (Seconds >= SurvivalProgress.BossTime && data.GetPrefab() == "Eikthyr".GetStableHashCode() &&
                   (data.m_uid == Boss || (Boss == ZDOID.None && Altar != ZDOID.None &&
                   data.GetZDOID(TrialCreatures.BossAltar) == Altar))));
        }

        /// <summary>
        /// Only the ZDO owner reports a death, so each kill is sent once. AdvanceNorthernBoss may
        /// take the death first. A tagged creature sends "death" with group, id and position. An
        /// untagged boss linked to an altar sends "altarDeath".
        /// </summary>
        internal void EnemyDied(Character monster, HitData last)
        {
            ZDO data = Data(monster);
            if (!Session.Ready || data == null || !data.IsOwner())
                return;
            if (Session.AdvanceNorthernBoss(monster))
                return;
            string group = data.GetString(TrialCreatures.Tag, "");
            if (group.Length > 0) {
                Player killer = last == null ? null : last.GetAttacker() as Player;
                // Only a player's melee axe kill (Axes skill, not ranged) is passed to Techniques.
                if (killer && last.m_skill == Skills.SkillType.Axes && !last.m_ranged)
                    Techniques.NotifyKill(this, killer, group, data.m_uid);
                Session.Send("death", q => {
                    q.Write(group); q.Write(data.m_uid);
                    q.Write(monster.transform.position); });
            } else if (data.GetPrefab() == "Eikthyr".GetStableHashCode() &&
                       data.GetZDOID(TrialCreatures.BossAltar) != ZDOID.None)
                Session.Send("altarDeath", q => {
                    q.Write(data.m_uid); q.Write(data.GetZDOID(TrialCreatures.BossAltar));
                    q.Write(monster.transform.position); });
        }

        /// <summary>
        /// Moves the run to a new stage: the clock and boss are reset, the final warning is armed
        /// again and stones are cleared, then the run is saved and a continuation is requested.
        /// </summary>
        internal void EnterStage(int stage, Vector3 origin)
        {
            if (!Active) return;
            Progress.EnterStage(stage);
            Origin = origin;
            Seconds = 0;
            Boss = ZDOID.None;
            warnedFinal = false;
            Stones.Clear();
            SaveRun();
            RunContinuation.Request();
            Notice(ArenaStage.Name + " - defeat the full enemy roster to summon " + ArenaStage.BossName + ".");
        }

        /// <summary>
        /// Returns null when the world is not bound, there is no entry, or the JSON is malformed,
        /// so a corrupt entry acts like no save.
        /// </summary>
        private Save ReadSave()
        {
            string text;
            if (!worldReady() || !bound.m_customData.TryGetValue(worldKey, out text)) return null;
            try { return JsonConvert.DeserializeObject<Save>(text); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// ClearSeconds is nonzero only while RewardingClear; Update relies on that to resume
        /// reward picking locally without asking the host.
        /// </summary>
        internal void SaveRun()
        {
            if (!Active || !worldReady()) return;
            bound.m_customData[worldKey] = JsonConvert.SerializeObject(new Save {
                Party = Party, Credited = credited, Progress = Progress,
                ClearSeconds = RewardingClear ? Seconds : 0 });
        }

        /// <summary>
        /// Removes the stored run only while none is active and only when it belongs to the given
        /// group, so an expiry for another group leaves the save alone.
        /// </summary>
        internal void ExpireSave(string group)
        {
            if (Active || !worldReady()) return;
            Save saved = ReadSave();
            if (saved != null && saved.Party == group)
                bound.m_customData.Remove(worldKey);
        }

        /// <summary>
        /// A win writes a LastClear summary. If rewards are still pending, the run switches to
        /// RewardingClear and stays active instead of ending. Otherwise the save is deleted, the
        /// continuation is ended, arena runs record their summary and LastRun, and Reset clears
        /// everything.
        /// </summary>
        internal void Finish(bool win, int seconds, string text)
        {
            if (!Active) return;
            RunMetrics.Snapshot();
            Session.SyncStatistics(win ? "Cleared" : "Ended");
            if (worldReady()) {
                if (win) bound.m_customData[worldKey + ".LastClear"] = JsonConvert.SerializeObject(new {
                    Run = Party, Seconds = seconds, Level = Progress.Level,
                    TestRun = Progress.Stats.Any(r => r.Skipped),
                    Biomes = Progress.Stats,
                    Build = Progress.Picks.GroupBy(p => (WeaponRewards.IsNew(p.Key) ? "New " :
                        WeaponRewards.IsUpgrade(p.Key) ? "Upgrade " : "") + ChoiceName(p.Key))
                        .ToDictionary(g => g.Key, g => g.Sum(p => p.Value)) });
                if (win && Progress.Pending > 0) {
                    Seconds = seconds;
                    RewardingClear = true;
                    prompt = true;
                    Stones.Clear();
                    ZDO data = Data(bound);
                    if (data != null && data.IsOwner()) data.Set(PartyKey, "");
                    SaveRun();
                    Notice(text + " Choose your remaining rewards.");
                    return;
                }
                // Deleted before Reset so a relog cannot resume a run that has ended.
                bound.m_customData.Remove(worldKey);
            }
            RunContinuation.End(Party);
            if (ArenaWorld.Here) {
                RunSummary.Capture(Progress.Stats, win);
                if (worldReady())
                    bound.m_customData[worldKey + ".LastRun"] = JsonConvert.SerializeObject(Progress.Stats);
            }
            Reset();
            Notice(text);
        }

        /// <summary>
        /// Clears the reward and equipment helpers and every run field; afterwards Active is false.
        /// PartyKey is blanked only when this client owns the ZDO and it still holds this party.
        /// </summary>
        private void Reset()
        {
            starterGroundedAt = -1f;
            RestedReward.Clear();
            TrialAmmo.Clear();
            TrialWeaponEquip.Clear();
            WorldWeaponOwnership.Clear();
            SpawnSpacing.Reset();
            FoodReplacement.Hide();
            ZDO data = Data(bound);
            if (data != null && data.IsOwner() && Party != null && data.GetString(PartyKey, "") == Party)
                data.Set(PartyKey, "");
            LeatherBonuses.Publish(bound, false);
            RewardingClear = false;
            RewardPicker.Hide();
            Stones.Clear();
            Progress = null;
            Combat = null;
            Party = null;
            Roster = "";
            Boss = ZDOID.None;
            prompt = false;
            warnedFinal = false;
        }

        internal bool LandingReady { get { return StarterGrounded(); } }
        /// <summary>
        /// Landed means alive, on the ground, no intro, cutscene, teleport or respawn wait, and the
        /// loading fade hidden. In the arena the feet must also be within 0.5 m of the floor
        /// height, with vertical speed under 0.5.
        /// </summary>
        private bool StarterGrounded()
        {
            Player p = Viking;
            if (!p || p.IsDead() || p.InIntro() || p.InCutscene() ||
                p.IsTeleporting() || !p.IsOnGround()) return false;
            Hud hud = Hud.instance;
            if (!hud || !Game.instance || Game.instance.WaitingForRespawn()) return false;
            CanvasGroup fade = hud.m_loadingScreen;
            if (fade && fade.gameObject.activeInHierarchy && fade.alpha > 0.001f) return false;
            Rigidbody body = p.GetComponent<Rigidbody>();
            return (!ArenaWorld.Here || Mathf.Abs(p.transform.position.y - ArenaFloor.Elevation) < 0.5f) &&
                   (!body || Mathf.Abs(body.linearVelocity.y) < 0.5f);
        }

        /// <summary>
        /// Always false while a continuation holds. For a starter reward the player must have
        /// stayed landed for 0.25 s: first landed at 10.0 gives ready from 10.25 if still landed.
        /// </summary>
        internal bool RewardPromptReady
        {
            get {
                return !RunContinuation.Holding && (!Active || !Progress.Starter ||
                    (starterGroundedAt >= 0f && Time.unscaledTime - starterGroundedAt >= 0.25f &&
                     StarterGrounded()));
            }
        }

        private void Update()
        {
            Session.Bind();
            Player p = Viking;
            // A new local player or a lost session drops all state and the world key, so nothing
            // is saved under the previous character's key.
            if (bound != p || !Session.Ready) { Reset(); bound = p; worldKey = null; reconnectAt = 0f; pendingStart = 0f; }
            if (!Session.Ready) return;
            // The world key is built once per binding from the world UID; PartyKey is blanked at
            // the same time.
            if (p && Data(p) != null && p.GetPlayerID() != 0L && worldKey == null && ZNet.instance.GetWorld() != null) {
                    worldKey = "OdinsTrials.Native.5." + ZNet.instance.GetWorldUID();
                    Data(p).Set(PartyKey, "");
            }
            // While a continuation is restoring or awaiting resume, the rest of the frame is
            // skipped.
            if (worldReady() && RunContinuation.TryRestore(this)) return;
            if (RunContinuation.AwaitingResume) return;
            // Every 8 s without a run, a save with ClearSeconds and pending rewards resumes reward
            // picking locally. Any other save asks the host to rejoin its group.
            if (worldReady() && !Active && Time.unscaledTime >= reconnectAt) {
                reconnectAt = Time.unscaledTime + 8f;
                Save saved = ReadSave();
                if (saved != null && saved.ClearSeconds > 0 && saved.Progress != null && saved.Progress.Pending > 0) {
                    Party = saved.Party; Progress = saved.Progress; credited = saved.Credited;
                    Seconds = saved.ClearSeconds; Combat = new Techniques(this); RewardingClear = true;
                    prompt = true; RefreshHand();
                } else if (saved != null && !p.IsDead())
                    Session.Send("reconnect", q => q.Write(saved.Party));
            }
            if (worldReady() && !Active) ArenaWorld.Enter(this);
            ArenaStage.Tick(this);
            if (Active && Progress.Starter && StarterGrounded()) {
                if (starterGroundedAt < 0f) starterGroundedAt = Time.unscaledTime;
            } else starterGroundedAt = -1f;
            // Dying, teleporting outside a stage transfer, or going indoors ends the run, except
            // while picking clear rewards.
            if (Active && !RewardingClear &&
                (!p || p.IsDead() || (!ArenaStage.Transferring && p.IsTeleporting()) || p.InInterior()))
                Stop("You ended Survival.");
            NativeArmorRules.Sync(p);
            ArmorProgression.Maintain(p);
            LeatherBonuses.Publish(p, Active && !RewardingClear);
            Session.Tick(RewardPromptReady ? Time.deltaTime : 0f);
            cleanup += Time.deltaTime;
            // Orphaned creatures are swept about every 5 s of scaled time.
            if (cleanup > 5f) { cleanup = 0f; TrialCreatures.CleanOrphans(); }
            if (!worldReady()) return;
            if (pendingStart > 0f && Time.unscaledTime >= pendingStart) {
                pendingStart = 0f;
                Notice("No reply from the trial host. Check the server has Odin's Trials 0.24.7.");
            }
            if (ZInput.GetKeyDown(shortcut.Value, true) && FreeUi() && Menu.instance)
                Menu.instance.Show();
            if (!Active) {
                if (RunSummary.Pending && Menu.instance && FreeUi()) Menu.instance.Show();
                return;
            }
            // In multiplayer, 12 s without State saves and drops the run; the reconnect branch
            // above can then restore it.
            if (!RewardingClear && !ZNet.IsSinglePlayer && Time.unscaledTime - lastState > 12f) {
                SaveRun();
                Reset();
                Notice("Lost contact with the event. Waiting to reconnect.");
                return;
            }
            // In single player the menu is opened when the UI is free; otherwise the prompt waits
            // until the player opens the menu.
            if (prompt && Progress.Pending == 0) prompt = false;
            if (prompt && RewardPromptReady && (Menu.IsActive() || (ZNet.IsSinglePlayer && FreeUi() && Menu.instance))) {
                prompt = false;
                if (!Menu.IsActive()) Menu.instance.Show();
            }
            // Outside the arena after BossTime, until the host reports a boss, the first matching
            // boss is searched for once a second and reported.
            if (!ArenaWorld.Here && !RewardingClear && Seconds >= SurvivalProgress.BossTime && Boss == ZDOID.None &&
                Time.unscaledTime >= scan) {
                scan = Time.unscaledTime + 1f;
                foreach (Character c in Character.GetAllCharacters())
                    if (c && c.IsBoss() && IsEventTarget(c)) {
                        ZDOID id = Data(c).m_uid;
                        Session.Send("boss", q => { q.Write(Party); q.Write(id); });
                        break;
                    }
            }
        }

        private static bool FreeUi()
        {
            return !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible() &&
                   !TextInput.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()) &&
                   !UnifiedPopup.IsVisible();
        }

        /// <summary>
        /// A pending reward with an empty hand stays pending, so it is kept for later instead of
        /// lost.
        /// </summary>
        private void Deal()
        {
            Progress.Deal(Combat.Pool());
            if (Progress.Pending > 0 && Progress.Choices.Length == 0)
                Notice("Reward banked. Free inventory space, then reopen the menu.");
        }

        /// <summary>
        /// Keeps the current hand only when it has exactly three choices that are all still valid
        /// (not removed, in the pool, food when FoodOnly); otherwise it redeals and saves.
        /// </summary>
        internal void RefreshHand()
        {
            if (!Active || Progress.Pending == 0) return;
            HandPool pool = Combat.Pool();
            if (Progress.Choices.Length == 3 && Progress.Choices.All(
                id => !Card.Removed(id) && pool.Has(id) && (!Progress.FoodOnly || FoodRewards.IsFood(id))))
                return;
            Progress.Choices = new int[] { };
            Progress.Redeal(pool);
            SaveRun();
        }

        /// <summary>
        /// Bit n of the mask is stage n, for stages 0 to 7: mask 5 (binary 101) covers stages 0 and
        /// 2. The method acts only when at least one grant returns true.
        /// </summary>
        internal void SyncBossRewards(int mask)
        {
            if (!Active) return;
            bool granted = false;
            for (int stage = 0; stage < 8; stage++)
                if ((mask & (1 << stage)) != 0) granted |= Progress.GrantBossReward(stage);
            if (!granted) return;
            Deal();
            prompt = true;
            SaveRun();
            Notice("Boss defeated! An extra reward is ready, separate from your level rewards.");
            if (Menu.instance && Menu.IsActive())
                SurvivalMenu.Refresh(Menu.instance);
        }

        internal string ChoiceName(int id) { return Techniques.Name(id); }
        internal string SkipLabel {
            // 1 gives "(+1 level)", 3 gives "(+3 levels)"; with no run it shows +0.
            get { int rewards = Active ? Progress.StageLevelsRemaining : 0;
                  return "Skip biome (+" + rewards + " " + (rewards == 1 ? "level" : "levels") + ") [TEST]"; }
        }
        internal void GrantRemainingStageLevels()
        {
            int added = Progress.CompleteStageLevels();
            Deal();
            prompt = Progress.Pending > 0;
            SaveRun();
            Notice(added > 0 ? "Biome skipped for testing. Added " + added + " remaining level reward" +
                   (added == 1 ? "." : "s.") : "Biome skipped for testing. No additional levels needed.");
        }

        /// <summary>
        /// On failure nothing is saved and a notice explains why.
        /// </summary>
        internal bool Reroll()
        {
            if (!Active || !Viking || Viking.IsDead()) return false;
            bool applied = Progress.Reroll(Combat.Pool());
            if (applied) SaveRun();
            else Notice("No reroll available, or no different eligible hand.");
            return applied;
        }

        /// <summary>
        /// The id must be in the hand and not an infusion, which goes through ChooseInfusion. Each
        /// kind then applies its effect. A failure means the hand no longer matches the equipment,
        /// so it is redealt and the pick is refused. LastResult is cleared first so only this
        /// pick's result reaches CompleteChoice.
        /// </summary>
        internal bool Choose(int id)
        {
            if (!Active || !Viking || Viking.IsDead() || Progress.Pending <= 0 ||
                Array.IndexOf(Progress.Choices, id) < 0 || WeaponPlan.IsInfusion(id)) return false;
            RunMetrics.Reward reward = RunMetrics.Before(id, null, 0);
            WeaponProgression.LastResult = null;
            if (!Combat.Eligible(id) || (WeaponRewards.IsGear(id) && !WeaponRewards.Apply(Viking, id)) ||
                (id == Card.Arrows && !Combat.Rearm()) ||
                (FoodRewards.IsFood(id) && !FoodRewards.Apply(Viking, id)) ||
                (id == Card.Rested && !RestedReward.Apply(Viking, Progress.BiomeStage)) ||
                (id == Card.FireAmmo && !TrialAmmo.Upgrade(Viking))) {
                Progress.Choices = new int[] { };
                Progress.Redeal(Combat.Pool());
                SaveRun();
                Notice("Your equipment changed. Choose from the updated hand.");
                return false;
            }
            return CompleteChoice(id, WeaponProgression.LastResult, reward);
        }

        /// <summary>
        /// The metrics snapshot is taken before the checks, so it shows the state before the
        /// infusion.
        /// </summary>
        internal bool ChooseInfusion(int id, int branch, ItemDrop.ItemData target)
        {
            RunMetrics.Reward reward = RunMetrics.Before(id, target, branch);
            if (Active && Viking && !Viking.IsDead() && Progress.Pending > 0 &&
                Progress.Choices.Contains(id) && WeaponInfusions.Apply(Viking, id, branch, target))
                return CompleteChoice(id, WeaponProgression.LastResult, reward);
            return false;
        }
        /// <summary>
        /// Grants one unit of the chosen branch's material. It goes into the inventory or, if that
        /// fails, is dropped 0.5 m above the feet. If neither works, the pick is not taken.
        /// </summary>
        internal bool ChooseMaterial(int id, int branch)
        {
            if (!Active || !Viking || Viking.IsDead() || Progress.Pending <= 0 ||
                !Progress.Choices.Contains(id) || !WeaponInfusions.Eligible(Viking, id)) return false;
            string[] materials = WeaponInfusions.Materials(id);
            if (branch < 0 || branch >= materials.Length) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(materials[branch]);
            if (!prefab) return false;
            // Cloned so the prefab's shared item data is not changed.
            ItemDrop.ItemData material = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            material.m_dropPrefab = prefab;
            material.m_stack = 1;
            bool stored = Viking.GetInventory().AddItem(material);
            if (!stored && !ItemDrop.DropItem(material, 1, Viking.transform.position + Vector3.up * .5f, Quaternion.identity))
                return false;
            return CompleteChoice(id, ArmorPieces.Name(materials[branch]) + (stored ? " added to inventory." : " dropped at your feet."), null);
        }
        /// <summary>
        /// Applies a material item later. The item encodes id and branch. One unit is removed only
        /// after Apply succeeds. Pending rewards and the hand are not touched.
        /// </summary>
        internal bool UseMaterial(ItemDrop.ItemData material, ItemDrop.ItemData target)
        {
            int id, branch;
            if (!Active || !Viking || Viking.IsDead() || !Viking.GetInventory().ContainsItem(material) ||
                material.m_stack < 1 || !InfusionMaterials.Decode(material, out id, out branch)) return false;
            RunMetrics.Reward reward = RunMetrics.Before(id, target, branch);
            if (!WeaponInfusions.Apply(Viking, id, branch, target)) return false;
            Viking.GetInventory().RemoveItem(material, 1);
            RunMetrics.Claimed(reward);
            Progress.LastWeaponResult = WeaponProgression.LastResult;
            SaveRun();
            RunContinuation.Request();
            return true;
        }

        /// <summary>
        /// Take must succeed before anything else changes. After a new hand is dealt, the last pick
        /// during RewardingClear finishes the run as a win. Otherwise the notice shows the result,
        /// the axe-heads message when both ranks are owned, or the card name.
        /// </summary>
        private bool CompleteChoice(int id, string result, RunMetrics.Reward reward)
        {
            if (!Progress.Take(id)) return false;
            RunMetrics.Claimed(reward);
            Progress.LastWeaponResult = result;
            Deal();
            if (RewardingClear && Progress.Pending == 0) {
                Finish(true, Seconds, ArenaStage.Name + " survival complete!");
                return true;
            }
            SaveRun();
            RunContinuation.Request();
            Notice(result ?? ((Card.IsAxeHead(id) && Progress.Rank(Card.AxeHead1) > 0 && Progress.Rank(Card.AxeHead2) > 0)
                ? "Both axe heads collected — Early Axes added to your inventory!" : ChoiceName(id)));
            return true;
        }

        /// <summary>
        /// Runs after Update each frame; ammo and weapon maintenance happen only during a run.
        /// </summary>
        private void LateUpdate() { RunContinuation.Tick(); TrialEquipmentSlots.Maintain(Viking); TrialHud.Refresh(this); if (Active) { TrialAmmo.Maintain(Viking); TrialWeaponEquip.Maintain(Viking); } }
        /// <summary>
        /// Saves first, while worldKey is still bound, then tears down. Clearing bound and worldKey
        /// makes the next Update bind again.
        /// </summary>
        internal void CloseWorld()
        {
            SaveRun();
            RunSummary.Clear();
            TrialHud.Close();
            Reset();
            Session.Shutdown();
            ArenaFloor.Close();
            ArenaStage.Close();
            bound = null;
            worldKey = null;
        }

        private void OnDestroy()
        {
            CloseWorld();
            SurvivalMenu.Remove();
            RunSummary.Clear();
            if (harmony != null) harmony.UnpatchSelf();
            SagaArt.Dispose();
            Instance = null;
        }

        /// <summary>
        /// Saves the continuation on quit unless it cannot save or is already closing.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (RunContinuation.CanSave && !RunContinuation.Closing)
                RunContinuation.SaveNow(false);
        }

        /// <summary>
        /// The JSON stored under worldKey.
        /// </summary>
        private sealed class Save
        {
            public string Party;
            public int Credited;
            public int ClearSeconds;
            public SurvivalProgress Progress;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class SurvivalDeath
    {
        /// <summary>
        /// Prefix, so EnemyDied sees the character before the game's own death handling;
        /// ___m_lastHit is the private field passed by Harmony's triple-underscore injection.
        /// </summary>
        private static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            if (SurvivalPlugin.Instance)
                SurvivalPlugin.Instance.EnemyDied(__instance, ___m_lastHit);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class SurvivalPlayerDeath
    {
        /// <summary>
        /// Only the local player's death stops the run, and only while one is active.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            SurvivalPlugin plugin = SurvivalPlugin.Instance;
            if (plugin && plugin.Active && plugin.Viking == __instance)
                plugin.Stop("Your run ended.");
        }
    }
}
