/*
 * Checks the shared skill machinery: raising points, turning them into levels and factors, reading
 * settings from a BepInEx config file, looking up localized texts, and publishing levels so other
 * players' clients can read them. Each player's factor (level / 100) is stored in their ZDO under
 * "torrodex_" plus the skill's table key. Shared reads that value for any player, and routes
 * points meant for someone else to their peer. Tests that rebind settings or change languages put
 * them back in finally blocks, since every test shares one game.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Torrodex.Feats;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>Points and levels, settings, languages and sharing between players.</summary>
public class CoreTests : GameTest
{
    /// <summary>
    /// Same key as the one published on the player's ZDO, so another player's level can be set
    /// without running their skills.
    /// </summary>
    static int Key(SkillId id) => ("torrodex_" + SkillTable.Get(id).Key).GetStableHashCode();

    [Fact]
    public void Raised_points_all_reach_the_game_and_rune_lore_speeds_them()
    {
        SetLevel(SkillId.RuneLore, 0f);
        SetLevel(SkillId.Smelting, 0f);
        // Raising 10 points at level 0 reaches the game as 10 points and lifts the level to at
        // least 3. Factor is then level / 100.
        Assert.Equal(10f, Gain(SkillId.Smelting, () => TorrodexSkills.Raise(P, SkillId.Smelting, 10f)), 0.01f);
        Assert.True(TorrodexSkills.Level(P, SkillId.Smelting) >= 3f);
        Assert.Equal(TorrodexSkills.Level(P, SkillId.Smelting) / 100f, TorrodexSkills.Factor(P, SkillId.Smelting));

        SetLevel(SkillId.RuneLore, 100f);
        // Rune lore at 100 adds 10 %, so 10 raised points arrive as 11.
        Assert.Equal(11f, Gain(SkillId.Smelting, () => TorrodexSkills.Raise(P, SkillId.Smelting, 10f)), 0.05f);
        SetLevel(SkillId.RuneLore, 0f);
    }

    [Fact]
    public void The_settings_file_sets_the_gain_rate_and_switches_skills_off()
    {
        string path = Path.Combine(Path.GetTempPath(), "torrodex-" + System.Guid.NewGuid() + ".cfg");
        try
        {
            // The file sets only the gain rate and the Smelting switch. Binding writes back the
            // missing entries, which is why "Brewing = true" shows up in the file. A rate of 2
            // turns 3 raised points into 6.
            File.WriteAllText(path, "[1 - General]\nSkillGainRate = 2\n[2 - Skills]\nSmelting = false\n");
            Cfg.Bind(new ConfigFile(path, false));
            SetLevel(SkillId.Brewing, 0f);
            Assert.Equal(6f, Gain(SkillId.Brewing, () => TorrodexSkills.Raise(P, SkillId.Brewing, 3f)), 0.01f);
            Assert.Contains("Brewing = true", File.ReadAllText(path));

            SetLevel(SkillId.Smelting, 50f);
            // A disabled skill reads as factor 0, both for the local player and through Shared,
            // and takes no points, yet its stored level of 50 is kept. Enabling it again brings
            // back the 0.5.
            Assert.Equal(0f, TorrodexSkills.Factor(P, SkillId.Smelting));
            Assert.Equal(0f, Shared.Factor(P, SkillId.Smelting));
            Assert.Equal(0f, Gain(SkillId.Smelting, () => TorrodexSkills.Raise(P, SkillId.Smelting, 5f)));
            Assert.Equal(50f, TorrodexSkills.Level(P, SkillId.Smelting));
            Cfg.SetEnabledForTest(SkillId.Smelting, true);
            Assert.Equal(0.5f, TorrodexSkills.Factor(P, SkillId.Smelting));

            File.WriteAllText(path, "[1 - General]\nSkillGainRate = 0\n");
            Cfg.Bind(new ConfigFile(path, false));
            Assert.Equal(0f, Gain(SkillId.Brewing, () => TorrodexSkills.Raise(P, SkillId.Brewing, 3f)));

            File.WriteAllText(path, "[1 - General]\nSkillGainRate = 9\n");
            Cfg.Bind(new ConfigFile(path, false));
            // A rate of 9 in the file is read as 5, so the rate is capped there.
            Assert.Equal(5f, Cfg.GainRate.Value);
        }
        finally
        {
            // The plugin's own config is bound again, so later tests get the real settings back.
            Cfg.Bind(TorrodexPlugin.Instance.Config);
            File.Delete(path);
            SetLevel(SkillId.Smelting, 0f);
        }
    }

    [Fact]
    public void Texts_come_in_the_selected_language()
    {
        Skills.SkillDef brewing = P.GetSkills().m_skills.Single(s => s.m_skill == TorrodexSkills.Type(SkillId.Brewing));
        string token = "$skill_" + brewing.m_skill.ToString().ToLower();
        try
        {
            Localization.instance.SetLanguage("German");
            Assert.Equal("Brauen", Localization.instance.Localize(token));
            Assert.Equal(SkillTable.Get(SkillId.Brewing).DescDe, Localization.instance.Localize(brewing.m_description));
            Assert.Equal("Bald: Regen", Lang.T("torrodex_weather_soon", Lang.T("torrodex_weather_rain")));
        }
        finally { Localization.instance.SetLanguage("English"); }

        Assert.Equal("Brewing", Localization.instance.Localize(token));
        Assert.Equal(SkillTable.Get(SkillId.Brewing).DescEn, Localization.instance.Localize(brewing.m_description));
        Assert.Equal("Soon: rain", Lang.T("torrodex_weather_soon", "rain"));
        // A text whose placeholders outnumber the arguments comes back as its unformatted
        // template. A key with no text comes back as "$" plus the key.
        Assert.Equal("Cut thriftily: {0} {1} left over", Lang.T("torrodex_msg_thread_saved", 3));
        Assert.Equal("{0} min", Lang.T("torrodex_minutes"));
        Assert.Equal("$torrodex_nothing_such", Lang.T("torrodex_nothing_such"));
    }

    [Fact]
    public void The_local_levels_are_published_on_spawn_and_then_every_five_seconds()
    {
        P.GetSkills().GetSkill(TorrodexSkills.Type(SkillId.Brewing)).m_level = 50f;
        P.OnSpawned();
        ZDO zdo = P.m_nview.GetZDO();
        // Spawning publishes the level at once: 50 becomes 0.5. A change to 70 shows only on the
        // next publish, which has not happened after 4 seconds but has after 5.5.
        Assert.Equal(0.5f, zdo.GetFloat("torrodex_brewing", 0f));

        P.GetSkills().GetSkill(TorrodexSkills.Type(SkillId.Brewing)).m_level = 70f;
        Engine.Run(4f);
        Assert.Equal(0.5f, zdo.GetFloat("torrodex_brewing", 0f));
        Engine.Run(1.5f);
        Assert.Equal(0.7f, zdo.GetFloat("torrodex_brewing", 0f));
        SetLevel(SkillId.Brewing, 0f);
    }

    [Fact]
    public void Another_players_skill_is_read_from_their_object_and_the_best_near_counts()
    {
        Player other = OtherPlayer(P.transform.position + Vector3.right * 10f, 2002L, 77L);
        try
        {
            SetLevel(SkillId.Breeding, 20f);
            other.m_nview.GetZDO().Set(Key(SkillId.Breeding), 0.8f);
            Assert.Equal(0.8f, Shared.Factor(other, SkillId.Breeding));
            // The other player stands 10 units away. Within 30 their 0.8 beats the local 0.2, and
            // Best reports who it came from. Within 5 only the local player counts.
            Assert.Equal(0.8f, Shared.Best(P.transform.position, 30f, SkillId.Breeding, out Player who));
            Assert.Same(other, who);
            Assert.Equal(0.2f, Shared.Best(P.transform.position, 5f, SkillId.Breeding));

            other.SetHealth(0f);
            // A player with no health is left out of Best.
            Assert.Equal(0.2f, Shared.Best(P.transform.position, 30f, SkillId.Breeding));

            other.m_nview.GetZDO().Set(Key(SkillId.Breeding), 1.7f);
            // A published value above 1 is read as 1. A player without a ZNetView reads as 0.
            Assert.Equal(1f, Shared.Factor(other, SkillId.Breeding));
            ZNetView view = other.m_nview;
            other.m_nview = null;
            Assert.Equal(0f, Shared.Factor(other, SkillId.Breeding));
            other.m_nview = view;
        }
        finally
        {
            Object.Destroy(other.gameObject);
            SetLevel(SkillId.Breeding, 0f);
        }
    }

    [Fact]
    public void Points_for_another_player_are_routed_to_their_client_and_checked_on_arrival()
    {
        Player other = OtherPlayer(P.transform.position, 2003L, 78L);
        var peer = new ZNetPeer(2003L);
        ZNet.instance.GetPeers().Add(peer);
        try
        {
            // Points for another player are not applied here. They go to that player's peer as one
            // routed call carrying the skill's id (11 for Trading) and the amount.
            Shared.Raise(other, SkillId.Trading, 3f);
            var (method, parameters) = Assert.Single(peer.m_routed);
            Assert.Equal(Shared.RaiseRpc, method);
            Assert.Equal(new object[] { 11, 3f }, parameters);
        }
        finally
        {
            ZNet.instance.GetPeers().Remove(peer);
            Object.Destroy(other.gameObject);
        }

        SetLevel(SkillId.Trading, 0f);
        long me = ZDOMan.GetSessionID();
        // On arrival, id 11 with 5 points is applied. An unknown id (20 or -1) is dropped, and so
        // are amounts of 0 or below and amounts as large as 51.
        Assert.Equal(5f, Gain(SkillId.Trading, () => ZRoutedRpc.instance.InvokeRoutedRPC(me, Shared.RaiseRpc, 11, 5f)), 0.01f);
        foreach (var (id, points) in new[] { (20, 5f), (-1, 5f), (11, 0f), (11, -2f), (11, 51f) })
            Assert.Equal(0f, Gain(SkillId.Trading, () => ZRoutedRpc.instance.InvokeRoutedRPC(me, Shared.RaiseRpc, id, points)));
        SetLevel(SkillId.Trading, 0f);
    }
}
