/*
 * Drives the reward menu through text commands and checks what each kind of card does to the hand,
 * the inventory, skills and the run's counters. Show and Offer are the basis of most tests: Show
 * rewrites Mod.Progress.Choices so a chosen card is dealt first and reopens the menu on it, and
 * Offer then claims that card. Fill packs the inventory to test refusals and ground drops. The
 * tests that start with StartWithClub then skip the biome, which leaves the pending rewards that
 * the later Offer calls use up.
 */
using System.Linq;
using Xunit;

namespace OdinsTrials.Tests;

/// <summary>Reward cards: claims, rerolls, hover comparisons, refusals and infusion.</summary>
public class RewardTests : Trial
{
    /// <summary>Puts a card the pool offers first in the hand and reopens the menu on it, selected.</summary>
    void Show(int id)
    {
        // Filler cards come from the current hand plus the Run and Jump skill cards, minus the
        // wanted card and minus any card the pool does not have.
        var rest = Mod.Progress.Choices.Concat(new[] { (int)Skills.SkillType.Run, (int)Skills.SkillType.Jump }).Where(c => c != id && Mod.Combat.Pool().Has(c));
        // At most two distinct fillers follow the wanted card, so the hand is never longer than
        // three cards and the wanted card sits first.
        Mod.Progress.Choices = new[] { id }.Concat(rest.Distinct().Take(2)).ToArray();
        // If the menu is already open, the first Escape closes it so that the second Escape
        // reopens it with the new hand.
        if (Menu.IsVisible()) Do("key Escape");
        Do("key Escape");
        // Reopening the menu must not redeal or reorder the hand, or later clicks would claim a
        // different card.
        Assert.Equal(id, Mod.Progress.Choices[0]);
    }

    /// <summary>
    /// Returns the text that the claim prints, which the tests search for the reward's message.
    /// </summary>
    string Offer(int id)
    {
        Show(id);
        return Do("click CLAIM REWARD");
    }

    /// <summary>Fills every free cell of the inventory with a trophy.</summary>
    static void Fill()
    {
        var inv = Viking.GetInventory();
        var trophy = ObjectDB.instance.GetItemPrefab("TrophyDeer");
        for (int y = 0; y < inv.GetHeight(); y++)
            for (int x = 0; x < inv.GetWidth(); x++)
                if (inv.GetItemAt(x, y) == null)
                {
                    // Each empty cell gets its own clone, so no two cells share one item object.
                    var item = trophy.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = trophy;
                    inv.AddItem(item, 1, x, y, false);
                }
        // Tests that rely on a full inventory would pass for the wrong reason if any cell were
        // still free.
        Assert.False(inv.HaveEmptySlot());
    }

    /// <summary>Starts a run and claims the Club from the starter hand.</summary>
    void StartWithClub()
    {
        StartRun();
        // Offer moves the card first in the hand before claiming, so the claim does not depend on
        // the order of the starter hand.
        Assert.Contains("Received Club at Q1.", Offer(WeaponPlan.NewId(0, 1)));
    }

    [Fact]
    public void RerollDealsANewHandAndIsDisabledWithNoneLeft()
    {
        StartRun();
        // A new run starts with two rerolls.
        Assert.Contains("[REROLL  2]", Do("screen"));
        var first = Mod.Progress.Choices;
        var screen = Do("click REROLL", "screen");
        Assert.Contains("[REROLL  1]", screen);
        // The hands are compared as sorted sets, so a reroll that only reorders the same three
        // cards would fail the test.
        Assert.False(first.OrderBy(c => c).SequenceEqual(Mod.Progress.Choices.OrderBy(c => c)));
        Assert.Contains("[" + Mod.ChoiceName(Mod.Progress.Choices[0]) + "]", screen);
        // At zero rerolls the button is still shown, but marked disabled.
        Assert.Contains("[REROLL  0] (disabled)", Do("click REROLL", "screen"));
        var last = Mod.Progress.Choices;
        Assert.Equal("That button is disabled.\n", Do("click REROLL").Replace("\r", ""));
        // Calling Mod.Reroll directly is refused as well, and the hand keeps the same array object
        // rather than a rebuilt copy.
        Assert.False(Mod.Reroll());
        Assert.Same(last, Mod.Progress.Choices);
        // Rerolling never uses up the pending reward.
        Assert.Equal(1, Mod.Progress.Pending);
    }

