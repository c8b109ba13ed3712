/*
 * Runs the animal skills through the game's creature components on animals spawned four units to
 * the player's right, and checks the numbers each skill level gives. Each test sets the local
 * level with SetLevel and reads the points from Gain, which wraps the call being measured. Other
 * players come from OtherPlayer, with their published level set as a float in their ZDO under a
 * torrodex_ key. Random effects are counted over hundreds of tries and checked against ranges.
 * Most tests destroy what they spawned and set levels back to 0, because later tests share the
 * same player.
 */
using System.Linq;
using Torrodex.Feats;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>Taming, petting, breeding, growing up, hatching and butchery.</summary>
public class AnimalTests : GameTest
{
    static Vector3 Near => P.transform.position + Vector3.right * 4f;
    /// <summary>
    /// ZDO key under which a player's breeding factor (level / 100) is published, so a second
    /// player's level can be set directly.
    /// </summary>
    static readonly int KeyBreeding = "torrodex_breeding".GetStableHashCode();

    /// <summary>
    /// Every creature gets a ZNetView, Character and BaseAI, plus the given components, and the
    /// prefab's health is set before any spawn copies it.
    /// </summary>
    static GameObject Creature(string name, float health = 100f, params System.Type[] more)
    {
        GameObject prefab = Prefab(name, new[] { typeof(ZNetView), typeof(Character), typeof(BaseAI) }.Concat(more).ToArray());
        prefab.GetComponent<Character>().m_health = health;
        return prefab;
    }

    [Fact]
    public void The_best_handler_near_tames_faster_and_every_one_near_learns()
    {
        Tameable boar = Spawn<Tameable>(Creature("Boar", 20f, typeof(Tameable)), Near);
        ZDO zdo = boar.m_nview.GetZDO();
        // Three seconds of taming take 3 seconds off at level 0 (1000 → 997) and 6 at level 100
        // (1000 → 994), so a master handler doubles the speed. At level 0 those 3 seconds give
        // 0.15 points, which is 0.05 per second.
        foreach (var (level, left) in new[] { (0f, 997f), (100f, 994f) })
        {
            SetLevel(SkillId.AnimalHandling, level);
            zdo.Set(ZDOVars.s_tameTimeLeft, 1000f);
            float points = Gain(SkillId.AnimalHandling, () => boar.DecreaseRemainingTime(3f));
            Assert.Equal(left, boar.GetRemainingTime(), 0.001f);
            if (level == 0) Assert.Equal(0.15f, points, 0.001f);
        }

        // a second master near: the best counts, not the sum
        Player other = OtherPlayer(Near, 2010L, 91L);
        // This player's factor 1 equals the local level of 100. The result stays 994, not more,
        // because the two handlers are not added together.
        other.m_nview.GetZDO().Set("torrodex_animalhandling".GetStableHashCode(), 1f);
        zdo.Set(ZDOVars.s_tameTimeLeft, 1000f);
        boar.DecreaseRemainingTime(3f);
        Assert.Equal(994f, boar.GetRemainingTime(), 0.001f);
        Object.Destroy(other.gameObject);

        // only the animal's owner speeds it up
        zdo.SetOwner(2011L);
        zdo.Set(ZDOVars.s_tameTimeLeft, 1000f);
        boar.DecreaseRemainingTime(3f);
        Assert.Equal(997f, boar.GetRemainingTime(), 0.001f);
        zdo.SetOwner(ZDOMan.GetSessionID());

        // the tame itself pays the closest player once
        SetLevel(SkillId.AnimalHandling, 0f);
        // At level 0 the tame gives 10 points. A second Tame on the same, already tamed animal
        // gives none.
        Assert.Equal(10f, Gain(SkillId.AnimalHandling, boar.Tame), 0.01f);
        Assert.True(boar.m_character.IsTamed());
        Assert.Equal(0f, Gain(SkillId.AnimalHandling, boar.Tame));
        boar.m_nview.Destroy();
    }

