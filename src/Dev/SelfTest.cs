using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Torrodex.Core;
using Torrodex.Feats;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torrodex.Dev;

/// <summary>
/// Tests the mod inside the game. Started by an environment variable, it either joins a server or
/// creates a local world, then runs scenes that set skills directly, compare what the game does at
/// level 0 and at level 100, and write the results to report.txt next to a few screenshots.
/// </summary>
public class SelfTest : MonoBehaviour
{
    private string _out;
    private int _pass;
    private int _fail;
    private readonly List<string> _report = new();
    private Vector3 _home;

    /// <summary>
    /// Runs only when TORRODEX_SELFTEST names the output folder, and refuses to start without a
    /// -savedir scratch folder. The test profiles and worlds are saved for real, so they must never
    /// land in the player's own save folder.
    /// </summary>
    public static void TryStart(GameObject host)
    {
        var dir = Environment.GetEnvironmentVariable("TORRODEX_SELFTEST");
        if (string.IsNullOrEmpty(dir)) return;
        Application.runInBackground = true;
        // a scratch save folder per run, so the test worlds and profiles stay out of the real saves
        string[] args = Environment.GetCommandLineArgs();
        bool dirSet = false;
        // The loop stops one short of the end so that args[i + 1] always exists. If -savedir is
        // given more than once, the last one is the save path in use.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
            {
                Directory.CreateDirectory(args[i + 1]);
                Utils.SetSaveDataPath(args[i + 1]);
                dirSet = true;
            }
        if (!dirSet)
        {
            TorrodexPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
            return;
        }
        // The output folder travels on the component. Start creates it, and Flush creates it again
        // in case it was deleted in the meantime.
        host.AddComponent<SelfTest>()._out = dir;
    }

    /// <summary>
    /// Only the exact value "1" switches a flag on. "true", "yes" or an unset variable all count as
    /// off.
    /// </summary>
    private static bool Flag(string name) => (Environment.GetEnvironmentVariable("TORRODEX_SELFTEST_" + name) ?? "") == "1";
    private static string Var(string name) => Environment.GetEnvironmentVariable("TORRODEX_SELFTEST_" + name) ?? "";

    private void Start()
    {
        Directory.CreateDirectory(_out);
        // Every error or exception the game logs while the test runs goes into the report. A
        // failure outside a check still shows up next to the pass/fail lines.
        Application.logMessageReceived += OnLog;
        StartCoroutine(Run());
    }

