using BepInEx.Configuration;
using System.Collections.Generic;
using Torrodex.Feats;

namespace Torrodex;

/// <summary>
/// The settings: how fast all skills grow, and which skills exist at all.
/// A switched-off skill is not removed from the save file — its level stays
/// in the character, only its growing and its effect stop, so a player who
/// turns it back on finds them untouched. That keeps a skill another mod
/// already offers from leaving a broken slot behind when this one steps back.
/// </summary>
public static class Cfg
{
    /// <summary>
    /// Scales every point Raise hands out; at 0 Raise returns before calling the game, so no skill
    /// grows at all.
    /// </summary>
    public static ConfigEntry<float> GainRate;

    private static readonly Dictionary<SkillId, ConfigEntry<bool>> s_enabled = new();

    public static void Bind(ConfigFile c)
    {
        var server = new ConfigurationManagerAttributes { IsAdminOnly = true };

        GainRate = c.Bind("1 - General", "SkillGainRate", 1f, new ConfigDescription(
            "How fast all Torrodex skills grow (1 = as designed, 0 = not at all). " +
            "The world's own skill gain setting applies on top.",
            new AcceptableValueRange<float>(0f, 5f), server));

        // one switch per skill, in the table's order, so the page lists them as on the skill screen
        foreach (SkillDef d in SkillTable.All)
        {
            // Keyed by the enum name, so renaming a SkillId member makes a new switch and drops
            // the old setting.
            s_enabled[d.Id] = c.Bind("2 - Skills", d.Id.ToString(), true, new ConfigDescription(
                $"The {d.NameEn} skill. Off: it neither grows nor helps (the level stays in the save). " +
                "Switch it off if another mod already adds such a skill.", null, server));
        }
    }

    /// <summary>
    /// A skill with no switch bound, or asked before Bind has run, counts as off.
    /// </summary>
    public static bool Enabled(SkillId id) => s_enabled.TryGetValue(id, out var e) && e.Value;

    /// <summary>
    /// Test-only: flips a skill switch straight in memory, so unit tests
    /// need not go through the config file.
    /// </summary>
    internal static void SetEnabledForTest(SkillId id, bool on)
    {
        // An id with no bound switch is left alone, so no new switch appears here.
        if (s_enabled.TryGetValue(id, out var e)) e.Value = on;
    }
}
