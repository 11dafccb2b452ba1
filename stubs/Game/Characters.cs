// Stand-in for the game's characters: health, damage and death (Character), equipment and attacks
// (Humanoid, Attack, Projectile), the player (food, stamina, teleporting, saving), creature minds that
// strike what stands in reach (BaseAI, MonsterAI), and the world objects they use: portals, altars,
// building pieces. Creatures stand where they spawn; nothing here moves them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, MountainMonsters, PlainsMonsters, MistlandsMonsters, Boss }
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_tamed;
    public float m_health = 10;
    public EffectList m_deathEffects = new EffectList();
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected float m_maxAirAltitude;
    float m_maxHealth, m_currentHealth, m_staggerDamage, m_staggerTimer, m_lavaHeat, m_fallSpeed;
    HitData m_lastHit;
    int m_level = 1;
    protected bool m_dead, m_onGround;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        m_currentHealth = m_maxHealth = m_health;
        m_maxAirAltitude = transform.position.y;
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;

    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0, m_maxHealth);
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; m_currentHealth = Math.Min(m_currentHealth, health); }
    /// <summary>
    /// Here showText is ignored and nothing is shown; the game's Heal shows the healed amount as
    /// floating text when showText is set.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(m_currentHealth + hp);
    public int GetLevel() => m_level;
    /// <summary>Each level adds the base health again; the character is healed to full.</summary>
    public void SetLevel(int level) { m_level = level; m_currentHealth = m_maxHealth = m_health * level; }
    public bool IsDead() => m_dead;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsStaggering() => m_staggerTimer > 0;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.4f;
    /// <summary>
    /// Always false in this stub, so no hit is ever dodged, whereas in the game the player is
    /// invincible for part of a dodge.
    /// </summary>
    public virtual bool IsDodgeInvincible() => false;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c ? c.radius : .5f; }
    public SEMan GetSEMan() => m_seman;
    public Skills GetSkills() => GetComponent<Skills>();
    public virtual float GetBodyArmor() => 0;
    public virtual bool HaveStamina(float amount = 0) => true;
    public virtual void UseStamina(float stamina) { }

    /// <summary>A hit from anyone: delivered to the character's owner, here at once.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid() && !m_dead) RPC_Damage(ZNet.GetUID(), hit);
    }

    void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        if (this is Humanoid self && hit.m_blockable) self.BlockAttack(hit, hit.GetAttacker());
        float armor = GetBodyArmor();
        // Armor here scales every damage by 50 / (50 + armor), so 50 armor halves a hit. The game
        // instead takes armor off the damage, leaving damage minus armor while armor is under half
        // the damage.
        if (armor > 0) hit.m_damage.Modify(50f / (50f + armor));
        AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>
    /// The text, effect and modifier arguments are ignored in this stub; the game uses them to show
    /// damage numbers and hit effects.
    /// </summary>
    void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (m_dead) return;
        m_lastHit = hit;
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0) { m_currentHealth = 0; OnDeath(); }
    }

    /// <summary>Damage adds up to a stagger at 40 % of the maximum health.</summary>
    bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < m_maxHealth * .4f) return false;
        m_staggerDamage = 0; m_staggerTimer = 1f;
        return true;
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Standing in lava burns: 10 fire damage a second.</summary>
    void UpdateLava(float dt)
    {
        if (m_dead || Heightmap.GetLava(transform.position) < .5f) { m_lavaHeat = 0; return; }
        if ((m_lavaHeat += dt) < 1f) return;
        m_lavaHeat = 0;
        var hit = new HitData { m_blockable = false };
        hit.m_damage.m_fire = 10;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0) return;
        m_seman.Update(dt);
        m_staggerTimer -= dt;
        UpdateLava(dt);
    }

    protected virtual bool Frozen => false;

    /// <summary>Falls onto whatever is below: the terrain or a box collider's top. A fall of over 4 m hurts players.</summary>
    void FixedUpdate()
    {
        if (Frozen || m_dead) return;
        var p = transform.position;
        float? terrain = ZoneSystem.instance ? ZoneSystem.instance.TerrainHeight(p) : null;
        if (terrain == null) return;
        float ground = terrain.Value;
        if (Physics.Raycast(p + Vector3.up * .5f, Vector3.down, out RaycastHit hit, 50f, ~0, QueryTriggerInteraction.Ignore)) ground = Math.Max(ground, hit.point.y);
        if (p.y > ground + .01f)
        {
            m_fallSpeed += 20f * Time.fixedDeltaTime;
            p.y = Math.Max(ground, p.y - m_fallSpeed * Time.fixedDeltaTime);
            m_onGround = false;
            m_maxAirAltitude = Math.Max(m_maxAirAltitude, transform.position.y);
        }
        if (p.y <= ground + .01f)
        {
            p.y = Math.Max(p.y, ground);
            float fall = m_maxAirAltitude - p.y;
            if (!m_onGround && fall > 4f && IsPlayer())
            {
                var hurt = new HitData { m_blockable = false };
                hurt.m_damage.m_damage = (fall - 4f) * 8f;
                ApplyDamage(hurt, true, true, HitData.DamageModifier.Normal);
            }
            m_onGround = true; m_fallSpeed = 0; m_maxAirAltitude = p.y;
        }
        transform.position = p;
        var body = GetComponent<Rigidbody>();
        if (body) body.linearVelocity = new Vector3(0, -m_fallSpeed, 0);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop.ItemData m_unarmedWeapon = new ItemDrop.ItemData();
    protected Inventory m_inventory;
    ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_ammoItem, m_utilityItem;
    protected Attack m_currentAttack;
    bool m_currentAttackIsSecondary;
    float m_blockTimer = -1;
    readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (m_nview && m_nview.IsOwner()) GiveDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;

    void GiveDefaultItems()
    {
        foreach (var prefab in m_defaultItems) GiveDefaultItem(prefab);
        var weapons = m_randomWeapon.Where(w => w).ToArray();
        if (weapons.Length > 0) GiveDefaultItem(weapons[UnityEngine.Random.Range(0, weapons.Length)]);
    }
    void GiveDefaultItem(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    IEnumerable<ItemDrop.ItemData> Worn() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_ammoItem, m_utilityItem }.Where(i => i != null);
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Worn().Contains(item);
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool InAttack() => m_currentAttack != null;
    public virtual bool InDodge() => false;
    public override float GetBodyArmor() => Worn().Where(i => i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield).Sum(i => i.GetArmor());

    static bool Hand(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    static bool BothHands(ItemDrop.ItemData item) => item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon);

    /// <summary>Puts the item in its slot. Weapons and shields can't be changed during an attack.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || InAttack() && Hand(item)) return false;
        if (IsItemEquiped(item)) return true;
        var type = item.m_shared.m_itemType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (BothHands(m_rightItem)) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false); m_leftItem = item; m_blockTimer = 0; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) { m_leftItem = null; m_blockTimer = -1; }
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupEquipment();
        UpdateEquipmentStatusEffects();
    }

    public void UnequipAllItems() { foreach (var item in Worn().ToArray()) UnequipItem(item, false); }

    /// <summary>Keeps the slots and the items' equipped marks in step with the inventory.</summary>
    void SetupEquipment()
    {
        foreach (var item in Worn().ToArray()) if (!m_inventory.ContainsItem(item)) UnequipItem(item, false);
        foreach (var item in m_inventory.GetAllItems()) item.m_equipped = IsItemEquiped(item);
    }

    /// <summary>Worn items' equip effects, and set effects of sets worn in full.</summary>
    void UpdateEquipmentStatusEffects()
    {
        var wanted = Worn().Select(i => i.m_shared.m_equipStatusEffect).Where(s => s)
            .Concat(Worn().Where(i => i.m_shared.m_setName != "" && i.m_shared.m_setStatusEffect)
                .GroupBy(i => i.m_shared.m_setName).Where(g => g.Count() >= g.First().m_shared.m_setSize)
                .Select(g => g.First().m_shared.m_setStatusEffect)).Distinct().ToList();
        foreach (var old in m_equipmentStatusEffects.Where(o => !wanted.Any(w => w.NameHash() == o.NameHash())))
        {
            var live = m_seman.GetStatusEffect(old.NameHash());
            if (live) m_seman.RemoveStatusEffect(live, true);
        }
        foreach (var effect in wanted) m_seman.AddStatusEffect(effect);
        m_equipmentStatusEffects.Clear(); m_equipmentStatusEffects.AddRange(wanted);
    }

    /// <summary>A right-click on an item: eat or drink it, or put it on or off.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) { if (this is Player p) p.ConsumeItem(inventory, item, false); }
        else if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item) || item.m_stack < amount) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward * .7f + Vector3.up * .5f, transform.rotation);
        if (!drop) return false;
        drop.m_autoPickup = false;
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// Here autoequip and autoPickupDelay are ignored and a picked-up item is never equipped, while
    /// the game can equip it on pickup.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        var item = drop.m_itemData.Clone();
        if (!item.m_dropPrefab && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.PrefabName(go));
        if (!m_inventory.AddItem(item)) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }

    /// <summary>Starts an attack with the weapon in hand, aimed at the target.</summary>
    public bool StartAttack(Character target, bool secondary)
    {
        if (InAttack() || m_dead) return false;
        var weapon = GetCurrentWeapon();
        var plan = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (plan == null) return false;
        if (target) transform.rotation = Quaternion.LookRotation(new Vector3(target.transform.position.x - transform.position.x, 0, target.transform.position.z - transform.position.z));
        var attack = plan.Clone();
        if (!attack.Start(this, weapon, target)) return false;
        m_currentAttack = attack; m_currentAttackIsSecondary = secondary;
        return true;
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (dt <= 0) return;
        if (m_blockTimer >= 0) m_blockTimer += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack != null && m_currentAttack.IsDone()) m_currentAttack = null;
        }
        foreach (var item in Worn().Where(i => i.m_shared.m_useDurability && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch).ToArray())
            DrainEquipedItemDurability(item, dt);
    }

    void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= item.m_shared.m_durabilityDrain * dt;
        if (item.m_durability <= 0) item.m_durability = 0;
    }

    /// <summary>A raised shield takes the hit: its block power is taken off the damage.</summary>
    internal bool BlockAttack(HitData hit, Character attacker)
    {
        var shield = m_leftItem;
        if (shield == null || !HaveStamina(10)) return false;
        hit.BlockDamage(shield.GetBlockPower());
        UseStamina(10);
        if (shield.m_shared.m_useDurability) shield.m_durability -= shield.m_shared.m_useDurabilityDrain;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25, m_baseStamina = 50, m_dodgeStaminaUse = 10;
    float m_stamina = 50, m_maxStamina = 50, m_eitr;
    float m_staminaRegenTimer, m_eitrRegenTimer, m_foodRegenTimer, m_foodUpdateTimer, m_timeSinceDeath, m_guardianPowerCooldown;
    readonly List<Food> m_foods = new List<Food>();
    long m_playerID;
    string m_playerName = "";
    bool m_teleporting, m_teleported;
    float m_teleportTimer;
    internal float m_introTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy()
    {
        base.OnDestroy(); s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => p && Vector3.Distance(p.transform.position, point) < range);
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; m_nview?.GetZDO()?.Set(ZDOVars.s_playerID, id); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public List<Food> GetFoods() => m_foods;
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        // Any food with the same name blocks eating in this stub; the game lets the same food be
        // eaten again once its remaining time runs low.
        if (m_foods.Any(f => f.m_item.m_shared.m_name == item.m_shared.m_name)) { if (showMessages) Message(MessageHud.MessageType.Center, "You can't eat that now."); return false; }
        if (m_foods.Count >= 3) { if (showMessages) Message(MessageHud.MessageType.Center, "You are too full to eat more."); return false; }
        return true;
    }
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr,
        });
        UpdateFood(0f, true);
        return true;
    }
    /// <summary>Eats a food or drinks a mead; one item of the stack is used.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_food > 0) { if (!CanEat(item, true) || !EatFood(item)) return false; }
        else if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        else return false;
        inventory.RemoveItem(item, 1);
        return true;
    }
    /// <summary>Counts the foods' time down; a food gives less as its time runs out, and none at the end.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (var food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0) { m_foods.Remove(food); continue; }
            float left = Mathf.Clamp01(food.m_time / Math.Max(1f, food.m_item.m_shared.m_foodBurnTime));
            food.m_health = food.m_item.m_shared.m_food * left;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * left;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * left;
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Math.Min(m_stamina, m_maxStamina);
    }
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP + m_foods.Sum(f => f.m_health);
        stamina = m_baseStamina + m_foods.Sum(f => f.m_stamina);
        eitr = m_foods.Sum(f => f.m_eitr);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public override bool HaveStamina(float amount = 0) => m_stamina >= amount;
    public override void UseStamina(float stamina)
    {
        m_stamina = Math.Max(0, m_stamina - stamina * Game.m_staminaRate);
        m_staminaRegenTimer = 1f;
    }
    public void AddStamina(float v) => m_stamina = Math.Min(m_maxStamina, m_stamina + v);
    /// <summary>Index 0 is movement speed: the sum of the worn items' movement modifiers.</summary>
    public float GetEquipmentModifier(int index) => index == 0 ? GetInventory().GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_shared.m_movementModifier) : 0f;

    public float GetDodgeStaminaUse() => m_dodgeStaminaUse;
    /// <summary>
    /// An empty body in this stub, so the player never dodges, unlike in the game.
    /// </summary>
    void UpdateDodge(float dt) { }

    public bool InIntro() => m_introTimer > 0;
    /// <summary>
    /// InCutscene, IsAttached and InBed always return false in this stub; in the game they follow
    /// the player's state, such as sitting attached to a chair or ship, or lying in a bed.
    /// </summary>
    public bool InCutscene() => false;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => false;
    public bool InBed() => false;
    /// <summary>Dungeons and other interiors lie far above the world.</summary>
    public bool InInterior() => transform.position.y > 3000f;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    protected override bool Frozen => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_dead) return false;
        m_teleporting = true; m_teleported = false; m_teleportTimer = 0;
        m_teleportTargetPos = pos; m_teleportTargetRot = rot;
        return true;
    }
    /// <summary>A second after starting the player is moved (no fall: heights count from where he lands); the trip ends once the area there has loaded.</summary>
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (!m_teleported && m_teleportTimer > 1f)
        {
            m_teleported = true;
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_maxAirAltitude = m_teleportTargetPos.y;
            if (ZNet.instance) ZNet.instance.SetReferencePosition(m_teleportTargetPos);
        }
        if (m_teleported && m_teleportTimer > 2f && ZNetScene.instance && ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) m_teleporting = false;
    }

    /// <summary>Drops that weren't dropped by the player are picked up within 1.5 m.</summary>
    void AutoPickup()
    {
        foreach (var drop in ItemDrop.s_instances.ToArray())
            if (drop.gameObject.activeInHierarchy && drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position) < 1.5f && Pickup(drop.gameObject))
                Message(MessageHud.MessageType.TopLeft, "Picked up " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (this != m_localPlayer || dt <= 0) return;
        m_introTimer -= dt;
        UpdateTeleport(dt);
        if (m_dead) { m_timeSinceDeath += dt; return; }
        if ((m_foodUpdateTimer += dt) >= 1f) { m_foodUpdateTimer = 0; UpdateFood(1f, false); }
        if ((m_staminaRegenTimer -= dt) <= 0) AddStamina(6f * dt * m_seman.StaminaRegenMultiplier());
        UpdateDodge(dt);
        AutoPickup();
    }

    protected override void OnDeath()
    {
        m_dead = true;
        m_timeSinceDeath = 0;
        UnequipAllItems();
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab) Object.Instantiate(prefab, transform.position, transform.rotation).GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        m_foods.Clear();
        Message(MessageHud.MessageType.Center, "You died.");
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(GetMaxHealth()); pkg.Write(GetHealth()); pkg.Write(m_stamina); pkg.Write(m_eitr);
        m_inventory.Save(pkg);
        pkg.Write(m_foods.Count);
        foreach (var f in m_foods) { pkg.Write(f.m_name); pkg.Write(f.m_time); }
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        var skills = GetSkills(); var data = new ZPackage(); if (skills) skills.Save(data); pkg.Write(data);
    }
    public void Load(ZPackage pkg)
    {
        float max = pkg.ReadSingle(), health = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle(); m_eitr = pkg.ReadSingle();
        UnequipAllItems();
        m_inventory.Load(pkg);
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToArray()) { item.m_equipped = false; EquipItem(item, false); }
        m_foods.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString(); float time = pkg.ReadSingle();
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab) m_foods.Add(new Food { m_name = name, m_item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(), m_time = time });
        }
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        var skills = GetSkills(); var data = pkg.ReadPackage(); if (skills && data.Size() > 0) skills.Load(data);
        UpdateFood(0f, true);
        SetMaxHealth(Math.Max(max, GetMaxHealth()));
        SetHealth(health);
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public float m_attackStamina = 8f, m_attackRange = 2.5f, m_attackDuration = .6f, m_hitTime = .3f, m_projectileVel = 40f;
    /// <summary>Throwing attacks send the weapon itself.</summary>
    public bool m_throwWeapon;
    public GameObject m_attackProjectile;
    [NonSerialized] float m_attackDrawPercentage;
    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon, m_ammoItem;
    [NonSerialized] Character m_target;
    [NonSerialized] float m_time;
    [NonSerialized] bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_time >= m_attackDuration;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character; m_weapon = weapon; m_target = target;
        if (!character.HaveStamina(GetAttackStamina())) return false;
        m_attackDrawPercentage = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? 1f : 0f;
        return true;
    }

    /// <summary>Stamina is paid at once; the hit lands at the attack's hit time.</summary>
    public void Update(float dt)
    {
        if (m_time == 0) m_character.UseStamina(GetAttackStamina());
        m_time += dt;
        if (m_triggered || m_time < m_hitTime) return;
        m_triggered = true;
        switch (m_attackType)
        {
            case AttackType.Projectile: case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.None: DoNonAttack(); break;
            default: DoMeleeAttack(); break;
        }
    }

    public float GetAttackStamina() => m_attackStamina;

    HitData Hit(Character target)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType };
        hit.m_point = target ? target.transform.position : m_character.transform.position;
        hit.m_dir = m_character.transform.forward;
        hit.SetAttacker(m_character);
        return hit;
    }

    void DoMeleeAttack()
    {
        if (!BaseAI.InReach(m_character, m_target, m_attackRange)) m_target = BaseAI.NearestEnemy(m_character, m_attackRange);
        if (m_target) { m_target.Damage(Hit(m_target)); m_character.GetSkills()?.RaiseSkill(m_weapon.m_shared.m_skillType); }
        else
        {
            var piece = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .FirstOrDefault(w => Vector3.Distance(w.transform.position, m_character.transform.position) <= m_attackRange + 1f);
            if (piece) piece.Damage(Hit(null));
        }
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    }

    void DoAreaAttack()
    {
        foreach (var c in Character.GetAllCharacters().Where(c => BaseAI.InReach(m_character, c, m_attackRange)).ToArray()) c.Damage(Hit(c));
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    }

    void DoNonAttack()
    {
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    }

    void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out m_ammoItem)) { (m_character as Player)?.Message(MessageHud.MessageType.Center, "No ammo."); return; }
        FireProjectileBurst();
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    }

    /// <summary>Takes one arrow of the weapon's ammo type, equipping a stack when none is.</summary>
    bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        var inventory = m_character.GetInventory();
        if (m_throwWeapon)
        {
            ammoItem = m_weapon;
            m_character.UnequipItem(m_weapon, false);
            return inventory.RemoveItem(m_weapon);
        }
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = m_character.GetAmmoItem();
        if (ammoItem == null || ammoItem.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType || !inventory.ContainsItem(ammoItem))
        {
            ammoItem = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType);
            if (ammoItem == null) return false;
            m_character.EquipItem(ammoItem, false);
        }
        return inventory.RemoveItem(ammoItem, 1);
    }

    void FireProjectileBurst()
    {
        var origin = m_character.transform.position + Vector3.up * 1.5f + m_character.transform.forward * .5f;
        var aim = m_target ? m_target.transform.position + Vector3.up : origin + m_character.transform.forward * 30f;
        var direction = (aim - origin).normalized;
        var prefab = m_attackProjectile ? m_attackProjectile : ZNetScene.instance.GetPrefab("projectile");
        var projectile = Object.Instantiate(prefab, origin, Quaternion.LookRotation(direction)).GetComponent<Projectile>();
        var hit = Hit(m_target);
        hit.m_ranged = true;
        if (m_ammoItem != null && m_ammoItem != m_weapon) hit.m_damage = hit.m_damage.Add(m_ammoItem.GetDamage(), 1);
        projectile.Setup(m_character, direction * m_projectileVel, 10f, hit, m_weapon, m_ammoItem);
    }
}

