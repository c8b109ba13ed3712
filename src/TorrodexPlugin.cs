using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace Torrodex;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class TorrodexPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "modder.torrodex";
    public const string PluginName = "Torrodex";
    public const string PluginVersion = "1.0.0";

    public static TorrodexPlugin Instance { get; private set; }
    public static string PluginDir { get; private set; }
    public static BepInEx.Logging.ManualLogSource Log { get; private set; }

    // where a mod's own files are — for icons that belong to no game object
    public static string AssetPath(string fileName) => System.IO.Path.Combine(PluginDir ?? "", "Assets", fileName);

    Harmony _harmony;

    void Awake()
    {
        Instance = this;
        Log = Logger;
        // Set before anything asks AssetPath, which falls back to a relative path when this is
        // still null.
        PluginDir = System.IO.Path.GetDirectoryName(Info.Location);
        // Order matters: Lang and TorrodexSkills walk SkillTable, and Raise reads GainRate, so the
        // config is bound first.
        Cfg.Bind(Config);
        Lang.Register();
        Feats.TorrodexSkills.Register();
        Feats.Insight.Register();
        _harmony = new Harmony(PluginGuid);
        // Patches go in only after the skills are registered, so no hook runs while Type still
        // returns None.
        _harmony.PatchAll(typeof(TorrodexPlugin).Assembly);
        Dev.SelfTest.TryStart(gameObject);
    }

    /// <summary>
    /// Removes only the patches made under this mod's Harmony id.
    /// </summary>
    void OnDestroy() => _harmony?.UnpatchSelf();
}
