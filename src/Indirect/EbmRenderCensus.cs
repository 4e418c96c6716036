/*
 * Accumulates what the Note calls report: instances and triangles per view, and draw calls per
 * source. Each note first runs Frame, which counts distinct frames by Time.frameCount. Once 30 s
 * of unscaled time have passed since the window opened, Frame logs per-frame averages at Info
 * level and zeroes every total. Bind must run before On can be true; with no bound entry, On is
 * false.
 */
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect
{
    // RenderCensus: what EBM drew a frame, averaged over 30 s: instances and triangles by view, and draw calls by
    // source. IndirectStats feeds it while On.
    internal static class EbmRenderCensus
    {
        /// <summary>
        /// Null until Bind runs.
        /// </summary>
        private static ConfigEntry<bool> s_on;
        // Views 0 to 14 as the args rows lay them out; 15 collects anything else.
        private static readonly long[] s_inst = new long[16], s_tris = new long[16];
        /// <summary>
        /// Draw totals per source, summed over the current window.
        /// </summary>
        private static long s_cam, s_sun, s_casc, s_lights, s_other, s_grass, s_legacy, s_imp;
        /// <summary>
        /// Starts at -1 so the very first note counts as a new frame.
        /// </summary>
        private static int s_frames, s_lastFrame = -1;
        /// <summary>
        /// A negative value means no window is open yet; the first note opens one.
        /// </summary>
        private static float s_next = -1f;

        internal static bool On => s_on != null && s_on.Value;

        internal static void Bind(ConfigFile config)
        {
            // The default is false, so nothing is counted until the setting is turned on.
            s_on = EbmConfigMove.Bind(config, "90 - Debugging", "RenderCensus", false,
                "Every 30 s a [RenderCensus] line: what EBM drew a frame, by view (instances, triangles) and by draw source (camera, sun, cascades, lights, other cameras, grass, legacy, impostors). Off = nothing is counted.");
        }

        internal static void NoteView(int view, long instances, long tris)
        {
            Frame();
            // Out-of-range views share the last slot: view 20 or view -1 both land in 15.
            int v = view >= 0 && view < 15 ? view : 15;
            s_inst[v] += instances;
            s_tris[v] += tris;
        }

        internal static void NoteSplit(int cam, int sunOnly, int cascades, int lights)
        {
            Frame();
            s_cam += cam; s_sun += sunOnly; s_casc += cascades; s_lights += lights;
        }

        internal static void NoteOther(int n) { Frame(); s_other += n; }
        internal static void NoteGrass(int n) { Frame(); s_grass += n; }
        internal static void NoteLegacy(int n) { Frame(); s_legacy += n; }
        internal static void NoteImpostors(int n) { Frame(); s_imp += n; }

        // Counts the frames seen; the first note of a frame past the window's end writes the line, so the new frame's
        // notes open the next window.
        private static void Frame()
        {
            // Only the first note of a frame does any work; later notes in the same frame return
            // here.
            if (Time.frameCount == s_lastFrame) return;
            s_lastFrame = Time.frameCount;
            float now = Time.unscaledTime;
            // The first note ever opens a window 30 s ahead, rather than logging straight away.
            if (s_next < 0f) s_next = now + 30f;
            // The frame-count check keeps the averages below from dividing by zero.
            if (now >= s_next && s_frames > 0)
            {
                s_next = now + 30f;
                // A double, so the averages are not rounded down by integer division: 36,000
                // camera draws over 1,800 frames prints 20.
                double f = s_frames;
                var sb = new StringBuilder("[RenderCensus] a frame over ").Append(s_frames).Append(" frames: draws camera ")
                    .Append((s_cam / f).ToString("0")).Append(", sun ").Append((s_sun / f).ToString("0"))
                    .Append(", cascades ").Append((s_casc / f).ToString("0")).Append(", lights ").Append((s_lights / f).ToString("0"))
                    .Append(", other cameras ").Append((s_other / f).ToString("0")).Append(", grass ").Append((s_grass / f).ToString("0"))
                    .Append(", legacy ").Append((s_legacy / f).ToString("0")).Append(", impostors ").Append((s_imp / f).ToString("0")).Append(';');
                // Views with nothing in either total are left out of the line.
                for (int v = 0; v < 16; v++)
                    if (s_inst[v] > 0 || s_tris[v] > 0)
                        sb.Append(v < 15 ? " view " + v : " other").Append(' ').Append((s_inst[v] / f).ToString("0")).Append(" inst ")
                          .Append((s_tris[v] / f).ToString("0")).Append(" tris;");
                EasyBakeLog.Info(sb.ToString());
                System.Array.Clear(s_inst, 0, 16);
                System.Array.Clear(s_tris, 0, 16);
                s_cam = s_sun = s_casc = s_lights = s_other = s_grass = s_legacy = s_imp = 0;
                // Totals are zeroed before the current frame is counted, so the frame whose note
                // triggered the log opens the new window.
                s_frames = 0;
            }
            s_frames++;
        }
    }
}