    [Fact]
    public void RerollIsRefusedWhenNoOtherHandCanBeDealt()
    {
        StartRun();
        // With no room for gear and Run at 100, only Unarmed, Jump and Rested are left to deal.
        Fill();
        Viking.GetSkills().SetSkillLevel(Skills.SkillType.Run, 100);
        // The first reroll still finds a different hand and drops the count from 2 to 1.
        Assert.Contains("[REROLL  1]", Do("click REROLL", "screen"));
        var hand = Mod.Progress.Choices;
        int hands = Mod.Progress.Hands;
        // The second reroll is refused because the few eligible cards already make up the current
        // hand, so the count, the Hands counter and the Choices array all stay as they were.
        Assert.Contains("No reroll available, or no different eligible hand.", Do("click REROLL"));
        Assert.Contains("[REROLL  1]", Do("screen"));
        Assert.Same(hand, Mod.Progress.Choices);
        Assert.Equal(hands, Mod.Progress.Hands);
    }

    [Fact]
    public void ClaimingAStarterCardGivesTheWeaponAtQualityOne()
    {
        StartRun();
        int card = Mod.Progress.Choices[0];
        string name = Mod.ChoiceName(card), prefab = WeaponRewards.Prefab(card);
        var hover = Do("hover " + name);
        Assert.Contains("New weapon", hover);
        // The hover preview gives the weapon's name and its starting quality after an arrow.
        Assert.Contains("→ " + name + "  Q1", hover);
        Assert.Contains("Received " + name + " at Q1.", Do("click " + name, "click CLAIM REWARD", "wait 1"));
        Assert.Equal(0, Mod.Progress.Pending);
        var weapon = Held(prefab);
        Assert.Equal(1, weapon.m_quality);
        // Reward weapons have a maximum quality of 10, and the custom-data key marks them as
        // coming from the run.
        Assert.Equal(10, weapon.m_shared.m_maxQuality);
        Assert.Contains("OdinsTrials.Weapon", weapon.m_customData.Keys);
        Assert.Contains(prefab + " (" + name + ")  Q1/10", Do("inventory"));
        // No stage affinity in the Meadows.
        Assert.DoesNotContain("Survival:", Do("hover " + prefab));
    }

    [Fact]
    public void FullInventoryRefusesAWeaponAndDealsAgain()
    {
        StartRun();
        int card = Mod.Progress.Choices[0];
        Fill();
        // A weapon claim with no free cell is refused and the hand is dealt again, with the
        // pending reward still open and the refused card left out of the new hand.
        Assert.Contains("Your equipment changed. Choose from the updated hand.", Do("click CLAIM REWARD"));
        Assert.Equal(1, Mod.Progress.Pending);
        Assert.Equal(3, Mod.Progress.Choices.Length);
        Assert.DoesNotContain(card, Mod.Progress.Choices);
        Assert.Null(Held(WeaponRewards.Prefab(card)));
    }

    [Fact]
    public void UpgradeCardsRollQualityFromTheRunSeed()
    {
        StartWithClub();
        // Skipping the biome adds the pending rewards that the repeated Offer calls below use up.
        Do("key Escape", "click Skip biome");
        int upgrade = WeaponPlan.UpgradeId(0, 1);
        // Upgrades from Q1 to Q4 are expected to succeed every time, one quality step per claim.
        for (int q = 1; q < 4; q++) Assert.Contains($"Club: Q{q} → Q{q + 1}!", Offer(upgrade));
        var club = Held("Club");
        Assert.Equal(4, club.m_quality);
        // A successful upgrade also restores full durability at the new quality.
        Assert.Equal(club.GetMaxDurability(), club.m_durability);
        // Q5 passes 90% of rolls: take the next attempt that fails, then the next that passes.
        var p = Mod.Progress;
        while (WeaponPlan.QualitySucceeds(p.Seed, p.QualityAttempts, 5)) p.QualityAttempts++;
        // A quality roll depends only on the seed and the attempt counter, so moving
        // QualityAttempts forward chooses whether the next Q5 roll fails or passes.
        int pending = p.Pending;
        Assert.Contains("Upgrade failed. Club remains Q4 — weapon retained.", Offer(upgrade));
        Assert.Equal(4, club.m_quality);
        // A failed upgrade still uses up one pending reward and leaves the weapon's quality
        // unchanged.
        Assert.Equal(pending - 1, p.Pending);
        while (!WeaponPlan.QualitySucceeds(p.Seed, p.QualityAttempts, 5)) p.QualityAttempts++;
        Show(upgrade);
        Assert.Contains("Club  Q4\n→ Club  Q5", Do("hover Club").Replace("\r", ""));
        // The card label shows the current quality, the target quality and the success chance for
        // that step.
        Assert.Contains("[Club Q4 → Q5 · 90%]", Do("screen"));
        Assert.Contains("Club: Q4 → Q5!", Do("click CLAIM REWARD"));
        Assert.Equal(5, club.m_quality);
    }

