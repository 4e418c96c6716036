using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelriNia.EasyBake;
using BelriNia.EasyBake.Indirect.Coverage;
using BelriNia.Example;
using UnityEngine;
using Xunit;

namespace BelriNia.Tests
{
    // The building bake from the example's start: zones baked and drawn, pieces skipped and handed back, bakes
    // saved and loaded again, prefab prewarm and the bake's commands.
    public class BakeTests : IDisposable
    {
        public void Dispose() => Run.Cleanup();

        private const string Skip = "[02 - Building Bakes]\nSkipOnHost = true\nSkipDamageablePieces = true\n";

        private static string ZoneFile(string dir, string zone) =>
            Path.Combine(dir, "BepInEx", "cache", "BelriNia", "cache", 4242L.ToString("x16"), "host", zone + ".ebz");

        private static ZDO WallAt(float x, float z)
        {
            var list = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2s(0, 0), new SimulationDistance(0, 0, true), list);
            return list.First(d => d.GetPrefab() == "wood_wall".GetStableHashCode() && d.GetPosition() == new Vector3(x, 0f, z));
        }

        [Fact]
        public void AZoneWithEnoughPiecesIsBakedAndDrawnAndASmallOneIsLeftAlone()
        {
            var baked = new Dictionary<Vector2i, int>();
            var unloaded = new List<Vector2i>();
            Action<Vector2i, ZDOID[]> onBaked = (z, ids) => baked[z] = ids.Length;
            Action<Vector2i> onUnloaded = z => unloaded.Add(z);
            EbmApi.ZoneBaked += onBaked;
            EbmApi.ZoneUnloaded += onUnloaded;
            EbmApi.RegisterBakeExclusion(go => go.name == "stone_floor");
            try
            {
                // The GPU-driven path off: the bake's own instanced draws (ZoneTracker.DrawInstances). 20 more walls in
                // zones (-1,0) and (0,-1); a budget that any zone spends: each frame's walk takes one zone and the next
                // goes on from there, so every zone gets its turn.
                var world = Run.ExampleWorld().Concat(Enumerable.Range(0, 20).SelectMany(i => new[] { $"wood_wall {-69 + i % 5 * 2} 0 {i / 5 * 2}", $"wood_wall {i % 5 * 2} 0 {-70 + i / 5 * 2}" }));
                int from = Run.Start(world, 600, Run.Folder("[40 - Shaders]\nIndirectRenderer = false\n[26 - Performance - Bakes And Cache]\nBakePassBudgetMs = 0.001\n"));
                Assert.Contains(Run.Log(from), l => l.Contains("[Bake] BakePassBudgetMs on: the bake walk spent its 0 ms"));
                Assert.Equal(new Dictionary<Vector2i, int> { [new Vector2i(0, 0)] = 36, [new Vector2i(-1, 0)] = 20, [new Vector2i(0, -1)] = 20 }, baked);
                List<string> census = Run.Type("ebm_census");
                Assert.Contains("  5 - zone below MinPiecesPerZone", census);
                Assert.Contains("  16 - not baked: excluded by a mod", census);
                Assert.Contains("  1 - not baked: has a Sign", census);
                Graphics.ResetCounters();
                HostWorld.RunFrames(2);
                Assert.True(Graphics.InstancesDrawn >= 2 * 76, $"instances drawn {Graphics.InstancesDrawn} calls {Graphics.DrawCalls} indirect {Graphics.IndirectDrawCalls} dispatches {Graphics.Dispatches}");
                Player.m_localPlayer.transform.position = new Vector3(2000f, 0f, 0f);
                HostWorld.RunFrames(60);
                Assert.Contains(new Vector2i(0, 0), unloaded);
            }
            finally
            {
                EbmApi.ZoneBaked -= onBaked;
                EbmApi.ZoneUnloaded -= onUnloaded;
                EbmApi.RegisterBakeExclusion(null);
                HostWorld.Quit();
            }
        }

