using System;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
    // The fog texture travels only when exploration changes, and only the region that changed.
    [HarmonyPatch(typeof(Minimap), "Explore", typeof(Vector3), typeof(float))]
    public static class Minimap_Explore_FogPatch
    {
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogRef =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
        private static readonly Func<Minimap, int, int, bool> ExplorePixel =
            AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(
                AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(int), typeof(int) }));
        /// <summary>
        /// A custom delegate is needed because Func cannot express out parameters.
        /// </summary>
        private delegate void WorldToPixelFn(Minimap map, Vector3 p, out int px, out int py);
        private static readonly WorldToPixelFn WorldToPixel =
            AccessTools.MethodDelegate<WorldToPixelFn>(AccessTools.Method(typeof(Minimap), "WorldToPixel",
                new Type[] { typeof(Vector3), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }));

        /// <summary>
        /// Shared across calls. It is only ever replaced by a larger or differently formatted
        /// texture and never shrinks.
        /// </summary>
        private static Texture2D s_staging;
        private static bool s_announced;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        public static bool Prefix(Minimap __instance, Vector3 p, float radius, bool __runOriginal)
        {
            if (!__runOriginal || !BelriNiaPlugin.MinimapFogPartialUpload.Value) return true;
            Texture2D fog = FogRef(__instance);
            // Partial upload needs a single-mip fog texture and a GPU with basic texture copy
            // support. Anything else keeps the original tail.
            if (fog == null || fog.mipmapCount > 1 ||
                (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.Basic) == 0)
            {
                return true;
            }

            int size = __instance.m_textureSize;
            // Example: radius 100 with pixel size 64 gives ceil(1.5625) = 2, so a 5x5 pixel square
            // is scanned.
            int pixels = (int)Mathf.Ceil(radius / __instance.m_pixelSize);
            WorldToPixel(__instance, p, out int affectedX, out int affectedY);

            // Same loop as the original, also tracking the bounds of the pixels that changed.
            int minX = int.MaxValue, minY = int.MaxValue;
            // -1 marks "nothing changed". maxX stays negative unless some pixel reports a change.
            int maxX = -1, maxY = -1;
            for (int y = affectedY - pixels; y <= affectedY + pixels; y++)
            {
                if (y < 0 || y >= size) continue;
                for (int x = affectedX - pixels; x <= affectedX + pixels; x++)
                {
                    if (x < 0 || x >= size) continue;
                    if (new Vector2(x - affectedX, y - affectedY).magnitude > pixels) continue;
                    if (!ExplorePixel(__instance, x, y)) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            // When nothing was newly explored, nothing is uploaded and the original is still
            // skipped.
            if (maxX < 0) return false;

            // The bounds are inclusive. For example, minX 10 and maxX 14 give w = 5.
            int w = maxX - minX + 1;
            int h = maxY - minY + 1;
            if (!Upload(fog, minX, minY, w, h))
            {
                // The loop has already written the pixels, so the fallback only has to upload the
                // whole texture.
                fog.Apply();
                return false;
            }

            if (!s_announced)
            {
                s_announced = true;
                EasyBakeLog.Info("[MinimapFog] explored map pixels upload as a small rectangle instead of the whole fog texture");
            }
            EasyBakeLog.Debug($"[MinimapFog] uploaded {w}x{h} of {size}x{size}");
            return false;
        }

        // Rectangle upload through a staging texture. Returns false and lets the caller fall back
        // if anything about the formats stops agreeing.
        private static bool Upload(Texture2D fog, int x, int y, int w, int h)
        {
            try
            {
                // CopyTexture needs matching formats, so a format change forces a new staging
                // texture, just as a too-small size does.
                if (s_staging == null || s_staging.width < w || s_staging.height < h ||
                    s_staging.graphicsFormat != fog.graphicsFormat)
                {
                    if (s_staging != null) UnityEngine.Object.Destroy(s_staging);
                    // The texture is square and at least 64 wide, so small rectangles share one
                    // texture. Example: 5x3 gets 64x64, and 80x20 gets 80x80.
                    int size = Mathf.Max(64, Mathf.Max(w, h));
                    s_staging = new Texture2D(size, size, fog.graphicsFormat,
                        UnityEngine.Experimental.Rendering.TextureCreationFlags.None)
                    { name = "_EBM fog staging" };
                }

                s_staging.SetPixels(0, 0, w, h, fog.GetPixels(x, y, w, h));
                // Uploads staging without mipmaps. CopyTexture then moves the rectangle on the
                // GPU, so the fog itself is never fully re-uploaded.
                s_staging.Apply(false);
                Graphics.CopyTexture(s_staging, 0, 0, 0, 0, w, h, fog, 0, 0, x, y);
                return true;
            }
            catch (Exception ex)
            {
                EasyBakeLog.Debug("[MinimapFog] rectangle upload failed, whole texture this time: " + ex.Message);
                return false;
            }
        }
    }
}
