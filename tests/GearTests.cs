/*
 * Exercises the gear rules a run imposes and later lifts. Foods never expire, and eating a fourth
 * opens a chooser. Ammunition is not used up and weapons do not wear. Armour moves into an
 * equipment strip row below the bag and loses its native effects until the run ends. Upgrade cards
 * replace a worn piece in place, and weapon swaps wait until an attack ends. Most tests call Arena
 * to start a run and stock items, then Offer to force a chosen card into the next reward hand by
 * editing the pending count and the choices directly.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OdinsTrials.Tests;

/// <summary>Trial food, ammo, durability, the equipment strip, armour rules and weapon handling.</summary>
public class GearTests : Trial
{
    static Inventory Bag => Viking.GetInventory();
    /// <summary>Puts 20 of an ammo, 2 of anything else that stacks, or 1, into the player's inventory.</summary>
    static void Give(params string[] prefabs)
    {
        foreach (var prefab in prefabs.Select(ObjectDB.instance.GetItemPrefab))
        {
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // For example, an unstackable sword gets Min(2, 1) = 1 copy, while arrows always get
            // 20 so that shots can be counted.
            Bag.AddItem(prefab, shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ? 20 : System.Math.Min(2, shared.m_maxStackSize));
        }
    }

    /// <summary>Starts a run, claims the first starter card and empties the hands.</summary>
    void Arena(params string[] gear)
    {
        StartRun();
        Do("click CLAIM REWARD", "wait 1");
        // Unequipping after the starter claim means each test wears only what it sets up itself.
        Viking.UnequipAllItems();
        Give(gear);
    }

    /// <summary>Makes the next hand hold the card (and two others the pool offers) and opens it.</summary>
    string Offer(int id)
    {
        var pool = Mod.Combat.Pool();
        // The card must already be eligible; Offer only builds the hand and cannot add an id the
        // pool excludes.
        Assert.True(pool.Has(id));
        Mod.Progress.Pending++;
        // Raising Pending adds one hand, and Choices puts the wanted id first, then the first two
        // other weapon or defense ids. Escape opens the hand, and the returned screen text lets
        // the caller check it.
        Mod.Progress.Choices = new[] { id }.Concat(pool.Weapons.Concat(pool.Defense).Where(i => i != id).Take(2)).ToArray();
        return Do("key Escape", "screen");
    }

    [Fact]
    public void TrialFoodNeverRunsOutAndAFourthFoodReplacesTheChosenOne()
    {
        Arena("CookedMeat", "Honey", "Raspberry", "DeerStew");
        // Splitting on "Active" counts its occurrences: three foods give four pieces, hence the
        // minus one.
        Assert.Equal(3, Do("use CookedMeat", "use Honey", "use Raspberry", "screen").Split("Active").Length - 1);
        Do("wait 60");
        // After a minute every food still has 1200 s left and its full health value, so trial food
        // neither ticks down nor decays.
        Assert.All(Viking.GetFoods(), f => { Assert.Equal(1200f, f.m_time); Assert.Equal(f.m_item.m_shared.m_food, f.m_health); });
        Assert.Equal(65f, Viking.GetMaxHealth());
        Assert.Contains("Duration: No expiry", Do("hover Honey"));

        var hand = Do("use DeerStew", "screen");
        Assert.Contains("REPLACE A FOOD", hand);
        // Foods are listed in eating order with their HP and stamina, and REPLACE stays disabled
        // until one is picked.
        Assert.Contains("[Cooked meat 20 HP / 10 stamina]\n[Honey 10 HP / 20 stamina]\n[Raspberry", hand.Replace("\r", ""));
        Assert.Contains("[REPLACE] (disabled)", hand);
        Do("click Honey", "click REPLACE");
        Assert.Equal(new[] { "CookedMeat", "Raspberry", "DeerStew" }, Viking.GetFoods().Select(f => f.m_name));
        // One of the two stews was eaten by the replacement.
        Assert.Equal(1, Held("DeerStew").m_stack);
        Assert.DoesNotContain("REPLACE A FOOD", Do("screen"));
    }

    [Fact]
    public void AFoodAlreadyActiveIsRefusedAndCancellingAReplacementChangesNothing()
    {
        Arena("CookedMeat", "Honey", "Raspberry", "DeerStew");
        Do("use CookedMeat", "use CookedMeat", "use Honey", "use Raspberry");
        // The second CookedMeat was refused, so one of the two remains.
        Assert.Equal(1, Held("CookedMeat").m_stack);
        Assert.Contains("REPLACE A FOOD", Do("use DeerStew", "screen"));
        Assert.DoesNotContain("REPLACE A FOOD", Do("click CANCEL", "screen"));
        Assert.Equal(new[] { "CookedMeat", "Honey", "Raspberry" }, Viking.GetFoods().Select(f => f.m_name));
        // Cancelling eats nothing, so both stews remain.
        Assert.Equal(2, Held("DeerStew").m_stack);
    }

    [Fact]
    public void InARunBowsKeepTheirArrowsAndWeaponsTheirDurability()
    {
        Arena("Bow", "ArrowWood", "KnifeFlint");
        int arrows = Held("ArrowWood").m_stack;
        Do("use Bow", "attack", "attack", "attack");
        // Three shots leave both the arrow stack and the bow's durability unchanged.
        Assert.Equal(arrows, Held("ArrowWood").m_stack);
        var bow = Viking.GetCurrentWeapon();
        Assert.Equal(bow.GetMaxDurability(), bow.m_durability);
        Do("use KnifeFlint", "attack", "attack");
        var knife = Viking.GetCurrentWeapon();
        Assert.Equal(knife.GetMaxDurability(), knife.m_durability);
    }

    [Fact]
    public void OutsideATrialBowsUseArrowsAndWeaponsWear()
    {
        Do("click Start Game", "click New World", "click Start", "wait 3");
        Assert.False(Mod.Active);
        Give("Bow", "ArrowWood");
        // Native rules apply here: two shots take the bow from 100 to 98 durability and the arrows
        // from 20 to 18.
        Assert.Contains("durability 98/100", Do("use Bow", "attack", "attack", "inventory"));
        Assert.Equal(18, Held("ArrowWood").m_stack);
    }

    [Fact]
    public void TheArrowCardGivesTheStagesArrowIntoTheActiveArrowSlot()
    {
        Arena("Bow");
        Mod.Progress.EnterStage(1);
        Assert.Contains("[Arrow fire", Offer(-15));
        Do("click Arrow fire", "click CLAIM REWARD", "wait 1");
        var arrow = Held("ArrowFire");
        Assert.Same(arrow, Viking.GetAmmoItem());
        // The active-arrow cell is column 4 of row GetHeight, one row below the bag. This matches
        // the strip order Head, Chest, Legs, Cape, Active arrow in columns 0 to 4.
        Assert.Equal(new Vector2i(4, Bag.GetHeight()), arrow.m_gridPos);
    }

    [Fact]
    public void TheInventoryShowsAnEquipmentStripThatWornArmourMovesInto()
    {
        Arena("HelmetBronze", "ArmorBronzeChest");
        var view = Do("key Tab", "screen").Replace("\r", "");
        // The strip lists its five cells in this order, and crafting is hidden in the run
        // inventory.
        Assert.Contains("EQUIPMENT\nHead\n[Head]\nChest\n[Chest]\nLegs\n[Legs]\nCape\n[Cape]\nActive arrow\n[Active arrow]", view);
        Assert.DoesNotContain("Craft", view);
        int free = Bag.GetEmptySlots();

        Do("click Helmet bronze", "click Head", "wait 0.2");
        var helmet = Held("HelmetBronze");
        Assert.True(helmet.m_equipped);
        Assert.Equal(new Vector2i(0, Bag.GetHeight()), helmet.m_gridPos);
        Assert.Equal("0", helmet.m_customData["OdinsTrials.EquipmentSlot"]);
        // Equipping takes the helmet out of the bag grid, so free slots rise by one, and custom
        // data records strip cell 0.
        Assert.Equal(free + 1, Bag.GetEmptySlots());
        Assert.Contains("Head\n[Helmet bronze 1]", Do("screen").Replace("\r", ""));

        // Chest armour dropped on the Head cell is refused.
        Assert.Contains("Use the matching equipment slot.", Do("click Armor bronze chest", "click Helmet bronze"));
        // The first empty cell in row-major order over the 8 by 4 bag is where the unequipped
        // helmet must return.
        var first = Enumerable.Range(0, 32).Select(n => new Vector2i(n % 8, n / 8)).First(c => Bag.GetItemAt(c.x, c.y) == null);
        Do("key Escape", "use HelmetBronze");
        Assert.False(helmet.m_equipped);
        Assert.Equal(first, helmet.m_gridPos);
        Assert.False(helmet.m_customData.ContainsKey("OdinsTrials.EquipmentSlot"));
    }

    [Fact]
    public void InARunArmourLosesItsNativeBonusesAndGetsThemBackAfter()
    {
        Arena("HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide");
        Do("use HelmetBronze", "use ArmorBronzeChest", "use ArmorBronzeLegs", "use CapeDeerHide");
        // During a run, worn armour adds no status effects, damage modifiers or movement modifier.
        // The helmet's armour rises from 8 to 18, and the bronze set raises Swords to 10.
        Assert.Empty(Viking.GetSEMan().GetStatusEffects());
        Assert.Empty(Held("ArmorBronzeChest").m_shared.m_damageModifiers);
        Assert.Equal(0f, Viking.GetEquipmentModifier(0));
        Assert.Equal(18f, Held("HelmetBronze").GetArmor());
        Assert.Equal(10f, Viking.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        Assert.Contains("Full set: +10 Sword, Mace and Atgeir", Do("hover HelmetBronze"));
        Assert.Contains("-3% stamina usage", Do("hover CapeDeerHide"));

        Do("wait 10");
        float stamina = Viking.GetStamina();
        Do("attack");
        // The cape's 3% cuts an 8-stamina attack to 8 × 0.97 = 7.76.
        Assert.Equal(stamina - 8f * .97f, Viking.GetStamina(), 3);

        Do("key Escape", "click End Survival");
        Assert.False(Mod.Active);
        // After End Survival the cape and set effects return, the movement modifier is back to
        // −0.15, helmet armour falls to 8 and the set's skill bonus is gone.
        Assert.Equal(new[] { "CapeWarmth", "SetEffect_Bronze" }, Viking.GetSEMan().GetStatusEffects().Select(s => s.name.Replace("(Clone)", "")).OrderBy(n => n));
        Assert.NotEmpty(Held("ArmorBronzeChest").m_shared.m_damageModifiers);
        Assert.Equal(-.15f, Viking.GetEquipmentModifier(0), 3);
        Assert.Equal(8f, Held("HelmetBronze").GetArmor());
        Assert.Equal(0f, Viking.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
    }

    [Fact]
    public void AWornPieceIsReplacedInItsStripCellByTheNextStagesPiece()
    {
        Arena("HelmetLeather");
        Do("use HelmetLeather");
        Held("HelmetLeather").m_quality = 3;
        Mod.Progress.EnterStage(2);
        Assert.Contains("[Helmet berserker hood", Offer(ArmorPlan.Id(2, 3, false)));
        Do("click Helmet berserker hood", "click CLAIM REWARD", "wait 1");
        var hood = Held("HelmetBerserkerHood");
        // The hood takes over the worn helmet's strip cell 0 and its quality 3, and the leather
        // helmet is removed.
        Assert.True(hood.m_equipped);
        Assert.Equal(new Vector2i(0, Bag.GetHeight()), hood.m_gridPos);
        Assert.Equal(3, hood.m_quality);
        Assert.Null(Held("HelmetLeather"));
    }

    [Fact]
    public void AFullLeatherSetWidensTheBloodstonePickupAndHealsOnPickup()
    {
        Arena("HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "SwordIron");
        Do("use HelmetLeather", "use ArmorLeatherChest", "use ArmorLeatherLegs", "use SwordIron");
        Assert.Contains("+15% pickup radius\nLeather set: pickups restore 2 HP / 2 stamina", Do("hover HelmetLeather").Replace("\r", ""));
        var creature = WaitForCreature();
        // On the arena side of it, beyond the plain 2.8 m pickup radius, within the helmet's 3.22 m
        // and out of the creature's reach.
        var at = creature.transform.position + (ArenaFloor.Center - creature.transform.position).normalized * 3.1f;
        Do(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", at.x, at.z));
        float health = Viking.GetHealth();
        // At most five swings, stopping once the creature is gone.
        for (int i = 0; i < 5 && creature; i++) Do("attack");
        Do("wait 1");
        Assert.True(Mod.Progress.Xp > 0 || Mod.Progress.Level > 1);
        // Xp or Level shows that a Bloodstone was collected, and exactly 2 extra HP shows the
        // leather pickup heal applied once.
        Assert.Equal(health + 2f, Viking.GetHealth());
    }

    [Fact]
    public void AWeaponEquipAskedForDuringAnAttackHappensWhenItEnds()
    {
        Arena("SpearFlint");
        Do("use SpearFlint");
        Mod.Progress.EnterStage(1);
        // The attack starts before the claim. The bronze spear is then held but unequipped while
        // InAttack holds, and equipped within a second of the attack ending.
        Assert.True(Viking.StartAttack(null, false));
        Assert.Contains("[Spear bronze]", Offer(WeaponPlan.NewId(1, 3)));
        Do("click Spear bronze", "click CLAIM REWARD");
        var bronze = Held("SpearBronze");
        Assert.False(bronze.m_equipped);
        Assert.True(Viking.InAttack());
        Do("wait 1");
        Assert.False(Viking.InAttack());
        Assert.True(bronze.m_equipped);
    }

    [Fact]
    public void TheirOwnThrownSpearInTheArenaBlocksAFreshSpear()
    {
        Arena("SpearFlint");
        // Only one flint spear is kept, so throwing it leaves none in the bag.
        foreach (var spear in Bag.GetAllItems().Where(i => i.m_shared.m_name == "Spear flint").Skip(1).ToArray()) Bag.RemoveItem(spear);
        int fresh = WeaponPlan.NewId(0, 3);
        Do("use SpearFlint", "attack secondary", "wait 2");
        Assert.Null(Held("SpearFlint"));
        // While the thrown spear lies in the world, the fresh stage-0 spear card is withheld.
        // Destroying that drop makes the card eligible within 0.1 s.
        Assert.False(Mod.Combat.Pool().Has(fresh));
        ZNetScene.instance.Destroy(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).First(d => d.m_itemData.m_shared.m_name == "Spear flint").gameObject);
        Do("wait 0.1");
        Assert.True(Mod.Combat.Pool().Has(fresh));
    }

    [Fact]
    public void TrialWeaponsKeepMaxQualityTenAfterAReload()
    {
        Arena();
        Assert.Contains("Q1/10", Do("inventory"));
        // A save, logout and continue round trip must keep the Q1/10 maximum quality.
        Do("key Escape", "click Save Run", "click Logout", "wait 3", "click Continue Trials", "wait 5", "click Resume Trials", "wait 1");
        Assert.True(Mod.Active);
        Assert.Contains("Q1/10", Do("inventory"));
    }
}
