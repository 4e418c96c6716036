using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BelriNia.EasyBake.Far;
using BelriNia.Example;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BelriNia.Tests
{
    /// <summary>
    /// The far tier from the example's start. Its runner and GPU objects live once per process (the engine stand-in
    /// forgets every object at the next world's start), so each job runs the built example in a child process on a
    /// world and cfg written here; the rules run in this process on the far classes themselves.
    /// </summary>
    public class FarTests : IDisposable
    {
        private const string FarOn = "[03 - Far Rendering]\nFar Rendering = true\nFar Trees = true\nFar Lights = true\nFar Buildings = true\nFar Rocks = true\n"
            + "[03 - Far View]\nFar fog scale = 0.5\n[10 - Far View Disk Cache]\nEnabled = true\n[06 - Far Rocks]\nMin size (m) = 2\n"
            + "[04 - Far Buildings]\nTiming log = true\n[90 - Debugging]\nPerfCensus = true\n";

        // A small base in zone (0, 0) (walls, floors, a burning campfire, a cooking station), rocks beside it, and the player.
        private static IEnumerable<string> World(string player)
        {
            for (int i = 0; i < 12; i++) yield return $"wood_wall {i % 4 * 2} 0 {i / 4 * 2} {i % 2 * 90}";
            for (int i = 0; i < 4; i++) yield return $"stone_floor {i * 2} 0 8";
            yield return "campfire -4 0 -4";
            yield return "cooking_station -8 0 -4";
            for (int i = 0; i < 3; i++) yield return $"rock1 {20 + i * 4} 0 -20";
            yield return "Player " + player;
        }

        private static string NewRun() => Run.Folder();

        public void Dispose() => Run.Cleanup();

        /// <summary>Runs the example in its own process (frames, then each console line with 60 frames after it); returns its output.</summary>
        private static List<string> Child(string player, int frames, string run, params string[] lines)
        {
            File.WriteAllText(Path.Combine(run, "BepInEx", "config", "com.Fire.BelriNia.cfg"), FarOn);
            return Run.Child(run, World(player), frames, lines);
        }

        private static int Draws(string timingLine) => int.Parse(Regex.Match(timingLine, @"draws (\d+)").Groups[1].Value);

        // Beyond view distance = outside the loaded zones. At the base its zone is loaded: the real pieces draw and the
        // far copy is handed off as soon as they are there, not by the timeout (no far draw). 600 m away the digested,
        // merged base is drawn by FarBuildingDraw.
        [Fact]
        public void VisitedBaseIsDrawnFarOnlyBeyondTheLoadedArea()
        {
            var lines = new[] { "goto 0 -600" }.Concat(Enumerable.Repeat("fires_impostors", 12)).ToArray();
            List<string> log = Child("2 0 -10", 1300, NewRun(), lines);
            int moved = log.IndexOf("> goto 0 -600");
            List<string> timing = log.Select((l, i) => (l, i)).Where(x => x.l.Contains("[FarBuildings] last 10 s:")).Select(x => x.i).Select(i => log[i] + "@" + i).ToList();
            string before = timing.Last(t => int.Parse(t.Split('@').Last()) < moved), after = timing.Last();
            Assert.Contains("targets 1, pieces 18,", before);
            Assert.Equal(0, Draws(before));
            Assert.True(timing.TakeWhile(t => int.Parse(t.Split('@').Last()) < moved).Any(t => t.Contains("hand-offs 1 (0 by the 10 s timeout)")), string.Join("\n", timing));
            Assert.True(Draws(after) > 0, after);
        }

        // The far tier's world-up Clear runs last in its frame, after that frame's creates: the real pieces' stamps of the
        // world it is in stay (else the far copy hands off only by the timeout); another world's go.
        [Fact]
        public void RealPiecesSeenBeforeTheWorldUpClearStillHandOff()
        {
            var seen = (Dictionary<Vector2s, float>)typeof(FarBuildingDraw).GetField("s_realSeen", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Run.Start(World("2 0 -10"), 60, NewRun());
            FarBuildingDraw.Clear();
            Assert.Contains(new Vector2s(0, 0), seen.Keys);
            HostWorld.Quit();
            Run.Start(new[] { "Player 0 0 -20" }, 1, NewRun());
            FarBuildingDraw.Clear();
            Assert.Empty(seen);
            HostWorld.Quit();
        }

        // Trees handed to the impostor engine (fires_impostors test) and far rocks past their mesh band are baked into
        // atlases (through the placeholder lanriliaimpostor bundle) and drawn.
        [Fact]
        public void TreesAndFarRocksAreBakedAndDrawnAsImpostors()
        {
            List<string> log = Child("0 0 -800", 600, NewRun(), new[] { "fires_impostors test" }.Concat(Enumerable.Repeat("fires_impostors", 6)).ToArray());
            Assert.Contains(log, l => l.Contains("rock1 from EBM-FarRocks"));
            Assert.Contains(log, l => l.StartsWith("[FarImpostors] test:") && l.Contains("bakes start now"));
            Assert.Contains("drawing (main camera, 1024 px atlases); kinds 2 (2 baked, 0 to bake)", log.Last(l => l.StartsWith("[FarImpostors] far impostors:")));
        }

        // The zones' vegetation list holds Beech1: the replay places its groups over the meadows from the world generator's
        // ground, zone by zone out to the reach; the 25 loaded zones hand off to the game, the rest are drawn as impostors.
        [Fact]
        public void FarTreesAreReplayedAndDrawnBeyondTheLoadedZones()
        {
            List<string> log = Child("0 0 -20", 1900, NewRun(), "fires_impostors");
            Assert.Contains(log, l => l.EndsWith("[FarVeg] far trees placing: 1 kind(s), out to 2500 m"));
            Assert.Matches(@"instances [1-9]\d+ in [1-9]\d+ cell\(s\).* zones handed off 25;", log.Last(l => l.Contains("[FarImpostors] last 30 s:")));
        }

        // A burning fire 600 m away glows at dusk, the cooking station (a workshop) does not; the main camera renders
        // with the fog density scaled from its pre-cull, and the game's fog is back after its render.
        [Fact]
        public void FarFireGlowsAndFogIsScaledOnPreCull()
        {
            List<string> log = Child("0 0 -600", 1900, NewRun());
            Assert.Contains(log, l => l.Contains("[FarLights] last 30 s: 1 known") && l.Contains("1 burning, 1 drawn"));
            Run.Start(World("0 0 -600"), 10, NewRun());
            var scale = (ConfigEntry<float>)typeof(FarFog).GetField("s_scale", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            float game = RenderSettings.fogDensity, rendering = 0f;
            Camera.CameraCallback main = c => { if (c == Camera.main) rendering = RenderSettings.fogDensity; };
            Set(scale, 0.5f);
            Camera.onPreRender += main;
            HostWorld.RunFrames(1);
            Camera.onPreRender -= main;
            Set(scale, 1f);
            Assert.Equal(game * 0.5f, rendering);
            Assert.Equal(game, RenderSettings.fogDensity);
            HostWorld.Quit();
        }

        // A run writes its far data as .fc files under the run folder's cache; the next run on that folder reads them.
        [Fact]
        public void FarCacheIsWrittenAndReadBackByTheNextRun()
        {
            string run = NewRun();
            Child("0 0 -600", 900, run);
            var files = Directory.GetFiles(Path.Combine(run, "BepInEx", "cache", "BelriNia", "Far"), "*.fc", SearchOption.AllDirectories);
            foreach (string bucket in new[] { "far-buildings", "far-merged", "far-meshes", "far-lights" })
                Assert.Contains(files, f => f.Contains(Path.DirectorySeparatorChar + bucket + Path.DirectorySeparatorChar));
            List<string> again = Child("0 0 -600", 700, run);
            Assert.Contains(again, l => l.Contains("[FarBuildings] far cache: 1 zone(s) with far pieces listed for this world."));
            Assert.Contains(again, l => Regex.IsMatch(l, @"\[FarBuildings\] last 10 s: .* [1-9]\d* from cache"));
        }

        // Wrong arguments answer as the commands' own code says: fires_impostors shows its status for a word it does not
        // know, ebm_rocks falls back to 300 m for a radius it cannot read.
        [Fact]
        public void FarCommandsAnswerWrongArguments()
        {
            List<string> log = Child("0 0 -20", 120, NewRun(), "fires_impostors bogus", "ebm_rocks abc", "ebm_rocks 50");
            Assert.StartsWith("[FarImpostors] far impostors: on;", log[log.IndexOf("> fires_impostors bogus") + 1]);
            Assert.Contains(log, l => l.StartsWith("[Rocks] 0 MineRock5 within 300 m of the camera"));
            Assert.Contains(log, l => l.StartsWith("[Rocks] 0 MineRock5 within 50 m of the camera"));
        }

        private static void Key(Type t, string field, bool on) => Set((ConfigEntry<bool>)t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), on);

        // The far tier binds its entries once a process, to the cfg of a run whose folder is gone by now: no save.
        private static void Set<T>(ConfigEntry<T> entry, T value)
        {
            entry.ConfigFile.SaveOnConfigSet = false;
            entry.Value = value;
            entry.ConfigFile.SaveOnConfigSet = true;
        }

        // An entry keeps its format (magic "FCK1", lengths, CRC); one damaged on disk is a miss and is removed.
        [Fact]
        public void FarCacheRefusesADamagedFile()
        {
            string run = NewRun();
            Run.Start(World("0 0 -20"), 10, run);
            Key(typeof(FarCache), "s_enabled", true);
            FarCache.SetWorld(Path.Combine(run, "far-test"), "test");
            byte[] data = Enumerable.Range(0, 500).Select(i => (byte)i).ToArray();
            FarCache.Write(FarCacheScope.World, "test", "k", data);
            string dir = Path.Combine(run, "far-test", "test");
            for (int i = 0; i < 100 && !(Directory.Exists(dir) && Directory.GetFiles(dir, "*.fc").Length > 0); i++) System.Threading.Thread.Sleep(20);
            System.Threading.Thread.Sleep(100);
            string file = Directory.GetFiles(dir, "*.fc").Single();
            byte[] raw = File.ReadAllBytes(file);
            Assert.Equal("FCK1", System.Text.Encoding.ASCII.GetString(raw, 0, 4));
            Assert.Equal(500, BitConverter.ToInt32(raw, 4));
            Assert.True(FarCache.TryRead(FarCacheScope.World, "test", "k", out byte[] back) && back.SequenceEqual(data));
            raw[8] ^= 0xff; // the CRC
            File.WriteAllBytes(file, raw);
            Assert.False(FarCache.TryRead(FarCacheScope.World, "test", "k", out back));
            for (int i = 0; i < 100 && File.Exists(file); i++) System.Threading.Thread.Sleep(20);
            Assert.False(File.Exists(file));
            FarCache.SetWorld(null, null);
            HostWorld.Quit();
        }

        // The two RPCs of a locally hosted game: the client's ask is written and read by the server, whose flush writes
        // the zones the client lacks; the client reads them into its digest as the server's.
        [Fact]
        public void FarBaseRpcPackagesAreWrittenAndRead()
        {
            Run.Start(World("0 0 -600"), 10, NewRun());
            Key(typeof(FarBuildings), "s_clientAsks", true);
            Key(typeof(FarBuildings), "s_serverSends", true);
            ZNet net = ZNet.instance;
            long self = ZDOMan.GetSessionID();
            net.AddPeer(new ZNetPeer { m_uid = self, m_playerName = "client", m_refPos = new Vector3(0f, 0f, -600f) });
            var zone = new Vector2s(0, 0);
            var pieces = new[] { new FarPiece { Prefab = "wood_wall".GetStableHashCode(), Pos = new Vector3(2f, 0f, 4f), Rot = Quaternion.Euler(0f, 90f, 0f), CreatorKnown = true } };
            FarBuildingDigest.Apply(zone, pieces, false);
            ulong print = FarBuildingDigest.Zones[zone].Print;
            FarBuildingNet.Update(); // registers the two RPCs on this router
            ZPackage ask = null, zones = null;
            ZRoutedRpc.instance.Register<ZPackage>("GalreLio_FarBuildingsAsk", (s, p) => ask = p);
            ZRoutedRpc.instance.Register<ZPackage>("GalreLio_FarBuildingsZones", (s, p) => zones = p);
            MethodInfo Handler(string n) => typeof(FarBuildingNet).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static);

            net.m_isServer = false;
            FarBuildingNet.Update(); // the client asks, naming the zone it holds with an old print
            Assert.NotNull(ask);
            net.m_isServer = true;
            FarBuildingDigest.Apply(zone, pieces.Concat(pieces.Select(p => new FarPiece { Prefab = p.Prefab, Pos = p.Pos + Vector3.right * 2f, Rot = p.Rot, CreatorKnown = true })).ToArray(), false);
            Handler("OnAsk").Invoke(null, new object[] { self, ask });
            FarBuildingNet.Update();
            Assert.NotNull(zones);

            net.m_isServer = false;
            FarBuildingDigest.Zones.Clear();
            Handler("OnZones").Invoke(null, new object[] { self, zones });
            net.m_isServer = true;
            FarZone got = FarBuildingDigest.Zones[zone];
            Assert.True(got.FromServer);
            Assert.NotEqual(print, got.Print);
            Assert.Equal(2, got.Pieces.Length);
            Assert.Equal(new Vector3(4f, 0f, 4f), got.Pieces[1].Pos);
            HostWorld.Quit();
        }
    }
}
