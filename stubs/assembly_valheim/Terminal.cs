// Stand-in for the game's console (Terminal with its commands, ConsoleCommand, ConsoleEventArgs): commands register
// by name, a typed line runs the one it names, output goes to standard output. Not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, RemoteCommand;
        private readonly ConsoleEvent action;
        private readonly ConsoleEventFailable actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, remoteCommand, optionsFetcher)
        {
            this.action = action;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null)
            : this(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, remoteCommand, optionsFetcher)
        {
            actionFailable = action;
        }

        private ConsoleCommand(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool allowInDevBuild, bool remoteCommand, ConsoleOptionsFetcher optionsFetcher)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild; RemoteCommand = remoteCommand;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        // A failable action's answer other than true is printed as the reason it failed.
        public void RunAction(ConsoleEventArgs args)
        {
            if (action != null)
            {
                action(args);
                return;
            }
            object result = actionFailable(args);
            if (!(result is bool ok && ok)) args.Context?.AddString("Error executing command: " + result);
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static Terminal m_instance;
    private static bool m_terminalInitialized;
    public readonly List<string> m_chatBuffer = new List<string>();

    private void Awake()
    {
        m_instance = this;
        InitTerminal();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
                if (!commands[name].IsSecret) args.Context?.AddString(name + " - " + commands[name].Description);
        });
        // The dev command that moves the local player: a teleport to (x, 0, z).
        new ConsoleCommand("goto", "[x z] - Teleports the player", args =>
        {
            if (args.Length < 3 || !float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
            {
                args.Context?.AddString("Usage: goto x z");
                return;
            }
            Player.m_localPlayer?.TeleportTo(new Vector3(x, 0f, z), Quaternion.identity, true);
        }, true);
        // The local player's hit: the collider nearest to (x, z) whose object takes damage gets the hit through
        // its own Damage (WearNTear, TreeBase, MineRock5, Destructible, or a stand-in's), as an attack hands it.
        new ConsoleCommand("hit", "[x z damage] - The player hits the nearest object at that spot", args =>
        {
            float damage = 20f;
            if (args.Length < 3 || !float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)
                || args.Length > 3 && !float.TryParse(args[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out damage))
            {
                args.Context?.AddString("Usage: hit x z [damage]");
                return;
            }
            Collider nearest = null;
            float best = 4f; // within 2 m of the spot
            foreach (Collider c in FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                Bounds b = c.bounds;
                float d = b.SqrDistance(new Vector3(x, b.center.y, z));
                if (d < best && c.enabled && c.GetComponentInParent<IDestructible>() != null) { best = d; nearest = c; }
            }
            if (nearest == null || Player.m_localPlayer == null)
            {
                args.Context?.AddString("Nothing to hit at " + x + " " + z);
                return;
            }
            IDestructible target = nearest.GetComponentInParent<IDestructible>();
            Vector3 point = nearest.ClosestPoint(new Vector3(x, nearest.bounds.center.y, z));
            target.Damage(new HitData { m_damage = damage, m_point = point });
            args.Context?.AddString("Hit " + ((Component)target).name + " at " + point.ToString("F1") + " for " + damage);
        }, true);
    }

    // Runs the command the line names; the first word picks it, case-insensitively.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return;
        }
        // The command runs without checking its cheat or server flags, and skipAllowedCheck is
        // never read, whereas the game refuses cheat commands unless cheats are on.
        command.RunAction(args);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.WriteLine(text);
    }
}
