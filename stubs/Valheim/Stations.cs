// A plain stand-in of the game (Valheim's own classes), not the game. This file: the fermenter,
// the smelting machines (the spinning wheel is one), the beehive, the fireplace and the cooking
// station. Their state is in their ZDO, and their RPCs are registered by name.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public int m_producedItems = 6;
    }

    public float m_fermentationDuration = 2400f;
    public float m_tapDelay = 1.5f;
    public List<ItemConversion> m_conversion = new();
    public Transform m_outputPoint;
    public ZNetView m_nview;
    public string m_delayedTapItem = "";

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_outputPoint = transform;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    string GetContent() => m_nview.GetZDO().GetString(ZDOVars.s_content);

    /// <summary>
    /// The game's fermenter reports Exposed when it stands out of cover. This stub never returns
    /// that value, so an uncovered barrel still ferments.
    /// </summary>
    public Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent())) return Status.Empty;
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>Seconds since the batch started, or -1 when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public ItemConversion GetItemConversion(string itemName)
        => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    /// <summary>An empty barrel takes a mead base (by its prefab's name hash) and starts fermenting it.</summary>
    void RPC_AddItem(long sender, int itemHash, bool silent)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty) return;
        ItemConversion conv = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == itemHash);
        if (conv == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, conv.m_from.gameObject.name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>A ready barrel is emptied; its bottles come out a moment later.</summary>
    void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        m_delayedTapItem = GetContent();
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        Invoke(nameof(DelayedTap), m_tapDelay);
    }

    void DelayedTap()
    {
        ItemConversion conv = GetItemConversion(m_delayedTapItem);
        if (conv == null) return;
        for (int i = 0; i < conv.m_producedItems; i++)
            ItemDrop.OnCreateNew(Instantiate(conv.m_to, m_outputPoint.position + Vector3.up * 0.5f, Quaternion.identity), false);
    }
}

public class Windmill : MonoBehaviour { }

/// <summary>A machine's clock in its ZDO: the time of its last update.</summary>
static class LastUpdate
{
    /// <summary>Seconds since the last update, whose time becomes now; -1 at the first update.</summary>
    internal static float Restamp(ZDO zdo, int key)
    {
        DateTime now = ZNet.instance.GetTime();
        long last = zdo.GetLong(key);
        zdo.Set(key, now.Ticks);
        return last == 0L ? -1f : (float)(now - new DateTime(last)).TotalSeconds;
    }
}

/// <summary>Ore goes in a queue; each product takes m_secPerProduct seconds of work and m_fuelPerProduct fuel
/// (none where m_maxFuel is 0), worked off in whole seconds since the last update.</summary>
public class Smelter : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; }

    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20, m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public bool m_requiresRoof, m_haveRoof, m_blockedSmoke;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    ZDO Zdo => m_nview.GetZDO();
    public int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued);
    public float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);
    public float GetBakeTimer() => Zdo.GetFloat(ZDOVars.s_bakeTimer);
    public float GetAccumulator() => Zdo.GetFloat(ZDOVars.s_accTime);
    /// <summary>Products come out as they are done, so none wait.</summary>
    public int GetProcessedQueueSize() => 0;
    static int QueueKey(int i) => ("item" + i).GetStableHashCode();

    ItemConversion GetItemConversion(string ore) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == ore);

    void RPC_AddOre(long sender, string name, bool silent)
    {
        if (!m_nview.IsOwner() || GetQueueSize() >= m_maxOre || GetItemConversion(name) == null) return;
        int n = GetQueueSize();
        Zdo.Set(QueueKey(n), name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
    }

    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        SetFuel(GetFuel() + 1f);
    }

    string RemoveOneOre()
    {
        int n = GetQueueSize();
        string first = Zdo.GetString(QueueKey(0));
        for (int i = 1; i < n; i++) Zdo.Set(QueueKey(i - 1), Zdo.GetString(QueueKey(i)));
        Zdo.Set(ZDOVars.s_queued, n - 1);
        return first;
    }

    /// <summary>
    /// This stub ignores m_requiresRoof, m_haveRoof, m_blockedSmoke and m_windmill. The game's
    /// smelter stops without a roof or with blocked smoke, and scales its work by the windmill's
    /// power.
    /// </summary>
    public void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = LastUpdate.Restamp(Zdo, ZDOVars.s_startTime);
        if (dt < 0f) return;
        float acc = GetAccumulator() + dt;
        float bake = GetBakeTimer();
        while (acc >= 1f)
        {
            acc -= 1f;
            if (GetQueueSize() == 0) { bake = 0f; continue; }
            if (m_maxFuel > 0)
            {
                float burn = m_fuelPerProduct / m_secPerProduct;
                if (GetFuel() < burn) continue;
                SetFuel(GetFuel() - burn);
            }
            bake += 1f;
            if (bake >= m_secPerProduct)
            {
                bake = 0f;
                QueueProcessed(RemoveOneOre());
            }
        }
        Zdo.Set(ZDOVars.s_accTime, acc);
        Zdo.Set(ZDOVars.s_bakeTimer, bake);
    }

    /// <summary>The ore's product drops out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueProcessed(string ore)
    {
        ItemConversion conv = GetItemConversion(ore);
        if (conv != null) ItemDrop.OnCreateNew(Instantiate(conv.m_to, transform.position + Vector3.up, Quaternion.identity), false);
    }
}

/// <summary>One honey per m_secPerUnit seconds since its last update, up to m_maxHoney.</summary>
public class Beehive : MonoBehaviour
{
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public string m_biome = "Meadows";
    public float m_maxCover = 0.25f;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating(nameof(UpdateBees), 0f, 10f);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);
    /// <summary>
    /// Both checks are fixed to true in this stub. The game's beehive tests the biome at its
    /// position against m_biome and its cover against m_maxCover.
    /// </summary>
    public bool CheckBiome() => true;
    public bool HaveFreeSpace() => true;

    void RPC_Extract(long caller)
    {
        int honey = GetHoneyLevel();
        if (!m_nview.IsOwner() || honey <= 0) return;
        for (int i = 0; i < honey; i++)
            Instantiate(m_honeyItem, m_spawnPoint.position + new Vector3(0f, 0.25f * i, 0f), Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    public void UpdateBees()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = LastUpdate.Restamp(zdo, ZDOVars.s_lastTime);
        if (dt < 0f || !CheckBiome() || !HaveFreeSpace()) return;
        float product = zdo.GetFloat(ZDOVars.s_product) + dt;
        if (product >= m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            product -= units * m_secPerUnit;
            zdo.Set(ZDOVars.s_level, Mathf.Min(GetHoneyLevel() + units, m_maxHoney));
        }
        zdo.Set(ZDOVars.s_product, product);
    }
}

/// <summary>A fire: each piece of wood adds one fuel, up to m_maxFuel.</summary>
public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f, m_secPerFuel = 3f;
    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    /// <summary>
    /// Fuel never burns down in this stub. The game's fireplace spends one unit per m_secPerFuel
    /// seconds unless m_infiniteFuel is set.
    /// </summary>
    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, m_maxFuel));
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public Skills.SkillType m_skill;
    public List<ItemConversion> m_conversion = new();
}
