using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;

namespace BelriNia.Example
{
    /// <summary>
    /// `dotnet run --project example -- WORLD [--run DIR] [--frames N]`: loads the plug-in, builds the world, runs
    /// frames, types each standard-input line into the console (running frames after each), quits as the game does
    /// and prints the log.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string world = null, run = Path.Combine(Path.GetTempPath(), "belrinia-run");
            int frames = 600, framesPerLine = 60;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--run") run = args[++i];
                else if (args[i] == "--frames") frames = int.Parse(args[++i]);
                else world = args[i];
            }
            if (world == null)
            {
                Console.Error.WriteLine("usage: BelriNia.Example WORLD [--run DIR] [--frames N]   (console lines on standard input)");
                return 2;
            }
            ManualLogSource.LineWritten += Console.WriteLine;
            HostWorld.Start(run, File.ReadAllLines(world));
            HostWorld.RunFrames(frames);
            if (Console.IsInputRedirected)
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    Console.WriteLine("> " + line);
                    HostWorld.Type(line);
                    HostWorld.RunFrames(framesPerLine);
                }
            }
            HostWorld.Quit();
            return 0;
        }
    }
}
