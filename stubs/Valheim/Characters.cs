// A plain stand-in of the game (Valheim's own classes), not the game. This file: characters and
// the player, skills, status effects, food, items and inventory, recipes and the item database,
// crafting and the trader's store, and the lore the player reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;

    /// <summary>The character behind the hit, if it is still in the world.</summary>
    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public string m_faction = "Players";
    /// <summary>The maximum health.</summary>
    public float m_health = 100f;
    public HitData m_lastHit;
    public ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    /// <summary>
    /// The showText flag is ignored here, so no healed amount is shown; in the game, setting it
    /// shows the amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);
    public virtual bool IsDead() => GetHealth() <= 0f;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;
    static readonly List<Player> s_players = new();

    public long m_playerID;
    public bool m_sleeping;
    public float m_baseHP = 25f, m_baseStamina = 50f;
    /// <summary>Under a roof, and inside a dungeon or house: set by where the player stands.</summary>
    public bool m_inShelter, m_inInterior;
    public Rigidbody m_body;
    public Dictionary<string, string> m_knownTexts = new();
    public Dictionary<string, string> m_customData = new();
    public List<Food> m_foods = new();
    Skills m_skills;
    SEMan m_seman;
    Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_body = GetComponent<Rigidbody>();
        m_skills = GetComponent<Skills>();
        m_seman = new SEMan(this);
        m_inventory = new Inventory();
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        foreach (Food f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    /// <summary>Called once the character is in the world.</summary>
    public void OnSpawned() { }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.GetPlayerID() == playerID);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public SEMan GetSEMan() => m_seman;
    public Inventory GetInventory() => m_inventory;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public bool InShelter() => m_inShelter;
    public bool InInterior() => m_inInterior;
    /// <summary>
    /// In this stub this is always false; in the game it is true while a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Here the player is moved at once and the method always returns true; the game starts a
        // timed teleport instead and refuses a new one while another is under way.
        transform.SetPositionAndRotation(pos, rot);
        if (m_body) m_body.position = pos;
        return true;
    }

    /// <summary>
    /// These two methods are empty here, so neither mode is ever turned on; in the game they set
    /// the player's ghost and god mode flags.
    /// </summary>
    public void SetGhostMode(bool ghostmode) { }
    public void SetGodMode(bool godMode) { }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // The amount and icon are ignored in this stub; the game passes them on to the message
        // display.
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>The ship whose helm this player holds.</summary>
    public Ship GetControlledShip()
        => FindObjectsByType<Ship>(FindObjectsSortMode.None).FirstOrDefault(s => s.m_shipControlls && s.m_shipControlls.HaveValidUser() && s.m_shipControlls.GetUser() == GetPlayerID());

    /// <summary>Getting up after sleeping shows a dream.</summary>
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (!sleep && SleepText.instance) SleepText.instance.ShowDreamText();
    }

    public void AddKnownText(string label, string text)
    {
        if (!m_knownTexts.ContainsKey(label)) m_knownTexts[label] = text;
    }

    /// <summary>Food is eaten; a drink with a status effect is drunk, unless its effect is still on. Either way one
    /// is taken from the inventory.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            if (!EatFood(item)) return false;
        }
        else if (shared.m_consumeStatusEffect != null)
        {
            if (m_seman.HaveStatusEffect(shared.m_consumeStatusEffect.NameHash())) return false;
        }
        else return false;
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true, 0, 0f);
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>A meal joins the foods for its burn time; the same food eaten again starts over. At most three.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        // Here a food already in the list is always eaten again and its time starts over; the game
        // refuses the same food until enough of its time has run down.
        m_foods.RemoveAll(f => f.m_name == item.m_shared.m_name);
        if (m_foods.Count >= 3) return false;
        ItemDrop.ItemData.SharedData s = item.m_shared;
        m_foods.Add(new Food { m_name = s.m_name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (Food f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }

    public void ClearFood() => m_foods.Clear();
    public List<Food> GetFoods() => m_foods;

    public bool HaveRequirements(Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        => requirements.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * multiplier);

    /// <summary>Takes each requirement's amount at that quality, times the multiplier, from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        // The itemQuality argument is ignored here; the game uses it to take only items of that
        // quality.
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier);
    }
}

/// <summary>A character's skill levels. A level rises when its accumulator reaches (level + 1)^1.5 × 0.5 + 0.5.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0 }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) => m_info = info;
        public float GetNextLevelRequirement() => (float)(Math.Pow(Math.Floor(m_level) + 1.0, 1.5) * 0.5 + 0.5);

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor * m_info.m_increseStep * Game.m_skillGainRate;
            bool up = false;
            // Here the surplus carries over, so one raise can give several levels; the game gives
            // at most one level per raise and sets the accumulator back to zero.
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(m_level + 1f, 100f);
                up = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return up;
        }
    }

    public List<SkillDef> m_skills = new();
    public float m_DeathLowerFactor = 0.25f;
    readonly Dictionary<SkillType, Skill> m_skillData = new();

    void Awake() { }

    /// <summary>The stored skill of a type the game knows; null for an unknown type.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill s)) return s;
        SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == skillType);
        return def == null ? null : m_skillData[skillType] = new Skill(def);
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    public void RaiseSkill(SkillType skillType, float factor = 1f) => GetSkill(skillType)?.Raise(factor);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public float m_ttl;
    public Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()) + "s" : "";
}

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime, m_healthOverTimeDuration, m_healthUpFront;
    public float m_staminaOverTime, m_staminaUpFront, m_eitrOverTime, m_eitrUpFront;
}