/// <summary>A shot in flight: it hits the first character on its path, or the ground.</summary>
public class Projectile : MonoBehaviour
{
    public ItemDrop.ItemData m_spawnItem;
    bool m_didHit;
    Character m_owner, m_victim;
    Vector3 m_vel;
    HitData m_damage;
    float m_ttl = 5f;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_damage = hitData;
        if (ammo != null && ammo == item) m_spawnItem = item;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (m_didHit || dt <= 0 || m_damage == null) return;
        Vector3 from = transform.position, to = from + m_vel * dt;
        m_vel.y -= 5f * dt;
        m_victim = Character.GetAllCharacters().Where(c => c && c != m_owner && !c.IsDead() && Near(c.transform.position + Vector3.up, from, to) < 1f + c.GetRadius())
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
        float? ground = ZoneSystem.instance ? ZoneSystem.instance.TerrainHeight(to) : null;
        transform.position = to;
        if (m_victim) OnHit(null, m_victim.transform.position + Vector3.up, false, -m_vel.normalized);
        else if (ground.HasValue && to.y <= ground.Value) OnHit(null, new Vector3(to.x, ground.Value, to.z), false, Vector3.up);
        else if ((m_ttl -= dt) <= 0) ZNetScene.instance.Destroy(gameObject);
    }

    static float Near(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a; float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
        return Vector3.Distance(p, a + ab * t);
    }

    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_victim) { m_damage.m_point = hitPoint; m_damage.m_dir = m_vel.normalized; m_victim.Damage(m_damage); }
        m_didHit = true;
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, new Vector3(hitPoint.x, (ZoneSystem.instance?.TerrainHeight(hitPoint) ?? hitPoint.y) + .2f, hitPoint.z), Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected bool m_huntPlayer, m_alerted, m_patrol;
    protected Vector3 m_patrolPoint;
    protected virtual void Awake() => m_character = GetComponent<Character>();
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public void Alert() => m_alerted = true;
    public void SetPatrolPoint() => SetPatrolPoint(transform.position);
    public void SetPatrolPoint(Vector3 point) { m_patrol = true; m_patrolPoint = point; }
    /// <summary>Characters of different factions are enemies; tamed creatures side with players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        var fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        var fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
    /// <summary>A living enemy within reach of the character, measured between their edges.</summary>
    internal static bool InReach(Character self, Character c, float reach) => c && !c.IsDead() && IsEnemy(self, c) &&
        Vector3.Distance(c.transform.position, self.transform.position) <= reach + c.GetRadius() + self.GetRadius();
    internal static Character NearestEnemy(Character self, float reach) => Character.GetAllCharacters().Where(c => InReach(self, c, reach))
        .OrderBy(c => Vector3.Distance(c.transform.position, self.transform.position)).FirstOrDefault();
}

