using System;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using Torrodex.Core;
using HarmonyLib;
using UnityEngine;


namespace Torrodex.Feats
{
    // Tomorrow's weather for weatherlore, and a bearing home for navigation, shown as status
    // icons while the skill is high enough.
    internal static class Insight
    {
        public enum Kind { Weather, Home }

        public class SE_TorrodexInsight : StatusEffect
        {
            public Kind m_kind;
            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                // Unhashed, so the icon tray carries the actual words.
                m_name = Insight.Label(m_kind);
            }
            public override string GetIconText() => Detail(m_kind);
        }

        static SE_TorrodexInsight s_weather, s_home;

        public static void Register()
        {
            s_weather = Make(Kind.Weather, "TorrodexWeatherSense");
            s_home = Make(Kind.Home, "TorrodexHomeSense");
        }

        static SE_TorrodexInsight Make(Kind kind, string name)
        {
            var se = ScriptableObject.CreateInstance<SE_TorrodexInsight>();
            se.name = name;
            se.m_kind = kind;
            se.m_name = name;
            // Zero TTL: the effect never expires on its own, so whatever refreshes it owns it.
            se.m_ttl = 0;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            return se;
        }

        static string Label(Kind k) => k == Kind.Weather ? s_weatherLabel : s_homeLabel;
        // The second line in the tray — the icon's own text. Filled by the refresh rather than the draw.
        static string Detail(Kind k) => k == Kind.Weather ? s_weatherDetail : s_homeDetail;
        static string s_weatherLabel = "", s_weatherDetail = "", s_homeLabel = "", s_homeDetail = "";

        // Environment names mapped to their localisation tokens.
        static readonly Dictionary<string, string> WeatherTokens = new()
        {
            {"Clear","clear"},{"Heath clear","clear"},{"Mistlands_clear","clear"},{"Twilight_Clear","clear"},
            {"Rain","rain"},{"Mistlands_rain","rain"},{"LightRain","lightrain"},{"SwampRain","swamprain"},
            {"Misty","mist"},{"DeepForest Mist","forestmist"},{"Ashlands_misty","haze"},
            {"ThunderStorm","thunder"},{"Mistlands_thunder","thunder"},
            {"Snow","snow"},{"Twilight_Snow","snow"},{"SnowStorm","snowstorm"},{"Twilight_SnowStorm","snowstorm"},
            {"Ashlands_ashrain","ashrain"},{"Ashlands_CinderRain","cinderrain"},{"Ashlands_storm","ashstorm"},{"Ashlands_SeaStorm","seastorm"},
        };

        static long s_lastPeriod = -1;

        static float s_timer;
        static string s_lastEnv;

        // Replays EnvMan's choice for a period as a function of its inputs, seeded off the period
        // number. The random state is saved and restored around it.
        internal static EnvSetup Predict(long period, BiomeSector biome, Vector3 at)
        {
            var em = EnvMan.instance;
            // Unity's shared random state is saved here and restored in the finally, so seeding
            // below leaves no trace on any other random draw in the game.
            var state = UnityEngine.Random.state;
            try
            {
                // Seeding with the period number makes the pick repeatable: the same period, biome
                // and position always give the same environment. The cast to int keeps only the
                // low 32 bits of the period.
                UnityEngine.Random.InitState((int)period);
                var availableEnvs = em.GetAvailableEnvironments(biome);
                if (availableEnvs == null || availableEnvs.Count == 0) return null;
                // SelectWeightedEnvironment gets a copy, so the list EnvMan returns is never
                // handed out to be touched.
                availableEnvs = new List<EnvEntry>(availableEnvs);
                var pick = em.SelectWeightedEnvironment(availableEnvs);
                bool ashlands = WorldGenerator.IsAshlands(at.x, at.z);
                bool deepnorth = WorldGenerator.IsDeepnorth(at.x, at.z);
                // The override loop runs after the weighted pick and the last matching entry wins,
                // so an Ashlands or Deep North override always replaces the random choice at those
                // positions.
                foreach (var env in availableEnvs)
                {
                    if (env.m_ashlandsOverride && ashlands) pick = env.m_env;
                    if (env.m_deepnorthOverride && deepnorth) pick = env.m_env;
                }
                return pick;
            }
            finally { UnityEngine.Random.state = state; }
        }

        internal static string WeatherName(EnvSetup e)
            => e == null ? "?" : WeatherTokens.TryGetValue(e.m_name, out var t) ? Lang.T("torrodex_weather_" + t) : e.m_name.Replace('_', ' ');

