namespace BelriNia
{
    // The big banner at Awake: the plug-in's name and version in a frame.
    internal static class NorvaVia
    {
        internal static void PrintBig()
        {
            string mid = "   " + BelriNiaPlugin.PluginName + " v" + BelriNiaPlugin.PluginVersion + "   ";
            string bar = "+" + new string('-', mid.Length) + "+";
            EasyBakeLog.Info(bar);
            EasyBakeLog.Info("|" + mid + "|");
            EasyBakeLog.Info(bar);
        }
    }
}
