/*
 * Each fact drives the plug-in's settings from the outside: Run.Folder writes a cfg text into a
 * fresh folder, Run.Start or Run.Child runs the example world on it, and console commands typed
 * through Run.Type change settings while it runs. The checks then read the log, the cfg file on
 * disk, the owners of Harmony's patches or the EbmApi events and calls. Dispose runs Run.Cleanup
 * after every test, and the in-process tests end with HostWorld.Quit so the next start finds no
 * world left running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelriNia.EasyBake;
using BelriNia.Example;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace BelriNia.Tests
{
    public class ConfigApiTests : IDisposable
    {
        public void Dispose() => Run.Cleanup();

        /// <summary>
        /// The migration test also reads this path with ".before-reorg" appended, which is where
        /// the backup of the old file lands.
        /// </summary>
        private static string Cfg(string dir) => Path.Combine(dir, "BepInEx", "config", "com.Fire.BelriNia.cfg");

        /// <summary>The example world and 30 walls in zone (3,0): tracked, but beyond the area the game creates objects in.</summary>
        private static IEnumerable<string> WorldWithFarWalls() => Run.ExampleWorld().Concat(
            from x in new[] { 180, 184, 188, 192, 196, 200 } from z in new[] { -8, -4, 0, 4, 8 } select $"wood_wall {x} 0 {z} 0");

        /// <summary>
        /// Each Harmony owner id that has a patch on any method in the process, listed once.
        /// </summary>
        private static List<string> Owners() => Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList();

        [Fact]
        public void TheMasterSwitchHandsBackSkippedPiecesLiftsEveryPatchAndComesBack()
        {
            string dir = Run.Folder("[02 - Building Bakes]\nSkipOnHost = true\nSkipDamageablePieces = true\n");
            int from = Run.Start(WorldWithFarWalls(), 300, dir);
            // Walks up to them (a goto after an earlier world in this process never lands: left to the streaming job).
            Player.m_localPlayer.transform.position = new UnityEngine.Vector3(190f, 0f, -10f);
            HostWorld.RunFrames(240);
            // A precondition: with no skipped pieces, the hand-back checked after the disable
            // would prove nothing.
            Assert.True(ZoneTracker.SkippedTotal(out _) > 0, "walking up to the baked walls skips them");
            Assert.Contains("com.Fire.BelriNia.PieceHeightmapHub", Owners());

            Run.Type("ebm_set PluginEnabled false", 60);
            Assert.Contains(Run.Log(from), l => l.Contains("are handed back to the game first"));
            Assert.Contains(Run.Log(from), l => l.Contains("disable finished after"));
            // Zero once disabled, because the skipped pieces are handed back before the patches
            // come off, as the log line checked above reports.
            Assert.Equal(0, ZoneTracker.SkippedTotal(out _));
            // Contains on a list matches whole entries, so this checks only the id
            // "com.Fire.BelriNia", not ids that start with it such as the heightmap hub checked
            // above.
            Assert.DoesNotContain("com.Fire.BelriNia", Owners());

            Run.Type("ebm_set PluginEnabled true", 240);
            Assert.Contains(Run.Log(from), l => l.Contains("re-enabled via config — patches restored"));
            Assert.Contains("com.Fire.BelriNia", Owners());
            // The first digits that come before the word "baked" in the census's first line; the
            // count must be above zero after the re-enable.
            Match census = Regex.Match(Run.Type("ebm_census")[0], @"(\d+) baked");
            Assert.True(int.Parse(census.Groups[1].Value) > 0, "the bake resumes");
            HostWorld.Quit();
        }

        [Fact]
        public void AnOldLayoutCfgIsMigratedOnceWithABackup()
        {
            // EbmConfigMove runs once a process, so the example runs as a child process here.
            string old = "[General]\nPerformanceProfile = LowEnd\n\n[Optimize]\nIndirectRenderer = false\nStreamPacer = true\n";
            string dir = Run.Folder(old);
            string first = Child(dir);
            Assert.Contains("settings moved to their new sections", first);
            Assert.Contains("PerformanceProfile=LowEnd", first);
            Assert.Contains("(your old file was copied to com.Fire.BelriNia.cfg.before-reorg)", first);
            // The backup holds the old text exactly as it was written.
            Assert.Equal(old, File.ReadAllText(Cfg(dir) + ".before-reorg"));
            string cfg = File.ReadAllText(Cfg(dir));
            Assert.DoesNotContain("[General]", cfg);
            Assert.DoesNotContain("[Optimize]", cfg);
            Assert.Contains("PerformanceProfile = LowEnd", cfg);
            Assert.Contains("[40 - Shaders] IndirectRenderer = false", first);

            // A second run in the same folder must neither move the settings again nor overwrite
            // the backup with the already migrated file.
            string second = Child(dir);
            Assert.DoesNotContain("settings moved", second);
            Assert.Equal(old, File.ReadAllText(Cfg(dir) + ".before-reorg"));
        }

        /// <summary>
        /// Joins the child's output lines with newlines so that the Contains checks look through
        /// all of them; the ebm_set with no value prints the shader key, which the check for the
        /// "[40 - Shaders]" section relies on.
        /// </summary>
        private static string Child(string dir) => string.Join("\n", Run.Child(dir, new[] { "Player 0 0 0" }, 30, "ebm_set 40 - Shaders IndirectRenderer"));

        [Fact]
        public void RetiredKeysLeaveTheCfgAndOtherUnknownLinesStay()
        {
            // A retired key under an old section, next to a section of another owner, to show
            // which lines are kept.
            string dir = Run.Folder("[Optimize]\nCreateDestroySkipScoped = true\n\n[Elsewhere]\nSomeoneElses = 1\n");
            Run.Start(Run.ExampleWorld(), 10, dir);
            // The set makes the plug-in write the cfg, so the file read next shows what a save
            // keeps and what it drops.
            Run.Type("ebm_set SkipOnHost true", 1);
            string cfg = File.ReadAllText(Cfg(dir));
            Assert.DoesNotContain("CreateDestroySkipScoped", cfg);
            Assert.Contains("SomeoneElses = 1", cfg);
            HostWorld.Quit();
        }

        [Fact]
        public void EbmSetWritesTheCfgAndFiresSettingChangedAndEbmOptFlipsForTheSession()
        {
            string dir = Run.Folder(null);
            Run.Start(Run.ExampleWorld(), 60, dir);
            int changed = 0;
            BelriNiaPlugin.BatchingVerbose.SettingChanged += (_, __) => changed++;
            Assert.Equal("[ebm_set] [90 - Debugging] VerboseLogging: false -> true", Run.Type("ebm_set 90 - Debugging VerboseLogging true", 1).Single());
            Assert.Equal("[ebm_set] [02 - Building Bakes] SkipOnHost: false -> true", Run.Type("ebm_set SkipOnHost true", 1).Single());
            // One change in all: the set under "90 - Debugging" flips the entry behind
            // BatchingVerbose, while the SkipOnHost set changes a different entry.
            Assert.Equal(1, changed);
            string cfg = File.ReadAllText(Cfg(dir));
            Assert.Contains("SkipOnHost = true", cfg);
            // [^\[]* stops at the next section header, so VerboseLogging = true must appear inside
            // the Debugging section itself.
            Assert.Matches(@"\[90 - Debugging\][^\[]*VerboseLogging = true", cfg);
            Assert.Equal("[ebm_set] no EBM key named 'NoSuchKey'", Run.Type("ebm_set NoSuchKey 1", 1).Single());

            Assert.StartsWith("[ebm_opt] IndirectRenderer -> OFF for this session (live)", Run.Type("ebm_opt IndirectRenderer off", 1).Single());
            Assert.False(BelriNiaPlugin.IndirectRenderer.Value);
            // ebm_opt changes only the live value; the cfg on disk still holds true.
            Assert.Matches(@"IndirectRenderer = true", File.ReadAllText(Cfg(dir)));
            HostWorld.Quit();
        }

        [Fact]
        public void CameFromCountsEveryFormerSection()
        {
            var def = new ConfigDefinition("40 - Shaders", "IndirectRenderer");
            // Both former sections count for the key, and a section it never had does not.
            Assert.True(EbmConfigMove.CameFrom(def, "01 - Shaders"));
            Assert.True(EbmConfigMove.CameFrom(def, "Optimize"));
            Assert.False(EbmConfigMove.CameFrom(def, "General"));
        }

        [Fact]
        public void ACallerPluginsCallsAndEventsWork()
        {
            int shader = 0;
            Action onShader = () => shader++;
            EbmApi.PieceShaderActiveChanged += onShader;
            var trace = new List<string>();
            EbmApi.RegisterTrace((step, id, detail) => trace.Add(step));
            try
            {
                // The self-gate would stand the GPU path down in a world this small.
                Run.Start(Run.ExampleWorld(), 300, Run.Folder("[24 - Performance - GPU Drawing]\nIndirectSelfGate = false\n"));
                Assert.True(EbmApi.HandlesShader("Custom/Piece"), "the GPU path draws the pieces with EBM's piece shader");
                int raised = shader;
                Run.Type("ebm_opt IndirectRenderer off", 2);
                // Exactly one event when the GPU path stands down, and the piece shader is no
                // longer reported as handled.
                Assert.Equal(raised + 1, shader);
                Assert.False(EbmApi.HandlesShader("Custom/Piece"));
                Assert.Contains("EBM heartbeat", trace);
                EbmApi.RegisterTrace(null);
                int traced = trace.Count;
                HostWorld.RunFrames(60);
                // Once the trace is cleared, 60 more frames add nothing to the list.
                Assert.Equal(traced, trace.Count);
                HostWorld.Quit();
            }
            finally
            {
                EbmApi.PieceShaderActiveChanged -= onShader;
                EbmApi.RegisterTrace(null);
            }
        }

        [Fact]
        public void BakeProfileWritesItsZoneLineWithPerfCensusOn()
        {
            int from = Run.Start(Run.ExampleWorld(), 300, Run.Folder("[90 - Debugging]\nPerfCensus = true\n"));
            // A zone line for (0,0) that reports 52 pieces, with anything allowed between the zone
            // and the count.
            Assert.Contains(Run.Log(from), l => Regex.IsMatch(l, @"\[BakeProfile\] zone \(0,0\): .*pieces 52"));
            HostWorld.Quit();
        }
    }
}
