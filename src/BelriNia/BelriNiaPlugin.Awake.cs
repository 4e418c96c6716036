/*
 * Sets up the plugin when BepInEx creates it. Awake first registers a quit-time shutdown sequence.
 * It then binds a long run of BepInEx config entries into the plugin's static fields between
 * EbmConfigMove.Begin and End, and attaches change handlers that hand skipped pieces back, clear
 * eligibility caches or recheck shader ownership when particular keys flip. On a process with no
 * graphics device, unless RunOnServer is set, it marks EbmApi inert, disables the component and
 * stops once the config is bound. Otherwise it initialises the mesh cache, creates the Harmony
 * instance, attaches the live enable/disable handler, applies patches and starts the far-view
 * systems when enabled. It then binds the remaining subsystems' keys and starts a coroutine for
 * the compact banner.
 */
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;
using BelriNia.EasyBake.Far;
using BelriNia.EasyBake.Indirect;

namespace BelriNia
{
    public partial class BelriNiaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once, when BepInEx adds the plugin component. Order matters throughout: the quit
        /// handler comes first, config binding sits between EbmConfigMove.Begin and End, and the
        /// headless-server branch is the only early return. Both exits call End after the last Bind
        /// they reach.
        /// </summary>
        private void Awake()
        {
            // Subscribed before anything else, so the headless branch further down, which returns
            // early, still gets this shutdown sequence. Unity raises Application.quitting when the
            // player application begins to quit.
            Application.quitting += () =>
            {
                // Raised before the shutdown calls below, so the flag is already set while they
                // run.
                s_quitting = true;
                // Restore shared meshes past the indirect cut BEFORE the ordinary flush, so these
                // descriptor-cache files carry real triangles.
                EasyBake.Indirect.EbmIndirect.Shutdown();
                // Runs after the indirect shutdown and before the exit sentinel is removed,
                // matching the two comments around it. The 5000 argument is passed through
                // unchanged.
                EasyBake.MeshCacheStore.FlushPendingSaves(5000);
                // Remove the exit sentinel only after the writes had their chance, so a renderer
                // killed inside the SetTriangles window is still recognised next session.
                EasyBake.Indirect.IndirectCrashGuard.CleanExit();
                // Last step of the handler. The log writer that StartAsync may start further down
                // is stopped only after every other shutdown step has run.
                EasyBakeLog.StopAsync();
            };
            // Set before any config entry exists, so code reached during the binding below that
            // reads Instance already finds this component.
            Instance = this;
            // Connects EasyBakeLog to the BepInEx logger. Every EasyBakeLog call later in Awake
            // comes after this line, including the ones inside change handlers.
            EasyBakeLog.Bind(Logger);
            // The banner is cosmetic. An exception is caught and written as a warning through the
            // plugin's own Logger, not EasyBakeLog, and start-up carries on.
            try { NorvaVia.PrintBig(); }
            catch (Exception ex) { Logger.LogWarning("Big banner failed: " + ex.Message); }

            // Called before Begin and before the first config entry is bound, so it does not
            // depend on any key below.
            EasyBake.Probe.Detect();
            // Opens the bracket that EbmConfigMove.End closes. Every Bind in this method falls
            // between the two, on the normal path and on the headless-server path alike.
            EbmConfigMove.Begin(base.Config);
            // Used twice further down: the if near the end decides whether ApplyPatches runs at
            // start-up, and the SettingChanged handler applies or removes patches when the value
            // flips later.
            PluginEnabled = EbmConfigMove.Bind<bool>(base.Config, "01 - General",
                "PluginEnabled", true,
                "Master kill switch. When off no Harmony patches are applied at all.");

            // The entry's Value is read once, right here, and the entry is not kept in a field and
            // gets no handler. A new PerformanceProfile therefore only takes effect at the next
            // start. AcceptableValueList restricts the string to Default or LowEnd.
            EasyBake.PerformanceProfile.Load(EbmConfigMove.Bind<string>(base.Config, "01 - General",
                "PerformanceProfile", "Default",
                new ConfigDescription(
                    "Default: EBM's budgets as configured. LowEnd: for weaker PCs. Half the per-frame bake work (zones finish baking\nabout twice as slowly, no frame gets more than about half the EBM work), half the objects created per frame,\nand the far-away look and light / sound simplifications start a quarter closer. Takes effect at the next game start.",
                    new AcceptableValueList<string>("Default", "LowEnd"))).Value);

            // Plain bool under General. No change handler is attached in this method.
            VerboseZoneLogging = EbmConfigMove.Bind<bool>(base.Config, "01 - General",
                "Verbose Zone Logging", false,
                "Log the per-zone cache-hit and fresh-bake lines (one line per zone,\n"+
                "~25-30 at login on a megabase). Off by default — the debounced\n"+
                "ZONES BAKED summary box carries the totals either way.");

            // Workstream E.2 — zone-level building batching (first slice).
            BatchingEnabled = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "Enabled", true,
                "Workstream E.2 v1: at zone load, combine all invulnerable-piece meshes\n" +
                "into one batch per material. Per-piece MeshRenderers are disabled but\n" +
                "GameObjects (and ZNetView, colliders, Piece) stay alive.");
            // Only read by the graphics-device test further down. A process whose device type is
            // Null stops after the config unless this is true; any process with a graphics device,
            // a player host included, goes on regardless.
            BatchingRunOnServer = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "RunOnServer", false,
                "Run batching on dedicated server too. Default off — a headless server\n" +
                "doesn't render so Mesh.CombineMeshes() output is pure wasted CPU + memory.\n" +
                "A player-hosted world (host + client in one process) still gets the benefit\n" +
                "regardless of this setting; this gate only suppresses true dedicated servers.");
            // Int, kept by BepInEx inside 1..10000. With the defaults, a zone of 20 pieces split
            // evenly over two materials reaches both this threshold and MinPiecesPerBatch (10 per
            // material).
            BatchingMinPiecesPerZone = EbmConfigMove.Bind<int>(base.Config, "02 - Building Bakes",
                "MinPiecesPerZone", 20,
                new ConfigDescription(
                    "Below this many invulnerable pieces in a zone, skip batching entirely.\n" +
                    "Tiny invulnerable counts don't pay back the bake cost.",
                    new AcceptableValueRange<int>(1, 10000)));
            // Range 1..10000. Nothing here keeps it at or below MinPiecesPerZone, so a per-batch
            // threshold above the per-zone one is accepted as written.
            BatchingMinPiecesPerBatch = EbmConfigMove.Bind<int>(base.Config, "02 - Building Bakes",
                "MinPiecesPerBatch", 10,
                new ConfigDescription(
                    "Below this many pieces sharing a material, that bucket passes through\n" +
                    "to vanilla rendering rather than getting its own combined mesh.",
                    new AcceptableValueRange<int>(1, 10000)));

            // MinInstancesPerPrefab below sets how many copies a prefab needs in one zone before
            // this route takes it.
            BatchingInstancingEnabled = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "InstancingEnabled", true,
                "Draw uniform single-mesh prefabs (palisades, floor tiles, stakewalls)\n" +
                "as GPU instances instead of merging them into a combined mesh. Costs no\n" +
                "vertex duplication, and a removed piece drops out in O(1) instead of\n" +
                "forcing the zone to rebake.");
            // The key name, SkipInstancesOutOfView, differs from the field name. Searching the
            // config file needs the key, not BatchingCullOffScreen.
            BatchingCullOffScreen = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "SkipInstancesOutOfView", true, new ConfigDescription(
                "Instanced pieces are handed to the graphics card again every frame, for every\n"+
                "loaded zone, including the ones behind you. With this on, a group of instances\n"+
                "whose box is outside the camera is left out of the frame entirely. The box is\n"+
                "stretched along the sun first, so shadows still land on what you can see."));
            // Key MultiPartInstancing differs from the field name. The ConfigDescription has no
            // acceptable-value list, so it only carries the text.
            BatchingMultiPartPieces = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "MultiPartInstancing", true, new ConfigDescription(
                "Draw pieces built from more than one mesh - vines, log poles, tiled roofs - as GPU\n"+
                "instances as well, one draw per mesh and material. Without it only prefabs that come\n"+
                "down to a single renderer are instanced and the rest are merged or left to draw\n"+
                "themselves. Applies to zones baked after a change."));
            // The range starts at 2, not 1, so a lone copy never counts as a group. Compare
            // DamageableLowCountGroups below, which reads this same threshold.
            BatchingMinInstancesPerPrefab = EbmConfigMove.Bind<int>(base.Config, "02 - Building Bakes",
                "MinInstancesPerPrefab", 10,
                new ConfigDescription(
                    "A prefab needs at least this many copies in one zone before it is\n" +
                    "drawn as instances. Below it the pieces fall through to mesh combining,\n" +
                    "where they still batch by material with everything else.",
                    new AcceptableValueRange<int>(2, 10000)));
            // Bool. The key's effect on already-baked zones is left to the baking code. No handler
            // is attached here.
            BatchingDamageablePieces = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "DamageablePieces", true, new ConfigDescription(
                "Also draw building pieces that can take damage as GPU instances. They stay\n"+
                "in the world, so rain wear, support and raids work as normal, and a piece\n"+
                "goes back to drawing itself the moment it is damaged, burns or is\n"+
                "highlighted by a hammer. Never skipped. Applies to zones baked after a change."));
            // Only has meaning with DamageablePieces on, and refers to MinInstancesPerPrefab as
            // its threshold. The two-argument Bind form takes the description as a plain string.
            BatchingDamageableLowCountGroups = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "DamageableLowCountGroups", false, "With DamageablePieces on: a damageable prefab "+
                "with fewer copies in a zone than MinInstancesPerPrefab still gets its own small "+
                "instanced group (it can never join the combined mesh, so the group is the only way "+
                "the bake draws it). On = those pieces are drawn by the bake instead of one by one; "+
                "off = they stay vanilla-drawn (the census row 'damageable pieces the bake does not "+
                "draw, fewer copies of its prefab'). Applies to zones baked after a change.");

            // Paired with FarTierDistanceMeters below, which sets where the swap happens.
            BatchingFarTierEnabled = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "FarTierEnabled", true, new ConfigDescription(
                "Bake a second combined mesh per zone from each piece's LOD1 geometry\n" +
                "and swap to it once the viewer is far enough away. Without it a baked\n" +
                "zone draws full LOD0 detail at every distance."));
            // A zone 64 m across has its farthest point 32·√2 ≈ 45.3 m from the centre. The range
            // floor of 48 is therefore already beyond any point inside the zone, and 512 caps it
            // at eight zone widths.
            BatchingFarTierDistance = EbmConfigMove.Bind<float>(base.Config, "02 - Building Bakes",
                "FarTierDistanceMeters", 64f, new ConfigDescription(
                "Distance from the zone centre at which a baked zone swaps to its LOD1\n" +
                "mesh. A zone is 64m across, so its centre is at most ~45m from any\n" +
                "point inside it — keep this at or above 64 and the swap can never\n" +
                "happen while you are standing in the zone watching it.",
                new AcceptableValueRange<float>(48f, 512f)));

            // First key of section 26. Range 0..50 ms a frame; the same 0..50 range is used by
            // SuppressBudgetMs and SnowResplitBudgetMs.
            ClassifyBudgetMs = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache",
                "ClassifyBudgetMs", 2f,
                new ConfigDescription(
                    "Milliseconds per frame spent sorting a zone's pieces for instancing while they arrive,\n" +
                    "before the zone bakes. A big base's sorting was most of its bake frame (60+ ms);\n" +
                    "done ahead, the bake only re-sorts pieces that changed since. 0 = all at bake time.",
                    new AcceptableValueRange<float>(0f, 50f)));

            // Range 0..50. At the default 3 ms and 60 frames a second, hiding pieces can take up
            // to 180 ms of each second.
            SuppressBudgetMs = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache",
                "SuppressBudgetMs", 3f,
                new ConfigDescription(
                    "Milliseconds per frame spent hiding the original pieces a bake replaces.\n" +
                    "A big base hides tens of thousands of pieces; doing it all in the bake's\n" +
                    "frame was a 100-200 ms hitch. The combined mesh appears once all of its\n" +
                    "pieces are hidden, so nothing draws twice. 0 = all in one frame (old behaviour).",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Float range 0.25..30 s. Per the description each arrival restarts the wait, so a
            // zone receiving a piece every second never reaches the 1.5 s default until the pieces
            // stop.
            BatchingSettleDelaySeconds = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache",
                "SettleDelaySeconds", 1.5f, new ConfigDescription(
                    "Wait this long after the last piece is added or removed in a zone\n" +
                    "before baking. Cooperates with VAGhetto's time-sliced instantiation:\n" +
                    "pieces arrive across many frames, settle-delay debounces until the\n" +
                    "zone is stable. Each new piece resets the timer.",
                    new AcceptableValueRange<float>(0.25f, 30f)));
            // Its key, VerboseLogging, is also used by PrewarmVerbose under 11 - Prewarm. BepInEx
            // tells entries apart by section plus key, so both coexist.
            BatchingVerbose = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "VerboseLogging", false,
                "Log per-zone classification and bake details.");

            // Budget shared by all groups together, range 0..50 ms, with a default of 2 ms.
            SnowResplitBudgetMs = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache", "SnowResplitBudgetMs", 2f,
                new ConfigDescription(
                    "When snow or rain changes, every baked group re-works which of its pieces are under a roof. This spreads that work\n"+
                    "over frames: at most this many milliseconds a frame for all groups together (a group carries on next frame where it\n"+
                    "stopped, drawing with its previous snow meanwhile). 0 = do it all in one frame (the old behaviour, which can stall).",
                    new AcceptableValueRange<float>(0f, 50f)));
            // The 2500 threshold in the text is Unity's transparent render-queue start. Pieces
            // excluded here are filtered by the baking code, not in this method.
            BatchingExcludeTransparent = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "ExcludeTransparentPieces", true,
                "Skip pieces with transparent-queue materials (renderQueue >= 2500) and\n" +
                "BelvaZo windows. Combining transparent geometry into a static batch\n" +
                "breaks per-piece depth sorting — stained glass sorts against the world\n" +
                "per pane, a merged mesh sorts once for the whole batch. Excluded pieces\n" +
                "stay live and render normally.");

            // AcceptableValueList limits the string to Checked, Skip or Bake. Changing it gets no
            // handler here; the text asks for a relog.
            BatchingModdedPrefabs = EbmConfigMove.Bind<string>(
                base.Config, "02 - Building Bakes", "ModdedPrefabs", "Checked",
                new ConfigDescription(
                    "Other mods' pieces: Checked = bake one only when everything it draws uses the game's own shaders, with no\n"
                    + "keyword the game never sets, no texture array and no per-object material values (else it keeps its own\n"
                    + "renderers, logged once: \"[EBM] skipped <prefab> (<mod>): <reason>\"); Skip = never bake another mod's piece;\n"
                    + "Bake = bake them like vanilla pieces (before 1.2.85). Relog to rebake zones already baked.",
                    new AcceptableValueList<string>("Checked", "Skip", "Bake")));
            // Runs inside the Begin/End bracket, after ModdedPrefabs is bound and before the
            // allowlist. Its own work is defined elsewhere in the class.
            RetireOldKeys();
            // Empty by default. It is a comma-separated string that is parsed elsewhere, and it is
            // bound without a change handler.
            BatchingModdedPrefabAllowlist = EbmConfigMove.Bind<string>(
                base.Config, "02 - Building Bakes", "ModdedPrefabAllowlist", "",
                "Comma-separated prefab names (exact) of other mods' pieces that bake whatever the ModdedPrefabs checks say.");
            // Both the SettingChanged handler below and the CoreLink callback after it react to
            // exclusion changes.
            BatchingExcludedPrefabs = EbmConfigMove.Bind<string>(
                base.Config, "02 - Building Bakes", "ExcludedPrefabs", "",
                "Comma-separated prefab names (exact, case-sensitive) that are never baked, instanced or skipped:\n"
                + "they always keep their own renderers. Add a prefab here when the bake draws it wrong. Mods can\n"
                + "opt their own pieces out without this list, through LanriLia's MeshBakeBridge.\n"
                + "Applies to pieces as they load; relog to rebake zones that already hold one.");
            // On any edit, even one that parses to the same list, the tracker reloads its
            // exclusion list first and the eligibility cache is emptied after it. The clear
            // therefore follows the new list, never the old one.
            BatchingExcludedPrefabs.SettingChanged +=
                (_, __) => { ZoneTracker.ReloadExcludedPrefabs(); SkipEligibility.Clear(); };
            // Passes the same Clear method as a callback, so exclusions reported through CoreLink
            // empty the eligibility cache just as a config edit does.
            CoreLink.OnExclusionsChanged(SkipEligibility.Clear);

            // Master switch for the skip family. SkipDamageablePieces and SkipVegetation below
            // name it as their prerequisite.
            SkipBakedPieceObjects = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "SkipBakedPieceObjects", true, new ConfigDescription(
                "Multiplayer clients only. Pieces a bake already draws are not created as game objects:\n"+
                "a stand-in collider takes each one's place, so they cost nothing per frame. Only\n"+
                "invulnerable, purely structural pieces qualify; anything that crafts, stores, lights,\n"+
                "protects, comforts or animates is always created. Real pieces come back while a build\n"+
                "tool is out nearby, or when a skipped piece is removed, moved or loses invulnerability.\n"+
                "On a joined client this is always allowed; for a host or single-player world see SkipOnHost.\n"+
                "By design (Rowan): pieces touching a skipped infinite-health piece treat it as solid ground."));
            // Bool, default false. No handler is attached here.
            SkipOnHost = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes", "SkipOnHost", false,
                "Host and single-player worlds get the same skip a joined client has: pieces the bake already\n"+
                "draws are not created as game objects. A host renders exactly like a joined client; the one\n"+
                "difference is that it also owns the ZDOs, and vanilla's 'CreateObject returned null = delete it'\n"+
                "path is blocked for skipped pieces (ZDOMan_DestroyZDO_SkipGuard_Patch).\n"+
                "WARNING - support gap: on a host or single-player world a skipped piece is not a real object, so the\n"+
                "game never checks whether it is still supported. A piece that loses its support while skipped keeps\n"+
                "standing, and falls the moment it is created again (for example when you turn EasyBakeMeshes off).\n"+
                "Only invulnerable pieces are skipped unless SkipDamageablePieces is also on. Default off.\n"+
                "By design (Rowan): pieces touching a skipped infinite-health piece treat it as solid ground.");
            // Reacts only in one direction, as the next line shows.
            SkipBakedPieceObjects.SettingChanged += (_, __) =>
            {
                // Only turning the key off acts at once, handing every skipped piece back. Turning
                // it on triggers nothing here.
                if (!SkipBakedPieceObjects.Value) ZoneTracker.HandBackAllSkipped();
            };
            // Default false. Unlike SkipBakedPieceObjects, its handler reacts to a change in
            // either direction.
            SkipDamageablePieces = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "SkipDamageablePieces", false, new ConfigDescription(
                "Also leave DAMAGEABLE pieces uncreated when the bake already draws them: the largest win left,\n"+
                "about half of everything still created in a dense town. Damage keeps working - it is\n"+
                "owner-authoritative and routed, so the owner applies it, and a hit on a piece this client owns\n"+
                "but has not created is caught, the piece brought back, and the hit replayed into it. A damaged\n"+
                "piece stops matching its bake and becomes real.\n"+
                "WARNING - support gap: a breakable piece (chests, walls, floors...) that this client owns and has not\n"+
                "created takes no rain wear and gets no support check until something brings it back. A piece that\n"+
                "loses its support while skipped keeps standing, and falls the moment it is created again (for example\n"+
                "when you turn EasyBakeMeshes off). Needs SkipBakedPieceObjects. Default off."));
            // Runs on every change, whichever way the value went.
            SkipDamageablePieces.SettingChanged += (_, __) =>
            {
                // The static flag is updated before the hand-back, so pieces handed back and
                // judged again see the new setting.
                SkipEligibility.DamageableSkipAllowed = SkipDamageablePieces.Value;
                // Called in both directions. Turning damageable skipping on also returns every
                // currently skipped piece.
                ZoneTracker.HandBackAllSkipped();
            };
            // SettingChanged fires only on later changes, never at Bind, so the flag is seeded
            // from the loaded value here. Without this line it would keep its default until the
            // first edit.
            SkipEligibility.DamageableSkipAllowed = SkipDamageablePieces.Value;
            // Default false. Its handler below also clears the eligibility cache, which the
            // damageable handler does not do.
            SkipVegetation = EbmConfigMove.Bind<bool>(base.Config, "02 - Building Bakes",
                "SkipVegetation", false, new ConfigDescription(
                "Draw trees, shrubs and bushes from the zone's instanced groups and leave them\n"+
                "uncreated, the way SkipDamageablePieces does for building pieces. Measured at 4,566 live objects\n"+
                "in a town, of which 91% the instancing path can already draw. Unlike building pieces these have\n"+
                "NO periodic tick at all - TreeBase has none and an untimed Destructible has none - so there is no\n"+
                "wear or support work to stall. Chopping still works: the stand-in answers as the prefab's own\n"+
                "DestructibleType and routes RPC_Damage to the owner exactly as TreeBase.Damage does, and a hit on\n"+
                "one this client owns but has not created is caught and replayed. Vanilla already GPU-instances\n"+
                "this vegetation, so this saves the GameObject, not draw calls. Needs SkipBakedPieceObjects."));
            // Runs on every change of SkipVegetation, in either direction.
            SkipVegetation.SettingChanged += (_, __) =>
            {
                // Set first, so the cache rebuilt after the clear is judged under the new setting.
                SkipEligibility.VegetationSkipAllowed = SkipVegetation.Value;
                // Eligibility cached under the old vegetation setting is dropped before pieces are
                // handed back.
                SkipEligibility.Clear();
                // Last of the three steps. Every skipped piece is returned whichever way the key
                // went.
                ZoneTracker.HandBackAllSkipped();
            };
            // Seeds the flag from the loaded value, for the same reason as the damageable line
            // above: Bind does not raise SettingChanged.
            SkipEligibility.VegetationSkipAllowed = SkipVegetation.Value;
            // Key BuildToolRadiusMeters, range 4..256 m. The default of 24 m reaches into at most
            // the neighbouring 64 m zones.
            BatchingBuildRadius = EbmConfigMove.Bind<float>(base.Config, "02 - Building Bakes",
                "BuildToolRadiusMeters", 24f, new ConfigDescription(
                "While a build tool is out, the real pieces come back within this many metres of you, so the\n"+
                "hammer can snap to them, highlight them and take them down. Everything further away stays\n"+
                "baked. In a dense base this is the most expensive thing skipping does, so keep it near what\n"+
                "you can actually reach.",
                new AcceptableValueRange<float>(4f, 256f)));

            // Workstream B — Prewarm
            PrewarmEnabled = EbmConfigMove.Bind<bool>(base.Config, "11 - Prewarm",
                "Enabled", true,
                "Workstream B: at ZNetScene.Awake, instantiate every prefab in m_prefabs\n" +
                "once at (0, -1000, 0), SetActive(false), then Destroy. Pays the hidden\n" +
                "first-Instantiate shader-compile / asset-bundle cost (5-35ms per heavy\n" +
                "prefab) once during loading rather than at zone borders during gameplay.");
            // Key RunOnServer also exists under 02 - Building Bakes. Only the batching one feeds
            // the headless gate below.
            PrewarmRunOnServer = EbmConfigMove.Bind<bool>(base.Config, "11 - Prewarm",
                "RunOnServer", false,
                "Run prewarm on dedicated server too. Default off — server doesn't render\n" +
                "so it gains nothing from shader-variant warm-up.");
            // Range 1..500 prefabs a batch. FrameBudgetMs below bounds the same coroutine by time.
            PrewarmPrefabsPerFrame = EbmConfigMove.Bind<int>(base.Config, "11 - Prewarm",
                "PrefabsPerFrame", 25,
                new ConfigDescription(
                    "Batch size of the prewarm coroutine. 25 keeps each loading-screen\n" +
                    "frame under ~50ms even when a batch hits some 5ms heavy prefabs.\n" +
                    "Higher = faster total warm-up but choppier loading screen.",
                    new AcceptableValueRange<int>(1, 500)));
            // Shares the key name VerboseLogging with BatchingVerbose; the section 11 - Prewarm
            // keeps them apart.
            PrewarmVerbose = EbmConfigMove.Bind<bool>(base.Config, "11 - Prewarm",
                "VerboseLogging", false,
                "Log every prefab + per-prefab ms during warm-up. Off by default; the\n" +
                "summary line carries totals + worst-single only.");
            // Comma-separated and empty by default. Matching is parsed and applied by the prewarm
            // code, not here.
            PrewarmSkipNameContains = EbmConfigMove.Bind<string>(base.Config, "11 - Prewarm",
                "SkipNameContains", "",
                "Comma-separated list of case-insensitive substrings. Any prefab whose\n" +
                "name contains one of these tokens is skipped during prewarm. Empty by\n" +
                "default — main-thread responsiveness is preserved by the time-budgeted\n" +
                "yield pattern (see TimeBudgetMs below), not by skipping. Use this\n" +
                "config only when a specific prefab is misbehaving badly enough that\n" +
                "you'd rather pay the first-instantiate cost in-game than at load.");
            // Range 1..100 ms. The default of 8 ms is about half of a 16.7 ms frame at 60 fps.
            PrewarmFrameBudgetMs = EbmConfigMove.Bind<float>(base.Config, "11 - Prewarm",
                "FrameBudgetMs", 8f,
                new ConfigDescription(
                    "Time-budgeted yield: after each Instantiate, if the elapsed wall\n" +
                    "time on THIS frame exceeds this many ms, the coroutine yields and\n" +
                    "the next prefab runs on the next frame. Keeps the main thread\n" +
                    "responsive (loading screen + any open dialogs stay interactive)\n" +
                    "at the cost of longer total wall time. A single very-slow prefab\n" +
                    "(e.g. ConsMassiveTower's ~30s first-Instantiate) will still freeze\n" +
                    "the frame it lands on — Unity's shader-variant compile is\n" +
                    "synchronous and can't be yielded mid-Instantiate — but every\n" +
                    "other prefab around it stops piling on. Lower = smoother but\n" +
                    "longer. 8ms ≈ half a 16ms frame budget.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // Range 0..60000 ms, so the largest threshold is one minute. The cache file path in
            // the text is written by the prewarm code.
            PrewarmSlowInstantiateThresholdMs = EbmConfigMove.Bind<float>(base.Config, "11 - Prewarm",
                "SlowInstantiateThresholdMs", 5000f,
                new ConfigDescription(
                    "If a single prefab's Instantiate takes longer than this many ms,\n" +
                    "log a warning naming the prefab AND persist it to\n" +
                    "BepInEx/cache/BelriNia/prewarm_slow_skips.txt, so every future\n" +
                    "session skips it before instantiating (delete a line from that file\n" +
                    "to give a prefab another chance, e.g. after removing the mod that\n" +
                    "made it slow). 0 to disable the runtime detector entirely.",
                    new AcceptableValueRange<float>(0f, 60000f)));
            // Int range 0..100000. At the default of 800, a prefab with a few dozen nodes sits far
            // below the gate.
            PrewarmMaxTransformCount = EbmConfigMove.Bind<int>(base.Config, "11 - Prewarm",
                "MaxTransformCount", 800,
                new ConfigDescription(
                    "Skip any prefab whose transform hierarchy exceeds this many nodes,\n" +
                    "WITHOUT instantiating it. A single Instantiate is atomic on the main\n" +
                    "thread — the frame budget cannot split it — and combined-build\n" +
                    "mega-prefabs (e.g. ConsMassiveTower, ~29s) freeze the whole client\n" +
                    "on their first-ever warm-up, which the slow-instantiate detector\n" +
                    "above can only prevent from the SECOND session on. The node count is\n" +
                    "a cheap capped traversal; skipped prefabs warm on first real spawn\n" +
                    "instead. Normal pieces are tens of nodes; only combined builds reach\n" +
                    "the hundreds. 0 to disable the gate.",
                    new AcceptableValueRange<int>(0, 100000)));
            // Range 1..50 ms. The default of 4 ms is about a quarter of a 16.7 ms frame.
            MaterialRegistryFrameBudgetMs = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache",
                "MaterialRegistryFrameBudgetMs", 4f,
                new ConfigDescription(
                    "Time-budgeted yield for the material-registry build pass that\n" +
                    "runs on ZNetScene.Awake (BEFORE prewarm starts). The build walks\n" +
                    "every prefab's MeshRenderers to index sharedMaterials by name —\n" +
                    "on a 5000+ prefab world this can take seconds synchronously,\n" +
                    "and the freeze lands right around the password-prompt /\n" +
                    "loading-screen-first-frame window. Yielding every Nms keeps the\n" +
                    "main thread interactive during that build. Lower = smoother but\n" +
                    "more total wall time. 4ms is roughly a quarter of a 16ms frame.",
                    new AcceptableValueRange<float>(1f, 50f)));
            // In section 09 - Disk Cache. MeshCacheStore.Initialize further down runs only on the
            // normal path, after this key is bound.
            CachePersistEnabled = EbmConfigMove.Bind<bool>(base.Config, "09 - Disk Cache",
                "PersistToDisk", true,
                "Save baked meshes to BepInEx/cache/BelriNia/cache/<worldUid>/\n" +
                "and reload them on subsequent sessions of the same world. Eliminates the\n" +
                "per-zone Mesh.CombineMeshes cost on re-entry — disk read + Mesh.SetVertices\n" +
                "is ~4x faster than rebuilding from source pieces. Disable to always rebake\n" +
                "(useful when debugging or after admin-removing pieces, which the cache\n" +
                "can't detect and would leave as ghost geometry).");

            // Diagnostic bool in 90 - Debugging, default false.
            CreationCensusEnabled = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "CreationCensusEnabled", false,
                "Counts what ZNetScene actually creates: objects per CreateObjects call against\n" +
                "the budget handed out, and a breakdown by prefab. Diagnostic only — it changes\n" +
                "no behaviour, but it hooks every CreateObject and keeps a dictionary, so leave\n" +
                "it OFF unless you are chasing creation cost. It is what found that ~59,000 of\n" +
                "61,194 CreateObject calls per 30s were creating nothing at all.");

            // Range 0..500. With about 24,000 objects waiting, vanilla's Max(backlog/100, 10)
            // gives 240, six times the default cap of 40.
            CreateBudgetPerFrame = EbmConfigMove.Bind<int>(base.Config,
                "20 - Performance - Loading And Streaming", "CreateBudgetPerFrame", 40,
                new ConfigDescription(
                    "Ceiling on how many objects ZNetScene may instantiate in ONE frame.\n" +
                    "Vanilla's budget is Max(backlog/100, 10), so the more objects are waiting\n" +
                    "the bigger each frame's burst gets. On a dense world that inverts: with\n" +
                    "~24,000 objects queued the budget becomes 240 in a single frame, and at\n" +
                    "0.18ms each that is ~44ms of instantiation in one frame — measured as a\n" +
                    "122ms stall about once a second. This caps the burst WITHOUT lowering\n" +
                    "vanilla's own floor, so an area takes a few more frames to fill but fills\n" +
                    "smoothly. It does not reduce total work, only how lumpy it is.\n" +
                    "0 = off (pure vanilla). Lower = smoother but slower to populate.",
                    new AcceptableValueRange<int>(0, 500)));

            // Range 0..200000. At the default of 8000 candidates, vanilla's rule allows 8000/100 =
            // 80 creates a frame, twice the default cap of 40.
            CreateBudgetReleaseAbove = EbmConfigMove.Bind<int>(base.Config,
                "20 - Performance - Loading And Streaming", "CreateBudgetReleaseAbove", 8000,
                new ConfigDescription(
                    "Candidate count above which CreateBudgetPerFrame STANDS DOWN and vanilla's\n" +
                    "own catch-up budget runs again.\n\n" +
                    "A ceiling on creates-per-frame is paid against a backlog that is re-sorted\n" +
                    "IN FULL every frame it survives. Creating an object costs 0.183ms ONCE;\n" +
                    "leaving it queued costs its share of an O(n log n) sort EVERY frame. In a\n" +
                    "built-up settlement the queue reached 56,878 candidates: vanilla would have\n" +
                    "allowed 568 creates a frame, the cap allowed 40, and at the ~10fps that\n" +
                    "produced the drain rate was 400/s - slower than a walking player queues\n" +
                    "them. The queue then never clears and the sort bill is permanent, which is\n" +
                    "the opposite of what the cap is for. The same trap was already measured at\n" +
                    "spawn (142s stuck waiting on areaReady) and fixed there by lifting the cap\n" +
                    "until the player exists; this is the in-play half of it.\n" +
                    "0 = never release (the cap always binds). Higher = tolerate a longer queue.",
                    new AcceptableValueRange<int>(0, 200000)));
            // Bool, default true, with the description given as a plain string.
            PartialCreateSort = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "PartialCreateSort", true,
                "When many objects are waiting to be created, the game sorts ALL of them by distance every frame but only creates the nearest few. With this on, only the nearest ones (512, or four times this frame's create budget) are sorted and put first; the rest wait unsorted and are ranked again next frame. Same objects created in the same nearest-first order; the per-frame sort of a long queue is gone.");
            // Float range 0..300 s. Together with CandidateCensusSample below it decides how often
            // and how far the queue is walked.
            CandidateCensusSeconds = EbmConfigMove.Bind<float>(base.Config, "90 - Debugging",
                "CandidateCensusSeconds", 15f,
                new ConfigDescription(
                    "How often to explain the create queue, in seconds, when it is over 500 deep.\n\n" +
                    "Sorts every queued ZDO into the reason it has no instance, and separates the\n" +
                    "ones vanilla is about to create anyway from the ones EBM is really\n" +
                    "withholding. Only the DeferCreationWhileBaking hold does the latter, so with\n" +
                    "that off (the default) the report should say the queue is budget, all of it.\n" +
                    "It then names why the skip passed each piece over - prefab can never be\n" +
                    "skipped, not in their zone's bake, no longer matches what was baked, zone\n" +
                    "holding its real pieces, and so on - which sizes how much of the queue the\n" +
                    "skip could ever take. Also reported: zones not ready for the type (vanilla's\n" +
                    "own skip), prefabs ABSENT from this client, and no prefab set.\n\n" +
                    "The reason comes from the same predicate the skip decides on, so the two\n" +
                    "cannot disagree. Before 1.2.73 this asked only whether the prefab CLASS was\n" +
                    "bake-eligible, which is the first of eight tests, so pieces the skip had\n" +
                    "already declined were reported as held back when they were waiting on\n" +
                    "budget - the one number the report exists to give.\n\n" +
                    "The queue sat at 24,187 in town and two separate readings of the code got\n" +
                    "the reason wrong, so it is worth measuring rather than inferring. Costs one\n" +
                    "walk of the queue per report and nothing in between; the report says how\n" +
                    "long that walk took.\n" +
                    "0 = off.",
                    new AcceptableValueRange<float>(0f, 300f)));
            // Int range 0..200000. The cap bounds how many queued entries one report visits, not
            // how many are queued.
            CandidateCensusSample = EbmConfigMove.Bind<int>(base.Config, "90 - Debugging",
                "CandidateCensusSample", 4000,
                new ConfigDescription(
                    "Most queued ZDOs the census walks per report. Above this it takes every k-th\n" +
                    "and scales the counts back up.\n\n" +
                    "Measured uncapped in town on 1.2.73: 83.8 / 66.5 / 58 / 31.5 ms per report\n" +
                    "against queues up to 56,568 - a third of a 183 ms frame, spent by the tool\n" +
                    "whose only job is to explain that frame. The cost does NOT follow queue\n" +
                    "length: 56,568 entries cost 66.5 ms while a 2,364 queue cost 0.4 ms, because\n" +
                    "those all short-circuited early. It is the deepest two buckets that cost, so\n" +
                    "bounding the number walked is what bounds the report.\n\n" +
                    "The sample is unbiased: vanilla sorts the candidate list AFTER the budget\n" +
                    "call the census runs inside, so the list is still in near-walk order and\n" +
                    "every k-th entry samples the whole queue rather than its nearest slice.\n" +
                    "Counts become estimates and the report says so, naming the stride.\n" +
                    "0 = no cap (walk everything, exact counts, the numbers above).",
                    new AcceptableValueRange<int>(0, 200000)));

            // Works with CreateDestroySkipMaxSeconds and CreateDestroyDirtyFlag below, which cap
            // and refine the skip.
            CreateDestroySkipEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "CreateDestroySkipEnabled", true,
                "Skip ZNetScene.CreateDestroyObjects when the player hasn't crossed a sector\n" +
                "boundary AND no zone has loaded/unloaded since the last call. Vanilla does\n" +
                "a full O(loaded ZNetView) walk every 33ms; at a megabase that's ~6 ms/tick\n" +
                "of pure overhead finding zero things to remove. Skipping reclaims that for\n" +
                "the steady-state case (stationary at base). Set false to use pure vanilla.");
            // Range 0.1..10 s. Against vanilla's 33 ms cadence, the default of 1 s lets about 30
            // calls in a row be skipped before a forced pass.
            CreateDestroySkipMaxSeconds = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "CreateDestroySkipMaxSeconds", 1.0f,
                new ConfigDescription(
                    "Maximum time to skip CreateDestroyObjects even when nothing has changed.\n" +
                    "Forces a vanilla pass at this cadence so server-pushed ZDOs (creature\n" +
                    "spawns, remote player drops) eventually get instantiated on the client.\n" +
                    "Lower = more responsive to network events, less optimization gain.",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            // Only meaningful with CreateDestroySkipEnabled. The description is a single string.
            CreateDestroyDirtyFlag = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "CreateDestroyDirtyFlag", true,
                "With CreateDestroySkipEnabled: skip the create / destroy pass until an event says the nearby objects changed, instead of comparing a world-wide object count. A real pass still runs at least every CreateDestroySkipMaxSeconds. Off = the old count.");

            // Debug-section bool, default false.
            CreateDestroySkipVerbose = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "CreateDestroySkipVerbose", false,
                "Log a periodic summary of how many CreateDestroyObjects ticks we skipped.");

            // Key WearShortCircuitInvulnerable differs from the field name. The section is 23 -
            // Performance - World Objects.
            WearShortCircuitEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "WearShortCircuitInvulnerable", true,
                "Skip WearNTear.UpdateWear and UpdateCover for invulnerable pieces.\n" +
                "Invulnerable pieces (m_health < 0 or all-Immune damage modifiers)\n" +
                "can't take damage, so vanilla's per-piece wet/roof/support/biome/lava\n" +
                "computation is wasted work — CanBeRemoved() zeros the accumulated\n" +
                "damage at the bottom of the method. At a megabase WearNTearUpdater is\n" +
                "the single largest per-frame cost; this short-circuit reclaims roughly\n" +
                "30 ms/sec. Disable only if a mod conflict requires vanilla behavior.");

            // At the default radius of 15, the square of pinned zones is (2·15+1)² = 961. At the
            // range maximum of 50 it is 101² = 10,201 zones.
            ZoneKeepaliveEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "ZoneKeepaliveEnabled", false,
                "Keep baked zones loaded after you walk out of them, instead of letting\n" +
                "the game unload them and load them again when you come back.\n" +
                "COST: every pinned zone's objects stay in memory and stay live, up to\n" +
                "(2 x ZoneKeepaliveRadius + 1)^2 zones (961 at radius 15) for\n" +
                "ZoneKeepaliveSeconds after you leave. That is more RAM, and the game\n" +
                "keeps working on objects you are no longer near.\n" +
                "TURN ON for a big base or town you walk in and out of all the time,\n" +
                "where re-entering a zone hitches for hundreds of ms while it rebuilds,\n" +
                "and you have memory to spare. Leave off otherwise. Only works on a\n" +
                "client where baking skips object creation (never on a server).");
            // Range 1..50 zones of 64 m each: the default of 15 reaches 960 m and the maximum
            // 3,200 m.
            ZoneKeepaliveRadius = EbmConfigMove.Bind<int>(base.Config,
                "20 - Performance - Loading And Streaming", "ZoneKeepaliveRadius", 15,
                new ConfigDescription(
                    "Max zone-distance from the player to keep baked zones pinned. Beyond\n" +
                    "this radius the zone is released and vanilla destroys its instances.\n" +
                    "Each zone is 64m. Default 15 = 960m radius — wide enough to cover\n" +
                    "Render Limits' extended view (typically +12 zones) so zones at the\n" +
                    "edge of the rendered area don't get destroyed when you walk around\n" +
                    "within town. With ~30 baked zones at a megabase the memory cost is\n" +
                    "bounded by the bake set, not the radius. Raise to 25-50 for very\n" +
                    "wide cities; drop to 5 for stock-vanilla active area.",
                    new AcceptableValueRange<int>(1, 50)));
            // Float range 5..600 s, so a pin lasts from five seconds to ten minutes after the
            // player leaves.
            ZoneKeepaliveSeconds = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "ZoneKeepaliveSeconds", 60f,
                new ConfigDescription(
                    "How long a baked zone stays pinned after the player last had it in\n" +
                    "the keepalive radius. After this, even though it's still tracked,\n" +
                    "the zone is released and vanilla destroys its instances on the next\n" +
                    "CreateDestroyObjects tick. Prevents stale pins from accumulating\n" +
                    "during long travel sessions.",
                    new AcceptableValueRange<float>(5f, 600f)));
            // Debug bool, default false.
            ZoneKeepaliveVerbose = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "ZoneKeepaliveVerbose", false,
                "Log a periodic summary of how many zones are pinned and the refresh /\n" +
                "prune deltas. Useful for tuning the radius when paired with the\n" +
                "TorvaTra profile output.");

            // Turning it off later also resets the slicer, through the handler attached further
            // down.
            DestroyTimeSliceEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "DestroyTimeSliceEnabled", true,
                "Replace ZNetScene.RemoveObjects' single-tick destroy loop with a queued,\n" +
                "time-budgeted version. Vanilla destroys every unearmarked instance in\n" +
                "one frame; at megabase scale with Render Limits expanding the loaded\n" +
                "ring, a single zone-cross can drop 10k+ pieces and produce a 100+ms\n" +
                "frame hitch. Time-slicing spreads the destroys across multiple frames\n" +
                "so the work is paced rather than spiked. Same total CPU cost, far\n" +
                "smoother frame distribution. Disable to use vanilla destroy semantics.");
            // Range 0.5..20 ms. At the default of 3 ms and 60 fps, the queue may take up to 180 ms
            // of each second.
            DestroyTimeSliceBudgetMs = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "DestroyTimeSliceBudgetMs", 3f,
                new ConfigDescription(
                    "Per-frame ms budget for the destroy queue. Higher = drains faster\n" +
                    "but allows bigger spikes; lower = smoother frames but the queue\n" +
                    "takes more wall-clock time to drain. Default 3ms keeps a 10k-piece\n" +
                    "unload at ~5ms peak frame impact and drains in ~3 seconds.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            // Debug bool, default false.
            DestroyTimeSliceVerbose = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "DestroyTimeSliceVerbose", false,
                "Log a periodic summary of destroyed / re-earmark-skipped counts and\n" +
                "current queue depth. Useful for confirming the slicer is draining at\n" +
                "the configured rate and not falling perpetually behind.");

            // Rebuild cadence and slicing are set by SectorMirrorRebuildSeconds and
            // SectorMirrorSlicedRebuild.
            SectorMirrorEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "SectorMirrorEnabled", true,
                "Maintain a per-sector instance-count mirror of ZNetScene.m_instances and\n" +
                "intercept ZNetScene.HaveInstanceInSector with an O(1) dictionary lookup.\n" +
                "Vanilla walks every entry in m_instances (146k+ at megabase) for each\n" +
                "ZoneSystem.UpdateTTL zone check — profile shows ZoneSystem.Update\n" +
                "spiking to 80+ ms/call during in-town movement. The mirror eliminates\n" +
                "that scan. Staleness from instances that move sectors after spawn\n" +
                "(creatures, ships) is corrected by a periodic full rebuild.");
            // Range 0..600 s. With sliced rebuilds on, about 135,000 instances at 8,000 a frame
            // take 17 frames to walk.
            SectorMirrorRebuildSeconds = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "SectorMirrorRebuildSeconds", 60f,
                new ConfigDescription(
                    "How often to rebuild the sector mirror from scratch. The rebuild\n" +
                    "walks m_instances once (cost similar to one vanilla HaveInstanceInSector\n" +
                    "call) and corrects any drift from instances that moved sectors since\n" +
                    "instantiation. Lower = tighter accuracy, slightly more cost; higher =\n" +
                    "longer-lived false positives (zones held alive after their creature\n" +
                    "wandered away). 60s is the default sweet spot. Set 0 to disable rebuilds\n" +
                    "entirely (only safe for fully-static worlds).",
                    new AcceptableValueRange<float>(0f, 600f)));
            // Debug bool, default false.
            SectorMirrorVerbose = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "SectorMirrorVerbose", false,
                "Log a line each time the sector mirror rebuilds, showing tracked ZDO\n" +
                "and sector counts. Useful for verifying the mirror is staying populated.");

            // Bool, default true.
            ArrivalCountsBakedPieces = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "ArrivalCountsBakedPieces", true,
                "When you spawn or teleport into a big build, building pieces that are already drawn by a bake and already solid count as loaded, so the loading screen does not wait for the game to walk through every one of them first. Off = wait as before.");

            // Bool, default false.
            SpreadFirstSightChecks = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "SpreadFirstSightChecks", false,
                "When many new kinds of building piece appear in one frame (login, a big base coming into view), check at most about 4 ms of them per frame; the rest are created as normal pieces and baked a moment later. Lowers the worst login frame.");

            // The count of lights kept on full lighting is set separately by
            // LightBudgetPixelLights further down.
            LightBudgetEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightBudgetEnabled", true,
                "Only the nearest 8 lights on build pieces within 20 m of the camera keep full per-pixel lighting and shadows; every other piece light is vertex-lit with no shadows (a large FPS gain in lit bases; no visible change at a distance). Torches, fires and station lights only; never the sun, players or creatures.");

            // Default off. The distance and size limits come from the two keys that follow.
            FarSmallNoShadows = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "FarSmallNoShadows", false,
                "Baked (instanced) build pieces far from the camera, or small ones, draw without casting a sun shadow. Near pieces keep their shadows; the far ones are still lit and shaded, they only stop throwing a shadow. Cuts the shadow passes in big bases. Off until tested.");
            // Range 10..200 m, measured to a group's nearest point.
            NoShadowBeyondMeters = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "NoShadowBeyondMeters", 40f,
                new ConfigDescription(
                    "With FarSmallNoShadows: a group of baked pieces whose nearest point is farther than this casts no shadow.",
                    new AcceptableValueRange<float>(10f, 200f)));
            // Range 0..5 m of bounds diagonal. Nothing relates it to NoShadowBeyondMeters; the two
            // limits are separate.
            NoShadowSmallerThanMeters = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "NoShadowSmallerThanMeters", 1f,
                new ConfigDescription(
                    "With FarSmallNoShadows: a baked piece whose mesh is smaller than this (bounds diagonal, metres) casts no shadow at any distance. 0 = size never matters.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // Bool, default true.
            InstancedFollowChecksEveryFrame = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedFollowChecksEveryFrame", true,
                "Baked (instanced) groups ask every frame, for every part, whether their source renderer or material changed (each check acts at most once a second). Off: asked once a second per group instead. On = as before.");
            // Bool, default true.
            InstancedOtherCameraRedraw = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedOtherCameraRedraw", true,
                "Baked (instanced) groups out of the main view are drawn again for other game / reflection cameras that see them (live map, water reflections). Off: only the main view and roof groups draw. On = as before.");
            // Range 0..128 m. A 16 m cell splits a 64 m zone into 4 × 4 = 16 cells, and a 64 m
            // cell gives one per zone.
            InstancedCellSizeMeters = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedCellSizeMeters", 0f,
                new ConfigDescription(
                    "Baked (instanced) groups are drawn in runs of nearby pieces, one draw per cell of this size (metres) with its own bounds, so the camera and each sun-shadow cascade skip the cells they cannot see. Same look; more draw calls, fewer triangles. 0 = one bounds per group (as before). Applies live (on each group's next re-split).",
                    new AcceptableValueRange<float>(0f, 128f)));
            // Bool, default false.
            InstancedCellLod = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedCellLod", false,
                "Baked (instanced) pieces use the prefab's own LOD meshes by distance, per cell run, at the same switch points the game's LODGroup uses for a live piece (and are not drawn where the game would cull the piece). Off = the full mesh at every distance (EBM's zone-wide far mesh as before).");
            // Bool, default false.
            InstancedPiecesDrawLate = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedPiecesDrawLate", false,
                "Baked building pieces drawn by EBM's instanced path are drawn just after the terrain and rocks instead of before them, so the parts of them hidden behind hills and rocks are not shaded for nothing. Uses copies of the materials (the game's own are not changed); same look. Applies at once. Default off.");

            // Bool, default false.
            InstancedShadowProxies = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedShadowProxies", false,
                "Baked (instanced) pieces cast their sun shadow from one LOD lower than they draw (the lowest when there is none lower), in a separate shadow-only draw. Off = every draw casts its own shadow (as before).");

            // Its handler directly below restores rocks when the key is turned off.
            BakeIntactRocks = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "BakeIntactRocks", true,
                "Undamaged fractured rocks (rock formations you can mine) share one mesh per kind instead of a copy each, and far away draw a simplified version (EBM's own simplifier; needs no other mod). The first hit on a rock gives it back the game's own mesh. Colliders are never changed. Off = vanilla rocks.");
            // Attached right after the bind and reacting to one direction only.
            BakeIntactRocks.SettingChanged += (_, __) =>
            {
                // Only turning it off acts, restoring every rock. Turning it on triggers nothing
                // here.
                if (!BakeIntactRocks.Value) IntactRockLod.RestoreAll();
            };
            // The handler for DestroyTimeSliceEnabled, bound much earlier, is attached here. Any
            // point before End works, because SettingChanged only fires on later edits.
            DestroyTimeSliceEnabled.SettingChanged += (_, __) =>
            {
                // Only turning time-slicing off resets the slicer; turning it on triggers nothing
                // here.
                if (!DestroyTimeSliceEnabled.Value) DestroyTimeSlicer.Reset();
            };
            // Range 0.05..0.99, a fraction of screen height.
            IntactRockLod1ScreenHeight = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IntactRockLod1ScreenHeight", 0.8f,
                new ConfigDescription(
                    "Screen height (0..1, before the game's LOD bias) below which an undamaged rock draws its simplified version. Higher = it switches sooner.",
                    new AcceptableValueRange<float>(0.05f, 0.99f)));
            // Int range 4..256 cells along the rock's longest side.
            IntactRockLod1CellsAcross = EbmConfigMove.Bind<int>(base.Config,
                "24 - Performance - GPU Drawing", "IntactRockLod1CellsAcross", 16,
                new ConfigDescription(
                    "Detail of the simplified far rock: grid cells across the rock's longest side (16 = about 1.7 m cells on a big mountain rock). Higher = closer to the full mesh, more triangles.",
                    new AcceptableValueRange<int>(4, 256)));

            // Section comes from ShadersSection, shared with five other keys in this method, so
            // changing that value moves all six. A handler further down rechecks shader ownership
            // when it flips.
            IndirectRenderer = EbmConfigMove.Bind<bool>(base.Config,
                ShadersSection, "IndirectRenderer", true,
                "EBM's GPU-driven drawing of baked pieces, trees and rocks, with EBM's own copies of the game's shaders (vegetation, rock, piece, grass, and the lava / creature ones below). Off = EBM's shader copies are not used at all; the game's shaders (or another mod's) draw everything. "
                + "Baked pieces (and baked trees / rocks) are drawn GPU-driven: every loaded zone's instances in one buffer, culled per instance on the GPU for the camera and the sun's shadows (the prefab's own LOD levels as vanilla picks them), one draw per mesh and material for the whole area instead of one per zone. "
                + "Needs the ebm_indirect bundle next to the DLL; anything it cannot draw (snow / dry-under-roof ranges, a shader with no variant) stays on the instanced path. "
                + "On by default (1.2.263); a graphics card that cannot run it falls back to the normal path by itself, with one Warning line. Off = as before.");

            // Bool, default true.
            IndirectCullGrouped = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCullGrouped", true,
                "With IndirectRenderer on: the GPU cull counts each thread group's visible instances per batch together and writes the shared counter once per batch, instead of once per visible instance (busy batches no longer queue on one counter). Same instances drawn. Off = as before.");

            // The ConfigEntry itself is passed, not its Value. Compare AsyncLog right after, whose
            // Value is read only once.
            EasyBakeLog.SetCensusKey(EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging", "PerfCensus", false,
                "Debug only: EBM measures its own per-frame costs (phase timers, 30 s census lines, " +
                "counter readbacks) and writes its Debug lines. Costs a little every frame. Off for " +
                "players; the test rig turns it on for census runs. The log level no longer switches this."));
            // Only the Value is passed, once, at start-up, and no handler is kept. The quit
            // handler at the top pairs this with StopAsync.
            EasyBakeLog.StartAsync(EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "AsyncLog", false,
                "EBM writes its log lines from a background thread, so the game never waits on the log file or the console. "
                + "Errors are still written at once. Takes effect at the next game start. Off (the default) = each line is written when it is made, as before.").Value);

            // Range 1..4. At 2, a caster 50 m away in the far cascades casts with the level picked
            // for 100 m.
            IndirectCoarseCasters = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoarseCasters", 2f,
                new ConfigDescription(
                    "With IndirectRenderer on: in the far sun-shadow cascades (the 3rd and 4th) each tree, rock or piece with LOD levels casts its shadow with the level the camera would pick at this many times its distance, so far shadows use the lighter meshes (a shadow 40+ m away keeps its shape at shadow-map resolution). The near cascades and everything you see keep the exact level. 1 = off (as before).",
                    new AcceptableValueRange<float>(1f, 4f)));

            // Bool, default false.
            IndirectLodPerInstance = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectLodPerInstance", false,
                "With IndirectRenderer on: the LOD level window travels with each instance instead of splitting batches by it, so one mesh + material is one batch whatever its LOD setup (fewer draws and command-buffer entries). Takes effect for batches made after it changes (a zone reload). Same pieces drawn at the same distances. Off = as before.");

            // Bool, default true.
            IndirectOneCullPass = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectOneCullPass", true,
                "With IndirectRenderer on: one GPU cull pass a frame reads every instance once for the camera, the sun, the point / spot lights and up to 4 other cameras (reflections, sky depth, water), instead of a separate pass for the lights and for each other camera. A camera that moved after the main cull still gets its own pass. Same instances drawn. Off = as before.");

            // Bool, default true.
            IndirectOtherCameraLayerCull = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectOtherCameraLayerCull", true,
                "With IndirectRenderer on: another camera (a water mirror, a reflection) that sets its own per-layer cull distances (Unity's layerCullDistances, spherical) gets EBM's baked pieces, rocks and plants cut at those distances too, the way Unity already cuts its own objects for that camera. Vedr's mirror: props and build pieces past its \"Mirror prop distance\" (200 m) leave the reflection for both kinds alike; raise that Vedr key to keep more. The main camera, shadows and cameras without such distances are unchanged. Off = as before.");

            // Several keys below name this one as their prerequisite.
            IndirectCascadeShadows = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCascadeShadows", true,
                "With IndirectRenderer on: each sun shadow cascade draws only the baked casters that can reach it (a per-cascade GPU cull, drawn from the light's own command buffers), instead of one list drawn into every cascade. Off = as before.");

            // Bool, default false.
            IndirectShadowReceiverCull = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectShadowReceiverCull", false,
                "With IndirectCascadeShadows on: a baked caster is drawn into a sun cascade only when its shadow can land on a surface the camera sees (a map of the visible ground per cascade, built from the camera's depth). Never drops on doubt: held off for a frame when the camera or sun moved too far. Off = as before.");

            // Needs both IndirectCascadeShadows and IndirectShadowSameFrame. Its two margins and
            // verify twin follow.
            IndirectCasterReceiverCull = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCasterReceiverCull", false,
                "With IndirectCascadeShadows and IndirectShadowSameFrame on: a baked caster (tree, rock, piece) is not drawn into a sun shadow cascade when its shadow could only fall on things the camera cannot see there (for example trees behind a hill or past the visible ground). Uses EBM's own cascade areas made larger by the margins below, so it only ever keeps more. Off = as before.");
            // Debug twin of the cull above; it sits in 90 - Debugging, default false.
            IndirectCasterReceiverCullVerify = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectCasterReceiverCullVerify", false,
                "Test twin of IndirectCasterReceiverCull: the test runs and is counted in the Debug log, but nothing is hidden; each caster it would hide is re-tested with cascade areas 1.5 times larger (\"WIDE MAP KEEPS\" counts the ones that would then stay). Off = no test.");
            // Range 0..50 m of added radius.
            IndirectCasterReceiverCullMarginM = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCasterReceiverCullMarginM", 2f,
                new ConfigDescription(
                    "With IndirectCasterReceiverCull: metres added to every cascade area's radius before the test (larger = keeps more casters).",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Range 0..100 %. The metre and percent margins are bound separately and combined
            // elsewhere.
            IndirectCasterReceiverCullMarginPct = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCasterReceiverCullMarginPct", 10f,
                new ConfigDescription(
                    "With IndirectCasterReceiverCull: percent added to every cascade area's radius before the test (larger = keeps more casters).",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Bool, default true.
            IndirectShadowSameFrame = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectShadowSameFrame", true,
                "With IndirectCascadeShadows on: the sun cascade casters are culled inside this frame's shadow pass, with Unity's own cascade spheres and a receiver map from this frame's depth (no one-frame lag). Off = the 1.2.208 cascade test in the Update cull.");

            // Bool, default true.
            IndirectShadowPlaceholders = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectShadowPlaceholders", true,
                "With IndirectCascadeShadows on: one empty shadow draw a frame (and one per shadowed point / spot light) so Unity never skips a shadow pass that only EBM's baked casters fill. Off = as 1.2.210.");

            // Range 0..8 texels.
            IndirectShadowSizeCut = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectShadowSizeCut", 2f,
                new ConfigDescription(
                    "With IndirectCascadeShadows on: a baked caster smaller than this many texels of a sun cascade's shadow map is not drawn into that cascade (it would be a speck). 0 = off.",
                    new AcceptableValueRange<float>(0f, 8f)));

            // First of the grass keys in section 22. The keys after it up to GrassFarSwayStop
            // depend on it.
            IndirectGrass = EbmConfigMove.Bind<bool>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "IndirectGrass", true,
                "Grass is drawn by EBM on the graphics card: the blades of each patch are kept in GPU memory, the fade and view test of the game run on the GPU, and each kind of grass is one draw (the same grass). Off = the game draws grass, one draw per patch.");
            // Range 0.1..4 ms a frame.
            IndirectGrassUploadMs = EbmConfigMove.Bind<float>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "IndirectGrassUploadMs", 0.5f,
                new ConfigDescription(
                    "With IndirectGrass on: milliseconds a frame for sending new or changed grass patches to the GPU (the rest wait a frame).",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            // Bool, default true.
            IndirectGrassFadeCarry = EbmConfigMove.Bind<bool>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "IndirectGrassFadeCarry", true,
                "With IndirectGrass on: grass that is rebuilt where you can see it (snow trails, terrain edits) carries on from what was drawn instead of fading in again, and never goes blank for a frame. Off = every rebuilt patch fades in from nothing, as the game does.");
            // Its verify twin in 90 - Debugging follows.
            IndirectGrassStepGate = EbmConfigMove.Bind<bool>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "IndirectGrassStepGate", true,
                "With IndirectGrass on: a footstep in deep snow (or any paint-only ground change) that cannot change any grass does not rebuild the grass around it. Grass still disappears at once where a trail really clears it. Off = every step rebuilds, as the game does.");
            // Test switch, default false.
            IndirectGrassStepGateVerify = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "IndirectGrassStepGateVerify", false,
                "Testing aid: the step gate skips nothing; instead the grass it would have skipped is rebuilt and compared blade for blade (Debug census line: 'differed' must stay 0).");
            // 8 MB of pool divided by 64 KB lists is 128 lists at most.
            IndirectGrassArrayRecycle = EbmConfigMove.Bind<bool>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "IndirectGrassArrayRecycle", true,
                "With IndirectGrass on: grass patches whose blades are already on the graphics card give their 64 KB lists to a small pool (8 MB at most, trims itself) that new patches reuse, so walking makes less garbage. Turning EBM grass off afterwards rebuilds all grass once.");
            // Range 0..32 m. A 16 m patch covers 16²/8² = 4 times the area of the game's 8 m
            // patch.
            GrassPatchSize = EbmConfigMove.Bind<float>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "GrassPatchSize", 16f,
                new ConfigDescription(
                    "0 = the game's 8 m. Bigger grass patches mean fewer patches to build and draw; the blade count per patch is raised so the density stays. Visible: blades sit in different places, very dense kinds can thin out (1023 blades per patch at most), each snow step or terrain edit rebuilds a bigger patch, and the distance fade moves in coarser steps. Rebuilds all grass once when changed.",
                    new AcceptableValueRange<float>(0f, 32f)));
            // Range 0..200 m.
            GrassFarSwayStop = EbmConfigMove.Bind<float>(base.Config, "22 - Performance - Grass, Stands And Signs",
                "GrassFarSwayStop", 40f,
                new ConfigDescription(
                    "0 = off. With IndirectGrass on: grass further than this many metres stops swaying in the wind (eases out over the last 4 m). Visible: distant grass stands still. Saves graphics-card work only.",
                    new AcceptableValueRange<float>(0f, 200f)));

            // The coverage keys that follow refine this one.
            IndirectCoverage = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoverage", true,
                "With IndirectRenderer on: LIVE trees, rocks, bushes and pickables in loaded zones (the ones EBM does not bake) are drawn through the same GPU-driven batches; the objects stay real, only their renderers are hidden while covered ([ghost]). Off = they draw as vanilla.");
            // Bool, default true.
            IndirectCoverageDisableRenderers = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoverageDisableRenderers", true,
                "1.2.210: with IndirectCoverage, the renderers EBM covers are switched off (enabled = false), which takes them out of Unity's per-frame culling walk, instead of only hidden (forceRenderingOff, still culled every frame). Anything that turns a covered renderer back on hands that object back to vanilla. Off until the A/B proves it.");
            // Bool, default true.
            IndirectSparseUpload = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSparseUpload", true,
                "1.2.210: the GPU instance buffers get only the slots that changed (runs split at gaps), never the whole span between the lowest and highest change (a piece built in a reused low slot could send tens of MB in one frame). Read live.");
            // Bool, default true.
            IndirectStableLayout = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectStableLayout", true,
                "1.2.210: each batch keeps its own visible range; one that outgrows it moves alone (only its draws re-bind) and a new batch takes a free row, instead of a full relayout that re-binds every draw and re-records every shadow command buffer. Read live (a flip relayouts once).");
            // Bool, default true.
            IndirectCasterCpuCull = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCasterCpuCull", true,
                "1.2.210: with IndirectCascadeShadows, each sun cascade and each point / spot light records only the batches whose zone cells can reach it (CPU cell cull, same frame, so nothing pops), in material order, and re-records only when it gains a batch or a quarter of its list went stale. Off = every batch into every caster buffer (1.2.209). Read live.");
            // Debug test tool, default false.
            IndirectVertexDebug = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectVertexDebug", false,
                "1.2.243, a test tool: EBM's piece and rock shaders paint a bad vertex a solid colour. Orange index, red input, magenta matrix, yellow world position, white clip, cyan w. Leave off to play.");
            // Bool, default true.
            IndirectCascadeEmptySkip = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCascadeEmptySkip", true,
                "1.2.242: a sun cascade stops recording a batch that drew nothing for 2 s, standing still. It returns as soon as the GPU counts an instance for it, or the camera moves. On by default since 1.2.263: less work per frame.");
            // Bool, default true; pairs with IndirectFusedCells below.
            IndirectCellsJob = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCellsJob", true,
                "1.2.241: the CPU cell cull (with IndirectFusedCells) walks the cells on Unity's worker threads, the game thread waiting and helping. Same answer; it helps while moving and loading, when the cull cannot reuse last frame. Off until measured.");
            // Bool, default true.
            IndirectSettledWalk = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSettledWalk", true,
                "Baked groups are walked only when something changed (a zone loads or unloads, a piece changes, snow or rain state changes), instead of every group every frame. Same draws. On by default since 1.2.263: less work per frame.");
            // Bool, default true.
            IndirectCameraEmptySkip = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCameraEmptySkip", true,
                "While standing still, the camera stops submitting a batch the GPU has drawn nothing of for 2 s. It returns when the GPU counts an instance for it, or when the camera moves or a piece changes. On by default since 1.2.263: less work per frame.");
            // Bool, default true.
            IndirectDrawParamsCache = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectDrawParamsCache", true,
                "1.2.241: each indirect batch keeps its draw settings between frames instead of filling them again. Same draws. On by default since 1.2.263: less work per frame.");
            // Bool, default true; the cells-job and per-cell-reuse keys name it.
            IndirectFusedCells = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectFusedCells", true,
                "1.2.213: the CPU cell cull judges the camera, the sun volume, the sun cascades, the point / spot lights and their cube faces in ONE walk over the cells (each cell and entry tested once), instead of one walk per kind; empty cells are dropped every few seconds after a zone unloads. Same verdicts. Read live; off = as 1.2.212.");
            // Bool, default true.
            IndirectCachedAlive = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCachedAlive", true,
                "1.2.213: whether a batch's mesh / material still exists (another mod can destroy them) is asked once a frame per batch and per piece set, not again in every per-frame loop. Read live; off = as 1.2.212.");
            // Its relaxed variant follows and only applies with this on.
            IndirectLocalDirtyScan = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectLocalDirtyScan", true,
                "Point and spot light shadows: a light does not re-check every baked group each frame when nothing it depends on changed since the last check (the same groups get the same shadows; only the repeated check is skipped). Off = as before.");
            // Bool, default true.
            IndirectLocalDirtyScanRelaxed = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectLocalDirtyScanRelaxed", true,
                "With IndirectLocalDirtyScan on: a torch whose light flickers (moves a little every frame) still counts as unchanged while the shadow check already reused last frame's result for it, so its shadows keep their list. Off = any light movement re-checks.");
            // Bool, default true.
            IndirectLocalSteady = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectLocalSteady", true,
                "1.2.213: a point / spot light's caster buffers stay attached for a moment when the light drops out of EBM's list for a frame, and a buffer is re-recorded only when ITS list gained a batch, a quarter went stale, or one of its own batches moved (not every buffer whenever any batch got its first instance). Read live; off = as 1.2.212.");
            // Bool, default true.
            IndirectLightsSwept = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectLightsSwept", true,
                "Point and spot lights are checked for shadows a slice of the list per frame, and only the ones that can cast are checked every frame. Off: every light every frame. A light gaining shadows may start up to 0.2 s later, inside its fade-in.");
            // Bool, default true.
            IndirectCascadeTightStride = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCascadeTightStride", true,
                "The sun cascade caster buffers are sized to the space in use instead of the next power of two, so less is copied on the GPU each frame. Off: the old size.");
            // Bool, default false.
            IndirectMergedCasters = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectMergedCasters", false,
                "Opaque baked batches that share a mesh and differ only in material cast the same shadow, so they are drawn as ONE shadow caster per sun cascade and per point / spot light instead of one per material: fewer shadow draw calls, the same shadows. Alpha-tested, wind and ripple materials keep their own caster. Off: one caster per material, as before.");
            // Bool, default true.
            IndirectSyncCleanup = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSyncCleanup", true,
                "A group that changed compares its instances in place and only looks up the ones that moved, and its lists are sized once. Same result with less work and less garbage while zones load. Off: the old way.");
            // Bool, default true.
            IndirectStagedSync = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectStagedSync", true,
                "A big group joining the GPU-driven path for the first time (256+ instance slots) is prepared on a worker thread, filled at most 2 ms a frame, and switched over in one frame. Until then it draws the old instanced way, so a zone loading no longer stalls one frame. Off: registered whole on the frame it appears.");
            // Bool, default true.
            IndirectPointFaces = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectPointFaces", true,
                "1.2.210: a point light's indirect casters are recorded per cube face (six buffers, each only the batches that face can see) with the shadow caster depth bias, instead of every caster into all six faces. Read live.");
            // Still bound so the key stays in the config file, default false; its own text says it
            // has no effect.
            IndirectExactCascadeSpheres = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectExactCascadeSpheres", false,
                "1.2.224: NO EFFECT (the GPU capture was removed: its shadow-pass write corrupted piece geometry). 1.2.210 ([seasons] G5): the per-cascade caster cull uses Unity's own shadow split spheres (captured on the GPU each frame, grown by the camera's move since) instead of EBM's estimate (camera slices x 1.25 + 2 m), so fewer casters go into each cascade. Read live; off = the estimate.");
            // Bool, default false.
            IndirectCoverageDisablePrefabs = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoverageDisablePrefabs", false,
                "1.2.210 ([ghost] step 2): with IndirectCoverage, the prefab parts coverage draws anyway are switched off once on the PREFAB, so every copy is born out of Unity's culling (no per-copy switch). A copy coverage does not draw (placement ghost, refused, baked) gets its parts switched back on at once; coverage or this key off switches every prefab part back on. Off until the A/B (none / IndirectCoverageDisableRenderers / this) proves it.");
            // Bool, default true. The LOD-levels key that follows depends on it.
            IndirectCoverageReach = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoverageReach", true,
                "1.2.214 ([ghost] P2): with IndirectCoverage, a covered object the camera is past the last LOD level of (where it is drawn no more) gives its GPU slots back and stays hidden, and takes them again before it can be seen (re-checked every 8 m of camera movement, by 64 m cell). Objects with no LOD end are never parked. Same picture, fewer instances to cull. Off until the A/B; live through ebm_opt.");
            // Bool, default true.
            IndirectCoverageLodLevels = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoverageLodLevels", true,
                "1.2.218 ([ghost] P3): with IndirectCoverageReach, a covered object holds GPU slots only for the LOD level(s) the camera is near (each level is added back before the camera can reach its distance), instead of every level at once. Same picture, fewer instances to cull. Off until the A/B; live through ebm_opt.");
            // Bool, default true.
            IndirectCoverageLocationProps = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCoverageLocationProps", true,
                "1.2.216 ([ghost]): with IndirectCoverage, static LOCATION props (dvergr town crates, tables, beams, goblin roofs and fences, pillars, statues: network objects that are not player pieces) are drawn through the indirect batches too, when nothing can change their look (no creature, Animator, light or fire, door, container, portal, ship, cart, stand, spawner, terrain or moving body). Off until the census proves it; then default on. Live through ebm_opt.");
            // In section 25 - Performance - Far View, default false.
            FarBuildingsChangedZonesOnly = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarBuildingsChangedZonesOnly", false,
                "1.2.216 ([ghost]): the far-buildings digest scans a zone again only when its object count changed since its last scan (a piece placed, removed, received or unloaded), plus a safety rescan every 60 s, instead of rescanning every loaded zone round-robin (~1,400 a second in a big town). Same far buildings. Off until the A/B; live through ebm_opt.");
            // Bool, default true.
            IndirectGpuGrow = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectGpuGrow", true,
                "1.2.213: when the instance buffers grow, the old contents are copied on the GPU and only the changed slots are sent, instead of every slot again from the CPU (tens of MB in one frame at a town). Read live; needs the 1.2.213 bundle (an older bundle uses the CPU path).");
            // Bool, default true.
            IndirectCompactSlots = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCompactSlots", true,
                "1.2.213: freed instance slots are reused lowest first and the free top is trimmed, so the GPU cull runs over fewer slots after objects are handed back. Read live.");
            // Bool, default true.
            IndirectCellFastSkip = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCellFastSkip", true,
                "1.2.214: in the CPU cell walk, an entry whose batch is already marked in every view it could add to is skipped before its distance tests, and a cell wholly inside a camera view skips its entries' plane tests. Exact (the same draws). Read live.");
            // At 8,000 instances a frame, about 135,000 take 17 frames, against one frame
            // unsliced.
            SectorMirrorSlicedRebuild = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "SectorMirrorSlicedRebuild", true,
                "1.2.225 ([ghost]): the once-a-minute sector mirror rebuild walks the instances 8,000 a frame into staging tables and swaps them in at the end, instead of all ~135k in one frame (a ~115 ms hitch every minute in a big town). Same mirror; live through ebm_opt.");
            // Debug census bool, default false.
            LodLevelCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "LodLevelCensus", false,
                "1.2.333: with Debug logging, every 30 s a [LodCensus] line: EBM's shadow-casting baked groups and covered objects by how many LOD levels their prefab has x camera distance, plus the top single-LOD meshes by triangles (the Ashlands caster design). Off = nothing runs.");
            // Debug census bool, default false.
            PhysicsCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "PhysicsCensus", false,
                "1.2.222 ([ghost]): with Debug logging, ONE scene search of rigidbodies, ZSyncTransforms and colliders, 60 s after the local player spawns; logs the counts and the cost of that one frame. Never repeats. Off for clean perf runs.");
            // Debug check bool, default false.
            IndirectIntegrityCheck = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectIntegrityCheck", false,
                "1.2.226 ([visual], the stretch hunt): the GPU indirect args (every 1 s) and instance matrices (8,192 slots a second, rolling) are read back and compared with what EBM uploaded; a mismatch logs an Error with the frame. Default on until the stretch is closed.");
            // Debug count bool, default false.
            IndirectCascadeCounts = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectCascadeCounts", false,
                "1.2.244: with Debug logging, the [Cascades] line: what each sun cascade really draws, read back from the GPU twice a second.");
            // Bool, default true.
            FarBuildingsQuietPolling = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarBuildingsQuietPolling", true,
                "1.2.249: Far buildings checks its zones for changes about once a second instead of about ten times, spreads its 60 s safety rescans out, and checks for a zone hand-off four times a second instead of every frame. A changed far zone shows up to about a second later. Off: as before.");
            // Bool, default true.
            FarMeshReadNoRawFlags = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarMeshReadNoRawFlags", true,
                "Far buildings read non-readable prefab meshes from the GPU once. On: the read leaves those shared meshes' buffer targets as they are. Off: it sets the Raw flag on them first, as before (a test toggle).");

            // Bool, default false.
            LateJoinFromZdo = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "LateJoinFromZdo", false,
                "1.2.253: a piece missing from its zone's bake joins the zone's instanced group straight from its ZDO, with no object made and destroyed. Anything the ZDO cannot answer for is created as before. Off = create, join, convert as before.");

            // Debug census bool; BakeVerifyCoverage below needs it.
            BakeCoverageCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "BakeCoverageCensus", false,
                "Debug census every 30 s, changes nothing: for each loaded baked zone, how many building pieces the bake draws, how many draw themselves, how many draw twice and how many draw at all nowhere (and how many of those are in view), with examples and the reason.");

            // Only acts with BakeCoverageCensus on. Default false.
            BakeVerifyCoverage = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "BakeVerifyCoverage", false,
                "Needs BakeCoverageCensus. A piece the census finds drawn twice, or drawn by nobody, is checked again 2 s later and, if still so, fixed the way EBM already does it (its renderers hidden or given back, a skipped piece handed back to the game). Each fix is logged. Off: counted only.");

            // Bool, default false.
            BakeFollowChanges = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "BakeFollowChanges", false,
                "A building piece the bake draws in its place is watched for changes to its saved data (paint or edits from other mods, a move), about once a second; a change the bake cannot show hands the piece back to draw itself. Off: only health and the existing hooks are followed.");

            // Bool, default true.
            RemoteZoneValidation = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "RemoteZoneValidation", true,
                "1.2.253: a cached zone is checked against the world only when no new object has arrived for its sector for 30 s and you are within one zone; a zone with at least 25 % (and 50) of its pieces gone rebakes fresh once. Off = the quiet-time rule.");

            // StreamPacerMovingCap further down takes over from this floor while it is on.
            StreamPacerVanillaFloor = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerVanillaFloor", true,
                "1.2.253: while you move, the create pacer's floor is vanilla's rate (per second, not per frame) plus a share of the frame's measured headroom. Standing still is unchanged. Off = the old floor.");

            // SaveSerializeOffThread and SaveSliced below build on this key.
            SaveOffThread = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "SaveOffThread", true,
                "1.2.253: bake cache files are written on a background thread, to a temporary file that then replaces the old one, at most once per 30 s per zone while it is active. Off = written on the main thread as before.");

            // Bool, default true.
            ShareAwakePropertyBlock = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "ShareAwakePropertyBlock", true,
                "1.2.257: every building piece shares the one material property block the game makes for it when it loads and never uses, instead of a new one each. No visible effect. Off = one each, as the game does.");

            // Only applies with SaveOffThread on.
            SaveSerializeOffThread = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "SaveSerializeOffThread", true,
                "1.2.256: with SaveOffThread on, a zone's cache file is also put together on the background thread, from a copy already held, so saving makes no long frame. No visible effect. Off = put together on the main thread.");

            // Needs both SaveOffThread and SaveSerializeOffThread, and uses SaveSliceBudgetMs
            // further down.
            SaveSliced = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "SaveSliced", false,
                "1.2.361: with SaveOffThread and SaveSerializeOffThread on, a freshly baked zone's cache save reads its combined meshes one batch per step over the next frames, within 'SaveSliceBudgetMs' a frame, instead of all at once in the bake frame. No visible effect: the zone draws from its bake the whole time; only the file lands a little later. Off = the whole save in one frame, as before.");
            // Bool, default false.
            BakeGateSliced = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "BakeGateSliced", false,
                "1.2.361 (default off since 1.2.366): the check before a zone bakes (does any piece still wait for its material variation swap?) walks at most about 1 ms of pieces a frame and remembers a zone it found clear, instead of walking every piece of the zone on every frame the zone is due. No visible effect; a large zone's bake may start a few frames later. Off = the whole walk each time, as before.");
            // Bool, default false.
            IndirectCullBindCache = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCullBindCache", false,
                "The indirect cull binds its buffers to the compute shader only when one of them changed, instead of every frame. Same picture; it only skips work. Applies live.");
            // Bool, default false.
            IndirectCascadeScanReuse = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCascadeScanReuse", false,
                "The shadow-cascade record skips its per-frame check of every batch while nothing it depends on changed (same camera cell verdict, no object placed or removed, no new empty-cascade sample). Same shadows; it only skips work. Applies live.");
            // Bool, default false.
            CascadeAppendOnGain = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "CascadeAppendOnGain", false,
                "1.2.372: when a newly baked batch starts casting sun shadows (a zone streaming in), its draws are appended to the four cascade shadow buffers instead of all four buffers being cleared and re-recorded (one draw per caster batch per cascade, about 1.5 ms a frame while a town streams in). The buffers are still fully re-recorded when the layout, the light or the cascade count changes, when a quarter of a cascade's batches went stale, or when the appended rows exceed a quarter of the recorded ones. No visible effect: the new batch's shadow appears in the same frame either way. Off = clear and re-record on every gain, as before.");

            // Int range 0..2, with one mode per value and 0 as the default.
            IndirectCameraDrawSort = EbmConfigMove.Bind<int>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCameraDrawSort", 0,
                new ConfigDescription(
                    "1.2.376: the order of the baked batches' camera draws. 0 = as before (the order the batches were made, each with its own bounds). 1 = solid batches are submitted grouped by shader and material. 2 = 1, and the solid batches also share one bounds box so the engine keeps equal materials together (fewer render-state switches per frame). No visible effect: transparent batches keep their order, shadows are unchanged.",
                    new AcceptableValueRange<int>(0, 2)));

            // Bool, default true. Its scan budget follows.
            ZdoFirstBake = EbmConfigMove.Bind<bool>(base.Config, "26 - Performance - Bakes And Cache", "ZdoFirstBake", true,
                "A zone with no saved bake is built from its ZDOs on the first visit and attached like a saved bake, so most of its pieces are not created live, held and converted. Pieces it cannot draw that way stay live. While you are in the area the zone's full cache file is built from its ZDOs in the background, so later visits load it from the cache. It also runs with [Cache] PersistToDisk off (no file is written then). Can be switched while playing. Off = every piece of a zone with no saved bake is created first and the zone is baked from the live pieces.");
            // Range 0..50 ms, default 0.
            ZdoFirstBakeBudgetMs = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache", "ZdoFirstBakeBudgetMs", 0f,
                new ConfigDescription(
                    "1.2.371: with ZdoFirstBake on, main-thread milliseconds a frame for the ZDO scans (scaled by the performance profile; shared by all zones being scanned; at least one ZDO a frame). A zone a creation reaches before its scan lands is attached at once with what is classified so far, and the scan keeps filling it. Not sliced in the loading screen. 0 = the whole zone in one frame (1.2.370).",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Range 0.5..20 ms. There is no zero, so sliced saves always get some budget.
            SaveSliceBudgetMs = EbmConfigMove.Bind<float>(base.Config, "26 - Performance - Bakes And Cache", "SaveSliceBudgetMs", 2f,
                new ConfigDescription(
                    "1.2.361: main-thread milliseconds a frame for sliced cache saves (scaled by the performance profile). At least one step runs each frame, so a save always finishes; a single very large batch is one step.",
                    new AcceptableValueRange<float>(0.5f, 20f)));

            // Bool, default true.
            FarHandoffCountsSkipped = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarHandoffCountsSkipped", true,
                "1.2.256: when a zone loads, its far copy lets go as soon as every building there is drawn, counting pieces EBM draws without creating them. Off: on a server those zones keep the far copy on top for up to 10 s.");
            // Bool, default true.
            IndirectCrashFallback = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCrashFallback", true,
                "1.2.256: if the game crashed in the graphics driver while the GPU-driven renderer was starting, the next session alone uses the older drawing path and logs a warning; the one after tries again. Your settings are not changed. A killed game does not count.");

            // In 09 - Disk Cache, default true.
            CacheSeparateRoleFolders = EbmConfigMove.Bind<bool>(base.Config,
                "09 - Disk Cache", "SeparateRoleFolders", true,
                "1.2.255: a world's saved zones are kept apart when you host it or play it alone and when you join it as a client, because what each sees can differ. Off = one folder for both.");
            // Bool, default true.
            CacheLowGarbage = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "CacheLowGarbage", true,
                "1.2.255: cache saves and far cache file work make far less temporary memory. No visible effect; the files are byte for byte the same. Off = as before.");
            // Bool, default true.
            CacheRejectChangedPrefabs = EbmConfigMove.Bind<bool>(base.Config,
                "09 - Disk Cache", "RejectChangedPrefabs", true,
                "1.2.255: a saved zone is rebuilt once if a building model it was baked from changed (a mod or game update, a moved pivot). Off = the old model keeps drawing until ebm_rebake.");
            // Bool, default true.
            CacheEmptyZoneDropsCache = EbmConfigMove.Bind<bool>(base.Config,
                "09 - Disk Cache", "EmptyZoneDropsCache", true,
                "1.2.255: the saved bake of a fully demolished zone is removed once the zone is known to be delivered and empty. Off = it stays and can reappear.");
            // Bool, default true.
            CacheKeepOtherSettings = EbmConfigMove.Bind<bool>(base.Config,
                "09 - Disk Cache", "KeepOtherSettings", true,
                "1.2.255: saved zones baked under other settings stay on disk, unused, until that zone bakes again. Off = they are deleted at load.");
            // Default false. PreloadNearOnly a few lines below is a separate key in the same
            // section.
            CachePreloadSlim = EbmConfigMove.Bind<bool>(base.Config,
                "09 - Disk Cache", "PreloadSlim", false,
                "1.2.389: a saved zone is held in memory only while it is needed. Once a zone is built, its saved copy leaves memory as soon as its file holds the same bake; zones not built yet are held near you only; a zone you reach sooner than that (a teleport) is read from its file right then, so it does not rebuild. Saves RAM (the saved zones of the whole world were held before). Can be switched while playing. Off = every saved zone of the world is held, as before.");
            // Key ZdoCombineIdleRelease differs from the field name; section 26.
            CacheZdoCombineIdleRelease = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "ZdoCombineIdleRelease", false,
                "1.2.389: the first-visit bake ([Cache] ZdoFirstBake) keeps a copy of each building model it has combined. With this on, those copies are freed after a minute without use and read again when a zone next needs them. Saves RAM; the first zone built after a quiet minute reads its models again. Can be switched while playing. Off = the copies stay until you leave the world.");
            // Bool, default false.
            CachePreloadNearOnly = EbmConfigMove.Bind<bool>(base.Config,
                "09 - Disk Cache", "PreloadNearOnly", false,
                "1.2.255: only saved zones near you are held in memory, which saves RAM. A far zone reached quickly, as by teleport, may rebuild from its live pieces that visit. Off = every saved zone of the world is loaded.");
            // Int range 0..16384 MB, up to 16 GB.
            CacheMaxMBPerWorld = EbmConfigMove.Bind<int>(base.Config,
                "09 - Disk Cache", "MaxMBPerWorld", 512, new ConfigDescription(
                "1.2.255: disk space one world's saved zones may use; the least recently used are removed first. It also bounds their memory. 0 = no limit.",
                new AcceptableValueRange<int>(0, 16384)));
            // Range 0..65536 MB. The default of 2048 is four worlds at the 512 MB per-world
            // default.
            CacheMaxMBAllWorlds = EbmConfigMove.Bind<int>(base.Config,
                "09 - Disk Cache", "MaxMBAllWorlds", 2048, new ConfigDescription(
                "1.2.255: disk space all worlds' saved zones may use together; the least recently visited other world is removed first. 0 = no limit.",
                new AcceptableValueRange<int>(0, 65536)));
            // Key CoverAfterBakeEnds differs from the field name.
            IndirectCoverAfterBakeEnds = EbmConfigMove.Bind<bool>(base.Config,
                "26 - Performance - Bakes And Cache", "CoverAfterBakeEnds", true,
                "1.2.255: a piece a bake gives back is drawn through the indirect batches again. Off = it stays on the slower path until reload.");
            // Bool, default false.
            CoverageBatchedStart = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "CoverageBatchedStart", false,
                "New trees, rocks and pickables are handed to the faster draw path in one pass late in the frame instead of one at a time as each appears. Visible effect: none; when very many appear at once some wait a frame longer on the normal path. Off = as before.");

            // Its verify and reach-gate keys follow.
            CoverageRegistryAttach = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "CoverageRegistryAttach", true,
                "Loading trees, rocks and pickables are only noted when they appear and handed to the faster draw path late in the frame once you can get close enough to see them, instead of each one getting an extra component the moment it loads. Shorter loading hitches; nothing changes on screen (until handed over, the game draws them itself). Off = as before.");
            // Debug test bool, default false.
            CoverageRegistryVerify = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "CoverageRegistryVerify", false,
                "Test runs only: for the first 2,000 objects handed over, judge them again from scratch and count any that come out different from what was noted at load (Debug [CoverageRegistry] line). Changes nothing.");
            // Only applies with CoverageRegistryAttach on. Default false.
            CoverageRegistryReachGate = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "CoverageRegistryReachGate", false,
                "With CoverageRegistryAttach on: hand far trees and bushes to the faster draw path only once you can get close to them. Off (default): every one is handed over within a few frames of loading, so far ones are parked out of the game's own per-frame checks as before.");

            // Its verify twin in 90 - Debugging follows.
            DungeonInteriorCull = EbmConfigMove.Bind<bool>(base.Config,
                "22 - Performance - Grass, Stands And Signs", "DungeonInteriorCull", true,
                "Dungeon insides (built far above their entrance) are not drawn while you are outside: their walls, lights and looping effects are switched off and come back the moment you go in, before the first frame inside is drawn. Doors, chests, enemies and loot are never touched. Less work per frame near crypts and burial chambers. Off = as before.");
            // Debug test bool, default false.
            DungeonInteriorCullVerify = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "DungeonInteriorCullVerify", false,
                "Test runs only: when a dungeon inside is shown again, count anything that was already switched back on by something else (Warning once, Debug census). Changes nothing.");
            // Debug census bool, default false.
            LightCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "LightCensus", false,
                "Debug logging only: every 30 s, count the lights the game has on near you (type, shadows, in view, tiny on screen, who owns them). Changes nothing.");
            // Its two screen-share thresholds follow.
            LightTinyCut = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightTinyCut", true,
                "Lamps and fires that are only a speck on your screen (far away) skip their shadow, and the smallest skip their light, for that frame only; anything you are near or that the game already manages by distance is never touched. Less lighting work per frame. Off = as before.");
            // Range 0..0.5 of screen height. At 1080 px the default of 0.03 is about 32 px.
            LightTinyShadowScreen = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightTinyShadowScreen", 0.03f,
                new ConfigDescription(
                    "With LightTinyCut: a lamp's light reach smaller than this share of the screen height skips its shadow.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // At 1080 px the default of 0.01 is about 11 px. Nothing here keeps it below
            // LightTinyShadowScreen.
            LightTinyOffScreen = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightTinyOffScreen", 0.01f,
                new ConfigDescription(
                    "With LightTinyCut: a lamp's light reach smaller than this share of the screen height is skipped for that frame.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // Bool, default false, bound with the section on its own line.
            DestroyCostCap = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming",
                "DestroyCostCap", false, new ConfigDescription(
                "When you leave a big area, its objects are removed only as fast as your frame can take it "+
                "(EBM measures what each removal really costs), and the big batches wait for loading screens; "+
                "the backlog still clears within seconds. Fewer stutters when leaving a town. Off = as before."));
            // Bool, default true.
            DestroyHeightmapBulkDetach = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming",
                "DestroyHeightmapBulkDetach", true, new ConfigDescription(
                "When many building pieces are removed at once (leaving a town), each patch of ground's list "+
                "of the pieces standing on it is updated once instead of once per piece. Much shorter "+
                "stutters when leaving a big base. Off = as before."));
            // Bool, default true.
            SkipFarBakedPieces = EbmConfigMove.Bind<bool>(base.Config, "26 - Performance - Bakes And Cache",
                "SkipFarBakedPieces", true, new ConfigDescription(
                "Plain building parts (walls, floors, roofs, beams) beyond the area the game actively "+
                "simulates around every player are not created as game objects until someone comes that "+
                "close; EBM draws them meanwhile and an invisible collider keeps their shape. The game "+
                "does not simulate pieces out there anyway, so nothing changes in play. Doors, beds, "+
                "stations, chests, fires, lights and wards are always created. "+
                "Far fewer objects in big bases: faster loading and leaving. Off = as before."));
            // Bool, default true.
            IndirectStaticClusters = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectStaticClusters", true,
                "Dungeon rooms and the fixed parts of locations (ruins, crypt walls, towers) are drawn by the faster draw path in big batches instead of thousands of separate pieces. Anything that moves, animates or is networked stays as the game draws it. Off = as before.");
            // Bool, default true.
            PiecesGroupedPerTile = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "PiecesGroupedPerTile", true,
                "Building pieces register with the ground they stand on through one shared callback per patch of ground instead of one each, so placing, loading and removing pieces stops churning memory. OblaLin' own copy takes over when it is installed and on. Off = as before.");
            // Range 1..2. A 40 m slice gives 40 × 1.25 = 50 m, before the margin from the next
            // key.
            IndirectCascadeSphereScale = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCascadeSphereScale", 1.25f,
                new ConfigDescription(
                    "With IndirectCascadeShadows on: how much larger than the camera slice each sun-shadow cascade's caster area is (1.25 = as before). Smaller = fewer shadow casters drawn, but a shadow can go missing at a cascade edge.",
                    new AcceptableValueRange<float>(1f, 2f)));
            // Range 0..20 m. With the defaults, the 40 m slice above becomes 50 + 2 = 52 m.
            IndirectCascadeSphereMarginM = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCascadeSphereMarginM", 2f,
                new ConfigDescription(
                    "With IndirectCascadeShadows on: metres added to each sun-shadow cascade's caster area (2 = as before).",
                    new AcceptableValueRange<float>(0f, 20f)));
            // The no-clip variant and the instance and triangle limits follow.
            IndirectVegetationPrepass = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectVegetationPrepass", true,
                "With IndirectRenderer on: leaf and branch cards (alpha-cut, a few triangles) first write only their depth, then shade only the front layer, instead of shading every overlapping card. Same look; fewer pixels shaded where foliage is dense. Off = as before.");
            // Only applies with IndirectVegetationPrepass on.
            IndirectVegetationPrepassNoClip = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectVegetationPrepassNoClip", true,
                "With IndirectVegetationPrepass: the cards' colour pass uses a copy of the shader without the alpha cut (the depth pass already cut the leaves), so the graphics card can skip hidden leaf pixels before shading them. Same look. Off = the colour pass keeps the alpha cut.");
            // In ShadersSection, default false. It has a verify twin in debugging.
            IndirectCreatureVariant = EbmConfigMove.Bind<bool>(base.Config,
                ShadersSection, "IndirectCreatureVariant", false,
                "EBM draws static trophies and items on stands (the game's Custom/Creature shader) with its own creature shader copy. Off = the game's shader (or another mod's) draws them. [wishbone] 11-11: static trophies and items on stands (Custom/Creature) get EBM's own GPU-driven variant, so coverage can take them. Rebuilt from vanilla's look (hue/saturation/value, styles, metal, two-sided normals, cutout, shadows). Materials with noise glow or Add Rain stay on Unity (not reproduced). Off until Rowan checks the look. Takes effect for items covered after the switch (next load for all).");
            // Debug check bool, default false.
            IndirectCreatureVariantVerify = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectCreatureVariantVerify", false,
                "[wishbone] 11-11: diagnostic for IndirectCreatureVariant: checks that each covered Custom/Creature renderer is drawn exactly once (Unity renderer off and one GPU instance). With Debug logging: every 5 s, any covered creature-shader item drawn other than once is a Warning (capped), plus one census line of covered / refused-by-reason. Off = no cost.");
            // First key of section 30 - Fixes, default true.
            StandInsKeptPastCap = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "StandInsKeptPastCap", true,
                "When a zone's pieces are handed back to the game for a rebake and some are still not created 60 s later, their stand-in colliders stay until the real pieces exist (one Warning names the zone and a piece). Off = as before 1.2.345: every stand-in of the zone was dropped at 60 s and a not-yet-created piece had no collider at all (players fell through bridge decks).");
            // Bool, default true.
            IndirectClonesFollowSeason = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "IndirectClonesFollowSeason", true,
                "With IndirectRenderer on and a season mod (Vedr): EBM's GPU-drawn trees, bushes and rocks follow the season repaint of their materials at once (textures and colours re-copied from the game's materials on every season change). Off = as before 1.2.342: they keep the look of the season they were first drawn in.");
            // Bool, default true.
            ZoneLoadedIgnoresObjectLoading = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "ZoneLoadedIgnoresObjectLoading", true,
                "A nearby zone stays loaded for EBM while the game is still spawning a location or dungeon inside it (the game briefly reports such a zone as not loaded). Fixes buildings and trees popping out and back in while the world first loads. Off = as before.");
            // Bool, default true.
            IndirectFaceRowsOnReuse = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "IndirectFaceRowsOnReuse", true,
                "Point-light shadows of baked pieces: on frames that reuse the last visibility check, each cube face keeps drawing only the pieces in its own view instead of every piece in the light's reach. Fewer shadow draws, the same shadows. Off = as before.");
            // Bool, default false.
            FarNeedsGround = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "FarNeedsGround", false,
                "Far rocks and far trees are drawn only where the ground under them is already drawn, so none hang in the sky while the far terrain is still building (on arrival, or after moving far). Off = as before.");
            // Default false; the next lines log once at start-up when it is off.
            ArrivalAreaFirst = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "ArrivalAreaFirst", false,
                "After a teleport, respawn or login, the objects around you are created as soon as your own zone and its neighbours are loaded, instead of waiting until every zone of the whole active area has loaded (which took 30 s and more in big towns). Off by default until it is proven; on = the fix.");
            // Checked once, at start-up. No handler is attached, so turning it on later writes no
            // further line here.
            if (!ArrivalAreaFirst.Value)
            {
                // An Info line only, once per start on the normal and headless paths alike,
                // because it sits before the server gate.
                EasyBakeLog.Info("[Arrival] [Fixes] ArrivalAreaFirst is off (default until its proof): arrivals wait for the whole active area as the game does. Set it to true to create the area around you first.");
            }
            // Bool, default true.
            ZoneKeepWithEbmPieces = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "ZoneKeepWithEbmPieces", true,
                "Nearby zones whose buildings EBM draws are kept loaded exactly as if those buildings were normal game objects. Fixes buildings and trees popping in and out while the world first loads. Off = the game unloads them when it sees no live objects there.");
            // Bool, default true.
            ZoneKeepBand = EbmConfigMove.Bind<bool>(base.Config,
                "30 - Fixes", "ZoneKeepBand", true,
                "Zones whose buildings EBM draws stay loaded one zone further out than the game loads them, so walking back and forth across a zone border no longer unloads and reloads the zones at the edge of the loaded area (each time: their buildings handed back and re-baked, stand-ins rebuilt, snow values re-sent). The zone unloads as soon as you are two zones past the edge. Off = as before.");
            // Range 0..100000 instances.
            IndirectVegetationPrepassMaxInstances = EbmConfigMove.Bind<int>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectVegetationPrepassMaxInstances", 800,
                new ConfigDescription(
                    "With IndirectVegetationPrepass: a card batch holding more instances than this skips the depth prepass (many tiny cards cost more to draw twice than they save). 0 = no limit.",
                    new AcceptableValueRange<int>(0, 100000)));
            // Range 8..4096 triangles per submesh.
            IndirectVegetationPrepassMaxTris = EbmConfigMove.Bind<int>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectVegetationPrepassMaxTris", 64,
                new ConfigDescription(
                    "With IndirectVegetationPrepass: the largest card mesh (triangles per submesh) that gets the depth prepass.",
                    new AcceptableValueRange<int>(8, 4096)));
            // In ShadersSection, default false. Its handler follows.
            IndirectLavaVariant = EbmConfigMove.Bind<bool>(base.Config,
                ShadersSection, "IndirectLavaVariant", false,
                "EBM draws Ashlands lava with its own lava shader copy. Off = EBM stands down; Vedr's or BelbeVan's lava shader, or the game's, draws it. With IndirectRenderer on: Ashlands lava (Custom/FlowOpaque) gets EBM's own GPU-driven copy (ported from Fires TossinShade's lava), so coverage can draw it in batches; same look. Takes effect for lava covered after the switch (next load for all). Off = the game's own lava.");
            // Runs on every change, in either direction.
            IndirectLavaVariant.SettingChanged += (_, __) =>
            {
                // The string names the key that triggered the recheck; true is passed on every
                // call from this method.
                EbmApi.RecheckShaderOwnership("IndirectLavaVariant key", true);
            };
            // IndirectRenderer, bound far above, gets the same recheck as the lava key.
            IndirectRenderer.SettingChanged += (_, __) =>
            {
                // Same call as the lava handler, with its own label.
                EbmApi.RecheckShaderOwnership("IndirectRenderer key", true);
            };
            // In ShadersSection, default false.
            IndirectStandardMoreKeywords = EbmConfigMove.Bind<bool>(base.Config,
                ShadersSection, "IndirectStandardMoreKeywords", false,
                "With IndirectRenderer on: Standard materials with specular highlights or glossy reflections switched off (many hung items, props) are drawn by EBM's own batches too, with the same look. Takes effect for objects covered after the switch (next load for all). Off = they stay the game's own.");
            // Bool, default true.
            IndirectFarCardShadows = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectFarCardShadows", true,
                "With IndirectCascadeShadows on: small leaf and branch cards (alpha-cut, a few triangles) cast no shadow in the far sun-shadow cascades (the 3rd and 4th), where their shadow is a few texels of dappled noise. Near shadows and what you see are unchanged. Off = as before.");
            // Int range 1..16 lights, default 8.
            LightBudgetPixelLights = EbmConfigMove.Bind<int>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightBudgetPixelLights", 8,
                new ConfigDescription(
                    "With the light budget on: how many torch / fire lights near you keep full lighting (and their shadows). The rest light water, sign writing and particles more simply and cast no shadow. Fewer = faster near water and in lit towns. 8 = as before 1.2.296.",
                    new AcceptableValueRange<int>(1, 16)));
            // Bool, default true.
            LightBudgetScreenRank = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightBudgetScreenRank", true,
                "With the light budget on: of the nearby lamps and fires, the ones that light the most of what you see keep full lighting, instead of simply the closest ones. Off = closest first.");
            // Bool, default true.
            FarSourceIdleRelease = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarSourceIdleRelease", true,
                "With far buildings on: the far-view copy of a building type nobody has seen for 10 minutes is dropped from memory and read again from the cache when it is needed. Less memory on long trips. Off = kept all session.");
            // Debug test bool, default false.
            StaticClustersVerify = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "StaticClustersVerify", false,
                "Test runs only: for the first 50 dungeon rooms / location parts handed to the faster draw path, check that every part is drawn exactly once (Warning on a hole or a double draw). Changes nothing.");

            // Range 0..50 ms, default 0.
            BakePassBudgetMs = EbmConfigMove.Bind<float>(base.Config,
                "26 - Performance - Bakes And Cache", "BakePassBudgetMs", 0f,
                new ConfigDescription(
                    "Milliseconds the bake decision walk may spend in one frame before leaving the remaining zones for the next frame, so several zones' cache checks, bakes and saves stop landing in one frame. A single zone still finishes its step once started. Visible effect: none; a waiting zone keeps drawing its original pieces a frame or more longer. 0 = no limit, as before.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Debug measurement bool, default true.
            BakeFrameSplit = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "BakeFrameSplit", true,
                "Only while Debug logging is on: every 30 s, one line naming where the zone tracker's worst frame went (cache check, trim, teardown, bake, save read / serialise / write, orphan census, pumps) and which zone took the largest step. Measurement only, no effect on the game.");
            // Bool, default true.
            StreamPacerMotionFromReference = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerMotionFromReference", true,
                "1.2.256: the create pacer judges whether you are moving from the position the game loads the world around (your own position in normal play), measured every frame. A fix: the old test could miss motion entirely. Off = the old test from the player's position.");
            // Bool, default false.
            StreamPacerMotionHorizontal = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerMotionHorizontal", false,
                "A/B (off = today): the create pacer and the far buildings judge whether you are moving from your sideways motion only. The world loads by position on the ground, so bobbing in water, jumping or falling no longer counts as moving.");
            // Bool, default true.
            StreamPacerUnfocusedBoostOnlyWhenThrottled = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerUnfocusedBoostOnlyWhenThrottled", true,
                "1.2.256: when the game is not the focused window, the create pacer uses its larger background budget (40 ms a pass) only if the game is really slowed in the background (the frame's other work takes over twice the target frame, or it is not set to run in the background). A game still running at full speed behind another window keeps its normal budget. No visible effect while you watch the game; alt-tabbed loading is unchanged. Off = always the background budget when unfocused.");
            // Bool, default true.
            StreamPacerThroughArrival = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerThroughArrival", true,
                "During arrival (loading screen, teleport) the game creates the area around you exactly as before until the spot you arrive at is ready (so nobody falls or waits longer); from then on EBM's paced create takes the rest of the area instead of the game's full sort of every object. Off = the game creates the whole arrival area.");
            // Bool, default true.
            StreamPacerCompilersFirst = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerCompilersFirst", true,
                "A zone's terrain edits (its _TerrainCompiler) are created before every other object, nearest first, as soon as the zone's ground exists, even while the rest of the area is still loading. Off = the edits wait in line with everything else and for the whole area to load.");
            // Bool, default true.
            StreamPacerNearFirst = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerNearFirst", true,
                "Objects in your own zone and the ring around it are always created before anything further away gets time, so nothing next to you waits behind distant objects. Off = the older fair rotation, which can serve a far bucket first.");
            // Bool, default true.
            StreamPacerSectorLeave = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerSectorLeave", true,
                "An object that leaves its zone (moved or removed) leaves EBM's create queue at once (and rejoins if it moved somewhere near), instead of waiting for the queue to find out. Off = as before.");
            // Section 22, default true.
            StandQuickCheck = EbmConfigMove.Bind<bool>(base.Config,
                "22 - Performance - Grass, Stands And Signs", "StandQuickCheck", true,
                "Item and armour stands refresh their look every 4 s; when the shown item, variant and facing are the same as before (the game itself then changes nothing), EBM skips its own re-check of the stand too. No visible effect. Off = EBM re-checks every stand every time.");
            // Bool, default true.
            IndirectMeshDriftSlow = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectMeshDriftSlow", true,
                "EBM's always-on check that a drawn mesh still matches what the GPU was told steps 10 times a second instead of every frame (a full lap of all batches in about 2 s instead of half a second). Same safety, less work per frame.");
            // Bool, default true.
            IndirectPlaceholderCachedBounds = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectPlaceholderCachedBounds", true,
                "The empty shadow draw that keeps Unity from skipping a shadow pass only EBM's casters fill uses a box around EBM's casters kept for half a second, instead of rebuilding it from every batch every frame. No visible effect; at most a shadow pass Unity could have skipped is kept.");
            // Only key of 08 - Snow And Seasons in this method, default true.
            SnowNeedsSnowMod = EbmConfigMove.Bind<bool>(base.Config,
                "08 - Snow And Seasons", "SnowNeedsSnowMod", true,
                "With no snow mod loaded, snow saved on a building by a snow mod in an earlier session is not drawn by EBM outside the Deep North (the game itself only ever saves snow there). Off = EBM shows saved snow caps on far buildings in the Mountains too.");
            // Bool, default true.
            DestroyArrivalDrain = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "DestroyArrivalDrain", true,
                "Objects leaving your area are removed faster while the screen is covered (loading, teleport: at least 8 ms a frame), and in play at most 256 a frame, because Unity removes them after the frame and the cost lands on the next one. Off = the time budget only, as before.");
            // ScanGateIgnoreInAreaMoves below needs it.
            ScanGateEventHash = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "ScanGateEventHash", true,
                "The check that skips the nearby-object scan while nothing changed also counts objects entering or leaving your area (not only how many there are), so one leaving as another arrives is seen too; the safety scan then runs every 3 s instead of every second. The 5 s self-check stays. Off = counts only, as before.");
            // Only applies with ScanGateEventHash on.
            ScanGateIgnoreInAreaMoves = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "ScanGateIgnoreInAreaMoves", true,
                "Needs ScanGateEventHash. Fish, creatures, ships and dropped items moving around inside your area no longer make the game rescan every nearby object; only objects entering or leaving your area, new objects and removed ones do. Nothing is created or removed any later: the 3 s safety scan and the 5 s self-check stay. Off = every move inside your area counts, as before.");
            // While on, StreamPacerVanillaFloor above is not used.
            StreamPacerMovingCap = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerMovingCap", true,
                "1.2.257: while you move, objects near you appear at least as fast as in the unmodded game, and extra ones only within a small time cap each frame (at least 1 ms, unused time saved for up to 0.2 s), so the world keeps up without long frames. While on, StreamPacerVanillaFloor is not used. Standing still and loading are unchanged. Off = as before.");
            // Bool, default true.
            StreamPacerViewOrder = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerViewOrder", true,
                "1.2.257: objects near you appear in front of you first and behind you last, closest first; anything waiting over 10 s still gets its turn (with StreamPacerNearFirst on, once your own zone and the ring around it are done). Off = closest first in every direction, as before.");
            // Bool, default true.
            StreamPacerRealCostCap = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerRealCostCap", true,
                "1.2.256: while you stand still, the number of objects one create pass may make is worked out from what a real create costs, not an average that includes the near-free skipped ones. Same time limit; fewer objects in one frame. Off = the old count.");
            // Bool, default true.
            StreamPacerMotionByPosition = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerMotionByPosition", true,
                "1.2.252: the create pacer also counts you as moving when your position changes (flying, carried, debug fly), not only from your physics speed, so it keeps to the moving budget instead of the long standing-still one. Off = physics speed only.");
            // In ShadersSection, default true.
            IndirectPiecePixelShave = EbmConfigMove.Bind<bool>(base.Config,
                ShadersSection, "IndirectPiecePixelShave", true,
                "1.2.251: EBM piece shader skips texture work a piece cannot use (non-triplanar materials, no snow). Same look; on by default since 1.2.263.");
            // Bool, default true.
            FarSourceAsync = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarSourceAsync", true,
                "Far buildings read and parse their cached meshes on a worker thread instead of the main thread, and start new reads only inside the frame's far budget. Off: on the main thread, as before.");
            // Bool, default true.
            FarUploadSliced = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarUploadSliced", true,
                "A far buildings job's chunks are uploaded over several frames, inside the frame's far budget; the old look stays until the whole new one is ready. Off: all of a job's chunks in one frame.");
            // Bool, default false.
            FarIndexRanges = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarIndexRanges", false,
                "Far buildings remember where each piece sits in its merged chunk. When pieces only leave a far zone, or a zone moves from a 512 m cell to its own target, those pieces are hidden in place instead of merging and uploading the whole zone or cell again. Anything else rebuilds as before. Checks itself on the GPU and switches off for the session if that check fails. Off: every change rebuilds.");
            // Bool, default false.
            FarZoneGrid = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarZoneGrid", false,
                "Far buildings and far trees read which zones are loaded once a frame into a small grid, and answer 'is any zone here loaded' for a whole area in one step. Same answers as asking zone by zone. Off: zone by zone.");
            // Bool, default false.
            FarHandoffProvenDrawn = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarHandoffProvenDrawn", false,
                "When a zone loads, its far copy waits until every building there is really drawn, counting a piece EBM draws without creating it only once its zone's baked group is drawing. Off: such a piece counts as soon as EBM has skipped it, which can be a frame or more before its group draws.");

            // Sole key of 03 - Far View here, and it has its own handler.
            FarSnowLayer = EbmConfigMove.Bind<bool>(base.Config,
                "03 - Far View", "FarSnowLayer", true,
                "Far buildings draw snow as a layer: each far copy bakes only where snow can sit (the snow mod's snow class x how sheltered each piece is), and the snow mod's live amount fills it in, so storms, thaws and season changes show on far buildings without any rebuild. The game's snow cap meshes are no longer merged into far copies. Needs a snow mod that registers a far snow class (Vedr); without one nothing changes. Off: far copies merge the game's snow caps as before. Takes effect at the next far rebuild (a change rebuilds them).");
            // Runs on every change, in either direction.
            FarSnowLayer.SettingChanged += (_, __) =>
            {
                // Both switching on and switching off mark far snow dirty.
                FarBuildingDraw.MarkSnowDirty();
            };

            // Bool, default true.
            FarKeepHandedOff = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarKeepHandedOff", true,
                "A far copy that hands over to the real buildings is hidden and kept while its zone stays near (at most half the far vertex cap), and zones at the edge of the loaded area get their far copy built ahead, hidden, so walking out of the area never leaves a gap. Off: destroyed and rebuilt when needed again.");
            // Bool, default false.
            FarRetireSliced = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarRetireSliced", false,
                "Far chunks being replaced are hidden at once and destroyed a few a frame inside the far budget, instead of all in one frame. Looks the same. Off: all at once.");
            // Bool, default false.
            FarUploadByteCap = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarUploadByteCap", false,
                "Spread far chunk uploads also stop at 8 MB a frame (at least one chunk), since the GPU copy happens on the render thread, outside the main-thread budget. Off: the time budget only.");
            // Bool, default false.
            FarBuildViewFirst = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarBuildViewFirst", false,
                "Far buildings in front of the camera are built before the ones behind it. Order only: everything is still built. Off: nearest first.");
            // Bool, default false.
            FarCapHysteresis = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarCapHysteresis", false,
                "When far buildings reach their vertex cap, a far area that was dropped comes back only once the total is under 90 % and 20 s have passed, so areas in the 90-100 % band can stay hidden that long. At most 16 areas are dropped per 10 s; past that, drawn areas are kept up to 110 % of the cap, and anything that would go past 110 % is still dropped (the 16 is not a hard limit there). Stops areas at the edge of the cap being dropped and rebuilt over and over while you move. Off: dropped and re-added the moment they fit or don't.");
            // Bool, default true.
            FarMergePooled = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "FarMergePooled", true,
                "Far buildings reuse their merge buffers and chunk objects instead of making new ones for every rebuild, so far buildings make far less garbage (fewer full garbage-collection pauses). Looks the same. Off: new buffers and objects each time.");
            // Debug count bool, default false.
            FarGroundProbe = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "FarGroundProbe", false,
                "Counts only, changes nothing: measures how much far ground could be proven hidden by the terrain's own near-hide on these settings, and logs why none is skipped.");

            // Debug census bool, default false.
            WearSkipCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "WearSkipCensus", false,
                "Counts only, changes nothing: every 30 s (with Debug logging) one [WearSkip] line says how many building pieces skip wear-and-tear updates because they cannot be damaged, and how many run them for snow. Walks every piece once per line, so leave it off in normal play; test runs turn it on.");
            // Its force, down and up keys follow.
            IndirectSelfGate = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSelfGate", true,
                "Where very little is loaded around you (Deep North, open sea far from land) the indirect renderer costs a little more than it saves. With this on it stands down there by itself: baked buildings and covered trees and rocks go back to the normal draw path a few at a time (no hitch), and come back the same way when more is loaded again. Nothing looks different. Needs IndirectRenderer. Applies at once. On by default.");
            // Int range 0..2, with one mode per value and 0 as the default.
            IndirectSelfGateForce = EbmConfigMove.Bind<int>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSelfGateForce", 0,
                new ConfigDescription(
                    "For testing IndirectSelfGate (acts only while it is on). 0 = automatic. 1 = hold the indirect renderer stood down. 2 = hold it on. Applies within 2 seconds.",
                    new AcceptableValueRange<int>(0, 2)));
            // Float range 0..1,000,000, given the int literal 12000, which converts to float.
            IndirectSelfGateDownAt = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSelfGateDownAt", 12000,
                new ConfigDescription(
                    "IndirectSelfGate stands down when the load around you is at or under this number for 10 seconds (never during a teleport). The load is printed in the log line \"[Indirect] self-gate\" (baked building parts + covered trees, rocks and objects). 0 = not set: it never stands down by itself. Default 12000.",
                    new AcceptableValueRange<float>(0f, 1000000f)));
            // Nothing here checks that it exceeds DownAt; both share the 0..1,000,000 range. The
            // defaults leave a gap of 15,500 − 12,000 = 3,500.
            IndirectSelfGateUpAt = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSelfGateUpAt", 15500,
                new ConfigDescription(
                    "IndirectSelfGate comes back on when the load around you is at or over this number. It must be above IndirectSelfGateDownAt (the gap keeps it from switching back and forth at the edge); if it is not, the gate never stands down by itself. 0 = not set. Default 15500.",
                    new AcceptableValueRange<float>(0f, 1000000f)));
            // Bool, default true.
            IndirectSlotCompact = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSlotCompact", true,
                "After an area has finished loading, the indirect renderer packs its instances together so every culling pass covers only what is really there (a load leaves them spread over about twice the space). Nothing is removed: the same objects draw. Can be switched while playing. Off = they stay spread out, as before.");
            // Bool, default true.
            IndirectSlotTrim = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectSlotTrim", true,
                "The indirect renderer's per-instance arrays are sized to what the world really uses: each world remembers the most instances it drew last time (not the largest size ever reached), and while you play the arrays shrink when less than a quarter has been in use for a minute. Saves RAM and video memory. Can be switched while playing. Off = the arrays keep the largest size they ever reached.");
            // Bool, default true.
            IndirectPresize = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectPresize", true,
                "Remember each world's largest indirect buffer sizes and use them at the next load, so the buffers do not grow repeatedly while the world fills in. Off: they grow as needed.");
            // Range 0..8 ms a frame.
            ZoneTransitionBudgetMs = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "ZoneTransitionBudgetMs", 1f,
                new ConfigDescription(
                    "Milliseconds a frame for handing a just-unloaded zone's pieces back (at least one piece a frame). 0 = all of a zone in the frame it unloads.",
                    new AcceptableValueRange<float>(0f, 8f)));
            // Debug test bool, default false.
            IndirectGpuMeshValidator = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectGpuMeshValidator", false,
                "1.2.245, a test tool: reads each drawn mesh from the GPU and checks its vertices against its bounds and its indices against its vertex count, a lap every 20 s, and tests whether Far buildings changes a mesh when it reads it. Writes [GpuValidator] and [RawProbe] log lines.");
            // Debug check bool, default false.
            IndirectMeshContentCheck = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "IndirectMeshContentCheck", false,
                "1.2.235 ([visual], the stretch hunt): each batch mesh's GPU vertex + index data is sampled (4 KB each, one mesh every 0.25 s) and hashed; a change under EBM's draws (a mod rewriting a prefab mesh in place) logs an Error naming the mesh.");
            // Debug census bool, default false.
            CoverageCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "CoverageCensus", false,
                "1.2.227: with Debug logging, the [CoverageReach] census line every 30 s (walks every covered object: ~30 ms in a big town). Off = no walk; ebm_coverage still prints it on demand.");
            // Key ObjectStreamPacer differs from the field name. Several pacer and area keys below
            // name it as their prerequisite.
            StreamPacer = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "ObjectStreamPacer", true,
                "Client / local host: objects are created from one event queue (your zone first, solid before loose), sized from this machine's measured frame, distant objects from what is left; ZoneFilling / ZoneSettled on EbmApi. Arrival stays vanilla. Off = vanilla's create path.");
            // Int range 1..16 ms, default 3.
            StreamPacerBaseMs = EbmConfigMove.Bind<int>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerBaseMs", 3,
                new ConfigDescription(
                    "The least time a create pass may use, when the frame has no headroom left.",
                    new AcceptableValueRange<int>(1, 16)));
            // Int range 10..500, default 100.
            StreamPacerMinPerFrame = EbmConfigMove.Bind<int>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerMinPerFrame", 100,
                new ConfigDescription(
                    "The create pass's object cap never drops below this.",
                    new AcceptableValueRange<int>(10, 500)));
            // StreamPacerExtraPasses below builds on this key.
            StreamPacerEveryFramePass = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerEveryFramePass", true,
                "While objects are waiting, a create pass also runs on frames vanilla's 30 per second tick skipped, so the fill follows the frame rate. Off = the 30 Hz tick only.");
            // Only applies with StreamPacerEveryFramePass on.
            StreamPacerExtraPasses = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerExtraPasses", true,
                "1.2.254: with StreamPacerEveryFramePass on, whether the extra create passes also run while you move. Off = while moving, objects are created on vanilla's 30 per second tick only; standing still and arriving are unchanged.");
            // Bool, default false.
            TickGroupEventDriven = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "TickGroupEventDriven", false,
                "1.2.254: the shelter, wet and light checks re-run when what they read changes (rain, shelter, pieces added or removed, moving), with a slow timed check for the rest. Off = each on its fixed timer, as before.");
            // Needs IndirectCellReuse and IndirectFusedCells. Default false.
            IndirectCellReusePerCell = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCellReusePerCell", false,
                "1.2.254: with IndirectCellReuse, an added object re-judges only its own cell instead of the whole cell walk; a removed one costs nothing. Needs IndirectFusedCells. Off = any change re-walks every cell.");
            // Bool, default true.
            StreamPacerReconcileSliced = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "StreamPacerReconcileSliced", true,
                "1.2.338 (the 6-7 s hitch): the create queue's 5 s self-check walks a slice of at most 2 ms per frame and resumes next frame, instead of the whole queue in one frame (~50 ms when tens of thousands of objects wait). Off = the old whole-queue walk (for an A/B only).");
            // Debug test bool, default false.
            StreamPacerSelfCheck = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "StreamPacerSelfCheck", false,
                "Test tool: every 10 s, a Debug line comparing the create queue with the game's own near list.");
            // Needs ObjectStreamPacer. EventDrivenObjectArea below builds on it.
            IdleObjectAreaSkip = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "IdleObjectAreaSkip", true,
                "With nothing near you waiting to be created or removed and the same zone, the game's 30 per second pass over every nearby object runs 10 times a second instead. Same objects, less work in big bases. Needs ObjectStreamPacer.");
            // Needs IdleObjectAreaSkip. Its full-pass interval follows.
            EventDrivenObjectArea = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "EventDrivenObjectArea", false,
                "While you stay in one zone, new nearby objects come straight from the event queue and the full gather of nearby objects runs about once a second. Objects that leave your area go within that second. Needs IdleObjectAreaSkip. Off until the A/B (ebm_eventarea flips it for a session).");
            // Range 0.1..5 s, default 1 s.
            EventAreaFullPassSeconds = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "EventAreaFullPassSeconds", 1f,
                new ConfigDescription(
                    "With EventDrivenObjectArea: the longest time between two full gathers (a zone change always runs one at once).",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            // Bool, default true.
            DestroyMoversFirst = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "DestroyMoversFirst", true,
                "When objects leave your area, anything that moves itself goes in that same frame and loose items go before the floors under them, so nothing is left simulating or falling. Off = one queue in scan order.");
            // Bool, default true.
            RemovalIdleScanLimit = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "RemovalIdleScanLimit", true,
                "With nothing queued for removal and the same zone, the removal scan runs at most 10 times a second. Off = every pass.");
            // Bool, default true.
            TeleportCreateGate = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "TeleportCreateGate", true,
                "While teleporting, create passes start as soon as zones arrive, and each object waits for its own zone's ground. Off = vanilla's whole-area wait.");
            // Bool, default true.
            DistantPrefabScanSliced = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "DistantPrefabScanSliced", true,
                "1.2.339 (the 5 s pair of hitches on big worlds): the distant-prefab cache rebuild walks the world's object lists in slices of at most 1 ms per frame and resumes next frame, instead of one registered prefab's whole-world walk in one frame (~40 ms on a 2.5M-object world). Off = the old whole walk (for an A/B only).");
            // Bool, default true.
            DistantPrefabStreaming = EbmConfigMove.Bind<bool>(base.Config,
                "25 - Performance - Far View", "DistantPrefabStreaming", true,
                "Streams the prefabs other mods register with EbmApi.RegisterDistantPrefab out to their distance. Nothing runs until one registers. Off = none are streamed.");
            // Debug audit bool, default false.
            PieceTypeAudit = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "PieceTypeAudit", false,
                "Diagnostic: once a session, names build pieces not marked Solid (they load in the item tier and can lose the race with what rests on them). Off = no audit.");
            // Debug bool, default false.
            ZoneLoadDiagnostics = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "ZoneLoadDiagnostics", false,
                "Diagnostic: Debug lines for what each zone crossing cost and which objects keep failing to create. Adds a timer around every object created. Off = no timers.");
            // Its screen-size threshold follows.
            IndirectCasterSizeSkip = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCasterSizeSkip", true,
                "1.2.233: in every shadow cascade past the first, a baked batch too small to matter from that cascade's near distance (under IndirectCasterMinScreen of the screen height) is not drawn into that cascade at all: fewer draw calls. A LOOK CHANGE at a low sun: a thin caster's far shadow is longer than the caster (check far posts / fences at sunset, on vs off). Off = every reachable batch draws in every cascade.");
            // Range 0..0.1 of screen height. At 1080 px the default of 0.01 is about 11 px.
            IndirectCasterMinScreen = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCasterMinScreen", 0.01f,
                new ConfigDescription(
                    "1.2.233: with IndirectCasterSizeSkip, the smallest screen-height fraction a batch's mesh must cover from a far cascade's near distance to cast there.",
                    new AcceptableValueRange<float>(0f, 0.1f)));
            // Bool, default true.
            IndirectLooksChangeDriven = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectLooksChangeDriven", true,
                "1.2.223: a GPU-drawn group whose snow / wet / pushed-look inputs did not change skips the per-frame looks prep and looks write (the exact no-op test of both, as field compares). Off = both run every frame, as before (A/B).");
            // Bool, default true. IndirectCellReusePerCell above refines it.
            IndirectCellReuse = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectCellReuse", true,
                "1.2.220: the CPU cell walk keeps last frame's answer while the camera moved under 1 m and turned under 0.05 degrees, no zone cell changed and the shadow cascades and lights stayed put (its test is widened by 2 m so the kept answer always covers what can be seen; the GPU still culls each instance exactly). Standing still the walk costs ~nothing. Read live.");
            // In ShadersSection, default true.
            IndirectRugVariant = EbmConfigMove.Bind<bool>(base.Config,
                ShadersSection, "IndirectRugVariant", true,
                "1.2.221 ([seasons]): rugs (Custom/Rug: straw, asksvin, fur, jute) get EBM's own GPU-driven variant, so coverage can take them; same look, no shadows (vanilla rugs cast none), drawn after the floor. On since 1.2.256 (Rowan checked the look). Takes effect for rugs covered after the switch (next load for all).");
            // Debug census bool, default false.
            RendererCensus = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "RendererCensus", false,
                "1.2.218: with Debug logging, count every vanilla renderer once per 30 s (the [Indirect] visible-of-enabled line and the [CasterCensus] line). Each count starts with a scene-wide object search that takes tens of ms at a town (the 77 ms frame every 30 s in the O runs), so it is off unless you are diagnosing.");
            // Bool, default true.
            DestroyDistantBandSweep = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "DestroyDistantBandSweep", true,
                "After you travel away from a big base, its objects in the far part of the loaded area are removed on the next pass, as the game itself does, instead of up to a minute later. Frees memory and drawing work sooner after travel; the removal is spread over frames as before. Applies live. On by default. Off = as before (up to a minute).");
            // Bool, default false.
            DestroyLeanEarmark = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "DestroyLeanEarmark", false,
                "1.2.215: the zone-leave destroy pass stamps only EBM's keepalive ZDOs and asks each leaving candidate its live sector, instead of stamping every near and distant ZDO (~134k in a town) on each pass. Never destroys more than vanilla would. Off until the [DTS] census shows the stamping is the cost. Read live.");
            // Its seconds key follows.
            RemoveHysteresis = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "RemoveHysteresis", false,
                "A/B (off = today): a still object (building pieces, plants, pickables; never creatures or anything that moves itself) that leaves your area is kept until it is two zones past it or RemoveHysteresisSeconds have passed, so walking back and forth over a zone border does not destroy and re-create the same objects. Uses a little more memory and keeps a few more objects drawn while you move; a kept object outside your area gets no updates from other players until you come back (a door or a smelter can show an old state for up to RemoveHysteresisSeconds).");
            // Range 5..300 s.
            RemoveHysteresisSeconds = EbmConfigMove.Bind<float>(base.Config,
                "20 - Performance - Loading And Streaming", "RemoveHysteresisSeconds", 30f,
                new ConfigDescription(
                    "With RemoveHysteresis on: the longest a still object outside your area is kept before it is removed as usual.",
                    new AcceptableValueRange<float>(5f, 300f)));
            // Key IndirectMinScreenSize differs from the field name. Range 0..2 percent; at 1080
            // px the default of 0.1 % is about 1 px.
            IndirectMinScreenPercent = EbmConfigMove.Bind<float>(base.Config,
                "24 - Performance - GPU Drawing", "IndirectMinScreenSize", 0.1f,
                new ConfigDescription(
                    "With IndirectRenderer on: baked instances smaller than this percent of the screen height are not drawn by the camera (they still cast shadows). 0 = off (everything drawn). A look setting: 0.1 hides only specks.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Bool, default false.
            InstancedInstanceCull = EbmConfigMove.Bind<bool>(base.Config,
                "24 - Performance - GPU Drawing", "InstancedInstanceCull", false,
                "Baked (instanced) pieces the camera cannot see are left out of the main view's draws, one compacted list per group (same draw calls, fewer pieces). A piece out of view whose shadow can still reach the view is kept. Worked out on a background thread a frame ahead; a sharp camera turn or a jump draws everything for that frame. Off = every baked piece is submitted (as before).");

            // Performance — LightFlickerLod. LightFlicker.CustomUpdate is tiered by distance.
            LightFlickerLodEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerLodEnabled", true,
                "Distance-tiered throttling of LightFlicker.CustomUpdate. Vanilla runs\n" +
                "flicker math (6+ sin/cos calls + position jitter) every frame for every\n" +
                "lit prefab in the scene; at a megabase with hundreds of torches/braziers\n" +
                "this aggregates to 8-10 ms/sec. Distant lights update less often instead\n" +
                "of being skipped outright — vanilla zeroes a light's intensity when it is\n" +
                "enabled and only CustomUpdate writes it back, so a light that never ticks\n" +
                "renders black. Skipped time is banked and handed to the next real update,\n" +
                "so flicker and fade still run at the correct speed. Temporary FX lights\n" +
                "(m_ttl > 0) and lights still fading in always run every frame.");
            // Range 5..200 m. Nothing here orders it against the mid and far radii; their ranges
            // overlap.
            LightFlickerLodDistance = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerLodDistance", 30f,
                new ConfigDescription(
                    "Radius in meters within which lights flicker at full vanilla rate.\n" +
                    "Beyond it they step down through the mid / far / distant tiers below.",
                    new AcceptableValueRange<float>(5f, 200f)));
            // Range 10..300 m, default 60 m.
            LightFlickerMidDistance = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerMidDistance", 60f,
                new ConfigDescription(
                    "Outer radius of the mid tier. Lights between LightFlickerLodDistance\n" +
                    "and this distance update at LightFlickerMidRate.",
                    new AcceptableValueRange<float>(10f, 300f)));
            // Range 20..500 m, default 100 m.
            LightFlickerFarDistance = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerFarDistance", 100f,
                new ConfigDescription(
                    "Outer radius of the far tier. Lights between LightFlickerMidDistance\n" +
                    "and this distance update at LightFlickerFarRate; anything beyond uses\n" +
                    "LightFlickerDistantRate.",
                    new AcceptableValueRange<float>(20f, 500f)));
            // Range 1..60 per second. The default of 10 is one update every 0.1 s.
            LightFlickerMidRate = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerMidRate", 10f,
                new ConfigDescription(
                    "Updates per second for lights in the mid distance tier.",
                    new AcceptableValueRange<float>(1f, 60f)));
            // The default of 5 is one update every 0.2 s.
            LightFlickerFarRate = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerFarRate", 5f,
                new ConfigDescription(
                    "Updates per second for lights in the far distance tier.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // The default of 2 is one update every 0.5 s. The range floor of 0.5 allows one every
            // 2 s.
            LightFlickerDistantRate = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerDistantRate", 2f,
                new ConfigDescription(
                    "Updates per second for lights beyond LightFlickerFarDistance. Keep\n" +
                    "above zero so distant lights still receive an intensity write.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // The default of 2 re-measures each light's tier every 0.5 s.
            LightFlickerTierCheckRate = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerTierCheckRate", 2f,
                new ConfigDescription(
                    "How often each light re-measures its distance tier. Caching the tier\n" +
                    "is what removes the per-frame distance math; raise it only if lights\n" +
                    "visibly lag a tier change while you sprint past them.",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            // Performance — ZSFXLod. ZSFX is the game's per-sound wrapper around Unity's
            // AudioSource (fade, attenuation modifiers, concurrency checks) and ticks every
            // frame for every active sfx in the scene. At a megabase with hundreds of
            // torch/brazier/fountain loops this aggregates to ~3 ms/sec. Unity's audio
            // engine applies distance attenuation independently of ZSFX.CustomUpdate, so
            // skipping CustomUpdate for out-of-range sources doesn't mute the player.
            ZSFXLodEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "ZSFXLodEnabled", true,
                "Distance-LOD on ZSFX.CustomUpdate. ZSFX is Valheim's per-sound wrapper\n" +
                "around Unity's AudioSource — manages fade in/out, pitch/volume modifiers,\n" +
                "reverb routing, and concurrency suppression. It ticks every frame on every\n" +
                "active sfx in the scene; at a megabase with hundreds of torch / brazier /\n" +
                "fountain loops this aggregates to ~3 ms/sec. Unity's audio engine handles\n" +
                "spatial attenuation independently of CustomUpdate, so beyond the audible\n" +
                "falloff radius the per-frame housekeeping has no perceptible effect on what\n" +
                "the player hears. We skip CustomUpdate entirely beyond the configured\n" +
                "distance; the AudioSource keeps its last set volume / pitch which already\n" +
                "attenuates to ~zero at that range.");
            // Range 10..200 m, default 60 m.
            ZSFXLodDistance = EbmConfigMove.Bind<float>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "ZSFXLodDistance", 60f,
                new ConfigDescription(
                    "Distance in meters beyond which ZSFX.CustomUpdate is skipped. 60 m\n" +
                    "is conservative — most ambient sfx have AudioSource.maxDistance under\n" +
                    "50 m so they're inaudible past that even when CustomUpdate is still\n" +
                    "running. Music and ambient zones have longer reach; raise this if you\n" +
                    "hear audio pop in/out at the edge of your hearing range. Lower for\n" +
                    "more aggressive savings.",
                    new AcceptableValueRange<float>(10f, 200f)));

            // Measurement bool in 90 - Debugging, default false.
            ZdoBakeVerifyEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "90 - Debugging", "ZdoBakeVerifyEnabled", false,
                "MEASUREMENT ONLY - changes no rendering, moves no vertex, and is off by default.\n\n" +
                "Object creation is the largest single cost on a streaming client: CreateObject measured\n" +
                "1,070 ms/s over 5,135 calls in one 2-second window, and the census says 75,089 pieces were\n" +
                "'unloaded after creation' - created ONLY so the baker could see live pieces on a fresh zone,\n" +
                "then thrown away.\n\n" +
                "TrySkipCreation already decides entirely from a ZDO; the one thing missing on a fresh zone is\n" +
                "that the bake has not landed. So the fix is to produce the bake from ZDOs BEFORE vanilla\n" +
                "instantiates anything - which is what DeferCreation's own notes concluded after stalling\n" +
                "vanilla made things worse.\n\n" +
                "Turning this on derives what a ZDO-only bake WOULD have produced for each zone and reports how\n" +
                "it differs from the real one. The number that decides whether the idea is safe is EXTRA: a\n" +
                "piece present in the ZDO answer but absent from the live bake would be WRONGLY SKIPPED, i.e.\n" +
                "invisible in the world. It must be 0 before any of this touches the render path.");

            // Its handler further down acts when it is turned on.
            RemoteItemZSyncSkipEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "RemoteItemZSyncSkipEnabled", true,
                "Stop lerping dropped items that are already where they belong. A REMOTE ZSyncTransform runs a\n" +
                "full distance check plus lerp every FixedUpdate for the whole session, even on an object that\n" +
                "has not moved since it landed.\n\n" +
                "Measured on the Iso rig: 412 ZSyncTransform instances, 308 owned (which exit immediately) and\n" +
                "104 REMOTE carrying 103-109 ms/s between them. The census named them: 52 MeadStrength,\n" +
                "26 QueensJam, 18 Fish1, 18 Pukeberries, 17 Blueberries. Dropped items and fish - not building\n" +
                "pieces, which is why ZSyncStaticSkip never sees them (it requires a Piece component).\n\n" +
                "Unlike the piece skip this cannot be cached per prefab: the same item is ineligible while it is\n" +
                "still tumbling and eligible once it settles. A slow sweep re-checks instead, and REVERSES the\n" +
                "moment the owner moves it - so the worst case is one sweep interval of staleness on an object\n" +
                "that was not moving. Pieces, parented objects and owned objects are never touched.");

            // Both its own handler and the fixtures key's handler further down work on
            // StaticPieceZSyncSkip.
            ZSyncStaticSkipEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "ZSyncStaticSkipEnabled", true,
                "Disable ZSyncTransform on player-built Pieces that never move. ZSyncTransform\n" +
                "is an IMonoUpdater that ticks every frame on every active instance, even when\n" +
                "the piece is a static wall whose position has been settled since placement.\n" +
                "Setting enabled=false on the component removes it from ZSyncTransform.Instances\n" +
                "via OnDisable so the per-frame iteration stops visiting it.\n\n" +
                "Eligibility is narrow and conservative: must be a Piece (player-built), must\n" +
                "have no parent transform (rules out ship/cart attachments), no body-velocity\n" +
                "or character-parent sync flag, no non-kinematic Rigidbody, and no component\n" +
                "from the animated/interactable safelist (Door, Container, Sign, Smelter,\n" +
                "CookingStation, Fireplace, Pickable, TeleportWorld, Bed, Ship, Vagon,\n" +
                "MineRock, ShieldGenerator, …) — the same surface as the mesh-bake unsafe\n" +
                "filter plus all interactables.\n\n" +
                "Risk surface: in solo this is essentially free. In multiplayer an admin\n" +
                "teleport on a static piece won't propagate to other clients until reload.\n" +
                "Disable this toggle if you hit a sync issue in MP and we'll look at it.");

            // Bool, default true.
            EffectAreaIdleSkipEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "EffectAreaIdleSkipEnabled", true,
                "Take EffectAreas that can never tick out of the MonoUpdaters list. EffectArea is the\n" +
                "LARGEST IMonoUpdater list in a built-up world - 848 instances in the 2026-09-26 census,\n" +
                "ahead of LightFlicker 562 and ZSyncTransform 354 - and MonoUpdaters copies the whole\n" +
                "list every call, so each instance costs a copy slot plus an interface dispatch fifty\n" +
                "times a second before its body runs.\n\n" +
                "Most of them do no work at all. EffectArea.CustomFixedUpdate returns unless a character\n" +
                "is inside, and the character list is only ever filled for a Heat area or one carrying a\n" +
                "status effect. Every other area - PlayerBase, NoMonsters, PrivateProperty, which is the\n" +
                "workbench and base-marker population of a settlement - has a permanently empty list, so\n" +
                "its tick is dead code for the object's whole lifetime.\n\n" +
                "Only updater-list membership is dropped; the component stays ENABLED, because\n" +
                "OnTriggerEnter/Exit live on it and Unity does not deliver trigger callbacks to a\n" +
                "disabled MonoBehaviour - disabling would break the NoMonsters and Burning bookkeeping.\n" +
                "The static area queries are fed in Awake and by collider overlap, never from the updater\n" +
                "list, so no game behaviour changes. Heat and status areas are left registered.");

            // Bool, default true.
            SkipUnchangedScans = EbmConfigMove.Bind<bool>(base.Config,
                "20 - Performance - Loading And Streaming", "SkipUnchangedScans", true,
                "Stop re-searching the whole active area for work that is not there. Every pass ZNetScene walks\n" +
                "every object near you looking for ones with no model yet; standing in a settlement that is over\n" +
                "113,000 objects visited to find zero, thirty times a second. This skips that search while the\n" +
                "near list, the distant list, the live object count and your zone are all unchanged.\n" +
                "It skips only the SEARCH, never the removal pass, so nothing can be deleted or stranded by it -\n" +
                "the worst case is a new object appearing up to a second late. It also rechecks itself every few\n" +
                "seconds by running a search it would have skipped and reporting whether that search found\n" +
                "anything; the status box prints 'confirmed the skip, 0 wrong'. Turn it off if it ever says WRONG.");

            // Widens ZSyncStaticSkipEnabled, and its handler re-judges at once.
            ZSyncStaticSkipFixtures = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "ZSyncStaticSkipFixtures", true,
                "Also stop position updates on stations and fixtures that never move - signs, smelters,\n" +
                "cooking stations, fermenters, beehives, portals, fireplaces, workbenches, wards and beds.\n" +
                "They were left running out of caution rather than need, and in a settlement they are a\n" +
                "large share of what is left. Item stands, armour stands, pickables and switches are never\n" +
                "included. Turn this off if another player ever sees one of these at an old position after\n" +
                "it was moved with an admin tool.");
            // Runs on every change of the fixtures key, in either direction.
            ZSyncStaticSkipFixtures.SettingChanged += (_, __) =>
            {
                // Reset comes first, so the judgement that follows starts from cleared state
                // rather than from results under the old setting.
                StaticPieceZSyncSkip.Reset();
                // Runs after Reset.
                StaticPieceZSyncSkip.Rejudge();
            };
            // Any change of the main ZSync key goes through KeyChanged, whichever way it went.
            ZSyncStaticSkipEnabled.SettingChanged +=
                (_, __) => StaticPieceZSyncSkip.KeyChanged();
            // Attached here, after the static-skip handlers.
            RemoteItemZSyncSkipEnabled.SettingChanged += (_, __) =>
            {
                // Only switching it on acts, looking over what is already loaded. Switching off
                // triggers nothing here.
                if (RemoteItemZSyncSkipEnabled.Value) RemoteItemZSyncSkip.ConsiderLoaded();
            };
            // Debug bool, default false.
            ZSyncStaticSkipVerbose = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging",
                "ZSyncStaticSkipVerbose", false,
                "Log a periodic summary of how many pieces have had their ZSync disabled and\n" +
                "how many prefabs are in the eligibility cache. Useful for verifying the\n" +
                "filter is hitting your prefab set as expected after a deploy.");

            // Its threshold, time cap and verbose keys follow.
            ClutterLodEnabled = EbmConfigMove.Bind<bool>(base.Config,
                "22 - Performance - Grass, Stands And Signs", "ClutterLodEnabled", true,
                "Skip ClutterSystem.LateUpdate while the player is standing still. Vanilla\n" +
                "re-walks the full grass-patch ring around the camera TWICE every frame\n" +
                "(generate + timeout, ~120 patches at default range) even when parked —\n" +
                "TorvaTra measures this at ~3 ms EVERY frame, the largest steady\n" +
                "cost on a natural (non-megabase) world. The grass set is identical frame to\n" +
                "frame while stationary, so we skip the pass until the player moves, with a\n" +
                "short TTL (below) keeping it ticking a few times a second and an immediate\n" +
                "escape when a rebuild is pending (terrain edit, quality change, ResetGrass).\n" +
                "Moving = full vanilla every frame, so grass-in and the player push effect\n" +
                "are unchanged. Disable if you see grass not refreshing while standing still.");
            // Range 0.05..8 m.
            ClutterLodMoveThreshold = EbmConfigMove.Bind<float>(base.Config,
                "22 - Performance - Grass, Stands And Signs", "ClutterLodMoveThreshold", 0.25f,
                new ConfigDescription(
                    "How far (meters) the player must move from the last clutter pass before\n" +
                    "ClutterSystem.LateUpdate runs again. Below this the player counts as\n" +
                    "parked and the pass is skipped. 0.25 m skips only when genuinely still;\n" +
                    "camera rotation / mouse-look doesn't move the player so it still skips.",
                    new AcceptableValueRange<float>(0.05f, 8f)));
            // Range 0.05..5 s. The default of 0.33 s gives 1/0.33 ≈ 3 forced passes a second.
            ClutterLodMaxSeconds = EbmConfigMove.Bind<float>(base.Config,
                "22 - Performance - Grass, Stands And Signs", "ClutterLodMaxSeconds", 0.33f,
                new ConfigDescription(
                    "Maximum time ClutterSystem.LateUpdate is skipped while parked before a\n" +
                    "forced vanilla pass. Keeps the grass-push trail decaying and picks up\n" +
                    "async heightmap-ready transitions. Lower = more responsive, less savings;\n" +
                    "higher = more savings, longer-lived frozen push trail. 0.33s ≈ 3 Hz.",
                    new AcceptableValueRange<float>(0.05f, 5f)));
            // Debug bool, default false.
            ClutterLodVerbose = EbmConfigMove.Bind<bool>(base.Config, "90 - Debugging", "ClutterLodVerbose", false,
                "Log a one-line summary every ~5 seconds tallying ClutterLod calls: how many were\n" +
                "skipped vs passed through, and the reason for each passthrough (moved past threshold,\n" +
                "ttl expired, m_forceRebuild pending, no local player, freefly, disabled). Useful when\n" +
                "ClutterSystem.LateUpdate cost in the TorvaTra overlay doesn't drop while\n" +
                "parked — the line will tell you whether the prefix is even being called, and if so,\n" +
                "what's forcing it to pass through to vanilla.");

            // These three keys are bound before PlayerFacingConfig.Apply, so their short wordings
            // apply too; their patches read them only from the first frame on.
            LightFlickerViewCull = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightFlickerViewCull", true,
                "A light whose whole range is outside the camera flickers at LightFlickerDistantRate. It needs LightFlickerLodEnabled. Off = distance tiers only.");
            // Bool, default true.
            LightSettingsEvent = EbmConfigMove.Bind<bool>(base.Config,
                "21 - Performance - Lights, Fires And Sound", "LightSettingsEvent", true,
                "Lights share one graphics-settings hook instead of one subscription each, so unloading many lights costs less. Off = vanilla.");
            // Bool, default true.
            MinimapFogPartialUpload = EbmConfigMove.Bind<bool>(base.Config,
                "23 - Performance - World Objects", "MinimapFogPartialUpload", true,
                "Newly explored map pixels upload as a small rectangle instead of the whole fog texture. Off = vanilla.");

            // Runs after every key in the block above is bound and before the headless gate, so it
            // happens on both paths.
            PlayerFacingConfig.Apply(base.Config);

            // Also runs before the headless gate, so config watching is set up even on a server
            // that stops below.
            CoreLink.WatchConfig(base.Config);

            // Dedicated-server gate. A headless server never renders, so the bake MATERIAL can never
            // work there; but a player-hosted world (host + client in one process) DOES render, so it
            // must NOT be skipped.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                && !BatchingRunOnServer.Value)
            {
                // Logged once, only on this branch.
                EasyBakeLog.Info($"{PluginName} v{PluginVersion}: dedicated server: EBM only enforces config (nothing is patched or drawn on a headless server; [Batching] RunOnServer = true to run it here anyway).");
                // Set before the component is disabled.
                EbmApi.Inert = true;
                // Turning off the MonoBehaviour keeps Unity from calling its per-frame methods.
                enabled = false;
                // The bracket opened by Begin is still closed on this path.
                EbmConfigMove.End(base.Config);
                // Skips the mesh cache, Harmony, the enable handler, patches, far init, the later
                // binds and the banner coroutine. The quit handler from the top stays subscribed.
                return;
            }

            // Runs only on the normal path, before patches can first be applied.
            MeshCacheStore.Initialize();

            // Created before ApplyPatches can first run, whether at start-up below or from the
            // handler.
            _harmony = new Harmony(PluginGUID);

            // Register a listener for the config toggle. The listener fires when the config file
            // is reloaded from disk OR when the in-game config manager writes a new value back.
            // Either path lets the user toggle the mod without restarting the game.
            PluginEnabled.SettingChanged += (_, __) =>
            {
                // The switch went back on while a staged disable is still pending
                // (s_disablingSince ≥ 0). Since the patches were never removed, clearing the
                // timestamp is all that is needed.
                if (PluginEnabled.Value && s_disablingSince >= 0f)
                {
                    // −1 is what this handler treats as "no disable in progress", given the ≥ 0
                    // test above.
                    s_disablingSince = -1f;
                    // Info line for the cancelled disable.
                    EasyBakeLog.Info($"{PluginName} re-enabled via config before the disable finished: " +
                              "patches were never removed, nothing to restore.");
                }
                else if (PluginEnabled.Value && !_patchesApplied)
                {
                    // Reached when the value is on, no disable is pending and no patches are
                    // applied, as after starting with PluginEnabled off. On with patches already
                    // applied matches no branch and does nothing.
                    ApplyPatches();
                    // Confirms the restore in the log.
                    EasyBakeLog.Info($"{PluginName} re-enabled via config — patches restored.");
                }
                else if (!PluginEnabled.Value && _patchesApplied)
                {
                    // Returns the skipped-piece count and, through the out parameter, the zone
                    // count used in the log line.
                    int skippedPieces = ZoneTracker.SkippedTotal(out int relapsedZones);
                    // With pieces still skipped, patches stay and the pieces are handed back
                    // first. With none, patches go at once. Off while unpatched matches no branch.
                    if (skippedPieces > 0)
                    {
                        // A flip during the restore window: put the relapsed zones back on the
                        // restore path, so the removal pass and the ~now timer finish the hand-back.
                        s_disablingSince = UnityEngine.Time.unscaledTime;
                        // Every skipped piece is handed back to the game. The line just above
                        // records the start time with Time.unscaledTime, which is never negative,
                        // so the ≥ 0 test above sees a pending disable.
                        ZoneTracker.HandBackAllSkipped();
                        // Reports the counts from SkippedTotal.
                        EasyBakeLog.Info($"{PluginName} disabling via config: {skippedPieces} skipped piece(s) in {relapsedZones} zone(s) are handed back to the game first; patches stay until every real piece exists and the support holds expire (60 s cap); nothing new is baked or skipped meanwhile.");
                    }
                    else
                    {
                        // Only taken when nothing is skipped, so no piece is waiting to be handed
                        // back.
                        RemovePatches();
                        // Info line for the immediate disable.
                        EasyBakeLog.Info($"{PluginName} disabled via config — patches removed, subsystem state reset.");
                    }
                }
            };

            // The :0 format prints whole seconds, so 60 shows as "60" and 12.4 as "12".
            EasyBakeLog.Debug($"[Keepalive] ZoneKeepaliveEnabled = {ZoneKeepaliveEnabled.Value} (default off since 1.2.86), radius " +
                    $"{ZoneKeepaliveRadius.Value} zone(s), {ZoneKeepaliveSeconds.Value:0} s after leaving");

            // Read once at start-up. Switching it on later goes through the handler above, which
            // runs ApplyPatches but none of the far Initialize calls below.
            if (PluginEnabled.Value)
            {
                // Patches go on before the far-view systems initialise.
                ApplyPatches();
                // One try around all eleven calls. A throw stops the rest, so if FarCache fails,
                // FarLights through FarRocks are not initialised. Only the message is logged.
                try
                {
                    // First of the far-view systems to initialise.
                    FarRendering.Initialize(base.Config);
                    // All eleven calls receive the same config file.
                    FarReach.Initialize(base.Config);
                    // Order inside the try decides what is left uninitialised after a throw.
                    FarZoneSet.Initialize(base.Config);
                    // Runs after FarZoneSet, inside the same try.
                    FarFog.Initialize(base.Config);
                    // Runs before the vegetation runner.
                    ImpostorEngine.Initialize(base.Config);
                    // Runs after ImpostorEngine.
                    FarVegRunner.Initialize(base.Config);
                    // Runs before FarLights and FarBuildings.
                    FarCache.Initialize(base.Config);
                    // Runs after FarCache.
                    FarLights.Initialize(base.Config);
                    // Runs after FarLights.
                    FarBuildings.Initialize(base.Config);
                    // Runs after FarBuildings.
                    FarTerrainTiles.Initialize(base.Config);
                    // Last in the try, so any earlier throw skips it.
                    FarRocks.Initialize(base.Config);
                }
                catch (Exception ex) { EasyBakeLog.Error("[Far] far view init failed: " + ex.Message); }
            }
            else
            {
                // Reached only when PluginEnabled is off at start-up. Nothing far-view is
                // initialised on this path.
                EasyBakeLog.Info($"BelriNia v{PluginVersion} loaded but PluginEnabled=false — no patches applied. Flip PluginEnabled to true in the config manager to enable live (no restart needed).");
            }

            // Plugin-owned idle-gate policy (the timing HINTS read these). Bound after the
            // patches.
            EasyBake.IdleGates.Bind(base.Config);
            // This Bind and those after it run on both branches of the PluginEnabled test, after
            // patches when they were applied.
            EasyBake.EbmParticleIdle.Bind(base.Config);
            // Same config file, inside the Begin/End bracket.
            EasyBake.EbmBakeMemRelease.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.GpuReleaseFence.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmHandoffCensus.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmShaderWarm.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.SnowFeed.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmSnowStore.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.PieceCaps.Bind(base.Config);
            // A second binding entry on SkipEligibility, separate from the static flags seeded
            // earlier.
            EasyBake.SkipEligibility.BindSnowLayer(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.Indirect.EbmRenderCensus.Bind(base.Config);
            // First of three EbmIndirect binding entries here; water occlusion follows two lines
            // later.
            EasyBake.Indirect.EbmIndirect.BindSkyDepth(base.Config);
            // Second EbmIndirect entry.
            EasyBake.Indirect.EbmIndirect.BindDepthCull(base.Config);
            // Sits between two EbmIndirect calls.
            EasyBake.WaterTightBounds.Bind(base.Config);
            // Third EbmIndirect entry.
            EasyBake.Indirect.EbmIndirect.BindWaterOccl(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.WaterHideBuried.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.WaterSplit.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.GpuFires.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.StandItemCull.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.SignTextCull.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmTerrainShader.Bind(base.Config);
            // EbmChurn has three binding entries called in a row.
            EasyBake.EbmChurn.Bind(base.Config);
            // Second EbmChurn entry.
            EasyBake.EbmChurn.BindWinterKeep(base.Config);
            // Third EbmChurn entry.
            EasyBake.EbmChurn.BindLevers481(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmMist.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmWater.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmWaterFarRing.Bind(base.Config);
            // Bound on both PluginEnabled branches.
            EasyBake.EbmFatWaterLook.Bind(base.Config);
            // Last subsystem Bind before the log line and End.
            EasyBake.EbmFtsGlobals.Bind(base.Config);
            // A fixed Info line written on every normal-path start; it reads no config.
            EasyBakeLog.Info("[Indirect] indirect draws: camera motion vectors "
                + "(12 RenderParams sites + the 2 impostor draws moved to RenderMeshIndirect; "
                + "1.2.350: RenderParams defaulted to Object and Unity re-drew our indirect "
                + "batches in its per-object motion-vector pass with Hidden/Internal-MotionVectors, "
                + "which knows nothing of the instance buffer: [ghost]'s capture 010313 frame 2086 "
                + "= Rowan's teal TAA wash)");
            // Runs after the subsystem binds and before End.
            EasyBake.InvulnerableClassifier.FollowSeasons();

            // Closes the bracket; no Bind follows in this method.
            EbmConfigMove.End(base.Config);
            // Runs after End on the normal path only.
            CoreLink.SayIfAbsent();
            // A registration failure is logged as a warning and start-up continues.
            try { Utilities.EbmHelpContent.Register(); }
            catch (Exception ex) { EasyBakeLog.Warn("Help registration failed: " + ex.Message); }

            // Registers DescribeStatus with CoreLink under StatusSource.
            CoreLink.RegisterStatus(StatusSource, DescribeStatus);
            // Last step, reached only on the normal path.
            base.StartCoroutine(EmitCompactBannerWhenZNetReady());
        }
    }
}
