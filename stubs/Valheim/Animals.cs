// A plain stand-in of the game (Valheim's own classes), not the game. This file: taming,
// breeding, growing up, hatching and what a creature drops, with their state in the ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A creature's mind; here only how long ago it came into the world.</summary>
public class BaseAI : MonoBehaviour
{
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L) m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    public TimeSpan GetTimeSinceSpawned() => ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime));
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f, m_fedDuration = 30f;
    public bool m_commandable;
    public ZNetView m_nview;
    public Character m_character;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);

    /// <summary>A step of taming: the time is taken off what is left.</summary>
    public void DecreaseRemainingTime(float time)
        => m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, GetRemainingTime() - time));

    public void Tame()
    {
        if (!m_nview.IsOwner() || m_character.IsTamed()) return;
        m_character.SetTamed(true);
    }

    /// <summary>Petting a tamed animal; a hold does nothing.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_character.IsTamed();
}

public static class SpawnSystem
{
    /// <summary>Live creatures of that prefab within the range.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab.name;
        return UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
            .Count(c => Utils.GetPrefabName(c.gameObject) == name && Vector3.Distance(c.transform.position, center) <= maxRange);
    }
}

/// <summary>A tamed animal's breeding: when due it gives birth; else an update may skip (m_pregnancyChance), and
/// with a partner near and room under m_maxCreatures it gathers love points until it is pregnant.</summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f, m_totalCheckRange = 10f, m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f, m_pregnancyDuration = 60f;
    public int m_maxCreatures = 4, m_requiredLovePoints = 4;
    public GameObject m_offspring, m_myPrefab, m_offspringPrefab;
    public ZNetView m_nview;
    Character m_character;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);
    }

    public bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    public bool IsDue()
        => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant))).TotalSeconds > m_pregnancyDuration;

    public void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if (!IsDue()) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GameObject young = Instantiate(m_offspring, transform.position + Vector3.right * 0.5f, Quaternion.identity);
            young.GetComponent<Character>()?.SetTamed(true);
            return;
        }
        if (UnityEngine.Random.value <= m_pregnancyChance) return;
        Vector3 at = transform.position;
        if (SpawnSystem.GetNrOfInstances(m_myPrefab, at, m_totalCheckRange) + SpawnSystem.GetNrOfInstances(m_offspringPrefab, at, m_totalCheckRange) >= m_maxCreatures) return;
        bool partner = FindObjectsByType<Character>(FindObjectsSortMode.None).Any(c => c != m_character && c.IsTamed()
            && Utils.GetPrefabName(c.gameObject) == m_myPrefab.name && Vector3.Distance(c.transform.position, at) <= m_partnerCheckRange);
        if (!partner) return;
        int love = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
        }
        zdo.Set(ZDOVars.s_lovePoints, love);
    }
}

/// <summary>A young one that has lived m_growTime seconds is replaced by m_grownPrefab.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
    public GameObject m_grownPrefab;
    public ZNetView m_nview;
    public BaseAI m_baseAI;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        InvokeRepeating(nameof(GrowUpdate), 10f, 10f);
    }

    public void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        bool tamed = GetComponent<Character>()?.IsTamed() ?? false;
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        if (tamed) grown.GetComponent<Character>()?.SetTamed(true);
        m_nview.Destroy();
    }
}

/// <summary>An egg: a single one that can grow hatches m_growTime seconds after its grow start.</summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 1800f;
    public GameObject m_grownPrefab;
    public ZNetView m_nview;
    public ItemDrop m_item;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
        InvokeRepeating(nameof(GrowUpdate), 5f, 5f);
    }

    /// <summary>Nothing here keeps an egg cold or covered.</summary>
    public bool CanGrow() => true;

    public void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_item.m_itemData.m_stack > 1 || !CanGrow()) { zdo.Set(ZDOVars.s_growStart, 0f); return; }
        float start = zdo.GetFloat(ZDOVars.s_growStart);
        if (start <= 0f) { zdo.Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds()); return; }
        if (ZNet.instance.GetTimeSeconds() <= start + m_growTime) return;
        GameObject chick = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        chick.GetComponent<Character>()?.SetTamed(true);
        m_nview.Destroy();
    }
}

/// <summary>What a creature drops: each drop by its chance, an amount from min to max, times the level.</summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new();
    public Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
}
