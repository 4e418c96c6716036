/*
 * Adds a developer console command once, when the game's terminal initialises. Its subcommands
 * switch the far impostor engine for the session, print status, remove the test trees, or fill a
 * square of 512 m cells around the player with jittered random trees chosen by biome. The cells
 * are generated on a worker task with a fixed seed while the main thread waits. They are then
 * handed to the engine one SetCell each under a single owner, so "clear" can remove them all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// fires_impostors: DEV - the far impostor engine proof. Registers tree kinds per biome and places
    /// random instances of them in 512 m cells around the player, then lets the engine bake and draw them.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class ImpostorTestCommand
    {
        /// <summary>
        /// Owner tag for every kind and cell the test creates; "clear" removes by it.
        /// </summary>
        private const string Owner = "ebm.test";
        /// <summary>
        /// Later InitTerminal calls return early, so the command is created only once.
        /// </summary>
        private static bool s_done;

        /// <summary>A forest mix per biome.</summary>
        private static readonly Dictionary<Heightmap.Biome, string[]> Trees = new Dictionary<Heightmap.Biome, string[]>
        {
            { Heightmap.Biome.Meadows, new[] { "Beech1", "Oak1", "Birch1" } },
            { Heightmap.Biome.BlackForest, new[] { "FirTree", "Pinetree_01" } },
            { Heightmap.Biome.Swamp, new[] { "SwampTree1" } },
            { Heightmap.Biome.Mountain, new[] { "FirTree" } },
            { Heightmap.Biome.Plains, new[] { "Birch1" } },
        };

        private static void Postfix()
        {
            if (s_done)
                return;
            s_done = true;
            new Terminal.ConsoleCommand("fires_impostors",
                "[BelriNia] fires_impostors status|on|off|cfg|test [radius m] [trees per hectare]|clear - DEV: the far impostor engine proof.",
                args =>
                {
                    // With no subcommand, or an unknown one, the command falls through to status.
                    string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
                    string msg;
                    switch (sub)
                    {
                        case "on":
                            // true forces the engine on, false forces it off, and null drops the
                            // override so the config decides again.
                            ImpostorEngine.SessionOverride(true);
                            msg = "session override ON (not saved)";
                            break;
                        case "off":
                            ImpostorEngine.SessionOverride(false);
                            msg = "session override OFF";
                            break;
                        case "cfg":
                            ImpostorEngine.SessionOverride(null);
                            msg = "back to the config value";
                            break;
                        case "clear":
                            ImpostorEngine.ClearOwner(Owner);
                            msg = "test trees removed";
                            break;
                        case "test":
                            // Missing or unparsable numbers fall back to 2000 m and 12 trees per
                            // hectare. Both are then clamped, to 256–6000 m and 0.1–40.
                            float radius = Arg(args, 2, 2000f);
                            float perHa = Arg(args, 3, 12f);
                            msg = Test(Mathf.Clamp(radius, 256f, 6000f), Mathf.Clamp(perHa, 0.1f, 40f));
                            break;
                        default:
                            msg = ImpostorEngine.Status();
                            break;
                    }
                    // Context may be null; the message is logged either way.
                    args.Context?.AddString("[FarImpostors] " + msg);
                    EasyBakeLog.Info("[FarImpostors] test: " + msg);
                }, true);
        }

        private static float Arg(Terminal.ConsoleEventArgs a, int i, float def)
        {
            // Parsed with the invariant culture, so "1.5" reads the same in every locale.
            return a.Args.Length > i && float.TryParse(a.Args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
        }

        private static string Test(float radius, float perHa)
        {
            Player player = Player.m_localPlayer;
            WorldGenerator wg = WorldGenerator.instance;
            ZNetScene scene = ZNetScene.instance;
            if (player == null || wg == null || scene == null)
                return "test: no player / world";
            // Nothing is registered or placed while the engine is off.
            if (!ImpostorEngine.Enabled)
                return "test: the engine is off ([03 - Far Rendering] Far Rendering + Far Trees, or 'fires_impostors on' for this session)";

            // Register the kinds of every biome's trees.
            var kindsByBiome = new Dictionary<Heightmap.Biome, int[]>();
            var missing = new List<string>();
            int kinds = 0;
            foreach (var biome in Trees)
            {
                var list = new List<int>();
                foreach (string name in biome.Value)
                {
                    // Names not found in the scene are listed in the reply. Kinds that fail to
                    // register, shown by a negative id, are skipped without mention.
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null)
                    {
                        missing.Add(name);
                        continue;
                    }
                    int kind = ImpostorEngine.RegisterKind(Owner, prefab, KindOptions.Default);
                    if (kind < 0)
                        continue;
                    list.Add(kind);
                    kinds++;
                }
                if (list.Count > 0)
                    kindsByBiome[biome.Key] = list.ToArray();
            }
            // With no kind for any biome there is nothing to place.
            if (kindsByBiome.Count == 0)
                return "test: no tree kind could be registered" + (missing.Count > 0 ? " (missing: " + string.Join(", ", missing) + ")" : "");

            Vector3 p = player.transform.position;
            // Falls back to 30 when no ZoneSystem exists; trees are kept at least 1 m above this
            // level.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Enough cells to span the diameter plus one for an unaligned start, e.g. radius 2000
            // gives ceil(4000 / 512) + 1 = 9 a side, 81 cells.
            int cellsSide = Mathf.CeilToInt(radius * 2f / 512f) + 1;
            // The grid starts at the cell holding the square's minimum corner. For example, p.x of
            // 1000 and a radius of 2000 give floor(-1000 / 512) = -2.
            int cx0 = Mathf.FloorToInt((p.x - radius) / 512f);
            int cz0 = Mathf.FloorToInt((p.z - radius) / 512f);
            // Grid spacing for the requested trees per hectare.
            float spacing = Mathf.Sqrt(10000f / perHa);

            // Build the cells off the main thread and wait for them.
            var built = new List<ValueTuple<long, Bounds, ImpostorInstance[]>>();
            // The main thread blocks on Wait until every cell is built, and the world-generator
            // calls run on the worker thread.
            Task.Run(() =>
            {
                // The fixed seed gives the same layout for the same player position, radius and
                // density.
                var rng = new System.Random(1234);
                for (int dx = 0; dx < cellsSide; ++dx)
                {
                    for (int dz = 0; dz < cellsSide; ++dz)
                    {
                        int cx = cx0 + dx, cz = cz0 + dz;
                        var entries = new List<ImpostorInstance>();
                        // Steps of spacing across the cell. At 12 a hectare, spacing is sqrt(10000
                        // / 12) ≈ 28.9 m, about 18 steps per side, and each point is then jittered
                        // by up to one step in x and z.
                        for (float x = cx * 512f; x < cx * 512f + 512f; x += spacing)
                        {
                            for (float z = cz * 512f; z < cz * 512f + 512f; z += spacing)
                            {
                                float jx = x + (float)rng.NextDouble() * spacing;
                                float jz = z + (float)rng.NextDouble() * spacing;
                                // Points farther than radius from the player are dropped, so
                                // corner cells of the square may end up empty.
                                if (new Vector2(jx - p.x, jz - p.z).sqrMagnitude > radius * radius)
                                    continue;
                                Heightmap.Biome biome = wg.GetBiome(jx, jz, 0.02f, false);
                                // Biomes with no registered kind get no trees.
                                if (!kindsByBiome.TryGetValue(biome, out int[] list))
                                    continue;
                                float y = wg.GetHeight(jx, jz);
                                if (y < water + 1f)
                                    continue;
                                int kind = list[rng.Next(list.Length)];
                                // Each tree is sunk 0.2 m into the ground. Scale runs from 0.8 to
                                // 1.4, yaw from 0 to 2π radians, and each tilt stays within ±0.04.
                                entries.Add(new ImpostorInstance(new Vector3(jx, y - 0.2f, jz),
                                    0.8f + (float)rng.NextDouble() * 0.6f, (float)(rng.NextDouble() * Math.PI * 2.0), kind,
                                    ((float)rng.NextDouble() - 0.5f) * 0.08f,
                                    ((float)rng.NextDouble() - 0.5f) * 0.08f));
                            }
                        }
                        // Cells with no trees are not sent to the engine.
                        if (entries.Count > 0)
                        {
                            // The key packs cx into the high 32 bits and cz into the low ones; the
                            // uint cast stops a negative cz from sign-extending over cx. The
                            // bounds centre on the cell at the player's height and are 600 m tall.
                            lock (built)
                                built.Add(ValueTuple.Create(((long)cx << 32) | (uint)cz,
                                    new Bounds(new Vector3(cx * 512f + 256f, p.y, cz * 512f + 256f), new Vector3(512f, 600f, 512f)),
                                    entries.ToArray()));
                        }
                    }
                }
            }).Wait();

            // Main thread: hand the cells to the engine.
            int placed = 0;
            foreach (var cell in built)
            {
                long key = cell.Item1;
                Bounds bounds = cell.Item2;
                ImpostorInstance[] entries = cell.Item3;
                // Each call queues the cell for upload and replaces any cell already set under the
                // same key.
                ImpostorEngine.SetCell(Owner, key, bounds, entries);
                placed += entries.Length;
            }
            return string.Format("test: {0} tree kind(s){1}, {2} trees in {3} cell(s) of 512 m within {4:0} m ({5:0.#} a hectare); bakes start now",
                kinds, missing.Count > 0 ? " (missing: " + string.Join(", ", missing) + ")" : "",
                placed, built.Count, radius, perHa);
        }
    }
}