    [Fact]
    public void A_handlers_pat_heals_a_tamed_animal_once_a_minute()
    {
        GameObject prefab = Creature("Lox", 1000f, typeof(Tameable));
        // Each animal is tamed and at half of its 1000 health, so any heal shows as a change from
        // 500.
        Tameable Hurt()
        {
            Tameable t = Spawn<Tameable>(prefab, Near);
            t.m_character.SetTamed(true);
            t.m_character.SetHealth(500f);
            return t;
        }

        SetLevel(SkillId.AnimalHandling, 0f);
        Tameable first = Hurt(), second = Hurt();
        // At level 0 a pat gives 0.5 points and no heal. Patting a second animal right after gives
        // nothing, so the minute's wait holds across animals.
        Assert.Equal(0.5f, Gain(SkillId.AnimalHandling, () => first.Interact(P, false, false)), 0.001f);
        Assert.Equal(500f, first.m_character.GetHealth());
        Assert.Equal(0f, Gain(SkillId.AnimalHandling, () => second.Interact(P, false, false)));

        SetLevel(SkillId.AnimalHandling, 100f);
        Tameable third = Hurt();
        Player other = OtherPlayer(Near, 2012L, 92L);
        // A pat with either flag set, or one by another player, does not heal.
        third.Interact(P, true, false);
        third.Interact(P, false, true);
        third.Interact(other, false, false);
        Assert.Equal(500f, third.m_character.GetHealth());
        // At level 100 a pat heals 100 (500 → 600). A repeat at once does nothing, and after 61
        // seconds of game time the next one heals again (700).
        third.Interact(P, false, false);
        Assert.Equal(600f, third.m_character.GetHealth());
        third.Interact(P, false, false);
        Assert.Equal(600f, third.m_character.GetHealth());
        Engine.Run(61f, 0.5f);
        third.Interact(P, false, false);
        Assert.Equal(700f, third.m_character.GetHealth());

        Object.Destroy(other.gameObject);
        foreach (Tameable t in new[] { first, second, third }) t.m_nview.Destroy();
        SetLevel(SkillId.AnimalHandling, 0f);
    }

