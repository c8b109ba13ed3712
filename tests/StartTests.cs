/*
 * Checks that the plugin started correctly in a running game. Its instance and folder are set.
 * Every class with a HarmonyPatch attribute has patched its target under the plugin's id. Each
 * SkillTable entry has its own skill type, with an English name and an icon on the skills screen.
 * The config file holds the default gain rate and has every skill switched on.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Torrodex.Feats;
using Xunit;

namespace Torrodex.Tests;

public class StartTests : GameTest
{
    [Fact]
    public void The_plugin_loads_as_the_example_starts_it()
    {
        Assert.NotNull(TorrodexPlugin.Instance);
        Assert.Equal(Path.GetDirectoryName(typeof(TorrodexPlugin).Assembly.Location), TorrodexPlugin.PluginDir);

        // every patch class is applied to the target it names
        foreach (var patch in typeof(TorrodexPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
        {
            // A class may spread its target over several HarmonyPatch attributes, so they are
            // merged before the lookup. When argument types are given, they pick one overload;
            // otherwise the lookup is by name alone.
            var info = HarmonyMethod.Merge(patch.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList());
            MethodBase target = info.argumentTypes == null
                ? AccessTools.Method(info.declaringType, info.methodName)
                : AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
            Assert.Contains(TorrodexPlugin.PluginGuid, Harmony.GetPatchInfo(target).Owners);
        }

        // twenty skills, each with its own type, named in English on the skills screen
        var types = SkillTable.All.Select(d => TorrodexSkills.Type(d.Id)).ToList();
        // Two ids sharing one type would shrink the distinct count, and an id mapped to None is
        // not counted at all.
        Assert.Equal(20, types.Distinct().Count(t => t != Skills.SkillType.None));
        foreach (SkillDef d in SkillTable.All)
        {
            Skills.SkillDef def = P.GetSkills().m_skills.Single(s => s.m_skill == TorrodexSkills.Type(d.Id));
            Assert.Equal(d.NameEn, Localization.instance.Localize("$skill_" + def.m_skill.ToString().ToLower()));
            Assert.NotNull(def.m_icon);
        }

        string cfg = File.ReadAllText(TorrodexPlugin.Instance.Config.ConfigFilePath);
        Assert.Contains("SkillGainRate = 1", cfg);
        foreach (SkillDef d in SkillTable.All) Assert.Contains(d.Id + " = true", cfg);
    }
}
