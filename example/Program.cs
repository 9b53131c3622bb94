/*
 * The start: does the host's part and no more. As BepInEx would, it sets the BepInEx folder,
 * registers the plug-in and adds it to a GameObject; as the game would, it loads one area from a
 * text file (one enemy a line: name, faction, x, z), raises sceneLoaded, runs a few seconds of
 * frames and unloads the area.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using IncreasedEnemyCount;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>The game's managers, then the plug-in, as BepInEx loads it.</summary>
    public static Plugin Start(string bepInExRoot)
    {
        Paths.BepInExRootPath = Path.GetFullPath(bepInExRoot);
        new GameObject("CharacterManager").AddComponent<CharacterManager>();
        new GameObject("GlobalAudioManager").AddComponent<GlobalAudioManager>();
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>An empty, active area scene, filled by AddEnemy and then loaded.</summary>
    public static Scene NewArea(string name, int buildIndex)
    {
        Scene scene = SceneManager.CreateScene(name, buildIndex);
        SceneManager.SetActiveScene(scene);
        return scene;
    }

    /// <summary>An AI enemy as the game builds one: its AI with one state, a network view and stats.</summary>
    public static Character AddEnemy(string name, Character.Factions faction, float x, float z, int viewID)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, z);
        var root = new GameObject("AIRoot");
        root.transform.SetParent(go.transform, false);
        var state = new GameObject("Wander");
        state.transform.SetParent(root.transform, false);
        var c = go.AddComponent<Character>();
        c.Name = name;
        c.Faction = faction;
        c.SetUID(new UID(name.Replace(' ', '_') + "_" + viewID));
        go.AddComponent<EditorCharacterAILoadAI>();
        go.AddComponent<CharacterStats>();
        go.AddComponent<PhotonView>().viewID = viewID;
        go.AddComponent<CharacterAI>().SetStates(root.AddComponent<AIRoot>(), new[] { state.AddComponent<AIState>() });
        CharacterManager.Instance.AddCharacter(c);
        return c;
    }

    /// <summary>Reads the area file into a new scene and raises sceneLoaded.</summary>
    public static Scene LoadArea(string file)
    {
        Scene scene = NewArea(Path.GetFileNameWithoutExtension(file), 7);
        int n = 0;
        foreach (string line in File.ReadAllLines(file))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split(',');
            AddEnemy(f[0].Trim(), (Character.Factions)Enum.Parse(typeof(Character.Factions), f[1].Trim()),
                float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture), 100 + ++n);
        }
        SceneManager.Loaded(scene);
        return scene;
    }

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "BepInEx");
        Scene area = LoadArea(Path.Combine(AppContext.BaseDirectory, "area.txt"));
        EngineLoop.Run(3f);
        SceneManager.UnloadSceneAsync(area);
        EngineLoop.Frame();
    }
}
