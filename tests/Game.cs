using System;
using System.Linq;
using Torrodex.Feats;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrodex.Tests;

/// <summary>The plug-in loaded once, as the example starts it: Harmony patches and the game's statics are per process.</summary>
public sealed class GameFixture
{
    public GameFixture() => Host.Start();
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>What the tests do as the game or its player would.</summary>
[Collection("game")]
public abstract class GameTest
{
    protected static Player P => Player.m_localPlayer;

    /// <summary>A level set straight in the game's store, published as the self-test's SetLevel does.</summary>
    protected static void SetLevel(SkillId id, float level)
    {
        Skills.Skill s = P.GetSkills().GetSkill(TorrodexSkills.Type(id));
        s.m_level = level;
        s.m_accumulator = 0f;
        Shared.Publish(P, true);
    }

    /// <summary>Full levels' costs plus the progress toward the next, as the self-test counts points.</summary>
    protected static float Points(SkillId id, Player p = null)
    {
        Skills.Skill s = (p ?? P).GetSkills().GetSkill(TorrodexSkills.Type(id));
        float sum = 0f;
        for (int level = 0; level < (int)s.m_level; level++) sum += (float)(Math.Pow(level + 1, 1.5) * 0.5 + 0.5);
        return sum + s.m_accumulator;
    }

    protected static float Gain(SkillId id, Action act, Player p = null)
    {
        float before = Points(id, p);
        act();
        return Points(id, p) - before;
    }

    /// <summary>An inactive GameObject with the given components, which wake on its copies.</summary>
    protected static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>An item prefab the game's databases know.</summary>
    protected static ItemDrop Item(string name, Action<ItemDrop.ItemData.SharedData> shared = null)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(name);
        if (!go)
        {
            go = Prefab(name, typeof(ItemDrop));
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLower();
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
        }
        var drop = go.GetComponent<ItemDrop>();
        shared?.Invoke(drop.m_itemData.m_shared);
        return drop;
    }

    protected static T Spawn<T>(GameObject prefab, Vector3 at) where T : Component
        => UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<T>();

    /// <summary>A second player in the world, owned by another client (peer).</summary>
    protected static Player OtherPlayer(Vector3 at, long peer, long playerID)
    {
        GameObject go = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(Skills), typeof(Player));
        go.transform.position = at;
        var p = go.GetComponent<Player>();
        p.m_playerID = playerID;
        go.SetActive(true);
        p.m_nview.GetZDO().SetOwner(peer);
        return p;
    }

    protected static int Drops(string prefab)
        => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => Utils.GetPrefabName(d.gameObject) == prefab).Sum(d => d.m_itemData.m_stack);

    protected static void ClearDrops()
    {
        foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(d.gameObject);
    }
}
