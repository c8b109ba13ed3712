// A plain stand-in of the game (Valheim's own classes), not the game: each class with the members
// the plug-in uses. The methods it patches or reads do the plain game work its changes show on.
// This file: the string hash, Utils, Localization, Game and its profile, the world and menus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number in every process and run (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    static string s_saveDataPath;

    /// <summary>The prefab a clone was made from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Camera GetMainCamera() => UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static string GetSaveDataPath() => s_saveDataPath;
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

/// <summary>Texts by language. "$token" words are replaced by the selected language's text, else English's;
/// an unknown token stays as it is.</summary>
public class Localization
{
    public static Localization instance { get; } = new();
    static readonly Regex Token = new(@"\$[\w-]+");
    readonly Dictionary<string, Dictionary<string, string>> m_texts = new();
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string text)
    {
        if (!m_texts.TryGetValue(language, out var words)) m_texts[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    public string Localize(string text) => Localize(text, 4);

    string Localize(string text, int depth)
    {
        if (string.IsNullOrEmpty(text) || depth == 0) return text;
        return Token.Replace(text, m =>
        {
            string key = m.Value.Substring(1);
            string found = Lookup(m_language, key) ?? Lookup("English", key);
            return found == null ? m.Value : Localize(found, depth - 1);
        });
    }

    string Lookup(string language, string key)
        => m_texts.TryGetValue(language, out var words) && words.TryGetValue(key, out string text) ? text : null;
}

public class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    readonly string m_filename;
    string m_playerName = "";
    readonly long m_playerID;
    Vector3? m_customSpawnPoint;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "player";
        m_playerID = 1000L + (uint)m_filename.GetStableHashCode();
    }

    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    /// <summary>The stand-in keeps profiles in memory only.</summary>
    public void Save() { }
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillGainRate = 1f;
    public string m_StartLocation = "StartTemple";
    static PlayerProfile s_profile = new("player");

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => s_profile;
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profile = new PlayerProfile(filename, fileSource);

    /// <summary>No world modifiers here: the amount stands.</summary>
    public int ScaleDrops(ItemDrop.ItemData item, int amount) => amount;

    /// <summary>The local player's character: its network object, body, skills and player, awake, then spawned.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = spawnPoint;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Skills>();
        var player = go.AddComponent<Player>();
        player.m_playerID = s_profile.GetPlayerID();
        go.SetActive(true);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

public class World
{
    public string m_name, m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public World(string name, string seed) { m_name = name; m_seedName = seed; }
    /// <summary>The stand-in keeps worlds in memory only.</summary>
    public void SaveWorldFWLData(DateTime backupTimestamp) { }
}

public class ServerJoinDataDedicated
{
    public string m_address;
    public ServerJoinDataDedicated(string address) => m_address = address;
}

public class ServerJoinData
{
    public ServerJoinDataDedicated m_dedicated;
    public ServerJoinData(ServerJoinDataDedicated dedicated) => m_dedicated = dedicated;
}

/// <summary>The main menu. Entering a world or a server needs the real game's scenes and network.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    ServerJoinData m_joinServer;

    void Awake() => instance = this;
    public void TransitionToMainScene() { }
    public void SetServerToJoin(ServerJoinData server) => m_joinServer = server;
    public void JoinServer() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    void Awake() => instance = this;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    void Awake() => instance = this;
}

/// <summary>The messages on screen: the stand-in keeps what it shows.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new();
    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_shown.Add(Localization.instance.Localize(text));
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>Where each location's map icon stands.</summary>
    public readonly Dictionary<string, Vector3> m_locationIcons = new();

    void Awake() => instance = this;

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);
    public bool IsZoneLoaded(Vector3 point) => true;
}

/// <summary>A flat world at sea level plus 10 m; the Ashlands lie far south, the Deep North far north.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; } = new();
    public float GetHeight(float wx, float wy) => 40f;
    public static bool IsAshlands(float x, float y) => y < -7000f;
    public static bool IsDeepnorth(float x, float y) => y > 7000f;
}
