/*
 * Tests the station skills against the game's own stations: fermenters, smelters and kilns, the
 * spinning wheel, crafting at the inventory, beehives and fireplaces. Each station is spawned from
 * a prefab the test builds and is driven through its RPCs or update method. Gain measures skill
 * points and Drops counts the items spawned. Time is made to pass by setting a start or last-time
 * ZDO value back by some seconds. Each test destroys what it spawned and leaves its skill at level
 * 0, so the tests do not depend on one another.
 */
using System.Linq;
using Torrodex.Feats;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>Brewing, smelting, spinning and weaving, bees and the camp fire.</summary>
public class StationTests : GameTest
{
    /// <summary>
    /// ZDO float where a station keeps the skill of whoever loaded it, as a fraction of 100: level
    /// 100 is stored as 1.
    /// </summary>
    static readonly int KeySkill = "torrodex_station_skill".GetStableHashCode();
    /// <summary>
    /// Every station and the second player stand at this one point.
    /// </summary>
    static readonly Vector3 At = new(40f, 40f, 0f);

    /// <summary>
    /// The single conversion lets the barrel accept the poison-resist mead base that the tests
    /// load.
    /// </summary>
    static Fermenter Fermenter()
    {
        GameObject prefab = Prefab("fermenter", typeof(ZNetView), typeof(Fermenter));
        prefab.GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBasePoisonResist"), m_to = Item("MeadPoisonResist") });
        return Spawn<Fermenter>(prefab, At);
    }

    static Smelter Machine(string name, string ore, string product, int maxFuel = 20) => Spawn<Smelter>(MachinePrefab(name, ore, product, maxFuel), At);

