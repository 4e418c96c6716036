/*
 * Start groups a zone's pieces by prefab and look. Groups that qualify become ZoneInstanceGroups
 * at once, and the rest go to ZdoCombine. Finish later turns the merge's near and far data into
 * meshes and GameObjects through Make. ToCache saves a landed bake, and FromCache rebuilds it
 * without merging when the zone's pieces are unchanged. The static class table records, per
 * PieceIdentity, how the piece was last treated; Forget removes entries and Reset empties it along
 * with the key set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // Merges a zone's pieces: prefab looks with enough copies become GPU instance groups, the rest of the
    // invulnerable pieces are combined per material (ZdoCombine, on a worker) into near and far batches.
    internal static class MeshBaker
    {
        /// <summary>A piece as the bake knows it: its prefab and its position and turn, rounded (2 cm across, 1 cm up, 1/100
        /// of a turn), so the same piece keys the same across ZDO reloads.</summary>
        internal readonly struct PieceIdentity : IEquatable<PieceIdentity>
        {
            /// <summary>
            /// Compared together with R; two pieces are equal only when both match.
            /// </summary>
            public readonly int PrefabHash;
            public readonly long R;

            public PieceIdentity(int prefabHash, long r) { PrefabHash = prefabHash; R = r; }

            public static PieceIdentity From(ZDO zdo)
            {
                Vector3 p = zdo.GetPosition();
                // The masks keep only the low 20, 20 and 16 bits, so negative values fold into the
                // same range. For example, x = 10.013 gives 500.65, which rounds to 501.
                long x = (long)Math.Round(p.x * 50f) & 0xFFFFF, z = (long)Math.Round(p.z * 50f) & 0xFFFFF, y = (long)Math.Round(p.y * 100f) & 0xFFFF;
                // The turn is in hundredths: 359° / 3.6 = 99.72, which rounds to 100 and wraps to
                // 0. The added 100 before the second modulo keeps a negative remainder in 0..99.
                long yaw = ((long)Math.Round(zdo.GetRotation().eulerAngles.y / 3.6f) % 100 + 100) % 100;
                // 20 + 20 + 16 + 7 bits: x and z at 2 cm, height at 1 cm, the turn in hundredths.
                return new PieceIdentity(zdo.GetPrefab(), (((x << 20 | z) << 16 | y) << 7) | yaw);
            }

            public bool Equals(PieceIdentity o) => PrefabHash == o.PrefabHash && R == o.R;
            public override bool Equals(object obj) => obj is PieceIdentity o && Equals(o);
            public override int GetHashCode() => (PrefabHash * 397) ^ R.GetHashCode();
            public override string ToString() => PrefabHash + "/" + R;
        }

        /// <summary>One combined mesh drawn by its own GameObject.</summary>
        internal sealed class BatchInstance
        {
            /// <summary>
            /// The GameObject that draws Mesh; Release destroys both.
            /// </summary>
            public GameObject Combined;
            public Mesh Mesh;
            public int Pieces;
        }

        internal sealed class BakeResult
        {
            public List<BatchInstance> Batches = new List<BatchInstance>();
            public List<BatchInstance> FarBatches = new List<BatchInstance>();
            public List<ZoneInstanceGroup> InstanceGroups = new List<ZoneInstanceGroup>();
            /// <summary>Every piece the bake draws (or that draws nothing): its group, null when combined.</summary>
            public readonly Dictionary<PieceIdentity, ZoneInstanceGroup> Drawn = new Dictionary<PieceIdentity, ZoneInstanceGroup>();
            /// <summary>
            /// Written by ShowFar; other code reads it, for example when other cameras redraw the
            /// groups.
            /// </summary>
            public bool ShowingFarTier;
            public int Pieces;
            public double Ms;

            /// <summary>
            /// Near batches stay active unless far is asked for and far batches exist. Far batches
            /// are active only when far is asked for. So ShowFar(true) with no far batches still
            /// shows the near ones.
            /// </summary>
            internal void ShowFar(bool far)
            {
                ShowingFarTier = far;
                bool hasFar = FarBatches.Count > 0;
                foreach (BatchInstance b in Batches) if (b.Combined != null) b.Combined.SetActive(!far || !hasFar);
                foreach (BatchInstance b in FarBatches) if (b.Combined != null) b.Combined.SetActive(far);
            }
        }

        /// <summary>One piece handed to the bake.</summary>
        internal struct Piece
        {
            public ZDO Zdo;
            public PieceIdentity Id;
            public WearLook Look;
            public Matrix4x4 M;
            /// <summary>
            /// Fixes which branch Start takes for the whole prefab and look group; only the group's
            /// first piece is read.
            /// </summary>
            public bool Damageable;
        }

        /// <summary>A bake in flight: the groups are made at once, the merge finishes on a worker.</summary>
        internal sealed class Pending
        {
            public Vector2s Coord;
            public BakeResult Result = new BakeResult();
            public ZdoCombine.Request Merge;
            public List<Piece> Pieces;
            public long Started;
            /// <summary>
            /// A bake with nothing to merge has no Merge and counts as done at once.
            /// </summary>
            public bool Done => Merge == null || Merge.Done;
        }

        // The piece class table: 1 instanced, 2 combined, 3 draws nothing, 4 left real, 5 left real (damageable, fewer
        // copies than MinInstancesPerPrefab).
        private static readonly Dictionary<PieceIdentity, byte> s_class = new Dictionary<PieceIdentity, byte>();
        /// <summary>
        /// Every InstanceKey any bake has grouped by; only Reset empties it, and ClassCounts
        /// reports its size.
        /// </summary>
        private static readonly HashSet<InstanceKey> s_keys = new HashSet<InstanceKey>();
        /// <summary>
        /// Entries removed by zone unloads, and entries removed by destroyed pieces, in that order.
        /// </summary>
        private static int s_forgotten, s_swept;
        internal static int ClassSweeps;
        internal static double ClassSweepMaxMs;
        /// <summary>
        /// Set to 1 by every Forget call.
        /// </summary>
        internal static int ClassSweepLastFrames;

        internal const string FewCopies = "damageable pieces the bake does not draw, fewer copies of its prefab";

        internal static string ClassName(PieceIdentity id)
        {
            // A missing entry reads as 0, which falls through to "not classified".
            s_class.TryGetValue(id, out byte c);
            return c == 1 ? "instanced" : c == 2 ? "combined" : c == 3 ? "silenced (draws nothing)" : c == 4 ? "left real (the merge refused it)" : c == 5 ? FewCopies : "not classified";
        }

        internal static int ClassCounts(out int forgotten, out int swept, out int keys)
        {
            forgotten = s_forgotten;
            swept = s_swept;
            keys = s_keys.Count;
            return s_class.Count;
        }

        /// <summary>A zone unloaded or a piece destroyed: its entries leave the class table.</summary>
        internal static void Forget(ICollection<PieceIdentity> ids, bool destroyed)
        {
            long t0 = Stopwatch.GetTimestamp();
            int n = 0;
            // Only ids actually present are counted, so forgetting the same ids twice adds nothing
            // the second time.
            foreach (PieceIdentity id in ids) if (s_class.Remove(id)) n++;
            if (destroyed) s_swept += n; else s_forgotten += n;
            ClassSweeps++;
            ClassSweepLastFrames = 1;
            // Keeps the slowest sweep seen so far.
            ClassSweepMaxMs = Math.Max(ClassSweepMaxMs, (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
        }

        internal static void Reset()
        {
            s_class.Clear();
            s_keys.Clear();
        }

        internal static Pending Start(Vector2s coord, List<Piece> pieces)
        {
            BakeProfile.BeginZone();
            var pending = new Pending { Coord = coord, Started = Stopwatch.GetTimestamp(), Pieces = pieces };
            BakeResult result = pending.Result;
            result.Pieces = pieces.Count;
            // Piece indices grouped by prefab and look: three copies of one prefab with one look
            // make a single list of three.
            var byKey = new Dictionary<InstanceKey, List<int>>();
            for (int i = 0; i < pieces.Count; i++)
            {
                var key = new InstanceKey(pieces[i].Id.PrefabHash, pieces[i].Look);
                if (!byKey.TryGetValue(key, out List<int> list)) byKey[key] = list = new List<int>();
                list.Add(i);
            }
            bool instancing = BelriNiaPlugin.BatchingInstancingEnabled.Value;
            bool damageable = BelriNiaPlugin.BatchingDamageablePieces.Value;
            bool lowCount = BelriNiaPlugin.BatchingDamageableLowCountGroups.Value;
            int minCopies = BelriNiaPlugin.BatchingMinInstancesPerPrefab.Value;
            var inputs = new List<ZdoCombine.Input>();
            foreach (KeyValuePair<InstanceKey, List<int>> kv in byKey)
            {
                s_keys.Add(kv.Key);
                bool dmg = pieces[kv.Value[0]].Damageable;
                // With a minimum of 4, three non-damageable copies are not enough and go to the
                // merge. Damageable pieces count as enough whenever low-count groups are allowed.
                bool enough = kv.Value.Count >= minCopies || (dmg && lowCount);
                // A group with no instancing definition falls through: to the merge if
                // non-damageable, or left real if damageable.
                if (instancing && enough && (!dmg || damageable) && InstanceDefinitionCache.TryGet(kv.Key, out InstanceDefinition def))
                {
                    var g = new ZoneInstanceGroup { PrefabHash = kv.Key.PrefabHash, Look = kv.Key.Look, Definition = def };
                    foreach (int i in kv.Value)
                    {
                        g.Add(pieces[i].M, pieces[i].Id);
                        // Drawn maps each piece to its group, so callers can tell which group
                        // covers it.
                        result.Drawn[pieces[i].Id] = g;
                        s_class[pieces[i].Id] = 1;
                    }
                    // Runs after all pieces are added, so the bounds hold the whole group.
                    g.RecomputeBounds();
                    result.InstanceGroups.Add(g);
                    continue;
                }
                // A damageable piece never joins a combined mesh: it would show no damage.
                if (dmg) { foreach (int i in kv.Value) s_class[pieces[i].Id] = (byte)(instancing && damageable && !enough ? 5 : 4); continue; }
                var input = new ZdoCombine.Input { PrefabHash = kv.Key.PrefabHash, Look = kv.Key.Look, Matrices = new List<Matrix4x4>(), Ids = new List<PieceIdentity>() };
                foreach (int i in kv.Value) { input.Matrices.Add(pieces[i].M); input.Ids.Add(pieces[i].Id); }
                inputs.Add(input);
            }
            BakeProfile.Mark(BakeProfile.Phase.InstanceGroups);
            // With no merge inputs, Merge stays null and the bake is done at once.
            if (inputs.Count > 0) pending.Merge = ZdoCombine.Start(coord, inputs);
            // The start's share on the main thread; the merge runs on after it and lands frames later, when other
            // zones may have started, so the profile ends here with the batches the merge makes (per tier).
            BakeProfile.Mark(BakeProfile.Phase.CombineArrays, sourceMeshes: inputs.Count);
            // Passes 0 materialised keys when no merge was started.
            BakeProfile.EndZone(coord, pieces.Count, byKey.Count, inputs.Count, pending.Merge != null ? pending.Merge.MaterialisedKeys : 0);
            return pending;
        }

        /// <summary>The merge is done: its batches become meshes and GameObjects. Pieces whose batches could
        /// not be made (no material) stay real.</summary>
        internal static BakeResult Finish(Pending pending)
        {
            BakeResult result = pending.Result;
            ZdoCombine.Request req = pending.Merge;
            if (req != null)
            {
                if (req.Error != null) EasyBakeLog.Warn("[Bake] zone " + pending.Coord + ": merge failed (" + req.Error + "); its pieces stay real");
                // The far tier is built only when the near tier succeeds and the far setting is
                // on. A far failure releases only the far batches and keeps the near ones.
                bool ok = req.Error == null && Make(pending.Coord, req.Near, result.Batches, "near");
                if (ok && BelriNiaPlugin.BatchingFarTierEnabled.Value && !Make(pending.Coord, req.Far, result.FarBatches, "far"))
                    Release(result.FarBatches);
                // Make may already have added some batches before failing, so they are destroyed
                // here.
                if (!ok) Release(result.Batches);
                // Covered pieces become class 2 and are marked drawn only when the near tier was
                // made; otherwise they are class 4 and stay real.
                foreach (PieceIdentity id in req.CoveredIds) { s_class[id] = ok ? (byte)2 : (byte)4; if (ok) result.Drawn[id] = null; }
                // Pieces that draw nothing are class 3 and counted as drawn even when the merge
                // failed.
                foreach (PieceIdentity id in req.DrawsNothingIds) { s_class[id] = 3; result.Drawn[id] = null; }
                foreach (PieceIdentity id in req.PartialIds) s_class[id] = 4;
            }
            result.Ms = (Stopwatch.GetTimestamp() - pending.Started) * 1000.0 / Stopwatch.Frequency;
            // A finished bake always starts by showing the near tier.
            result.ShowFar(false);
            return result;
        }

        /// <summary>A landed bake as the disk cache keeps it: every piece handed to it with its pose and class,
        /// and the batches that were made.</summary>
        internal static MeshCacheStore.Zone ToCache(Pending pending)
        {
            var zone = new MeshCacheStore.Zone();
            foreach (Piece p in pending.Pieces)
            {
                // A piece not in the table is saved as class 0.
                s_class.TryGetValue(p.Id, out byte c);
                zone.Ids.Add(p.Zdo.m_uid);
                zone.Xforms.Add(p.M);
                zone.Classes.Add(c);
                // Each prefab hash is stored once, because FromCache registers materials from
                // these prefabs.
                if (!zone.Prefabs.Contains(p.Id.PrefabHash)) zone.Prefabs.Add(p.Id.PrefabHash);
            }
            // The merge data is saved only for tiers that produced batches. Batches exist only
            // when Finish built them from Merge, so Merge is non-null whenever this runs.
            if (pending.Result.Batches.Count > 0) zone.Near.AddRange(pending.Merge.Near);
            if (pending.Result.FarBatches.Count > 0) zone.Far.AddRange(pending.Merge.Far);
            return zone;
        }

        /// <summary>The saved bake made again without merging: only when it was baked from exactly these pieces
        /// at these poses; null (and why) otherwise.</summary>
        internal static BakeResult FromCache(Vector2s coord, List<Piece> pieces, MeshCacheStore.Zone saved, out string why)
        {
            long t0 = Stopwatch.GetTimestamp();
            // A piece count that differs from the saved count fails at once, and the loop below
            // does not run.
            why = saved.Ids.Count != pieces.Count ? "its pieces changed" : null;
            var index = new Dictionary<ZDOID, int>(pieces.Count);
            // Looks up current pieces by ZDO id, so the saved order need not match the current
            // order.
            for (int i = 0; i < pieces.Count; i++) index[pieces[i].Zdo.m_uid] = i;
            var result = new BakeResult { Pieces = pieces.Count };
            var groups = new Dictionary<InstanceKey, ZoneInstanceGroup>();
            for (int k = 0; k < saved.Ids.Count && why == null; k++)
            {
                // Each saved piece must still exist with an equal transform, or the whole restore
                // is refused.
                if (!index.TryGetValue(saved.Ids[k], out int i) || pieces[i].M != saved.Xforms[k]) { why = "its pieces changed"; break; }
                Piece p = pieces[i];
                // Combined and draw-nothing pieces are marked drawn without any batch check here;
                // if a batch fails later, everything is released anyway.
                if (saved.Classes[k] == 2 || saved.Classes[k] == 3) result.Drawn[p.Id] = null;
                if (saved.Classes[k] != 1) continue;
                var key = new InstanceKey(p.Id.PrefabHash, p.Look);
                if (!groups.TryGetValue(key, out ZoneInstanceGroup g))
                {
                    if (!InstanceDefinitionCache.TryGet(key, out InstanceDefinition def)) { why = "no instancing definition for a group"; break; }
                    groups[key] = g = new ZoneInstanceGroup { PrefabHash = key.PrefabHash, Look = key.Look, Definition = def, FromCache = true };
                    result.InstanceGroups.Add(g);
                }
                // The saved pose is multiplied by the definition's local offset before it is
                // added.
                g.AddCached(p.M * g.Definition.LocalOffset, p.Id);
                result.Drawn[p.Id] = g;
            }
            // The batches name their materials; the zone's prefabs hold them (the registry may land after the first zones).
            foreach (int h in saved.Prefabs)
            {
                GameObject prefab = SafePrefab.Get(h);
                if (prefab != null) foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true)) foreach (Material m in mr.sharedMaterials) MeshCacheStore.RegisterAssetMaterial(m);
            }
            // Short-circuits: the far tier is not built if the near tier fails.
            if (why == null && (!Make(coord, saved.Near, result.Batches, "near") || !Make(coord, saved.Far, result.FarBatches, "far"))) why = "a batch's material is not known yet";
            // A refused restore releases whatever was built and returns null. The class table is
            // untouched, because it is written only below.
            if (why != null) { Release(result); return null; }
            // The saved classes replace the table's entries only after every check has passed.
            for (int k = 0; k < saved.Ids.Count; k++) s_class[pieces[index[saved.Ids[k]]].Id] = saved.Classes[k];
            foreach (ZoneInstanceGroup g in result.InstanceGroups) g.RecomputeBounds();
            result.Ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            result.ShowFar(false);
            return result;
        }

        /// <summary>
        /// Returns false at the first batch whose material cannot be found. Batches made before
        /// that stay in the list, so callers release them.
        /// </summary>
        private static bool Make(Vector2s coord, List<MeshCacheStore.CachedBatchData> data, List<BatchInstance> into, string tier)
        {
            foreach (MeshCacheStore.CachedBatchData d in data)
            {
                Material mat = MeshCacheStore.FindMaterial(d.MaterialName);
                if (mat == null)
                {
                    EasyBakeLog.Debug("[Bake] zone " + coord + ": no material '" + d.MaterialName + "' for a " + tier + " batch");
                    return false;
                }
                var mesh = new Mesh { name = "EBM " + tier + " " + coord + " " + d.MaterialName };
                // Set before the triangles are assigned; a 16-bit index buffer cannot hold indices
                // above 65,535.
                mesh.indexFormat = d.IndexFormatUInt32 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                // Vertices go in before the triangles, since Unity checks the indices against the
                // vertex count.
                mesh.vertices = d.Vertices;
                if (d.Normals != null) mesh.normals = d.Normals;
                if (d.Tangents != null) mesh.tangents = d.Tangents;
                if (d.Uvs != null) mesh.uv = d.Uvs;
                mesh.triangles = d.Indices;
                mesh.RecalculateBounds();
                var go = new GameObject(mesh.name);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // The renderer settings are stored as integers and cast back to Unity's enums.
                mr.shadowCastingMode = (ShadowCastingMode)d.ShadowCastingMode;
                mr.receiveShadows = d.ReceiveShadows != 0;
                mr.lightProbeUsage = (LightProbeUsage)d.LightProbeUsage;
                mr.reflectionProbeUsage = (ReflectionProbeUsage)d.ReflectionProbeUsage;
                mr.motionVectorGenerationMode = (MotionVectorGenerationMode)d.MotionVectorMode;
                into.Add(new BatchInstance { Combined = go, Mesh = mesh });
            }
            return true;
        }

        internal static void Release(List<BatchInstance> list)
        {
            foreach (BatchInstance b in list)
            {
                if (b.Combined != null) UnityEngine.Object.Destroy(b.Combined);
                if (b.Mesh != null) UnityEngine.Object.Destroy(b.Mesh);
            }
            // Cleared, so the list can be filled again by a later Make.
            list.Clear();
        }

        /// <summary>
        /// Null is ignored. The groups are only dropped from the lists here; nothing is destroyed
        /// for them.
        /// </summary>
        internal static void Release(BakeResult bake)
        {
            if (bake == null) return;
            Release(bake.Batches);
            Release(bake.FarBatches);
            bake.InstanceGroups.Clear();
            bake.Drawn.Clear();
        }
    }
}
