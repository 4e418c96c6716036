/*
 * Public face of the impostor engine. It binds its config entries once, gives each setting with a
 * default for use before binding, and holds a session override for the enabled switch. It forwards
 * kind and cell calls to ImpostorKinds, ImpostorPool and ImpostorHandOff. RegisterKind and SetCell
 * do nothing, returning -1 or null, unless running as a client, and they call ImpostorDraw.Ensure
 * before handing over. ForgetKind, ClearCell and ClearOwner forward without that check. Events
 * fire through wrappers that log a listener's exception at debug level instead of letting it reach
 * the caller.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    public static class ImpostorEngine
    {
        public const int ApiVersion = 1;

        internal const string Tag = "[FarImpostors] ";

        // ---- settings ------------------------------------------------------------------------
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<bool> CfgSmoothViews;
        internal static ConfigEntry<bool> CfgMidLod;
        internal static ConfigEntry<bool> CfgCacheOnDisk;
        internal static ConfigEntry<Sharpness> CfgSharpness;
        internal static ConfigEntry<float> CfgMidDistance;
        internal static ConfigEntry<float> CfgDistance;
        internal static ConfigEntry<float> CfgBakeBudget, CfgUploadBudget;
        private static bool s_bound;

        internal static void Initialize(ConfigFile config)
        {
            // The s_bound guard makes binding happen only once; later calls, and a null config, do
            // nothing.
            if (config == null || s_bound) return;
            s_bound = true;
            CfgEnabled = EbmConfigMove.Bind(config, "03 - Far Rendering", "Far Trees", false,
                "Draws far trees (and the far objects other parts and mods hand to EBM's impostor " +
                "engine, such as far rocks past their mesh band) as baked impostors out to the " +
                "impostor distance. Off = nothing is baked or drawn. Needs Far Rendering on.");
            CfgSharpness = EbmConfigMove.Bind(config, "05 - Far Trees", "Sharpness", Sharpness.Medium,
                "How sharp far trees look: Low 64, Medium 128, High 192, Ultra 256 pixels per view. " +
                "Higher costs video memory (about 0.7 / 2.7 / 6 / 11 MB a kind). A change re-bakes " +
                "in the background; the old look stays until the new one is ready.");
            CfgSmoothViews = EbmConfigMove.Bind(config, "05 - Far Trees", "Smooth views", true,
                "Blend the 3 nearest baked views (smooth turning). Off = 1 view, a little cheaper.");
            CfgMidLod = EbmConfigMove.Bind(config, "05 - Far Trees", "Mid-LOD trees", false,
                "Draw real far-LOD tree meshes between the game's own trees and the impostors (closer " +
                "far trees look solid). Costs GPU time.");
            // The 300..3500 m range is enforced by AcceptableValueRange on the entry.
            CfgMidDistance = EbmConfigMove.Bind(config, "05 - Far Trees", "Mid-LOD distance", 1200f,
                new ConfigDescription("Outer edge of the mid-LOD band in metres.", new AcceptableValueRange<float>(300f, 3500f)));
            CfgDistance = EbmConfigMove.Bind(config, "05 - Far Trees", "Impostor distance", 2500f,
                new ConfigDescription("How far impostors are drawn, in metres.", new AcceptableValueRange<float>(600f, 6000f)));
            CfgCacheOnDisk = EbmConfigMove.Bind(config, "05 - Far Trees", "Cache atlases on disk", true,
                "Keep baked atlases on disk so a relaunch does not bake again.");
            CfgBakeBudget = EbmConfigMove.Bind(config, "05 - Far Trees", "Bake budget ms", 2f,
                new ConfigDescription("Main-thread milliseconds a frame for baking (one view at most a frame).", new AcceptableValueRange<float>(0.5f, 6f)));
            CfgUploadBudget = EbmConfigMove.Bind(config, "05 - Far Trees", "Upload budget ms", 0.5f,
                new ConfigDescription("Main-thread milliseconds a frame for uploading far instances.", new AcceptableValueRange<float>(0.1f, 2f)));
            EasyBakeLog.Debug("[FarImpostors] keys bound by EBM");
        }

        // The logical switch behind both Enabled and Status
        internal static bool Enabled
        { get { bool? s = s_sessionOverride; return s.HasValue ? s.Value : FarRendering.On && CfgEnabled != null && CfgEnabled.Value; } }
        /// <summary>
        /// Each accessor below returns the same default its Bind call uses whenever the entry is
        /// not yet bound.
        /// </summary>
        internal static Sharpness SharpnessNow => CfgSharpness == null ? Sharpness.Medium : CfgSharpness.Value;
        internal static bool SmoothViews => CfgSmoothViews == null || CfgSmoothViews.Value;
        internal static bool MidLodOn => CfgMidLod != null && CfgMidLod.Value;
        internal static float MidDistance => CfgMidDistance == null ? 1200f : CfgMidDistance.Value;
        internal static float Distance => FarReach.For(OwnDistance);
        // This engine's own need, clamped to 600..6000 m.
        internal static float OwnDistance => Mathf.Clamp(FarReach.Or(CfgDistance != null ? CfgDistance.Value : 2500f), 600f, 6000f);
        internal static bool CacheOnDisk => CfgCacheOnDisk == null ? true : CfgCacheOnDisk.Value;
        internal static float BakeBudgetMs => CfgBakeBudget == null ? 2f : CfgBakeBudget.Value;
        internal static float UploadBudgetMs => CfgUploadBudget == null ? 0.5f : CfgUploadBudget.Value;

        // Null = no opinion; the user's settings govern.
        private static bool? s_sessionOverride;
        /// <summary>
        /// Passing null gives control back to FarRendering and the user's settings. A value set
        /// here wins over both, in Enabled as well as in Status.
        /// </summary>
        internal static void SessionOverride(bool? on) { s_sessionOverride = on; }

        // ---- read-only state -----------------------------------------------------------------
        public static bool Active => ImpostorDraw.Running;
        public static int LookRevision => ImpostorKinds.LookRevision;

        // ---- events --------------------------------------------------------------------------
        public static event Action OnReady;
        public static event Action OnInstancesChanged;
        public static event Action<Vector2s> ZoneHandedOff;

        /// <summary>
        /// Catching the exception keeps a failing listener from breaking the engine code that
        /// raises the event.
        /// </summary>
        internal static void RaiseReady() { try { OnReady?.Invoke(); } catch (Exception e) { EasyBakeLog.Debug("[FarImpostors] OnReady listener threw: " + e.Message); } }
        internal static void RaiseInstancesChanged() { try { OnInstancesChanged?.Invoke(); } catch (Exception e) { EasyBakeLog.Debug("[FarImpostors] OnInstancesChanged listener threw: " + e.Message); } }
        internal static void RaiseHandedOff(Vector2s z) { try { ZoneHandedOff?.Invoke(z); } catch (Exception e) { EasyBakeLog.Debug("[FarImpostors] ZoneHandedOff listener threw: " + e.Message); } }

        // ---- the API -------------------------------------------------------------------------
        public static int RegisterKind(string owner, GameObject prefab, KindOptions options)
        {
            // On a non-client, -1 is returned and nothing is set up.
            if (!Live()) return -1;
            ImpostorDraw.Ensure();
            // Drawing and assets are readied before the kind is registered.
            ImpostorAssets.Ready();
            return ImpostorKinds.Register(owner, prefab, options);
        }

        public static void ForgetKind(int kind) => ImpostorKinds.Forget(kind);
        public static KindInfo GetKindInfo(int kind) => ImpostorKinds.Info(kind);

        public static object SetCell(string owner, long cellKey, Bounds bounds, ImpostorInstance[] instances)
        {
            if (!Live()) return null;
            ImpostorDraw.Ensure();
            // A null instance array is passed on with a count of 0.
            return ImpostorPool.SetCell(owner, cellKey, bounds, instances, instances != null ? instances.Length : 0);
        }

        public static object SetCell(string owner, long cellKey, Bounds bounds, ImpostorInstance[] instances, int count)
        {
            if (!Live()) return null;
            ImpostorDraw.Ensure();
            // The caller's count is passed on unchanged instead of the array length.
            return ImpostorPool.SetCell(owner, cellKey, bounds, instances, count);
        }

        /// <summary>
        /// Clearing is forwarded even when not running as a client.
        /// </summary>
        public static void ClearCell(string owner, long cellKey) => ImpostorPool.ClearCell(owner, cellKey);
        public static void ClearOwner(string owner) => ImpostorPool.ClearOwner(owner);
        public static void MarkZoneStanding(Vector2s zone, bool standing) => ImpostorHandOff.Mark(zone, standing);

        public static GraphicsBuffer InstanceBuffer => ImpostorPool.Buffer;

        internal static bool Live() => FarRunner.Client;
        public static int InstanceHighWater => ImpostorPool.HighWater;

        public static string Status()
            => !FarRunner.Client
                ? "far impostors: dedicated server (draws nothing)"
                : "far impostors: " + (Enabled ? "on" : "off") + (s_sessionOverride.HasValue ? " (session override)" : "") + "; " + ImpostorDraw.StatusText() + "; " + ImpostorKinds.StatusText() + "; " + ImpostorPool.StatusText();

        /// <summary>
        /// Stored in config by name. Medium is used when the entry is not bound.
        /// </summary>
        public enum Sharpness
        {
            Low = 0,
            Medium = 1,
            High = 2,
            Ultra = 3,
        }
    }
}