    [Fact]
    public void AxeHeadsRestedSkillAndCapeCardsGiveTheirRewards()
    {
        StartWithClub();
        Do("key Escape", "click Skip biome");
        int pending = Mod.Progress.Pending;
        Offer(Card.AxeHead1);
        Assert.Null(Held("AxeEarly"));
        // The first axe head gives no weapon. The second one completes the pair and adds the axe
        // at Q1.
        Assert.Contains("Both axe heads collected — Early Axes added to your inventory!", Offer(Card.AxeHead2));
        Assert.Equal(1, Held("AxeEarly").m_quality);
        Offer(Card.Rested);
        var rested = Viking.GetSEMan().GetStatusEffect("Rested".GetStableHashCode());
        // The Rested card gives the status effect for five minutes, which is 300 seconds, checked
        // to one decimal place.
        Assert.Equal(5 * 60f, rested.GetRemaningTime(), 1);
        float clubs = Viking.GetSkills().GetSkillLevel(Skills.SkillType.Clubs);
        Offer((int)Skills.SkillType.Clubs);
        // A skill card's id is the skill type itself, and claiming it adds 5 levels to that skill.
        Assert.Equal(clubs + 5, Viking.GetSkills().GetSkillLevel(Skills.SkillType.Clubs));
        Offer(-1300);
        Assert.NotNull(Held("CapeDeerHide"));
        // Five claims (two axe heads, Rested, Clubs and the cape) lower the pending count by
        // exactly five.
        Assert.Equal(pending - 5, Mod.Progress.Pending);
    }

    [Fact]
    public void LaterStageCardsEvolveArmAndArmourTheViking()
    {
        StartWithClub();
        Do("key Escape", "click Skip biome");
        Offer(-1300);
        Offer(WeaponPlan.NewId(0, 6));
        // Equipping the Club makes it the current weapon, so the evolution below can be checked to
        // keep it equipped.
        Do("use Club");
        ReachStage(1, false);
        // Each newly reached stage adds a reroll.
        Assert.Contains("[REROLL  3]", Do("key Escape", "click Skip biome", "screen"));
        var club = Held("Club");
        Show(WeaponPlan.NewId(1, 1));
        int q = club.m_quality;
        Assert.Contains($"Club  Q{q}\n→ Mace bronze  Q{q}", Do("hover Mace bronze").Replace("\r", ""));
        Assert.Contains($"Evolved to Mace bronze — Q{q} preserved.", Do("click CLAIM REWARD"));
        var mace = Held("MaceBronze");
        Assert.Null(Held("Club"));
        // Evolving keeps the weapon's inventory cell and its quality, while the Club itself is
        // removed.
        Assert.Equal((club.m_gridPos, q), (mace.m_gridPos, mace.m_quality));
        Assert.True(mace.m_equipped);
        Assert.Same(mace, Viking.GetCurrentWeapon());
        Assert.Contains("Arrow fire added.", Offer(Card.FireAmmo));
        Assert.NotNull(Held("ArrowFire"));
        var cape = Held("CapeDeerHide").m_gridPos;
        Offer(-1301);
        Assert.Null(Held("CapeDeerHide"));
        // The new cape replaces the old one in the same inventory cell.
        Assert.Equal(cape, Held("CapeTrollHide").m_gridPos);
        Offer(ArmorPlan.Id(1, 3, false));
        // The second armour card for the same piece, with the flag set, brings the helmet to Q2.
        Offer(ArmorPlan.Id(1, 3, true));
        Assert.Equal(2, Held("HelmetLeather").m_quality);
        Do("key Escape");
        // After this stage's mace and armour cards have been claimed, the weapon hover shows the
        // stage's skill bonus, which it did not show in the Meadows.
        Assert.Contains("Survival: Bronze (Heavy) full path grants +10 to this weapon's skill (cap 100).", Do("hover MaceBronze"));
    }

    /// <summary>Reaches the stage, skips it and claims until its infusion card is dealt.</summary>
    void InfusionDue(int stage, int card)
    {
        // Each Offer of the Run card claims one level reward, which moves RewardLevel on until the
        // infusion card is dealt.
        ReachStage(stage, false);
        Do("key Escape", "click Skip biome");
        // The card may come sooner from the pool, but is dealt for sure five levels into the stage.
        while (!Mod.Progress.Choices.Contains(card) && Mod.Progress.RewardLevel - Mod.Progress.StageStartLevel < 5)
            Offer((int)Skills.SkillType.Run);
        // If the card still has not appeared five levels into the stage, the test fails here.
        Assert.Contains(card, Mod.Progress.Choices);
    }