    /// <summary>
    /// Kept apart from Machine so that one prefab can be spawned twice. A maxFuel of 0 marks a
    /// machine that burns nothing, and Smelt then skips fuelling it.
    /// </summary>
    static GameObject MachinePrefab(string name, string ore, string product, int maxFuel = 20)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(Smelter));
        Smelter s = prefab.GetComponent<Smelter>();
        s.m_maxFuel = maxFuel;
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(ore), m_to = Item(product) });
        return prefab;
    }

    /// <summary>4 ore and 10 fuel (where it burns fuel), then 100 s of work in one update: the products made.</summary>
    static int Smelt(Smelter s, string ore, string product, out float fuelUsed)
    {
        for (int i = 0; i < 4; i++) s.m_nview.InvokeRPC("RPC_AddOre", ore, false);
        if (s.m_maxFuel > 0) for (int i = 0; i < 10; i++) s.m_nview.InvokeRPC("RPC_AddFuel");
        // Fuel is read after filling, so fuelUsed counts only what burns during the 100 s.
        float fuel = s.GetFuel();
        // Cleared here so that Drops counts only this run's products.
        ClearDrops();
        // Backdating the start time makes the next UpdateSmelter process 100 s at once. At 30 s
        // per product a beginner gets 3 of the 4 ores done.
        s.m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
        s.UpdateSmelter();
        fuelUsed = fuel - s.GetFuel();
        return Drops(product);
    }

    [Fact]
    public void A_masters_barrel_ferments_faster_and_taps_pay_the_tapper()
    {
        Fermenter f = Fermenter();
        ZDO zdo = f.m_nview.GetZDO();
        int mead = "MeadBasePoisonResist".GetStableHashCode();
        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(SkillId.Brewing, level);
            // Loading pays nothing. The loader's level is stored on the barrel, as 0 or 1.
            Assert.Equal(0f, Gain(SkillId.Brewing, () => f.m_nview.InvokeRPC("RPC_AddItem", mead, false)));
            Assert.Equal(level / 100f, zdo.GetFloat(KeySkill, 0f));
            // After 1700 s only the master's barrel is ready; the beginner's is still fermenting.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-1700).Ticks);
            Assert.Equal(level > 0 ? global::Fermenter.Status.Ready : global::Fermenter.Status.Fermenting, f.GetStatus());

            // After 2500 s both are ready. Tapping pays 7 points at level 0 and nothing at level
            // 100.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-2500).Ticks);
            ClearDrops();
            Assert.Equal(level > 0 ? 0f : 7f, Gain(SkillId.Brewing, () => f.m_nview.InvokeRPC("RPC_Tap")), 0.01f);
            // Tapping clears the stored skill, so the next load records its own loader.
            Assert.Equal(0f, zdo.GetFloat(KeySkill, 0f));
            // The taps' items spawn during these 2 s of engine time. A beginner's tap gives
            // exactly 6 meads.
            Engine.Run(2f);
            if (level == 0) Assert.Equal(6, Drops("MeadPoisonResist"));
        }

        ClearDrops();
        // The level is still 100 from the loop, so every tap below is a master's.
        Stations.ExtraPlanned = Stations.ExtraSpawned = 0;
        for (int i = 0; i < 40; i++)
        {
            f.m_nview.InvokeRPC("RPC_AddItem", mead, false);
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-2500).Ticks);
            f.m_nview.InvokeRPC("RPC_Tap");
            Engine.Run(2f);
        }
        // Between 10 and 30 of the 40 taps plan an extra mead. Every planned extra must spawn, on
        // top of 40 × 6 = 240.
        Assert.InRange(Stations.ExtraPlanned, 10, 30);
        Assert.Equal(Stations.ExtraPlanned, Stations.ExtraSpawned);
        Assert.Equal(240 + Stations.ExtraSpawned, Drops("MeadPoisonResist"));
        f.m_nview.Destroy();
        ClearDrops();
        SetLevel(SkillId.Brewing, 0f);
    }

    [Fact]
    public void A_load_that_starts_nothing_leaves_the_barrels_brewer_alone()
    {
        Fermenter f = Fermenter();
        SetLevel(SkillId.Brewing, 0f);
        // The first load at level 0 fills the barrel.
        f.m_nview.InvokeRPC("RPC_AddItem", "MeadBasePoisonResist".GetStableHashCode(), false);
        SetLevel(SkillId.Brewing, 100f);
        // The second load at level 100 starts nothing, so the stored skill stays at the first
        // loader's 0.
        f.m_nview.InvokeRPC("RPC_AddItem", "MeadBasePoisonResist".GetStableHashCode(), false);
        Assert.Equal(0f, f.m_nview.GetZDO().GetFloat(KeySkill, 0f));
        Assert.Equal(0f, Gain(SkillId.Brewing, () => f.m_nview.InvokeRPC("RPC_Tap")));
        f.m_nview.Destroy();
        SetLevel(SkillId.Brewing, 0f);
    }

    [Fact]
    public void Crafting_mead_bases_at_the_cauldron_teaches_brewing()
    {
        ItemDrop honey = Item("Honey");
        var mead = new Recipe { m_item = Item("MeadBaseTasty"), m_resources = new[] { new Piece.Requirement { m_resItem = honey } } };
        var bread = new Recipe { m_item = Item("Bread"), m_resources = mead.m_resources };
        InventoryGui gui = InventoryGui.instance;
        SetLevel(SkillId.Brewing, 0f);
        P.GetInventory().RemoveAll();
        P.GetInventory().AddItem(honey.gameObject, 6);

        gui.m_craftRecipe = mead;
        gui.m_multiCrafting = true;
        gui.m_multiCraftAmount = 5;
        // Six honey and five asked for make five mead bases, paying 15 points, or 3 per base.
        Assert.Equal(15f, Gain(SkillId.Brewing, () => gui.DoCrafting(P)), 0.01f);
        Assert.Equal(5, P.GetInventory().CountItems("$item_meadbasetasty"));
        // With one honey left and five asked for, this craft pays nothing.
        Assert.Equal(0f, Gain(SkillId.Brewing, () => gui.DoCrafting(P)));

        gui.m_multiCrafting = false;
        gui.m_craftRecipe = bread;
        // Bread uses the same honey but is not a mead base, so it is crafted without teaching
        // brewing.
        Assert.Equal(0f, Gain(SkillId.Brewing, () => gui.DoCrafting(P)));
        Assert.Equal(1, P.GetInventory().CountItems("$item_bread"));
        P.GetInventory().RemoveAll();
        SetLevel(SkillId.Brewing, 0f);
    }

    [Fact]
    public void A_master_smelts_faster_on_less_fuel_and_the_filler_learns_by_the_bar()
    {
        // two smelters copied from one prefab, as the game builds them: each answers its own calls
        SetLevel(SkillId.Smelting, 0f);
        GameObject prefab = MachinePrefab("smelter", "CopperOre", "Copper");
        // Both come from one prefab, so the test also checks that each copy handles its own RPCs.
        Smelter s = Spawn<Smelter>(prefab, At), master = Spawn<Smelter>(prefab, At);
        float fill = Gain(SkillId.Smelting, () => s.m_nview.InvokeRPC("RPC_AddOre", "CopperOre", false));
        s.m_nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
        // Clearing the queue empties the two ores loaded above, so Smelt starts from an empty
        // machine.
        s.m_nview.GetZDO().Set(ZDOVars.s_queued, 0);
        Assert.Equal(0f, fill);
        float points = 0f, used = 0f;
        int bars = 0;
        points = Gain(SkillId.Smelting, () => bars = Smelt(s, "CopperOre", "Copper", out used));
        Assert.Equal(3, bars);
        Assert.Equal(20f / 3f, used, 0.05f);
        // Level 0: 3 bars on 20/3 fuel, paying 2.4 points, or 0.8 per bar.
        Assert.Equal(2.4f, points, 0.01f);
        s.m_nview.Destroy();

        SetLevel(SkillId.Smelting, 100f);
        s = master;
        // The level is raised before Smelt, so this machine's filler is a master.
        bars = Smelt(s, "CopperOre", "Copper", out used);
        Assert.True(bars >= 4);
        Assert.Equal(6f, used, 0.05f);
        // A master makes 4 or more bars on 6 fuel, yet the machine's m_secPerProduct stays at 30.
        Assert.Equal(30f, s.m_secPerProduct);

        // the extra product: about 15 % at 100, through the game's own handler, paying nothing more;
        // the machine keeps its filler's skill, the points go to the filler even with another player near
        SetLevel(SkillId.Smelting, 0f);
        Player other = OtherPlayer(At, 2005L, 79L);
        ClearDrops();
        // A fixed seed keeps the count of extra products the same on every run.
        Random.InitState(7);
        float otherPoints = 0f;
        points = Gain(SkillId.Smelting, () => otherPoints = Gain(SkillId.Smelting, () =>
        {
            // The 400 products pay 400 × 0.8 = 320 points to P, at level 0 now. The machine still
            // holds its filler's level-100 skill, so about 15 % extra gives 430 to 490 bars.
            for (int i = 0; i < 400; i++) s.QueueProcessed("CopperOre");
        }, other));
        Assert.Equal(320f, points, 0.5f);
        Assert.Equal(0f, otherPoints);
        Assert.InRange(Drops("Copper"), 430, 490);
        Object.Destroy(other.gameObject);
        s.m_nview.Destroy();
        ClearDrops();
        SetLevel(SkillId.Smelting, 0f);
    }

    [Fact]
    public void Each_machine_pays_by_its_product_and_an_unknown_one_gets_nothing()
    {
        SetLevel(SkillId.Smelting, 0f);
        // Points per product for each machine name. The windmill is not on the list and pays 0.
        foreach (var (name, each) in new[] { ("charcoal_kiln", 0.3f), ("piece_FrostKiln", 0.5f), ("blastfurnace", 0.8f), ("windmill", 0f) })
        {
            Smelter s = Machine(name, "Wood", "Coal");
            s.m_nview.InvokeRPC("RPC_AddOre", "Wood", false);
            // Two products per machine, so the expected points are twice the rate.
            Assert.Equal(each * 2, Gain(SkillId.Smelting, () => { s.QueueProcessed("Wood"); s.QueueProcessed("Wood"); }), 0.01f);
            s.m_nview.Destroy();
        }
        ClearDrops();
    }

    [Fact]
    public void The_spinning_wheel_spins_faster_for_a_master()
    {
        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(SkillId.Spinning, level);
            // A maxFuel of 0 makes Smelt add no fuel.
            Smelter wheel = Machine("piece_spinningwheel", "Flax", "LinenThread", maxFuel: 0);
            float points = 0f;
            int threads = 0;
            points = Gain(SkillId.Spinning, () => threads = Smelt(wheel, "Flax", "LinenThread", out _));
            // Level 0: 3 threads paying 1.2 points, or 0.4 per thread.
            if (level == 0) { Assert.Equal(3, threads); Assert.Equal(1.2f, points, 0.01f); }
            else Assert.True(threads >= 4);
            wheel.m_nview.Destroy();
        }
        ClearDrops();
        SetLevel(SkillId.Spinning, 0f);
    }

    [Fact]
    public void Thrifty_weaving_gives_back_cloth_only_in_a_craft()
    {
        ItemDrop thread = Item("LinenThread");
        // The English word is added so the message can be compared as text.
        Localization.instance.AddWord("English", "item_linenthread", "Linen thread");
        var shirt = new Recipe { m_item = Item("ArmorLinen"), m_resources = new[] { new Piece.Requirement { m_resItem = thread, m_amount = 4 } } };
        SetLevel(SkillId.Spinning, 100f);
        P.GetInventory().RemoveAll();
        P.GetInventory().AddItem(thread.gameObject, 4);
        InventoryGui.instance.m_craftRecipe = shirt;
        InventoryGui.instance.m_multiCrafting = false;
        MessageHud.instance.m_shown.Clear();

        // A master crafting the shirt from 4 threads keeps 1 back and is shown a single message
        // saying so.
        InventoryGui.instance.DoCrafting(P);
        Assert.Equal(1, P.GetInventory().CountItems("$item_linenthread"));
        Assert.Equal("Cut thriftily: 1 Linen thread left over", Assert.Single(MessageHud.instance.m_shown));

        // a beginner keeps nothing back and learns by the crafted item
        SetLevel(SkillId.Spinning, 0f);
        // 1 left over plus 3 makes the 4 the recipe needs. A beginner uses all of them and gains 3
        // points.
        P.GetInventory().AddItem(thread.gameObject, 3);
        Assert.Equal(3f, Gain(SkillId.Spinning, () => InventoryGui.instance.DoCrafting(P)), 0.01f);
        Assert.Equal(0, P.GetInventory().CountItems("$item_linenthread"));

        // spending cloth outside a craft (building) gives nothing back
        SetLevel(SkillId.Spinning, 100f);
        P.GetInventory().AddItem(thread.gameObject, 4);
        // Calling ConsumeResources directly, outside a craft, takes all 4 threads even at level
        // 100.
        P.ConsumeResources(shirt.m_resources, 1);
        Assert.Equal(0, P.GetInventory().CountItems("$item_linenthread"));
        SetLevel(SkillId.Spinning, 0f);
    }

    [Fact]
    public void A_beekeepers_hive_is_busier_but_not_the_bird_nest()
    {
        GameObject prefab = Prefab("piece_beehive", typeof(ZNetView), typeof(Beehive));
        prefab.GetComponent<Beehive>().m_honeyItem = Item("Honey");
        Beehive hive = Spawn<Beehive>(prefab, At);
        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(SkillId.Beekeeping, level);
            ClearDrops();
            // Level 4 means four honey are ready to extract.
            hive.m_nview.GetZDO().Set(ZDOVars.s_level, 4);
            float points = Gain(SkillId.Beekeeping, () => hive.m_nview.InvokeRPC("RPC_Extract"));
            // Level 0: 4 honey paying 8 points, or 2 per honey. A master gains nothing but may get
            // more honey.
            Assert.Equal(level > 0 ? 0f : 8f, points, 0.01f);
            if (level == 0) Assert.Equal(4, Drops("Honey")); else Assert.True(Drops("Honey") >= 4);

            hive.m_nview.GetZDO().Set(ZDOVars.s_product, 0f);
            // 900 s is less than the 1200 s per unit. Only the master's hive makes a honey, and
            // m_secPerUnit itself is not changed.
            hive.m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().AddSeconds(-900).Ticks);
            hive.UpdateBees();
            Assert.Equal(level > 0 ? 1 : 0, hive.GetHoneyLevel());
            Assert.Equal(1200f, hive.m_secPerUnit);
        }

        // Renaming the prefab gives a station that is not a beehive. At level 100 it pays nothing
        // and makes nothing in 900 s.
        prefab.name = "piece_birdnest";
        Beehive nest = Spawn<Beehive>(prefab, At);
        nest.m_nview.GetZDO().Set(ZDOVars.s_level, 4);
        Assert.Equal(0f, Gain(SkillId.Beekeeping, () => nest.m_nview.InvokeRPC("RPC_Extract")));
        nest.m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().AddSeconds(-900).Ticks);
        nest.UpdateBees();
        Assert.Equal(0, nest.GetHoneyLevel());
        hive.m_nview.Destroy();
        nest.m_nview.Destroy();
        ClearDrops();
        SetLevel(SkillId.Beekeeping, 0f);
    }

    [Fact]
    public void A_log_burns_half_again_as_long_for_a_camper_up_to_the_fires_maximum()
    {
        GameObject prefab = Prefab("fire_pit", typeof(ZNetView), typeof(Fireplace));
        Fireplace fire = Spawn<Fireplace>(prefab, At), other = Spawn<Fireplace>(prefab, At);
        ZDO zdo = fire.m_nview.GetZDO();
        // The second fire's fuel must stay at 2, showing that only the fire being fed changes.
        other.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2f);
        // A log adds 1 at level 0 and 1.5 at level 100. From 9, the master's log only reaches 10,
        // the highest value the test expects. Only level 0 pays points, 0.1 per log.
        foreach (var (level, from, to) in new[] { (0f, 2f, 3f), (100f, 2f, 3.5f), (100f, 9f, 10f) })
        {
            SetLevel(SkillId.CampLife, level);
            zdo.Set(ZDOVars.s_fuel, from);
            Assert.Equal(level > 0 ? 0f : 0.1f, Gain(SkillId.CampLife, () => fire.m_nview.InvokeRPC("RPC_AddFuel")), 0.01f);
            Assert.Equal(to, zdo.GetFloat(ZDOVars.s_fuel, 0f), 0.001f);
        }
        Assert.Equal(2f, other.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        fire.m_nview.Destroy();
        other.m_nview.Destroy();
        SetLevel(SkillId.CampLife, 0f);
    }
}
