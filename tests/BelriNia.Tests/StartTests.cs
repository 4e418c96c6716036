/*
 * Starts the plug-in on the example world, then checks that the one startup summary line counts
 * every Harmony patch class in the plug-in's assembly with none skipped, that each listed console
 * command is registered, and that the census command answers.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BelriNia.EasyBake;
using BelriNia.Example;
using HarmonyLib;
using Xunit;

namespace BelriNia.Tests
{
    public class StartTests : System.IDisposable
    {
        public void Dispose() => Run.Cleanup();

        [Fact]
        public void EveryPatchClassAppliesAndTheCommandsAreRegistered()
        {
            int from = Run.Start(Run.ExampleWorld());
            // Counts only non-null types that carry the HarmonyPatch attribute themselves (inherit
            // false), which is the figure the summary line must report.
            int patchClasses = EbmPatchSafety.PatchTypes(typeof(BelriNiaPlugin).Assembly)
                .Count(t => t != null && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            // Single fails the test if this run logged the summary zero times or more than once.
            string line = Run.Log(from).Single(l => l.Contains("patches registered"));
            // Group 1 is the applied count and group 3 the skipped count: "42 patches registered
            // (60 game methods), 0 skipped" yields 42 and "0".
            Match m = Regex.Match(line, @"(\d+) patches registered \((\d+) game methods\), (\d+) skipped");
            Assert.Equal(patchClasses, int.Parse(m.Groups[1].Value));
            Assert.Equal("0", m.Groups[3].Value);
            foreach (string cmd in new[] { "ebm_census", "ebm_why", "ebm_set", "ebm_opt", "ebm_coverage", "ebm_indirect", "fires_impostors" })
                Assert.True(Terminal.commands.ContainsKey(cmd), cmd + " is not registered");
            Assert.Contains(Run.Type("ebm_census"), l => l.StartsWith("[Census]"));
            HostWorld.Quit();
        }
    }
}
