/*
 * Collects where registered prefabs stand, zone by zone, from their ZDOs, and sends those
 * placements to the impostor engine under one owner, in cells of 8 by 8 zones. DrawsFar registers
 * a prefab as an impostor kind and caches its name hash, scale and sync flag; it does so only when
 * the engine is enabled and the cull shader has the NearCullAware kernel. The first successful
 * registration hooks Update into FarRunner. A zone scan must run in order: BeginZone, then Note
 * for each ZDO, then EndZone. EndZone stores the zone's new list and marks its cell dirty only
 * when the list changed. Update rebuilds and uploads at most two dirty cells a call. SetNear,
 * NearChanged and NearMetres give the screen-size threshold at which the real tree gives way to
 * its impostor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    internal static class FarBundleTrees
    {
        internal const string Owner = "EBM-bundle";
        private const string Log = "[FarBundleTrees]";
        private const int ZonesPerCell = 8;      // 512 m cells
        private const int CellsPerFrame = 2;     // upload budget

        /// <summary>
        /// Kind stays -1 when registration failed, so the failure is remembered. Size and Height
        /// stay 0 until SetNear is called, and while they are 0 NearMetres returns 0.
        /// </summary>
        private sealed class KindInfo { public int Kind = -1; public float Size, Height; }
        /// <summary>
        /// Failed registrations are kept here too, so a rejected prefab is never offered to
        /// ImpostorKinds.Register again.
        /// </summary>
        private static readonly Dictionary<int, KindInfo> s_byPrefab = new Dictionary<int, KindInfo>();   // prefab InstanceID -> info
        private static readonly Dictionary<int, KindInfo> s_byKind = new Dictionary<int, KindInfo>();
        /// <summary>
        /// KindOfHash also stores -1 here, so each unknown hash goes through SafePrefab at most
        /// once.
        /// </summary>
        private static readonly Dictionary<int, int> s_hashKind = new Dictionary<int, int>();            // ZDO prefab hash -> kind (-1 = not ours)
        private static readonly Dictionary<int, Vector3> s_prefabScale = new Dictionary<int, Vector3>();  // the prefab's own scale per hash
        private static readonly Dictionary<int, bool> s_prefabSync = new Dictionary<int, bool>();         // its ZNetView syncs a ZDO scale
        private static bool s_registered;
        private static int s_instances;
        private static int s_cellsSent;
        /// <summary>
        /// Unscaled time at which the next debug summary is due. At 0 the first pass only arms the
        /// 60 s timer and prints nothing.
        /// </summary>
        private static float s_sayAt;

        // Does the loaded prefab sync its scale through its ZNetView?
        private static bool SyncOf(GameObject prefab)
        {
            ZNetView zn = prefab.GetComponent<ZNetView>();
            // A prefab with no ZNetView counts as syncing its scale.
            return zn == null || zn.m_syncInitialScale;
        }

        // ---- registration --------------------------------------------------------------------
        private static int s_aware = -1;         // -1 unknown, 0 old shaders, 1 near-cull aware

        /// <summary>
        /// The kernel check runs once per session and is cached in s_aware. The engine's Enabled
        /// switch is read again on every call.
        /// </summary>
        private static bool Supported()
        {
            if (!ImpostorEngine.Enabled) return false;
            ComputeShader cs = ImpostorAssets.Cull;
            if (cs == null) return false;
            if (s_aware < 0)
            {
                // A shader bundle without the NearCullAware kernel cannot take these
                // prefabs; say so once.
                s_aware = cs.HasKernel("NearCullAware") ? 1 : 0;
                if (s_aware == 0) EasyBakeLog.Info("[FarBundleTrees] this EBM shader bundle has " +
                    "no near-cull impostors (NearCullAware): tall prefabs without a LODGroup get " +
                    "the plain vanilla cull and no impostor (1.2.520)");
            }
            return s_aware == 1;
        }

        // True once this prefab will be impostor-culled by us.
        internal static bool DrawsFar(GameObject prefab)
        {
            if (prefab == null || !Supported()) return false;
            int key = prefab.GetInstanceID();
            KindInfo info;
            // A cached entry answers at once, so Register runs at most once per prefab instance.
            if (s_byPrefab.TryGetValue(key, out info)) return info.Kind >= 0;
            info = new KindInfo();
            // The entry is stored before Register runs so that a failure (-1) is cached as well.
            s_byPrefab[key] = info;
            KindOptions o = KindOptions.Default;
            // These kinds get no mid-LOD mesh band; only the real object and its impostor are
            // used.
            o.MidLodSource = MidLodSource.None;
            info.Kind = ImpostorKinds.Register(Owner, prefab, o);
            if (info.Kind < 0) return false;
            s_byKind[info.Kind] = info;
            // Cached so ZDOs already known by hash are not judged again next zone
            int h = prefab.name.GetStableHashCode();
            s_hashKind[h] = info.Kind;
            s_prefabScale[h] = prefab.transform.localScale;
            s_prefabSync[h] = SyncOf(prefab);
            // Update is hooked into FarRunner only once, on the first kind that registers.
            if (!s_registered)
            {
                s_registered = true;
                FarRunner.Register("FarBundleTrees", Update, null);
            }
            return true;
        }

        internal static void SetNear(GameObject prefab, float size, float height)
        {
            KindInfo info;
            if (prefab != null && s_byPrefab.TryGetValue(prefab.GetInstanceID(), out info) && info.Kind >= 0)
            {
                info.Size = size;
                info.Height = height;
                // NaN never compares equal, so clearing the key makes the next NearChanged return
                // true.
                s_nearKey = float.NaN;
            }
        }

        private static float s_nearKey = float.NaN;
        internal static bool NearChanged()
        {
            // While no kind is registered, nothing can change.
            if (s_byKind.Count == 0) return false;
            Camera cam = Camera.main;
            // Packs the field of view and lodBias into one float, e.g. 60 degrees with a bias of
            // 1.5 gives 60001.5. A change to either one gives a new key. With no main camera, 60
            // degrees is assumed.
            float key = (cam != null ? cam.fieldOfView : 60f) * 1000f + QualitySettings.lodBias;
            if (key == s_nearKey) return false;
            s_nearKey = key;
            return true;
        }

        // The prefab's LOD0 reference screen height this frame: above it the real 3D
        // tree shows, below it the impostor.
        internal static float NearMetres(int kind)
        {
            KindInfo info;
            if (!s_byKind.TryGetValue(kind, out info) || info.Height <= 0f || info.Size <= 0f) return 0f;
            Camera cam = Camera.main;
            float t = Mathf.Tan((cam != null ? cam.fieldOfView : 60f) * 0.5f * Mathf.Deg2Rad);
            // Gives the distance at which an object Size across fills the fraction Height of the
            // screen height, scaled by lodBias. Example: FOV 60 gives tan 30° ≈ 0.577, and Size 20
            // with Height 0.5 and bias 1 gives 20 / (2 × 0.577 × 0.5) ≈ 34.6. The tangent has a
            // floor of 0.01 to keep a tiny FOV from dividing by almost zero.
            return info.Size / (2f * Mathf.Max(t, 0.01f) * info.Height) * QualitySettings.lodBias;
        }

        private static int KindOfHash(int hash)
        {
            int k;
            if (s_hashKind.TryGetValue(hash, out k)) return k;
            GameObject prefab = SafePrefab.Get(hash);
            k = -1;
            KindInfo check;
            // A hash maps to a kind only if NoLodCull handles the prefab and DrawsFar has already
            // registered it; this method never registers anything itself.
            if (prefab != null && NoLodCull.Handles(prefab) && s_byPrefab.TryGetValue(prefab.GetInstanceID(), out check)) k = check.Kind;
            if (k >= 0)
            {
                s_prefabScale[hash] = prefab.transform.localScale;
                s_prefabSync[hash] = SyncOf(prefab);
            }
            s_hashKind[hash] = k;
            return k;
        }

        // ---- zone collection -----------------------------------------------------------------
        private static readonly Dictionary<Vector2s, List<ImpostorInstance>> s_zones = new Dictionary<Vector2s, List<ImpostorInstance>>();
        private static readonly List<ImpostorInstance> s_scan = new List<ImpostorInstance>();

        internal static void BeginZone() { s_scan.Clear(); }

        internal static void Note(ZDO zdo, int prefabHash, Vector3 p)
        {
            // With no kinds registered and over 64 hashes already judged not ours, scanning stops
            // early.
            if (s_byKind.Count == 0 && s_hashKind.Count > 64) return;
            int k = KindOfHash(prefabHash);
            if (k < 0) return;
            Quaternion rot = zdo.GetRotation();
            Vector3 euler = rot.eulerAngles;
            Vector3 scale;
            if (!s_prefabScale.TryGetValue(prefabHash, out scale)) scale = Vector3.one;
            bool synced;
            // A hash with no sync entry is treated as synced.
            Vector3 effective = FarZdo.Scale(zdo, scale, !s_prefabSync.TryGetValue(prefabHash, out synced) || synced);
            // Placements that CardSafe rejects for their scale and rotation are left out.
            if (!FarZdo.CardSafe(effective, rot)) return;
            Vector3 s = effective;
            // The largest axis of the scale becomes the single instance scale. Yaw comes from
            // euler.y, and the two tilts from x and z, all in radians.
            s_scan.Add(new ImpostorInstance(p, Mathf.Max(s.x, Mathf.Max(s.y, s.z)),
                euler.y * Mathf.Deg2Rad, k, Wrap(euler.x) * Mathf.Deg2Rad, Wrap(euler.z) * Mathf.Deg2Rad));
        }

        // Tilt stored as 0..360 wraps; 350 deg is 10 deg back, so it is re-presented as -10.
        private static float Wrap(float a) { return a > 180f ? a - 360f : a; }

        internal static void EndZone(Vector2s zone, bool held)
        {
            if (s_byKind.Count == 0) return;
            List<ImpostorInstance> old;
            s_zones.TryGetValue(zone, out old);
            // An empty scan of a held zone keeps what is stored. An empty scan with no stored list
            // has nothing to clear.
            if (s_scan.Count == 0 && (held || old == null)) return;
            // Same compares only Kind and Position, in order, so a change of rotation or scale
            // alone does not mark the cell dirty.
            if (old != null && Same(old, s_scan)) return;        // unchanged: no re-bake, no re-upload
            if (s_scan.Count == 0) s_zones.Remove(zone);
            else s_zones[zone] = new List<ImpostorInstance>(s_scan);
            s_dirty.Add(CellKey(zone));
        }

        private static bool Same(List<ImpostorInstance> a, List<ImpostorInstance> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Kind != b[i].Kind || a[i].Position != b[i].Position) return false;
            return true;
        }

        private static long CellKey(Vector2s z)
        {
            // Floor division puts negative zones in the right cell: zone (-1, 9) goes to cell (-1,
            // 1). The low half goes through uint so that a negative z cannot sign-extend over x.
            // Update unpacks the key with >> 32 and (int)(uint).
            return ((long)Mathf.FloorToInt(z.x / (float)ZonesPerCell) << 32)
                 | (uint)Mathf.FloorToInt(z.y / (float)ZonesPerCell);
        }

        private static readonly HashSet<long> s_dirty = new HashSet<long>();
        private static readonly List<long> s_dirtyList = new List<long>();
        private static readonly List<ImpostorInstance> s_cell = new List<ImpostorInstance>();

        private static void Update()
        {
            // While the engine is off, the dirty set is kept for later.
            if (s_dirty.Count == 0 || !ImpostorEngine.Enabled) return;
            s_dirtyList.Clear();
            // The first CellsPerFrame keys are copied out first, because the set cannot be changed
            // while it is being enumerated.
            foreach (long k in s_dirty)
            {
                s_dirtyList.Add(k);
                if (s_dirtyList.Count >= CellsPerFrame) break;
            }
            foreach (long key in s_dirtyList)
            {
                s_dirty.Remove(key);
                int cx = (int)(key >> 32), cz = (int)(uint)key;
                s_cell.Clear();
                Bounds b = default(Bounds);
                bool any = false;
                // A cell is always rebuilt from all 64 of its zones, not only from the zone that
                // changed.
                for (int x = cx * ZonesPerCell; x < (cx + 1) * ZonesPerCell; x++)
                    for (int y = cz * ZonesPerCell; y < (cz + 1) * ZonesPerCell; y++)
                    {
                        List<ImpostorInstance> zone;
                        if (!s_zones.TryGetValue(new Vector2s(x, y), out zone)) continue;
                        for (int i = 0; i < zone.Count; i++)
                        {
                            ImpostorInstance inst = zone[i];
                            s_cell.Add(inst);
                            // The bounds start at the first instance, so the zero-size default
                            // Bounds does not drag in the origin.
                            if (!any) { b = new Bounds(inst.Position, Vector3.zero); any = true; }
                            else b.Encapsulate(inst.Position);
                        }
                    }
                // A cell whose zones are all empty is cleared on the engine side instead of being
                // uploaded.
                if (!any) { ImpostorEngine.ClearCell(Owner, key); continue; }
                b.Expand(new Vector3(100f, 160f, 100f));   // scaled trees reach above their centre
                // ToArray gives the engine its own copy, since s_cell is reused for the next cell.
                ImpostorEngine.SetCell(Owner, key, b, s_cell.ToArray());
                s_cellsSent++;
            }
            if (EasyBakeLog.DebugOn() && Time.unscaledTime >= s_sayAt)
            {
                s_instances = 0;
                foreach (List<ImpostorInstance> l in s_zones.Values) s_instances += l.Count;
                if (s_sayAt > 0f) EasyBakeLog.Debug(string.Format(
                    "{0} last 60 s: {1} kind(s), {2} placed instance(s) in {3} zone(s), {4} cell upload(s)",
                    Log, s_byKind.Count, s_instances, s_zones.Count, s_cellsSent));
                s_cellsSent = 0;
                s_sayAt = Time.unscaledTime + 60f;
            }
        }
    }
}
