// A small working replacement of Jotunn, the modding library the plug-in depends on: its main
// plug-in (which hooks the game's start through Harmony, as the library does), SkillManager,
// LocalizationManager/CustomLocalization, ItemManager/CustomStatusEffect, PrefabManager, the
// NetworkCompatibility attribute and ConfigurationManagerAttributes.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        void Awake() => new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);

        /// <summary>The managers' hooks into the game.</summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class ObjectDBUp
        {
            static void Postfix(ObjectDB __instance)
            {
                foreach (CustomStatusEffect se in ItemManager.Instance.m_statusEffects)
                    if (!__instance.m_StatusEffects.Contains(se.StatusEffect)) __instance.m_StatusEffects.Add(se.StatusEffect);
                PrefabManager.InvokeVanillaPrefabsAvailable();
            }
        }

        [HarmonyPatch(typeof(Skills), "Awake")]
        static class SkillsUp
        {
            static void Postfix(Skills __instance)
            {
                foreach (var (type, config) in SkillManager.Instance.m_skills)
                    __instance.m_skills.Add(new Skills.SkillDef
                    {
                        m_skill = type, m_description = config.Description, m_icon = config.Icon, m_increseStep = config.IncreaseStep,
                    });
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>Which peers must have the mod; there is no version handshake here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
        public Sprite Icon { get; set; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A mod's translations, handed on to the game's Localization.</summary>
    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            foreach (var (token, text) in translations) Localization.instance.AddWord(language, token, text);
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly CustomLocalization m_localization = new();
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new();
        internal readonly List<(Skills.SkillType, SkillConfig)> m_skills = new();

        /// <summary>The skill's type is the stable hash of its identifier; the skills screen names it by the
        /// token skill_&lt;type&gt;, which is given the config's name.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            var type = (Skills.SkillType)config.Identifier.GetStableHashCode();
            m_skills.Add((type, config));
            Localization.instance.AddWord("English", "skill_" + type.ToString().ToLower(), config.Name);
            return type;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        /// <summary>Fired once the game's own prefabs are up.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab ? prefab : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        internal readonly List<CustomStatusEffect> m_statusEffects = new();

        /// <summary>Known to the game's ObjectDB once it wakes (at once when it is up already).</summary>
        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            m_statusEffects.Add(statusEffect);
            if (ObjectDB.instance) ObjectDB.instance.m_StatusEffects.Add(statusEffect.StatusEffect);
            return true;
        }
    }
}

/// <summary>Tags a setting for the configuration manager; an admin-only setting is the server's to set.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
