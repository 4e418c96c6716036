namespace BelriNia.Utilities
{
    // BelriNia's section for the shared help printer (CoreLink.RegisterHelp): its console commands.
    internal static class EbmHelpContent
    {
        private static readonly string[][] Commands =
        {
            new[] { "ebm_census", "count every loaded object and why it was created instead of skipped" },
            new[] { "ebm_why [prefab]", "what EBM does with the piece you look at" },
            new[] { "ebm_indirect on|off|status", "the GPU-driven baked draws for this session" },
            new[] { "ebm_opt <Key> on|off|status | list", "flip an [Optimize] key for this session" },
            new[] { "ebm_vegetation", "how much of the trees, bushes and rocks the instancing path could draw" },
            new[] { "ebm_rocks [radius m]", "fractured rocks near the camera" },
            new[] { "ebm_snowcaps", "snow caps showing now and the saved snow behind them" },
            new[] { "ebm_heap", "EBM's memory census" },
            new[] { "ebm_coverage [radius m]", "live trees, rocks and pickables near the camera by class and shader" },
        };

        private static readonly string[][] Diagnostics =
        {
            new[] { "ebm_bisect start|stays|gone|next|off", "hide half of the indirect batches at a time to name a faulty one" },
            new[] { "ebm_batchread [batch index]", "read one batch back from the GPU and compare it with EBM's data" },
            new[] { "ebm_batches", "write every live indirect batch to a file in the BepInEx folder" },
            new[] { "ebm_meshhash [base]", "re-hash every batch mesh's GPU data against its baseline" },
            new[] { "ebm_physcensus [label]", "one scan of rigidbodies, ZSyncTransforms and colliders" },
            new[] { "ebm_rebake [all|here]", "drop EBM's bakes so they bake again" },
            new[] { "ebm_set <Key> [value]", "show or set one config key live" },
        };

        internal static void Register()
        {
            CoreLink.RegisterHelp(BelriNiaPlugin.PluginGUID, BelriNiaPlugin.PluginName, "Console commands", 10, w => Write(w, Commands));
            CoreLink.RegisterHelp(BelriNiaPlugin.PluginGUID, BelriNiaPlugin.PluginName, "Diagnostics", 90, w => Write(w, Diagnostics), adminOnly: true);
        }

        private static void Write(CoreLink.HelpWriter w, string[][] rows)
        {
            w.Header(BelriNiaPlugin.PluginName + " v" + BelriNiaPlugin.PluginVersion);
            foreach (string[] r in rows) w.Bullet(r[0] + " - " + r[1]);
        }
    }
}