    [Fact]
    public void GemIsCollectedAndInfusesAnAshlandsWeapon()
    {
        StartWithClub();
        InfusionDue(6, WeaponPlan.GemCard);
        var screen = Do("click Gem infusion", "click CLAIM REWARD", "screen");
        Assert.Contains("CHOOSE A GEM", screen);
        // The gem menu offers three gems, each with its effect, in a fixed order.
        Assert.Contains("[Gemstone red Blood damage]\n[Gemstone blue Chain lightning]\n[Gemstone green Poison + root]", screen.Replace("\r", ""));
        // With no free cell the gem lands at the player's feet.
        Fill();
        int pending = Mod.Progress.Pending;
        // The gem is collected even with no free cell, and collecting it still uses up a pending
        // reward.
        Assert.Contains("Gemstone blue dropped at your feet.", Do("click Gemstone blue", "click Collect"));
        Assert.Equal(pending - 1, Mod.Progress.Pending);
        // Dropping one trophy frees a cell, so walking to the gem picks it up.
        Do("key Escape", "drop TrophyDeer", "goto GemstoneBlue");
        var gem = Held("GemstoneBlue");
        Assert.NotNull(gem);
        Assert.Contains("Right-click to infuse a compatible weapon.", Do("hover GemstoneBlue"));
        // Using the gem without a compatible weapon keeps it in the inventory and only prints
        // advice.
        Assert.Contains("Keep this material until you have a compatible Ashlands weapon.", Do("use GemstoneBlue"));
        Offer(WeaponPlan.NewId(6, 1));
        Do("key Escape", "use MaceEldner");
        var mace = Held("MaceEldner");
        screen = Do("use GemstoneBlue", "screen");
        // The weapon chooser pages through the compatible weapons, and the equipped Ashlands mace
        // is the only one.
        Assert.Contains("WEAPON 1 / 1", screen);
        Assert.Contains("[Mace eldner]", screen);
        Assert.Contains("[Mace eldner lightning]", Do("click Continue", "screen"));
        pending = Mod.Progress.Pending;
        Do("click Infuse");
        var infused = Held("MaceEldnerLightning");
        Assert.Null(Held("MaceEldner"));
        Assert.Null(Held("GemstoneBlue"));
        // The infused weapon takes the old weapon's cell, quality and equipped state, and the gem
        // is used up.
        Assert.Equal((mace.m_gridPos, mace.m_quality, true), (infused.m_gridPos, infused.m_quality, infused.m_equipped));
        // Infusing is not a reward claim, so the pending count does not change.
        Assert.Equal(pending, Mod.Progress.Pending);
    }

    [Fact]
    public void EssenceInfusesAGoldWeaponFromAPagedList()
    {
        StartWithClub();
        InfusionDue(7, WeaponPlan.EssenceCard);
        var screen = Do("click Essence infusion", "click CLAIM REWARD", "screen");
        Assert.Contains("CHOOSE ESSENCE", screen);
        Assert.Contains("Orb thunder blood added to inventory.", Do("click Orb thunder blood", "click Collect"));
        // Claiming one gold weapon from each of four families gives four compatible weapons for
        // the essence.
        foreach (int family in new[] { 0, 1, 2, 3 }) Offer(WeaponPlan.NewId(7, family));
        Do("key Escape");
        screen = Do("use OrbThunderBlood", "screen");
        // The chooser shows three weapons per page, so four weapons make two pages and the spear
        // is on the second.
        Assert.Contains("WEAPON 1 / 2", screen);
        Assert.Contains("[Sword gold]\n[Mace gold]\n[Axe gold]", screen.Replace("\r", ""));
        Assert.Contains("[Spear gold]", Do("click More weapons", "screen"));
        var spear = Held("SpearGold");
        Do("click Continue", "click Infuse");
        Assert.Null(Held("SpearGold"));
        // The infused spear keeps the original spear's cell and quality, and the essence orb is
        // used up.
        Assert.Equal((spear.m_gridPos, spear.m_quality), (Held("SpearGold_BloodLightning").m_gridPos, Held("SpearGold_BloodLightning").m_quality));
        Assert.Null(Held("OrbThunderBlood"));
    }
}
