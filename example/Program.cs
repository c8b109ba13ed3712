// The start: does the host's part and no more. As BepInEx's loader would, it puts the plug-ins on
// a GameObject (Jotunn's first); as the game would, it wakes its managers, makes its prefabs
// available, spawns the local player and runs frames. Then it prints the skills screen.
using System;
using System.Linq;
using Torrodex;
using Torrodex.Feats;
using UnityEngine;

public static class Host
{
    /// <summary>Starts the host with the plug-in loaded and returns the local player.</summary>
    public static Player Start()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Jotunn.Main>();
        manager.AddComponent<TorrodexPlugin>();

        new GameObject("_NetworkManager").AddComponent<ZNet>();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        foreach (Type t in new[] { typeof(Game), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan), typeof(Minimap),
                     typeof(MessageHud), typeof(InventoryGui), typeof(StoreGui), typeof(SleepText), typeof(Hud), typeof(FejdStartup) })
            main.AddComponent(t);
        var scene = main.GetComponent<ZNetScene>();
        var db = main.GetComponent<ObjectDB>();
        foreach (string name in SkillTable.All.SelectMany(d => d.Icon).Distinct())
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var icon = new Sprite { name = name + "_icon" };
            if (char.IsLower(name[0]) || name is "Karve" or "VikingShip") prefab.AddComponent<Piece>().m_icon = icon;
            else
            {
                ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLower();
                shared.m_icons = new[] { icon };
                db.m_items.Add(prefab);
            }
            scene.m_prefabs.Add(prefab);
        }
        main.GetComponent<StoreGui>().m_coinPrefab = db.GetItemPrefab("Coins").GetComponent<ItemDrop>();
        db.m_StatusEffects.Add(new SE_Rested { name = "Rested", m_name = "$se_rested" });
        db.m_StatusEffects.Add(new SE_Stats { name = "Resting", m_name = "$se_resting" });
        main.GetComponent<ZoneSystem>().m_locationIcons["StartTemple"] = Vector3.zero;
        main.SetActive(true);

        return Game.instance.SpawnPlayer(new Vector3(0f, 40f, 0f));
    }

    static void Main()
    {
        Player player = Start();
        Engine.Run(10f);
        Console.WriteLine("Skills");
        foreach (Skills.SkillDef def in player.GetSkills().m_skills)
        {
            string name = Localization.instance.Localize("$skill_" + def.m_skill.ToString().ToLower());
            Console.WriteLine($"  {name,-26} level {player.GetSkills().GetSkillLevel(def.m_skill),5:0.0}  icon {(def.m_icon ? def.m_icon.name : "none")}");
        }
        Console.WriteLine("Settings: " + TorrodexPlugin.Instance.Config.ConfigFilePath);
    }
}
