/*
 * Tracks the local player's combat technique cards for the current run, applies their stamina and
 * damage effects when other hooks report combat events, and builds the pool of cards that can be
 * offered. Timed effects are stored as Time.time deadlines, and -1 means closed. Calls come in
 * pairs that share state: SpearDrop opens the window PickedUp checks, MeleeHit records the hits
 * AxeKill checks, AxeKill arms the refund that BeginAxeSwing takes, and BeganRoll resets the
 * once-per-roll flag that Evaded uses. Two Harmony prefixes stop allied trial creatures from
 * targeting or damaging each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Skills;

namespace OdinsTrials
{
    internal sealed class Techniques
    {
        private readonly SurvivalPlugin mod; private Player Player => mod.Viking;
        /// <summary>
        /// Returns null when the plugin is missing or inactive, or while it is rewarding a clear,
        /// so callers apply no technique effects then.
        /// </summary>
        internal static Techniques Local { get { var m=SurvivalPlugin.Instance; return m && m.Active && !m.RewardingClear ? m.Combat : null; } }
        /// <summary>
        /// Rank 0 means the card has not been taken; a removed card always reads 0 whatever
        /// progress holds.
        /// </summary>
        internal int Rank(int id) => Card.Removed(id) ? 0 : mod.Progress.Rank(id);
        internal bool Target(Character c) => mod.IsEventTarget(c);
        internal bool Own(Character c) => c && c == Player;
        /// <summary>
        /// Gives an empty string for a missing item or drop prefab, so comparisons against real
        /// prefab names simply fail.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item) => item == null || !item.m_dropPrefab ? "" : item.m_dropPrefab.name;
        /// <summary>
        /// Deadlines in seconds of Time.time; -1 has already passed, so every window starts closed.
        /// firstBlock at -100 puts the first real block more than 5s after it.
        /// </summary>
        private float counterUntil=-1, leatherUntil=-1, leapUntil=-1, axeUntil=-1, firstBlock=-100, braceReady=-1, staggerUntil=-1;
        private ZDOID axeVictim, focusTarget, staggerTarget;
        private int focused;
        /// <summary>
        /// Object id mapped to the time its entry expires.
        /// </summary>
        private readonly Dictionary<ZDOID,float> spears=new Dictionary<ZDOID,float>(), axeHits=new Dictionary<ZDOID,float>();
        private bool rollRewarded;
        internal Techniques(SurvivalPlugin plugin) => mod=plugin;
        /// <summary>
        /// Infusion, gear and food ids are tested before the fixed cards; any other id is read as a
        /// skill type and shown as "+5 &lt;skill&gt;", with id 11 shown as Fist.
        /// </summary>
        internal static string Name(int id) =>
            WeaponPlan.IsInfusion(id) ? WeaponInfusions.Name(id) :
            WeaponRewards.IsGear(id) ? WeaponRewards.Name(id) :
            FoodRewards.IsFood(id) ? "Food pack" :
            id==Card.Retrieval?"Spear retrieval":id==Card.Focus?"Focused volley":id==Card.FollowThrough?"Club follow-through":id==Card.Cleave?"Axe momentum":
            id==Card.Leap?"Knife escape":id==Card.Counter?"Shield counter":id==Card.Brace?"Tower brace":id==Card.Leather?"Leather footing":id==Card.Sidestep?"Rag sidestep":
            id==Card.Arrows?"10 wood arrows":id==Card.FireAmmo?ArmorPieces.Name(TrialAmmo.Prefab):id==Card.Rested?"Rested":id==Card.Endurance?"Endurance":id==Card.Evasion?"Evasion":id==Card.Guard?"Steady guard":
            "+5 "+(id==11?"Fist":((Skills.SkillType)id).ToString());
        internal string Detail(int id)
        {
            if (WeaponPlan.IsInfusion(id)) return WeaponInfusions.Detail(id);
            if (WeaponRewards.IsGear(id)) return WeaponRewards.Detail(Player.GetInventory(), id);
            if (FoodRewards.IsFood(id)) return FoodRewards.Detail(id);
            if (id==Card.Arrows) return "Add 10 ordinary wood arrows to your inventory now.";
            if (id==Card.FireAmmo) return "Add "+ArmorPieces.Name(TrialAmmo.Prefab)+" to your inventory. All previous arrow types stay available; select whichever type you want. Bow shots do not consume ammo during Survival. Native damage and effects are unchanged.";
            if (id==Card.Rested) return "Gain the native Rested bonus for "+RestedReward.Minutes(mod.Progress.BiomeStage)+" minutes. Improves health and stamina recovery. Offered again with under 2 minutes remaining.";
            string text = id==Card.Retrieval ? "Hit a trial foe with a thrown spear. Pick up that spear in 6s to regain 6 stamina."
                : id==Card.Focus ? "Every third fully drawn bow hit on the same trial foe deals 20% more pierce damage."
                : id==Card.FollowThrough ? "Use your club or mace on a trial foe you just staggered to regain 5 stamina. Once per stagger."
                : id==Card.Cleave ? "An axe kill refunds 25% of your next axe swing's stamina on hitting another trial foe within 3s."
                : id==Card.Leap ? "Land a knife secondary hit. Your next dodge within 3s costs 30% less stamina."
                : id==Card.Counter ? "Parry a trial foe with a wood shield. Your next melee attack within 3s costs 25% less stamina."
                : id==Card.Brace ? "Block two trial hits with a wood tower shield within 5s to recover 5 stamina. Cooldown 5s."
                : id==Card.Leather ? "Block a trial hit in a leather tunic and trousers for 15% less incoming stagger for 3s."
                : id==Card.Sidestep ? "Evade a trial hit wearing rag clothing to regain 3 stamina. Once per roll."
                : id==Card.Endurance ? "Stamina costs become "+Mathf.RoundToInt(100/(1+.05f*(Rank(id)+1)))+"% of normal."
                : id==Card.Evasion ? "Evading a trial hit restores "+(Rank(id)+1)+" stamina. Once per roll."
                : id==Card.Guard ? "Successfully blocking a trial hit restores "+(Rank(id)+1)+" stamina."
                : "Effective "+(id==11?"Fist":((SkillType)id).ToString())+" level becomes "+Mathf.Min(100,Player.GetSkills().GetSkillLevel((SkillType)id)+5)+".";
            // Rank+1 is the rank after this pick, not the current one.
            return text+"  |  Rank "+(Rank(id)+1)+" for this run";
        }
        /// <summary>
        /// Counts only equipped items that are not broken, meaning either no durability or
        /// durability above 0.
        /// </summary>
        private bool Wearing(string name) => Player.GetInventory().GetAllItems().Exists(i=>i.m_equipped&&Usable(i)&&Prefab(i)==name);
        private static bool Usable(ItemDrop.ItemData item) => !item.m_shared.m_useDurability || item.m_durability>0;
        private bool Leather => Wearing("ArmorLeatherChest")&&Wearing("ArmorLeatherLegs");
        private bool Rag => Wearing("ArmorRagsChest")||Wearing("ArmorRagsLegs");
        /// <summary>
        /// Weapon skills come only from usable weapons that need no ammo or have some in stock. A
        /// bow with no arrows of its ammo type adds nothing.
        /// </summary>
        internal HandPool Pool()
        {
            var pool=new HandPool();
            WeaponRewards.Add(Player.GetInventory(), pool.Gear);
            WeaponInfusions.Add(Player,pool.Special);
            if(RestedReward.Eligible(Player))pool.Special.Add(Card.Rested);
            var inv=Player.GetInventory().GetAllItems();
            var equipped=Player.GetCurrentWeapon();if(equipped!=null&&Usable(equipped))pool.Equipped.Add((int)equipped.m_shared.m_skillType);
            var ammoItems=inv.Where(i=>i.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Ammo).ToList();
            foreach(var item in inv) if(Usable(item)) {
                // Adds up stacks across every ammo item with the same ammo type.
                var ammoCount=!string.IsNullOrEmpty(item.m_shared.m_ammoType) ? ammoItems.Where(a=>a.m_shared.m_ammoType==item.m_shared.m_ammoType).Sum(a=>a.m_stack) : 0;
                var skill=item.m_shared.m_skillType;bool live=string.IsNullOrEmpty(item.m_shared.m_ammoType)||ammoCount>0;
                if(item.IsWeapon()) {
                    if(live) AddSkill(pool.Weapons,skill);
                }
            }
            // Unarmed is offered when no weapon is held or the held one uses the Unarmed skill;
            // IsRealWeapon treats null as not real.
            if(!Player.GetCurrentWeapon().IsRealWeapon()) AddSkill(pool.Weapons,Skills.SkillType.Unarmed);
            foreach(var skill in new SkillType[] {SkillType.Run,SkillType.Jump})
                AddSkill(pool.Defense,skill);
            if(TrialAmmo.CanUpgrade(Player)) Add(pool.Special,Card.FireAmmo);
            return pool;
        }
        private void AddSkill(List<int> list,SkillType skill)
        {
            // Blocking, Dodge, None and All are never offered. A skill already at 100 is skipped
            // because +5 could not raise it.
            if(skill==SkillType.Blocking||skill==SkillType.Dodge||skill==SkillType.None||skill==SkillType.All)return;
            if(Player.GetSkills().GetSkillLevel(skill)<100)Add(list,(int)skill);
        }
        /// <summary>
        /// Repeatable cards can be offered at any rank, others only while untaken; ids already in
        /// the list are skipped.
        /// </summary>
        private void Add(List<int> list,int id){if(!Card.Removed(id)&&!list.Contains(id)&&(Card.IsRepeatable(id)||Rank(id)==0))list.Add(id);}
        /// <summary>
        /// Rebuilds the whole pool on every call.
        /// </summary>
        internal bool Eligible(int id) => !Card.Removed(id)&&Pool().Has(id);
        private bool CanRearm()
        {
            var arrow=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("ArrowWood"):null;
            // True only when the prefab exists and a full 10 arrows fit.
            return arrow&&Player.GetInventory().CanAddItem(arrow,10);
        }
        internal bool Rearm()=>CanRearm()&&Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"),10);
        internal void SpearDrop(ZDOID id)
        {
            if(Rank(Card.Retrieval)==0)return;
            // Expired entries are pruned before the new 6s window is stored.
            foreach(var stale in spears.Where(x=>x.Value<Time.time).Select(x=>x.Key).ToArray())spears.Remove(stale);
            spears[id]=Time.time+6f;
        }
        /// <summary>
        /// A pickup always clears the entry, but stamina is given only inside the 6s window.
        /// </summary>
        internal void PickedUp(ZDOID id) { if(Rank(Card.Retrieval)>0 && spears.TryGetValue(id,out float t) && spears.Remove(id) && Time.time<=t) Player.AddStamina(6f); }
        internal void ArrowHit(Character c,HitData hit,bool full)
        {
            // The count restarts whenever a different foe is hit, even by a hit that is not
            // counted. Example: hits on A, A, B, A leave the count at 1 for A.
            var id=c.GetZDOID();if(id!=focusTarget){focused=0;focusTarget=id;}
            if(!full||!Target(c)||Rank(Card.Focus)==0)return;
            // The third counted hit gets 1.2x pierce and the count starts over.
            if(++focused==3){hit.m_damage.m_pierce*=1.2f;focused=0;}
        }
        /// <summary>
        /// Opens a 4s window for the club follow-through.
        /// </summary>
        internal void Staggered(ZDOID id){staggerTarget=id;staggerUntil=Time.time+4;}
        internal bool BeginAxeSwing(out ZDOID victim)
        {
            victim=axeVictim;
            // The window is cleared whether or not it was open, so one kill arms at most one
            // swing.
            bool value=Rank(Card.Cleave)>0&&axeUntil>=Time.time;
            axeUntil=-1;
            return value;
        }
        internal void MeleeHit(Character c,NativeAttack.Swing swing)
        {
            ZDOID id=c.GetZDOID();
            if(ForestWeapons.IsKnife(swing.Weapon)&&swing.Secondary&&Rank(Card.Leap)>0)leapUntil=Time.time+3f;
            // Clearing staggerUntil limits the refund to once per stagger, and the foe must still
            // be staggering.
            if(ForestWeapons.IsClub(swing.Weapon)&&Rank(Card.FollowThrough)>0&&id==staggerTarget&&Time.time<=staggerUntil&&c.IsStaggering()){Player.AddStamina(5f);staggerUntil=-1;}
            if(!ForestWeapons.IsAxe(swing.Weapon)||Rank(Card.Cleave)==0)return;
            // Refunds a quarter of the swing's paid cost when it hits a foe other than the one
            // killed, then clears the flag. Example: a 20-stamina swing returns 5.
            if(swing.AxeRefund&&id!=swing.AxeVictim){Player.AddStamina(swing.Paid*.25f);swing.AxeRefund=false;}
            foreach(var stale in axeHits.Where(x=>x.Value<Time.time).Select(x=>x.Key).ToArray())axeHits.Remove(stale);
            // Remembers foes hit in the last 5s so that AxeKill can tell the kill came after an
            // axe hit.
            axeHits[id]=Time.time+5;
        }
        // A specific foe death plus a qualifying axe hit on another foe reserves the next
        // single axe-hit refund for three seconds.
        internal void AxeKill(ZDOID target)
        {
            if(Rank(Card.Cleave)==0)return;
            // Removing the entry means a kill counts only once.
            if(!axeHits.TryGetValue(target,out float time)||!axeHits.Remove(target)||time<Time.time)return;
            axeUntil=Time.time+3;axeVictim=target;
        }
        internal void Blocked(Character attacker,bool parry) {
            // Blocks against non-trial attackers grant nothing, Guard included.
            if(!Target(attacker))return;string left=Prefab(Player.LeftItem);
            if(parry) {
                // A parry marks the attacker as staggered for the club follow-through.
                Staggered(attacker.GetZDOID());
                if(left=="ShieldWood"&&Rank(Card.Counter)>0)counterUntil=Time.time+3;
            }
            // Two blocks within 5s give 5 stamina and start a 5s cooldown. Example: blocks at 10s
            // and 13s pay at 13s, and blocks before 18s are ignored.
            if(left=="ShieldWoodTower"&&Rank(Card.Brace)>0&&Time.time>=braceReady) {
                if(Time.time-firstBlock<=5f) {
                    Player.AddStamina(5f);braceReady=Time.time+5f;
                    // Reset so the next reward needs a fresh pair of blocks.
                    firstBlock=-100;
                } else firstBlock=Time.time;
            }
            if(Rank(Card.Leather)>0&&Leather)leatherUntil=Time.time+3;
            // Restores stamina equal to the Guard rank.
            if(Rank(Card.Guard)>0)Player.AddStamina(Rank(Card.Guard));
        }
        /// <summary>
        /// Leather armour is checked again when the value is read, so taking it off ends the
        /// reduction early.
        /// </summary>
        internal float StaggerScale => Rank(Card.Leather)>0 && leatherUntil>=Time.time && Leather ? .85f : 1;
        internal bool CounterReady => Rank(Card.Counter)>0 && counterUntil>=Time.time;
        /// <summary>
        /// A paid melee attack uses up the counter window.
        /// </summary>
        internal void PaidMelee() => counterUntil=-1;
        internal bool LeapReady => Rank(Card.Leap)>0 && leapUntil>=Time.time;
        /// <summary>
        /// Each new roll closes the leap window and allows one evade reward.
        /// </summary>
        internal void BeganRoll() {leapUntil=-1;rollRewarded=false;}
        internal void Evaded() {
            if(rollRewarded) return;rollRewarded=true;
            // Example: Evasion rank 2 plus Sidestep while wearing rags gives 5 stamina.
            int bonus=Rank(Card.Evasion)+(Rank(Card.Sidestep)>0&&Rag?3:0);
            if(bonus>0)Player.AddStamina(bonus);
        }
        /// <summary>
        /// Always reports the kill with the "axe" label.
        /// </summary>
        internal static void NotifyKill(SurvivalPlugin mod,Player player,string group,ZDOID victim){mod.Session.CombatNotice(player,group,victim,"axe");}
    }
    internal static class SurvivalWeapon { internal static bool IsRealWeapon(this ItemDrop.ItemData item) => item != null && item.m_shared.m_skillType != Skills.SkillType.Unarmed; }
    internal static class TrialAlliance
    {
        internal static bool Allied(Character a,Character b)
        {
            // Players and tamed creatures are never allied. In the arena any other pair is allied;
            // elsewhere both need the same non-empty trial tag.
            if(!a||!b||a.IsPlayer()||b.IsPlayer()||a.IsTamed()||b.IsTamed())return false;
            if(ArenaWorld.Here)return true;
            var da=SurvivalPlugin.Data(a);var db=SurvivalPlugin.Data(b);
            return da!=null&&db!=null&&da.GetString(TrialCreatures.Tag,"")!=""&&da.GetString(TrialCreatures.Tag,"")==db.GetString(TrialCreatures.Tag,"");
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(BaseAI),nameof(BaseAI.IsEnemy),new Type[]{typeof(Character),typeof(Character)})]
    internal static class TrialEnemyTargeting
    {
        // Returning false skips the original IsEnemy and returns false, so allied creatures ignore
        // each other.
        private static bool Prefix(Character __0,Character __1,ref bool __result)
        {
            if(!TrialAlliance.Allied(__0,__1))return true;
            __result=false;return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Character),nameof(Character.Damage))]
    internal static class TrialFriendlyFire
    {
        /// <summary>
        /// Returning false skips Damage between allies; a null attacker fails Allied, so the damage
        /// goes ahead.
        /// </summary>
        private static bool Prefix(Character __instance,HitData __0)=>!TrialAlliance.Allied(__instance,__0.GetAttacker());
    }
}