        static void UpdateWeather(Player p, float f, float dt)
        {
            // Both strings are cleared first, so every early return hides the weather icon on this
            // tick.
            s_weatherLabel = s_weatherDetail = "";
            var em = EnvMan.instance;
            // While an environment override is active the seeded replay would not match what is
            // shown, so no forecast is given.
            if (em == null || ZNet.instance == null || em.GetEnvironmentOverride() != null) return;
            long timeSeconds = (long)ZNet.instance.GetTimeSeconds();
            long duration = em.m_environmentDuration;
            // A zero or negative duration would divide by zero below.
            if (duration <= 0) return;
            // Example: at 5000 s with a 666 s duration the period is 7, and it changes at 5328 s.
            long period = timeSeconds / duration;
            // The camera's position, falling back to the player's.
            var at = Utils.GetMainCamera() ? Utils.GetMainCamera().transform.position : p.transform.position;
            var biome = em.m_currentBiome;
            var now = Predict(period, biome, at);
            var next = Predict(period + 1, biome, at);

            // Seeing it for lore comes with watching it happen: experience is time exposed to the
            // weather. Inside, or under a roof, it teaches nothing.
            bool outside = !p.InShelter() && !p.InInterior();
            if (outside) TorrodexSkills.Raise(p, SkillId.WeatherLore, Tuning.WeatherPointsPerMinuteOutside / 60f * dt);
            // The 3-point bonus needs a real change seen outdoors; the s_lastPeriod check skips
            // the first tick, when there is nothing to compare against.
            if (s_lastPeriod >= 0 && period != s_lastPeriod && outside && now != null && now.m_name != s_lastEnv)
                TorrodexSkills.Raise(p, SkillId.WeatherLore, Tuning.WeatherPointsChange);
            s_lastPeriod = period;
            s_lastEnv = now?.m_name;

            // Seconds until the next period starts; with the example above, 5328 − 5000 = 328 s.
            float left = (period + 1) * duration - timeSeconds;
            // The forecast only shows once the change is within the skill's lead time, so a higher
            // skill sees it earlier.
            if (f <= 0f || next == null || left > Tuning.ForecastLead(f)) return;
            bool soon = now == null || now.m_name != next.m_name;
            // Rounded up with a floor of 1, so the last seconds read "1 minute" and never 0.
            int mins = Mathf.Max(1, Mathf.CeilToInt(left / 60f));
            if (f < Tuning.ForecastNameFrom)
            {
                if (!soon) return;
                // No identification at this level: only that a turn is coming.
                s_weatherLabel = Lang.T("torrodex_weather_turns");
                return;
            }
            s_weatherLabel = Lang.T(soon ? "torrodex_weather_soon" : "torrodex_weather_stays", WeatherName(next));
            s_weatherDetail = Lang.T("torrodex_minutes", mins);
            // Above three quarters skill the period after next is added, but only when it differs
            // from the next one.
            if (f >= Tuning.ForecastSecondFrom)
            {
                var third = Predict(period + 2, biome, at);
                if (third != null && third.m_name != next.m_name)
                    s_weatherLabel += " · " + Lang.T("torrodex_weather_then", WeatherName(third));
            }
        }

        // The bearing home, as a straight line.
        static readonly string[] CompassEn = {"N","NE","E","SE","S","SW","W","NW"};
        static readonly string[] CompassDe = {"N","NO","O","SO","S","SW","W","NW"};

        internal static bool Home(out Vector3 home)
        {
            home = Vector3.zero;
            // The bed wins: waking at it is where you are standing.
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint()) { home = profile.GetCustomSpawnPoint(); return true; }
            // With no bed set, home falls back to the start location's map icon. This dereferences
            // Game.instance without a null check.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out home);
        }

        // Shown only aboard a ship.
        static void UpdateHome(Player p, float f)
        {
            s_homeLabel = s_homeDetail = "";
            if (f <= 0f || Ship.GetLocalShip() == null || !Home(out var home)) return;
            var to = home - p.transform.position;
            to.y = 0;
            float dist = to.magnitude;
            // Within 50 m the icon is dropped.
            if (dist < 50f) return; // Home reached.
            // Atan2(x, z) measures clockwise from north (+z). Adding 360 and taking the remainder
            // keeps it in [0, 360); e.g. due west, (−1, 0), gives −90 → 270.
            float bearing = (Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg + 360f) % 360f;
            var names = Localization.instance != null && Localization.instance.GetSelectedLanguage() == "German" ? CompassDe : CompassEn;
            // The % 8 wraps 337.5° and above, which round to index 8, back to "N".
            string dir = names[Mathf.RoundToInt(bearing / 45f) % 8];
            s_homeLabel = f >= 0.75f ? Lang.T("torrodex_home", $"{dir} {Mathf.RoundToInt(bearing)}\u00b0") : Lang.T("torrodex_home", dir);
            // Distance is a reading like any other: rough until the sense is deep enough.
            s_homeDetail = f >= 0.75f
                ? (dist / 1000f).ToString("0.0") + " km"
                : (f >= 0.4f ? "~" + Mathf.Max(1, Mathf.RoundToInt(dist / 1000f)) + " km" : "");
        }

        static void Show(Player p, SE_TorrodexInsight se, bool on, SkillId icon)
        {
            var sem = p.GetSEMan();
            // Add and remove only on a change of state, so an icon that is already showing is not
            // added again.
            bool have = sem.HaveStatusEffect(se.NameHash());
            if (on && !have)
            {
                // The icon is the skill's own.
                se.m_icon = TorrodexSkills.Icon(icon);
                // The effect has zero TTL, so it stays until the !on branch removes it.
                sem.AddStatusEffect(se, false, 0, 0f, -1);
            }
            else if (!on && have) sem.RemoveStatusEffect(se.NameHash(), quiet: true);
        }

        // Refreshes both readings once a second for the local player.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Keep
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || s_weather == null) return;
                s_timer += Time.deltaTime;
                if (s_timer < 1f) return;
                // The whole elapsed time is passed on, so skill gain per second is the same
                // whatever the frame rate.
                float dt = s_timer;
                s_timer = 0;
                UpdateWeather(__instance, TorrodexSkills.Factor(__instance, SkillId.WeatherLore), dt);
                UpdateHome(__instance, TorrodexSkills.Factor(__instance, SkillId.Navigation));
                Show(__instance, s_weather, s_weatherLabel.Length > 0, SkillId.WeatherLore);
                Show(__instance, s_home, s_homeLabel.Length > 0, SkillId.Navigation);
            }
        }
    }
}