/// <summary>A creature strikes the nearest enemy within its reach every two seconds.</summary>
public class MonsterAI : BaseAI
{
    public float m_attackInterval = 2f;
    float m_attackTimer;
    void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0 || !(m_character is Humanoid self) || self.IsDead()) return;
        if ((m_attackTimer -= dt) > 0) return;
        var reach = self.GetCurrentWeapon().m_shared.m_attack?.m_attackRange ?? 2f;
        var target = NearestEnemy(self, reach);
        if (target && self.StartAttack(target, false)) m_attackTimer = m_attackInterval;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, Wolf, BigFish, GoblinBruteSize, HumanoidBig }
    public static Pathfinding instance;
    void Awake() => instance = this;
    /// <summary>Walking is possible between two points on loaded ground.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) =>
        ZoneSystem.instance && ZoneSystem.instance.TerrainHeight(from).HasValue && ZoneSystem.instance.TerrainHeight(to).HasValue;
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, NoMonsters = 8 }
    public Type m_type;
    public float m_radius = 10f;
    static readonly List<EffectArea> s_all = new List<EffectArea>();
    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);
    public static bool IsPointInsideNoMonsterArea(Vector3 p) =>
        s_all.Any(e => e && (e.m_type & Type.NoMonsters) != 0 && Vector3.Distance(e.transform.position, p) < e.m_radius);
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100;
    float m_currentHealth;
    void Awake() => m_currentHealth = m_health;
    public void Damage(HitData hit) => ApplyDamage(hit.GetTotalDamage());
    /// <summary>Takes the damage off the piece's health; a piece at zero breaks.</summary>
    public bool ApplyDamage(float damage)
    {
        if (m_currentHealth <= 0) return false;
        m_currentHealth -= damage;
        if (m_currentHealth <= 0 && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class LocationProxy : MonoBehaviour { }

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "Mystical altar";
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems = 2;
    public float m_spawnBossDelay = 1f, m_spawnOffset = 8f;
    ZNetView m_nview;
    void Awake() => m_nview = GetComponentInParent<ZNetView>();
    string ItemName => m_bossItem ? Localization.instance.Localize(m_bossItem.m_itemData.m_shared.m_name) : "";
    public string GetHoverText() => m_name + "\n[E] Offer " + m_bossItems + " " + ItemName;
    public bool Interact(Humanoid user, bool hold, bool alt) { (user as Player)?.Message(MessageHud.MessageType.Center, "Offer " + m_bossItems + " " + ItemName + "."); return false; }
    /// <summary>Enough of the right offering calls the boss after a delay.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var player = user as Player;
        if (!m_bossItem || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) { player?.Message(MessageHud.MessageType.Center, "It doesn't fit."); return false; }
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) { player?.Message(MessageHud.MessageType.Center, "I need " + m_bossItems + " " + ItemName + "."); return true; }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        player?.Message(MessageHud.MessageType.Center, "The ground shakes.");
        Invoke("DelayedSpawnBoss", m_spawnBossDelay);
        return true;
    }
    void DelayedSpawnBoss()
    {
        var boss = Object.Instantiate(m_bossPrefab, transform.position + transform.forward * m_spawnOffset, transform.rotation);
        var ai = boss.GetComponent<BaseAI>();
        if (ai) ai.SetPatrolPoint();
    }
}

