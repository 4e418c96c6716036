/*
 * Holds three pieces of WearNTear instrumentation that share a 30-second reporting beat. A
 * transpiler swaps the one MaterialPropertyBlock allocation in WearNTear.Awake for a call that
 * returns either a fresh block or one shared block, depending on ShareAwakePropertyBlock.
 * ShellPieces keeps per-period counters of shells made, declined skips and hand-backs behind a
 * switch that returns false, and its Tick writes a debug line and then calls SupportCensus.Report.
 * SupportCensus brackets WearNTear.UpdateSupport with a prefix and a postfix, watches
 * ClearCachedSupport in between through the shared s_in field, and counts full-support reads taken
 * from colliders that carry no WearNTear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // WearNTear.Awake creates a MaterialPropertyBlock for every placed piece . With ShareAwakePropertyBlock on,
    // that allocation is replaced by one shared block .
    [HarmonyPatch]
    internal static class WearNTearAwakeBlock
    {
        /// <summary>
        /// Created on the first call with the setting on, then handed to every later Awake while
        /// the setting stays on.
        /// </summary>
        private static MaterialPropertyBlock s_shared;
        private static int s_shared_count;
        private static int s_new_count;
        private static float s_nextLog;
        private static bool s_saidOn;

        /// <summary>
        /// Read on each call, so switching the setting takes effect on the next piece; an unbound
        /// setting counts as off.
        /// </summary>
        private static bool On
        {
            get
            {
                return BelriNiaPlugin.ShareAwakePropertyBlock != null && BelriNiaPlugin.ShareAwakePropertyBlock.Value;
            }
        }

        //   Called by Awake in place of `new MaterialPropertyBlock()` .
        public static MaterialPropertyBlock Block()
        {
            // Off, every Awake still gets its own block
            if (!On)
            {
                s_new_count++;
                Report();
                return new MaterialPropertyBlock();
            }

            if (s_shared == null) s_shared = new MaterialPropertyBlock();
            if (!s_saidOn)
            {
                // The notice is logged once per session, on the first shared block.
                s_saidOn = true;
                EasyBakeLog.Info("[WearNTear] ShareAwakePropertyBlock on: pieces share the one property block Awake makes and never uses");
            }
            s_shared_count++;
            Report();
            return s_shared;
        }

        // A logged line every 30 unscaled seconds, of both kinds of Awake seen in that time .
        private static void Report()
        {
            // s_nextLog starts at 0, so the very first Awake opens a period and its report covers
            // only that call.
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            if (s_shared_count > 0 || s_new_count > 0)
            {
                if (EasyBakeLog.DebugOn())
                {
                    EasyBakeLog.Debug("[WearNTear] Awake property blocks, last 30 s: " + s_shared_count + " not allocated (shared), " + s_new_count + " allocated (ShareAwakePropertyBlock " + (On ? "on" : "off") + ")");
                }
            }
            // The counters are cleared at every period end even when debug logging is off, so each
            // line covers only the last 30 s.
            s_shared_count = 0;
            s_new_count = 0;
        }

        // Replaces the single `new MaterialPropertyBlock()` in WearNTear.Awake with a call to Block . Any other count
        // of matches leaves Awake as the game has it .
        [HarmonyPatch(typeof(WearNTear), "Awake")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            // The target is the parameterless constructor; a Newobj with any other operand is left
            // alone.
            ConstructorInfo ctor = AccessTools.Constructor(typeof(MaterialPropertyBlock), Type.EmptyTypes);
            MethodInfo block = AccessTools.Method(typeof(WearNTearAwakeBlock), "Block");
            int hits = 0;
            // code keeps the game's instructions untouched for the fallback; read is a second list
            // whose entries get replaced.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<CodeInstruction> read = new List<CodeInstruction>(code);

            for (int i = 0; i < read.Count; i++)
            {
                if (read[i].opcode != OpCodes.Newobj)
                {
                    continue;
                }

                ConstructorInfo operand = read[i].operand as ConstructorInfo;
                if (operand == null || operand != ctor)
                {
                    continue;
                }

                // A static call with no arguments that returns a block leaves the evaluation stack
                // as the newobj did, so the following instructions need no change.
                CodeInstruction replacement = new CodeInstruction(OpCodes.Call, block);
                // Labels and exception-block markers move to the replacement, so branches and try
                // regions that pointed at the newobj still land on it.
                replacement.labels.AddRange(read[i].labels);
                replacement.blocks.AddRange(read[i].blocks);
                read[i] = replacement;
                hits++;
            }

            // With zero or several matches the whole edit is dropped, e.g. a second allocation in
            // Awake gives 2 hits and the untouched list is returned.
            if (hits != 1)
            {
                EasyBakeLog.Warn("[WearNTear] ShareAwakePropertyBlock: expected one `new MaterialPropertyBlock()` in WearNTear.Awake, found " + hits + "; Awake left exactly as the game has it");
                return code;
            }

            return read;
        }
    }

    // Building pieces kept as the game's own object while the bake draws them . The key is currently always off .
    internal static class ShellPieces
    {
        /// <summary>
        /// Per-period counters cleared by ResetPeriod; s_madeTotal alone runs for the whole
        /// session.
        /// </summary>
        private static int s_made;
        private static int s_madeTotal;
        private static int s_declinedSkip;
        private static int s_frames;
        private static long s_makeTicks;
        private static bool s_saidOn;
        private static float s_nextReport;

        /// <summary>
        /// With On false, KeepsReal returns false, Begin returns 0 so End returns at once, and
        /// NoteHandBack only forwards to EbmChurn.
        /// </summary>
        internal static bool On { get { return false; } }
        internal static bool KeepsReal(SkipEligibility.PrefabInfo info)
        {
            return info != null && info.HasWear && On;
        }
        internal static bool KeepsReal(int prefabHash)
        {
            return On && SkipEligibility.Get(prefabHash).HasWear;
        }
        internal static void NoteDeclinedSkip()
        {
            s_declinedSkip++;
            SayOn();
        }

        // A single hand-back, counted by reason .
        internal static void NoteHandBack(Reason r)
        {
            // The churn tracker hears of every hand-back whether or not the key is on; only the
            // local counts depend on it.
            EbmChurn.NoteHandBack((int)r, 1);
            if (!On) return;
            // The enum value is the index, so Reason, ReasonNames and s_handedBack must keep the
            // same five entries in the same order.
            s_handedBack[(int)r] += 1;
        }

        // A hand-back of n pieces at once .
        internal static void NoteHandBack(Reason r, int n)
        {
            EbmChurn.NoteHandBack((int)r, n);
            if (!On) return;
            s_handedBack[(int)r] += n;
        }

        private static void SayOn()
        {
            if (s_saidOn) return;
            s_saidOn = true;
            EasyBakeLog.Info("[Shell] ShellDamageablePieces on: building pieces the bake draws are created by the game as usual and drawn by the bake with their own renderers switched off; no stand-in collider replaces them, so wear and support run on the real piece");
        }
        internal static long Begin()
        {
            // A zero start marks an unmeasured make, which End uses to skip the counters.
            return On ? Stopwatch.GetTimestamp() : 0;
        }
        internal static void End(long start)
        {
            if (start == 0) return;
            s_makeTicks += Stopwatch.GetTimestamp() - start;
            s_made++;
            s_madeTotal++;
            SayOn();
        }
        internal static void Tick()
        {
            // Frames are counted once per frame number, so several Tick calls in one frame add one
            // frame to the per-frame average.
            int frame = Time.frameCount;
            if (frame != s_lastFrame)
            {
                s_lastFrame = frame;
                s_frames++;
            }

            if (Time.unscaledTime < s_nextReport) return;
            // The first call only arms the 30-second timer and clears anything counted before it,
            // so no partial first period is logged.
            bool firstRow = s_nextReport == 0f;
            s_nextReport = Time.unscaledTime + 30f;
            if (firstRow)
            {
                ResetPeriod();
                return;
            }

            if (EasyBakeLog.DebugOn())
            {
                // The line is written only with something to show: the key on, shells made, or
                // census hits.
                if (On || s_made > 0 || SupportCensus.Any)
                {
                    // Stopwatch ticks to milliseconds, e.g. 2,000,000 ticks at a 10 MHz frequency
                    // is 200 ms; the per-frame figure divides by the frames counted in the period.
                    double ms = s_makeTicks * 1000.0 / Stopwatch.Frequency;
                    StringBuilder sb = new StringBuilder(256);
                    sb.Append("[Shell] last 30 s: ").Append(s_made).Append(" shell(s) made (").Append(s_madeTotal)
                      .Append(" this session), ").Append(s_declinedSkip)
                      .Append(" stand-in skip(s) declined for a shell; silencing cost ").Append(ms.ToString("F2"))
                      .Append(" ms total, ").Append(s_frames > 0 ? (ms / s_frames).ToString("F4") : "0")
                      .Append(" ms/frame; handed back:");
                    for (int i = 0; i < s_handedBack.Length; i++)
                    {
                        sb.Append(' ').Append(ReasonNames[i]).Append(' ').Append(s_handedBack[i])
                          .Append(i < s_handedBack.Length - 1 ? "," : "");
                    }
                    sb.Append(" (key ").Append(On ? "on" : "off").Append(')');
                    EasyBakeLog.Debug(sb.ToString());
                }
            }

            // Called every period, even with debug off, so the census counters are cleared on the
            // same 30-second beat.
            SupportCensus.Report(On);
            ResetPeriod();
        }
        private static void ResetPeriod()
        {
            s_made = 0;
            s_declinedSkip = 0;
            s_makeTicks = 0;
            s_frames = 0;
            Array.Clear(s_handedBack, 0, s_handedBack.Length);
        }

        private static readonly string[] ReasonNames = { "look change / damage / repair / fire", "hammer highlight", "Ashlands burning", "removed", "stand-ins handed back when the key turned on" };
        private static readonly int[] s_handedBack = new int[5];
        private static int s_lastFrame = -1;

        internal enum Reason { LookOrDamage, Highlight, AshlandsBurn, Removed, StandInsHandedBackOnKey }
    }

    // Counts, at the debug level, the support reads in WearNTear.UpdateSupport that took full support from a
    // collider that carries no WearNTear, and how many of those were stand-ins . It only reads what the game holds .
    [HarmonyPatch]
    internal static class SupportCensus
    {
        /// <summary>
        /// Accessors for the game's private fields, bound once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> s_support
            = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
        private static readonly AccessTools.FieldRef<WearNTear, List<Collider>> s_supportColliders
            = AccessTools.FieldRefAccess<WearNTear, List<Collider>>("m_supportColliders");
        private static readonly AccessTools.FieldRef<WearNTear, Collider[]> s_colliders
            = AccessTools.FieldRefAccess<WearNTear, Collider[]>("m_colliders");
        /// <summary>
        /// A placeholder until Ready looks the layer up by name.
        /// </summary>
        private static int s_terrainLayer = -2;

        private static Func<WearNTear, float> s_maxSupport;
        private static Collider[] s_buffer;
        /// <summary>
        /// Set once a lookup or a census step fails; after that the census stays off for the
        /// session.
        /// </summary>
        private static bool s_broken;

        /// <summary>
        /// The piece whose UpdateSupport is in progress, set in the prefix and cleared in the
        /// postfix, so clears on any other piece are ignored.
        /// </summary>
        private static WearNTear s_in;
        private static bool s_cacheAtEntry;
        private static int s_selfClears;
        private static bool s_lateClear;

        private static int s_staticHits;
        private static int s_standInHits;
        private static int s_standInWearHits;

        internal static bool Any { get { return s_staticHits > 0; } }

        // Resolves the game's members on first use; a failure turns the census off for the session .
        private static bool Ready()
        {
            if (s_broken) return false;
            // A non-null buffer marks a completed lookup, so the reflection runs once.
            if (s_buffer != null) return true;
            try
            {
                // The game's static collider buffer is held by reference, so the postfix sees
                // whatever UpdateSupport last wrote into it.
                s_buffer = AccessTools.Field(typeof(WearNTear), "s_tempColliders")?.GetValue(null) as Collider[];
                s_maxSupport = AccessTools.MethodDelegate<Func<WearNTear, float>>(
                    AccessTools.Method(typeof(WearNTear), "GetMaxSupport"));
                s_terrainLayer = LayerMask.NameToLayer("terrain");
                if (s_buffer == null || s_maxSupport == null) throw new MissingMemberException("WearNTear.s_tempColliders / GetMaxSupport");
                return true;
            }
            catch (Exception e)
            {
                s_broken = true;
                EasyBakeLog.Warn("[Shell] support census off: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        [HarmonyPrefix]
        private static void Before(WearNTear __instance)
        {
            // With debug off s_in is cleared, so OnClear and After return at once.
            if (!EasyBakeLog.DebugOn())
            {
                s_in = null;
                return;
            }

            s_in = __instance;
            List<Collider> cached = s_supportColliders(__instance);
            // Whether the piece arrived with a non-empty support collider cache.
            s_cacheAtEntry = cached != null && cached.Count > 0;
            s_selfClears = 0;
            s_lateClear = false;
        }

        [HarmonyPatch(typeof(WearNTear), "ClearCachedSupport")]
        [HarmonyPrefix]
        private static void OnClear(WearNTear __instance)
        {
            if (!ReferenceEquals(__instance, s_in)) return;

            // The first clear is not counted when the cache was filled on arrival .
            s_selfClears++;
            // e.g. cache filled on entry: the first clear is skipped and a second sets
            // s_lateClear; cache empty on entry: the first clear already sets it.
            if (s_selfClears == 1 && s_cacheAtEntry) return;

            s_lateClear = true;
        }

        // After a walk whose support equals the maximum, the first solid collider in the game's buffer that is not
        // the piece's own, not terrain and carries no WearNTear is counted .
        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        [HarmonyPostfix]
        private static void After(WearNTear __instance)
        {
            if (!ReferenceEquals(__instance, s_in)) return;
            s_in = null;

            // Only walks in which a counted clear happened are examined.
            if (!s_lateClear || !Ready()) return;
            try
            {
                // Exact float equality, so a support even slightly below the maximum is not
                // counted.
                if (!s_support(__instance).Equals(s_maxSupport(__instance))) return;

                Collider[] own = s_colliders(__instance);
                // The buffer is walked from the start; null slots, colliders on rigidbodies and
                // triggers are not taken as solid.
                for (int i = 0; i < s_buffer.Length; i++)
                {
                    Collider c = s_buffer[i];
                    if (c == null || c.attachedRigidbody != null || c.isTrigger) continue;
                    if (own != null && Array.IndexOf(own, c) >= 0) continue;
                    if (c.gameObject.layer == s_terrainLayer) continue;
                    // A collider under any WearNTear belongs to another building piece and is
                    // skipped.
                    if (c.GetComponentInParent<WearNTear>() != null) continue;

                    s_staticHits++;
                    EbmStandIn stand = c.GetComponentInParent<EbmStandIn>();
                    if (stand != null)
                    {
                        s_standInHits++;
                        if (SkipEligibility.Get(stand.PrefabHash).HasWear) s_standInWearHits++;
                    }
                    // Only the first qualifying collider is counted, so one walk adds at most one
                    // hit.
                    return;
                }
            }
            catch (Exception e)
            {
                // This sets the same flag Ready checks, so every later walk stops there.
                s_broken = true;
                EasyBakeLog.Warn("[Shell] support census off after an error: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // One line per period, then the counters start again .
        internal static void Report(bool shellsOn)
        {
            // Logged when there are hits or shells are on; the counters are cleared on every call
            // either way.
            if (EasyBakeLog.DebugOn() && (s_staticHits > 0 || shellsOn))
            {
                EasyBakeLog.Debug("[Shell] support census, last 30 s: " + s_staticHits + " support read(s) took full support from a collider with no WearNTear; "
                    + s_standInHits + " of them an EBM stand-in, " + s_standInWearHits + " a stand-in for a building piece (treated as solid ground, by design), "
                    + (s_standInHits - s_standInWearHits) + " a stand-in for a tree/rock/static (same answer as its real object). Key " + (shellsOn ? "on" : "off") + ".");
            }
            s_standInWearHits = s_standInHits = s_staticHits = 0;
        }
    }
}