    [Fact]
    public void A_breeder_shortens_pregnancies_and_brings_twins_within_the_limit()
    {
        GameObject piglet = Creature("Boar_piggy", 10f, typeof(Growup));
        GameObject boar = Creature("Boar", 20f, typeof(Procreation));
        Procreation prefab = boar.GetComponent<Procreation>();
        // The offspring is the piglet, which carries Growup, so counting Growup objects counts
        // births. The high creature limit keeps the limit out of the way until the twin loop
        // lowers it.
        prefab.m_offspring = prefab.m_offspringPrefab = piglet;
        prefab.m_myPrefab = boar;
        prefab.m_maxCreatures = 1000;
        Procreation mother = Spawn<Procreation>(boar, Near);
        Character father = Spawn<Character>(boar, Near + Vector3.forward);
        mother.GetComponent<Character>().SetTamed(true);
        father.SetTamed(true);
        ZDO zdo = mother.m_nview.GetZDO();
        int Young() => Object.FindObjectsByType<Growup>(FindObjectsSortMode.None).Length;
        void Clear() { foreach (Growup g in Object.FindObjectsByType<Growup>(FindObjectsSortMode.None)) g.m_nview.Destroy(); }
        int KeyTwin = "torrodex_twin".GetStableHashCode();

        SetLevel(SkillId.Breeding, 0f);
        // At level 0 a pregnancy that began 40 seconds ago is not due. At 70 seconds one piglet is
        // born and the breeder gets 5 points.
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-40).Ticks);
        mother.Procreate();
        Assert.True(mother.IsPregnant());
        Assert.Equal(0, Young());
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-70).Ticks);
        Assert.Equal(5f, Gain(SkillId.Breeding, mother.Procreate), 0.01f);
        Assert.Equal(1, Young());
        Clear();

        SetLevel(SkillId.Breeding, 100f);
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-40).Ticks);
        // At level 100 the same 40 seconds are enough for a birth. The mother may still be
        // pregnant afterwards only when she was marked for a twin.
        mother.Procreate();
        Assert.Equal(1, Young());
        Assert.True(!mother.IsPregnant() || zdo.GetBool(KeyTwin));
        // The shorter wait does not rewrite the mother's m_pregnancyChance or m_pregnancyDuration.
        // Both keep 0.5 and 60.
        Assert.Equal(0.5f, mother.m_pregnancyChance);
        Assert.Equal(60f, mother.m_pregnancyDuration);

        // the marked twin is born on the next update, and the mother is done
        zdo.Set(KeyTwin, true);
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
        mother.Procreate();
        Assert.Equal(2, Young());
        Assert.False(zdo.GetBool(KeyTwin));
        Assert.False(mother.IsPregnant());

        // about 15 % of a master's births are marked for a twin, none at the creature limit
        foreach (var (limit, low, high) in new[] { (1000, 15, 50), (2, 0, 0) })
        {
            mother.m_maxCreatures = limit;
            int twins = 0;
            for (int i = 0; i < 200; i++)
            {
                Clear();
                zdo.Set(KeyTwin, false);
                zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
                mother.Procreate();
                if (zdo.GetBool(KeyTwin)) { twins++; Assert.True(mother.IsPregnant() && mother.IsDue()); }
            }
            Assert.InRange(twins, low, high);
        }
        Clear();
        zdo.Set(KeyTwin, false);
        zdo.Set(ZDOVars.s_pregnant, 0L);

        // more matings: an update skips half as often for a master
        mother.m_maxCreatures = 1000;
        // The love-point requirement is set out of reach, so points only pile up and are never
        // spent on a mating. Over 400 updates, level 0 keeps about half (range 160–240) and level
        // 100 about three quarters (260–340), because only half as many updates are skipped.
        mother.m_requiredLovePoints = 100000;
        foreach (var (level, low, high) in new[] { (0f, 160, 240), (100f, 260, 340) })
        {
            SetLevel(SkillId.Breeding, level);
            zdo.Set(ZDOVars.s_lovePoints, 0);
            for (int i = 0; i < 400; i++) mother.Procreate();
            Assert.InRange(zdo.GetInt(ZDOVars.s_lovePoints), low, high);
        }
        mother.m_nview.Destroy();
        father.m_nview.Destroy();
        SetLevel(SkillId.Breeding, 0f);
    }

    [Fact]
    public void Young_grow_up_and_eggs_hatch_sooner_near_a_breeder()
    {
        SetLevel(SkillId.Breeding, 0f);
        GameObject piglet = Creature("Boar_piggy", 10f, typeof(Growup));
        piglet.GetComponent<Growup>().m_grownPrefab = Creature("Boar", 20f);
        Growup Aged()
        {
            Growup g = Spawn<Growup>(piglet, Near);
            // The piglet is 2200 seconds old, short of its 3000-second grow time, so with no
            // breeder near it stays young.
            g.m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddSeconds(-2200).Ticks);
            return g;
        }

        Growup young = Aged();
        young.GrowUpdate();
        // Unity's bool conversion on the component is false once its object is destroyed. Here it
        // tells whether the piglet grew into the adult prefab.
        Assert.True(young);
        Assert.Equal(3000f, young.m_growTime);

        // a second player near by who knows breeding fully, so the local player's points can be counted
        var peer = new ZNetPeer(2013L);
        Player other = OtherPlayer(Near, peer.m_uid, 90L);
        other.m_nview.GetZDO().Set(KeyBreeding, 1f);
        // The peer is registered under the other player's uid, so the points routed to that player
        // can be inspected on it.
        ZNet.instance.GetPeers().Add(peer);
        try
        {
            young = Aged();
            // With a full breeder near, 2200 seconds is enough to grow up. The local player gets 2
            // points, the same 2 are routed to the peer as the breeding skill's id and amount, and
            // m_growTime itself is left at 3000.
            Assert.Equal(2f, Gain(SkillId.Breeding, young.GrowUpdate), 0.01f);
            Assert.False(young);
            Assert.Contains(peer.m_routed, r => r.method == Shared.RaiseRpc && r.parameters.SequenceEqual(new object[] { (int)SkillId.Breeding, 2f }));

            GameObject egg = Prefab("ChickenEgg", typeof(ZNetView), typeof(ItemDrop), typeof(EggGrow));
            egg.GetComponent<EggGrow>().m_grownPrefab = Creature("Chicken");
            // The egg is 75 % of its 1800 seconds along. A stack of 2 does not hatch and gives no
            // points. A single egg hatches with the breeder near and gives 3 points, and its
            // m_growTime stays 1800.
            foreach (var (stack, hatched, points) in new[] { (2, false, 0f), (1, true, 3f) })
            {
                EggGrow e = Spawn<EggGrow>(egg, Near);
                e.m_item.SetStack(stack);
                e.m_nview.GetZDO().Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds() - 0.75f * 1800f);
                Assert.Equal(points, Gain(SkillId.Breeding, e.GrowUpdate), 0.01f);
                Assert.Equal(hatched, !e);
                Assert.Equal(1800f, e ? e.m_growTime : 1800f);
                if (e) e.m_nview.Destroy();
            }
        }
        finally
        {
            Object.Destroy(other.gameObject);
            ZNet.instance.GetPeers().Remove(peer);
        }
        foreach (Character c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            if (c is not Player) c.m_nview.Destroy();
    }

    [Fact]
    public void A_butcher_gets_more_meat_and_hide_from_the_players_own_kills()
    {
        GameObject prefab = Creature("Deer", 10f, typeof(CharacterDrop));
        prefab.GetComponent<CharacterDrop>().m_drops.AddRange(new[]
        {
            new CharacterDrop.Drop { m_prefab = Item("DeerMeat").gameObject, m_amountMin = 1, m_amountMax = 2 },
            new CharacterDrop.Drop { m_prefab = Item("DeerHide").gameObject, m_amountMin = 1, m_amountMax = 2 },
            new CharacterDrop.Drop { m_prefab = Item("TrophyDeer").gameObject, m_chance = 0.5f },
        });
        CharacterDrop deer = Spawn<CharacterDrop>(prefab, Near);
        // The kill is credited to the local player through the attacker of the last hit. Butchery
        // reads this to decide whose kill it was.
        deer.m_character.m_lastHit = new HitData { m_attacker = P.GetZDOID() };

        var meat = new float[2];
        for (int level = 0; level < 2; level++)
        {
            SetLevel(SkillId.Butchery, level * 100f);
            // Each of 300 kills drops meat and hide at 1–2 each. The trophy is never multiplied
            // and stays at 1. At level 0 the 300 kills give 600 points, which is 2 per kill.
            float points = Gain(SkillId.Butchery, () =>
            {
                for (int n = 0; n < 300; n++)
                    foreach (var (item, amount) in deer.GenerateDropList())
                        if (item.name == "TrophyDeer") Assert.Equal(1, amount);
                        else meat[level] += amount;
            });
            if (level == 0) Assert.Equal(600f, points, 0.5f);
        }
        // A level-100 butcher gets 20–40 % more meat and hide than a level-0 one.
        Assert.InRange(meat[1] / meat[0], 1.2f, 1.4f);

        SetLevel(SkillId.Butchery, 0f);
        deer.m_character.m_nview.GetZDO().Set(ZDOVars.s_level, 3);
        // A level-3 deer gives 6 points, three times the 2 a level-1 kill gives.
        Assert.Equal(6f, Gain(SkillId.Butchery, () => deer.GenerateDropList()), 0.01f);

        // a kill with no player behind the last hit: the game's drops, no points
        SetLevel(SkillId.Butchery, 100f);
        Character wolf = Spawn<Character>(Creature("Wolf"), Near);
        deer.m_character.m_lastHit = new HitData { m_attacker = wolf.GetZDOID() };
        deer.m_character.m_nview.GetZDO().Set(ZDOVars.s_level, 1);
        int total = 0;
        // A wolf's kill at butchery 100 still averages 3 meat and hide per deer (1.5 + 1.5), about
        // 300 over 100 kills, so no bonus applies.
        for (int n = 0; n < 100; n++) total += deer.GenerateDropList().Where(e => e.Key.name != "TrophyDeer").Sum(e => e.Value);
        Assert.InRange(total, 260, 340);
        // With no last hit at all, the kill gives no points.
        deer.m_character.m_lastHit = null;
        SetLevel(SkillId.Butchery, 0f);
        Assert.Equal(0f, Gain(SkillId.Butchery, () => deer.GenerateDropList()));
        deer.m_character.m_nview.Destroy();
        wolf.m_nview.Destroy();
    }
}
