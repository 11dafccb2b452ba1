/*
 * Runs the server side of an Odin's Trials run: it tracks party members, the enemies it has asked
 * a client to spawn, the boss and essence drops, and carries a run from start through kills, the
 * boss fight and completion. Clients send requests with Send, which the server handles in Receive.
 * The server answers with Tell, which the client handles in Client; when the local peer is the
 * target, the package is rewound and handled directly. Spawning is a two-step handshake: the
 * server issues a numbered Ticket and tells a client to "spawn", and the creature is only tracked
 * in mobs once that client reports it back as "spawned". Tick drives the session: it checks
 * essence pickups every 0.15 s and, once per second, prunes members, refreshes owners, expires
 * tickets and issues new spawns, either through the roster's SpawnDirector or through the wave
 * plans. CaptureRun and RestoreRun save and rebuild a roster-based run around the host, and Clear
 * resets all shared state when a run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OdinsTrials
{
    // Server-owned Odin's Trials session. The Meadows altar run uses the altar kill contract; arena biomes use
    // exact enemy rosters and a native boss. Party essence is preserved across the internal arenas.
    internal sealed class SurvivalSession
    {
        /// <summary>
        /// Command carries client-to-server requests and Reply carries server-to-client messages;
        /// Bind registers handlers under these exact names, so every peer must use the same
        /// strings.
        /// </summary>
        const string Command = "OdinsTrials.Command.7", Reply = "OdinsTrials.Reply.7";
        /// <summary>
        /// Peer is the member's network uid, or 0 while they could not be found; Missing counts the
        /// seconds they have been absent. Xp grows from essence pickups and arena boss kills, and
        /// BossRewards is a bit mask with bit N set once the boss of biome stage N falls.
        /// </summary>
        sealed class Member { public long Peer; public float Missing; public int Xp, BossRewards; public string Name; }
        /// <summary>
        /// A creature spawned for the run. Slot is its roster index, or -1 in wave mode. LastOwner
        /// lets a kill still be checked against the sender after the ZDO has gone, and Missing
        /// counts the once-per-second checks in which its ZDO was absent.
        /// </summary>
        sealed class Mob { public int Xp, Kind, Slot = -1; public long LastOwner; public float Missing; }
        /// <summary>
        /// A pending spawn request. Number keys the tickets dictionary and is echoed back in
        /// "spawned"; Issued is the run age at issue, and Tick expires the ticket 8 s after that.
        /// </summary>
        sealed class Ticket { public int Number, Kind, Level, Slot = -1; public long Peer; public float Issued; }

        /// <summary>
        /// Drops waiting to be picked up, keyed by the ZDOID of the creature or boss that left
        /// them.
        /// </summary>
        readonly EssenceLedger essence = new EssenceLedger();
        /// <summary>
        /// Countdown to the next CollectEssence pass; Tick resets it to 0.15 s after each pass.
        /// </summary>
        float pickupCheck;
        readonly SurvivalPlugin mod;
        readonly Dictionary<long, Member> members = new Dictionary<long, Member>();
        /// <summary>
        /// Player IDs that departed the current run; they are refused on "start" until Clear
        /// empties the set.
        /// </summary>
        readonly HashSet<long> retired = new HashSet<long>();
        readonly Dictionary<ZDOID, Mob> mobs = new Dictionary<ZDOID, Mob>();
        readonly Dictionary<int, Ticket> tickets = new Dictionary<int, Ticket>();
        /// <summary>
        /// registeredRouter records which router already carries the handlers, so Bind does not
        /// register them twice on the same instance.
        /// </summary>
        ZRoutedRpc router, registeredRouter;
        /// <summary>
        /// run is the active run's id, or null when there is none, and is compared against each
        /// creature's tag. altar is ZDOID.None for arena runs, which is how many checks tell an
        /// altar run from an arena run.
        /// </summary>
        string run; ZDOID altar, boss; Vector3 origin;
        /// <summary>
        /// age is run time in seconds and only advances while a member is present; nextPack is the
        /// age when wave mode may issue its next pack; broadcast counts down to the once-per-second
        /// upkeep in Tick.
        /// </summary>
        float age, nextPack, broadcast; int pack, ticketNo, failedSpawns;
        float nextTerrainNotice; long bossOwner;
        /// <summary>
        /// The exact roster for arena stages. It is null on a Meadows altar run, which spawns from
        /// WavePlan instead.
        /// </summary>
        internal EncounterRoster Encounter;
        SpawnDirector director;
        /// <summary>
        /// Prefab name of the Frozen King phase to spawn next; null lets ArenaFloor.SpawnBoss use
        /// its default.
        /// </summary>
        string northernPhase;
        int biomeStage;
        bool bossDefeated;

        internal SurvivalSession(SurvivalPlugin plugin) { mod = plugin; }
        /// <summary>
        /// Ready requires both a bound router and a live ZNet; most entry points return early
        /// without them.
        /// </summary>
        internal bool Ready { get { return router != null && ZNet.instance; } }

        /// <summary>
        /// Returns null when there is no run or no roster, so altar runs produce no save. Roster
        /// states equal to 1 are written as 0, and a tracked mob that is no longer alive also has
        /// its slot written as 0.
        /// </summary>
        internal RunEncounter CaptureRun()
        {
            if (run == null || Encounter == null) return null;
            // Untagged creatures in the arena are tagged first, so the second loop below saves
            // them too.
            TrackSummons();
            // Only the host's Xp and BossRewards are saved; the capture throws when the host is
            // not a member.
            Member host = members.Values.SingleOrDefault(m => m.Peer == ZNet.GetUID());
            if (host == null) throw new InvalidOperationException("The run host is not ready.");
            RunEncounter saved = new RunEncounter
            {
                States = Encounter.Entries.Select(e => e.State == 1
                    ? (byte)0 : e.State).ToArray(),
                Age = age, NextPack = nextPack, Broadcast = broadcast,
                PickupCheck = pickupCheck, Pack = pack, Ticket = ticketNo,
                MemberXp = host.Xp, BossRewards = host.BossRewards,
                BossDefeated = bossDefeated, NorthernPhase = northernPhase,
                Director = director == null ? null : director.Save()
            };
            saved.NorthRosterRevision = Encounter.UnswappedNorth ? 0 : 1;
            // Living tracked mobs are saved with their slot and kind, and a dead or unloaded mob
            // resets its slot state to 0.
            foreach (KeyValuePair<ZDOID, Mob> pair in mobs)
            {
                GameObject instance = ZNetScene.instance.FindInstance(pair.Key);
                Character creature = instance ? instance.GetComponent<Character>() : null;
                if (creature && !creature.IsDead())
                    saved.Creatures.Add(RunNativeState.Creature(creature, pair.Value.Slot,
                        pair.Value.Kind, false));
                else if (pair.Value.Slot >= 0)
                    saved.States[pair.Value.Slot] = 0;
            }
            // A second pass saves every other living creature tagged with this run, such as
            // summons and the boss, with slot -1. The boss flag is set only while the boss is
            // still undefeated.
            foreach (Character creature in Character.GetAllCharacters())
            {
                if (!creature || creature is Player || creature.IsDead()) continue;
                ZDO data = SurvivalPlugin.Data(creature);
                if (data != null && data.GetString(TrialCreatures.Tag, "") == run
                    && !mobs.ContainsKey(data.m_uid))
                    saved.Creatures.Add(RunNativeState.Creature(creature, -1,
                        data.GetInt("OdinsTrials.MobKind", -1), data.m_uid == boss && !bossDefeated));
            }
            // Each drop's ZDOID is saved as its user and id parts, so RestoreRun can rebuild the
            // same key.
            foreach (KeyValuePair<ZDOID, EssenceLedger.Drop> drop in essence.Drops)
                saved.Essence.Add(new RunEssence { User = drop.Key.UserID, Id = drop.Key.ID,
                    Position = RunSnapshot.Point(drop.Value.Position), Xp = drop.Value.XP,
                    Born = drop.Value.Born, Final = drop.Value.Final });
            return saved;
        }

        /// <summary>
        /// Clear runs first, so nothing from a previous run survives. A snapshot without encounter
        /// data leaves no run active. A state array whose length differs from the rebuilt roster
        /// throws rather than misplacing slot states.
        /// </summary>
        internal void RestoreRun(RunSnapshot saved)
        {
            Clear();
            run = saved.Run; biomeStage = saved.Progress.BiomeStage;
            origin = ArenaStage.Position(biomeStage);
            altar = ZDOID.None;
            RunEncounter encounter = saved.Encounter;
            if (encounter == null) { run = null; return; }
            Encounter = new EncounterRoster(biomeStage, saved.Progress.HardMode,
                saved.Progress.LegacyNorthRoster, saved.Progress.NorthRosterQuota);
            if (encounter.States == null || encounter.States.Length != Encounter.Total)
                throw new InvalidOperationException("The saved enemy roster does not match this mod version.");
            // Slot states are copied index by index. This relies on the roster rebuilt from the
            // same stage and options listing its entries in the same order.
            for (int i = 0; i < Encounter.Total; i++) Encounter.Entries[i].State = encounter.States[i];
            age = encounter.Age; nextPack = encounter.NextPack; broadcast = encounter.Broadcast;
            pickupCheck = encounter.PickupCheck; pack = encounter.Pack; ticketNo = encounter.Ticket;
            bossDefeated = encounter.BossDefeated; northernPhase = encounter.NorthernPhase;
            director = new SpawnDirector(Encounter, biomeStage, saved.Progress.Seed, saved.Progress.FastSpawns);
            director.Load(encounter.Director);
            // Saves without director state schedule the first pack one director interval after the
            // restored age.
            if (encounter.Director == null) director.NextPackAt = age + director.Interval;
            Player viking = mod.Viking;
            // The local host rejoins as the only member, keyed by player ID, with the saved Xp and
            // boss rewards.
            members[viking.GetPlayerID()] = new Member { Peer = ZNet.GetUID(), Xp = encounter.MemberXp,
                BossRewards = encounter.BossRewards, Name = viking.GetPlayerName() };
            // Each saved creature is respawned. The boss-flagged one becomes the boss, owned by
            // the host, and slotted ones go back into mobs with their roster Xp. Slot -1 creatures
            // are respawned but not tracked in mobs.
            foreach (RunCreature saved_creature in encounter.Creatures)
            {
                Character live = RunNativeState.Creature(saved_creature, run);
                ZDO data = SurvivalPlugin.Data(live);
                if (saved_creature.Boss) { boss = data.m_uid; bossOwner = ZNet.GetUID(); }
                else if (saved_creature.Slot >= 0)
                    mobs.Add(data.m_uid, new Mob { Slot = saved_creature.Slot, Kind = saved_creature.Kind,
                        Xp = Encounter.Entries[saved_creature.Slot].Xp, LastOwner = ZNet.GetUID() });
            }
            foreach (RunEssence drop in encounter.Essence)
                essence.Add(new ZDOID(drop.User, drop.Id), RunSnapshot.Point(drop.Position), drop.Xp,
                    drop.Born, drop.Final);
            // When the boss was already beaten and a later stage remains, the portal is reopened.
            if (CanEnterNext) ArenaStage.OpenPortal();
            Broadcast();
        }
        internal int Defeated { get { return Encounter == null ? 0 : Encounter.Killed; } }
        internal int Required { get { return Encounter == null ? 0 : Encounter.Total; } }
        /// <summary>
        /// Roster entries of Kind 8 are the Trolls; state 3 is counted as killed.
        /// </summary>
        internal int TrollsKilled { get { return Encounter == null ? 0 :
            Encounter.Entries.Count(e => e.Kind == 8 && e.State == 3); } }
        internal int TrollsRequired { get { return Encounter == null ? 0 : Encounter.Entries.Count(e => e.Kind == 8); } }
        internal int UnlockedGroup { get { return Encounter == null ? 1 : SpawnPlan.UnlockedGroup(Encounter); } }
        internal int WaitingGroup { get { return director == null ? 0 : director.WaitingGroup; } }
        /// <summary>
        /// Without a roster the boss is ready by time (age reaching BossTime); with a roster it is
        /// ready only once the roster is complete.
        /// </summary>
        internal bool BossReady { get { return Encounter == null ? age >= SurvivalProgress.BossTime : Encounter.Complete; } }

        /// <summary>
        /// Records this stage's statistics only while the mod is active and still on this session's
        /// stage. The first call creates the stage's record. An outcome ends the record, and later
        /// calls leave it unchanged: "Skipped" sets Skipped, "Cleared" sets BossKilled, and any
        /// other outcome sets neither. Each update is saved at once through mod.SaveRun.
        /// </summary>
        internal void SyncStatistics(string outcome = null)
        {
            if (Encounter == null || !mod.Active || mod.Progress.BiomeStage != biomeStage) return;
            if (mod.Progress.Stats == null) mod.Progress.Stats = new List<BiomeRunStats>();
            BiomeRunStats stat = mod.Progress.Stats.FirstOrDefault(r => r.Biome == biomeStage);
            if (stat == null)
            {
                stat = new BiomeRunStats { Biome = biomeStage, Total = Encounter.Total,
                    HardMode = Encounter.HardMode, FastSpawns = mod.Progress.FastSpawns };
                mod.Progress.Stats.Add(stat);
            }
            if (stat.Ended) return;
            stat.Killed = Encounter.Killed;
            stat.Seconds = (int)age;
            if (outcome != null) { stat.Outcome = outcome; stat.Ended = true; stat.Skipped = outcome == "Skipped"; stat.BossKilled = outcome == "Cleared"; }
            mod.SaveRun();
        }

        /// <summary>
        /// Entering the next biome needs an arena run (no altar) that is not on the last stage and
        /// whose boss is defeated.
        /// </summary>
        internal bool CanEnterNext { get { return run != null && altar == ZDOID.None && biomeStage < ArenaStage.LastStage && bossDefeated; } }

        internal bool CanSkipBoss { get { return Ready && ZNet.IsSinglePlayer && ArenaWorld.Here &&
            mod.Active && !mod.RewardingClear && !ArenaStage.Transferring && run != null && altar == ZDOID.None && !bossDefeated &&
            mod.Viking != null && !mod.Viking.IsDead(); } }

        /// <summary>
        /// bossDefeated is set first, so the boss branch of Killed and the boss spawn in Tick stay
        /// off during the teardown. Untagged arena creatures are tagged and then removed along with
        /// other untracked summons. The statistic is recorded before the mobs and boss are removed.
        /// On the last stage the run finishes and clears; otherwise the portal opens.
        /// </summary>
        internal bool SkipBoss()
        {
            if (!CanSkipBoss) return false;
            bossDefeated = true;
            TrackSummons();
            ClearSummons();
            SyncStatistics("Skipped");
            foreach (ZDOID id in mobs.Keys.ToArray()) TrialCreatures.Remove(id, run);
            if (boss != ZDOID.None) TrialCreatures.Remove(boss, run);
            boss = ZDOID.None;
            mobs.Clear(); tickets.Clear(); essence.Drops.Clear();
            mod.GrantRemainingStageLevels();
            if (biomeStage < ArenaStage.LastStage)
            {
                ArenaStage.OpenPortal();
                Broadcast();
                RunContinuation.Request();
            }
            else
            {
                mod.Finish(true, (int)age, "Final biome skipped. Test run complete.");
                Clear();
            }
            return true;
        }

        /// <summary>
        /// Metrics are snapshotted before the old stage is torn down. The new roster starts fresh,
        /// and director is reset so that SpawnEncounter builds a new one with a new seed on the
        /// next upkeep. members, Xp and essence carried by members are kept.
        /// </summary>
        internal void EnterNext()
        {
            if (!CanEnterNext || !ArenaWorld.Here || !ZNet.IsSinglePlayer) return;
            RunMetrics.Snapshot();
            foreach (ZDOID id in mobs.Keys.ToArray()) TrialCreatures.Remove(id, run);
            mobs.Clear(); tickets.Clear(); essence.Drops.Clear(); ClearSummons();
            northernPhase = null;
            biomeStage++;
            Encounter = new EncounterRoster(biomeStage, ArenaWorld.HardMode);
            director = null;
            origin = ArenaStage.Position(biomeStage);
            age = 0f; nextPack = SpawnPlan.Gap(biomeStage, ArenaWorld.FastSpawns);
            pack = 0; boss = ZDOID.None; bossDefeated = false;
            failedSpawns = 0; broadcast = 0f;
            mod.EnterStage(biomeStage, origin);
            ZLog.Log("Odin's Trials: entered " + ArenaStage.Name + " with " + Required + " required enemies; Troll quota " + TrollsRequired);
            Broadcast();
        }

        /// <summary>
        /// The router is rebound whenever ZRoutedRpc.instance changes. Shutdown clears the session
        /// tied to the old router first, and registeredRouter prevents registering twice on the
        /// same instance.
        /// </summary>
        internal void Bind()
        {
            if (router == ZRoutedRpc.instance) return;
            Shutdown();
            router = ZRoutedRpc.instance;
            if (router == null || router == registeredRouter) return;
            registeredRouter = router;
            router.Register<ZPackage>(Command, Receive);
            router.Register<ZPackage>(Reply, Client);
            router.Register<string, ZDOID, string>("OdinsTrials.WeaponNotice.3", CombatReceived);
        }

        /// <summary>
        /// The notice goes to the peer that owns the attacking player. It is handled locally when
        /// that is this peer, and dropped when the owner is 0.
        /// </summary>
        internal void CombatNotice(Player attacker, string group, ZDOID target, string type)
        {
            if (!Ready || attacker == null) return;
            long owner = attacker.GetOwner();
            if (owner == ZNet.GetUID()) CombatReceived(owner, group, target, type);
            else if (owner != 0L) router.InvokeRoutedRPC(owner, "OdinsTrials.WeaponNotice.3", group, target, type);
        }

        /// <summary>
        /// Only acts for this peer's party. When the target's ZDO exists, the sender must own it
        /// and it must carry the party tag. An axe kill is still forwarded when the ZDO is gone,
        /// while a stagger needs it.
        /// </summary>
        void CombatReceived(long sender, string group, ZDOID target, string type)
        {
            if (mod.Combat == null || mod.Party != group || ZDOMan.instance == null) return;
            ZDO data = ZDOMan.instance.GetZDO(target);
            if (data != null && (data.GetOwner() != sender ||
                data.GetString(TrialCreatures.Tag, "") != group)) return;
            if (type == "axe") mod.Combat.AxeKill(target);
            else if (type == "stagger" && data != null) mod.Combat.Staggered(target);
        }

        /// <summary>
        /// Nothing is sent until a server peer is known. On the server itself, the package is
        /// rewound to position 0 so Receive can read the action string again.
        /// </summary>
        internal void Send(string action, Action<ZPackage> write)
        {
            if (!Ready || Server == 0L) return;
            ZPackage p = new ZPackage(); p.Write(action);
            if (write != null) write(p);
            if (ZNet.instance.IsServer()) { p.SetPos(0); Receive(ZNet.GetUID(), p); }
            else router.InvokeRoutedRPC(Server, Command, p);
        }
        /// <summary>
        /// Server-to-client counterpart of Send; write is called unconditionally here, so callers
        /// must supply it.
        /// </summary>
        void Tell(long to, string action, Action<ZPackage> write)
        {
            ZPackage p = new ZPackage(); p.Write(action); write(p);
            if (to == ZNet.GetUID()) { p.SetPos(0); Client(to, p); } else router.InvokeRoutedRPC(to, Reply, p);
        }

        /// <summary>
        /// Returns 0 while a client has no server peer, which makes Send drop the request.
        /// </summary>
        long Server
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net.IsServer()) return ZNet.GetUID();
                ZNetPeer server = net.GetServerPeer();
                return server == null ? 0L : server.m_uid;
            }
        }

        /// <summary>
        /// Resolves a peer to its player ID, position and name. The local peer uses the local
        /// player, which must be alive and have a ZDO. A remote peer is read from its character
        /// ZDO. Fails when any lookup is missing or the player ID is 0.
        /// </summary>
        static bool Identity(long peer, out long id, out Vector3 position, out string name)
        {
            id = 0L; position = Vector3.zero; name = "";
            if (peer == ZNet.GetUID())
            {
                Player p = Player.m_localPlayer;
                if (!p || p.IsDead() || SurvivalPlugin.Data(p) == null) return false;
                id = p.GetPlayerID(); position = p.transform.position; name = p.GetPlayerName();
            }
            else
            {
                ZNetPeer remote = ZNet.instance.GetPeer(peer);
                if (remote == null || remote.m_characterID == ZDOID.None) return false;
                ZDO data = ZDOMan.instance.GetZDO(remote.m_characterID);
                if (data == null) return false;
                id = data.GetLong(ZDOVars.s_playerID, 0L);
                position = data.GetPosition(); name = remote.m_playerName;
            }
            return id != 0L;
        }

        /// <summary>
        /// Accepts an altar only within 62 m of the player. When the object is not instantiated,
        /// its prefab is inspected instead. It counts as the altar when it holds an Eikthyr
        /// offering bowl, or when it is a location proxy whose location hash matches "Eikthyrnir".
        /// </summary>
        static bool IsAltar(ZDOID id, Vector3 playerPos, out Vector3 pos)
        {
            pos = Vector3.zero; ZDO data = ZDOMan.instance.GetZDO(id);
            if (data == null || !ZNetScene.instance) return false;
            pos = data.GetPosition();
            if ((pos - playerPos).sqrMagnitude > 62f * 62f) return false;
            GameObject obj = ZNetScene.instance.FindInstance(id); if (!obj) obj = ZNetScene.instance.GetPrefab(data.GetPrefab());
            if (!obj) return false;
            if (System.Array.Exists(obj.GetComponentsInChildren<OfferingBowl>(true), TrialCreatures.IsEikthyrBowl))
                return true;
            return obj.GetComponent<LocationProxy>() && data.GetInt(ZDOVars.s_location) == "Eikthyrnir".GetStableHashCode();
        }

        /// <summary>
        /// Server-only dispatcher. Packages over 512 bytes are ignored, and the fields of each
        /// action are read in the order the sender wrote them.
        /// </summary>
        void Receive(long sender, ZPackage p)
        {
            if (!Ready || !ZNet.instance.IsServer() || p.Size() > 512 || ZDOMan.instance == null) return;
            string action = p.ReadString();
            if (action == "altarDeath")
            {
                ZDOID who = p.ReadZDOID(), pad = p.ReadZDOID();
                // Altar boss deaths count only after BossTime, and only for the pad of the current
                // run.
                if (run == null || age < SurvivalProgress.BossTime || pad != altar) return;
                ZDO data = ZDOMan.instance.GetZDO(who);
                // The first eligible report claims the boss: an Eikthyr bound to this altar, owned
                // by the sender, within 120 m of the origin. A repeat report for the same boss
                // then counts as the kill, using the ZDO position or the reported last position
                // when the ZDO is gone.
                if (boss == ZDOID.None && EligibleBoss(data) && data.GetOwner() == sender &&
                    (data.GetPosition() - origin).sqrMagnitude < 120f * 120f) { boss = who; bossOwner = sender; }
                Vector3 last = p.ReadVector3();
                if (boss == who) Killed(sender, who, data == null ? last : data.GetPosition());
            }
            else if (action == "death")
            {
                // The death only counts when it names the current run; Killed then checks
                // ownership and tracking.
                string id = p.ReadString(); ZDOID who = p.ReadZDOID(); Vector3 last = p.ReadVector3();
                if (run != null && id == run) Killed(sender, who, last);
            }
            else if (action == "leave")
            {
                // Leaving requires the current run id; the sender's member entry is found by peer
                // uid, not by player ID.
                if (run == null || p.ReadString() != run) return;
                var pair = members.FirstOrDefault(m => m.Value.Peer == sender);
                if (pair.Value != null) Depart(pair.Key, pair.Value, "You ended Survival.");
            }
            else
            {
                long id; Vector3 playerPos; string playerName;
                // Every remaining action needs a resolvable player identity, and is dropped
                // silently when the identity cannot be found.
                if (!Identity(sender, out id, out playerPos, out playerName)) return;
                if (action == "start" || action == "reconnect")
                {
                    bool known = members.TryGetValue(id, out Member existing);
                    // A reconnect from a non-member, or one naming another run, gets "expired"
                    // with the run id it sent, so the client can drop that save. A valid reconnect
                    // must also be within 90 m of the origin.
                    if (action == "reconnect")
                    {
                        string savedRun = p.ReadString();
                        if (!known || savedRun != run)
                        {
                            Tell(sender, "expired", q => q.Write(savedRun));
                            return;
                        }
                        if ((origin - playerPos).sqrMagnitude > 90f * 90f) return;
                    }
                    else
                    {
                        ZDOID altarId = p.ReadZDOID();
                        // A player who departed this run is refused until the run ends.
                        if (run != null && retired.Contains(id))
                        { Tell(sender, "note", q => q.Write("Your attempt ended. Join the next Meadows run.")); return; }
                        // An arena start sends no altar id and must come from a single-player
                        // arena world with the player on the arena floor.
                        bool arenaStart = altarId == ZDOID.None && ArenaWorld.Here && ZNet.IsSinglePlayer &&
                            ArenaFloor.Distance(playerPos) <= ArenaFloor.Half;
                        Vector3 padPos;
                        if (arenaStart) padPos = ArenaFloor.Center;
                        else if (altarId == ZDOID.None || !IsAltar(altarId, playerPos, out padPos) ||
                            WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(playerPos) != Heightmap.Biome.Meadows)
                        { Tell(sender, "note", q => q.Write("Stand within 60 m of Eikthyr's Meadows altar.")); return; }
                        // Only one altar run exists at a time, so a start at a different altar is
                        // refused.
                        if (run != null && altar != altarId)
                        { Tell(sender, "note", q => q.Write("A Meadows survival event is underway at another altar.")); return; }
                        // A new run gets a fresh id. An altar run starts at stage 0 with no roster
                        // and uses wave mode; an arena run takes the current stage and builds its
                        // roster. The first pack is due at 2 s and terrain notices are allowed
                        // from 12 s.
                        if (run == null)
                        { run = Guid.NewGuid().ToString("N"); altar = altarId; origin = padPos; age = 0f;
                            failedSpawns = 0; nextTerrainNotice = 12f; nextPack = 2f;
                            pack = 0; broadcast = 0f;
                            boss = ZDOID.None; bossDefeated = false;
                            biomeStage = arenaStart ? ArenaStage.Current : 0;
                            Encounter = arenaStart ? new EncounterRoster(biomeStage, ArenaWorld.HardMode) : null;
                            director = null; }
                    }
                    // Both start and reconnect refresh the peer, name and Missing counter, then
                    // send "joined" with the full state.
                    if (!known) { existing = new Member(); members.Add(id, existing); }
                    existing.Peer = sender; existing.Missing = 0f; existing.Name = playerName;
                    State(existing, "joined");
                    SyncStatistics();
                    return;
                }

                // All other actions must name the current run and come from the peer registered
                // for that player.
                if (run == null || p.ReadString() != run || !members.TryGetValue(id, out Member m) || m.Peer != sender) return;
                if (action == "spawned")
                {
                    int number = p.ReadInt(); ZDOID spawned = p.ReadZDOID();
                    Ticket ticket;
                    // A report for an unknown ticket, or for one issued to another peer, only
                    // removes the creature it names.
                    if (!tickets.TryGetValue(number, out ticket) || ticket.Peer != sender)
                    { if (spawned != ZDOID.None) TrialCreatures.Remove(spawned, run); return; }
                    tickets.Remove(number);
                    // A failed spawn reopens the slot and pulls the next pack to within 3 s. After
                    // three failures in a row, a note is sent at most once every 45 s.
                    if (spawned == ZDOID.None)
                    {
                        if (Encounter != null) Encounter.Retry(ticket.Slot);
                        if (ticket.Kind == 8) ZLog.Log("Odin's Trials: Troll spawn route unavailable; exact roster slot " + ticket.Slot + " retained for the next eight-second cycle.");
                        nextPack = Math.Min(nextPack, age + 3f);
                        if (++failedSpawns >= 3 && age >= nextTerrainNotice)
                        { nextTerrainNotice = age + 45f; Tell(sender, "note", q => q.Write(ArenaWorld.Here
                            ? "Preparing the next pack's route. Spawning will retry automatically."
                            : "The pack needs a clear route. Regroup on open ground near the altar.")); }
                    }
                    else
                    {
                        failedSpawns = 0;
                        // The creature is tracked only when this sender created it, it is not
                        // already tracked and the roster accepts the slot. Otherwise the slot is
                        // reopened and the creature is removed.
                        if (spawned != ZDOID.None && spawned.UserID == sender && !mobs.ContainsKey(spawned) && (Encounter == null || Encounter.Spawned(ticket.Slot)))
                        { mobs.Add(spawned, new Mob { Xp = Encounter == null ? WavePlan.Xp(ticket.Kind) : Encounter.Entries[ticket.Slot].Xp, Kind = ticket.Kind, Slot = ticket.Slot, LastOwner = sender });
                            if (ticket.Kind == 8) { ZLog.Log("Odin's Trials: Black Forest Troll spawned at " + age + "s; slot " + ticket.Slot + "; defeated " + TrollsKilled + "/" + TrollsRequired); SurvivalPlugin.Notice("A Troll enters the arena! Trolls defeated: " + TrollsKilled + " / " + TrollsRequired); } }
                        else if (Encounter != null)
                        {
                            Encounter.Retry(ticket.Slot);
                            TrialCreatures.Remove(spawned, run);
                        }
                    }
                }
                else if (action == "boss" && age >= SurvivalProgress.BossTime && boss == ZDOID.None)
                {
                    // A boss reported this way is accepted without an owner check; its current
                    // owner is recorded instead.
                    ZDOID who = p.ReadZDOID(); ZDO data = ZDOMan.instance.GetZDO(who);
                    if (EligibleBoss(data) && (data.GetPosition() - origin).sqrMagnitude < 120f * 120f)
                    { boss = who; bossOwner = data.GetOwner(); }
                }
            }
        }

        /// <summary>
        /// Boss eligibility only exists for altar runs: the ZDO must be an Eikthyr whose BossAltar
        /// field names this run's altar.
        /// </summary>
        bool EligibleBoss(ZDO data)
        {
            return altar != ZDOID.None && data != null && data.GetPrefab() == "Eikthyr".GetStableHashCode()
                && data.GetZDOID(TrialCreatures.BossAltar) == altar;
        }

        /// <summary>
        /// Only messages from the server are handled, up to 64 KB, to allow the essence list
        /// carried in state messages.
        /// </summary>
        void Client(long sender, ZPackage p)
        {
            if (!Ready || sender != Server || p.Size() > 65536) return;
            string action = p.ReadString();
            // Notes carry no group field, so they are handled before the group string is read.
            if (action == "note") { mod.Response(p.ReadString()); return; }
            string group = p.ReadString();
            if (action == "expired") { mod.ExpireSave(group); return; }
            // "joined" is accepted for any group, while "state" only applies to the current party.
            // The reads must follow State's write order: run, altar, origin, age, Xp, boss, party
            // names, boss rewards, then the stone or essence data.
            if (action == "joined" || action == "state")
            { if (action == "state" && mod.Party != group) return;
                mod.State(group, p.ReadZDOID(), p.ReadVector3(), p.ReadInt(), p.ReadInt(), p.ReadZDOID(), p.ReadString());
                int bossRewards = p.ReadInt(); if (mod.Party == group) mod.SyncBossRewards(bossRewards);
                if (mod.Party == group) mod.Stones.Sync(p); }
            else if (group == mod.Party && action == "pickup")
                LeatherBonuses.Recover(mod.Viking);
            else if (group == mod.Party && action == "end")
                mod.Finish(p.ReadBool(), p.ReadInt(), p.ReadString());
            else if (group == mod.Party && action == "spawn")
            {
                // The client spawns around its own mod.Origin and reports back even when the spawn
                // failed, so the server can retry the slot.
                int number = p.ReadInt(); int kind = p.ReadInt(), characterLevel = p.ReadInt();
                float bearing = p.ReadSingle();
                ZDOID spawned = TrialCreatures.Spawn(group, mod.Origin, bearing, kind, number, characterLevel);
                Send("spawned", q => { q.Write(group); q.Write(number); q.Write(spawned); });
            }
        }

        /// <summary>
        /// Party names list only members currently present, meaning those with a non-zero peer.
        /// </summary>
        void State(Member m, string action)
        {
            string partyNames = string.Join(", ", members.Values.Where(x => x.Peer != 0L).Select(x => x.Name).ToArray());
            Tell(m.Peer, action, q =>
            {
                q.Write(run); q.Write(altar); q.Write(origin); q.Write((int)age); q.Write(m.Xp); q.Write(boss);
                q.Write(partyNames); q.Write(m.BossRewards);
                essence.Write(q);
            });
        }

        /// <summary>
        /// The player is retired so they cannot restart this run; when the last member departs, the
        /// whole session is cleared.
        /// </summary>
        void Depart(long id, Member m, string reason)
        {
            retired.Add(id); members.Remove(id);
            if (m.Peer != 0L) Tell(m.Peer, "end", q =>
            { q.Write(run); q.Write(false); q.Write((int)age); q.Write(reason); });
            if (members.Count == 0) Clear();
        }

        /// <summary>
        /// Only the stage-7 arena boss advances: FrozenKing becomes FrozenKing_p2 and p2 becomes
        /// FrozenKing_p3, so the death of p3 returns false and is handled as a normal boss death.
        /// Death effects whose prefab bears the next phase's name are stripped, and the next phase
        /// is spawned here and owned by the host.
        /// </summary>
        internal bool AdvanceNorthernBoss(Character dying)
        {
            ZDO data = SurvivalPlugin.Data(dying);
            if (!ArenaWorld.Here || biomeStage != 7 || bossDefeated || data == null || data.m_uid != boss) return false;
            string next = data.GetPrefab() == "FrozenKing".GetStableHashCode() ? "FrozenKing_p2" :
                data.GetPrefab() == "FrozenKing_p2".GetStableHashCode() ? "FrozenKing_p3" : null;
            if (next == null) return false;
            dying.m_deathEffects = new EffectList { m_effectPrefabs = dying.m_deathEffects.m_effectPrefabs
                .Where(e => !e.m_prefab || e.m_prefab.name != next).ToArray() };
            northernPhase = next;
            ZLog.Log("Odin's Trials: Frozen King transition to " + next);
            boss = ArenaFloor.SpawnBoss(run, next);
            bossOwner = ZNet.GetUID(); Broadcast(); RunContinuation.Request();
            SurvivalPlugin.Notice("The Frozen King changes form. The battle continues!");
            return true;
        }

        /// <summary>
        /// Removes creatures tagged with this run that are neither the boss nor tracked mobs;
        /// players and tamed creatures are never touched.
        /// </summary>
        void ClearSummons()
        {
            if (!ArenaWorld.Here || run == null) return;
            foreach (Character c in Character.GetAllCharacters().Where(x => x && !(x is Player) && !x.IsTamed()).ToArray())
            {
                ZDO data = SurvivalPlugin.Data(c);
                if (data != null && data.GetString(TrialCreatures.Tag, "") == run && data.m_uid != boss
                    && !mobs.ContainsKey(data.m_uid)) TrialCreatures.Remove(data.m_uid, run);
            }
        }
        /// <summary>
        /// A box 52 m either side of the origin on x and z, and under 50 m vertically. For example,
        /// a point 60 m east of the origin is outside it.
        /// </summary>
        bool InArena(Vector3 point)
        {
            return Math.Abs(point.x-origin.x) <= 52f && Math.Abs(point.z-origin.z) <= 52f
                && Math.Abs(point.y - origin.y) < 50f;
        }

        /// <summary>
        /// Adopts living, untamed, untagged creatures inside the arena box. Only ZDOs this peer
        /// owns are changed: they get the run tag, stop being persistent and are set to hunt
        /// players.
        /// </summary>
        void TrackSummons()
        {
            if (!ArenaWorld.Here || run == null) return;
            foreach (Character c in Character.GetAllCharacters().Where(x => x && !(x is Player) &&
                !x.IsTamed() && !x.IsDead() && InArena(x.transform.position)).ToArray())
            {
                ZDO data = SurvivalPlugin.Data(c);
                if (data != null && data.IsOwner() && data.GetString(TrialCreatures.Tag, "") == "")
                {
                    data.Set(TrialCreatures.Tag, run); data.Persistent = false;
                    BaseAI ai = c.GetComponent<BaseAI>();
                    if (ai) { ai.SetHuntPlayer(true); ai.Alert(); }
                }
            }
        }

        /// <summary>
        /// A boss death counts once BossReady holds and the sender owns the boss, checked through
        /// bossOwner when the ZDO is gone; later reports are ignored once bossDefeated is set. Each
        /// member gains the stage bit, so stage 2 adds 1 &lt;&lt; 2 = 4 to BossRewards.
        /// </summary>
        void Killed(long sender, ZDOID target, Vector3 position)
        {
            ZDO data = ZDOMan.instance.GetZDO(target);
            if (target == boss && boss != ZDOID.None && BossReady)
            {
                if ((data == null ? bossOwner : data.GetOwner()) != sender || bossDefeated) return;
                bossDefeated = true; ClearSummons(); LateBossRewards.Drop(biomeStage, position);
                SyncStatistics("Cleared"); RunContinuation.Request();
                foreach (Member rewarded in members.Values) rewarded.BossRewards |= 1 << biomeStage;
                // On a non-final arena stage, boss XP goes straight to every member and the portal
                // opens, with no essence drop.
                if (ArenaWorld.Here && altar == ZDOID.None && biomeStage < ArenaStage.LastStage)
                {
                    foreach (Member member in members.Values) member.Xp += StageExperience.BossXp;
                    ArenaStage.OpenPortal(); Broadcast();
                    SurvivalPlugin.Notice(ArenaStage.BossName + " defeated! Collect the trophy, then enter the " + ArenaStage.NextName + " portal.");
                    return;
                }
                // Otherwise the boss leaves a Final drop, on the arena floor when in the arena.
                // Collecting it ends the run in CollectEssence.
                if (ArenaWorld.Here) position.y = ArenaFloor.Elevation;
                if (ArenaWorld.Here && biomeStage == 7) position = MountainRewards.Point(position);
                essence.Add(target, position, StageExperience.BossXp, age, true); Broadcast();
                return;
            }
            Mob m;
            // A mob kill counts only when the mob is tracked, the sender owned it and any
            // surviving ZDO still carries this run's tag.
            if (!mobs.TryGetValue(target, out m) || (data == null ? m.LastOwner : data.GetOwner()) != sender || (data != null && data.GetString(TrialCreatures.Tag, "") != run)) return;
            // When the roster refuses the kill, the mob stays tracked and nothing drops.
            if (Encounter != null && !Encounter.Kill(m.Slot)) return;
            mobs.Remove(target); SyncStatistics();
            if (m.Kind == 8) ZLog.Log("Odin's Trials: Troll defeated " + TrollsKilled + "/" + TrollsRequired);
            if (data != null) position = data.GetPosition();
            if (ArenaWorld.Here) position.y = ArenaFloor.Elevation;
            essence.Add(target, position, m.Xp, age, false); Broadcast();
        }

        void Broadcast()
        {
            foreach (Member m in members.Values.ToArray())
                if (m.Peer != 0L) State(m, "state");
        }

        /// <summary>
        /// Checks each drop against each present member in turn. The first member within their
        /// pickup radius takes it, and every present member within 90 m of the drop gains its XP;
        /// for example, a 6 XP drop with two members nearby gives each of them 6. Collecting a
        /// Final drop sends "end" to the members found and clears the session.
        /// </summary>
        void CollectEssence()
        {
            if (essence.Drops.Count == 0) return;
            var positions = new Dictionary<Member, Vector3>();
            foreach (Member m in members.Values)
                if (m.Peer != 0L && Identity(m.Peer, out long id, out Vector3 pos, out string _)) positions[m] = pos;
            bool picked = false, complete = false;
            foreach (ZDOID id in essence.Drops.Keys.ToArray())
                foreach (KeyValuePair<Member, Vector3> pair in positions)
                    if (essence.TakeWithin(id, pair.Value, age,
                        LeatherBonuses.PeerRadius(pair.Key.Peer),
                        out EssenceLedger.Drop taken))
                    {
                        Tell(pair.Key.Peer, "pickup", q => q.Write(run));
                        foreach (KeyValuePair<Member, Vector3> member in positions)
                            if ((member.Value - taken.Position).sqrMagnitude <= 90f * 90f)
                                member.Key.Xp += taken.XP;
                        picked = true; complete |= taken.Final; break;
                    }
            if (picked) Broadcast();
            if (!complete) return;
            foreach (Member member in positions.Keys) Tell(member.Peer, "end", q =>
            { q.Write(run); q.Write(true); q.Write((int)age); q.Write(ArenaStage.BossName + " defeated. " + ArenaStage.Name + " complete!"); });
            Clear();
        }

        /// <summary>
        /// Server-only, and paused during stage transfer. Run time only advances while at least one
        /// member is present.
        /// </summary>
        internal void Tick(float dt)
        {
            if (!Ready || !ZNet.instance.IsServer() || run == null || dt <= 0f || ArenaStage.Transferring) return;
            if (members.Values.Any(m => m.Peer != 0L)) age += dt;
            // CollectEssence may clear the run, so Tick stops when run has become null.
            if ((pickupCheck -= dt) <= 0f) { pickupCheck = 0.15f; CollectEssence(); if (run == null) return; }
            // The rest runs once per second. Adding 1 rather than resetting keeps that cadence:
            // for example, -0.2 becomes 0.8.
            if ((broadcast -= dt) > 0f) return;
            broadcast += 1f;
            SyncStatistics();
            if (!bossDefeated) TrackSummons();
            // A member who cannot be resolved is marked absent and gains one Missing per second,
            // and is removed after 35 seconds. A present member more than 90 m from the origin
            // departs.
            foreach (var pair in members.ToArray())
            {
                Member m = pair.Value; long id; Vector3 pos; string name;
                if (m.Peer == 0L || !Identity(m.Peer, out id, out pos, out name) || id != pair.Key)
                {
                    m.Peer = 0L; m.Missing++;
                    if (m.Missing >= 35f) members.Remove(pair.Key);
                }
                else if ((pos - origin).sqrMagnitude > 90f * 90f)
                    Depart(pair.Key, m, "You left the survival area.");
            }
            if (members.Count == 0) { Clear(); return; }
            // Spawn tickets go to the first present member.
            Member spawner = members.Values.FirstOrDefault(m => m.Peer != 0L);
            if (spawner == null) return;
            foreach (Member m in members.Values.ToArray()) if (m.Peer != 0L) State(m, "state");

            // An arena boss spawns once the roster is complete or time is up, after the leftover
            // summons are cleared.
            if (!bossDefeated && BossReady && altar == ZDOID.None && ArenaWorld.Here && boss == ZDOID.None)
            {
                ClearSummons();
                boss = ArenaFloor.SpawnBoss(run, northernPhase);
                if (boss != ZDOID.None) bossOwner = ZNet.GetUID();
            }
            if (boss != ZDOID.None) { ZDO data = ZDOMan.instance.GetZDO(boss); if (data != null) bossOwner = data.GetOwner(); }
            // A mob whose ZDO has been missing for more than ten checks is dropped, and its roster
            // slot is reopened.
            foreach (KeyValuePair<ZDOID, Mob> pair in mobs.ToArray())
            {
                ZDO data = ZDOMan.instance.GetZDO(pair.Key);
                if (data != null) { pair.Value.LastOwner = data.GetOwner(); pair.Value.Missing = 0f; }
                else if (++pair.Value.Missing > 10f)
                { if (Encounter != null) Encounter.Retry(pair.Value.Slot); mobs.Remove(pair.Key); }
            }
            // Tickets unanswered for 8 s expire, and their slots are reopened.
            foreach (Ticket ticket in tickets.Values.Where(t => age - t.Issued > 8f).ToArray())
                { if (Encounter != null) Encounter.Retry(ticket.Slot); tickets.Remove(ticket.Number); }
            if (Encounter != null) { SpawnEncounter(spawner); return; }
            // Wave mode, used without a roster: no packs after BossTime, before nextPack or during
            // a rest period.
            if (age >= SurvivalProgress.BossTime || age < nextPack || WavePlan.Rest(age)) return;

            int stage = WavePlan.Stage(age);
            // Room equals the stage plan's cap plus 2 for each extra present member, up to three
            // extras, minus live mobs and pending tickets. For example, a cap of 6 with three
            // members gives 6 + 4 = 10, and with 5 mobs and 1 ticket leaves room for 4.
            int cap = (biomeStage == 4 ? PlainsPlan.Cap(stage) : biomeStage == 3 ? MountainPlan.Cap(stage) :
                biomeStage == 2 ? SwampPlan.Cap(stage) : biomeStage == 1 ? ForestPlan.Cap(stage) : WavePlan.Cap(stage)) +
                2 * Math.Min(3, members.Values.Count(m => m.Peer != 0L) - 1) - mobs.Count - tickets.Count;
            if (cap <= 0) return;
            int issue = Math.Min(cap, biomeStage == 4 ? PlainsPlan.Count(stage) : biomeStage == 3 ? MountainPlan.Count(stage) :
                biomeStage == 2 ? SwampPlan.Count(stage) : biomeStage == 1 ? ForestPlan.Count(stage) : WavePlan.Count(stage, pack));
            nextPack = age + (biomeStage == 4 ? PlainsPlan.Interval(stage) : biomeStage == 3 ? MountainPlan.Interval(stage) :
                biomeStage == 2 ? SwampPlan.Interval(stage) : biomeStage == 1 ? ForestPlan.Interval(stage) : WavePlan.Interval(stage));
            // Stage 0 uses a fixed bearing, stage 2 alternates sides each pack, and later stages
            // rotate 2.39 radians per pack.
            float direction = stage == 0 ? 0.8f : stage == 2 ? (pack % 2) * Mathf.PI : pack * 2.39f;
            for (int i = 0; i < issue; i++)
            {
                Ticket t = new Ticket { Number = ++ticketNo, Kind = biomeStage == 4 ? PlainsPlan.Kind(stage, pack, i) :
                    biomeStage == 3 ? MountainPlan.Kind(stage, pack, i) : biomeStage == 2 ? SwampPlan.Kind(stage, pack, i) :
                    biomeStage == 1 ? ForestPlan.Kind(stage, pack, i) : WavePlan.Kind(stage, pack, i), Peer = spawner.Peer, Issued = age };
                // The rules below limit how many of a kind may be live at once; live mobs are
                // matched by their Xp value and pending tickets by their Kind. Over the limit, the
                // ticket falls back to the kind named on the right.
                if (t.Kind == 3 && mobs.Values.Count(m => m.Xp == 6) + tickets.Values.Count(x => x.Kind == 3) >= 2) t.Kind = 2;
                if (t.Kind == 8 && mobs.Values.Count(m => m.Xp == 15) + tickets.Values.Count(x => x.Kind == 8) >= 1) t.Kind = 4;
                if (t.Kind == 6 && mobs.Values.Count(m => m.Xp == 6) + tickets.Values.Count(x => x.Kind == 6) >= 1) t.Kind = 4;
                if (t.Kind == 7 && mobs.Values.Count(m => m.Xp == 8) + tickets.Values.Count(x => x.Kind == 7) >= 2) t.Kind = 4;
                if (t.Kind == 13 && mobs.Values.Count(m => m.Xp == 25) + tickets.Values.Count(x => x.Kind == 13) >= 1) t.Kind = 9;
                if (t.Kind == 12 && mobs.Values.Count(m => m.Xp == 12) + tickets.Values.Count(x => x.Kind == 12) >= 1) t.Kind = 9;
                if (t.Kind == 11 && mobs.Values.Count(m => m.Xp == 11) + tickets.Values.Count(x => x.Kind == 11) >= 2) t.Kind = 9;
                if (t.Kind == 17 && mobs.Values.Count(m => m.Xp == 30) + tickets.Values.Count(x => x.Kind == 17) >= 1) t.Kind = 14;
                if (t.Kind == 18 && mobs.Values.Count(m => m.Xp == 16) + tickets.Values.Count(x => x.Kind == 18) >= 1) t.Kind = 14;
                if (t.Kind == 16 && mobs.Values.Count(m => m.Xp == 14) + tickets.Values.Count(x => x.Kind == 16) >= 2) t.Kind = 14;
                if (t.Kind == 15 && mobs.Values.Count(m => m.Xp == 10) + tickets.Values.Count(x => x.Kind == 15) >= 2) t.Kind = 14;
                if (t.Kind == 20 && mobs.Values.Count(m => m.Xp == 17) + tickets.Values.Count(x => x.Kind == 20) >= 2) t.Kind = 19;
                if (t.Kind == 21 && mobs.Values.Count(m => m.Xp == 23) + tickets.Values.Count(x => x.Kind == 21) >= 1) t.Kind = 19;
                if (t.Kind == 22 && mobs.Values.Count(m => m.Xp == 36) + tickets.Values.Count(x => x.Kind == 22) >= 1) t.Kind = 19;
                if (t.Kind == 23 && mobs.Values.Count(m => m.Xp == 40) + tickets.Values.Count(x => x.Kind == 23) >= 1) t.Kind = 19;
                tickets.Add(t.Number, t);
                // From stage 2 on, every second spawn in a pack comes from the opposite side.
                float bearing = direction + (stage >= 2 && i % 2 == 1 ? Mathf.PI : 0f);
                Tell(t.Peer, "spawn", q => { q.Write(run); q.Write(t.Number); q.Write(t.Kind); q.Write(SpawnPlan.NativeLevel(t.Kind)); q.Write(bearing); });
            }
            pack++;
        }

        /// <summary>
        /// The director is created lazily with a random seed, and heavy routes are prepared once
        /// for the stage. Untracked tagged creatures in the arena, apart from the boss, are counted
        /// and passed to Release with their level sum (each at least 1) and the number at level 3
        /// or above; Release answers with roster slot indexes to spawn.
        /// </summary>
        void SpawnEncounter(Member spawner)
        {
            if (bossDefeated || Encounter.Complete) return;
            if (director == null)
            {
                director = new SpawnDirector(Encounter, biomeStage,
                    Guid.NewGuid().GetHashCode(), ArenaWorld.FastSpawns);
                TrialCreatures.PrepareHeavyRoutes(biomeStage, origin);
            }
            Character[] live = Character.GetAllCharacters().Where(c => c && !(c is Player) && !c.IsDead() &&
                !c.IsTamed() && InArena(c.transform.position) && SurvivalPlugin.Data(c) != null &&
                SurvivalPlugin.Data(c).GetString(TrialCreatures.Tag, "") == run && SurvivalPlugin.Data(c).m_uid != boss &&
                !mobs.ContainsKey(SurvivalPlugin.Data(c).m_uid)).ToArray();
            int[] release = director.Release(age, live.Length, live.Sum(c => Math.Max(1, c.GetLevel())),
                live.Count(c => c.GetLevel() >= 3));
            if (release.Length == 0) return;
            Player target = mod.Viking;
            // Spawns fan around the host's facing, 0.3 radians apart; three releases get offsets
            // of -0.3, 0 and +0.3.
            float center = target ? Mathf.Atan2(target.transform.forward.x, target.transform.forward.z) : pack * 2.39f;
            for (int i = 0; i < release.Length; i++)
            {
                int slot = release[i];
                Ticket t = new Ticket { Number = ++ticketNo, Kind = Encounter.Entries[slot].Kind,
                    Level = Encounter.Entries[slot].Level, Slot = slot, Peer = spawner.Peer, Issued = age };
                tickets.Add(t.Number, t);
                float bearing = center + (i - (release.Length - 1) * 0.5f) * 0.3f;
                Tell(t.Peer, "spawn", q => { q.Write(run); q.Write(t.Number);
                    q.Write(t.Kind); q.Write(t.Level); q.Write(bearing); });
            }
            pack++;
        }

        /// <summary>
        /// Removes the portal, tracked mobs and summons. The boss is removed only in arena runs, so
        /// an altar's Eikthyr is left in place. All collections and run state are then reset.
        /// </summary>
        void Clear()
        {
            ArenaStage.RemovePortal();
            if (run != null) foreach (ZDOID id in mobs.Keys.ToArray()) TrialCreatures.Remove(id, run);
            ClearSummons();
            if (boss != ZDOID.None && altar == ZDOID.None && run != null) TrialCreatures.Remove(boss, run);
            essence.Drops.Clear(); mobs.Clear(); tickets.Clear(); members.Clear(); retired.Clear();
            run = null; boss = ZDOID.None; bossDefeated = false; Encounter = null; director = null; northernPhase = null;
        }

        /// <summary>
        /// Clears the session and drops the router, so the next Bind rebinds even to the same
        /// instance.
        /// </summary>
        internal void Shutdown() { Clear(); router = null; }
    }
}
