namespace BelriNia
{
    // The compact load banner, written once the game's prefabs are registered: the plug-in's name and version, and
    // Core's banner when Core is present.
    internal static class DorriRaBanner
    {
        internal static void Print()
        {
            string text = BelriNiaPlugin.PluginName + " v" + BelriNiaPlugin.PluginVersion + " loaded.";
            CoreLink.PrintBanner(new[] { new[] { new CoreLink.Segment(text, System.ConsoleColor.Cyan) } });
            EasyBakeLog.Info(text);
        }
    }
}