        [Fact]
        public void AChangedPieceIsHandedBackAndARemovedOneLeavesTheBake()
        {
            Run.Start(Run.ExampleWorld());
            WearNTear Real(float x, float z) => ZNetScene.instance.FindInstance(WallAt(x, z)).GetComponent<WearNTear>();
            // While the bake draws a piece, its cover is no live covered object (the self-gate's load); handed back, it is again.
            var cover = Real(0f, -6f).GetComponent<CoveredObject>();
            Assert.DoesNotContain(CoveredObject.Live, co => co.GetComponent<EasyBakeSuppressedVisuals>() != null);
            Real(0f, -6f).Highlight();
            Assert.Contains(cover, CoveredObject.Live);
            Real(2f, -6f).Damage(new HitData { m_damage = 30f });
            Real(4f, -6f).Remove();
            HostWorld.RunFrames(30);
            List<string> census = Run.Type("ebm_census");
            Assert.Contains("  2 - handed back (changed)", census);
            Assert.Contains("  49 - drawn by the bake, kept: damageable (SkipDamageablePieces off)", census);
            HostWorld.Quit();
        }

        [Fact]
        public void ABakeIsSavedThenLoadedAndAChangedPrefabIsRefused()
        {
            string dir = Run.Folder("[01 - General]\nVerbose Zone Logging = true\n[09 - Disk Cache]\nMaxMBPerWorld = 1\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ZoneFile(dir, "9_9")));
            File.WriteAllBytes(ZoneFile(dir, "9_9"), new byte[1100000]);
            File.SetLastWriteTimeUtc(ZoneFile(dir, "9_9"), DateTime.UtcNow.AddDays(-1));
            Run.Start(Run.ExampleWorld(), 300, dir);
            HostWorld.Quit();
            Assert.True(File.Exists(ZoneFile(dir, "0_0")));
            Assert.False(File.Exists(ZoneFile(dir, "9_9")), "the least recently used zone file stays over MaxMBPerWorld");

            int from = Run.Start(Run.ExampleWorld(), 300, dir);
            Assert.Contains(Run.Log(from), l => l.Contains("ZONES BAKED: 1 zone(s) (1 from the disk cache), 52 piece(s)"));
            Assert.DoesNotContain(CoveredObject.Live, co => co.GetComponent<EasyBakeSuppressedVisuals>() != null);
            HostWorld.Quit();

            from = Run.Start(Run.ExampleWorld(), 0, dir);
            ZNetScene.instance.GetPrefab("wood_wall").transform.Find("new").localPosition = new Vector3(0f, 0.1f, 0f);
            HostWorld.RunFrames(300);
            List<string> log = Run.Log(from);
            Assert.Contains(log, l => l.Contains("[Cache] zone (0, 0): saved bake not used (building model changed: wood_wall); it bakes anew"));
            Assert.Contains(log, l => l.Contains("ZONES BAKED: 1 zone(s), 52 piece(s)"));
            HostWorld.Quit();
        }

        [Fact]
        public void ASkippedPieceHasAStandInAndIsHandedBackWhenHit()
        {
            // Raised only when a zone's stand-ins change: none for the zones that never had one.
            var standIns = new List<(Vector2i, int)>();
            Action<Vector2i, int> onChanged = (z, n) => standIns.Add((z, n));
            EbmApi.StandInsChanged += onChanged;
            try
            {
                Run.Start(Run.ExampleWorld(), 300, Run.Folder(Skip));
                // The piece leaves the scene and comes back, as when the player walks off and returns: the bake
                // draws it now, so the game's create is skipped and a stand-in takes its place.
                ZDO wall = WallAt(0f, -6f);
                wall.Created = false;
                UnityEngine.Object.Destroy(ZNetScene.instance.FindInstance(wall).gameObject);
                HostWorld.RunFrames(30);
                Assert.Equal(new[] { (new Vector2i(0, 0), 1) }, standIns);
                Assert.True(EbmApi.IsSkipped(wall.m_uid));
                Assert.Null(ZNetScene.instance.FindInstance(wall));
                EbmStandIn standIn = UnityEngine.Object.FindObjectsOfType<EbmStandIn>().Single();
                Assert.Equal(wall.m_uid, standIn.PieceId);
                Assert.Equal("wood_wall".GetStableHashCode(), EbmApi.StandInPrefab(standIn.GetComponentInChildren<Collider>()));
                standIn.GetComponent<StandInDamage>().Damage(new HitData { m_damage = 30f });
                // The game creates the piece on its next real pass (one at least every second).
                for (int i = 0; i < 120 && ZNetScene.instance.FindInstance(wall) == null; i++) HostWorld.RunFrames(1);
                Assert.False(EbmApi.IsSkipped(wall.m_uid));
                Assert.Equal(0.7f, ZNetScene.instance.FindInstance(wall).GetComponent<WearNTear>().GetHealthPercentage(), 3);
                Assert.Equal(new[] { (new Vector2i(0, 0), 1), (new Vector2i(0, 0), 0) }, standIns);
                Assert.Contains("  1 - handed back (changed)", Run.Type("ebm_census"));
            }
            finally
            {
                EbmApi.StandInsChanged -= onChanged;
                HostWorld.Quit();
            }
        }

        [Fact]
        public void PrewarmWarmsEachPrefabOnceAndSkipsNamedOnes()
        {
            string dir = Run.Folder("[11 - Prewarm]\nVerboseLogging = true\nSkipNameContains = stone\nPrefabsPerFrame = 1\n[90 - Debugging]\nPerfCensus = true\n");
            List<string> log = Run.Log(Run.Start(Run.ExampleWorld(), 60, dir));
            Assert.Single(log, l => l.Contains("[Prewarm] wood_wall "));
            Assert.DoesNotContain(log, l => l.Contains("[Prewarm] stone_floor "));
            string done = log.Single(l => l.Contains("[Prewarm] warmed"));
            Assert.Contains("skipped: 1 by name", done);
            HostWorld.Quit();
        }

        [Fact]
        public void TheBakeCommandsAnswerFromTheWorldAndWrongArgumentsGetTheirLine()
        {
            // 16 floors, fewer than MinInstancesPerPrefab: damageable, so they stay real in their own census row.
            Run.Start(Run.ExampleWorld(), 300, Run.Folder("[02 - Building Bakes]\nMinInstancesPerPrefab = 17\n"));
            Assert.Contains("[Why] drawn by the bake, kept: damageable (SkipDamageablePieces off)", Run.Type("ebm_why wood_wall"));
            Assert.Contains("[Why] damageable pieces the bake does not draw, fewer copies of its prefab", Run.Type("ebm_why stone_floor"));
            Assert.Equal(new[] { "[Why] no tracked building piece 'nosuch'" }, Run.Type("ebm_why nosuch"));
            Assert.Equal(new[] { "[DrawTest] no tracked building piece 'nosuch'" }, Run.Type("ebm_drawtest nosuch"));
            Assert.StartsWith("[DrawTest] 'stone_floor' for 30 s", Run.Type("ebm_drawtest stone_floor", 0).Single());
            Graphics.ResetCounters();
            HostWorld.RunFrames(1);
            Assert.True(Graphics.DrawCalls >= 2 + 2, "draw calls " + Graphics.DrawCalls);
            Assert.Equal(new[] { "[Rebake] 1 zone(s) bake again once settled (your zone)" }, Run.Type("ebm_rebake here"));
            Assert.StartsWith("[Vegetation] 12 live tree/shrub/bush/rock object(s)", Run.Type("ebm_vegetation x").First());
            Assert.StartsWith("[Census] 78 loaded object(s)", Run.Type("ebm_census x").First());
            HostWorld.Quit();
        }

        // 24 pillars that take no damage, fewer than MinInstancesPerPrefab: merged, one batch per material a tier.
        private static readonly string[] Pillars = new[] { "Player 0 0 -20" }.Concat(Enumerable.Range(0, 24).Select(i => $"marble_pillar {i % 6 * 2} 0 {i / 6 * 2}")).ToArray();
        private const string MergeCfg = "[02 - Building Bakes]\nMinInstancesPerPrefab = 30\nSkipOnHost = true\n";

        [Fact]
        public void InvulnerablePiecesAreMergedPerMaterialAndTheBatchesDrawInsteadOfThem()
        {
            int from = Run.Start(Pillars, 300, Run.Folder(MergeCfg + "[01 - General]\nVerbose Zone Logging = true\n[40 - Shaders]\nIndirectRenderer = false\n"));
            Run.UntilLogged(from, "[Bake] zone (0, 0): 24 piece(s), 0 group(s), 2 batch(es)");
            Assert.Contains(Run.Log(from), l => l.Contains("[Bake] zone (0, 0): 24 piece(s), 0 group(s), 2 batch(es)"));
            List<MeshRenderer> near = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name.StartsWith("EBM near (0, 0)")).ToList();
            Assert.Equal(new[] { "stonefloor", "woodwall" }, near.Select(r => r.sharedMaterial.name).OrderBy(n => n));
            Assert.All(near, r => Assert.Equal(24 * 24, r.GetComponent<MeshFilter>().sharedMesh.vertexCount));
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true).Count(r => r.name.StartsWith("EBM far (0, 0)") && !r.gameObject.activeSelf));
            // The real pillars made before the bake landed show nothing of their own.
            Assert.All(UnityEngine.Object.FindObjectsOfType<WearNTear>(), w => Assert.DoesNotContain(w.GetComponentsInChildren<MeshRenderer>(), r => r.enabled));
            Assert.Contains("[Why] combined: the zone's 2 near / 2 far batch(es) draw it (far tier not showing)", Run.Type("ebm_why marble_pillar"));
            HostWorld.Quit();
        }

        [Fact]
        public void TheZoneLoadDiagnosticsTimeTheCreatesOfAZoneCrossing()
        {
            // 20 walls and 8 trees in zone (3,0), loaded but beyond the active area until the player steps into zone
            // (1,0): the first frame after the crossing creates them. The game's own create pass (10 a frame), not the
            // clock-paced pacer.
            var world = Run.ExampleWorld().Concat(Enumerable.Range(0, 20).Select(i => $"wood_wall {186 + i % 5 * 2} 0 {i / 5 * 2}"))
                .Concat(Enumerable.Range(0, 8).Select(i => $"Beech1 {176 + i * 5} 0 20"));
            int from = Run.Start(world, 300, Run.Folder("[90 - Debugging]\nPerfCensus = true\nZoneLoadDiagnostics = true\n[20 - Performance - Loading And Streaming]\nObjectStreamPacer = false\n"));
            Player.m_localPlayer.transform.position = new Vector3(64f, 0f, 0f);
            HostWorld.RunFrames(200);
            string crossing = Run.Log(from).Single(l => l.Contains("[ZoneLoad] crossing into 1,0"));
            Assert.Matches(@"created 28 / destroyed \d+ objects over 2 s, CreateObjects [0-9.]+ ms", crossing);
            Assert.Contains(" made; top: ", crossing);
            HostWorld.Quit();
        }

        [Fact]
        public void AfterARestartTheSavedMergedBakeLoadsAndItsPiecesAreNotCreated()
        {
            // The game's own create pass (10 a frame) instead of the pacer, whose budget follows this machine's clock.
            string dir = Run.Folder(MergeCfg + "[01 - General]\nVerbose Zone Logging = true\n[20 - Performance - Loading And Streaming]\nObjectStreamPacer = false\n");
            List<string> Child() => Run.Child(dir, Pillars, 300, "ebm_census");
            Assert.Contains(Child(), l => l.Contains("[Bake] zone (0, 0): 24 piece(s), 0 group(s), 2 batch(es)"));
            Assert.Single(Directory.GetFiles(dir, "0_0.ebz", SearchOption.AllDirectories));
            List<string> second = Child();
            Assert.Contains(second, l => l.Contains("[Bake] zone (0, 0): 24 piece(s), 0 group(s), 2 batch(es)") && l.EndsWith("from the disk cache"));
            // The zone loads before its objects are created (the game loads the whole area first): the saved bake
            // lands first, so no pillar is created; stand-ins take their place.
            Assert.Contains(second, l => l.StartsWith("[Census] 0 loaded object(s); 24 piece(s) skipped (stand-ins)"));
        }
    }
}
