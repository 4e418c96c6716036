/*
 * Keeps the snow callbacks that another mod registers and answers far-building and impostor snow
 * queries through them, turning any thrown exception into a no-snow answer. There are two paths.
 * Register binds per-position cover and exposure, which Level turns into a baked 0..4 step.
 * RegisterFarShape binds a static class source, read by ClassAt, for layer mode. Changes to either
 * path can mark FarBuildingDraw's snow as dirty. OwnerShapeActive reads one property of the owning
 * mod through reflection and caches the result.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    // Season snow on far buildings and impostors. The owning mod registers how snow sits
    // on things (coverage, exposure) and on the whole world; unbound, far buildings come
    // out plain.
    internal static class FarSnow
    {
        // The snow cover property, and the previous name kept for shaders that still read it.
        internal static readonly int SnowCoverId = Shader.PropertyToID("_EbmSnowCover");
        internal static readonly int LegacySnowCoverId = Shader.PropertyToID("_VedrSnowCover");

        private static Func<bool> s_active;
        private static Func<Vector3, float> s_cover;
        private static Func<Vector3, float> s_exposure;
        private static Func<int> s_revision;
        private static Func<float> s_world;
        private static Func<Vector3, float> s_farShape;
        private static bool s_shapeLooked;
        private static PropertyInfo s_shapeProp;
        private static bool s_shapeVal;
        /// <summary>
        /// -1 means the property has never been read, so the first OwnerShapeActive read always
        /// queries it.
        /// </summary>
        private static float s_shapeAt = -1f;

        // Null callbacks withdraw the binding.
        internal static void Register(Func<bool> active, Func<Vector3, float> coverAt,
            Func<Vector3, float> exposureAt, Func<int> revision, Func<float> worldSnow01)
        {
            // All five callbacks are replaced together. Bound needs active, cover and exposure;
            // revision and world amount are optional.
            s_active = active;
            s_cover = coverAt;
            s_exposure = exposureAt;
            s_revision = revision;
            s_world = worldSnow01;
            // Far buildings are marked dirty here only when the snow layer is not in use.
            if (!Layer) FarBuildingDraw.MarkSnowDirty();
            EasyBakeLog.Info(Bound
                ? "[Far] season snow registered (cover + exposure"
                    + (revision != null ? " + revision" : "") + (worldSnow01 != null ? " + world amount" : "")
                    + "): far buildings and impostors follow it"
                : worldSnow01 != null
                    ? "[Far] season snow registered for impostors only (world amount)"
                    : "[Far] season snow withdrawn: far buildings plain, impostors use altitude snow");
        }

        // The owner's static coverage class at a position. Registered, far copies draw
        // snow as a layer instead of merging the vanilla snow caps. Null withdraws it.
        internal static void RegisterFarShape(Func<Vector3, float> classAt)
        {
            // Re-registering an equal delegate does nothing: there is no dirty mark and no log
            // line.
            if (s_farShape == classAt) return;
            bool had = s_farShape != null;
            s_farShape = classAt;
            FarBuildingDraw.MarkSnowDirty();
            EasyBakeLog.Info(classAt != null
                ? "[Far] snow layer source registered: far buildings draw snow as a layer (static class x shelter baked per copy, the snow owner's live amount on top); vanilla snow cap meshes are no longer merged into far copies"
                : had ? "[Far] snow layer source withdrawn: far copies merge the vanilla snow caps again" : "[Far] snow layer source: none");
        }

        /// <summary>
        /// Besides a source, the layer needs the plugin's FarSnowLayer setting to be either absent
        /// or on.
        /// </summary>
        internal static bool Layer => s_farShape != null && (BelriNiaPlugin.FarSnowLayer == null
            || BelriNiaPlugin.FarSnowLayer.Value);

        // The owner's PieceShapeActive, read by reflection and memoized for 1 s.
        internal static bool OwnerShapeActive
        {
            get
            {
                // The type and property are looked up only once; if either is missing, the
                // property reads false from then on.
                if (!s_shapeLooked)
                {
                    s_shapeLooked = true;
                    var t = System.Type.GetType("Vedr.VedrApi, Norger.Vedr");
                    s_shapeProp = t?.GetProperty("PieceShapeActive",
                        BindingFlags.Public | BindingFlags.Static);
                }
                if (s_shapeProp == null) return false;
                float now = Time.unscaledTime;
                // For example, a read at 10.2 s queries and caches the value; reads before 11.2 s
                // return that cached value.
                if (now - s_shapeAt < 1f && s_shapeAt >= 0f) return s_shapeVal;
                s_shapeAt = now;
                try { s_shapeVal = (bool)s_shapeProp.GetValue(null); }
                catch { s_shapeProp = null; s_shapeVal = false; }
                return s_shapeVal;
            }
        }

        internal static float ClassAt(Vector3 pos)
        {
            var f = s_farShape;
            // -1 means no class: there is no source, the source threw, or its value was unusable.
            if (f == null) return -1f;
            float v;
            try { v = f(pos); }
            catch (Exception e)
            {
                EasyBakeLog.Warn("[Far] the snow layer source threw, far snow layer off until it registers again: " + e.Message);
                // A throwing source is dropped and far buildings are marked dirty again; the layer
                // stays off until RegisterFarShape binds a source again.
                s_farShape = null;
                FarBuildingDraw.MarkSnowDirty();
                return -1f;
            }
            // Negative, NaN and infinite values become -1, and anything above 3 is capped: 4.5
            // reads as 3, and -0.2 reads as -1.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? -1f : UnityEngine.Mathf.Min(v, 3f);
        }

        internal static bool Bound
        {
            get { return s_active != null && s_cover != null && s_exposure != null; }
        }

        internal static bool Active
        {
            // The owner's active callback is called only when all three required callbacks are
            // bound.
            get { try { return Bound && s_active(); } catch { return false; } }
        }

        internal static int Revision
        {
            get { try { return s_revision != null ? s_revision() : 0; } catch { return 0; } }
        }

        internal static float CoverAt(Vector3 pos)
        {
            try { return s_cover != null ? s_cover(pos) : 0f; } catch { return 0f; }
        }

        // The owner's snow level for a copy at `pos` with its top at `top`: coverage x
        // exposure, quantized to five steps (0..4).
        internal static byte Level(Vector3 pos, Vector3 top)
        {
            // Any failure, including an unbound callback, yields level 0.
            try
            {
                float cover = s_cover(pos);
                // Cover at or below 0.01 returns before exposure is ever asked.
                if (cover <= 0.01f) return 0;
                float lift = s_exposure(top);
                float value = UnityEngine.Mathf.Clamp01(cover * lift);
                // For example, cover 0.8 and exposure 0.7 give 0.56, which times 4 is 2.24 and
                // rounds to 2; cover 1 with exposure 1.5 clamps to 1 and gives 4.
                return (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(value * 4f), 0, 4);
            }
            catch { return 0; }
        }

        // The whole-world 0..1 amount, for the impostors.
        internal static bool WorldAmount(out float amount)
        {
            amount = 0f;
            if (s_world == null) return false;
            try
            {
                float a = s_world();
                // A negative value is treated as no amount, and amount stays 0; values above 1
                // clamp to 1.
                if (a < 0f) return false;
                amount = UnityEngine.Mathf.Clamp01(a);
                return true;
            }
            catch { return false; }
        }
    }
}
