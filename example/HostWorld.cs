using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BelriNia;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BelriNia.Example
{
    /// <summary>
    /// Plays the hosts' part around the plug-in: BepInEx's (folders under a run folder, the plug-in in the
    /// chainloader, BelriNiaPlugin added to a GameObject) and the game's (prefabs made in code, the network
    /// scene, zones, a player, a camera and a sun, the console, and the world's objects from a world file).
    /// The tests use it too.
    /// </summary>
    public static class HostWorld
    {
        public static BelriNiaPlugin Plugin { get; private set; }
        public static Terminal Console { get; private set; }
        public static string RunDir { get; private set; }
        // The world's water lines: a water tile at y over the zone that holds x, z.
        private static readonly List<Vector3> s_water = new List<Vector3>();

        /// <summary>Loads the plug-in and builds the world of the given lines (`prefab x y z [rotation-y] [name=value ...]`,
        /// `water x y z`, `#` comments).</summary>
        public static void Start(string runDir, IEnumerable<string> worldLines)
        {
            EngineLoop.Reset();
            RunDir = Path.GetFullPath(runDir);
            // The player's log sits in the run folder (a session's previous log beside it as Player-prev.log).
            Application.consoleLogPath = Path.Combine(RunDir, "Player.log");
            // BepInEx's part.
            Paths.BepInExRootPath = Path.Combine(RunDir, "BepInEx");
            foreach (string dir in new[] { Paths.ConfigPath, Paths.CachePath, Paths.PluginPath }) Directory.CreateDirectory(dir);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(BelriNiaPlugin), typeof(BepInPlugin));
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = typeof(BelriNiaPlugin).Assembly.Location };

            // The game's part, in the order the game starts: the camera, the sun and the zones first.
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            RenderSettings.sun = sun;
            ZNet.World = new World { m_name = "example", m_uid = 4242L };
            var game = new GameObject("_GameMain");
            var zones = game.AddComponent<ZoneSystem>();
            zones.m_zonePrefab = ZonePrefab();
            game.AddComponent<MonoUpdaters>();
            game.AddComponent<ClutterSystem>();
            game.AddComponent<EnvMan>().m_dirLight = sun;
            var loader = new GameObject("BepInEx_Manager");
            Plugin = loader.AddComponent<BelriNiaPlugin>();
            // The network wakes once the plug-in is loaded, as a world is entered after BepInEx's start.
            game.AddComponent<ZNet>();

            // The scene's prefab list is filled before it wakes, as the game's scene is.
            var sceneObject = new GameObject("_NetScene");
            sceneObject.SetActive(false);
            var scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(Prefabs.Make());
            sceneObject.SetActive(true);
            // The zones' vegetation list: groups of beeches over the meadows.
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "Beech1", m_prefab = scene.GetPrefab("Beech1"), m_biome = Heightmap.Biome.Meadows, m_min = 2f, m_max = 4f, m_groupSizeMin = 2, m_groupSizeMax = 4, m_groupRadius = 6f });

            Vector3 spawn = Vector3.zero;
            var placed = new List<string[]>();
            s_water.Clear();
            foreach (string raw in worldLines)
            {
                string line = raw.Trim();
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "Player") spawn = Vec(f);
                else if (f[0] == "water") s_water.Add(Vec(f));
                else placed.Add(f);
            }
            var player = new GameObject("Player");
            player.transform.position = spawn;
            player.AddComponent<Player>();
            camera.transform.position = spawn + new Vector3(0f, 2f, -4f);
            camera.transform.SetParent(player.transform, true);
            foreach (string[] f in placed) Place(f);
            // The game's clutter: grass drawn by an InstanceRenderer near the player.
            Object.Instantiate(Prefabs.Grass(), spawn + new Vector3(-4f, 0f, 4f), Quaternion.identity);

            Console = new GameObject("Console").AddComponent<Terminal>();
            new GameObject("_Minimap").AddComponent<Minimap>();
        }

        public static ZDO Place(string[] f)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(f[0]);
            if (prefab == null) throw new ArgumentException("no prefab named " + f[0]);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vec(f), prefab.name.GetStableHashCode());
            zdo.SetRotation(Quaternion.Euler(0f, f.Length > 4 ? float.Parse(f[4], CultureInfo.InvariantCulture) : 0f, 0f));
            zdo.Persistent = true;
            // The ZDO carries its view's type and distant flag, as the game's saved ZDOs do.
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null) { zdo.Type = view.m_type; zdo.Distant = view.m_distant; }
            // Words after the rotation are the ZDO's saved values (`item=Wood`, `snow=1`): a number or a word.
            for (int i = 5; i < f.Length; i++)
            {
                string[] kv = f[i].Split('=');
                if (float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) zdo.Set(kv[0], number);
                else zdo.Set(kv[0], kv[1]);
            }
            return zdo;
        }

        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.RunFrame();
                LayWater();
            }
        }

        // Water belongs to its zone, not to the network scene: a zone that loaded under a water line gets its tile.
        private static void LayWater()
        {
            foreach (Vector3 w in s_water)
            {
                Heightmap heightmap = Heightmap.FindHeightmap(w);
                if (heightmap != null && heightmap.transform.parent.GetComponentInChildren<WaterVolume>() == null) Prefabs.WaterTile(heightmap, w.y);
            }
        }

        /// <summary>Types a line into the game's console, as a player does.</summary>
        public static void Type(string line) => Console.TryRunCommand(line);

        /// <summary>Quits as the game does: Application.quitting, then every object's OnDestroy.</summary>
        public static void Quit() => EngineLoop.Quit();

        private static Vector3 Vec(string[] f) => new Vector3(
            float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));

        private static GameObject ZonePrefab()
        {
            var root = new GameObject("_Zone");
            root.transform.SetParent(Prefabs.Holder.transform, false);
            var ground = new GameObject("Terrain");
            ground.transform.SetParent(root.transform, false);
            ground.AddComponent<Heightmap>().m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "terrain" };
            return root;
        }
    }
}
