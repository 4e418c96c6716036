/*
 * Drives the example host frame by frame and checks object streaming: how many ZDOs are created or
 * destroyed per frame, which distance ring comes first, when teleport arrival lets creates
 * through, distant-prefab registration, and that the sector lookup agrees with a plain scan of the
 * scene's instances. Each test starts through Run.Start, reads ZDO.Created, private counters or
 * console output, and ends with HostWorld.Quit.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BelriNia.EasyBake;
using BelriNia.Example;
using BelriNia.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BelriNia.Tests
{
    // Object streaming and unloading from the example's start: the create pacer, the teleport gate,
    // distant prefabs, the idle object-area skip, the time-sliced destroy, the sector mirror, the commands.
    public class StreamingTests : System.IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this removes the run folders after every
        /// test.
        /// </summary>
        public void Dispose() => Run.Cleanup();

        // A prefab whose every create costs 5 ms of real time.
        private class SlowAwake : MonoBehaviour
        {
            /// <summary>
            /// Spins instead of sleeping, so each create really takes 5 ms of the frame's
            /// wall-clock time.
            /// </summary>
            private void Awake() { var sw = Stopwatch.StartNew(); while (sw.Elapsed.TotalMilliseconds < 5.0) { } }
        }

        /// <summary>
        /// Puts a bare prefab with a ZNetView under the prefab holder and into ZNetScene's prefab
        /// list, so ZDOs placed under this name can be instantiated; components added to the result
        /// appear on each instance.
        /// </summary>
        private static GameObject AddPrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.Holder.transform, false);
            go.AddComponent<ZNetView>();
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        /// <summary>
        /// Index i goes to column i % perRow and row i / perRow, step metres apart: with perRow 6
        /// and step 3 from (-9, -9), i = 7 lands at (-6, -6).
        /// </summary>
        private static List<ZDO> Grid(string prefab, float x0, float z0, int n, int perRow = 10, float step = 2f)
            => Enumerable.Range(0, n).Select(i => HostWorld.Place(new[] { prefab,
                (x0 + i % perRow * step).ToString(CultureInfo.InvariantCulture), "0",
                (z0 + i / perRow * step).ToString(CultureInfo.InvariantCulture) })).ToList();

        /// <summary>
        /// Types with no frames run, then steps one frame at a time for at most 1200 frames,
        /// failing if the player is still teleporting.
        /// </summary>
        private static void Teleport(string line)
        {
            Run.Type(line, 0);
            for (int i = 0; i < 1200 && Player.m_localPlayer.IsTeleporting(); i++) HostWorld.RunFrames(1);
            Assert.False(Player.m_localPlayer.IsTeleporting());
        }

        [Fact]
        public void PacerCreatesTheNearRingsFirstWithinItsBudget()
        {
            // Zero frames, so nothing is created before the slow prefab and both grids exist.
            Run.Start(new[] { "Player 0 0 0" }, 0);
            AddPrefab("slow_stone").AddComponent<SlowAwake>();
            // Six per row and five rows: x from -9 to 6 and z from -9 to 3, all around the player.
            // Ring 2 starts 120 m out.
            List<ZDO> near = Grid("slow_stone", -9f, -9f, 30, 6, 3f);
            List<ZDO> ring2 = Grid("wood_wall", 120f, 0f, 30);
            int frames = 0;
            while (near.Any(z => !z.Created) && frames++ < 300)
            {
                int before = near.Count(z => z.Created);
                HostWorld.RunFrames(1);
                // A pass stops at its budget (40 ms at most) once a create was made: 5 ms creates fit 8 times.
                Assert.InRange(near.Count(z => z.Created) - before, 0, 8);
                Assert.True(near.All(z => z.Created) || !ring2.Any(z => z.Created), "ring 2 was created before ring 0 was done");
            }
            Assert.All(near, z => Assert.True(z.Created));
            // 30 creates at up to 8 a frame need at least 4 frames (30 / 8 = 3.75).
            Assert.True(frames >= 4, "30 creates of 5 ms took " + frames + " frame(s)");
            HostWorld.RunFrames(60);
            Assert.All(ring2, z => Assert.True(z.Created));
            Assert.Equal(0, EbmApi.StreamQueueCount);
            HostWorld.Quit();
        }

        [Fact]
        public void TeleportGateCreatesObjectsAsTheirZoneArrives()
        {
            Run.Start(Run.ExampleWorld());
            List<ZDO> cluster = Grid("wood_wall", 1000f, 1000f, 20);
            // Zones arrive four a frame (the stand-in loads one by default), so the area fills within a few frames.
            ZoneSystem.instance.m_zonesPerFrame = 4;
            Run.Type("goto 1000 1000", 0);
            bool early = false;
            for (int i = 0; i < 400 && cluster.Any(z => !z.Created); i++)
            {
                HostWorld.RunFrames(1);
                // Records whether any wall was created while the active area was still incomplete,
                // which shows that creates wait for single zones and not the whole area.
                early |= cluster.Any(z => z.Created) && !ZoneSystem.instance.IsActiveAreaLoaded();
                // Every created wall must stand in a zone that has already loaded.
                Assert.All(cluster.Where(z => z.Created), z => Assert.True(ZoneSystem.instance.IsZoneLoaded(z.GetPosition())));
            }
            Assert.True(early, "nothing was created before the whole active area had loaded");
            Assert.All(cluster, z => Assert.True(z.Created));
            HostWorld.Quit();
        }

        [Fact]
        public void RegisteredDistantPrefabStreamsFromBeyondTheArea()
        {
            // The portal is no distant prefab: its registration alone brings it in, through the create pacer (on by default).
            Run.Start(new[] { "Player 0 0 0" }, 0);
            // 600 m out, beyond the loaded area, so it stays uncreated until it is registered.
            ZDO far = HostWorld.Place(new[] { "portal_wood", "600", "0", "0" });
            HostWorld.RunFrames(120);
            Assert.False(far.Created);
            // A 1000 m range covers the portal at 600 m.
            Assert.True(EbmApi.RegisterDistantPrefab("portal_wood", 1000f));
            HostWorld.RunFrames(120);
            Assert.True(far.Created);
            Assert.True(EbmApi.UnregisterDistantPrefab("portal_wood"));
            HostWorld.RunFrames(120);
            // After unregistering, the out-of-area portal is destroyed again.
            Assert.False(far.Created);
            HostWorld.Quit();
        }

        [Fact]
        public void IdleObjectAreaPassesAreSkipped()
        {
            Run.Start(Run.ExampleWorld());
            // The create/destroy skip would take the quiet passes first.
            Run.Type("ebm_set CreateDestroySkipEnabled false");
            // The count starts again at each 30 s report: a frame that raises it is a skipped pass.
            bool grew = false;
            for (int i = 0; i < 300 && !grew; i++)
            {
                // The private counter is read by reflection before and after each frame, and only
                // a rise counts, because the counter drops to zero at each report.
                long before = AccessTools.StaticFieldRefAccess<long>(typeof(EbmObjectArea), "s_skipped");
                HostWorld.RunFrames(1);
                grew = AccessTools.StaticFieldRefAccess<long>(typeof(EbmObjectArea), "s_skipped") > before;
            }
            Assert.True(grew);
            // An argument other than on, off or cfg gives only the usage line.
            Assert.Equal(new[] { "ebm_eventarea: use on, off or cfg" }, Run.Type("ebm_eventarea maybe"));
            Assert.Equal(new[] { "ebm_eventarea: OFF (from the cfg)" }, Run.Type("ebm_eventarea"));
            HostWorld.Quit();
        }

        [Fact]
        public void LeavingAnAreaDestroysItsObjectsOverFramesWithinTheCap()
        {
            Run.Start(new[] { "Player 0 0 0" }, 0);
            // 30 per row gives 24 rows, with x from -30 to 28 and z from -30 to 16, all created
            // within the 300 frames.
            List<ZDO> area = Grid("stone_floor", -30f, -30f, 700, 30);
            HostWorld.RunFrames(300);
            Assert.All(area, z => Assert.True(z.Created));
            // Walked, not teleported: outside an arrival a call destroys at most 256.
            Player.m_localPlayer.transform.position = new Vector3(2000f, 0f, 0f);
            int frames = 0;
            while (area.Any(z => z.Created) && frames++ < 120)
            {
                int before = area.Count(z => z.Created);
                HostWorld.RunFrames(1);
                // Each frame may remove at most 256 objects.
                Assert.InRange(before - area.Count(z => z.Created), 0, 256);
            }
            // 700 / 256 = 2.73, so the area needs at least 3 frames.
            Assert.True(frames >= 3, "700 destroys in " + frames + " frame(s)");
            // Both the ZDO flag and the scene instance must be gone.
            Assert.All(area, z => Assert.True(z.Created == false && ZNetScene.instance.FindInstance(z) == null));
            Assert.False(DestroyTimeSlicer.Pending);
            HostWorld.Quit();
        }

        [Fact]
        public void SectorMirrorAnswersAsThePlainScan()
        {
            Run.Start(Run.ExampleWorld());
            Grid("wood_wall", 1000f, 1000f, 20);
            // A by-reference accessor to ZNetScene's private instance map, used as the plain scan
            // to compare against.
            var instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances")(ZNetScene.instance);
            void Same()
            {
                Assert.True(SectorInstanceMirror.HasData);
                // The range covers sector 0 around home and the sectors around the cluster at
                // (1000, 1000).
                for (int y = -8; y <= 24; y++)
                    for (int x = -8; x <= 24; x++)
                    {
                        var s = new Vector2s(x, y);
                        // A sector counts only if a non-null, non-distant view's ZDO lies in it,
                        // which is what HaveInstanceInSector must answer.
                        bool plain = instances.Any(kv => kv.Value != null && !kv.Value.m_distant && kv.Key.GetSector() == s);
                        Assert.True(plain == ZNetScene.instance.HaveInstanceInSector(s), "sector " + s + ": the scan says " + plain);
                    }
            }
            Same();
            // Comparing again after each teleport and settling checks the mirror while objects are
            // loaded and unloaded.
            Teleport("goto 1000 1000");
            HostWorld.RunFrames(60);
            Same();
            Teleport("goto 0 -20");
            HostWorld.RunFrames(60);
            Same();
            HostWorld.Quit();
        }

        [Fact]
        public void UnloadTestAndPhysicsCensusCommands()
        {
            // PerfCensus comes from the cfg, so the census command has data to print.
            int from = Run.Start(Run.ExampleWorld(), 300, Run.Folder("[90 - Debugging]\nPerfCensus = true\n"));
            Assert.Contains(Run.Type("ebm_physcensus"), l => l.StartsWith("[PhysicsCensus]") && l.Contains("colliders"));
            Vector3 home = Player.m_localPlayer.transform.position;
            // One round of the unload test takes the player more than 1000 m from home within 200
            // frames, and the log records its start.
            Run.Type("ebm_unload_test 1", 200);
            Assert.True((Player.m_localPlayer.transform.position - home).magnitude > 1000f);
            Assert.Contains(Run.Log(from), l => l.Contains("[ebm_unload_test] BEGIN") && l.Contains("1 rounds"));
            HostWorld.Quit();
        }
    }
}
