/*
 * Tests seamanship, navigation, cartography and the home sense, mostly on a ship made by Aboard.
 * Aboard builds the ship from an inactive prefab, puts the player aboard, writes the player's ID
 * as the helm user in the ship's ZDO, and sets the wind toward +z. Sail force, oar speed, rudder,
 * hull damage and the wind-angle factor are read at different levels and compared as ratios. Skill
 * gains are measured with Gain over engine runs, and the home sense is read as a status effect.
 * Ashore destroys every ship and puts the player back on land, and each ship test calls it, so the
 * next test starts with no ship.
 */
using Torrodex.Feats;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>Seamanship, navigation, cartography and the way home.</summary>
public class SeaTests : GameTest
{
    static readonly Vector3 Sea = new(500f, 30f, 500f);

    /// <summary>A ship at sea with the player aboard and at the helm; the wind blows from astern.</summary>
    static Ship Aboard(Vector3 at)
    {
        // Ships left from earlier tests are destroyed so Captain and the helm see only the new
        // one.
        foreach (Ship s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)) s.m_nview.Destroy();
        Ship ship = Spawn<Ship>(Prefab("Karve", typeof(ZNetView), typeof(Rigidbody), typeof(ShipControlls), typeof(Ship), typeof(WearNTear)), at);
        P.transform.position = at + Vector3.up;
        // Setting the user to 0 later empties the helm, which Captain then reports as null.
        ship.m_nview.GetZDO().Set(ZDOVars.s_user, P.GetPlayerID());
        EnvMan.instance.m_windDir = Vector3.forward;
        return ship;
    }

    static void Ashore()
    {
        foreach (Ship s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)) s.m_nview.Destroy();
        P.transform.position = new Vector3(0f, 40f, 0f);
        Engine.Run(2.5f);
    }

    [Fact]
    public void A_seamans_ship_sails_rows_steers_and_holds_better()
    {
        Ship ship = Aboard(Sea);
        Assert.Same(P, global::Torrodex.Feats.Sea.Captain(ship));
        var sail = new float[3];
        var oars = new float[3];
        var rudder = new float[3];
        var hurt = new float[3];
        var wnt = ship.GetComponent<WearNTear>();
        // There are three passes: level 0, level 100, and level 100 with an empty helm.
        for (int k = 0; k < 3; k++)
        {
            SetLevel(SkillId.Seamanship, k == 0 ? 0f : 100f);
            if (k == 2) ship.m_nview.GetZDO().Set(ZDOVars.s_user, 0L); // an empty helm
            sail[k] = ship.GetSailForce(1f, 0.02f).magnitude;

            var body = ship.GetComponent<Rigidbody>();
            // The ship starts from rest, so the speed picked up in one 0.02 s fixed update at Back
            // measures the oars. The field checks show the boosts never write into m_backwardForce
            // or m_rudderSpeed.
            body.linearVelocity = Vector3.zero;
            ship.m_speed = Ship.Speed.Back;
            ship.CustomFixedUpdate(0.02f);
            oars[k] = body.linearVelocity.magnitude;
            ship.m_speed = Ship.Speed.Stop;
            Assert.Equal(0.5f, ship.m_backwardForce);

            ship.m_rudderValue = 0f;
            ship.ApplyControlls(new Vector3(1f, 0f, 0f));
            rudder[k] = ship.m_rudderValue;
            Assert.Equal(0.5f, ship.m_rudderSpeed);

            // Health is read from the ZDO, falling back to the component's value, before and after
            // 50 blunt damage. The difference is the damage taken.
            float hp = ship.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health);
            var hit = new HitData();
            hit.m_damage.m_blunt = 50f;
            wnt.RPC_Damage(0, hit);
            hurt[k] = hp - ship.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health);
        }
        Assert.Null(global::Torrodex.Feats.Sea.Captain(ship));
        // At level 100 against level 0, the expected ratios are 1.15 for sail force, 1.25 for oars
        // and 1.3 for rudder. Hull damage drops to 0.65.
        Assert.Equal(1.15f, sail[1] / sail[0], 0.001f);
        Assert.Equal(1.25f, oars[1] / oars[0], 0.001f);
        Assert.Equal(1.3f, rudder[1] / rudder[0], 0.001f);
        Assert.Equal(0.65f, hurt[1] / hurt[0], 0.001f);
        // no captain: the sail, the oars and the hull are the ship's own; the rudder is the local player's
        Assert.Equal(sail[0], sail[2], 0.0001f);
        Assert.Equal(oars[0], oars[2], 0.0001f);
        Assert.Equal(hurt[0], hurt[2], 0.0001f);
        Assert.Equal(rudder[1], rudder[2], 0.0001f);
        SetLevel(SkillId.Seamanship, 0f);
        Ashore();
    }

    [Fact]
    public void A_navigator_sails_closer_to_the_wind()
    {
        Ship ship = Aboard(Sea);
        Vector3 wind = EnvMan.instance.GetWindDir();
        // The bow is turned 30° off the wind's source. √3/2 is cos 30°, the value passed to
        // WindAngleFactor below. At level 0 the sail draws nothing here; at level 100 it draws
        // enough to move the ship within 1 s at Full.
        ship.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 30f, 0f) * -wind);
        SetLevel(SkillId.Navigation, 0f);
        Assert.Equal(0f, ship.GetWindAngleFactor());
        SetLevel(SkillId.Navigation, 100f);
        Assert.Equal(Core.Tuning.WindAngleFactor((float)System.Math.Sqrt(3) / 2f, 1f), ship.GetWindAngleFactor(), 0.001f);
        Assert.True(ship.GetWindAngleFactor() > 0.1f);
        ship.m_speed = Ship.Speed.Full;
        Engine.Run(1f);
        Assert.True(ship.GetSpeed() > 0f);
        ship.m_speed = Ship.Speed.Stop;

        // running before the wind the navigator draws more than a beginner on the game's own curve
        ship.transform.rotation = Quaternion.LookRotation(wind);
        // With the wind from straight astern, level 100 gives 0.8 and level 0 gives 0.7.
        Assert.Equal(0.8f, ship.GetWindAngleFactor(), 0.001f);
        SetLevel(SkillId.Navigation, 0f);
        Assert.Equal(0.7f, ship.GetWindAngleFactor(), 0.001f);
        Ashore();
    }

    [Fact]
    public void Sailing_and_rowing_teach_by_the_second_at_the_helm()
    {
        Ship ship = Aboard(Sea + new Vector3(0f, 0f, 300f));
        var body = ship.GetComponent<Rigidbody>();
        Engine.Run(3f); // the map around is explored first
        SetLevel(SkillId.Seamanship, 0f);
        SetLevel(SkillId.Navigation, 0f);
        // Each row is the speed, whether the sail is up, and the points per second. That is 0.08
        // at 6 m/s under sail, 0.04 at 3 m/s under sail and at 1 m/s rowing, and nothing at 0.4
        // m/s. The range over 10 s allows up to 1.1 s of uncounted time.
        foreach (var (speed, sailUp, perSecond) in new[] { (6f, true, 0.08f), (3f, true, 0.04f), (1f, false, 0.04f), (0.4f, false, 0f) })
        {
            ship.m_speed = sailUp ? Ship.Speed.Full : Ship.Speed.Stop;
            body.linearVelocity = Vector3.forward * speed;
            EnvMan.instance.m_windDir = Vector3.back; // head on: the sail draws nothing
            float got = Gain(SkillId.Seamanship, () => Engine.Run(10f));
            Assert.InRange(got, perSecond * 8.9f, perSecond * 10.01f);
        }

        // close-hauled with the sail drawing: navigation too
        ship.m_speed = Ship.Speed.Full;
        body.linearVelocity = Vector3.forward * 6f;
        // Navigation pays about 0.05 per second here.
        EnvMan.instance.m_windDir = new Vector3(0.8f, 0f, -0.6f);
        Assert.InRange(Gain(SkillId.Navigation, () => Engine.Run(10f)), 0.05f * 8.9f, 0.05f * 10.01f);

        // off the helm the tick starts over
        ship.m_speed = Ship.Speed.Stop;
        body.linearVelocity = Vector3.forward * 3f;
        // The run is two 0.8 s spells at the helm with one empty frame between them. Together they
        // make 1.6 s but pay nothing, since neither spell reaches a full second on its own.
        float none = Gain(SkillId.Seamanship, () =>
        {
            Engine.Run(0.8f);
            ship.m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
            Engine.Frame(0.05f);
            ship.m_nview.GetZDO().Set(ZDOVars.s_user, P.GetPlayerID());
            Engine.Run(0.8f);
        });
        Assert.Equal(0f, none);
        SetLevel(SkillId.Seamanship, 0f);
        SetLevel(SkillId.Navigation, 0f);
        Ashore();
    }

    static StatusEffect HomeSense() => P.GetSEMan().GetStatusEffect("TorrodexHomeSense".GetStableHashCode());

    [Fact]
    public void A_navigator_at_sea_feels_the_way_home()
    {
        Ship ship = Aboard(Sea);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // Home is 2000 m west. Level 100 shows the bearing and "2.0 km", level 50 "~2 km", and
        // level 20 only the direction.
        profile.SetCustomSpawnPoint(Sea + new Vector3(-2000f, 0f, 0f));
        try
        {
            foreach (var (level, label, detail) in new[] { (100f, "Home: W 270°", "2.0 km"), (50f, "Home: W", "~2 km"), (20f, "Home: W", "") })
            {
                SetLevel(SkillId.Navigation, level);
                Engine.Run(1.2f);
                Assert.Equal(label, HomeSense().m_name);
                Assert.Equal(detail, HomeSense().GetIconText());
            }

            // Home is 1000 m east and 1000 m north, so the German label is expected. English is
            // set back right away and again in finally.
            Localization.instance.SetLanguage("German");
            profile.SetCustomSpawnPoint(Sea + new Vector3(1000f, 0f, 1000f));
            Engine.Run(1.2f);
            Assert.Equal("Heimweg: NO", HomeSense().m_name);
            Localization.instance.SetLanguage("English");

            // just west of north wraps to N
            profile.SetCustomSpawnPoint(Sea + new Vector3(-100f, 0f, 1000f));
            Engine.Run(1.2f);
            Assert.Equal("Home: N", HomeSense().m_name);

            // without a bed, the start location
            profile.ClearCustomSpawnPoint();
            Engine.Run(1.2f);
            Assert.Equal("Home: SW", HomeSense().m_name);

            // within 50 m of home, at 0, or off the ship: no sense
            profile.SetCustomSpawnPoint(Sea + new Vector3(30f, 0f, 30f));
            Engine.Run(1.2f);
            Assert.Null(HomeSense());
            profile.SetCustomSpawnPoint(Sea + new Vector3(-2000f, 0f, 0f));
            Engine.Run(1.2f);
            Assert.NotNull(HomeSense());
            SetLevel(SkillId.Navigation, 0f);
            Engine.Run(1.2f);
            Assert.Null(HomeSense());
            // The sense is restored at level 100 before the player steps 100 m off the ship, so
            // its loss comes from leaving the ship.
            SetLevel(SkillId.Navigation, 100f);
            Engine.Run(1.2f);
            P.transform.position = Sea + new Vector3(0f, 0f, 100f);
            Engine.Run(1.2f);
            Assert.Null(HomeSense());
        }
        finally
        {
            Localization.instance.SetLanguage("English");
            profile.ClearCustomSpawnPoint();
            SetLevel(SkillId.Navigation, 0f);
            Ashore();
        }
    }

    [Fact]
    public void A_cartographer_uncovers_more_land_and_a_navigator_more_sea()
    {
        var radius = new float[2];
        for (int k = 0; k < 2; k++)
        {
            SetLevel(SkillId.Cartography, k * 100f);
            // Each pass starts 400 m further west, so the first run there uncovers fresh map.
            P.transform.position = new Vector3(-3000f - 400f * k, 40f, -3000f);
            int before = Explored();
            float points = Gain(SkillId.Cartography, () => Engine.Run(2.5f));
            int uncovered = Explored() - before;
            // For example, 60 pixels × 144 m² / π ≈ 2750, giving a radius of about 52 m.
            radius[k] = Mathf.Sqrt(uncovered * 144f / Mathf.PI); // the circle's radius from its area in 12 m pixels
            // Level 0 pays 0.03 points per uncovered pixel. A second run in the same place
            // uncovers nothing and pays nothing.
            if (k == 0) Assert.Equal(uncovered * 0.03f, points, 0.01f);
            Assert.Equal(0f, Gain(SkillId.Cartography, () => Engine.Run(2.5f)));
            // The wider reach never writes into the minimap's own explore radius.
            Assert.Equal(50f, Minimap.instance.m_exploreRadius);
        }
        Assert.InRange(radius[0], 40f, 75f);
        Assert.True(radius[1] - radius[0] > 15f);

        SetLevel(SkillId.Cartography, 0f);
        SetLevel(SkillId.Navigation, 0f);
        Ship ship = Aboard(new Vector3(-3000f, 30f, 3000f));
        int sea = Explored();
        float nav = 0f, map = 0f;
        nav = Gain(SkillId.Navigation, () => map = Gain(SkillId.Cartography, () => Engine.Run(2.5f)));
        // At sea, navigation pays 0.01 per uncovered pixel and cartography pays nothing.
        Assert.Equal((Explored() - sea) * 0.01f, nav, 0.01f);
        Assert.Equal(0f, map);
        Ashore();
    }

    static int Explored()
    {
        int n = 0;
        // Counts the explored cells in the minimap's grid.
        foreach (bool b in Minimap.instance.m_explored) if (b) n++;
        return n;
    }
}
