/*
 * Tests the drinking, food-lover and trading skills by acting as the player would: drinking or
 * eating carried items, buying from and selling to a trader. Each case sets a level with SetLevel,
 * builds or reuses an item prefab with Item, and measures skill points with Gain, which reads the
 * points before and after the action. It then compares effect times, food values and coins against
 * numbers worked out from the level. The player, their inventory and their skills are shared by
 * every test in the collection, so each test empties the inventory, clears food and resets the
 * levels it changed before it ends.
 */
using System.Linq;
using Torrodex.Core;
using Torrodex.Feats;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>Drinking, the food lovers and trading.</summary>
public class DailyTests : GameTest
{
    /// <summary>
    /// Adds one of the prefab to the inventory and returns the first entry made from that prefab.
    /// If the item was already carried, AddItem may have stacked onto that older entry, and that
    /// entry is the one returned.
    /// </summary>
    static ItemDrop.ItemData Carried(ItemDrop prefab)
    {
        P.GetInventory().AddItem(prefab.gameObject, 1);
        return P.GetInventory().GetAllItems().First(i => i.m_dropPrefab == prefab.gameObject);
    }

    /// <summary>
    /// Item reuses a prefab that already exists, so each call replaces the item's consume effect
    /// with a new SE_Stats. A draught gets the "healthpotion" category and 50 health over time; any
    /// other mead gets an empty category and none.
    /// </summary>
    static ItemDrop Mead(string name, string effect, float ttl, bool draught)
        => Item(name, s => s.m_consumeStatusEffect = new SE_Stats
        {
            name = effect, m_ttl = ttl, m_category = draught ? "healthpotion" : "", m_healthOverTime = draught ? 50f : 0f,
        });

    [Fact]
    public void A_hard_drinkers_meads_last_longer_and_draughts_come_back_sooner()
    {
        SEMan sem = P.GetSEMan();
        ItemDrop resist = Mead("MeadPoisonResist", "Potion_poisonresist", 600f, false);
        ItemDrop healing = Mead("MeadHealthMinor", "Potion_health_minor", 120f, true);
        ItemDrop shortOne = Mead("MeadShort", "Potion_short", 30f, false);
        // Each row is the mead, the drinking level, the expected effect time and the expected
        // points. At level 100 the 600 s resist mead lasts 780 s (600 × 1.3) and the 120 s healing
        // draught 84 s (120 × 0.7). At level 0 the times are unchanged. The 30 s mead pays no
        // points at level 0, while the longer ones pay 3.
        foreach (var (mead, level, want, points) in new[]
                 { (resist, 0f, 600f, 3f), (healing, 0f, 120f, 3f), (shortOne, 0f, 30f, 0f), (resist, 100f, 780f, 0f), (healing, 100f, 84f, 0f) })
        {
            SetLevel(SkillId.Drinking, level);
            // The effect is later looked up by the hash of the item's own consume effect.
            int hash = mead.m_itemData.m_shared.m_consumeStatusEffect.NameHash();
            bool drunk = false;
            // The action also records ConsumeItem's result, so the next assertion can check that
            // the drink was accepted.
            Assert.Equal(points, Gain(SkillId.Drinking, () => drunk = P.ConsumeItem(P.GetInventory(), Carried(mead))), 0.01f);
            Assert.True(drunk);
            Assert.Equal(want, sem.GetStatusEffect(hash).m_ttl, 0.01f);
            // Removing the effect before the next row means each drink starts a fresh effect
            // rather than acting on the last one.
            sem.RemoveStatusEffect(hash, true);
        }

        // an effect added other than by drinking keeps its time; the mead's own effect is untouched
        sem.AddStatusEffect(resist.m_itemData.m_shared.m_consumeStatusEffect);
        Assert.Equal(600f, sem.GetStatusEffect(resist.m_itemData.m_shared.m_consumeStatusEffect.NameHash()).m_ttl);
        // The item's template keeps 600 s after the lengthened drinks above, so the longer time is
        // only on the active effect.
        Assert.Equal(600f, resist.m_itemData.m_shared.m_consumeStatusEffect.m_ttl);
        sem.RemoveStatusEffect(resist.m_itemData.m_shared.m_consumeStatusEffect.NameHash(), true);
        P.GetInventory().RemoveAll();
        SetLevel(SkillId.Drinking, 0f);
    }

