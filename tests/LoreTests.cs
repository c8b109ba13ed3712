/*
 * Tests weather lore, rune lore and camp life. For weather, Weathers installs a fixed set of
 * meadow weathers, and Period searches forward for a period boundary where the predicted weather
 * changes or stays. Before then moves network time to just ahead of that boundary and runs the
 * engine, and the test reads the sense status effect put on the player. Rune lore and camp life
 * are checked by measuring points with Gain around known texts, rune stone and vegvisir reads,
 * dream texts, sleep and resting. Weather tests undo their changes in finally blocks so a failed
 * assertion does not leave the weathers, the shelter flag or a level behind.
 */
using System.Collections.Generic;
using System.Linq;
using Torrodex.Feats;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>Weather lore, rune lore and camp life.</summary>
public class LoreTests : GameTest
{
    /// <summary>
    /// The sense is looked up by this hash. Sense returns null while the player has no sense.
    /// </summary>
    static readonly int WeatherSense = "TorrodexWeatherSense".GetStableHashCode();
    static StatusEffect Sense() => P.GetSEMan().GetStatusEffect(WeatherSense);

    /// <summary>The meadows' weathers; returns the current period's duration in seconds.</summary>
    static long Weathers()
    {
        // Replaces EnvMan's environments and biomes. Meadows draws Clear with weight 2, and Rain,
        // Misty and ThunderStorm with the default weight. Ashlands_storm has weight 0 and the
        // Ashlands override flag, which the Ashlands assertion in the first test relies on.
        EnvMan em = EnvMan.instance;
        var setups = new[] { "Clear", "Rain", "Misty", "ThunderStorm", "Ashlands_storm" }.Select(n => new EnvSetup { m_name = n }).ToList();
        em.m_environments = setups;
        em.m_biomes = new List<BiomeEnvSetup> { new() { m_biome = BiomeSector.Meadows, m_environments = new List<EnvEntry>
        {
            new() { m_env = setups[0], m_weight = 2f }, new() { m_env = setups[1] }, new() { m_env = setups[2] }, new() { m_env = setups[3] },
            new() { m_env = setups[4], m_weight = 0f, m_ashlandsOverride = true },
        } } };
        em.m_currentBiome = BiomeSector.Meadows;
        return em.m_environmentDuration;
    }

    /// <summary>
    /// This is the predicted weather's name for a period in the meadows at the player's position.
    /// </summary>
    static string Name(long period) => Insight.WeatherName(Insight.Predict(period, BiomeSector.Meadows, P.transform.position));

    /// <summary>The first period from now whose weather the next one changes (or keeps), with what follows it.</summary>
    static long Period(System.Func<long, bool> wanted)
    {
        // Integer division gives the current period's index, and + 1 starts the search at the next
        // period. For example, at 1000 s with a 600 s duration the current period is 1 and the
        // search starts at 2.
        long p = (long)ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_environmentDuration + 1;
        while (!wanted(p)) p++;
        return p;
    }

    static void Before(long nextPeriod, float seconds)
    {
        // For example, period 5 with a 600 s duration and 300 seconds sets the time to 2700 s. The
        // engine then runs 1.2 s, so the sense can refresh before it is read.
        ZNet.instance.SetNetTime(nextPeriod * EnvMan.instance.m_environmentDuration - seconds);
        Engine.Run(1.2f);
    }

