// A plain stand-in of the game (Valheim's own classes), not the game. This file: ships and their
// helm, wear and damage, the map's fog of war, and the weather.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The helm: who holds it is a player ID in the ship's ZDO.</summary>
public class ShipControlls : MonoBehaviour
{
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetUser() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0L;
    public bool HaveValidUser() => GetUser() != 0L && Player.GetPlayer(GetUser()) != null;
}

/// <summary>A ship: its sail pushes along its bow by the wind's angle, its oars push by m_backwardForce, its
/// rudder turns by m_rudderSpeed per control step. Players within 4 m of it are aboard.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public float m_sailForceFactor = 0.05f, m_backwardForce = 0.5f, m_rudderSpeed = 0.5f;
    public float m_stearForce = 0.5f, m_stearVelForceFactor = 0.1f, m_waterImpactDamage = 10f;
    public float m_rudderValue;
    public Speed m_speed;
    public ZNetView m_nview;
    public ShipControlls m_shipControlls;
    Rigidbody m_body;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_shipControlls = GetComponent<ShipControlls>();
        m_body = GetComponent<Rigidbody>();
    }

    void Update() => CustomFixedUpdate(Time.deltaTime);

    public static Ship GetLocalShip()
        => Player.m_localPlayer ? FindObjectsByType<Ship>(FindObjectsSortMode.None).FirstOrDefault(s => s.IsPlayerInBoat(Player.m_localPlayer)) : null;

    public bool IsPlayerInBoat(Player player) => Vector3.Distance(player.transform.position, transform.position) < 4f;
    public bool IsSailUp() => m_speed is Speed.Half or Speed.Full;
    public float GetSpeed() => Vector3.Dot(m_body.linearVelocity, transform.forward);

    /// <summary>The sail's share of the wind: full with the wind abeam, 0.70 with it astern, none with the
    /// bow close into it (fading out between readings of 0.75 and 0.80).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor()
    {
        float d = Vector3.Dot(EnvMan.instance.GetWindDir(), -transform.forward);
        return (0.7f + 0.3f * (1f - Mathf.Abs(d))) * (1f - Mathf.Clamp01((d - 0.75f) / 0.05f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
        => transform.forward * (m_sailForceFactor * sailSize * GetWindAngleFactor());

    /// <summary>Pushes the ship: by the sail when it is up, by the oars backwards while paddling.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsSailUp()) m_body.linearVelocity += GetSailForce(m_speed == Speed.Full ? 1f : 0.5f, fixedDeltaTime) * fixedDeltaTime;
        else if (m_speed == Speed.Back) m_body.linearVelocity += -transform.forward * (m_backwardForce * fixedDeltaTime);
    }

    public void ApplyControlls(Vector3 dir)
        => m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
}

/// <summary>A building piece's (or ship's) health, kept in its ZDO.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

/// <summary>The map: a square of pixels around the world's centre, explored in a circle around the local player.</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public float m_exploreRadius = 50f, m_exploreInterval = 2f, m_pixelSize = 12f;
    public int m_textureSize = 2048;
    public bool[] m_explored;
    float m_exploreTimer;

    void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    void Update() => UpdateExplore(Time.deltaTime, Player.m_localPlayer);

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.Clamp(Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f), 0, m_textureSize - 1);
        py = Mathf.Clamp(Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f), 0, m_textureSize - 1);
    }

    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval || player == null) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    void Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                float wx = (x + 0.5f - m_textureSize / 2f) * m_pixelSize, wz = (y + 0.5f - m_textureSize / 2f) * m_pixelSize;
                if (new Vector2(wx - p.x, wz - p.z).magnitude <= radius) Explore(x, y);
            }
    }

    /// <summary>True only for a pixel not explored before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        return true;
    }
}

public enum BiomeSector { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet, m_isCold, m_isFreezing;
    public float m_windMin, m_windMax = 1f;
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride, m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public BiomeSector m_biome;
    public List<EnvEntry> m_environments = new();
}

/// <summary>The weather: each period of m_environmentDuration seconds has its environment, drawn by weight among
/// the biome's with the random generator seeded by the period's number; in the Ashlands and the Deep North
/// their override entries stand instead.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_environmentDuration = 666;
    public float m_windPeriodDuration = 125f, m_dayLengthSec = 1800f, m_debugTime;
    public bool m_debugTimeOfDay;
    public BiomeSector m_currentBiome = BiomeSector.Meadows;
    public List<EnvSetup> m_environments = new();
    public List<BiomeEnvSetup> m_biomes = new();
    /// <summary>Where the wind blows to.</summary>
    public Vector3 m_windDir = Vector3.forward;
    /// <summary>An environment forced on the world (by an event or a command), or null.</summary>
    public EnvSetup m_environmentOverride;

    void Awake() => instance = this;

    public Vector3 GetWindDir() => m_windDir;
    public EnvSetup GetEnvironmentOverride() => m_environmentOverride;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
        => m_biomes.FirstOrDefault(b => b.m_biome == biome)?.m_environments;

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = environments.Sum(e => e.m_weight);
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry e in environments)
        {
            if (roll <= e.m_weight) return e.m_env;
            roll -= e.m_weight;
        }
        return environments.Last().m_env;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        if (m_environmentOverride != null) return m_environmentOverride;
        Camera cam = Utils.GetMainCamera();
        Vector3 at = cam ? cam.transform.position : Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        long period = (long)ZNet.instance.GetTimeSeconds() / m_environmentDuration;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        try
        {
            List<EnvEntry> envs = GetAvailableEnvironments(m_currentBiome);
            if (envs == null || envs.Count == 0) return null;
            EnvSetup pick = SelectWeightedEnvironment(envs);
            foreach (EnvEntry e in envs)
                if ((e.m_ashlandsOverride && WorldGenerator.IsAshlands(at.x, at.z)) || (e.m_deepnorthOverride && WorldGenerator.IsDeepnorth(at.x, at.z)))
                    pick = e.m_env;
            return pick;
        }
        finally { UnityEngine.Random.state = state; }
    }
}