    private void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type is LogType.Error or LogType.Exception)
            _report.Add($"[{type}] {condition}\n{stackTrace}");
    }

    private IEnumerator Run()
    {
        // Waits at most 600 real seconds for the main menu and the item database. If they never
        // appear, the run goes on anyway, and the entry steps report that FejdStartup is missing.
        float timeout = Time.realtimeSinceStartup + 600f;
        while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
            yield return null;
        // A fixed settling pause after the menu exists, before any world or server is entered.
        yield return new WaitForSecondsRealtime(4f);

        // A JOIN address wins over the WORLD flag. With neither set, the run writes "RESULT pass 0
        // fail 0" and quits.
        var join = Var("JOIN");
        if (!string.IsNullOrEmpty(join))
        {
            yield return Safe(EnterServer(join));
            // The scenes run only if a player actually spawned. A failed entry leaves just its own
            // report line and the final totals.
            if (Player.m_localPlayer != null) yield return Safe(Multiplayer());
        }
        else if (Flag("WORLD"))
        {
            yield return Safe(EnterWorld());
            if (Player.m_localPlayer != null) yield return Safe(WorldTest());
        }

        // The totals line is always the last line of report.txt. A harness can read the outcome
        // from it without counting PASS and FAIL lines.
        _report.Add($"RESULT pass {_pass} fail {_fail}");
        Flush();
        // Unhooked before quitting, so the engine's shutdown messages do not count against the
        // run.
        Application.logMessageReceived -= OnLog;
        // Half a real second after the last write before the process ends.
        yield return new WaitForSecondsRealtime(0.5f);
        Application.Quit();
    }

    /// <summary>
    /// Wraps a coroutine so that an exception ends only that step, as one failure, and the rest of
    /// the run carries on. C# does not allow a yield inside a try with a catch, so only MoveNext
    /// and Current are guarded, and the value is yielded outside the try.
    /// </summary>
    private IEnumerator Safe(IEnumerator inner)
    {
        while (true)
        {
            object current;
            try
            {
                // Only exceptions thrown by this enumerator's own MoveNext are caught. A nested
                // IEnumerator it yields runs as its own coroutine, which is why each scene is
                // wrapped in Safe separately.
                if (!inner.MoveNext()) yield break;
                current = inner.Current;
            }
            catch (Exception e) { _report.Add("step failed: " + e); _fail++; yield break; }
            yield return current;
        }
    }

    private void Flush()
    {
        Directory.CreateDirectory(_out);
        // Rewrites the whole file from the report list every time. An early flush, as in Research,
        // leaves a complete report so far if the game dies later.
        File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
    }

    private void Check(bool ok, string what)
    {
        // Every check adds to exactly one of the two totals.
        if (ok) _pass++; else _fail++;
        _report.Add((ok ? "PASS " : "FAIL ") + what);
    }

    // ---------------------------------------------------------------- creating a world in the game

    private IEnumerator EnterWorld()
    {
        var fejd = FejdStartup.instance;
        if (fejd == null) { _report.Add("world: no FejdStartup"); yield break; }

        const string profileName = "afrektester";
        var profile = new PlayerProfile(profileName, FileHelpers.FileSource.Local);
        profile.SetName("Afreker");
        // Without clearing the first-spawn flag, the fresh profile would go through the game's
        // first-arrival sequence before the player can be moved.
        profile.m_firstSpawn = false;
        profile.Save();
        Game.SetProfile(profileName, FileHelpers.FileSource.Local);

        // Fixed world name and seed, so every run generates the same terrain. The fixed
        // coordinates used by the scenes depend on this.
        var world = new World("TorrodexTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Local };
        // The world's metadata has to be on disk before the server is started on it.
        world.SaveWorldFWLData(DateTime.Now);

        fejd.m_world = world;
        fejd.m_startingWorld = true;
        // Hosts the world locally as the server, so the test player owns every object it spawns.
        ZNet.SetServer(true, false, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        fejd.TransitionToMainScene();

        _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);
        float timeout = Time.realtimeSinceStartup + 300f;
        // Waits up to 300 real seconds until the player exists, the scene is up and the spawn
        // teleport is over. Moving the player earlier would be undone by the teleport.
        while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) &&
               Time.realtimeSinceStartup < timeout) yield return null;
        if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }

        // Extra settling time for the zones around the spawn point to load.
        yield return new WaitForSecondsRealtime(6f);
        _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
    }

    private IEnumerator EnterServer(string address)
    {
        var fejd = FejdStartup.instance;
        if (fejd == null) { _report.Add("join: no FejdStartup"); yield break; }

        const string profileName = "afrekmp";
        var profile = new PlayerProfile(profileName, FileHelpers.FileSource.Local);
        profile.SetName("AfrekerMP");
        // A profile of its own for joining, so the multiplayer run never shares a character with
        // the local world run.
        profile.m_firstSpawn = false;
        profile.Save();
        Game.SetProfile(profileName, FileHelpers.FileSource.Local);

        fejd.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
        fejd.JoinServer();
        _report.Add("join: connecting to " + address);

        // Joining gets up to 240 real seconds, and 8 s to settle afterwards, because the world
        // arrives over the network.
        float timeout = Time.realtimeSinceStartup + 240f;
        while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) &&
               Time.realtimeSinceStartup < timeout) yield return null;
        if (Player.m_localPlayer == null) { _report.Add("join: player never spawned"); yield break; }

        yield return new WaitForSecondsRealtime(8f);
        _report.Add($"join: spawned at {Player.m_localPlayer.transform.position}, server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}");
    }

    /// <summary>
    /// The scenes are wrapped in Safe here as well as in Run, so a throw inside them stops only
    /// this inner layer.
    /// </summary>
    private IEnumerator Multiplayer() => Safe(MpScenes());
    /// <summary>
    /// With the RESEARCH flag, the world run only dumps game data and runs none of the checks.
    /// </summary>
    private IEnumerator WorldTest() => Flag("RESEARCH") ? Safe(Research()) : Safe(Scenes());

    // ---------------------------------------------------------------- helpers

    private static void Stand(Player p, Vector3 at)
    {
        // Puts the player 0.1 m above the ground at the target XZ. Any height given by the caller
        // is ignored.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        p.transform.position = at;
        // The rigidbody is moved and stopped too. Otherwise physics would carry the player back or
        // keep an old fall speed.
        p.m_body.position = at;
        p.m_body.linearVelocity = Vector3.zero;
    }

    private IEnumerator Travel(Player p, Vector3 at)
    {
        // Teleports 2 m above the target, then waits up to 90 real seconds for the teleport to end
        // and the zone to load. Only after that does Stand set the exact ground position.
        p.TeleportTo(at + Vector3.up * 2, p.transform.rotation, true);
        float limit = Time.realtimeSinceStartup + 90f;
        while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)) && Time.realtimeSinceStartup < limit) yield return null;
        // Without these pauses, the ground height read right after loading can still come from
        // terrain that is not yet built.
        yield return new WaitForSecondsRealtime(3f);
        Stand(p, at);
        yield return new WaitForSecondsRealtime(1f);
    }

    private void ClearArea(Vector3 c, float r)
    {
        int cleared = 0;
        foreach (var z in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            // Players and tamed creatures are never removed. Tamed animals from earlier scenes
            // stay as they are.
            if (z == null || !z.IsValid() || z.GetComponent<Player>() != null) continue;
            // The distance is measured in XZ only, so objects on a slope above or below the spot
            // are cleared too.
            if (Utils.DistanceXZ(z.transform.position, c) > r) continue;
            // Removes trees, logs, rocks, destructibles, pickables and wild creatures in the
            // radius. Pieces and item drops are left alone, so each scene clears its drops itself.
            if (z.GetComponent<TreeBase>() || z.GetComponent<TreeLog>() || z.GetComponent<Destructible>() ||
                z.GetComponent<MineRock>() || z.GetComponent<MineRock5>() || z.GetComponent<Pickable>() ||
                (z.GetComponent<Character>() is { } ch && !ch.IsTamed()))
            {
                z.Destroy();
                cleared++;
            }
        }
        _report.Add("scene: cleared " + cleared + " objects");
    }

    /// <summary>A camera pose looking at `target` from `dist` metres away on the given bearing, `height` metres up.</summary>
    private static Pose Look(Vector3 target, float bearing, float dist, float height)
    {
        // A bearing of 0 puts the camera on +Z of the target. Height is added after the horizontal
        // offset, and the rotation always looks back at the target.
        var from = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
        return new Pose(from, Quaternion.LookRotation(target - from));
    }

    /// <summary>A screenshot from a chosen camera pose, with the game camera and the HUD switched off meanwhile.</summary>
    private IEnumerator MainShot(string name, Pose pose)
    {
        var cam = Utils.GetMainCamera();
        var gc = GameCamera.instance;
        if (cam == null) { _report.Add("mainshot: no camera"); yield break; }
        // The game camera is switched off, because it would move the main camera back on the next
        // frame.
        if (gc != null) gc.enabled = false;
        if (Hud.instance != null) Hud.instance.m_userHidden = true;
        cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
        float fov = cam.fieldOfView;
        cam.fieldOfView = 50f;
        // Two frames for the new pose and HUD state to render, then the end of a frame, when the
        // screen can be read.
        yield return null;
        yield return null;
        yield return new WaitForEndOfFrame();
        Directory.CreateDirectory(_out);
        // CaptureScreenshot writes the file later, so two frames are left to pass before the
        // camera and HUD are given back.
        ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
        yield return null;
        yield return null;
        // The field of view is restored last. The HUD flag is cleared even if the HUD was hidden
        // before.
        cam.fieldOfView = fov;
        if (gc != null) gc.enabled = true;
        if (Hud.instance != null) Hud.instance.m_userHidden = false;
    }

    private IEnumerator Shot(string name)
    {
        // Captures whatever is on screen, HUD included. Callers place the player and open any
        // window before this.
        yield return new WaitForEndOfFrame();
        Directory.CreateDirectory(_out);
        ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
        yield return null;
        yield return null;
    }

    /// <summary>
    /// Puts a multi-line text on one report line. Null shows as the word "null".
    /// </summary>
    private static string Flat(string s) => s?.Replace('\n', '|') ?? "null";

    // ---------------------------------------------------------------- what the pieces the add-on reads are

    /// <summary>The combined bounds of an object's enabled renderers, particles left out.</summary>
    private static Bounds RendererBounds(GameObject go)
    {
        // With no enabled non-particle renderer, the result is the default bounds: zero size at
        // the origin.
        Bounds b = default;
        bool any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || !r.enabled) continue;
            // The first renderer seeds the bounds. Encapsulating into the default bounds would
            // pull in the origin.
            if (any) b.Encapsulate(r.bounds);
            else { b = r.bounds; any = true; }
        }
        return b;
    }

    private static Skills.Skill Data(Player p, SkillId id) => p.GetSkills().GetSkill(TorrodexSkills.Type(id));

    private static void SetLevel(Player p, SkillId id, float level)
    {
        var n = Data(p, id);
        // The accumulator is zeroed too, so progress left over from an earlier check never carries
        // into the next one. Publish then updates the shared copy of the level at once.
        n.m_level = level;
        n.m_accumulator = 0f;
        Shared.Publish(p, true);
    }

    private static void ResetAll(Player p)
    {
        // Used between scenes so that no scene starts with another scene's levels.
        foreach (var def in SkillTable.All) SetLevel(p, def.Id, 0f);
    }

    /// <summary>What the game stores right now for a skill: full levels plus the progress toward the next.</summary>
    private static float Points(Player p, SkillId id)
    {
        var n = Data(p, id);
        float sum = 0f;
        // Adds up the cost of each full level, (level + 1)^1.5 × 0.5 + 0.5, and then the progress
        // toward the next. For example, level 0 to 1 costs 1, and level 1 to 2 costs 2^1.5 × 0.5 +
        // 0.5 ≈ 1.91. Level 2 with 0.3 accumulated is therefore about 3.21 points. Checks compare
        // these sums before and after an action, so gains across a level-up are still measured.
        for (int level = 0; level < (int)n.m_level; level++) sum += (float)(System.Math.Pow(level + 1, 1.5) * 0.5 + 0.5);
        return sum + n.m_accumulator;
    }

    /// <summary>Spawns a prefab and marks the local player as its creator.</summary>
    private static GameObject SpawnAt(string prefab, Vector3 at, float yaw = 0f)
    {
        // Returns null for an unknown prefab name. Every scene tests the result before use.
        var pre = ZNetScene.instance.GetPrefab(prefab);
        if (pre == null) return null;
        var go = Object.Instantiate(pre, at, Quaternion.Euler(0f, yaw, 0f));
        // The local player is recorded as creator on both the network object and the piece, so any
        // rule that looks up who built a station finds this player.
        long me = Game.instance.GetPlayerProfile().GetPlayerID();
        var z = go.GetComponent<ZNetView>();
        z?.GetZDO()?.Set(ZDOVars.s_creator, me);
        var piece = go.GetComponent<Piece>();
        if (piece != null) piece.m_creator = me;
        return go;
    }

    private static void Remove(Component c)
    {
        if (c == null) return;
        var z = c.GetComponent<ZNetView>();
        // Goes through the network object so the removal reaches every peer. A component without a
        // valid network object is left where it is.
        if (z != null && z.IsValid()) z.Destroy();
    }

    private static int CountDrops(string prefab, Vector3 at, float r)
    {
        int n = 0;
        foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (d != null && Utils.GetPrefabName(d.gameObject) == prefab && Vector3.Distance(d.transform.position, at) < r)
                n += d.m_itemData.m_stack;
        return n;
    }

    private static void ClearDrops(Vector3 at, float r)
    {
        foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (d != null && Vector3.Distance(d.transform.position, at) < r) d.GetComponent<ZNetView>()?.Destroy();
    }

    /// <summary>The flattest dry spot within 40 metres of the centre, judged over `r` metres around it.</summary>
    private static Vector3 FlatSpot(Vector3 c, float r)
    {
        Vector3 best = c;
        float bestSpread = float.MaxValue;
        // Tries a 21 × 21 grid of points 4 m apart within 40 m of the centre. Each point is scored
        // by the height spread of the point itself and eight points r metres around it.
        for (int x = -40; x <= 40; x += 4)
        for (int z = -40; z <= 40; z += 4)
        {
            var spot = new Vector3(c.x + x, 0f, c.z + z);
            float here = ZoneSystem.instance.GetGroundHeight(spot);
            float lowest = here, highest = here;
            for (int d = 0; d < 8; d++)
            {
                float g = ZoneSystem.instance.GetGroundHeight(spot + Quaternion.Euler(0f, d * 45f, 0f) * Vector3.forward * r);
                lowest = Mathf.Min(lowest, g);
                highest = Mathf.Max(highest, g);
            }
            // Skips points less than 1 m above the water level, so the work spot is always dry.
            if (here < ZoneSystem.instance.m_waterLevel + 1f) continue;
            // Keeps 30 m away from (-130, 2), the same point SeaScene starts its search for water
            // from.
            if (Utils.DistanceXZ(spot, new Vector3(-130f, 0f, 2f)) < 30f) continue;
            // If no grid point qualifies, the centre itself is returned, with its height left at
            // the caller's value.
            if (highest - lowest < bestSpread) { bestSpread = highest - lowest; best = new Vector3(spot.x, here, spot.z); }
        }
        return best;
    }

    private static float Ground(Vector3 at) => ZoneSystem.instance.GetGroundHeight(at);
    private static Vector3 OnGround(Vector3 at, float up = 0.1f) => new(at.x, Ground(at) + up, at.z);

    // ---------------------------------------------------------------- the game's own numbers

    /// <summary>
    /// Reads the game's content: every station, recipe and care-taking piece, the creatures, the
    /// food and meads, every cooking station's cook times, the whole environment setup, the map,
    /// rested and skill settings. Written to research.txt.
    /// </summary>
    private IEnumerator Research()
    {
        var sb = new StringBuilder();
        // Sorted by name, so two dumps of the same game can be compared line by line.
        foreach (var p in ZNetScene.instance.m_prefabs.OrderBy(g => g.name))
        {
            if (p == null) continue;
            var fe = p.GetComponent<Fermenter>();
            if (fe != null)
                sb.AppendLine($"FERMENTER {p.name}: duration {fe.m_fermentationDuration}, " +
                              string.Join(", ", fe.m_conversion.Select(c => $"{c.m_from?.name}->{c.m_to?.name} x{c.m_producedItems}")));
            var sm = p.GetComponent<Smelter>();
            if (sm != null)
                sb.AppendLine($"SMELTER {p.name} ({sm.m_name}): secPerProduct {sm.m_secPerProduct}, fuel {sm.m_fuelItem?.name} perProduct {sm.m_fuelPerProduct}, maxOre {sm.m_maxOre}, maxFuel {sm.m_maxFuel}, windmill {sm.m_windmill != null}, roof {sm.m_requiresRoof}, " +
                              string.Join(", ", sm.m_conversion.Select(c => $"{c.m_from?.name}->{c.m_to?.name}")));
            var be = p.GetComponent<Beehive>();
            if (be != null)
                sb.AppendLine($"BEEHIVE {p.name}: secPerUnit {be.m_secPerUnit}, maxHoney {be.m_maxHoney}, biome {be.m_biome}, maxCover {be.m_maxCover}");
            var ck = p.GetComponent<CookingStation>();
            if (ck != null)
                sb.AppendLine($"COOKING {p.name}: skill {ck.m_skill}, " +
                              string.Join(", ", ck.m_conversion.Select(c => $"{c.m_from?.name}->{c.m_to?.name} {c.m_cookTime}s")));
            var fp = p.GetComponent<Fireplace>();
            // Only fires that are buildable pieces are listed.
            if (fp != null && p.GetComponent<Piece>() != null)
                sb.AppendLine($"FIRE {p.name}: secPerFuel {fp.m_secPerFuel}, maxFuel {fp.m_maxFuel}, fuel {fp.m_fuelItem?.name}, infinite {fp.m_infiniteFuel}");
            var sh = p.GetComponent<Ship>();
            if (sh != null)
                sb.AppendLine($"SHIP {p.name}: sailForceFactor {sh.m_sailForceFactor}, backwardForce {sh.m_backwardForce}, rudderSpeed {sh.m_rudderSpeed}, stearForce {sh.m_stearForce}, stearVel {sh.m_stearVelForceFactor}, waterImpactDamage {sh.m_waterImpactDamage}, hp {p.GetComponent<WearNTear>()?.m_health}");
            var tr = p.GetComponent<Trader>();
            if (tr != null)
                sb.AppendLine($"TRADER {p.name} ({tr.m_name}): " +
                              string.Join(", ", tr.m_items.Select(i => $"{i.m_prefab?.name} x{i.m_stack} {i.m_price}c{(string.IsNullOrEmpty(i.m_requiredGlobalKey) ? "" : " [" + i.m_requiredGlobalKey + "]")}")));
            var cr = p.GetComponent<CraftingStation>();
            if (cr != null)
                sb.AppendLine($"STATION {p.name} ({cr.m_name}): skill {cr.m_craftingSkill}");
            var rs = p.GetComponent<RuneStone>();
            if (rs != null)
                sb.AppendLine($"RUNESTONE {p.name}: label '{rs.m_label}' location '{rs.m_locationName}' random {rs.m_randomTexts?.Count}");
            var cc = p.GetComponent<Character>();
            if (cc != null && p.GetComponent<Player>() == null)
            {
                var tm = p.GetComponent<Tameable>();
                var pr = p.GetComponent<Procreation>();
                var gu = p.GetComponent<Growup>();
                var cd = p.GetComponent<CharacterDrop>();
                string line = $"CREATURE {p.name} ({cc.m_name}) faction {cc.m_faction} hp {cc.m_health}";
                if (tm != null) line += $" | TAME time {tm.m_tamingTime} fed {tm.m_fedDuration} commandable {tm.m_commandable}";
                if (pr != null) line += $" | BREED chance {pr.m_pregnancyChance} duration {pr.m_pregnancyDuration} love {pr.m_requiredLovePoints} interval {pr.m_updateInterval} max {pr.m_maxCreatures} offspring {pr.m_offspring?.name}";
                if (gu != null) line += $" | GROW {gu.m_growTime} -> {gu.m_grownPrefab?.name}";
                if (cd != null && cd.m_drops.Count > 0) line += " | DROPS " + string.Join(", ", cd.m_drops.Select(d => $"{d.m_prefab?.name} {d.m_amountMin}-{d.m_amountMax} {d.m_chance:0.##}{(d.m_levelMultiplier ? "" : " nolvl")}"));
                sb.AppendLine(line);
            }
        }
        // Flushes the report after each section and yields a frame, so the run keeps responding
        // during the long dump.
        Flush(); yield return null;

        foreach (var p in ObjectDB.instance.m_items.OrderBy(g => g.name))
        {
            var it = p != null ? p.GetComponent<ItemDrop>() : null;
            if (it == null) continue;
            var sd = it.m_itemData.m_shared;
            var recipe = ObjectDB.instance.GetRecipe(it.m_itemData);
            string rec = recipe != null ? $" | RECIPE {recipe.m_craftingStation?.name ?? "hand"} x{recipe.m_amount}: " +
                                          string.Join(", ", recipe.m_resources.Select(q => $"{q.m_resItem?.name}:{q.m_amount}")) : "";
            if (sd.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                (sd.m_food > 0f || sd.m_foodStamina > 0f || sd.m_foodEitr > 0f))
            {
                sb.AppendLine($"FOOD {p.name} ({Localization.instance.Localize(sd.m_name)}): hp {sd.m_food} st {sd.m_foodStamina} eitr {sd.m_foodEitr} burn {sd.m_foodBurnTime} regen {sd.m_foodRegen} drink {sd.m_isDrink}{rec}");
            }
            else if (sd.m_consumeStatusEffect != null)
            {
                var se = sd.m_consumeStatusEffect;
                string stats = se is SE_Stats s ? $" hpOT {s.m_healthOverTime} over {s.m_healthOverTimeDuration} hpUp {s.m_healthUpFront} stUp {s.m_staminaUpFront} stOT {s.m_staminaOverTime} eitrUp {s.m_eitrUpFront} eitrOT {s.m_eitrOverTime}" : "";
                sb.AppendLine($"MEAD {p.name} ({Localization.instance.Localize(sd.m_name)}): se {se.name} ({se.GetType().Name}) ttl {se.m_ttl} category '{se.m_category}'{stats}{rec}");
            }
            else if (recipe != null && recipe.m_resources.Any(q => q.m_resItem != null && (q.m_resItem.name.StartsWith("Linen") || q.m_resItem.name.StartsWith("Jute") || q.m_resItem.name == "Flax")))
            {
                sb.AppendLine($"CLOTH {p.name} ({Localization.instance.Localize(sd.m_name)}): type {sd.m_itemType}{rec}");
            }
            if (sd.m_value > 0) sb.AppendLine($"VALUE {p.name}: {sd.m_value}");
        }

        Flush(); yield return null;

        var env = EnvMan.instance;
        sb.AppendLine($"ENV duration {env.m_environmentDuration} windPeriod {env.m_windPeriodDuration} dayLength {env.m_dayLengthSec}");
        foreach (var b in env.m_biomes)
            sb.AppendLine($"ENV {b.m_biome}: " + string.Join(", ", b.m_environments.Select(e => $"{e.m_environment} w{e.m_weight}")));
        foreach (var e in env.m_environments)
            sb.AppendLine($"ENVSETUP {e.m_name}: wet {e.m_isWet} cold {e.m_isCold} freezing {e.m_isFreezing} wind {e.m_windMin}-{e.m_windMax}");

        var mm = Minimap.instance;
        sb.AppendLine($"MAP exploreRadius {mm.m_exploreRadius} pixelSize {mm.m_pixelSize} textureSize {mm.m_textureSize} interval {mm.m_exploreInterval}");

        var rested = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
        if (rested != null) sb.AppendLine($"RESTED base {rested.m_baseTTL} perComfort {rested.m_TTLPerComfortLevel}");
        // Needs a spawned player. Research runs only after WorldTest has confirmed one.
        sb.AppendLine($"SKILLS gainRate {Game.m_skillGainRate} deathFactor {Player.m_localPlayer.GetSkills().m_DeathLowerFactor}");

        Directory.CreateDirectory(_out);
        File.WriteAllText(Path.Combine(_out, "research.txt"), sb.ToString());
        _report.Add("research: wrote research.txt, " + sb.Length + " chars");
    }

    // ---------------------------------------------------------------- the checks

    /// <summary>Which scenes run: all of them by default, or only the named comma-separated ones (TORRODEX_SELFTEST_ONLY).</summary>
    private static bool Wants(string scene)
    {
        string only = Var("ONLY");
        // An empty ONLY value runs every scene. Names are trimmed and compared without case, so
        // "Brew, SMELT" selects two scenes.
        return string.IsNullOrEmpty(only) || only.Split(',').Any(s => s.Trim().Equals(scene, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerator Scenes()
    {
        var p = Player.m_localPlayer;
        // Ghost and god mode keep creatures and damage from interfering while the scenes spawn
        // animals and stations.
        p.SetGhostMode(true);
        p.SetGodMode(true);
        Player.m_enableAutoPickup = false;     // drops of one check must not end up in the inventory
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;    // noon: the sun is up in every scene
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 5f;
        // Moves the game clock to at least 40000 s. The scenes backdate timestamps by up to 2500
        // s, and those must stay after the start of the world's time.
        if (ZNet.instance.GetTimeSeconds() < 40000) ZNet.instance.SetNetTime(40000);

        // the work spot: flat and dry, so that the scenes can place their pieces side by side
        _home = FlatSpot(new Vector3(-100f, 0f, -20f), 6f);

        // Every skill starts at 0, whatever the saved profile held.
        ResetAll(p);

        // The order is fixed. A scene that throws counts one failure, and the next scene still
        // runs.
        if (Wants("register")) yield return Safe(RegisterChecks(p));
        if (Wants("weather")) yield return Safe(WeatherScene(p));
        if (Wants("brew")) yield return Safe(BrewScene(p));
        if (Wants("smelt")) yield return Safe(SmeltScene(p));
        if (Wants("bees")) yield return Safe(BeeScene(p));
        if (Wants("fire")) yield return Safe(FireScene(p));
        if (Wants("tame")) yield return Safe(TameScene(p));
        if (Wants("breed")) yield return Safe(BreedScene(p));
        if (Wants("butcher")) yield return Safe(ButcherScene(p));
        if (Wants("daily")) yield return Safe(DailyScene(p));
        if (Wants("trade")) yield return Safe(TradeScene(p));
        if (Wants("map")) yield return Safe(MapScene(p));
        if (Wants("sea")) yield return Safe(SeaScene(p));
        if (Wants("dialog")) yield return Safe(DialogScene(p));
    }

    private IEnumerator MpScenes()
    {
        var p = Player.m_localPlayer;
        var peer = ZNet.instance.GetServerPeer();
        Check(peer != null, "mp: connected to a server");

        // points routed through the server must arrive at the player
        SetLevel(p, SkillId.Trading, 0f);
        float before = Points(p, SkillId.Trading);
        // Asks for 5 points on Trading, sent through the server back to this session. The wait is
        // up to 5 s of game time.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), Shared.RaiseRpc, (int)SkillId.Trading, 5f);
        float until = Time.time + 5f;
        while (Points(p, SkillId.Trading) - before < 4.9f && Time.time < until) yield return null;
        Check(Points(p, SkillId.Trading) - before > 4.9f, $"mp: points sent through the server arrive ({Points(p, SkillId.Trading) - before:0.0} of 5)");

        SetLevel(p, SkillId.Brewing, 50f);
        yield return new WaitForSeconds(1f);
        // The ZDO stores the level divided by 100: level 50 is published as 0.5.
        float inZdo = p.m_nview.GetZDO().GetFloat("torrodex_" + SkillTable.Get(SkillId.Brewing).Key, 0f);
        Check(Mathf.Approximately(inZdo, 0.5f), $"mp: the player's skill is published in their ZDO ({inZdo:0.00})");
        // The skill type 0 would mean the skill was never given its own type.
        Check(TorrodexSkills.Type(SkillId.Brewing) != 0 && p.GetSkills().m_skills.Any(d => d.m_skill == TorrodexSkills.Type(SkillId.Brewing) && d.m_icon != null), "mp: skills registered with icons");
        ResetAll(p);
    }

    /// <summary>
    /// Every skill is registered with its own type, a translated name and description and an
    /// icon; a skill's level is published to the player's ZDO, and a switched-off skill gives nothing.
    /// </summary>
    private IEnumerator RegisterChecks(Player p)
    {
        foreach (var def in SkillTable.All)
        {
            var type = TorrodexSkills.Type(def.Id);
            var reg = p.GetSkills().m_skills.FirstOrDefault(x => x.m_skill == type);
            // The name is looked up by the lowercased type name, and either the English or the
            // German name is accepted. A description still containing "$" is an untranslated key.
            string named = Localization.instance.Localize("$skill_" + type.ToString().ToLower());
            string described = reg != null ? Localization.instance.Localize(reg.m_description) : "";
            Check(reg != null && reg.m_icon != null && (named == def.NameEn || named == def.NameDe) && !described.Contains("$"),
                  $"register: {def.Key} as '{named}', icon {(reg?.m_icon != null ? reg.m_icon.name : "none")}");
        }

        SetLevel(p, SkillId.Brewing, 50f);
        float zdo = p.m_nview.GetZDO().GetFloat("torrodex_" + SkillTable.Get(SkillId.Brewing).Key, 0f);
        // The same 0.5 must come both from the ZDO and from the factor the mod's own logic reads.
        Check(Mathf.Approximately(zdo, 0.5f) && Mathf.Approximately(Shared.Factor(p, SkillId.Brewing), 0.5f),
            $"register: skills are published to the player's ZDO ({zdo:0.00})");


        // Switched back on right after the check, so no later scene runs with Brewing off.
        Cfg.SetEnabledForTest(SkillId.Brewing, false);
        Check(Shared.Factor(p, SkillId.Brewing) == 0f, "register: a switched-off skill helps nothing");
        Cfg.SetEnabledForTest(SkillId.Brewing, true);
        SetLevel(p, SkillId.Brewing, 0f);
        yield break;
    }

    /// <summary>
    /// The forecast reproduces the game's choice of weather, at level 100 the coming weather
    /// shows five minutes ahead, and being outdoors teaches.
    /// </summary>
    private IEnumerator WeatherScene(Player p)
    {
        yield return Travel(p, _home + new Vector3(3f, 0f, 0f));
        var env = EnvMan.instance;
        yield return new WaitForSeconds(3f);

        // Weather changes every env.m_environmentDuration seconds, and the period index is the
        // whole-number quotient. With a duration of 666 s and time 40000, the period is 60, and
        // the next change comes at 61 × 666 = 40626 s.
        long sec = (long)ZNet.instance.GetTimeSeconds();
        long dur = env.m_environmentDuration;
        var cam = Utils.GetMainCamera().transform.position;
        var now = Insight.Predict(sec / dur, env.m_currentBiome, cam);
        string current = env.GetCurrentEnvironment()?.m_name;
        Check(now != null && now.m_name == current, $"weather: the forecast reproduces the game's choice ({now?.m_name} = {current}, period {sec / dur})");
        string ahead = string.Join(", ", Enumerable.Range(1, 5).Select(i => Insight.Predict(sec / dur + i, env.m_currentBiome, cam)?.m_name));
        _report.Add($"weather: next periods {ahead}, change in {(sec / dur + 1) * dur - sec} s");

        // five game minutes before the change
        ZNet.instance.SetNetTime((sec / dur + 1) * dur - 300);
        SetLevel(p, SkillId.WeatherLore, 100f);
        yield return new WaitForSeconds(2.5f);
        bool showing = p.GetSEMan().HaveStatusEffect("TorrodexWeatherSense".GetStableHashCode());
        Check(showing, "weather: at 100 the coming weather shows five minutes ahead");
        var sense = p.GetSEMan().GetStatusEffect("TorrodexWeatherSense".GetStableHashCode());
        if (sense != null) _report.Add("weather: HUD '" + Localization.instance.Localize(sense.m_name) + "' / '" + sense.GetIconText() + "'");
        yield return Shot("weather_hud");

        SetLevel(p, SkillId.WeatherLore, 0f);
        // Outdoors at level 0 for 6 s should be worth more than 0.05 points.
        yield return new WaitForSeconds(6f);
        Check(Points(p, SkillId.WeatherLore) > 0.05f, $"weather: being outdoors teaches ({Points(p, SkillId.WeatherLore):0.00} points in 6 s)");
        SetLevel(p, SkillId.WeatherLore, 0f);
    }

    private IEnumerator BrewScene(Player p)
    {
        var spot = _home + new Vector3(0f, 0f, 6f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 15f);

        var fermenter = SpawnAt("fermenter", OnGround(spot, 0.1f), 0f)?.GetComponent<Fermenter>();
        Check(fermenter != null, "brew: fermenter spawned");
        if (fermenter == null) yield break;
        yield return new WaitForSeconds(1f);
        int meadHash = "MeadBasePoisonResist".GetStableHashCode();
        var zdo = fermenter.m_nview.GetZDO();

        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(p, SkillId.Brewing, level);
            float pts = Points(p, SkillId.Brewing);
            // The second argument is a hash of the mead base's prefab name, not an inventory item.
            fermenter.m_nview.InvokeRPC("RPC_AddItem", meadHash, false);
            yield return new WaitForSeconds(0.5f);
            // Filling the barrel alone must give under 0.01 points. Points come from tapping.
            Check(fermenter.GetStatus() == Fermenter.Status.Fermenting && Points(p, SkillId.Brewing) - pts < 0.01f, $"brew {level:0}: the barrel ferments (filling alone teaches nothing: {Points(p, SkillId.Brewing) - pts:0.0} points)");

            // The barrel is backdated by 1700 s. A beginner needs 2400 s, while a master at 30 %
            // faster needs 2400 × 0.7 = 1680 s, so only the master's barrel is ready.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-1700).Ticks);
            var st = fermenter.GetStatus();
            Check(level > 0 ? st == Fermenter.Status.Ready : st == Fermenter.Status.Fermenting, $"brew {level:0}: after 1700 s of 2400 the barrel is {st} (ready only for a master: 30 % faster)");

            // 2500 s is past even the beginner's 2400 s, so tapping always gives bottles.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-2500).Ticks); // past even a beginner's time
            ClearDrops(spot, 6f);
            pts = Points(p, SkillId.Brewing);
            fermenter.m_nview.InvokeRPC("RPC_Tap");
            yield return new WaitForSeconds(2.5f);
            int n = CountDrops("MeadPoisonResist", spot, 6f);
            // A tap gives 6 bottles. A beginner gets exactly 6 and more than 6.3 points, while a
            // master may get more than 6.
            Check(n >= 6 && (level > 0 || (n == 6 && Points(p, SkillId.Brewing) - pts > 6.3f)), $"brew {level:0}: tapped {n} bottles, {Points(p, SkillId.Brewing) - pts:0.0} points");
        }

        // eight barrels brewed and tapped by a master, counting the extra bottles
        SetLevel(p, SkillId.Brewing, 100f);
        ClearDrops(spot, 15f);
        // Both counters are reset, so the check only counts what the eight taps plan and spawn.
        Stations.ExtraPlanned = Stations.ExtraSpawned = 0;
        for (int i = 0; i < 8; i++)
        {
            fermenter.m_nview.InvokeRPC("RPC_AddItem", meadHash, false);
            yield return null;
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-2500).Ticks);
            fermenter.m_nview.InvokeRPC("RPC_Tap");
            // Leaves 1.8 s between taps, so each tap's bottles, and any extra ones, have spawned
            // before the next fill.
            yield return new WaitForSeconds(1.8f);
        }
        yield return new WaitForSeconds(3f);
        int extra = CountDrops("MeadPoisonResist", spot, 25f);
        _report.Add($"brew: extra bottles planned {Stations.ExtraPlanned}, spawned {Stations.ExtraSpawned}, brewing factor {TorrodexSkills.LocalFactor(SkillId.Brewing):0.00}");
        // Eight taps give 48 bottles. The count may fall up to 2 short of 48 plus the extras, in
        // case a drop landed outside the 25 m radius. Every planned extra must also have spawned.
        Check(Stations.ExtraPlanned >= 1 && Stations.ExtraSpawned == Stations.ExtraPlanned && extra >= 46 + Stations.ExtraSpawned, $"brew: a master's eight barrels gave {extra} bottles, {Stations.ExtraSpawned} of them extra (48 + about 4)");

        ClearDrops(spot, 6f);
        Remove(fermenter);
        SetLevel(p, SkillId.Brewing, 0f);
    }

    /// <summary>
    /// One heat cycle of each smelter-type station at 0 and 100: filling it teaches nothing, the
    /// finished products do, and a master makes more of them for less fuel each.
    /// </summary>
    private IEnumerator SmeltScene(Player p)
    {
        var spot = _home + new Vector3(10f, 0f, 6f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 15f);

        // The spinning wheel uses the Smelter component, so one loop covers both stations.
        var tests = new (string prefab, string ore, string bar, SkillId skill)[] {
            ("smelter", "CopperOre", "Copper", SkillId.Smelting),
            ("piece_spinningwheel", "Flax", "LinenThread", SkillId.Spinning) };

        foreach (var (prefab, ore, bar, skill) in tests)
        {
            foreach (float level in new[] { 0f, 100f })
            {
                // A new station for each level, so no queue, fuel or timer carries over from the
                // previous round.
                var sm = SpawnAt(prefab, OnGround(spot, 0.1f), yaw: 90f)?.GetComponent<Smelter>();
                if (sm == null) { Check(false, $"smelt: {prefab} spawned"); continue; }
                sm.m_requiresRoof = false; // or it would not work in the open
                yield return new WaitForSeconds(1f);
                SetLevel(p, skill, level);
                float pts = Points(p, skill);
                for (int i = 0; i < 4; i++) sm.m_nview.InvokeRPC("RPC_AddOre", ore, false);
                // Fuel goes in only for stations that take fuel. The spinning wheel's maximum fuel
                // is 0.
                if (sm.m_maxFuel > 0) for (int i = 0; i < 10; i++) sm.m_nview.InvokeRPC("RPC_AddFuel");
                yield return new WaitForSeconds(0.5f);
                float fillGain = Points(p, skill) - pts;
                float fuel0 = sm.GetFuel();

                // 100 s of heat at once
                ClearDrops(spot, 8f);
                // Backdates the start by 100 s, and one update then works off all of it at once.
                // Four ores at 30 s each give 3 products in 100 s, and at 21 s each all 4 are done
                // by 84 s.
                sm.m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
                sm.UpdateSmelter();
                yield return new WaitForSeconds(1f); // the drop spawns with a slight delay
                // Products already dropped plus products finished but not yet dropped, so the
                // delay in spawning a drop does not matter.
                int groundOrReady = CountDrops(bar, spot, 8f) + sm.GetProcessedQueueSize();
                _report.Add($"smelt: {prefab} queue {sm.GetQueueSize()} bake {sm.GetBakeTimer():0.0} acc {sm.GetAccumulator():0.0} pending {sm.GetProcessedQueueSize()} roof {sm.m_requiresRoof}/{sm.m_haveRoof} smoke {sm.m_blockedSmoke}");
                float used = fuel0 - sm.GetFuel();
                float gain = Points(p, skill) - pts;
                _report.Add($"smelt: {prefab} at {level:0}: {groundOrReady} {bar} in 100 s, fuel used {used:0.0}, points {gain:0.0} (for filling alone {fillGain:0.0})");
                if (level <= 0)
                    Check(groundOrReady == 3, $"smelt: {prefab} at 0 makes 3 in 100 s (30 s each), made {groundOrReady}");
                else
                    Check(groundOrReady >= 4, $"smelt: {prefab} at 100 makes all 4 in 100 s (21 s each), made {groundOrReady}");
                // A beginner burns 2 fuel per 30 s of heat: 100 s × 2 / 30 ≈ 6.7. A master must
                // use under 1.6 fuel per finished product.
                if (sm.m_maxFuel > 0)
                    Check(level <= 0 ? Mathf.Abs(used - 2f * 10f / 3f) < 0.2f : used / Mathf.Max(1, groundOrReady) < 1.6f, $"smelt: fuel for {groundOrReady} bars at {level:0}: {used:0.0} (the game burns 2 per 30 s; a quarter back for a master)");
                // A beginner must gain at least three quarters of 0.8 points per bar when
                // smelting, or 0.4 per thread when spinning, and almost nothing for the filling.
                if (level <= 0) Check(fillGain < 0.01f && gain > groundOrReady * (skill == SkillId.Spinning ? 0.4f : 0.8f) * 0.75f, $"smelt: the {prefab} teaches by what it makes ({gain:0.0} points for {groundOrReady}, nothing for filling)");
                ClearDrops(spot, 8f);
                Remove(sm);
                yield return new WaitForSeconds(0.5f);
            }
        }
        SetLevel(p, SkillId.Smelting, 0f);
        SetLevel(p, SkillId.Spinning, 0f);
    }

    /// <summary>A full hive gives four honey at 0 and at least four at 100; 900 s after the harvest only a master's hive has honey again.</summary>
    private IEnumerator BeeScene(Player p)
    {
        var spot = _home + new Vector3(20f, 0f, 6f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 15f);
        var hive = SpawnAt("piece_beehive", OnGround(spot, 0.1f))?.GetComponent<Beehive>();
        Check(hive != null, "bees: hive spawned");
        if (hive == null) yield break;
        yield return new WaitForSeconds(1f);

        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(p, SkillId.Beekeeping, level);
            ClearDrops(spot, 6f);
            // Sets the honey level to 4 directly instead of waiting for the bees.
            hive.m_nview.GetZDO().Set(ZDOVars.s_level, 4);
            float pts = Points(p, SkillId.Beekeeping);
            hive.m_nview.InvokeRPC("RPC_Extract");
            yield return new WaitForSeconds(1f);
            int got = CountDrops("Honey", spot, 6f);
            Check(level > 0 ? got >= 4 : got == 4, $"bees {level:0}: 4 honey in the hive, harvested {got}");
            if (level <= 0) Check(Points(p, SkillId.Beekeeping) - pts > 7f, $"bees {level:0}: harvest taught {Points(p, SkillId.Beekeeping) - pts:0.0} points");

            // an empty hive, last updated 900 s ago
            hive.m_nview.GetZDO().Set(ZDOVars.s_level, 0);
            hive.m_nview.GetZDO().Set(ZDOVars.s_product, 0f);
            // An empty hive last updated 900 s ago. After one update, a master's hive has made one
            // honey and a beginner's none.
            hive.m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().AddSeconds(-900).Ticks);
            hive.UpdateBees();
            int after = hive.GetHoneyLevel();
            // Biome and free space are logged, because either can stop the hive and fail this
            // check whatever the skill.
            Check(level > 0 ? after == 1 : after == 0, $"bees {level:0}: honey after 900 s: {after} (biome {hive.CheckBiome()}, space {hive.HaveFreeSpace()})");
        }
        ClearDrops(spot, 6f);
        Remove(hive);
        SetLevel(p, SkillId.Beekeeping, 0f);
    }

    /// <summary>A log added to a fire pit is worth one log at 0 and about one and a half at 100.</summary>
    private IEnumerator FireScene(Player p)
    {
        var spot = _home + new Vector3(30f, 0f, 6f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 10f);
        var fire = SpawnAt("fire_pit", OnGround(spot, 0.1f), yaw: 0f)?.GetComponent<Fireplace>();
        if (fire == null) { Check(false, "fire: spawned"); yield break; }
        yield return new WaitForSeconds(1f);

        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(p, SkillId.CampLife, level);
            // Starts from 2 fuel, so the log's worth is the fuel above 2. That must be under 1.05
            // for a beginner and over 1.45 for a master.
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2f);
            float pts = Points(p, SkillId.CampLife);
            fire.m_nview.InvokeRPC("RPC_AddFuel");
            yield return new WaitForSeconds(0.5f);
            float after = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            Check(level > 0 ? after > 2f + 1.45f : after < 2f + 1.05f, $"fire {level:0}: one log is worth {after - 2f:0.00} (a master's half a log more), points {Points(p, SkillId.CampLife) - pts:0.00}");
        }
        Remove(fire);
        SetLevel(p, SkillId.CampLife, 0f);
    }

    /// <summary>
    /// Taming: a 3 s taming step takes 3 s off at 0 and 6 s at 100, watching teaches, finishing
    /// the tame gives the tamer points, and a master's pat heals a tamed lox.
    /// </summary>
    private IEnumerator TameScene(Player p)
    {
        var spot = _home + new Vector3(0f, 0f, 20f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 20f);

        var boar = SpawnAt("Boar", OnGround(spot + Vector3.right * 4f, 0.5f), 0f)?.GetComponent<Character>();
        var ta = boar?.GetComponent<Tameable>();
        if (ta == null) { Check(false, "tame: boar spawned"); yield break; }
        yield return new WaitForSeconds(1f);
        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(p, SkillId.AnimalHandling, level);
            // Starts from 1000 s left, so one 3 s step leaves 997 at level 0 and 994 at level 100.
            ta.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 1000f);
            float pts = Points(p, SkillId.AnimalHandling);
            ta.DecreaseRemainingTime(3f);
            float left = ta.GetRemainingTime();
            // The points for watching are only required at level 0.
            Check(Mathf.Approximately(left, level > 0 ? 994f : 997f) && (level > 0 || Points(p, SkillId.AnimalHandling) - pts > 0.14f), $"tame {level:0}: a 3 s taming step takes {1000 - left:0.0} s off ({Points(p, SkillId.AnimalHandling) - pts:0.00} points for watching)");
        }
        SetLevel(p, SkillId.AnimalHandling, 0f);

        // the tame itself: the boar is ours now, and the tamer's gain arrives once
        float before = Points(p, SkillId.AnimalHandling);
        // Level 0 here, so the more-than-9-point gain from the tame does not depend on the earlier
        // watching.
        ta.Tame();
        yield return new WaitForSeconds(0.5f);
        Check(boar.IsTamed() && Points(p, SkillId.AnimalHandling) - before > 9f, $"tame: tamed, the tamer earned {Points(p, SkillId.AnimalHandling) - before:0.0} points");
        Remove(boar);

        // the hand: a master's pat heals a tamed lox by at least 9 % of its health
        var lox = SpawnAt("Lox", OnGround(spot + Vector3.forward * 6f, 0.5f), 0f)?.GetComponent<Character>();
        var lt = lox?.GetComponent<Tameable>();
        if (lt != null)
        {
            yield return new WaitForSeconds(1f);
            lt.Tame();
            SetLevel(p, SkillId.AnimalHandling, 100f);
            // Half health first, so the pat has room to heal at least 9 % of the maximum.
            lox.SetHealth(lox.GetMaxHealth() * 0.5f);
            float hp0 = lox.GetHealth();
            lt.Interact(p, false, false);
            yield return new WaitForSeconds(0.5f);
            Check(lox.GetHealth() >= hp0 + lox.GetMaxHealth() * 0.09f, $"tame: a master's pat heals the lox {lox.GetHealth() - hp0:0} of {lox.GetMaxHealth():0}");
            Remove(lox);
        }
        SetLevel(p, SkillId.AnimalHandling, 0f);
    }

    /// <summary>
    /// Breeding on a tamed boar pair: 40 s into a pregnancy only a master's sow gives birth, a
    /// marked twin is born afterwards and ends the pregnancy, and a 2200 s old piglet grows up
    /// only for a master.
    /// </summary>
    private IEnumerator BreedScene(Player p)
    {
        var spot = _home + new Vector3(15f, 0f, 20f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 25f);
        yield return new WaitForSeconds(1f);

        var mother = SpawnAt("Boar", OnGround(spot, 0.5f))?.GetComponent<Character>();
        var father = SpawnAt("Boar", OnGround(spot + Vector3.right * 1.5f, 0.5f))?.GetComponent<Character>();
        if (mother == null || father == null) { Check(false, "breed: boars spawned"); yield break; }
        yield return new WaitForSeconds(1f);
        mother.GetComponent<Tameable>().Tame();
        father.GetComponent<Tameable>().Tame();
        var pr = mother.GetComponent<Procreation>();
        var zdo = mother.GetComponent<ZNetView>().GetZDO();

        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(p, SkillId.Breeding, level);
            // pregnant since 40 s
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-40).Ticks);
            // Young are counted by their grow-up component within 15 m, before and after.
            int before = Object.FindObjectsByType<Growup>(FindObjectsSortMode.None).Count(g => Vector3.Distance(g.transform.position, spot) < 15f);
            float pts = Points(p, SkillId.Breeding);
            pr.Procreate();
            yield return new WaitForSeconds(0.5f);
            int after = Object.FindObjectsByType<Growup>(FindObjectsSortMode.None).Count(g => Vector3.Distance(g.transform.position, spot) < 15f);
            // After a master's birth, the sow is either no longer pregnant or marked for a twin.
            Check(level > 0 ? after == before + 1 && (!pr.IsPregnant() || zdo.GetBool("torrodex_twin")) : after == before && pr.IsPregnant(), $"breed {level:0}: 40 s into a 60 s pregnancy: {(after > before ? "born" : "not yet")} (a master's is 36 s), points {Points(p, SkillId.Breeding) - pts:0.0}");
        }

        // a sow marked for a twin gives one more birth and is then done
        int n0 = Object.FindObjectsByType<Growup>(FindObjectsSortMode.None).Count(g => Vector3.Distance(g.transform.position, spot) < 15f);
        // Marks the twin by hand and backdates the pregnancy by 100 s, past any duration. One more
        // birth must then clear both the mark and the pregnancy.
        zdo.Set("torrodex_twin".GetStableHashCode(), true);
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
        pr.Procreate();
        yield return new WaitForSeconds(0.5f);
        int n1 = Object.FindObjectsByType<Growup>(FindObjectsSortMode.None).Count(g => Vector3.Distance(g.transform.position, spot) < 15f);
        Check(n1 == n0 + 1 && !zdo.GetBool("torrodex_twin") && !pr.IsPregnant(), $"breed: the twin is born and the mother is done ({n0} -> {n1})");

        // the piglet: 2200 s old, then one grow-up update
        foreach (float level in new[] { 0f, 100f })
        {
            SetLevel(p, SkillId.Breeding, level);
            var pig = SpawnAt("Boar_piggy", OnGround(spot + Vector3.back * 4f, 0.5f))?.GetComponent<Growup>();
            if (pig == null) { Check(false, "breed: piglet spawned"); continue; }
            yield return new WaitForSeconds(1f);
            pig.GetComponent<Character>().SetTamed(true);
            var piggyZdo = pig.GetComponent<ZNetView>().GetZDO();
            // The piglet is made 2200 s old before a single grow-up update. Only a master's
            // shorter grow time has passed by then.
            piggyZdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddSeconds(-2200).Ticks);
            float pts = Points(p, SkillId.Breeding);
            pig.GrowUpdate();
            yield return new WaitForSeconds(0.5f);
            // A grown piglet is replaced by its adult, so a destroyed or invalid object means it
            // grew up.
            bool grown = pig == null || pig.GetComponent<ZNetView>() == null || !pig.GetComponent<ZNetView>().IsValid();
            Check(level > 0 ? grown : !grown, $"breed {level:0}: a piglet 2200 s old {(grown ? "grew up" : "is still small")}");
            if (!grown) Remove(pig);
        }

        // Removes every non-player creature within 20 m, including the adults grown from the
        // piglets.
        foreach (var c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            if (c != null && c is not Player && Vector3.Distance(c.transform.position, spot) < 20f) Remove(c);
        SetLevel(p, SkillId.Breeding, 0f);
    }

    /// <summary>
    /// Butchery: 300 rolls of a deer's drop list at 0 and at 100, killed by the player. A master
    /// gets 1.2 to 1.4 times the meat and hides, and a beginner's cutting teaches.
    /// </summary>
    private IEnumerator ButcherScene(Player p)
    {
        var spot = _home + new Vector3(30f, 0f, 20f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 15f);

        var deer = SpawnAt("Deer", OnGround(spot, 0.5f))?.GetComponent<Character>();
        var cd = deer?.GetComponent<CharacterDrop>();
        if (cd == null) { Check(false, "butcher: deer spawned"); yield break; }
        yield return new WaitForSeconds(1f);
        // The last hit names the player as attacker, so the drop rolls are treated as the player's
        // kill.
        deer.m_lastHit = new HitData { m_attacker = p.GetZDOID() };

        var meat = new float[2];
        for (int level = 0; level < 2; level++)
        {
            SetLevel(p, SkillId.Butchery, level * 100f);
            float pts = Points(p, SkillId.Butchery);
            // the same roll over the prefab's drop list the game uses
            for (int n = 0; n < 300; n++)
                foreach (var item in cd.GenerateDropList())
                    if (item.Key != null && (item.Key.name == "DeerMeat" || item.Key.name == "DeerHide")) meat[level] += item.Value;
            // A beginner must gain over 590 points across 300 rolls, about 2 per deer. The
            // master's gain is not checked.
            Check(Points(p, SkillId.Butchery) - pts > 590f || level == 1, $"butcher {level * 100}: cutting up a deer teaches ({(Points(p, SkillId.Butchery) - pts) / 300:0.0} points each)");
        }
        float ratio = meat[1] / Mathf.Max(1f, meat[0]);
        Check(ratio > 1.2f && ratio < 1.4f, $"butcher: a master gets {ratio:0.00}x the meat and hides of a beginner (300 deer each: {meat[0]:0} / {meat[1]:0})");
        Remove(deer);
        SetLevel(p, SkillId.Butchery, 0f);
    }

    /// <summary>
    /// Daily life: a master's rest lasts 1.4 times as long, a night's sleep teaches, mead
    /// durations change with the drinking skill, the food lovers' meals last longer and give
    /// more health, fish soup teaches two skills, a new text teaches rune lore, and a rune
    /// master learns faster.
    /// </summary>
    private IEnumerator DailyScene(Player p)
    {
        yield return Travel(p, _home + new Vector3(-10f, 0f, 0f));

        // Rested: its duration at 0 and at 100
        var sem = p.GetSEMan();
        var ttl = new float[2];
        for (int level = 0; level < 2; level++)
        {
            SetLevel(p, SkillId.CampLife, level * 100f);
            // The effect is removed and added again, so its duration is worked out at the current
            // level.
            sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            sem.AddStatusEffect(SEMan.s_statusEffectRested, true);
            ttl[level] = sem.GetStatusEffect(SEMan.s_statusEffectRested)?.m_ttl ?? 0f;
        }
        // The master's rest must last 1.4 times the beginner's, within 1 %.
        Check(ttl[0] > 0f && Mathf.Abs(ttl[1] / ttl[0] - 1.4f) < 0.01f, $"camp: rested lasts {ttl[0]:0} s, for a master {ttl[1]:0} s");
        sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
        SetLevel(p, SkillId.CampLife, 0f);

        // waking up after a night's sleep teaches
        float before = Points(p, SkillId.CampLife);
        // Sets the sleeping state and then ends it, which goes through the game's wake-up path
        // without a night.
        p.m_sleeping = true;
        p.SetSleeping(false);
        Check(Points(p, SkillId.CampLife) - before > 4.5f, $"camp: a night's sleep teaches {Points(p, SkillId.CampLife) - before:0.0} points");
        sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
        SetLevel(p, SkillId.CampLife, 0f);

        // Drinking: a master's resistance mead lasts 1.3 times as long, a healing mead 0.7 times
        var meads = new (string mead, string se, float ttl, bool poison)[] {
            ("MeadPoisonResist", "Potion_poisonresist", 600f, true),
            ("MeadHealthMinor", "Potion_health_minor", 120f, false) };
        foreach (var (mead, se, baseTtl, poison) in meads)
        for (int level = 0; level < 2; level++)
        {
            SetLevel(p, SkillId.Drinking, level * 100f);
            int hash = se.GetStableHashCode();
            sem.RemoveStatusEffect(hash, true);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(mead), 1);
            var item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == mead);
            float pts = Points(p, SkillId.Drinking);
            bool used = item != null && p.ConsumeItem(p.GetInventory(), item);
            float got = sem.GetStatusEffect(hash)?.m_ttl ?? 0f;
            // The base durations are 600 s and 120 s. A master gets 780 s for the resistance mead
            // and 84 s for the healing mead.
            float want = level == 0 ? baseTtl : baseTtl * (poison ? 1.3f : 0.7f);
            Check(used && Mathf.Abs(got - want) < 0.5f && (level > 0 || Points(p, SkillId.Drinking) - pts > 2.7f),
                $"drink {level * 100}: {mead} lasts {got:0} s (want {want:0}), points {Points(p, SkillId.Drinking) - pts:0.0}");
            sem.RemoveStatusEffect(hash, true);
        }
        SetLevel(p, SkillId.Drinking, 0f);

        // the food lovers: longer meals and more health with the level, points for eating
        var foods = new (string food, SkillId skill, float level)[] {
            ("CookedMeat", SkillId.MeatLover, 100f),
            ("FishCooked", SkillId.FishLover, 0f) };
        foreach (var (food, skill, level) in foods)
        {
            SetLevel(p, skill, level);
            p.ClearFood();
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(food), 1);
            var item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == food);
            float pts = Points(p, skill);
            p.ConsumeItem(p.GetInventory(), item);
            var f = p.GetFoods().FirstOrDefault();
            float burn = item.m_shared.m_foodBurnTime;
            // A meal lasts its burn time × (1 + 0.25 × level / 100): 1.25 times at level 100 and
            // unchanged at level 0.
            bool bonus = f != null && Mathf.Abs(f.m_time - burn * (1f + 0.25f * level / 100f)) < 3f;
            Check(bonus, $"food {level:0}: {food} lasts {f?.m_time:0} s of {burn:0}");

            p.GetTotalFoodValue(out float hpNow, out _, out _);
            // Health from one meal is base HP plus the meal's health × (1 + 0.1 × level / 100).
            // This only holds because ClearFood left no other meal.
            float hpFood = p.m_baseHP + item.m_shared.m_food * (1f + 0.1f * level / 100f);
            Check(Mathf.Abs(hpNow - hpFood) < 0.6f, $"food {level:0}: health from {food}: {hpNow - p.m_baseHP:0.0} (base {item.m_shared.m_food})");
            float gain = Points(p, skill) - pts;
            // The points for eating must match the mod's own meal formula within 1.5.
            if (level <= 0) Check(Mathf.Abs(gain - Tuning.MealPoints(item.m_shared.m_food, item.m_shared.m_foodStamina, item.m_shared.m_foodEitr, 1)) < 1.5f, $"food: eating {food} taught {gain:0.0} points");
            SetLevel(p, skill, 0f);
        }

        // fish soup teaches both the fish lover and the stew lover
        p.ClearFood();
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("FishSoup"), 1);
        var soup = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FishSoup");
        float fish0 = Points(p, SkillId.FishLover), stew0 = Points(p, SkillId.StewLover);
        p.ConsumeItem(p.GetInventory(), soup);
        Check(Points(p, SkillId.FishLover) - fish0 > 1f && Points(p, SkillId.StewLover) - stew0 > 1f,
            $"food: fish soup teaches the fish lover ({Points(p, SkillId.FishLover) - fish0:0.0}) and the stew lover ({Points(p, SkillId.StewLover) - stew0:0.0})");
        p.ClearFood();
        SetLevel(p, SkillId.FishLover, 0f);
        SetLevel(p, SkillId.StewLover, 0f);

        // a new known text teaches, and a rune lore master learns other skills faster
        float lore = Points(p, SkillId.RuneLore);
        // A random key, so the text is new to this profile on every run.
        p.AddKnownText("afrektest_" + UnityEngine.Random.Range(0, 1000000), "A test text.");
        Check(Points(p, SkillId.RuneLore) - lore > 14f, $"lore: a new text teaches {Points(p, SkillId.RuneLore) - lore:0.0} points");
        SetLevel(p, SkillId.RuneLore, 100f);
        float smelt0 = Points(p, SkillId.Smelting);
        TorrodexSkills.Raise(p, SkillId.Smelting, 10f);
        float smeltGain = Points(p, SkillId.Smelting) - smelt0;
        // At Rune Lore 100, a 10-point gain on another skill must come out as about 11 points, 10
        // % more.
        Check(Mathf.Abs(smeltGain - 11f) < 0.6f, $"lore: a rune master learns faster (10 points became {smeltGain:0.0})");
        ResetAll(p);
    }

    /// <summary>
    /// Trading with Haldor: bait costs the list price at 0 and the discounted price at 100, and
    /// an item sells for its value at 0 and for at least 15 % more at 100.
    /// </summary>
    private IEnumerator TradeScene(Player p)
    {
        var spot = _home + new Vector3(-10f, 0f, 15f);
        yield return Travel(p, spot + new Vector3(3f, 0f, 0f)); ClearArea(spot, 10f);
        var haldor = SpawnAt("Haldor", OnGround(spot, 0.1f))?.GetComponent<Trader>();
        if (haldor == null) { Check(false, "trade: Haldor spawned"); yield break; }
        yield return new WaitForSeconds(2f);

        var gui = StoreGui.instance;
        // The inventory is emptied and then given 500 coins, so the coin count is exactly what the
        // purchases leave.
        p.GetInventory().RemoveAll();
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
        gui.Show(haldor);
        yield return new WaitForSeconds(1f);

        var bait = haldor.m_items.FirstOrDefault(i => i.m_prefab != null && i.m_prefab.name == "FishingBait");
        for (int level = 0; level < 2; level++)
        {
            SetLevel(p, SkillId.Trading, level * 100f);
            gui.m_selectedItem = bait;
            int coinsBefore = gui.GetPlayerCoins();
            float pts = Points(p, SkillId.Trading);
            gui.BuySelectedItem();
            int spent = coinsBefore - gui.GetPlayerCoins();
            bool ok = bait != null &&
                (level == 0 ? spent == bait.m_price : spent == Trade.Discounted(bait.m_price, 1f)) &&
                bait.m_price == 10;
            Check(ok, $"trade {level * 100}: bait for {spent} coins (list price {bait?.m_price}), points {Points(p, SkillId.Trading) - pts:0.0}");
        }
        yield return Shot("trade_store");

        // selling: the first item worth at least 30 coins, at 0 and at 100
        var stone = ObjectDB.instance.m_items.FirstOrDefault(g => g.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_value >= 30);
        for (int level = 0; level < 2 && stone != null; level++)
        {
            SetLevel(p, SkillId.Trading, level * 100f);
            // Emptying the inventory also removes the coins, so the coins after the sale are the
            // sale price alone.
            p.GetInventory().RemoveAll();
            p.GetInventory().AddItem(stone, 1);
            int value = stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_value;
            gui.SellItem();
            int got = gui.GetPlayerCoins();
            // A master's price is the value × 1.15, rounded down. An item worth 30 must fetch at
            // least 34.
            Check(level == 0 ? got == value : got >= Mathf.FloorToInt(value * 1.15f),
                $"trade {level * 100}: sold {stone.name} worth {value} for {got}");
        }
        gui.Hide();
        p.GetInventory().RemoveAll();
        Remove(haldor);
        SetLevel(p, SkillId.Trading, 0f);
    }

    /// <summary>
    /// Cartography: a cartographer uncovers a wider circle of the map around them than a
    /// beginner, and uncovering land on the way teaches.
    /// </summary>
    private IEnumerator MapScene(Player p)
    {
        var radius = new float[2];
        float mapGain = 0f;
        for (int k = 0; k < 2; k++)
        {
            SetLevel(p, SkillId.Cartography, k * 100f);
            // The two test points are 400 m apart, so the beginner's explored circle does not
            // overlap the master's.
            var at = new Vector3(600f + k * 400f, 0f, -500f);
            yield return Travel(p, at);
            float pts = Points(p, SkillId.Cartography);
            yield return new WaitForSeconds(2f);

            radius[k] = ExploredRadius(p.transform.position);
            // At level 0 this is all the points gained so far, including uncovering land on the
            // way there.
            if (k == 0) mapGain = Points(p, SkillId.Cartography);
            _report.Add($"map {k * 100}: explored radius about {radius[k]:0} m, {Points(p, SkillId.Cartography) - pts:0.00} points");
        }
        // A beginner's radius must be 40 to 75 m, and a master's more than 15 m wider.
        Check(radius[0] > 40f && radius[0] < 75f && radius[1] - radius[0] > 15f, $"map: a cartographer sees {radius[1]:0} m around, a beginner {radius[0]:0} m");
        Check(mapGain > 0.5f, $"map: uncovering land teaches ({mapGain:0.0} points for the way there)");

        SetLevel(p, SkillId.Cartography, 0f);
    }

    /// <summary>
    /// How far the fog of war has been explored from `at`, in metres, per compass direction.
    /// Exploration is circular around the player, so the mean over a few directions measures
    /// the circle's radius.
    /// </summary>
    private static float ExploredRadius(Vector3 at)
    {
        var mm = Minimap.instance;
        float sum = 0f;
        for (int d = 0; d < 8; d++)
        {
            var dir = Quaternion.Euler(0f, d * 45f, 0f) * Vector3.forward;
            float r = 0f;
            // Walks out in 2 m steps until the first unexplored pixel, and stops at 200 m. A
            // radius can therefore read at most 200.
            for (; r < 200f; r += 2f)
            {
                mm.WorldToPixel(at + dir * r, out int x, out int y);
                // The explored flags are one flat row-major array, one texture row per y.
                if (!mm.m_explored[y * mm.m_textureSize + x]) break;
            }
            sum += r;
        }
        return sum / 8f;
    }

    /// <summary>A nearby water spot deep enough all around, 20 metres out in every direction.</summary>
    private static Vector3 FindSea(Vector3 from)
    {
        // Searches rings from 100 to 2450 m out, 50 m apart, at 24 bearings 15 degrees apart. It
        // takes the first point where the centre and eight points 20 m around it are all more than
        // 6 m under the water level.
        for (float r = 100f; r < 2500f; r += 50f)
            for (int i = 0; i < 24; i++)
            {
                var c = from + Quaternion.Euler(0f, i * 15, 0f) * Vector3.forward * r;
                bool free = true;
                for (int j = 0; j < 8 && free; j++)
                {
                    var gp = c + Quaternion.Euler(0f, j * 45, 0f) * Vector3.forward * 20f;
                    // Reads the generated height, not the loaded ground, so the points need not be
                    // loaded yet.
                    if (WorldGenerator.instance.GetHeight(gp.x, gp.z) > ZoneSystem.instance.m_waterLevel - 6f) free = false;
                }
                if (free && WorldGenerator.instance.GetHeight(c.x, c.z) < ZoneSystem.instance.m_waterLevel - 6f)
                    return new Vector3(c.x, ZoneSystem.instance.m_waterLevel, c.z);
            }
        // With no water found, the start point itself is returned, and the scene goes on from
        // there.
        return from;
    }

    /// <summary>
    /// At sea: the player is the captain, a navigator's sail draws 30 degrees off the wind where a
    /// beginner's does not, a navigator feels the way home, the rudder moves 30 % faster for a
    /// master seaman and the hull takes less from the same blow.
    /// </summary>
    private IEnumerator SeaScene(Player p)
    {
        var sea = FindSea(new Vector3(-130f, 0f, 2f));
        _report.Add($"sea: open water at {sea}");
        yield return Travel(p, sea + Vector3.up * 3f); yield return new WaitForSeconds(2f);
        var ship = SpawnAt("Karve", new Vector3(sea.x, ZoneSystem.instance.m_waterLevel + 0.5f, sea.z))?.GetComponent<Ship>();
        if (ship == null) { Check(false, "sea: karve spawned"); yield break; }
        yield return new WaitForSeconds(3f);
        p.transform.position = ship.transform.position + Vector3.up * 1.2f;
        p.m_body.position = p.transform.position;
        yield return new WaitForSeconds(2f);
        // Writes the player's id as the user of the controls directly, so the player counts as the
        // ship's controller without using the helm.
        ship.m_shipControlls.m_nview.GetZDO().Set(ZDOVars.s_user, p.GetPlayerID());
        Check(Sea.Captain(ship) == p, $"sea: the player is the captain (in boat {ship.IsPlayerInBoat(p)})");

        // the ship turned 30 degrees off the wind
        var wind = EnvMan.instance.GetWindDir();
        // The bow is turned to 30 degrees from straight into the wind. At that angle a beginner's
        // sail gives exactly 0.
        ship.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 30f, 0f) * -wind);
        var lift = new float[2];
        for (int level = 0; level < 2; level++)
        {
            SetLevel(p, SkillId.Navigation, level * 100f);
            lift[level] = ship.GetWindAngleFactor();
        }
        Check(lift[0] == 0f && lift[1] > 0.1f, $"sea: 30° off the wind the sail draws {lift[0]:0.00} for a beginner, {lift[1]:0.00} for a navigator");

        // the way home
        yield return new WaitForSeconds(2f);
        bool near = p.GetSEMan().HaveStatusEffect("TorrodexHomeSense".GetStableHashCode());
        var seNow = p.GetSEMan().GetStatusEffect("TorrodexHomeSense".GetStableHashCode());
        Check(near, "sea: a navigator feels the way home ('" + (seNow != null ? Localization.instance.Localize(seNow.m_name) : "") + "' " + seNow?.GetIconText() + ")");
        yield return Shot("sea_home");

        // the rudder's step and the damage from a 50 blunt blow, at 0 and at 100
        var rudder = new float[2];
        var hurt = new float[2];
        var wnt = ship.GetComponent<WearNTear>();
        for (int level = 0; level < 2; level++)
        {
            SetLevel(p, SkillId.Seamanship, level * 100f);
            // The rudder starts from 0 each time, so one control step measures the whole change.
            // The master's must be 1.3 times the beginner's, within 0.02.
            ship.m_rudderValue = 0f;
            ship.ApplyControlls(new Vector3(1f, 0f, 0f));
            rudder[level] = ship.m_rudderValue;
            // The health read falls back to the full health if the ZDO has none stored yet.
            float hp = ship.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health);
            var damage = new HitData();
            damage.m_damage.m_blunt = 50f;
            damage.m_point = ship.transform.position;
            wnt.RPC_Damage(0, damage);
            hurt[level] = hp - ship.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health);
        }
        Check(rudder[0] > 0f && Mathf.Abs(rudder[1] / rudder[0] - 1.3f) < 0.02f, $"sea: the rudder moves {rudder[0]:0.000} / {rudder[1]:0.000} per step");
        // The same 50 blunt blow must cost a master less than 80 % of what it costs a beginner.
        Check(hurt[0] > 0f && hurt[1] < hurt[0] * 0.8f, $"sea: the hull loses {hurt[0]:0.0} / {hurt[1]:0.0} from the same blow");
        ResetAll(p);
        Remove(ship);
        yield return Travel(p, _home);
    }

    /// <summary>The skills page with the mod's skills, captured as a screenshot.</summary>
    private IEnumerator DialogScene(Player p)
    {
        yield return Travel(p, _home);
        // made-up levels so that the numbers and bars show something
        int i = 0;
        // Gives levels from 5 to 99 that differ from skill to skill: 5, 52, 99, 51 and so on.
        foreach (var def in SkillTable.All) SetLevel(p, def.Id, 5f + (i++ * 47 % 95));

        var gui = InventoryGui.instance;
        // Opens the inventory without a container, then the skills page, with pauses so each
        // window is drawn before the screenshot.
        gui.Show(null, 1);
        yield return new WaitForSeconds(0.6f);
        gui.OnOpenSkills();
        yield return new WaitForSeconds(1f);
        yield return Shot("skills_page");
        Check(gui.IsSkillsPanelOpen, "dialog: the skills page opens");
        gui.m_skillsDialog.OnClose();
        gui.Hide();
        ResetAll(p);
    }

}
