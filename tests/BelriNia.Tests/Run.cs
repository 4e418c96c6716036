using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BelriNia.Example;
using BepInEx.Logging;

namespace BelriNia.Tests
{
    /// <summary>Starts the plug-in through the example's own world builder, in a fresh run folder.</summary>
    internal static class Run
    {
        private static readonly List<string> s_folders = new List<string>();

        /// <summary>A fresh run folder under the temp directory, its cfg holding the given text; Cleanup removes it when the
        /// test ends.</summary>
        internal static string Folder(string cfg = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "belrinia-test-" + Guid.NewGuid().ToString("N"));
            s_folders.Add(dir);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.Fire.BelriNia.cfg"), cfg);
            return dir;
        }

        /// <summary>Runs the built example in a process of its own on the run folder (the world written to its world.txt),
        /// types the lines and returns what it printed: for what the plug-in keeps once a process.</summary>
        internal static List<string> Child(string run, IEnumerable<string> world, int frames, params string[] lines)
        {
            string file = Path.Combine(run, "world.txt");
            File.WriteAllLines(file, world);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { typeof(HostWorld).Assembly.Location, file, "--run", run, "--frames", frames.ToString() }) psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            foreach (string line in lines) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
            var output = new List<string>();
            for (string l; (l = p.StandardOutput.ReadLine()) != null;) output.Add(l);
            p.WaitForExit();
            return output;
        }

        /// <summary>Removes the run folders the test made (each test class calls it from Dispose).</summary>
        internal static void Cleanup()
        {
            foreach (string dir in s_folders) if (Directory.Exists(dir)) Directory.Delete(dir, true);
            s_folders.Clear();
        }

        /// <summary>The example's world file (example/world.txt).</summary>
        internal static string[] ExampleWorld([System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        {
            string dir = AppContext.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "example", "world.txt"))) dir = Path.GetDirectoryName(dir);
            // Built under another artifacts path: the sources' own folder.
            dir ??= Path.GetFullPath(Path.Combine(Path.GetDirectoryName(caller), "..", ".."));
            return File.ReadAllLines(Path.Combine(dir, "example", "world.txt"));
        }

        /// <summary>A fresh run folder, the world built from the lines, and frames run; returns the index of the first log line of this run.</summary>
        internal static int Start(IEnumerable<string> world, int frames = 300, string runDir = null)
        {
            int from;
            lock (ManualLogSource.Lines) from = ManualLogSource.Lines.Count;
            runDir ??= Folder();
            // As a fresh process: the last run's plug-in lifts its patches and resets its trackers (a quit leaves both).
            if (HostWorld.Plugin is object)
                typeof(BelriNiaPlugin).GetMethod("RemovePatches", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(HostWorld.Plugin, null);
            // Nor has it the intact-rock meshes the last run shared (its quit destroyed them; the static map would keep pointing at them).
            ((System.Collections.IDictionary)typeof(BelriNia.EasyBake.IntactRockLod).GetField("s_shared", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            HostWorld.Start(runDir, world);
            HostWorld.RunFrames(frames);
            return from;
        }

        /// <summary>The log lines written since the given index.</summary>
        internal static List<string> Log(int from)
        {
            lock (ManualLogSource.Lines) return ManualLogSource.Lines.Skip(from).ToList();
        }

        /// <summary>Runs frames until a log line since the given index holds the text, for at most 20 s: work that lands
        /// a number of frames later (a merged bake once its worker thread is done) need not fit a fixed count of frames.</summary>
        internal static void UntilLogged(int from, string text)
        {
            var clock = Stopwatch.StartNew();
            while (!Log(from).Any(l => l.Contains(text)) && clock.Elapsed.TotalSeconds < 20) { System.Threading.Thread.Sleep(5); HostWorld.RunFrames(1); }
        }

        /// <summary>Types a console line, runs frames, and returns what the console printed for it.</summary>
        internal static List<string> Type(string line, int frames = 30)
        {
            var buffer = HostWorld.Console.m_chatBuffer;
            int from = buffer.Count;
            HostWorld.Type(line);
            HostWorld.RunFrames(frames);
            return buffer.Skip(from).ToList();
        }
    }
}
