using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelriNia.Example;
using UnityEngine;
using Xunit;

namespace BelriNia.Tests
{
    // The streaming skips from the example's start: zone keepalive, the create/destroy skip, the
    // create budget, the static-piece and remote-item ZSync skips, the clutter LOD.
    public class StreamingSkipsTests : System.IDisposable
    {
        public void Dispose() => Run.Cleanup();

        private static List<ZDO> Grid(string prefab, float x0, float z0, int n, int perRow)
            => Enumerable.Range(0, n).Select(i => HostWorld.Place(new[] { prefab,
                (x0 + i % perRow * 2f).ToString(CultureInfo.InvariantCulture), "0",
                (z0 + i / perRow * 2f).ToString(CultureInfo.InvariantCulture) })).ToList();

        // The example's zone (0,0): its ZDOs.
        private static List<ZDO> Home()
        {
            var home = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2s(0, 0), new SimulationDistance(0, 0, true), home, null);
            return home;
        }

        private static void Walk(float x, int frames)
        {
            Player.m_localPlayer.transform.position = new Vector3(x, 0f, 0f);
            HostWorld.RunFrames(frames);
        }

        [Fact]
        public void KeepaliveHoldsALeftZoneForItsSecondsWithinItsRadius()
        {
            Run.Start(Run.ExampleWorld(), 300, Run.Folder("[20 - Performance - Loading And Streaming]\nZoneKeepaliveEnabled = true\n"
                + "ZoneKeepaliveRadius = 5\nZoneKeepaliveSeconds = 5\n[02 - Building Bakes]\nSkipOnHost = true\n"));
            List<ZDO> home = Home();
            Assert.True(home.Count > 50 && home.All(z => z.Created));
            // Zone 4 is outside the near area (2) but inside the radius: kept until 5 s have passed.
            Walk(250f, 240);
            Assert.All(home, z => Assert.True(z.Created));
            Walk(250f, 150);
            Assert.All(home, z => Assert.False(z.Created));
            // Zone 6 is beyond the radius: released at once (the next real pass, within a second).
            Walk(0f, 300);
            Assert.All(home, z => Assert.True(z.Created));
            Walk(400f, 90);
            Assert.All(home, z => Assert.False(z.Created));
            HostWorld.Quit();
        }

        [Fact]
        public void CreateDestroySkipHoldsPassesUntilItsMaxSeconds()
        {
            // Without the pacer's event-driven passes, a ZDO that marked nothing dirty waits for the forced pass.
            Run.Start(new[] { "Player 0 0 0" }, 120, Run.Folder("[20 - Performance - Loading And Streaming]\nObjectStreamPacer = false\nCreateDestroySkipMaxSeconds = 2\n"));
            ZNetScene_CreateDestroyObjects_Patch.TakeSkippedSinceStatus();
            HostWorld.RunFrames(240);
            // Standing still for 4 s: two real passes, one each 2 s.
            Assert.Equal(238, ZNetScene_CreateDestroyObjects_Patch.TakeSkippedSinceStatus());
            HostWorld.RunFrames(30);
            ZDO late = HostWorld.Place(new[] { "wood_wall", "2", "0", "2" });
            int frames = 0;
            while (!late.Created && frames++ < 300) HostWorld.RunFrames(1);
            Assert.InRange(frames, 31, 121);
            Run.Type("ebm_set CreateDestroySkipEnabled false", 0);
            ZDO now = HostWorld.Place(new[] { "wood_wall", "4", "0", "2" });
            HostWorld.RunFrames(1);
            Assert.True(now.Created);
            HostWorld.Quit();
        }

        [Fact]
        public void CreateBudgetCapsVanillasCatchUpAndStandsDownAboveItsBacklog()
        {
            Run.Start(new[] { "Player 0 0 0" }, 0, Run.Folder("[20 - Performance - Loading And Streaming]\nObjectStreamPacer = false\n"
                + "CreateBudgetPerFrame = 12\nCreateBudgetReleaseAbove = 0\n"));
            List<ZDO> grid = Grid("wood_wall", -50f, -50f, 2500, 50);
            HostWorld.RunFrames(30);
            int[] PerFrame() => Enumerable.Range(0, 10).Select(_ =>
            {
                int b = grid.Count(z => z.Created);
                HostWorld.RunFrames(1);
                return grid.Count(z => z.Created) - b;
            }).ToArray();
            // Vanilla would make 2500 / 100 = 25 a frame.
            Assert.All(PerFrame(), n => Assert.Equal(12, n));
            Run.Type("ebm_set CreateBudgetReleaseAbove 1000", 0);
            Assert.All(PerFrame(), n => Assert.Equal(25, n));
            HostWorld.Quit();
        }

        [Fact]
        public void ZSyncSkipsStillPiecesAndSettledRemoteItems()
        {
            // The game's own create pass (10 a frame) instead of the pacer, whose budget follows this machine's clock.
            Run.Start(new[] { "Player 0 0 0" }, 0, Run.Folder("[20 - Performance - Loading And Streaming]\nObjectStreamPacer = false\n"));
            ZDO beam = HostWorld.Place(new[] { "wood_beam", "2", "0", "2" });
            ZDO cart = HostWorld.Place(new[] { "Cart", "4", "0", "2" });
            ZDO wood = HostWorld.Place(new[] { "Wood", "6", "0", "2" });
            // Another peer's item.
            wood.SetOwner(77L);
            HostWorld.RunFrames(150);
            ZSyncTransform Sync(ZDO z) => ZNetScene.instance.FindInstance(z).GetComponent<ZSyncTransform>();
            // The beam never moves; the cart has a free rigidbody; the item lies still.
            Assert.False(Sync(beam).enabled);
            Assert.True(Sync(cart).enabled);
            Assert.False(Sync(wood).enabled);
            wood.SetPosition(new Vector3(6f, 0f, 3f));
            HostWorld.RunFrames(61);
            Assert.True(Sync(wood).enabled);
            HostWorld.RunFrames(150);
            Assert.False(Sync(wood).enabled);
            Assert.True((Sync(wood).transform.position - wood.GetPosition()).magnitude < 0.01f);
            Run.Type("ebm_set ZSyncStaticSkipEnabled false", 1);
            Assert.True(Sync(beam).enabled);
            HostWorld.Quit();
        }

        [Fact]
        public void ClutterPassesWaitForMovementOrTheirMaxSeconds()
        {
            Run.Start(new[] { "Player 0 0 0" }, 60);
            ClutterSystem c = ClutterSystem.instance;
            int Passes(System.Action frames) { int b = c.m_passes; frames(); return c.m_passes - b; }
            // Standing still: one pass each ClutterLodMaxSeconds (0.33 s).
            Assert.InRange(Passes(() => HostWorld.RunFrames(120)), 5, 7);
            // Each step beyond ClutterLodMoveThreshold (0.25 m) passes.
            Assert.Equal(30, Passes(() => { for (int i = 1; i <= 30; i++) Walk(0.3f * i, 1); }));
            Run.Type("ebm_set ClutterLodEnabled false", 0);
            Assert.Equal(30, Passes(() => HostWorld.RunFrames(30)));
            HostWorld.Quit();
        }
    }
}
