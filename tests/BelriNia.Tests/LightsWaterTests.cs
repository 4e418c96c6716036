using System;
using System.Collections.Generic;
using System.Linq;
using BelriNia.EasyBake;
using BelriNia.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BelriNia.Tests
{
    /// <summary>Lights, sound, fires, idle effects, stands, water, terrain, mist, rocks, snow and the minimap, run from the example's start.</summary>
    public class LightsWaterTests : IDisposable
    {
        // Each test's world quits even when an assertion fails, so the next test starts clean.
        public void Dispose() { HostWorld.Quit(); Run.Cleanup(); }

        // The player stands at z -20; the camera 4 m behind and 2 m up, looking along +z.
        private static int Start(string cfg, int frames, params string[] world)
        {
            return Run.Start(new[] { "Player 0 0 -20" }.Concat(world), frames, Run.Folder("[90 - Debugging]\nPerfCensus = true\n" + cfg));
        }

        private static T[] All<T>(string root) where T : Component
            => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.transform.root.name.StartsWith(root)).ToArray();

        private static T Near<T>(string root, float z) where T : Component
            => All<T>(root).First(c => Mathf.Abs(c.transform.root.position.z - z) < 0.5f);

        [Fact]
        public void LightsOverTheBudgetGoVertexLitByScreenRank()
        {
            int from = Start("[21 - Performance - Lights, Fires And Sound]\nLightBudgetPixelLights = 4\n", 300,
                "campfire -6 0 -10", "campfire -3 0 -10", "campfire 0 0 -10", "campfire 3 0 -10", "campfire 6 0 -10",
                "campfire -1 0 -40", "campfire 1 0 -40");
            Light[] lights = All<Light>("campfire");
            Light[] inView = lights.Where(l => l.transform.position.z > -20f).ToArray(), behind = lights.Except(inView).ToArray();
            // Four pixel lights with their shadows, all in view; the lights behind the camera rank last.
            Assert.Equal(4, lights.Count(l => l.renderMode != LightRenderMode.ForceVertex));
            Assert.All(behind, l => Assert.Equal(LightRenderMode.ForceVertex, l.renderMode));
            Assert.All(lights, l => Assert.Equal(l.renderMode == LightRenderMode.ForceVertex ? LightShadows.None : LightShadows.Soft, l.shadows));
            Assert.Contains(Run.Log(from), l => l.Contains("light budget flip") && l.Contains("rank 7/7"));
            // Turned off, every light gets its own mode and shadows back.
            Run.Type("ebm_set LightBudgetEnabled false");
            Assert.All(lights, l => Assert.Equal(LightShadows.Soft, l.shadows));
            Assert.All(lights, l => Assert.NotEqual(LightRenderMode.ForceVertex, l.renderMode));
        }

        [Fact]
        public void FarFlickerUpdatesLessOften()
        {
            Start("", 60, "campfire 0 0 -10", "campfire 0 0 50");
            Light near = Near<Light>("campfire", -10f), far = Near<Light>("campfire", 50f);
            int nearChanges = 0, farChanges = 0;
            float nearWas = near.intensity, farWas = far.intensity;
            for (int i = 0; i < 60; i++)
            {
                HostWorld.RunFrames(1);
                if (near.intensity != nearWas) nearChanges++;
                if (far.intensity != farWas) farChanges++;
                nearWas = near.intensity; farWas = far.intensity;
            }
            // Within 30 m every frame; 74 m away is the far tier, 5 updates a second.
            Assert.True(nearChanges >= 55, "near " + nearChanges);
            Assert.InRange(farChanges, 3, 8);
        }

        [Fact]
        public void SoundsPastTheirRangeSkipTheirUpdate()
        {
            Start("", 60, "sfx_loop 0 0 -15", "sfx_loop 0 0 45");
            var played = AccessTools.FieldRefAccess<ZSFX, float>("m_played");
            // 5 m from the player plays on; 65 m is past ZSFXLodDistance (60 m).
            Assert.True(played(Near<ZSFX>("sfx_loop", -15f)) > 0.5f);
            Assert.Equal(0f, played(Near<ZSFX>("sfx_loop", 45f)));
        }

        // GpuFires keeps its kinds and fires across worlds, so this runs the example in a fresh process.
        [Fact]
        public void FarFiresAreDrawnSharedAndNearOnesStayTheGames()
        {
            // Then the player walks up to the far fire and stays there past the next 30 s report.
            string output = string.Join("\n", Run.Child(Run.Folder("[90 - Debugging]\nPerfCensus = true\n"), new[] { "Player 0 0 -20", "campfire 0 0 -12", "campfire 0 0 10" },
                1900, Enumerable.Repeat("goto 0 4", 30).ToArray()));
            // 12 m from the camera the game's own flames; 34 m away drawn from the shared templates, baked and drawn each frame.
            Assert.Contains("[GpuFires] 2 burning fire(s) known: 1 drawn shared beyond 12 m, 1 by the game", output);
            Assert.Contains("per busy frame 2 drawn shared, 2 near (vanilla)", output);
            Assert.Contains("2.0 bakes + 2.0 draws a busy frame", output);
            // Near, the game draws it again.
            Assert.Contains("[GpuFires] 2 burning fire(s) known: 0 drawn shared beyond 12 m, 2 by the game", output);
        }

        [Fact]
        public void FinishedEffectFadesSkipTheirUpdateUntilNeeded()
        {
            Start("", 10);
            var go = new GameObject("fx_fade");
            Light light = new GameObject("light").AddComponent<Light>();
            light.transform.SetParent(go.transform, false);
            var fade = go.AddComponent<EffectFade>();
            HostWorld.RunFrames(90);
            Assert.Equal(1f, light.intensity);
            // Finished: the game's Update no longer writes the light.
            light.intensity = 0.5f;
            HostWorld.RunFrames(5);
            Assert.Equal(0.5f, light.intensity);
            fade.SetActive(false);
            HostWorld.RunFrames(90);
            Assert.Equal(0f, light.intensity);
        }

        [Fact]
        public void FarStandItemsAndSignWritingAreNotDrawn()
        {
            // Coverage off: a covered stand's item is drawn by the indirect batches, which the cull leaves alone.
            Start("[22 - Performance - Grass, Stands And Signs]\nStandItemCull = true\n[24 - Performance - GPU Drawing]\nIndirectCoverage = false\n", 90,
                "itemstand 0 0 -15 0 item=Wood", "itemstand 0 0 30 0 item=Wood", "sign 2 0 -15", "sign 2 0 30");
            MeshRenderer[] items = All<ItemStand>("itemstand").Select(s => s.m_attachOther.GetComponentInChildren<MeshRenderer>()).ToArray();
            // 5 m away drawn, 50 m away (past StandItemDrawM 25) not.
            Assert.Equal(new[] { true, false }, items.OrderBy(r => r.transform.position.z).Select(r => r.enabled));
            Assert.Contains(Run.Type("ebm_standitems"), l => l.Contains("2 stand(s) known, 2 with an item"));
            // A sign's writing likewise: drawn 9 m away, not 54 m away (past SignTextDrawM 30).
            Assert.Equal(new[] { true, false }, All<Canvas>("sign").OrderBy(c => c.transform.position.z).Select(c => c.enabled));
        }

        [Fact]
        public void BuriedWaterTilesAreHiddenAndTheWaterPartsRun()
        {
            // The ground here lies 29 to 51 m high: a calm tile at 20 m is buried, one at 60 m is not.
            Start("[44 - Water - Surface & Reflection]\nWaterFarRing = true\n", 150, "water 0 20 -20", "water 64 60 -20");
            WaterVolume buried = WaterVolume.Instances.Single(v => v.transform.position.y == 20f);
            WaterVolume open = WaterVolume.Instances.Single(v => v.transform.position.y == 60f);
            Assert.True(WaterHideBuried.IsHidden(buried));
            Assert.True(buried.m_waterSurface.forceRenderingOff);
            Assert.False(WaterHideBuried.IsHidden(open));
            Assert.Equal("EBM/Water", open.m_waterSurface.sharedMaterial.shader.name);
            Assert.True(EbmWaterFarRing.Drawing);
        }

        [Fact]
        public void TerrainAndMistShadersSwapAndRestore()
        {
            Start("[40 - Shaders]\nTerrainShader = true\n", 130, "mist 0 0 -10");
            Material puff = ParticleMist.instance.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            MeshRenderer ground = Heightmap.FindHeightmap(new Vector3(0f, 0f, -20f)).GetComponent<MeshRenderer>();
            Assert.Equal("EBM/Heightmap", ground.sharedMaterial.shader.name);
            Assert.Equal("EBM/MistLux", puff.shader.name);
            Run.Type("ebm_set TerrainShader false", 90);
            Run.Type("ebm_set MistShader false", 90);
            Assert.Equal("Custom/Heightmap", ground.sharedMaterial.shader.name);
            Assert.Equal(EbmMist.Vanilla, puff.shader.name);
        }

        [Fact]
        public void IntactRocksShareOneMeshUntilHit()
        {
            Start("", 60, "rock5 10 0 0", "rock5 -10 0 10");
            MeshFilter hit = Near<MineRock5>("rock5", 0f).GetComponent<MeshFilter>(), other = Near<MineRock5>("rock5", 10f).GetComponent<MeshFilter>();
            Assert.Same(hit.sharedMesh, other.sharedMesh);
            Assert.Contains(Run.Type("ebm_rocks"), l => l.StartsWith("[Rocks] bake ON: 1 shared prefab mesh(es)"));
            Run.Type("hit 10 0 10", 5);
            Assert.NotSame(hit.sharedMesh, other.sharedMesh);
        }

        [Fact]
        public void SnowCapsWithoutAWeatherPluginUseTheOwnRoofCheck()
        {
            // Two snow-capped roofs baked in the example's zone, one under a floor; a season mod says how much snow
            // lies, not where a roof is.
            Start("[02 - Building Bakes]\nDamageableLowCountGroups = true\n", 300,
                Run.ExampleWorld().Concat(new[] { "wood_roof 8 0 -12", "wood_roof 10 0 -12", "stone_floor 10 3 -12" }).ToArray());
            EbmApi.RegisterPieceSnowSource("season", 0, () => true, p => 1f, null, null, null);
            try
            {
                HostWorld.RunFrames(60);
                ZoneInstanceGroup roofs = null;
                ZoneTracker.ForEachBakedZone((zone, bake, busy) => roofs ??= bake.InstanceGroups.Find(g => g.PrefabHash == "wood_roof".GetStableHashCode()));
                float Snow(float x) => roofs.LookOf(roofs.Matrices.FindIndex(m => m.m03 == x)).x;
                // EBM's own roof ray: the roofed piece gets no snow, the open one the season's full cover.
                Assert.Equal(1f, Snow(8f));
                Assert.Equal(0f, Snow(10f));
            }
            finally
            {
                EbmApi.RegisterPieceSnowSource("season", 0, null, null, null, null, null);
            }
        }

        [Fact]
        public void MinimapFogUploadsOnlyTheExploredRectangle()
        {
            Start("", 30);
            int from = Run.Log(0).Count;
            Player.m_localPlayer.transform.position = new Vector3(500f, 0f, 500f);
            HostWorld.RunFrames(2);
            Assert.Contains(Run.Log(from), l => l.Contains("[MinimapFog] uploaded 5x5 of 256x256"));
        }
    }
}