    [Fact]
    public void Food_lovers_meals_last_longer_give_more_and_teach_their_kinds()
    {
        // A meat meal with 30 health, 10 stamina and a 1200 s burn time.
        ItemDrop meat = Item("CookedMeat", s => { s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodBurnTime = 1200f; });
        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(SkillId.MeatLover, level);
            P.ClearFood();
            float points = Gain(SkillId.MeatLover, () => P.ConsumeItem(P.GetInventory(), Carried(meat)));
            // At level 100 this is 1200 × 1.25 = 1500 s. At level 0 it stays 1200 s.
            Assert.Equal(1200f * (1f + 0.25f * level / 100f), P.GetFoods().Single().m_time, 0.01f);
            SetLevel(SkillId.MeatLover, level); // the meal's own points leave the level where it was
            P.GetTotalFoodValue(out float hp, out _, out _);
            // At level 100 the meal gives base HP + 33 (30 × 1.1). At level 0 it gives base HP +
            // 30.
            Assert.Equal(P.m_baseHP + 30f * (1f + 0.1f * level / 100f), hp, 0.01f);
            // The last argument to MealPoints is the meal's number of kinds, 1 for plain meat.
            if (level == 0) Assert.Equal(Tuning.MealPoints(30f, 10f, 0f, 1), points, 0.01f);
        }
        SetLevel(SkillId.MeatLover, 0f);

