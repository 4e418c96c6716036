/*
 * Decides whether this GPU can run the instanced draw path and logs a one-time description of the
 * device. WhyNot checks, in order, for a graphics device, compute support, shader model 4.5 and
 * then two optional SystemInfo capabilities, and returns the first failing reason or null. SayOnce
 * reports the same figures alongside a caller-given path state. Both read the optional
 * capabilities through reflection helpers that fall back rather than throw.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static class EbmGpuCaps
    {
        // The draw shader binds four structured buffers on the VERTEX stage.
        private const int NeedVertexBuffers = 4;

        /// <summary>
        /// Session-long latches: s_asked caches the WhyNot verdict, including a null verdict, and
        /// s_said stops the GPU line from repeating.
        /// </summary>
        private static bool s_asked, s_said;
        private static string s_why;

        /// <summary>Why this device cannot run the instanced path, or null when it can.</summary>
        internal static string WhyNot()
        {
            if (s_asked) return s_why;
            s_asked = true;

            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // -batchmode only; never true for a player.
                s_why = "no graphics device";
            }
            else if (!SystemInfo.supportsComputeShaders)
            {
                s_why = "this graphics card / API cannot run compute shaders";
            }
            else if (SystemInfo.graphicsShaderLevel < 45)
            {
                // The shader level is reported in tens, so a level of 35 prints "shader model
                // 3.5".
                s_why = "shader model " + (SystemInfo.graphicsShaderLevel / 10.0).ToString("0.0") + " (4.5 needed)";
            }
            else
            {
                // A missing property gives -1 or null, which means "unknown" and does not block
                // the path.
                int vsBufs = IntProp("maxComputeBufferInputsVertex", -1);
                bool? indirect = BoolProp("supportsIndirectArgumentsBuffer");
                // Only a known count under four, or an explicit false for indirect buffers, sets a
                // reason.
                if (vsBufs >= 0 && vsBufs < NeedVertexBuffers)
                    s_why = "this driver allows " + vsBufs + " structured buffer(s) in vertex shaders (" + NeedVertexBuffers + " needed)";
                else if (indirect == false)
                    s_why = "this graphics API has no indirect argument buffers";
            }
            return s_why;
        }

        /// <summary>Logs the GPU once, next to the path state. Deferred because it wants a device.</summary>
        internal static void SayOnce(string indirectState)
        {
            if (s_said) return;
            // Without a device this returns before setting s_said, so a later call can still log.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            s_said = true;
            int vsBufs = IntProp("maxComputeBufferInputsVertex", -1);
            bool? indirect = BoolProp("supportsIndirectArgumentsBuffer");
            EasyBakeLog.Info("[EBM] GPU: " + SystemInfo.graphicsDeviceVendor + " " + SystemInfo.graphicsDeviceName +
                " (" + SystemInfo.graphicsMemorySize + " MB), API " + SystemInfo.graphicsDeviceType + " " +
                "(" + SystemInfo.graphicsDeviceVersion + "), shader model " + (SystemInfo.graphicsShaderLevel / 10.0).ToString("0.0") +
                ", compute " + (SystemInfo.supportsComputeShaders ? "yes" : "no") +
                ", vertex structured buffers " + (vsBufs >= 0 ? vsBufs.ToString() : "n/a") +
                ", indirect args " + (indirect.HasValue ? (indirect.Value ? "yes" : "no") : "n/a") +
                ", platform " + Application.platform +
                "; indirect draw path: " + indirectState);
        }

        private static int IntProp(string name, int fallback)
        {
            try
            {
                PropertyInfo p = typeof(SystemInfo).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                // Any reflection or conversion failure returns the fallback.
                return p != null ? Convert.ToInt32(p.GetValue(null, null)) : fallback;
            }
            catch { return fallback; }
        }

        private static bool? BoolProp(string name)
        {
            try
            {
                PropertyInfo p = typeof(SystemInfo).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                // If the value is not a bool, the cast throws and the catch returns null.
                return p != null ? (bool?)p.GetValue(null, null) : null;
            }
            catch { return null; }
        }
    }
}