    [Fact]
    public void A_weather_wise_player_senses_the_coming_weather()
    {
        long dur = Weathers();
        try
        {
            long now = (long)ZNet.instance.GetTimeSeconds() / dur;
            Random.State state = Random.state;
            // Predicting the current period must give EnvMan's own current weather. It must also
            // leave Unity's global Random state as it was, so the game's own draws are not
            // disturbed.
            Assert.Equal(EnvMan.instance.GetCurrentEnvironment(), Insight.Predict(now, BiomeSector.Meadows, P.transform.position));
            Assert.Equal(state, Random.state);

            // a change, and a different weather after it
            long change = Period(p => Name(p - 1) != Name(p) && Name(p + 1) != Name(p));
            SetLevel(SkillId.WeatherLore, 100f);
            Before(change, 300f);
            // At level 100, 300 s before a change shows both the coming weather and the one after
            // it, and the icon reads "5 min".
            Assert.Equal($"Soon: {Name(change)} · then {Name(change + 1)}", Sense().m_name);
            Assert.Equal("5 min", Sense().GetIconText());
            SetLevel(SkillId.WeatherLore, 50f);
            Before(change, 300f);
            Assert.Equal($"Soon: {Name(change)}", Sense().m_name);

            // At level 10 nothing is sensed 300 s ahead. At 100 s ahead only the vague message
            // appears.
            SetLevel(SkillId.WeatherLore, 10f);
            Before(change, 300f);
            Assert.Null(Sense());
            Before(change, 100f);
            Assert.Equal("The weather is turning", Sense().m_name);

            // In a period that keeps the weather, level 10 senses nothing, while level 50 shows
            // "Stays:". 100 s ahead reads as "2 min".
            long stays = Period(p => Name(p - 1) == Name(p));
            Before(stays, 100f);
            Assert.Null(Sense());
            SetLevel(SkillId.WeatherLore, 50f);
            Before(stays, 100f);
            Assert.Equal($"Stays: {Name(stays)}", Sense().m_name);
            Assert.Equal("2 min", Sense().GetIconText());

            // An environment override hides the sense. Level 0 senses nothing even 30 s before a
            // change.
            EnvMan.instance.m_environmentOverride = new EnvSetup { m_name = "Clear" };
            Before(change, 100f);
            Assert.Null(Sense());
            EnvMan.instance.m_environmentOverride = null;
            SetLevel(SkillId.WeatherLore, 0f);
            Before(change, 30f);
            Assert.Null(Sense());

            // in the Ashlands their own weather overrides the draw
            Assert.Equal("Ashlands_storm", Insight.Predict(now, BiomeSector.Meadows, new Vector3(0f, 0f, -8000f)).m_name);
        }
        finally
        {
            EnvMan.instance.m_biomes.Clear();
            SetLevel(SkillId.WeatherLore, 0f);
        }
    }

    [Fact]
    public void Weather_lore_grows_outdoors_and_with_a_change_seen()
    {
        long dur = Weathers();
        try
        {
            SetLevel(SkillId.WeatherLore, 0f);
            Engine.Run(1.2f);
            // At level 0 outdoors, 6 s pays between 0.125 and 0.151 points. In shelter the same
            // time pays nothing.
            Assert.InRange(Gain(SkillId.WeatherLore, () => Engine.Run(6f)), 0.125f, 0.151f);
            P.m_inShelter = true;
            Assert.Equal(0f, Gain(SkillId.WeatherLore, () => Engine.Run(6f)));
            P.m_inShelter = false;

            long change = Period(p => Name(p - 1) != Name(p));
            // Starting 3 s before a change, 6 s of running crosses the boundary and pays 3 to 3.2
            // points. Crossing a boundary where the weather stays pays only 0 to 0.2.
            Before(change, 3f);
            Assert.InRange(Gain(SkillId.WeatherLore, () => Engine.Run(6f)), 3f, 3.2f);
            long stays = Period(p => Name(p - 1) == Name(p));
            Before(stays, 3f);
            Assert.InRange(Gain(SkillId.WeatherLore, () => Engine.Run(6f)), 0f, 0.2f);
        }
        finally
        {
            P.m_inShelter = false;
            EnvMan.instance.m_biomes.Clear();
        }
    }