        // fish soup teaches both lovers, each half
        ItemDrop soup = Item("FishSoup", s => { s.m_food = 40f; s.m_foodStamina = 20f; s.m_foodBurnTime = 1200f; });
        P.ClearFood();
        float fish = 0f, stew = 0f;
        // The Gain calls are nested, so the one ConsumeItem is measured for both skills: the inner
        // call reads StewLover and the outer one reads FishLover.
        fish = Gain(SkillId.FishLover, () => stew = Gain(SkillId.StewLover, () => P.ConsumeItem(P.GetInventory(), Carried(soup))));
        Assert.Equal(Tuning.MealPoints(40f, 20f, 0f, 2), fish, 0.01f);
        Assert.Equal(fish, stew, 0.001f);
        P.ClearFood();
        P.GetInventory().RemoveAll();
    }

    [Fact]
    public void A_foods_kinds_come_from_the_table_its_name_its_ingredients_or_else_greens()
    {
        ItemDrop Food(string name) => Item(name, s => { s.m_food = 10f; s.m_foodBurnTime = 600f; });
        ItemDrop pottage = Food("Pottage");
        // The recipe lists RawMeat and BarleyFlour, so Pottage, which has no other clue, is
        // expected to be Meat | Bread.
        ObjectDB.instance.m_recipes.Add(new Recipe { m_item = pottage, m_resources = new[]
            { new Piece.Requirement { m_resItem = Item("RawMeat") }, new Piece.Requirement { m_resItem = Item("BarleyFlour") } } });
        foreach (var (name, kind) in new[] { ("SerpentStew", FoodKind.Fish | FoodKind.Stew), ("GoatPorridge", FoodKind.Stew),
                     ("Pottage", FoodKind.Meat | FoodKind.Bread), ("Mystery", FoodKind.Greens) })
        {
            ItemDrop.ItemData item = Carried(Food(name));
            Assert.Equal(kind, Living.KindOf(item));
            P.ClearFood();
            // kind & ~(kind - 1) keeps only the lowest set flag. For example, 0b0110 - 1 = 0b0101,
            // and 0b0110 & ~0b0101 = 0b0010. That one skill is expected to pay MealPoints for the
            // full count of kinds.
            Assert.Equal(Tuning.MealPoints(10f, 0f, 0f, FoodKinds.Count(kind)),
                Gain(Living.SkillOf(kind & ~(kind - 1)), () => P.ConsumeItem(P.GetInventory(), item)), 0.01f);
        }

        // an item whose prefab cannot be found counts as no kind and pays nothing
        var lost = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_lost", m_food = 10f, m_foodBurnTime = 600f } };
        Assert.Equal(FoodKind.None, Living.KindOf(lost));
        P.ClearFood();
        // The meal is still eaten even though it has no kind.
        Assert.True(P.EatFood(lost));
        foreach (SkillId lover in new[] { SkillId.MeatLover, SkillId.FishLover, SkillId.GreensLover, SkillId.BreadLover, SkillId.StewLover })
            Assert.Equal(0f, Gain(lover, () => { P.ClearFood(); P.EatFood(lost); }));
        P.ClearFood();
        P.GetInventory().RemoveAll();
    }

    [Fact]
    public void A_trader_buys_cheaper_and_sells_dearer_and_the_list_price_stays()
    {
        ItemDrop coins = Item("Coins");
        // The trader comes from an inactive prefab, and both trade items are added to its list
        // after spawning.
        Trader trader = Spawn<Trader>(Prefab("Haldor", typeof(Trader)), Vector3.zero);
        var bait = new Trader.TradeItem { m_prefab = Item("FishingBait"), m_stack = 20, m_price = 10 };
        var cheap = new Trader.TradeItem { m_prefab = Item("Cheap"), m_price = 1 };
        trader.m_items.AddRange(new[] { bait, cheap });
        StoreGui gui = StoreGui.instance;
        P.GetInventory().RemoveAll();
        P.GetInventory().AddItem(coins.gameObject, 500);

        // At level 0 the bait costs its list price of 10. At level 100 it costs
        // Trade.Discounted(10, 1f), which is pinned at 8 further down.
        foreach (var (level, spent) in new[] { (0f, 10), (100f, Trade.Discounted(10, 1f)) })
        {
            SetLevel(SkillId.Trading, level);
            gui.Show(trader);
            // The store's list text shows the price the player will actually pay.
            Assert.Contains($"FishingBait x20: {spent}", gui.m_itemList);
            gui.m_selectedItem = bait;
            int before = gui.GetPlayerCoins();
            float points = Gain(SkillId.Trading, gui.BuySelectedItem);
            Assert.Equal(spent, before - gui.GetPlayerCoins());
            if (level == 0) Assert.Equal(1f, points, 0.01f);
            // The discount never writes into the trader's own list price.
            Assert.Equal(10, bait.m_price);
        }
        Assert.Equal(8, Trade.Discounted(10, 1f));

        // a price of 1 is never cut; the buy button reads the discounted price
        gui.m_selectedItem = cheap;
        int coinsBefore = gui.GetPlayerCoins();
        gui.BuySelectedItem();
        Assert.Equal(1, coinsBefore - gui.GetPlayerCoins());
        P.GetInventory().RemoveAll();
        // 8 coins exactly cover the discounted bait. The frame lets the store refresh its buy
        // button.
        P.GetInventory().AddItem(coins.gameObject, 8);
        gui.m_selectedItem = bait;
        Engine.Frame(0.05f);
        Assert.True(gui.m_buyButtonInteractable);
        // After removing 3 coins, 5 are left, which is below 8. The button turns off, the buy does
        // nothing, and the coins stay at 5.
        P.GetInventory().RemoveItem("$item_coins", 3);
        Engine.Frame(0.05f);
        Assert.False(gui.m_buyButtonInteractable);
        gui.BuySelectedItem();
        Assert.Equal(5, gui.GetPlayerCoins());
        Assert.Equal(new[] { 10, 1 }, trader.m_items.Select(i => i.m_price));

        ItemDrop ruby = Item("Ruby", s => s.m_value = 30);
        // The ruby is worth 30. At level 0 it sells for 30 and pays 3 points. At level 100 it
        // sells for 34 or 35 and pays no points.
        foreach (var (level, low, high, points) in new[] { (0f, 30, 30, 3f), (100f, 34, 35, 0f) })
        {
            SetLevel(SkillId.Trading, level);
            P.GetInventory().RemoveAll();
            P.GetInventory().AddItem(ruby.gameObject, 1);
            Assert.Equal(points, Gain(SkillId.Trading, gui.SellItem), 0.01f);
            Assert.InRange(gui.GetPlayerCoins(), low, high);
        }
        gui.Hide();
        P.GetInventory().RemoveAll();
        Object.Destroy(trader.gameObject);
        SetLevel(SkillId.Trading, 0f);
    }
}
