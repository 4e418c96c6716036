using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;
using BelriNia.EasyBake.Far;
using BelriNia.EasyBake.Indirect;

namespace BelriNia.Patches
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Patch
    {
        // Registered once, on the first scene awake.
        private static bool s_censusRegistered;

        // [Optimize] keys that take effect the moment they are flipped.
        private static readonly HashSet<string> s_liveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IndirectRenderer", "IndirectCascadeShadows", "IndirectCoverage", "IndirectCoverageDisableRenderers",
            "IndirectCoverageDisablePrefabs", "IndirectSparseUpload", "IndirectStableLayout", "IndirectCasterCpuCull",
            "IndirectPointFaces", "IndirectExactCascadeSpheres", "IndirectShadowReceiverCull", "IndirectCasterReceiverCull",
            "IndirectCasterReceiverCullVerify", "IndirectShadowSameFrame", "WaterSplitLitTiles", "WaterSplitLitTilesVerify",
            "WaterHideBuriedTiles", "WaterHideBuriedTilesVerify", "WaterTightTileBounds", "WaterTightTileBoundsVerify",
            "WaterHideOccludedTiles", "WaterHideOccludedTilesVerify", "IndirectCullGrouped", "IndirectOneCullPass",
            "IndirectVertexDebug", "IndirectCascadeEmptySkip", "IndirectCellsJob", "IndirectDrawParamsCache",
            "IndirectGpuGrow", "IndirectCompactSlots", "IndirectFusedCells", "IndirectCachedAlive", "IndirectLocalSteady",
            "IndirectCellFastSkip", "IndirectLooksChangeDriven", "IndirectCasterSizeSkip", "SectorMirrorSlicedRebuild",
            "DestroyLeanEarmark", "IndirectCoverageReach", "IndirectCoverageLocationProps", "FarBuildingsChangedZonesOnly",
            "IndirectCoverageLodLevels", "IndirectCellReuse", "ObjectStreamPacer", "StreamPacerEveryFramePass",
            "IdleObjectAreaSkip", "EventDrivenObjectArea", "DestroyMoversFirst", "RemovalIdleScanLimit",
            "TeleportCreateGate", "DistantPrefabStreaming"
        };

        // [Optimize] keys that take effect on the next world load.
        private static readonly HashSet<string> s_nextLoadKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IndirectLodPerInstance"
        };

        private static string When(string key)
        {
            // A key in neither list: say so, so flipping it with ebm_opt never reads as if it did nothing.
            if (s_liveKeys.Contains(key)) return "(live)";
            return s_nextLoadKeys.Contains(key) ? "(next load)" : "(unverified: may need the next load)";
        }

        /// <summary>
        /// An iterator, so nothing here runs until the caller enumerates it; a throw surfaces
        /// inside the ebm_opt foreach, whose catch turns it into a console line.
        /// </summary>
        private static IEnumerable<string> OptCommand(string key, string word)
        {
            // Null when the plugin under that GUID is not loaded or has no instance; the command
            // then replies and stops.
            BepInEx.Configuration.ConfigFile cfg =
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    "com.Fire.BelriNia", out BepInEx.PluginInfo info)
                && info.Instance != null ? info.Instance.Config : null;
            if (cfg == null) { yield return "[ebm_opt] EBM's config is not available"; yield break; }

            // Every entry that was [Optimize] with a true/false value.
            List<BepInEx.Configuration.ConfigDefinition> defs =
                new List<BepInEx.Configuration.ConfigDefinition>();
            // Only bool entries that CameFrom [Optimize] qualify; a non-bool [Optimize] entry is
            // neither listed nor flippable.
            foreach (BepInEx.Configuration.ConfigDefinition def in cfg.Keys)
                if (EbmConfigMove.CameFrom(def, "Optimize")
                    && cfg[def] is BepInEx.Configuration.ConfigEntry<bool>)
                    defs.Add(def);

            // "list" is tested before any key lookup, so a config key literally named "list" could
            // never be flipped from here.
            if (string.Equals(key, "list", StringComparison.OrdinalIgnoreCase))
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(
                    "[ebm_opt] on/off keys (formerly [Optimize]):");
                foreach (BepInEx.Configuration.ConfigDefinition def in defs)
                    sb.Append(' ').Append(def.Key).Append('=')
                      .Append(((BepInEx.Configuration.ConfigEntry<bool>)cfg[def]).Value ? "on" : "off")
                      .Append(' ').Append(When(def.Key)).Append(';');
                yield return sb.ToString();
                yield break;
            }

            BepInEx.Configuration.ConfigEntry<bool> entry = null;
            // Case-insensitive match on the key; the first matching definition wins.
            foreach (BepInEx.Configuration.ConfigDefinition def in defs)
                if (string.Equals(def.Key, key, StringComparison.OrdinalIgnoreCase))
                { entry = (BepInEx.Configuration.ConfigEntry<bool>)cfg[def]; break; }
            if (entry == null)
            {
                yield return "[ebm_opt] no on/off key '" + key
                           + "' (formerly [Optimize]) (ebm_opt list shows them)";
                yield break;
            }

            // A null word reads as "status"; any word other than the four recognised ones also
            // falls through to the status report instead of an error.
            word = (word ?? "status").ToLowerInvariant();
            if (word == "on" || word == "off" || word == "true" || word == "false")
            {
                bool want = word == "on" || word == "true";
                // Setting Value normally re-saves the cfg file - this only flips the in-memory
                // value for this session, so the command says "for this session".
                bool savedBefore = cfg.SaveOnConfigSet;
                cfg.SaveOnConfigSet = false;
                // Restored in finally so that a change handler that throws cannot leave automatic
                // saving switched off for every later config set this session.
                try { entry.Value = want; }
                finally { cfg.SaveOnConfigSet = savedBefore; }
                yield return "[ebm_opt] " + entry.Definition.Key + " -> " + (want ? "ON" : "OFF")
                           + " for this session " + When(entry.Definition.Key)
                           + " (cfg file not written by this command)";
                yield break;
            }
            yield return "[ebm_opt] " + entry.Definition.Key + " = " + (entry.Value ? "on" : "off")
                       + " (default " + ((bool)entry.DefaultValue ? "on" : "off") + ") "
                       + When(entry.Definition.Key);
        }

        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            // With the plugin off, nothing below runs: no commands, no per-scene cache reset, no
            // prewarm, no registry. Since the flag stays false, commands register on a later awake
            // once the plugin is enabled.
            if (!BelriNiaPlugin.PluginEnabled.Value) return;

            // Set before any command is built, so a throw while registering is not retried on a
            // later scene awake.
            if (!s_censusRegistered)
            {
                s_censusRegistered = true;
                new Terminal.ConsoleCommand(
                    "ebm_census",
                    "BelriNia: count every loaded object and why it was created instead of skipped (also written to the log).",
                    args =>
                    {
                        string report = ZoneTracker.Census();
                        // Both places: the console is silent without a plugin that echoes the log, and the report is the thing
                        // worth keeping.
                        EasyBakeLog.Debug(report);
                        // The report is split on newlines so every line shows separately; Context
                        // is null when run without a terminal, and then only the log receives it.
                        foreach (string line in report.Split('\n')) args.Context?.AddString(line);
                    },
                    false, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_indirect",
                    "on|off|status - BelriNia: turn the GPU-driven baked draws on or off for this session only (the cfg is not changed), or print the [Indirect] state.",
                    args =>
                    {
                        // Only "on" and "off" change the override; "status" or anything else just
                        // prints the current state.
                        string word = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                        if (word == "on" || word == "off") EbmIndirect.SetSessionOverride(word == "on");
                        string state = EbmIndirect.Describe();
                        EasyBakeLog.Info(state);
                        args.Context?.AddString(state);
                    },
                    false, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_bisect",
                    "start | stays | gone | next | off - BelriNia: hide half of the indirect batches; say whether the stretch stays or goes, a few steps name the batch.",
                    args =>
                    {
                        // With no argument an empty string is passed rather than null.
                        foreach (string line in EbmIndirect.BisectCommand(args.Length > 1 ? args[1].ToLowerInvariant() : ""))
                        {
                            EasyBakeLog.Info(line);
                            args.Context?.AddString(line);
                        }
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_batchread",
                    "[batch index] - BelriNia: read one batch back from the GPU and compare it with EBM's own data; no number = the last ebm_bisect FOUND.",
                    args =>
                    {
                        string report;
                        // Caught so the console still gets a reply when the read-back throws.
                        try { report = EbmIndirect.BatchRead(args.Length > 1 ? args[1] : null); }
                        catch (Exception e) { report = "[BatchRead] ERROR " + e.GetType().Name + ": " + e.Message; }
                        EasyBakeLog.Info(report);
                        args.Context?.AddString(report);
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_snowcaps",
                    "BelriNia: count the snow caps showing now, and the saved snow behind them (reads only).",
                    args =>
                    {
                        foreach (string line in EbmSnowCapLog.Report())
                        {
                            EasyBakeLog.Info(line);
                            args.Context?.AddString(line);
                        }
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_batches",
                    "BelriNia: write every live indirect batch to BepInEx\\EbmBatches_<time>.txt, compared with Unity's mesh now (read-only).",
                    args =>
                    {
                        string report;
                        try { report = EbmIndirect.DumpBatches(); }
                        catch (Exception e) { report = "[Batches] ERROR " + e.GetType().Name + ": " + e.Message; }
                        EasyBakeLog.Info(report);
                        args.Context?.AddString(report);
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_physcensus",
                    "[label] - BelriNia: one scan of rigidbodies, ZSyncTransforms and colliders right now, written to the log (Debug logging on; causes one hitch).",
                    args =>
                    {
                        string report;
                        try { report = PhysicsCensus.RunNow(args.Length > 1 ? args[1] : null); }
                        catch (Exception e) { report = "[PhysicsCensus] ERROR " + e.GetType().Name + ": " + e.Message; }
                        EasyBakeLog.Debug(report);
                        args.Context?.AddString(report);
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_meshhash",
                    "[base] - BelriNia: re-hash every batch mesh's whole GPU data against its baseline (read-only); 'base' takes a new baseline.",
                    args =>
                    {
                        // The match is exact and case-sensitive: "BASE" or "Base" re-hashes
                        // against the old baseline instead of taking a new one.
                        string report = EbmIndirect.MeshHashCommand(args.Length > 1 && args[1] == "base");
                        EasyBakeLog.Info(report);
                        args.Context?.AddString(report);
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_opt",
                    "<Key> on|off|status, or 'list' - BelriNia: flip any [Optimize] on/off key for this session (applied at once, not saved by this command).",
                    args =>
                    {
                        // Collected first: a command that throws halfway still reports what it managed to say.
                        List<string> lines = new List<string>();
                        // With no arguments the command lists keys; with only a key it reports
                        // that key's status.
                        string key = args.Length > 1 ? args[1] : "list";
                        string word = args.Length > 2 ? args[2] : "status";
                        try
                        {
                            foreach (string line in OptCommand(key, word))
                            { lines.Add(line); }
                        }
                        catch (Exception e)
                        {
                            lines.Add("[ebm_opt] ERROR for '" + key + " " + word + "': "
                                      + e.GetType().Name + ": " + e.Message);
                        }
                        // A path that returned nothing must not leave the console showing no reply at all.
                        if (lines.Count == 0)
                            lines.Add("[ebm_opt] '" + key + " " + word + "': no result (please report)");
                        foreach (string line in lines)
                        {
                            EasyBakeLog.Info(line);
                            args.Context?.AddString(line);
                        }
                    },
                    false, false, false, false, false, false);

                EbmObjectArea.RegisterCommand();
                UnloadStressTest.Register();

                new Terminal.ConsoleCommand(
                    "ebm_why",
                    "[prefab] BelriNia: what EBM does with the piece you look at (or the nearest created piece of [prefab]) - silenced, instanced, combined, skipped - and what it draws (read-only).",
                    args =>
                    {
                        foreach (string line in ZoneTracker.Why(args.Length > 1 ? args[1] : null))
                        {
                            EasyBakeLog.Debug(line);
                            args.Context?.AddString(line);
                        }
                    },
                    false, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_drawtest",
                    "[prefab] BelriNia (diagnostic): for 30 s draw the piece you look at (or the nearest piece of [prefab]) as numbered copies 2 m above it, one per draw path, to see which one fails.",
                    args =>
                    {
                        args.Context?.AddString(ZoneTracker.DrawTest(args.Length > 1 ? args[1] : null));
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_rebake",
                    "[all|here] BelriNia: drop EBM's bakes (memory + disk cache) for every loaded zone or yours; they bake again when settled.",
                    args =>
                    {
                        // Only the word "here" (any case) narrows to the player's zone; no
                        // argument or any other word, "foo" included, means all loaded zones.
                        bool all = args.Length < 2
                                   || !string.Equals(args[1], "here", StringComparison.OrdinalIgnoreCase);
                        args.Context?.AddString(ZoneTracker.Rebake(all));
                    },
                    true, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_rocks",
                    "[radius m] BelriNia: every fractured rock (MineRock5) near the camera - distance, intact, LOD drawn now, tris per LOD, shadows (read-only, also written to the log).",
                    args =>
                    {
                        float radius = 300f;
                        if (args.Length > 1)
                        {
                            // On a parse failure TryParse writes 0 into radius, so "ebm_rocks abc"
                            // gives 0 and the check below falls back to 300; "-50" falls back the
                            // same way.
                            float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out radius);
                        }
                        // A radius of zero or below falls back to 300 m.
                        string report = RockReport.Run(radius > 0f ? radius : 300f);
                        EasyBakeLog.Debug(report);
                        foreach (string line in report.Split('\n')) args.Context?.AddString(line);
                    },
                    false, false, false, false, false, false);

                new Terminal.ConsoleCommand(
                    "ebm_vegetation",
                    "BelriNia: how much of the live tree, shrub, bush and rock population the instancing path could draw, per prefab (also written to the log).",
                    args =>
                    {
                        string report = VegetationInstancing.Audit();
                        EasyBakeLog.Debug(report);
                        foreach (string line in report.Split('\n')) args.Context?.AddString(line);
                    },
                    false, false, false, false, false, false);
            }

            // Per-scene caches start over: the prefab set belongs to this scene.
            EbmPieceTypeAudit.Begin(__instance);
            SkipEligibility.Clear();
            StandInColliders.Clear();
            StandInDamageBinding.ClearDestructibleTypeCache();
            VegetationInstancing.ClearPrefabCache();

            // Prewarm instantiates and destroys the scene's prefabs one by one to populate Unity's per-type caches;
            // on a server it runs only when the config asks for it.
            bool prewarmAllowed = BelriNiaPlugin.PrewarmEnabled.Value;
            // A null ZNet at this point counts as not-a-server, so prewarm stays allowed.
            if (prewarmAllowed && ZNet.instance != null
                && ZNet.instance.IsDedicated()
                && !BelriNiaPlugin.PrewarmRunOnServer.Value)
                prewarmAllowed = false;
            // Started on the scene object, so the coroutine ends with it when that object is
            // destroyed.
            __instance.StartCoroutine(BuildRegistryThenPrewarm(__instance, prewarmAllowed));
        }

        // Runs prewarm FIRST (lazy-init pays the per-type cache cost up front), then waits for the world UID
        // before building the registry. The UID wait is just so we don't spend ~500 ms scanning prefabs when
        // the world has no cache at all - but by then prewarm is already done, so loading isn't slowed.
        // Skips the registry build entirely if no cache exists for this world (first-run-for-world case).
        private static IEnumerator BuildRegistryThenPrewarm(ZNetScene scene, bool prewarmAllowed)
        {
            if (prewarmAllowed)
            {
                PrewarmOptions prewarmOpts = BuildPrewarmOptions();
                IEnumerator prewarmEnum = PrewarmCoroutine.Run(
                    scene.m_prefabs, prewarmOpts,
                    EasyBakeLog.Info, EasyBakeLog.Warn, EasyBakeLog.Debug);
                // C# forbids a yield return inside a try that has a catch, so MoveNext is stepped
                // by hand inside the try and the yield happens outside it; this is what lets one
                // failing prewarm step end prewarm without ending the coroutine.
                while (true)
                {
                    bool next;
                    try { next = prewarmEnum.MoveNext(); }
                    catch (Exception e)
                    {
                        // Prewarm is warming work, not the mod's function: a step that throws (a prefab whose
                        // lazy init itself throws, ...) ends the coroutine exactly like "prewarm off" - loading
                        // continues and the managed caches fill on first spawn instead. A later step's exception
                        // must not leave the material registry (its own step below) unbuilt for the whole session.
                        EasyBakeLog.Warn("[Prewarm] stopped early: a step threw ("
                            + e.GetType().Name + ": " + e.Message
                            + "). Loading carries on; prefabs not warmed yet warm on first spawn.");
                        break;
                    }
                    if (!next) break;
                    // The inner enumerator's Current is passed straight up, so any wait object
                    // prewarm yields is still honoured by Unity's scheduler.
                    yield return prewarmEnum.Current;
                }
            }

            // Material-name registry exists so the cached-zone-load path can resolve the
            // "<matName>@<sharedIdx>" handle keys that bakes persist, back into Material references
            // for MakeInstanceMaterial when reinstating a cached GPU mesh. That only matters when
            // CachePersistEnabled is on - if zone bake caching is off, EBM rebakes every loaded zone
            // every session anyway, so the registry is unused. Skipping it here saves ~50 s of
            // Resources.FindObjectsOfTypeAll on the main thread without changing any bake outcome.
            if (!BelriNiaPlugin.CachePersistEnabled.Value)
            {
                EasyBakeLog.Debug("[Cache] CachePersistEnabled=false — skipping material registry build (saves ~50s of main-thread budget; registry only feeds cache reattach).");
                yield break;
            }

            // Now wait for the world UID (it arrives asynchronously on world load).
            // 30 s feels generous but world files can take that long to load on slow disks; if we still don't
            // have a UID after the deadline we just give up, since without a UID we don't know which cache to read.
            // While we wait we hand control back with yield return null, so the menu keeps moving.
            float waitStart = Time.unscaledTime;
            long worldUid = 0L;
            // unscaledTime, so a paused or slowed timeScale does not stretch or shrink the 30 s
            // deadline; the UID is polled once per frame.
            while (Time.unscaledTime - waitStart < 30f)
            {
                worldUid = BelriNia.EasyBake.MeshCacheStore.TryGetWorldUid();
                // Zero means "not known yet", so a world whose UID were 0 would always time out
                // here.
                if (worldUid != 0L) break;
                yield return null;
            }
            if (worldUid == 0L)
            {
                EasyBakeLog.Debug("[Cache] Timed out waiting for world UID — skipping material registry. Cache reattach disabled this session; bakes will happen fresh.");
                yield break;
            }
            // No cache for this world means nothing to reattach, so the registry waits for a later
            // session.
            if (!BelriNia.EasyBake.MeshCacheStore.WorldHasCache(worldUid))
            {
                EasyBakeLog.Debug(string.Format("[Cache] No on-disk cache for world {0:x16} — skipping material registry. ", worldUid)
                                + "First-bake-from-scratch path is fine without it; next session will have a cache and the registry will build then.");
                yield break;
            }

            EasyBakeLog.Debug(string.Format("[Cache] World {0:x16} has a cache — building material registry.", worldUid));
            InstanceDefinitionCache.Clear();
            IEnumerator registryEnum = BelriNia.EasyBake.MeshCacheStore.BuildMaterialRegistryAsync(scene, false);
            while (true)
            {
                bool next;
                // Stepped by hand for the same reason as the prewarm loop: the catch cannot wrap a
                // yield.
                try { next = registryEnum.MoveNext(); }
                catch (Exception e)
                {
                    // Same discipline as the prewarm coroutine above: the registry feeds cache reattach only,
                    // so a step that throws stops the build and cached zones that need it bake fresh instead.
                    EasyBakeLog.Warn("[Cache] material registry stopped early: a step threw ("
                        + e.GetType().Name + ": " + e.Message
                        + "). Cached zones that need it bake fresh instead.");
                    break;
                }
                if (!next) break;
                yield return registryEnum.Current;
            }
        }

        // Prewarm settings from the config; only building pieces and skip-candidate vegetation are warmed.
        private static PrewarmOptions BuildPrewarmOptions()
        {
            return new PrewarmOptions
            {
                PrefabsPerFrame = BelriNiaPlugin.PrewarmPrefabsPerFrame.Value,
                FrameBudgetMs = BelriNiaPlugin.PrewarmFrameBudgetMs != null
                                ? BelriNiaPlugin.PrewarmFrameBudgetMs.Value : 8f,
                SlowInstantiateThresholdMs = BelriNiaPlugin.PrewarmSlowInstantiateThresholdMs.Value,
                MaxTransformCount = BelriNiaPlugin.PrewarmMaxTransformCount.Value,
                PersistSlowSkipPath = System.IO.Path.Combine(
                    BelriNia.EasyBake.MeshCacheStore.BaseDir ?? BelriNia.ElvaNix.For("BelriNia"), "prewarm_slow_skips.txt"),
                Verbose = BelriNiaPlugin.PrewarmVerbose.Value,
                SkipNameContains = BelriNiaPlugin.PrewarmSkipNameContains.Value ?? string.Empty,
                SkipStatefulComponents = true,
                Eligible = go => go != null
                                 && (go.GetComponent<WearNTear>() != null || go.GetComponent<Piece>() != null
                                     || VegetationInstancing.IsSkipCandidate(VegetationInstancing.KindOf(go))),
            };
        }
    }

    // Every created object passes through EBM's per-object hooks.
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    public static class ZNetScene_CreateObject_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(GameObject __result)
        {
            // A using declaration disposes at the end of the method, so the marker spans all of
            // CreatedBody.
            using var scope = BelriNia.EasyBake.EbmPatchMarkers.CreatePost.Auto();
            CreatedBody(__result);
        }

        private static void CreatedBody(GameObject __result)
        {
            // CreateObject can yield no object; then none of the hooks run and no probe is
            // started.
            if (__result == null) return;
            long nt = BelriNia.EasyBake.Probe.Start();
            StaticPieceZSyncSkip.TryDisable(__result);
            RemoteItemZSyncSkip.Consider(__result);
            IdleGates.PauseOffScreen(__result);
            EbmParticleIdle.Consider(__result);
            // Each failure is logged at Debug level, and the remaining hooks, including the
            // ZoneTracker hand-off, still run.
            try { FarBuildingDraw.NoteRealCreated(__result); }
            catch (Exception e) { EasyBakeLog.Debug("[FarBuildings] piece hand-off note failed: " + e.GetType().Name + ": " + e.Message); }
            try { NoLodCull.OnCreated(__result); }
            catch (Exception e) { EasyBakeLog.Debug("[NoLodCull] holder for a created object failed: " + e.GetType().Name + ": " + e.Message); }
            // ZoneTracker hears of the object only while batching is active; the hooks above run
            // either way.
            if (BelriNiaPlugin.BatchingActive())
                ZoneTracker.OnInstanceCreated(__result);
            BelriNia.EasyBake.Probe.Stop("EasyBake:hook", nt);
        }
    }

    // Destroy queue: zone keepalive adds its ZDOs, and large removals may be time-sliced.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class ZNetScene_RemoveObjects_Patch
    {
        private static bool s_standDownLogged;

        [HarmonyPrefix]
        public static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            using var scope = BelriNia.EasyBake.EbmPatchMarkers.RemoveObjects.Auto();
            return RemoveBody(__instance, currentNearObjects, currentDistantObjects, __runOriginal);
        }

        private static bool RemoveBody(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            // Another mod that replaces RemoveObjects sets __runOriginal=false and drives the loop itself; a second
            // queue over the same lists would mis-account, so destroy time-slicing and keepalive stand down.
            if (!__runOriginal)
            {
                if (!s_standDownLogged)
                {
                    s_standDownLogged = true;
                    EasyBakeLog.Debug(
                        "[DTS] Another mod already replaces ZNetScene.RemoveObjects; "
                        + "destroy time-slicing and zone keepalive stand down.");
                }
                // Returning false keeps the other mod's choice to skip the original.
                return false;
            }
            bool batching = BelriNiaPlugin.BatchingActive();
            // This lets the time slicer below run on a non-dedicated client even with batching
            // off; with neither condition met the original runs untouched.
            bool rockFixApply = BelriNiaPlugin.PluginEnabled.Value
                && ZNet.instance != null && !ZNet.instance.IsDedicated();
            if (!batching && !rockFixApply) return true;
            // -1 marks a null near list for the slicer.
            int createdCount = currentNearObjects != null ? currentNearObjects.Count : -1;

            // Zone keepalive gets the whole destroy queue before any slicing.
            if (batching && BelriNiaPlugin.ZoneKeepaliveEnabled.Value && !BelriNia.EasyBake.EbmZones.Ring
                && ZoneTracker.SkipCreationActive())
            {
                ZoneSystem zs = ZoneSystem.instance;
                ZNet znetR = ZNet.instance;
                if (zs != null && znetR != null)
                {
                    // The keepalive centre is the zone of the reference position, with the near
                    // simulation distance as its reach.
                    Vector2s keepaliveZone = ZoneSystem.GetZone(znetR.GetReferencePosition());
                    int nearR = znetR.GetSyncedSimulationDistance().NearSimulationDistance;
                    ZoneKeepalive.AppendKeepaliveZDOs(
                        currentNearObjects, keepaliveZone, nearR);
                }
                else
                {
                    ZoneKeepalive.AppendKeepaliveZDOs(
                        currentNearObjects, new Vector2s(0, 0), -1);
                }
            }

            // Time-sliced destroy: when Run takes the removal over, the original is skipped.
            if (BelriNiaPlugin.DestroyTimeSliceEnabled.Value)
            {
                long destroyTicks = BelriNia.EasyBake.Probe.Start();
                bool sliced = DestroyTimeSlicer.Run(__instance, currentNearObjects, currentDistantObjects, createdCount);
                BelriNia.EasyBake.Probe.Stop("EasyBake:destroy", destroyTicks);
                // A true result means Run has taken this removal over, so the game's own pass must
                // not run as well.
                if (sliced)
                {
                    return false;
                }

            }
            return true;
        }
    }

    // WearNTear hooks, so EBM hears of every change to a baked piece.
    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    public static class WearNTear_OnDestroy_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(WearNTear __instance)
        {
            // Classification memo drops its retained piece reference whether or not batching is on.
            InvulnerableClassifier.Forget(__instance);
            if (!BelriNiaPlugin.BatchingActive()) return;
            ZoneTracker.OnPieceDestroyed(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "SetHealthVisual")]
    public static class WearNTear_SetHealthVisual_Patch
    {
        // triggerEffects is the gate: calls without it need no baked-batch settle.
        [HarmonyPostfix]
        public static void Postfix(WearNTear __instance, bool triggerEffects)
        {
            if (!triggerEffects || !BelriNiaPlugin.BatchingActive()) return;
            ZoneTracker.OnLookMayHaveChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "SetAshlandsMaterialValue")]
    public static class WearNTear_SetAshlandsMaterialValue_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(WearNTear __instance, float v)
        {
            // Zero or negative values are ignored; any positive value hands the piece back as an
            // Ashlands burn.
            if (v <= 0.0f || !BelriNiaPlugin.BatchingActive()) return;
            ZoneTracker.HandBackPiece(__instance, ShellPieces.Reason.AshlandsBurn);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Highlight")]
    public static class WearNTear_Highlight_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(WearNTear __instance)
        {
            if (!BelriNiaPlugin.BatchingActive()) return;
            // A prefix, so the piece is handed back before the game's highlight code runs.
            ZoneTracker.HandBackPiece(__instance, ShellPieces.Reason.Highlight);
        }
    }

    // UpdateWear is skipped for pieces the classifier has marked as wear-skipped.
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    public static class WearNTear_UpdateWear_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(WearNTear __instance)
        {
            // Unlike UpdateCover, neither the plugin switch nor the short-circuit toggle is
            // checked here; only the classifier's answer decides. Returning false skips the game's
            // UpdateWear.
            return !BelriNia.EasyBake.InvulnerableClassifier.WearSkipped(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateCover")]
    public static class WearNTear_UpdateCover_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(WearNTear __instance)
        {
            // Do not short-circuit while the mod is disabled or while this class is unsafe to skip.
            if (!BelriNiaPlugin.PluginEnabled.Value) return true;
            // Master short-circuit toggle.
            if (!BelriNiaPlugin.WearShortCircuitEnabled.Value) return true;
            // Reached only with the plugin on and the toggle on; false from here skips the game's
            // UpdateCover.
            if (!BelriNia.EasyBake.InvulnerableClassifier.CanSkipWear(__instance)) return true;
            return false;
        }
    }
}
