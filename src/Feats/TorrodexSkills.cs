using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static Skills;

namespace Torrodex.Feats;

/// <summary>
/// The skills as the game knows them: each gets a Jotunn SkillType,
/// its icon from the same source the vanilla skill screen uses, and its names
/// through Lang. From there the game does the rest — the skill screen lists
/// it, the skill gain popup names it and the levels go into the save file.
/// </summary>
public static class TorrodexSkills
{
    private static readonly Dictionary<SkillId, SkillType> s_types = new();
    private static readonly Dictionary<SkillId, SkillConfig> s_configs = new();

    public static void Register()
    {
        foreach (SkillDef d in SkillTable.All)
        {
            var config = new SkillConfig
            {
                Identifier = d.Identifier,
                Name = "$" + d.Token,
                Description = "$" + d.Token + "_desc",
                IncreaseStep = 1,
            };
            // The SkillType given back by Jotunn is what the game stores levels under, so it is
            // kept per SkillId for every later lookup.
            s_types[d.Id] = SkillManager.Instance.AddSkill(config);
            // The same config object is kept so SetIcons can fill in the icon after registration.
            s_configs[d.Id] = config;
        }
        // the icons come from objects Jotunn knows as the game's own — at Awake
        // they are not there yet, so the lookup runs when everything is up
        PrefabManager.OnVanillaPrefabsAvailable += SetIcons;
    }

    private static void SetIcons()
    {
        foreach (SkillDef d in SkillTable.All)
        {
            Sprite icon = null;
            // several prefabs can serve the same skill, the first one found with an actual icon wins
            foreach (string name in d.Icon)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;
                var item = prefab.GetComponent<ItemDrop>();
                // An item's first icon is preferred; a prefab without one falls back to its Piece
                // icon.
                if (item != null && item.m_itemData.m_shared.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0)
                    icon = item.m_itemData.m_shared.m_icons[0];
                else if (prefab.GetComponent<Piece>() != null)
                    icon = prefab.GetComponent<Piece>().m_icon;
                // An icon is found only when it is not null, so a prefab with an empty icon lets
                // the search go on.
                if (icon != null) break;
            }
            if (icon == null)
                TorrodexPlugin.Log.LogWarning($"no icon for skill {d.Key} ({string.Join(", ", d.Icon)})");
            // Set even when null, so a skill with no icon found still gets a value and the warning
            // above is the only trace.
            s_configs[d.Id].Icon = icon;
        }
    }

    public static Sprite Icon(SkillId id) => s_configs.TryGetValue(id, out SkillConfig c) ? c.Icon : null;

    // None until Register has run (plugin Awake) — no feature calls this before then
    public static SkillType Type(SkillId id) => s_types.TryGetValue(id, out SkillType t) ? t : SkillType.None;

    // config off: effect and growth stop, the level itself stays in the save
    public static bool Enabled(SkillId id) => Cfg.Enabled(id);

    // 0..1, what a player is worth at this skill — 0 when the skill is off or unknown
    public static float Factor(Player p, SkillId id) =>
        p == null || !Enabled(id) ? 0f :
        Type(id) is SkillType t && t != SkillType.None ? p.GetSkillFactor(t) : 0f;

    public static float LocalFactor(SkillId id) => Factor(Player.m_localPlayer, id);

    // points belong to whoever did the work: the hooks call this with the
    // receiving player, on the machine where the work happens
    public static void Raise(Player p, SkillId id, float points)
    {
        // A switched-off skill gets no points at all, not even a reduced amount.
        if (p == null || !Enabled(id)) return;
        SkillType t = Type(id);
        float rest = points * Cfg.GainRate.Value;
        // Zero or negative points, or a zero GainRate, never reach RaiseSkill.
        if (t == SkillType.None || rest <= 0f) return;
        // RaiseSkill caps one call at +0.5 — a long job spends the rest in steps, so a
        // crafting bench that already gave 20 points is not cut off after one run
        for (int guard = 0; rest > 0f && guard < 1000; guard++)
        {
            float step = Mathf.Min(rest, 0.5f);
            p.RaiseSkill(t, step);
            rest -= step;
        }
    }

    public static void RaiseLocal(SkillId id, float points) => Raise(Player.m_localPlayer, id, points);

    // the current level, 0 when the skill is unknown
    public static float Level(Player p, SkillId id)
    {
        SkillType t = Type(id);
        return p != null && t != SkillType.None ? p.GetSkills().GetSkillLevel(t) : 0f;
    }
}
