using System.Collections.Generic;
using Torrodex.Feats;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Torrodex;

/// <summary>
/// Text must reach the client: skill names over the skill gain popup, the
/// messages below, the nothing-there notices. An untranslated $token shows up
/// as-is on screen, so every token used anywhere is listed here, English and
/// German. Skill names go in as $tokens too — the skill screen and its gain
/// popup localize them by themselves.
/// </summary>
public static class Lang
{
    // tokens used in C# and not tied to one skill; a {0} in the text takes an argument
    private static readonly (string, string, string)[] Texts =
    {
        ("torrodex_msg_thread_saved", "Cut thriftily: {0} {1} left over",           "Sparsam zugeschnitten: {0} {1} übrig"),
        // /weather: the forecast behind the next weather change
        ("torrodex_weather_turns",    "The weather is turning",                     "Das Wetter schlägt um"),
        ("torrodex_weather_soon",     "Soon: {0}",                                  "Bald: {0}"),
        ("torrodex_weather_stays",    "Stays: {0}",                                 "Bleibt: {0}"),
        ("torrodex_weather_then",     "then {0}",                                   "dann {0}"),
        ("torrodex_minutes",          "{0} min",                                    "{0} Min."),
        // weather names, keyed by the enum
        ("torrodex_weather_clear",       "clear",        "klar"),
        ("torrodex_weather_rain",        "rain",         "Regen"),
        ("torrodex_weather_lightrain",   "drizzle",      "Nieselregen"),
        ("torrodex_weather_swamprain",   "swamp rain",   "Sumpfregen"),
        ("torrodex_weather_mist",        "mist",         "Nebel"),
        ("torrodex_weather_forestmist",  "forest mist",  "Waldnebel"),
        ("torrodex_weather_haze",        "haze",         "Dunst"),
        ("torrodex_weather_thunder",     "thunderstorm", "Gewitter"),
        ("torrodex_weather_snow",        "snow",         "Schnee"),
        ("torrodex_weather_snowstorm",   "blizzard",     "Schneesturm"),
        ("torrodex_weather_ashrain",     "ash rain",     "Ascheregen"),
        ("torrodex_weather_cinderrain",  "cinder rain",  "Glutregen"),
        ("torrodex_weather_ashstorm",    "ash storm",    "Aschesturm"),
        ("torrodex_weather_seastorm",    "sea storm",    "Seesturm"),
        // the /home return-path report
        ("torrodex_home",                "Home: {0}",    "Heimweg: {0}"),
    };

    public static void Register()
    {
        CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
        var english = new Dictionary<string, string>();
        var german = new Dictionary<string, string>();

        // A token listed twice keeps its last text.
        foreach (var (token, en, de) in Texts) { english[token] = en; german[token] = de; }

        foreach (SkillDef d in SkillTable.All)
        {
            // Each skill needs both its name and its _desc token, matching the Name and
            // Description that TorrodexSkills puts into the skill config.
            english[d.Token] = d.NameEn; german[d.Token] = d.NameDe;
            english[d.Token + "_desc"] = d.DescEn; german[d.Token + "_desc"] = d.DescDe;
        }

        // Languages other than English and German get no entry here, so players in them see the
        // raw token.
        loc.AddTranslation("English", english);
        loc.AddTranslation("German", german);
    }

    // Localize with {0}/{1} arguments. An unknown token comes back as the token,
    // which reads as what it is and is easy to spot while playing.
    public static string T(string token, params object[] args)
    {
        // Before the game's localization is up, the bare token comes back without the leading $.
        var s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
        // Without arguments the text is not formatted, so braces in it are shown as they stand.
        if (args == null || args.Length == 0) return s;
        // A text with more placeholders than arguments throws, and then the unformatted text is
        // shown.
        try { return string.Format(s, args); }
        catch (System.FormatException) { return s; }
    }
}