/// <summary>A portal sends a player who steps in to the portal with the same tag.</summary>
public class TeleportWorld : MonoBehaviour
{
    public float m_activationRange = 1.5f;
    ZNetView m_nview;
    bool m_inside;
    void Awake() => m_nview = GetComponent<ZNetView>();
    string Tag => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : "";
    ZDO Target() => !m_nview || !m_nview.IsValid() ? null : ZDOMan.instance.All().FirstOrDefault(z => z != m_nview.GetZDO() &&
        z.GetPrefab() == m_nview.GetZDO().GetPrefab() && z.GetString("tag") == Tag);
    public bool HaveTarget() => Target() != null;
    public bool TargetFound() => HaveTarget();
    public string GetHoverText() => "Portal \"" + Tag + "\"" + (HaveTarget() ? " (connected)" : "") + "\n[E] Set tag";
    /// <summary>
    /// Here only a message is shown; the game's portal opens a text input for setting its tag
    /// instead.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        (human as Player)?.Message(MessageHud.MessageType.Center, HaveTarget() ? "Step in to travel." : "No portal with this tag.");
        return true;
    }
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        var target = Target();
        player.TeleportTo(target.GetPosition() + target.GetRotation() * Vector3.forward * 2f + Vector3.up * .5f, target.GetRotation(), true);
    }
    void Update()
    {
        var player = Player.m_localPlayer;
        bool inside = player && !player.IsTeleporting() && Vector3.Distance(player.transform.position, transform.position) < m_activationRange;
        if (inside && !m_inside) Teleport(player);
        m_inside = inside;
    }
}

/// <summary>Clears mist within its force field's range.</summary>
public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
    static readonly List<Demister> s_all = new List<Demister>();
    void OnEnable() => s_all.Add(this);
    void OnDisable() => s_all.Remove(this);
    internal static bool Clears(Vector3 p) => s_all.Any(d => d && d.m_forceField && Vector3.Distance(d.transform.position, p) < d.m_forceField.endRange);
}

public class ParticleMist : MonoBehaviour
{
    /// <summary>Mist lies over the Mistlands, except where a demister clears it.</summary>
    public static bool IsInMist(Vector3 point) => Heightmap.FindBiome(point) == Heightmap.Biome.Mistlands && !Demister.Clears(point);
}