    /// <summary>Rune lore's own rising level speeds its later points a little.</summary>
    [Fact]
    public void Reading_new_lore_teaches_rune_lore()
    {
        SetLevel(SkillId.RuneLore, 0f);
        string label = "lore_" + Random.Range(0, 1000000);
        // The first new text pays 15 points, and the same label again pays nothing.
        Assert.Equal(15f, Gain(SkillId.RuneLore, () => P.AddKnownText(label, "A text.")), 0.1f);
        Assert.Equal(0f, Gain(SkillId.RuneLore, () => P.AddKnownText(label, "A text.")));

        GameObject stones = Prefab("RuneStone", typeof(RuneStone));
        RuneStone stone = Spawn<RuneStone>(stones, new Vector3(300f, 40f, 7f));
        stone.m_label = label;
        RuneStone blank = Spawn<RuneStone>(stones, new Vector3(310f, 40f, 7f));
        // A hold interaction pays nothing, and so does a stone with no label. The labelled stone
        // pays 2 once, then nothing until 601 s have run, when it pays 2 again.
        Assert.Equal(0f, Gain(SkillId.RuneLore, () => stone.Interact(P, true, false)));
        Assert.Equal(0f, Gain(SkillId.RuneLore, () => blank.Interact(P, false, false)));
        Assert.Equal(2f, Gain(SkillId.RuneLore, () => stone.Interact(P, false, false)), 0.1f);
        Assert.Equal(0f, Gain(SkillId.RuneLore, () => stone.Interact(P, false, false)));
        Engine.Run(601f, 1f);
        Assert.Equal(2f, Gain(SkillId.RuneLore, () => stone.Interact(P, false, false)), 0.1f);

        GameObject vegvisirs = Prefab("Vegvisir", typeof(Vegvisir));
        Vegvisir one = Spawn<Vegvisir>(vegvisirs, new Vector3(400f, 40f, 9f)), two = Spawn<Vegvisir>(vegvisirs, new Vector3(-400f, 40f, 9f));
        // The list is removed so both vegvisirs count as new. Each pays 10 on its first read.
        // Positions are stored as x,z pairs joined by semicolons, here "400,9;-400,9".
        P.m_customData.Remove("torrodex_vegvisirs");
        Assert.Equal(10f, Gain(SkillId.RuneLore, () => one.Interact(P, false, false)), 0.1f);
        Assert.Equal(0f, Gain(SkillId.RuneLore, () => one.Interact(P, false, false)));
        Assert.Equal(10f, Gain(SkillId.RuneLore, () => two.Interact(P, false, false)), 0.1f);
        Assert.Equal("400,9;-400,9", P.m_customData["torrodex_vegvisirs"]);

        SleepText sleep = SleepText.instance;
        // With no dream texts nothing is shown and nothing is paid. With one text the dream pays
        // 5.
        Assert.Equal(0f, Gain(SkillId.RuneLore, sleep.ShowDreamText));
        sleep.m_dreamTexts.Add("You dream of a raven.");
        Assert.Equal(5f, Gain(SkillId.RuneLore, sleep.ShowDreamText), 0.1f);
        sleep.m_dreamTexts.Clear();
        foreach (Object o in new Object[] { stone.gameObject, blank.gameObject, one.gameObject, two.gameObject }) Object.Destroy(o);
        SetLevel(SkillId.RuneLore, 0f);
    }

    [Fact]
    public void Rune_lore_speeds_only_the_local_players_learning()
    {
        SetLevel(SkillId.RuneLore, 100f);
        Player other = OtherPlayer(P.transform.position, 2020L, 95L);
        other.GetSkills().GetSkill(TorrodexSkills.Type(SkillId.RuneLore)).m_level = 100f;
        // The other player has rune lore 100 and so does the local one, yet raising the other's
        // smelting by 10 gains exactly 10. The other player is passed to Gain so their own points
        // are read.
        Assert.Equal(10f, Gain(SkillId.Smelting, () => TorrodexSkills.Raise(other, SkillId.Smelting, 10f), other), 0.01f);
        Object.Destroy(other.gameObject);
        SetLevel(SkillId.RuneLore, 0f);
        SetLevel(SkillId.Smelting, 0f);
    }

    [Fact]
    public void A_camper_rests_longer_and_learns_by_sleep_and_rest()
    {
        SEMan sem = P.GetSEMan();
        var ttl = new float[2];
        for (int level = 0; level < 2; level++)
        {
            // The effect is removed before it is added so each level's time is taken from a fresh
            // effect. Level 100 must give 1.4 times level 0's time.
            SetLevel(SkillId.CampLife, level * 100f);
            sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            sem.AddStatusEffect(SEMan.s_statusEffectRested, true);
            ttl[level] = sem.GetStatusEffect(SEMan.s_statusEffectRested).m_ttl;
        }
        Assert.Equal(1.4f, ttl[1] / ttl[0], 0.01f);
        sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);

        SetLevel(SkillId.CampLife, 0f);
        // Falling asleep pays nothing, and waking pays 5.
        Assert.Equal(0f, Gain(SkillId.CampLife, () => P.SetSleeping(true)));
        Assert.Equal(5f, Gain(SkillId.CampLife, () => P.SetSleeping(false)), 0.01f);

        sem.AddStatusEffect(SEMan.s_statusEffectResting, true);
        // The first 5.5 s of resting are run before measuring. The next 60 s then pay 0.9 to 1.01
        // points, and once resting is removed 10 s pay nothing.
        Engine.Run(5.5f);
        Assert.InRange(Gain(SkillId.CampLife, () => Engine.Run(60f)), 0.9f, 1.01f);
        sem.RemoveStatusEffect(SEMan.s_statusEffectResting, true);
        Assert.Equal(0f, Gain(SkillId.CampLife, () => Engine.Run(10f)));
        SetLevel(SkillId.CampLife, 0f);
    }
}
