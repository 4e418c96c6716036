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
    public class IndirectTests
    {
        // The example world is small, so the self-gate would stand the indirect path down: it is off here.
        private static void Start(string cfg = "", params string[] extraWorld)
        {
            string run = Path.Combine(Path.GetTempPath(), "belrinia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(run, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(run, "BepInEx", "config", "com.Fire.BelriNia.cfg"),
                "[24 - Performance - GPU Drawing]\nIndirectSelfGate = false\n" + cfg);
            Run.Start(Run.ExampleWorld().Concat(extraWorld), 400, run);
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
    }
}
