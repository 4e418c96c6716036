using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        // Staged sync summary, at most every 30 s, and only when anything was staged since the last one.
        private static void StageLog()
        {
            if (Time.unscaledTime < s_stNextLogAt) return;
            // When nothing was staged, s_stNextLogAt is left where it was, so the first activity
            // after a quiet spell is logged at once.
            if (s_stBegun == 0 && s_stFlips == 0 && s_stCancels == 0 && s_stSmall == 0 && s_stageList.Count == 0) return;
            s_stNextLogAt = Time.unscaledTime + 30f;
            if (EasyBakeLog.DebugOn())
            {
                double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // Looked up only when a flip happened. If there is no prefab, its number is
                // printed instead.
                GameObject worstGroupPrefab = s_stFlips > 0 ? SafePrefab.Get(s_stFlipWorstPrefab) : null;
                StringBuilder sb = new StringBuilder(640);
                sb.Append(string.Format(
                    "[Indirect] staged sync 30 s: {0} group(s) staged ({1} adds), {2} flipped, {3} cancelled, {4} first registration(s) under {5} adds left to Sync, {6} in flight now ({7} slots staged)",
                    s_stBegun, s_stgAdds, s_stFlips, s_stCancels, s_stSmall, 256, s_stageList.Count, s_stagedCount));
                sb.Append(string.Format("; job ready after {0:0.0} frame(s) on average, {1} at most",
                    s_stJobs > 0 ? (double)s_stWaitFrames / s_stJobs : 0.0, s_stWaitMax));
                sb.Append(string.Format("; commit {0:0.0} ms over {1} frame(s), worst frame {2:0.00} ms (budget {3:0.0}), {4:0.00} us a slot",
                    s_stCommitTicks * msPerTick, s_stCommitFrames, s_stCommitWorst * msPerTick,
                    2.0, s_stCommitEntries > 0 ? s_stCommitTicks * msPerTick * 1000.0 / s_stCommitEntries : 0.0));
                sb.Append(string.Format("; flip {0:0.0} ms in all, {1:0.00} us a slot, worst frame {2:0.00} ms ({3} group(s)), slowest group '{4}' {5:0.00} ms for {6} slots, {7} batch ids uploaded",
                    s_stFlipTicks * msPerTick, s_stFlipAdds > 0 ? s_stFlipTicks * msPerTick * 1000.0 / s_stFlipAdds : 0.0,
                    s_stFlipWorstFrame * msPerTick, s_stFlipWorstFrameGroups,
                    worstGroupPrefab != null ? worstGroupPrefab.name : s_stFlipWorstPrefab.ToString(),
                    s_stFlipWorstGroupTicks * msPerTick, s_stFlipWorstAdds, s_stFlipUpSlots));
                sb.Append(string.Format("; {0} flip(s) waited a frame for the flip budget, {1} group-frame(s) drawn instanced while staging, {2} job/main bad-instance disagreement(s)",
                    s_stDeferred, s_stLegacyFrames, s_stBadDisagree));
                EasyBakeLog.Debug(sb.ToString());
            }
            // The counters are reset even with debug logging off, so each summary covers only its
            // own 30 s window.
            s_stBegun = s_stFlips = s_stCancels = s_stSmall = s_stDeferred = s_stLegacyFrames = s_stBadDisagree = 0;
            s_stFlipAdds = s_stFlipTicks = s_stFlipWorstFrame = s_stFlipWorstGroupTicks = s_stFlipUpSlots = 0;
            s_stFlipWorstPrefab = s_stFlipWorstAdds = s_stFlipWorstFrameGroups = 0;
            s_stgAdds = 0;
            s_stCommitEntries = s_stCommitTicks = s_stCommitWorst = 0;
            s_stCommitFrames = 0;
            s_stWaitFrames = s_stWaitMax = s_stJobs = 0;
        }

        // ---------------------------------------------------- cone lights, swept

        /// <summary>Whether IndirectLightsSwept is on.</summary>
        private static bool LightsSweptOn
        {
            get
            {
                ConfigEntry<bool> cfg = BelriNiaPlugin.IndirectLightsSwept;
                return cfg != null && cfg.Value;
            }
        }

        /// <summary>Whether one point or spot light can cast shadows right now.</summary>
        private static bool CanCastNow(Light l)
        {
            // Only point and spot lights with a shadow mode, a positive strength and a positive
            // range can cast.
            return l != null && l.isActiveAndEnabled && l.shadows != LightShadows.None && l.shadowStrength > 0f
                && (l.type == LightType.Point || l.type == LightType.Spot) && l.range > 0f;
        }

        /// <summary>
        /// Tests one light and, when it is in view, inserts it into the nearest-first pick list, which never
        /// holds more than cap. Returns false when the light can no longer cast.
        /// </summary>
        private static bool GatherOne(LightLod lod, int cap, Vector3 camPos)
        {
            if (lod == null) return false;
            Light l = s_lodLight(lod);
            if (!CanCastNow(l)) return false;
            Vector3 p = l.transform.position;
            // An out-of-view light can still cast, so it stays a candidate and is only left out of
            // this frame's picks.
            if (!SphereInCamera(p, l.range)) return true;
            // The squared distance keeps the same order as the distance and needs no square root.
            float d = (p - camPos).sqrMagnitude;
            int k = s_localCount;
            while (k > 0 && s_localDist[k - 1] > d) k--;
            if (k >= cap) return true;               // farther than every candidate in a full list
            // Shifts the entries from k onward one place to the right. Starting at cap - 1 on a
            // full list drops the farthest. With cap 4, distances [1, 4, 9, 16] and d = 5, k is 2,
            // so 9 moves to the last place, 16 falls off, and the list becomes [1, 4, 5, 9].
            for (int j = Mathf.Min(s_localCount, cap - 1); j > k; j--) { s_local[j] = s_local[j - 1]; s_localDist[j] = s_localDist[j - 1]; }
            s_local[k] = l;
            s_localDist[k] = d;
            if (s_localCount < cap) s_localCount++;
            return true;
        }

        /// <summary>
        /// Seeds the LightLod list on first use, then tests a share of it each frame (all of it the first time)
        /// for lights that can cast, and gathers this frame's picks from the candidates.
        /// </summary>
        private static void GatherSwept(int cap, Vector3 camPos)
        {
            bool first = !s_lodSeeded;
            if (first)
            {
                s_lodSeeded = true;
                foreach (LightLod l in s_lightLods) RegisterLod(l);
            }
            // After the first frame, a sixteenth of the list is tested, at least 8 and never more
            // than all of it. With 400 entries that is 25 a frame, a full pass every 16 frames.
            // With 50 entries it is 8.
            int n = first ? s_lodList.Count : Mathf.Min(s_lodList.Count, Mathf.Max(8, s_lodList.Count / 16));
            for (int u = 0; u < n && s_lodList.Count > 0; u++)
            {
                // The wrap sits here because an unregister can shrink the list under the cursor.
                if (s_lodCursor >= s_lodList.Count) s_lodCursor = 0;
                LightLod lod = s_lodList[s_lodCursor];
                // The cursor is not advanced here: the swap-removal has just moved the last entry
                // into this position, so the next pass tests it. The skipped entry still counts
                // toward n.
                if (lod == null) { UnregisterLod(lod); continue; }   // its object went: never pick it, and never test it again
                s_lodCursor++;
                if (s_lodCandSet.Contains(lod)) continue;
                if (!CanCastNow(s_lodLight(lod))) continue;
                s_lodCandSet.Add(lod);
                s_lodCand.Add(lod);
            }
            // Walked backward because a dropped candidate is replaced by the last one, which this
            // loop has already tested.
            for (int a = s_lodCand.Count - 1; a >= 0; a--)
            {
                LightLod lod = s_lodCand[a];
                if (GatherOne(lod, cap, camPos)) continue;
                s_lodCandSet.Remove(lod);
                s_lodCand[a] = s_lodCand[s_lodCand.Count - 1];
                s_lodCand.RemoveAt(s_lodCand.Count - 1);
            }
            if (Time.unscaledTime >= s_lodSayAt && EasyBakeLog.DebugOn())
            {
                s_lodSayAt = Time.unscaledTime + 30f;
                EasyBakeLog.Debug(string.Format("[Indirect] lights swept: {0} LightLod(s) registered, {1} tested this frame, {2} can cast now, {3} picked",
                    s_lodList.Count, n, s_lodCand.Count, s_localCount));
            }
        }

        /// <summary>Adds a LightLod to the scan list. Idempotent: registering one twice never doubles it.</summary>
        private static void RegisterLod(LightLod lod)
        {
            if (lod == null || s_lodAt.ContainsKey(lod)) return;
            s_lodAt[lod] = s_lodList.Count;
            s_lodList.Add(lod);
        }

        /// <summary>
        /// Removes a LightLod from the scan list (the last entry takes its place) and from the candidate set.
        /// </summary>
        private static void UnregisterLod(LightLod lod)
        {
            // The (object) casts skip Unity's destroyed-object check, so a destroyed LightLod is
            // still found by reference in s_lodAt and removed. A true null that was never indexed
            // is only taken out of the list.
            if ((object)lod == null || !s_lodAt.TryGetValue(lod, out int i)) { if ((object)lod == null) s_lodList.Remove(lod); return; }
            s_lodAt.Remove(lod);
            int last = s_lodList.Count - 1;
            if (i != last)
            {
                LightLod moved = s_lodList[last];
                s_lodList[i] = moved;
                // The moved entry keeps s_lodAt in step with its new position, so later
                // swap-removals stay correct.
                if ((object)moved != null) s_lodAt[moved] = i;
            }
            s_lodList.RemoveAt(last);
            if (s_lodCandSet.Remove(lod)) s_lodCand.Remove(lod);
        }

        /// <summary>LightLod hooks: register a new one for the scan, and drop a dead one from it.</summary>
        internal static void LightLodAwake(LightLod lod) { if (s_lodSeeded) RegisterLod(lod); }
        internal static void LightLodGone(LightLod lod) { if (s_lodSeeded) UnregisterLod(lod); }

        // ------------------------------------------ shadow cascades, tight layout

        /// <summary>IndirectCascadeTightStride: a second, tighter per-light-slot stride for the cascades only.</summary>
        private static bool CascadeTightOn
        {
            get
            {
                ConfigEntry<bool> cfg = BelriNiaPlugin.IndirectCascadeTightStride;
                return cfg != null && cfg.Value;
            }
        }

        /// <summary>How many slots one visible-buffer position holds here: the cascade one where there is a tight buffer.</summary>
        private static int CasterStride { get { return s_cascSeparate && s_cascVisible != null ? s_cascStride : s_visibleStride; } }

        /// <summary>
        /// Keeps the cascade rows at their own stride: a tight one (the content plus an eighth and one step,
        /// rounded up to 4,096-position steps, never above the visible stride), or the visible stride where the
        /// switch is off. Reallocating marks every cascade group dirty.
        /// </summary>
        private static void EnsureCascadeBuffers()
        {
            if (s_visibleStride <= 0) return;
            bool tight = CascadeTightOn;
            // The buffers are kept while the switch is unchanged and the stride still fits: a
            // tight stride must hold the used space without passing the visible stride, and a
            // plain one must equal the visible stride.
            if (s_cascVisible != null && tight == s_cascTight && (tight ? s_visibleUsed <= s_cascStride && s_cascStride <= s_visibleStride : s_cascStride == s_visibleStride)) return;
            int w = s_visibleStride;
            if (tight)
            {
                const int STEP = 4096;
                // Rounded up to whole 4,096-position steps after adding an eighth and one step, in
                // long so the sum cannot overflow int. For example, 10,000 used gives 10,000 +
                // 1,250 + 4,096 = 15,346, which rounds up to 16,384, then is capped at the visible
                // stride.
                w = (int)System.Math.Min((((long)s_visibleUsed + s_visibleUsed / 8 + STEP) + STEP - 1) / STEP * STEP, s_visibleStride);
            }
            Release(ref s_cascScratch);
            Release(ref s_cascVisible);
            s_cascScratch = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, w * 6, 4);
            // Both buffers hold w * 6 four-byte entries. At a stride of 16,384 that is 393,216
            // bytes, the 0.4 MB the log line reports.
            s_cascVisible = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, w * 6, 4);
            s_cascStride = w;
            s_cascTight = tight;
            // The old buffers were released above, so the epoch moves on and every cascade group
            // is marked dirty together with the new ones.
            s_bindEpoch++;
            s_cascadesDirty = true;
            EasyBakeLog.Debug(string.Format("[Indirect] cascade buffers: stride {0} ({1}), visible space used {2} of {3}, {4:0.0} MB copied a frame",
                w, tight ? "tight" : "as the visible stride", s_visibleUsed, s_visibleStride, w * 6L * 4 / 1048576f));
        }

        // ------------------------------------------ shared shadow casters

        /// <summary>
        /// IndirectMergedCasters: the shadow casters of opaque batches that share a caster key are drawn as one
        /// group with the shared caster shader.
        /// </summary>
        private static bool MergedCastersKey
        {
            get
            {
                ConfigEntry<bool> cfg = BelriNiaPlugin.IndirectMergedCasters;
                return cfg != null && cfg.Value;
            }
        }

        /// <summary>The merge, for this frame: the key, and a bundle that carries the shared caster.</summary>
        private static bool MergedCastersReady()
        {
            if (!MergedCastersKey) return false;
            if (EbmIndirectAssets.BundleShader("EBM/SharedCaster") != null) return true;
            if (!s_mergeShaderSaid)
            {
                s_mergeShaderSaid = true;
                EasyBakeLog.Warn("[Indirect] IndirectMergedCasters is on, but the indirect bundle has no EBM/SharedCaster shader: shadows are drawn one caster per material, as before");
            }
            return false;
        }

        /// <summary>The shared caster material for one culling mode, made once per mode that anything draws.</summary>
        private static Material SharedCaster(int cull, out int pass)
        {
            // Clamped into the three entries of the per-mode arrays (Off, Front, Back).
            cull = Mathf.Clamp(cull, 0, 2);
            Material m = s_sharedCasterMat[cull];
            if (m == null)
            {
                m = new Material(EbmIndirectAssets.BundleShader("EBM/SharedCaster")) { name = "EBM shared caster (cull " + ((CullMode)cull).ToString() + ")", enableInstancing = true };
                m.SetFloat(IdCull, cull);
                s_sharedCasterMat[cull] = m;
                s_sharedCasterPass[cull] = m.FindPass("ShadowCaster");
            }
            pass = s_sharedCasterPass[cull];
            return m;
        }

        /// <summary>A material's culling mode, for the shared caster it would share with others of that mode.</summary>
        private static int CullOf(Material m)
        {
            // A material without the cull property counts as back-face culled.
            return m != null && m.HasProperty(IdCull) ? Mathf.Clamp(Mathf.RoundToInt(m.GetFloat(IdCull)), 0, 2) : (int)CullMode.Back;
        }

        /// <summary>The group leader an opaque batch casts with: itself, unless it is in a group.</summary>
        private static int CasterLeaderOf(int i)
        {
            return s_mergeActive && i < s_casterLeader.Length ? s_casterLeader[i] : i;
        }

        /// <summary>Whether a batch is in a caster group at all: a leader of one, or a member.</summary>
        private static bool InCasterGroup(int i)
        {
            return s_mergeActive && i < s_casterLeader.Length && (s_casterLeader[i] != i || s_casterNext[i] >= 0);
        }

        /// <summary>Whether a batch is a group leader: the one that owns the shared instance region and caster.</summary>
        private static bool IsGroupLeader(int i)
        {
            return s_mergeActive && i < s_casterLeader.Length && s_casterLeader[i] == i && s_casterNext[i] >= 0;
        }

        /// <summary>
        /// Groups the opaque batches that share a caster key, for one frame, and returns whether the merge is
        /// active. A batch is never in two groups: it joins the first group whose key it matches, or leads its own.
        /// </summary>
        private static bool BuildCasterGroups(int nb)
        {
            s_mergeActive = false;
            c_mergeGroups = c_mergeMembers = 0;
            bool on = MergedCastersReady();
            // A power of two of at least 16, so the arrays grow rarely. For example, 100 batches
            // need 128 entries.
            int want = Mathf.NextPowerOfTwo(Mathf.Max(16, nb));
            if (s_casterLeader.Length < want)
            {
                s_casterLeader = new int[want];
                s_casterNext = new int[want];
                s_casterTail = new int[want];
            }
            // The whole array is reset, not just the first nb entries, so links left from an
            // earlier, larger frame never survive. This runs before the switch is checked, so with
            // the merge off every batch leads itself.
            for (int i = 0; i < s_casterLeader.Length; i++)
            {
                s_casterLeader[i] = i;
                s_casterNext[i] = -1;
                s_casterTail[i] = i;
            }
            if (!on) return false;
            ForgetCasterKeys();
            s_groupHead.Clear();
            for (int i = 0; i < nb; i++)
            {
                Batch b = s_batches[i];
                // A batch that casts no shadow, or has no mesh, material or caster pass, is never
                // grouped.
                if (b.Shadows == ShadowCastingMode.Off || b.Mesh == null || b.Material == null || !HasCasterPass(b.Material)) continue;
                CasterKeyT key = CasterKey(b);
                if (key.Material != 0) continue;         // its caster is not the shared path's to draw
                // The first batch with a key becomes its group's leader. The rest are appended at
                // the tail, so a chain keeps index order and ends at -1.
                if (!s_groupHead.TryGetValue(key, out int lead)) { s_groupHead[key] = i; continue; }
                s_casterLeader[i] = lead;
                s_casterNext[s_casterTail[lead]] = i;
                s_casterTail[lead] = i;
            }
            foreach (KeyValuePair<CasterKeyT, int> g in s_groupHead)
            {
                // A group of one is not counted as merged.
                if (s_casterNext[g.Value] < 0) continue;  // alone after all: its caster calls merge with nothing
                c_mergeGroups++;
                for (int i = g.Value; i >= 0; i = s_casterNext[i]) c_mergeMembers++;
            }
            s_groupHead.Clear();
            ForgetCasterKeys();
            s_mergeActive = true;
            return true;
        }

        /// <summary>The span of consecutive packed slots a batch's row covers: the whole group's, on a leader.</summary>
        private static int RangeOf(Batch b)
        {
            if (!IsGroupLeader(b.Index)) return b.Capacity;
            int r = 0;
            // The whole group's capacities are summed. A leader of 64 with members of 32 and 16
            // covers 112 slots.
            for (int i = b.Index; i >= 0; i = s_casterNext[i]) r += s_batches[i].Capacity;
            return r;
        }

        /// <summary>Whether a frame's layout must be rebuilt rather than reused: a batch being placed is in a caster group.</summary>
        private static bool PlaceNeedsFullLayout()
        {
            if (!s_mergeActive) return false;
            foreach (Batch b in s_place) if (InCasterGroup(b.Index)) return true;
            return false;
        }

        /// <summary>Whether a caster row (a slot's, or a cascade's) is asked to cast at all: casting is a group's property, not a member's.</summary>
        private static bool CasterRowCasts(int i)
        {
            if (!s_mergeActive || i >= s_casterLeader.Length) return CastsShadows(s_batches[i]);
            if (s_casterLeader[i] != i) return false;    // a member's row is empty on purpose: the leader's holds the group's casters
            for (int j = i; j >= 0; j = s_casterNext[j]) if (CastsShadows(s_batches[j])) return true;
            return false;
        }

        /// <summary>CascadeWants for a caster row: a group's, wanted when any member is drawn this frame.</summary>
        private static bool CasterRowWantsCascade(int k, int i)
        {
            // A group member never wants a row of its own. A batch that leads no group falls back
            // to CascadeWants.
            if (!IsGroupLeader(i)) return (!s_mergeActive || i >= s_casterLeader.Length || s_casterLeader[i] == i) && CascadeWants(k, i);
            if (EmptySkip(k, i)) return false;
            for (int j = i; j >= 0; j = s_casterNext[j])
            {
                if (!CastsShadows(s_batches[j])) continue;
                if (CasterCullOn && (!VisRow(1, j) || !VisRow(2 + k, j))) continue;
                if (SizeSkip(k, j)) continue;
                return true;
            }
            return false;
        }

        /// <summary>SlotWants for a caster row: a group's, wanted when any casting member is wanted.</summary>
        private static bool CasterRowWantsSlot(CasterSlot s, int i)
        {
            if (!IsGroupLeader(i)) return (!s_mergeActive || i >= s_casterLeader.Length || s_casterLeader[i] == i) && SlotWants(s, i);
            for (int j = i; j >= 0; j = s_casterNext[j]) if (CastsShadows(s_batches[j]) && SlotWants(s, j)) return true;
            return false;
        }

        /// <summary>The shared caster a leader's calls draw with, else its own batch's.</summary>
        private static Material CasterMaterialOf(Batch b, out int pass)
        {
            if (IsGroupLeader(b.Index))
                return SharedCaster(CullOf(b.Material), out pass);
            pass = b.CasterPass;
            return b.Material;
        }

        /// <summary>How many of a group's members cast in cascade k (at least 1; 1 for a batch that leads no group).</summary>
        private static int GroupCascadeBefore(int k, int i)
        {
            if (!IsGroupLeader(i)) return 1;
            int before = 0;
            for (int j = i; j >= 0; j = s_casterNext[j])
            {
                if (!CastsShadows(s_batches[j])) continue;
                if (CasterCullOn && (!VisRow(1, j) || !VisRow(2 + k, j))) continue;
                before++;
            }
            // Never 0, even when no member casts in cascade k.
            return Mathf.Max(1, before);
        }

        /// <summary>GroupCascadeBefore, for a light's own caster pass.</summary>
        private static int GroupSlotBefore(CasterSlot s, int i)
        {
            if (!IsGroupLeader(i)) return 1;
            int before = 0;
            for (int j = i; j >= 0; j = s_casterNext[j])
                if (CastsShadows(s_batches[j]) && SlotWants(s, j)) before++;
            return Mathf.Max(1, before);
        }

        /// <summary>Draws each caster group's shadows in one call while cascades are off; returns how many calls it made.</summary>
        private static int DrawMergedSunOnly(ref long shTris)
        {
            if (!s_mergeActive || CascadesOn) return 0;
            int nb = s_batches.Count;
            int calls = 0;
            int limit = Mathf.Min(nb, s_casterLeader.Length);
            for (int i = 0; i < limit; i++)
            {
                if (!IsGroupLeader(i)) continue;
                Batch head = s_batches[i];
                if (!HasMesh(head)) continue;
                // The bounds over every casting member, and whether any of them is in view.
                bool near = false, any = false;
                // The first casting member's bounds seed ws, so the origin of the default Bounds
                // is never encapsulated.
                Bounds ws = default;
                long tris = 0;
                for (int j = i; j >= 0; j = s_casterNext[j])
                {
                    Batch m = s_batches[j];
                    // Only members that have instances, cast shadows and have world bounds add to
                    // the bounds and the triangle count.
                    if (m.Count <= 0 || m.Shadows == ShadowCastingMode.Off || !m.WorldSet) continue;
                    if (!any) { ws = m.World; any = true; } else ws.Encapsulate(m.World);
                    tris += m.Tris * m.Count;
                    // A member past the width of the visibility table counts as near, so it is
                    // drawn rather than skipped.
                    if (j >= s_visWidth || s_vis[s_visWidth + j]) near = true;
                }
                if (!any) continue;
                if (!near) continue;
                int pass;
                Material mat = SharedCaster(CullOf(head.Material), out pass);
                var rp = new RenderParams(mat) { motionVectorMode = MotionVectorGenerationMode.Camera, worldBounds = ws, layer = head.Layer, renderingLayerMask = head.RenderingLayerMask, receiveShadows = false, shadowCastingMode = ShadowCastingMode.ShadowsOnly, matProps = head.ShadowProps, camera = s_drawCamera };
                // The leader's args are read from position s_batchCap + i, past the first
                // s_batchCap entries of s_argsBuf.
                Graphics.RenderMeshIndirect(rp, head.Mesh, s_argsBuf, 1, s_batchCap + i);
                calls++;
                shTris += tris;
            }
            return calls;
        }
        private static void ReleaseMergedCasters()
        {
            s_mergeActive = false;
            for (int c = 0; c < s_sharedCasterMat.Length; c++)
            {
                if (s_sharedCasterMat[c] != null) UnityEngine.Object.Destroy(s_sharedCasterMat[c]);
                s_sharedCasterMat[c] = null;
                // -2 is not a value FindPass returns, so a released entry cannot pass for a
                // looked-up one.
                s_sharedCasterPass[c] = -2;
            }
        }

        /// <summary>Binds the IndirectDepthCull* entries under 24 - Performance - GPU Drawing and 90 - Debugging.</summary>
        internal static void BindDepthCull(ConfigFile config)
        {
            DepthCullOn = EbmConfigMove.Bind(config, "24 - Performance - GPU Drawing", "IndirectDepthCull", false,
                "Pieces EBM draws on the graphics card are not drawn while they stand fully behind something the camera already sees (a wall, a hill, another building). Never near you or around you. Off = as before.");
            DepthCullNearM = EbmConfigMove.Bind(config, "24 - Performance - GPU Drawing", "IndirectDepthCullNearM", 8f,
                new ConfigDescription("Nothing within this many metres of the camera is hidden by IndirectDepthCull.", new AcceptableValueRange<float>(0f, 64f)));
            DepthCullVerifyOn = EbmConfigMove.Bind(config, "90 - Debugging", "IndirectDepthCullVerify", false,
                "Test mode for IndirectDepthCull: nothing is hidden; a sample of what would be is checked against the next frame and any that is visible then is counted in the Debug census (should be 0).");
        }

        private static bool DepthCullWanted
        {
            get
            {
                ConfigEntry<bool> cfg = DepthCullOn;
                return cfg != null && cfg.Value && Active;
            }
        }
        private static GraphicsBuffer AuxDummy()
        {
            if (s_auxDummy == null) s_auxDummy = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 16);
            return s_auxDummy;
        }
        private static bool DepthCullCapable()
        {
            // The capability is decided once a session. Later calls return the cached answer.
            if (s_dcCapLooked) return s_dcCapable;
            s_dcCapLooked = true;
            string why = null;
            if (!SystemInfo.supportsComputeShaders) why = "no compute shaders";
            else if (!SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat, FormatUsage.LoadStore)) why = "the R32 float format cannot be written from compute (LoadStore)";
            else if (SystemInfo.copyTextureSupport == CopyTextureSupport.None) why = "no CopyTexture";
            else
            {
                s_hiz = EbmIndirectAssets.BundleCompute("EbmHiZ");
                if (s_hiz == null) why = "EBM's bundle has no EbmHiZ compute (an older bundle)";
                else if (!s_hiz.HasKernel("HiZCopy") || !s_hiz.HasKernel("HiZReduce") || !s_hiz.HasKernel("HiZClear") || !s_hiz.HasKernel("HiZVerify")) why = "the EbmHiZ compute lacks a kernel on this GPU";
                else { s_kCopy = s_hiz.FindKernel("HiZCopy"); s_kReduce = s_hiz.FindKernel("HiZReduce"); s_kClear = s_hiz.FindKernel("HiZClear"); s_kVerify = s_hiz.FindKernel("HiZVerify"); }
            }
            s_dcCapable = why == null;
            if (!s_dcCapable) DcWarn(why);
            else EasyBakeLog.Info(string.Format("[DepthCull] ready on {0} ({1}): reversed Z {2}; the test starts once the orientation self-test passes (E2)",
                SystemInfo.graphicsDeviceType, SystemInfo.graphicsDeviceName, SystemInfo.usesReversedZBuffer));
            return s_dcCapable;
        }
        private static void DcWarn(string why)
        {
            if (s_dcWarned) return;
            // Outside the world only a debug line is written, and s_dcWarned stays unset, so a
            // later call can still warn.
            if (Player.m_localPlayer == null) { EasyBakeLog.Debug("[DepthCull] not in the world yet: " + why + " (decided again in the world)"); return; }
            s_dcWarned = true;
            EasyBakeLog.Warn("[DepthCull] occlusion culling is off this session: " + why + ". Everything is drawn as before (E2).");
        }
        private static RenderTexture DummyTex()
        {
            if (s_dummyTex != null) return s_dummyTex;
            s_dummyTex = new RenderTexture(1, 1, 0, GraphicsFormat.R32_SFloat) { name = "EBM HiZ dummy", hideFlags = HideFlags.HideAndDontSave };
            s_dummyTex.Create();
            return s_dummyTex;
        }
        private static GraphicsBuffer DummyU()
        {
            return s_dummyU != null ? s_dummyU : (s_dummyU = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 4097, 4));
        }
        /// <summary>Binds placeholder resources to every HiZ slot of one kernel.</summary>
        internal static void DepthCullBindDummies(ComputeShader cs, int kernel)
        {
            if (cs == null || kernel < 0) return;
            try
            {
                cs.SetTexture(kernel, IdHiZ, DummyTex());
                cs.SetBuffer(kernel, IdOccl, DummyU());
                cs.SetBuffer(kernel, IdHiZStats, DummyU());
                cs.SetBuffer(kernel, IdVerifyOut, DummyU());
                cs.SetBuffer(kernel, IdVerifyAux, AuxDummy());
                cs.SetVector(IdHiZSize, Vector4.zero);
            }
            catch (Exception e) { EasyBakeLog.Debug("[DepthCull] dummy binding skipped: " + e.Message); }
        }
        private static void EnsureCounters()
        {
            // At least 64 entries. The buffer is replaced only when the batch capacity outgrows
            // it.
            int need = Mathf.Max(64, s_batchCap);
            if (s_occl == null || s_occlCap < need)
            { Release(ref s_occl); s_occl = new GraphicsBuffer(GraphicsBuffer.Target.Structured, need, 4); s_occlCap = need; }
            if (s_stats == null) s_stats = new GraphicsBuffer(GraphicsBuffer.Target.Structured, StatWords, 4);
            // Zeroed once at creation.
            if (s_vstats == null) { s_vstats = new GraphicsBuffer(GraphicsBuffer.Target.Structured, StatWords, 4); s_vstats.SetData(s_vstatsZero); }
            if (s_auxA == null) s_auxA = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 4096, 16);
            if (s_auxB == null) s_auxB = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 4096, 16);
            int sneed = Mathf.Max(64, s_inst.Length);
            // Regrown and zeroed whenever the instance array outgrows it.
            if (s_streak == null || s_streak.count < sneed)
            { if (s_streak != null) s_streak.Release(); s_streak = new GraphicsBuffer(GraphicsBuffer.Target.Structured, sneed, 4); s_streak.SetData(new uint[sneed]); }
            if (s_verifyA == null) { s_verifyA = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 4097, 4); s_verifyA.SetData(new uint[4097]); }
            if (s_verifyB == null) { s_verifyB = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 4097, 4); s_verifyB.SetData(new uint[4097]); }
        }
        private static bool EnsurePyramid(int w, int h)
        {
            // The pyramid starts at half the camera size, rounded up, and each level halves again.
            // A 1920x1080 camera gives 960x540 and 11 levels, down to 1x1.
            int mw = Mathf.Max(1, (w + 1) / 2), mh = Mathf.Max(1, (h + 1) / 2);
            if (s_pyramid != null && s_pyrW == mw && s_pyrH == mh) return true;
            ReleasePyramid();
            int lvl = 1;
            for (int d = Mathf.Max(mw, mh); d > 1; d = (d + 1) / 2) lvl++;
            s_levels = new RenderTexture[lvl];
            for (int k = 0; k < lvl; k++)
            {
                // Each level's size is floored by the shift and kept at least 1 pixel.
                int lw = Mathf.Max(1, mw >> k), lh = Mathf.Max(1, mh >> k);
                var rt = new RenderTexture(lw, lh, 0, GraphicsFormat.R32_SFloat) { enableRandomWrite = true, name = "EBM HiZ level " + k, hideFlags = HideFlags.HideAndDontSave };
                rt.filterMode = FilterMode.Point;
                if (!rt.Create()) { DcWarn("a depth pyramid texture could not be created"); ReleasePyramid(); return false; }
                s_levels[k] = rt;
            }
            s_pyramid = new RenderTexture(mw, mh, 0, GraphicsFormat.R32_SFloat) { useMipMap = true, autoGenerateMips = false, name = "EBM HiZ pyramid", hideFlags = HideFlags.HideAndDontSave };
            s_pyramid.filterMode = FilterMode.Point;
            if (!s_pyramid.Create()) { DcWarn("the depth pyramid texture could not be created"); ReleasePyramid(); return false; }
            s_pyrW = mw; s_pyrH = mh;
            // Never more levels than the mip chain the texture actually got.
            s_pyrLevels = Mathf.Min(lvl, s_pyramid.mipmapCount);
            // A new pyramid holds no depth yet, and its orientation has to be tested again.
            s_pyrValid = false;
            s_orientOk = false; s_orientTries = 0;
            OrientFromApi();
            EasyBakeLog.Debug(string.Format("[DepthCull] pyramid {0}x{1}, {2} level(s), for a {3}x{4} camera", mw, mh, s_pyrLevels, w, h));
            return true;
        }
        private static void ReleasePyramid()
        {
            // Each texture is released before it is destroyed. An empty array is left in place, so
            // later loops over the levels need no null check.
            foreach (RenderTexture rt in s_levels) if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            s_levels = new RenderTexture[0];
            if (s_pyramid != null) { s_pyramid.Release(); UnityEngine.Object.Destroy(s_pyramid); s_pyramid = null; }
            s_pyrLevels = s_pyrH = s_pyrW = 0;
            s_pyrValid = false;
        }
    }
}
