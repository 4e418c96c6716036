using System;
using System.IO;
using System.Linq;
using BelriNia.EasyBake.Indirect;
using BelriNia.EasyBake.Indirect.Coverage;
using BelriNia.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BelriNia.Tests
{
    public class IndirectTests : IDisposable
    {
        public void Dispose() => Run.Cleanup();

        // The example world is small, so the self-gate would stand the indirect path down: it is off here.
        private static void Start(string cfg = "", params string[] extraWorld)
        {
            Run.Start(Run.ExampleWorld().Concat(extraWorld), 400, Run.Folder("[24 - Performance - GPU Drawing]\nIndirectSelfGate = false\n" + cfg));
        }

        [Fact]
        public void RendererOnDrawsTheBakeThroughEbmIndirectAndOffDrawsItPlain()
        {
            Start("[22 - Performance - Grass, Stands And Signs]\nIndirectGrass = false\n");
            Assert.True(EbmIndirect.Active);
            Assert.Equal(2, EbmIndirect.TakenGroups); // zone (0,0)'s walls and floors
            Graphics.ResetCounters();
            HostWorld.RunFrames(1);
            Assert.True(Graphics.Dispatches > 0);
            Assert.True(Graphics.IndirectDrawCalls > 0);
            string state = Run.Type("ebm_indirect").Single();
            Assert.StartsWith("[Indirect] ON: 2 group(s) taken", state);
            Assert.DoesNotContain("cascade draws recorded now 0/0/0/0", state);

            // Stood down by the self-gate, the groups draw on the instanced path, every frame (the grass is put aside).
            BelriNiaPlugin.IndirectSelfGate.Value = true;
            BelriNiaPlugin.IndirectSelfGateForce.Value = 1;
            HostWorld.RunFrames(200);
            Assert.True(EbmIndirect.GateHoldsOut);
            Object.FindObjectOfType<InstanceRenderer>().enabled = false;
            Graphics.ResetCounters();
            HostWorld.RunFrames(10);
            Assert.Equal(10 * 52, Graphics.InstancesDrawn);

            BelriNiaPlugin.IndirectRenderer.Value = false;
            HostWorld.RunFrames(5);
            Graphics.ResetCounters();
            HostWorld.RunFrames(1);
            Assert.False(EbmIndirect.Active);
            Assert.Equal(0, Graphics.IndirectDrawCalls);
            Assert.True(Graphics.InstancesDrawn >= 52);
            HostWorld.Quit();
        }

        [Fact]
        public void CoverageHidesLiveObjectsAndHandsThemBack()
        {
            Start("", "RaspberryBush 3 0 -16");
            Vector3 cam = Camera.main.transform.position;
            TreeBase tree = Object.FindObjectsOfType<TreeBase>().OrderBy(t => (t.transform.position - cam).sqrMagnitude).First();
            CoveredObject co = tree.GetComponent<CoveredObject>();
            Assert.True(co.IsCovering);
            Assert.All(tree.GetComponentsInChildren<MeshRenderer>(), r => Assert.False(r.enabled));

            // A hit shakes the tree: its own renderers draw the shake, then the batches take it again.
            tree.Damage(new HitData { m_damage = 10f });
            HostWorld.RunFrames(1);
            Assert.False(co.IsCovering);
            Assert.Contains(tree.GetComponentsInChildren<MeshRenderer>(), r => r.enabled);
            HostWorld.RunFrames(120);
            Assert.True(co.IsCovering);

            // Felled: it leaves the batches.
            int live = CoveredObject.Live.Count;
            tree.Damage(new HitData { m_damage = 1000f });
            HostWorld.RunFrames(1);
            Assert.Equal(live - 1, CoveredObject.Live.Count);

            // Picked: the berries the batches drew go, the bush stays covered.
            Pickable bush = Object.FindObjectOfType<Pickable>();
            CoveredObject bushCover = bush.GetComponent<CoveredObject>();
            Assert.True(bushCover.IsCovering);
            Renderer berries = bush.m_hideWhenPicked.GetComponent<MeshRenderer>();
            Assert.True(bushCover.Covers(berries));
            bush.Interact();
            HostWorld.RunFrames(2);
            Assert.False(bushCover.Covers(berries));
            HostWorld.Quit();
        }

        [Fact]
        public void GpuGrassTakesTheGamesGrassAndGivesItBack()
        {
            Start();
            HostWorld.RunFrames(300); // the grass path tries its start every 5 s
            InstanceRenderer grass = Object.FindObjectOfType<InstanceRenderer>();
            Assert.True(EbmIndirectGrass.Active);
            Assert.DoesNotContain(grass, InstanceRenderer.Instances);

            BelriNiaPlugin.IndirectGrass.Value = false;
            HostWorld.RunFrames(2);
            Assert.False(EbmIndirectGrass.Active);
            Assert.Contains(grass, InstanceRenderer.Instances);
            HostWorld.Quit();
        }

        [Fact]
        public void BatchReadAnswersFromTheBatchesAndRefusesAWrongIndex()
        {
            Start();
            Assert.StartsWith("[BatchRead] batch 0: 'box'", Run.Type("ebm_batchread 0").Single());
            Assert.Equal("[BatchRead] not a batch index: abc", Run.Type("ebm_batchread abc").Single());
            Assert.Equal("ebm_coverhide on|off|status", Run.Type("ebm_coverhide maybe").Single());
            // A second hash pass compares with the first pass's baselines and takes no new one.
            string HashPass()
            {
                int from = Run.Log(0).Count;
                Run.Type("ebm_meshhash", 0);
                Run.UntilLogged(from, "[MeshHash] done");
                return Run.Log(from).Single(l => l.Contains("[MeshHash] done"));
            }
            HashPass();
            Assert.Matches(@"done: [1-9]\d* mesh\(es\) compared with their baseline, 0 new baseline", HashPass());
            HostWorld.Quit();
        }

        [Fact]
        public void CoverageRulesTakeStaticObjectsAndRefuseWhatMovesOrSwitches()
        {
            GameObject Made(string name, Action<GameObject> add, bool mesh = true)
            {
                var go = new GameObject(name);
                add(go);
                if (mesh) new GameObject("mesh").AddComponent<MeshRenderer>().transform.SetParent(go.transform, false);
                return go;
            }
            CoverageRules.Verdict tree = CoverageRules.Judge(Made("tree", go => go.AddComponent<TreeBase>()));
            Assert.Equal(CoverageRules.Kind.Tree, tree.Kind);
            Assert.Null(tree.Refusal);
            Assert.Equal(CoverageRules.Kind.None, CoverageRules.Judge(Made("log", go => { go.AddComponent<TreeLog>(); go.AddComponent<TreeBase>(); })).Kind);
            Assert.StartsWith("moves under physics", CoverageRules.Judge(Made("falling", go => { go.AddComponent<Pickable>(); go.AddComponent<Rigidbody>(); })).Refusal);
            Assert.Equal("a dropped item without a Rigidbody", CoverageRules.Judge(Made("item", go => go.AddComponent<ItemDrop>())).Refusal);
            Assert.Equal("no static MeshRenderer", CoverageRules.Judge(Made("bare rock", go => go.AddComponent<Destructible>(), false)).Refusal);
            // A renderer the game switches (a piece's snow look) is not a static one.
            GameObject snowy = Made("snowy", go => go.AddComponent<Piece>());
            snowy.AddComponent<WearNTear>().m_snow = snowy.GetComponentInChildren<MeshRenderer>();
            Assert.Equal("no static MeshRenderer", CoverageRules.Judge(snowy).Refusal);
        }

        [Fact]
        public void MinedRocksHitDestructiblesAndChangedLooksAreHandedBack()
        {
            Start("", "rock5 3 0 -14", "MineRock_Tin -3 0 -12", "rock1 -6 0 -14");
            // A MineRock5 is drawn whole through the batches until a hit breaks an area off its mesh.
            MineRock5 rock5 = Object.FindObjectOfType<MineRock5>();
            CoveredObject co = rock5.GetComponent<CoveredObject>();
            MeshRenderer whole = rock5.GetComponent<MeshRenderer>();
            Assert.True(co.Covers(whole));
            Assert.False(whole.enabled);
            rock5.Damage(new HitData { m_damage = 100f, m_point = rock5.transform.position });
            HostWorld.RunFrames(1);
            Assert.False(co.Covers(whole));
            Assert.True(whole.enabled);

            // A MineRock: the base model is drawn until an area is mined; then the areas left are.
            MineRock mine = Object.FindObjectOfType<MineRock>();
            co = mine.GetComponent<CoveredObject>();
            Renderer model = mine.m_baseModel.GetComponent<MeshRenderer>();
            Transform areas = mine.m_areaRoot.transform;
            Assert.True(co.Covers(model));
            mine.Damage(new HitData { m_damage = 100f, m_point = areas.GetChild(0).position });
            HostWorld.RunFrames(1);
            Assert.False(co.Covers(model));
            Assert.False(co.Covers(areas.GetChild(0).GetComponent<MeshRenderer>()));
            Assert.True(co.Covers(areas.GetChild(1).GetComponent<MeshRenderer>()));

            // A per-object look set through MaterialMan holds the object on its own renderers until it is cleared.
            Destructible rock = Object.FindObjectsOfType<Destructible>().First(d => d.transform.position == new Vector3(-6f, 0f, -14f));
            co = rock.GetComponent<CoveredObject>();
            int tex = Shader.PropertyToID("_MainTex");
            MaterialMan.instance.SetValue(rock.gameObject, tex, 1f);
            Assert.True(co.LookHeld);
            Assert.False(co.IsCovering);
            MaterialMan.instance.ResetValue(rock.gameObject, tex);
            Assert.True(co.IsCovering);

            // A look set on one part while a tree shakes holds the whole tree once the shake ends: no later part stays covered.
            TreeBase tree = Object.FindObjectOfType<TreeBase>();
            co = tree.GetComponent<CoveredObject>();
            tree.Damage(new HitData { m_damage = 10f });
            HostWorld.RunFrames(1);
            GameObject part = tree.transform.Find("lod0").gameObject;
            MaterialMan.instance.SetValue(part, tex, 1f);
            HostWorld.RunFrames(120);
            Assert.True(co.LookHeld);
            Assert.False(co.IsCovering);
            MaterialMan.instance.ResetValue(part, tex);
            Assert.True(co.IsCovering);

            // Broken while covered: its fragments are made from the batches' own draw, not Unity's visibility.
            rock.m_autoCreateFragments = true;
            rock.Damage(new HitData { m_damage = 100f });
            Assert.Single(Object.FindObjectsOfType<TimedDestruction>()); // the one LOD level the batches draw

            // An item hung on a stand is taken into the stand's cover with it.
            ItemStand stand = Object.FindObjectOfType<ItemStand>();
            co = stand.GetComponent<CoveredObject>();
            Assert.True(co.IsCovering);
            stand.SetVisualItem("rock1".GetStableHashCode(), 0, 0);
            HostWorld.RunFrames(1);
            Assert.True(co.Covers(stand.m_attachOther.GetComponentInChildren<MeshRenderer>()));
            HostWorld.Quit();
        }

        [Fact]
        public void FallingStonesAndMovingOrHiddenItemsAreHandedBack()
        {
            Start("", "Pickable_Stone 1 0 -16", "Fish1 -1 0 -16");
            // A stone left hanging falls on its own renderers, and is taken again once it has settled.
            StaticPhysics stone = Object.FindObjectOfType<StaticPhysics>();
            CoveredObject co = stone.GetComponent<CoveredObject>();
            float ground = ZoneSystem.instance.GetSolidHeight(stone.transform.position);
            Assert.True(co.IsCovering);
            stone.transform.position += new Vector3(0f, 2f, 0f);
            for (int i = 0; i < 70 && co.IsCovering; i++) HostWorld.RunFrames(1);
            Assert.True(co.WaitingForSettle);
            HostWorld.RunFrames(60);
            Assert.Equal(ground, stone.transform.position.y);
            Assert.True(co.IsCovering);
            // Pushed up out of the ground somewhere else: covered again where it now lies.
            stone.transform.position = new Vector3(1.5f, ground - 1f, -16f);
            HostWorld.RunFrames(61);
            Assert.Equal(ZoneSystem.instance.GetSolidHeight(stone.transform.position), stone.transform.position.y);
            Assert.True(CoveredObject.RefreshReasons.ContainsKey("moved (StaticPhysics push-up)"));

            // A fish lying at rest is covered; moving, it is handed back until it rests again.
            Fish fish = Object.FindObjectOfType<Fish>();
            co = fish.GetComponent<CoveredObject>();
            Assert.True(co.IsCovering);
            Rigidbody body = fish.GetComponent<Rigidbody>();
            body.AddForce(Vector3.up, ForceMode.VelocityChange);
            HostWorld.RunFrames(61);
            Assert.False(co.IsCovering);
            body.Sleep();
            HostWorld.RunFrames(61);
            Assert.True(co.IsCovering);
            // Out of its LOD distance the fish parks its LOD group: the batches let it go too.
            fish.m_lodDistance = 1f;
            HostWorld.RunFrames(1);
            Assert.False(co.IsCovering);
            fish.m_lodDistance = 60f;
            HostWorld.RunFrames(1);
            Assert.True(co.IsCovering);
            HostWorld.Quit();
        }

        // The crash guard keeps its state per process, so each session here is the example run in its own process.
        [Fact]
        public void CrashGuardMarksARunningSessionAndTheNextOneRecognisesAGraphicsCrash()
        {
            string run = Run.Folder("[24 - Performance - GPU Drawing]\nIndirectSelfGate = false\n");
            File.WriteAllLines(Path.Combine(run, "world.txt"), Run.ExampleWorld());
            string marker = Path.Combine(run, "BepInEx", "cache", "BelriNia", "indirect_running.txt");
            var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
            System.Diagnostics.Process Session()
            {
                var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                foreach (string a in new[] { typeof(HostWorld).Assembly.Location, Path.Combine(run, "world.txt"), "--run", run, "--frames", "100" }) psi.ArgumentList.Add(a);
                var p = System.Diagnostics.Process.Start(psi);
                p.OutputDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
                p.BeginOutputReadLine();
                return p;
            }
            void WaitForMarker() { for (int i = 0; i < 600 && !File.Exists(marker); i++) System.Threading.Thread.Sleep(100); }

            // A clean quit clears the marker the running session wrote.
            using (var clean = Session())
            {
                WaitForMarker();
                Assert.True(File.Exists(marker));
                clean.StandardInput.Close();
                clean.WaitForExit();
                Assert.False(File.Exists(marker));
            }
            // Killed: the marker stays, and the player's log of that session tells of a lost device.
            using (var killed = Session())
            {
                WaitForMarker();
                killed.Kill(true);
                killed.WaitForExit();
            }
            Assert.True(File.Exists(marker));
            File.WriteAllText(Path.Combine(run, "Player-prev.log"), "d3d11: DXGI_ERROR_DEVICE_REMOVED\n");
            output.Clear();
            using (var next = Session())
            {
                next.StandardInput.Close();
                next.WaitForExit();
            }
            Assert.Contains(output, l => l.Contains("the last session crashed in the graphics driver on this path (DEVICE_REMOVED)"));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(marker), "indirect_fallback_seen.txt")));
            Assert.False(File.Exists(marker));
        }
    }
}