/// <summary>Rested: its time is the base time plus the time per comfort level above the first.</summary>
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;
    /// <summary>The comfort around the resting place; with no pieces to count, the least.</summary>
    public int m_comfortLevel = 1;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTTL()
    {
        float ttl = m_baseTTL + (m_comfortLevel - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time) { m_ttl = ttl; m_time = 0f; }
    }
}

/// <summary>A character's status effects: each added one is its own copy of the effect given.</summary>
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public Character m_character;
    readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    /// <summary>The copy added, or null when the effect is on already (its time starts over if resetTime).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short prefabVariant = -1)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return null;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Trophy, Misc }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 50, m_value;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public bool m_isDrink;
            public StatusEffect m_consumeStatusEffect;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new();

    /// <summary>A drop in the world has its own item data, sharing the prefab's SharedData.</summary>
    void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    /// <summary>A new drop in the world; nothing more to set on it here.</summary>
    public static void OnCreateNew(ItemDrop item, bool fromSpawner) { }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new();

    /// <summary>A stack of the prefab's item, joined to a stack of the same item already there.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        // Here all of one item goes into a single stack with no size limit and no grid position;
        // the game fills stacks only up to m_maxStackSize, places items in a grid of fixed width
        // and height, and fails when that grid is full.
        ItemDrop.ItemData have = m_inventory.FirstOrDefault(i => i.m_dropPrefab == prefab);
        if (have != null) { have.m_stack += amount; return have; }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() => m_inventory.Clear();
    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
            if (amount <= 0) return;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public Sprite m_icon;
    public long m_creator;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Skills.SkillType m_craftingSkill;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class Container : MonoBehaviour { }

public class SkillsDialog
{
    public bool m_open;
    public void OnClose() => m_open = false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public SkillsDialog m_skillsDialog = new();
    public bool m_visible;

    void Awake() => instance = this;

    public bool IsSkillsPanelOpen => m_skillsDialog.m_open;
    /// <summary>
    /// The container and activeGroup are ignored here, so only the visible flag changes; the game
    /// shows the container's contents beside the player's inventory.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) => m_visible = true;
    public void Hide() => m_visible = false;
    public void OnOpenSkills() => m_skillsDialog.m_open = true;

    /// <summary>Crafts the selected recipe (times the multi-craft amount) when the player has what it takes:
    /// the resources are spent and the item is added.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (recipe == null || recipe.m_item == null || !player.HaveRequirements(recipe.m_resources, 1, amount)) return;
        player.ConsumeResources(recipe.m_resources, 1, -1, amount);
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount * amount);
    }
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1, m_price = 1;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new();
}

/// <summary>The trader's store: its list shows the prices, the buy button is live when the player can pay.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public Trader m_trader;
    public ItemDrop m_coinPrefab;
    public Trader.TradeItem m_selectedItem;
    /// <summary>What the list shows: each item with its price.</summary>
    public readonly List<string> m_itemList = new();
    public bool m_buyButtonInteractable;

    void Awake() => instance = this;

    void Update()
    {
        if (m_trader) UpdateBuyButton();
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_selectedItem = null;
        FillList();
    }

    public void Hide() => m_trader = null;

    public int GetPlayerCoins() => Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        m_itemList.Clear();
        foreach (Trader.TradeItem item in m_trader.m_items)
            m_itemList.Add($"{item.m_prefab.name} x{item.m_stack}: {item.m_price}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuyButton() => m_buyButtonInteractable = m_selectedItem != null && GetPlayerCoins() >= m_selectedItem.m_price;

    /// <summary>Pays the selected item's price in coins and adds the item.</summary>
    public void BuySelectedItem()
    {
        Trader.TradeItem item = m_selectedItem;
        if (item == null || GetPlayerCoins() < item.m_price) return;
        Inventory inv = Player.m_localPlayer.GetInventory();
        inv.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, item.m_price);
        inv.AddItem(item.m_prefab.gameObject, item.m_stack);
    }

    /// <summary>Sells the first item of value in the player's inventory for its value in coins.</summary>
    public void SellItem()
    {
        Inventory inv = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_value > 0 && i.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name);
        if (item == null) return;
        int coins = item.m_shared.m_value * item.m_stack;
        inv.RemoveItem(item, item.m_stack);
        inv.AddItem(m_coinPrefab.gameObject, coins);
    }
}

public class RuneStone : MonoBehaviour
{
    public class RandomRuneText { public string m_label = "", m_text = ""; }

    public string m_label = "", m_text = "", m_locationName = "";
    public List<RandomRuneText> m_randomTexts = new();

    /// <summary>Shows the stone's text to the reader.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // Here the text is only sent as a centre message, and m_label and m_randomTexts play no
        // part; the game shows the text in a text viewer and adds it to the player's known texts.
        if (character is Player p) p.Message(MessageHud.MessageType.Center, m_text);
        return true;
    }
}

/// <summary>Points the reader to a location; there is no map of locations here.</summary>
public class Vegvisir : MonoBehaviour
{
    public string m_locationName = "";
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

/// <summary>The text over the screen while sleeping; waking up shows one of the dreams.</summary>
public class SleepText : MonoBehaviour
{
    public class TextField { public bool enabled; public string text = ""; }

    public static SleepText instance;
    public TextField m_dreamField = new();
    public List<string> m_dreamTexts = new();

    void Awake() => instance = this;

    public void ShowDreamText()
    {
        m_dreamField.enabled = m_dreamTexts.Count > 0;
        m_dreamField.text = m_dreamTexts.Count > 0 ? m_dreamTexts[UnityEngine.Random.Range(0, m_dreamTexts.Count)] : "";
    }
}

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
